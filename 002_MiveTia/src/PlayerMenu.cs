/*
 * Adds the loadout panel to the equipment menu and routes its clicks back to the plugin. A
 * transpiler on PlayerCharacter.InitMenu passes each TextAsset.text read through
 * Plugin.InjectMenu, and Inject rewrites that markup to add two buttons and script functions that
 * send messages by name. A prefix first attaches LoadoutMenuReceiver, whose method names match
 * those messages.
 */
namespace MiveTia
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using HarmonyLib;
    using UnityEngine;

    internal static class PlayerMenu
    {
        /// <summary>
        /// Returns the markup unchanged when it is empty or already has the panel, null when the
        /// panel cannot be inserted cleanly, and the rewritten markup otherwise.
        /// </summary>
        internal static string Inject(string html)
        {
            if (string.IsNullOrEmpty(html) || html.Contains("tordatro-loadout-actions"))
            {
                return html;
            }

            const string anchor = "document.getElementById(\"equipment-container\").innerHtml = html;";
            // The panel attaches to the container assignment and the handlers go before the first
            // closing script tag, so both must exist.
            if (html.IndexOf(anchor, StringComparison.Ordinal) < 0 || html.IndexOf("</script>", StringComparison.Ordinal) < 0)
            {
                return null;
            }

            const string panel = "<div id='tordatro-loadout-actions' style='position:absolute; left:30px; top:357px; width:470px; height:52px; z-index:50; color:#222222;'><ul class='menu-list' style='margin:0px; padding:0px;'><li class='compact option' style='display:inline-block; width:205px; height:32px; padding:0px; margin:0px 9px 0px 0px; border:2px solid #454545; background-color:#ffffff; text-align:center; line-height:32px; font-size:16px;' onmousedown='pfLoadoutSave'>Save Loadout</li><li class='compact option' style='display:inline-block; width:205px; height:32px; padding:0px; margin:0px; border:2px solid #454545; background-color:#ffffff; text-align:center; line-height:32px; font-size:16px;' onmousedown='pfLoadoutRestore'>Restore Loadout</li></ul><div id='tordatro-loadout-status' style='font-size:11px; margin-top:2px; color:#333333;'>Saved per class weapon on this PC.</div></div>";
            // The panel is spliced into a double-quoted script string, where a quote, backslash or
            // line break would break the literal.
            if (panel.IndexOf('"') >= 0 || panel.IndexOf('\\') >= 0 || panel.IndexOf('\n') >= 0 || panel.IndexOf('\r') >= 0)
            {
                return null;
            }

            string replacement = "document.getElementById(\"equipment-container\").innerHtml = html + \"" + panel + "\";";
            // A second copy of the assignment after the first would make Replace add the panel
            // twice, so such markup is refused.
            int searchStart = html.IndexOf(anchor, StringComparison.Ordinal) + anchor.Length;
            if (html.IndexOf(anchor, searchStart, StringComparison.Ordinal) >= 0)
            {
                return null;
            }

            html = html.Replace(anchor, replacement);
            // Handler names must match the panel's onmousedown values, and the message strings
            // must match LoadoutMenuReceiver's method names.
            // Only the first closing script tag gets them, so each handler is defined once.
            return html.Insert(html.IndexOf("</script>", StringComparison.Ordinal), "\nfunction pfLoadoutSave(e:UIEvent) {\n    InterfaceAPI.PCI().SendMessage('TordaTroSaveLoadout');\n    document.getElementById('tordatro-loadout-status').innerHtml = 'Save requested.';\n    InterfaceAPI.PlayUISound(2);\n}\nfunction pfLoadoutRestore(e:UIEvent) {\n    InterfaceAPI.PCI().SendMessage('TordaTroRestoreLoadout');\n    document.getElementById('tordatro-loadout-status').innerHtml = 'Restore requested. Missing gear is skipped.';\n    InterfaceAPI.PlayUISound(2);\n}\n");
        }
    }

    /// <summary>
    /// Each method forwards to the plugin and does nothing when no plugin instance exists.
    /// </summary>
    public sealed class LoadoutMenuReceiver : MonoBehaviour
    {
        public void TordaTroSaveLoadout()
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.SaveCurrent();
            }
        }

        public void TordaTroRestoreLoadout()
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.RestoreCurrent();
            }
        }
    }

    // Ordered before the Weapon Adjustment transpiler, which replaces each TextAsset.text read
    // with its own call; running first, this one still finds the reads to follow with InjectMenu.
    [HarmonyPatch(typeof(MagicalActual.PlayerCharacter), "InitMenu")]
    [HarmonyBefore("tordatro.weaponadjustment")]
    internal static class PlayerMenuPatch
    {
        private static void Prefix(MagicalActual.PlayerCharacter __instance)
        {
            // Nothing is attached while the plugin is missing or inactive.
            if (Plugin.Instance == null || !Plugin.Instance.Active || __instance == null)
            {
                return;
            }

            // Keeps repeated InitMenu calls from stacking receivers on one object.
            if (__instance.GetComponent<LoadoutMenuReceiver>() == null)
            {
                __instance.gameObject.AddComponent<LoadoutMenuReceiver>();
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(TextAsset), "text");
            MethodInfo inject = AccessTools.Method(typeof(Plugin), "InjectMenu");
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // Inserted after the getter, InjectMenu is called with the text just pushed; if
                // either method fails to resolve, the instructions pass through unchanged.
                if (getter != null && inject != null && (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && object.Equals(instruction.operand, getter))
                {
                    yield return new CodeInstruction(OpCodes.Call, inject);
                }
            }
        }
    }
}
