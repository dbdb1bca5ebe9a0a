// Stand-in for the BepInEx loader (BepInEx): the base class of a plug-in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made in the constructor, which runs inside AddComponent before Awake.
        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            }
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}
