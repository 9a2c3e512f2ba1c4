using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CoreStorage;

public enum ChestMode { MyChests, PlayerChests }

public sealed class QuickStackInput : MonoBehaviour
{
    private void Update()
    {
        QuickStack.Tick();
        if (!QuickStack.Context) return;
        if (!CoreInput.IsDown(StoragePolicy.ClientQuickStackKey.Value)) return;
        // Deposits only on the frame the key goes down and while the context is set; Tick runs
        // first every frame, even when no deposit happens.
        QuickStack.Deposit(Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class AttachQuickStack
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        // Added to the player grid, so the key is only polled while the inventory screen exists
        // and is active.
        __instance.m_playerGrid.gameObject.AddComponent<QuickStackInput>();
    }
}
