/*
 * Records the local player's sword-hand position relative to the head on each Swordboard update,
 * and after Swordboard.GetDirection returns it measures that recent movement and may replace a
 * result of 0 or 1. Correction runs only while Active, which needs the Enabled setting and a
 * connection that Connected has checked against the fixed host and port. Harmony patches at the
 * end of the file route game events into the static methods through Instance: updates feed Sample,
 * direction queries go to Correct, and connection events set or clear verification. Per-Swordboard
 * histories are dropped on connect, disconnect, hand switch, unequip and destroy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExtUI;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace QuaroVik
{
    [BepInPlugin("tordatro.warriorswing", "TordaTro Warrior Swing", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// IsTordaTroAddress requires this host, compared case-insensitively, and requires this
        /// port only when an address names a port explicitly.
        /// </summary>
        private const string TordaTroHost = "mod.tordatro.example";
        private const int TordaTroPort = 3000;

        /// <summary>
        /// Positions are head-relative world units. A horizontal result (0 or 1) needs net sideways
        /// movement of at least 0.14 that also exceeds 1.5 times the vertical movement.
        /// </summary>
        private const float MinHorizontalDistance = 0.14f;
        private const float HorizontalDominance = 1.50f;
        /// <summary>
        /// These apply only when the client reported 1. Either the net rise or the peak rise across
        /// the window can promote it to 2.
        /// </summary>
        private const float MinUpwardFromLeft = 0.07f;
        private const float UpwardFromLeftDominance = 0.40f;
        private const float MinPeakUpwardFromLeft = 0.11f;
        private const float PeakUpwardFromLeftDominance = 0.40f;
        private const float MinNetUpwardForPeak = 0.05f;

        /// <summary>
        /// When the client reported 0, only a rise of at least 0.17 that exceeds 1.7 times the
        /// sideways movement promotes it to 2.
        /// </summary>
        private const float MinUpwardFromRight = 0.17f;
        private const float UpwardFromRightDominance = 1.70f;

        /// <summary>
        /// Measure only compares samples aged 60 to 220 ms behind the newest one, and takes net
        /// movement from the sample nearest 135 ms.
        /// </summary>
        private const double MinSampleAgeMs = 60.0;
        private const double MaxSampleAgeMs = 220.0;
        private const double TargetSampleAgeMs = 135.0;
        /// <summary>
        /// Pruning to 300 ms with a 12 ms minimum spacing keeps about 26 samples per history,
        /// within the list's initial capacity of 32.
        /// </summary>
        private const double HistoryMs = 300.0;
        private const double SampleIntervalMs = 12.0;
        /// <summary>
        /// If the newest sample is older than this when measured, the movement counts as
        /// unavailable.
        /// </summary>
        private const double MaxFreshnessMs = 75.0;

        private const BindingFlags InstanceFields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Keyed by Swordboard instance. An entry is created lazily by Sample and removed whenever
        /// that instance's hand state is no longer usable.
        /// </summary>
        private readonly Dictionary<Swordboard, SwingHistory> histories =
            new Dictionary<Swordboard, SwingHistory>();

        private ConfigEntry<bool> enabled;
        private ConfigEntry<bool> debug;
        private Harmony harmony;
        private string attemptedAddress;
        /// <summary>
        /// Only Connected sets this to true. Starting, Disconnected, OnDestroy and a failed patch
        /// setup clear it.
        /// </summary>
        private bool verifiedConnection;
        private int correctionCount;

        internal static Plugin Instance;
        internal bool Active
        {
            get { return verifiedConnection && enabled != null && enabled.Value; }
        }

        /// <summary>
        /// Private Swordboard fields are read through reflection. GetField returns null when a
        /// field is absent, and Awake checks for that before any patch is applied.
        /// </summary>
        private static readonly FieldInfo ControllerField = typeof(Swordboard).GetField(
            "primaryController", InstanceFields);
        private static readonly FieldInfo HeadField = typeof(Swordboard).GetField(
            "playerHead", InstanceFields);
        private static readonly FieldInfo LocalField = typeof(Swordboard).GetField(
            "isLocallyControlled", InstanceFields);
        private static readonly FieldInfo WeaponActiveField = typeof(Swordboard).GetField(
            "primaryActive", InstanceFields);
        private static readonly FieldInfo CommunityHostField = typeof(InterfaceAPI).GetField(
            "communityHost", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Patching happens only after every reflected field has been found, so a missing field
        /// leaves the game unpatched and Enabled set to false.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            enabled = Config.Bind("General", "Enabled", true,
                "Enable the swing direction correction ONLY on mod.tordatro.example:3000.");
            debug = Config.Bind("Logging", "LogEveryReportedSwing", false,
                "Log original/final swing direction and movement measurements during testing.");
            if (ControllerField == null || HeadField == null || LocalField == null ||
                WeaponActiveField == null || CommunityHostField == null)
            {
                enabled.Value = false;
                Logger.LogError("Required Classic Swordboard or InterfaceAPI field missing. " +
                    "Correction disabled (fail safe).");
                return;
            }

            harmony = new Harmony("tordatro.warriorswing");
            try
            {
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                Logger.LogInfo("TordaTro Warrior Swing v1.0 loaded; inactive until verified " +
                    "mod.tordatro.example connection.");
                Logger.LogInfo("Rules: 300ms history, 12ms sampling, 60-220ms evaluation, " +
                    "135ms target; original client UP/DOWN protected.");
            }
            catch (Exception e)
            {
                verifiedConnection = false;
                Logger.LogError("Harmony setup failed; correction disabled: " + e);
                // If PatchAll throws partway through, any patches it already applied are removed,
                // leaving the game as if the plugin were absent.
                if (harmony != null) harmony.UnpatchAll(harmony.Id);
            }
        }

        /// <summary>
        /// Runs before ConnectToServer. It drops any earlier verification and keeps the first
        /// argument as the attempted address; a non-string argument becomes null and later fails
        /// verification.
        /// </summary>
        internal static void Starting(object[] arguments)
        {
            if (Instance == null) return;
            Instance.verifiedConnection = false;
            Instance.ClearHistories();
            Instance.attemptedAddress = (arguments != null && arguments.Length > 0) ? arguments[0] as string : null;
        }

        /// <summary>
        /// Runs after the game reports a connection. Both the address that was passed in and
        /// InterfaceAPI's static communityHost value must match, or correction stays off for the
        /// whole session.
        /// </summary>
        internal static void Connected()
        {
            if (Instance == null) return;
            Plugin p = Instance;
            string host = CommunityHostField == null ? null : CommunityHostField.GetValue(null) as string;
            p.verifiedConnection = IsTordaTroAddress(p.attemptedAddress) && IsTordaTroAddress(host);
            p.ClearHistories();
            p.Logger.LogInfo(p.verifiedConnection
                ? "Verified TordaTro connection; Warrior swing correction active."
                : "Connection is not verified TordaTro; Warrior swing correction inactive.");
        }

        internal static void Disconnected()
        {
            if (Instance == null) return;
            Instance.verifiedConnection = false;
            Instance.attemptedAddress = null;
            Instance.ClearHistories();
        }

        private static bool IsTordaTroAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return false;
            string value = address.Trim();
            // Uri cannot parse a bare "host:port" as absolute, so a scheme is added first.
            if (value.IndexOf("://", StringComparison.Ordinal) < 0) value = "http://" + value;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0)
                return false;
            if (!string.Equals(uri.Host, TordaTroHost, StringComparison.OrdinalIgnoreCase))
                return false;
            string authority = value.Substring(value.IndexOf("://", StringComparison.Ordinal) + 3);
            int end = authority.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0) authority = authority.Substring(0, end);
            // The raw authority text is inspected because Uri substitutes the scheme's default
            // port when none is written. A ':' after the last ']' means an explicit port, which
            // leaves colons inside bracketed IPv6 literals out of the check.
            return authority.LastIndexOf(':') <= authority.LastIndexOf(']') || uri.Port == TordaTroPort;
        }

        /// <summary>
        /// Called before every Swordboard.Update and again from Correct. It appends at most one
        /// head-relative controller position per 12 ms, so the list stays ordered by time.
        /// </summary>
        internal static void Sample(Swordboard warrior)
        {
            Plugin p = Instance;
            if (p == null || !p.Active || warrior == null) return;
            GameObject controller;
            Transform head;
            bool weaponActive;
            if (!TryGetSwordHand(warrior, out controller, out head, out weaponActive))
            {
                // When the hand cannot be read, the stale history is discarded so later samples
                // start fresh.
                p.ClearHistory(warrior);
                return;
            }

            SwingHistory history;
            if (!p.histories.TryGetValue(warrior, out history))
            {
                history = new SwingHistory();
                p.histories.Add(warrior, history);
            }
            // Samples taken from another controller object would mix two hands' positions, so they
            // are discarded.
            if (history.Controller != controller)
            {
                history.Samples.Clear();
                history.Controller = controller;
            }
            double now = ClockMilliseconds();
            if (history.Samples.Count > 0 &&
                now - history.Samples[history.Samples.Count - 1].TimeMs < SampleIntervalMs)
                return;
            // Subtracting the head position cancels movement of the whole body, leaving only the
            // hand's motion relative to the player.
            Vector3 relative = controller.transform.position - head.position;
            if (!Finite(relative)) return;
            history.Samples.Add(new PositionSample(now, relative));
            // The oldest samples sit at the front, so trimming there until the first one is within
            // 300 ms keeps the window contiguous.
            while (history.Samples.Count > 0 && now - history.Samples[0].TimeMs > HistoryMs)
                history.Samples.RemoveAt(0);
        }

        /// <summary>
        /// Only results 0 and 1 are examined. A fresh Sample runs first so the newest position is
        /// at most 12 ms old, and the controller is rechecked so a history from another hand is
        /// never measured.
        /// </summary>
        internal static void Correct(Swordboard warrior, ref int direction)
        {
            Plugin p = Instance;
            if (p == null || !p.Active || warrior == null ||
                (direction != 0 && direction != 1)) return;

            Sample(warrior);
            SwingHistory history;
            GameObject controller;
            Transform head;
            bool weaponActive;
            if (!p.histories.TryGetValue(warrior, out history) ||
                !TryGetSwordHand(warrior, out controller, out head, out weaponActive) ||
                history.Controller != controller) return;

            SwingMeasurement m;
            if (!Measure(history.Samples, head, out m))
            {
                if (p.debug.Value) p.Logger.LogInfo("WarriorSwing Client: " + direction +
                    " | Final: " + direction + " movement=unavailable");
                return;
            }
            int original = direction;
            // The final direction goes back into the caller's return value through the ref
            // parameter.
            direction = CorrectDirection(original, m);
            if (p.debug.Value)
            {
                p.Logger.LogInfo("WarriorSwing Client: " + original + " | Final: " + direction +
                    " horizontal=" + m.Horizontal.ToString("F3") +
                    " vertical=" + m.Vertical.ToString("F3") +
                    " peakUp=" + m.PeakUpward.ToString("F3") +
                    " sampleMs=" + m.SampleAgeMs.ToString("F0") +
                    (original != direction ? " CORRECTED" : ""));
            }
            // Counts changed results since the last ClearHistories.
            if (original != direction) p.correctionCount++;
        }

        /// <summary>
        /// All four private fields are read here. Any reflection or cast exception is reported as
        /// false, so callers treat the hand as unavailable.
        /// </summary>
        private static bool TryGetSwordHand(Swordboard warrior, out GameObject controller,
            out Transform head, out bool weaponActive)
        {
            controller = null;
            head = null;
            weaponActive = false;
            if (warrior == null) return false;
            try
            {
                bool local = (bool)LocalField.GetValue(warrior);
                if (!local) return false;
                weaponActive = (bool)WeaponActiveField.GetValue(warrior);
                if (!weaponActive) return false;
                controller = ControllerField.GetValue(warrior) as GameObject;
                head = HeadField.GetValue(warrior) as Transform;
                return controller != null && controller.activeInHierarchy && head != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The head's right vector is flattened to the horizontal plane and used as the sideways
        /// axis. A length under 0.1 after flattening, as when the head faces almost straight up or
        /// down, gives no usable axis.
        /// </summary>
        private static bool Measure(List<PositionSample> samples, Transform head,
            out SwingMeasurement result)
        {
            result = new SwingMeasurement();
            if (samples == null || samples.Count < 2 || head == null) return false;
            PositionSample latest = samples[samples.Count - 1];
            if (ClockMilliseconds() - latest.TimeMs > MaxFreshnessMs) return false;
            Vector3 heading = head.right;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.01f) return false;
            heading.Normalize();

            int index = -1;
            double bestAge = 0;
            double closest = double.PositiveInfinity;
            float peak = 0f;
            float peakHorizontal = 0f;
            // The loop walks from newer to older samples. With ages 132 and 144 in the window, 132
            // is 3 ms from 135 and is chosen. On an equal distance the newer sample wins because
            // the comparison is strict.
            for (int i = samples.Count - 2; i >= 0; i--)
            {
                double age = latest.TimeMs - samples[i].TimeMs;
                if (age < MinSampleAgeMs || age > MaxSampleAgeMs) continue;
                double distance = Math.Abs(age - TargetSampleAgeMs);
                if (distance < closest)
                {
                    index = i;
                    bestAge = age;
                    closest = distance;
                }
                Vector3 delta = latest.Position - samples[i].Position;
                // peak starts at 0, so it only records upward movement. Its sideways component is
                // kept so CorrectDirection can require the rise to dominate at that same point.
                if (delta.y > peak)
                {
                    peak = delta.y;
                    peakHorizontal = Vector3.Dot(delta, heading);
                }
            }
            // No sample in the 60–220 ms window, for example right after a history reset, leaves
            // the direction unchanged.
            if (index < 0) return false;
            Vector3 movement = latest.Position - samples[index].Position;
            result.Horizontal = Vector3.Dot(movement, heading);
            result.Vertical = movement.y;
            result.PeakUpward = peak;
            result.PeakHorizontal = peakHorizontal;
            result.SampleAgeMs = bestAge;
            // Positive Horizontal means the hand moved toward the head's right.
            return Finite(result.Horizontal) && Finite(result.Vertical) &&
                Finite(result.PeakUpward) && Finite(result.PeakHorizontal);
        }

        /// <summary>
        /// Example: client 1 with Horizontal -0.10 and Vertical 0.08 passes 0.08 &gt;= 0.07 and
        /// 0.08 &gt;= 0.04, so it becomes 2. Client 0 with Horizontal -0.20 and Vertical 0.05 fails
        /// the rise test, but 0.20 &gt;= 0.14 and 0.20 &gt; 0.075, so it becomes 1. A case that
        /// matches no rule keeps the client's value.
        /// </summary>
        private static int CorrectDirection(int clientDirection, SwingMeasurement movement)
        {
            // The original client has bounds-checked UP/DOWN intent. Accepted
            // thrusts may still be refined by using the action's own movement.
            if (clientDirection == 2 || clientDirection == 3) return clientDirection;

            float forward = movement.Horizontal;
            float rise = movement.Vertical;
            float h = Math.Abs(forward);
            float v = Math.Abs(rise);
            if (clientDirection == 1)
            {
                if (rise >= MinUpwardFromLeft && rise >= h * UpwardFromLeftDominance)
                    return 2;
                if (rise >= MinNetUpwardForPeak && movement.PeakUpward >= MinPeakUpwardFromLeft &&
                    movement.PeakUpward >= Math.Abs(movement.PeakHorizontal) * PeakUpwardFromLeftDominance)
                    return 2;
            }
            if (clientDirection == 0 && rise >= MinUpwardFromRight &&
                rise > h * UpwardFromRightDominance)
                return 2;
            // This horizontal rule applies to either input and can swap 0 and 1 according to the
            // sign of the sideways movement.
            if (h >= MinHorizontalDistance && h > v * HorizontalDominance)
                return forward > 0f ? 0 : 1;
            return clientDirection;
        }

        private static bool Finite(Vector3 v)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z);
        }

        private static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }

        /// <summary>
        /// Stopwatch ticks converted to milliseconds give a monotonic clock that does not depend on
        /// Unity frame time or scaling.
        /// </summary>
        private static double ClockMilliseconds()
        {
            return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        }

        private void ClearHistory(Swordboard warrior)
        {
            histories.Remove(warrior);
        }

        /// <summary>
        /// Also resets the correction counter, which therefore counts per connection.
        /// </summary>
        private void ClearHistories()
        {
            histories.Clear();
            correctionCount = 0;
        }

        /// <summary>
        /// Runs after a weapon-hand switch or unequip, so movement from the previous hand never
        /// feeds the next measurement.
        /// </summary>
        internal static void HandChanged(Swordboard warrior)
        {
            if (Instance != null && warrior != null) Instance.ClearHistory(warrior);
        }

        internal static void Destroyed(Swordboard warrior)
        {
            HandChanged(warrior);
        }

        /// <summary>
        /// After unpatching, Instance is cleared so any static hook still reached returns early.
        /// </summary>
        private void OnDestroy()
        {
            verifiedConnection = false;
            ClearHistories();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Instance = null;
        }

        private struct PositionSample
        {
            public readonly double TimeMs;
            /// <summary>
            /// Controller position minus head position, in world space.
            /// </summary>
            public readonly Vector3 Position;

            public PositionSample(double timeMs, Vector3 position)
            {
                TimeMs = timeMs;
                Position = position;
            }
        }

        /// <summary>
        /// Controller records which object the samples came from, and Sample and Correct compare it
        /// by reference.
        /// </summary>
        private sealed class SwingHistory
        {
            public GameObject Controller;
            public readonly List<PositionSample> Samples = new List<PositionSample>(32);
        }

        private struct SwingMeasurement
        {
            public float Horizontal;
            public float Vertical;
            public float PeakUpward;
            public float PeakHorizontal;
            public double SampleAgeMs;
        }
    }

    [HarmonyPatch(typeof(Swordboard), "Update")]
    internal static class SampleBeforeSwordboardUpdatePatch
    {
        /// <summary>
        /// Runs before the game's Update so the hand position is captured every frame, independent
        /// of whether GetDirection is called.
        /// </summary>
        private static void Prefix(Swordboard __instance) { Plugin.Sample(__instance); }
    }

    [HarmonyPatch(typeof(Swordboard), "GetDirection")]
    internal static class SwingDirectionPatch
    {
        /// <summary>
        /// As a postfix, this sees the game's computed direction and may overwrite it.
        /// </summary>
        private static void Postfix(Swordboard __instance, ref int __result)
        {
            Plugin.Correct(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Swordboard), "SwitchWeaponHand")]
    internal static class SwitchSwordHandPatch
    {
        private static void Postfix(Swordboard __instance) { Plugin.HandChanged(__instance); }
    }

    [HarmonyPatch(typeof(Swordboard), "DisablePrimaryWeapon")]
    internal static class UnequipSwordPatch
    {
        private static void Postfix(Swordboard __instance) { Plugin.HandChanged(__instance); }
    }

    [HarmonyPatch(typeof(Swordboard), "OnDestroy")]
    internal static class CleanupSwordboardHistoryPatch
    {
        private static void Prefix(Swordboard __instance) { Plugin.Destroyed(__instance); }
    }

    [HarmonyPatch(typeof(InterfaceAPI), "ConnectToServer")]
    internal static class ConnectionStartingPatch
    {
        /// <summary>
        /// __args gives the raw argument array, so the address is read without binding to a named
        /// parameter.
        /// </summary>
        private static void Prefix(object[] __args) { Plugin.Starting(__args); }
    }

    [HarmonyPatch(typeof(CharacterSelect), "ConnectedToServer")]
    internal static class ConnectionSucceededPatch
    {
        private static void Postfix() { Plugin.Connected(); }
    }

    [HarmonyPatch(typeof(InterfaceAPI), "LeaveServer")]
    internal static class LeaveServerPatch
    {
        /// <summary>
        /// Both leaving the server on purpose and a reported departure reset verification,
        /// whichever happens first.
        /// </summary>
        private static void Prefix() { Plugin.Disconnected(); }
    }

    [HarmonyPatch(typeof(CharacterSelect), "LeftServer")]
    internal static class LeftServerPatch
    {
        private static void Postfix() { Plugin.Disconnected(); }
    }
}
