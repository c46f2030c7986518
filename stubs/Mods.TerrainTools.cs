// Stand-in for the terrain tools mod AdvancedTerrainModifiers (Searica.Valheim.TerrainTools): its
// plugin class and the square tools it adds to the hoe's and the cultivator's piece tables.
using System.Collections.Generic;
using BepInEx;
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
        }

        void OnDestroy() => World.WorldStarted -= AddTools;

        /// <summary>The square tools: a copy of a round tool of the same table, with a square outline.</summary>
        void AddTools()
        {
            AddSquare("Hoe", "mud_road_v2", "mud_road_v2_sq");
            AddSquare("Hoe", "paved_road_v2", "paved_road_v2_square");
            AddSquare("Cultivator", "cultivate_v2", "cultivate_v2_square");
        }

        void AddSquare(string tool, string round, string name)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject source = table.m_pieces.Find(p => p.name == round);
            GameObject square = World.Prefab(name);
            Piece piece = square.AddComponent<Piece>();
            Piece from = source.GetComponent<Piece>();
            piece.m_name = from.m_name + "_square";
            piece.m_description = from.m_description;
            piece.m_category = from.m_category;
            var settings = new TerrainOp.Settings();
            foreach (System.Reflection.FieldInfo f in typeof(TerrainOp.Settings).GetFields()) f.SetValue(settings, f.GetValue(source.GetComponent<TerrainOp>().m_settings));
            square.AddComponent<TerrainOp>().m_settings = settings;
            table.m_pieces.Add(square);
            ZNetScene.instance.m_prefabs.Add(square);
            Jotunn.Utils.ModQuery.Add(this, square);
        }
    }
}
