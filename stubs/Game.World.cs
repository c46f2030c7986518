// Stand-in for the game's world (global namespace): Game (spawn, death and respawn), ZNet, ZNetScene
// and ObjectDB with the few prefabs, items and recipes the jobs use, EnvMan's day, ZoneSystem and a
// flat Heightmap with its collider. StandIn.World plays the game's scenes: the boot screen, the main
// menu and a world with a local player.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's world managers: each one stores itself in a static instance during Awake.
/// StartWorld builds them in this order: localization words, the managers, a three-by-three grid of
/// flat 64-metre ground squares, the hammer, hoe and cultivator piece tables, then items and
/// recipes, the camera, Game and the Hud, and last it raises WorldStarted. Game spawns the local
/// player LoadWait seconds after it starts. After a death it waits DeathWait seconds, saves the
/// dead player's skills to a package, destroys him and loads those skills into the next player. All
/// timing follows the simulated clock of StandIn.Frames.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelPieceHPMultiplier = 1f;
    /// <summary>Seconds on the black screen after a death, then seconds of loading before the new player stands.</summary>
    public const float DeathWait = 5f, LoadWait = 2f;
    bool m_respawnAfterDeath;
    Player m_dead;
    float m_deadAt, m_spawnAt = -1f;
    ZPackage m_profileSkills;

    void Awake() { instance = this; }
    void Start() { m_spawnAt = Time.unscaledTime + LoadWait; }

    public void RequestRespawn(Player dead)
    {
        m_respawnAfterDeath = true;
        m_dead = dead;
        m_deadAt = Time.unscaledTime;
    }

    void Update()
    {
        if (m_dead != null && Time.unscaledTime - m_deadAt >= DeathWait)
        {
            m_profileSkills = new ZPackage();
            m_dead.GetSkills().Save(m_profileSkills);
            Destroy(m_dead.gameObject);
            m_dead = null;
            m_spawnAt = Time.unscaledTime + LoadWait;
        }
        if (m_spawnAt >= 0f && Time.unscaledTime >= m_spawnAt) { m_spawnAt = -1f; SpawnPlayer(); }
    }

    void SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        go.transform.position = new Vector3(0f, World.GroundLevel, 0f);
        if (m_profileSkills != null) p.GetSkills().Load(new ZPackage(m_profileSkills.GetArray()));
        Player.m_localPlayer = p;
        m_respawnAfterDeath = false;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    double m_netTime;
    void Awake() { instance = this; }
    void Update() { m_netTime += StandIn.Frames.Step; }
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() { instance = this; }
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
    /// <summary>
    /// Always true in this stub, whereas the game's version reports whether the zones around the
    /// point have loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    /// <summary>When set, the day stands still at m_debugTime.</summary>
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    void Awake() { instance = this; }
    /// <summary>0 = midnight, 0.5 = noon; the world starts at dawn.</summary>
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)((ZNet.instance.GetTimeSeconds() / m_dayLengthSec + 0.25) % 1.0);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() { instance = this; }
    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float h) ? h : 0f;
}

/// <summary>A square of flat ground, m_width metres a side.</summary>
public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_all = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public float m_level = World.GroundLevel;

    void Awake() { s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        s_all.RemoveAll(h => h == null);
        return s_all.Find(h => h.IsPointInside(point));
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f - radius;
        Vector3 c = transform.position;
        return Math.Abs(point.x - c.x) <= half && Math.Abs(point.z - c.z) <= half;
    }

    /// <summary>The height of vertex (x, y), above the heightmap's own position.</summary>
    public float GetHeight(int x, int y) => m_level - transform.position.y;

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        // Every point inside a square gets the same m_level, whereas the game's heightmaps give
        // heights that vary across the terrain.
        height = hm != null ? hm.m_level : 0f;
        return hm != null;
    }
}

/// <summary>The ground's collider: a ray meets the flat ground where it comes down to its level.</summary>
public class HeightmapCollider : Collider
{
    protected internal override bool Ray(Vector3 origin, Vector3 dir, float max, out Vector3 point)
    {
        point = Vector3.zero;
        Heightmap hm = GetComponent<Heightmap>();
        if (hm == null || dir.y >= 0f || origin.y < hm.m_level) return false;
        float t = (origin.y - hm.m_level) / -dir.y;
        point = origin + dir * t;
        return t <= max && hm.IsPointInside(point);
    }
}

/// <summary>The game's scenes, in the order the game plays them.</summary>
public static class World
{
    public const float GroundLevel = 32f;
    static GameObject s_prefabRoot;

    internal static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static Sprite Art(string name) { Sprite s = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)); s.name = name; return s; }

    /// <summary>The boot screen: runs until it has loaded and gone. Returns its loading picture as it was last shown.</summary>
    public static Image Boot()
    {
        var go = new GameObject("_GameMain", typeof(RectTransform));
        Image picture = Child("LoadingImage", go.transform).AddComponent<Image>();
        picture.sprite = Art("loading_boot");
        go.AddComponent<SceneLoader>();
        StandIn.Frames.RunUntil(() => go == null, SceneLoader.LoadSeconds + 1f);
        return picture;
    }

    /// <summary>The main menu, for a second. Returns the picture it shows while a world loads.</summary>
    public static Image MainMenu()
    {
        var go = new GameObject("_Menu", typeof(RectTransform));
        go.SetActive(false);
        Image picture = Child("LoadingImage", Child("Loading", go.transform).transform).AddComponent<Image>();
        picture.sprite = Art("loading_menu");
        go.AddComponent<FejdStartup>();
        go.SetActive(true);
        StandIn.Frames.Run(1f);
        return picture;
    }

    /// <summary>A prefab: inactive, so it takes no part in the frame loop until it is instantiated.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        if (s_prefabRoot == null) { s_prefabRoot = new GameObject("_Prefabs"); s_prefabRoot.SetActive(false); }
        var go = new GameObject(name, components);
        go.transform.SetParent(s_prefabRoot.transform, false);
        return go;
    }

    static Piece AddPiece(PieceTable table, string name, string token, Piece.PieceCategory cat, params Type[] components)
    {
        GameObject go = Prefab(name, components);
        Piece p = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
        p.m_name = "$piece_" + token;
        p.m_description = "$piece_" + token + "_description";
        p.m_category = cat;
        table.m_pieces.Add(go);
        if (!table.m_categories.Contains(cat)) table.m_categories.Add(cat);
        ZNetScene.instance.m_prefabs.Add(go);
        return p;
    }

    /// <summary>A terrain tool: its TerrainOp, and on its ghost the round marker rings and a small marker cube.</summary>
    static TerrainOp AddTerrainTool(PieceTable table, string name, string token)
    {
        GameObject go = AddPiece(table, name, token, Piece.PieceCategory.Misc, typeof(TerrainOp)).gameObject;
        var ghostOnly = new GameObject("_GhostOnly");
        ghostOnly.transform.SetParent(go.transform, false);
        var marker = new Material(Shader.Find("Particles/Standard")) { name = "mud_marker" };
        var ring = new GameObject("Ring", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        ring.transform.SetParent(ghostOnly.transform, false);
        ring.GetComponent<ParticleSystemRenderer>().sharedMaterial = marker;
        var cube = new GameObject("Cube", typeof(MeshFilter), typeof(MeshRenderer));
        cube.transform.SetParent(ghostOnly.transform, false);
        cube.transform.localScale = Vector3.one * 0.15f;
        cube.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube" };
        cube.GetComponent<MeshRenderer>().sharedMaterial = marker;
        return go.GetComponent<TerrainOp>();
    }

    static ItemDrop AddItem(string name, string token, ItemDrop.ItemData.ItemType type, bool durability)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + token, m_description = "$item_" + token + "_description", m_itemType = type, m_useDurability = durability };
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return drop;
    }

    static ItemDrop Tool(string name, string token, PieceTable table)
    {
        ItemDrop drop = AddItem(name, token, ItemDrop.ItemData.ItemType.Tool, true);
        drop.m_itemData.m_shared.m_buildPieces = table;
        return drop;
    }

    static void AddRecipe(ItemDrop item, CraftingStation station, int minLevel)
    {
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = item, m_craftingStation = station, m_minStationLevel = minLevel });
    }

    static readonly string[] s_words =
    {
        "piece_repair", "Repair", "piece_woodwall", "Wood wall", "piece_wood_floor", "Wood floor", "piece_workbench", "Workbench", "piece_forge", "Forge",
        "piece_woodwall_description", "A wall of wood.", "piece_workbench_description", "Crafting and repairing.",
        "item_hammer", "Hammer", "item_hoe", "Hoe", "item_cultivator", "Cultivator", "item_wood", "Wood",
        "item_axe_flint", "Flint axe", "item_sword_iron", "Iron sword", "item_chest_leather", "Leather tunic",
        "skill_swords", "Swords", "skill_axes", "Axes", "skill_crafting", "Crafting", "skill_run", "Run", "skill_jump", "Jump",
    };

    /// <summary>Starts a world: the game's managers, the Hud, the camera, the ground and the prefabs; the local player stands after the loading screen.</summary>
    public static void StartWorld()
    {
        if (FejdStartup.instance != null) UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
        for (int i = 0; i + 1 < s_words.Length; i += 2) Localization.instance.AddWord(s_words[i], s_words[i + 1]);
        var main = new GameObject("_GameMain");
        foreach (Type t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(EnvMan), typeof(ZoneSystem), typeof(MessageHud), typeof(Chat), typeof(InventoryGui), typeof(TextViewer) })
            main.AddComponent(t);

        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
            {
                var ground = new GameObject("Heightmap");
                ground.transform.position = new Vector3(x * 64f, 0f, z * 64f);
                ground.AddComponent<Heightmap>();
                ground.AddComponent<HeightmapCollider>();
            }

        var hammer = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        AddPiece(hammer, "piece_repair", "repair", Piece.PieceCategory.Misc).m_repairPiece = true;
        Piece bench = AddPiece(hammer, "piece_workbench", "workbench", Piece.PieceCategory.Crafting, typeof(ZNetView), typeof(CraftingStation), typeof(Collider));
        CraftingStation workbench = bench.GetComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.m_repairItemDoneEffects.m_effectPrefabs = new[] { Prefab("vfx_Repair") };
        CraftingStation forge = AddPiece(hammer, "forge", "forge", Piece.PieceCategory.Crafting, typeof(ZNetView), typeof(CraftingStation), typeof(Collider)).GetComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        WearNTear wall = AddPiece(hammer, "woodwall", "woodwall", Piece.PieceCategory.BuildingWorkbench, typeof(ZNetView), typeof(WearNTear), typeof(Collider)).GetComponent<WearNTear>();
        wall.m_health = 400f;
        wall.m_damages.m_fire = HitData.DamageModifier.Weak;
        wall.m_damages.m_chop = HitData.DamageModifier.VeryWeak;
        AddPiece(hammer, "wood_floor", "wood_floor", Piece.PieceCategory.BuildingWorkbench, typeof(ZNetView), typeof(WearNTear), typeof(Collider)).GetComponent<WearNTear>().m_health = 300f;
        var hoe = Prefab("_HoePieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        TerrainOp level = AddTerrainTool(hoe, "mud_road_v2", "mud_road");
        level.m_settings.m_level = true;
        level.m_settings.m_smooth = true;
        TerrainOp raise = AddTerrainTool(hoe, "raise_v2", "raise");
        raise.m_settings.m_raise = true;
        raise.m_settings.m_raiseRadius = 1.5f;
        AddTerrainTool(hoe, "paved_road_v2", "paved_road").m_settings.m_paintCleared = true;
        var cultivator = Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        AddTerrainTool(cultivator, "cultivate_v2", "cultivate").m_settings.m_smooth = true;

        AddRecipe(Tool("Hammer", "hammer", hammer), workbench, 1);
        AddRecipe(Tool("Hoe", "hoe", hoe), workbench, 1);
        AddRecipe(Tool("Cultivator", "cultivator", cultivator), forge, 1);
        AddItem("Wood", "wood", ItemDrop.ItemData.ItemType.Material, false);
        AddRecipe(AddItem("AxeFlint", "axe_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, true), workbench, 1);
        AddRecipe(AddItem("ArmorLeatherChest", "chest_leather", ItemDrop.ItemData.ItemType.Chest, true), workbench, 2);
        AddRecipe(AddItem("SwordIron", "sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, true), forge, 1);

        var camera = new GameObject("GameCamera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        main.AddComponent<Game>();
        Hud.Create(Art("loading_world"));
        WorldStarted?.Invoke();
    }

    /// <summary>Called once the world's managers and prefabs exist: the mods add their own prefabs here.</summary>
    public static event Action WorldStarted;

    /// <summary>Runs frames until the local player stands in the world.</summary>
    public static Player WaitForPlayer() { StandIn.Frames.RunUntil(() => Player.m_localPlayer != null, 30f); return Player.m_localPlayer; }

    /// <summary>Places a copy of a prefab in the world.</summary>
    public static GameObject Spawn(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
}
