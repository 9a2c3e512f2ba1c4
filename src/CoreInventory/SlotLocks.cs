/*
 * Keeps a per-player set of locked inventory grid positions, stored in the player's m_customData
 * as "x,y" pairs joined by ';'. SlotLocks reloads the set whenever a different player object is
 * passed in, and Toggle writes it back and raises Changed. SlotInput is attached to the player
 * grid by a postfix on InventoryGui.Awake; it toggles the hovered slot when the lock key fires. On
 * each player-grid UpdateGui it repaints locked slots. CanQuickStack uses the set to keep locked,
 * equipped and row-0 items out of quick stacking.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AllaRio.CoreInventory;

public static class SlotLocks
{
    /// <summary>
    /// The player whose data is currently loaded into slots; a call with any other player reloads
    /// it.
    /// </summary>
    static Player player;
    static readonly HashSet<Vector2i> slots = new();
    const string Key = "ValheimCore.LockedSlots.v1";
    public static long Revision { get; private set; }
    public static event Action Changed;
    static void Ensure(Player p)
    {
        // This is a reference comparison, so a new Player instance triggers a clear and reparse.
        // Example: "3,1;0,2" loads (3,1) and (0,2); malformed parts and negative coordinates are
        // skipped.
        if (ReferenceEquals(player, p)) return;
        player = p; slots.Clear();
        if (p && p.m_customData.TryGetValue(Key, out string text))
            foreach (string part in text.Split(';'))
            {
                string[] coords = part.Split(',');
                if (coords.Length == 2 && int.TryParse(coords[0], out int x) && int.TryParse(coords[1], out int y) && x >= 0 && y >= 0) slots.Add(new Vector2i(x, y));
            }
        // Revision rises on every reload as well as on every toggle.
        Revision++;
    }
    public static bool IsLocked(Player p, Vector2i slot) { Ensure(p); return slots.Contains(slot); }
    public static void Toggle(Player p, Vector2i slot)
    {
        Ensure(p);
        // Add returns false when the slot is already present, so an already locked slot is removed
        // instead.
        if (!slots.Add(slot)) slots.Remove(slot);
        var values = new List<string>();
        foreach (Vector2i value in slots) values.Add(value.x + "," + value.y);
        // The whole set is re-serialized on every toggle; an empty set stores an empty string.
        p.m_customData[Key] = string.Join(";", values);
        Revision++; Changed?.Invoke();
    }
    /// <summary>
    /// Null items, equipped items, items in row 0 and items in locked slots are all refused.
    /// </summary>
    public static bool CanQuickStack(Player p, ItemDrop.ItemData item) => item != null && !item.m_equipped && item.m_gridPos.y != 0 && !IsLocked(p, item.m_gridPos);
}

public sealed class SlotInput : MonoBehaviour
{
    static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    InventoryGrid grid;
    /// <summary>
    /// The most recently awoken instance, used by the static LockContext and TryGetSlotMetrics.
    /// </summary>
    static SlotInput current;
    /// <summary>
    /// Each element's original normal colour, saved the first time it is seen so an unlocked slot
    /// can get it back.
    /// </summary>
    readonly Dictionary<InventoryElement, Color> normalColors = new();
    InventoryElement first;
    bool dirty = true;
    int count = -1;
    Camera uiCamera;
    void Awake() { current = this; grid = GetComponent<InventoryGrid>(); SlotLocks.Changed += MarkDirty; }
    void OnDestroy() { if (current == this) current = null; SlotLocks.Changed -= MarkDirty; }
    void OnEnable() => dirty = true;
    void MarkDirty() => dirty = true;
    void Update()
    {
        // Acts only while the inventory is visible, a local player exists, no text field is
        // focused and CoreInput reports the lock key.
        if (!InventoryGui.IsVisible() || !Player.m_localPlayer || InventoryAccess.Typing || !AllaRio.ValheimCore.CoreInput.IsDown(InventoryModule.SlotLockKey.Value)) return;
        InventoryElement hovered = Hovered();
        if (hovered != null) SlotLocks.Toggle(Player.m_localPlayer, hovered.Position);
    }
    InventoryElement Hovered()
    {
        if (!grid) return null;
        var elements = Elements(grid);
        for (int i = 0; i < elements.Count; i++)
        {
            RectTransform r = elements[i].GetElementRectTransform();
            Canvas canvas = r.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the hit test; other render
            // modes use the canvas's world camera.
            uiCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition, uiCamera)) return elements[i];
        }
        return null;
    }
    public static bool LockContext => current && InventoryGui.IsVisible() && current.Hovered() != null;
    /// <summary>
    /// Measures the first slot's on-screen size and its horizontal distance to the second slot,
    /// with defaults 64 and 72. Example: a 64 px slot with its neighbour 72 px to the right gives
    /// size 64 and step 72. If the step is under half the size, as when the second element sits
    /// directly below, step becomes size + 8.
    /// </summary>
    public static bool TryGetSlotMetrics(out float size, out float step)
    {
        size = 64f; step = 72f;
        if (!current || !current.grid) return false;
        var elements = Elements(current.grid);
        if (elements.Count == 0) return false;
        RectTransform r = elements[0].GetElementRectTransform();
        var corners = new Vector3[4]; r.GetWorldCorners(corners);
        Canvas canvas = r.GetComponentInParent<Canvas>();
        Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]), max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        size = Mathf.Min(Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
        if (elements.Count > 1)
        {
            Vector2 a = RectTransformUtility.WorldToScreenPoint(camera, r.position), b = RectTransformUtility.WorldToScreenPoint(camera, elements[1].GetElementRectTransform().position);
            step = Mathf.Abs(b.x - a.x); if (step < size * 0.5f) step = size + 8f;
        }
        else step = size + 8f;
        // Returns false for a size of 1 px or less, even though the out values then hold measured
        // numbers.
        return size > 1f;
    }
    internal void Refresh()
    {
        var elements = Elements(grid);
        // A changed count or first element means the element list was rebuilt, so cached colours
        // are dropped and a repaint is forced.
        if (count != elements.Count || (elements.Count > 0 && first != elements[0])) { count = elements.Count; first = count > 0 ? elements[0] : null; normalColors.Clear(); dirty = true; }
        if (!dirty || !Player.m_localPlayer) return;
        for (int i = 0; i < elements.Count; i++)
        {
            InventoryElement element = elements[i]; ColorBlock colors = element.m_button.colors;
            if (!normalColors.TryGetValue(element, out Color baseColor)) { baseColor = colors.normalColor; normalColors.Add(element, baseColor); }
            // A locked slot takes the element's HighlightOriginalColor as its normal colour.
            colors.normalColor = SlotLocks.IsLocked(Player.m_localPlayer, element.Position) ? element.HighlightOriginalColor : baseColor;
            element.m_button.colors = colors;
        }
        // Cleared only after a real repaint; without a local player the repaint is retried on the
        // next UpdateGui.
        dirty = false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Awake")] static class AttachSlots { [HarmonyPostfix] static void Postfix(InventoryGui __instance) => __instance.m_playerGrid.gameObject.AddComponent<SlotInput>(); }
/// <summary>
/// Only the player's own grid is repainted, not a container grid.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")] static class UpdateSlots { [HarmonyPostfix] static void Postfix(InventoryGrid __instance) { if (InventoryGui.instance && ReferenceEquals(__instance, InventoryGui.instance.m_playerGrid)) __instance.GetComponent<SlotInput>()?.Refresh(); } }
/// <summary>
/// Every inventory change is forwarded; InventoryAccess.Changed filters for the local player's
/// inventory.
/// </summary>
[HarmonyPatch(typeof(Inventory), "Changed")] static class InventoryRevision { [HarmonyPostfix] static void Postfix(Inventory __instance) => InventoryAccess.Changed(__instance); }
