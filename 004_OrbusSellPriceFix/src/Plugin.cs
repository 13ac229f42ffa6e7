/*
 * Swaps the client's item sell prices for values from a prices.csv beside the plugin assembly, but
 * only while connected to one configured host and port. Harmony patches on the client's connect
 * and leave methods call static entry points, which reach the live plugin through Instance. A
 * connect attempt restores any applied prices and records the requested address. The connected
 * callback checks that address and the client's stored host, snapshots every price and overwrites
 * those in the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExtUI;
using HarmonyLib;
using UnityEngine;

namespace OrbusSellPriceFix
{
    [BepInPlugin("drararel.sellpricefix", "Orbus Classic Sell Price Fix", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; while null, the static connection hooks do
        /// nothing.
        /// </summary>
        internal static Plugin Instance;
        private ConfigEntry<string> allowedHost;
        private ConfigEntry<int> allowedPort;
        private Harmony harmony;
        private string requestedAddress;
        /// <summary>
        /// Prevents a second snapshot, which would record already-replaced prices as the originals
        /// so they could never be undone.
        /// </summary>
        private bool pricesApplied;
        /// <summary>
        /// Maps item id to the sellsfor value captured just before local prices were written.
        /// </summary>
        private readonly Dictionary<int, int> originalPrices = new Dictionary<int, int>();

        private void Awake()
        {
            Instance = this;
            allowedHost = Config.Bind("Server", "Host", "mod.gameserver.example",
                "Only apply prices when connected to this exact hostname (case-insensitive).");
            allowedPort = Config.Bind("Server", "Port", 3000,
                "The API connection port for the allowed server. An address without a port uses this value.");
            harmony = new Harmony("drararel.sellpricefix");
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("Sell Price Fix loaded; local CSV only; no additional network requests.");
        }

        internal static void ConnectionStarting(object[] args)
        {
            if (Instance == null) return;
            // Restoring before recording the new address keeps prices from a previous server out
            // of the next connection.
            Instance.RestoreOriginalPrices();
            // Only the first argument is kept; a non-string leaves the address null, so the later
            // match fails.
            Instance.requestedAddress = args != null && args.Length > 0 ? args[0] as string : null;
        }

        internal static void ConnectionSucceeded()
        {
            if (Instance != null) Instance.TryApplyLocalPrices();
        }

        internal static void ConnectionEnded()
        {
            if (Instance == null) return;
            Instance.RestoreOriginalPrices();
            Instance.requestedAddress = null;
        }

        private void TryApplyLocalPrices()
        {
            if (pricesApplied) return;
            // The requested address and the host the client ended up storing must both match.
            if (!MatchesAllowedServer(requestedAddress))
            {
                Logger.LogInfo("Not the configured server; leaving the original item prices unchanged.");
                return;
            }
            string host = ReadConnectedCommunityHost();
            if (!MatchesAllowedServer(host))
            {
                Logger.LogWarning("Connected host did not match the configured server; no prices changed.");
                return;
            }
            Dictionary<int, InventoryItem> items = InterfaceAPI.gameItems;
            if (items == null || items.Count == 0)
            {
                Logger.LogWarning("Client item database is not loaded; no prices changed.");
                return;
            }
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(directory, "prices.csv");
            Dictionary<int, int> prices;
            // The whole file is parsed before anything changes, so a bad line leaves every item at
            // its original price.
            try { prices = LoadPrices(path); }
            catch (Exception ex)
            {
                Logger.LogError("Failed to load local prices.csv; original prices retained: " + ex);
                return;
            }
            // Every loaded item is snapshotted, not just those listed in the file, so restoring
            // covers the whole table.
            originalPrices.Clear();
            foreach (KeyValuePair<int, InventoryItem> pair in items)
            {
                if (pair.Value != null) originalPrices[pair.Key] = pair.Value.sellsfor;
            }
            int applied = 0;
            foreach (KeyValuePair<int, int> price in prices)
            {
                InventoryItem item;
                // Ids with no matching client item are skipped and not counted.
                if (items.TryGetValue(price.Key, out item) && item != null)
                {
                    item.sellsfor = price.Value;
                    applied++;
                }
            }
            pricesApplied = true;
            Logger.LogInfo("Applied local prices for " + applied + " items on " + allowedHost.Value + ".");
        }

        private void RestoreOriginalPrices()
        {
            // With nothing applied there is nothing to write back, but the snapshot is still
            // cleared below.
            if (pricesApplied)
            {
                var items = InterfaceAPI.gameItems;
                if (items != null)
                {
                    foreach (KeyValuePair<int, int> saved in originalPrices)
                    {
                        InventoryItem item;
                        if (items.TryGetValue(saved.Key, out item) && item != null) item.sellsfor = saved.Value;
                    }
                }
                Logger.LogInfo("Restored original client sell prices.");
            }
            originalPrices.Clear();
            pricesApplied = false;
        }

        private string ReadConnectedCommunityHost()
        {
            // Reads a static field by name, public or not; a missing field yields null, which
            // MatchesAllowedServer rejects.
            FieldInfo field = typeof(InterfaceAPI).GetField("communityHost",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return field == null ? null : field.GetValue(null) as string;
        }

        private bool MatchesAllowedServer(string address)
        {
            // An out-of-range configured port rejects every address.
            if (string.IsNullOrEmpty(address) || allowedPort.Value <= 0 || allowedPort.Value > 65535) return false;
            string candidate = address.Trim();
            // A bare host gets a scheme so Uri can parse it.
            if (candidate.IndexOf("://", StringComparison.Ordinal) < 0) candidate = "http://" + candidate;
            Uri uri;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri)) return false;
            if (uri.UserInfo.Length != 0) return false;
            if (!string.Equals(uri.Host, allowedHost.Value.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            string authority = candidate.Substring(candidate.IndexOf("://", StringComparison.Ordinal) + 3);
            int end = authority.IndexOfAny(new char[] { '/', '?', '#' });
            if (end >= 0) authority = authority.Substring(0, end);
            // Uri.Port reports the scheme default when no port is written, so the raw authority
            // decides: a colon after any closing bracket means an explicit port. "host:3001"
            // yields 3001 and fails against 3000, while "host" or "[::1]" falls back to the
            // configured port and passes.
            int suppliedPort = authority.LastIndexOf(':') > authority.LastIndexOf(']') ? uri.Port : allowedPort.Value;
            return suppliedPort == allowedPort.Value;
        }

        private static Dictionary<int, int> LoadPrices(string path)
        {
            Dictionary<int, int> prices = new Dictionary<int, int>();
            using (StreamReader reader = new StreamReader(path))
            {
                string line;
                int lineNumber = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    if (lineNumber == 1 && line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1);
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // The header is skipped only as the very first line.
                    if (lineNumber == 1 && line.Equals("id,sellsfor", StringComparison.OrdinalIgnoreCase)) continue;
                    string[] parts = line.Split(',');
                    int id; int sell;
                    // "12,250" maps item 12 to 250; an extra column, a non-positive id, a negative
                    // price or a repeated id rejects the whole file.
                    if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                        || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sell) || id <= 0 || sell < 0
                        || prices.ContainsKey(id)) throw new FormatException("Invalid or duplicate item/price on CSV line " + lineNumber);
                    prices.Add(id, sell);
                }
            }
            // An empty or comment-only file counts as an error, so the caller keeps the original
            // prices.
            if (prices.Count == 0) throw new FormatException("No prices found in " + path);
            return prices;
        }

        private void OnDestroy()
        {
            // Prices are put back before unpatching, so the item table is left as it was found.
            RestoreOriginalPrices();
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Instance = null;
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
        /// <summary>
        /// Runs after the client reports a successful connection, when the item table is expected
        /// to be loaded.
        /// </summary>
        private static void Postfix() { Plugin.ConnectionSucceeded(); }
    }

    [HarmonyPatch(typeof(InterfaceAPI), "LeaveServer")]
    internal static class LeaveServerPatch
    {
        /// <summary>
        /// Both leave hooks may fire; the second finds nothing applied and only clears state.
        /// </summary>
        private static void Prefix() { Plugin.ConnectionEnded(); }
    }

    [HarmonyPatch(typeof(CharacterSelect), "LeftServer")]
    internal static class LeftServerPatch
    {
        private static void Postfix() { Plugin.ConnectionEnded(); }
    }
}
