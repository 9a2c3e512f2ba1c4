/*
 * Drives the local player's inventory through Gear to check how the slot rows below the base rows
 * take, swap, release and refuse equipment. Each test calls Gear.Start for a fresh world, places
 * items with Gear.Add, then acts through the player, the inventory screen's drag clicks or the
 * host's Equipment settings. Drags that equip or unequip wait in the player's action queue until
 * Host runs a frame, so assertions before and after Host show the queued and then the applied
 * state. Gear.Prefab registers each item prefab in ObjectDB once per world, and loading and
 * pickups rebuild items from those prefabs.
 */
using System.Linq;
using AllaRio.ValheimCore;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>Job 22: the equipment grid of the local player (8 wide, 4 base rows: slot n at (n % 8, 4 + n / 8)).</summary>
public class EquipmentGridTests
{
    /// <summary>
    /// Both are read again on each use, so they follow the local player that the latest Gear.Start
    /// made.
    /// </summary>
    private static Player P => Player.m_localPlayer;
    private static Inventory Inv => P.GetInventory();

    [Fact]
    public void ArrowsDroppedOnAnArrowSlotAreEquippedThereThroughTheQueue()
    {
        Gear.Start();
        var arrows = Gear.Add("Arrow", Type.Ammo, 3, 1);

        Gear.Drag(arrows, 6, 5);   // slot 14 (slot 2 is the first free one)
        // The move is only queued: the arrows still sit in base cell (3,1) until the host frame
        // runs the player's action queue.
        Assert.Equal(new Vector2i(3, 1), arrows.m_gridPos);
        Host();

        // After the frame they sit in slot 14 and are the ammo in use.
        Assert.Equal(new Vector2i(6, 5), arrows.m_gridPos);
        Assert.Same(arrows, P.m_ammoItem);
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void ResizeKeepsTheRequestAsBaseRowsAndAddsCeil16ByWidthRowsBelow()
    {
        Gear.Start();
        // 8 wide with 4 base rows and 16 slots gives 4 + 16 / 8 = 6 rows.
        Assert.Equal(6, Inv.GetHeight());
        Gear.Server("ArrowSlotsActive", 2);   // slot 10 is the first open arrow slot
        P.m_inventory = new Inventory("Inventory", null, 5, 4);   // a grid 5 wide

        // Three base rows are asked for, and the slot rows below need ceil(16 / 5) = 4 rows on a
        // grid 5 wide.
        P.SetInventorySize(3);
        var ammo = Gear.Add("Arrow", Type.Ammo, 0, 0);
        // Equipping ammo from (0,0) moves it to the first open arrow slot, 10.
        P.EquipItem(ammo);

        Assert.Equal(3 + 4, Inv.GetHeight());
        // The base row count is kept both in the plug-in's custom data and in the invrows key.
        Assert.Equal("3", P.m_customData["ValheimCore.Equipment.BaseRows.v2"]);
        Assert.Equal("3", P.m_uniqueKeyValues["invrows"]);
        // On this grid slot 10 is at (10 % 5, 3 + 10 / 5) = (0, 5).
        Assert.Equal(new Vector2i(10 % 5, 3 + 10 / 5), ammo.m_gridPos);
    }

    [Fact]
    public void EquippingSwapsWithTheSlotsItemAndExtraUtilitiesTakeSlots9And13()
    {
        Gear.Start();
        // Three utility slots open slots 9 and 13 beside slot 5.
        Gear.Server("UtilitySlots", 3);
        var oldHelmet = Gear.Add("Helmet", Type.Helmet, 2, 0);
        var newHelmet = Gear.Add("Horned helmet", Type.Helmet, 5, 1);
        var belts = new[] { "Belt", "Wishbone", "Megingjord" }.Select((n, i) => Gear.Add(n, Type.Utility, i, 3)).ToArray();
        var second = Gear.Add("Wishbone", Type.Utility, 7, 3);   // one of that name is worn already

        P.EquipItem(oldHelmet);
        // Equipping into an occupied helmet slot swaps: the new helmet takes slot 0 at (0,4), and
        // the old one goes back unequipped to the new one's cell (5,1).
        Assert.True(P.EquipItem(newHelmet));
        // The belts fill utility slots 5, 9 and 13 in order, and the first is the one held as
        // m_utilityItem.
        foreach (var belt in belts) Assert.True(P.EquipItem(belt));

        Assert.Equal(new Vector2i(0, 4), newHelmet.m_gridPos);
        Assert.Equal(new Vector2i(5, 1), oldHelmet.m_gridPos);
        Assert.False(P.IsItemEquiped(oldHelmet));
        Assert.Equal(new[] { new Vector2i(5, 4), new Vector2i(1, 5), new Vector2i(5, 5) }, belts.Select(b => b.m_gridPos));
        Assert.Same(belts[0], P.m_utilityItem);
        Assert.All(belts, b => Assert.True(P.IsItemEquiped(b)));
        // A second Wishbone is refused and stays in its base cell.
        Assert.False(P.EquipItem(second));
        Assert.Equal(new Vector2i(7, 3), second.m_gridPos);
    }

    [Fact]
    public void UnequippingMovesToTheFirstFreeBaseCellLeavesAmmoAndDropsWhenFull()
    {
        Gear.Start();
        // The stone takes (0,0), so the first free base cell is (1,0).
        Gear.Add("Stone", Type.Material, 0, 0);
        var helmet = Gear.Add("Helmet", Type.Helmet, 5, 2);
        var chest = Gear.Add("Chest", Type.Chest, 6, 2);
        var ammo = Gear.Add("Arrow", Type.Ammo, 7, 2);
        P.EquipItem(helmet); P.EquipItem(chest); P.EquipItem(ammo);

        P.UnequipItem(helmet);
        // Unequipped ammo stays in arrow slot 2 at (2,4) and does not move to the base rows.
        P.UnequipItem(ammo);
        Assert.Equal(new Vector2i(1, 0), helmet.m_gridPos);
        Assert.Equal(new Vector2i(2, 4), ammo.m_gridPos);

        // With the base full, the unequipped chest has no cell, so it leaves the inventory and the
        // full-inventory message is shown.
        Gear.FillBase();
        P.UnequipItem(chest);
        Assert.False(Inv.ContainsItem(chest));
        Assert.Contains("Inventaire plein", P.m_messages);
    }

    [Fact]
    public void DraggingAWornItemOutUnequipsItThereOrSwapsWithAFittingItem()
    {
        Gear.Start();
        var helmet = Gear.Add("Helmet", Type.Helmet, 0, 0);
        var other = Gear.Add("Horned helmet", Type.Helmet, 4, 2);
        P.EquipItem(helmet);

        // Dropping the worn helmet on a free base cell unequips it there once the queue runs.
        Gear.Drag(helmet, 6, 3);
        Host();
        Assert.Equal(new Vector2i(6, 3), helmet.m_gridPos);
        Assert.False(P.IsItemEquiped(helmet));

        P.EquipItem(helmet);
        // Dropping it on another helmet swaps them: the other helmet is worn in slot 0 and the
        // first takes its cell.
        Gear.Drag(helmet, 4, 2);
        Host();
        Assert.Same(other, P.m_helmetItem);
        Assert.Equal(new Vector2i(0, 4), other.m_gridPos);
        Assert.Equal(new Vector2i(4, 2), helmet.m_gridPos);
    }

    [Fact]
    public void DragsOntoAnUnfittingOrLockedSlotOrSwapsTheSourceCannotTakeAreRefused()
    {
        Gear.Start();
        // Three open consumable slots leave slot 3 locked and 7, 11 and 15 open.
        Gear.Server("ConsumableSlotsActive", 3);
        var helmet = Gear.Add("Helmet", Type.Helmet, 0, 0);
        var stone = Gear.Add("Stone", Type.Material, 1, 0);
        var mead = Gear.Add("Mead", Type.Consumable, 2, 0);
        var worn = Gear.Add("Chest", Type.Chest, 3, 0);
        P.EquipItem(worn);

        Gear.Drag(helmet, 0, 5);   // the chest slot
        Gear.Drag(mead, 3, 4);     // consumable slot 3, locked
        Gear.Drag(worn, 1, 0);     // the worn chest onto the stone
        // Refused drags queue nothing and move nothing.
        Assert.Empty(P.m_actionQueue);
        Assert.Equal(new Vector2i(0, 0), helmet.m_gridPos);
        Assert.Equal(new Vector2i(2, 0), mead.m_gridPos);
        Assert.Equal(new Vector2i(0, 5), worn.m_gridPos);

        // An unworn consumable moves into an open slot at once, with no host frame. The drag back
        // onto the stone is refused because a stone cannot fill a consumable slot.
        Gear.Drag(mead, 7, 4);     // consumable slot 7, open
        Gear.Drag(mead, 1, 0);     // back out onto the stone
        Assert.Equal(new Vector2i(7, 4), mead.m_gridPos);
        Assert.Equal(new Vector2i(1, 0), stone.m_gridPos);
    }

    [Fact]
    public void ServerSlotCountsLockSlotsBottomUpAndEmptyThem()
    {
        Gear.Start();
        // With two utility slots, the first belt goes to slot 5 and the Wishbone to slot 9.
        Gear.Server("UtilitySlots", 2);
        P.EquipItem(Gear.Add("Belt", Type.Utility, 0, 0));
        var belt = Gear.Add("Wishbone", Type.Utility, 1, 0);
        P.EquipItem(belt);
        // Arrows go in slots 2 and 14 and mead in consumable slot 3.
        var top = Gear.Add("Arrow", Type.Ammo, 2, 4);
        var bottom = Gear.Add("Fire arrow", Type.Ammo, 6, 5);
        var mead = Gear.Add("Mead", Type.Consumable, 3, 4);
        Gear.FillBase();
        // This leaves exactly one free base cell, (7,3).
        Inv.RemoveItem(Inv.GetItemAt(7, 3));   // one free base cell

        // The lower counts lock slot 9, arrow slots 2 and 6, and consumable slot 3. On the next
        // frame their items must leave.
        Gear.Server("UtilitySlots", 1);
        Gear.Server("ArrowSlotsActive", 2);
        Gear.Server("ConsumableSlotsActive", 3);
        Host();

        // The arrows from locked slot 2 take the one free cell, and the arrows in open slot 14
        // stay. The Wishbone and the mead find no cell and leave the inventory, and the Wishbone
        // is unequipped.
        Assert.Equal(new Vector2i(7, 3), top.m_gridPos);
        Assert.Same(bottom, Inv.GetItemAt(6, 5));
        Assert.False(Inv.ContainsItem(belt));
        Assert.False(belt.m_equipped);
        Assert.False(Inv.ContainsItem(mead));
    }

    [Fact]
    public void FreeCellsAreOnlyBaseCellsAndAFullBasePicksUpIntoAFreeFittingSlot()
    {
        Gear.Start();
        // Equipping from (0,0) moves the helmet into slot 0 and frees its base cell, so all 32
        // base cells are empty, since slot cells never count as free.
        P.EquipItem(Gear.Add("Helmet", Type.Helmet, 0, 0));
        Assert.Equal(32, Inv.GetEmptySlots());
        Gear.FillBase();
        Assert.Equal(0, Inv.GetEmptySlots());
        GameObject stone = Object.Instantiate(Gear.Prefab("Stone", Type.Material));
        GameObject chest = Object.Instantiate(Gear.Prefab("Chest", Type.Chest));

        // With the base full the stone has no cell, but the chest fits the free chest slot and is
        // worn after the host frame.
        Assert.False(P.Pickup(stone));
        Assert.True(P.Pickup(chest));
        Host();

        // Slot 8, the chest slot, is at (0, 5).
        ItemDrop.ItemData worn = Inv.GetItemAt(0, 5);
        Assert.Equal("Chest", worn?.m_shared.m_name);
        Assert.Same(worn, P.m_chestItem);
    }

    [Fact]
    public void LoadingReadsTheBaseRowsMigratesLegacySlotsMovesWrongItemsOutAndReequips()
    {
        Gear.Start();
        // The stored base rows read this 8 by 6 grid as 3 base rows and 2 slot rows, so row 3
        // holds slots 0 to 7.
        var saved = new Inventory("saved", null, 8, 6);
        saved.AddItem(Gear.Make("Helmet", Type.Helmet), new Vector2i(0, 3));   // slot 0
        saved.AddItem(Gear.Make("Stone", Type.Material), new Vector2i(1, 3));  // slot 1, for trinkets
        var mead = Gear.Make("Mead", Type.Consumable);
        // A legacy marker, which loading migrates to the second consumable slot.
        mead.m_customData["ValheimCore.SpecialSlot.v1"] = "Quick 2";
        saved.AddItem(mead, new Vector2i(0, 0));
        var pkg = new ZPackage();
        // One custom-data entry, written as count then key then value ahead of the inventory.
        pkg.Write(1); pkg.Write("ValheimCore.Equipment.BaseRows.v2"); pkg.Write("3");
        saved.Save(pkg);

        P.Load(new ZPackage(pkg.GetArray()));

        // 3 base rows plus ceil(16 / 8) = 2 slot rows.
        Assert.Equal(3 + 2, Inv.GetHeight());
        Assert.Equal("Helmet", P.m_helmetItem?.m_shared.m_name);
        Assert.Equal(new Vector2i(0, 3), P.m_helmetItem.m_gridPos);
        Assert.Equal("Mead", Inv.GetItemAt(7, 3)?.m_shared.m_name);   // slot 7: Consumable 2
        // The stone does not fit trinket slot 1, so it moved to the base cell (0,0) that the mead
        // left.
        Assert.Equal("Stone", Inv.GetItemAt(0, 0)?.m_shared.m_name);
    }

    [Fact]
    public void LoadingWearsTheSavedArmourInItsSlotsUnderTheSavedBaseRows()
    {
        Gear.Start();
        // Five base rows put slot 0 at (0,5) and slot 8 at (0,6).
        P.SetInventorySize(5);
        P.EquipItem(Gear.Add("Helmet", Type.Helmet, 0, 0));
        P.EquipItem(Gear.Add("Chest", Type.Chest, 1, 0));
        // 40 stones fill the five base rows, so the base has no free cell when the armour comes
        // back.
        Gear.FillBase(5);
        var profile = new PlayerProfile();
        profile.SavePlayerData(P);

        Gear.Start();   // a new session
        // The new world starts with an empty ObjectDB, so the prefabs are registered again before
        // the saved items are rebuilt.
        Gear.Prefab("Helmet", Type.Helmet); Gear.Prefab("Chest", Type.Chest); Gear.Prefab("Stone", Type.Material);
        profile.LoadPlayerData(P);
        Host();

        Assert.Equal(5 + 2, Inv.GetHeight());
        Assert.Equal(new Vector2i(0, 5), P.m_helmetItem?.m_gridPos);
        Assert.Equal(new Vector2i(0, 6), P.m_chestItem?.m_gridPos);
        // That is 40 stones plus the two worn pieces, and no full-inventory message, because the
        // armour went straight back into its slots.
        Assert.Equal(42, Inv.NrOfItems());
        Assert.DoesNotContain("Inventaire plein", P.m_messages);
    }

    /// <summary>
    /// Runs one host frame, in which queued moves and setting changes take effect.
    /// </summary>
    private static void Host() => StandIn.Host.Frame();
}

/// <summary>The world of these tests: the plug-in on a listen host with a local player, items made from ObjectDB prefabs, and the
/// inventory screen whose player grid shows the local inventory.</summary>
internal static class Gear
{
    /// <summary>
    /// Each call starts a new world. The player grid is bound to the new local inventory so that
    /// drags reach it, and then one frame lets the plug-in set up.
    /// </summary>
    public static void Start()
    {
        World.Start();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // The screen's player grid shows the local inventory, as InventoryGui.Update sets it up.
        new GameObject("InventoryGui").AddComponent<InventoryGui>().m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
        StandIn.Host.Frame();
    }

    /// <summary>The item prefab of that name (made once per world).</summary>
    public static GameObject Prefab(string name, Type type)
    {
        // Unity's bool conversion of a GameObject is false for null, so a missing prefab is made
        // and registered.
        GameObject go = ObjectDB.instance.GetItemPrefab(name);
        if (go) return go;
        go = new GameObject(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        // Ammo and consumables stack to 50 and everything else to 1.
        drop.m_itemData.m_shared.m_maxStackSize = type == Type.Ammo || type == Type.Consumable ? 50 : 1;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    public static ItemDrop.ItemData Make(string name, Type type)
    {
        GameObject prefab = Prefab(name, type);
        // Each call returns a new clone of the prefab's item data, with m_dropPrefab pointing back
        // at the prefab.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Puts a new item in cell (x, y) of the local player's inventory.</summary>
    public static ItemDrop.ItemData Add(string name, Type type, int x, int y)
    {
        ItemDrop.ItemData item = Make(name, type);
        // The test fails if AddItem refuses the cell.
        Assert.True(Player.m_localPlayer.GetInventory().AddItem(item, new Vector2i(x, y)));
        return item;
    }

    /// <summary>Fills every free cell of the base rows with stones.</summary>
    public static void FillBase(int rows = 4)
    {
        Inventory inv = Player.m_localPlayer.GetInventory();
        // Only the given number of base rows, 8 cells wide, are filled, and the slot rows are left
        // alone.
        for (int y = 0; y < rows; y++) for (int x = 0; x < 8; x++) if (inv.GetItemAt(x, y) == null) Add("Stone", Type.Material, x, y);
    }

    /// <summary>Picks the item up on the player grid and drops it on cell (x, y), as two clicks do.</summary>
    public static void Drag(ItemDrop.ItemData item, int x, int y)
    {
        InventoryGui gui = InventoryGui.instance;
        // Clears any drag in progress before the first click picks the item up.
        gui.SetupDragItem(null, null, 1);
        gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos);
        var pos = new Vector2i(x, y);
        // The second click targets the item in the drop cell, or null when the cell is empty,
        // which decides between a move and a swap.
        gui.OnSelectedItem(gui.m_playerGrid, gui.m_playerGrid.GetInventory().GetItemAt(x, y), pos);
    }

    /// <summary>Another tool sets an entry of the host's Equipment section; the host rereads its settings (the grid follows on its next update).</summary>
    public static void Server(string key, int value) =>
        ((ConfigEntry<int>)CorePlugin.Instance.Config[new ConfigDefinition("Equipment", key)]).Value = value;
}
