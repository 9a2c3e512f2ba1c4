using System.Linq;
using AllaRio.CoreCrafting;
using AllaRio.CoreInventory;
using AllaRio.CoreStorage;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimCore.Tests;

public class CraftPanelTests
{
    private static Transform Control(InventoryGui gui, string name) =>
        Object.FindObjectsOfType<GameObject>(true).FirstOrDefault(g => g.name == name)?.transform;
    private static void Click(InventoryGui gui, string name) { Control(gui, name).GetComponent<Button>().onClick.Invoke(); Host.Frame(); }
    private static Recipe[] Listed(InventoryGui gui) => gui.m_availableRecipes.Select(e => e.Recipe).ToArray();

    [Fact]
    public void CategoryAndQuantityPickWhatTheIconGridOffersAndCrafts()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        var clubs = Kit.Recipe(club, (wood, 2)); Kit.Recipe(Kit.Item("Arrow", Type.Ammo), (wood, 1));
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        var gui = Kit.OpenInventory();

        Click(gui, "CoreFilter1");
        Assert.Equal(new[] { clubs }, Listed(gui));
        var grid = gui.m_recipeListRoot.GetComponent<GridLayoutGroup>();
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 4), (grid.constraint, grid.constraintCount));
        Assert.Equal("ValheimCoreRecipeScrollbar", gui.m_recipeListRoot.parent.GetComponent<ScrollRect>().verticalScrollbar.name);
        Click(gui, "CorePlus"); Click(gui, "CorePlus");
        Assert.Equal((3, true), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting));
        Kit.Craft(gui);

        Assert.Equal((3, 4), (Kit.Count(club), Kit.Count(chest, wood)));
    }

    [Fact]
    public void StripShowsElevenCategoriesWithObjectDbIconsAndFiltersWithSearch()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        var mace = Kit.Item("MaceSilver", Type.OneHandedWeapon, 1); var arrow = Kit.Item("Arrow", Type.Ammo);
        Kit.Recipe(club, (wood, 1)); var maces = Kit.Recipe(mace, (wood, 2)); var arrows = Kit.Recipe(arrow, (wood, 1));
        var gui = Kit.OpenInventory();
        Sprite Icon(int i) => Control(gui, "CoreFilter" + i).Find("CategoryIcon").GetComponent<Image>().sprite;

        Assert.Equal(ItemCatalog.Labels.Skip(1), Enumerable.Range(0, 11).Select(i => Control(gui, "CoreFilter" + i).GetComponent<UITooltip>().m_topic));
        Assert.Equal((arrow.m_itemData.GetIcon(), mace.m_itemData.GetIcon(), wood.m_itemData.GetIcon()), (Icon(0), Icon(1), Icon(4)));
        Click(gui, "CoreFilter0");
        Assert.Equal(new[] { arrows }, Listed(gui));
        Click(gui, "CoreFilter0");
        Assert.Equal(3, Listed(gui).Length);
        Control(gui, "Search").GetComponent<TMP_InputField>().text = "aCE";
        Assert.Equal(new[] { maces }, Listed(gui));
        Click(gui, "CoreFilter0");
        Assert.Empty(Listed(gui));
    }

    [Fact]
    public void QuantityStepsByOneOrTenWithShiftAndStaysWithinWhatInventoryAndStorageAllow()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        Kit.Recipe(Kit.Item("Club", Type.OneHandedWeapon, 1), (wood, 2));
        Kit.Chest(3, Kit.Stack(wood, 20));
        Kit.Me.GetInventory().AddItem(Kit.Stack(wood, 5));
        var gui = Kit.OpenInventory();
        var field = Control(gui, "CoreQuantityInput").GetComponent<TMP_InputField>();
        void Enter(string text) { field.ActivateInputField(); field.text = text; field.DeactivateInputField(); Host.Frame(); }

        Click(gui, "CorePlus");
        Host.Hold(KeyCode.LeftShift); Host.Frame();
        Click(gui, "CorePlus");
        Assert.Equal(12, gui.m_multiCraftAmount);
        Click(gui, "CoreMinus");
        Host.Release(KeyCode.LeftShift); Host.Frame();
        Click(gui, "CoreMinus");
        Assert.Equal((1, false), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting));
        Enter("7");
        Assert.Equal(7, gui.m_multiCraftAmount);
        Enter("x");
        Assert.Equal((1, "1"), (gui.m_multiCraftAmount, field.text));
        Enter("99");
        Assert.Equal(12, gui.m_multiCraftAmount);
        StoragePolicy.ConfigureServer(false, 20, false, 20, true, 20);
        Click(gui, "CoreMax");
        Assert.Equal(2, gui.m_multiCraftAmount);
        Kit.Me.SetNoPlacementCost(true);
        Click(gui, "CoreMax");
        Assert.Equal(1000, gui.m_multiCraftAmount);
    }

    [Fact]
    public void QuantityIsFrozenWhileCraftingOneForAnUpgradeAndResetForANewRecipe()
    {
        Kit.Start();
        var wood = Kit.Item("Wood"); var club = Kit.Item("Club", Type.OneHandedWeapon, 1);
        var clubs = Kit.Recipe(club, (wood, 1)); var arrows = Kit.Recipe(Kit.Item("Arrow", Type.Ammo), (wood, 1));
        Kit.Chest(3, Kit.Stack(wood, 20));
        var gui = Kit.OpenInventory();

        Click(gui, "CorePlus");
        gui.m_craftButton.onClick.Invoke();
        Click(gui, "CorePlus");
        Assert.Equal(2, gui.m_multiCraftAmount);
        Host.Seconds(1);
        Assert.Equal(2, Kit.Count(club));
        Click(gui, "CorePlus");
        Kit.Select(gui, arrows);
        Assert.Equal(1, gui.m_multiCraftAmount);
        Kit.Select(gui, clubs);
        Click(gui, "CorePlus");
        gui.m_selectedRecipe = new InventoryGui.RecipeEntry { Recipe = clubs, ItemData = Kit.Me.GetInventory().GetItemAt(0, 0) };
        Host.Frame();
        Assert.Equal((1, false), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting));
    }

    [Fact]
    public void TurningTheEnhancedPanelOffHidesItsControlsAndRestoresTheBatchAmount()
    {
        Kit.Start();
        var wood = Kit.Item("Wood");
        Kit.Recipe(Kit.Item("Club", Type.OneHandedWeapon, 1), (wood, 1)); Kit.Recipe(Kit.Item("Arrow", Type.Ammo), (wood, 1));
        Kit.Chest(3, Kit.Stack(wood, 20));
        var gui = Kit.OpenInventory();
        Click(gui, "CoreFilter0"); Click(gui, "CorePlus");

        CraftingModule.Enabled.Value = false;
        gui.Hide(); gui.Show(null);

        Assert.False(Control(gui, "ValheimCoreCraftControls").gameObject.activeSelf);
        Assert.False(Control(gui, "CoreQuantity").gameObject.activeSelf);
        Assert.Equal((1, false, 2), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting, Listed(gui).Length));
    }

    [Fact]
    public void WithoutTheRecipeListTemplateTheVanillaPanelStaysAndAnErrorIsLogged()
    {
        Kit.Start();
        Kit.Recipe(Kit.Item("Club", Type.OneHandedWeapon, 1), (Kit.Item("Wood"), 1));
        var go = new GameObject("InventoryGui"); go.SetActive(false);
        var gui = go.AddComponent<InventoryGui>();
        gui.m_crafting = (RectTransform)new GameObject("Crafting", typeof(RectTransform)).transform;
        gui.m_crafting.SetParent(go.transform, false);
        gui.m_recipeListRoot = (RectTransform)new GameObject("List", typeof(RectTransform)).transform;
        gui.m_recipeListRoot.SetParent(gui.m_crafting, false);
        go.SetActive(true);
        gui.Show(null); Host.Frame();

        Assert.Contains(World.Errors, l => l.Contains("crafting UI disabled"));
        Assert.Null(Control(gui, "ValheimCoreCraftControls"));
        Assert.Null(Control(gui, "CoreQuantity"));
        Assert.Single(Listed(gui));
        Assert.Null(gui.m_recipeListRoot.GetComponent<GridLayoutGroup>());
    }
}
