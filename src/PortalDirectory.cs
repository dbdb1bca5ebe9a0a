/*
 * The server scans the world's ZDOs for the MasterPortal and MinorPortal prefabs and turns them
 * into a sorted list of portal entries, marking MinorPortals inactive where a network is over its
 * configured limit. It then serializes the list with two config values and broadcasts the bytes to
 * every peer, but only when they differ from the last send. Clients repeat a request every few
 * seconds until a list arrives, accept it only from the server, and replace the shared static
 * entries and settings in one step. The static query methods all read that shared list. A rescan
 * request cuts the server's wait short and triggers a new scan after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MasterPortal
{
    /// <summary>
    /// MasterPortal directory: enumerates the MasterPortals and MinorPortals
    /// existing in the world through the ZDOMan (also in unloaded zones)
    /// and sends the list to the clients via a routed RPC.
    /// The server owns the list.
    /// </summary>
    internal sealed class PortalDirectory : MonoBehaviour
    {
        /// <summary>
        /// Handlers are registered and invoked by these strings, so server and client must use the
        /// same ones.
        /// </summary>
        private const string RpcRequest = "MasterPortal_RequestDirectory";
        private const string RpcDirectory = "MasterPortal_Directory";
        private const string RpcRescan = "MasterPortal_Rescan";

        /// <summary>Bump when the payload layout changes.</summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// A client with no list sends a new request at most this often; the rescan delay below
        /// runs after the wait is interrupted.
        /// </summary>
        private const float RequestRetrySeconds = 3f;
        private const float RescanDelaySeconds = 1.5f;

        /// <summary>
        /// Stops the client's polling in Update once true; Start and OnDestroy reset it.
        /// </summary>
        internal static bool HasData { get; private set; }

        /// <summary>
        /// Both values are set only from an accepted payload and keep their defaults until one
        /// arrives.
        /// </summary>
        internal static bool AllowAllItems { get; private set; }

        internal static int MaxMinors { get; private set; }

        /// <summary>
        /// This class replaces the list as a whole and never edits the stored one in place, so
        /// queries see either the previous list or a complete new one.
        /// </summary>
        private static List<PortalEntry> _entries = new List<PortalEntry>();

        /// <summary>
        /// Lets the static RequestRescan check that a component exists.
        /// </summary>
        private static PortalDirectory _instance;

        /// <summary>
        /// Cached bytes of the last broadcast, used to skip unchanged sends and to answer single
        /// requests; null until the first scan finishes.
        /// </summary>
        private byte[] _lastPayload;
        /// <summary>
        /// Set by RPC_Rescan and read and cleared in ServerLoop.
        /// </summary>
        private bool _rescanRequested;
        /// <summary>
        /// Starts at zero, so the first request goes out as soon as the server peer is ready.
        /// </summary>
        private float _nextRequest;

        #region Unity lifecycle and RPC setup

        private void Start()
        {
            _instance = this;
            HasData = false;
            _entries = new List<PortalEntry>();

            var rpc = ZRoutedRpc.instance;
            // Without the RPC system no handler is registered and the server loop never starts.
            if (rpc == null)
            {
                MasterPortalPlugin.Log.LogError("ZRoutedRpc not available: the portal network will not work.");
                return;
            }

            rpc.Register(RpcRequest, RPC_Request);
            rpc.Register<ZPackage>(RpcDirectory, RPC_Directory);
            rpc.Register(RpcRescan, RPC_Rescan);

            if (IsServer)
            {
                StartCoroutine(ServerLoop());
            }
        }

        private void OnDestroy()
        {
            // Only the current instance clears the shared state, so destroying a stale component
            // does not wipe the live list.
            if (_instance == this)
            {
                _instance = null;
                HasData = false;
                _entries = new List<PortalEntry>();
            }
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        #endregion

        #region Query

        /// <summary>MasterPortal closest to a position (its network's HUB), or null.</summary>
        internal static PortalEntry FindMaster(string networkKey, Vector3 from)
        {
            // Squared distance orders the candidates like true distance without square roots; the
            // result is null when the network has no master.
            return _entries
                .Where(e => e.IsMaster && e.NetworkKey == networkKey)
                .OrderBy(e => (e.Position - from).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>How many MasterPortals the network has.</summary>
        internal static int CountMasters(string networkKey)
        {
            return _entries.Count(e => e.IsMaster && e.NetworkKey == networkKey);
        }

        /// <summary>Active MinorPortals of a network, sorted by name.</summary>
        internal static List<PortalEntry> GetMinors(string networkKey)
        {
            // MinorPortals disabled by the per-network limit are left out.
            return _entries
                .Where(e => !e.IsMaster && e.Active && e.NetworkKey == networkKey)
                .OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Machine names of the networks that have a MasterPortal.</summary>
        internal static List<string> GetMasterNames()
        {
            // Each network yields one name, taken from its first master in list order; with the
            // server's sort that is the master with the lowest ZDOID.
            return _entries
                .Where(e => e.IsMaster)
                .GroupBy(e => e.NetworkKey)
                .Select(g => g.First().Network)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        internal static PortalEntry Find(ZDOID id)
        {
            return _entries.FirstOrDefault(e => e.Id == id);
        }

        /// <summary>
        /// Asks the server for a fresh re-scan of the world.
        /// </summary>
        internal static void RequestRescan()
        {
            if (_instance != null && ZRoutedRpc.instance != null)
            {
                // RPC_Rescan ignores it unless it runs on the server.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRescan);
            }
        }

        #endregion

        #region Client side

        private void Update()
        {
            // The server owns the list, so only a client without data polls.
            if (HasData || IsServer || Time.time < _nextRequest)
            {
                return;
            }

            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (peer == null || !peer.IsReady())
            {
                return;
            }

            // The timer is set before sending, so if the server has no payload yet and drops the
            // request, it is resent later: a request at 10s is repeated at 13s.
            _nextRequest = Time.time + RequestRetrySeconds;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
        }

        private void RPC_Directory(long sender, ZPackage pkg)
        {
            if (!IsTrustedSender(sender))
            {
                return;
            }

            try
            {
                // Reads must follow Serialize field for field; on a version mismatch the method
                // returns before any state changes.
                int version = pkg.ReadInt();
                if (version != FormatVersion)
                {
                    MasterPortalPlugin.Log.LogWarning(
                        "Portal list in format " + version + ", expected " + FormatVersion +
                        ": server and client run different versions of the mod.");
                    return;
                }

                bool allowAllItems = pkg.ReadBool();
                int maxMinors = pkg.ReadInt();
                int count = pkg.ReadInt();
                var entries = new List<PortalEntry>(count);
                for (int i = 0; i < count; i++)
                {
                    entries.Add(new PortalEntry
                    {
                        Id = pkg.ReadZDOID(),
                        IsMaster = pkg.ReadBool(),
                        Network = pkg.ReadString(),
                        Name = pkg.ReadString(),
                        Position = pkg.ReadVector3(),
                        Rotation = pkg.ReadQuaternion(),
                        Active = pkg.ReadBool()
                    });
                }

                // State changes only after the whole package is read, so a failed read leaves the
                // previous list and HasData unchanged.
                _entries = entries;
                AllowAllItems = allowAllItems;
                MaxMinors = maxMinors;
                HasData = true;
            }
            catch (Exception ex)
            {
                MasterPortalPlugin.Log.LogError("Unreadable portal list: " + ex.Message);
            }
        }

        /// <summary>
        /// The portal list is authoritative: it may only come from the
        /// server that owns the session. The payload also grants
        /// AllowAllItems, so accepting it from anyone else would let a
        /// malicious client overwrite itself with access rights.
        /// </summary>
        private static bool IsTrustedSender(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            // On the server, only its own session may deliver the list; on a client, only the
            // server peer's uid.
            if (ZNet.instance.IsServer())
            {
                return sender == ZDOMan.GetSessionID();
            }

            var peer = ZNet.instance.GetServerPeer();
            return peer != null && peer.m_uid == sender;
        }

        #endregion

        #region Server side

        private void RPC_Request(long sender)
        {
            if (!IsServer || _lastPayload == null)
            {
                return; // The next scan sends it to everyone, this one included.
            }

            // Replies only to the requester, with a fresh package built from the cached bytes.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender, RpcDirectory, new ZPackage(_lastPayload));
        }

        private void RPC_Rescan(long sender)
        {
            if (IsServer)
            {
                // Only raises the flag; ServerLoop notices it within one frame.
                _rescanRequested = true;
            }
        }

        private System.Collections.IEnumerator ServerLoop()
        {
            while (true)
            {
                yield return Scan();

                // The configured interval has a floor of one second: a setting of 0.2 waits 1s.
                float until = Time.time + Mathf.Max(1f, ModConfig.ScanInterval.Value);
                // Checking every frame lets a rescan request end the wait early.
                while (Time.time < until && !_rescanRequested)
                {
                    yield return null;
                }

                if (_rescanRequested)
                {
                    // Clearing the flag before the delay means a request that arrives during the
                    // delay is not lost: it ends the next wait at once.
                    _rescanRequested = false;
                    // Give the base time to remove its ZDOs before re-scanning.
                    yield return new WaitForSeconds(RescanDelaySeconds);
                }
            }
        }

        private System.Collections.IEnumerator Scan()
        {
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                yield break;
            }

            var masters = new List<ZDO>();
            int index = 0;
            // The loop repeats until the call returns true, yielding a frame between calls and
            // passing the index back so each call continues where the last stopped.
            while (!zdoMan.GetAllZDOsWithPrefabIterative(PortalFactory.MasterPrefabName, masters, ref index))
            {
                yield return null;
            }

            var minors = new List<ZDO>();
            // The index must restart at zero for the second prefab.
            index = 0;
            while (!zdoMan.GetAllZDOsWithPrefabIterative(PortalFactory.MinorPrefabName, minors, ref index))
            {
                yield return null;
            }

            var entries = BuildEntries(masters, minors);
            var pkg = Serialize(entries);
            byte[] payload = pkg.GetArray();

            // A byte comparison is enough because BuildEntries sorts deterministically; a change
            // in either config value also changes the bytes and triggers a send.
            if (_lastPayload != null && payload.SequenceEqual(_lastPayload))
            {
                yield break; // No change: nothing to send.
            }

            _lastPayload = payload;
            int masterCount = entries.Count(e => e.IsMaster);
            MasterPortalPlugin.Log.LogInfo(
                "Portal network updated: " + masterCount + " Master, " +
                (entries.Count - masterCount) + " Minor. Sending to players.");

            // Target 0 sends the list to every peer at once.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDirectory, new ZPackage(payload));
        }

        private static List<PortalEntry> BuildEntries(
            List<ZDO> masters, List<ZDO> minors)
        {
            // The prefab field of a ZDO holds the stable hash of the prefab name, so both names
            // are hashed once for comparison.
            int masterHash = PortalFactory.MasterPrefabName.GetStableHashCode();
            int minorHash = PortalFactory.MinorPrefabName.GetStableHashCode();
            var entries = new List<PortalEntry>();

            foreach (var zdo in masters.Concat(minors))
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                int prefab = zdo.GetPrefab();
                if (prefab != masterHash && prefab != minorHash)
                {
                    continue;
                }

                bool isMaster = prefab == masterHash;
                // An entry is kept only when the ZDO yields a non-empty network name.
                HubPortal.ReadNames(zdo, isMaster, out string network, out string name);
                if (string.IsNullOrEmpty(network))
                {
                    continue; // Clone without network: does not belong to the system.
                }

                // Every entry starts active; ApplyMinorLimit may switch some off.
                entries.Add(new PortalEntry
                {
                    Id = zdo.m_uid,
                    IsMaster = isMaster,
                    Network = network,
                    Name = name,
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation(),
                    Active = true
                });
            }

            // The limit is applied before the final sort because it orders each network's
            // MinorPortals itself.
            ApplyMinorLimit(entries);
            // Sort by network ordinally, masters first, then by ZDOID, so identical worlds give
            // identical payloads.
            return entries
                .OrderBy(e => e.NetworkKey, StringComparer.Ordinal)
                .ThenBy(e => e.IsMaster ? 0 : 1)
                .ThenBy(e => e.Id.UserID)
                .ThenBy(e => e.Id.ID)
                .ToList();
        }

        /// <summary>
        /// Decides which MinorPortals are active in each network: if the
        /// limit is not reached, all of them; otherwise the first ones in
        /// ZDOID order.
        /// </summary>
        private static void ApplyMinorLimit(List<PortalEntry> entries)
        {
            // The limit is read on every scan, so a config change takes effect at the next scan.
            int limit = ModConfig.MaxMinorsPerNetwork.Value;
            if (limit <= 0)
            {
                return; // 0 = No limit
            }

            var minorsPerNetwork = entries
                .Where(e => !e.IsMaster)
                .GroupBy(e => e.NetworkKey);

            foreach (var network in minorsPerNetwork)
            {
                // The order is by UserID, then ID. With a limit of 2 and three MinorPortals that
                // share a UserID and have IDs 4, 9 and 12, the one with ID 12 is deactivated.
                var ordered = network
                    .OrderBy(e => e.Id.UserID)
                    .ThenBy(e => e.Id.ID)
                    .ToList();

                // If a network has no more MinorPortals than the limit, this loop does not run.
                for (int i = limit; i < ordered.Count; i++)
                {
                    ordered[i].Active = false;
                }
            }
        }

        /// <summary>
        /// Field order must match RPC_Directory's reads; the version number is the only check, so a
        /// layout change needs a new FormatVersion.
        /// </summary>
        private static ZPackage Serialize(List<PortalEntry> entries)
        {
            var pkg = new ZPackage();
            pkg.Write(FormatVersion);
            pkg.Write(ModConfig.AllowAllItems.Value);
            // The raw limit is sent even when it is 0 (no limit), so clients receive that 0 as
            // MaxMinors.
            pkg.Write(ModConfig.MaxMinorsPerNetwork.Value);
            pkg.Write(entries.Count);
            foreach (var e in entries)
            {
                pkg.Write(e.Id);
                pkg.Write(e.IsMaster);
                pkg.Write(e.Network);
                pkg.Write(e.Name);
                pkg.Write(e.Position);
                pkg.Write(e.Rotation);
                pkg.Write(e.Active);
            }
            return pkg;
        }

        #endregion
    }
}
