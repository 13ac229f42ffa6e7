/*
 * Everything here depends on a connection check. Hooks on server connect, connected and leave
 * record the requested address, and they set OnTordaTro only when both that address and the
 * client's community host match the configured host and port. While active, collision boxes are
 * registered when a monster is assigned and on every FixedUpdate. A 0.1 s sweep and per-monster
 * death or disable notices then run TryCleanup, which retires boxes whose target is gone,
 * defeated, or a living player outside a configured PvP zone. Zone state is read by reflection at
 * most every 0.25 s and is reset on each connection change. A separate postfix on the terrain cell
 * check makes a blocked cell walkable for a local Swordboard player when only non-player monsters
 * or collision boxes occupy it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace CaltaTro
{
    [BepInPlugin("tordatro.warriorcleanup", "TordaTro Warrior Collision Cleanup", "0.7.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static hook and patch returns early while
        /// it is null.
        /// </summary>
        internal static Plugin Instance;
        private Harmony harmony;
        private ConfigEntry<string> host, pvpZoneNames;
        private ConfigEntry<int> port;
        private ConfigEntry<bool> enabledFix, suppressPlayerBoxes;
        private ConfigEntry<bool> suppressPveBoxes, verboseLogging;
        private ConfigEntry<bool> bypassNpcGridBlocks;
        /// <summary>
        /// First argument passed to ConnectToServer, captured in Starting and checked against the
        /// configured host and port in Connected.
        /// </summary>
        private string requestedAddress;
        /// <summary>
        /// Realtime timestamp before which Update skips its sweep.
        /// </summary>
        private float nextSweep;
        internal bool OnTordaTro { get; private set; }

        /// <summary>
        /// Realtime timestamp that throttles zone lookups; zero forces a lookup on the next call.
        /// </summary>
        private float nextZoneCheck;
        /// <summary>
        /// Last zone message logged, so repeated identical states produce one log line.
        /// </summary>
        private string lastZoneMessage;
        /// <summary>
        /// zoneKnown is false until a non-empty zone name has been read; while it is false, player
        /// boxes are kept.
        /// </summary>
        private bool zoneKnown, inPvpZone;
        /// <summary>
        /// nextGridLog and nextGridWarning rate-limit the grid patch's messages to one every 8 s
        /// and 10 s respectively.
        /// </summary>
        private float nextGridLog;
        private float nextGridWarning;

        /// <summary>
        /// Boxes seen through AssignMonster or FixedUpdate; destroyed entries compare equal to null
        /// under Unity's overload and are pruned in Update.
        /// </summary>
        private readonly HashSet<WarriorCollisionBox> trackedBoxes = new HashSet<WarriorCollisionBox>();

        /// <summary>
        /// Both zone sources are looked up by reflection, and either may be null;
        /// RefreshZoneIfNeeded tries the field first and then the method.
        /// </summary>
        private static readonly FieldInfo ZoneField = typeof(OrbusNetManager).GetField("currentZoneName",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly MethodInfo GetZoneMethod = typeof(OrbusNetManager).GetMethod("GetCurrentZone",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        internal void LogVerbose(string message)
        {
            if (verboseLogging != null && verboseLogging.Value)
                Logger.LogInfo(message);
        }

        /// <summary>
        /// True only after Connected has verified the server and while the Enabled setting is on;
        /// every cleanup and grid path checks it.
        /// </summary>
        internal bool Active
        {
            get { return OnTordaTro && enabledFix != null && enabledFix.Value; }
        }

        private void Awake()
        {
            Instance = this;
            host = Config.Bind("Server", "Host", "api.community.example", "TordaTro server hostname.");
            port = Config.Bind("Server", "Port", 3000, "Use the same API port as your working v0.1 plugin.");
            enabledFix = Config.Bind("Cleanup", "Enabled", true,
                "Keep the confirmed working dead-monster Warrior hitbox cleanup.");
            bypassNpcGridBlocks = Config.Bind("Cleanup", "IgnoreNpcInWarriorTerrainGrid", true,
                "For the active Warrior class, treat NPC/WarriorCollisionBox occupancy as walkable in TerrainGrid.IsCellValid. Walls and ordinary terrain obstacles remain blocking.");
            suppressPveBoxes = Config.Bind("Cleanup", "SuppressPvEWarriorBoxes", false,
                "DEPRECATED: ignored for combat safety. Classic Swordboard requires WarriorCollisionBox to register hits.");
            suppressPlayerBoxes = Config.Bind("PvP", "SuppressPlayerBoxesOutsidePvP", true,
                "Suppress extra Warrior hitboxes on player avatars outside known PvP zones.");
            verboseLogging = Config.Bind("Logging", "Verbose", false,
                "Print cleanup, zone, and Warrior movement-grid diagnostic messages.");
            pvpZoneNames = Config.Bind("PvP", "PvPZoneNames", "GTArena1,Battleground1,MageTournament",
                "Comma-separated Classic zone names where original Warrior-vs-player hitboxes are preserved.");
            harmony = new Harmony("tordatro.warriorcleanup");
            // Applies every HarmonyPatch class in this assembly, including the connection hooks
            // that later set OnTordaTro.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("Warrior Cleanup v0.7: PRESERVES living NPC WarriorCollisionBox for sword damage; only clears dead boxes, with independent terrain-grid movement filtering.");
            // With neither zone source present, zoneKnown never becomes true, so
            // SuppressPlayerTargetBox always returns false.
            if (ZoneField == null && GetZoneMethod == null)
                Logger.LogWarning("Could not locate current zone in OrbusNetManager. Player boxes will be preserved (fail safe).");
        }

        private void Update()
        {
            // Runs at most every 0.1 s of real time, and only while Active.
            if (!Active || Time.realtimeSinceStartup < nextSweep) return;
            nextSweep = Time.realtimeSinceStartup + 0.10f;
            // Pruning first keeps the loop below from passing destroyed boxes to TryCleanup;
            // TryCleanup itself never alters the set, so iterating it here does not fail.
            trackedBoxes.RemoveWhere(delegate(WarriorCollisionBox box) { return box == null; });
            foreach (WarriorCollisionBox box in trackedBoxes)
                TryCleanup(box, "periodic sweep");
        }

        internal void TrackBox(WarriorCollisionBox box)
        {
            if (box != null) trackedBoxes.Add(box);
        }

        /// <summary>
        /// Player targets never count as defeated. A monster counts as defeated when flagged dead,
        /// when its hit points have reached zero, or when it is inactive in the hierarchy. The
        /// maxHitPoints guard stops a monster with no maximum (0 and 0) from reading as dead.
        /// </summary>
        private static bool IsDefeated(Monster monster)
        {
            if (monster == null || IsPlayerTarget(monster)) return false;
            return monster.isDead || (monster.maxHitPoints > 0 && monster.hitPoints <= 0) ||
                   !monster.gameObject.activeInHierarchy;
        }

        internal void TryCleanup(WarriorCollisionBox box, string reason)
        {
            // A disabled box has already been handled, so repeated sweeps over the same box do
            // nothing.
            if (!Active || box == null || !box.enabled) return;

            Monster target = box.targetMonster;
            // A box with no target is disabled and its whole GameObject destroyed, rather than
            // being passed to MonsterDied, which would need a target.
            if (target == null)
            {
                Collider[] orphanCols = box.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < orphanCols.Length; i++) orphanCols[i].enabled = false;
                box.enabled = false;
                UnityEngine.Object.Destroy(box.gameObject);
                LogVerbose("Removed orphaned Warrior collision box (" + reason + ").");
                return;
            }

            // A living player's box is removed only when SuppressPlayerTargetBox reports a known
            // zone that is not a PvP zone; dead players are left alone.
            bool unwantedPlayerBox = IsPlayerTarget(target) && !target.isDead && SuppressPlayerTargetBox;
            if (!IsDefeated(target) && !unwantedPlayerBox) return;

            // Colliders, including inactive ones, are switched off before MonsterDied so they stop
            // registering hits at once.
            Collider[] cols = box.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) cols[i].enabled = false;
            box.enabled = false;
            box.MonsterDied();
            LogVerbose("Removed Warrior box (" + reason + "): " + target.gameObject.name);
        }

        /// <summary>
        /// Player targets are skipped here, so death and disable notices only ever retire boxes
        /// aimed at non-player monsters.
        /// </summary>
        internal void CleanupForMonster(Monster monster, string reason)
        {
            if (!Active || monster == null || IsPlayerTarget(monster)) return;
            foreach (WarriorCollisionBox box in trackedBoxes)
                if (box != null && box.targetMonster == monster) TryCleanup(box, reason);
        }

        internal bool SuppressPveTargetBox
        {
            get { return false; }
        }

        internal bool IgnoreNpcGridBlocks
        {
            get { return Active && bypassNpcGridBlocks.Value; }
        }

        /// <summary>
        /// True only when the grid bypass is on and the local avatar has a Swordboard child whose
        /// PlayerClass component is enabled.
        /// </summary>
        internal bool IsLocallyPlayingWarrior()
        {
            if (!IgnoreNpcGridBlocks || PlayerCharacter.Instance == null ||
                PlayerCharacter.Instance.myPlayerAvatar == null) return false;
            Swordboard board = PlayerCharacter.Instance.myPlayerAvatar.GetComponentInChildren<Swordboard>(true);
            if (board == null) return false;
            PlayerClass playerClass = board.GetComponent<PlayerClass>();
            return playerClass != null && playerClass.isEnabled;
        }

        /// <summary>
        /// Called from the grid patch's catch block; the patch leaves the cell result unchanged
        /// when it fails.
        /// </summary>
        internal void ReportGridWarning(Exception e)
        {
            if (Time.realtimeSinceStartup < nextGridWarning) return;
            nextGridWarning = Time.realtimeSinceStartup + 10f;
            Logger.LogWarning("Warrior NPC grid filter failed; original cell result preserved. " + e.Message);
        }

        internal void LogNpcGridPass(Monster m)
        {
            if (Time.realtimeSinceStartup < nextGridLog) return;
            nextGridLog = Time.realtimeSinceStartup + 8f;
            LogVerbose("Warrior TerrainGrid: ignored NPC-only obstruction: " + (m == null ? "old WarriorCollisionBox" : m.gameObject.name));
        }

        /// <summary>
        /// Returns false, so boxes are kept, whenever the setting is off or the zone is unknown;
        /// only a known non-PvP zone gives true.
        /// </summary>
        internal bool SuppressPlayerTargetBox
        {
            get
            {
                if (!Active || suppressPlayerBoxes == null || !suppressPlayerBoxes.Value) return false;
                RefreshZoneIfNeeded();
                return zoneKnown && !inPvpZone;
            }
        }

        private void RefreshZoneIfNeeded()
        {
            // Lookups are throttled to one every 0.25 s; between lookups the cached zoneKnown and
            // inPvpZone are used.
            if (Time.realtimeSinceStartup < nextZoneCheck) return;
            nextZoneCheck = Time.realtimeSinceStartup + 0.25f;
            string zone = null;
            try
            {
                OrbusNetManager manager = OrbusNetManager.Instance;
                if (manager != null)
                {
                    if (ZoneField != null) zone = ZoneField.GetValue(manager) as string;
                    // The method is used only when the field gave nothing and the method returns
                    // string, so an unrelated overload's result is never cast.
                    if (string.IsNullOrEmpty(zone) && GetZoneMethod != null &&
                        GetZoneMethod.ReturnType == typeof(string))
                        zone = GetZoneMethod.Invoke(manager, null) as string;
                }
            }
            catch (Exception e)
            {
                // On failure zoneKnown becomes false and the previous inPvpZone is left in place;
                // SuppressPlayerTargetBox still returns false because it checks zoneKnown first.
                zoneKnown = false;
                LogZoneState("Zone detection failed (preserving PvP boxes): " + e.Message);
                return;
            }
            zone = zone == null ? null : zone.Trim();
            zoneKnown = !string.IsNullOrEmpty(zone);
            inPvpZone = zoneKnown && MatchesPvpZone(zone);
            LogZoneState(zoneKnown
                ? "Classic zone = '" + zone + "' (PvP protected = " + inPvpZone + ")"
                : "Classic zone unavailable (preserving PvP boxes)");
        }

        /// <summary>
        /// Entries may be separated by commas or semicolons and are trimmed. A zone matches an
        /// entry exactly, or when it starts with the entry and the next character is one of - _ : |
        /// # /. For example, with the entry GTArena1, the zone GTArena1-2 matches but GTArena10
        /// does not.
        /// </summary>
        private bool MatchesPvpZone(string zoneName)
        {
            if (string.IsNullOrEmpty(pvpZoneNames.Value)) return false;
            string[] names = pvpZoneNames.Value.Split(new char[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0) continue;
                if (string.Equals(zoneName, name, StringComparison.OrdinalIgnoreCase)) return true;
                // Tolerate instance suffixes while rejecting unrelated words containing this text.
                if (zoneName.Length > name.Length &&
                    zoneName.StartsWith(name, StringComparison.OrdinalIgnoreCase) &&
                    "-_:|#/".IndexOf(zoneName[name.Length]) >= 0) return true;
            }
            return false;
        }

        private void LogZoneState(string message)
        {
            // Uses string equality, so only changes in the message reach the verbose log.
            if (message == lastZoneMessage) return;
            lastZoneMessage = message;
            LogVerbose(message);
        }

        private void ResetZoneState()
        {
            zoneKnown = false;
            inPvpZone = false;
            // Zeroing the timer makes the next SuppressPlayerTargetBox call read the zone at once
            // instead of trusting the previous server's value.
            nextZoneCheck = 0f;
            lastZoneMessage = null;
        }

        internal static bool IsPlayerTarget(Monster monster)
        {
            // A target counts as a player when it carries the isPlayer flag or has a PlayerAvatar
            // component.
            return monster != null && (monster.isPlayer || monster.GetComponent<MagicalActual.PlayerAvatar>() != null);
        }

        /// <summary>
        /// Runs before ConnectToServer. It turns cleanup off until Connected verifies the server,
        /// and it stores the first argument as the address when that argument is a string.
        /// </summary>
        internal static void Starting(object[] args)
        {
            if (Instance == null) return;
            Instance.OnTordaTro = false; Instance.ResetZoneState();
            Instance.requestedAddress = args != null && args.Length > 0 ? args[0] as string : null;
        }

        internal static void Connected()
        {
            if (Instance == null) return;
            // Both the address the client asked for and the community host field must match, so
            // either one pointing elsewhere leaves cleanup inactive.
            Plugin p = Instance; p.OnTordaTro = p.Matches(p.requestedAddress) && p.Matches(ReadCommunityHost());
            p.ResetZoneState();
            p.LogVerbose(p.OnTordaTro ? "TordaTro verified; arena-aware Warrior cleanup enabled."
                                : "Other/unverified server; Warrior cleanup inactive.");
        }

        internal static void Disconnected()
        {
            if (Instance == null) return;
            Instance.OnTordaTro = false; Instance.requestedAddress = null; Instance.ResetZoneState();
        }

        /// <summary>
        /// Reads a static field named communityHost by reflection; it returns null if the field is
        /// absent or not a string.
        /// </summary>
        private static string ReadCommunityHost()
        {
            FieldInfo f = typeof(ExtUI.InterfaceAPI).GetField("communityHost",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return f == null ? null : f.GetValue(null) as string;
        }

        /// <summary>
        /// Accepts an address with or without a scheme and rejects any that carry user info. The
        /// host must equal the configured host, ignoring case. For example, with port 3000
        /// configured, host:3000 gives the explicit port 3000 and matches, host:4000 fails, and a
        /// bare host is treated as using the configured port. In [::1] the last colon lies before
        /// the closing bracket, so the address counts as having no explicit port.
        /// </summary>
        private bool Matches(string address)
        {
            if (string.IsNullOrEmpty(address) || port.Value <= 0 || port.Value > 65535) return false;
            string raw = address.Trim();
            if (raw.IndexOf("://", StringComparison.Ordinal) < 0) raw = "http://" + raw;
            Uri parsed; if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed) || parsed.UserInfo.Length > 0) return false;
            if (!string.Equals(parsed.Host, host.Value.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            string authority = raw.Substring(raw.IndexOf("://", StringComparison.Ordinal) + 3);
            // The authority is cut at the first path, query or fragment character so a colon there
            // is not mistaken for a port separator.
            int end = authority.IndexOfAny(new char[] { '/', '?', '#' }); if (end >= 0) authority = authority.Substring(0, end);
            int actualPort = authority.LastIndexOf(':') > authority.LastIndexOf(']') ? parsed.Port : port.Value;
            return actualPort == port.Value;
        }

        internal void LogCleanup(Monster monster, bool isPlayerBox)
        {
            LogVerbose((isPlayerBox ? "Removed extra player-target Warrior box outside PvP: " : "Removed Warrior collision box after monster death: ") +
                       (monster == null ? "unknown" : monster.gameObject.name));
        }

        private void OnDestroy()
        {
            // Removes every patch this plugin applied and clears Instance, so any hook still
            // firing returns early.
            OnTordaTro = false; if (harmony != null) harmony.UnpatchAll(harmony.Id); Instance = null;
        }
    }

    /// <summary>
    /// Postfix on TerrainGrid.IsCellValid, located by name; Prepare skips the patch when that type
    /// or method cannot be found.
    /// </summary>
    [HarmonyPatch]
    internal static class WarriorNpcTerrainGridPatch
    {
        private const int ExcludedLayers = 5174544;
        /// <summary>
        /// Every layer bit set except those in ExcludedLayers.
        /// </summary>
        private const int OriginalLayerMask = -1 & ~ExcludedLayers;
        /// <summary>
        /// Shared overlap buffer reused on every call to avoid allocations.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        private static readonly Type GridType = AccessTools.TypeByName("TerrainGrid");
        private static readonly FieldInfo HeightField = GridType == null
            ? null : AccessTools.Field(GridType, "cellHeightClearance");
        private static readonly FieldInfo OffsetField = GridType == null
            ? null : AccessTools.Field(GridType, "spaceCheckYOffset");
        private static readonly FieldInfo IgnoreField = GridType == null
            ? null : AccessTools.Field(GridType, "ignoreEnemyCols");
        private static readonly FieldInfo IgnoreCountField = GridType == null
            ? null : AccessTools.Field(GridType, "numIgnoreEnemyCols");
        private static readonly PropertyInfo BoxExtents = typeof(BoxCollider).GetProperty("extents",
            BindingFlags.Instance | BindingFlags.Public);

        private static bool Prepare() { return TargetMethod() != null; }

        private static MethodBase TargetMethod()
        {
            return GridType == null ? null : AccessTools.Method(GridType, "IsCellValid");
        }

        private static void Postfix(object __instance, object __0, ref bool __result)
        {
            Plugin p = Plugin.Instance;
            // Acts only when the cell check failed and the local player is the Swordboard class,
            // so it can turn a blocked cell walkable but never the reverse.
            if (__result || p == null || !p.IsLocallyPlayingWarrior()) return;
            try
            {
                if (!(__0 != null && HeightField != null && OffsetField != null && IgnoreField != null && IgnoreCountField != null)) return;
                Type cellType = __0.GetType();
                FieldInfo objField = AccessTools.Field(cellType, "cellObject");
                FieldInfo colliderField = AccessTools.Field(cellType, "collider");
                if (objField == null || colliderField == null) return;
                GameObject cellObject = objField.GetValue(__0) as GameObject;
                BoxCollider cellCollider = colliderField.GetValue(__0) as BoxCollider;
                if (cellObject == null || cellCollider == null) return;

                // Falls back to half the box size if the extents property cannot be found.
                Vector3 ext = cellCollider.size * 0.5f;
                if (BoxExtents != null) ext = (Vector3)BoxExtents.GetValue(cellCollider, null);
                // The probe box uses the cell's horizontal extents and the grid's height
                // clearance, and it is shifted by the grid's vertical check offset.
                Vector3 half = new Vector3(ext.x, (float)HeightField.GetValue(__instance), ext.z);
                Vector3 center = cellObject.transform.TransformPoint(cellCollider.center) +
                                 (Vector3)OffsetField.GetValue(__instance);
                int count = Physics.OverlapBoxNonAlloc(center, half, Hits, cellObject.transform.rotation, OriginalLayerMask);
                // No hits leaves the original result. A full buffer may have dropped colliders, so
                // that case also leaves the result unchanged.
                if (count <= 0 || count >= Hits.Length) return;
                Collider[] ignored = IgnoreField.GetValue(__instance) as Collider[];
                int ignoredCount = (int)IgnoreCountField.GetValue(__instance);
                if (ignoredCount > 0 && ignored == null) return;

                bool ignorable = false;
                Monster firstLiveNpc = null;
                // Colliders on the grid's ignore list are skipped. Any collider that is neither
                // under a non-player monster nor under a collision box ends the check with the
                // cell still blocked.
                for (int i = 0; i < count; i++)
                {
                    Collider c = Hits[i];
                    if (c == null) return; // Leave an incomplete/destroyed collider case unchanged.
                    bool knownIgnored = false;
                    for (int j = 0; ignored != null && j < ignoredCount && j < ignored.Length; j++)
                        if (c == ignored[j]) { knownIgnored = true; break; }
                    if (knownIgnored) continue;

                    Monster m = c.GetComponentInParent<Monster>();
                    if (m != null && !Plugin.IsPlayerTarget(m)) { ignorable = true; firstLiveNpc = m; continue; }
                    if (c.GetComponentInParent<WarriorCollisionBox>() != null) { ignorable = true; continue; }
                    return; // Walls/SectionObject/other terrain still block normally.
                }

                // Requires at least one ignorable collider; cells whose hits were all on the
                // ignore list keep their original result.
                if (ignorable) { __result = true; p.LogNpcGridPass(firstLiveNpc); }
            }
            catch (Exception e) { p.ReportGridWarning(e); }
        }
    }

    /// <summary>
    /// Registers each box on FixedUpdate and tries to clean it up. Returning false skips the box's
    /// own FixedUpdate once it has been disabled or destroyed.
    /// </summary>
    [HarmonyPatch(typeof(WarriorCollisionBox), "FixedUpdate")]
    internal static class CleanupUnwantedWarriorBoxes
    {
        private static bool Prefix(WarriorCollisionBox __instance)
        {
            Plugin p = Plugin.Instance;
            if (p == null || !p.Active) return true;
            p.TrackBox(__instance);
            p.TryCleanup(__instance, "FixedUpdate");
            return __instance != null && __instance.enabled;
        }
    }

    /// <summary>
    /// Added to non-player monsters so that both a death event and the component being disabled
    /// trigger cleanup of that monster's boxes.
    /// </summary>
    public sealed class DeathNotice : MonoBehaviour
    {
        private Monster target;
        /// <summary>
        /// Caches the Monster on the same GameObject; a null target makes CleanupForMonster return
        /// immediately.
        /// </summary>
        private void Awake() { target = GetComponent<Monster>(); }
        public void MonsterDeath()
        {
            if (Plugin.Instance != null) Plugin.Instance.CleanupForMonster(target, "MonsterDeath event");
        }

        private void OnDisable()
        {
            if (Plugin.Instance != null) Plugin.Instance.CleanupForMonster(target, "monster disabled");
        }
    }

    /// <summary>
    /// Attaches DeathNotice once per non-player monster, based on its player status at Awake time.
    /// </summary>
    [HarmonyPatch(typeof(Monster), "Awake")]
    internal static class RegisterMonsterDeathNotice
    {
        private static void Postfix(Monster __instance)
        {
            if (__instance != null && !Plugin.IsPlayerTarget(__instance) &&
                __instance.GetComponent<DeathNotice>() == null)
                __instance.gameObject.AddComponent<DeathNotice>();
        }
    }

    /// <summary>
    /// Tracks each box as soon as a monster is assigned, so the periodic sweep sees it before its
    /// first FixedUpdate.
    /// </summary>
    [HarmonyPatch(typeof(WarriorCollisionBox), "AssignMonster")]
    internal static class RegisterWarriorCollisionBox
    {
        private static void Postfix(WarriorCollisionBox __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.TrackBox(__instance);
        }
    }

    /// <summary>
    /// Both the leave call and the LeftServer callback clear verification, and every new connection
    /// attempt resets it before Connected decides again.
    /// </summary>
    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "ConnectToServer")]
    internal static class ConnectionStartingPatch
    {
        private static void Prefix(object[] __args) { Plugin.Starting(__args); }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "ConnectedToServer")]
    internal static class ConnectionSucceededPatch
    {
        private static void Postfix() { Plugin.Connected(); }
    }

    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "LeaveServer")]
    internal static class LeaveServerPatch
    {
        private static void Prefix() { Plugin.Disconnected(); }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "LeftServer")]
    internal static class LeftServerPatch
    {
        private static void Postfix() { Plugin.Disconnected(); }
    }
}
