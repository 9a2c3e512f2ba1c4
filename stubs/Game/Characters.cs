// Stand-in for the Valheim game's character classes (Character, Humanoid, Player and its
// controller, camera, visual equipment, status effects, the game session and the start menu),
// written from ValheimCore's calls. Not the game's code: plain state and the least behaviour.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>What caused a drop; Game.CheckDropConversion takes one (the plug-in passes null).</summary>
public partial class HitData { }

public partial class Character
{
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 20f;
    // Movement asked of the character; UpdateWalking moves along it at the current speed.
    public Vector3 m_moveDir;
    public bool m_walk, m_run, m_crouching, m_onGround = true;
    public Collider m_lastGroundCollider;
    public Vector3 m_lastGroundPoint;
    public int m_level = 1;
    public float m_health = 100f;
    public SEMan m_seman;
    /// <summary>Messages shown to this character, oldest first.</summary>
    public List<string> m_messages = new List<string>();

    public Character() { m_seman = new SEMan(this); }

    /// <summary>An instantiated character gets its own status effects.</summary>
    internal override Component CloneInto(GameObject target)
    {
        var copy = (Character)base.CloneInto(target);
        copy.m_seman = new SEMan(copy);
        return copy;
    }

    protected virtual void Update() { UpdateWalking(Time.deltaTime); }

    public void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        if (m_moveDir != Vector3.zero) transform.position += m_moveDir * (speed * dt);
    }

    public bool IsCrouching() => m_crouching;
    public bool IsOnGround() => m_onGround;
    public virtual bool IsDebugFlying() => false;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public void SetLevel(int level) { m_level = level; }
    public int GetLevel() => m_level;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
    }
}

public partial class Humanoid
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    // The equipment slots; EquipItem fills the slot for the item's type.
    public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_trinketItem, m_utilityItem, m_ammoItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    /// <summary>An instantiated humanoid starts with its own empty inventory of the same size, wearing nothing.</summary>
    internal override Component CloneInto(GameObject target)
    {
        var copy = (Humanoid)base.CloneInto(target);
        copy.m_inventory = new Inventory(m_inventory.GetName(), null, m_inventory.GetWidth(), m_inventory.GetHeight());
        copy.m_helmetItem = copy.m_chestItem = copy.m_legItem = copy.m_shoulderItem = copy.m_trinketItem = copy.m_utilityItem = copy.m_ammoItem = null;
        copy.m_equipmentStatusEffects = new HashSet<StatusEffect>();
        return copy;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>The slot field an item type goes to, or null when that type is not worn.</summary>
    private FieldInfo SlotField(ItemDrop.ItemData item)
    {
        string name;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: name = nameof(m_helmetItem); break;
            case ItemDrop.ItemData.ItemType.Chest: name = nameof(m_chestItem); break;
            case ItemDrop.ItemData.ItemType.Legs: name = nameof(m_legItem); break;
            case ItemDrop.ItemData.ItemType.Shoulder: name = nameof(m_shoulderItem); break;
            case ItemDrop.ItemData.ItemType.Trinket: name = nameof(m_trinketItem); break;
            case ItemDrop.ItemData.ItemType.Utility: name = nameof(m_utilityItem); break;
            case ItemDrop.ItemData.ItemType.Ammo: name = nameof(m_ammoItem); break;
            default: return null;
        }
        return typeof(Humanoid).GetField(name);
    }

    protected IEnumerable<ItemDrop.ItemData> EquippedItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_trinketItem, m_utilityItem, m_ammoItem })
            if (item != null) yield return item;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        FieldInfo slot = item == null ? null : SlotField(item);
        if (slot == null) return false;
        var previous = (ItemDrop.ItemData)slot.GetValue(this);
        if (previous == item) return true;
        if (previous != null) UnequipItem(previous, false);
        slot.SetValue(this, item);
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        FieldInfo slot = SlotField(item);
        if (slot != null && slot.GetValue(this) == item) slot.SetValue(this, null);
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems().ToList()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && EquippedItems().Contains(item);

    /// <summary>Applies what is worn: the equipment's status effects (and, for a player, its modifiers).</summary>
    public virtual void SetupEquipment() { UpdateEquipmentStatusEffects(); }

    /// <summary>Rebuilds the set from the worn items' equip effects and syncs the status manager with it.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in EquippedItems())
            if (item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
        SEMan man = GetSEMan();
        foreach (StatusEffect old in m_equipmentStatusEffects)
            if (!wanted.Contains(old)) man.RemoveStatusEffect(old);
        foreach (StatusEffect se in wanted)
            if (!man.HaveStatusEffect(se)) man.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(wanted);
    }

    /// <summary>Puts the item lying in <paramref name="go"/> into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Object.Destroy(go);
        return true;
    }

    /// <summary>Using wearable gear or ammo toggles it on or off; a consumable is used up by one.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (SlotField(item) != null)
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
        }
    }

    /// <summary>Takes <paramref name="amount"/> of the item out of the inventory and leaves it in the world.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || inventory == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        inventory.RemoveItem(item, amount);
        if (item.m_dropPrefab)
        {
            GameObject go = Object.Instantiate(item.m_dropPrefab, transform.position + transform.forward + Vector3.up, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop) { dropped.m_equipped = false; drop.m_itemData = dropped; }
        }
        return true;
    }
}

public partial class Player
{
    public static Player m_localPlayer;
    public static bool m_debugMode;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    public bool m_godMode, m_ghostMode, m_noPlacementCost, m_debugFly;
    public long m_playerID;
    public float m_maxCarryWeight = 300f;
    public CraftingStation m_currentStation;
    public Piece m_hoveringPiece;
    /// <summary>Equip and unequip actions waiting their turn; Update carries them out.</summary>
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    /// <summary>The item-data float fields that sum into the equipment modifiers (those named *Modifier).</summary>
    public static FieldInfo[] s_equipmentModifierSourceFields = typeof(ItemDrop.ItemData.SharedData)
        .GetFields(BindingFlags.Instance | BindingFlags.Public)
        .Where(f => f.FieldType == typeof(float) && f.Name.EndsWith("Modifier")).ToArray();
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];

    public partial class MinorActionData
    {
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
    }

    /// <summary>An instantiated player gets its own copies of the data dictionaries.</summary>
    internal override Component CloneInto(GameObject target)
    {
        var copy = (Player)base.CloneInto(target);
        copy.m_customData = new Dictionary<string, string>(m_customData);
        copy.m_uniqueKeyValues = new Dictionary<string, string>(m_uniqueKeyValues);
        return copy;
    }

    protected override void Update()
    {
        base.Update();
        var actions = m_actionQueue.ToList();
        m_actionQueue.Clear();
        foreach (MinorActionData action in actions)
        {
            if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
            else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
        }
    }

    public bool TakeInput() => true;

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; }
    public override bool IsDebugFlying() => m_debugFly;
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; }

    public long GetPlayerID() => m_playerID;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public void AddUniqueKeyValue(string key, string value) { m_uniqueKeyValues[key] = value; }
    public void SetInventorySize(int rows) { m_inventory.SetHeight(rows); }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item != null) m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item });
    }
    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item != null) m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item });
    }
    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    }

    public override void SetupEquipment() { base.SetupEquipment(); UpdateModifiers(); }

    /// <summary>Sums each modifier field over the worn items.</summary>
    public void UpdateModifiers()
    {
        if (m_equipmentModifierValues == null || m_equipmentModifierValues.Length != s_equipmentModifierSourceFields.Length)
            m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in EquippedItems()) sum += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            m_equipmentModifierValues[i] = sum;
        }
    }

    /// <summary>Writes the custom data and the inventory.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }

    /// <summary>Reads what Save wrote, then wears again the items saved as equipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { string key = pkg.ReadString(); m_customData[key] = pkg.ReadString(); }
        UnequipAllItems();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }

    /// <summary>The grave prefab (with a Container) that CreateTombStone places.</summary>
    public GameObject m_tombstone;

    /// <summary>On death: takes everything off and moves the inventory into a grave at the player's feet.</summary>
    public void CreateTombStone()
    {
        UnequipAllItems();
        if (m_inventory.GetAllItems().Count == 0 || !m_tombstone) return;
        GameObject grave = Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        Container container = grave.GetComponent<Container>();
        if (!container) return;
        // The grave is as large as the inventory it takes, so every item keeps its cell.
        Inventory target = container.m_inventory = new Inventory("Grave", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            target.MoveItemToThis(m_inventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
    }

    /// <summary>Requirement counts come from the inventory's CountItems.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (!piece) return false;
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (!req.m_resItem) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    /// <summary>Whether the inventory holds a recipe's ingredients (for discovery, any of each).</summary>
    public bool HaveRequirementItems(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!recipe) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            int need = discover ? 1 : req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    /// <summary>For a one-ingredient recipe: the first ingredient held in one quality in the amount needed.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0; extraAmount = 0;
        if (inventory == null || !recipe) return null;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name != name || inventory.CountItems(name, item.m_quality) < need) continue;
                amount = need; extraAmount = req.m_extraAmountOnlyOneIngredient;
                return item;
            }
        }
        return null;
    }

    /// <summary>Places a copy of the piece in front of the player, paying its resources unless costs are off.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!piece) return false;
        bool free = NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free)
        {
            if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        Object.Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        return true;
    }

    /// <summary>Removing needs the piece's crafting station in range.</summary>
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (!piece || !piece.m_craftingStation) return true;
        return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position);
    }

    /// <summary>Removes the hovered piece (its WearNTear drops the resources).</summary>
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (!piece || !piece.m_canBeRemoved || !CheckCanRemovePiece(piece)) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove(false);
        else { piece.DropResources(); Object.Destroy(piece.gameObject); }
        m_hoveringPiece = null;
        return true;
    }
}

public partial class PlayerController
{
    public bool TakeInput() => true;
}

public partial class GameCamera
{
    public static GameCamera instance;
    public float m_height = 2f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() { UpdateMouseCapture(); UpdateCamera(Time.deltaTime); }

    /// <summary>In play the camera holds the mouse.</summary>
    public void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>Follows the local player.</summary>
    public void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position + Vector3.up * m_height;
    }
}

/// <summary>What a character shows it wears, by item prefab hash (0 for nothing) or name.</summary>
public partial class VisEquipment
{
    public int m_helmetItemHash, m_shoulderItemHash, m_shoulderItemVariant, m_shoulderItemQuality, m_chestItemHash, m_legItemHash, m_utilityItemHash;
    public string m_trinketItemName = "";

    public void SetHelmetItem(int hash) { m_helmetItemHash = hash; }
    public void SetShoulderItem(int hash, int variant, int quality) { m_shoulderItemHash = hash; m_shoulderItemVariant = variant; m_shoulderItemQuality = quality; }
    public void SetChestItem(int hash) { m_chestItemHash = hash; }
    public void SetLegItem(int hash) { m_legItemHash = hash; }
    public void SetTrinketItem(string name) { m_trinketItemName = name ?? ""; }
    public void SetUtilityItem(int hash) { m_utilityItemHash = hash; }
}

public partial class SE_Rested
{
    /// <summary>Pieces within 10 m of the point.</summary>
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var result = new List<Piece>();
        foreach (Piece piece in Object.FindObjectsOfType<Piece>())
            if (Vector3.Distance(piece.transform.position, point) < 10f) result.Add(piece);
        return result;
    }
}

/// <summary>The status effects active on a character.</summary>
public partial class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public bool HaveStatusEffect(StatusEffect statusEffect) => statusEffect && m_statusEffects.Contains(statusEffect);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Adds the effect once more: callers check HaveStatusEffect first so that it is not doubled.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet = false) => m_statusEffects.Remove(statusEffect);
}

/// <summary>A saved character: its id and the player data last saved into it.</summary>
public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public long m_playerID;
    public string m_playerName = "";
    public byte[] m_playerData;

    public long GetPlayerID() => m_playerID;
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public void LoadPlayerData(Player player) { if (m_playerData != null) player.Load(new ZPackage(m_playerData)); }
}

/// <summary>The running game session.</summary>
public partial class Game
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>No drop conversion: the prefab and count are returned as they are.</summary>
    public GameObject CheckDropConversion(HitData hitData, ItemDrop itemDrop, GameObject dropPrefab, ref int dropCount) => dropPrefab;
}

/// <summary>The start menu, with its character preview.</summary>
public partial class FejdStartup
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    public GameObject m_playerInstance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public Player GetPreviewPlayer() => m_playerInstance ? m_playerInstance.GetComponent<Player>() : null;

    /// <summary>Replaces the preview with a new player made from the prefab and the profile's saved data.</summary>
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance) Object.Destroy(m_playerInstance);
        m_playerInstance = null;
        if (!m_playerPrefab) return;
        m_playerInstance = Object.Instantiate(m_playerPrefab, transform.position, Quaternion.identity);
        Player player = m_playerInstance.GetComponent<Player>();
        if (player && profile != null) profile.LoadPlayerData(player);
    }
}
