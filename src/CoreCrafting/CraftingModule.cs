/*
 * Binds the EnhanceCraftUi setting and forwards later changes to the current CraftControls
 * instance.
 */
using System;
using BepInEx.Configuration;
using AllaRio.ValheimCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AllaRio.CoreInventory;
using AllaRio.CoreStorage;
using Object=UnityEngine.Object;
namespace AllaRio.CoreCrafting;
/// <summary>
/// A changed value reaches CraftControls only while Current is set; otherwise it is just stored.
/// </summary>
public static class CraftingModule{internal static ConfigEntry<bool> Enabled;internal static void Initialize(ConfigFile config){Enabled=config.Bind("Client.UI","EnhanceCraftUi",true,"Extend the existing crafting menu.");Enabled.SettingChanged+=(_,_)=>{if(CraftControls.Current)CraftControls.Current.SetEnabled(Enabled.Value);};}}
