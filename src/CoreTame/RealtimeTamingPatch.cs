/*
 * Scales taming, growth and breeding speed by percentage settings. Factor turns a percent clamped
 * to [-100,100] into a multiplier, and Duration divides times by that multiplier. Each patch that
 * changes a field saves it in the prefix and restores it in both the postfix and the finalizer.
 * While Procreate runs, a thread-static flag lets SetLevel and SetQuality raise the offspring's
 * level by one star with StarChance percent probability, up to 3.
 */
using System;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CoreTame;

/// <summary>
/// Negative percents scale linearly and positive ones hyperbolically: -50 gives 0.5, 50 gives 2,
/// and 75 gives 4. The ends map to 0 (stopped) and float.MaxValue (instant).
/// </summary>
internal static class TameRules{internal static float Factor(float value){value=Mathf.Clamp(value,-100f,100f);if(value<=-100f)return 0f;if(value>=100f)return float.MaxValue;return value<0f?1f+value/100f:1f/(1f-value/100f);}
/// <summary>
/// A factor of 0 gives float.MaxValue and a factor of float.MaxValue gives 0. Otherwise a vanilla
/// 3000 at 50 percent becomes 1500.
/// </summary>
internal static float Duration(float vanilla,float percent){float factor=Factor(percent);return factor<=0f?float.MaxValue:factor==float.MaxValue?0f:vanilla/factor;}}

/// <summary>
/// Multiplies the elapsed time passed in, so 50 percent tames twice as fast.
/// </summary>
[HarmonyPatch(typeof(Tameable),"DecreaseRemainingTime")]
internal static class TamingSpeedPatch{[HarmonyPrefix]static void Prefix(ref float time){time*=TameRules.Factor(CorePlugin.Settings.TamingSpeed);}}

[HarmonyPatch(typeof(Growup),"GrowUpdate")]
internal static class GrowthSpeedPatch{
 /// <summary>
 /// The grow time is shortened only for this call and restored by the postfix or the finalizer.
 /// </summary>
 [HarmonyPrefix]static void Prefix(Growup __instance,out float __state){__state=__instance.m_growTime;__instance.m_growTime=TameRules.Duration(__state,CorePlugin.Settings.GrowthSpeed);}
 [HarmonyPostfix]static void Postfix(Growup __instance,float __state){__instance.m_growTime=__state;}
 [HarmonyFinalizer]static Exception Finalizer(Growup __instance,float __state,Exception __exception){__instance.m_growTime=__state;return __exception;}}

[HarmonyPatch(typeof(EggGrow),"GrowUpdate")]
internal static class EggGrowthSpeedPatch{
 [HarmonyPrefix]static void Prefix(EggGrow __instance,out float __state){__state=__instance.m_growTime;__instance.m_growTime=TameRules.Duration(__state,CorePlugin.Settings.GrowthSpeed);}
 [HarmonyPostfix]static void Postfix(EggGrow __instance,float __state){__instance.m_growTime=__state;}
 [HarmonyFinalizer]static Exception Finalizer(EggGrow __instance,float __state,Exception __exception){__instance.m_growTime=__state;return __exception;}}

[HarmonyPatch(typeof(Procreation),"Procreate")]
internal static class BirthScopePatch{
 /// <summary>
 /// Set only during Procreate, so star bonuses apply only to spawns made inside it.
 /// </summary>
 [ThreadStatic]internal static bool Active;
 /// <summary>
 /// A factor of 0 skips breeding, and Harmony still runs the postfix, which clears Active. Love
 /// points become ceil(points/factor) with a minimum of 1, so 4 points at a factor of 2 become 2.
 /// </summary>
 [HarmonyPrefix]static bool Prefix(Procreation __instance,out State __state){Active=true;__state=new State{LovePoints=__instance.m_requiredLovePoints,PregnancyDuration=__instance.m_pregnancyDuration};float speed=TameRules.Factor(CorePlugin.Settings.BirthSpeed);if(speed<=0f)return false;__instance.m_requiredLovePoints=speed==float.MaxValue?1:Math.Max(1,(int)Math.Ceiling(__state.LovePoints/speed));__instance.m_pregnancyDuration=TameRules.Duration(__state.PregnancyDuration,CorePlugin.Settings.BirthSpeed);return true;}
 [HarmonyPostfix]static void Postfix(Procreation __instance,State __state){__instance.m_requiredLovePoints=__state.LovePoints;__instance.m_pregnancyDuration=__state.PregnancyDuration;Active=false;}
 [HarmonyFinalizer]static Exception Finalizer(Procreation __instance,State __state,Exception __exception){__instance.m_requiredLovePoints=__state.LovePoints;__instance.m_pregnancyDuration=__state.PregnancyDuration;Active=false;return __exception;}
 internal struct State{internal int LovePoints;internal float PregnancyDuration;}}

/// <summary>
/// Raises the level by one star at most, up to 3, and only inside Procreate.
/// </summary>
[HarmonyPatch(typeof(Character),"SetLevel",new[]{typeof(int)})]
internal static class OffspringStarPatch{ [HarmonyPrefix]static void Prefix(ref int level){if(!BirthScopePatch.Active||level>=3||CorePlugin.Settings.StarChance<=0f)return;if(UnityEngine.Random.value*100f<CorePlugin.Settings.StarChance)level=Mathf.Min(3,level+1);} }
[HarmonyPatch(typeof(ItemDrop),"SetQuality",new[]{typeof(int)})]
internal static class OffspringEggStarPatch{ [HarmonyPrefix]static void Prefix(ref int quality){if(!BirthScopePatch.Active||quality>=3||CorePlugin.Settings.StarChance<=0f)return;if(UnityEngine.Random.value*100f<CorePlugin.Settings.StarChance)quality=Mathf.Min(3,quality+1);} }
