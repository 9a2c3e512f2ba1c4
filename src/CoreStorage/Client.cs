/*
 * After InventoryGui.Awake, a component is added to the player grid's object, and its Update runs
 * QuickStack.Tick each frame, so ticking follows that object's lifetime and active state.
 */
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CoreStorage;

public enum ChestMode { MyChests, PlayerChests }

public sealed class QuickStackInput : MonoBehaviour
{
    private void Update()
    {
        // The key itself is read once a frame by CorePlugin.Update (QuickStack.UpdateInput).
        QuickStack.Tick();
    }
}

[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class AttachQuickStack
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        __instance.m_playerGrid.gameObject.AddComponent<QuickStackInput>();
    }
}
