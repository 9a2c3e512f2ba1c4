/*
 * Tests the material selector. Using a fuel or ore slot without an item opens a window named
 * CoreMaterialSelector, which lists the station's accepted materials with their combined count in
 * the player's inventory and a nearby chest. The quantity is clamped to the room left and to the
 * chosen material's stock. Confirm takes the whole amount at once, and the station then receives
 * one item per frame. When storage cannot help, the game's own use runs and no window opens. The
 * Scene helpers, imported statically, build the world, items, chest and stations and drive the
 * window by child names.
 */
using System;
using System.Linq;
using AllaRio.ValheimCore;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ValheimCore.Tests.ProcessingStorageTests.Scene;

namespace ValheimCore.Tests;

/// <summary>Job 18: stations used without an item are filled from nearby storage through the material selector.</summary>
public class ProcessingStorageTests
{
    [Fact]
    public void UsingASmelterWithoutAnItemFillsItFromNearbyStorageThroughTheSelector()
    {
        Start();
        ItemDrop copper = Item("CopperOre"), tin = Item("TinOre");
        var chest = Chest((copper, 10), (tin, 3));
        Give(Me.GetInventory(), copper, 2);
        // Two conversions make both copper and tin candidates.
        var smelter = Station<Smelter>(s => { s.m_addOreSwitch = Switch(s); s.m_conversion.Add(new() { m_from = copper }); s.m_conversion.Add(new() { m_from = tin }); });
        Host.Frame();

        Assert.True(smelter.m_addOreSwitch.Interact(Me, false, false));
        // Copper counts the chest's 10 plus the 2 carried, 12; tin is only in the chest.
        Assert.Equal(("12", "3"), (Count("CopperOre"), Count("TinOre")));
        Assert.Equal(0, smelter.GetQueueSize());
        // The player takes no input while the window is open.
        Assert.False(Me.TakeInput());
        // All sets the quantity to 12, and Minus lowers it to 11.
        Click("All"); Click("Minus");
        Assert.Equal("11", Quantity);
        Click("Confirm");

        Assert.Null(Selector);
        // The 11 are taken at Confirm: the 2 carried and 9 of the chest's 10, which leaves 1.
        Assert.Equal(1, Held(chest, copper));
        // One item enters the queue at Confirm and one more each frame, so 11 are queued after ten
        // further frames.
        Assert.Equal(1, smelter.GetQueueSize());
        Host.Frame();
        Assert.Equal(2, smelter.GetQueueSize());
        Host.Frame(10);
        Assert.Equal((11, 0, 3), (smelter.GetQueueSize(), Held(Me.GetInventory(), copper), Held(chest, tin)));
        Assert.True(Me.TakeInput());
        Assert.Empty(World.Errors);
    }

    public static TheoryData<string> Fuelled => new() { "smelter", "cooking", "shield", "fireplace", "turret" };

    [Theory, MemberData(nameof(Fuelled))]
    public void EachStationIsFedOneItemPerFrameThroughItsOwnUse(string kind)
    {
        Start();
        var fuel = Item("Fuel");
        var chest = Chest((fuel, 5));
        var (use, level) = Fuellable(kind, fuel);

        Assert.True(use());
        // The quantity starts at 1, and two Plus clicks make it 3.
        Click("Plus"); Click("Plus"); Click("Confirm");
        // The first item goes in at Confirm.
        Assert.Equal(1f, level());
        Host.Frame(5);

        // Three items moved in all, which leaves 2 of the chest's 5.
        Assert.Equal((3f, 2), (level(), Held(chest, fuel)));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void QuantityIsClampedToTheRoomAndTheChosenMaterialsStock()
    {
        Start();
        // ResinB shares the display name $item_resin with Resin, so counting by name joins the two
        // stacks.
        ItemDrop resin = Item("Resin"), sameName = Item("ResinB", name: "$item_resin"), coal = Item("Coal"), sap = Item("Sap");
        Chest((resin, 20), (sameName, 4));
        Give(Me.GetInventory(), sap, 3);
        var shield = Station<ShieldGenerator>(s => { s.m_addFuelSwitch = Switch(s); s.m_fuelItems.AddRange(new[] { resin, sameName, coal, sap }); });
        // The 2.5 fuel already in the generator limits the room left.
        shield.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2.5f);

        shield.m_addFuelSwitch.Interact(Me, false, false);
        // Coal has no stock and is not listed, and the two same-named stacks appear once, under
        // Resin.
        Assert.Equal(new[] { "Material_Resin", "Material_Sap" }, Selector.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("Material_")));
        // 20 Resin plus 4 ResinB.
        Assert.Equal("24", Count("Resin"));
        // All gives 7, the room left, rather than the 24 in stock.
        Click("All"); Assert.Equal("7", Quantity);
        // Switching to Sap clamps the quantity to its stock of 3. Typing 99 clamps the same way,
        // text that is not a number gives 1, and Minus does not go below 1.
        Click("Material_Sap"); Assert.Equal("3", Quantity);
        Type("99"); Assert.Equal("3", Quantity);
        Type("abc"); Assert.Equal("1", Quantity);
        Click("Minus"); Assert.Equal("1", Quantity);
    }

    [Fact]
    public void WithoutAStoragePolicyOnlyTheInventoryCounts()
    {
        Start();
        // Replaces the host's ZNet with one that is not the server; the chest is then not offered,
        // only the 2 carried wood.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        new GameObject("ZNet").AddComponent<ZNet>().m_isServer = false;
        Host.Frame();
        var wood = Item("Wood");
        var chest = Chest((wood, 5));
        Give(Me.GetInventory(), wood, 2);
        var fire = Station<Fireplace>(f => f.m_fuelItem = wood);

        fire.Interact(Me, false, false);
        Assert.Equal("2", Count("Wood"));
        Click("All"); Click("Confirm");
        Host.Frame(2);

        // The fire gets the 2 carried wood, and the chest keeps its 5.
        Assert.Equal((2f, 0, 5), (fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), Held(Me.GetInventory(), wood), Held(chest, wood)));
    }

    [Fact]
    public void ConfirmMovesNothingWhenStorageNoLongerHoldsTheWholeAmount()
    {
        Start();
        var wood = Item("Wood");
        var chest = Chest((wood, 5));
        Give(Me.GetInventory(), wood, 1);
        var fire = Station<Fireplace>(f => f.m_fuelItem = wood);

        fire.Interact(Me, false, false);
        Click("All");
        // All offered 6 (5 stored and 1 carried); removing 2 from the chest before Confirm means
        // the 6 can no longer be met, so nothing is moved.
        chest.RemoveItem("$item_wood", 2);
        Click("Confirm");
        Host.Frame(5);

        Assert.Equal((3, 1, 0f), (Held(chest, wood), Held(Me.GetInventory(), wood), fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)));
    }

    [Fact]
    public void CookingStationAndFermenterCommitOneItem()
    {
        Start();
        ItemDrop meat = Item("RawMeat"), honey = Item("Honey"), berries = Item("Berries");
        var chest = Chest((meat, 2), (honey, 3), (berries, 3));
        // Two slots, so one can be filled from storage while the next stays free.
        var cook = Station<CookingStation>(c => { c.m_slotCount = 2; c.m_conversion.Add(new() { m_from = meat, m_to = Item("CookedMeat") }); });
        var one = Station<Fermenter>(f => f.m_conversion.Add(new() { m_from = honey }));
        var two = Station<Fermenter>(f => { f.m_conversion.Add(new() { m_from = honey }); f.m_conversion.Add(new() { m_from = berries }); });

        Assert.True(cook.OnInteract(Me));
        // This window has no Confirm button: clicking a material commits one item directly.
        Assert.Null(Selector.Find("Confirm"));
        Click("Material_RawMeat");
        // Slot 0 is filled, so the next free slot is 1.
        Assert.Equal((1, 1), (cook.GetFreeSlot(), Held(chest, meat)));

        Assert.True(one.Interact(Me, false, false));
        // With a single candidate no window opens, and one honey goes straight in.
        Assert.Null(Selector);
        Assert.Equal((1, 2), (one.GetContent(), Held(chest, honey)));

        Assert.True(two.Interact(Me, false, false));
        Click("Material_Berries");
        Assert.Equal((1, 2, 2), (two.GetContent(), Held(chest, berries), Held(chest, honey)));
        // Every item came from the chest; none passed through the inventory.
        Assert.Equal(0, Me.GetInventory().NrOfItems());
    }

    public static TheoryData<string> GameCases => new() { "no room", "hold", "alt", "other player", "item passed", "burning fire", "no candidate", "fermenter input held" };

    [Theory, MemberData(nameof(GameCases))]
    public void TheGamesOwnUseRunsWhenStorageCannotHelp(string @case)
    {
        Start();
        ItemDrop wood = Item("Wood"), coal = Item("Coal");
        var chest = Chest((wood, 5), (coal, 5));
        Give(Me.GetInventory(), wood, 1);
        // m_canTurnOff is set only in the burning fire case.
        var fire = Station<Fireplace>(f => { f.m_fuelItem = wood; f.m_canTurnOff = @case == "burning fire"; });
        var smelter = Station<Smelter>(s => { s.m_addFuelSwitch = Switch(s); s.m_fuelItem = wood; });
        var turret = Station<Turret>(t => t.m_allowedAmmo.Add(new() { m_ammo = wood }));
        var other = new GameObject("Other").AddComponent<Player>();
        Give(other.GetInventory(), wood, 1);
        // Each case builds one situation, and used holds what the use call returns.
        bool used = @case switch
        {
            "no room" => Fill(fire, 9.5f).Interact(Me, false, false),
            "hold" => fire.Interact(Me, true, false),
            "alt" => turret.Interact(Me, false, true),
            "other player" => smelter.m_addFuelSwitch.Interact(other, false, false),
            "item passed" => smelter.m_addFuelSwitch.UseItem(Me, Me.GetInventory().GetItem("$item_wood")),
            "burning fire" => Fill(fire, 2f).Interact(Me, false, false),
            "no candidate" => Station<CookingStation>(c => { c.m_useFuel = true; c.m_fuelItem = Item("Tar"); c.m_addFuelSwitch = Switch(c); }).m_addFuelSwitch.Interact(Me, false, false),
            _ => Station<Fermenter>(f => { f.m_conversion.Add(new() { m_from = wood }); f.m_conversion.Add(new() { m_from = coal }); }).Interact(Me, false, false),
        };

        Assert.Null(Selector);
        // Only no room, hold and no candidate end with the use refused.
        Assert.Equal(@case is not ("no room" or "hold" or "no candidate"), used);
        // A successful use by the game takes one wood from the interacting player's carried stock,
        // so the two inventories' wood falls from 2 to 1; the chest's 5 is never touched.
        Assert.Equal((used ? 1 : 2, 5), (Held(Me.GetInventory(), wood) + Held(other.GetInventory(), wood), Held(chest, wood)));
    }

    public static TheoryData<string> Closers => new() { "Annuler", "Escape", "station destroyed", "player gone", "another opened" };

    [Theory, MemberData(nameof(Closers))]
    public void TheSelectorClosesWithoutMovingAnything(string closer)
    {
        Start();
        var wood = Item("Wood");
        var chest = Chest((wood, 5));
        var fire = Station<Fireplace>(f => f.m_fuelItem = wood);
        fire.Interact(Me, false, false);
        var first = Selector;

        if (closer == "Annuler") Click("Cancel");
        else if (closer == "Escape") Host.Press(KeyCode.Escape);
        else if (closer == "station destroyed") UnityEngine.Object.Destroy(fire.gameObject);
        else if (closer == "player gone") UnityEngine.Object.Destroy(Me.gameObject);
        else Station<Fireplace>(f => f.m_fuelItem = wood).Interact(Me, false, false);
        Host.Frame(2);

        // A destroyed Unity object compares as false, so this checks that the first window is
        // gone.
        Assert.False(first);
        // Only the case that opens a second window leaves one selector object behind.
        Assert.Equal(closer == "another opened" ? 1 : 0, UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "CoreMaterialSelector"));
        Assert.Equal(closer == "another opened", CoreUiWindows.Active);
        Assert.Equal(5, Held(chest, wood));
    }

    [Fact]
    public void MissingTemplatesLeaveTheSelectorUnshownWithAnError()
    {
        Start();
        var wood = Item("Wood");
        Chest((wood, 5));
        var fire = Station<Fireplace>(f => f.m_fuelItem = wood);
        // Removing the recipe element prefab takes away a template the window is built from.
        InventoryGui.instance.m_recipeElementPrefab = null;

        fire.Interact(Me, false, false);

        Assert.Null(Selector);
        Assert.False(CoreUiWindows.Active);
        Assert.True(Me.TakeInput());
        Assert.Contains(World.Errors, l => l.Contains("material selector disabled"));
    }

    /// <summary>
    /// Returns, for each station kind, a call that uses the station without an item and a reader
    /// for its fuel or ammo level.
    /// </summary>
    private static (Func<bool> use, Func<float> level) Fuellable(string kind, ItemDrop fuel)
    {
        switch (kind)
        {
            case "smelter": var s = Station<Smelter>(x => { x.m_addFuelSwitch = Switch(x); x.m_fuelItem = fuel; }); return (() => s.m_addFuelSwitch.Interact(Me, false, false), s.GetFuel);
            case "cooking": var c = Station<CookingStation>(x => { x.m_addFuelSwitch = Switch(x); x.m_useFuel = true; x.m_fuelItem = fuel; }); return (() => c.m_addFuelSwitch.Interact(Me, false, false), c.GetFuel);
            case "shield": var g = Station<ShieldGenerator>(x => { x.m_addFuelSwitch = Switch(x); x.m_fuelItems.Add(fuel); }); return (() => g.m_addFuelSwitch.Interact(Me, false, false), g.GetFuel);
            case "fireplace": var f = Station<Fireplace>(x => x.m_fuelItem = fuel); return (() => f.Interact(Me, false, false), () => f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
            default: var t = Station<Turret>(x => x.m_allowedAmmo.Add(new() { m_ammo = fuel })); return (() => t.Interact(Me, false, false), () => t.GetAmmo());
        }
    }

    /// <summary>
    /// Writes the fuel into the fire's ZDO and returns the fire, so a case can set the fuel and
    /// interact in one expression.
    /// </summary>
    private static Fireplace Fill(Fireplace fire, float fuel) { fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); return fire; }

    /// <summary>The world of these tests: a listen host with the inventory screen, item prefabs, chests beside the player and stations.</summary>
    internal static class Scene
    {
        public static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Null when no window exists, which is what the closing tests check.
        /// </summary>
        public static Transform Selector => GameObject.Find("CoreMaterialSelector")?.transform;
        public static string Quantity => Selector.GetComponentInChildren<TMP_InputField>().text;

        /// <summary>
        /// InventoryGui is added after the world starts; the selector is built from its templates.
        /// </summary>
        public static void Start() { World.Start(); new GameObject("InventoryGui").AddComponent<InventoryGui>(); }

        public static ItemDrop Item(string prefab, int maxStack = 50, string name = null)
        {
            var item = new GameObject(prefab).AddComponent<ItemDrop>();
            // Names default to "$item_" plus the lower-case prefab name, which is also the name
            // Held counts by.
            item.m_itemData.m_shared.m_name = name ?? "$item_" + prefab.ToLowerInvariant();
            item.m_itemData.m_shared.m_maxStackSize = maxStack;
            return item;
        }

        public static void Give(Inventory inventory, ItemDrop item, int stack)
        {
            // Each stack is a clone, so giving the same item twice never shares one ItemData.
            var data = item.m_itemData.Clone();
            data.m_stack = stack;
            inventory.AddItem(data);
        }

        /// <summary>
        /// Counts by display name, so different prefabs that share a name are counted together.
        /// </summary>
        public static int Held(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);

        /// <summary>A chest three metres from the player.</summary>
        public static Inventory Chest(params (ItemDrop item, int stack)[] content)
        {
            var go = new GameObject("piece_chest");
            go.transform.position = new Vector3(3f, 0f, 0f);
            go.AddComponent<ZNetView>(); go.AddComponent<Piece>();
            var inventory = go.AddComponent<Container>().GetInventory();
            // Each content entry is given in order as its own stack.
            foreach (var (item, stack) in content) Give(inventory, item, stack);
            return inventory;
        }

        /// <summary>A station set up before its Awake, as a prefab would be.</summary>
        public static T Station<T>(Action<T> setup) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<T>();
            setup(station);
            go.SetActive(true);
            return station;
        }

        public static Switch Switch(Component station)
        {
            var go = new GameObject("switch");
            go.transform.SetParent(station.transform, false);
            return go.AddComponent<Switch>();
        }

        /// <summary>
        /// Finds the button by child name and invokes its click listeners directly, without a
        /// pointer event.
        /// </summary>
        public static void Click(string button) => Selector.Find(button).GetComponent<Button>().onClick.Invoke();
        public static string Count(string prefab) => Selector.Find("Material_" + prefab).GetComponentInChildren<TMP_Text>().text;

        public static void Type(string text)
        {
            var field = Selector.GetComponentInChildren<TMP_InputField>();
            // Deactivating the field ends the edit, which is when the tests see the typed text
            // clamped.
            field.ActivateInputField(); field.text = text; field.DeactivateInputField();
        }
    }
}
