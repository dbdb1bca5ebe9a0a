/*
 * Exercises the portal directory's rules. Its private members are reached through reflection, and
 * directory calls are fed straight into ZRoutedRpc.Deliver as if they came from a given peer. The
 * covered rules are: which Minors stay active past the per-network limit and how entries sort;
 * that a list is taken only from the server and in the expected format; the client's repeated
 * requests; the server's answer to a late request; nearest-Master lookup; and where a traveller
 * lands. Tests that change ModConfig values restore them in finally blocks, so later tests see the
 * old settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MasterPortal.Tests
{
    /// <summary>Calls the plug-in's private rules where they have no internal entry point.</summary>
    internal static class Private
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so one lookup finds a private
        /// static method or field.
        /// </summary>
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Invokes on a null target, so only static methods work. DoNotWrapExceptions lets an
        /// exception from inside the method reach the test as itself rather than as a
        /// TargetInvocationException. A wrong name makes GetMethod return null, and the call then
        /// throws NullReferenceException.
        /// </summary>
        internal static T Call<T>(Type type, string method, params object[] args) =>
            (T)type.GetMethod(method, Any).Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);

        /// <summary>
        /// Reads a static field by name (null target); a wrong name throws NullReferenceException.
        /// </summary>
        internal static T Get<T>(Type type, string field) => (T)type.GetField(field, Any).GetValue(null);

        /// <summary>
        /// Replaces a static field's value, which lets a test give the directory a prepared entry
        /// list.
        /// </summary>
        internal static void Set(Type type, string field, object value) => type.GetField(field, Any).SetValue(null, value);
    }

    public sealed class DirectoryRuleTests : World
    {
        /// <summary>
        /// Differs from this process's session id (1000001), so a call addressed to it is recorded
        /// in m_sent and is not delivered locally.
        /// </summary>
        private const long ServerUid = 4242L;
        /// <summary>
        /// Deliver silently drops a call whose name has no registered handler, so these names must
        /// match the ones the directory registers, or nothing arrives.
        /// </summary>
        private const string DirectoryRpc = "MasterPortal_Directory";
        private const string RequestRpc = "MasterPortal_RequestDirectory";

        /// <summary>
        /// Fetched on every use, so it sees the list the directory currently holds even after the
        /// directory replaces it.
        /// </summary>
        private static List<PortalEntry> Entries => Private.Get<List<PortalEntry>>(typeof(PortalDirectory), "_entries");

        /// <summary>
        /// Holds every call addressed to a target other than this session, including target 0.
        /// </summary>
        private static List<(long, string)> Sent => ZRoutedRpc.instance.m_sent;

        /// <summary>
        /// Bytes come from the directory's own Serialize, so the tests feed exactly the format it
        /// writes. The second test shows the payload also carries the AllowAllItems and MaxMinors
        /// settings read at that moment.
        /// </summary>
        private static byte[] Payload(List<PortalEntry> entries) =>
            Private.Call<ZPackage>(typeof(PortalDirectory), "Serialize", entries).GetArray();

        /// <summary>
        /// The package is rebuilt from bytes at position 0, and Deliver copies it again, so the
        /// handler always reads from the start.
        /// </summary>
        private static void Deliver(long sender, byte[] payload) =>
            ZRoutedRpc.instance.Deliver(sender, DirectoryRpc, new ZPackage(payload));

        /// <summary>This process becomes a client of ServerUid with a fresh directory, as a joining player has.</summary>
        private static void BecomeClient()
        {
            // Server mode goes off, and GetServerPeer returns ServerUid. The parameterless
            // InvokeRoutedRPC then targets ServerUid and records the call instead of delivering it
            // here.
            ZNet.instance.SetClientMode(ServerUid);
            var scene = ZNetScene.instance.gameObject;
            // Unity's Destroy takes effect at the end of the frame, so one frame passes before the
            // replacement is added and the two directories never coexist.
            UnityEngine.Object.Destroy(scene.GetComponent<PortalDirectory>());
            Frames(1);
            // Clears what the old directory sent, so counts start from the new component.
            Sent.Clear();
            scene.AddComponent<PortalDirectory>();
        }

        private static GameObject Portal(string prefab, float x, string network, string name = null)
        {
            var portal = Build(prefab, x, 0f);
            Hub(portal).SetNames(network, name);
            return portal;
        }

        private static ZDO Zdo(GameObject portal) => portal.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The id is user 7 with ID x + 1000, so x = 5 gives 1005 and x = -40 gives 960. Rotation
        /// turns by x degrees, so every field differs between entries, and a round trip that mixed
        /// them up would fail the equality check.
        /// </summary>
        private static PortalEntry Entry(bool master, string network, string name, float x, bool active = true) =>
            new PortalEntry
            {
                Id = new ZDOID(7L, (uint)(x + 1000f)), IsMaster = master, Network = network, Name = name,
                Position = new Vector3(x, 0f, 0f), Rotation = Quaternion.Euler(0f, x, 0f), Active = active
            };

        [Fact]
        public void MinorLimitKeepsTheFirstMinorsInZdoidOrderPerNetworkAndEntriesSortByNetworkMastersThenZdoid()
        {
            // CreateNewZDO numbers objects in creation order, so the IDs rise b1 < b2 < m1 < m2 <
            // hub < m3 < unnamed.
            var b1 = Portal("MinorPortal", 10f, "Beta", "b1");
            var b2 = Portal("MinorPortal", 20f, "Beta", "b2");
            var m1 = Portal("MinorPortal", 30f, "alpha", "m1");
            var m2 = Portal("MinorPortal", 40f, "ALPHA", "m2");
            var hub = Portal("MasterPortal", 50f, "alpha");
            var m3 = Portal("MinorPortal", 60f, "alpha", "m3");
            // Has no names and must be absent from the entries.
            var unnamed = Build("MinorPortal", 70f, 0f);
            var masters = new List<ZDO> { Zdo(hub) };
            // Passed in reverse creation order, so any order in the result comes from BuildEntries
            // itself.
            var minors = new[] { m3, unnamed, m2, m1, b2, b1 }.Select(Zdo).ToList();
            int old = ModConfig.MaxMinorsPerNetwork.Value;
            try
            {
                // With a limit of 2, "alpha" and "ALPHA" form one network holding three Minors.
                // The lowest IDs m1 and m2 stay active and m3 does not. The network sorts before
                // "Beta" regardless of case, and its Master comes first.
                ModConfig.MaxMinorsPerNetwork.Value = 2;
                var entries = Private.Call<List<PortalEntry>>(typeof(PortalDirectory), "BuildEntries", masters, minors);
                Assert.Equal(new[] { "alpha", "m1", "m2", "m3", "b1", "b2" }, entries.Select(e => e.Name));
                Assert.Equal(new[] { true, true, true, false, true, true }, entries.Select(e => e.Active));

                // A limit of 0 leaves every entry active, meaning no limit.
                ModConfig.MaxMinorsPerNetwork.Value = 0;
                entries = Private.Call<List<PortalEntry>>(typeof(PortalDirectory), "BuildEntries", masters, minors);
                Assert.All(entries, e => Assert.True(e.Active));
            }
            finally
            {
                ModConfig.MaxMinorsPerNetwork.Value = old;
            }
        }

        [Fact]
        public void ListIsTakenOnlyFromTheServerInItsOwnFormatAndArrivesWhole()
        {
            var sent = new List<PortalEntry> { Entry(true, "Hub", "Hub", 5f), Entry(false, "Hub", "Farm", -40f, false) };
            bool oldAllow = ModConfig.AllowAllItems.Value;
            int oldMax = ModConfig.MaxMinorsPerNetwork.Value;
            byte[] payload;
            try
            {
                // The payload carries AllowAllItems true and MaxMinors 1. The live settings are
                // restored right after, so the later asserts show that the values come from the
                // payload.
                ModConfig.AllowAllItems.Value = true;
                ModConfig.MaxMinorsPerNetwork.Value = 1;
                payload = Payload(sent);
            }
            finally
            {
                ModConfig.AllowAllItems.Value = oldAllow;
                ModConfig.MaxMinorsPerNetwork.Value = oldMax;
            }

            // A host takes the list only from itself.
            Deliver(ServerUid, payload);
            // Still hosting, so a list sent by ServerUid is ignored and the entries stay empty.
            Assert.Empty(Entries);

            BecomeClient();
            // The clone keeps the original payload intact. Setting its first byte to 2 makes a
            // list the directory reports as format 2 and rejects.
            var otherFormat = (byte[])payload.Clone();
            otherFormat[0] = 2;
            // ServerUid + 1 is not the server peer, so its list is rejected as well.
            Deliver(ServerUid + 1, payload);
            Deliver(ServerUid, otherFormat);
            Assert.False(PortalDirectory.HasData);
            Assert.Contains("Portal list in format 2, expected 1", Output);

            // The right sender with the right format is finally accepted.
            Deliver(ServerUid, payload);
            Assert.True(PortalDirectory.HasData);
            Assert.True(PortalDirectory.AllowAllItems);
            Assert.Equal(1, PortalDirectory.MaxMinors);
            // Compares every field in order, proving the list arrives whole and unsorted by
            // transport.
            Assert.Equal(
                sent.Select(e => (e.Id, e.IsMaster, e.Network, e.Name, e.Position, e.Rotation, e.Active)),
                Entries.Select(e => (e.Id, e.IsMaster, e.Network, e.Name, e.Position, e.Rotation, e.Active)));
        }

        [Fact]
        public void ClientAsksTheServerEveryThreeSecondsUntilAListArrives()
        {
            BecomeClient();
            // Counts only requests addressed to the server.
            int Requests() => Sent.Count(s => s == (ServerUid, RequestRpc));
            Wait(7f);
            // Requests at 0, 3 and 6 seconds give three within 7 seconds.
            Assert.Equal(3, Requests());

            // Even an empty list counts as arrived, so the count stays at 3 through the next 7
            // seconds.
            Deliver(ServerUid, Payload(new List<PortalEntry>()));
            Wait(7f);
            Assert.Equal(3, Requests());
        }

        [Fact]
        public void ServerAnswersALateRequestWithItsLastList()
        {
            Portal("MasterPortal", 10f, "Hub");
            // Gives the host time to build its list before the request.
            Wait(2f);
            // Peer 77 is not this session, so the reply to 77 is recorded in Sent.
            ZRoutedRpc.instance.Deliver(77L, RequestRpc);
            Assert.Contains((77L, DirectoryRpc), Sent);

            // Asked by this host's own player, the answer comes back here and brings the list.
            Private.Set(typeof(PortalDirectory), "_entries", new List<PortalEntry>());
            // Addressed to this session, the reply is delivered locally while hosting and refills
            // the emptied list with the one "Hub" Master.
            ZRoutedRpc.instance.Deliver(ZDOMan.GetSessionID(), RequestRpc);
            Assert.Equal("Hub", Assert.Single(Entries).Network);
        }

        [Fact]
        public void FindMasterPicksTheNearestOfTheNetworkAndGetMinorsListsActiveOnesByName()
        {
            // The key is trimmed and lower-cased: "  HuB " becomes "hub".
            Assert.Equal("hub", HubPortal.NetworkKey("  HuB "));
            var east = Entry(true, "Hub", "Hub", 100f);
            // " HUB " keys to "hub", so this Master belongs to the same network as east.
            var west = Entry(true, " HUB ", " HUB ", -100f);
            Private.Set(typeof(PortalDirectory), "_entries", new List<PortalEntry>
            {
                east, west, Entry(true, "Other", "Other", 50f),
                Entry(false, "hub", "Beta", 1f), Entry(false, "hub", "alpha", 2f),
                Entry(false, "hub", "aardvark", 3f, false), Entry(false, "Other", "aaa", 4f)
            });

            // From x = 60, east (x = 100) is 40 m away and west is 160 m. The "Other" Master at 50
            // is nearer but in the wrong network.
            Assert.Same(east, PortalDirectory.FindMaster("hub", new Vector3(60f, 0f, 0f)));
            // From x = -40, west is 60 m away and east is 140 m.
            Assert.Same(west, PortalDirectory.FindMaster("hub", new Vector3(-40f, 0f, 0f)));
            Assert.Null(PortalDirectory.FindMaster("none", Vector3.zero));
            // Only active Minors of the network, sorted by name without case: "alpha" before
            // "Beta". The inactive "aardvark" and the "Other" network's "aaa" are left out.
            Assert.Equal(new[] { "alpha", "Beta" }, PortalDirectory.GetMinors("hub").Select(e => e.Name));
        }

        [Fact]
        public void TravellerLandsOutsideTheTargetsTriggerFacingAway()
        {
            foreach (string prefab in new[] { "MasterPortal", "MinorPortal" })
            {
                var target = Build(prefab, 40f, 40f, 135f);
                var entry = new PortalEntry
                {
                    IsMaster = Hub(target).IsMaster, Position = target.transform.position, Rotation = target.transform.rotation
                };
                Hub(target).TeleportTo(Me, entry);

                var box = target.GetComponentInChildren<TeleportWorldTrigger>(true).GetComponent<BoxCollider>();
                // Maps the traveller's point one unit above the feet into the trigger box's local
                // space, relative to the box centre.
                var local = box.transform.InverseTransformPoint(Me.transform.position + Vector3.up) - box.center;
                var half = box.size * 0.5f;
                // The point is outside the box when any axis exceeds half the box size.
                Assert.True(Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z,
                    prefab + " lands inside its trigger at " + local);
                // A positive dot product means the traveller faces away from the portal.
                Assert.True(Vector3.Dot(Me.transform.forward, Me.transform.position - target.transform.position) > 0f);
                // Waits past this teleport before the next prefab is tried.
                Wait(1.2f);
            }
        }
    }
}
