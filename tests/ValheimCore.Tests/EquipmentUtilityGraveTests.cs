/*
 * Covers extra utility items worn in slots 9 and 13, with their effects and modifiers, and what
 * death does to worn items. Dying tags the worn items in the grave with the player's ID, and
 * emptying the grave wears them again. Die sets up a world on its first call, kills the player,
 * respawns a new local player and returns a grave. TakeAll copies the grave into the player's
 * inventory cell for cell and then calls OnTakeAllSuccess, and AssertWornAgain checks what ends up
 * worn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>Jobs 25 and 26: utilities in slots 9 and 13; death and the grave. Slot n at (n % 8, 4 + n / 8).</summary>
public class EquipmentUtilityGraveTests
{
    /// <summary>
    /// The custom-data key on grave items that were worn; its value is the dying player's ID.
    /// </summary>
    private const string Tag = "ValheimCore.Equipment.DeathEquipped.v1";
    private static Player P => Player.m_localPlayer;
    private static Inventory Inv => P.GetInventory();
    /// <summary>
    /// Index of the movement modifier in the player's equipment modifier arrays.
    /// </summary>
    private static readonly int Movement = Array.FindIndex(Player.s_equipmentModifierSourceFields, f => f.Name == "m_movementModifier");

    [Fact]
    public void LocalExtraUtilitiesKeepTheirEffectOnceAndAddModifiers()
    {
        Outfit.Start();
        Outfit.Slots(3, 4, 4);
        // Three belts at -0.1, -0.2 and -0.3, which sum to -0.6.
        var belts = Enumerable.Range(0, 3).Select(i => Belt("Belt " + i, -0.1f * (i + 1), i)).ToArray();
        foreach (var belt in belts) P.EquipItem(belt);
        // Updating twice checks that each effect is added only once.
        P.UpdateEquipmentStatusEffects(); P.UpdateEquipmentStatusEffects(); P.UpdateModifiers();
        Assert.Equal(belts.Select(b => b.m_shared.m_equipStatusEffect), P.GetSEMan().GetStatusEffects());
        Assert.Equal(-0.6f, P.m_equipmentModifierValues[Movement], 4);

        var other = new GameObject("Other").AddComponent<Player>();
        // Another player with no items gets no effects and no movement modifier.
        other.UpdateEquipmentStatusEffects(); other.UpdateModifiers();
        Assert.Equal((0, 0f), (other.GetSEMan().GetStatusEffects().Count, other.m_equipmentModifierValues[Movement]));

        P.UnequipItem(belts[1]);
        // Unequipping the -0.2 belt leaves -0.1 + -0.3 = -0.4.
        P.UpdateEquipmentStatusEffects(); P.UpdateModifiers();
        Assert.DoesNotContain(belts[1].m_shared.m_equipStatusEffect, P.GetSEMan().GetStatusEffects());
        Assert.Equal(-0.4f, P.m_equipmentModifierValues[Movement], 4);
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void ALoneUtilityWornNativelyInSlot9CountsOnce()
    {
        Gear.Start();
        Gear.Server("UtilitySlots", 2);
        var belt = Gear.Add("Belt", Type.Utility, 0, 0);
        belt.m_shared.m_movementModifier = -0.05f;
        Gear.Drag(belt, 1, 5);   // slot 9
        Host.Frame();
        P.EquipItem(Gear.Add("Hat", Type.Helmet, 1, 0));
        P.UpdateModifiers();
        Assert.Equal((belt, new Vector2i(1, 5)), (P.m_utilityItem, belt.m_gridPos));
        // The one belt is both the utility item and in slot 9, yet its -0.05 counts once.
        Assert.Equal(-0.05f, P.m_equipmentModifierValues[Movement], 4);
    }

    [Fact]
    public void DeathTagsWornItemsAndTheScreensTakeAllWearsThemAgain()
    {
        // The grave holds the helmet, both belts and the arrows tagged with ID 77, but not the
        // mead, which was never worn.
        Container grave = Die(wear: true);
        Assert.Equal(new[] { "Helmet", "Belt", "Wishbone", "Arrow" },
            grave.GetInventory().GetAllItems().Where(i => i.m_customData.GetValueOrDefault(Tag) == "77").Select(i => i.m_shared.m_name));
        InventoryGui.instance.Show(grave);
        // The screen's Take All button must wear the items again and remove the tag.
        InventoryGui.instance.m_takeAllButton.onClick.Invoke();

        AssertWornAgain();
        Assert.DoesNotContain(Inv.GetAllItems(), i => i.m_customData.ContainsKey(Tag));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void GravesTakeAllWearsThemAgainUnlessAKeepEquipmentKeyIsSet()
    {
        TakeAll(Die(wear: true));
        AssertWornAgain();
        // With this global key set, taking all from the second grave leaves no ammo selected.
        ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.DeathKeepEquipB);
        TakeAll(Die(wear: false));
        Assert.Null(P.m_ammoItem);
    }

    [Fact]
    public void GraveFitCountsFreeFittingSlotsFullStacksAndWeight()
    {
        Outfit.Start();
        // 31 wood fill base cells 0 to 30, leaving only (7,3) free.
        for (int n = 0; n < 31; n++) Outfit.Add("Wood", Type.Material, n % 8, n / 8);
        var tomb = new GameObject("Grave").AddComponent<TombStone>();
        var grave = tomb.gameObject.AddComponent<Container>().m_inventory = new Inventory("Grave", null, 8, 6);
        grave.AddItem(Outfit.Make("Helmet", Type.Helmet), new Vector2i(0, 4));
        grave.AddItem(Outfit.Make("Chest", Type.Chest), new Vector2i(0, 5));
        grave.AddItem(Outfit.Make("Resin", Type.Material, 5), new Vector2i(0, 0));
        // The helmet and chest go to their free slots, and the resin takes the free cell.
        Assert.True(tomb.EasyFitInInventory(P));
        grave.AddItem(Outfit.Make("Wishbone", Type.Utility), new Vector2i(1, 5));   // slot 9, locked
        // Slot 9 is locked, so the Wishbone also needs a base cell, and the one free cell is not
        // enough.
        Assert.False(tomb.EasyFitInInventory(P));
        Inv.RemoveItem(Inv.GetItemAt(6, 3));
        // The resin in the base now stacks with the grave's 5, which frees the cell for the
        // Wishbone.
        Outfit.Add("Resin", Type.Material, 6, 3, 10);
        Assert.True(tomb.EasyFitInInventory(P));
        // A carry limit of 45 makes the same grave fail the weight check.
        P.m_maxCarryWeight = 45f;
        Assert.False(tomb.EasyFitInInventory(P));
    }

    private static ItemDrop.ItemData Belt(string name, float movement, int x)
    {
        var belt = Outfit.Add(name, Type.Utility, x, 0);
        belt.m_shared.m_movementModifier = movement;
        belt.m_shared.m_equipStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        return belt;
    }

    /// <summary>The player (first wearing a helmet, belts in slots 5 and 9, arrows in slot 2) dies and respawns.</summary>
    private static Container Die(bool wear)
    {
        // Only the call with wear set builds the world: two utility slots, player ID 77, a worn
        // helmet, belts in slots 5 and 9, and arrows in slot 2. Otherwise it kills whichever
        // player is current.
        if (wear)
        {
            Outfit.Start();
            Outfit.Slots(2, 4, 4);
            new GameObject("Game").AddComponent<Game>().m_playerProfile.m_playerID = 77;
            P.EquipItem(Outfit.Add("Helmet", Type.Helmet, 0, 0));
            P.EquipItem(Belt("Belt", -0.1f, 1));
            P.EquipItem(Belt("Wishbone", -0.2f, 2));
            P.EquipItem(Outfit.Add("Arrow", Type.Ammo, 3, 0, 20));
            Outfit.Add("Mead", Type.Consumable, 3, 4, 2);
            Host.Frame();
        }
        P.m_tombstone = new GameObject("Tombstone", typeof(Container), typeof(TombStone));
        P.m_health = 0f;
        P.CreateTombStone();
        // After death the inventory is empty and no utility item is worn.
        Assert.Equal((0, null), (Inv.NrOfItems(), P.m_utilityItem));
        UnityEngine.Object.Destroy(P.gameObject);
        // A new local player, as on respawn.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Host.Frame();
        return UnityEngine.Object.FindObjectsOfType<TombStone>().Last().GetComponent<Container>();
    }

    /// <summary>As the grave does: when all fits, each item goes to its cell, then OnTakeAllSuccess.</summary>
    private static void TakeAll(Container grave)
    {
        TombStone tomb = grave.GetComponent<TombStone>();
        Assert.True(tomb.EasyFitInInventory(P));
        foreach (var item in grave.GetInventory().GetAllItems().ToList())
            Assert.True(Inv.MoveItemToThis(grave.GetInventory(), item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y));
        tomb.OnTakeAllSuccess();
    }

    private static void AssertWornAgain()
    {
        // The Belt is back in slot 5, the Wishbone is worn in slot 9, and the arrows in slot 2 are
        // the selected ammo.
        Assert.Equal(("Helmet", "Belt", new Vector2i(5, 4)), (P.m_helmetItem?.m_shared.m_name, P.m_utilityItem?.m_shared.m_name, P.m_utilityItem.m_gridPos));
        Assert.True(P.IsItemEquiped(Inv.GetItemAt(1, 5)));
        Assert.Same(Inv.GetItemAt(2, 4), P.m_ammoItem);
    }
}
