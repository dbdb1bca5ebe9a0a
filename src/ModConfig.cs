/*
 * Declares the plug-in's settings in three sections, Pieces, Network and Visuals, each with a
 * default and the description written beside it in the settings file. The entries stay null until
 * Bind runs, so anything that reads them before MasterPortalPlugin.Awake would throw a
 * NullReferenceException. All values come from the file as read at start, and nothing here checks
 * the ranges the descriptions give.
 */
using BepInEx.Configuration;

namespace MasterPortal
{
    /// <summary>
    /// The plug-in's settings, bound once in MasterPortalPlugin.Awake and read wherever they are
    /// used, so an edited file takes effect at the next start.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<string> MasterName;
        internal static ConfigEntry<string> MinorName;
        internal static ConfigEntry<string> MasterDescription;
        internal static ConfigEntry<string> MinorDescription;
        internal static ConfigEntry<string> MasterRequirements;
        internal static ConfigEntry<string> MinorRequirements;
        internal static ConfigEntry<bool> AllowAllItems;
        internal static ConfigEntry<int> MaxMinorsPerNetwork;
        internal static ConfigEntry<float> ScanInterval;
        internal static ConfigEntry<string> MasterGlowColor;
        internal static ConfigEntry<bool> CustomModels;
        /// <summary>
        /// HubPortal.IsInMenuRange clamps this value to 3 to 8 before using it as the distance at
        /// which a Master's menu stays open. A value of 10 gives 8, and a value of 2 gives 3.
        /// </summary>
        internal static ConfigEntry<float> PlatformRadius;
        internal static ConfigEntry<float> PillarHeight;
        internal static ConfigEntry<float> MinorRingRadius;

        /// <summary>
        /// Each Bind both takes any value already saved under its section and key and registers the
        /// entry so that it is written back to the file. If the same section and key are bound a
        /// second time, the first entry is returned.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            MasterName = config.Bind("Pieces", "MasterName", "Master Portal",
                "Name of the Master portal in the hammer and in the menus.");
            MinorName = config.Bind("Pieces", "MinorName", "Minor Portal",
                "Name of the Minor portal in the hammer.");
            MasterDescription = config.Bind("Pieces", "MasterDescription",
                "The hub of a portal network: lists every Minor portal linked to it.",
                "Description of the Master portal in the hammer.");
            MinorDescription = config.Bind("Pieces", "MinorDescription",
                "Links to a Master portal by its name and leads back to it.",
                "Description of the Minor portal in the hammer.");
            // The items and amounts sit in one string, with entries split by commas and each name
            // split from its amount by a colon. By default the Master costs twice the Minor's fine
            // wood and eyes, four times its surtling cores, and 20 Stone besides.
            MasterRequirements = config.Bind("Pieces", "MasterRequirements",
                "FineWood:20, GreydwarfEye:10, SurtlingCore:4, Stone:20",
                "Recipe of the Master portal, as Item:Amount, Item:Amount.");
            MinorRequirements = config.Bind("Pieces", "MinorRequirements",
                "FineWood:10, GreydwarfEye:5, SurtlingCore:1",
                "Recipe of the Minor portal, as Item:Amount, Item:Amount.");

            AllowAllItems = config.Bind("Network", "AllowAllItems", false,
                "Let players travel through the network carrying items that portals normally refuse.");
            // Zero is kept as the "no limit" case, so only positive values switch Minors off.
            MaxMinorsPerNetwork = config.Bind("Network", "MaxMinorsPerNetwork", 0,
                "Most Minor portals active in one network (0 = no limit); the ones built later are switched off.");
            ScanInterval = config.Bind("Network", "ScanInterval", 10f,
                "Seconds between the server's scans of the world for portals (at least 1).");

            MasterGlowColor = config.Bind("Visuals", "MasterGlowColor", "#A040FF",
                "Glow colour of the portals, as #RRGGBB.");
            CustomModels = config.Bind("Visuals", "CustomModels", true,
                "Build the portals' own models; off keeps the vanilla portal model.");
            PlatformRadius = config.Bind("Visuals", "PlatformRadius", 4.5f,
                "Radius of the Master portal's landing in metres (3 to 8).");
            PillarHeight = config.Bind("Visuals", "PillarHeight", 3f,
                "Height of the Master portal's pillars in metres (1 to 5).");
            MinorRingRadius = config.Bind("Visuals", "MinorRingRadius", 1.25f,
                "Radius of the Minor portal's ring in metres (1 to 3).");
        }
    }
}
