// Stand-in for the game's characters (global namespace): Character, Humanoid and Player with their
// inventory, skills and status effects, placement (ghost, ray test, rotation), equipping tools,
// crafting stations, ships, damage, death and its skill penalty. Methods that carry the plugin's
// patches are real, non-inlined methods declared on the patched type.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ScriptableObject : UnityEngine.Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public int NameHash() => name.GetStableHashCode();
    /// <summary>The text the Hud shows under the icon.</summary>
    public virtual string GetIconText() => "";
}

public class SEMan
{
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// resetTime is ignored, and the given instance is stored as it is. The game resets the time of
    /// an effect it already has, and it stores a clone of a new one.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect had = GetStatusEffect(statusEffect.NameHash());
        if (had != null) return had;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting }

    public class SkillDef { public SkillType m_skill; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    /// <summary>Share of every level lost on a hard death.</summary>
    public const float DeathLowerFactor = 0.05f;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    Skill Get(SkillType t)
    {
        if (!m_skillData.TryGetValue(t, out Skill s)) m_skillData[t] = s = new Skill { m_info = new SkillDef { m_skill = t } };
        return s;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;
    /// <summary>
    /// Each call adds factor times 0.1 to the level, capped at 100, in place of the game's
    /// accumulated experience against a per-level requirement.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor) { Skill s = Get(skill); s.m_level = Mathf.Min(100f, s.m_level + factor * 0.1f); }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        SkillType t = (SkillType)Enum.Parse(typeof(SkillType), name, true);
        Skill s = Get(t);
        s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
    }

    public void OnDeath()
    {
        foreach (Skill s in m_skillData.Values) s.m_level -= s.m_level * DeathLowerFactor;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) Get((SkillType)pkg.ReadInt()).m_level = pkg.ReadSingle();
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>A new item made from the prefab of that name; null when ObjectDB has no such item.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool _)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        // There is no grid, stacking or capacity here, so the item is always appended. The game
        // places items in grid slots, merges stacks and returns null when there is no room.
        m_inventory.Add(item);
        return item;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public int NrOfItems() => m_inventory.Count;
    public void RemoveAll() => m_inventory.Clear();
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_quality); pkg.Write(i.m_durability); pkg.Write(i.m_equipped);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            bool equipped = pkg.ReadBool();
            ItemDrop.ItemData item = AddItem(name, stack, quality, 0, 0L, "", false, false);
            if (item != null) { item.m_durability = durability; item.m_equipped = equipped; }
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>An independent copy; the shared data stays shared, as in the game.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>The item's tooltip: its description, then quality and durability (not while crafting).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            string text = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_description) : item.m_shared.m_description;
            text += "\nQuality: " + qualityLevel;
            if (item.m_shared.m_useDurability)
                text += "\nDurability: " + (crafting ? item.GetMaxDurability(qualityLevel) : item.m_durability).ToString("0") + "/" + item.GetMaxDurability(qualityLevel).ToString("0");
            return text;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Character : MonoBehaviour
{
    protected SEMan m_seman = new SEMan();
    protected float m_health = 100f;
    protected bool m_dead, m_godMode, m_ghostMode, m_teleporting;
    protected float m_lookPitch;
    float m_lookYaw;

    /// <summary>Where the character looks: its yaw, pitched down by m_lookPitch degrees.</summary>
    public Vector3 GetLookDir() => Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.8f;
    public void SetLookDir(Vector3 dir)
    {
        Vector3 d = dir.normalized;
        m_lookPitch = -Mathf.Rad2Deg * (float)Math.Asin(d.y);
        m_lookYaw = Mathf.Rad2Deg * Mathf.Atan2(d.x, d.z);
    }

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public bool IsDead() => m_dead;
    public bool InCutscene() => false;
    public virtual bool IsTeleporting() => m_teleporting;
    public virtual bool IsAttachedToShip() => false;
    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool _ = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// The raw m_damage amount is subtracted at once in this stub. There are no resistances,
    /// blocking or network messages as in the game, and the death check runs in the same call.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead || m_godMode) return;
        m_health -= hit.m_damage.m_damage;
        if (m_health <= 0f) { m_dead = true; Died(); }
    }

    protected virtual void Died() { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_rightItem == item;

    /// <summary>
    /// This stub has a single right-hand slot, so equipping any item replaces the previous one. The
    /// game keeps separate slots for each item type.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        OnEquipped(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem != item) return;
        m_rightItem = null;
        OnEquipped(null);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems().ToArray()) UnequipItem(i, false);
    }

    protected virtual void OnEquipped(ItemDrop.ItemData item) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_hardDeathCooldown = 600f;

    GameObject m_placementGhost;
    PieceTable m_buildPieces;
    int m_placeRotation;
    float m_placeRotationDegrees = 22.5f;
    int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    float m_timeSinceDeath = 999999f;
    Skills m_skills;
    CraftingStation m_currentStation;
    Transform m_attachPoint;
    bool m_attachedToShip;
    Ship m_controlledShip;
    Piece m_hoveringPiece;

    void Awake()
    {
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public Skills GetSkills() => m_skills;
    internal PieceTable BuildTable => m_buildPieces;
    public bool AlternativePlacementActive => false;
    public bool NoCostCheat() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    public bool InRepairMode() => InPlaceMode() && m_buildPieces.GetSelectedPiece() is Piece p && p.m_repairPiece;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>Sits down at a ship's or a chair's attach point.</summary>
    public void AttachStart(Transform attachPoint, bool isShip)
    {
        m_attachPoint = attachPoint;
        m_attachedToShip = isShip;
    }

    public void AttachStop() { m_attachPoint = null; m_attachedToShip = false; }
    public Transform GetAttachPoint() => m_attachPoint;
    public override bool IsAttachedToShip() => m_attachPoint != null && m_attachedToShip;
    /// <summary>Takes the helm of a ship (null lets go).</summary>
    public void SetControlledShip(Ship ship) => m_controlledShip = ship;
    public Ship GetControlledShip() => m_controlledShip;

    protected override void OnEquipped(ItemDrop.ItemData item)
    {
        m_buildPieces = item != null ? item.m_shared.m_buildPieces : null;
        SetupPlacementGhost();
    }

    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null || !m_buildPieces.SetSelected(p)) return false;
        SetupPlacementGhost();
        return true;
    }

    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    public void SetBuildCategory(Piece.PieceCategory index)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetCategory(index);
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !m_dead && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems().ToArray()) if (i.m_equipped) { i.m_equipped = false; EquipItem(i, false); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (this != m_localPlayer) return;
        m_timeSinceDeath += StandIn.Frames.Step;
        if (m_dead) return;
        UpdateHover();
        UpdatePlacement(TakeInput(), StandIn.Frames.Step);
    }

    void UpdateHover()
    {
        m_hoveringPiece = null;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_placeRayMask) && hit.collider != null)
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }

    /// <summary>Scrolling in place mode turns the piece by one step; then the ghost follows the aim.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        // Only rotation is read here: this stub never places or removes pieces, whereas the game's
        // UpdatePlacement also does both on input.
        float scroll = takeInput ? ZInput.GetMouseScrollWheel() : 0f;
        if (scroll > 0f) m_placeRotation++;
        if (scroll < 0f) m_placeRotation--;
        UpdatePlacementGhost(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        var pieces = new List<Piece>();
        if (FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform mine, out Transform other, pieces))
            m_placementGhost.transform.position = other.position;
    }

    /// <summary>The point the camera aims at, on the ground or on a piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero; normal = Vector3.up; piece = null; heightmap = null; waterSurface = null;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, m_placeRayMask)) return false;
        point = hit.point;
        if (hit.collider != null)
        {
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
        }
        return true;
    }

    /// <summary>A placed piece within reach of the ghost: the ghost takes its point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null; b = null;
        pieces.Clear();
        // The distance is measured between whole piece positions in this stub. The game matches
        // the snap-point child transforms of the ghost and of nearby pieces.
        foreach (Piece p in Piece.s_placed)
        {
            if (p == null || p.transform.IsChildOf(ghost)) continue;
            if (Vector3.Distance(p.transform.position, ghost.position) <= maxSnapDistance) { pieces.Add(p); a = ghost; b = p.transform; }
        }
        return b != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        GameObject prefab = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (prefab == null || prefab.GetComponent<Piece>().m_repairPiece) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = prefab.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) Destroy(c);
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
    }

    protected override void Died() => OnDeath();

    /// <summary>A hard death (past the cooldown since the last one) drains skills; then the game respawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDeath()
    {
        // This stub only lowers skills and asks for a respawn. It creates no tombstone, and the
        // inventory stays with the player, unlike the game.
        if (m_timeSinceDeath > m_hardDeathCooldown && !m_seman.HaveStatusEffect(SEMan.s_statusEffectSoftDeath)) m_skills.OnDeath();
        m_timeSinceDeath = 0f;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(this);
    }
}
