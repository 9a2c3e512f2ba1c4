/*
 * Tests the crafting panel added to the inventory screen. The panel has a strip of category
 * filters with a search field, a four-column icon grid for recipes, and a quantity control with
 * plus, minus, max and a typed field that sets the multi-craft amount. Controls are found by
 * object name anywhere in the scene, inactive ones included, and one frame is run after each
 * click. The last test builds an inventory screen without its recipe template to check that the
 * panel then leaves the vanilla layout alone.
 */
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
    /// <summary>
    /// Searches inactive objects too, so a hidden control can still be found and its activeSelf
    /// checked.
    /// </summary>
    private static GameObject Control(string name) => Object.FindObjectsOfType<GameObject>(true).FirstOrDefault(g => g.name == name);
    private static void Click(string name) { Control(name).GetComponent<Button>().onClick.Invoke(); Host.Frame(); }
    private static Recipe[] Listed(InventoryGui gui) => gui.m_availableRecipes.Select(e => e.Recipe).ToArray();
    private static void Select(InventoryGui gui, Recipe recipe)
    {
        gui.m_availableRecipes.Find(e => e.Recipe == recipe).InterfaceElement.GetComponent<Button>().onClick.Invoke(); Host.Frame();
        Assert.Same(recipe, gui.m_selectedRecipe.Recipe);
    }

    [Fact]
    public void CategoryAndQuantityPickFromTheIconGridWhatIsCraftedUntilThePanelIsSwitchedOff()
    {
        Kit.Start();
        var (wood, club, clubs) = Kit.Clubs(2);
        Kit.Recipe(Kit.Item("Arrow", Type.Ammo), (wood, 1));
        var chest = Kit.Chest(3, Kit.Stack(wood, 10));
        var gui = Kit.Open();

        Click("CoreFilter1");
        Assert.Equal(new[] { clubs }, Listed(gui));
        var grid = gui.m_recipeListRoot.GetComponent<GridLayoutGroup>();
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 4), (grid.constraint, grid.constraintCount));
        Assert.Equal("ValheimCoreRecipeScrollbar", gui.m_recipeListRoot.parent.GetComponent<ScrollRect>().verticalScrollbar.name);
        // Pressing plus twice from 1 sets 3 clubs, and at 2 wood each the chest's 10 drop to 4.
        Click("CorePlus"); Click("CorePlus");
        Kit.Craft(gui);
        Assert.Equal((3, 4), (Kit.Count(club), Kit.Count(wood, chest)));
        Assert.Empty(World.Errors);

        // With the module switched off and the screen reopened, the added controls are hidden, the
        // amount is back to 1 and both recipes are listed again.
        CraftingModule.Enabled.Value = false;
        gui.Hide(); gui.Show(null);
        Assert.Equal((false, false), (Control("ValheimCoreCraftControls").activeSelf, Control("CoreQuantity").activeSelf));
        Assert.Equal((1, false, 2), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting, Listed(gui).Length));
    }

    [Fact]
    public void StripShowsElevenCategoriesWithObjectDbIconsAndFiltersWithSearch()
    {
        Kit.Start();
        var (wood, _, _) = Kit.Clubs(1);
        var mace = Kit.Item("MaceSilver", Type.OneHandedWeapon, 1); var arrow = Kit.Item("Arrow", Type.Ammo);
        var maces = Kit.Recipe(mace, (wood, 2)); var arrows = Kit.Recipe(arrow, (wood, 1));
        var gui = Kit.Open();
        Sprite Icon(int i) => Control("CoreFilter" + i).transform.Find("CategoryIcon").GetComponent<Image>().sprite;

        // The eleven filters carry as tooltips every label from ItemCatalog.Labels except the
        // first.
        Assert.Equal(ItemCatalog.Labels.Skip(1), Enumerable.Range(0, 11).Select(i => Control("CoreFilter" + i).GetComponent<UITooltip>().m_topic));
        Assert.Equal((arrow.m_itemData.GetIcon(), mace.m_itemData.GetIcon(), wood.m_itemData.GetIcon()), (Icon(0), Icon(1), Icon(4)));
        Click("CoreFilter0");
        Assert.Equal(new[] { arrows }, Listed(gui));
        // Clicking the same filter again clears it, which brings back all three recipes.
        Click("CoreFilter0");
        Assert.Equal(3, Listed(gui).Length);
        // The search ignores case, so "aCE" matches only MaceSilver.
        Control("Search").GetComponent<TMP_InputField>().text = "aCE";
        Assert.Equal(new[] { maces }, Listed(gui));
    }

    [Fact]
    public void QuantityStepsByOneOrTenWithShiftAndStaysWithinWhatInventoryAndStorageAllow()
    {
        Kit.Start();
        var (wood, _, _) = Kit.Clubs(2);
        Kit.Chest(3, Kit.Stack(wood, 20));
        Kit.Give(wood, 5);
        var gui = Kit.Open();
        var field = Control("CoreQuantityInput").GetComponent<TMP_InputField>();
        int Enter(string text) { field.ActivateInputField(); field.text = text; field.DeactivateInputField(); return gui.m_multiCraftAmount; }

        Click("CorePlus");
        // Holding shift makes plus add 10, so 2 becomes 12. Shift-minus takes it back to 2, and a
        // plain minus then gives 1.
        Host.Hold(KeyCode.LeftShift); Host.Frame();
        Click("CorePlus");
        Assert.Equal(12, gui.m_multiCraftAmount);
        Click("CoreMinus");
        Host.Release(KeyCode.LeftShift); Host.Frame();
        Click("CoreMinus");
        Assert.Equal((1, false), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting));
        // Typed values set the amount. Text that is not a number falls back to 1 and rewrites the
        // field. 99 is capped at 12, since 5 + 20 wood at 2 per club make 12 clubs.
        Assert.Equal((7, 1, "1", 12), (Enter("7"), Enter("x"), field.text, Enter("99")));
        // With storage no longer counted, Max uses only the 5 wood in the inventory, which gives 2
        // clubs.
        StoragePolicy.ConfigureServer(false, 20, false, 20, true, 20);
        Click("CoreMax");
        Assert.Equal(2, gui.m_multiCraftAmount);
        Kit.Me.SetNoPlacementCost(true);
        Click("CoreMax");
        Assert.Equal(1000, gui.m_multiCraftAmount);
    }

    [Fact]
    public void QuantityIsFrozenWhileCraftingOneForAnUpgradeAndResetForANewRecipe()
    {
        Kit.Start();
        var (wood, club, clubs) = Kit.Clubs(1);
        var arrows = Kit.Recipe(Kit.Item("Arrow", Type.Ammo), (wood, 1));
        Kit.Chest(3, Kit.Stack(wood, 20));
        var gui = Kit.Open();

        Click("CorePlus");
        gui.OnCraftPressed();
        // A plus pressed while the craft runs does not change the amount: the craft yields 2 clubs
        // and the amount stays 2.
        Click("CorePlus");
        Host.Seconds(1);
        Assert.Equal((2, 2), (Kit.Count(club), gui.m_multiCraftAmount));
        Select(gui, arrows);
        Assert.Equal(1, gui.m_multiCraftAmount);
        Select(gui, clubs);
        Click("CorePlus");
        // A selected entry that carries an item is an upgrade, for which the amount drops to 1 and
        // touch multi-crafting is cleared.
        gui.m_selectedRecipe = new InventoryGui.RecipeEntry { Recipe = clubs, ItemData = Kit.Me.GetInventory().GetItemAt(0, 0) };
        Host.Frame();
        Assert.Equal((1, false), (gui.m_multiCraftAmount, gui.m_touchMultiCrafting));
    }

    [Fact]
    public void WithoutTheRecipeListTemplateTheVanillaPanelStaysAndAnErrorIsLogged()
    {
        Kit.Start();
        Kit.Clubs(1);
        var go = new GameObject("InventoryGui"); go.SetActive(false);
        var gui = go.AddComponent<InventoryGui>();
        gui.m_crafting = (RectTransform)new GameObject("Crafting", typeof(RectTransform)).transform;
        gui.m_crafting.SetParent(go.transform, false);
        gui.m_recipeListRoot = (RectTransform)new GameObject("List", typeof(RectTransform)).transform;
        gui.m_recipeListRoot.SetParent(gui.m_crafting, false);
        go.SetActive(true);
        gui.Show(null); Host.Frame();

        // Without the template, the panel logs an error, adds no controls and leaves the list and
        // its layout as vanilla.
        Assert.Contains(World.Errors, l => l.Contains("crafting UI disabled"));
        Assert.True(!Control("ValheimCoreCraftControls") && !Control("CoreQuantity"));
        Assert.Single(Listed(gui));
        Assert.Null(gui.m_recipeListRoot.GetComponent<GridLayoutGroup>());
    }
}
