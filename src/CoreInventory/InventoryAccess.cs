/*
 * Gives shared read access to inventory UI state: the open container, whether a text field has
 * keyboard focus, item counts and stack matching. A Harmony postfix on Inventory.Changed feeds
 * every change into Changed. Changed ignores all but the local player's inventory; for that one it
 * bumps PlayerRevision and raises InventoryChanged.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AllaRio.CoreInventory;

public static class InventoryAccess
{
    static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    /// <summary>
    /// Yields null whenever the inventory screen is hidden, even if the field still holds a
    /// container.
    /// </summary>
    public static Container OpenContainer => InventoryGui.instance && InventoryGui.IsVisible() ? Current(InventoryGui.instance) : null;
    public static bool Typing
    {
        get
        {
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (!selected) return false;
            TMP_InputField tmpField = selected.GetComponent<TMP_InputField>();
            // Both TextMeshPro and legacy uGUI input fields are checked, since either kind can
            // hold focus.
            if (tmpField && tmpField.isFocused) return true;
            InputField legacyField = selected.GetComponent<InputField>();
            return legacyField && legacyField.isFocused;
        }
    }
    public static event Action InventoryChanged;
    public static long PlayerRevision { get; private set; }
    internal static void Changed(Inventory inv)
    {
        if (!Player.m_localPlayer || !ReferenceEquals(inv, Player.m_localPlayer.GetInventory())) return;
        PlayerRevision++;
        InventoryChanged?.Invoke();
    }

    /// <summary>
    /// A quality below zero matches any quality.
    /// </summary>
    public static int Count(Inventory inv, string name, int quality = -1)
    {
        int count = 0;
        var items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Only items whose world level is at least Game.m_worldLevel count. Example: matching
            // stacks of 20 and 5 give 25.
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && item.m_worldLevel >= Game.m_worldLevel) count += item.m_stack;
        }
        return count;
    }
    public static bool StackCompatible(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
}
