using HarmonyLib;

namespace MasterPortal
{
    // While the menu or the name dialog is open, and in the frame that closes it, the game's own
    // use of the input does nothing: the wheel doesn't zoom the camera, and the player takes no
    // keys or clicks, so Escape doesn't open the pause menu and a click doesn't attack.

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_MouseScrollWheel_Patch
    {
        /// <summary>Set by the menu around its own read of the wheel.</summary>
        internal static bool Bypass;

        private static void Postfix(ref float __result)
        {
            if (!Bypass && (PortalMenu.IsVisible || PortalNameDialog.IsVisible))
            {
                __result = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class Player_TakeInput_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (PortalMenu.IsVisible || PortalNameDialog.IsVisible)
            {
                __result = false;
            }
        }
    }
}
