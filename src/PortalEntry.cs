using UnityEngine;

namespace MasterPortal
{
    /// <summary>
    /// One portal of the directory, as the server found it in the world data and sent it to the
    /// players.
    /// </summary>
    internal sealed class PortalEntry
    {
        public ZDOID Id { get; set; }
        public bool IsMaster { get; set; }
        public string Network { get; set; }
        public string Name { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        /// <summary>False for a Minor switched off by the network's limit.</summary>
        public bool Active { get; set; }

        public string NetworkKey => HubPortal.NetworkKey(Network);

        public string DisplayName => string.IsNullOrEmpty(Name) ? (IsMaster ? Network : "Unnamed portal") : Name;
    }
}
