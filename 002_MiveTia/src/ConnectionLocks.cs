/*
 * Forwards server connection events to the plugin: a start with the original call's arguments,
 * success after the character select reports a connection, and an end from either the leave
 * request or the left-server callback.
 */
namespace MiveTia
{
    using HarmonyLib;

    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "ConnectToServer")]
    internal static class ConnectPatch
    {
        private static void Prefix(object[] __args) { Plugin.ConnectionStarting(__args); }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "ConnectedToServer")]
    internal static class ConnectedPatch
    {
        private static void Postfix() { Plugin.ConnectionSucceeded(); }
    }

    [HarmonyPatch(typeof(ExtUI.InterfaceAPI), "LeaveServer")]
    internal static class LeavePatch
    {
        private static void Prefix() { Plugin.ConnectionEnded(); }
    }

    [HarmonyPatch(typeof(ExtUI.CharacterSelect), "LeftServer")]
    internal static class LeftPatch
    {
        private static void Postfix() { Plugin.ConnectionEnded(); }
    }
}
