using System.Text;
using UnityEngine;

namespace MasterPortal
{
    /// <summary>
    /// Sits beside the vanilla TeleportWorld on both portal pieces and takes over its use, hover
    /// text, teleport and glow (see TeleportWorldPatches). The names live in the portal's world
    /// data, so every player and the server's directory see them.
    /// </summary>
    public sealed class HubPortal : MonoBehaviour
    {
        private const string NetworkField = "MasterPortal_Network";
        private const string NameField = "MasterPortal_Name";

        /// <summary>How far from a Minor the player may stand while its dialog is open.</summary>
        private const float MinorReach = 3f;

        /// <summary>
        /// Where a traveller lands in front of the target: past the Master's trigger (at most 1.6
        /// wide from its centre) and past the Minor's (at most 0.84 deep).
        /// </summary>
        private const float MasterExit = 2.5f;
        private const float MinorExit = 1.5f;

        public bool m_isMaster;

        internal bool IsMaster => m_isMaster;

        internal Vector3 Position => transform.position;

        private ZDO Zdo
        {
            get
            {
                var view = GetComponent<ZNetView>();
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        /// <summary>This portal in the directory; only asked once its names are known.</summary>
        private PortalEntry Entry => PortalDirectory.Find(Zdo.m_uid);

        /// <summary>Names are matched trimmed and regardless of case.</summary>
        internal static string NetworkKey(string name) => (name ?? string.Empty).Trim().ToLowerInvariant();

        internal static void ReadNames(ZDO zdo, bool isMaster, out string network, out string name)
        {
            network = zdo.GetString(NetworkField);
            // A Master is the hub of the network it names, so its own name is the network's.
            name = isMaster ? network : zdo.GetString(NameField);
        }

        private void ReadNames(out string network, out string name)
        {
            var zdo = Zdo;
            network = name = string.Empty;
            if (zdo != null)
            {
                ReadNames(zdo, m_isMaster, out network, out name);
            }
        }

        internal void SetNames(string network, string name)
        {
            var view = GetComponent<ZNetView>();
            var zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            zdo.Set(NetworkField, (network ?? string.Empty).Trim());
            zdo.Set(NameField, m_isMaster ? string.Empty : (name ?? string.Empty).Trim());
            PortalDirectory.RequestRescan();
        }

        internal bool IsInMenuRange(Player player)
        {
            // A Master's menu stays open anywhere on its landing.
            float reach = m_isMaster ? Mathf.Clamp(ModConfig.PlatformRadius.Value, 3f, 8f) : MinorReach;
            Vector3 delta = player.transform.position - Position;
            return new Vector2(delta.x, delta.z).magnitude <= reach;
        }

        internal void TeleportTo(Player player, PortalEntry target)
        {
            if (!PortalDirectory.AllowAllItems && !player.IsTeleportable())
            {
                player.Message(MessageHud.MessageType.Center, "You carry items that can't pass through portals.");
                return;
            }

            // In front of the target, facing away from it, so the traveller is not sent straight back.
            Vector3 forward = target.Rotation * Vector3.forward;
            float exit = target.IsMaster ? MasterExit : MinorExit;
            player.TeleportTo(target.Position + forward * exit, target.Rotation, true);
        }

        internal bool Interact(Humanoid user, bool hold)
        {
            if (hold || user != Player.m_localPlayer)
            {
                return false;
            }

            ReadNames(out string network, out string name);
            PortalNameDialog.Open(this, network, name);
            return true;
        }

        /// <summary>Walking into the portal: a Master opens its menu, a Minor leads to its Master.</summary>
        internal void Enter(Player player)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }

            ReadNames(out string network, out _);
            if (string.IsNullOrEmpty(network))
            {
                player.Message(MessageHud.MessageType.Center, "This portal has no names yet: use it to name it.");
                return;
            }

            string key = NetworkKey(network);
            if (m_isMaster)
            {
                PortalMenu.Open(this, network, key);
                return;
            }

            var entry = Entry;
            if (entry != null && !entry.Active)
            {
                player.Message(MessageHud.MessageType.Center,
                    "This portal is switched off: \"" + network + "\" allows " + PortalDirectory.MaxMinors + " Minor portals.");
                return;
            }

            var master = PortalDirectory.FindMaster(key, Position);
            if (master == null)
            {
                player.Message(MessageHud.MessageType.Center, "No Master portal named \"" + network + "\".");
                return;
            }

            TeleportTo(player, master);
        }

        /// <summary>
        /// Drives the game's glow: a Master with active Minors, or an active Minor whose network has
        /// a Master.
        /// </summary>
        internal bool IsConnected()
        {
            ReadNames(out string network, out _);
            if (string.IsNullOrEmpty(network))
            {
                return false;
            }

            string key = NetworkKey(network);
            if (m_isMaster)
            {
                return PortalDirectory.GetMinors(key).Count > 0;
            }

            var entry = Entry;
            return entry != null && entry.Active && PortalDirectory.FindMaster(key, Position) != null;
        }

        internal string HoverName()
        {
            var piece = GetComponent<Piece>();
            return piece != null ? piece.m_name : name;
        }

        internal string HoverText()
        {
            ReadNames(out string network, out string portalName);
            var text = new StringBuilder(HoverName());
            if (string.IsNullOrEmpty(network))
            {
                text.Append("\nNo names yet");
            }
            else
            {
                text.Append(m_isMaster
                    ? "\nMaster of \"" + network + "\""
                    : "\n\"" + portalName + "\", linked to Master \"" + network + "\"");
                text.Append("\n").Append(State(NetworkKey(network), network));
            }

            return text.Append("\n[E] Set names").ToString();
        }

        private string State(string key, string network)
        {
            if (!PortalDirectory.HasData)
            {
                return "Waiting for the portal list";
            }

            if (m_isMaster)
            {
                int minors = PortalDirectory.GetMinors(key).Count;
                int masters = PortalDirectory.CountMasters(key);
                return (minors == 1 ? "1 Minor portal" : minors + " Minor portals") +
                       (masters > 1 ? ", " + masters + " Masters share this name" : string.Empty);
            }

            var entry = Entry;
            if (entry == null)
            {
                return "Not in the portal list yet";
            }

            if (!entry.Active)
            {
                return "Switched off: the network allows " + PortalDirectory.MaxMinors + " Minor portals";
            }

            return PortalDirectory.FindMaster(key, Position) != null
                ? "Connected"
                : "No Master named \"" + network + "\" yet";
        }

        private void OnDestroy()
        {
            // A removed portal leaves the directory at the next scan.
            PortalDirectory.RequestRescan();
        }
    }
}
