/*
 * Runs a quick-stack pass that moves inventory items into nearby containers already holding the
 * same item, one container at a time. Deposit queues the reachable targets and Continue drains the
 * queue. It deposits straight into containers the local client owns; for any other container it
 * asks for ownership through Container.StackAll and waits. Replies reach HandleStackResponse
 * through the RPC_StackResponse prefix, while Tick, driven from UpdateInput, retries or gives up
 * after a timeout. Static fields hold the single running transaction; Finish reports the totals,
 * and Cancel drops them when the inventory closes or the player changes.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace AllaRio.CoreStorage {
	public static class QuickStack {
		internal static bool IsRunning=>running;
		static readonly Queue<StorageEntry> pending=new Queue<StorageEntry>();
		/// <summary>
		/// Per container, the number of stack responses still to come that belong to abandoned
		/// requests; those responses are swallowed.
		/// </summary>
		static readonly Dictionary<Container,int> ignoredResponses=new Dictionary<Container,int>();
		static Player player;
		static StorageEntry waiting;
		static float requestTime;
		static int requests,total,unavailable;
		static bool running,grantPending;
		public static bool Context=>StoragePolicy.ClientQuickStackEnabled.Value&&InventoryGui.IsVisible()&&!AllaRio.ValheimCore.CoreUiWindows.Active
			&&!AllaRio.CoreInventory.InventoryAccess.Typing;
		public static int Deposit(Player player){
			if(!player || !Context || running)return 0;
			if(!StoragePolicy.Received){player.Message(MessageHud.MessageType.Center,"Core : en attente de la configuration Storage du serveur.");return 0;}
			QuickStack.player=player; total=unavailable=0; running=true;
			var entries=StorageRegistry.NearbyTargets(player,StoragePolicy.QuickStackRange);
			foreach(var entry in entries)pending.Enqueue(entry);
			AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R reçu, "+entries.Count+" coffre(s) accessible(s).");
			// The returned total covers only containers finished before the first ownership wait;
			// later deposits appear only in Finish's message.
			Continue(); return total;
		}
		internal static void UpdateInput(){
			var localPlayer=Player.m_localPlayer; bool inventoryVisible=InventoryGui.IsVisible();
			// Closing the inventory or switching player abandons the transaction before any
			// further deposits.
			if(running&&(!localPlayer||player!=localPlayer||!inventoryVisible)){
				AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : transaction annulée à la fermeture ou au changement de joueur.");
				Cancel();
			}
			Tick();
			if(!inventoryVisible||StoragePolicy.ClientQuickStackKey==null||!AllaRio.ValheimCore.CoreInput.IsDown(StoragePolicy.ClientQuickStackKey.Value))return;
			if(!StoragePolicy.ClientQuickStackEnabled.Value){AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R ignoré, fonction désactivée.");return;}
			if(AllaRio.ValheimCore.CoreUiWindows.Active){AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R ignoré, fenêtre Core active.");return;}
			if(AllaRio.CoreInventory.InventoryAccess.Typing){AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R ignoré, champ de saisie actif.");return;}
			if(VanillaContainerSync.Busy){AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R ignoré pendant la synchronisation des coffres distants.");return;}
			if(running){AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack : R ignoré, transaction déjà active.");return;}
			Deposit(localPlayer);
		}
		static int DepositTo(StorageEntry target){
			var inventory=player.GetInventory(); var steps=new List<AllaRio.CoreInventory.TransferStep>();
			var plan=new AllaRio.CoreInventory.CapacityPlan(target.Inventory); int moved=0;
			foreach(var item in inventory.GetAllItems()){
				// Only items that the target already contains and that slot locks permit are
				// moved; each whole stack is offered to the capacity plan.
				if(!AllaRio.CoreInventory.SlotLocks.CanQuickStack(player,item)||!target.Inventory.HaveItem(item.m_shared.m_name,false))continue;
				moved+=plan.Allocate(inventory,target.Inventory,item,item.m_stack,steps);
			}
			// Transfers run only if the target is still accessible when they execute; otherwise
			// nothing counts as moved.
			if(!AllaRio.CoreInventory.SafeTransfers.Execute(steps,()=>StorageRegistry.Accessible(target,player,player.transform.position,StoragePolicy.QuickStackRange)))return 0;
			return moved;
		}
		static void Continue(){
			waiting=null; grantPending=false;
			while(running&&pending.Count>0){
				var entry=pending.Dequeue();
				if(!StorageRegistry.Accessible(entry,player,player.transform.position,StoragePolicy.QuickStackRange,false)){unavailable++;continue;}
				if(entry.View.IsOwner())total+=DepositTo(entry);
				else{waiting=entry;requests=0;RequestVanillaSync();return;}
			}
			if(running)Finish();
		}
		static void RequestVanillaSync(){
			if(waiting==null||!waiting.Container){unavailable++;Continue();return;}
			requests++; requestTime=Time.unscaledTime;
			waiting.Container.StackAll();
		}
		internal static void Tick(){
			// Each wait lasts 1.25 seconds of unscaled time, so pausing or time scaling does not
			// stretch it.
			if(!running||waiting==null||Time.unscaledTime-requestTime<1.25f)return;
			if(waiting.View&&waiting.View.IsOwner()){
				total+=DepositTo(waiting);IgnoreOutstanding();Continue();
			}else if(grantPending){
				unavailable++;Continue();
			}else if(requests<2)RequestVanillaSync();else{unavailable++;IgnoreOutstanding();Continue();}
		}
		static void IgnoreOutstanding(){
			if(waiting==null||!waiting.Container||requests<=0)return;
			int old;ignoredResponses.TryGetValue(waiting.Container,out old);
			ignoredResponses[waiting.Container]=old+requests;
		}
		internal static bool HandleStackResponse(Container container,bool granted){
			int ignored;
			if(ignoredResponses.TryGetValue(container,out ignored)&&ignored>0){
				if(ignored==1)ignoredResponses.Remove(container);else ignoredResponses[container]=ignored-1;
				return true;
			}
			if(!running||waiting==null||waiting.Container!=container)return false;
			// The first reply settles the wait, so replies to the other requests are ignored: two
			// requests sent leave one more reply to swallow.
			if(requests>1){int old;ignoredResponses.TryGetValue(container,out old);ignoredResponses[container]=old+requests-1;}
			requests=0;
			if(!granted){unavailable++;Continue();return true;}
			if(waiting.View&&waiting.View.IsOwner()){total+=DepositTo(waiting);Continue();return true;}
			// The request was granted but ownership is not yet visible locally; Tick gives up if
			// it still is not after another 1.25 seconds.
			grantPending=true;requestTime=Time.unscaledTime;
			return true;
		}
		static void Finish(){
			running=false;pending.Clear();waiting=null;requests=0;grantPending=false;
			if(!player)return;
			string message=total>0?"Core : "+total+" objets rangés.":"Core : rien à ranger dans les coffres accessibles.";
			if(unavailable>0)message+=" "+unavailable+" coffre(s) occupé(s) ou indisponible(s).";
			AllaRio.ValheimCore.CorePlugin.LogStorage("QuickStack terminé : "+total+" objet(s), "+unavailable+" coffre(s) indisponible(s).");
			player.Message(MessageHud.MessageType.Center,message);player=null;
		}
		internal static void Cancel(){
			if(waiting!=null)IgnoreOutstanding();
			running=false;pending.Clear();waiting=null;player=null;total=unavailable=requests=0;grantPending=false;
		}
	}
	[HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
	static class QuickStackOwnershipResponse {
		[HarmonyPrefix,HarmonyPriority(Priority.First)]
		static bool Prefix(Container __instance,bool granted){
			// QuickStack gets first claim on the reply, then VanillaContainerSync; the original
			// runs only if neither handled it.
			if(QuickStack.HandleStackResponse(__instance,granted))return false;
			return !VanillaContainerSync.HandleStackResponse(__instance,granted);
		}
	}
}
