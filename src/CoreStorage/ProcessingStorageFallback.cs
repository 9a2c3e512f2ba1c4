/*
 * Lets the local player feed smelters and cooking stations from nearby storage when they interact
 * without holding an item. Harmony prefixes catch those empty-handed calls and build a list of
 * candidate materials counted from a storage snapshot or the inventory. They then show a
 * MaterialSelector popup. When the player commits, ProcessingStorage.Stage pulls the amount into
 * the inventory, and StationTransferRunner feeds it through the station's own use methods.
 * ProcessingStorage.Invoking is raised around those vanilla calls so the prefixes let them through
 * instead of reopening the popup, and player input is suppressed while the popup is visible.
 */
using System.Collections.Generic;
using AllaRio.CoreInventory;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace AllaRio.CoreStorage;

/// <summary>
/// Available is the count taken when the candidate was built, from the storage snapshot or the
/// inventory, and it caps the selectable quantity.
/// </summary>
internal sealed class MaterialChoice { public ItemDrop Item=null!; public int Available; public string Name=>Item.m_itemData.m_shared.m_name; }
/// <summary>
/// A single-instance popup tracked in the static current field. The closing flag makes Close run
/// once, because Close, OnDisable and OnDestroy can all run during one teardown.
/// </summary>
internal sealed class MaterialSelector:MonoBehaviour
{ private static MaterialSelector? current; private System.Action<MaterialChoice,int>? onCommit; private MaterialChoice? choice; private TMPro.TMP_InputField? amountInput; private readonly List<Button> choiceButtons=new(); private int quantity=1,capacity=1,maximumCapacity=1; private Object target=null!; private bool closing;
  /// <summary>
  /// Visible uses Unity's object truth test, so a destroyed selector reads as not visible even
  /// before current is cleared.
  /// </summary>
  public static bool Visible=>current;internal static void CloseCurrent(){if(current)current.Close();}
  /// <summary>
  /// Any previous popup is closed first. An empty material list or a missing InventoryGui returns
  /// without showing anything, and the callback is never called.
  /// </summary>
  public static void Show(List<MaterialChoice> materials,int max,bool oneOnly,Object target,System.Action<MaterialChoice,int> callback)
  { if(current)current.Close();if(!InventoryGui.instance||materials.Count==0)return;InventoryGui gui=InventoryGui.instance;Canvas? root=gui.GetComponentInParent<Canvas>(true);Transform parent=root?root.transform:gui.transform;var go=new GameObject("CoreMaterialSelector",typeof(RectTransform),typeof(Image),typeof(CanvasGroup));go.transform.SetParent(parent,false);go.transform.SetAsLastSibling();go.SetActive(false);
    // maximumCapacity is never below 1, so max 0 still allows one item.
    var selector=go.AddComponent<MaterialSelector>();selector.onCommit=callback;selector.maximumCapacity=Mathf.Max(1,max);selector.capacity=selector.maximumCapacity;selector.target=target;
    try{
      // Throwing here lands in the catch, which unregisters the selector, destroys the object and
      // logs the error.
      if(!gui.m_craftButton||!gui.m_recipeName||!gui.m_recipeElementPrefab)throw new System.InvalidOperationException("Vanilla UI templates unavailable.");
    // The width grows with the material count. Three materials give 3*58+20=194, so the 310
    // minimum wins, while six give 368.
    var r=(RectTransform)go.transform;r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.pivot=new Vector2(.5f,.5f);r.sizeDelta=new Vector2(Mathf.Max(oneOnly?260:310,materials.Count*58+20),oneOnly?116:210);
    var buttonArt=gui.m_craftButton.GetComponent<Image>();if(!buttonArt)throw new System.InvalidOperationException("Vanilla button image unavailable.");
    // Render the panel from the vanilla button in this exact parent, without cloning its TMP label/wrapper.
    var frame=go.GetComponent<Image>();frame.sprite=buttonArt.sprite;frame.type=buttonArt.type;frame.color=buttonArt.color;
    // Match the native window family: player input blocked, vanilla backdrop visible.
    var frameGroup=go.GetComponent<CanvasGroup>();frameGroup.interactable=frameGroup.blocksRaycasts=true;frameGroup.ignoreParentGroups=false;
    // Adds a raycaster to the root canvas when it lacks one, so the cloned buttons can receive
    // clicks.
    if(root&&!root.GetComponent<GraphicRaycaster>())root.gameObject.AddComponent<GraphicRaycaster>();
    var title=NativeUi.Text(r,gui.m_recipeName,"Choose material",new(r.sizeDelta.x-20,28));NativeUi.Position(title,0,r.sizeDelta.y*.5f-20);
    // start centres the row of buttons, which sit 58 apart. Three materials give x positions -58,
    // 0 and 58.
    var tpl=gui.m_recipeElementPrefab.GetComponentInChildren<UITooltip>(true);float start=-(materials.Count-1)*29;
    // Each button's closure captures its own material copy. In oneOnly mode a click commits one
    // item at once.
    for(int j=0;j<materials.Count;j++)
    { var material=materials[j];var b=NativeUi.CloneButton(gui.m_craftButton,r,"Material_"+material.Item.gameObject.name,new(52,52),()=>selector.Select(material,oneOnly));NativeUi.Position(b,start+j*58,oneOnly?-13:3);foreach(var l in b.GetComponentsInChildren<TMPro.TMP_Text>(true))l.gameObject.SetActive(false);
      // The icon fills the button with a 4-pixel inset and is not a raycast target, so clicks
      // reach the button underneath.
      var iconGo=new GameObject("Icon",typeof(RectTransform),typeof(Image));iconGo.transform.SetParent(b.transform,false);
      var icon=iconGo.GetComponent<Image>();icon.sprite=material.Item.m_itemData.GetIcon();icon.preserveAspect=true;icon.raycastTarget=false;
      var iconTransform=(RectTransform)iconGo.transform;iconTransform.anchorMin=Vector2.zero;iconTransform.anchorMax=Vector2.one;iconTransform.offsetMin=new(4,4);iconTransform.offsetMax=new(-4,-4);
      // The bottom-right label shows how many of that material are available.
      var count=NativeUi.Text(b.transform,gui.m_recipeName,material.Available.ToString(),new(46,18));count.alignment=TMPro.TextAlignmentOptions.BottomRight;NativeUi.Position(count,0,-16);
      // A tooltip is added only when the vanilla recipe element prefab carries a tooltip prefab to
      // copy.
      if(tpl&&tpl.m_tooltipPrefab){var tip=b.gameObject.AddComponent<UITooltip>();tip.m_tooltipPrefab=tpl.m_tooltipPrefab;tip.m_topic=material.Name;}selector.choiceButtons.Add(b); }
    // Quantity controls, OK and Cancel exist only in multi-quantity mode. In oneOnly mode the only
    // other button is Cancel.
    if(!oneOnly)
    { selector.amountInput=NativeUi.NumberInput(gui.m_craftButton,r,gui.m_recipeName,new(64,28),selector.Parse);NativeUi.Position(selector.amountInput,0,-52);
      // Minus and Plus go through SetQuantity, so they cannot leave the range 1 to capacity.
      NativeUi.Position(NativeUi.CloneButton(gui.m_craftButton,r,"Minus",new(32,28),()=>selector.SetQuantity(selector.quantity-1)),-52,-52);
      NativeUi.Position(NativeUi.CloneButton(gui.m_craftButton,r,"Plus",new(32,28),()=>selector.SetQuantity(selector.quantity+1)),52,-52);
      // The All button sets the quantity to capacity, the smaller of the station limit and the
      // chosen material's Available.
      var all=NativeUi.CloneButton(gui.m_craftButton,r,"All",new(58,28),()=>selector.SetQuantity(selector.capacity));NativeUi.SetButtonText(all,"Tout");NativeUi.Position(all,108,-52);
      // Keep both commands separated from the value and ordered by safety/frequency.
      var ok=NativeUi.CloneButton(gui.m_craftButton,r,"Confirm",new(72,28),selector.Confirm);NativeUi.SetButtonText(ok,"OK");NativeUi.Position(ok,-42,-84);
      // Cancel closes the popup without calling the commit callback.
      var cancel=NativeUi.CloneButton(gui.m_craftButton,r,"Cancel",new(72,28),selector.Close);NativeUi.SetButtonText(cancel,"Annuler");NativeUi.Position(cancel,42,-84); }
    else
    { var cancel=NativeUi.CloneButton(gui.m_craftButton,r,"Cancel",new(82,28),selector.Close);NativeUi.SetButtonText(cancel,"Annuler");NativeUi.Position(cancel,0,-47); }
    // The first material is chosen by default. With max 10 and Available 4, capacity becomes 4 and
    // the quantity starts at 1.
    selector.choice=materials[0];selector.capacity=Mathf.Min(selector.maximumCapacity,materials[0].Available);selector.SetQuantity(1);
    // Registration happens only after every child exists.
    current=selector; go.SetActive(true); CoreUiWindows.Open(selector,selector.Close); Canvas.ForceUpdateCanvases();
    // Focusing the first material button lets keyboard or controller navigation start inside the
    // popup.
    if(EventSystem.current&&selector.choiceButtons.Count>0)EventSystem.current.SetSelectedGameObject(selector.choiceButtons[0].gameObject);
    }catch(System.Exception ex){CoreUiWindows.CloseRegistration(selector);Object.Destroy(go);ZLog.LogError("ValheimCore material selector disabled: "+ex);}
  }
  /// <summary>
  /// Switching material in multi mode re-clamps the current quantity. A quantity of 8 becomes 3
  /// when the new material has only 3.
  /// </summary>
  private void Select(MaterialChoice material,bool oneOnly){choice=material;capacity=Mathf.Min(maximumCapacity,material.Available);if(oneOnly)Commit(1);else SetQuantity(quantity);}
  /// <summary>
  /// Text that is not a number resets the quantity to 1.
  /// </summary>
  private void Parse(string text){SetQuantity(int.TryParse(text,out int value)?value:1);}
  /// <summary>
  /// A capacity of 0 is treated as 1, so the quantity is always at least 1. The field is updated
  /// without notification so Parse is not triggered again.
  /// </summary>
  private void SetQuantity(int value){quantity=Mathf.Clamp(value,1,Mathf.Max(1,capacity));if(amountInput)amountInput.SetTextWithoutNotify(quantity.ToString());}
  /// <summary>
  /// Commit copies the callback and choice before Close destroys the popup, so the callback runs
  /// after the window is gone. Confirm does nothing when no material is chosen.
  /// </summary>
  private void Confirm(){if(choice!=null)Commit(quantity);}private void Commit(int value){var callback=onCommit;var material=choice;Close();callback(material!,value);}
  /// <summary>
  /// The popup closes on its own when the target station is destroyed or the local player no longer
  /// exists.
  /// </summary>
  private void Update(){if(!target||!Player.m_localPlayer)Close();}
  /// <summary>
  /// The EventSystem selection is cleared only if it points into this popup, before the popup
  /// unregisters and destroys itself.
  /// </summary>
  private void Close(){if(closing)return;closing=true;if(current==this)current=null;if(EventSystem.current&&EventSystem.current.currentSelectedGameObject&&EventSystem.current.currentSelectedGameObject.transform.IsChildOf(transform))EventSystem.current.SetSelectedGameObject(null);CoreUiWindows.CloseRegistration(this);Destroy(gameObject);}
  /// <summary>
  /// These hooks clear current and the registration when the object is disabled or destroyed
  /// without going through Close.
  /// </summary>
  private void OnDisable(){if(current==this){current=null;CoreUiWindows.CloseRegistration(this);}}private void OnDestroy(){if(current==this)current=null;CoreUiWindows.CloseRegistration(this);}
}
/// <summary>
/// While a selector is visible, both TakeInput methods report false, so the player and controller
/// ignore input.
/// </summary>
[HarmonyPatch(typeof(Player),"TakeInput")] internal static class ProcessingSelectorPlayerInput
{ [HarmonyPostfix] private static void Postfix(ref bool __result){if(MaterialSelector.Visible)__result=false;} }
[HarmonyPatch(typeof(PlayerController),"TakeInput")] internal static class ProcessingSelectorControllerInput
{ [HarmonyPostfix] private static void Postfix(ref bool __result){if(MaterialSelector.Visible)__result=false;} }
/// <summary>
/// Builds material candidates and moves selected items from storage into the inventory.
/// </summary>
internal static class ProcessingStorage
{
  /// <summary>
  /// True only while StationTransferRunner is calling vanilla station methods. The prefixes check
  /// it and step aside for those calls.
  /// </summary>
  internal static bool Invoking;
  /// <summary>
  /// A null item is skipped, and so is a name already listed, so the first conversion using an item
  /// wins. Items with a zero count are left out.
  /// </summary>
  private static void AddCandidate(Player player,ResourceSnapshot?snapshot,ItemDrop? item,List<MaterialChoice> result)
  { if(!item)return;string name=item.m_itemData.m_shared.m_name;foreach(var c in result)if(c.Name==name)return;
    int available=snapshot == null ? InventoryAccess.Count(player.GetInventory(), name) : snapshot.Count(name);if(available>0)result.Add(new(){Item=item,Available=available}); }
  /// <summary>
  /// Returns null when the storage policy has not arrived or crafting from containers is off.
  /// Candidates then count the inventory only.
  /// </summary>
  private static ResourceSnapshot? Available(Player player)=>StoragePolicy.Received&&StoragePolicy.CraftFromContainers ? ResourceLedger.Snapshot(player,StoragePolicy.CraftRange) : null;
  /// <summary>
  /// These overloads differ only in the conversion type they read. They keep the conversion order
  /// and list each input name once.
  /// </summary>
  internal static List<MaterialChoice> Candidates(Player player,IList<Smelter.ItemConversion> conversions)
  { // Inventory physically supplies the real input; detached storage is only staged before the vanilla action queues it.
    var result=new List<MaterialChoice>();var snapshot=Available(player);for(int i=0;i<conversions.Count;i++)AddCandidate(player,snapshot,conversions[i].m_from,result);return result;
  }
  internal static List<MaterialChoice> Candidates(Player player,IList<CookingStation.ItemConversion> conversions)
  { // Cooking conversions are nominal; Vanilla still validates at the selected station.
    var result=new List<MaterialChoice>();var snapshot=Available(player);for(int i=0;i<conversions.Count;i++)AddCandidate(player,snapshot,conversions[i].m_from,result);return result;
  }
  internal static List<MaterialChoice> Candidates(Player player,IList<Fermenter.ItemConversion> conversions)
  { var result=new List<MaterialChoice>();var snapshot=Available(player);for(int i=0;i<conversions.Count;i++)AddCandidate(player,snapshot,conversions[i].m_from,result);return result; }
  internal static List<MaterialChoice> Candidates(Player player,IList<ItemDrop> items)
  { var result=new List<MaterialChoice>();var snapshot=Available(player);for(int i=0;i<items.Count;i++)AddCandidate(player,snapshot,items[i],result);return result; }
  /// <summary>
  /// Builds a list with at most one entry, used for a station's fuel item.
  /// </summary>
  internal static List<MaterialChoice> Candidate(Player player,ItemDrop item){var result=new List<MaterialChoice>();AddCandidate(player,Available(player),item,result);return result;}
  /// <summary>
  /// Example: 3 in inventory with 5 requested asks storage for 5 of that name, and succeeds only if
  /// the inventory then holds at least 5.
  /// </summary>
  internal static bool Stage(Player player,MaterialChoice choice,int amount)
  { // Existing inventory satisfies Vanilla immediately; otherwise withdraw the exact selected item.
    int before = InventoryAccess.Count(player.GetInventory(), choice.Name);
    if(before>=amount)return true;
    if(!StoragePolicy.Received||!StoragePolicy.CraftFromContainers){ZLog.LogWarning("ValheimCore processing: storage staging unavailable for "+choice.Name+" (policy not active).");return false;}
    // The inventory is recounted after Prepare rather than trusting its return value alone, so
    // both checks below can be logged separately.
    bool prepared=ResourceLedger.Prepare(player,new(){new(){Name=choice.Name,Amount=amount}},StoragePolicy.CraftRange,true);
    int after = InventoryAccess.Count(player.GetInventory(), choice.Name);
    if(!prepared)ZLog.LogWarning("ValheimCore processing: storage staging failed for "+choice.Name+" (inventory "+before+" -> "+after+", requested "+amount+").");
    else if(after<amount)ZLog.LogWarning("ValheimCore processing: staging reported success but item is absent for "+choice.Name+" (inventory "+before+" -> "+after+", requested "+amount+").");
    return prepared&&after>=amount;
  }
}
/// <summary>
/// Feeds staged items into stations through their own use methods, one item at a time.
/// </summary>
internal static class StationTransferRunner
{ private static readonly System.Func<CookingStation, Humanoid, ItemDrop.ItemData, bool> CookItem=AccessTools.MethodDelegate<System.Func<CookingStation,Humanoid,ItemDrop.ItemData,bool>>(AccessTools.Method(typeof(CookingStation),"OnUseItem"));
  /// <summary>
  /// Each coroutine runs on the station itself, so it stops when that station is destroyed.
  /// </summary>
  internal static void Run(Switch stationSwitch,Player player,string itemName,int amount){stationSwitch.StartCoroutine(Execute(stationSwitch,player,itemName,amount));}
  internal static void Run(ShieldGenerator station,Player player,string itemName,int amount){station.StartCoroutine(Execute(station,player,itemName,amount));}
  internal static void Run(Turret station,Player player,string itemName,int amount){station.StartCoroutine(Execute(station,player,itemName,amount));}
  internal static void Run(Fireplace station,Player player,string itemName,int amount){station.StartCoroutine(Execute(station,player,itemName,amount));}
  /// <summary>
  /// Puts a single staged item on the station in the same frame. Invoking is cleared in the finally
  /// block, even on an early return.
  /// </summary>
  internal static void Run(CookingStation station,Player player,string itemName)
  { if(!station||!player)return;ProcessingStorage.Invoking=true;try{
      var item=player.GetInventory().GetItem(itemName);
      if(item==null){ZLog.LogWarning("ValheimCore cooking: selected item was not staged in the player inventory: "+itemName);return;}
      if(!CookItem(station,player,item)){ZLog.LogWarning("ValheimCore cooking: Vanilla rejected selected item: "+itemName);return;}
      ZLog.Log("ValheimCore cooking: Vanilla accepted one item: "+itemName);
    }finally{ProcessingStorage.Invoking=false;}
  }
  // Reuse vanilla Switch.UseItem so queue state, animation, fuel accounting and server RPCs stay native.
  private static System.Collections.IEnumerator Execute(Switch stationSwitch,Player player,string itemName,int amount)
  { for(int i=0;i<amount&&stationSwitch&&player;i++)
    { ProcessingStorage.Invoking=true;ItemDrop.ItemData? item;try{item=player.GetInventory().GetItem(itemName);if(item==null||!stationSwitch.UseItem(player,item))yield break;}finally{ProcessingStorage.Invoking=false;}yield return null;}
  }
  /// <summary>
  /// Each step looks the item up again, because earlier uses may have emptied the stack. The loop
  /// ends on a missing item, a missing fuel switch or a rejected use, and Invoking is cleared
  /// before waiting a frame.
  /// </summary>
  private static System.Collections.IEnumerator Execute(ShieldGenerator station,Player player,string itemName,int amount)
  { for(int i=0;i<amount&&station&&player;i++)
    { ProcessingStorage.Invoking=true;ItemDrop.ItemData? item;try{item=player.GetInventory().GetItem(itemName);if(item==null||!station.m_addFuelSwitch||!station.m_addFuelSwitch.UseItem(player,item))yield break;}finally{ProcessingStorage.Invoking=false;}yield return null;}
  }
  /// <summary>
  /// Same one-item-per-frame loop as the other Execute overloads, using the turret's UseItem.
  /// </summary>
  private static System.Collections.IEnumerator Execute(Turret station,Player player,string itemName,int amount)
  { for(int i=0;i<amount&&station&&player;i++)
    { ProcessingStorage.Invoking=true;ItemDrop.ItemData? item;try{item=player.GetInventory().GetItem(itemName);if(item==null||!station.UseItem(player,item))yield break;}finally{ProcessingStorage.Invoking=false;}yield return null;}
  }
  /// <summary>
  /// Same one-item-per-frame loop as the other Execute overloads, using the fireplace's UseItem.
  /// </summary>
  private static System.Collections.IEnumerator Execute(Fireplace station,Player player,string itemName,int amount)
  { for(int i=0;i<amount&&station&&player;i++)
    { ProcessingStorage.Invoking=true;ItemDrop.ItemData? item;try{item=player.GetInventory().GetItem(itemName);if(item==null||!station.UseItem(player,item))yield break;}finally{ProcessingStorage.Invoking=false;}yield return null;}
  }
}
/// <summary>
/// Replaces an empty-handed smelter refuel with the storage selector for the smelter's fuel item.
/// </summary>
[HarmonyPatch(typeof(Smelter),"OnAddFuel")] internal static class SmelterFuelStorageFallback
{ private static readonly System.Func<Smelter,float> Fuel=AccessTools.MethodDelegate<System.Func<Smelter,float>>(AccessTools.Method(typeof(Smelter),"GetFuel"));
  /// <summary>
  /// Vanilla runs unchanged if Invoking is set, an item was passed, the user is not the local
  /// player, or the smelter has no fuel item.
  /// </summary>
  [HarmonyPrefix] private static bool Prefix(Smelter __instance,Switch sw,Humanoid user,ItemDrop.ItemData? item,ref bool __result)
  { if(ProcessingStorage.Invoking||item!=null||user is not Player player||player!=Player.m_localPlayer||!__instance.m_fuelItem)return true;// Let Vanilla report a missing owned fuel.
    // The free space is rounded down. A m_maxFuel of 10 with 7.5 loaded gives 2, and a full
    // smelter falls back to vanilla.
    int capacity=Mathf.FloorToInt(__instance.m_maxFuel-Fuel(__instance));if(capacity<=0)return true;
    var options=ProcessingStorage.Candidate(player,__instance.m_fuelItem);if(options.Count==0)return true;
    // Only after staging succeeds is the amount fed through the same switch the player used.
    // Returning true reports the interaction as handled.
    MaterialSelector.Show(options,capacity,false,__instance,(choice,amount)=>{if(!ProcessingStorage.Stage(player,choice,amount))return;StationTransferRunner.Run(sw,player,choice.Name,amount);});
    __result=true;return false; }
}
/// <summary>
/// Replaces an empty-handed ore load with a selector listing every convertible input the player can
/// reach.
/// </summary>
[HarmonyPatch(typeof(Smelter),"OnAddOre")] internal static class SmelterStorageFallback
{ private static readonly System.Func<Smelter,int> QueueSize=AccessTools.MethodDelegate<System.Func<Smelter,int>>(AccessTools.Method(typeof(Smelter),"GetQueueSize"));
  [HarmonyPrefix] private static bool Prefix(Smelter __instance,Switch sw,Humanoid user,ItemDrop.ItemData? item,ref bool __result)
  { if(ProcessingStorage.Invoking||item!=null||user is not Player player||player!=Player.m_localPlayer)return true;
    // Example: m_maxOre 10 with 7 queued allows 3, and a full queue falls back to vanilla.
    int capacity=__instance.m_maxOre-QueueSize(__instance);if(capacity<=0)return true;
    var options=ProcessingStorage.Candidates(player,__instance.m_conversion);if(options.Count==0)return true;
    MaterialSelector.Show(options,capacity,false,__instance,(choice,amount)=>{if(!ProcessingStorage.Stage(player,choice,amount))return;StationTransferRunner.Run(sw,player,choice.Name,amount);});
    __result=true;return false; }
}
/// <summary>
/// Replaces an empty-handed cooking interaction with a one-item selector when nothing is done and a
/// slot is free.
/// </summary>
[HarmonyPatch(typeof(CookingStation),"OnInteract")] internal static class CookingStorageFallback
{ private static readonly System.Func<CookingStation,bool> HaveDone=AccessTools.MethodDelegate<System.Func<CookingStation,bool>>(AccessTools.Method(typeof(CookingStation),"HaveDoneItem"));
  private static readonly System.Func<CookingStation,int> FreeSlot=AccessTools.MethodDelegate<System.Func<CookingStation,int>>(AccessTools.Method(typeof(CookingStation),"GetFreeSlot"));
  private static readonly AccessTools.FieldRef<CookingStation,ZNetView> View=AccessTools.FieldRefAccess<CookingStation,ZNetView>("m_nview");
  [HarmonyPrefix] private static bool Prefix(CookingStation __instance,Humanoid user,ref bool __result)
  { if(ProcessingStorage.Invoking||user is not Player player||player!=Player.m_localPlayer||HaveDone(__instance)||FreeSlot(__instance)<0)return true;
    // Falls back to vanilla when the player can reach none of the station's conversion inputs.
    var options=ProcessingStorage.Candidates(player,__instance.m_conversion);
    if(options.Count==0)return true;
    var view=View(__instance);
    // Never show a selector for an invalid station.
    if(!view||!view.IsValid())return true;
    // In oneOnly mode, Commit always passes 1, so exactly one item is staged and placed.
    System.Action<MaterialChoice,int> useSelection=(choice,amount)=>
    { ZLog.Log("ValheimCore cooking: selected "+choice.Name+" for one physical slot.");// The station has a single staging slot; do not request a bundle that Vanilla will consume one by one.
      if(!ProcessingStorage.Stage(player,choice,amount)){ZLog.LogWarning("ValheimCore cooking: selected item could not be staged: "+choice.Name);return;}
      StationTransferRunner.Run(__instance,player,choice.Name);
    };
    // A max of 1 with oneOnly shows only material buttons and Cancel.
    MaterialSelector.Show(options,1,true,__instance,useSelection);
    __result=true;return false; }
}
/// <summary>
/// Replaces an empty-handed cooking-station refuel with the storage selector for its fuel item.
/// </summary>
[HarmonyPatch(typeof(CookingStation),"OnAddFuelSwitch")] internal static class CookingFuelStorageFallback
{ private static readonly System.Func<CookingStation,float> Fuel=AccessTools.MethodDelegate<System.Func<CookingStation,float>>(AccessTools.Method(typeof(CookingStation),"GetFuel"));
  [HarmonyPrefix] private static bool Prefix(CookingStation __instance,Switch sw,Humanoid user,ItemDrop.ItemData? item,ref bool __result)
  { if(ProcessingStorage.Invoking||item!=null||user is not Player player||player!=Player.m_localPlayer||!__instance.m_fuelItem)return true;
    // Free fuel space is rounded down the same way as for smelters, and a full station falls back
    // to vanilla.
    int capacity=Mathf.FloorToInt(__instance.m_maxFuel-Fuel(__instance));if(capacity<=0)return true;
    var options=ProcessingStorage.Candidate(player,__instance.m_fuelItem);if(options.Count==0)return true;
    MaterialSelector.Show(options,capacity,false,__instance,(choice,amount)=>{if(!ProcessingStorage.Stage(player,choice,amount))return;StationTransferRunner.Run(sw,player,choice.Name,amount);});
    __result=true;return false; }
}
