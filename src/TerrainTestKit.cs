/*
 * Test helpers that add a tool to the player's inventory with full durability, equip it with
 * retries, find a piece on its build table by prefab name, and remove it again. Clean-up failures
 * are reported through the caller's check callback.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    /// <summary>Shared automated test support for the Terrain Toolkit.</summary>
    internal static class TerrainTestKit
    {
        internal static ItemDrop.ItemData AddTool(Player p, string prefab)
        {
            ItemDrop.ItemData tool = p.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            // Only tools that use durability are topped up to their maximum.
            if (tool != null && tool.m_shared.m_useDurability) { tool.m_durability = tool.GetMaxDurability(); }
            return tool;
        }

        internal static IEnumerator Equip(Player p, ItemDrop.ItemData tool, Action<bool> done)
        {
            // Up to three tries, one real-time second apart. done is true only if the tool is
            // equipped and the player is in place mode.
            for (int tries = 0; tool != null && tries < 3 && !p.IsItemEquiped(tool); tries++)
            {
                p.EquipItem(tool, false);
                yield return new WaitForSecondsRealtime(1f);
            }
            done(tool != null && p.IsItemEquiped(tool) && p.InPlaceMode());
        }

        internal static Piece FindPiece(ItemDrop.ItemData tool, string pieceName)
        {
            PieceTable table = tool != null && tool.m_shared != null ? tool.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null) { return null; }
            foreach (GameObject candidate in table.m_pieces)
            {
                // An exact prefab name match. The result is that object's Piece component, or
                // null.
                if (candidate != null && candidate.name == pieceName) { return candidate.GetComponent<Piece>(); }
            }
            return null;
        }

        internal static void Remove(Player p, ItemDrop.ItemData tool, Func<string, bool, string, bool> check, string name)
        {
            if (p == null || tool == null) { return; }
            try
            {
                Hud.HidePieceSelection();
                p.UnequipItem(tool, false);
                // A failed removal or a throw is reported through check rather than raised.
                if (!p.GetInventory().RemoveItem(tool)) { check(name + ": clean-up", false, "the test " + tool.m_shared.m_name + " could not be removed from the inventory"); }
            }
            catch (Exception ex) { check(name + ": clean-up", false, "removing the test " + tool.m_shared.m_name + " threw: " + ex.Message); }
        }
    }
}
