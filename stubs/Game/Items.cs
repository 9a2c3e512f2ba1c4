// Stand-in for the Valheim game's item, inventory and container classes (ItemDrop and its item
// data, Inventory, InventoryGui, InventoryGrid, InventoryElement, HotkeyBar, ObjectDB, Recipe,
// Container, TombStone, Feast, Vector2i), written from ValheimCore's calls. Not the game's code:
// an inventory plainly holds, stacks and moves items in a width x height grid, and the inventory
// screen is a plain hierarchy with the fields and templates the plug-in reads.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A grid cell position.</summary>
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public void Awake() { if (!m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = gameObject; }
    /// <summary>An instantiated drop gets its own copy of the item data.</summary>
    internal override Component CloneInto(GameObject target)
    {
        var copy = (ItemDrop)base.CloneInto(target);
        copy.m_itemData = m_itemData?.Clone();
        return copy;
    }
    public void SetStack(int stack) => m_itemData.m_stack = stack;
    public void SetQuality(int quality) => m_itemData.m_quality = quality;
    /// <summary>Called for a drop just spawned into the world; marks it cheated when asked.</summary>
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item && cheated) item.m_itemData.m_cheated = true;
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public Sprite GetIcon() => m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetWeight() => m_shared.m_weight * m_stack;

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            // Equipment modifiers (the player sums such float fields over what is worn).
            public float m_movementModifier;
            public float m_staminaModifier;
        }
    }
}

public partial class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>Raised by every change (owners may listen).</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(true, false); }
    /// <summary>The live item list (callers may edit it directly).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }
    bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;
    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    static int Max(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    /// <summary>The first free cell, row by row from the top; (-1, -1) when the grid is full.</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public int GetEmptySlots()
    {
        var used = new HashSet<Vector2i>();
        foreach (var item in m_inventory) if (InGrid(item.m_gridPos.x, item.m_gridPos.y)) used.Add(item.m_gridPos);
        return m_width * m_height - used.Count;
    }
    /// <summary>Room left on the stacks of that item name and world level.</summary>
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int room = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel) room += Math.Max(0, Max(item) - item.m_stack);
        return room;
    }
    /// <summary>Whether stack (the item's own stack when not given) fits on partial stacks and empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * Max(item);
        foreach (var other in m_inventory)
            if (Stacks(other, item) && InGrid(other.m_gridPos.x, other.m_gridPos.y)) room += Math.Max(0, Max(other) - other.m_stack);
        return room >= stack;
    }
    /// <summary>
    /// Tops up matching partial stacks, then fills the cells FindEmptySlot gives. What does not fit
    /// stays in item.m_stack and the call returns false.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        int max = Max(item);
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!Stacks(other, item) || !InGrid(other.m_gridPos.x, other.m_gridPos.y)) continue;
            int move = Math.Min(max - other.m_stack, item.m_stack);
            if (move > 0) { other.m_stack += move; item.m_stack -= move; }
        }
        while (item.m_stack > 0)
        {
            Vector2i p = FindEmptySlot();
            if (!InGrid(p.x, p.y) || GetItemAt(p.x, p.y) != null) break;
            if (item.m_stack <= max) { item.m_gridPos = p; m_inventory.Add(item); break; }
            var part = item.Clone();
            part.m_stack = max; part.m_gridPos = p;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        Changed(true, false);
        return item.m_stack <= 0 || m_inventory.Contains(item);
    }
    /// <summary>Puts the item at pos, or tops up the matching stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || m_inventory.Contains(item) || !InGrid(pos.x, pos.y)) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at == null) { item.m_gridPos = pos; m_inventory.Add(item); Changed(true, false); return true; }
        if (!Stacks(at, item)) return false;
        int move = Math.Min(Max(at) - at.m_stack, item.m_stack);
        if (move > 0) { at.m_stack += move; item.m_stack -= move; Changed(true, false); }
        return item.m_stack <= 0;
    }
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }
    /// <summary>Takes amount of that name (and quality, if not negative) from the stacks in order.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(true, false);
    }
    /// <summary>Stack total of that name; a negative quality matches any; world level matching leaves out items below the world's level.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }
    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool matchWorldLevel = true)
    {
        foreach (var item in m_inventory) if (Matches(item, name, quality, matchWorldLevel)) return item;
        return null;
    }
    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (var item in m_inventory) weight += item.GetWeight();
        return weight;
    }
    /// <summary>
    /// Moves amount of item from fromInventory into cell (x, y), which must be empty or hold a
    /// matching stack with room for all of it. The moved item's stack is left short by amount (it
    /// leaves fromInventory at zero); the cell gets a copy or the extra count.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || amount > item.m_stack || !InGrid(x, y) || !fromInventory.ContainsItem(item)) return false;
        var at = GetItemAt(x, y);
        if (at == item || (at != null && (!Stacks(at, item) || at.m_stack + amount > Max(at)))) return false;
        if (at == null)
        {
            var part = item.Clone();
            part.m_stack = amount; part.m_gridPos = new Vector2i(x, y); part.m_equipped = false;
            m_inventory.Add(part);
        }
        else at.m_stack += amount;
        item.m_stack -= amount;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        if (fromInventory != this) fromInventory.Changed(true, false);
        Changed(true, false);
        return true;
    }
    /// <summary>Raised after every change; the two flags are passed on to nothing else here.</summary>
    public void Changed(bool itemsChanged = true, bool loading = false) => m_onChanged?.Invoke();

    /// <summary>Takes everything from fromInventory: into the same cell when free, else as AddItem places it.</summary>
    internal void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToArray())
        {
            Vector2i p = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            if (InGrid(p.x, p.y) && GetItemAt(p.x, p.y) == null) m_inventory.Add(item);
            else if (!AddItem(item)) fromInventory.m_inventory.Add(item);
        }
        fromInventory.Changed(true, false);
        Changed(true, false);
    }
    /// <summary>Moves from fromInventory the unequipped items whose name this inventory already holds, as far as they fit.</summary>
    internal int StackFrom(Inventory fromInventory)
    {
        int moved = 0;
        foreach (var item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !HaveItem(item.m_shared.m_name, false)) continue;
            var copy = item.Clone();
            copy.m_equipped = false;
            AddItem(copy);
            int placed = item.m_stack - Math.Max(0, copy.m_stack);
            if (m_inventory.Contains(copy)) placed = item.m_stack;
            if (placed <= 0) continue;
            fromInventory.RemoveItem(item, placed);
            moved += placed;
        }
        return moved;
    }

    /// <summary>Writes the items (prefab and item name, counts, cell, flags, custom data).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    /// <summary>Reads what Save wrote; items are rebuilt from the ObjectDB prefab of that name when there is one.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString(), name = pkg.ReadString();
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData item = drop ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
            if (!drop) item.m_shared.m_name = name;
            if (go) item.m_dropPrefab = go;
            item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = pkg.ReadBool(); item.m_cheated = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int n = 0; n < pairs; n++) { string key = pkg.ReadString(); item.m_customData[key] = pkg.ReadString(); }
            m_inventory.Add(item);
        }
        Changed(true, true);
    }
}

/// <summary>One cell of an inventory grid: a plain object over the cell's GameObject.</summary>
public partial class InventoryElement
{
    public GameObject m_go;
    public Vector2i m_pos;
    public Button m_button;
    public Image m_icon;
    public TMP_Text m_amount;
    public bool m_used;
    public Vector2i Position => m_pos;
    public Color HighlightOriginalColor { get; set; } = new Color(1f, 0.8f, 0.35f, 1f);
    public GameObject gameObject => m_go;
    public RectTransform GetElementRectTransform() => m_go ? m_go.transform as RectTransform : null;
    public int GetInstanceID() => m_go ? m_go.GetInstanceID() : 0;
    /// <summary>False once the cell's GameObject is gone, like a Unity object.</summary>
    public static implicit operator bool(InventoryElement e) => e is not null && (bool)e.m_go;
}

public partial class InventoryGrid
{
    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    /// <summary>Called with the clicked cell's item (or null) and position.</summary>
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    public int m_builtWidth = -1;

    public void Awake()
    {
        if (m_gridRoot) return;
        var root = new GameObject("Root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_gridRoot = (RectTransform)root.transform;
    }
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }
    /// <summary>Builds one element per cell when the size changed, then shows each cell's item.</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null || !m_gridRoot) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h || m_builtWidth != w)
        {
            ClearElements();
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) m_elements.Add(CreateElement(x, y));
            m_builtWidth = w;
        }
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            if (e.m_icon) { e.m_icon.sprite = item?.GetIcon(); e.m_icon.enabled = item != null; }
            if (e.m_amount) e.m_amount.text = item != null && Math.Max(1, item.m_shared.m_maxStackSize) > 1 ? item.m_stack.ToString() : "";
        }
    }
    public void ClearElements()
    {
        foreach (var e in m_elements) if (e.m_go) Destroy(e.m_go);
        m_elements.Clear();
        m_builtWidth = -1;
    }
    InventoryElement CreateElement(int x, int y)
    {
        GameObject go;
        if (m_elementPrefab) { go = Instantiate(m_elementPrefab, m_gridRoot, false); go.SetActive(true); }
        else
        {
            go = new GameObject("Element", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(m_gridRoot, false);
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            new GameObject("icon", typeof(RectTransform), typeof(Image)).transform.SetParent(go.transform, false);
            new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(go.transform, false);
            new GameObject("binding", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(go.transform, false);
        }
        go.name = "Element " + x + "," + y;
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
        r.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
        r.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
        var e = new InventoryElement
        {
            m_go = go, m_pos = new Vector2i(x, y), m_button = go.GetComponent<Button>(),
            m_icon = go.transform.Find("icon")?.GetComponent<Image>(),
            m_amount = go.transform.Find("amount")?.GetComponent<TMP_Text>()
        };
        if (e.m_button) e.m_button.onClick.AddListener(() => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(e.m_pos.x, e.m_pos.y), e.m_pos));
        return e;
    }
    /// <summary>
    /// Drops amount of item from fromInventory on cell pos of this grid's inventory: into an empty
    /// cell, onto a matching stack (as much as fits), or swapping whole stacks.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        Inventory to = m_inventory;
        if (to == null || fromInventory == null || item == null || !fromInventory.ContainsItem(item)) return false;
        if (pos.x < 0 || pos.y < 0 || pos.x >= to.GetWidth() || pos.y >= to.GetHeight()) return false;
        if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
        var at = to.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at == null && amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = pos;
            to.m_inventory.Add(item);
            if (fromInventory != to) fromInventory.Changed(true, false);
            to.Changed(true, false);
            return true;
        }
        if (at == null) return to.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        bool same = at.m_shared.m_name == item.m_shared.m_name && at.m_quality == item.m_quality && at.m_worldLevel == item.m_worldLevel;
        if (same)
        {
            int move = Math.Min(amount, Math.Max(1, at.m_shared.m_maxStackSize) - at.m_stack);
            return move > 0 && to.MoveItemToThis(fromInventory, item, move, pos.x, pos.y);
        }
        if (amount != item.m_stack) return false;
        Vector2i from = item.m_gridPos;
        fromInventory.m_inventory.Remove(item); to.m_inventory.Remove(at);
        item.m_gridPos = pos; at.m_gridPos = from;
        to.m_inventory.Add(item); fromInventory.m_inventory.Add(at);
        if (fromInventory != to) fromInventory.Changed(true, false);
        to.Changed(true, false);
        return true;
    }
}

/// <summary>The hotbar on the HUD: a plain component whose children are the slots.</summary>
public partial class HotkeyBar { }

public partial class InventoryGui
{
    /// <summary>A recipe offered in the list, with the item to upgrade (null for a new item).</summary>
    public struct RecipeEntry
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
        public GameObject InterfaceElement { get; set; }
    }

    public static InventoryGui instance;
    public bool m_visible;

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_playerName;
    public TMP_Text m_containerName;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_minStationLevelIcon;
    public Button m_craftButton;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList = new GameObject[0];

    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    public RecipeEntry m_selectedRecipe;
    public List<RecipeEntry> m_availableRecipes = new List<RecipeEntry>();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_multiCraftAmount = 1;
    public bool m_multiCrafting;
    public bool m_touchMultiCrafting;
    /// <summary>Negative while no craft runs; counts up to m_craftDuration, then the craft is done.</summary>
    public float m_craftTimer = -1f;
    public float m_craftDuration = 0.5f;

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Sets the instance and builds a plain screen for every object field left empty.</summary>
    public void Awake()
    {
        instance = this;
        Transform root = transform;
        if (!m_player) m_player = Panel("Player", root);
        if (!m_player.Find("Bkg")) Panel("Bkg", m_player).gameObject.AddComponent<Image>();
        if (!m_playerName) m_playerName = Label("PlayerName", m_player);
        if (!m_playerGrid) m_playerGrid = Grid("PlayerGrid", m_player);
        if (!m_dropButton) m_dropButton = MakeButton("DropButton", m_player, null);
        if (!m_container) m_container = Panel("Container", root);
        if (!m_containerName) m_containerName = Label("ContainerName", m_container);
        if (!m_containerGrid) m_containerGrid = Grid("ContainerGrid", m_container);
        if (!m_takeAllButton) m_takeAllButton = MakeButton("TakeAll", m_container, OnTakeAll);
        if (!m_crafting) m_crafting = Panel("Crafting", root);
        // The list's frame (RecipeList > Recipes) is built with the list root; a host that gives its
        // own list root keeps its own frame.
        Transform list = m_crafting.Find("RecipeList") ?? (m_recipeListRoot ? m_crafting : Panel("RecipeList", m_crafting));
        if (!m_recipeListRoot) m_recipeListRoot = Panel("ListRoot", list.Find("Recipes") ?? Panel("Recipes", list));
        if (!m_recipeListScroll)
        {
            var bar = new GameObject("RecipeScroll", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(list, false);
            m_recipeListScroll = bar.GetComponent<Scrollbar>();
        }
        Transform description = m_crafting.Find("Description") ?? Panel("Description", m_crafting);
        if (!m_recipeName) m_recipeName = Label("RecipeName", description);
        if (!m_recipeDecription) m_recipeDecription = Label("RecipeDescription", description);
        if (!m_itemCraftType) m_itemCraftType = Label("ItemCraftType", description);
        if (!m_minStationLevelIcon)
        {
            var icon = new GameObject("MinLevelIcon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(Panel("MinLevel", description), false);
            m_minStationLevelIcon = icon.GetComponent<Image>();
        }
        if (!m_craftButton) m_craftButton = MakeButton("CraftButton", description, OnCraftPressed);
        if (m_recipeRequirementList == null || m_recipeRequirementList.Length == 0)
        {
            m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                RectTransform res = Panel("res_" + i, description);
                new GameObject("res_icon", typeof(RectTransform), typeof(Image)).transform.SetParent(res, false);
                Label("res_name", res); Label("res_amount", res);
                m_recipeRequirementList[i] = res.gameObject;
            }
        }
        if (!m_recipeElementPrefab)
        {
            var templates = new GameObject("Templates", typeof(RectTransform));
            templates.SetActive(false);
            templates.transform.SetParent(root, false);
            m_recipeElementPrefab = new GameObject("RecipeElement", typeof(RectTransform), typeof(Image), typeof(Button));
            m_recipeElementPrefab.transform.SetParent(templates.transform, false);
            new GameObject("icon", typeof(RectTransform), typeof(Image)).transform.SetParent(m_recipeElementPrefab.transform, false);
            Label("name", m_recipeElementPrefab.transform);
            var tooltip = new GameObject("Tooltip", typeof(RectTransform));
            tooltip.transform.SetParent(templates.transform, false);
            m_recipeElementPrefab.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        }
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
    }
    static RectTransform Panel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    static TMP_Text Label(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        return go.GetComponent<TMP_Text>();
    }
    static InventoryGrid Grid(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<InventoryGrid>();
    }
    static Button MakeButton(string name, Transform parent, Action click)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        Label("Text", go.transform).text = name;
        Button b = go.GetComponent<Button>();
        b.targetGraphic = go.GetComponent<Image>();
        if (click != null) b.onClick.AddListener(() => click());
        return b;
    }
    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Opens the screen, with a container beside the player's inventory when given.</summary>
    public void Show(Container container)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_visible = true;
        UpdateCraftingPanel(false);
    }
    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
        SetupDragItem(null, null, 1);
    }
    public void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (m_playerGrid && player) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_container) m_container.gameObject.SetActive(m_currentContainer);
        if (m_containerGrid && m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
        UpdateRecipe(player, Time.deltaTime);
    }
    /// <summary>Shows the player's inventory on rows rows of the player grid; the elements are rebuilt on the next update.</summary>
    public void SetInventorySize(int rows)
    {
        if (!m_playerGrid) return;
        if (m_playerGrid.m_gridRoot) m_playerGrid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * m_playerGrid.m_elementSpace);
        m_playerGrid.ClearElements();
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
    /// <summary>A click on a cell: picks the item up when nothing is dragged, else drops the dragged item there.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (!grid) return;
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem)) grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
        SetupDragItem(null, null, 1);
    }
    /// <summary>Moves the open container's items into the player's inventory.</summary>
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    /// <summary>Lists the ObjectDB recipes that make an item.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var recipes = new List<Recipe>();
        if (ObjectDB.instance) foreach (var r in ObjectDB.instance.m_recipes) if (r && r.m_item) recipes.Add(r);
        UpdateRecipeList(recipes);
    }
    /// <summary>One element per recipe under m_recipeListRoot; the selection is kept when still listed.</summary>
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        if (m_recipeListRoot) foreach (Transform child in m_recipeListRoot) Destroy(child.gameObject);
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            var entry = new RecipeEntry { Recipe = recipe };
            if (m_recipeElementPrefab && m_recipeListRoot)
            {
                GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
                element.SetActive(true);
                var name = element.transform.Find("name")?.GetComponent<TMP_Text>();
                if (name) name.text = recipe.m_item ? recipe.m_item.m_itemData.m_shared.m_name : recipe.name;
                var icon = element.transform.Find("icon")?.GetComponent<Image>();
                if (icon && recipe.m_item) icon.sprite = recipe.m_item.m_itemData.GetIcon();
                Recipe chosen = recipe;
                var button = element.GetComponent<Button>();
                if (button) button.onClick.AddListener(() => m_selectedRecipe = m_availableRecipes.Find(e => e.Recipe == chosen));
                entry.InterfaceElement = element;
            }
            m_availableRecipes.Add(entry);
        }
        Recipe selected = m_selectedRecipe.Recipe;
        if (!selected || !m_availableRecipes.Exists(e => e.Recipe == selected))
            m_selectedRecipe = m_availableRecipes.Count > 0 ? m_availableRecipes[0] : default;
    }
    /// <summary>Advances a running craft and shows the selected recipe with its requirements.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration) { m_craftTimer = -1f; if (player) DoCrafting(player); }
        }
        Recipe recipe = m_selectedRecipe.Recipe;
        if (m_recipeName) m_recipeName.text = recipe && recipe.m_item ? recipe.m_item.m_itemData.m_shared.m_name : "";
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        int multiplier = m_touchMultiCrafting ? Math.Max(1, m_multiCraftAmount) : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            GameObject element = m_recipeRequirementList[i];
            if (!element) continue;
            Piece.Requirement req = recipe && recipe.m_resources != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            if (req == null || !player) { element.SetActive(false); continue; }
            SetupRequirement(element.transform, req, player, true, quality, multiplier);
        }
    }
    /// <summary>Shows one requirement as icon, name and "have/cost"; false (and hidden) for an empty one.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (!elementRoot) return false;
        if (req == null || !req.m_resItem) { elementRoot.gameObject.SetActive(false); return false; }
        elementRoot.gameObject.SetActive(true);
        var data = req.m_resItem.m_itemData;
        var icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        if (icon) icon.sprite = data.GetIcon();
        var name = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        if (name) name.text = data.m_shared.m_name;
        int cost = req.GetAmount(quality) * craftMultiplier;
        int have = player ? player.GetInventory().CountItems(data.m_shared.m_name, -1, true) : 0;
        var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (amount) amount.text = have + "/" + cost;
        return true;
    }
    /// <summary>Starts crafting the selected recipe (done when the craft timer runs out).</summary>
    public void OnCraftPressed()
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!recipe || m_craftTimer >= 0f) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = m_craftUpgradeItem == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || m_touchMultiCrafting);
        m_craftTimer = 0f;
    }
    /// <summary>
    /// Crafts m_craftRecipe (m_multiCraftAmount times when multi-crafting): takes each requirement
    /// from the player's inventory, unless crafting is free, and adds the item, or raises the
    /// upgraded item's quality. Stops at the first craft that cannot be paid.
    /// </summary>
    public void DoCrafting(Player player)
    {
        if (!player || !m_craftRecipe || !m_craftRecipe.m_item) return;
        Inventory inventory = player.GetInventory();
        bool free = player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int times = m_craftUpgradeItem == null && m_multiCrafting ? Math.Max(1, m_multiCraftAmount) : 1;
        var resources = m_craftRecipe.m_resources ?? new Piece.Requirement[0];
        for (int n = 0; n < times; n++)
        {
            if (!free)
            {
                foreach (var req in resources)
                    if (req != null && req.m_resItem && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return;
                foreach (var req in resources)
                    if (req != null && req.m_resItem) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
            }
            if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; inventory.Changed(true, false); continue; }
            var made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_stack = m_craftRecipe.m_amount; made.m_quality = quality; made.m_worldLevel = (int)Game.m_worldLevel;
            made.m_equipped = false; made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            inventory.AddItem(made);
        }
    }
}

public partial class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>The item prefab of that GameObject name, or null.</summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items) if (go && go.name == name) return go;
        return null;
    }
    /// <summary>The recipe making an item of that item's name, or null.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes) if (r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// The number of items one craft of craftMultiplier batches yields. With a single-ingredient
    /// recipe, the local player's first usable ingredient is returned in singleReqItem and its
    /// amount in need, and its extra amount is added to the yield.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        int amount = m_amount * craftMultiplier;
        Player player = Player.m_localPlayer;
        if (!m_requireOnlyOneIngredient || !player) return amount;
        singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
        return singleReqItem != null ? amount + extra : amount;
    }
}

/// <summary>A cart that can carry a container; in use while someone pulls it.</summary>
public class Wagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

public partial class Container
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public ZNetView m_nview;
    public Wagon m_wagon;
    public Inventory m_inventory;
    public bool m_inUse;

    public void Awake()
    {
        if (!m_nview) m_nview = GetComponent<ZNetView>();
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
    }
    /// <summary>An instantiated container starts with its own empty inventory.</summary>
    internal override Component CloneInto(GameObject target)
    {
        var copy = (Container)base.CloneInto(target);
        copy.m_inventory = null;
        return copy;
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    /// <summary>Marks the container open or closed, and the ZDO too when this peer owns it.</summary>
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
    /// <summary>Whether the player may open it: the wards covering it decide.</summary>
    public bool CheckAccess(long playerID) => PrivateArea.Allows(transform.position, playerID);
    /// <summary>Reloads from the network object: succeeds while the view is valid.</summary>
    public bool Load() => m_nview && m_nview.IsValid();
    /// <summary>Ownership requests StackAll has sent to another peer; the host answers one through
    /// RPC_StackResponse (granted or refused, handing over the ZDO's owner as it likes) or leaves it unanswered.</summary>
    public int m_stackRequests;
    /// <summary>Asks to stack into this container: answered at once (granted) when this peer owns it, else sent to the owner.</summary>
    public void StackAll()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) RPC_StackResponse(0L, true);
        else m_stackRequests++;
    }
    /// <summary>When granted, moves the local player's unequipped items that this container already holds into it.</summary>
    public void RPC_StackResponse(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!granted || !player || m_inventory == null) return;
        m_inventory.StackFrom(player.GetInventory());
    }
}

public partial class TombStone
{
    public Container m_container;

    public void Awake() { if (!m_container) m_container = GetComponent<Container>(); }
    /// <summary>Whether the grave's items fit in the player's empty cells.</summary>
    public bool EasyFitInInventory(Player player)
    {
        if (!m_container) m_container = GetComponent<Container>();
        if (!player || !m_container) return false;
        return m_container.GetInventory().NrOfItems() <= player.GetInventory().GetEmptySlots();
    }
    /// <summary>Called once everything was taken from the grave; nothing more happens here.</summary>
    public void OnTakeAllSuccess() { }
}

public partial class Feast
{
    public int m_maxStacks = 5;
    public int m_stacks = 5;
    /// <summary>The share of servings left, 0 to 1.</summary>
    public float GetStackPercentige() => m_maxStacks > 0 ? Mathf.Clamp01((float)m_stacks / m_maxStacks) : 0f;
}
