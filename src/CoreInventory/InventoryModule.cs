/*
 * Provides the key binding for locking inventory slots and sorts item data into fixed display
 * categories, each with an icon taken from the game's item database. Classify decides a category
 * from the item type. For the remaining types it checks the food values. Icon uses Classify as a
 * fallback, so the two stay consistent.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AllaRio.CoreInventory;

/// <summary>Static configuration shared by the inventory UI, slot locks, and actions.</summary>
public static class InventoryModule
{
    /// <summary>
    /// Stays null until Initialize binds it, so readers must run after Initialize.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> SlotLockKey;

    internal static void Initialize(ConfigFile config)
    {
        SlotLockKey = config.Bind("Client.Input", "SlotLockKey", new KeyboardShortcut(KeyCode.X), "Lock or unlock the hovered inventory slot.");
    }
}

/// <summary>Natural inventory sections without any search or quest taxonomy.</summary>
public enum ItemCategory
{
    /// <summary>
    /// Labels and Icons are indexed by the numeric value of these members, so each array needs one
    /// entry per member, in this order.
    /// </summary>
    All, Arrows, Weapons, Bows, Shields, Armor, Tools, Food, Materials, Capes, Trinkets, Utility
}

/// <summary>Maps vanilla item data onto natural category icons.</summary>
public static class ItemCatalog
{
    public static readonly string[] Labels =
    {
        "Tous", "Flèches", "Armes", "Arcs", "Boucliers", "Armures", "Outils",
        "Food", "Materials", "Capes", "Trinkets", "Utility"
    };
    /// <summary>
    /// Each entry is a prefab name looked up in ObjectDB. An empty entry skips that lookup and goes
    /// straight to the scans in Icon.
    /// </summary>
    private static readonly string[] Icons =
    {
        "", "ArrowFire", "MaceSilver", "Bow", "ShieldWood", "",
        "Cultivator", "CookedMeat", "Bronze", "CapeLox",
        "", "Demister"
    };

    public static ItemCategory Classify(ItemDrop.ItemData item)
    {
        // A null item falls into Materials, the same bucket as any unrecognised item.
        if (item == null) return ItemCategory.Materials;
        // The arms are tried in order, so the food test only sees item types that no earlier arm
        // matched. A Torch is Weapons even if it has food values, while an unlisted type with
        // m_food 30 becomes Food. All is never returned.
        return item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Ammo => ItemCategory.Arrows,
            ItemDrop.ItemData.ItemType.Bow => ItemCategory.Bows,
            ItemDrop.ItemData.ItemType.Shield => ItemCategory.Shields,
            ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Helmet => ItemCategory.Armor,
            ItemDrop.ItemData.ItemType.Shoulder => ItemCategory.Capes,
            ItemDrop.ItemData.ItemType.Trinket => ItemCategory.Trinkets,
            ItemDrop.ItemData.ItemType.Tool => ItemCategory.Tools,
            ItemDrop.ItemData.ItemType.Utility => ItemCategory.Utility,
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Torch => ItemCategory.Weapons,
            _ when item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f => ItemCategory.Food,
            _ => ItemCategory.Materials
        };
    }

    /// <summary>Returns a real in-game icon for the group; falls back to an item in the group and then to any item's icon.</summary>
    public static Sprite Icon(ItemCategory category)
    {
        // Returns null before the item database exists.
        if (!ObjectDB.instance) return null;
        string name = Icons[(int)category];
        if (!string.IsNullOrEmpty(name))
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var preferred = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (preferred && preferred.m_itemData.GetIcon()) return preferred.m_itemData.GetIcon();
        }
        // Second choice is the first database item whose Classify result matches. Because Classify
        // never yields All, this scan finds nothing for All.
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (item && Classify(item.m_itemData) == category && item.m_itemData.GetIcon()) return item.m_itemData.GetIcon();
        }
        // Last resort is any item with an icon, so All and any category without a match still get
        // a sprite when the database has one.
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (item && item.m_itemData.GetIcon()) return item.m_itemData.GetIcon();
        }
        return null;
    }
}
