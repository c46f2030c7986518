using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    /// <summary>
    ///   Keeps the terrain tools' square outline on the placement ghost,
    ///   running after the terrain mods that also patch this method.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter(new string[] { "Searica.Valheim.TerrainTools", "zalnenex.terrainsmooth" })]
    internal static class Player_UpdatePlacementGhost_SquareMarker
    {
        // A finalizer runs even when the method or an earlier patch threw. Returning void leaves
        // any such exception unchanged.
        static void Finalizer(Player __instance)
        {
            try { SquareMarker.Frame(__instance); }
            catch (Exception ex) { Quiet.Once("SquareMarker: UpdatePlacementGhost", ex); }
        }
    }

    /// <summary>
    ///   The placement ghost has just been built - the first square paint of
    ///   every build.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    [HarmonyPriority(Priority.Last)]
    internal static class Player_SetupPlacementGhost_SquareMarker
    {
        /// <summary>
        /// Runs after the ghost object exists, so its overlay can be painted on the first frame.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try { SquareMarker.GhostBuilt(__instance); }
            catch (Exception ex) { Quiet.Once("SquareMarker: SetupPlacementGhost", ex); }
        }
    }

    /// <summary>Instrumentation counters for the tests - cheap, no behaviour.</summary>
    internal sealed class SquareGhostProbe : MonoBehaviour
    {
        internal int Updates, Disables, EndFrames, AtmFrames, OurFrames;
        /// <summary>
        /// -1 means not yet recorded.
        /// </summary>
        internal int AtmInitAt = -1;
        internal string FirstOff, BuiltBy = "?";
        internal bool Rebuild, Logged;
        void Update() { Updates++; }
        void OnDisable()
        {
            Disables++;
            // Only the first disable records a caller. Later ones are only counted.
            if (FirstOff == null) { FirstOff = SquareMarker.Caller(1); }
        }
    }
}
