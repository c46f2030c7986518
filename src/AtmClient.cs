/*
 * Binds by reflection, on first use, to the types of the terrain mod called ATM here, and gives
 * the rest of the code what it needs from them: whether its placement-ghost overlay exists and is
 * drawing its square, its outline texture, its radius-tool check, its maximum radius, its scroll
 * call and its list of configured tools. Every member that reads a cached handle goes through
 * Init, either directly or through Present or RadiusReady, so any member may be called first. When
 * a lookup fails, the handle stays null and each member falls back to false, null, the base radius
 * or 10 instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    internal static class AtmClient
    {
        /// <summary>
        /// Lower bound of the clamp in EffectiveRadius. It also floors the upper bound, so the
        /// clamp range can never be inverted.
        /// </summary>
        internal const float MinRadius = 0.5f;

        /// <summary>
        /// Set before any lookup runs, so Init does its work at most once per session. A lookup
        /// that throws partway is never retried, and the handles it did not reach stay null.
        /// </summary>
        private static bool s_init;

        /// <summary>
        /// Non-null only means the overlay type was found. Present also requires the primary,
        /// secondary and psr members.
        /// </summary>
        internal static Type Overlay;                 // TerrainTools.Visualization.OverlayVisualizer
        /// <summary>
        /// Read on an overlay instance. The primary member being non-null is what Initialised
        /// treats as the overlay having started.
        /// </summary>
        private static FieldInfo f_primary;
        private static FieldInfo f_secondary;
        /// <summary>
        /// Read on the secondary member's value to reach its ParticleSystemRenderer, as BoxLive
        /// does.
        /// </summary>
        private static PropertyInfo p_psr;
        private static PropertyInfo p_box;
        private static Texture s_box;

        /// <summary>
        /// Static fields of the radius modifier type. Only RadTotal is read here, as the offset
        /// added to the base radius. RadiusReady needs all five to be found.
        /// </summary>
        internal static FieldInfo RadInUse, RadOrig, RadMod, RadTotal, RadGhostScale;
        private static MethodInfo m_isValid, m_setRadius;
        /// <summary>
        /// A static field holding the tools instance. MaxRadius reads the property on that
        /// instance.
        /// </summary>
        private static FieldInfo f_instance;
        private static PropertyInfo p_maxRadius;

        private static void Init()
        {
            if (s_init) { return; }
            s_init = true;
            Type atmType = AccessTools.TypeByName("TerrainTools.Core.RadiusModifier");
            Type ovType = AccessTools.TypeByName("TerrainTools.Visualization.OverlayVisualizer");
            // If neither type is loaded there is nothing to bind. Every handle stays null and no
            // warning is logged.
            if (atmType == null && ovType == null) { return; }
            try
            {
                Overlay = ovType;
                if (ovType != null)
                {
                    f_primary = AccessTools.Field(ovType, "primary");
                    f_secondary = AccessTools.Field(ovType, "secondary");
                }
                Type ovBase = AccessTools.TypeByName("TerrainTools.Visualization.Overlay");
                p_psr = ovBase != null ? AccessTools.Property(ovBase, "psr") : null;
                Type iconType = AccessTools.TypeByName("TerrainTools.Visualization.IconCache");
                p_box = iconType != null ? AccessTools.Property(iconType, "Box") : null;

                if (atmType != null)
                {
                    RadInUse = AccessTools.Field(atmType, "RadiusToolIsInUse");
                    RadOrig = AccessTools.Field(atmType, "lastOriginalRadius");
                    RadMod = AccessTools.Field(atmType, "lastModdedRadius");
                    RadTotal = AccessTools.Field(atmType, "lastTotalDelta");
                    RadGhostScale = AccessTools.Field(atmType, "lastGhostScale");
                    m_isValid = AccessTools.Method(atmType, "IsValidSelectedPiece");
                    // The overload is picked by its parameter types (TerrainOp, float), which
                    // match the argument array Scroll passes.
                    m_setRadius = AccessTools.Method(atmType, "SetRadius", new Type[] { typeof(TerrainOp), typeof(float) });
                }
                Type ttType = AccessTools.TypeByName("TerrainTools.TerrainTools");
                if (ttType != null)
                {
                    f_instance = AccessTools.Field(ttType, "Instance");
                    p_maxRadius = AccessTools.Property(ttType, "MaxRadius");
                }

                // Warns only when the overlay type exists but its members do not. A mod that is
                // absent entirely stays silent.
                if (Overlay != null && (f_primary == null || f_secondary == null || p_psr == null))
                {
                    ClientTweaksPlugin.Log.LogWarning("Terrain: AdvancedTerrainModifiers' outline members not found - the square marker fix is off.");
                }
                // RadiusReady calls Init again, but s_init is already true, so it reads the fields
                // just set. It does not check m_setRadius or MaxRadius.
                if (atmType != null && !RadiusReady)
                {
                    ClientTweaksPlugin.Log.LogWarning("Terrain: AdvancedTerrainModifiers' radius members not found - brush size memory is off.");
                }
            }
            catch (Exception ex) { Quiet.Once("Terrain: ATM link", ex); }
        }

        // ---- presence and the outline model ----------------------------------
        internal static bool Present { get { Init(); return Overlay != null && f_primary != null && f_secondary != null && p_psr != null; } }
        internal static bool RadiusReady { get { Init(); return RadInUse != null && RadOrig != null && RadMod != null && RadTotal != null && RadGhostScale != null && m_isValid != null; } }

        /// <summary>The pair overlay ON a placement-ghost GameObject, or null.</summary>
        internal static Component OverlayOn(GameObject g)
        {
            Init();
            // GetComponent with a Type returns null when the ghost has no such component.
            return g != null && Overlay != null ? g.GetComponent(Overlay) : null;
        }

        /// <summary>True once an overlay has allocated its primary member.</summary>
        internal static bool Initialised(Component ov)
        {
            return ov != null && f_primary != null && f_primary.GetValue(ov) != null;
        }

        /// <summary>The overlay is LIVE only if its secondary member is
        ///   initialised AND actually rendering.</summary>
        internal static bool BoxLive(Component ov)
        {
            // An overlay that is disabled, or on an inactive object, is not live even if it has
            // started.
            Behaviour b = ov as Behaviour;
            if (b == null || !b.isActiveAndEnabled) { return false; }
            if (!Initialised(ov) || f_secondary == null || p_psr == null) { return false; }
            object secondary = f_secondary.GetValue(ov);
            // Goes from the secondary member to its renderer. The square counts as live only when
            // that renderer is enabled and its object is active in the hierarchy.
            ParticleSystemRenderer r = secondary != null ? p_psr.GetValue(secondary, null) as ParticleSystemRenderer : null;
            return r != null && r.enabled && r.gameObject.activeInHierarchy;
        }

        /// <summary>ATM's original outline sprite - IconCache.Box - cached once read.</summary>
        internal static Texture Box
        {
            get
            {
                Init();
                // A null result is read again on the next call. Only a throwing getter clears
                // p_box, which stops all further attempts.
                if (s_box == null && p_box != null)
                {
                    try { s_box = p_box.GetValue(null, null) as Texture; }
                    catch (Exception ex) { Quiet.Once("Terrain: ATM IconCache.Box", ex); p_box = null; }
                }
                return s_box;
            }
        }

        /// <summary>ATM's own radius-tool recognition, returning the selected terrain op.</summary>
        internal static bool IsValidRadiusTool(Player p, out TerrainOp op)
        {
            op = null;
            if (!RadiusReady || p == null) { return false; }
            // Reflection writes the out parameter back into args[1], so the selected op is read
            // from the array after Invoke.
            object[] args = new object[] { p, null };
            bool ok = (bool)m_isValid.Invoke(null, args);
            op = args[1] as TerrainOp;
            return ok && op != null;
        }

        internal static float MaxRadius()
        {
            Init();
            try
            {
                // Instance is static, so it is read with a null target. A missing field or a null
                // instance falls through to the default.
                object inst = f_instance != null ? f_instance.GetValue(null) : null;
                if (inst != null && p_maxRadius != null)
                {
                    return (float)p_maxRadius.GetValue(inst, null);
                }
            }
            catch (Exception ex) { Quiet.Once("Terrain: ATM MaxRadius", ex); }
            // Default maximum used when the tools instance or its property cannot be read.
            return 10f;
        }

        // ---- brush size memory -----------------------------------------------
        /// <summary>The brush RADIUS from the op's settings: the largest radius of
        ///   the enabled operations, or 0.</summary>
        internal static float BaseRadius(TerrainOp op)
        {
            // Takes the largest radius among the enabled operations only. For example, level on at
            // 3, raise off at 8 and smooth on at 4 gives 4. No operation enabled gives 0.
            if (op == null || op.m_settings == null) { return 0f; }
            TerrainOp.Settings s = op.m_settings;
            float r = 0f;
            if (s.m_level && r < s.m_levelRadius) { r = s.m_levelRadius; }
            if (s.m_raise && r < s.m_raiseRadius) { r = s.m_raiseRadius; }
            if (s.m_smooth && r < s.m_smoothRadius) { r = s.m_smoothRadius; }
            if (s.m_paintCleared && r < s.m_paintRadius) { r = s.m_paintRadius; }
            // NaN can never be picked, because comparisons with NaN are false, but an infinite
            // radius can; both map to 0.
            return !float.IsNaN(r) && !float.IsInfinity(r) ? r : 0f;
        }

        internal static float EffectiveRadius(TerrainOp op)
        {
            float b = BaseRadius(op);
            // Without the radius members, or with no radius at all, the base value is returned
            // unchanged, with no offset and no clamp.
            if (!RadiusReady || b <= 0f) { return b; }
            float total = (float)RadTotal.GetValue(null);
            // For example, base 3 and total 2.5 with max 10 give 5.5. A total of -4 gives -1,
            // which is clamped up to 0.5. A max reported as 0.2 makes the upper bound 0.5.
            return Mathf.Clamp(b + total, MinRadius, Mathf.Max(MinRadius, MaxRadius()));
        }

        /// <summary>Every configured radius tool, with ATM's own operation label.</summary>
        internal static List<KeyValuePair<string, string>> SquareTools()
        {
            try
            {
                // These lookups are redone on every call rather than cached. If any of them is
                // missing, the method returns null and the caller uses its own fallback list.
                Type toolConfigs = AccessTools.TypeByName("TerrainTools.Tools.ToolConfigs");
                Type toolDb = AccessTools.TypeByName("TerrainTools.Tools.ToolDB");
                FieldInfo f_map = toolConfigs != null ? AccessTools.Field(toolConfigs, "ToolConfigsMap") : null;
                FieldInfo f_name = toolDb != null ? AccessTools.Field(toolDb, "name") : null;
                FieldInfo f_table = toolDb != null ? AccessTools.Field(toolDb, "pieceTable") : null;
                FieldInfo f_type = toolDb != null ? AccessTools.Field(toolDb, "overlayType") : null;
                IDictionary map = f_map != null ? f_map.GetValue(null) as IDictionary : null;
                if (map == null || f_name == null || f_table == null || f_type == null) { return null; }

                List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
                foreach (object cfg in map.Values)
                {
                    // Only configs with an overlay type are listed, paired as (name, piece table
                    // name). A null config is skipped.
                    if (cfg == null || f_type.GetValue(cfg) == null) { continue; }
                    // If a field is not a string, the cast throws. The catch below then turns the
                    // whole list into null.
                    result.Add(new KeyValuePair<string, string>((string)f_name.GetValue(cfg), (string)f_table.GetValue(cfg)));
                }
                return result;
            }
            catch (Exception ex) { Quiet.Once("Terrain: ATM tool list", ex); return null; }
        }

        /// <summary>Apply a scroll like ATM's own handler - SetRadius(op, delta).</summary>
        internal static bool Scroll(TerrainOp op, float delta)
        {
            Init();
            // Returns false only when the method or op is missing. An exception thrown inside
            // SetRadius reaches the caller.
            if (m_setRadius == null || op == null) { return false; }
            m_setRadius.Invoke(null, new object[] { op, delta });
            return true;
        }
    }
}
