using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // RememberBrush: AdvancedTerrainModifiers' Shift + scroll brush size is remembered per tool
    // (by prefab name) for the rest of the run and put back when that tool is in the hand again,
    // never above ATM's Max Radius.
    internal static partial class BrushMemory
    {
        /// <summary>
        /// Key is the prefab name. Value is an offset from that tool's base radius, not a radius:
        /// base 2 with radius 5 is stored as 3.
        /// </summary>
        internal static readonly Dictionary<string, float> Saved = new Dictionary<string, float>(StringComparer.Ordinal);
        private static string s_key;
        /// <summary>
        /// BrushOn as of the previous tick, used to spot the frame in which the switch came on.
        /// </summary>
        private static bool s_wasOn;

        // Prefab name cache for the last tool op seen.
        private static TerrainOp s_lastOp;
        private static string s_lastKey;

        internal static void Tick(Player p)
        {
            // This postfix runs for every Player, so all but the local player are ignored.
            if (p == null || p != Player.m_localPlayer)
            {
                return;
            }

            bool on = TerrainClient.BrushOn;
            bool turnedOn = on && !s_wasOn;
            s_wasOn = on;

            TerrainOp op;
            if (!on || !p.InPlaceMode() || Hud.IsPieceSelectionVisible()
                || !AtmClient.IsValidRadiusTool(p, out op))
            {
                // Clearing s_key makes the next valid tick count as a new tool, so Restore runs
                // again.
                s_key = null;
                return;
            }

            float baseRadius = AtmClient.BaseRadius(op);
            if (baseRadius <= 0f)
            {
                s_key = null;
                return;
            }

            // The reference check avoids calling GetPrefabName every frame while the same op stays
            // in the hand.
            if (!object.ReferenceEquals(op, s_lastOp))
            {
                s_lastOp = op;
                s_lastKey = Utils.GetPrefabName(op.gameObject);
            }

            string key = s_lastKey;
            // The 0.5 floor keeps the clamp range non-empty if ATM reports a smaller maximum.
            float max = Mathf.Max(AtmClient.MinRadius, AtmClient.MaxRadius());

            if (key != s_key)
            {
                // A new tool in the hand.
                s_key = key;
                // Restore is skipped only on the frame the switch comes on while ATM already holds
                // a scroll. That scroll is then recorded on the next tick rather than overwritten.
                if (!turnedOn || !(bool)AtmClient.RadInUse.GetValue(null))
                {
                    Restore(key, baseRadius, max);
                }
                return;
            }

            // The same tool: remember ATM's current scroll total.
            if (!(bool)AtmClient.RadInUse.GetValue(null))
            {
                return;
            }

            float current = (float)AtmClient.RadTotal.GetValue(null);
            // Clamped so that base + offset stays within [0.5, max]: with base 2, max 10 and a
            // total of 12, the stored offset is 8.
            Saved[key] = Mathf.Clamp(baseRadius + current, AtmClient.MinRadius, max) - baseRadius;
        }

        // A tool came into the hand: put its remembered size back, or clear ATM's scroll state.
        private static void Restore(string key, float orig, float max)
        {
            float saved;
            // An offset within 0.0001 of zero counts as nothing remembered.
            if (Saved.TryGetValue(key, out saved) && Mathf.Abs(saved) > 0.0001f)
            {
                float target = Mathf.Clamp(orig + saved, AtmClient.MinRadius, max);
                // Clamped again in case Max Radius has dropped since the size was saved.
                Saved[key] = target - orig;
                AtmClient.RadInUse.SetValue(null, true);
                AtmClient.RadOrig.SetValue(null, orig);
                AtmClient.RadMod.SetValue(null, target);
                AtmClient.RadTotal.SetValue(null, target - orig);
                // Ghost scale is the ratio to the base radius: base 2 and target 5 give 2.5 on
                // each axis. orig is above 0 here, because Tick returns earlier otherwise.
                AtmClient.RadGhostScale.SetValue(null, Vector3.one * (target / orig));
            }
            else if ((bool)AtmClient.RadInUse.GetValue(null) || Mathf.Abs((float)AtmClient.RadTotal.GetValue(null)) > 0.0001f)
            {
                AtmClient.RadInUse.SetValue(null, false); // back to ATM's vanilla-radius defaults
                AtmClient.RadOrig.SetValue(null, 0f);
                AtmClient.RadMod.SetValue(null, 0f);
                AtmClient.RadTotal.SetValue(null, 0f);
                AtmClient.RadGhostScale.SetValue(null, Vector3.zero);
            }
        }

        private static TerrainOp OpOf(Piece pc)
        {
            return pc == null ? null : pc.GetComponent<TerrainOp>();
        }

        // Selects a piece the way the menu does: open the selection, wait, select, close it
        // again and let it settle.
        private static IEnumerator Pick(Player p, Piece piece)
        {
            if (Hud.instance != null && !Hud.IsPieceSelectionVisible())
            {
                Hud.instance.TogglePieceSelection();
            }
            for (int i = 0; i < 3; i++)
            {
                yield return null;
            }

            p.SetSelectedPiece(piece);
            Hud.HidePieceSelection();
            for (int i = 0; i < 4; i++)
            {
                yield return null;
            }
        }

        private static string R(float f)
        {
            // The invariant culture keeps a dot as the decimal separator in log text whatever the
            // system locale.
            return f.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Reads, and with set writes (null removes), extra["terrain"]["sharpness_session_only"];
        // returns the value it had before.
        private static string SessionSwitch(string value, bool set)
        {
            Dictionary<string, Dictionary<string, string>> root = ZalneNexBalance.Balance.Current.Extra;
            Dictionary<string, string> terrain;
            // A missing section or key reads as null.
            string old = root.TryGetValue("terrain", out terrain) && terrain.ContainsKey(SessionKey)
                ? terrain[SessionKey] : null;
            if (!set)
            {
                return old;
            }
            if (terrain == null)
            {
                terrain = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                root["terrain"] = terrain;
            }
            if (value == null)
            {
                terrain.Remove(SessionKey);
            }
            else
            {
                terrain[SessionKey] = value;
            }
            return old;
        }

        private static DateTime Stamp(string path)
        {
            try
            {
                // MinValue stands for a missing or unreadable file, so two reads of a missing file
                // compare equal.
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}
