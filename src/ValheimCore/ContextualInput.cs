using BepInEx.Configuration;
using AllaRio.CoreEquipment;
using AllaRio.CoreInventory;
using AllaRio.CoreStorage;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.ValheimCore;

// A keypress that triggers one of ValheimCore's own hotkeys (menu, slot lock, quick stack,
// equipment shortcuts) is hidden from the game's button polls in the same frame, so it does not
// also fire a game action.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
internal static class ContextualInput
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        // Only a press the game would see needs hiding; a false result stays false.
        if (!__result)
        {
            return;
        }

        // Slot lock and quick stack count only in their own context, so the same key still reaches
        // the game elsewhere.
        var windowHotkey = CorePlugin.MenuKey != null && CoreInput.IsDown(CorePlugin.MenuKey.Value);
        var slotLockHotkey = InventoryModule.SlotLockKey != null && CoreInput.IsDown(InventoryModule.SlotLockKey.Value) && SlotInput.LockContext;
        var quickStackHotkey = StoragePolicy.ClientQuickStackKey != null && CoreInput.IsDown(StoragePolicy.ClientQuickStackKey.Value) && QuickStack.Context;

        // Any one hotkey firing hides every button press this frame, not just the one sharing its
        // key.
        var consumed = windowHotkey || slotLockHotkey || quickStackHotkey || EquipmentModule.InputConsumedThisFrame || EquipmentModule.BoundShortcutDown;
        if (consumed)
        {
            __result = false;
        }
    }
}
