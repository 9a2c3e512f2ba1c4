/*
 * Takes over empty-handed refuel and fill interactions by the local player on shield generators,
 * fireplaces, turrets and fermenters, and offers matching items from storage instead. Each prefix
 * works out how much the station can still take and asks ProcessingStorage for candidates. When
 * there are any, it shows MaterialSelector and skips the vanilla call by returning false with
 * __result set to true. The chosen items are staged into the inventory and fed by
 * StationTransferRunner, except for the fermenter, which calls its own Interact again.
 * ProcessingStorage.Invoking marks that re-entry so every prefix steps aside and vanilla runs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllaRio.CoreStorage {
	[HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnAddFuel))]
	static class ShieldGeneratorStorageFill {
		static readonly Func<ShieldGenerator,float> Fuel=AccessTools.MethodDelegate<Func<ShieldGenerator,float>>(AccessTools.Method(typeof(ShieldGenerator),"GetFuel"));
		[HarmonyPrefix] static bool Prefix(ShieldGenerator __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result){
			Player player=user as Player;
			// Only the call with no item is taken over; a call that carries an item stays a normal
			// vanilla refuel.
			if(ProcessingStorage.Invoking || item!=null || player!=Player.m_localPlayer)return true;
			// Remaining capacity is rounded down, so a max of 10 with 3.4 fuel gives 6.
			int amount=Mathf.FloorToInt(__instance.m_maxFuel-Fuel(__instance));
			if(amount<=0)return true;
			var candidates=ProcessingStorage.Candidates(player,__instance.m_fuelItems);
			if(candidates.Count==0)return true;
			MaterialSelector.Show(candidates,amount,false,__instance,(choice,value)=>{
					if(ProcessingStorage.Stage(player,choice,value))StationTransferRunner.Run(__instance,player,choice.Name,value);
				});
			__result=true; return false;
		}
	}
	[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
	static class FireplaceStorageFill {
		static readonly AccessTools.FieldRef<Fireplace,ZNetView> View=AccessTools.FieldRefAccess<Fireplace,ZNetView>("m_nview");
		[HarmonyPrefix] static bool Prefix(Fireplace __instance,Humanoid user,bool hold,bool alt,ref bool __result){
			Player player=user as Player;
			if(ProcessingStorage.Invoking || hold || alt || player!=Player.m_localPlayer || !__instance.m_canRefill || __instance.m_infiniteFuel)return true;
			var nview=View(__instance);
			if(!nview || !nview.IsValid())return true;
			float fuel=nview.GetZDO().GetFloat(ZDOVars.s_fuel,0);
			// A fire that can be switched off and still burns is left to vanilla, so interacting
			// keeps toggling it.
			if(__instance.m_canTurnOff && fuel>0)return true;
			// Counts whole free units: max 10 and fuel 3.4 give 10 - 4 = 6, clamped at zero.
			int amount=Mathf.Max(0,Mathf.FloorToInt(__instance.m_maxFuel)-Mathf.CeilToInt(fuel));
			if(amount<=0)return true;
			var candidates=ProcessingStorage.Candidate(player,__instance.m_fuelItem);
			if(candidates.Count==0)return true;
			MaterialSelector.Show(candidates,amount,false,__instance,(choice,value)=>{
					if(ProcessingStorage.Stage(player,choice,value))StationTransferRunner.Run(__instance,player,choice.Name,value);
				});
			__result=true; return false;
		}
	}
	[HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
	static class TurretStorageFill {
		[HarmonyPrefix] static bool Prefix(Turret __instance,Humanoid character,bool hold,bool alt,ref bool __result){
			Player player=character as Player;
			if(ProcessingStorage.Invoking || hold || alt || player!=Player.m_localPlayer)return true;
			int amount=__instance.m_maxAmmo-__instance.GetAmmo(); if(amount<=0)return true;
			var items=new List<ItemDrop>();
			// With ammo already loaded, only that same ammo type is offered; an empty turret
			// accepts any allowed ammo.
			if(__instance.GetAmmo()>0){GameObject prefab=ZNetScene.instance?ZNetScene.instance.GetPrefab(__instance.GetAmmoType()):null;ItemDrop item=prefab?prefab.GetComponent<ItemDrop>():null;if(item)items.Add(item);}
			else foreach(var ammo in __instance.m_allowedAmmo)if(ammo.m_ammo)items.Add(ammo.m_ammo);
			var candidates=ProcessingStorage.Candidates(player,items); if(candidates.Count==0)return true;
			MaterialSelector.Show(candidates,amount,false,__instance,(choice,value)=>{
					if(ProcessingStorage.Stage(player,choice,value))StationTransferRunner.Run(__instance,player,choice.Name,value);
				});
			__result=true; return false;
		}
	}
	[HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
	static class FermenterStorageFallback {
		static readonly Func<Fermenter,int> Content=AccessTools.MethodDelegate<Func<Fermenter,int>>(AccessTools.Method(typeof(Fermenter),"GetContent"));
		[HarmonyPrefix] static bool Prefix(Fermenter __instance,Humanoid user,bool hold,ref bool __result){
			Player player=user as Player;
			if(ProcessingStorage.Invoking || hold || player!=Player.m_localPlayer || Content(__instance)!=0)return true;
			// If the inventory already holds any convertible item, vanilla can fill the fermenter
			// itself, so storage is not used.
			foreach(var conversion in __instance.m_conversion)if(player.GetInventory().HaveItem(conversion.m_from.m_itemData.m_shared.m_name,true))return true;
			var candidates=ProcessingStorage.Candidates(player,__instance.m_conversion); if(candidates.Count==0)return true;
			Action<MaterialChoice,int> submit=(choice,value)=>{
					// One item is staged whatever value the selector returns, and Invoking makes
					// the nested Interact skip this prefix and run vanilla.
					if(!ProcessingStorage.Stage(player,choice,1))return;
					ProcessingStorage.Invoking=true;
					try{__instance.Interact(player,false,false);}
					finally{ProcessingStorage.Invoking=false;}
				};
			// A single candidate is submitted directly without showing the selector.
			if(candidates.Count==1)submit(candidates[0],1);
			else MaterialSelector.Show(candidates,1,true,__instance,submit);
			__result=true; return false;
		}
	}
}
