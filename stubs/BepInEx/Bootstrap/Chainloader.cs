// Stand-in for the BepInEx loader (BepInEx.Bootstrap): finds the plug-ins and starts them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static bool started;

        // Loads every plug-in of BepInEx/plugins onto one object kept across worlds; once per process.
        public static void Start()
        {
            if (started)
            {
                return;
            }
            started = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            if (!Directory.Exists(Paths.PluginPath))
            {
                Log.LogWarning("No plug-ins folder at " + Paths.PluginPath);
                return;
            }
            // Plug-ins start in the sorted order of their file paths. The real BepInEx chainloader
            // orders them by their declared dependencies and loads only one plug-in for each GUID.
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p))
            {
                try
                {
                    foreach (var type in Load(path).GetTypes())
                    {
                        var info = type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)
                            ? null : type.GetCustomAttribute<BepInPlugin>();
                        if (info != null)
                        {
                            Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                            manager.AddComponent(type);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Could not load " + Path.GetFileName(path) + ": " + (e.InnerException ?? e));
                }
            }
        }

        // Libraries the loader ships (Harmony) and those next to the plug-ins.
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string file = new AssemblyName(args.Name).Name + ".dll";
            foreach (string dir in new[] { Path.GetDirectoryName(typeof(Chainloader).Assembly.Location), Paths.PluginPath })
            {
                if (File.Exists(Path.Combine(dir, file)))
                {
                    return Assembly.LoadFrom(Path.Combine(dir, file));
                }
            }
            return null;
        }

        // An assembly already loaded under the same name (tests reference the plug-in) is used as is.
        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
        }
    }
}
