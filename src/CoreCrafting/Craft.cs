/*
 * Adds crafting controls to the inventory crafting panel: a search and category strip above the
 * recipe list, a quantity row (minus, number field, plus, max) above the craft button, and a
 * cloned scrollbar, and it turns the recipe list into a four-column icon grid. The Harmony patches
 * below connect it to the game. The InventoryGui Awake postfix builds one CraftControls, which the
 * other patches reach through Current once Ready is set. UpdateRecipeList is filtered before it
 * runs and laid out after, and UpdateRecipe ticks the quantity limits. Other patches let
 * requirement checks, ingredient previews and crafting use nearby containers when the storage
 * policy allows it, and they hold back a craft while container data is synchronizing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AllaRio.CoreInventory;
using AllaRio.CoreStorage;

namespace AllaRio.CoreCrafting;

public sealed class CraftControls : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. OnDestroy clears it only while it still points to this instance, so a later
    /// instance is not cleared when an older one is destroyed. Patches also check Ready before they
    /// use it.
    /// </summary>
    internal static CraftControls Current;
    internal InventoryGui Gui;
    internal string Search = "";
    internal ItemCategory Category;
    /// <summary>
    /// Kept within 1 and max(1, max) by SetQuantity and UpdateMax, and forced to 1 while an upgrade
    /// item is selected.
    /// </summary>
    internal int Quantity = 1;
    internal bool Ready { get; private set; }
    internal Scrollbar RecipeScrollbar { get; private set; }
    /// <summary>
    /// Fixed at 100 in Build. The attach patch lowers the top of the recipe list by this amount.
    /// </summary>
    internal float ControlsHeight { get; private set; }

    private TMP_InputField quantityInput;
    private RectTransform quantityRow;
    /// <summary>
    /// The value last written to the input field. -1 makes the next ApplyQuantity write the text
    /// again.
    /// </summary>
    private int lastQuantity = -1;
    /// <summary>
    /// The GUI's multi-craft amount before Build. It is restored in Cleanup and whenever the
    /// controls are disabled.
    /// </summary>
    private int originalMultiAmount;
    private bool lastNoCost;
    /// <summary>
    /// Holds the original position and size of each rect that Shift moved, so Cleanup can put them
    /// back.
    /// </summary>
    private readonly List<LayoutState> shifted = new();
    private NativeFilterStrip filterStrip;

    private void Awake()
    {
        Current = this;
        // These static events reach the instance until OnDestroy removes the same handlers. Any of
        // them makes the next tick recompute the maximum.
        InventoryAccess.InventoryChanged += MarkDirty;
        StorageRegistry.Changed += MarkDirty;
        StoragePolicy.Changed += MarkDirty;
    }

    private void OnDestroy()
    {
        Cleanup();
        if (Current == this)
            Current = null;
        InventoryAccess.InventoryChanged -= MarkDirty;
        StorageRegistry.Changed -= MarkDirty;
        StoragePolicy.Changed -= MarkDirty;
    }

    /// <summary>
    /// Enabling marks the state dirty, so the next TickUi or Max press recomputes the limit.
    /// </summary>
    private void OnEnable() => dirty = true;
    private void MarkDirty() => dirty = true;

    internal void Build(InventoryGui gui, RectTransform recipes)
    {
        // Build throws instead of returning quietly. The attach patch catches the exception,
        // restores the recipe list and calls Cleanup.
        if (!gui || !gui.m_craftButton || !gui.m_recipeName || !gui.m_recipeElementPrefab)
            throw new InvalidOperationException("Vanilla crafting templates unavailable.");
        Gui = gui;
        originalMultiAmount = gui.m_multiCraftAmount;
        var root = (RectTransform)transform;
        ControlsHeight = 100;
        // Canvases and the parent layout are rebuilt first so that the rects read below report
        // their current sizes.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)root.parent);
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        root.pivot = new Vector2(0.5f, 1);
        root.sizeDelta = new Vector2(recipes.rect.width, ControlsHeight);
        // With a top-centre pivot, the controls hang down from the top-centre of the recipe rect.
        // The attach patch then lowers the list by ControlsHeight beneath them.
        root.position = recipes.TransformPoint(new Vector3(recipes.rect.center.x, recipes.rect.yMax));
        // If the root is 80 wide or less, the width falls back to the recipe width, with a minimum
        // of 140.
        float width = root.rect.width > 80 ? root.rect.width : Mathf.Max(140, recipes.rect.width);
        TMP_InputField vanilla = null;
        // Takes the first input field, active or not, whose name contains "search" or "filter" in
        // any case. If none matches, vanilla stays null.
        foreach (var field in root.parent.GetComponentsInChildren<TMP_InputField>(true))
        {
            string low = field.name.ToLowerInvariant();
            if (low.Contains("search") || low.Contains("filter"))
            {
                vanilla = field;
                break;
            }
        }

        // Label 0 is left out, so strip index i stands for category i + 1. For example, strip
        // index 2 gives category value 3, and a selection below zero means All.
        var labels = new string[ItemCatalog.Labels.Length - 1];
        Array.Copy(ItemCatalog.Labels, 1, labels, 0, labels.Length);
        filterStrip = gameObject.AddComponent<NativeFilterStrip>();
        filterStrip.Build(gui, width, labels, index => ItemCatalog.Icon((ItemCategory)(index + 1)),
            (text, selected) =>
            {
                Search = text;
                Category = selected < 0 ? ItemCategory.All : (ItemCategory)(selected + 1);
                Refresh();
            }, vanilla, 6, 6);

        // The row is parented beside the craft button rather than under this object, so SetEnabled
        // and Cleanup handle it separately.
        var quantityObject = new GameObject("CoreQuantity", typeof(RectTransform));
        quantityObject.transform.SetParent(gui.m_craftButton.transform.parent, false);
        quantityRow = (RectTransform)quantityObject.transform;
        quantityRow.anchorMin = quantityRow.anchorMax = new Vector2(0.5f, 0.5f);
        quantityRow.pivot = new Vector2(0.5f, 0.5f);
        quantityRow.sizeDelta = new Vector2(235, 29);
        var craftButtonRect = (RectTransform)gui.m_craftButton.transform;
        // Moves the description, craft type, level icon and requirements to leave room for a row
        // 32 high.
        ReserveQuantitySpace(gui, 32);
        // Places the row's centre 19 units above the top edge of the craft button. With a height
        // of 29, its lower edge sits about 4.5 units above the button.
        quantityRow.position = craftButtonRect.TransformPoint(new Vector3(
            craftButtonRect.rect.center.x,
            craftButtonRect.rect.yMax + 19));

        // Minus and plus step by 1, or by 10 while Shift is held, and SetQuantity clamps the
        // result.
        NativeUi.Position(NativeUi.CloneButton(gui.m_craftButton, quantityRow, "CoreMinus",
            new Vector2(32, 26), () => SetQuantity(Quantity - Increment())), -90, 0);

        quantityInput = NativeUi.NumberInput(gui.m_craftButton, quantityRow, gui.m_recipeName,
            new Vector2(65, 26), ParseQuantity);
        NativeUi.Position(quantityInput, -35, 0);

        NativeUi.Position(NativeUi.CloneButton(gui.m_craftButton, quantityRow, "CorePlus",
            new Vector2(32, 26), () => SetQuantity(Quantity + Increment())), 18, 0);

        // UpdateMax recomputes only when the state is dirty. Max then sets the quantity to the
        // current limit.
        NativeUi.Position(NativeUi.CloneButton(gui.m_craftButton, quantityRow, "CoreMax",
            new Vector2(65, 26), () =>
            {
                UpdateMax();
                SetQuantity(max);
            }), 78, 0);

        if (gui.m_recipeListScroll)
        {
            // The clone's value-changed event is replaced, so it does not keep the persistent
            // listeners copied from the original.
            RecipeScrollbar = Instantiate(gui.m_recipeListScroll, recipes.parent, false);
            RecipeScrollbar.name = "ValheimCoreRecipeScrollbar";
            RecipeScrollbar.onValueChanged = new Scrollbar.ScrollEvent();
        }
        // Set only after every step has succeeded. The patches do nothing while it is false.
        Ready = true;
    }

    /// <summary>
    /// Each step checks its own object, so this also undoes a Build that failed partway through.
    /// </summary>
    internal void Cleanup()
    {
        Ready = false;
        if (Gui)
        {
            Gui.m_multiCraftAmount = originalMultiAmount;
            // Clearing the touch multi-craft flag goes with restoring the amount, so the game
            // stops treating crafts as multi-crafts.
            TouchMulti(Gui) = false;
        }
        if (quantityRow)
        {
            Destroy(quantityRow.gameObject);
            quantityRow = null;
        }
        if (RecipeScrollbar)
        {
            Destroy(RecipeScrollbar.gameObject);
            RecipeScrollbar = null;
        }
        if (filterStrip)
        {
            Destroy(filterStrip);
            filterStrip = null;
        }
        // Rects that have been destroyed since they were shifted are skipped.
        foreach (var state in shifted)
        {
            if (!state.Rect)
                continue;
            state.Rect.anchoredPosition = state.Position;
            state.Rect.sizeDelta = state.Size;
        }
        shifted.Clear();
    }

    /// <summary>
    /// A rect that is already recorded is ignored, so its original state is kept once and the
    /// offset is never applied twice. Shrinking takes y off the height, down to a minimum of 24.
    /// For example, 100 becomes 68 and 40 becomes 24. Otherwise the rect moves up by y.
    /// </summary>
    private void Shift(RectTransform rect, float y, bool shrink)
    {
        if (!rect || shifted.Exists(s => s.Rect == rect))
            return;
        shifted.Add(new LayoutState { Rect = rect, Position = rect.anchoredPosition, Size = rect.sizeDelta });
        if (shrink)
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, Mathf.Max(24, rect.sizeDelta.y - y));
        else
            rect.anchoredPosition += new Vector2(0, y);
    }

    private void ReserveQuantitySpace(InventoryGui gui, float height)
    {
        Shift(gui.m_recipeDecription.rectTransform, height, true);
        Shift(gui.m_itemCraftType.rectTransform, height, false);
        // The level icon's parent is moved, not the icon itself. It is null when there is no icon,
        // and Shift ignores null.
        var levelIcon = gui.m_minStationLevelIcon ? gui.m_minStationLevelIcon.rectTransform.parent as RectTransform : null;
        Shift(levelIcon, height, false);
        foreach (var requirement in gui.m_recipeRequirementList)
            if (requirement)
                Shift(requirement.transform as RectTransform, height, false);
    }

    /// <summary>
    /// Sets the scrollbar to the full height of the recipes, inside their right edge. It keeps the
    /// clone's width, at least 10. Call it after the recipe offset has changed and the object is
    /// active.
    /// </summary>
    internal void LayoutRecipeScrollbar(RectTransform recipes)
    {
        if (!RecipeScrollbar)
            return;
        Canvas.ForceUpdateCanvases();
        var scrollbar = (RectTransform)RecipeScrollbar.transform;
        float width = Mathf.Max(10, scrollbar.rect.width);
        scrollbar.anchorMin = scrollbar.anchorMax = new Vector2(0.5f, 0.5f);
        scrollbar.pivot = new Vector2(0.5f, 0.5f);
        scrollbar.sizeDelta = new Vector2(width, recipes.rect.height);
        scrollbar.position = recipes.TransformPoint(new Vector3(
            recipes.rect.xMax - width / 2,
            recipes.rect.center.y));
    }

    private void ParseQuantity(string value)
    {
        // Text that is not a number resets the amount to 1. The typed text is always written
        // back, even when the clamped amount is the one already set.
        lastQuantity = -1;
        // For example, "abc" becomes 1, and "5000" with a max of 12 becomes 12.
        SetQuantity(int.TryParse(value, out int parsed) ? parsed : 1);
    }

    internal void SetEnabled(bool enabled)
    {
        // The quantity row is not a child of this object, so it is hidden on its own.
        gameObject.SetActive(enabled);
        if (quantityRow) quantityRow.gameObject.SetActive(enabled);
        if (!enabled)
        {
            Gui.m_multiCraftAmount = originalMultiAmount;
            TouchMulti(Gui) = false;
        }
        dirty = true;
    }

    private static int Increment() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;

    /// <summary>
    /// Changes are ignored while the GUI's craft timer is zero or more. The clamp uses the last
    /// computed max, so with a max of 0 the only value allowed is 1.
    /// </summary>
    private void SetQuantity(int quantity)
    {
        if (Timer(Gui) >= 0)
            return;
        Quantity = Mathf.Clamp(quantity, 1, Mathf.Max(1, max));
        ApplyQuantity();
    }

    private void ApplyQuantity()
    {
        if (Timer(Gui) >= 0)
            return;
        // An upgrade crafts a single item, so the quantity is forced to 1 and multi-craft is
        // turned off.
        if (CraftSelection.Item(Gui) != null)
            Quantity = 1;
        Gui.m_multiCraftAmount = Quantity;
        TouchMulti(Gui) = Quantity > 1;
        // Writing the text without notification avoids calling ParseQuantity again; the text only
        // changes when the value does, or after it was typed.
        if (quantityInput && lastQuantity != Quantity)
        {
            quantityInput.SetTextWithoutNotify(Quantity.ToString());
            lastQuantity = Quantity;
        }
    }

    internal void SelectionChanged()
    {
        if (!Gui || !Player.m_localPlayer)
            return;
        // A toggle of no-cost crafting changes the limit, so it marks the state dirty.
        bool noCost = Player.m_localPlayer.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (lastNoCost != noCost)
        {
            lastNoCost = noCost;
            dirty = true;
        }
        var selected = CraftSelection.Recipe(Gui);
        // A different recipe resets the quantity to 1 before the new limit is known.
        if (selected != recipe)
        {
            recipe = selected;
            Quantity = 1;
            dirty = true;
        }
    }

    private void UpdateMax()
    {
        SelectionChanged();
        // When nothing is dirty, the cached max stays.
        if (!dirty || !Player.m_localPlayer || !recipe)
            return;
        // Containers count only when the policy has been received and allows crafting from
        // containers.
        max = CraftSelection.Item(Gui) != null ? 1 :
            ResourceLedger.MaxCrafts(Player.m_localPlayer, recipe, 1,
                StoragePolicy.CraftRange, StoragePolicy.Received && StoragePolicy.CraftFromContainers);
        // With no-cost crafting, the limit is a flat 1000.
        if (Player.m_localPlayer.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            max = 1000;
        Quantity = Mathf.Clamp(Quantity, 1, Mathf.Max(1, max));
        dirty = false;
        ApplyQuantity();
    }

    /// <summary>
    /// Runs before every UpdateRecipe. A change of station or station level marks the state dirty.
    /// The limit is recomputed only while the craft timer is negative, and the quantity is written
    /// back on every tick.
    /// </summary>
    internal void TickUi()
    {
        if (!Gui || !Player.m_localPlayer)
            return;
        var selectedStation = Player.m_localPlayer.GetCurrentCraftingStation();
        int level = selectedStation ? selectedStation.GetLevel(true) : 0;
        if (selectedStation != station || level != stationLevel)
        {
            station = selectedStation;
            stationLevel = level;
            dirty = true;
        }
        SelectionChanged();
        if (dirty && Timer(Gui) < 0)
            UpdateMax();
        ApplyQuantity();
    }

    /// <summary>
    /// Guards against Refresh being entered again while the panel update it starts is still
    /// running.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// A delegate to the private panel update, resolved once.
    /// </summary>
    private static readonly Action<InventoryGui, bool> RefreshPanel =
        AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
    /// <summary>
    /// These field refs return references, so callers can assign through them, as in
    /// TouchMulti(Gui) = false.
    /// </summary>
    internal static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    internal static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti =
        AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
    private int max = 1;
    private Recipe recipe;
    private bool dirty = true;
    private CraftingStation station;
    private int stationLevel = -1;

    /// <summary>
    /// Called when the filter changes. Updating the panel runs UpdateRecipeList again, which the
    /// patches below filter and lay out. The finally block clears the guard even when the update
    /// throws.
    /// </summary>
    private void Refresh()
    {
        if (refreshing || !Gui || !Player.m_localPlayer)
            return;
        refreshing = true;
        try
        {
            RefreshPanel(Gui, false);
            dirty = true;
        }
        finally
        {
            refreshing = false;
        }
    }

    /// <summary>
    /// Recipes without an item always pass. Otherwise the item must match the category, unless that
    /// is All, and its localized name must contain Search in any case. For example, "Iron Sword"
    /// matches "sword", and an empty Search matches every name.
    /// </summary>
    internal bool Accept(Recipe r)
    {
        if (!r || !r.m_item)
            return true;
        if (Category != ItemCategory.All && ItemCatalog.Classify(r.m_item.m_itemData) != Category)
            return false;
        return Search.Length == 0 || Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)
            .IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private sealed class LayoutState
    {
        internal RectTransform Rect;
        internal Vector2 Position;
        internal Vector2 Size;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class CraftUiAttach
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        if (!CraftingModule.Enabled.Value)
            return;
        var recipeList = __instance.m_crafting.transform.Find("RecipeList");
        var recipes = recipeList ? recipeList.Find("Recipes") as RectTransform : null;
        if (!recipeList || !recipes || !__instance.m_craftButton || !__instance.m_recipeName ||
            !__instance.m_recipeElementPrefab)
        {
            ZLog.LogError("ValheimCore crafting UI disabled: required Vanilla objects are unavailable.");
            return;
        }
        var objectRoot = new GameObject("ValheimCoreCraftControls", typeof(RectTransform));
        objectRoot.transform.SetParent(recipeList, false);
        // While the object is inactive, Unity holds back the component's Awake, so Current and the
        // event handlers are set up only after Build succeeds.
        objectRoot.SetActive(false);
        var originalOffset = recipes.offsetMax;
        CraftControls controls = null;
        try
        {
            controls = objectRoot.AddComponent<CraftControls>();
            controls.Build(__instance, recipes);
            // Lowers the top edge of the recipe list by ControlsHeight to make room for the
            // controls.
            recipes.offsetMax = new Vector2(originalOffset.x, originalOffset.y - controls.ControlsHeight);
            objectRoot.SetActive(true);
            controls.LayoutRecipeScrollbar(recipes);
        }
        catch (Exception e)
        {
            // On failure, the list gets back its original offset and everything added is removed.
            recipes.offsetMax = originalOffset;
            if (controls)
                controls.Cleanup();
            UnityEngine.Object.Destroy(objectRoot);
            ZLog.LogError("ValheimCore crafting UI disabled; Vanilla UI preserved: " + e);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class CraftRecipeGrid
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        if (!CraftingModule.Enabled.Value || !CraftControls.Current || !CraftControls.Current.Ready || !__instance.m_recipeListRoot)
            return;
        var content = __instance.m_recipeListRoot;
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        // Resets the content to the top each time the list is rebuilt.
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
        var grid = content.GetComponent<GridLayoutGroup>() ?? content.gameObject.AddComponent<GridLayoutGroup>();
        const float spacing = 4;
        float available = content.parent is RectTransform parent ? parent.rect.width : content.rect.width;
        // Four columns share the width, less three gaps. For example, a width of 300 gives (300 -
        // 12) / 4 = 72, and a width of 150 gives 34.5, which is raised to 36.
        float cell = Mathf.Max(36, (available - spacing * 3) / 4);
        grid.cellSize = new Vector2(cell, cell);
        grid.spacing = new Vector2(spacing, spacing);
        grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        grid.childAlignment = TextAnchor.UpperLeft;
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 4;
        var fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var viewport = content.parent as RectTransform;
        // Uses the viewport's ScrollRect, or adds one, and links it to the cloned scrollbar.
        var scroll = viewport ? viewport.GetComponent<ScrollRect>() ?? viewport.gameObject.AddComponent<ScrollRect>() : null;
        if (scroll)
        {
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = CraftControls.Current.RecipeScrollbar;
        }
        // Each entry hides its texts and stretches its icon, inset by 4, to fill the square cell.
        for (int i = 0; i < content.childCount; i++)
        {
            var entry = content.GetChild(i);
            foreach (var text in entry.GetComponentsInChildren<TMP_Text>(true))
                text.gameObject.SetActive(false);
            if (entry.Find("icon") is RectTransform icon)
            {
                icon.anchorMin = Vector2.zero;
                icon.anchorMax = Vector2.one;
                icon.offsetMin = new Vector2(4, 4);
                icon.offsetMax = new Vector2(-4, -4);
            }
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class CraftFilter
{
    [HarmonyPrefix]
    private static void Prefix(List<Recipe> recipes)
    {
        // Returns early when no filter is set. The list is changed in place before the game builds
        // it.
        if (!CraftingModule.Enabled.Value || !CraftControls.Current || !CraftControls.Current.Ready ||
            (CraftControls.Current.Search.Length == 0 && CraftControls.Current.Category == ItemCategory.All))
            return;
        // Walking backwards lets RemoveAt run without skipping the next recipe.
        for (int i = recipes.Count - 1; i >= 0; i--)
            if (!CraftControls.Current.Accept(recipes[i]))
                recipes.RemoveAt(i);
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class CraftUiRefresh
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        if (CraftingModule.Enabled.Value && CraftControls.Current && CraftControls.Current.Ready)
            CraftControls.Current.TickUi();
    }
}

[HarmonyPatch(typeof(Player), "HaveRequirementItems")]
internal static class CraftRequirements
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, bool discover, out float __state)
    {
        // Saves the current range. The finalizer calls Exit with it even when the original method
        // throws.
        __state = ResourceView.Range;
        // Containers are used only for the local player's real checks, not for discovery checks.
        if (!discover && __instance == Player.m_localPlayer && StoragePolicy.Received && StoragePolicy.CraftFromContainers)
            ResourceView.Enter(StoragePolicy.CraftRange);
    }

    [HarmonyFinalizer]
    private static void Finalizer(float __state) => ResourceView.Exit(__state);
}

[HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
internal static class SingleIngredientPreview
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, Recipe recipe, int qualityLevel, int craftMultiplier,
        ref int amount, ref int extraAmount, ref ItemDrop.ItemData __result)
    {
        // Runs only when the game found no ingredient on the player and containers are allowed.
        if (__result != null || __instance != Player.m_localPlayer || !StoragePolicy.Received || !StoragePolicy.CraftFromContainers)
            return;
        var snapshot = ResourceLedger.Snapshot(__instance, StoragePolicy.CraftRange);
        var station = __instance.GetCurrentCraftingStation();
        foreach (var requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem)
                continue;
            // With a station, only requirements whose upgrader flag matches the station's count.
            // Without one, upgrader requirements are skipped.
            if (station && station.m_upgrader != requirement.m_upgraderResource)
                continue;
            if (!station && requirement.m_upgraderResource)
                continue;
            // For example, 3 per craft with a multiplier of 5 needs 15.
            int required = requirement.GetAmount(qualityLevel) * craftMultiplier;
            if (required <= 0)
                continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            // The first quality, counting up from 1, that holds enough and yields an item is the
            // one reported.
            for (int quality = 1; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
            {
                if (snapshot.Count(item, quality) < required)
                    continue;
                __result = snapshot.Find(item, quality);
                if (__result != null)
                {
                    amount = required;
                    extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                    return;
                }
            }
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class CraftPrepare
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting,
        InventoryGui __instance)
    {
        // Without containers, a recipe, the local player or a cost, the game crafts as usual.
        if (!StoragePolicy.Received || !StoragePolicy.CraftFromContainers || !___m_craftRecipe ||
            player != Player.m_localPlayer || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            return true;
        // An upgrade is crafted at the item's quality plus one.
        int quality = ___m_craftUpgradeItem == null ? 1 : ___m_craftUpgradeItem.m_quality + 1;
        var costs = ResourceLedger.RecipeCosts(player, ___m_craftRecipe, quality,
            ___m_multiCrafting ? __instance.m_multiCraftAmount : 1, StoragePolicy.CraftRange);
        // If Prepare returns false, DoCrafting is skipped. The prefix has last priority, so it
        // runs after the other prefixes.
        return ResourceLedger.Prepare(player, costs, StoragePolicy.CraftRange, true);
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
internal static class CraftContainerSyncPreflight
{
    private static float nextNotice;

    [HarmonyPrefix]
    private static bool Prefix(InventoryGui __instance, bool ___m_touchMultiCrafting)
    {
        var player = Player.m_localPlayer;
        var selected = CraftSelection.Recipe(__instance);
        if (!player || !selected || !StoragePolicy.Received || !StoragePolicy.CraftFromContainers ||
            player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            return true;
        var selectedUpgrade = CraftSelection.Item(__instance);
        // Multi-crafting follows the same inputs that the game checks, and it is never used for
        // upgrades.
        bool multi = selectedUpgrade == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || ___m_touchMultiCrafting);
        int quality = selectedUpgrade == null ? 1 : selectedUpgrade.m_quality + 1;
        var costs = ResourceLedger.RecipeCosts(player, selected, quality,
            multi ? __instance.m_multiCraftAmount : 1, StoragePolicy.CraftRange);
        // When no synchronization is needed, the craft goes ahead. Otherwise the press is
        // cancelled.
        if (!ResourceLedger.RequestSynchronization(player, costs, StoragePolicy.CraftRange))
            return true;
        // The notice shows at most once per second of unscaled time.
        if (Time.unscaledTime >= nextNotice)
        {
            nextNotice = Time.unscaledTime + 1;
            player.Message(MessageHud.MessageType.Center,
                "Core : synchronisation des coffres distants, relancez la fabrication dans un instant.", 0, null);
        }
        return false;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class CraftTyping
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        // While inventory text is being typed, player input is turned off, so keys go to the field
        // and do not move the character.
        if (__result && InventoryGui.IsVisible() && InventoryAccess.Typing)
            __result = false;
    }
}
