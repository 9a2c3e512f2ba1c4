/*
 * Enforces the rules for special equipment cells in the local player's inventory grid, found with
 * EquipmentModule.SpecialIndex. The DropItem prefix refuses moves into a locked or unfitting
 * special cell, and swaps that would push an unfitting item into the dragged item's special source
 * cell. The OnSelectedItem prefix runs first. It either queues a native equip or unequip and
 * cancels vanilla handling, or lets vanilla move the item with the native-transfer flag set,
 * recording in State what to equip afterwards. The postfix clears the flag and equips the landed
 * item if needed, and the finalizer clears the flag when the method throws.
 */
using System;
using System.Reflection.Emit;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;
namespace AllaRio.CoreEquipment {
[HarmonyPatch(typeof(InventoryGrid),"DropItem")]
internal static class NativeEquipmentDropRules {
 [HarmonyPrefix]
 static bool Prefix(InventoryGrid __instance,Inventory fromInventory,ItemDrop.ItemData item,Vector2i pos){
  // Drops into other grids, drops into other inventories, and drops of a null item all take the
  // vanilla path.
  var p=Player.m_localPlayer;if(!p||__instance!=InventoryGui.instance.m_playerGrid||item==null)return true;
  // A negative SpecialIndex means an ordinary cell.
  var inv=p.GetInventory();if(__instance.GetInventory()!=inv)return true;int target=EquipmentModule.SpecialIndex(pos);
  if(target>=0&&(!EquipmentModule.Unlocked(target)||!EquipmentModule.Fits(target,item)))return false;
  // In a same-inventory swap the occupant moves to the dragged item's old cell, so it must fit
  // that cell when the cell is special.
  if(fromInventory==inv){int source=EquipmentModule.SpecialIndex(item.m_gridPos);var occupant=inv.GetItemAt(pos.x,pos.y);if(source>=0&&occupant!=null&&occupant!=item&&!EquipmentModule.Fits(source,occupant))return false;}return true;}}

[HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")]
internal static class NativeEquipmentDragTransition {
 /// <summary>
 /// Carries from prefix to postfix the dragged item, its SharedData, the target slot (-1 means
 /// equip nothing) and the target cell.
 /// </summary>
 internal struct State{internal bool Active;internal ItemDrop.ItemData Drag;internal ItemDrop.ItemData.SharedData DragShared;internal int To;internal Vector2i TargetPos;}
 [HarmonyPrefix][HarmonyPriority(Priority.First)]
 static bool Prefix(InventoryGui __instance,InventoryGrid grid,Vector2i pos,out State __state){__state=default;var player=Player.m_localPlayer;var drag=EquipmentModule.DraggedItem(__instance);var from=EquipmentModule.DraggedInventory(__instance);
  if(!player||drag==null||grid==null||from==null)return true;var inv=player.GetInventory();bool fromPlayer=from==inv;bool toPlayer=grid.GetInventory()==inv;
  // Special slots are counted only on the player's own inventory side.
  int sourceSlot=fromPlayer?EquipmentModule.SpecialIndex(drag.m_gridPos):-1;int targetSlot=toPlayer?EquipmentModule.SpecialIndex(pos):-1;
  if(sourceSlot<0&&targetSlot<0)return true;
  var occupant=grid.GetInventory().GetItemAt(pos.x,pos.y);bool wornSource=player.IsItemEquiped(drag);EquipmentModule.LogDrag("BEGIN "+drag.m_shared.m_name+" "+EquipmentModule.LocationName(sourceSlot)+" -> "+EquipmentModule.LocationName(targetSlot));
  // An unworn item dropped on an equipment-state slot must fit and be unlocked. From the player's
  // inventory, equipping is queued and vanilla is skipped. From another inventory, vanilla moves
  // the item first and the postfix equips it.
  if((targetSlot>=0&&EquipmentModule.IsEquipmentStateSlot(targetSlot))&&!wornSource){if(!EquipmentModule.Unlocked(targetSlot)||!EquipmentModule.Fits(targetSlot,drag))return false;if(fromPlayer){EquipmentModule.ClearNativeDrag(__instance);bool queued=EquipmentModule.QueueNativeEquip(drag,targetSlot);EquipmentModule.LogDrag("END native equip queued="+queued);return false;}__state=new State{Active=true,Drag=drag,DragShared=drag.m_shared,To=targetSlot,TargetPos=pos};EquipmentModule.SetNativeTransfer(true);return true;}
  // A worn item dragged to an ordinary cell queues an unequip into an empty cell. If the cell
  // holds an unworn item that fits the source slot, that item is queued to be equipped there
  // instead. Any other occupied cell is rejected.
  if(sourceSlot>=0&&EquipmentModule.IsEquipmentStateSlot(sourceSlot)&&wornSource&&toPlayer&&targetSlot<0){if(occupant==null){EquipmentModule.ClearNativeDrag(__instance);bool queued=EquipmentModule.QueueNativeUnequip(drag,pos);EquipmentModule.LogDrag("END native unequip queued="+queued);return false;}if(occupant!=drag&&EquipmentModule.Fits(sourceSlot,occupant)&&!player.IsItemEquiped(occupant)){EquipmentModule.ClearNativeDrag(__instance);bool queued=EquipmentModule.QueueNativeEquip(occupant,sourceSlot);EquipmentModule.LogDrag("END native replacement queued="+queued);return false;}EquipmentModule.LogDrag("END rejected: occupied Vanilla destination");return false;}
  // All remaining moves go to vanilla with To=-1, so the postfix only clears the flag.
  __state=new State{Active=true,Drag=drag,DragShared=drag.m_shared,To=-1,TargetPos=pos};EquipmentModule.SetNativeTransfer(true);return true;
 }
 [HarmonyPostfix][HarmonyPriority(Priority.Last)]
 static void Postfix(State __state){if(!__state.Active)return;EquipmentModule.SetNativeTransfer(false);if(__state.To<0)return;var player=Player.m_localPlayer;if(!player)return;var placed=At(player.GetInventory(),__state.TargetPos,__state.Drag,__state.DragShared);bool queued=placed!=null&&EquipmentModule.QueueNativeEquip(placed,__state.To);EquipmentModule.LogDrag("END external native equip queued="+queued);}
 /// <summary>
 /// Accepts the exact instance or any item with the same SharedData, and returns null for an empty
 /// cell or a different item.
 /// </summary>
 static ItemDrop.ItemData At(Inventory inventory,Vector2i pos,ItemDrop.ItemData preferred,ItemDrop.ItemData.SharedData shared){var item=inventory.GetItemAt(pos.x,pos.y);if(item==preferred)return item;if(item==null||item.m_shared!=shared)return null;return item;}
 /// <summary>
 /// Clears the transfer flag when the original throws, and rethrows the exception unchanged.
 /// </summary>
 [HarmonyFinalizer]static Exception Finalizer(Exception __exception){EquipmentModule.SetNativeTransfer(false);return __exception;}}
}
