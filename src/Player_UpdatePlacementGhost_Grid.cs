/*
 * A Harmony prefix and postfix on Player.UpdatePlacementGhost, run last, that share state with
 * Player_PieceRayTest_Grid. The prefix clears that class's DidShift flag and decides Applicable
 * for this frame. The postfix acts only if the ray test set DidShift, RayXZ and TargetXZ in
 * between. The prefix widens the game's single rotation steps into quarter turns, and the postfix
 * records the ghost's offset from the ray point and nudges the ghost onto TargetXZ when it is
 * close. Ghosts that the game snapped against placed pieces are left where they are.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Grid snap for piece placement:
//   Player.UpdatePlacementGhost (prefix)   - apply 90 deg rotation steps
//   Player.UpdatePlacementGhost (postfix)  - snap the ghost onto the grid
// Applies() keeps everything out of the way while a hoe/cultivator or a
// terrain tool is selected.
namespace FenbeTec
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    [HarmonyPriority(Priority.Last)]
    internal static class Player_UpdatePlacementGhost_Grid
    {
        /// <summary>
        /// Set by each prefix and read by the postfix of the same update.
        /// </summary>
        internal static bool Applicable;
        private static GameObject s_lastGhost;
        private static int s_lastRot;
        private static bool s_rotValid;
        private static MethodInfo s_findSnap;
        private static readonly List<Piece> s_tmpPieces = new List<Piece>();
        /// <summary>
        /// Argument array reused for the reflected FindClosestSnapPoints call; slots 0, 2 and 3 are
        /// cleared after each call, so it holds no reference to the ghost.
        /// </summary>
        private static object[] s_snapArgs;

        private static void Prefix(Player __instance, GameObject ___m_placementGhost, PieceTable ___m_buildPieces,
                                   ref int ___m_placeRotation, float ___m_placeRotationDegrees)
        {
            Player_PieceRayTest_Grid.DidShift = false; // stale safety for rays skipped by another mod
            Applicable = GridState.Enabled && Applies(__instance, ___m_buildPieces);

            if (!Applicable)
            {
                s_rotValid = false;
                return;
            }

            // A new ghost object invalidates the offset measured for the previous one.
            if (___m_placementGhost != s_lastGhost)
            {
                s_lastGhost = ___m_placementGhost;
                Player_PieceRayTest_Grid.HaveOffset = false;
            }

            if (!GridState.SnapRotation.Value)
            {
                s_rotValid = false;
                return;
            }

            // q is how many of the game's rotation steps make 90 degrees; for example, 22.5 degree
            // steps give q = 4, a step below 1 degree counts as 1, and q is at least 1.
            int q = Mathf.Max(1, Mathf.RoundToInt(90f / Mathf.Max(1f, ___m_placeRotationDegrees)));
            int rot = ___m_placeRotation;
            if (!s_rotValid || rot != s_lastRot)
            {
                // A change of exactly one step is widened to a full quarter turn (last 8, game now
                // 9, q 4 gives 12); any other change, or no valid last value, rounds to the
                // nearest multiple of q (9 gives 8, 11 gives 12).
                if (s_rotValid && (rot - s_lastRot == 1 || rot - s_lastRot == -1))
                {
                    rot = s_lastRot + (rot > s_lastRot ? q : -q);
                }
                else
                {
                    rot = Mathf.RoundToInt(rot / (float)q) * q;
                }
            }
            // Writing to the ref field changes the rotation the game uses for the rest of this
            // update.
            ___m_placeRotation = rot;
            s_lastRot = rot;
            s_rotValid = true;
        }

        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            if (!Applicable || !GridState.SnapPlacement.Value || !Player_PieceRayTest_Grid.DidShift)
            {
                return;
            }
            // The flag is consumed, so a later update without a fresh ray test never reuses old
            // targets.
            Player_PieceRayTest_Grid.DidShift = false;

            GameObject ghost = ___m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy)
            {
                return;
            }

            if (SnappedToPiece(__instance, ghost))
            {
                return;
            }

            Vector3 p = ghost.transform.position;
            // This is the ghost's horizontal distance from the ray point after the game placed it,
            // and it is handed back to the ray test as LastOffset.
            Vector2 offset = new Vector2(p.x - Player_PieceRayTest_Grid.RayXZ.x,
                                         p.z - Player_PieceRayTest_Grid.RayXZ.y);
            if (offset.magnitude < 4f) // measuring well beyond any grid offset is a fit, not an offset
            {
                Player_PieceRayTest_Grid.LastOffset = offset;
                Player_PieceRayTest_Grid.HaveOffset = true;
            }

            // Move the ghost onto the grid target only when it is slightly off it.
            Vector2 delta = Player_PieceRayTest_Grid.TargetXZ - new Vector2(p.x, p.z);
            float dist = delta.magnitude;
            // Only a gap between 0.02 and 0.30 units moves the ghost; a smaller or larger gap is
            // left alone, and height is always kept.
            if (dist > 0.02f && dist < 0.30f)
            {
                ghost.transform.position = new Vector3(Player_PieceRayTest_Grid.TargetXZ.x, p.y,
                                                       Player_PieceRayTest_Grid.TargetXZ.y);
            }
        }

        // Hoe ghosts decide their own position from the point under the crosshair, so the grid
        // stays out of their way.
        private static bool Applies(Player player, PieceTable table)
        {
            try
            {
                ItemDrop.ItemData tool = null;
                // The first equipped Tool item found counts as the held tool.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_equipped && item.m_shared != null &&
                        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
                    {
                        tool = item;
                        break;
                    }
                }

                GameObject selected = table != null ? table.GetSelectedPrefab() : null;
                // Plant pieces without a TerrainOp take the grid even with a hoe or cultivator
                // held, because this check runs before the tool checks.
                if (selected != null && selected.GetComponent<Plant>() != null &&
                    selected.GetComponent<TerrainOp>() == null)
                {
                    return true; // plants snap to the grid
                }

                if (tool != null && tool.m_shared != null)
                {
                    string sharedName = tool.m_shared.m_name;
                    // The tool is matched either by its shared name token or by its drop prefab
                    // name.
                    if (sharedName == "$item_hoe" || sharedName == "$item_cultivator")
                    {
                        return false;
                    }

                    if (tool.m_dropPrefab != null)
                    {
                        string dropName = tool.m_dropPrefab.name;
                        if (dropName == "Hoe" || dropName == "Cultivator")
                        {
                            return false;
                        }
                    }
                }

                if (selected != null &&
                    (selected.GetComponent<TerrainOp>() != null || selected.GetComponent<TerrainModifier>() != null))
                {
                    return false; // terrain op pieces are left alone
                }

                return true;
            }
            catch (System.Exception e)
            {
                Quiet.Once("BuildGrid: Player_UpdatePlacementGhost_Grid.Applies", e);
                return false; // be safe: if we cannot tell, do not touch the ghost
            }
        }

        // the game's own snap logic, reused to exempt pieces snapped against placed pieces
        private static bool SnappedToPiece(Player player, GameObject ghost)
        {
            try
            {
                bool alt;
                // With non-classic gamepad controls, the player's alternative placement toggle
                // decides; otherwise the held AltPlace button decides, or JoyAltPlace as long as
                // JoyRotate is not held.
                if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
                {
                    alt = player.AlternativePlacementActive;
                }
                else
                {
                    alt = ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
                }

                if (alt)
                {
                    return false; // alternative placement does not snap
                }

                if (s_findSnap == null)
                {
                    s_findSnap = AccessTools.Method(typeof(Player), "FindClosestSnapPoints");
                }

                if (s_findSnap == null)
                {
                    // If the method cannot be found, the ghost counts as snapped, so the postfix
                    // leaves it unmoved.
                    return true;
                }

                if (s_snapArgs == null)
                {
                    // Slot 1 holds 0.5f and is passed unchanged on every call; slot 4 is set to
                    // the shared s_tmpPieces list.
                    s_snapArgs = new object[] { null, 0.5f, null, null, null };
                }

                s_snapArgs[0] = ghost.transform;
                s_snapArgs[2] = null;
                s_snapArgs[3] = null;
                s_snapArgs[4] = s_tmpPieces;
                bool snapped = (bool)s_findSnap.Invoke(player, s_snapArgs);

                s_snapArgs[0] = null;
                s_snapArgs[2] = null;
                s_snapArgs[3] = null;
                return snapped;
            }
            catch (System.Exception e)
            {
                Quiet.Once("BuildGrid: Player_UpdatePlacementGhost_Grid.SnappedToPiece", e);
                return true; // if we cannot tell, do not move the ghost
            }
        }
    }
}
