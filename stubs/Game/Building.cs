// Stand-in for the Valheim game's building and station classes (pieces, build menu, crafting
// stations, wards, terrain, smelters, ovens, fermenters, fires, shield generators, switches,
// turrets), written from ValheimCore's calls: only the members it reads, calls or patches, with
// plain behaviour. Fuel and ore queues live in the object's ZDO (ZDOVars.s_fuel, s_queued,
// "item<n>"), as the plug-in reads them; other station state is kept in plain fields.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

// Shared plumbing for the stations below: the ZDO behind a ZNetView and one-item inventory moves.
internal static class StationStandIn
{
    internal static ZDO Zdo(Component owner, ref ZNetView view)
    {
        if (!view) view = owner.GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    internal static float GetFuel(Component owner, ref ZNetView view)
    {
        var zdo = Zdo(owner, ref view);
        return zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    internal static void SetFuel(Component owner, ref ZNetView view, float fuel)
    {
        var zdo = Zdo(owner, ref view);
        if (zdo != null) zdo.Set(ZDOVars.s_fuel, fuel);
    }

    internal static Inventory InventoryOf(Humanoid user) => user is Player player ? player.GetInventory() : null;

    internal static bool Same(ItemDrop.ItemData item, ItemDrop prefab) =>
        item != null && prefab && item.m_shared.m_name == prefab.m_itemData.m_shared.m_name;

    // The first item in the user's inventory that is one of these prefabs.
    internal static ItemDrop.ItemData Find(Humanoid user, IEnumerable<ItemDrop> prefabs)
    {
        var inventory = InventoryOf(user);
        if (inventory == null) return null;
        foreach (var prefab in prefabs)
        {
            if (!prefab) continue;
            var item = inventory.GetItem(prefab.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    // Takes one of the item out of the user's inventory; false when the user does not hold it.
    internal static bool TakeOne(Humanoid user, ItemDrop.ItemData item)
    {
        var inventory = InventoryOf(user);
        if (inventory == null || item == null || !inventory.GetAllItems().Contains(item)) return false;
        item.m_stack--;
        if (item.m_stack <= 0) inventory.GetAllItems().Remove(item);
        Changed(inventory);
        return true;
    }

    // Gives one of the prefab's item to the user.
    internal static bool GiveOne(Humanoid user, ItemDrop prefab)
    {
        var inventory = InventoryOf(user);
        if (inventory == null || !prefab) return false;
        var data = prefab.m_itemData.Clone();
        data.m_stack = 1;
        data.m_dropPrefab = prefab.gameObject;
        return inventory.AddItem(data);
    }

    internal static string PrefabName(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

    // The inventory's own change notification.
    private static void Changed(Inventory inventory) => inventory.Changed();
}

// ---- Pieces and the build menu ----

public partial class Piece
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    /// <summary>Who placed the piece; 0 for a piece the world generated.</summary>
    public long m_creator;

    public void Awake() { }
    public bool IsPlacedByPlayer() => m_creator != 0;
    /// <summary>The world key under which building costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    /// <summary>Drops the recoverable resources at the piece's position.</summary>
    public void DropResources()
    {
        foreach (var requirement in m_resources)
        {
            if (requirement == null || !requirement.m_resItem || !requirement.m_recover || requirement.m_amount <= 0) continue;
            var drop = UnityEngine.Object.Instantiate(requirement.m_resItem, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.SetStack(requirement.m_amount);
        }
    }

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount at a quality level: m_amount, plus m_amountPerLevel for each level above 1.</summary>
        public int GetAmount(int qualityLevel) => m_amount + m_amountPerLevel * Math.Max(0, qualityLevel - 1);
    }
}

public partial class PieceTable
{
    public List<Piece> m_availablePieces = new List<Piece>();
}

/// <summary>One tab of the build menu: a named list of pieces, optionally split by tags.</summary>
public partial interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable table);
    void GetAvailablePiecesWithTag(int tag, PieceTable table, IList<Piece> resultOut);
}

/// <summary>The build menu's own tab: every available piece of the table.</summary>
public class PieceTableList : IPieceList
{
    public string DisplayName => "Misc";
    public bool ShowTags => false; public bool CanCustomizeTags => false; public int TagCount => 0; public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => ""; public int GetTagIdByIndex(int index) => index; public void UpdateAvailableTags(PieceTable table) { }
    public void GetAvailablePiecesWithTag(int tag, PieceTable table, IList<Piece> resultOut) { foreach (var piece in table.m_availablePieces) resultOut.Add(piece); }
}

public partial class TabHandler
{
    public class Tab { public Button m_button; }
    public List<Tab> m_tabs = new List<Tab>();

    public void Awake() { m_tabs = m_tabs != null ? new List<Tab>(m_tabs) : new List<Tab>(); }
}

public partial class BuildUi
{
    public List<IPieceList> m_pieceLists = new List<IPieceList>();
    public int m_currentPieceList;
    public RectTransform m_tabContainer;
    public List<Button> m_tabButtons = new List<Button>();
    public TabHandler m_tabHandler;
    /// <summary>The table whose pieces the menu lists (set by the host).</summary>
    public PieceTable m_pieceTable;
    /// <summary>The pieces the current tab shows, as its last refresh listed them.</summary>
    public List<Piece> m_shownPieces = new List<Piece>();

    public void Awake()
    {
        m_pieceLists = m_pieceLists != null ? new List<IPieceList>(m_pieceLists) : new List<IPieceList>();
        // The game's menu always has its own piece list: with none from the host, one of the table's pieces.
        if (m_pieceLists.Count == 0) m_pieceLists.Add(new PieceTableList());
        m_tabButtons = m_tabButtons != null ? new List<Button>(m_tabButtons) : new List<Button>();
        m_shownPieces = new List<Piece>();
        if (!m_tabHandler) m_tabHandler = GetComponentInChildren<TabHandler>(true);
        // A menu given no tab row gets a plain one: a button per piece list, labelled with its name.
        if (m_tabContainer) return;
        m_tabContainer = (RectTransform)new GameObject("Tabs", typeof(RectTransform)).transform;
        m_tabContainer.SetParent(transform, false);
        if (!m_tabHandler) m_tabHandler = m_tabContainer.gameObject.AddComponent<TabHandler>();
        for (int i = 0; i < m_pieceLists.Count; i++)
        {
            int index = i;
            var tab = new GameObject("Tab" + i, typeof(RectTransform), typeof(Image), typeof(Button));
            tab.transform.SetParent(m_tabContainer, false);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            label.transform.SetParent(tab.transform, false);
            label.GetComponent<TMPro.TMP_Text>().text = m_pieceLists[i].DisplayName;
            var button = tab.GetComponent<Button>();
            button.onClick.AddListener(() => SelectPieceList(index, false));
            m_tabButtons.Add(button);
            m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button });
        }
    }

    public void Update() { }

    public void SelectPieceList(int index, bool silent)
    {
        if (index < 0 || index >= m_pieceLists.Count) return;
        m_currentPieceList = index;
        UpdatePieceButtons();
    }

    /// <summary>Lists the current tab's pieces of the piece table.</summary>
    public void UpdatePieceButtons()
    {
        m_shownPieces.Clear();
        if (!m_pieceTable || m_currentPieceList < 0 || m_currentPieceList >= m_pieceLists.Count) return;
        m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(0, m_pieceTable, m_shownPieces);
    }
}

public partial class WearNTear
{
    /// <summary>Destroys the piece; its resources drop unless blockDrop is set.</summary>
    public void Remove(bool blockDrop = false)
    {
        var piece = GetComponent<Piece>();
        if (piece && !blockDrop) piece.DropResources();
        UnityEngine.Object.Destroy(gameObject);
    }
}

// ---- Stations, wards, terrain ----

public partial class CraftingStation
{
    /// <summary>Every live station, in creation order.</summary>
    public static readonly List<CraftingStation> Instances = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_upgrader;
    public Collider m_effectAreaCollider;
    public float m_updateExtensionTimer;

    public void Awake() { if (!Instances.Contains(this)) Instances.Add(this); }
    public void Start() { }
    public void OnDestroy() { Instances.Remove(this); }

    public float GetStationBuildRange() => m_rangeBuild;
    public int GetLevel(bool checkExtensions = true) => 1;

    /// <summary>The first live station of that name whose build range covers the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in Instances)
        {
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange())
                return station;
        }
        return null;
    }
}

public partial class EffectArea { }

public partial class PrivateArea
{
    public ZNetView m_nview;
    public bool m_enabled;
    /// <summary>How far, in metres, the ward covers.</summary>
    public float m_radius = 10f;
    /// <summary>Player id and name of everyone the ward lets in.</summary>
    public List<KeyValuePair<long, string>> m_permitted = new List<KeyValuePair<long, string>>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_permitted = new List<KeyValuePair<long, string>>(m_permitted ?? new List<KeyValuePair<long, string>>());
    }
    public void Update() => UpdateStatus();
    public void OnDestroy() { }

    public void UpdateStatus() { }
    public void SetEnabled(bool enabled) { m_enabled = enabled; }

    public void AddPermitted(long playerID, string playerName)
    {
        m_permitted.RemoveAll(p => p.Key == playerID);
        m_permitted.Add(new KeyValuePair<long, string>(playerID, playerName));
    }

    public void RemovePermitted(long playerID) { m_permitted.RemoveAll(p => p.Key == playerID); }

    /// <summary>False when an enabled ward whose radius covers the point does not permit the player.</summary>
    internal static bool Allows(Vector3 point, long playerID)
    {
        foreach (var area in FindObjectsOfType<PrivateArea>())
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) <= area.m_radius && !area.m_permitted.Exists(p => p.Key == playerID)) return false;
        return true;
    }
}

public partial class Heightmap
{
    /// <summary>Terrain paint: red is dirt, blue is stone; one texel per m_scale metres, centred on the heightmap.</summary>
    public Texture2D m_paintMask;
    public float m_scale = 1f;

    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        int width = m_paintMask ? m_paintMask.width : 0, height = m_paintMask ? m_paintMask.height : 0;
        var local = point - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + width * 0.5f);
        y = Mathf.FloorToInt(local.z / m_scale + height * 0.5f);
    }
}

// ---- Processing stations ----

/// <summary>A use point of a station: interacting with it, or using an item on it, calls m_onUse.</summary>
public partial class Switch
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

public partial class Smelter
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    /// <summary>The switches that feed ore and fuel; Awake points them at OnAddOre and OnAddFuel.</summary>
    public Switch m_addOreSwitch;
    public Switch m_addFuelSwitch;

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = OnAddFuel;
    }

    public void Update() => UpdateSmelter();
    /// <summary>The smelting step; the plug-in's patches around it do the refilling.</summary>
    public void UpdateSmelter() { }

    public float GetFuel() => StationStandIn.GetFuel(this, ref m_nview);
    public void SetFuel(float fuel) => StationStandIn.SetFuel(this, ref m_nview, fuel);

    public int GetQueueSize()
    {
        var zdo = StationStandIn.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetInt(ZDOVars.s_queued) : 0;
    }

    /// <summary>Takes one ore off the queue (the queue keeps "item0".."item(n-1)" and its size).</summary>
    public void RemoveOneOre()
    {
        var zdo = StationStandIn.Zdo(this, ref m_nview);
        int queued = zdo != null ? zdo.GetInt(ZDOVars.s_queued) : 0;
        if (queued > 0) zdo.Set(ZDOVars.s_queued, queued - 1);
    }

    /// <summary>Queues one ore: the item used, or with none the first ore the user carries.</summary>
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        var inputs = new List<ItemDrop>();
        foreach (var conversion in m_conversion) inputs.Add(conversion.m_from);
        item ??= StationStandIn.Find(user, inputs);
        if (item == null || !inputs.Exists(input => StationStandIn.Same(item, input))) return false;
        var zdo = StationStandIn.Zdo(this, ref m_nview);
        if (zdo == null) return false;
        int queued = zdo.GetInt(ZDOVars.s_queued);
        if (queued >= m_maxOre) return false;
        string name = StationStandIn.PrefabName(item);
        if (!StationStandIn.TakeOne(user, item)) return false;
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        return true;
    }

    /// <summary>Adds one fuel: the item used, or with none the fuel item the user carries.</summary>
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem) return false;
        item ??= StationStandIn.Find(user, new[] { m_fuelItem });
        if (!StationStandIn.Same(item, m_fuelItem) || GetFuel() > m_maxFuel - 1f) return false;
        if (!StationStandIn.TakeOne(user, item)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }
}

public partial class CookingStation
{
    public ZNetView m_nview;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    /// <summary>The switch that feeds fuel; Awake points it at OnAddFuelSwitch.</summary>
    public Switch m_addFuelSwitch;
    /// <summary>How many items cook at once.</summary>
    public int m_slotCount = 1;
    private string[] slotItem = new string[0];
    private float[] slotTime = new float[0];

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        slotItem = new string[Mathf.Max(1, m_slotCount)];
        slotTime = new float[slotItem.Length];
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
    }

    public void Update() => UpdateCooking();

    /// <summary>An item that has been on a slot for its cook time becomes the cooked item.</summary>
    public void UpdateCooking()
    {
        if (m_useFuel && GetFuel() <= 0f) return;
        for (int i = 0; i < slotItem.Length; i++)
        {
            var conversion = m_conversion.Find(c => c.m_from && c.m_to && c.m_from.gameObject.name == slotItem[i]);
            if (conversion != null && Time.time - slotTime[i] >= conversion.m_cookTime) slotItem[i] = conversion.m_to.gameObject.name;
        }
    }

    public float GetFuel() => StationStandIn.GetFuel(this, ref m_nview);
    public void SetFuel(float fuel) => StationStandIn.SetFuel(this, ref m_nview, fuel);

    public int GetFreeSlot() => Array.FindIndex(slotItem, string.IsNullOrEmpty);
    public bool HaveDoneItem() => DoneSlot() >= 0;
    private int DoneSlot() => Array.FindIndex(slotItem, s => !string.IsNullOrEmpty(s) && m_conversion.Exists(c => c.m_to && c.m_to.gameObject.name == s));

    /// <summary>Takes a cooked item off, or else puts a raw item the user carries on a free slot.</summary>
    public bool OnInteract(Humanoid user)
    {
        int done = DoneSlot();
        if (done >= 0)
        {
            var conversion = m_conversion.Find(c => c.m_to && c.m_to.gameObject.name == slotItem[done]);
            if (!StationStandIn.GiveOne(user, conversion.m_to)) return false;
            slotItem[done] = null;
            return true;
        }
        var inputs = new List<ItemDrop>();
        foreach (var conversion in m_conversion) inputs.Add(conversion.m_from);
        var item = StationStandIn.Find(user, inputs);
        return item != null && OnUseItem(user, item);
    }

    /// <summary>Puts one raw item on the first free slot.</summary>
    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var conversion = m_conversion.Find(c => StationStandIn.Same(item, c.m_from));
        int slot = GetFreeSlot();
        if (conversion == null || slot < 0 || !StationStandIn.TakeOne(user, item)) return false;
        slotItem[slot] = conversion.m_from.gameObject.name;
        slotTime[slot] = Time.time;
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || !m_fuelItem) return false;
        item ??= StationStandIn.Find(user, new[] { m_fuelItem });
        if (!StationStandIn.Same(item, m_fuelItem) || GetFuel() > m_maxFuel - 1f) return false;
        if (!StationStandIn.TakeOne(user, item)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }
}

public partial class Fermenter
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private string content;

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    /// <summary>How many items the fermenter holds: 0 when empty, 1 with a batch in it.</summary>
    public int GetContent() => string.IsNullOrEmpty(content) ? 0 : 1;

    /// <summary>An empty fermenter takes one input the user carries; a full one gives its output.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetContent() != 0)
        {
            var done = m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == content);
            if (done == null || !StationStandIn.GiveOne(user, done.m_to)) return false;
            content = null;
            return true;
        }
        var inputs = new List<ItemDrop>();
        foreach (var conversion in m_conversion) inputs.Add(conversion.m_from);
        var item = StationStandIn.Find(user, inputs);
        var match = item != null ? m_conversion.Find(c => StationStandIn.Same(item, c.m_from)) : null;
        if (match == null || !StationStandIn.TakeOne(user, item)) return false;
        content = match.m_from.gameObject.name;
        return true;
    }
}

public partial class Fireplace
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Update() => UpdateFireplace();
    /// <summary>The burning step; the plug-in's patches around it do the refilling.</summary>
    public void UpdateFireplace() { }

    /// <summary>Adds one fuel item the user carries.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel || !m_fuelItem) return false;
        var item = StationStandIn.Find(user, new[] { m_fuelItem });
        return item != null && UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || !StationStandIn.Same(item, m_fuelItem)) return false;
        float fuel = StationStandIn.GetFuel(this, ref m_nview);
        if (fuel > m_maxFuel - 1f || StationStandIn.Zdo(this, ref m_nview) == null || !StationStandIn.TakeOne(user, item)) return false;
        StationStandIn.SetFuel(this, ref m_nview, fuel + 1f);
        return true;
    }
}

public partial class ShieldGenerator
{
    public ZNetView m_nview;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public GameObject m_shieldDome;
    /// <summary>The switch that feeds fuel; Awake points it at OnAddFuel.</summary>
    public Switch m_addFuelSwitch;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = OnAddFuel;
    }
    public void Start() { }
    public void Update() => UpdateShield();
    /// <summary>Shows the dome while there is fuel; the plug-in's patches around it do the refilling.</summary>
    public void UpdateShield()
    {
        if (m_shieldDome) m_shieldDome.SetActive(GetFuel() > 0f);
    }

    public float GetFuel() => StationStandIn.GetFuel(this, ref m_nview);

    /// <summary>Adds one fuel: the item used, or with none a fuel item the user carries.</summary>
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= StationStandIn.Find(user, m_fuelItems);
        if (item == null || !m_fuelItems.Exists(f => StationStandIn.Same(item, f))) return false;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1f || StationStandIn.Zdo(this, ref m_nview) == null || !StationStandIn.TakeOne(user, item)) return false;
        StationStandIn.SetFuel(this, ref m_nview, fuel + 1f);
        return true;
    }
}

public partial class Turret
{
    public class AmmoType { public ItemDrop m_ammo; }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 40;
    private int ammo;
    private string ammoType = "";

    public int GetAmmo() => ammo;
    /// <summary>The prefab name of the loaded ammo ("" when empty).</summary>
    public string GetAmmoType() => ammo > 0 ? ammoType : "";

    /// <summary>Loads one allowed ammo item the user carries, of the loaded kind if any.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var kinds = new List<ItemDrop>();
        foreach (var allowed in m_allowedAmmo)
            if (allowed.m_ammo && (ammo == 0 || allowed.m_ammo.gameObject.name == ammoType)) kinds.Add(allowed.m_ammo);
        var item = StationStandIn.Find(character, kinds);
        return item != null && UseItem(character, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var allowed = m_allowedAmmo.Find(a => StationStandIn.Same(item, a.m_ammo));
        if (allowed == null || ammo >= m_maxAmmo || ammo > 0 && allowed.m_ammo.gameObject.name != ammoType) return false;
        if (!StationStandIn.TakeOne(user, item)) return false;
        ammoType = allowed.m_ammo.gameObject.name;
        ammo++;
        return true;
    }
}
