/*
 * Turns the local player's inventory into a grid of base rows with a 16-cell equipment area added
 * below them. Fixed cells in that area hold armour, trinket, utilities, ammunition and
 * consumables. BeforeEquip, AfterEquip and FinishEquip share an EquipState for one equip call and
 * move the item into its matching cell. AfterUnequip sends unequipped items back to the base rows,
 * using targets that QueueNativeEquip and QueueNativeUnequip store in the pending dictionaries.
 * Update and Ensure bind to the current local player, apply slot limits and reconcile equipped
 * state; load, resize and grave entry points suspend or replay this through the restoring and
 * graveTransfer flags. The module also binds hotkeys for the ammunition and consumable cells and
 * draws those cells as a small HUD row under the hotbar.
 */
using BepInEx.Configuration;
using AllaRio.CoreInventory;
using AllaRio.ValheimCore;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace AllaRio.CoreEquipment
{
    public static class EquipmentModule
    {
        /// <summary>
        /// Keys in custom data: the base row count and a serialized copy of the 16 cells are stored
        /// on the player; LegacyKey is only read from items during migration, and DeathEquipKey
        /// tags items that were equipped when a grave transfer began.
        /// </summary>
        const string BaseKey = "ValheimCore.Equipment.BaseRows.v2";
        const string BackupKey = "ValheimCore.Equipment.Backup.v2";
        const string LegacyKey = "ValheimCore.SpecialSlot.v1";
        const string DeathEquipKey = "ValheimCore.Equipment.DeathEquipped.v1";
        /// <summary>
        /// Slot names indexed by slot number n, whose cell is column n % width, row baseRows + n /
        /// width; when the inventory is four wide, every fourth entry starts a new row, so Head,
        /// Trinket, Arrow 1 and Consumable 1 form the first row.
        /// </summary>
        static readonly string[] Names =
        {
            "Head","Trinket","Arrow 1","Consumable 1","Shoulders","Utility 1","Arrow 2","Consumable 2",
            "Chest","Utility 2","Arrow 3","Consumable 3","Legs","Utility 3","Arrow 4","Consumable 4"
        };
        /// <summary>
        /// One shortcut per arrow cell (2, 6, 10, 14) and per consumable cell (3, 7, 11, 15), in
        /// that order; both arrays stay null until Initialize runs.
        /// </summary>
        static ConfigEntry<KeyboardShortcut>[] arrows, quicks;
        /// <summary>
        /// The shortcut entry waiting for its next key press from the settings UI, or null when
        /// nothing is being rebound.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> listening;
        static ConfigEntry<bool> minimized, compact;
        static ConfigEntry<Vector2> panelPosition;
        /// <summary>
        /// consumedFrame holds the frame number in which this module used input, and -1 means never. The
        /// last* fields start at -1 so the first Update always sees the limits as changed.
        /// </summary>
        static int consumedFrame = -1, baseRows = 4, lastUtility = -1, lastArrows = -1, lastConsumables = -1;
        /// <summary>
        /// Set by inventory changes, slot-limit changes and player switches; Update clears it only
        /// once the plugin reports Ready, so the work waits instead of being skipped.
        /// </summary>
        static bool slotsDirty = true;
        /// <summary>
        /// restoring is true between BeginLoad and EndLoad and makes the equip hooks and
        /// reconciliation stand aside; inventorySubscribed keeps Initialize from attaching the
        /// change handler twice.
        /// </summary>
        static bool restoring, layoutLogged, inventorySubscribed;
        /// <summary>
        /// The local player last bound by Ensure, a load or a resize; Item returns null while it is
        /// unset, and every cell lookup reads this player's inventory.
        /// </summary>
        static Player owner;
        /// <summary>
        /// Per-thread guards: while nativeTransfer or reconciling is set, BeforeEquip and
        /// AfterUnequip skip their slot handling; graveTransfer only affects AfterUnequip. The
        /// module sets reconciling around its own drops so those drops do not re-enter the slot
        /// logic.
        /// </summary>
        [ThreadStatic] static bool nativeTransfer, reconciling, graveTransfer;
        /// <summary>
        /// Nesting depth of tracked equip calls; items unequipped while it is above zero wait in
        /// pendingDisplaced until the outermost call finishes.
        /// </summary>
        [ThreadStatic] static int equipDepth;
        /// <summary>
        /// Special slot chosen by BeginDirectPickup for an item picked up into a full inventory, or
        /// -1 when none.
        /// </summary>
        static int directPickup = -1;
        /// <summary>
        /// Passes data from BeforeEquip to AfterEquip and FinishEquip: the item, its cell before
        /// equipping, the chosen slot, whether the call was counted in equipDepth, and whether the
        /// extra-utility path replaced the game's equip.
        /// </summary>
        internal struct EquipState { internal ItemDrop.ItemData Item; internal Vector2i From; internal int Target; internal bool Tracked, CustomUtility; }
        /// <summary>
        /// Slot requested for an item by QueueNativeEquip; BeforeEquip prefers it while it is still
        /// unlocked and fitting, and FinishEquip removes the entry.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, int> pendingEquipTargets = new Dictionary<ItemDrop.ItemData, int>();
        /// <summary>
        /// Base-row cell requested for an item by QueueNativeUnequip; MoveUnequippedOut uses it
        /// only if it is still inside the base rows and empty.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, Vector2i> pendingUnequipTargets = new Dictionary<ItemDrop.ItemData, Vector2i>();
        /// <summary>
        /// Items seen leaving an equipment cell while an equip was in progress; FlushDisplaced
        /// handles them once equipDepth returns to zero.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> pendingDisplaced = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Reflection accessors for private game members, resolved once when the class is
        /// initialised.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        /// <summary>
        /// Called with a null item and null inventory by ClearNativeDrag and EndLoad.
        /// </summary>
        static readonly System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int> ClearDrag =
            AccessTools.MethodDelegate<System.Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
        static readonly System.Action<Player, ItemDrop.ItemData> QueueEquip =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueEquipAction"));
        static readonly System.Action<Player, ItemDrop.ItemData> QueueUnequip =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "QueueUnequipAction"));
        static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue =
            AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
        /// <summary>
        /// Invokes the inventory's private Changed method; the slot moves below call it afterwards
        /// so the inventory's change handling runs.
        /// </summary>
        static readonly System.Action<Inventory, bool, bool> Notify =
            AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// Access to the humanoid's single native utility item and ammo item; extra utilities in
        /// cells 9 and 13 are tracked only by their m_equipped flag, not through these fields.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> NativeUtility =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> NativeAmmo =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");
        /// <summary>
        /// Re-run after the module changes equipped flags directly instead of going through the
        /// game's equip.
        /// </summary>
        static readonly System.Action<Humanoid> SetupEquipment =
            AccessTools.MethodDelegate<System.Action<Humanoid>>(
                AccessTools.Method(typeof(Humanoid), "SetupEquipment"));
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused on each repaint.
        /// </summary>
        static readonly Vector3[] HudCorners = new Vector3[4];
        /// <summary>
        /// HUD order: the four arrow cells form the first row and the four consumable cells the
        /// second.
        /// </summary>
        static readonly int[] HudSlots = { 2, 6, 10, 14, 3, 7, 11, 15 };
        /// <summary>
        /// Cached hotbar pieces for DrawHud, dropped by ClearHudCache when the player changes or
        /// the module shuts down.
        /// </summary>
        static HotkeyBar hudBar;
        static RectTransform hudFirst, hudSecond;
        static Image hudSelection;
        static Canvas hudCanvas;
        static GUIStyle hudStackStyle;

        /// <summary>
        /// True only during the frame in which a rebind or a hotkey use happened.
        /// </summary>
        public static bool InputConsumedThisFrame { get { return consumedFrame == Time.frameCount; } }
        /// <summary>
        /// Reports whether any bound arrow or consumable shortcut is down. It is false while a core
        /// UI window is open, before Initialize has run, or while the player is typing, and the
        /// loop stops at the first hit.
        /// </summary>
        public static bool BoundShortcutDown
        {
            get
            {
                if (CoreUiWindows.Active || arrows == null) return false;
                bool down = false;
                for (int i = 0; i < 4 && !down; i++) down = Down(arrows[i]) || Down(quicks[i]);
                return down && !InventoryAccess.Typing;
            }
        }
        /// <summary>
        /// An unbound entry, whose main key is None, never counts as down.
        /// </summary>
        static bool Down(ConfigEntry<KeyboardShortcut> e) { return e.Value.MainKey != KeyCode.None && CoreInput.IsDown(e.Value); }

        /// <summary>
        /// Binds the eight shortcuts with no key by default, plus the panel flags and position, and
        /// subscribes once to inventory changes so that any change marks the slots dirty.
        /// </summary>
        public static void Initialize(ConfigFile c)
        {
            arrows = new ConfigEntry<KeyboardShortcut>[4]; quicks = new ConfigEntry<KeyboardShortcut>[4];
            for (int i = 0; i < 4; i++)
            {
                arrows[i] = c.Bind("Client.Input", "ArrowSlot" + (i + 1), new KeyboardShortcut(KeyCode.None), "Select ammunition slot.");
                quicks[i] = c.Bind("Client.Input", "QuickSlot" + (i + 1), new KeyboardShortcut(KeyCode.None), "Use consumable slot.");
            }
            minimized = c.Bind("Client.UI", "EquipmentMinimized", false, "Show only the title bar.");
            compact = c.Bind("Client.UI", "EquipmentCompact", false, "Show only arrows and consumables.");
            panelPosition = c.Bind("Client.UI", "EquipmentPanelPosition", new Vector2(615f, 28f), "Equipment panel position relative to the Vanilla inventory.");
            if (!inventorySubscribed) { InventoryAccess.InventoryChanged += MarkSlotsDirty; inventorySubscribed = true; }
        }
        /// <summary>
        /// Reverses Initialize's subscription and forgets the player, the pending requests and the
        /// HUD cache, so the next Ensure rebinds from nothing.
        /// </summary>
        public static void Shutdown()
        {
            if (inventorySubscribed) { InventoryAccess.InventoryChanged -= MarkSlotsDirty; inventorySubscribed = false; }
            listening = null; owner = null; pendingEquipTargets.Clear(); pendingUnequipTargets.Clear(); pendingDisplaced.Clear(); ClearHudCache(); NativeEquipmentPanel.Clear();
        }
        private static void MarkSlotsDirty() { slotsDirty = true; }

        /// <summary>
        /// Draws the slot-count sliders, enabled only for admins, and one rebind button per
        /// shortcut; slider changes are sent through set under the keys utilityslots, arrowslots
        /// and consumableslots rather than applied here.
        /// </summary>
        public static void DrawSettings(bool admin, System.Action<string, float> set)
        {
            GUILayout.Label("Equipment Inventory — grille 4 × 4");
            bool enabled = GUI.enabled; GUI.enabled = enabled && admin;
            Count("Utility Slots", "utilityslots", CorePlugin.Settings.UtilitySlots, 1, 3, set);
            Count("Arrow Slots Active", "arrowslots", CorePlugin.Settings.ArrowSlotsActive, 1, 4, set);
            Count("Consumable Slots Active", "consumableslots", CorePlugin.Settings.ConsumableSlotsActive, 1, 4, set);
            GUI.enabled = enabled;
            for (int i = 0; i < 4; i++) Bind("Arrow Slot " + (i + 1), arrows[i]);
            GUILayout.Space(8); for (int i = 0; i < 4; i++) Bind("Consumable Slot " + (i + 1), quicks[i]);
        }
        /// <summary>
        /// Rounds the slider to a whole number and calls set only when it differs from v, so an
        /// untouched slider sends nothing.
        /// </summary>
        static void Count(string l, string k, int v, int min, int max, System.Action<string, float> set)
        {
            GUILayout.Label(l + "   " + v); int n = (int)Mathf.Round(GUILayout.HorizontalSlider(v, min, max));
            if (n != v) set(k, n); GUILayout.Space(6);
        }
        /// <summary>
        /// Clicking arms listening; Update then captures the next key that is not a modifier.
        /// </summary>
        static void Bind(string n, ConfigEntry<KeyboardShortcut> e)
        { if (GUILayout.Button(n + "   " + (listening == e ? "Appuyez sur la combinaison…" : e.Value.MainKey == KeyCode.None ? "Non assigné" : e.Value.ToString()), GUILayout.Height(30))) listening = e; }

        /// <summary>
        /// Per-frame driver: it binds to the current local player, finishes a pending rebind,
        /// applies slot-limit changes and dirty state, then fires at most one hotkey.
        /// </summary>
        public static void Update()
        {
            Ensure(Player.m_localPlayer);
            // Closing both the inventory and the plugin window cancels a rebind in progress.
            if (!InventoryGui.IsVisible() && !CorePlugin.visible) listening = null;
            // Scans every KeyCode for the first non-modifier pressed this frame and stores it with
            // the modifiers held at that moment; holding LeftShift and pressing Alpha1 stores
            // Alpha1 with LeftShift. The frame is marked consumed and the method returns, so the
            // same press cannot also fire a hotkey.
            if (listening != null && Input.anyKeyDown)
                foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
                {
                    if (!Modifier(k) && Input.GetKeyDown(k))
                    {
                        List<KeyCode> mods = new List<KeyCode>();
                        foreach (KeyCode m in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt })
                            if (Input.GetKey(m)) mods.Add(m);
                        listening.Value = new KeyboardShortcut(k, mods.ToArray()); listening = null; consumedFrame = Time.frameCount; return;
                    }
                }
            // Without a bound player none of the slot logic below can run.
            if (!owner) return;
            // Any change in the three slot limits forces an enforcement and reconciliation pass.
            if (lastUtility != CorePlugin.Settings.UtilitySlots || lastArrows != CorePlugin.Settings.ArrowSlotsActive || lastConsumables != CorePlugin.Settings.ConsumableSlotsActive)
            {
                lastUtility = CorePlugin.Settings.UtilitySlots;
                lastArrows = CorePlugin.Settings.ArrowSlotsActive;
                lastConsumables = CorePlugin.Settings.ConsumableSlotsActive;
                slotsDirty = true;
            }
            // Eviction runs before reconciliation so items in newly locked cells are gone before
            // equipped state is rebuilt.
            if (slotsDirty && CorePlugin.Ready)
            {
                slotsDirty = false;
                EnforceSlots();
                ReconcileEquipment();
            }
            // Hotkeys are ignored while a core UI window is open.
            if (CoreUiWindows.Active) return;
            int n = -1; bool use = false;
            // Arrow shortcut i maps to cell 2 + 4i and consumable shortcut i to cell 3 + 4i;
            // QuickSlot2 (i = 1) targets cell 7. Arrow keys are checked first, and the lowest
            // index wins within each group.
            for (int i = 0; i < 4 && n < 0; i++) if (Down(arrows[i])) n = 2 + i * 4;
            for (int i = 0; i < 4 && n < 0; i++) if (Down(quicks[i])) { n = 3 + i * 4; use = true; }
            if (n < 0 || InventoryAccess.Typing) return;
            // Activate does nothing for a locked, empty or mismatched cell, but the frame is
            // marked consumed whenever a bound key fired.
            Activate(n, use); consumedFrame = Time.frameCount;
        }
        static bool Modifier(KeyCode k) { return k == KeyCode.LeftControl || k == KeyCode.RightControl || k == KeyCode.LeftShift || k == KeyCode.RightShift || k == KeyCode.LeftAlt || k == KeyCode.RightAlt; }

        /// <summary>
        /// Acts only when the local player object changes. It resets the per-player caches,
        /// re-reads the base row count, grows the inventory, migrates legacy tags and moves misfits
        /// out; lock checks and reconciliation happen only once the plugin is Ready.
        /// </summary>
        static void Ensure(Player p)
        {
            if (!p || owner == p) return; owner = p; slotsDirty = true; pendingDisplaced.Clear(); ClearHudCache(); ReadBaseRows(p); Extend(); MigrateLegacy(); Validate(CorePlugin.Ready);
            if (CorePlugin.Ready) ReconcileEquipment();
        }
        /// <summary>
        /// Keeps the stored base row count when it parses to at least 1; otherwise it takes the
        /// current inventory height clamped to 1..4, so a height of 6 gives 4. The value is written
        /// back in both cases.
        /// </summary>
        static void ReadBaseRows(Player p)
        {
            string v; if (!p.m_customData.TryGetValue(BaseKey, out v) || !int.TryParse(v, out baseRows) || baseRows < 1) baseRows = System.Math.Max(1, System.Math.Min(4, p.GetInventory().GetHeight()));
            p.m_customData[BaseKey] = baseRows.ToString();
        }
        /// <summary>
        /// The height becomes the base rows plus enough rows to hold 16 cells, rounded up: width 8
        /// adds 2 rows, width 5 adds 4 and width 4 adds 4.
        /// </summary>
        static void Extend() { if (owner) { Inventory i = owner.GetInventory(); i.SetHeight(baseRows + (16 + i.GetWidth() - 1) / i.GetWidth()); } }
        /// <summary>
        /// Any cell at or below the first extra row counts, including cells past slot 15 when the
        /// width does not divide 16.
        /// </summary>
        public static bool IsInSpecialRegion(ItemDrop.ItemData i) { return owner && i != null && i.m_gridPos.y >= baseRows; }
        /// <summary>
        /// Slot to grid cell: with width 8 and 4 base rows, slot 11 is column 3, row 5.
        /// </summary>
        static Vector2i Pos(int n) { int w = owner.GetInventory().GetWidth(); return new Vector2i(n % w, baseRows + n / w); }
        static ItemDrop.ItemData Item(int n) { if (!owner) return null; var p = Pos(n); return owner.GetInventory().GetItemAt(p.x, p.y); }
        /// <summary>
        /// Moves items tagged with an old slot name into the matching cell, after renaming 'Quick '
        /// to 'Consumable '. The tag is removed even when the name is unknown or the cell is taken;
        /// in those cases the item stays where it was.
        /// </summary>
        static void MigrateLegacy()
        {
            foreach (var i in owner.GetInventory().GetAllItems())
            {
                string v;
                if (i.m_customData.TryGetValue(LegacyKey, out v)) { i.m_customData.Remove(LegacyKey); v = v.Replace("Quick ", "Consumable "); int n = System.Array.IndexOf(Names, v); if (n >= 0 && Item(n) == null) i.m_gridPos = Pos(n); }
            }
            Notify(owner.GetInventory(), true, false);
        }
        /// <summary>
        /// Returns the first empty base cell in row-major order, or (-1, -1) when the base rows are
        /// full.
        /// </summary>
        static Vector2i EmptyBase() { Inventory inv = owner.GetInventory(); for (int y = 0; y < baseRows; y++) for (int x = 0; x < inv.GetWidth(); x++) if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y); return new Vector2i(-1, -1); }
        static void Full() { owner.Message(MessageHud.MessageType.Center, "Inventaire plein"); }
        /// <summary>
        /// Returns false and shows the full message when no base cell is free, leaving the item
        /// where it was.
        /// </summary>
        static bool MoveBase(ItemDrop.ItemData i) { Vector2i p = EmptyBase(); if (p.x < 0) { Full(); return false; } i.m_gridPos = p; return true; }

        /// <summary>
        /// Arrow and consumable cells unlock from the bottom row up: with ArrowSlotsActive = 2,
        /// cells 14 and 10 are open while 6 and 2 stay locked. Utility cell 5 and the armour cells
        /// are always open, and cells 9 and 13 follow UtilitySlots.
        /// </summary>
        internal static bool Unlocked(int n)
        {
            if (n == 2) return CorePlugin.Settings.ArrowSlotsActive >= 4; if (n == 6) return CorePlugin.Settings.ArrowSlotsActive >= 3;
            if (n == 10) return CorePlugin.Settings.ArrowSlotsActive >= 2; if (n == 14) return CorePlugin.Settings.ArrowSlotsActive >= 1;
            if (n == 3) return CorePlugin.Settings.ConsumableSlotsActive >= 4; if (n == 7) return CorePlugin.Settings.ConsumableSlotsActive >= 3;
            if (n == 11) return CorePlugin.Settings.ConsumableSlotsActive >= 2; if (n == 15) return CorePlugin.Settings.ConsumableSlotsActive >= 1;
            if (n == 9) return CorePlugin.Settings.UtilitySlots >= 2; if (n == 13) return CorePlugin.Settings.UtilitySlots >= 3; return true;
        }
        /// <summary>
        /// Type test per cell: each armour cell takes one item type, 5, 9 and 13 take utilities,
        /// arrow cells take both ammo types and consumable cells take consumables; null items and
        /// other indices never fit.
        /// </summary>
        internal static bool Fits(int n, ItemDrop.ItemData i)
        {
            if (i == null) return false; var t = i.m_shared.m_itemType;
            if (n == 0) return t == ItemDrop.ItemData.ItemType.Helmet; if (n == 1) return t == ItemDrop.ItemData.ItemType.Trinket; if (n == 4) return t == ItemDrop.ItemData.ItemType.Shoulder;
            if (n == 8) return t == ItemDrop.ItemData.ItemType.Chest; if (n == 12) return t == ItemDrop.ItemData.ItemType.Legs; if (n == 5 || n == 9 || n == 13) return t == ItemDrop.ItemData.ItemType.Utility;
            if (n == 2 || n == 6 || n == 10 || n == 14) return t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            if (n == 3 || n == 7 || n == 11 || n == 15) return t == ItemDrop.ItemData.ItemType.Consumable; return false;
        }
        /// <summary>
        /// Uses the item in a hotkeyed cell through the player's own UseItem, but only when the
        /// cell is unlocked and holds a matching item.
        /// </summary>
        static void Activate(int n, bool use)
        {
            if (!Unlocked(n)) return; ItemDrop.ItemData i = Item(n); if (i == null || !Fits(n, i)) return;
            owner.UseItem(owner.GetInventory(), i, true);
        }

        /// <summary>
        /// Allows HUD drawing only for the current, active local player with a valid ZDOID, while
        /// the game, network and HUD instances exist and the start screen is gone.
        /// </summary>
        static bool Playable()
        {
            return owner && owner==Player.m_localPlayer && owner.gameObject.activeInHierarchy && !owner.GetZDOID().IsNone()
                && Hud.instance && Game.instance && ZNet.instance && ZNetScene.instance && !FejdStartup.instance;
        }
        /// <summary>
        /// Draws only on repaint events, and draws the HUD only while both the inventory and the
        /// plugin window are closed.
        /// </summary>
        public static void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || !Playable() || CorePlugin.visible) return;
            if (!InventoryGui.IsVisible()) DrawHud();
        }
        /// <summary>
        /// Finds the hotbar and caches its first element, that element's selection image
        /// ('equiped', else 'selected') and its canvas; the second element is looked up on every
        /// call because it sets the spacing.
        /// </summary>
        static bool ResolveHud()
        {
            if (hudBar == null) hudBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (hudBar == null || hudBar.transform.childCount < 1) return false;
            if (hudFirst == null)
            {
                hudFirst = hudBar.transform.GetChild(0) as RectTransform;
                if (hudFirst == null) return false;
                Transform equipped = hudFirst.Find("equiped") ?? hudFirst.Find("selected");
                hudSelection = equipped != null ? equipped.GetComponent<Image>() : null;
                hudCanvas = hudFirst.GetComponentInParent<Canvas>();
            }
            hudSecond = hudBar.transform.childCount > 1 ? hudBar.transform.GetChild(1) as RectTransform : null;
            return true;
        }
        static void ClearHudCache()
        {
            hudBar = null;
            hudFirst = null;
            hudSecond = null;
            hudSelection = null;
            hudCanvas = null;
            hudStackStyle = null;
        }
        static void DrawHud()
        {
            if (!ResolveHud()) return;
            // Overlay canvases need a null camera for WorldToScreenPoint, while other render modes
            // use the canvas camera.
            Camera camera = hudCanvas != null && hudCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? hudCanvas.worldCamera : null;
            hudFirst.GetWorldCorners(HudCorners);
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, HudCorners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, HudCorners[2]);
            // The cell size is the smaller screen side of the first hotbar element; below one
            // pixel the HUD is skipped.
            float size = Mathf.Min(Mathf.Abs(topRight.x - bottomLeft.x), Mathf.Abs(topRight.y - bottomLeft.y));
            if (size < 1f) return;
            // Spacing is the horizontal screen distance between the first two hotbar elements, or
            // the cell size when only one element exists.
            float step = size;
            if (hudSecond != null)
                step = Mathf.Abs(
                    RectTransformUtility.WorldToScreenPoint(camera, hudSecond.position).x -
                    RectTransformUtility.WorldToScreenPoint(camera, hudFirst.position).x);
            float left = bottomLeft.x;
            // Screen points have y pointing up and GUI rects have y pointing down, so this
            // converts the bar's bottom edge and starts the row 2 pixels below it.
            float top = Screen.height - bottomLeft.y + 2f;
            ItemDrop.ItemData selectedAmmo = NativeAmmo(owner);
            for (int n = 0; n < 8; n++)
            {
                // Cells 0–3 form the arrow row and 4–7 the consumable row 2 pixels lower; n = 5
                // sits at left + step, top + size + 2.
                Rect r = new Rect(left + (n % 4) * step, top + (n / 4) * (size + 2f), size, size);
                ItemDrop.ItemData item = Item(HudSlots[n]);
                // Only the arrow row can show the selection frame, and only when its item is the
                // humanoid's current ammo.
                if (n < 4 && item != null && item == selectedAmmo) DrawSelection(r, hudSelection);
                DrawHudSlot(r, HudSlots[n]);
            }
        }
        /// <summary>
        /// Reuses the hotbar's selection sprite and tint; dividing the sprite's pixel rect by the
        /// texture size gives the UV rect that GUI drawing needs.
        /// </summary>
        static void DrawSelection(Rect r, Image source)
        {
            if (source == null || source.sprite == null) return;
            Sprite sprite = source.sprite;
            Rect uv = sprite.textureRect;
            Color old = GUI.color;
            GUI.color = source.color;
            GUI.DrawTextureWithTexCoords(r, sprite.texture, new Rect(
                uv.x / sprite.texture.width,
                uv.y / sprite.texture.height,
                uv.width / sprite.texture.width,
                uv.height / sprite.texture.height), true);
            GUI.color = old;
        }
        /// <summary>
        /// Draws the icon inset by 8% of the cell, at least 3 pixels, and writes the stack count in
        /// the lower right; the label style is created here on first use, inside OnGUI where
        /// GUI.skin can be read, and then cached.
        /// </summary>
        static void DrawHudSlot(Rect r, int n)
        {
            ItemDrop.ItemData item = Item(n);
            if (item == null) return;
            Sprite s = item.GetIcon();
            if (s != null)
            {
                Rect u = s.textureRect; float pad = Mathf.Max(3, r.width * .08f); Color old = GUI.color; GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2), s.texture,
                    new Rect(u.x / s.texture.width, u.y / s.texture.height, u.width / s.texture.width, u.height / s.texture.height), true);
                GUI.color = old;
            }
            if (hudStackStyle == null)
            {
                hudStackStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.LowerRight,
                    fontSize = 14,
                    fontStyle = FontStyle.Bold
                };
            }
            GUI.Label(new Rect(r.x + 3, r.y + r.height - 24, r.width - 7, 20), item.m_stack.ToString(), hudStackStyle);
        }

        /// <summary>
        /// Default cell for an item being equipped. Utilities take the first empty unlocked cell of
        /// 5, 9 and 13, or else the last unlocked one (9 when UtilitySlots = 2 and both are full).
        /// Ammo does the same over 2, 6, 10 and 14, but when all are full it prefers the cell
        /// holding the current ammo; other types get -1.
        /// </summary>
        static int EquipmentIndex(ItemDrop.ItemData i)
        {
            switch (i.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Trinket: return 1;
                case ItemDrop.ItemData.ItemType.Shoulder: return 4;
                case ItemDrop.ItemData.ItemType.Chest: return 8;
                case ItemDrop.ItemData.ItemType.Legs: return 12;
                case ItemDrop.ItemData.ItemType.Utility:
                {
                    int fallback = 5;
                    foreach (int n in new[] { 5, 9, 13 })
                    {
                        if (!Unlocked(n)) continue;
                        fallback = n;
                        if (Item(n) == null) return n;
                    }
                    return fallback;
                }
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                {
                    int fallback = -1;
                    foreach (int n in new[] { 2, 6, 10, 14 })
                    {
                        if (!Unlocked(n)) continue;
                        fallback = n;
                        if (Item(n) == null) return n;
                    }
                    int existing = ExistingIndex(NativeAmmo(owner));
                    return existing >= 0 ? existing : fallback;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the special slot that holds this exact item, or -1.
        /// </summary>
        static int ExistingIndex(ItemDrop.ItemData i)
        {
            if (i == null) return -1;
            for (int n = 0; n < 16; n++) if (Item(n) == i) return n;
            return -1;
        }

        /// <summary>
        /// Chooses the target cell before the game equips. A true return lets the game's equip run,
        /// while a false return with result set replaces it. Only the local player outside
        /// transfers, reconciliation and loading is tracked, and a tracked call raises equipDepth,
        /// which FinishEquip lowers.
        /// </summary>
        internal static bool BeforeEquip(Humanoid h, ItemDrop.ItemData i, ref bool result, ref EquipState state)
        {
            // From records the item's cell before equipping so AfterEquip can send a displaced
            // occupant there.
            state.Item = i; state.From = i != null ? i.m_gridPos : new Vector2i(-1, -1);
            state.Target = -1; state.Tracked = false; state.CustomUtility = false;
            Player p = h as Player;
            if (p == null || p != Player.m_localPlayer || nativeTransfer || reconciling || restoring) return true;
            Ensure(p); state.Tracked = true; equipDepth++;
            int preferred;
            // A queued target is used only if it is still unlocked and fitting; otherwise an item
            // already in a special cell keeps that cell, and any other item gets EquipmentIndex.
            if (i != null && pendingEquipTargets.TryGetValue(i, out preferred)
                && Unlocked(preferred) && Fits(preferred, i))
                state.Target = preferred;
            else
            {
                int existing = ExistingIndex(i);
                state.Target = existing >= 0 ? existing : i == null ? -1 : EquipmentIndex(i);
            }
            int target = state.Target;
            if (target < 0) return true;
            // A utility headed for cell 9 or 13 while the native utility is taken is equipped by
            // flag alone, and the game's equip is skipped. If a utility with the same name is
            // already equipped in 9 or 13, the call is refused with result false; an equipped
            // occupant of the target cell is unequipped first.
            if (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && target != 5 && NativeUtility(h)!=null)
            {
                foreach (ItemDrop.ItemData other in ExtraUtilities())
                    if (other != i && other.m_shared.m_name == i.m_shared.m_name) { result=false; return false; }
                ItemDrop.ItemData previous=Item(target);
                if(previous!=null && previous!=i && h.IsItemEquiped(previous)) h.UnequipItem(previous,false);
                i.m_equipped = true; state.CustomUtility = true; result=true; return false;
            }
            return true;
        }
        /// <summary>
        /// After a successful equip by the bound player, the previous occupant of the target cell
        /// swaps into the item's old cell and the item moves into the target. Equipping a helmet
        /// from base cell (2,1) while another helmet sits in cell 0 puts the old helmet at (2,1),
        /// so it is already out of the special area when FinishEquip flushes pendingDisplaced.
        /// </summary>
        internal static void AfterEquip(Humanoid h, ItemDrop.ItemData i, bool result, EquipState state)
        {
            if (!result || h != owner || i == null) return; int target = state.Target; if (target < 0) return;
            ItemDrop.ItemData old = Item(target); if (old != null && old != i) old.m_gridPos = state.From;
            i.m_gridPos = Pos(target);
            if (state.CustomUtility) SetupEquipment(h);
            Notify(owner.GetInventory(), true, false);
        }
        /// <summary>
        /// Returns the exception it was given unchanged. For a tracked call it removes the item's
        /// pending target and, once the outermost equip has finished, handles the items that were
        /// unequipped during it.
        /// </summary>
        internal static Exception FinishEquip(Humanoid h, EquipState state, Exception error)
        {
            if (state.Tracked && equipDepth > 0) equipDepth--;
            if (state.Tracked && state.Item != null) pendingEquipTargets.Remove(state.Item);
            if (state.Tracked && equipDepth == 0) FlushDisplaced(h);
            return error;
        }
        /// <summary>
        /// When the game unequips an item that still sits in an equipment cell, this moves it back
        /// to the base rows, deferring the move while an equip is in progress. An arrow unequipped
        /// without a request stays in its cell.
        /// </summary>
        internal static void AfterUnequip(Humanoid h, ItemDrop.ItemData i)
        {
            if (h != owner || i == null || nativeTransfer || reconciling || restoring || graveTransfer) return;
            int source = SpecialIndex(i.m_gridPos);
            if (!IsEquipmentStateSlot(source) || h.IsItemEquiped(i)) return;
            bool requested = pendingUnequipTargets.ContainsKey(i);
            if (equipDepth > 0)
            {
                if (!IsArrowSlot(source) || requested) pendingDisplaced.Add(i);
                return;
            }
            MoveUnequippedOut(h, i, source, requested);
        }
        /// <summary>
        /// Removes each item before handling it so the set is never changed while it is being
        /// enumerated. Items that have left the equipment cells or been equipped again only lose
        /// their pending unequip target.
        /// </summary>
        static void FlushDisplaced(Humanoid h)
        {
            while (pendingDisplaced.Count > 0)
            {
                ItemDrop.ItemData item = null; foreach (ItemDrop.ItemData c in pendingDisplaced) { item = c; break; }
                pendingDisplaced.Remove(item);
                if (item == null) continue;
                int source = SpecialIndex(item.m_gridPos);
                if (!IsEquipmentStateSlot(source) || h.IsItemEquiped(item)) pendingUnequipTargets.Remove(item);
                else MoveUnequippedOut(h, item, source, pendingUnequipTargets.ContainsKey(item));
            }
        }
        /// <summary>
        /// The destination is the requested base cell when it is still inside the base rows and
        /// empty, otherwise the first empty base cell. With no free cell the item is dropped, with
        /// reconciling set so the drop's own unequip is ignored.
        /// </summary>
        static void MoveUnequippedOut(Humanoid h, ItemDrop.ItemData i, int source, bool requested)
        {
            Vector2i destination;
            if (!pendingUnequipTargets.TryGetValue(i, out destination)) destination = new Vector2i(-1, -1);
            pendingUnequipTargets.Remove(i);
            // An arrow unequipped without a request stays in its cell.
            if (IsArrowSlot(source) && !requested) return;
            if (!requested || destination.y < 0 || destination.y >= baseRows
                || owner.GetInventory().GetItemAt(destination.x, destination.y) != null)
                destination = EmptyBase();
            if (destination.x >= 0) { i.m_gridPos = destination; Notify(owner.GetInventory(), true, false); }
            else
            {
                Full(); reconciling = true;
                try { owner.DropItem(owner.GetInventory(), i, i.m_stack); }
                finally { reconciling = false; }
                Notify(owner.GetInventory(), true, false);
            }
        }
        /// <summary>
        /// Scans the player's queued minor actions for one of this type on this exact item.
        /// </summary>
        static bool ActionQueued(ItemDrop.ItemData i, Player.MinorActionData.ActionType type)
        {
            if (!owner || i == null) return false;
            foreach (Player.MinorActionData action in ActionQueue(owner))
                if (action.m_item == i && action.m_type == type) return true;
            return false;
        }
        /// <summary>
        /// Asks the game to equip an item into cell n through its action queue. If an equip is
        /// already queued, only the stored target changes; a queued unequip is removed first.
        /// Returns true when the item is already equipped or an equip is now queued.
        /// </summary>
        internal static bool QueueNativeEquip(ItemDrop.ItemData i, int n)
        {
            if (!owner || i == null || !owner.GetInventory().ContainsItem(i) || !IsEquipmentStateSlot(n)
                || !Unlocked(n) || !Fits(n, i)) return false;
            if (owner.IsItemEquiped(i)) return true;
            if (ActionQueued(i, Player.MinorActionData.ActionType.Equip)) { pendingEquipTargets[i] = n; return true; }
            if (ActionQueued(i, Player.MinorActionData.ActionType.Unequip)) owner.RemoveEquipAction(i);
            pendingUnequipTargets.Remove(i); pendingEquipTargets[i] = n;
            QueueEquip(owner, i); Notify(owner.GetInventory(), true, false);
            CorePlugin.LogEquipment("Queued native equip " + i.m_shared.m_name + " -> " + SlotName(n));
            return ActionQueued(i, Player.MinorActionData.ActionType.Equip);
        }
        /// <summary>
        /// Mirror of QueueNativeEquip: it records the base-row destination for MoveUnequippedOut,
        /// replaces a queued equip, and reports whether an unequip is now queued.
        /// </summary>
        internal static bool QueueNativeUnequip(ItemDrop.ItemData i, Vector2i destination)
        {
            if (!owner || i == null || !owner.GetInventory().ContainsItem(i) || !owner.IsItemEquiped(i)) return false;
            if (ActionQueued(i, Player.MinorActionData.ActionType.Unequip))
            {
                pendingUnequipTargets[i] = destination;
                return true;
            }
            if (ActionQueued(i, Player.MinorActionData.ActionType.Equip)) owner.RemoveEquipAction(i);
            pendingEquipTargets.Remove(i); pendingUnequipTargets[i] = destination;
            QueueUnequip(owner, i); Notify(owner.GetInventory(), true, false);
            CorePlugin.LogEquipment("Queued native unequip " + i.m_shared.m_name + " -> Inventory");
            return ActionQueued(i, Player.MinorActionData.ActionType.Unequip);
        }
        /// <summary>
        /// Forgets any requested slot or destination for the item; queued game actions are left in
        /// place.
        /// </summary>
        internal static void CancelPendingAction(ItemDrop.ItemData i)
        {
            if (i == null) return;
            pendingEquipTargets.Remove(i); pendingUnequipTargets.Remove(i);
        }

        /// <summary>
        /// Yields the utilities in cells 9 and 13 that are flagged as equipped and are not the
        /// native utility; the cells are read when the sequence is enumerated, not when it is
        /// created.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> ExtraUtilities()
        { foreach(int n in new[]{9,13}){ ItemDrop.ItemData i=Item(n); if(i!=null && i.m_equipped && i!=NativeUtility(owner)) yield return i; } }

        /// <summary>
        /// Moves the occupant of every locked cell out.
        /// </summary>
        static void EnforceSlots()
        { for (int n = 0; n < 16; n++) if (!Unlocked(n) && Item(n) != null) Evict(n); }
        /// <summary>
        /// Unequips an equipped item and moves it to the first empty base cell, or drops it when
        /// the base rows are full.
        /// </summary>
        static void Evict(int n)
        {
            ItemDrop.ItemData i = Item(n); if (i == null) return;
            Vector2i p = EmptyBase();
            if (p.x >= 0) { if (i.m_equipped) owner.UnequipItem(i, true); i.m_gridPos = p; Notify(owner.GetInventory(), true, false); }
            else
            {
                if (i.m_equipped) owner.UnequipItem(i, true);
                owner.DropItem(owner.GetInventory(), i, i.m_stack);
            }
        }
        /// <summary>
        /// Returns the cell an item would take if equipped now, but only when that cell is unlocked
        /// and empty, so a utility or ammo fallback to a full cell yields -1.
        /// </summary>
        internal static int FreeEquipmentSlot(ItemDrop.ItemData i)
        { int n = EquipmentIndex(i); return n >= 0 && Unlocked(n) && Item(n) == null ? n : -1; }

        /// <summary>
        /// Before a pickup into a full inventory, remembers a free equipment cell for the item so
        /// DirectPosition can put it there; in every other case directPickup stays -1.
        /// </summary>
        internal static void BeginDirectPickup(Humanoid h, GameObject go)
        {
            directPickup = -1; Ensure(h as Player);
            if (h != owner || go == null || owner.GetInventory().GetEmptySlots() > 0) return;
            ItemDrop d = go.GetComponent<ItemDrop>(); if (d != null) directPickup = FreeEquipmentSlot(d.m_itemData);
        }
        /// <summary>
        /// After a successful pickup, queues an equip for whatever now sits in the remembered cell,
        /// then clears directPickup whatever the outcome.
        /// </summary>
        internal static void EndDirectPickup(Humanoid h, GameObject go, bool result)
        {
            if (!result || directPickup < 0 || h != owner) { directPickup = -1; return; }
            ItemDrop.ItemData item = Item(directPickup);
            if (item != null) QueueNativeEquip(item, directPickup);
            directPickup = -1;
        }
        /// <summary>
        /// Allows an add into the player's inventory when it reports no empty slots but a matching
        /// equipment cell is free.
        /// </summary>
        internal static bool CanDirectAdd(Inventory inv, ItemDrop.ItemData i)
        { return owner && inv == owner.GetInventory() && inv.GetEmptySlots() == 0 && FreeEquipmentSlot(i) >= 0; }
        /// <summary>
        /// During a direct pickup, redirects the add position to the remembered equipment cell.
        /// </summary>
        internal static void DirectPosition(Inventory inv, ref Vector2i p)
        { if (owner && inv == owner.GetInventory() && directPickup >= 0) p = Pos(directPickup); }
        /// <summary>
        /// Sends each special-cell item that does not fit its cell, or that sits in a locked cell
        /// when enforceLocks is set, to the base rows; when those are full the item stays after the
        /// full message.
        /// </summary>
        static void Validate(bool enforceLocks)
        {
            for (int n = 0; n < 16; n++)
            {
                ItemDrop.ItemData i=Item(n); if(i==null) continue;
                if (!Fits(n, i) || (enforceLocks && !Unlocked(n))) MoveBase(i);
            }
            Notify(owner.GetInventory(), true, false);
        }

        /// <summary>
        /// Works like EquipmentIndex but ignores locks, for restoring state: utilities take the
        /// first empty cell of 5, 9 and 13, else 5, and ammo takes the first empty cell of 2, 6, 10
        /// and 14, else 14.
        /// </summary>
        static int RestoreIndex(ItemDrop.ItemData i)
        {
            if (i == null) return -1;
            switch (i.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Trinket: return 1;
                case ItemDrop.ItemData.ItemType.Shoulder: return 4;
                case ItemDrop.ItemData.ItemType.Chest: return 8;
                case ItemDrop.ItemData.ItemType.Legs: return 12;
                case ItemDrop.ItemData.ItemType.Utility:
                {
                    foreach (int n in new[] { 5, 9, 13 }) if (Item(n) == null) return n;
                    return 5;
                }
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                {
                    foreach (int n in new[] { 2, 6, 10, 14 })
                        if (Item(n) == null) return n;
                    return 14;
                }
            }
            return -1;
        }
        /// <summary>
        /// Unequips the item and, if it is in the special area, moves it to the base rows or drops
        /// it when they are full.
        /// </summary>
        static void MoveOutNow(ItemDrop.ItemData i)
        {
            if (i == null) return;
            if (owner.IsItemEquiped(i)) owner.UnequipItem(i, false);
            if (!IsInSpecialRegion(i)) return;
            if (MoveBase(i)) return;
            reconciling = true;
            try { owner.DropItem(owner.GetInventory(), i, i.m_stack); }
            finally { reconciling = false; }
        }
        /// <summary>
        /// Makes equipped flags and cells agree. Pass one moves each equipped item onto a fitting
        /// equipment cell, and pass two equips each unequipped item sitting in a wearable cell.
        /// Equipment is rebuilt and a log line is written only if something changed.
        /// </summary>
        static void ReconcileEquipment()
        {
            if (!owner || restoring) return;
            Inventory inv = owner.GetInventory();
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            int moved = 0, equipped = 0, exited = 0;

            // Exact slot is authoritative. Missing state is restored by compatible type.
            foreach (ItemDrop.ItemData item in items)
            {
                int index = SpecialIndex(item.m_gridPos);
                if (!item.m_equipped && !owner.IsItemEquiped(item)) continue;
                // An item already on a fitting equipment cell keeps it; any other item goes to its
                // restore cell, so an equipped helmet in a base cell targets cell 0.
                int target = index >= 0 && IsEquipmentStateSlot(index) && Fits(index, item)
                    ? index : RestoreIndex(item);
                if (target < 0 || index == target) continue;
                Vector2i from = item.m_gridPos;
                ItemDrop.ItemData other = Item(target);
                // Parking the item off the grid empties its old cell, so the check below can see
                // that cell as free for the occupant being swapped out.
                item.m_gridPos = new Vector2i(-100, -100);
                if (other != null && other != item)
                {
                    // The occupant takes the item's old cell only if that cell lies in the base
                    // rows and is empty; otherwise it is unequipped and moved out.
                    if (from.y >= 0 && from.y < baseRows && inv.GetItemAt(from.x, from.y) == null)
                        other.m_gridPos = from;
                    else { MoveOutNow(other); exited++; }
                }
                item.m_gridPos = Pos(target);
                moved++;
            }

            // Wearable cells only; arrow cells are not auto-equipped here.
            int[] equipmentSlots = { 0, 1, 4, 5, 8, 9, 12, 13 };
            foreach (int slot in equipmentSlots)
            {
                ItemDrop.ItemData item = Item(slot);
                if (item == null || owner.IsItemEquiped(item)) continue;
                // The stale flag is cleared before the game is asked to equip the item, and an
                // item the game refuses is moved out.
                item.m_equipped = false;
                if (owner.EquipItem(item, false)) equipped++;
                else { MoveOutNow(item); exited++; }
            }
            if (moved + equipped + exited == 0) return;
            SetupEquipment(owner);
            Notify(inv, true, false);
            CorePlugin.LogEquipment("Équipement réconcilié : déplacés=" + moved +
                ", équipés=" + equipped + ", sortis=" + exited);
        }

        /// <summary>
        /// Starts a grave transfer for the local player and suspends AfterUnequip's moves until
        /// EndGraveTransfer. Unless either of two world global keys is set, each equipped item in
        /// an equipment cell is tagged with the player ID for RestoreFromTombstone, and utilities
        /// in 9 and 13 lose their equipped flag.
        /// </summary>
        internal static void BeginGraveTransfer(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            Ensure(p);
            graveTransfer = true; pendingDisplaced.Clear();
            if (ZoneSystem.instance != null &&
                (ZoneSystem.instance.GetGlobalKey((GlobalKeys)23) ||
                 ZoneSystem.instance.GetGlobalKey((GlobalKeys)19)))
                return;

            string playerId = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID().ToString() : "";
            for (int slot = 0; slot < 16; slot++)
            {
                ItemDrop.ItemData item = Item(slot);
                if (item == null || !IsEquipmentStateSlot(slot) || !owner.IsItemEquiped(item)) continue;
                item.m_customData[DeathEquipKey] = playerId;
                if (slot == 9 || slot == 13)
                {
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
                        item.m_equipped = false;
                }
            }
        }
        /// <summary>
        /// Ends the transfer and marks the slots dirty so Update reconciles whatever remains.
        /// </summary>
        internal static void EndGraveTransfer(Player p)
        { if (p == Player.m_localPlayer) { graveTransfer = false; pendingDisplaced.Clear(); slotsDirty = true; } }
        /// <summary>
        /// Re-equips items carrying this player's death tag once the player is alive. It strips the
        /// tag, runs reconciliation, then equips each restored non-consumable that is not equipped
        /// yet. An item outside the special area is first moved to its restore cell when that cell
        /// is unlocked, fitting and empty.
        /// </summary>
        internal static void RestoreFromTombstone()
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) return;
            Ensure(Player.m_localPlayer);
            string playerId = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID().ToString() : "";
            var restored = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in owner.GetInventory().GetAllItems())
            {
                if (item == null) continue;
                string stored;
                if (!item.m_customData.TryGetValue(DeathEquipKey, out stored) || stored != playerId) continue;
                item.m_customData.Remove(DeathEquipKey); restored.Add(item);
            }
            ReconcileEquipment();
            int equipped = 0;
            foreach (ItemDrop.ItemData item in restored)
            {
                if (!owner.GetInventory().ContainsItem(item) || owner.IsItemEquiped(item)
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) continue;
                int slot = SpecialIndex(item.m_gridPos);
                if (slot < 0)
                {
                    slot = RestoreIndex(item);
                    if (slot >= 0 && Unlocked(slot) && Fits(slot, item) && Item(slot) == null)
                        item.m_gridPos = Pos(slot);
                }
                if (slot >= 0 && IsEquipmentStateSlot(slot) && owner.EquipItem(item, false)) equipped++;
            }
            if (restored.Count > 0)
            {
                SetupEquipment(owner); Notify(owner.GetInventory(), true, false);
                CorePlugin.LogEquipment("Tombe restaurée : " + restored.Count + " objets, " +
                    equipped + " rééquipés.");
            }
        }

        /// <summary>
        /// Decides whether the grave's contents can be taken whole. Items that cannot land in their
        /// own free, unlocked, fitting equipment cell count as overflow, including a second item
        /// aimed at the same cell. Overflow must fit the empty slots after subtracting items whose
        /// whole stack fits existing stacks, and the total weight must stay within carry capacity;
        /// 7 overflow items, 5 empty slots and 2 fully stackable items pass.
        /// </summary>
        internal static bool TombstoneFits(Player p, Inventory grave)
        {
            if (!p || p != Player.m_localPlayer || grave == null) return false;
            Ensure(p);
            HashSet<int> reserved = new HashSet<int>(); int overflow = 0;
            var overflowItems = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                int slot = SpecialIndex(item.m_gridPos);
                if (slot < 0 || !IsEquipmentStateSlot(slot) || !Unlocked(slot) || !Fits(slot, item)
                    || Item(slot) != null || !reserved.Add(slot)) { overflow++; overflowItems.Add(item); }
            }
            int empty = p.GetInventory().GetEmptySlots();
            if (overflow > empty)
                foreach (var item in overflowItems)
                    if (p.GetInventory().FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= item.m_stack)
                        overflow--;
            return overflow <= empty && p.GetInventory().GetTotalWeight() + grave.GetTotalWeight() <= p.GetMaxCarryWeight();
        }

        /// <summary>
        /// Copies the 16 special cells into a 4 × 4 inventory at (n % 4, n / 4), so slot 6 lands at
        /// (2, 1), and stores it base64-encoded along with the base row count.
        /// </summary>
        internal static void SaveBackup(Player p)
        {
            Ensure(p); Inventory backup = new Inventory("Core Equipment backup", null, 4, 4);
            for (int n = 0; n < 16; n++) { ItemDrop.ItemData i = Item(n); if (i != null) backup.AddItem(i.Clone(), new Vector2i(n % 4, n / 4)); }
            ZPackage pk = new ZPackage(); backup.Save(pk);
            p.m_customData[BackupKey] = pk.GetBase64();
            p.m_customData[BaseKey] = baseRows.ToString();
        }
        /// <summary>
        /// Turns a requested base row count, kept at least 1, into the full height including the
        /// special rows: 5 rows at width 8 become 7. original keeps the base count for
        /// FinishResize, or -1 when the player is not local.
        /// </summary>
        internal static void PrepareResize(Player p, ref int rows, out int original)
        {
            original = -1;
            if (p == null || p != Player.m_localPlayer) return;
            owner = p; original = System.Math.Max(1, rows); baseRows = original;
            p.m_customData[BaseKey] = baseRows.ToString();
            rows = baseRows + (16 + p.GetInventory().GetWidth() - 1) / p.GetInventory().GetWidth();
        }
        /// <summary>
        /// Stores the base count, rebuilds the height, sizes the inventory view to the base rows
        /// only and validates the cells again.
        /// </summary>
        internal static void FinishResize(Player p, int original)
        {
            if (original < 0 || !p) return;
            p.m_customData[BaseKey] = original.ToString();
            p.AddUniqueKeyValue("invrows", original.ToString());
            baseRows = original; owner = p; Extend();
            if (InventoryGui.instance) InventoryGui.instance.SetInventorySize(baseRows);
            Validate(CorePlugin.Ready); slotsDirty = true;
        }
        /// <summary>
        /// While restoring is set, the equip hooks and reconciliation leave items where they are.
        /// </summary>
        internal static void BeginLoad(Player p) { if (p == Player.m_localPlayer) { owner = p; restoring = true; } }
        /// <summary>
        /// Rebuilds the layout the way Ensure does, reconciles, then clears any drag still held in
        /// the inventory view.
        /// </summary>
        internal static void EndLoad(Player p)
        {
            if (p != Player.m_localPlayer) return;
            if (restoring)
            {
                owner = p;
                ReadBaseRows(p); Extend(); MigrateLegacy(); restoring = false; Validate(CorePlugin.Ready);
                ReconcileEquipment(); slotsDirty = true;
                if (InventoryGui.instance && DraggedItem(InventoryGui.instance)!=null) ClearDrag(InventoryGui.instance,null,null,1);
                Notify(p.GetInventory(), true, false);
            }
        }

        /// <summary>
        /// For players other than the local one, sets the visible gear from items in wearable
        /// cells, using their stored base row count or 4. The last item of each type wins, except
        /// utilities, where the first one found is kept; missing pieces get hash 0 or an empty
        /// trinket name.
        /// </summary>
        internal static void ApplyPreviewVisuals(Player p)
        {
            if (!p || p == Player.m_localPlayer) return;
            VisEquipment vis = p.GetComponent<VisEquipment>(); if (!vis) return;
            int rows = 4; string raw; int n;
            if (p.m_customData.TryGetValue(BaseKey, out raw) && int.TryParse(raw, out n) && n > 0) rows = n;
            ItemDrop.ItemData head = null, shoulder = null, chest = null, legs = null, trinket = null, utility = null;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                // Slot index from the grid cell: width 8, 4 rows and cell (1, 5) give 9.
                int slot = (item.m_gridPos.y - rows) * p.GetInventory().GetWidth() + item.m_gridPos.x;
                if (slot < 0 || slot >= 16 || !IsWearableSlot(slot)) continue;
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: head = item; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: shoulder = item; break;
                    case ItemDrop.ItemData.ItemType.Chest: chest = item; break;
                    case ItemDrop.ItemData.ItemType.Legs: legs = item; break;
                    case ItemDrop.ItemData.ItemType.Trinket: trinket = item; break;
                    case ItemDrop.ItemData.ItemType.Utility: if (utility == null) utility = item; break;
                }
            }
            vis.SetHelmetItem(Hash(head));
            vis.SetShoulderItem(Hash(shoulder), shoulder != null ? shoulder.m_variant : 0,
                shoulder != null ? shoulder.m_quality : 0);
            vis.SetChestItem(Hash(chest));
            vis.SetLegItem(Hash(legs));
            vis.SetTrinketItem(trinket != null && trinket.m_dropPrefab != null
                ? trinket.m_dropPrefab.name : "");
            vis.SetUtilityItem(Hash(utility));
        }
        /// <summary>
        /// Stable hash of the drop prefab name, or 0 when there is no item or prefab.
        /// </summary>
        static int Hash(ItemDrop.ItemData i)
        { return i != null && i.m_dropPrefab ? StringExtensionMethods.GetStableHashCode(i.m_dropPrefab.name) : 0; }

        internal static bool Restoring { get { return restoring; } }
        /// <summary>
        /// Rows the UI should show for the bound player's inventory, or -1 for any other inventory.
        /// </summary>
        internal static int VisibleRows(Inventory i) { return owner && i == owner.GetInventory() ? baseRows : -1; }
        internal static int BaseRows { get { return baseRows; } }
        /// <summary>
        /// Cell to slot, the inverse of Pos: width 8, 4 base rows and cell (3, 5) give 11; base-row
        /// cells and cells past 15 give -1.
        /// </summary>
        internal static int SpecialIndex(Vector2i p)
        {
            if (!owner || p.y < baseRows) return -1;
            int n = (p.y - baseRows) * owner.GetInventory().GetWidth() + p.x; return n < 0 || n >= 16 ? -1 : n;
        }
        internal static string SlotName(int n) { return n < 0 || n >= Names.Length ? "" : Names[n]; }
        internal static string LocationName(int n) { return n < 0 ? "Vanilla Inventory" : SlotName(n); }
        internal static bool IsWearableSlot(int n)
        {
            return n == 0 || n == 1 || n == 4 || n == 5 || n == 8 || n == 9 || n == 12 || n == 13;
        }
        internal static bool IsArrowSlot(int n) { return n == 2 || n == 6 || n == 10 || n == 14; }
        /// <summary>
        /// Cells whose occupant is tracked as equipped: the eight wearable cells and the four arrow
        /// cells, never the consumable cells.
        /// </summary>
        internal static bool IsEquipmentStateSlot(int n) { return IsWearableSlot(n) || IsArrowSlot(n); }
        internal static bool Minimized { get { return minimized != null && minimized.Value; } }
        internal static bool Compact { get { return compact != null && compact.Value; } }
        /// <summary>
        /// Leaving minimized mode also leaves compact mode.
        /// </summary>
        internal static void ToggleMinimized()
        {
            if (minimized == null) return;
            if (minimized.Value) { minimized.Value = false; compact.Value = false; }
            else minimized.Value = true;
        }
        /// <summary>
        /// From minimized mode this switches straight to compact; otherwise it flips compact.
        /// </summary>
        internal static void ToggleCompact()
        {
            if (compact == null) return;
            if (minimized.Value) { minimized.Value = false; compact.Value = true; }
            else compact.Value = !compact.Value;
        }
        internal static Vector2 PanelPosition
        {
            get { return panelPosition != null ? panelPosition.Value : new Vector2(615, 28); }
            set { if (panelPosition != null) panelPosition.Value = value; }
        }
        /// <summary>
        /// While set, BeforeEquip and AfterUnequip skip their slot handling.
        /// </summary>
        internal static void SetNativeTransfer(bool value) { nativeTransfer = value; }
        internal static ItemDrop.ItemData DraggedItem(InventoryGui gui)
        { return gui ? DragItem(gui) : null; }
        internal static Inventory DraggedInventory(InventoryGui gui)
        { return gui ? DragInventory(gui) : null; }
        internal static void ClearNativeDrag(InventoryGui gui)
        { if (gui) ClearDrag(gui, null, null, 1); }
        internal static void NotifyInventory()
        { if (owner) Notify(owner.GetInventory(), true, false); }
        internal static void LogDrag(string message) { CorePlugin.LogEquipment("Drag " + message); }
        /// <summary>
        /// Writes the layout log only on the first call, since nothing resets layoutLogged.
        /// </summary>
        internal static void LogLayoutOnce(float width, float height, float horizontalInset,
            float verticalInset, float step)
        {
            if (layoutLogged) return;
            layoutLogged = true;
            CorePlugin.LogEquipment("Layout full panel=" + width.ToString("0.#") + "x" + height.ToString("0.#") +
                " inset=" + horizontalInset.ToString("0.#") + "," + verticalInset.ToString("0.#") +
                " step=" + step.ToString("0.#"));
        }
    }
}
