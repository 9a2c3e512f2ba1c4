using System.Linq;
using AllaRio.CoreStorage;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>A listen host with the default storage policy, an object database, world keys,
/// items, recipes, chests along the x axis and the inventory screen.</summary>
internal static class Kit
{
    public static Player Me => Player.m_localPlayer;
    private static ObjectDB db;

    public static void Start()
    {
        World.Start();
        db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        StoragePolicy.ConfigureServer(false, 20, true, 20, true, 20);
    }
    public static ItemDrop Item(string name, Type type = Type.Material, int maxStack = 50)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_itemType = type; shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { new Sprite() };
        Localization.instance.m_translations["item_" + name.ToLowerInvariant()] = name;
        db.m_items.Add(drop.gameObject);
        return drop;
    }
    public static ItemDrop.ItemData Stack(ItemDrop item, int count, int quality = 1)
    {
        var data = item.m_itemData.Clone(); data.m_stack = count; data.m_quality = quality; data.m_dropPrefab = item.gameObject;
        return data;
    }
    public static Piece.Requirement[] Needs(params (ItemDrop item, int amount)[] needs) =>
        needs.Select(n => new Piece.Requirement { m_resItem = n.item, m_amount = n.amount }).ToArray();
    public static Recipe Recipe(ItemDrop result, params (ItemDrop, int)[] needs)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = result; recipe.m_resources = Needs(needs);
        db.m_recipes.Add(recipe);
        return recipe;
    }
    public static Container Chest(float x, params ItemDrop.ItemData[] items)
    {
        var go = new GameObject("Chest");
        go.transform.position = new Vector3(x, 0, 0);
        go.AddComponent<ZNetView>(); go.AddComponent<Piece>();
        var chest = go.AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }
    public static int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);
    public static int Count(Container chest, ItemDrop item) => Count(chest.GetInventory(), item);
    public static int Count(ItemDrop item) => Count(Me.GetInventory(), item);
    /// <summary>Fills every cell of the player's inventory.</summary>
    public static void FillInventory() => Me.GetInventory().AddItem(Stack(Item("Stone", maxStack: 1), 32));

    public static InventoryGui OpenInventory()
    {
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(null);
        Host.Frame();
        return gui;
    }
    public static string Amount(InventoryGui gui, int requirement) =>
        gui.m_recipeRequirementList[requirement].transform.Find("res_amount").GetComponent<TMP_Text>().text;
    public static void Select(InventoryGui gui, Recipe recipe)
    {
        gui.m_availableRecipes.Find(e => e.Recipe == recipe).InterfaceElement.GetComponent<Button>().onClick.Invoke();
        Host.Frame();
    }
    /// <summary>Clicks the craft button and lets the craft timer run out.</summary>
    public static void Craft(InventoryGui gui) { gui.m_craftButton.onClick.Invoke(); Host.Seconds(1); }
}

public class CraftFromContainersTests
{
    [Fact]
    public void CraftingTakesWhatTheInventoryLacksFromTheNearestChestsFirst()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        var recipe = Kit.Recipe(club, (wood, 10));
        var far = Kit.Chest(15, Kit.Stack(wood, 10)); var near = Kit.Chest(3, Kit.Stack(wood, 6));
        Kit.Me.GetInventory().AddItem(Kit.Stack(wood, 2));
        var gui = Kit.OpenInventory();

        Assert.Equal("18/10", Kit.Amount(gui, 0));
        Assert.True(Kit.Me.HaveRequirementItems(recipe, false, 1));
        Assert.False(Kit.Me.HaveRequirementItems(recipe, false, 1, 2));
        Kit.Craft(gui);

        Assert.Equal(1, Kit.Count(club));
        Assert.Equal((0, 0, 8), (Kit.Count(wood), Kit.Count(near, wood), Kit.Count(far, wood)));
        Assert.Equal("8/10", Kit.Amount(gui, 0));
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void WithNoRoomForTheChestMaterialsNothingMovesAndNothingIsCrafted()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        Kit.Recipe(club, (wood, 10));
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        Kit.FillInventory();
        var gui = Kit.OpenInventory();

        Kit.Craft(gui);

        Assert.Equal((0, 10), (Kit.Count(club), Kit.Count(chest, wood)));
        Assert.Contains(Kit.Me.m_messages, m => m.Contains("libérez de la place"));
    }

    [Theory]
    [InlineData("policy off")]
    [InlineData("no-cost cheat")]
    [InlineData("no-craft-cost key")]
    public void WithoutStorageCraftingOrWithFreeCraftingVanillaRunsUntouched(string condition)
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        Kit.Recipe(club, (wood, 10));
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        if (condition == "policy off") StoragePolicy.ConfigureServer(false, 20, false, 20, true, 20);
        if (condition == "no-cost cheat") Kit.Me.SetNoPlacementCost(true);
        if (condition == "no-craft-cost key") ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        var gui = Kit.OpenInventory();

        Kit.Craft(gui);

        Assert.Equal(10, Kit.Count(chest, wood));
        Assert.Equal(condition == "policy off" ? 0 : 1, Kit.Count(club));
        Assert.Equal(condition == "policy off" ? "0/10" : "10/10", Kit.Amount(gui, 0));
    }

    [Fact]
    public void PressWithIngredientsInARemoteChestAsksForItAndIsSwallowedUntilItIsOwned()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        Kit.Recipe(club, (wood, 10));
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        var zdo = chest.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(99);
        var gui = Kit.OpenInventory();
        int Notices() => Kit.Me.m_messages.Count(m => m.Contains("relancez la fabrication"));

        gui.m_craftButton.onClick.Invoke();
        Assert.True(VanillaContainerSync.Busy);
        gui.m_craftButton.onClick.Invoke();
        Assert.True(gui.m_craftTimer < 0);
        Assert.Equal(1, Notices());
        Host.Seconds(1.1f);
        gui.m_craftButton.onClick.Invoke();
        Assert.Equal(2, Notices());

        zdo.SetOwner(ZNet.LocalUID);
        Kit.Craft(gui);
        Assert.Equal((1, 0), (Kit.Count(club), Kit.Count(chest, wood)));
    }

    [Fact]
    public void SingleIngredientRecipeIsOfferedTheFirstStoredQualityThatCoversTheWholeAmount()
    {
        Kit.Start();
        var meat = Kit.Item("Meat"); var stew = Kit.Item("Stew");
        meat.m_itemData.m_shared.m_maxQuality = 3;
        var recipe = Kit.Recipe(stew, (meat, 2));
        recipe.m_requireOnlyOneIngredient = true; recipe.m_amount = 3; recipe.m_resources[0].m_extraAmountOnlyOneIngredient = 1;
        var chest = Kit.Chest(3, Kit.Stack(meat, 3, 1), Kit.Stack(meat, 6, 2), Kit.Stack(meat, 9, 3));

        var offered = Kit.Me.GetFirstRequiredItem(Kit.Me.GetInventory(), recipe, 1, out int amount, out int extra, 2);
        Assert.True(chest.GetInventory().ContainsItem(offered));
        Assert.Equal((2, 4, 1), (offered.m_quality, amount, extra));
        // No single quality holds 12: no item, no need, and the yield times the multiplier.
        Assert.Equal(18, recipe.GetAmount(1, out int need, out ItemDrop.ItemData single, 6));
        Assert.Equal((0, null), (need, single));

        Kit.Me.GetInventory().AddItem(Kit.Stack(meat, 4, 1));
        Assert.Same(Kit.Me.GetInventory().GetItemAt(0, 0), Kit.Me.GetFirstRequiredItem(Kit.Me.GetInventory(), recipe, 1, out _, out _, 2));
    }
}
