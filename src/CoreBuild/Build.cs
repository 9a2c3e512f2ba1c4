/*
 * Adds two extra tabs to the build menu: "Can Build" lists pieces the local player can currently
 * build, and "Most Used" lists pieces by how often the player has placed them. Placement counts
 * live in the player's custom data as one "name=count;..." string that is reloaded whenever the
 * local player changes. A BuildExtensions component, attached after BuildUi.Awake, appends the
 * tabs to BuildUi's private lists and marks itself dirty on inventory, storage, policy or history
 * events, and BuildUi.Update then redraws only while an added tab is shown. When building from
 * containers is enabled, separate patches route HaveRequirements and TryPlacePiece through
 * ResourceLedger and cache the per-piece answers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using AllaRio.ValheimCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AllaRio.CoreInventory;
using AllaRio.CoreStorage;

namespace AllaRio.CoreBuild;
public static class BuildModule { internal static ConfigEntry<bool> Enabled;
 internal static void Initialize(ConfigFile config){Enabled=config.Bind("Client.UI","EnhanceBuildUi",true,"Add Can Build / Most Used; preserve vanilla search and favorites.");} }
public static class BuildHistory {
 /// <summary>
 /// uses is a cache for whichever Player the player field holds, keyed by prefab GameObject name,
 /// and is mirrored into m_customData under Key on every placement.
 /// </summary>
 public static event Action Changed; const string Key="ValheimCore.BuildUsage.v1";static Player player;static readonly Dictionary<string,int> uses=new();
 /// <summary>
 /// Reloads only when the local player differs from the cached one. Splitting on the last '=' keeps
 /// names that contain '=' intact, and entries with no name or a non-integer count are skipped:
 /// "a=3;b=1;=2;c=x" gives a→3 and b→1. With no player the dictionary stays empty.
 /// </summary>
 static void Ensure(){if(player==Player.m_localPlayer)return;player=Player.m_localPlayer;uses.Clear();if(player&&player.m_customData.TryGetValue(Key,out var raw))foreach(var part in raw.Split(';')){int split=part.LastIndexOf('=');if(split>0&&int.TryParse(part[(split+1)..],out var count))uses[part[..split]]=count;}}
 public static int Count(Piece piece){Ensure();return uses.TryGetValue(piece.gameObject.name,out var count)?count:0;}
 /// <summary>
 /// Rewrites the whole string after each placement, then raises Changed so open build menus mark
 /// themselves dirty. Without a local player nothing is counted.
 /// </summary>
 public static void Placed(Piece piece){Ensure();if(!player)return;uses[piece.gameObject.name]=Count(piece)+1;var parts=new List<string>();foreach(var pair in uses)parts.Add(pair.Key+"="+pair.Value);player.m_customData[Key]=string.Join(";",parts);Changed?.Invoke();}}

/// <summary>
/// Tab list with no tags, so the tag argument passed to GetAvailablePiecesWithTag is ignored. One
/// instance backs "Can Build" and the other backs "Most Used".
/// </summary>
internal sealed class CorePieceList:IPieceList {
 private readonly bool mostUsed; private readonly List<PieceSortKey> sorted=new(); private readonly Comparison<PieceSortKey> comparison;
 public CorePieceList(bool mostUsed){this.mostUsed=mostUsed;comparison=Compare;}
 public string DisplayName=>mostUsed?"Most Used":"Can Build";
 public bool ShowTags=>false;public bool CanCustomizeTags=>false;public int TagCount=>0;public int TagSeparatorIndex=>-1;
 public string GetTagDisplayName(int index)=>"";public int GetTagIdByIndex(int index)=>index;public void UpdateAvailableTags(PieceTable table){}
 /// <summary>
 /// Repair and remove tools are never listed. Most Used keeps pieces with at least one use, and Can
 /// Build keeps pieces allowed by the no-cost cheat or by HaveRequirements in CanBuild mode, which
 /// also passes through BuildRequirements below. Results are appended to resultOut without clearing
 /// it.
 /// </summary>
 public void GetAvailablePiecesWithTag(int tag,PieceTable table,IList<Piece> resultOut){var player=Player.m_localPlayer;if(!player)return;sorted.Clear();foreach(var piece in table.m_availablePieces){if(piece.m_repairPiece||piece.m_removePiece)continue;int uses=mostUsed?BuildHistory.Count(piece):0;bool show=mostUsed?uses>0:(player.NoCostCheat()||player.HaveRequirements(piece,Player.RequirementMode.CanBuild));if(show)sorted.Add(new PieceSortKey{Piece=piece,Uses=uses,LocalizedName=Localization.instance.Localize(piece.m_name)});}sorted.Sort(comparison);foreach(var key in sorted)resultOut.Add(key.Piece);}
 /// <summary>
 /// Most Used sorts by count descending: with a.Uses=5 and b.Uses=2, 2.CompareTo(5) is negative, so
 /// a comes first. Ties, and every pair in Can Build, fall back to the localized name in
 /// current-culture order.
 /// </summary>
 private int Compare(PieceSortKey a,PieceSortKey b){int value=mostUsed?b.Uses.CompareTo(a.Uses):0;return value!=0?value:string.Compare(a.LocalizedName,b.LocalizedName,StringComparison.CurrentCulture);}
 private struct PieceSortKey{internal Piece Piece;internal int Uses;internal string LocalizedName;}
}

public sealed class BuildExtensions:MonoBehaviour {
 /// <summary>
 /// These field refs and the Refresh delegate reach private BuildUi members by name, so they break
 /// if those members are renamed.
 /// </summary>
 private static readonly AccessTools.FieldRef<BuildUi,List<IPieceList>> Lists=AccessTools.FieldRefAccess<BuildUi,List<IPieceList>>("m_pieceLists");
 private static readonly AccessTools.FieldRef<BuildUi,int> CurrentList=AccessTools.FieldRefAccess<BuildUi,int>("m_currentPieceList");
 private static readonly AccessTools.FieldRef<BuildUi,RectTransform> Tabs=AccessTools.FieldRefAccess<BuildUi,RectTransform>("m_tabContainer");
 private static readonly AccessTools.FieldRef<BuildUi,List<Button>> TabButtons=AccessTools.FieldRefAccess<BuildUi,List<Button>>("m_tabButtons");
 private static readonly AccessTools.FieldRef<BuildUi,TabHandler> Handler=AccessTools.FieldRefAccess<BuildUi,TabHandler>("m_tabHandler");
 private static readonly Action<BuildUi> Refresh=AccessTools.MethodDelegate<Action<BuildUi>>(AccessTools.Method(typeof(BuildUi),"UpdatePieceButtons"));
 /// <summary>
 /// canBuildIndex is the list index of the first added tab, and Most Used sits at canBuildIndex+1.
 /// </summary>
 private BuildUi ui;private bool dirty;private int canBuildIndex;
 /// <summary>
 /// OnEnable marks the menu dirty so the added tabs are rebuilt each time the menu reopens.
 /// OnDestroy unsubscribes from the same four static events.
 /// </summary>
 private void Awake(){ui=GetComponent<BuildUi>();InventoryAccess.InventoryChanged+=MarkDirty;StorageRegistry.Changed+=MarkDirty;StoragePolicy.Changed+=MarkDirty;BuildHistory.Changed+=MarkDirty;}private void OnDestroy(){InventoryAccess.InventoryChanged-=MarkDirty;StorageRegistry.Changed-=MarkDirty;StoragePolicy.Changed-=MarkDirty;BuildHistory.Changed-=MarkDirty;}private void MarkDirty(){dirty=true;}private void OnEnable(){dirty=true;}
 /// <summary>
 /// Records the list count before adding, so the stored index matches the index that AddTab gives
 /// Can Build.
 /// </summary>
 internal void Install(){canBuildIndex=Lists(ui).Count;AddTab(new CorePieceList(false));AddTab(new CorePieceList(true));}
 /// <summary>
 /// Clones the first existing tab button and replaces its onClick so the clone selects only its own
 /// list index. Gamepad keys are cleared and hints hidden so the clone does not share the
 /// original's shortcut. The list, button and tab are added to all three BuildUi collections so
 /// their indices stay aligned. Without a tab container or any child tab, nothing is added.
 /// </summary>
 private void AddTab(IPieceList list){var tabs=Tabs(ui);if(!tabs||tabs.childCount==0)return;int index=Lists(ui).Count;var button=UnityEngine.Object.Instantiate(tabs.GetChild(0).GetComponent<Button>(),tabs);button.name="Core"+list.DisplayName.Replace(" ","");button.onClick=new Button.ButtonClickedEvent();button.onClick.AddListener(()=>{ui.SelectPieceList(index,false);});foreach(var label in button.GetComponentsInChildren<TMP_Text>(true))label.text=list.DisplayName;foreach(var pad in button.GetComponentsInChildren<UIGamePad>(true)){pad.m_zinputKey="";pad.m_keyCode=KeyCode.None;if(pad.m_hint)pad.m_hint.SetActive(false);}Lists(ui).Add(list);TabButtons(ui).Add(button);Handler(ui).m_tabs.Add(new TabHandler.Tab{m_button=button});}
 /// <summary>
 /// The dirty flag is kept while the menu is hidden or no player exists, so no change is lost.
 /// Vanilla tabs, whose indices are below canBuildIndex, are never redrawn here.
 /// </summary>
 internal void RefreshIfDirty(){if(!dirty||!ui.gameObject.activeInHierarchy||!Player.m_localPlayer)return;dirty=false;if(CurrentList(ui)>=canBuildIndex)Refresh(ui);}
}

[HarmonyPatch(typeof(BuildUi),"Awake")]internal static class BuildUiAttach{[HarmonyPostfix]static void Postfix(BuildUi __instance){if(BuildModule.Enabled.Value)__instance.gameObject.AddComponent<BuildExtensions>().Install();}}
[HarmonyPatch(typeof(BuildUi),"Update")]internal static class BuildUiRefresh{[HarmonyPostfix]static void Postfix(BuildUi __instance){if(BuildModule.Enabled.Value)__instance.GetComponent<BuildExtensions>()?.RefreshIfDirty();}}

/// <summary>
/// Makes "can build" account for nearby containers for the local player.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.HaveRequirements),new[]{typeof(Piece),typeof(Player.RequirementMode)})]
internal static class BuildRequirements {
 // capacity caches the last answer per piece and is cleared when either revision changes or the
 // player moves.
 private static readonly Dictionary<Piece,bool> capacity=new();
 private static long storageRev=-1,playerRev=-1;
 private static Vector3 position;
 // Saves the current ResourceView.Range in __state before entering the build range, so the
 // original method runs with that range only for local-player CanBuild checks.
 [HarmonyPrefix]static void Prefix(Player __instance,Player.RequirementMode mode,out float __state){__state=ResourceView.Range;if(__instance==Player.m_localPlayer&&mode==Player.RequirementMode.CanBuild&&StoragePolicy.Received&&StoragePolicy.BuildFromContainers)ResourceView.Enter(StoragePolicy.BuildRange);}
 // A finalizer runs even if the original throws, so the saved range is always restored.
 [HarmonyFinalizer]static void Finalizer(float __state)=>ResourceView.Exit(__state);
 // Only a true vanilla result is replaced, so the ledger can turn a yes into a no but never a no
 // into a yes. Cost cheats and pieces whose free-build global key is set are left alone. The cache
 // resets when the player moves more than 0.5 units, because 0.5² is 0.25.
 [HarmonyPostfix]static void Postfix(Player __instance,Piece piece,Player.RequirementMode mode,ref bool __result){if(!__result||__instance!=Player.m_localPlayer||mode!=Player.RequirementMode.CanBuild||!StoragePolicy.Received||!StoragePolicy.BuildFromContainers||__instance.NoCostCheat()||ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))return;if(storageRev!=StorageRegistry.Revision||playerRev!=InventoryAccess.PlayerRevision||(position-__instance.transform.position).sqrMagnitude>0.25f){capacity.Clear();storageRev=StorageRegistry.Revision;playerRev=InventoryAccess.PlayerRevision;position=__instance.transform.position;}
  // Prepare runs with a false final argument here, while placement passes true, and its result is
  // cached per piece until the next reset.
  if(!capacity.TryGetValue(piece,out bool available)){available=ResourceLedger.Prepare(__instance,ResourceLedger.Costs(__instance,piece.m_resources),StoragePolicy.BuildRange,false);capacity[piece]=available;}__result=available;}}

[HarmonyPatch(typeof(Player),"TryPlacePiece")]
internal static class BuildPrepare {
 /// <summary>
 /// Runs last among prefixes. If the ledger cannot cover the costs, placement returns false and the
 /// original is skipped. Otherwise vanilla placement proceeds.
 /// </summary>
 [HarmonyPrefix][HarmonyPriority(Priority.Last)]static bool Prefix(Player __instance,Piece piece,ref bool __result){if(__instance!=Player.m_localPlayer||!StoragePolicy.Received||!StoragePolicy.BuildFromContainers||__instance.NoCostCheat()||ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))return true;if(ResourceLedger.Prepare(__instance,ResourceLedger.Costs(__instance,piece.m_resources),StoragePolicy.BuildRange,true))return true;__result=false;return false;}
 /// <summary>
 /// Only successful local placements count, and only while the build UI enhancement is enabled.
 /// </summary>
 [HarmonyPostfix]
 static void Postfix(Player __instance,Piece piece,bool __result){if(__result&&__instance==Player.m_localPlayer&&BuildModule.Enabled.Value)BuildHistory.Placed(piece);}
}
