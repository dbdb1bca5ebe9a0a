/*
 * Checks the plug-in's start-up in a world booted by World. One test reads the config file written
 * when the loader first started the plug-in and expects every setting at its default. The other
 * binds ModConfig to an edited copy of that file, restarts the world and expects the master portal
 * prefab to carry the new name. It then puts back ModConfig's static fields and deletes the copy,
 * so later tests see the original settings.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    public sealed class StartTests : World
    {
        [Fact]
        public void LoaderStartsThePluginWhichWritesEverySettingWithItsDefault()
        {
            Assert.NotNull(MasterPortalPlugin.Log);
            string file = File.ReadAllText(ConfigPath);
            foreach (string line in new[]
                     {
                         "MasterName = Master Portal", "MinorName = Minor Portal", "AllowAllItems = false",
                         "MasterGlowColor = #A040FF", "CustomModels = true", "MaxMinorsPerNetwork = 0",
                         "ScanInterval = 10", "PlatformRadius = 4.5", "PillarHeight = 3", "MinorRingRadius = 1.25",
                         "MasterRequirements = ", "MinorRequirements = ", "MasterDescription = ", "MinorDescription = "
                     })
            {
                Assert.Contains(line, file);
            }
        }

        [Fact]
        public void EditedValuesAreReadBackAtTheNextStart()
        {
            string edited = Path.Combine(Path.GetTempPath(), "masterportal-edited.cfg");
            File.WriteAllText(edited, File.ReadAllText(ConfigPath).Replace("MasterName = Master Portal", "MasterName = Hub Gate"));
            // ModConfig's non-public static fields are snapshotted before rebinding. Without
            // restoring them, every later test would run on the edited file.
            var fields = typeof(ModConfig).GetFields(BindingFlags.Static | BindingFlags.NonPublic);
            object[] bound = fields.Select(f => f.GetValue(null)).ToArray();
            try
            {
                ModConfig.Bind(new ConfigFile(edited, null));
                // The sequence matches World's Dispose and constructor: end the world, step once,
                // then boot again with a map.
                WorldBoot.End();
                Simulation.Step();
                WorldBoot.Start(false);
                Frames(10);
                // The edited name must reach the Piece on the registered prefab.
                Assert.Equal("Hub Gate", ZNetScene.instance.GetPrefab("MasterPortal").GetComponent<Piece>().m_name);
            }
            finally
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].SetValue(null, bound[i]);
                }

                // The temporary copy is deleted even when the assertion fails.
                File.Delete(edited);
            }
        }
    }
}
