/*
 * Adds a piece's health, material, support, weaknesses and comfort to the build HUD's description
 * panel, as a Harmony postfix on Hud.SetupPieceInfo. Postfix checks the feature gate and hands off
 * to AddLines, which gets the text from CachedAdd and appends it to the panel's text property
 * through reflection. CachedAdd keeps one entry per Piece and rebuilds it through StatsLine and
 * ComfortLine only when one of its inputs has changed. The cache is shared static state and is
 * emptied whenever it holds more than 4000 pieces.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZalneNexTweaks;
using ZalneNexBalance;

namespace FenbeTec
{
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class Hud_SetupPieceInfo_Stats
    {
        /// <summary>
        /// If this reflected field is not found, Postfix returns at once and the description is
        /// left untouched.
        /// </summary>
        private static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        // GetMaterialProperties is private; its out values come back in the argument array.
        private static readonly MethodInfo s_matProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties",
            null, null);
        // (if s_matProps is null we skip support info)
        private static PropertyInfo s_text;
        /// <summary>
        /// Read once for the whole type; Weaknesses skips any field that is not a DamageModifier.
        /// </summary>
        private static readonly FieldInfo[] s_dmgFields = typeof(HitData.DamageModifiers).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Exceptions are caught and passed to Quiet.Once, so they do not propagate into
        /// SetupPieceInfo.
        /// </summary>
        private static void Postfix(Hud __instance, Piece piece)
        {
            if (piece == null || s_desc == null) return;
            if (!Features.On(Features.PieceStats)) return;
            try { AddLines(__instance, piece); }
            catch (Exception e) { Quiet.Once("PieceStats: Hud_SetupPieceInfo_Stats.Postfix", e); }
        }

        /// <summary>
        /// Returns the cached text only if the Balance object is the same instance and world level,
        /// base health, comfort, comfort group and material all match; for example, a change from
        /// world level 0 to 1 misses the cache and recomputes health.
        /// </summary>
        private static string CachedAdd(Piece piece)
        {
            WearNTear wnt = piece.GetComponent<WearNTear>();
            Balance bal = Balance.Current;
            int wl = Game.m_worldLevel;
            float hp = wnt != null ? wnt.m_health : -1f;
            // Pieces without WearNTear use health -1 and material 0 as their cache key values.
            WearNTear.MaterialType mat = wnt != null ? wnt.m_materialType : 0;
            Lines cached;
            // ReferenceEquals means a new Balance instance invalidates the entry even when its
            // settings are identical.
            if (s_lines.TryGetValue(piece, out cached) && ReferenceEquals(cached.For, bal)
                && cached.WorldLevel == wl && cached.Health == hp && cached.Comfort == piece.m_comfort
                && cached.Group == piece.m_comfortGroup && cached.Material == mat) return cached.Add;

            string stats = StatsLine(piece);
            string comfort = piece.m_comfort > 0 ? ComfortLine(piece) : null;
            // Clearing everything keeps the dictionary bounded; later lookups simply rebuild their
            // entries.
            if (s_lines.Count > 4000) s_lines.Clear();
            // Both lines are joined by a newline, a single line is used alone, and with neither
            // the entry stores null, so a piece with nothing to add is not recomputed on each
            // call.
            cached = new Lines { For = bal, WorldLevel = wl, Health = hp, Comfort = piece.m_comfort, Group = piece.m_comfortGroup,
                Material = mat, Add = stats != null || comfort != null
                    ? (stats != null && comfort != null ? stats + "\n" + comfort : stats ?? comfort) : null };
            s_lines[piece] = cached;
            return cached.Add;
        }

        /// <summary>
        /// Holds the built text together with every input it was built from, so CachedAdd can tell
        /// when it is stale.
        /// </summary>
        private sealed class Lines { internal string Add; internal Balance For; internal int WorldLevel;
            internal float Health; internal int Comfort; internal Piece.ComfortGroup Group; internal WearNTear.MaterialType Material; }
        private static readonly Dictionary<Piece, Lines> s_lines = new Dictionary<Piece, Lines>();

        private static void AddLines(Hud __instance, Piece piece)
        {
            string add = CachedAdd(piece);
            if (add == null) return;
            object panel = s_desc.GetValue(__instance);
            if (panel == null) return;
            // Resolved from the panel's runtime type on first use and then reused on every later
            // call.
            if (s_text == null) s_text = panel.GetType().GetProperty("text");
            if (s_text == null) return;
            string cur = s_text.GetValue(panel, null) as string;
            // An empty description is replaced; otherwise a blank line separates the added text
            // from the existing text.
            s_text.SetValue(panel, string.IsNullOrEmpty(cur) ? add : cur + "\n\n" + add, null);
        }

        private static string ComfortLine(Piece piece)
        {
            string line = "<color=orange>Comfort +" + piece.m_comfort + "</color>";
            string group = GroupName(piece.m_comfortGroup);
            // GroupName returns null only for ComfortGroup.None.
            if (group == null) line += " (counts once per piece type)";
            else line += " - " + group + " group (only your best " + group + " piece counts)";
            return line;
        }

        private static string StatsLine(Piece piece)
        {
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt == null) return null;
            float health;
            try
            {
                health = wnt.m_health;
                // Scales base health by world level: with base 400, world level 2 and a multiplier
                // of 0.5, health becomes 400 + 2 * 0.5 * 400 = 800.
                if (Game.m_worldLevel > 0 && Game.instance != null)
                    health += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * health;
                // Values of one million or more are shown as Unbreakable instead of a number.
                string line = health >= 1000000f ? "<color=#8fd16a>Unbreakable</color>"
                    : "<color=#8fd16a>Health " + Mathf.RoundToInt(health) + "</color>";
                line += " - " + MaterialName(wnt.m_materialType);
                if (wnt.m_supports) line += " structure";
                if (wnt.m_supports && s_matProps != null)
                {
                    // The four slots receive the out parameters; only the first is read, and any
                    // non-float value there counts as 0, which adds no support text.
                    object[] args = { null, null, null, null };
                    s_matProps.Invoke(wnt, args);
                    float support = args[0] is float ? (float)args[0] : 0f;
                    if (support > 0f) line += " (support " + Mathf.RoundToInt(support) + ")";
                }
                string weak = Weaknesses(wnt.m_damages);
                if (weak.Length > 0) line += " - <color=#e8826a>weak to " + weak + "</color>";
                return line;
            }
            catch (Exception e) { Quiet.Once("PieceStats: Hud_SetupPieceInfo_Stats.StatsLine", e); return null; }
        }

        /// <summary>
        /// Four enum names get display labels; every other material shows its enum name unchanged.
        /// </summary>
        private static string MaterialName(WearNTear.MaterialType m)
        {
            switch (m.ToString())
            {
                case "HardWood": return "Core wood";
                case "Marble": return "Black marble";
                case "Ashstone": return "Grausten";
                case "Timberwood": return "Timber";
            }
            return m.ToString();
        }

        // Damage names use reflection to avoid tying this to exact DamageModifiers fields.
        private static string Weaknesses(HitData.DamageModifiers d)
        {
            // Boxed once so each GetValue reads from the same boxed copy.
            object box = d;
            var weak = new List<string>();
            foreach (var f in s_dmgFields)
            {
                if (f.FieldType != typeof(HitData.DamageModifier)) continue;
                string v = f.GetValue(box).ToString();
                // Any modifier whose name contains "Weak" counts; VeryWeak and SlightlyWeak get
                // qualifiers, so a field m_fire set to VeryWeak yields "fire (very)".
                if (v.IndexOf("Weak", StringComparison.Ordinal) < 0) continue;
                string name = f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name;
                weak.Add(v == "VeryWeak" ? name + " (very)" : v == "SlightlyWeak" ? name + " (slightly)" : name);
            }
            return string.Join(", ", weak.ToArray());
        }

        /// <summary>
        /// None maps to null; four specific numeric values have fixed labels; other defined values
        /// use the enum name, and undefined ones appear as "Group" plus the number.
        /// </summary>
        private static string GroupName(Piece.ComfortGroup g)
        {
            if (g == Piece.ComfortGroup.None) return null;
            switch ((int)g)
            {
                case 1000: return "Herbs and plants";
                case 1001: return "Clutter";
                case 1002: return "Statues";
                case 1006: return "Books";
                default: return Enum.IsDefined(typeof(Piece.ComfortGroup), g) ? g.ToString() : "Group " + (int)g;
            }
        }
    }
}
