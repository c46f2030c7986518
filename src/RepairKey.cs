/*
 * Lets a configured key swap the hammer between the current piece and the repair tool and back
 * again. Update polls the shortcut each frame, OnKey checks the feature gate and Blocked, and
 * Toggle does the swap. On the way to repair, Toggle stores the previous category, index and piece
 * in s_saved under the PieceTable; on the way back it removes that entry and restores from it. The
 * player's private build-piece table and SetupPlacementGhost are reached through reflection, and
 * every switch shows a top-left message that is also kept in LastMessage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZalneNexTweaks;

namespace FenbeTec
{
    /// <summary>Hammer shortcut; repair intent is piece m_name "$piece_repair".</summary>
    internal class RepairKey : MonoBehaviour
    {
        /// <summary>
        /// IsRepair accepts this name as an alternative to the m_repairPiece flag.
        /// </summary>
        internal const string RepairName = "$piece_repair";

        private void Update()
        {
            try
            {
                // With no shortcut configured nothing happens, and any exception goes to
                // Quiet.Once rather than out of Update.
                if (Features.RepairKeyShortcut == null || !Features.On(Features.RepairKey)) return;
                Player player = Player.m_localPlayer;
                if (player == null) return;
                if (!GridState.Pressed(Features.RepairKeyShortcut.Value)) return;
                OnKey(player);
            }
            catch (Exception e) { Quiet.Once("RepairKey: key", e); }
        }

        /// <summary>
        /// Returns false when the feature is off or input is blocked, otherwise Toggle's result; it
        /// can also be called directly without a key press.
        /// </summary>
        internal static bool OnKey(Player p)
        {
            if (p == null || !Features.On(Features.RepairKey)) return false;
            if (Blocked(p)) return false;
            return Toggle(p);
        }

        // Keep silent while UI/text entry owns input. Piece search focus is also blocked.
        internal static bool Blocked(Player p)
        {
            // Any single true condition blocks the shortcut; the checks run from player state
            // through each UI that can hold input.
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            if (InventoryGui.IsVisible() || StoreGui.IsVisible()) return true;
            if (Minimap.IsOpen() || Minimap.InTextInput()) return true;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return true;
            if (PlayerCustomizaton.IsBarberGuiVisible()) return true;   // open barber UI
            if (GameCamera.InFreeFly()) return true;                      // free-fly camera
            if (Hud.IsPieceSelectionVisible() || Hud.InRadial()) return true;   // open build menu / tool wheel
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return true;   // building piece search
            return false;
        }

        internal static PieceTable Table(Player p)
        {
            // Outside place mode, or if the reflected field was not found, there is no table and
            // Toggle does nothing.
            if (p == null || !p.InPlaceMode() || F_buildPieces == null) return null;
            return F_buildPieces.GetValue(p) as PieceTable;
        }

        internal static bool IsRepair(Piece piece)
        {
            return piece != null && (piece.m_repairPiece || piece.m_name == RepairName);
        }

        internal static bool Toggle(Player p)
        {
            PieceTable t = Table(p);
            if (t == null) return false;
            Piece cur = t.GetSelectedPiece();

            // Leaving repair needs a saved entry; without one the call returns false and the
            // selection stays on repair.
            if (IsRepair(cur))
            {
                Saved saved;
                if (!s_saved.TryGetValue(t, out saved) || saved == null) return false;
                // Removed before restoring, so the next press starts a fresh save.
                s_saved.Remove(t);
                Restore(p, t, saved);
                Piece after = t.GetSelectedPiece();
                Show(p, after != null ? Localize(after.m_name) : "?");
                return true;
            }

            Piece.PieceCategory cat;
            Vector2Int idx;
            if (!FindRepair(t, out cat, out idx)) return false;   // no repair tool: no-op
            Saved s = new Saved();
            s.Category = t.GetSelectedCategory();
            s.Index = t.GetSelectedIndex();
            s.Piece = cur;
            // Overwrites any earlier save for this table.
            s_saved[t] = s;
            Select(p, t, cat, idx);
            Show(p, "Repair");
            // Reports whether the selection really ended on the repair piece, not merely that a
            // switch was attempted.
            return IsRepair(t.GetSelectedPiece());
        }

        /// <summary>Current category first, then PieceTable.m_categories in order.</summary>
        internal static bool FindRepair(PieceTable t, out Piece.PieceCategory cat, out Vector2Int idx)
        {
            // The current category is searched first and skipped in the loop; on failure cat is
            // the current category and idx is zero.
            Piece.PieceCategory cur = t.GetSelectedCategory();
            if (FindIn(t, cur, out idx)) { cat = cur; return true; }
            if (t.m_categories != null)
            {
                foreach (Piece.PieceCategory c in t.m_categories)
                {
                    if (c == cur) continue;
                    if (FindIn(t, c, out idx)) { cat = c; return true; }
                }
            }
            // no repair tool: no-op (false)
            cat = cur;
            idx = Vector2Int.zero;
            return false;
        }

        private static bool FindIn(PieceTable t, Piece.PieceCategory c, out Vector2Int idx)
        {
            int avail = t.GetAvailablePiecesInCategory(c);
            for (int i = 0; i < avail; i++)
            {
                // Maps a flat position onto a grid 15 columns wide: i = 17 gives (2, 1).
                Vector2Int v = new Vector2Int(i % 15, i / 15);
                if (IsRepair(t.GetPiece(c, v))) { idx = v; return true; }
            }
            idx = Vector2Int.zero;
            return false;
        }

        // When the slot is already selected, refresh ghost placement explicitly.
        internal static void Select(Player p, PieceTable t, Piece.PieceCategory cat, Vector2Int idx)
        {
            // The category is switched only when it differs, and a different index is handled by
            // SetSelectedPiece alone.
            if (t.GetSelectedCategory() != cat) p.SetBuildCategory(cat);
            if (t.GetSelectedIndex() != idx) { p.SetSelectedPiece(idx); return; }
            if (M_setupGhost != null) M_setupGhost.Invoke(p, null);   // same slot: rebuild the ghost
        }

        private static void Restore(Player p, PieceTable t, Saved s)
        {
            // If the saved slot now holds another piece, the saved piece is selected directly
            // first; if that fails, or the slot still matches, selection falls back to the saved
            // category and index.
            if (s.Piece != null && t.GetPiece(s.Category, s.Index) != s.Piece)
            {
                if (p.SetSelectedPiece(s.Piece))
                {
                    if (M_setupGhost != null) M_setupGhost.Invoke(p, null);
                    return;
                }
            }
            Select(p, t, s.Category, s.Index);
        }

        /// <summary>
        /// Drops the saved selection, so the next press from repair returns false instead of
        /// restoring.
        /// </summary>
        internal static void Forget(PieceTable t)
        {
            if (t != null) s_saved.Remove(t);
        }

        private static string Localize(string s)
        {
            // Without a Localization instance the raw token is shown.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        /// <summary>Last shown message; test hook.</summary>
        internal static string LastMessage;

        private static void Show(Player p, string text)
        {
            LastMessage = text;
            p.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
        }

        /// <summary>
        /// An entry exists only between switching to repair and switching back, or until Forget.
        /// </summary>
        private static readonly Dictionary<PieceTable, Saved> s_saved = new Dictionary<PieceTable, Saved>();

        internal sealed class Saved { internal Piece.PieceCategory Category; internal Vector2Int Index; internal Piece Piece; }

        /// <summary>
        /// Resolved once; if either lookup fails, Table returns null or the ghost rebuild is
        /// skipped.
        /// </summary>
        private static readonly FieldInfo F_buildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
        private static readonly MethodInfo M_setupGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost");
    }
}
