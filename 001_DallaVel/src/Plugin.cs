/*
 * Applies per-weapon-type rotation offsets, stored in the config file, to the weapons held under
 * each VR controller of the local player rig, but only while connected to the one server accepted
 * by MatchesServer. RefreshIfNeeded binds every Slot to its current transform and records a
 * settled native pose for it. LateUpdate then rotates each bound weapon about a grip pivot
 * relative to that pose. The physical calibration flow (SelectWeapon, StartCalibration, then
 * SaveCalibration or CancelCalibration) freezes the weapon's world rotation while the controller
 * turns and stores the difference as Euler offsets. While the bow is nocked it is returned to its
 * native pose; otherwise the bow HUD is pivoted with it. The wand's offset, tip geometry and
 * actual local rotation are sent to the server on a 250 ms throttle and right before a cast, and
 * Disconnect restores every touched pose and clears all cached state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace DallaVel
{
    [BepInPlugin("tordatro.weaponadjustment", "TordaTro Weapon Adjustment", "0.9.7")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and nulled in OnDestroy; every static entry point below returns early
        /// while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Filled once in Awake with one entry per TargetIds id and never shrunk; only each slot's
        /// Transform, Parent, base pose and grip are rebound during scans.
        /// </summary>
        private readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        /// <summary>
        /// Keys already warned about, so each warning prints once; Disconnect clears both sets so
        /// they can print again on the next connection.
        /// </summary>
        private readonly HashSet<string> missingWeaponFieldLogged = new HashSet<string>();
        private readonly HashSet<string> unusualWeaponParentLogged = new HashSet<string>();
        /// <summary>
        /// Reflected private fields of Runemage. If a field is missing the FieldInfo is null: a
        /// missing wandTip only skips tip sync, while a missing myEntity disables all wand sync.
        /// </summary>
        private static readonly FieldInfo RunemageTipField = typeof(Runemage).GetField("wandTip", AnyField);
        private static readonly FieldInfo RunemageEntityField = typeof(Runemage).GetField("myEntity", AnyField);
        /// <summary>
        /// Ids are "&lt;Type&gt;_&lt;Hand&gt;". RefreshIfNeeded splits on '_' and treats anything
        /// other than "Right" as the left controller; for Wand, Sword and Shield the type part is
        /// also the child name looked up under the controller.
        /// </summary>
        private static readonly string[] TargetIds = new string[] { "Wand_Right", "Wand_Left", "Sword_Right", "Sword_Left", "Shield_Left", "Shield_Right", "Bow_Right", "Bow_Left", "Gun_Right", "Gun_Left" };
        private HarmonyLib.Harmony harmony;
        private ConfigEntry<string> allowedHost;
        private ConfigEntry<int> allowedPort;
        private ConfigEntry<bool> enabled;
        private ConfigEntry<float> rotationLimit;
        private ConfigEntry<bool> verboseLogging;
        /// <summary>
        /// Taken from the first argument of ConnectionStarting and checked in ConnectionSucceeded;
        /// a null here makes MatchesServer fail, so the plugin stays inactive.
        /// </summary>
        private string requestedAddress;
        private bool connected;
        /// <summary>
        /// True between StartCalibration and Save/Cancel. While set, LateUpdate drives physicalSlot
        /// from heldWorldRotation instead of from the stored profile, and wand sync is paused.
        /// </summary>
        private bool physicalActive;
        private Slot physicalSlot;
        /// <summary>
        /// World rotation of the weapon when calibration started. Reapplying it each frame keeps
        /// the weapon fixed in the world while the controller turns, so the controller's turn
        /// becomes the offset.
        /// </summary>
        private Quaternion heldWorldRotation;
        /// <summary>
        /// Unscaled time of the next binding scan; setting it to 0 forces a scan on the next Update
        /// or LateUpdate.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Set when profile values change; SaveConfig writes the file only when this is set, and
        /// LateUpdate waits until nextSave so quick edits are batched into one write.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Entity last synced; a different entity clears every sent flag so the new one receives
        /// the full state.
        /// </summary>
        private NetEntity lastWandSyncEntity;
        /// <summary>
        /// The sent flags and last-sent values suppress duplicate messages; clearing a flag forces
        /// the next SyncWandWithServer to resend that part.
        /// </summary>
        private bool sentWandLeft;
        private bool sentWandRight;
        private Vector3 sentLeftRotation;
        private Vector3 sentRightRotation;
        /// <summary>
        /// nextWandSync spaces syncs 0.25 s apart; nextWandFullResync forces a complete resend
        /// every 30 s even if nothing changed.
        /// </summary>
        private float nextWandSync;
        private float nextWandFullResync;
        private bool sentWandTipGeometry;
        private bool sentAbsoluteWandRotation;
        private byte sentAbsoluteHand;
        private Quaternion sentAbsoluteRotation;
        private float nextSave;
        /// <summary>
        /// Weapon type name ("Wand", "Sword", "Shield", "Bow", "Gun") used by the menu actions, or
        /// null when nothing equippable is found.
        /// </summary>
        private string selectedType;
        /// <summary>
        /// Local pose of a weapon under its parent; GripLocal is the pivot in the weapon's own
        /// space, computed lazily once and flagged by GripKnown.
        /// </summary>
        private sealed class WeaponBaseline
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 GripLocal;
            internal bool GripKnown;
        }
        /// <summary>
        /// Original local pose of a HUD transform. Parent detects reparenting, which forces a new
        /// sample, and Applied marks the UI as currently displaced so RestoreBowUi only touches
        /// displaced ones.
        /// </summary>
        private sealed class UiBaseline
        {
            internal Transform Parent;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal bool Applied;
        }
        /// <summary>
        /// First settled local pose seen for each transform. Apply refuses to touch a weapon until
        /// an entry exists here.
        /// </summary>
        private readonly Dictionary<Transform, WeaponBaseline> originalPoses = new Dictionary<Transform, WeaponBaseline>();
        /// <summary>
        /// Frame number before which a just-switched weapon is left alone, both in LateUpdate and
        /// in RefreshIfNeeded.
        /// </summary>
        private readonly Dictionary<Transform, int> handSettlingUntil = new Dictionary<Transform, int>();
        /// <summary>
        /// Per-transform native poses keyed by hand ("Right"/"Left"), so the same object switched
        /// between hands uses each hand's own vanilla pose as its base.
        /// </summary>
        private readonly Dictionary<Transform, Dictionary<string, WeaponBaseline>> nativePoseByHand = new Dictionary<Transform, Dictionary<string, WeaponBaseline>>();
        /// <summary>
        /// Frame a weapon was first found; its baseline is captured only on a later scan at least 2
        /// frames after this.
        /// </summary>
        private readonly Dictionary<Transform, int> firstSeenFrames = new Dictionary<Transform, int>();
        /// <summary>
        /// Transforms whose pose the plugin has overwritten. Only these are put back on restore, so
        /// weapons the plugin never moved keep whatever pose the game sets.
        /// </summary>
        private readonly HashSet<Transform> modifiedByPlugin = new HashSet<Transform>();
        private readonly Dictionary<Transform, UiBaseline> bowUiBaselines = new Dictionary<Transform, UiBaseline>();
        private readonly HashSet<string> warnedPivot = new HashSet<string>();
        /// <summary>
        /// Keys of one-time HUD log messages; warnedUi.Add returns false after the first time.
        /// </summary>
        private readonly HashSet<string> warnedUi = new HashSet<string>();
        private bool loggedMissingNockState;
        private bool bowWasNocked;
        /// <summary>
        /// Archer component the nock field list was built for; a different component triggers a
        /// rebuild of cachedNockFields.
        /// </summary>
        private Component cachedLocalArcher;
        private FieldInfo[] cachedNockFields;
        /// <summary>
        /// Archer fields probed by reflection in ApplyBowUi; each may hold a Transform, GameObject,
        /// Component or a collection of them.
        /// </summary>
        private static readonly string[] ArcherUiFields = new string[] { "shotRatingIndicator", "globesOn", "globesOff", "abil1_icon", "abil2_icon", "abil3_icon", "abil4_icon" };
        /// <summary>
        /// Bool fields on Archer; the bow counts as nocked if any one found is true.
        /// </summary>
        private static readonly string[] ArcherNockFlags = new string[] { "arrowNotched", "nocked", "inNockRange" };

        /// <summary>
        /// Every adjustment, menu action and sync is gated on this: a verified connection and the
        /// Enabled setting.
        /// </summary>
        internal bool Active { get { return connected && enabled.Value; } }

        internal void LogVerbose(string message)
        {
            if (verboseLogging != null && verboseLogging.Value) Logger.LogInfo(message);
        }

        /// <summary>
        /// Binds all settings, creates one slot per id and installs the patches; Instance must be
        /// set first because the static hooks read it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // With auto-save off, assigning PoseConfig.Rotation only changes values in memory; the
            // file is written only by SaveConfig.
            Config.SaveOnConfigSet = false;
            allowedHost = Config.Bind("Server", "Host", "mod.tordatro.example", "Only work on this community server host.");
            allowedPort = Config.Bind("Server", "Port", 3000, "Community server API port; match the working price-fix configuration.");
            enabled = Config.Bind("General", "Enabled", true, "Enable personalized weapon adjustments while connected to TordaTro.");
            verboseLogging = Config.Bind("Logging", "Verbose", false, "Print weapon calibration, HUD alignment, and per-cast diagnostic messages.");
            rotationLimit = Config.Bind("Limits", "RotationDegrees", 60f, "Maximum absolute rotation adjustment on EACH axis, degrees.");

            // Each id gets its own section, e.g. "Wand_Left" becomes "Wand Left". Non-canonical
            // slots still bind entries, but CanonicalSlot reads and writes only one slot per type.
            foreach (string id in TargetIds)
            {
                string section = id.Replace('_', ' ');
                slots.Add(id, new Slot
                {
                    Id = id,
                    Pose = new PoseConfig
                    {
                        Pitch = Config.Bind(section, "RotationX", 0f, "Relative X rotation in degrees."),
                        Yaw = Config.Bind(section, "RotationY", 0f, "Relative Y rotation in degrees."),
                        Roll = Config.Bind(section, "RotationZ", 0f, "Relative Z rotation in degrees.")
                    }
                });
            }
            Logger.LogInfo("PLAYER SETTINGS TAB + PHYSICAL ROTATION ONLY: weapon positions remain unchanged. Profiles are shared between hands; old position and keyboard entries are ignored.");
            harmony = new HarmonyLib.Harmony("tordatro.weaponadjustment");
            // Installs every patch class in this assembly under the id given above; OnDestroy
            // removes them with UnpatchAll.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("Weapon Adjustment loaded; waiting for verified TordaTro connection.");
        }

        /// <summary>
        /// Update only rescans bindings and ends calibration when the calibrated weapon has
        /// vanished or become inactive, so LateUpdate never drives a dead slot.
        /// </summary>
        private void Update()
        {
            // RefreshIfNeeded returns true when no scan is due, and false only when the player rig
            // is not found.
            if (!Active || !RefreshIfNeeded()) return;
            if (physicalActive && (physicalSlot == null || physicalSlot.Transform == null ||
                !physicalSlot.Transform.gameObject.activeInHierarchy)) CancelCalibration();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the offsets written here override
        /// poses set by the game's own Update during the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active) return;
            RefreshIfNeeded();
            // If two slots are bound to the same transform, only the first in dictionary order is
            // applied this frame.
            var applied = new HashSet<Transform>();
            bool bowBarsHandled = false;
            foreach (Slot slot in slots.Values)
            {
                if (!SlotIsCurrent(slot) || !applied.Add(slot.Transform)) continue;
                int settlingUntil;
                if (handSettlingUntil.TryGetValue(slot.Transform, out settlingUntil)
                    && Time.frameCount < settlingUntil)
                {
                    // The vanilla switch can rewrite this exact transform after our Update().
                    // Let its native pose settle for a few frames; never race the game here.
                    continue;
                }
                // Records that a current bow exists; when none does, bow HUD displacement is
                // undone after the loop.
                bool isBow = slot.Id.StartsWith("Bow_", StringComparison.Ordinal);
                if (isBow) bowBarsHandled = true;
                // Nocking cancels any calibration of this bow and returns it and its HUD to native
                // for the whole draw.
                if (isBow && IsBowNocked())
                {
                    if (physicalActive && physicalSlot == slot) CancelCalibration();
                    // Never interpose a datum or preview rotation while Ranger is actually
                    // pulling the string. The vanilla controller transform and its bars remain
                    // native through the shot.
                    RestoreBowNativeForShot(slot);
                }
                else if (physicalActive && slot == physicalSlot)
                {
                    ApplyWorldRotationAroundGrip(slot, heldWorldRotation);
                }
                else Apply(slot);
            }
            // No bound bow this frame, e.g. after unequipping, so any HUD left displaced is put
            // back.
            if (!bowBarsHandled) RestoreBowUi();
            // Sends the actual local transform every 250 ms outside of any cast hook.
            if (!physicalActive) SyncWandWithServer();
            // Writes the config once the 0.5 s debounce set by SetRotation has elapsed.
            if (dirty && Time.unscaledTime >= nextSave) SaveConfig();
        }

        /// <summary>
        /// Resets the wand throttle and every sent flag, then syncs, so all four messages go out at
        /// once instead of waiting up to 250 ms. Ignored during calibration and for casters not
        /// under the local player's avatar.
        /// </summary>
        internal static void BeforeRunemageCast(Runemage mage)
        {
            Plugin instance = Instance;
            if (instance == null || !instance.Active || instance.physicalActive || !IsOwnWeaponComponent(mage)) return;
            // Re-publish the true latest controller transform before the vanilla cast begins.
            instance.nextWandSync = 0f; instance.sentWandLeft = false; instance.sentWandRight = false;
            instance.sentWandTipGeometry = false; instance.sentAbsoluteWandRotation = false;
            instance.SyncWandWithServer();
            // Diagnostic only; it logs positions when both the wand and its tip exist.
            GameObject tip = RunemageTipField == null ? null : RunemageTipField.GetValue(mage) as GameObject;
            if (mage.wand != null && tip != null) instance.LogVerbose("CALIBRATION CAST CLIENT: wand=" +
                mage.wand.transform.position + ", tip=" + tip.transform.position +
                ", hand-local-rotation=" + mage.wand.transform.localRotation.eulerAngles);
        }

        /// <summary>
        /// Throttled to one attempt per 0.25 s. The local Runemage is found at
        /// PlayerRigv3/Avatar/Runemage, and its entity is taken from the private myEntity field.
        /// </summary>
        private void SyncWandWithServer()
        {
            if (!Active || RunemageEntityField == null || Time.unscaledTime < nextWandSync) return;
            // Set before the lookups, so a missing rig or entity also waits 0.25 s before the next
            // try.
            nextWandSync = Time.unscaledTime + 0.25f;
            GameObject rigObject = GameObject.Find("PlayerRigv3");
            if (rigObject == null) return;
            Transform avatar = rigObject.transform.Find("Avatar/Runemage");
            if (avatar == null) return;
            Runemage mage = avatar.GetComponent<Runemage>();
            if (mage == null) return;
            NetEntity entity = RunemageEntityField.GetValue(mage) as NetEntity;
            if (entity == null) return;
            // A new entity or the 30 s timer clears every sent flag, so the following calls resend
            // everything even if nothing changed.
            if (entity != lastWandSyncEntity || Time.unscaledTime >= nextWandFullResync)
            {
                lastWandSyncEntity = entity; sentWandLeft = false; sentWandRight = false;
                sentWandTipGeometry = false; sentAbsoluteWandRotation = false;
                nextWandFullResync = Time.unscaledTime + 30f;
            }
            // Order of sends: tip geometry, the left and right profile offsets (hand bytes 0 and
            // 1), then the absolute local rotation.
            SendWandTipGeometry(entity, mage);
            SendWandRotation(entity, 0, slots["Wand_Left"], ref sentWandLeft, ref sentLeftRotation);
            SendWandRotation(entity, 1, slots["Wand_Right"], ref sentWandRight, ref sentRightRotation);
            SendAbsoluteWandRotation(entity, mage);
        }

        // This is the actual local rotation the client will pass to wand.Cast().  Do not infer
        // it from the Right/Left profile when another mod or vanilla collection swaps the wand
        // between hands.  The server receives this exact Quaternion before the cast RPC.
        private void SendAbsoluteWandRotation(NetEntity entity, Runemage mage)
        {
            if (mage == null || mage.wand == null) return;
            // Reapply our offsets immediately before sampling so the sent pose is never one frame stale.
            Slot wandSlot = FindAvailableWeapon("Wand");
            if (wandSlot != null && !physicalActive) Apply(wandSlot);
            Quaternion pose = mage.wand.transform.localRotation;
            Transform parent = mage.wand.transform.parent;
            string parentName = parent == null ? "" : parent.name;
            // Hand byte is 0 when the wand's parent name contains "left" in any case, otherwise 1;
            // a wand with no parent counts as right.
            byte hand = parentName.IndexOf("left", StringComparison.OrdinalIgnoreCase) >= 0 ? (byte)0 : (byte)1;
            // Skips the send when the hand is unchanged and the rotation differs from the last
            // sent one by less than 0.05 degrees.
            if (sentAbsoluteWandRotation && sentAbsoluteHand == hand &&
                Quaternion.Angle(sentAbsoluteRotation, pose) < 0.05f) return;
            try
            {
                // Message 10 payload: one hand byte followed by the quaternion's x, y, z, w as
                // floats.
                entity.CallServerComponent("Runemage", 10, delegate(BinaryWriter writer)
                {
                    writer.Write(hand);
                    writer.Write(pose.x);
                    writer.Write(pose.y);
                    writer.Write(pose.z);
                    writer.Write(pose.w);
                });
                // The dedupe state is updated only after the call returns without throwing, so a
                // failed send is retried on the next sync.
                sentAbsoluteWandRotation = true;
                sentAbsoluteHand = hand;
                sentAbsoluteRotation = pose;
                LogVerbose("Sent ACTUAL wand local rotation to server for hand " + hand + ": " +
                    pose.eulerAngles + " (quat " + pose + ")");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not sync actual wand rotation: " + ex.Message);
            }
        }

        // Make the server build the same media-ball origin the client animates. It is a LOCAL
        // vector on the synchronized wand, so it follows hand switches that replace
        // wand.transform before cast. No remote scene lookup.
        private void SendWandTipGeometry(NetEntity entity, Runemage mage)
        {
            // Sent once per resync; the flag is cleared by the 30 s timer, a new entity, a cast,
            // or any change to a profile.
            if (sentWandTipGeometry || RunemageTipField == null || mage == null || mage.wand == null) return;
            GameObject tipObject = RunemageTipField.GetValue(mage) as GameObject;
            if (tipObject == null) return;
            Transform wand = mage.wand.transform;
            // Both values are expressed in the wand's own space, so they do not change when the
            // wand moves or is reparented.
            Vector3 localTipPosition = wand.InverseTransformPoint(tipObject.transform.position);
            Quaternion localTipRotation =
                Quaternion.Inverse(wand.rotation) * tipObject.transform.rotation;
            // Conservative wand geometry check: reject impossible/default values.
            if (localTipPosition.sqrMagnitude < 0.0001f || localTipPosition.sqrMagnitude > 2.25f)
            {
                // The squared bounds mean the tip must lie between 0.01 m and 1.5 m from the wand
                // origin; for example (0, 0, 0.3) gives 0.09 and passes, while the origin itself
                // is rejected.
                Logger.LogWarning("WandTip geometry outside expected bounds; not synchronizing: " +
                    localTipPosition);
                return;
            }
            try
            {
                // Message 9 payload: local tip position x, y, z followed by local tip rotation x,
                // y, z, w, all floats.
                entity.CallServerComponent("Runemage", 9, delegate(BinaryWriter writer)
                {
                    writer.Write(localTipPosition.x);
                    writer.Write(localTipPosition.y);
                    writer.Write(localTipPosition.z);
                    writer.Write(localTipRotation.x);
                    writer.Write(localTipRotation.y);
                    writer.Write(localTipRotation.z);
                    writer.Write(localTipRotation.w);
                });
                sentWandTipGeometry = true;
                LogVerbose("Sent original WandTip prefab geometry to server: " + localTipPosition);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not send Runemage WandTip geometry: " + ex.Message);
            }
        }

        /// <summary>
        /// Both hands resolve through CanonicalSlot to the Wand_Right profile, so the two calls
        /// send the same clamped Euler offset and differ only in the hand byte.
        /// </summary>
        private void SendWandRotation(NetEntity entity, byte hand, Slot slot, ref bool sent, ref Vector3 lastRotation)
        {
            Vector3 rotation = LimitRotation(EffectiveRotation(slot));
            // Exact Vector3 equality; any change to the stored profile resends it.
            if (sent && lastRotation == rotation) return;
            try
            {
                entity.CallServerComponent("Runemage", 8, delegate(BinaryWriter writer)
                {
                    writer.Write(hand);
                    writer.Write(0f); writer.Write(0f); writer.Write(0f); // reserved/compatibility
                    writer.Write(rotation.x); writer.Write(rotation.y); writer.Write(rotation.z);
                });
                if (!sent) LogVerbose("Sent Runemage hand " + hand + " rotation to server: " + rotation);
                sent = true;
                lastRotation = rotation;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not send Runemage rotation: " + ex.Message);
            }
        }

        /// <summary>
        /// Clamps each axis to the configured limit, which is itself capped to 0..60. Example: a
        /// limit of 90 becomes 60, so (75, -10, -200) becomes (60, -10, -60); a negative limit
        /// becomes 0, which zeroes every axis.
        /// </summary>
        private Vector3 LimitRotation(Vector3 rotation)
        {
            float limit = Mathf.Min(60f, Mathf.Max(0f, rotationLimit.Value));
            return new Vector3(
                Mathf.Clamp(rotation.x, -limit, limit),
                Mathf.Clamp(rotation.y, -limit, limit),
                Mathf.Clamp(rotation.z, -limit, limit));
        }

        /// <summary>
        /// Records a transform's local pose the first time it is asked for and returns that same
        /// object on every later call. It returns null only for a null transform.
        /// </summary>
        private WeaponBaseline CaptureBaseline(Transform transform)
        {
            if (transform == null) return null;
            WeaponBaseline baseline;
            if (!originalPoses.TryGetValue(transform, out baseline))
            {
                // The first settled pose is the actual native wrist/hold point.
                baseline = new WeaponBaseline { Position = transform.localPosition, Rotation = transform.localRotation };
                originalPoses.Add(transform, baseline);
                LogVerbose("Captured original weapon pose for " + transform.name + ": " + baseline.Position + " / " + baseline.Rotation.eulerAngles);
            }
            return baseline;
        }

        /// <summary>
        /// Cancels calibration and restores both objects, then blocks them for 3 frames. Example: a
        /// switch at frame 100 skips frames 100 to 102, and the scan at frame 103 records each
        /// object's post-switch pose for its new hand.
        /// </summary>
        internal static void BeforeWeaponHandSwitch(GameObject first, GameObject second)
        {
            if (Instance == null || !Instance.Active) return;
            Instance.CancelCalibration();
            Instance.RestoreBaseline(first);
            Instance.RestoreBaseline(second);
            // SwitchWieldHands runs before the native pose rewrite. Let both transforms settle
            // for a few frames, then capture the post-switch rest pose.
            if (first != null) Instance.handSettlingUntil[first.transform] = Time.frameCount + 3;
            if (second != null) Instance.handSettlingUntil[second.transform] = Time.frameCount + 3;
        }

        /// <summary>
        /// Acts only on transforms the plugin had modified. It prefers the bound slot's per-hand
        /// base pose and falls back to the first captured pose when no current slot owns the
        /// transform.
        /// </summary>
        private void RestoreBaseline(GameObject obj)
        {
            if (obj == null) return;
            Transform transform = obj.transform;
            if (!modifiedByPlugin.Remove(transform)) return;
            Slot current = null;
            foreach (Slot slot in slots.Values)
                if (slot.Transform == transform && SlotIsCurrent(slot)) { current = slot; break; }
            if (current != null)
            {
                transform.localRotation = current.BaseRotation;
                transform.localPosition = current.BasePosition;
            }
            else
            {
                WeaponBaseline baseline;
                if (originalPoses.TryGetValue(transform, out baseline))
                {
                    transform.localRotation = baseline.Rotation;
                    transform.localPosition = baseline.Position;
                }
            }
            RestoreBowUi();
        }
        /// <summary>
        /// Forces an immediate rescan so the slots follow the weapons to their new controllers.
        /// </summary>
        internal static void AfterWeaponHandSwitch()
        {
            if (Instance == null || !Instance.Active) return;
            Instance.nextScan = 0f;
        }

        /// <summary>
        /// True only for components whose nearest PlayerAvatar ancestor is under local control, so
        /// other players' wands never trigger a sync.
        /// </summary>
        internal static bool IsOwnWeaponComponent(Component component)
        {
            if (Instance == null || component == null) return false;
            PlayerAvatar avatar = component.GetComponentInParent<PlayerAvatar>();
            return avatar != null && avatar.localControl;
        }

        /// <summary>
        /// Reads a weapon GameObject from a Swordboard through one of the reflected fields below;
        /// null when either argument or the stored value is missing.
        /// </summary>
        internal static GameObject WarriorWeapon(Swordboard warrior, FieldInfo field)
        {
            if (warrior == null || field == null) return null;
            return field.GetValue(warrior) as GameObject;
        }

        // Vanilla opens the player menu by enabling a prefab, then calls its Initialize.  Hook the
        // existing menu loader directly so other mods can arrange their own prefab calls.
        internal static void BeforePlayerMenuInit(PlayerCharacter player)
        {
            if (Instance == null || !Instance.Active || player == null) return;
            // Attaches the menu receiver only once per player object.
            if (player.GetComponent<CalibrationMenuReceiver>() == null)
                player.gameObject.AddComponent<CalibrationMenuReceiver>();
        }

        // Do not clone the menu; insert our tab into the existing overlay/tab/page hierarchy.
        internal static string InjectPlayerMenuText(TextAsset asset)
        {
            string originalHtml = asset == null ? null : asset.text;
            // The marker string makes injection idempotent: HTML that already contains the tab is
            // returned unchanged.
            if (Instance == null || !Instance.Active || string.IsNullOrEmpty(originalHtml) ||
                originalHtml.Contains("tordatro-weapon-tab")) return originalHtml;
            try
            {
                // A null result from the injector means no change, so the original markup is kept.
                string modified = PlayerMenuMarkup.Inject(originalHtml);
                if (modified == null) return originalHtml;
                Instance.LogVerbose("Installed Weapons tab into the player Settings menu HTML.");
                return modified;
            }
            catch (Exception ex)
            {
                Instance.Logger.LogWarning("Could not inject Weapons tab HTML: " + ex);
                return originalHtml;
            }
        }

        internal bool IsCalibrating { get { return physicalActive; } }
        internal string SelectedWeapon { get { return selectedType; } }

        /// <summary>
        /// Looks up both hand slots for a type; the right-hand slot wins when both are current.
        /// Returns null for an unknown type or when neither slot is bound and active.
        /// </summary>
        private Slot FindAvailableWeapon(string type)
        {
            if (string.IsNullOrEmpty(type)) return null;
            Slot right, left;
            if (!slots.TryGetValue(type + "_Right", out right) ||
                !slots.TryGetValue(type + "_Left", out left)) return null;
            if (SlotIsCurrent(right)) return right;
            if (SlotIsCurrent(left)) return left;
            return null;
        }

        /// <summary>
        /// Current means bound, active, still under the parent recorded at binding, and somewhere
        /// below the controller named by the slot id's hand.
        /// </summary>
        private static bool SlotIsCurrent(Slot slot)
        {
            if (slot == null || slot.Transform == null || slot.Parent == null ||
                !slot.Transform.gameObject.activeInHierarchy ||
                slot.Transform.parent != slot.Parent) return false;
            // Keep the newly-equipped weapon bound to its own controller so that a TwoHand hand
            // swap does not put the selected slot KEY on the weapon now held by the opposite hand.
            string hand = slot.Id.EndsWith("_Left", StringComparison.Ordinal) ? "left" : "right";
            return IsUnderController(slot.Transform, hand);
        }

        internal bool IsAvailable(string type) { return Active && FindAvailableWeapon(type) != null; }

        internal bool SelectWeapon(string type)
        {
            // Selection is locked during calibration, and only a type with a current weapon can be
            // chosen.
            if (!Active || physicalActive || FindAvailableWeapon(type) == null) return false;
            selectedType = type;
            LogVerbose("VR calibration selected " + type + ".");
            return true;
        }

        /// <summary>
        /// Requires a selected, available type, and refuses a nocked bow.
        /// </summary>
        internal bool StartCalibration()
        {
            if (!Active || physicalActive) return false;
            Slot slot = FindAvailableWeapon(selectedType);
            // Do not begin a fresh physical calibration while Ranger is already nocked.
            if (slot == null || (selectedType == "Bow" && IsBowNocked())) return false;
            Apply(slot); // ensure we pivot around the pose that is actually visible
            physicalSlot = slot;
            // The visible world rotation at start becomes the frozen rotation that LateUpdate
            // keeps reapplying.
            heldWorldRotation = slot.Transform.rotation;
            physicalActive = true;
            // Marks the transform so Disconnect, a reset or a hand switch will restore it even if
            // calibration never saves.
            modifiedByPlugin.Add(slot.Transform);
            LogVerbose("VR physical rotation calibration started for " + slot.Id + ". Rotate your weapon controller; use OTHER controller laser to Save.");
            return true;
        }

        /// <summary>
        /// Converts the held rotation into the weapon's base frame, so Apply's BaseRotation *
        /// Euler(offset) reproduces it. Example: with identity parent and base rotations, holding
        /// -10 degrees about X gives Euler x = 350, which SignedAngle turns into -10; values beyond
        /// the limit are clamped by SetRotation.
        /// </summary>
        internal bool SaveCalibration()
        {
            if (!Active || !physicalActive) return false;
            Slot slot = physicalSlot;
            if (slot == null || slot.Transform == null || slot.Transform.parent == null)
            {
                // The calibrated weapon lost its transform or parent, so nothing can be measured;
                // calibration ends with nothing saved.
                CancelCalibration();
                return false;
            }
            // Express the held world rotation relative to the settled native rotation.
            Quaternion parentRotation = slot.Transform.parent.rotation;
            Quaternion deltaLocal = Quaternion.Inverse(parentRotation) * heldWorldRotation;
            Quaternion relative = Quaternion.Inverse(slot.BaseRotation) * deltaLocal;
            Vector3 euler = relative.eulerAngles;
            Vector3 rotation = new Vector3(SignedAngle(euler.x), SignedAngle(euler.y), SignedAngle(euler.z));
            // Cleared before SetRotation so the next LateUpdate uses the stored profile instead of
            // the frozen rotation.
            physicalActive = false;
            physicalSlot = null;
            SetRotation(slot, rotation);
            // Saves immediately rather than waiting for the 0.5 s debounce.
            SaveConfig();
            LogVerbose("VR rotation saved for " + slot.Id + ": " + LimitRotation(rotation));
            return true;
        }

        /// <summary>
        /// Returns the weapon to its stored profile through Apply; the frozen rotation is
        /// discarded.
        /// </summary>
        internal void CancelCalibration()
        {
            if (!physicalActive) return;
            Slot slot = physicalSlot;
            physicalActive = false;
            physicalSlot = null;
            if (slot != null && slot.Transform != null) Apply(slot);
            LogVerbose("VR physical calibration canceled; previous rotation restored.");
        }

        internal bool ResetSelectedRotation()
        {
            // Zeroes the shared profile of the selected type, which also affects the other hand of
            // that type.
            if (!Active || physicalActive) return false;
            Slot slot = FindAvailableWeapon(selectedType);
            if (slot == null) return false;
            SetRotation(slot, Vector3.zero);
            SaveConfig();
            LogVerbose("Reset SELECTED " + selectedType + " to its settled vanilla rotation and attachment pose.");
            return true;
        }

        /// <summary>
        /// Zeroes all profiles, restores each modified transform to its bound hand's base pose (or
        /// else its first-captured pose), and clears the modified set. Each bound slot then goes
        /// through Apply's zero-offset branch, and the cleared sent flags make the next sync send
        /// the zero offsets.
        /// </summary>
        internal bool ResetAllCalibrations()
        {
            if (!Active) return false;
            if (physicalActive) CancelCalibration();
            foreach (Slot slot in slots.Values) slot.Pose.Rotation = Vector3.zero;
            foreach (Slot slot in slots.Values)
                if (slot.Transform != null) RestoreBaseline(slot.Transform.gameObject);
            foreach (var entry in originalPoses)
            {
                if (entry.Key == null || !modifiedByPlugin.Contains(entry.Key)) continue;
                entry.Key.localRotation = entry.Value.Rotation;
                entry.Key.localPosition = entry.Value.Position;
            }
            RestoreBowUi();
            // No offsets remain, so additionally remove the pivot translation on active cached weapons.
            modifiedByPlugin.Clear();
            foreach (Slot slot in slots.Values)
                if (slot.Transform != null) Apply(slot);
            sentWandLeft = false; sentWandRight = false; sentWandTipGeometry = false;
            sentAbsoluteWandRotation = false; nextWandSync = 0f;
            dirty = true; SaveConfig();
            LogVerbose("Reset ALL saved rotations to zero; native weapon poses restored.");
            return true;
        }

        /// <summary>
        /// Keeps the current selection while it is still equipped; otherwise it picks the first
        /// available type in the order Wand, Sword, Shield, Bow, Gun, or null when none is
        /// available.
        /// </summary>
        internal void AutoSelectWeapon()
        {
            if (physicalActive) return;
            if (FindAvailableWeapon(selectedType) != null) return;
            string[] preferred = new string[] { "Wand", "Sword", "Shield", "Bow", "Gun" };
            foreach (string type in preferred)
                if (FindAvailableWeapon(type) != null) { selectedType = type; return; }
            selectedType = null;
        }

        /// <summary>
        /// Example: 350 becomes -10 and 190 becomes -170, while 45 stays 45.
        /// </summary>
        private static float SignedAngle(float degrees)
        {
            // Unity Euler outputs 0..360. Convert to the absolute range [-180, 180], then the
            // caller clamps to the configured +/-RotationDegrees limit.
            return Mathf.DeltaAngle(0f, degrees);
        }

        /// <summary>
        /// Writes the clamped offset to the type's canonical profile, forces a full wand resend,
        /// reapplies the pose, and schedules a save 0.5 s later.
        /// </summary>
        private void SetRotation(Slot slot, Vector3 rotation)
        {
            Slot canonical = CanonicalSlot(slot);
            canonical.Pose.Rotation = LimitRotation(rotation);
            sentWandLeft = false; sentWandRight = false; sentWandTipGeometry = false;
            sentAbsoluteWandRotation = false; nextWandSync = 0f;
            Apply(slot);
            dirty = true;
            nextSave = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Maps both hands of a type to one stored profile. Shield uses its Left slot and every
        /// other type uses its Right slot; an unmatched id maps to itself.
        /// </summary>
        private Slot CanonicalSlot(Slot slot)
        {
            // Profiles are shared between hands; each weapon type stores its rotation in one slot.
            if (slot.Id.StartsWith("Wand_", StringComparison.Ordinal)) return slots["Wand_Right"];
            if (slot.Id.StartsWith("Sword_", StringComparison.Ordinal)) return slots["Sword_Right"];
            if (slot.Id.StartsWith("Shield_", StringComparison.Ordinal)) return slots["Shield_Left"];
            if (slot.Id.StartsWith("Bow_", StringComparison.Ordinal)) return slots["Bow_Right"];
            if (slot.Id.StartsWith("Gun_", StringComparison.Ordinal)) return slots["Gun_Right"];
            return slot;
        }

        private Vector3 EffectiveRotation(Slot slot)
        {
            return CanonicalSlot(slot).Pose.Rotation;
        }

        /// <summary>
        /// Keeps the grip point fixed in parent space. Example: grip (0, 0, 0.1) with an identity
        /// base at the origin gives pivot (0, 0, 0.1); a 90 degree Y turn maps the grip to (0.1, 0,
        /// 0), so the position becomes (-0.1, 0, 0.1) and the grip lands back on (0, 0, 0.1).
        /// </summary>
        private void ApplyLocalRotationAroundGrip(Slot slot, Quaternion localRotation)
        {
            if (slot.Transform == null) return;
            // Scale the fixed native grip point by the weapon's local scale, then offset the same
            // point through our additional rotation. Native hand angle and hold point remain stable.
            Vector3 scaledGrip = Vector3.Scale(slot.Transform.localScale, slot.GripLocal);
            Vector3 pivotWorld = slot.BasePosition + (slot.BaseRotation * scaledGrip);
            slot.Transform.localRotation = localRotation;
            slot.Transform.localPosition = pivotWorld - (localRotation * scaledGrip);
            modifiedByPlugin.Add(slot.Transform);
            // Bow HUD pieces are pivoted by the same rotation so they stay aligned with the moved
            // bow.
            if (slot.Id.StartsWith("Bow_", StringComparison.Ordinal)) ApplyBowUi(slot);
        }

        private void ApplyWorldRotationAroundGrip(Slot slot, Quaternion worldRotation)
        {
            if (slot == null || slot.Transform == null || slot.Parent == null) return;
            // Turns the frozen world rotation into the local rotation it needs under the current
            // parent pose.
            Quaternion localRotation = Quaternion.Inverse(slot.Parent.rotation) * worldRotation;
            ApplyLocalRotationAroundGrip(slot, localRotation);
        }

        /// <summary>
        /// Puts the bow back to its per-hand base pose only if the plugin had moved it, then
        /// restores any displaced HUD.
        /// </summary>
        private void RestoreBowNativeForShot(Slot slot)
        {
            if (slot == null || slot.Transform == null) return;
            if (modifiedByPlugin.Remove(slot.Transform))
            {
                slot.Transform.localPosition = slot.BasePosition;
                slot.Transform.localRotation = slot.BaseRotation;
            }
            RestoreBowUi();
        }

        /// <summary>
        /// Finds the local Archer at PlayerRigv3/Avatar/Archer. It returns false when the Archer is
        /// absent or inactive, or when none of the supported bool fields exist.
        /// </summary>
        private bool IsBowNocked()
        {
            GameObject rigObject = GameObject.Find("PlayerRigv3");
            Transform avatar = rigObject == null ? null : rigObject.transform.Find("Avatar/Archer");
            Component archer = avatar == null ? null : avatar.GetComponent("Archer");
            if (archer == null || !archer.gameObject.activeInHierarchy) return false;
            if (cachedLocalArcher != archer || cachedNockFields == null)
            {
                cachedLocalArcher = archer;
                var found = new List<FieldInfo>();
                foreach (string name in ArcherNockFlags)
                {
                    FieldInfo field = archer.GetType().GetField(name, AnyField);
                    if (field != null && field.FieldType == typeof(bool))
                    {
                        found.Add(field);
                        LogVerbose("Ranger nock detection: " + name + " (bool)");
                    }
                }
                cachedNockFields = found.ToArray();
                if (cachedNockFields.Length == 0 && !loggedMissingNockState)
                {
                    loggedMissingNockState = true;
                    Logger.LogWarning("Ranger has no supported nock-state bool. Bow automatic vanilla-angle mode is unavailable on this build.");
                }
            }
            bool nocked = false;
            foreach (FieldInfo field in cachedNockFields)
            {
                // A field that fails to read counts as not nocked rather than throwing out of
                // LateUpdate.
                try { if ((bool)field.GetValue(archer)) { nocked = true; break; } }
                catch (Exception) { }
            }
            // Logs only on transitions, not every frame.
            if (nocked != bowWasNocked)
            {
                bowWasNocked = nocked;
                LogVerbose(nocked ? "Ranger arrow approaching/nocked: restoring vanilla bow angle." :
                    "Ranger arrow released/removed: restoring idle custom bow angle.");
            }
            return nocked;
        }

        /// <summary>
        /// Does nothing until a settled baseline exists for the weapon. A nocked bow goes native;
        /// an offset under the zero threshold restores the base pose; otherwise the clamped Euler
        /// offset is applied in the weapon's base frame around the grip.
        /// </summary>
        private void Apply(Slot slot)
        {
            if (!SlotIsCurrent(slot) || !originalPoses.ContainsKey(slot.Transform)) return;
            // A just-switched weapon has no base pose for its new hand until it has settled.
            int settlingUntil;
            if (handSettlingUntil.TryGetValue(slot.Transform, out settlingUntil) && Time.frameCount < settlingUntil) return;
            if (slot.Id.StartsWith("Bow_", StringComparison.Ordinal) && IsBowNocked())
            {
                RestoreBowNativeForShot(slot);
                return;
            }
            Vector3 rawRotation = EffectiveRotation(slot);
            Vector3 finalRotation = LimitRotation(rawRotation);
            // A squared length under 0.000001 means the offset is about 0.001 degrees or less on
            // every axis, so it is treated as no offset.
            if (finalRotation.sqrMagnitude < 0.000001f)
            {
                if (modifiedByPlugin.Remove(slot.Transform))
                {
                    slot.Transform.localRotation = slot.BaseRotation;
                    slot.Transform.localPosition = slot.BasePosition;
                }
                if (slot.Id.StartsWith("Bow_", StringComparison.Ordinal)) RestoreBowUi();
                return;
            }
            ApplyLocalRotationAroundGrip(slot, slot.BaseRotation * Quaternion.Euler(finalRotation));
        }

        // The settled vanilla attachment is the grip datum.
        private Vector3 FindGripPoint(Transform weapon, string type)
        {
            // Wand and Sword pivot about their own origin. Any other type without a dedicated
            // finder, such as Gun, pivots about its parent's origin expressed in weapon space,
            // which is the controller point.
            if (type == "Wand" || type == "Sword") return Vector3.zero;
            if (type == "Bow") return FindBowGrip(weapon);
            if (type == "Shield") return FindShieldCenter(weapon);
            return weapon.parent == null ? Vector3.zero : weapon.InverseTransformPoint(weapon.parent.position);
        }

        /// <summary>
        /// Tries three sources in order: the Archer's handlePoint if it is inside this bow and
        /// within 0.16 m of the holding controller, then the nearest child named like a grip within
        /// 0.16 m, then the controller position itself. The result is in bow-local space.
        /// </summary>
        private Vector3 FindBowGrip(Transform bow)
        {
            Vector3 controllerPoint = bow.parent == null ? bow.position : bow.parent.position;
            GameObject playerRoot = GameObject.Find("PlayerRigv3");
            Transform avatar = playerRoot == null ? null : playerRoot.transform.Find("Avatar/Archer");
            Component archer = avatar == null ? null : avatar.GetComponent("Archer");

            Transform handle = FindTransformField(archer, "handlePoint");
            // handlePoint is evidence that this is already in Ranger's bow hierarchy, but it is
            // not always the physical native grip. Accept it only when it is close to the
            // holding controller.
            if (handle != null && (handle == bow || handle.IsChildOf(bow)) &&
                Vector3.Distance(handle.position, controllerPoint) <= 0.16f)
            {
                Vector3 handleLocal = bow.InverseTransformPoint(handle.position);
                LogVerbose("Bow grip pivot: attached handlePoint, hand distance=" +
                    Vector3.Distance(handle.position, controllerPoint).ToString("F3") +
                    "m, local=" + handleLocal);
                return handleLocal;
            }

            // Fallback for a nested marker only.  Do not blindly choose a root sibling;
            // a model/root marker is usually at the center and twists the bow around the limb tips.
            Transform[] markers = bow.GetComponentsInChildren<Transform>(true);
            // The 0.16 m starting distance means only markers closer than that qualify, and the
            // nearest qualifying marker wins.
            Transform nested = null; float nestedDistance = 0.16f;
            foreach (Transform marker in markers)
            {
                if (marker == bow) continue;
                string name = marker.name.ToLowerInvariant();
                // Names are lowercased first, so "BowHandle" or "GripPoint" both match.
                if (name.IndexOf("grip") < 0 && name.IndexOf("bowhandle") < 0 && name.IndexOf("handhold") < 0) continue;
                float distance = Vector3.Distance(marker.position, controllerPoint);
                if (distance < nestedDistance) { nested = marker; nestedDistance = distance; }
            }
            if (nested != null)
            {
                LogVerbose("Bow grip pivot: " + nested.name + ", hand distance=" + nestedDistance.ToString("F3") + "m");
                return bow.InverseTransformPoint(nested.position);
            }
            // No known nested marker exists; use the holding controller's position as the grip,
            // not the model's center or root origin.
            Vector3 rigidCenter = bow.InverseTransformPoint(controllerPoint);
            LogVerbose("Bow grip pivot: using holding-controller grip, local=" + rigidCenter +
                "; rejected handlePoint=" + (handle == null ? "missing" :
                Vector3.Distance(handle.position, controllerPoint).ToString("F3") + "m from hand"));
            return rigidCenter;
        }

        /// <summary>
        /// Prefers a BoxCollider centre within 0.6 m of the wrist, with a 0.1 m bonus for names
        /// containing "shield". Example: "ShieldBox" at 0.3 m scores 0.2 and beats an unnamed box
        /// at 0.25 m. It falls back to the nearest renderer within 0.6 m, then to the wrist point.
        /// </summary>
        private Vector3 FindShieldCenter(Transform shield)
        {
            Vector3 wristPoint = shield.parent == null ? shield.position : shield.parent.position;
            // Prefer a nearby BoxCollider (favouring names containing "shield") as the rotation
            // datum, with no combat collider or model changes.
            BoxCollider blockVolume = null; float closest = float.MaxValue;
            BoxCollider[] colliders = shield.GetComponentsInChildren<BoxCollider>(true);
            foreach (BoxCollider collider in colliders)
            {
                Vector3 center = collider.transform.TransformPoint(collider.center);
                float distance = Vector3.Distance(center, wristPoint);
                if (distance > 0.6f) continue;
                string name = collider.name.ToLowerInvariant();
                float preference = distance + (name.IndexOf("shield") >= 0 ? -0.1f : 0f);
                if (preference < closest) { blockVolume = collider; closest = preference; }
            }
            if (blockVolume != null)
            {
                Vector3 world = blockVolume.transform.TransformPoint(blockVolume.center);
                LogVerbose("Shield center pivot: BoxCollider " + blockVolume.name +
                    ", wrist distance=" + Vector3.Distance(world, wristPoint).ToString("F3") + "m");
                return shield.InverseTransformPoint(world);
            }
            // Renderer bounds are world-space boxes, so their centre is converted into
            // shield-local space below.
            Renderer[] renderers = shield.GetComponentsInChildren<Renderer>(true);
            Renderer bestRenderer = null; float best = float.MaxValue;
            foreach (Renderer renderer in renderers)
            {
                float d = Vector3.Distance(renderer.bounds.center, wristPoint);
                if (d < best && d < 0.6f) { bestRenderer = renderer; best = d; }
            }
            if (bestRenderer != null)
            {
                LogVerbose("Shield center pivot: Renderer " + bestRenderer.name + ", wrist distance=" + best.ToString("F3") + "m");
                return shield.InverseTransformPoint(bestRenderer.bounds.center);
            }
            Logger.LogWarning("Shield has no nearby block box or renderer; using wrist/controller fallback, not changing any combat colliders.");
            return shield.InverseTransformPoint(wristPoint);
        }

        /// <summary>
        /// Puts each displaced HUD transform back to its baseline; entries that were destroyed or
        /// reparented since sampling are skipped and stay marked as applied.
        /// </summary>
        private void RestoreBowUi()
        {
            foreach (var entry in bowUiBaselines)
            {
                Transform ui = entry.Key;
                UiBaseline baseline = entry.Value;
                if (ui == null || baseline.Parent == null || ui.parent != baseline.Parent || !baseline.Applied) continue;
                ui.localPosition = baseline.Position;
                ui.localRotation = baseline.Rotation;
                baseline.Applied = false;
            }
        }

        // Do not parent Archer HUD objects into slot.Transform. That transform is the relocated
        // weapon; nesting makes the existing rotation multiply again. Instead, pivot the original
        // child around the weapon's deployment point and keep the baseline until restoration.
        // By default, rotate only UI already below this weapon's own controller; avatar bars are
        // allowed explicitly by the caller.
        private void SyncSeparateBowUi(Transform ui, string displayName, Slot slot, Quaternion relativeRotation, Vector3 pivotWorld, bool allowAvatarBar)
        {
            // UI that is the weapon, lies inside it, or contains it already moves with the weapon,
            // so moving it here would apply the rotation twice.
            if (ui == null || ui == slot.Transform || ui.IsChildOf(slot.Transform) || slot.Transform.IsChildOf(ui)) return;
            string hand = slot.Id.EndsWith("_Left") ? "left" : "right";
            if (!allowAvatarBar && !IsUnderController(ui, hand)) return;
            UiBaseline baseline;
            // Retain baselines for ordinary vanilla hand switches.  Only replace if the UI
            // reports a different parent; then sample at that moment and log it.
            if (!bowUiBaselines.TryGetValue(ui, out baseline) || baseline.Parent != ui.parent)
            {
                // Never treat distant UI as weapon UI.
                float maxDistance = allowAvatarBar ? 3.0f : 0.75f;
                // A new baseline is sampled only when the UI is within 0.75 m of the grip, or
                // within 3 m for avatar bars; anything farther is ignored for this frame.
                if (Vector3.Distance(ui.position, pivotWorld) > maxDistance) return;
                baseline = new UiBaseline { Parent = ui.parent, Position = ui.localPosition, Rotation = ui.localRotation };
                bowUiBaselines[ui] = baseline;
                LogVerbose("Bow UI sync: " + displayName + " => " + ui.name);
            }
            // Always recomputed from the baseline, never from the current pose, so repeated frames
            // do not accumulate rotation.
            Vector3 basePosition = baseline.Parent.TransformPoint(baseline.Position);
            Quaternion baseWorldRotation = baseline.Parent.rotation * baseline.Rotation;
            // Rotates the baseline world pose about the grip pivot by the bow's rotation relative
            // to its base, so the UI keeps its offset from the grip.
            ui.position = pivotWorld + (relativeRotation * (basePosition - pivotWorld));
            ui.rotation = relativeRotation * baseWorldRotation;
            baseline.Applied = true;
        }

        private Transform FindGroupedBowHud(PlayerAvatar avatar, Slot slot, Vector3 pivotWorld)
        {
            if (avatar == null || slot == null || slot.Transform == null) return null;
            // PlayerAvatar.playerHud is the stock whole avatar HUD; superBar, classBar and
            // staminaBar are expected below it. Move the whole object as one unit.
            Transform hud = FindTransformField(avatar, "playerHud");
            if (hud == null) return null;
            if (hud == slot.Transform || hud.IsChildOf(slot.Transform) || slot.Transform.IsChildOf(hud)) return null;
            // Never moves the avatar itself or its root, since that would carry the whole player
            // with the bow.
            if (hud == avatar.transform || hud == avatar.transform.root) return null;
            // Bounded sanity check: the hand-held bow pivot must lie in the native HUD's
            // spatial neighbourhood.
            if (Vector3.Distance(hud.position, pivotWorld) > 3.0f) return null;
            // Counts how many of the three meters are the HUD or lie under it; at least two are
            // required before it is treated as one group.
            int confirmed = 0;
            string[] expectedBars = new string[] { "superBar", "classBar", "staminaBar" };
            foreach (string bar in expectedBars)
            {
                Transform barTransform = FindTransformField(avatar, bar);
                if (barTransform != null && (barTransform == hud || barTransform.IsChildOf(hud))) confirmed++;
            }
            if (confirmed < 2)
            {
                if (warnedUi.Add("HudHierarchyUnconfirmed")) Logger.LogWarning("Bow HUD: PlayerAvatar.playerHud (" + hud.name + ") does not contain at least two of superBar/classBar/staminaBar; not moving it. Found " + confirmed + " matching children.");
                return null;
            }
            if (warnedUi.Add("HudRootConfirmed")) LogVerbose("Bow HUD group: PlayerAvatar.playerHud = " + hud.name + ", matching bar children=" + confirmed + "; moving the group as one unit.");
            return hud;
        }

        /// <summary>
        /// Computes the bow's rotation relative to its base world pose and the world-space grip
        /// pivot, then moves the grouped HUD, a separate class bar, and the Archer UI fields about
        /// that pivot.
        /// </summary>
        private void ApplyBowUi(Slot slot)
        {
            GameObject rigObject = GameObject.Find("PlayerRigv3");
            Transform avatar = rigObject == null ? null : rigObject.transform.Find("Avatar/Archer");
            Component archer = avatar == null ? null : avatar.GetComponent("Archer");
            if (archer == null || slot.Transform == null || slot.Parent == null) return;
            // Rotate about the deployment/controller point that the vanilla code used.
            Quaternion baseWorldRotation = slot.Parent.rotation * slot.BaseRotation;
            // Example: with the base equal to the current rotation this is identity, and the UI
            // stays at its baseline.
            Quaternion relativeRotation = slot.Transform.rotation * Quaternion.Inverse(baseWorldRotation);
            // The same grip pivot as ApplyLocalRotationAroundGrip, converted to world space.
            Vector3 pivotWorld = slot.Parent.TransformPoint(slot.BasePosition + (slot.BaseRotation * Vector3.Scale(slot.Transform.localScale, slot.GripLocal)));

            Transform playerAvatarTransform = rigObject.transform.Find("Avatar");
            PlayerAvatar playerAvatar = playerAvatarTransform == null ? null :
                playerAvatarTransform.GetComponent<PlayerAvatar>();

            Transform groupedHud = FindGroupedBowHud(playerAvatar, slot, pivotWorld);
            if (groupedHud != null)
                SyncSeparateBowUi(groupedHud, "PlayerAvatar.playerHud (meter group)",
                    slot, relativeRotation, pivotWorld, true);

            // The class bar is looked up on the avatar first and then on the Archer, and is moved
            // on its own only when it is not already inside the grouped HUD.
            Transform originalClassBar = FindTransformField(playerAvatar, "classBar");
            if (originalClassBar == null) originalClassBar = FindTransformField(archer, "classBar");
            if (originalClassBar != null &&
                (groupedHud == null ||
                 (originalClassBar != groupedHud && !originalClassBar.IsChildOf(groupedHud))))
                SyncSeparateBowUi(originalClassBar, "ClassBar (separate)",
                    slot, relativeRotation, pivotWorld, true);
            if (groupedHud == null && warnedUi.Add("NoGroupedHud"))
                Logger.LogWarning("Bow HUD group not found; individual Archer indicators still follow, but the player meters may remain detached.");

            // Missing or unreadable fields are skipped. Children that overlap the grouped HUD or
            // the class bar are skipped so nothing is moved twice.
            foreach (string fieldName in ArcherUiFields)
            {
                FieldInfo field = archer.GetType().GetField(fieldName, AnyField);
                if (field == null) continue;
                object value;
                try { value = field.GetValue(archer); }
                catch (Exception) { continue; }
                foreach (Transform child in AsTransforms(value))
                {
                    // Never move groupedHud a second time if Archer merely caches one of its meters.
                    if ((groupedHud != null && (child == groupedHud || child.IsChildOf(groupedHud) || groupedHud.IsChildOf(child))) ||
                        (originalClassBar != null && (child == originalClassBar || child.IsChildOf(originalClassBar) || originalClassBar.IsChildOf(child)))) continue;
                    SyncSeparateBowUi(child, "Archer." + fieldName, slot, relativeRotation, pivotWorld, false);
                }
            }
            // The warning fires only when no UI baseline has been recorded at all, and only once.
            if (bowUiBaselines.Count == 0 && warnedUi.Add("NoUi"))
                Logger.LogWarning("No separate Archer UI transforms matched the safe bow-UI attachment criteria. Bow model will rotate, but additional UI might need a hierarchy dump to locate exactly.");
        }

        /// <summary>
        /// Flattens a reflected field value into Transforms: a single Transform, GameObject or
        /// Component yields one, and a collection yields the transform of each GameObject or
        /// Component item. Anything else yields nothing.
        /// </summary>
        private static IEnumerable<Transform> AsTransforms(object value)
        {
            if (value == null) yield break;
            Transform transform = value as Transform;
            if (transform == null)
            {
                GameObject gameObject = value as GameObject;
                Component component = value as Component;
                if (gameObject != null) transform = gameObject.transform; else if (component != null) transform = component.transform;
            }
            if (transform != null)
            {
                yield return transform;
                yield break;
            }
            IEnumerable enumerable = value as IEnumerable;
            // A string is itself an IEnumerable of chars, so it is excluded explicitly.
            if (enumerable == null || value is string) yield break;
            foreach (object item in enumerable)
            {
                GameObject gameObject = item as GameObject;
                Component component = item as Component;
                if (gameObject != null) yield return gameObject.transform;
                else if (component != null) yield return component.transform;
            }
        }

        /// <summary>
        /// Bow and Gun are resolved through their owner component's field; other types are found by
        /// a fixed child path.
        /// </summary>
        private static bool IsAdditionalWeapon(string name) { return name == "Bow" || name == "Gun"; }

        // Gun and Bow are excluded from TwoHand's global WieldableCollection. Equipping one into
        // an occupied hand places it under the OPPOSITE controller. Resolve the specific local
        // weapon transform for its actual physical controller rather than requiring a static path.
        private Transform ResolveAdditionalWeapon(Transform rig, string kind, string hand)
        {
            // Gun is read from Orbhealer.leftBow and Bow from Archer.thisBow; the owner must exist
            // under PlayerRigv3/Avatar and be active.
            string ownerName = kind == "Gun" ? "Orbhealer" : "Archer";
            string fieldName = kind == "Bow" ? "thisBow" : "leftBow"; // Archer's bow is thisBow; Orbhealer's is leftBow.
            Transform avatarOwner = rig.Find("Avatar/" + ownerName);
            if (avatarOwner == null || !avatarOwner.gameObject.activeInHierarchy) return null;
            Component owner = avatarOwner.GetComponent(ownerName);
            if (owner == null || !owner.gameObject.activeInHierarchy) return null;
            Transform weapon = FindTransformField(owner, fieldName);
            if (weapon == null || !weapon.gameObject.activeInHierarchy)
            {
                string missingKey = ownerName + "." + fieldName;
                if (missingWeaponFieldLogged.Add(missingKey)) Logger.LogWarning("Could not locate " + ownerName + "." + fieldName + "; " + kind + " calibration will remain inactive until equipped.");
                return null;
            }
            // Walks up the ancestors looking for the controller named after this slot's hand, so a
            // weapon under the opposite controller is not bound to this slot.
            Transform candidate = weapon;
            while (candidate != null)
            {
                if (string.Equals(candidate.name, "Controller (" + hand.ToLowerInvariant() + ")", StringComparison.OrdinalIgnoreCase))
                    return weapon;
                candidate = candidate.parent;
            }
            // Logged once per type, hand and parent name; the slot stays unbound until a later
            // scan finds the weapon under the matching controller.
            string key = kind + " / " + hand + " / " + weapon.parent.name;
            if (unusualWeaponParentLogged.Add(key))
                LogVerbose("Found " + ownerName + "." + fieldName + " under " + weapon.parent.name + "; waiting for controller attachment for " + hand + ".");
            return null; // TwoHand may need one frame after activation to attach under a controller.
        }

        /// <summary>
        /// The name comparison ignores case, and the walk continues to the root, so nesting depth
        /// below the controller does not matter.
        /// </summary>
        private static bool IsUnderController(Transform weapon, string hand)
        {
            string expected = "Controller (" + hand + ")";
            Transform t = weapon;
            while (t != null)
            {
                if (string.Equals(t.name, expected, StringComparison.OrdinalIgnoreCase)) return true;
                t = t.parent;
            }
            return false; // refuses cross-hand/root leakage rather than guessing
        }

        /// <summary>
        /// Searches the type and then its base types for a field with this name. The first
        /// declaration found decides the result: if its value is not a Transform, GameObject or
        /// Component, the result is null and no further base type is searched.
        /// </summary>
        private static Transform FindTransformField(Component component, string name)
        {
            if (component == null) return null;
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) continue;
                try
                {
                    object value = field.GetValue(component);
                    Transform transform = value as Transform;
                    if (transform != null) return transform;
                    GameObject gameObject = value as GameObject;
                    if (gameObject != null) return gameObject.transform;
                    Component otherComponent = value as Component;
                    if (otherComponent != null) return otherComponent.transform;
                }
                catch (Exception) { }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Runs at most every 0.25 s unless nextScan was zeroed. For each id it resolves the
        /// weapon, records the settled pose, chooses the per-hand base and grip, then applies the
        /// offset; it ends by re-validating the selection.
        /// </summary>
        private bool RefreshIfNeeded()
        {
            if (Time.unscaledTime < nextScan) return true;
            nextScan = Time.unscaledTime + 0.25f;
            GameObject rigObject = GameObject.Find("PlayerRigv3");
            if (rigObject == null) return false;
            Transform rig = rigObject.transform;
            foreach (string id in TargetIds)
            {
                Slot slot = slots[id];
                string[] parts = id.Split(new[] { '_' });
                // For Wand, Sword and Shield this gives the fixed path, e.g. "Controller
                // (right)/Sword".
                string expectedHand = parts[1] == "Right" ? "Controller (right)" : "Controller (left)";
                Transform weapon = IsAdditionalWeapon(parts[0]) ?
                    ResolveAdditionalWeapon(rig, parts[0], parts[1]) :
                    rig.Find(expectedHand + "/" + parts[0]);
                // Unchanged means the same transform under the same parent as the last scan.
                bool unchanged = slot.Transform == weapon && weapon != null && slot.Parent == weapon.parent;
                int settlingUntil = 0;
                bool isSettling = weapon != null && handSettlingUntil.TryGetValue(weapon, out settlingUntil);
                // While still settling the slot is rebound but no pose is read, and nextScan is
                // zeroed so the scan repeats every frame until the settle frame passes.
                if (isSettling && Time.frameCount < settlingUntil)
                {
                    slot.Transform = weapon;
                    slot.Parent = weapon.parent;
                    nextScan = 0f;
                    continue;
                }
                // Already bound, baselined and not just switched, so nothing needs recomputing.
                if (unchanged && originalPoses.ContainsKey(weapon) && !isSettling)
                    continue;
                slot.Transform = weapon;
                slot.Parent = weapon == null ? null : weapon.parent;
                if (weapon == null || !weapon.gameObject.activeInHierarchy) continue;
                WeaponBaseline poseAtEquip;
                // The first scan only notes the frame; a later scan at least 2 frames on captures
                // the baseline. Example: first seen at frame 500, so frames 500 and 501 are
                // skipped and the capture happens at frame 502 or later.
                if (!originalPoses.TryGetValue(weapon, out poseAtEquip))
                {
                    int firstSeen;
                    if (!firstSeenFrames.TryGetValue(weapon, out firstSeen))
                    {
                        firstSeenFrames[weapon] = Time.frameCount;
                        continue;
                    }
                    if (Time.frameCount - firstSeen < 2) continue;
                    // Capture the settled VANILLA pose, not the temporarily deployed pose from the
                    // previous sibling. TwoHand can relink an object before its native pose settles.
                    poseAtEquip = CaptureBaseline(weapon);
                }
                Dictionary<string, WeaponBaseline> handPoses;
                if (!nativePoseByHand.TryGetValue(weapon, out handPoses))
                {
                    handPoses = new Dictionary<string, WeaponBaseline>();
                    nativePoseByHand.Add(weapon, handPoses);
                }
                // Across hand switches on the SAME GameObject, the side profile is the native
                // design datum.  Never let one hand's modified grip become another hand's baseline.
                WeaponBaseline sideBaseline;
                // The first scan after a hand switch reads the new native pose as this hand's
                // base, unless the plugin's own offset is still on the transform.
                if (isSettling && !modifiedByPlugin.Contains(weapon))
                {
                    sideBaseline = new WeaponBaseline { Position = weapon.localPosition, Rotation = weapon.localRotation };
                    handPoses[parts[1]] = sideBaseline;
                    handSettlingUntil.Remove(weapon);
                    LogVerbose("Captured post-switch vanilla " + id + " grip pose: " + sideBaseline.Position + " / " + sideBaseline.Rotation.eulerAngles);
                }
                else if (!handPoses.TryGetValue(parts[1], out sideBaseline))
                {
                    sideBaseline = new WeaponBaseline { Position = poseAtEquip.Position, Rotation = poseAtEquip.Rotation };
                    handPoses[parts[1]] = sideBaseline;
                }
                slot.BasePosition = sideBaseline.Position;
                slot.BaseRotation = sideBaseline.Rotation;
                // The grip is found once per weapon and cached on its first baseline.
                if (!poseAtEquip.GripKnown)
                {
                    poseAtEquip.GripLocal = FindGripPoint(weapon, parts[0]);
                    poseAtEquip.GripKnown = true;
                }
                // The shield centre is searched again on every binding instead of using the cached
                // grip.
                slot.GripLocal = parts[0] == "Shield" ? FindShieldCenter(weapon) : poseAtEquip.GripLocal;
                LogVerbose("Bound " + slot.Id + " to " + weapon.name + "; SETTLED vanilla position " + slot.BasePosition + ", vanilla rotation " + slot.BaseRotation.eulerAngles + ".");
                // Reapplies the stored offset on the new binding at once rather than waiting for
                // LateUpdate.
                Apply(slot);
            }
            // Runs on every completed scan, so the selection follows weapons being equipped or
            // removed.
            AutoSelectWeapon();
            return true;
        }

        /// <summary>
        /// Writes only when something changed, and clears the flag only after Config.Save returns.
        /// </summary>
        private void SaveConfig()
        {
            if (!dirty) return;
            Config.Save();
            dirty = false;
        }

        internal static void ConnectionStarting(object[] args)
        {
            if (Instance == null) return;
            // The reconnect path does not guarantee a disconnect notification. Treat every
            // connection attempt as new and await ConnectionSucceeded() before enabling targets.
            Instance.Disconnect();
            // Uses the first argument only when it is a string; any other value leaves the address
            // null, which later fails verification.
            Instance.requestedAddress = args != null && args.Length > 0 ? args[0] as string : null;
        }

        internal static void ConnectionSucceeded()
        {
            if (Instance == null) return;
            Plugin plugin = Instance;
            // Both the requested address and the host read from InterfaceAPI must pass
            // MatchesServer; either one failing leaves the plugin inactive.
            plugin.connected = plugin.MatchesServer(plugin.requestedAddress) && plugin.MatchesServer(ReadCommunityHost());
            // Forces an immediate scan so weapons are bound as soon as the connection is verified.
            plugin.nextScan = 0f;
            plugin.LogVerbose(plugin.connected ? "TordaTro connection verified; weapon adjustment enabled." : "Non-TordaTro or unverified server; weapon adjustment disabled.");
        }

        internal static void ConnectionEnded()
        {
            if (Instance != null) Instance.Disconnect();
        }

        private static string ReadCommunityHost()
        {
            // Static field read by reflection; returns null when the field is absent or does not
            // hold a string.
            FieldInfo field = typeof(ExtUI.InterfaceAPI).GetField("communityHost", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(null) as string;
        }

        // Accept only the configured host name with the configured API port; an address without
        // an explicit port is accepted for the configured port.
        private bool MatchesServer(string address)
        {
            if (string.IsNullOrEmpty(address) || allowedPort.Value <= 0 || allowedPort.Value > 65535) return false;
            string value = address.Trim();
            int scheme = value.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0) value = "http://" + value;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0) return false;
            if (!string.Equals(uri.Host, allowedHost.Value.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // Preserve an IPv6 literal's brackets and avoid Uri.Port's normalization of scheme defaults.
            string suppliedAuthority = value.Substring(value.IndexOf("://", StringComparison.Ordinal) + 3);
            int terminator = suppliedAuthority.IndexOfAny(new[] { '/', '?', '#' });
            if (terminator >= 0) suppliedAuthority = suppliedAuthority.Substring(0, terminator);
            int colon = suppliedAuthority.LastIndexOf(':');
            bool explicitPort = colon > suppliedAuthority.LastIndexOf(']');
            int suppliedPort = explicitPort ? uri.Port : allowedPort.Value;
            return suppliedPort == allowedPort.Value;
        }

        /// <summary>
        /// Restores every modified weapon and displaced HUD before clearing the maps that hold
        /// their baselines, then unbinds all slots, clears wand sync state and saves pending
        /// config.
        /// </summary>
        private void Disconnect()
        {
            CancelCalibration();
            foreach (Slot slot in slots.Values)
                if (slot.Transform != null) RestoreBaseline(slot.Transform.gameObject);
            foreach (var entry in originalPoses)
            {
                if (entry.Key == null || !modifiedByPlugin.Contains(entry.Key)) continue;
                entry.Key.localRotation = entry.Value.Rotation;
                entry.Key.localPosition = entry.Value.Position;
            }
            RestoreBowUi();
            bowUiBaselines.Clear();
            modifiedByPlugin.Clear();
            cachedLocalArcher = null; cachedNockFields = null; bowWasNocked = false;
            firstSeenFrames.Clear();
            handSettlingUntil.Clear(); nativePoseByHand.Clear();
            originalPoses.Clear();
            missingWeaponFieldLogged.Clear();
            unusualWeaponParentLogged.Clear();
            foreach (Slot slot in slots.Values)
            {
                slot.Transform = null;
                slot.Parent = null;
            }
            connected = false; lastWandSyncEntity = null; sentWandLeft = false; sentWandRight = false;
            sentWandTipGeometry = false; sentAbsoluteWandRotation = false;
            nextWandSync = 0f; nextWandFullResync = 0f;
            requestedAddress = null; selectedType = null; nextScan = 0f;
            SaveConfig();
        }

        /// <summary>
        /// Restores poses, removes the patches, and nulls Instance so any later static call does
        /// nothing.
        /// </summary>
        private void OnDestroy()
        {
            Disconnect();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Instance = null;
        }

        private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Reflected Swordboard fields passed to WarriorWeapon; null if the field does not exist.
        /// </summary>
        internal static readonly FieldInfo WarriorSwordField = typeof(Swordboard).GetField("sword", AnyField);
        internal static readonly FieldInfo WarriorShieldField = typeof(Swordboard).GetField("shield", AnyField);

        /// <summary>
        /// Binding for one id: the current weapon, the parent it was bound under, its per-hand base
        /// pose, its grip pivot, and its config entries.
        /// </summary>
        private sealed class Slot
        {
            internal string Id;
            internal Transform Transform;
            internal Transform Parent;
            internal Vector3 BasePosition;
            internal Quaternion BaseRotation;
            internal Vector3 GripLocal;
            internal PoseConfig Pose;
        }

        /// <summary>
        /// Three float config entries viewed as one Euler vector; setting Rotation writes all three
        /// values in memory and marks nothing dirty by itself.
        /// </summary>
        private sealed class PoseConfig
        {
            internal ConfigEntry<float> Pitch;
            internal ConfigEntry<float> Yaw;
            internal ConfigEntry<float> Roll;
            internal Vector3 Rotation
            {
                get { return new Vector3(Pitch.Value, Yaw.Value, Roll.Value); }
                set { Pitch.Value = value.x; Yaw.Value = value.y; Roll.Value = value.z; }
            }
        }
    }
}
