using HarmonyLib;

namespace AllaRio.ValheimCore;

// While a ValheimCore window is open, the player controller takes no input.
[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class MenuInput
{
    [HarmonyPostfix]
    static void Postfix(ref bool __result)
    {
        if (CoreUiWindows.Active)
        {
            __result = false;
        }
    }
}

// The player's own input poll is blocked the same way.
[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class MenuPlayerInput
{
    [HarmonyPostfix]
    static void Postfix(ref bool __result)
    {
        if (CoreUiWindows.Active)
        {
            __result = false;
        }
    }
}

// The vanilla menu does not update while a ValheimCore window is open or in the frame a window
// consumed Escape, so one Escape never also opens or closes the vanilla menu.
[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
internal static class MenuEscape
{
    /// <summary>
    /// Skipping the whole update covers both cases: a window still open, and the frame where Escape
    /// closed the last one.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix() => !CoreUiWindows.Active && CoreUiWindows.EscapeConsumedFrame != UnityEngine.Time.frameCount;
}
