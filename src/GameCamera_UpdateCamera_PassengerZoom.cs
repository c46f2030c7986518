using System;
using HarmonyLib;
using UnityEngine;
using ZalneNexTweaks;
using ZalneNexBalance;

namespace FenbeTec
{
    /// <summary>
    /// For one UpdateCamera call, passengers get the boat zoom limit in place of the normal limit.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_PassengerZoom
    {
        private static bool s_set;
        private static float s_saved;

        // Test hook: supplies a passenger without needing a ship in the scene.
        internal static bool TestPassenger;

        /// <summary>
        /// Returns a ship only for a passenger. It returns null when the player is steering, is not
        /// attached, or has an attach point with no Ship above it.
        /// </summary>
        internal static Ship PassengerShip(Player player)
        {
            if (player == null) return null;
            if (player.GetControlledShip() != null) return null;  // steering: own path
            if (!player.IsAttachedToShip()) return null;
            // Check whether the player's attach point sits under a ship.
            Transform ap = player.GetAttachPoint();
            if (ap == null) return null;
            return ap.GetComponentInParent<Ship>();
        }

        // Run before GameCamera.UpdateCamera and temporarily widen the effective limit.
        // Restore it in the finalizer.
        internal static float LastLimit = -1f;
        /// <summary>
        /// Last priority means this prefix runs after the other prefixes on this method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(GameCamera __instance)
        {
            // Reset on every call so a skipped frame never restores a stale saved value.
            s_set = false;
            LastLimit = -1f;
            try
            {
                if (__instance == null) return;
                if (!Features.On(Features.PassengerZoom)) return;
                if (!Balance.Current.ShipPassengerZoom) return;
                if (!TestPassenger && PassengerShip(Player.m_localPlayer) == null) return;
                // The current limit is saved before it is overwritten, and the finalizer puts it
                // back.
                s_saved = __instance.m_maxDistance;
                __instance.m_maxDistance = __instance.m_maxDistanceBoat;
                LastLimit = __instance.m_maxDistanceBoat;
                s_set = true;
            }
            catch (Exception e) { Quiet.Once("PassengerZoom: GameCamera_UpdateCamera_PassengerZoom.Prefix", e); }
        }

        /// <summary>
        /// The finalizer runs even if UpdateCamera throws, so the widened limit never outlives the
        /// call. It restores only when the prefix changed the limit.
        /// </summary>
        private static void Finalizer(GameCamera __instance)
        {
            if (!s_set) return;
            s_set = false;
            if (__instance != null) __instance.m_maxDistance = s_saved;
        }
    }
}
