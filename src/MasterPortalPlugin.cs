using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MasterPortal
{
    /// <summary>
    /// Entry point found by the loader: binds the settings, applies the patches that join the
    /// portals to the game and keeps the menu and the name dialog on its own object, which lives
    /// for the whole process.
    /// </summary>
    [BepInPlugin(Guid, "MasterPortal", "1.0.0")]
    public sealed class MasterPortalPlugin : BaseUnityPlugin
    {
        internal const string Guid = "masterportal";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(MasterPortalPlugin).Assembly);
            gameObject.AddComponent<PortalMenu>();
            gameObject.AddComponent<PortalNameDialog>();
            Log.LogInfo("MasterPortal loaded.");
        }
    }
}
