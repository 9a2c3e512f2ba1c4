/*
 * Tests crafting that draws ingredients from chests near the player. It checks how the requirement
 * amount counts them, which chests give first, when vanilla rules are left alone, how chests owned
 * by another peer are requested and how single-ingredient recipes pick a quality. Kit sets up the
 * scene that the build and craft tests share: a world, an ObjectDB that the item and recipe
 * helpers register into, a ZoneSystem for global keys, chests placed along x and the inventory
 * screen. Craft presses the button and then advances time so the craft completes.
 */
using System.Linq;
using AllaRio.CoreStorage;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

/// <summary>A listen host with the default storage policy, an object database, world keys, items,
/// recipes, chests along the x axis (the player stands at 0) and the inventory screen.</summary>
internal static class Kit
{
    /// <summary>
    /// Follows Player.m_localPlayer, so it changes when a test replaces the local player.
    /// </summary>
    public static Player Me => Player.m_localPlayer;
    private static ObjectDB db;

    public static void Start()
    {
        World.Start();
        // Every item and recipe made below is added to this ObjectDB, and the ZoneSystem lets
        // global keys such as NoCraftCost be set.
        db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
    }
    public static ItemDrop Item(string name, Type type = Type.Material, int maxStack = 50)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        // Item names use the $item_ prefix with a matching translation, so the UI shows the bare
        // name.
        shared.m_name = "$item_" + name; shared.m_itemType = type; shared.m_maxStackSize = maxStack; shared.m_icons = new[] { new Sprite() };
        Localization.instance.m_translations["item_" + name] = name;
        db.m_items.Add(drop.gameObject);
        return drop;
    }
    public static ItemDrop.ItemData Stack(ItemDrop item, int count, int quality = 1)
    {
        // Each call works on a Clone of the prefab's item data, with the count and quality set on
        // it.
        var data = item.m_itemData.Clone(); data.m_stack = count; data.m_quality = quality; return data;
    }
    public static Piece.Requirement[] Needs((ItemDrop item, int amount)[] needs) =>
        needs.Select(n => new Piece.Requirement { m_resItem = n.item, m_amount = n.amount }).ToArray();
    public static Recipe Recipe(ItemDrop result, params (ItemDrop, int)[] needs)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = result; recipe.m_resources = Needs(needs); db.m_recipes.Add(recipe); return recipe;
    }
    /// <summary>Wood, and clubs made of that much wood.</summary>
    public static (ItemDrop wood, ItemDrop club, Recipe clubs) Clubs(int cost)
    {
        var wood = Item("Wood"); var club = Item("Club", Type.OneHandedWeapon, 1);
        return (wood, club, Recipe(club, (wood, cost)));
    }
    public static Container Chest(float x, params ItemDrop.ItemData[] items)
    {
        var go = new GameObject("Chest");
        go.transform.position = new Vector3(x, 0, 0);
        // The ZNetView gives each chest a ZDO whose owner tests can set.
        go.AddComponent<ZNetView>(); go.AddComponent<Piece>();
        var chest = go.AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }
    public static int Count(ItemDrop item, Container chest = null) =>
        (chest ? chest.GetInventory() : Me.GetInventory()).CountItems(item.m_itemData.m_shared.m_name);
    public static void Give(ItemDrop item, int count) => Me.GetInventory().AddItem(Stack(item, count));
    public static InventoryGui Open()
    {
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(null); Host.Frame(); return gui;
    }
    /// <summary>Clicks the craft button and lets the craft timer run out.</summary>
    public static void Craft(InventoryGui gui) { gui.m_craftButton.onClick.Invoke(); Host.Seconds(1); }
}

public class CraftFromContainersTests
{
    private static string Amount(InventoryGui gui) => gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>().text;

    [Fact]
    public void CraftingTakesWhatTheInventoryLacksFromTheNearestChestsFirst()
    {
        Kit.Start();
        var (wood, club, clubs) = Kit.Clubs(10);
        var far = Kit.Chest(15, Kit.Stack(wood, 10)); var near = Kit.Chest(3, Kit.Stack(wood, 6));
        Kit.Give(wood, 2);
        var gui = Kit.Open();

        // The 2 in the inventory, 6 in the chest at x=3 and 10 in the chest at x=15 give 18 of the
        // 10 wood needed.
        Assert.Equal("18/10", Amount(gui));
        Assert.True(Kit.Me.HaveRequirementItems(clubs, false, 1));
        Assert.False(Kit.Me.HaveRequirementItems(clubs, false, 1, 2));
        Kit.Craft(gui);

        // The inventory gives its 2 first, the near chest its 6 and the far chest the last 2,
        // which leaves the far chest with 8.
        Assert.Equal((1, 0, 0, 8), (Kit.Count(club), Kit.Count(wood), Kit.Count(wood, near), Kit.Count(wood, far)));
        Assert.Empty(World.Errors);
    }

    [Theory]
    [InlineData("policy off")]
    [InlineData("no-cost cheat")]
    [InlineData("no-craft-cost key")]
    public void WithoutStorageCraftingOrWithFreeCraftingVanillaRunsUntouched(string condition)
    {
        Kit.Start();
        var (wood, club, _) = Kit.Clubs(10);
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        if (condition == "policy off") StoragePolicy.ConfigureServer(false, 20, false, 20, true, 20);
        if (condition == "no-cost cheat") Kit.Me.SetNoPlacementCost(true);
        if (condition == "no-craft-cost key") ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        var gui = Kit.Open();

        Kit.Craft(gui);

        bool off = condition == "policy off";
        // With the policy off, the chest is not counted: 0/10 and no club. With free crafting, a
        // club is made, the chest keeps its 10 and the amount shows 10/10.
        Assert.Equal((off ? 0 : 1, 10, off ? "0/10" : "10/10"), (Kit.Count(club), Kit.Count(wood, chest), Amount(gui)));
    }

    [Fact]
    public void PressWithIngredientsInARemoteChestAsksForItAndIsSwallowedUntilItIsOwned()
    {
        Kit.Start();
        var (wood, club, _) = Kit.Clubs(10);
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        var zdo = chest.GetComponent<ZNetView>().GetZDO();
        // Owner 99 is not the local peer, so the chest has to be requested before its wood can be
        // used.
        zdo.SetOwner(99);
        var gui = Kit.Open();
        int Notices() => Kit.Me.m_messages.Count(m => m.Contains("relancez la fabrication"));

        gui.OnCraftPressed();
        Assert.True(VanillaContainerSync.Busy);
        gui.OnCraftPressed();
        // A second press while the request is pending is swallowed: there is still one notice, and
        // the craft timer is not started (-1).
        Assert.Equal((1, -1f), (Notices(), gui.m_craftTimer));
        Host.Seconds(1.1f);
        gui.OnCraftPressed();
        // After 1.1 s, a new press gives the notice again.
        Assert.Equal(2, Notices());

        // Once the local peer owns the chest, the craft runs and takes all 10 wood.
        zdo.SetOwner(ZNet.LocalUID);
        Kit.Craft(gui);
        Assert.Equal((1, 0), (Kit.Count(club), Kit.Count(wood, chest)));
    }

    [Fact]
    public void ARemoteChestThatNeverAnswersIsAskedAgainOnlyAfterItsCooldown()
    {
        Kit.Start();
        var (wood, _, _) = Kit.Clubs(10);
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(99);
        var gui = Kit.Open();

        gui.OnCraftPressed();
        Host.Seconds(4f);
        // After 4 s with no answer, the chest is no longer busy, and two stack requests have gone
        // out.
        Assert.Equal((false, 2), (VanillaContainerSync.Busy, chest.m_stackRequests));
        gui.OnCraftPressed();
        // A press straight away sends nothing new. Only after another 4 s does a press ask again,
        // which makes 3 requests.
        Assert.Equal((false, 2), (VanillaContainerSync.Busy, chest.m_stackRequests));
        Host.Seconds(4f);
        gui.OnCraftPressed();
        Assert.Equal((true, 3), (VanillaContainerSync.Busy, chest.m_stackRequests));
    }

    [Fact]
    public void SingleIngredientRecipeIsOfferedTheFirstStoredQualityThatCoversTheWholeAmount()
    {
        Kit.Start();
        var meat = Kit.Item("Meat");
        meat.m_itemData.m_shared.m_maxQuality = 3;
        var stew = Kit.Recipe(Kit.Item("Stew"), (meat, 2));
        stew.m_requireOnlyOneIngredient = true; stew.m_amount = 3; stew.m_resources[0].m_extraAmountOnlyOneIngredient = 1;
        // Qualities 1, 2 and 3 hold 3, 6 and 9 meat.
        var chest = Kit.Chest(3, Kit.Stack(meat, 3, 1), Kit.Stack(meat, 6, 2), Kit.Stack(meat, 9, 3));
        var inventory = Kit.Me.GetInventory();

        // With the last argument 2, the need is 2 × 2 = 4. Quality 1's 3 fall short, so the
        // quality 2 stack of 6 is the first to cover it, with 1 extra.
        var offered = Kit.Me.GetFirstRequiredItem(inventory, stew, 1, out int amount, out int extra, 2);
        Assert.True(chest.GetInventory().ContainsItem(offered));
        Assert.Equal((2, 4, 1), (offered.m_quality, amount, extra));
        // No single quality holds 12: no item, no need, and the yield times the multiplier.
        Assert.Equal((18, 0, null), (stew.GetAmount(1, out int need, out ItemDrop.ItemData single, 6), need, single));
        Kit.Give(meat, 4);
        // Four meat given to the player now cover the need of 4, and the inventory stack is
        // offered ahead of the chest's stacks.
        Assert.Same(inventory.GetItemAt(0, 0), Kit.Me.GetFirstRequiredItem(inventory, stew, 1, out _, out _, 2));
    }
}
