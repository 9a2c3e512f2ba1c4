using HarmonyLib;
using UnityEngine;

namespace AllaRio.ValheimCore;

// While connected, cheats count as enabled only for a server-run command or for an admin with
// cheats switched on.
[HarmonyPatch(typeof(Terminal), "IsCheatsEnabled")]
internal static class AdminCheats
{
    /// <summary>
    /// Runs last so this answer overrides any other postfix that set the flag.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        // Offline play is left to the game's own result; only a connected session is narrowed.
        if (ZNet.instance)
        {
            __result = CorePlugin.ExecutingServerCommand || CorePlugin.CanAdmin && Terminal.m_cheat;
        }
    }
}

// Admins with cheats on may run the commands ValheimCore lists as local.
[HarmonyPatch(typeof(Terminal.ConsoleCommand), "IsValid")]
internal static class AdminLocalCommands
{
    [HarmonyPostfix]
    private static void Postfix(Terminal.ConsoleCommand __instance, Terminal context, ref bool __result)
    {
        // Only widens a command the game already rejected; it never turns a valid command off.
        if (!__result && CorePlugin.CanAdmin && Terminal.m_cheat && CorePlugin.LocalCommands.Contains(__instance.Command))
        {
            __result = true;
        }
    }
}
