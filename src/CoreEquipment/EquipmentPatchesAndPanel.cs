/*
 * Hooks the game's player, inventory, equipment and tombstone methods with Harmony and forwards
 * each call to EquipmentModule. Most hooks come in pairs: a prefix opens an operation, and a
 * postfix or finalizer closes it, carrying per-call data through __state. Several postfixes only
 * hide rows past VisibleRows from the native empty-slot logic, or turn a native false into true.
 * NativeEquipmentPanel takes the 16 grid elements that follow the first BaseRows rows of the
 * player grid and re-parents them into a separate, draggable panel. Its static state is built
 * lazily, cached through LayoutSignature, and torn down by Clear when the InventoryGui changes or
 * is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AllaRio.CoreEquipment
{
    /// <summary>
    /// The prefix runs before the native save, so whatever SaveBackup does to the player is already
    /// in place when the save runs.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class EqSave
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance) => EquipmentModule.SaveBackup(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    internal static class EqResize
    {
        /// <summary>
        /// PrepareResize may rewrite the row count the native method receives, and it hands a value
        /// to the postfix through __state. Harmony keeps __state per call, so the two halves of one
        /// resize always pair up.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref int rows, out int __state)
        {
            EquipmentModule.PrepareResize(__instance, ref rows, out __state);
        }

        /// <summary>
        /// There is no finalizer here, so FinishResize is skipped if SetInventorySize throws.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Player __instance, int __state) => EquipmentModule.FinishResize(__instance, __state);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    internal static class EqEmpty
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ref Vector2i __result)
        {
            // A negative row count means EquipmentModule does not manage this inventory, and the
            // native result is kept.
            int rows = EquipmentModule.VisibleRows(__instance);
            if (rows < 0)
            {
                return;
            }
            // A native hit at or below the visible rows lands in the reserved area, so the visible
            // rows are searched again row by row. For example, with width 8 and 4 visible rows, a
            // native (0,4) triggers a scan of rows 0 to 3; if (3,2) is the first free cell, it
            // becomes the result.
            if (__result.y >= rows)
            {
                __result = new Vector2i(-1, -1);
                // The `__result.x < 0` test ends the outer loop, because the break only leaves the
                // inner loop.
                for (int y = 0; y < rows && __result.x < 0; ++y)
                {
                    for (int x = 0; x < __instance.GetWidth(); ++x)
                    {
                        if (__instance.GetItemAt(x, y) == null)
                        {
                            __result = new Vector2i(x, y);
                            break;
                        }
                    }
                }
            }
            // This runs both when the native search found nothing (x is -1) and when the rescan
            // found no free visible cell, giving DirectPosition the last chance to choose a cell.
            if (__result.x < 0)
            {
                EquipmentModule.DirectPosition(__instance, ref __result);
            }
        }
    }

    /// <summary>
    /// Targets the (ItemData, int) overload. The postfix can only turn a refusal into an
    /// acceptance, never the reverse.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class EqCanDirect
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!__result && EquipmentModule.CanDirectAdd(__instance, item))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class EqDirectPickup
    {
        /// <summary>
        /// BeginDirectPickup runs before the native pickup. EndDirectPickup also receives whether
        /// the pickup succeeded. Without a finalizer, EndDirectPickup does not run if Pickup
        /// throws.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, GameObject go) => EquipmentModule.BeginDirectPickup(__instance, go);

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, GameObject go, bool __result) => EquipmentModule.EndDirectPickup(__instance, go, __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class EqEmptyCount
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ref int __result)
        {
            // As in the empty-slot search, a negative value leaves the native count untouched.
            int rows = EquipmentModule.VisibleRows(__instance);
            if (rows < 0)
            {
                return;
            }
            int used = 0;
            // Each item counts once, by its grid position, whatever its size.
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (item.m_gridPos.y < rows)
                {
                    ++used;
                }
            }
            // Free cells are counted only in the visible rows. For example, 4 rows by 8 columns
            // with 10 items in those rows gives 32 - 10 = 22, however full the reserved rows are.
            __result = rows * __instance.GetWidth() - used;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class EqLoad
    {
        /// <summary>
        /// BeginLoad opens the load. EndLoad is reached from both the postfix and the finalizer, so
        /// after a successful load it runs twice and must tolerate a repeat call.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance) => EquipmentModule.BeginLoad(__instance);

        [HarmonyPostfix]
        private static void Postfix(Player __instance) => EquipmentModule.EndLoad(__instance);

        [HarmonyFinalizer]
        private static Exception Finalizer(Player __instance, Exception __exception)
        {
            // Harmony runs finalizers whether or not Load threw. Returning the same exception
            // rethrows it unchanged, and returning null means none was thrown.
            EquipmentModule.EndLoad(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class EqGraveTransfer
    {
        /// <summary>
        /// The finalizer always pairs EndGraveTransfer with this call, even if CreateTombStone
        /// throws.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance) => EquipmentModule.BeginGraveTransfer(__instance);

        [HarmonyFinalizer]
        private static Exception Finalizer(Player __instance, Exception __exception)
        {
            EquipmentModule.EndGraveTransfer(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.EasyFitInInventory))]
    internal static class EqGraveFit
    {
        [HarmonyPostfix]
        private static void Postfix(Player player, Container ___m_container, ref bool __result)
        {
            if (!__result && ___m_container)
            {
                __result = EquipmentModule.TombstoneFits(player, ___m_container.GetInventory());
            }
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
    internal static class EqGraveTakeAll
    {
        /// <summary>
        /// Both take-all paths, the tombstone's own and the inventory GUI's, end in
        /// RestoreFromTombstone.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => EquipmentModule.RestoreFromTombstone();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    internal static class EqGraveGuiTakeAll
    {
        [HarmonyPostfix]
        private static void Postfix(Container ___m_currentContainer)
        {
            // This filter keeps the GUI take-all on ordinary containers from triggering the
            // restore.
            if (___m_currentContainer && ___m_currentContainer.GetComponent<TombStone>())
            {
                EquipmentModule.RestoreFromTombstone();
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupCharacterPreview))]
    internal static class EqPreview
    {
        [HarmonyPostfix]
        private static void Postfix(FejdStartup __instance)
        {
            // Applies to the preview character shown on the start screen.
            EquipmentModule.ApplyPreviewVisuals(__instance.GetPreviewPlayer());
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EqEquip
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes. When BeforeEquip returns false,
        /// the native EquipItem is skipped and the __result it set is what callers see.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, ref EquipmentModule.EquipState __state)
        {
            return EquipmentModule.BeforeEquip(__instance, item, ref __result, ref __state);
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, EquipmentModule.EquipState __state)
        {
            EquipmentModule.AfterEquip(__instance, item, __result, __state);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Humanoid __instance, EquipmentModule.EquipState __state, Exception __exception)
        {
            // The finalizer gets the same EquipState and decides through FinishEquip which
            // exception, if any, continues to propagate.
            return EquipmentModule.FinishEquip(__instance, __state, __exception);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class EqUnequip
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item) => EquipmentModule.AfterUnequip(__instance, item);
    }

    /// <summary>
    /// The method is private, so it is looked up by string name. Only the local player's queued
    /// actions are passed to CancelPendingAction.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RemoveEquipAction")]
    internal static class EqCancelQueuedAction
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                EquipmentModule.CancelPendingAction(item);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class EqIsEquipped
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // A null item maps to (-1,-1) so that SpecialIndex still gets a position.
            int i = EquipmentModule.SpecialIndex(item != null ? item.m_gridPos : new Vector2i(-1, -1));
            // The override applies only to the local player, only outside
            // EquipmentModule.Restoring, and only for special indices 9 and 13 when the native
            // answer is false. In that case the item's own m_equipped flag decides the result.
            if (__instance == Player.m_localPlayer && !EquipmentModule.Restoring && !__result && (i == 9 || i == 13))
            {
                if (item.m_equipped)
                {
                    __result = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    internal static class EqEffects
    {
        /// <summary>
        /// Private field of Humanoid holding the status effects attached through equipment,
        /// accessed by reference so that changes go to the live set.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> EquipmentStatusEffects = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            HashSet<StatusEffect> set = EquipmentStatusEffects(__instance);
            foreach (ItemDrop.ItemData u in EquipmentModule.ExtraUtilities())
            {
                if (u.m_shared.m_equipStatusEffect)
                {
                    set.Remove(u.m_shared.m_equipStatusEffect);
                }
            }
        }

        /// <summary>
        /// Puts each extra utility's equip effect back into the set and starts it on the status
        /// effect manager if it is not already active. Restore is reached from both the postfix and
        /// the finalizer, so a normal call runs it twice. The second pass changes nothing, because
        /// HashSet.Add ignores duplicates and HaveStatusEffect is already true.
        /// </summary>
        private static void Restore(Humanoid h)
        {
            if (h != Player.m_localPlayer)
            {
                return;
            }
            HashSet<StatusEffect> set = EquipmentStatusEffects(h);
            SEMan man = h.GetSEMan();
            foreach (ItemDrop.ItemData u in EquipmentModule.ExtraUtilities())
            {
                if (!u.m_shared.m_equipStatusEffect)
                {
                    continue;
                }
                StatusEffect se = u.m_shared.m_equipStatusEffect;
                set.Add(se);
                if (!man.HaveStatusEffect(se))
                {
                    man.AddStatusEffect(se, false, 0, 0f);
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance) => Restore(__instance);

        [HarmonyFinalizer]
        private static Exception Finalizer(Humanoid __instance, Exception __exception)
        {
            Restore(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateModifiers))]
    internal static class EqModifiers
    {
        /// <summary>
        /// A static private field, read with GetValue(null), that lists the SharedData float fields
        /// feeding the player's equipment modifier array.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ModifierSourceFields = AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");
        private static readonly AccessTools.FieldRef<Player, float[]> ModifierValues = AccessTools.FieldRefAccess<Player, float[]>("m_equipmentModifierValues");
        /// <summary>
        /// Cached by-reference getters, one per source field, in the same order as that list.
        /// </summary>
        private static AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[] getters;

        /// <summary>
        /// Builds the getters lazily and rebuilds them only when the field count changes. It
        /// returns false while the source list is null, which makes the postfix do nothing.
        /// </summary>
        private static bool Resolve()
        {
            var fields = (System.Reflection.FieldInfo[])ModifierSourceFields.GetValue(null);
            if (fields == null)
            {
                return false;
            }
            if (getters != null && getters.Length == fields.Length)
            {
                return true;
            }
            getters = new AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[fields.Length];
            for (int i = 0; i < fields.Length; ++i)
            {
                getters[i] = AccessTools.FieldRefAccess<ItemDrop.ItemData.SharedData, float>(fields[i]);
            }
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Resolve())
            {
                return;
            }
            // Runs after the native pass has filled this array, so the values here add to the
            // native totals.
            float[] values = ModifierValues(__instance);
            if (values == null)
            {
                return;
            }
            foreach (ItemDrop.ItemData u in EquipmentModule.ExtraUtilities())
            {
                // Both bounds are checked so that a length mismatch never indexes past either
                // array. For example, with 5 values and two extra utilities, each values[i] gains
                // both items' field i.
                for (int i = 0; i < values.Length && i < getters.Length; ++i)
                {
                    values[i] += getters[i](u.m_shared);
                }
            }
        }
    }

    internal static class NativeEquipmentPanel
    {
        /// <summary>
        /// All panel state is static and tied to one InventoryGui instance. Clear resets every
        /// field so that the next Update rebuilds from scratch.
        /// </summary>
        private static InventoryGui gui;
        private static InventoryGrid grid;
        private static RectTransform background;
        private static RectTransform slotRoot;
        private static RectTransform hiddenRoot;
        private static Image sourceImage;
        private static Image targetImage;
        private static TMPro.TMP_Text title;
        private static UnityEngine.UI.Button compactButton;
        private static UnityEngine.UI.Button minimizeButton;
        /// <summary>
        /// A temporary position override used while dragging. Null means the saved
        /// EquipmentModule.PanelPosition is used.
        /// </summary>
        private static Vector2? position;
        /// <summary>
        /// Private list of the grid's slot elements, in row-major order, so that index y * width +
        /// x is cell (x, y).
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// -1 can never equal BaseRows, so the first Update always resizes the native GUI.
        /// </summary>
        private static int lastRows = -1;
        private static bool layoutValid;
        private static LayoutSignature lastLayout;

        internal static void Update(InventoryGrid candidate)
        {
            InventoryGui native = InventoryGui.instance;
            // Only the local player's grid in the current InventoryGui is handled. Other grids,
            // such as container grids, fall through.
            if (!native || candidate != native.m_playerGrid || !Player.m_localPlayer)
            {
                return;
            }
            // A new InventoryGui instance means the old panel objects belong to a previous GUI, so
            // they are cleared before the new references are stored.
            if (gui != native)
            {
                Clear();
                gui = native;
                grid = candidate;
            }
            Ensure();
            // Ensure leaves background null when the native "Bkg" child is missing, so the build
            // is retried on the next Update.
            if (!background || !slotRoot)
            {
                return;
            }
            if (lastRows != EquipmentModule.BaseRows)
            {
                // The native GUI is resized only when BaseRows changes, and this marks the layout
                // stale.
                gui.SetInventorySize(EquipmentModule.BaseRows);
                lastRows = EquipmentModule.BaseRows;
                layoutValid = false;
            }
            // The grid root height follows BaseRows on every call. For example, 4 rows with an
            // element space of 70 gives 280.
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, EquipmentModule.BaseRows * grid.m_elementSpace);
            UpdateLayout();
        }

        private static void Ensure()
        {
            // Builds the panel only once per GUI, keyed on whether the background exists.
            if (background)
            {
                return;
            }
            RectTransform source = gui.m_player.Find("Bkg") as RectTransform;
            if (!source)
            {
                return;
            }
            sourceImage = source.GetComponent<Image>();
            // The panel background is a copy of the native player background, anchored at the
            // parent's top-left corner with a centred pivot. That lets UpdateLayout place it from
            // its top-left corner plus half its size.
            background = UnityEngine.Object.Instantiate(source, gui.m_player, false);
            background.name = "ValheimCore Equipment Bkg";
            background.anchorMax = background.anchorMin = new Vector2(0f, 1f);
            background.pivot = new Vector2(0.5f, 0.5f);
            background.localScale = Vector3.one;
            targetImage = background.GetComponent<Image>();
            if (targetImage)
            {
                // Raycasts must reach the background for the attached PanelDragHandle to receive
                // drag events.
                targetImage.raycastTarget = true;
            }
            background.gameObject.AddComponent<PanelDragHandle>();
            // The slot container stretches over the whole background, so slot coordinates are
            // measured from the panel's top-left corner.
            slotRoot = Root("ValheimCore Equipment Slots", background, true);
            slotRoot.anchorMin = Vector2.zero;
            slotRoot.anchorMax = Vector2.one;
            slotRoot.pivot = new Vector2(0.5f, 0.5f);
            slotRoot.offsetMin = slotRoot.offsetMax = Vector2.zero;

            // Hidden slots are parked here. The root is inactive and far off-screen, and it sits
            // under gui.m_player rather than the background.
            hiddenRoot = Root("ValheimCore Hidden Equipment Cells", gui.m_player, false);
            hiddenRoot.anchoredPosition = new Vector2(-100000f, -100000f);

            title = AllaRio.CoreInventory.NativeUi.Text(background, gui.m_playerName, "Equipment", new Vector2(180f, 24f));
            title.alignment = TMPro.TextAlignmentOptions.Left;
            title.raycastTarget = false;
            compactButton = Button("▦", EquipmentModule.ToggleCompact);
            minimizeButton = Button("_", EquipmentModule.ToggleMinimized);
            layoutValid = false;
        }

        private static RectTransform Root(string name, Transform parent, bool active)
        {
            // Creates an empty RectTransform object with the same top-left anchor and centred
            // pivot used by the panel.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.SetActive(active);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        private static UnityEngine.UI.Button Button(string text, Action action)
        {
            // Builds a button on the panel background that takes its look from the native drop
            // button when one exists, and calls the given action on click.
            GameObject go = new GameObject("Equipment " + text, typeof(RectTransform), typeof(Image), typeof(UnityEngine.UI.Button));
            go.transform.SetParent(background, false);
            Image image = go.GetComponent<Image>();
            Image source = gui.m_dropButton ? gui.m_dropButton.GetComponent<Image>() : null;
            if (source)
            {
                image.sprite = source.sprite;
                image.overrideSprite = source.overrideSprite;
                image.type = source.type;
                image.material = source.material;
                image.color = source.color;
            }
            UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
            b.targetGraphic = image;
            if (gui.m_dropButton)
            {
                b.colors = gui.m_dropButton.colors;
                b.transition = gui.m_dropButton.transition;
            }
            b.onClick.AddListener(delegate { action(); });
            TMPro.TMP_Text label = AllaRio.CoreInventory.NativeUi.Text(go.transform, gui.m_playerName, text, new Vector2(24f, 22f));
            label.rectTransform.anchoredPosition = Vector2.zero;
            return b;
        }

        /// <summary>
        /// The panel's top-left corner: the drag override if one is set, otherwise the saved
        /// position.
        /// </summary>
        private static Vector2 Base => position ?? EquipmentModule.PanelPosition;

        internal static void UpdateLayout()
        {
            if (!gui || !grid || !background)
            {
                return;
            }

            List<InventoryElement> el = Elements(grid);
            int width = grid.GetInventory().GetWidth();
            // Index of the first special element, meaning the first element after BaseRows full
            // rows. For example, 4 rows of width 8 gives 32, so elements 32 to 47 are the 16 panel
            // slots.
            int first = EquipmentModule.BaseRows * width;

            int firstSpecialId;
            // The instance ID of the first special element goes into the signature, so a rebuilt
            // element list forces a relayout. A missing element is recorded as 0.
            if (first >= 0 && first < el.Count && el[first])
            {
                firstSpecialId = el[first].GetInstanceID();
            }
            else
            {
                firstSpecialId = 0;
            }
            int unlockMask = 0;
            // Each of the 16 slots sets one bit when unlocked. For example, slots 0 and 3 unlocked
            // give 0b1001 = 9.
            for (int i = 0; i < 16; ++i)
            {
                if (EquipmentModule.Unlocked(i))
                {
                    unlockMask |= 1 << i;
                }
            }

            // Minimized overrides compact, so the two modes never apply at once.
            bool mini = EquipmentModule.Minimized, compact = EquipmentModule.Compact && !mini;
            LayoutSignature signature = new LayoutSignature
            {
                Mini = mini,
                Compact = compact,
                Touch = ZInput.IsTouchActive(),
                BaseRows = EquipmentModule.BaseRows,
                Width = width,
                Elements = el.Count,
                FirstSpecial = firstSpecialId,
                UnlockMask = unlockMask,
                Step = grid.m_elementSpace,
                Position = Base
            };
            // Skips the relayout when nothing in the signature changed. An input that is not in
            // the signature does not trigger a relayout by itself.
            if (layoutValid && lastLayout.Equals(signature))
            {
                return;
            }
            lastLayout = signature;
            layoutValid = true;

            // Slot pitch is at least 60 units. pad is the inner margin of the compact and
            // minimized modes, and top is the header strip height.
            float s = Mathf.Max(60f, grid.m_elementSpace), pad = 8f, top = 30f;
            bool full = !mini && !compact;
            int columns = compact ? 2 : 4;
            int rows = mini ? 0 : 4;
            float extraHeight = full ? 20f : 0f;
            // Full mode is square and centres 4 columns. With s = 70: height 30 + 280 + 40 = 350,
            // width 350, and x0 = (350 - 280) / 2 = 35. Compact gives height 318 and width
            // max(150, 156) = 156. Minimized has no rows, so height is 38 and width is max(150,
            // 296) = 296.
            float height = top + rows * s + (full ? extraHeight * 2f : pad),
                panelWidth = full ? height : Mathf.Max(150f, columns * s + pad * 2f),
                x0 = full ? (panelWidth - columns * s) / 2f : pad;
            SyncBackground();
            background.sizeDelta = new Vector2(panelWidth, height);
            // The background's pivot is centred, so half its size is added to put its top-left
            // corner at Base.
            background.anchoredPosition = Base + new Vector2(panelWidth / 2f, -height / 2f);
            // Header controls sit at y = -15, the middle of the 30-unit top strip. The two buttons
            // are pinned to the right edge.
            Place(title, new Vector2(10f + (panelWidth - 70f) / 2f, -15f), new Vector2(panelWidth - 70f, 24f));
            Place(compactButton, new Vector2(panelWidth - 43f, -15f), new Vector2(24f, 22f));
            Place(minimizeButton, new Vector2(panelWidth - 16f, -15f), new Vector2(24f, 22f));
            AllaRio.CoreInventory.NativeUi.SetButtonText(minimizeButton, mini ? "□" : "_");
            int shownIndex = 0;
            EquipmentModule.LogLayoutOnce(panelWidth, height, x0, extraHeight, s);
            for (int n = 0; n < 16; ++n)
            {
                // Slots whose element is missing or outside the list are skipped, and they take no
                // compact position.
                int idx = first + n;
                if (idx < 0 || idx >= el.Count || !el[idx])
                {
                    continue;
                }
                InventoryElement e = el[idx];
                if (!Shown(n, mini, compact))
                {
                    Park(e.gameObject);
                    continue;
                }
                e.gameObject.SetActive(true);
                if (e.gameObject.transform.parent != slotRoot)
                {
                    e.gameObject.transform.SetParent(slotRoot, false);
                }
                RectTransform r = e.GetElementRectTransform();
                r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.localScale = Vector3.one;
                int ordinal;

                // Compact mode packs the shown slots into 2 columns in the order shown. Full mode
                // keeps each slot's own 4-column position.
                if (compact)
                {
                    ordinal = shownIndex;
                    ++shownIndex;
                }
                else
                {
                    ordinal = n;
                }

                // Worked case: in compact mode, slot 6 is the third slot shown, so its ordinal is
                // 2, giving column 0 and row 1. In full mode, slot 5 is column 1 and row 1.
                int column = compact ? ordinal % 2 : ordinal % 4, row = compact ? ordinal / 2 : ordinal / 4;
                float px = full ? x0 : pad,
                    py = top + (full ? extraHeight : 0f);
                // Coordinates are slot centres from the top-left corner. For full mode with s =
                // 70, slot 5 lands at (35 + 35 + 70, -50 - 35 - 70) = (140, -155).
                r.anchoredPosition = new Vector2(px + s * 0.5f + column * s, -py - s * 0.5f - row * s);
                // Locked slots stay visible but cannot be clicked.
                e.m_button.interactable = EquipmentModule.Unlocked(n);
                SetLabel(e.gameObject, n);
            }
            // Grid elements past the 16 panel slots are also parked, so none of them stay in the
            // native grid.
            for (int n = first + 16; n < el.Count; ++n)
            {
                if (el[n] != null)
                {
                    Park(el[n].gameObject);
                }
            }
            // Raises the panel above the other children of the player area, and then the slots,
            // title and buttons within it, so the buttons draw on top of the slots.
            background.SetAsLastSibling();
            slotRoot.SetAsLastSibling();
            title.transform.SetAsLastSibling();
            compactButton.transform.SetAsLastSibling();
            minimizeButton.transform.SetAsLastSibling();
        }

        private static bool Shown(int n, bool mini, bool compact)
        {
            // Minimized shows nothing. Compact shows only the last two of each group of four,
            // which are slots 2, 3, 6, 7, 10, 11, 14 and 15, eight in all.
            return !mini && (!compact || (n % 4) >= 2);
        }

        // Keep native part art and material assignments, while ValheimCore owns
        // size, scale, position, visibility, parent, and drag behavior.
        private static void SyncBackground()
        {
            // Called on every relayout, so changes to the source art are copied only when the
            // layout signature changes.
            if (!sourceImage || !targetImage)
            {
                return;
            }
            targetImage.sprite = sourceImage.sprite;
            targetImage.overrideSprite = sourceImage.overrideSprite;
            targetImage.color = sourceImage.color;
            targetImage.material = sourceImage.material;
            targetImage.type = sourceImage.type;
            targetImage.preserveAspect = sourceImage.preserveAspect;
            targetImage.fillCenter = sourceImage.fillCenter;
            targetImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
        }

        private static void SetLabel(GameObject go, int n)
        {
            // Reuses the element's "binding" text child to show the slot name. Elements without
            // one get no label.
            Transform tr = go.transform.Find("binding");
            if (!tr)
            {
                return;
            }
            TMPro.TMP_Text t = tr.GetComponent<TMPro.TMP_Text>();
            if (!t)
            {
                return;
            }
            t.enabled = true;
            t.text = EquipmentModule.SlotName(n);
            t.enableAutoSizing = true;
            t.fontSizeMin = 8f;
            t.fontSizeMax = 12f;
            t.alignment = TMPro.TextAlignmentOptions.Bottom;
            t.raycastTarget = false;
        }

        private static void Park(GameObject go)
        {
            if (!go)
            {
                return;
            }
            // When hiddenRoot is gone, the element is only deactivated and keeps its current
            // parent.
            go.SetActive(false);
            if (hiddenRoot && go.transform.parent != hiddenRoot)
            {
                go.transform.SetParent(hiddenRoot, false);
            }
        }

        private static void Place(Component c, Vector2 center, Vector2 size)
        {
            if (!c)
            {
                return;
            }
            // Centre-pivot, top-left anchoring, so `center` is measured from the parent's top-left
            // corner.
            RectTransform r = (RectTransform)c.transform;
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = center;
            r.sizeDelta = size;
            r.localScale = Vector3.one;
        }

        internal static void Clear()
        {
            // Slot elements are moved back under the native grid root before the roots are
            // destroyed. slotRoot is a child of the background, so destroying the background would
            // otherwise take the native elements with it.
            if (grid && grid.m_gridRoot)
            {
                if (slotRoot)
                {
                    while (slotRoot.childCount > 0)
                    {
                        slotRoot.GetChild(0).SetParent(grid.m_gridRoot, false);
                    }
                }
                if (hiddenRoot)
                {
                    while (hiddenRoot.childCount > 0)
                    {
                        hiddenRoot.GetChild(0).SetParent(grid.m_gridRoot, false);
                    }
                }
            }
            Destroy(background);
            // hiddenRoot lives under gui.m_player rather than the background, so it must be
            // destroyed separately.
            Destroy(hiddenRoot);
            background = null;
            hiddenRoot = slotRoot = null;
            title = null;
            minimizeButton = compactButton = null;
            position = default(Vector2?);
            gui = null;
            grid = null;
            lastRows = -1;
            targetImage = null;
            sourceImage = null;
            layoutValid = false;
            lastLayout = default(LayoutSignature);
        }

        private static void Destroy(UnityEngine.Object o)
        {
            // Uses Unity's overloaded truth test, so objects that are already destroyed are
            // skipped as well as null ones.
            if (o)
            {
                UnityEngine.Object.Destroy(o);
            }
        }

        /// <summary>
        /// A snapshot of every input UpdateLayout depends on. Equal snapshots mean the previous
        /// layout still holds.
        /// </summary>
        private struct LayoutSignature : IEquatable<LayoutSignature>
        {
            internal bool Mini;
            internal bool Compact, Touch;
            internal int BaseRows, Width, Elements, FirstSpecial, UnlockMask;
            internal float Step;
            internal Vector2 Position;

            public bool Equals(LayoutSignature x)
            {
                // Step is compared exactly. Unity's Vector2 == treats positions within a tiny
                // epsilon as equal.
                return Mini == x.Mini && Compact == x.Compact && Touch == x.Touch
                    && BaseRows == x.BaseRows && Width == x.Width && Elements == x.Elements
                    && FirstSpecial == x.FirstSpecial && UnlockMask == x.UnlockMask
                    && Step == x.Step && Position == x.Position;
            }
        }

        /// <summary>
        /// Attached to the panel background. It moves the panel by drag and saves the final
        /// position only when the drag ends.
        /// </summary>
        internal sealed class PanelDragHandle : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IEventSystemHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
        {
            private bool dragging;
            private Vector2 draft;
            private float scale = 1f;

            public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                // Only left-button drags move the panel.
                if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    return;
                }
                dragging = true;
                draft = EquipmentModule.PanelPosition;
                Canvas c = GetComponentInParent<Canvas>();
                // Pointer deltas are in screen pixels, so they are divided by the canvas scale.
                // For example, at scale 2 a 10-pixel drag moves the panel 5 units.
                scale = c && c.scaleFactor > 0f ? c.scaleFactor : 1f;
            }

            public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                if (!dragging)
                {
                    return;
                }
                draft += e.delta / scale;
                // Setting the override changes the signature's Position, so UpdateLayout relays
                // the panel out on every drag step.
                position = draft;
                UpdateLayout();
            }

            public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
            {
                if (!dragging)
                {
                    return;
                }
                dragging = false;
                // Commits the drag to the saved position and drops the override, so Base falls
                // back to EquipmentModule.PanelPosition.
                EquipmentModule.PanelPosition = draft;
                position = default(Vector2?);
                UpdateLayout();
            }

            private void OnDisable()
            {
                if (dragging)
                {
                    // If the panel is disabled mid-drag, the drag is ended so the position is
                    // still saved. The null argument is never read by OnEndDrag.
                    OnEndDrag(null);
                }
            }
        }

    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class NativeEquipmentGridUpdate
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGrid __instance) => NativeEquipmentPanel.Update(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDestroy))]
    internal static class NativeEquipmentCleanup
    {
        [HarmonyPostfix]
        private static void Postfix() => NativeEquipmentPanel.Clear();
    }
}
