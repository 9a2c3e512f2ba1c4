/*
 * Counts and gathers crafting and building materials across the player's inventory and nearby
 * storage. ResourceSnapshot tallies usable items by name and quality. ResourceLedger turns recipe
 * or piece requirements into ResourceCost lists and checks what can be afforded. In Prepare it
 * pulls missing amounts from containers into the inventory, once any unowned containers have been
 * synchronised through VanillaContainerSync. ResourceView holds a range that is set only while
 * InventoryGui.SetupRequirement runs; in that window Inventory.CountItems on the local inventory
 * reports counts that include storage, and the displayed amount text is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AllaRio.CoreStorage {
	public sealed class ResourceSnapshot {
		public readonly StorageEntry[] Sources;public readonly long StorageRevision;public readonly float Range;
		readonly Dictionary<ResourceKey,int> counts=new Dictionary<ResourceKey,int>();
		ResourceSnapshot(){Sources=new StorageEntry[0];}
		/// <summary>
		/// The player's own inventory is counted too, so every count covers the inventory plus the
		/// sources within range.
		/// </summary>
		internal ResourceSnapshot(Player player,List<StorageEntry> entries,float range,long revision){
			Sources=entries.ToArray();Range=range;StorageRevision=revision;Add(player.GetInventory());
			foreach(var source in Sources)Add(source.Inventory);
		}
		void Add(Inventory inventory){
			// Items below the current world level are skipped; each stack is tallied twice, once
			// under its exact quality and once under -1, the any-quality key.
			foreach(var item in inventory.GetAllItems())if(item.m_worldLevel>=Game.m_worldLevel){Increment(new ResourceKey(item.m_shared.m_name,item.m_quality),item.m_stack);Increment(new ResourceKey(item.m_shared.m_name,-1),item.m_stack);}
		}
		void Increment(ResourceKey key,int amount){int old;counts.TryGetValue(key,out old);counts[key]=old+amount;}
		public int Count(string name,int quality=-1){int value;return counts.TryGetValue(new ResourceKey(name,quality),out value)?value:0;}
		public ItemDrop.ItemData Find(string name,int quality){
			// Searches only the storage sources, not the player's inventory, and returns the first
			// stack with the exact name and quality at a usable world level.
			foreach(var source in Sources)foreach(var item in source.Inventory.GetAllItems())if(item.m_shared.m_name==name&&item.m_quality==quality&&item.m_worldLevel>=Game.m_worldLevel)return item;
			return null;
		}
		public static readonly ResourceSnapshot Empty=new ResourceSnapshot();
		struct ResourceKey:IEquatable<ResourceKey>{readonly string name;readonly int quality;public ResourceKey(string n,int q){name=n;quality=q;}public bool Equals(ResourceKey other){return name==other.name&&quality==other.quality;}public override bool Equals(object other){return other is ResourceKey key&&Equals(key);}public override int GetHashCode(){return name.GetHashCode()^quality;}}
	}
	public sealed class ResourceCost{
		public string Name;
		public int Amount;
		/// <summary>
		/// -1 accepts any quality; Costs always leaves it at -1.
		/// </summary>
		public int Quality = -1;
	}
	public static class ResourceLedger {
		public static ResourceSnapshot Snapshot(Player player,float range){return StorageRegistry.NearbyStorageQuery(player,range);}
		public static List<ResourceCost> Costs(Player player,Piece.Requirement[] requirements,int quality=1,int multiplier=1,bool craft=false){
			var result=new List<ResourceCost>();
			var station=craft?player.GetCurrentCraftingStation():null;
			foreach(var requirement in requirements){
				// When crafting, a requirement counts only if its upgrader resource matches the
				// current station's upgrader flag, or, with no station, only if it is not an
				// upgrader resource. Building keeps every requirement that has an item.
				if(!requirement.m_resItem||!(!craft||(station&&station.m_upgrader==requirement.m_upgraderResource)||(!station&&!requirement.m_upgraderResource)))continue;
				// checked makes an overflowing amount throw instead of wrapping around; zero or
				// negative amounts are dropped.
				int amount=checked(requirement.GetAmount(quality)*multiplier); if(amount<=0)continue;
				string name=requirement.m_resItem.m_itemData.m_shared.m_name;ResourceCost existing=null;
				foreach(var cost in result)if(cost.Name==name){existing=cost;break;}
				// Requirements that name the same item are merged, so 2 and 3 wood become one cost
				// of 5.
				if(existing!=null)existing.Amount=checked(existing.Amount+amount);else result.Add(new ResourceCost{Name=name,Amount=amount});
			}
			return result;
		}
		public static List<ResourceCost> RecipeCosts(Player player,Recipe recipe,int quality,int multiplier,float range){
			if(!recipe.m_requireOnlyOneIngredient)return Costs(player,recipe.m_resources,quality,multiplier,true);
			var snapshot=Snapshot(player,range);var station=player.GetCurrentCraftingStation();
			foreach(var requirement in recipe.m_resources){
				if(!requirement.m_resItem||(station&&station.m_upgrader!=requirement.m_upgraderResource)||(!station&&requirement.m_upgraderResource))continue;
				int amount=checked(requirement.GetAmount(quality)*multiplier);if(amount<=0)continue;string name=requirement.m_resItem.m_itemData.m_shared.m_name;
				// For one-ingredient recipes, the first requirement at its lowest quality whose
				// inventory-plus-storage count covers the amount becomes the only cost. For
				// example, a need of 2 with a count of 1 at quality 1 and 4 at quality 2 gives
				// quality 2. Null means nothing covers it.
				for(int q=1;q<=requirement.m_resItem.m_itemData.m_shared.m_maxQuality;q++)if(snapshot.Count(name,q)>=amount)return new List<ResourceCost>{new ResourceCost{Name=name,Amount=amount,Quality=q}};
			}
			return null;
		}
		public static bool Prepare(Player player,List<ResourceCost> costs,float range,bool commit=true){
			if(costs==null)return false;
			var inventory=player.GetInventory();bool inventoryShort=false;
			foreach(var cost in costs)if(AllaRio.CoreInventory.InventoryAccess.Count(inventory,cost.Name,cost.Quality)<cost.Amount){inventoryShort=true;break;}
			// If the inventory already holds enough, storage is never touched, even with commit
			// set.
			if(!inventoryShort)return true;
			var snapshot=Snapshot(player,range);var sources=UnsynchronizedSources(player,costs,snapshot,out bool enough);
			if(!enough)return false;
			// Unowned containers holding needed items must sync first, so this call fails and the
			// message asks the player to retry.
			if(sources.Count>0){VanillaContainerSync.Request(player,sources);if(commit)player.Message(MessageHud.MessageType.Center,"Core : synchronisation des coffres distants, réessayez dans un instant.");return false;}
			var steps=new List<AllaRio.CoreInventory.TransferStep>();var usedSources=new HashSet<StorageEntry>();
			// One plan is shared by all costs, and the steps accumulate for a single Execute at
			// the end.
			var plan=new AllaRio.CoreInventory.CapacityPlan(inventory);
			foreach(var cost in costs){
				int missing=Math.Max(0,cost.Amount-AllaRio.CoreInventory.InventoryAccess.Count(inventory,cost.Name,cost.Quality));
				foreach(var source in snapshot.Sources){
					if(missing==0)break;
					foreach(var item in source.Inventory.GetAllItems()){
						if(missing==0)break;if(item.m_shared.m_name!=cost.Name||cost.Quality>=0&&item.m_quality!=cost.Quality||item.m_worldLevel<Game.m_worldLevel)continue;
						int take=Math.Min(item.m_stack,missing);int moved=plan.Allocate(source.Inventory,inventory,item,take,steps);
						// A partial allocation means the inventory cannot take the items, so the
						// whole preparation is abandoned.
						if(moved!=take){if(commit)player.Message(MessageHud.MessageType.Center,"Core : libérez de la place pour les matériaux du coffre.");return false;}
						if(moved>0)usedSources.Add(source);missing-=moved;
					}
				}
				if(missing!=0)return false;
			}
			// Every container that supplies items must still be accessible when the transfers run.
			System.Func<bool> validate=()=>{foreach(var source in usedSources)if(!StorageRegistry.Accessible(source,player,player.transform.position,range))return false;return true;};
			// With commit false, only accessibility is checked and the planned steps are
			// discarded.
			if(!commit)return validate();
			return AllaRio.CoreInventory.SafeTransfers.Execute(steps,validate);
		}
		internal static bool RequestSynchronization(Player player,List<ResourceCost> costs,float range){
			if(!player||costs==null)return false;bool enough;
			var sources=UnsynchronizedSources(player,costs,Snapshot(player,range),out enough);
			// Returns true only when storage covers the costs and at least one needed container
			// has to be synchronised.
			if(!enough||sources.Count==0)return false;
			VanillaContainerSync.Request(player,sources);return true;
		}
		static List<StorageEntry> UnsynchronizedSources(Player player,List<ResourceCost> costs,ResourceSnapshot snapshot,out bool enough){
			var result=new List<StorageEntry>();enough=true;
			foreach(var cost in costs){
				int missing=Math.Max(0,cost.Amount-AllaRio.CoreInventory.InventoryAccess.Count(player.GetInventory(),cost.Name,cost.Quality));
				foreach(var source in snapshot.Sources){
					if(missing==0)break;int available=0;
					foreach(var item in source.Inventory.GetAllItems())if(item.m_shared.m_name==cost.Name&&(cost.Quality<0||item.m_quality==cost.Quality)&&item.m_worldLevel>=Game.m_worldLevel)available+=item.m_stack;
					// Sources are used in snapshot order until the shortfall is covered, so later
					// ones are neither counted nor requested. For example, a need of 10 with 4 in
					// the inventory leaves 6; an owned source with 3 and an unowned one with 5
					// cover it, and only the unowned one is returned.
					if(available<=0)continue;missing-=Math.Min(missing,available);
					if(!source.View.IsOwner()&&!result.Contains(source))result.Add(source);
				}
				if(missing!=0)enough=false;
			}
			return result;
		}
		public static int MaxCrafts(Player player,Recipe recipe,int quality,float range,bool includeStorage){
			if(!recipe||!player)return 0;
			var snapshot=includeStorage?Snapshot(player,range):null;
			if(!recipe.m_requireOnlyOneIngredient){
				var costs=Costs(player,recipe.m_resources,quality,1,true);
				// A recipe with no applicable costs counts as craftable once.
				if(costs.Count==0)return 1;
				int result=int.MaxValue;
				foreach(var cost in costs){
					int available=snapshot==null?AllaRio.CoreInventory.InventoryAccess.Count(player.GetInventory(),cost.Name):snapshot.Count(cost.Name);
					// Integer division per cost, then the minimum: wood 10 for a cost of 4 and
					// stone 9 for a cost of 3 give min(2, 3) = 2, capped at 1000.
					result=Math.Min(result,available/cost.Amount);
				}
				return Math.Min(1000,result);
			}
			int best=0;bool any=false;var station=player.GetCurrentCraftingStation();
			foreach(var requirement in recipe.m_resources){
				if(!requirement.m_resItem||station&&station.m_upgrader!=requirement.m_upgraderResource||!station&&requirement.m_upgraderResource)continue;
				int cost=requirement.GetAmount(quality);if(cost<=0)continue;int available=0;string name=requirement.m_resItem.m_itemData.m_shared.m_name;
				for(int q=1;q<=requirement.m_resItem.m_itemData.m_shared.m_maxQuality;q++)available=Math.Max(available,snapshot==null?AllaRio.CoreInventory.InventoryAccess.Count(player.GetInventory(),name,q):snapshot.Count(name,q));
				// One-ingredient recipes use the best requirement at its best single quality; 1 is
				// returned when no requirement applies.
				any=true;best=Math.Max(best,available/cost);
			}
			return any?Math.Min(1000,best):1;
		}
	}
	public static class ResourceView {
		/// <summary>
		/// -1 means storage counting is off; Enter returns the previous range so that nested
		/// Enter/Exit pairs restore it.
		/// </summary>
		public static float Range=-1;
		public static bool Enabled=>Range>=0&&StoragePolicy.Received&&Player.m_localPlayer;
		public static float Enter(float range){float old=Range;Range=range;return old;}
		public static void Exit(float previous){Range=previous;}
	}
	[HarmonyLib.HarmonyPatch(typeof(Inventory),nameof(Inventory.CountItems))]
	static class ResourceCounts {
		[HarmonyLib.HarmonyPostfix] static void Postfix(Inventory __instance,string name,int quality,bool matchWorldLevel,ref int __result){
			if(!ResourceView.Enabled||name==null||!matchWorldLevel||__instance!=Player.m_localPlayer.GetInventory())return;
			// The snapshot already includes the local inventory, so the larger value is taken
			// instead of a sum, which would count the inventory twice.
			int storage=ResourceLedger.Snapshot(Player.m_localPlayer,ResourceView.Range).Count(name,quality); if(storage>__result)__result=storage;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(InventoryGui),"SetupRequirement")]
	static class ResourceDisplay {
		[HarmonyLib.HarmonyPrefix] static void Prefix(bool craft,out float __state){
			// The previous range is saved in __state, and the finalizer restores it even if
			// SetupRequirement throws.
			__state=ResourceView.Range;if(StoragePolicy.Received&&(craft?StoragePolicy.CraftFromContainers:StoragePolicy.BuildFromContainers))ResourceView.Enter(craft?StoragePolicy.CraftRange:StoragePolicy.BuildRange);
		}
		[HarmonyLib.HarmonyPostfix] static void Postfix(Transform elementRoot,Piece.Requirement req,Player player,bool craft,int quality,int craftMultiplier,bool __result){
			if(!__result||!req.m_resItem||player!=Player.m_localPlayer||!StoragePolicy.Received)return;
			if(!(craft?StoragePolicy.CraftFromContainers:StoragePolicy.BuildFromContainers))return;
			float range=craft?StoragePolicy.CraftRange:StoragePolicy.BuildRange;
			int available=ResourceLedger.Snapshot(player,range).Count(req.m_resItem.m_itemData.m_shared.m_name);int cost=req.GetAmount(quality)*craftMultiplier;
			// Shows the any-quality total in range over the cost; 12 available with a cost of 3
			// and a multiplier of 2 give 12/6.
			Transform amount=elementRoot.Find("res_amount");var text=amount?amount.GetComponent<TMPro.TMP_Text>():null;if(text)text.text=available+"/"+cost;
		}
		[HarmonyLib.HarmonyFinalizer] static void Finalizer(float __state){ResourceView.Exit(__state);}
	}
}
