/*
 * Harmony patches hook game methods and forward each event to Plugin, which holds all the
 * adjustment logic and state. The three hand-switch patches bracket the game's SwitchWeaponHand.
 * For the plugin's own weapon components, the prefix hands Plugin the weapon objects as they are
 * before the switch, and the postfix signals that the switch is done. The connection patches
 * report a server join attempt, a successful join and either way of leaving. The remaining patches
 * sync the wand before a cast, cancel calibration when the player menu closes, and rewrite the
 * menu's text reads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using MagicalActual;
using UnityEngine;

namespace DallaVel
{
    [HarmonyPatch(typeof(Runemage), "SwitchWeaponHand")]
    internal static class RunemageHandPatch
    {
        static void Prefix(Runemage __instance)
        {
            if (Plugin.IsOwnWeaponComponent(__instance)) Plugin.BeforeWeaponHandSwitch(__instance.wand, null);
        }
        static void Postfix(Runemage __instance)
        {
            if (Plugin.IsOwnWeaponComponent(__instance)) Plugin.AfterWeaponHandSwitch();
        }
    }

    [HarmonyPatch(typeof(Archer), "SwitchWeaponHand")]
    internal static class ArcherHandPatch
    {
        /// <summary>
        /// Looked up by name on both public and non-public instance members; if no such field
        /// exists this is null, and ReadWeapon then returns null.
        /// </summary>
        static readonly FieldInfo BowField = typeof(Archer).GetField("thisBow", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Accepts a field holding either a GameObject or a Transform, returning the Transform's
        /// GameObject; any other value, or null, yields null.
        /// </summary>
        static GameObject ReadWeapon(Archer archer, FieldInfo field)
        {
            if (field == null) return null;
            object value = field.GetValue(archer); GameObject go = value as GameObject; if (go != null) return go;
            Transform t = value as Transform; return t == null ? null : t.gameObject;
        }
        static void Prefix(Archer __instance)
        {
            if (Plugin.IsOwnWeaponComponent(__instance)) Plugin.BeforeWeaponHandSwitch(ReadWeapon(__instance, BowField), null);
        }
        static void Postfix(Archer __instance)
        {
            if (Plugin.IsOwnWeaponComponent(__instance)) Plugin.AfterWeaponHandSwitch();
        }
    }

    [HarmonyPatch(typeof(Swordboard), "SwitchWeaponHand")]
    internal static class SwordboardHandPatch
    {
        static void Prefix(Swordboard __instance)
        {
            if (!Plugin.IsOwnWeaponComponent(__instance)) return;
            // The sword goes in the first argument and the shield in the second, where the
            // Runemage and Archer patches pass null.
            Plugin.BeforeWeaponHandSwitch(Plugin.WarriorWeapon(__instance, Plugin.WarriorSwordField), Plugin.WarriorWeapon(__instance, Plugin.WarriorShieldField));
        }
        static void Postfix(Swordboard __instance)
        {
            if (Plugin.IsOwnWeaponComponent(__instance)) Plugin.AfterWeaponHandSwitch();
        }
    }


    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "ConnectToServer")]
    internal static class ConnectToServerPatch
    {
        static void Prefix(object[] __args)
        {
            // Harmony's __args holds the game method's arguments in order; they are passed on
            // unchanged for Plugin to interpret.
            Plugin.ConnectionStarting(__args);
        }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "ConnectedToServer")]
    internal static class ConnectedToServerPatch
    {
        static void Postfix()
        {
            Plugin.ConnectionSucceeded();
        }
    }

    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "LeaveServer")]
    internal static class LeaveServerPatch
    {
        static void Prefix()
        {
            // Both the leave request here and the left-server notification below end the
            // connection, so either path alone resets Plugin.
            Plugin.ConnectionEnded();
        }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "LeftServer")]
    internal static class LeftServerPatch
    {
        static void Postfix()
        {
            Plugin.ConnectionEnded();
        }
    }


    [HarmonyPatch(typeof(Runemage), "castPreparedSpell")]
    internal static class TordaTroWandCastSyncPatch
    {
        static void Prefix(Runemage __instance)
        {
            // Unlike the hand-switch patches, this runs for every Runemage cast, with no
            // IsOwnWeaponComponent check here.
            Plugin.BeforeRunemageCast(__instance);
        }
    }


    [HarmonyPatch(typeof(PlayerCharacter), "ClosePlayerMenu")]
    internal static class TordatroClosePlayerMenuPatch
    {
        static void Postfix()
        {
            // Skipped while Plugin.Instance is null, so closing the menu before the plugin has
            // loaded does nothing.
            if (Plugin.Instance != null) Plugin.Instance.CancelCalibration();
        }
    }

    [HarmonyPatch(typeof(PlayerCharacter), "InitMenu")]
    internal static class TordatroPlayerMenuPatch
    {
        static void Prefix(PlayerCharacter __instance)
        {
            // Runs before the transpiled body, so anything Plugin sets up here is in place before
            // the body's InjectPlayerMenuText calls.
            Plugin.BeforePlayerMenuInit(__instance);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Route the menu's reads of TextAsset.text through InjectPlayerMenuText.
            MethodInfo textGetter = AccessTools.PropertyGetter(typeof(TextAsset), "text");
            MethodInfo replacement = AccessTools.Method(typeof(Plugin), "InjectPlayerMenuText");
            // If either lookup fails, the original instructions are returned unchanged and the
            // menu keeps its normal text.
            if (textGetter == null || replacement == null)
            {
                foreach (CodeInstruction instruction in instructions) yield return instruction;
                yield break;
            }
            foreach (CodeInstruction instruction in instructions)
            {
                // The TextAsset reference already on the stack becomes the static replacement's
                // argument, so InjectPlayerMenuText has to take that reference and return a string
                // for the stack to stay balanced.
                yield return ((instruction.opcode == OpCodes.Call ||
                               instruction.opcode == OpCodes.Callvirt) &&
                              Equals(instruction.operand, textGetter))
                    ? new CodeInstruction(OpCodes.Call, replacement)
                    : instruction;
            }
        }
    }
}
