using HarmonyLib;

// Hooks into PrivateArea.SetEnabled, Awake, and OnDestroy to invalidate the
// storage registry when wards are created, enabled/disabled, or destroyed.
namespace AllaRio.CoreStorage;

[HarmonyPatch(typeof(PrivateArea), "SetEnabled")]
internal static class WardChange
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Runs on every call, even when the enabled state is unchanged.
        StorageRegistry.Invalidate();
    }
}

[HarmonyPatch(typeof(PrivateArea), "Awake")]
internal static class WardCreate
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        StorageRegistry.Invalidate();
    }
}

[HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
internal static class WardDestroy
{
    [HarmonyPostfix]
    private static void Postfix(PrivateArea __instance)
    {
        // Drop the stored revision first so the dictionary does not keep destroyed ward instances
        // alive.
        WardNetworkRevision.Remove(__instance);
        StorageRegistry.Invalidate();
    }
}
