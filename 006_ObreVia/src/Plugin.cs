/*
 * A BepInEx entry point that patches the game's connection flow to decide whether the lasers may
 * run, and attaches a MenuLaser to each Grabber when it starts. Starting a connection turns
 * everything off and records the requested address. A successful join enables the lasers only if
 * both that address and the host read from InterfaceAPI by reflection match the configured host
 * and port. Leaving disables them again. While enabled, the game's own laser components, matched
 * by full type name, are disabled and remembered so they can be re-enabled later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExtUI;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace ObreVia
{
    [BepInPlugin("tordatro.laser", "TordaTro UI Laser", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the patches and every MenuLaser do nothing while
        /// it is null.
        /// </summary>
        internal static Plugin Instance;
        internal bool IsOnAllowedServer { get; private set; }

        private ConfigEntry<string> allowedHost;
        private ConfigEntry<int> allowedPort;
        private string requestedAddress;
        private Harmony harmony;
        /// <summary>
        /// Holds only components this plugin disabled, so restoring never enables ones that were
        /// already off.
        /// </summary>
        private readonly HashSet<MonoBehaviour> suspendedLegacyLasers = new HashSet<MonoBehaviour>();
        private float nextLegacyCheck;
        private const string OriginalLaserTypeName = "OrbusLaserPointer.MenuLaser";

        private void Awake()
        {
            Instance = this;
            allowedHost = Config.Bind("Server", "Host", "game.host.example",
                "Only enable the laser when connected to this exact server hostname.");
            allowedPort = Config.Bind("Server", "Port", 3000,
                "API connection port, matching the Sell Price Fix setting.");
            harmony = new Harmony("tordatro.laser");
            // Applies every HarmonyPatch class in this assembly.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("TordaTro UI Laser loaded (inactive until the matching server connects).");
        }

        // The laser is off at connection start and is only enabled after the
        // configured server has joined.
        internal static void ConnectionStarting(object[] args)
        {
            if (Instance == null) return;
            Instance.SetEnabled(false);
            // The first ConnectToServer argument is kept only if it is a string; otherwise the
            // address is null, which later fails matching.
            Instance.requestedAddress = args != null && args.Length > 0 ? args[0] as string : null;
        }

        internal static void ConnectionSucceeded()
        {
            if (Instance == null) return;
            string communityHost = Instance.ReadConnectedCommunityHost();
            // Both addresses must match; a null or empty one fails.
            bool allowed = Instance.MatchesAllowedServer(Instance.requestedAddress)
                && Instance.MatchesAllowedServer(communityHost);
            Instance.SetEnabled(allowed);
            Instance.Logger.LogInfo(allowed
                ? "Connected to configured TordaTro server; UI laser enabled."
                : "Different server (or unverified connection); UI laser remains disabled.");
        }

        internal static void ConnectionEnded()
        {
            if (Instance == null) return;
            Instance.SetEnabled(false);
            Instance.requestedAddress = null;
        }

        /// <summary>
        /// A repeated enable rescans for original lasers. Disabling first cancels input on every
        /// MenuLaser, then restores the original lasers.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            if (IsOnAllowedServer == enabled)
            {
                if (enabled) SuspendOriginalLasers();
                return;
            }

            IsOnAllowedServer = enabled;
            if (enabled)
            {
                SuspendOriginalLasers();
                Logger.LogInfo("TordaTro connected; temporarily suspended the original laser.");
            }
            else
            {
                foreach (MenuLaser laser in FindObjectsOfType<MenuLaser>()) laser.CancelInput();
                RestoreOriginalLasers();
            }
        }

        private void Update()
        {
            // While enabled, it rescans every 0.15 s of unscaled time to catch original lasers
            // enabled or created later.
            if (!IsOnAllowedServer || Time.unscaledTime < nextLegacyCheck) return;
            nextLegacyCheck = Time.unscaledTime + 0.15f;
            SuspendOriginalLasers();
        }

        internal void CheckController(Grabber grabber)
        { if (IsOnAllowedServer && grabber != null) SuspendOnObject(grabber.gameObject); }

        private void SuspendOriginalLasers()
        {
            foreach (Grabber grabber in FindObjectsOfType<Grabber>())
                SuspendOnObject(grabber.gameObject);
        }

        private void SuspendOnObject(GameObject target)
        {
            if (target == null) return;
            foreach (MonoBehaviour component in target.GetComponents<MonoBehaviour>())
            {
                if (component == null || component.GetType().FullName != OriginalLaserTypeName) continue;
                // Components that are already disabled are left out, so they stay off after a
                // restore.
                if (!component.enabled) continue;
                component.enabled = false;
                suspendedLegacyLasers.Add(component);
            }
        }

        private void RestoreOriginalLasers()
        {
            foreach (MonoBehaviour component in suspendedLegacyLasers)
            {
                if (component != null) component.enabled = true;
            }
            suspendedLegacyLasers.Clear();
        }

        private static string ReadConnectedHostFromField()
        {
            FieldInfo field = typeof(InterfaceAPI).GetField("communityHost",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Returns null if the field is absent or does not hold a string.
            return field == null ? null : field.GetValue(null) as string;
        }

        private string ReadConnectedCommunityHost()
        {
            return ReadConnectedHostFromField();
        }

        private bool MatchesAllowedServer(string address)
        {
            if (string.IsNullOrEmpty(address) || allowedPort.Value <= 0
                || allowedPort.Value > 65535) return false;
            string candidate = address.Trim();
            if (candidate.IndexOf("://", StringComparison.Ordinal) < 0)
                candidate = "http://" + candidate;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri)
                || uri.UserInfo.Length != 0
                || !string.Equals(uri.Host, allowedHost.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            string authorityText = candidate.Substring(candidate.IndexOf("://", StringComparison.Ordinal) + 3);
            int end = authorityText.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0) authorityText = authorityText.Substring(0, end);
            int actualPort = authorityText.LastIndexOf(':') > authorityText.LastIndexOf(']')
                ? uri.Port
                : allowedPort.Value;
            return actualPort == allowedPort.Value;
        }

        /// <summary>
        /// Restores the original lasers and removes every patch this plugin applied.
        /// </summary>
        private void OnDestroy()
        {
            SetEnabled(false);
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Instance = null;
        }
    }

    /// <summary>
    /// Orders this postfix after any patches registered under the named Harmony ID.
    /// </summary>
    [HarmonyPatch(typeof(Grabber), "Start")]
    [HarmonyAfter("orbusvrcommunity.laserpointer")]
    internal static class AttachLaserPatch
    {
        /// <summary>
        /// Attaches at most one MenuLaser per Grabber, and only when both references exist. It then
        /// suspends the original laser on that object if the plugin is currently enabled.
        /// </summary>
        private static void Postfix(Grabber __instance)
        {
            if (__instance.myController != null && __instance.myUILaser != null
                && __instance.GetComponent<MenuLaser>() == null)
            {
                __instance.gameObject.AddComponent<MenuLaser>();
            }
            if (Plugin.Instance != null) Plugin.Instance.CheckController(__instance);
        }
    }

    [HarmonyPatch(typeof(InterfaceAPI), "ConnectToServer")]
    internal static class ConnectToServerPatch
    {
        private static void Prefix(object[] __args) { Plugin.ConnectionStarting(__args); }
    }

    [HarmonyPatch(typeof(CharacterSelect), "ConnectedToServer")]
    internal static class ConnectedToServerPatch
    {
        private static void Postfix() { Plugin.ConnectionSucceeded(); }
    }

    /// <summary>
    /// Both leave paths call ConnectionEnded; a second call does nothing because SetEnabled returns
    /// early when already off.
    /// </summary>
    [HarmonyPatch(typeof(InterfaceAPI), "LeaveServer")]
    internal static class LeaveServerPatch
    {
        private static void Prefix() { Plugin.ConnectionEnded(); }
    }

    [HarmonyPatch(typeof(CharacterSelect), "LeftServer")]
    internal static class LeftServerPatch
    {
        private static void Postfix() { Plugin.ConnectionEnded(); }
    }
}
