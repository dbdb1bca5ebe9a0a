// Stand-in for the BepInEx loader (BepInEx): the folders of the game and the loader.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");

        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }
}
