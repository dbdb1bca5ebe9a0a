/*
 * Five Harmony prefixes, one for each TeleportWorld method, each look for a HubPortal on the same
 * object. When there is none, the prefix returns true and the game's own method runs unchanged.
 * When there is one, the prefix puts the HubPortal's answer in __result and returns false, which
 * skips the original method entirely.
 */
using HarmonyLib;

namespace MasterPortal
{
    // Joins HubPortal to the game: where one sits beside a TeleportWorld it takes over the
    // portal's use, hover text, teleport and glow; the vanilla portal keeps its own behaviour.
    // Arguments are taken by position (__0, __1), so the patches do not depend on parameter names.

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class TeleportWorld_Interact_Patch
    {
        /// <summary>
        /// __0 is the user and __1 tells whether the key is held. HubPortal.Interact returns false
        /// for a held key or for anyone but the local player, and the game then treats that as no
        /// interaction.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Humanoid __0, bool __1, ref bool __result)
        {
            var hub = __instance.GetComponent<HubPortal>();
            if (hub == null)
            {
                return true;
            }

            __result = hub.Interact(__0, __1);
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class TeleportWorld_GetHoverText_Patch
    {
        private static bool Prefix(TeleportWorld __instance, ref string __result)
        {
            var hub = __instance.GetComponent<HubPortal>();
            if (hub == null)
            {
                return true;
            }

            __result = hub.HoverText();
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverName))]
    internal static class TeleportWorld_GetHoverName_Patch
    {
        private static bool Prefix(TeleportWorld __instance, ref string __result)
        {
            var hub = __instance.GetComponent<HubPortal>();
            if (hub == null)
            {
                return true;
            }

            __result = hub.HoverName();
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class TeleportWorld_Teleport_Patch
    {
        /// <summary>
        /// Teleport returns no value, so skipping it hands all travel to HubPortal.Enter. That
        /// method opens a Master's menu, or sends the local player from a Minor to its Master.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player __0)
        {
            var hub = __instance.GetComponent<HubPortal>();
            if (hub == null)
            {
                return true;
            }

            hub.Enter(__0);
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.TargetFound))]
    internal static class TeleportWorld_TargetFound_Patch
    {
        /// <summary>
        /// The glow follows HubPortal.IsConnected instead of the vanilla target search. An unnamed
        /// portal, or a Minor switched off by the network's limit, therefore stays dark.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, ref bool __result)
        {
            var hub = __instance.GetComponent<HubPortal>();
            if (hub == null)
            {
                return true;
            }

            __result = hub.IsConnected();
            return false;
        }
    }
}
