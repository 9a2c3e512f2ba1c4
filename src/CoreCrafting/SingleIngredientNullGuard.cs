/*
 * Patches Recipe.GetAmount for one-ingredient recipes. When storage crafting is active and the
 * player's own inventory holds none of the accepted items, vanilla is skipped and the full output
 * is reported with no chosen stack.
 */
using HarmonyLib;
using AllaRio.CoreStorage;
namespace AllaRio.CoreCrafting;

/// Validates storage as a local pool while Vanilla still spends only one physical stack.
[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))] internal static class SingleIngredientNullGuard
{ [HarmonyPrefix] private static bool Prefix(Recipe __instance, int quality, int craftMultiplier, ref int need, ref ItemDrop.ItemData? singleReqItem, ref int __result)
    { if (!__instance.m_requireOnlyOneIngredient || !Player.m_localPlayer||!StoragePolicy.Received||!StoragePolicy.CraftFromContainers||Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(),__instance,quality,out need,out _,craftMultiplier)!=null)return true;
      // Example: m_amount 2 with craftMultiplier 3 reports 6, with need 0 so the inventory check
      // cannot fail.
      singleReqItem=null;need=0;__result=__instance.m_amount*craftMultiplier;return false; } }
