using HarmonyLib;

namespace MasterPortal
{
    // Hands the world's start to the existing code: the prefabs are built when the scene's prefab
    // list is ready, the hammer is filled once both the prefabs and the item database exist
    // (whichever comes second completes it), and each world gets its own portal directory.

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix(ZNetScene __instance)
        {
            PortalFactory.Rebuild();
            PortalFactory.RenderIcons();
            PortalFactory.TryFinalize();
            // The directory lives and ends with the world.
            __instance.gameObject.AddComponent<PortalDirectory>();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        private static void Postfix()
        {
            PortalFactory.TryFinalize();
        }
    }
}
