using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.ValheimCore;

// Infinite Fuel: server-pushed toggles, off by default, one each for lights, the kiln, the
// furnace, the blast furnace, the eitr refinery, cooking ovens and shield generators. Only the
// owner of an object refills it. The kiln is fed wood instead of fuel. Unknown Smelter
// descendants keep vanilla ore/fuel requirements.
internal static class Fuel
{
    internal static bool AnySmelterEnabled => CorePlugin.Settings.Kiln || CorePlugin.Settings.Furnace || CorePlugin.Settings.HighFurnace || CorePlugin.Settings.EitrRefinery;
    /// <summary>
    /// Objects are refilled only on the peer that owns them, so peers do not write the same ZDO.
    /// </summary>
    internal static bool Owner(ZNetView view) => CorePlugin.Ready && view && view.IsValid() && view.IsOwner();

    // Tops the fuel level up to one whenever it has run out.
    internal static void Refill(ZNetView view)
    {
        // Fuel at or below zero becomes exactly 1; a partly filled fireplace keeps its current
        // value.
        if (view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f)
        {
            view.GetZDO().Set(ZDOVars.s_fuel, 1f);
        }
    }

    // Applies the server's processor capacity to the ore and fuel slots a processor already has.
    // The original values are cached per instance, and the capacity is reassigned only when the
    // setting changes.
    private static readonly ConditionalWeakTable<Smelter, CapacityCache> Capacities = new();

    sealed class CapacityCache
    {
        internal int Ore;
        internal int Fuel;
        internal int Applied = -1;
    }

    internal static void ApplyCapacity(Smelter smelter)
    {
        if (!CorePlugin.Ready || smelter == null)
        {
            return;
        }
        // Vanilla values are captured once, on first sight, so later passes never read an already
        // overridden capacity.
        var entry = Capacities.GetValue(smelter, static instance => new CapacityCache { Ore = instance.m_maxOre, Fuel = instance.m_maxFuel });
        var capacity = CorePlugin.Settings.ProcessorCapacity;
        // Applied starts at -1, so the first call always writes; after that, writes happen only
        // when the setting changes.
        if (entry.Applied == capacity)
        {
            return;
        }
        // A slot that starts at zero stays zero, so a processor without fuel does not gain a fuel
        // slot.
        if (entry.Ore > 0)
        {
            smelter.m_maxOre = capacity;
        }
        if (entry.Fuel > 0)
        {
            smelter.m_maxFuel = capacity;
        }
        entry.Applied = capacity;
    }

    // Processor kind by prefab name, cached per instance; unknown smelters stay Other.
    sealed class KindCache
    {
        internal SmelterKind Value;
    }

    static readonly ConditionalWeakTable<Smelter, KindCache> Kinds = new();
    internal enum SmelterKind { Other, Kiln, Furnace, HighFurnace, EitrRefinery }

    internal static SmelterKind Kind(Smelter smelter) => Kinds.GetValue(smelter, CreateKind).Value;

    static KindCache CreateKind(Smelter smelter)
    {
        // Instances are named after their prefab plus "(Clone)", so that suffix is stripped before
        // matching.
        var prefab = smelter.gameObject.name.Replace("(Clone)", "").Trim();
        var value = string.Equals(prefab, "charcoal_kiln", StringComparison.Ordinal) ? SmelterKind.Kiln
            : string.Equals(prefab, "smelter", StringComparison.Ordinal) ? SmelterKind.Furnace
            : string.Equals(prefab, "blastfurnace", StringComparison.Ordinal) ? SmelterKind.HighFurnace
            : string.Equals(prefab, "eitrrefinery", StringComparison.Ordinal) ? SmelterKind.EitrRefinery
            : SmelterKind.Other;
        return new KindCache { Value = value };
    }

    internal static bool Enabled(SmelterKind kind) => kind == SmelterKind.Kiln && CorePlugin.Settings.Kiln
        || kind == SmelterKind.Furnace && CorePlugin.Settings.Furnace
        || kind == SmelterKind.HighFurnace && CorePlugin.Settings.HighFurnace
        || kind == SmelterKind.EitrRefinery && CorePlugin.Settings.EitrRefinery;

    // Queues one Wood when the kiln's queue is empty, so its Infinite Fuel feeds wood instead of
    // touching the fuel level.
    internal static void RefillKiln(Smelter smelter, ZNetView view)
    {
        // Adds wood only when nothing is queued, so it never piles up beyond one item.
        if (view.GetZDO().GetInt(ZDOVars.s_queued) != 0)
        {
            return;
        }
        foreach (var conversion in smelter.m_conversion)
        {
            // Only a kiln that has a Wood conversion is fed; without one, nothing is queued.
            if (conversion.m_from && conversion.m_from.gameObject.name == "Wood")
            {
                view.GetZDO().Set("item0", "Wood");
                view.GetZDO().Set(ZDOVars.s_queued, 1);
                // Marked as not cheated, so the queued wood is treated as normal input.
                view.GetZDO().Set(ZDOVars.s_cheatedQueued, false);
                return;
            }
        }
    }
}

[HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
internal static class LightFuel
{
    /// <summary>
    /// Runs both before and after the update, so fuel is never empty for the update itself nor left
    /// empty after it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPostfix]
    private static void Refill(Fireplace __instance, ZNetView ___m_nview)
    {
        if (CorePlugin.Settings.Lights && !__instance.m_infiniteFuel && __instance.m_fuelItem && __instance.m_secPerFuel > 0f && Fuel.Owner(___m_nview))
        {
            Fuel.Refill(___m_nview);
        }
    }
}

[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
internal static class SmelterFuel
{
    [HarmonyPrefix]
    [HarmonyPostfix]
    private static void Refill(Smelter __instance, ZNetView ___m_nview)
    {
        // Capacity is applied before the enabled checks, so it takes effect even with Infinite
        // Fuel off and on peers that do not own the object.
        Fuel.ApplyCapacity(__instance);
        if (!Fuel.AnySmelterEnabled || !Fuel.Owner(___m_nview))
        {
            return;
        }
        var kind = Fuel.Kind(__instance);
        if (!Fuel.Enabled(kind))
        {
            return;
        }
        if (kind == Fuel.SmelterKind.Kiln)
        {
            Fuel.RefillKiln(__instance, ___m_nview);
            return;
        }
        // Processors with no fuel slot need no fuel refill.
        if (__instance.m_maxFuel > 0)
        {
            Fuel.Refill(___m_nview);
        }
    }
}

[HarmonyPatch(typeof(Smelter), "Awake")]
internal static class SmelterCapacity
{
    [HarmonyPostfix]
    private static void Postfix(Smelter __instance)
    {
        Fuel.ApplyCapacity(__instance);
    }
}

[HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
internal static class CookingOvenFuel
{
    [HarmonyPrefix]
    [HarmonyPostfix]
    private static void Refill(CookingStation __instance, ZNetView ___m_nview)
    {
        if (CorePlugin.Settings.CookingOvens && __instance.m_useFuel && __instance.m_fuelItem && __instance.m_maxFuel > 0 && Fuel.Owner(___m_nview))
        {
            Fuel.Refill(___m_nview);
        }
    }
}

[HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
internal static class ShieldGeneratorFuel
{
    [HarmonyPrefix]
    [HarmonyPostfix]
    private static void Refill(ShieldGenerator __instance, ZNetView ___m_nview)
    {
        if (CorePlugin.Settings.ShieldGenerator && Fuel.Owner(___m_nview))
        {
            Fuel.Refill(___m_nview);
        }
    }
}

// An enabled processor other than the kiln never lets its fuel drop to zero.
[HarmonyPatch(typeof(Smelter), "SetFuel")]
internal static class ConsumedFuel
{
    [HarmonyPrefix]
    private static void Prefix(Smelter __instance, ZNetView ___m_nview, ref float fuel)
    {
        // Only a write that would empty the fuel is changed; positive values pass through.
        if (fuel > 0f || !Fuel.AnySmelterEnabled || !Fuel.Owner(___m_nview))
        {
            return;
        }
        var kind = Fuel.Kind(__instance);
        // The kiln is skipped because its Infinite Fuel feeds wood instead of holding fuel.
        if (kind != Fuel.SmelterKind.Kiln && Fuel.Enabled(kind))
        {
            fuel = 1f;
        }
    }
}

[HarmonyPatch(typeof(Smelter), "RemoveOneOre")]
internal static class KilnWood
{
    [HarmonyPostfix]
    private static void Postfix(Smelter __instance, ZNetView ___m_nview)
    {
        // Checked again after each ore is removed, so the kiln's queue is refilled as soon as it
        // empties.
        if (CorePlugin.Settings.Kiln && Fuel.Owner(___m_nview) && Fuel.Kind(__instance) == Fuel.SmelterKind.Kiln)
        {
            Fuel.RefillKiln(__instance, ___m_nview);
        }
    }
}
