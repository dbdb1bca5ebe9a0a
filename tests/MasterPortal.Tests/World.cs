using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// The game, the engine stand-in and the plug-in keep statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterPortal.Tests
{
    /// <summary>
    /// Plays the game stand-in with the plug-in loaded as the start does: the loader loads it once
    /// per process, each test boots its own hosted world, plays the player and ends the world.
    /// </summary>
    public abstract class World : IDisposable
    {
        private static bool _loaded;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        internal static string ConfigPath =>
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", MasterPortalPlugin.Guid + ".cfg");

        protected World(bool noMap = false, Action settings = null)
        {
            Console.SetOut(_output);
            if (!_loaded)
            {
                _loaded = true;
                Paths.GameRootPath = AppContext.BaseDirectory;
                if (File.Exists(ConfigPath))
                {
                    File.Delete(ConfigPath);
                }

                Chainloader.Start();
            }

            settings?.Invoke();
            WorldBoot.Start(noMap);
            Frames(10);
        }

        /// <summary>What the game and the plug-in printed since the world booted.</summary>
        protected string Output => _output.ToString();

        public virtual void Dispose()
        {
            WorldBoot.End();
            Simulation.Step();
            Console.SetOut(_console);
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Simulation.Step(0.02f);
            }
        }

        protected static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / 0.02f));

        protected static Player Me => Player.m_localPlayer;

        protected static GameObject Build(string prefab, float x, float z, float yaw = 0f)
        {
            var piece = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
            Frames(2);
            return piece;
        }

        protected static void Walk(float x, float z)
        {
            Me.transform.position = new Vector3(x, 0f, z);
            Frames(3);
        }

        protected static void Press(KeyCode key, char character = '\0')
        {
            Simulation.KeyDown(key, character);
            Simulation.KeyUp(key);
            Frames(2);
        }

        protected static void Use(GameObject piece)
        {
            Me.SetHover(piece);
            Press(KeyCode.E, 'e');
        }

        protected static void Type(string text)
        {
            Simulation.TypeText(text);
            Frames(2);
        }

        protected static void Click(Rect rect) => Click(rect.center.x, rect.center.y);

        protected static void Click(float x, float y)
        {
            Simulation.MouseMove(x, y);
            Simulation.MouseDown(0);
            Simulation.MouseUp(0);
            Frames(2);
        }

        /// <summary>The last frame's GUI item of that kind showing that text.</summary>
        protected static GuiItem Gui(string kind, string text) =>
            Simulation.LastGui.FirstOrDefault(i => i.Kind == kind && i.Text == text);

        protected static bool Shows(string text) => Simulation.LastGui.Any(i => i.Text == text);

        /// <summary>Names a portal through its dialog as a player does, then lets the server rescan.</summary>
        protected static void Name(GameObject portal, string network, string name = null)
        {
            var back = Me.transform.position;
            Walk(portal.transform.position.x, portal.transform.position.z + 2f);
            Use(portal);
            Type(network);
            if (name != null)
            {
                var fields = Simulation.LastGui.Where(i => i.Kind == "field").ToList();
                Click(fields[1].Rect);
                Type(name);
            }

            Press(KeyCode.Return);
            Walk(back.x, back.z);
            Wait(2f);
        }

        protected static HubPortal Hub(GameObject portal) => portal.GetComponent<HubPortal>();
    }
}
