// Stand-in for the terrain tools mod AdvancedTerrainModifiers (Searica.Valheim.TerrainTools): its
// plugin class; the square tools it adds to the hoe's and the cultivator's piece tables (listed in
// ToolConfigs), whose ghosts get an OverlayVisualizer that draws a box with IconCache.Box once it
// starts and which sit on whole metres; and RadiusModifier: Shift + scroll changes a round tool's radius (the ghost scales with it)
// until the build menu opens or the tool is put away. Ctrl + scroll sets the sharpness
// (SharpnessModifier).
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TerrainTools.Core;
using TerrainTools.Tools;
using TerrainTools.Visualization;
using UnityEngine;

namespace TerrainTools
{
    [BepInPlugin("Searica.Valheim.TerrainTools", "AdvancedTerrainModifiers", "1.2.0")]
    public class TerrainTools : BaseUnityPlugin
    {
        public static TerrainTools Instance;
        public float MaxRadius => 10f;

        void Awake()
        {
            Instance = this;
            World.WorldStarted += AddTools;
            new Harmony("Searica.Valheim.TerrainTools").CreateClassProcessor(typeof(PlayerPatches)).Patch();
        }

        void OnDestroy() => World.WorldStarted -= AddTools;

        void AddTools()
        {
            ToolConfigs.ToolConfigsMap.Clear();
            AddSquare("Hoe", "mud_road_v2", "mud_road_v2_sq");
            AddSquare("Hoe", "paved_road_v2", "paved_road_v2_square");
            AddSquare("Cultivator", "cultivate_v2", "cultivate_v2_square");
        }

        /// <summary>A square tool: a copy of a round tool of the same table, with a square overlay.</summary>
        void AddSquare(string tool, string round, string name)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject square = Instantiate(table.m_pieces.Find(p => p.name == round), table.transform.parent);
            square.name = name;
            var settings = new TerrainOp.Settings();
            TerrainOp op = square.GetComponent<TerrainOp>();
            foreach (System.Reflection.FieldInfo f in typeof(TerrainOp.Settings).GetFields()) f.SetValue(settings, f.GetValue(op.m_settings));
            op.m_settings = settings;
            square.GetComponent<Piece>().m_name += "_square";
            table.m_pieces.Add(square);
            ZNetScene.instance.m_prefabs.Add(square);
            ToolConfigs.ToolConfigsMap[name] = new ToolDB { name = name, pieceTable = "_" + tool + "PieceTable", overlayType = "Square" };
            Jotunn.Utils.ModQuery.Add(this, square);
        }

        [HarmonyPatch(typeof(Player))]
        static class PlayerPatches
        {
            static readonly AccessTools.FieldRef<Player, GameObject> s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

            /// <summary>The square tools' ghosts get the overlay.</summary>
            [HarmonyPostfix, HarmonyPatch("SetupPlacementGhost")]
            static void SetupPlacementGhost(Player __instance)
            {
                GameObject ghost = s_ghost(__instance);
                if (ghost != null && ToolConfigs.ToolConfigsMap.ContainsKey(ghost.name)) ghost.AddComponent<OverlayVisualizer>();
            }

            /// <summary>The square tools sit on whole metres.</summary>
            [HarmonyPostfix, HarmonyPatch("UpdatePlacementGhost")]
            static void UpdatePlacementGhost(Player __instance)
            {
                GameObject ghost = s_ghost(__instance);
                if (ghost == null || !ToolConfigs.ToolConfigsMap.ContainsKey(ghost.name)) return;
                Vector3 at = ghost.transform.position;
                ghost.transform.position = new Vector3(Mathf.Round(at.x), at.y, Mathf.Round(at.z));
            }

            [HarmonyPostfix, HarmonyPatch("Update")]
            static void Update(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (!__instance.InPlaceMode() || Hud.IsPieceSelectionVisible()) { RadiusModifier.Reset(); return; }
                float scroll = ZInput.GetMouseScrollWheel();
                if (scroll != 0f && ZInput.GetKey(KeyCode.LeftShift) && RadiusModifier.IsValidSelectedPiece(__instance, out TerrainOp op))
                    RadiusModifier.SetRadius(op, Math.Sign(scroll) * RadiusModifier.Step);
                Piece piece = __instance.GetSelectedPiece();
                TerrainOp sel = piece != null ? piece.GetComponent<TerrainOp>() : null;
                if (scroll != 0f && ZInput.GetKey(KeyCode.LeftControl) && sel != null && sel.m_settings.m_smooth)
                    SharpnessModifier.SetPower(__instance, Math.Sign(scroll));
                GameObject ghost = s_ghost(__instance);
                if (ghost != null && RadiusModifier.RadiusToolIsInUse) ghost.transform.localScale = RadiusModifier.lastGhostScale;
            }
        }
    }
}

namespace TerrainTools.Core
{
    public static class RadiusModifier
    {
        public const float Step = 0.5f;
        public static bool RadiusToolIsInUse;
        public static float lastOriginalRadius, lastModdedRadius, lastTotalDelta;
        public static Vector3 lastGhostScale;

        /// <summary>The tool's own radius: the largest of its enabled operations.</summary>
        internal static float Base(TerrainOp op)
        {
            TerrainOp.Settings s = op.m_settings;
            return Math.Max(Math.Max(s.m_level ? s.m_levelRadius : 0f, s.m_raise ? s.m_raiseRadius : 0f), Math.Max(s.m_smooth ? s.m_smoothRadius : 0f, s.m_paintCleared ? s.m_paintRadius : 0f));
        }

        /// <summary>A round terrain tool is selected (square tools keep their size).</summary>
        public static bool IsValidSelectedPiece(Player player, out TerrainOp op)
        {
            Piece piece = player != null ? player.GetSelectedPiece() : null;
            op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return op != null && Base(op) > 0f && !ToolConfigs.ToolConfigsMap.ContainsKey(piece.name);
        }

        public static void SetRadius(TerrainOp op, float delta)
        {
            float b = Base(op);
            if (!RadiusToolIsInUse) lastTotalDelta = 0f;
            float modded = Mathf.Clamp(b + lastTotalDelta + delta, 0.5f, global::TerrainTools.TerrainTools.Instance.MaxRadius);
            lastTotalDelta = modded - b;
            lastOriginalRadius = b;
            lastModdedRadius = modded;
            lastGhostScale = Vector3.one * (modded / b);
            RadiusToolIsInUse = true;
        }

        internal static void Reset()
        {
            RadiusToolIsInUse = false;
            lastOriginalRadius = lastModdedRadius = lastTotalDelta = 0f;
            lastGhostScale = Vector3.zero;
        }
    }

    public static class SharpnessModifier
    {
        /// <summary>Steps the selected tool's smooth power by the delta.</summary>
        public static void SetPower(Player player, float delta)
        {
            Piece piece = player != null ? player.GetSelectedPiece() : null;
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            if (op != null) op.m_settings.m_smoothPower = Mathf.Clamp(op.m_settings.m_smoothPower + delta, 0.5f, 50f);
        }
    }
}

namespace TerrainTools.Visualization
{
    public static class IconCache
    {
        static Texture s_box;
        public static Texture Box => s_box ?? (s_box = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "box" });
    }

    /// <summary>One outline drawn by a particle renderer under the ghost.</summary>
    public class Overlay
    {
        public Overlay(Transform ghost, string name, Texture texture)
        {
            var go = new GameObject(name, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            go.transform.SetParent(ghost, false);
            psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "atm_overlay", mainTexture = texture };
        }
        public ParticleSystemRenderer psr { get; }
    }

    /// <summary>On a square tool's ghost: once started, a radius ring and the box, in place of the game's round rings.</summary>
    public class OverlayVisualizer : MonoBehaviour
    {
        protected Overlay primary, secondary;

        void Start()
        {
            foreach (ParticleSystemRenderer r in gameObject.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("mud_marker", StringComparison.Ordinal)) r.enabled = false;
            primary = new Overlay(transform, "primary", null);
            secondary = new Overlay(transform, "secondary", IconCache.Box);
        }
    }
}

namespace TerrainTools.Tools
{
    public class ToolDB
    {
        public string name, pieceTable;
        public object overlayType;
    }

    public static class ToolConfigs
    {
        public static Dictionary<string, ToolDB> ToolConfigsMap = new Dictionary<string, ToolDB>();
    }
}
