/*
 * Runs end-to-end jobs in a simulated world. Each job builds portals, walks the player, presses
 * keys and clicks GUI items, then checks hover texts, GUI items and log output. JobWorld adds the
 * shared helpers: rebooting into another world, reading hover text and glow, finding child parts
 * and menu cards, walking into a portal, and building a named Master with Minors. Each sealed job
 * class holds one scenario, and settings changed during a scenario are restored in finally blocks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MasterPortal.Visuals;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    /// <summary>What the job tests share on top of World.</summary>
    public abstract class JobWorld : World
    {
        protected JobWorld(bool noMap = false) : base(noMap)
        {
        }

        /// <summary>Ends the world and boots the next one, as a player loading another world.</summary>
        protected static void Reboot(bool noMap = false)
        {
            // The simulation step between End and Start lets the ended world's destroyed objects
            // turn null before the next boot, which PortalPiecesJob checks with master == null.
            WorldBoot.End();
            Simulation.Step();
            WorldBoot.Start(noMap);
            Frames(10);
        }

        protected static string Hover(GameObject portal) => portal.GetComponent<TeleportWorld>().GetHoverText();

        /// <summary>
        /// Searches inactive children too, and returns null when no part has that name.
        /// </summary>
        protected static GameObject Part(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;

        /// <summary>A destination's card: the list is drawn after the map's labels.</summary>
        protected static GuiItem Card(string name) => Simulation.LastGui.LastOrDefault(i => i.Text == name);

        /// <summary>
        /// Escaping makes text such as "(0.0" match literally; matches are counted without overlap.
        /// </summary>
        protected static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        protected static Color Glow(GameObject portal) =>
            portal.GetComponent<TeleportWorld>().m_model.sharedMaterial.GetColor("_EmissionColor");

        /// <summary>Steps out of the portal, then walks into it once the last teleport is over.</summary>
        protected static void Enter(GameObject portal)
        {
            Vector3 at = portal.transform.position;
            // The wait lets a teleport just made finish, so stepping 5 m north and back in counts
            // as a fresh entry.
            Wait(1.1f);
            Walk(at.x, at.z + 5f);
            Walk(at.x, at.z);
        }

        /// <summary>A Master "Home" at (0, 20) and Minors of these names 40 m apart east of it.</summary>
        protected static (GameObject master, GameObject[] minors) Network(params string[] names)
        {
            var master = Build("MasterPortal", 0f, 20f);
            // Minors stand at x = 40, 80, … on the Master's z = 20, in the order of the names.
            var minors = names.Select((n, i) => Build("MinorPortal", 40f * (i + 1), 20f)).ToArray();
            Name(master, "Home");
            for (int i = 0; i < names.Length; i++)
            {
                Name(minors[i], "Home", names[i]);
            }

            return (master, minors);
        }
    }

    public sealed class PortalPiecesJob : JobWorld
    {
        [Fact]
        public void EachWorldLoadClonesTheVanillaPortalIntoMasterAndMinorPieces()
        {
            var master = ZNetScene.instance.GetPrefab("MasterPortal");
            var minor = ZNetScene.instance.GetPrefab("MinorPortal");
            Assert.Equal(ModConfig.MasterName.Value, master.GetComponent<Piece>().m_name);
            Assert.Equal(ModConfig.MinorDescription.Value, minor.GetComponent<Piece>().m_description);
            Assert.True(Hub(master).m_isMaster);
            Assert.False(Hub(minor).m_isMaster);
            // #A040FF brought to the vanilla glow's intensity, capped at 1.4.
            Color glow = minor.GetComponent<TeleportWorld>().m_colorTargetfound;
            Assert.Equal(1.4, glow.b, 0.01);
            Assert.Equal(0x40 / 255.0 * 1.4, glow.g, 0.01);

            // Each world load creates the pieces afresh, so the old prefab is destroyed and a new
            // Master exists.
            Reboot();
            Assert.True(master == null);
            Assert.NotNull(Hub(ZNetScene.instance.GetPrefab("MasterPortal")));
        }
    }

    public sealed class CustomModelsJob : JobWorld
    {
        [Fact]
        public void CustomModelsReplaceTheVanillaModelUnlessSwitchedOff()
        {
            var master = ZNetScene.instance.GetPrefab("MasterPortal");
            var model = Part(master, "MasterPortal_Model");
            Assert.NotNull(model);
            Assert.All(new[] { "crystal_0", "orb_0", "bubble" }, part => Assert.NotNull(Part(model, part)));
            Assert.NotNull(Part(ZNetScene.instance.GetPrefab("MinorPortal"), "veil"));
            // The custom model hides the vanilla mesh, and the trigger box is resized away from 2
            // m wide.
            Assert.False(Part(master, "model").GetComponent<MeshRenderer>().enabled);
            Assert.NotEqual(2f, master.GetComponentInChildren<TeleportWorldTrigger>(true).GetComponent<BoxCollider>().size.x);

            bool old = ModConfig.CustomModels.Value;
            try
            {
                ModConfig.CustomModels.Value = false;
                // The setting is read when the pieces are built, so it only shows after a reboot.
                Reboot();
                master = ZNetScene.instance.GetPrefab("MasterPortal");
                Assert.Null(Part(master, "MasterPortal_Model"));
                Assert.True(Part(master, "model").GetComponent<MeshRenderer>().enabled);
            }
            finally
            {
                ModConfig.CustomModels.Value = old;
            }
        }
    }

    public sealed class HammerJob : JobWorld
    {
        [Fact]
        public void TheHammerOffersBothPiecesAfterThePortalWithTheSettingsRecipes()
        {
            var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_buildPieces.m_pieces;
            int at = pieces.FindIndex(p => p.name == "portal_wood");
            // Master and Minor must directly follow the vanilla portal.
            Assert.Equal(new[] { "portal_wood", "MasterPortal", "MinorPortal" }, pieces.Skip(at).Take(3).Select(p => p.name));
            Assert.Equal(ModConfig.MasterRequirements.Value, Recipe(pieces[at + 1]));
            Assert.Equal(ModConfig.MinorRequirements.Value, Recipe(pieces[at + 2]));
        }

        /// <summary>
        /// Uses the same "item:amount, …" form as the settings string, so the two compare equal.
        /// </summary>
        private static string Recipe(GameObject piece) => string.Join(", ",
            piece.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));
    }

    public sealed class IconsJob : JobWorld
    {
        [Fact]
        public void WithoutAGraphicsDeviceThePiecesKeepTheVanillaIcon()
        {
            Sprite vanilla = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>().m_icon;
            Assert.NotNull(vanilla);
            // Both pieces share the vanilla portal's sprite instance.
            Assert.Same(vanilla, ZNetScene.instance.GetPrefab("MasterPortal").GetComponent<Piece>().m_icon);
            Assert.Same(vanilla, ZNetScene.instance.GetPrefab("MinorPortal").GetComponent<Piece>().m_icon);
        }
    }

    public sealed class NamingJob : JobWorld
    {
        [Fact]
        public void UsingAPortalNamesItThroughItsDialog()
        {
            var master = Build("MasterPortal", 0f, 20f);
            var minor = Build("MinorPortal", 40f, 20f);
            Walk(0f, 22f);
            Use(master);
            Type("Home");
            Press(KeyCode.Return);
            // Return saves the name and closes the dialog.
            Assert.False(Shows("Save"));
            Assert.Contains("Master of \"Home\"", Hover(master));
            HubPortal.ReadNames(master.GetComponent<ZNetView>().GetZDO(), true, out string network, out _);
            Assert.Equal("Home", network);
            // Gives the named Master time to be listed before the Minor's dialog is opened.
            Wait(2f);

            // A Minor picks its Master from the chips of the Masters built.
            Walk(40f, 22f);
            Use(minor);
            Click(Gui("button", "Home").Rect);
            // The second field is the Minor's own name.
            Click(Simulation.LastGui.Where(i => i.Kind == "field").ElementAt(1).Rect);
            Type("Farm");
            Click(Gui("button", "Save").Rect);
            const string saved = "\"Farm\", linked to Master \"Home\"";
            Assert.Contains(saved, Hover(minor));

            Use(minor);
            Type("X");
            // Escape discards the typed "X", and walking 20 m away closes a reopened dialog.
            // Neither changes the saved names.
            Press(KeyCode.Escape);
            Assert.False(Shows("Save"));
            Use(minor);
            Assert.True(Shows("Save"));
            Walk(60f, 20f);
            Assert.False(Shows("Save"));
            Assert.Contains(saved, Hover(minor));
        }
    }

    public sealed class DirectoryJob : JobWorld
    {
        [Fact]
        public void TheDirectoryListsNamedPortalsAndSwitchesOffMinorsPastTheLimit()
        {
            int old = ModConfig.MaxMinorsPerNetwork.Value;
            ModConfig.MaxMinorsPerNetwork.Value = 1;
            try
            {
                var unnamed = Build("MinorPortal", 0f, 60f);
                var (master, minors) = Network("Alpha", "Beta");
                // With a limit of 1, only one of the two Minors is counted, connected and active.
                Assert.Contains("1 Minor portal", Hover(master));
                Assert.Contains("Connected", Hover(minors[0]));
                Assert.Contains("Switched off", Hover(minors[1]));
                Assert.Null(PortalDirectory.Find(unnamed.GetComponent<ZNetView>().GetZDO().m_uid));

                ZNetScene.instance.Destroy(minors[0]);
                // After the first Minor is destroyed, the rebuilt list switches the second on.
                Wait(3f);
                Assert.Contains("Connected", Hover(minors[1]));
            }
            finally
            {
                ModConfig.MaxMinorsPerNetwork.Value = old;
            }
        }
    }

    public sealed class MinorToMasterJob : JobWorld
    {
        [Fact]
        public void WalkingIntoAMinorLeadsToItsMasterUnlessCarryingOre()
        {
            var (_, minors) = Network("Farm");
            Enter(minors[0]);
            // The traveller arrives 2.5 m in front of the Master at (0, 20).
            Assert.Contains("Player teleported to (0.0, 0.0, 22.5)", Output);

            Me.GetInventory().AddItem("CopperOre", 1);
            Enter(minors[0]);
            Assert.Contains("[Message] You carry items that can't pass through portals.", Output);
            // Ore blocks the trip, so the player stays at the Minor's x = 40.
            Assert.Equal(40f, Me.transform.position.x);

            bool old = ModConfig.AllowAllItems.Value;
            try
            {
                ModConfig.AllowAllItems.Value = true;
                // Waiting one scan interval plus a second lets the new setting reach the list.
                Wait(ModConfig.ScanInterval.Value + 1f);
                Enter(minors[0]);
                Assert.Equal(2, Count(Output, "Player teleported to (0.0, 0.0, 22.5)"));
            }
            finally
            {
                ModConfig.AllowAllItems.Value = old;
            }
        }
    }

    public sealed class MasterToMinorJob : JobWorld
    {
        public MasterToMinorJob() : base(noMap: true)
        {
        }

        [Fact]
        public void WalkingIntoTheMasterOpensAMenuOfItsMinorsThatTravels()
        {
            var (master, _) = Network("Zeta", "Alpha");
            Enter(master);
            // Cards sort by name: Alpha (x = 80) above Zeta (x = 40).
            Assert.True(Card("Alpha").Rect.y < Card("Zeta").Rect.y);
            // Zeta is 40 m due east of the Master.
            Assert.True(Shows("40 m  ·  E"));
            Click(Card("Zeta").Rect);
            Assert.Contains("Player teleported to (40.0, 0.0, 21.5)", Output);

            Enter(master);
            // Key 1 picks the first card, Alpha at x = 80.
            Press(KeyCode.Alpha1);
            Assert.Contains("Player teleported to (80.0, 0.0, 21.5)", Output);

            Enter(master);
            Press(KeyCode.Escape);
            Assert.Null(Card("Alpha"));
        }
    }

    public sealed class MapJob : JobWorld
    {
        [Fact]
        public void TheMenuShowsTheMapWhereTheWorldHasOne()
        {
            // The diagnostics line is written once per process: count it from here.
            typeof(PortalMap).GetField("_diagnosed", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            var (master, _) = Network("Farm");
            Enter(master);
            Wait(1f);
            Assert.True(Shows("You are here"));
            Assert.NotNull(Gui("label", "+"));
            Assert.NotNull(Gui("label", "-"));
            Assert.Contains(Simulation.LastGui, i => Regex.IsMatch(i.Text, @"^\d+ m$"));
            // Exactly one diagnostics line is written since the flag was reset.
            Assert.Equal(1, Count(Output, "Map shader"));

            // In a world without a map, the menu still lists cards.
            Reboot(noMap: true);
            (master, _) = Network("Farm");
            Enter(master);
            Assert.NotNull(Card("Farm"));
            Assert.False(Shows("You are here"));
        }
    }

    public sealed class EnergyJob : JobWorld
    {
        [Fact]
        public void ConnectedPortalsGlowAndGrowTheirEnergy()
        {
            var lonely = Build("MinorPortal", 0f, 60f);
            var (master, minors) = Network("Farm");
            // Network "Nowhere" has no Master, so this Minor stays unconnected.
            Name(lonely, "Nowhere", "Lonely");
            Wait(5f);
            var teleport = master.GetComponent<TeleportWorld>();
            // A connected Master glows in the found colour's blue; the unconnected Minor keeps the
            // red of the unconnected colour and shows no veil.
            Assert.Equal(teleport.m_colorTargetfound.b, Glow(master).b, 0.05);
            Assert.True(master.GetComponentInChildren<MasterEnergy>(true).m_bubble.gameObject.activeSelf);
            Assert.True(minors[0].GetComponentInChildren<MinorEnergy>(true).m_veil.gameObject.activeSelf);

            Assert.Equal(teleport.m_colorUnconnected.r, Glow(lonely).r, 0.05);
            Assert.False(lonely.GetComponentInChildren<MinorEnergy>(true).m_veil.gameObject.activeSelf);
        }
    }

    public sealed class InputIsolationJob : JobWorld
    {
        [Fact]
        public void WhileTheMenuIsOpenTheGameIgnoresTheWheelClicksAndEscape()
        {
            var (master, _) = Network("Farm");
            float zoom = GameCamera.instance.m_distance;
            Simulation.Wheel(1f);
            Frames(2);
            // Outside the menu, the wheel zooms the camera and a click counts as one attack.
            Assert.NotEqual(zoom, GameCamera.instance.m_distance);
            Click(10f, 10f);
            Assert.Equal(1, Count(Output, "Player attacks"));

            Enter(master);
            zoom = GameCamera.instance.m_distance;
            Simulation.Wheel(1f);
            Frames(2);
            // With the menu open, the wheel leaves the zoom unchanged, and clicking a card
            // teleports without a second attack.
            Assert.Equal(zoom, GameCamera.instance.m_distance);
            Click(Card("Farm").Rect);
            Assert.Contains("Player teleported to (40.0", Output);
            Assert.Equal(1, Count(Output, "Player attacks"));

            Enter(master);
            Press(KeyCode.Escape);
            Assert.Null(Card("Farm"));
            Use(master);
            Assert.True(Shows("Save"));
            Press(KeyCode.Escape);
            Assert.False(Shows("Save"));
            // Escape closes the menu and then the naming dialog without the pause menu opening.
            Assert.DoesNotContain("Pause menu opened", Output);
        }
    }
}
