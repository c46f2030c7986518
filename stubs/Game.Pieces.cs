// Stand-in for the game's own classes (global namespace): build pieces, their health and network
// view, hits, crafting stations, recipes, terrain ops, input, packages and small helpers. Each member
// does the plainest thing a caller can see; there is no physics, networking or rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // In this stub the hash is FNV-1a, which is not the function the game uses for its own
            // stable hash, so a hash made here does not equal the game's hash of the same text.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab's name: the object's name up to "(Clone)" or any other bracket.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string n = gameObject.name;
        int cut = n.IndexOf('(');
        return (cut >= 0 ? n.Substring(0, cut) : n).Trim();
    }
}

/// <summary>Keys, buttons and the scroll wheel. A test or the host sets them; the frame loop clears what is one frame long.</summary>
public static class ZInput
{
    static readonly HashSet<string> s_held = new HashSet<string>(), s_down = new HashSet<string>();
    static float s_scroll;

    static ZInput()
    {
        StandIn.Frames.EndOfFrame += () => { s_down.Clear(); s_scroll = 0f; };
    }

    static void Set(string name, bool held)
    {
        if (held && s_held.Add(name)) s_down.Add(name);
        if (!held) s_held.Remove(name);
    }

    /// <summary>Holds or lets go of a key; GetKeyDown is true on the next frame after it goes down.</summary>
    public static void SetKey(KeyCode key, bool held) => Set("key:" + key, held);
    /// <summary>One frame of scrolling (positive = up).</summary>
    public static void SetScroll(float delta) => s_scroll = delta;

    public static bool GetKey(KeyCode key) => s_held.Contains("key:" + key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains("key:" + key);
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static float GetMouseScrollWheel() => s_scroll;
    /// <summary>
    /// This stub always reports no gamepad, unlike the game, where this follows whether a gamepad
    /// is the input in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_stream = new MemoryStream(); m_writer = new BinaryWriter(m_stream); }
    public ZPackage(byte[] data) { m_stream = new MemoryStream(data); m_reader = new BinaryReader(m_stream); }
    public byte[] GetArray() { m_writer?.Flush(); return m_stream.ToArray(); }
    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

public struct ZDOID { }

public class ZDO
{
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while ghosts are built: their views get no ZDO.</summary>
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO(); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// In this stub any view with a ZDO counts as the owner and ClaimOwnership does nothing, unlike
    /// the game, where ownership of a ZDO belongs to one peer and claiming it changes that owner.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
    public void ClaimOwnership() { }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_repairPiece;
    public bool m_removePiece;
    /// <summary>Pieces standing in the world (ghosts are not).</summary>
    internal static readonly List<Piece> s_placed = new List<Piece>();

    void Awake() { if (!ZNetView.m_forceDisableInit) s_placed.Add(this); }
    void OnDestroy() => s_placed.Remove(this);
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public HitData.DamageModifiers m_damages;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    float Health => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(Health / m_health) : 0f;

    /// <summary>A hit lowers the health kept in the ZDO.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, Health - hit.m_damage.m_damage));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; verticalLoss = 1f / 13f; horizontalLoss = 1f / 13f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; verticalLoss = 1f / 7f; horizontalLoss = 0.2f; break;
            default: maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetMaxSupport() { GetMaterialProperties(out float max, out _, out _, out _); return max; }

    /// <summary>Pieces stand on the ground here, so they carry full support less the vertical loss of one step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetSupport() { GetMaterialProperties(out float max, out _, out _, out float vertical); return m_supports ? max * (1f - vertical) : max; }
}

public class PieceTable : MonoBehaviour
{
    public const int Width = 15;
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    Piece.PieceCategory m_selectedCategory;
    readonly Dictionary<Piece.PieceCategory, Vector2Int> m_selected = new Dictionary<Piece.PieceCategory, Vector2Int>();

    List<Piece> InCategory(Piece.PieceCategory cat)
    {
        var list = new List<Piece>();
        foreach (GameObject go in m_pieces) { Piece p = go != null ? go.GetComponent<Piece>() : null; if (p != null && p.m_category == cat) list.Add(p); }
        return list;
    }

    public int GetAvailablePiecesInCategory(Piece.PieceCategory cat) => InCategory(cat).Count;

    public Piece GetPiece(Piece.PieceCategory category, Vector2Int p)
    {
        List<Piece> list = InCategory(category);
        int i = p.y * Width + p.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;
    public Vector2Int GetSelectedIndex() => m_selected.TryGetValue(m_selectedCategory, out Vector2Int v) ? v : Vector2Int.zero;
    public Piece GetSelectedPiece() => GetPiece(m_selectedCategory, GetSelectedIndex());
    public GameObject GetSelectedPrefab() { Piece p = GetSelectedPiece(); return p != null ? p.gameObject : null; }
    public void SetCategory(Piece.PieceCategory index) => m_selectedCategory = index;
    public void SetSelected(Vector2Int p) => m_selected[m_selectedCategory] = p;

    /// <summary>Selects the given piece in its own category; false when the table does not hold it.</summary>
    public bool SetSelected(Piece piece)
    {
        List<Piece> list = InCategory(piece.m_category);
        int i = list.IndexOf(piece);
        if (i < 0) return false;
        m_selectedCategory = piece.m_category;
        m_selected[piece.m_category] = new Vector2Int(i % Width, i / Width);
        return true;
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID _ = default(ZDOID))
    {
        var made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_repairItemDoneEffects = new EffectList();
    /// <summary>No extensions are built here, so every station is at level 1.</summary>
    public int GetLevel(bool checkExtensions = true) => 1;

    /// <summary>Using a station makes it the player's current one and opens the crafting window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show();
        return true;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared;
        public float m_levelRadius = 2f, m_raiseRadius = 2f, m_smoothRadius = 2f, m_paintRadius = 2f, m_smoothPower = 3f;
    }

    public Settings m_settings = new Settings();
}

public class TerrainModifier : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Ship : MonoBehaviour { }
