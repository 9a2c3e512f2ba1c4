/*
 * Applies shared settings to the game's building objects: crafting station build range and
 * effect-area radius, the comfort search radius, shield generator radius and dome opacity. It also
 * lets a stonecutter stand in for a workbench and lets the hammer remove any piece, refunding its
 * materials to the inventory. Changing a setting only sets a dirty flag through ApplyRangeSoon or
 * WorldChanged, and the next Update reapplies it to every station and every tracked shield. During
 * Player.RemovePiece the acting player sits in HammerDismantle.Player; the station-check and drop
 * patches read that field, and the finalizer restores it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using AllaRio.ValheimCore;
using UnityEngine;

namespace AllaRio.CoreBuilding
{
    public static class BuildingModule
    {
        /// <summary>
        /// Controls are disabled unless admin, and the caller's GUI.enabled is restored at the end.
        /// Each slider is rounded to a whole number and passed to set with a lowercase key only
        /// when it differs from the stored setting, so set is not called every frame. This method
        /// never writes the settings itself.
        /// </summary>
        public static void DrawSettings(bool admin, Action<string, float> set)
        {
            var enabled = GUI.enabled;
            GUI.enabled = enabled && admin;
            GUILayout.Label("Workshop Range   " + CorePlugin.Settings.WorkshopRange.ToString("0") + " m");
            // Example: with the stored range at 57 and the slider dragged to 57.6, the value
            // rounds to 58 and set("workshoprange", 58) is called.
            var workshopRange = Mathf.Round(GUILayout.HorizontalSlider(CorePlugin.Settings.WorkshopRange, 20f, 200f));
            if (workshopRange != CorePlugin.Settings.WorkshopRange) set("workshoprange", workshopRange);
            GUILayout.Space(14f);
            GUILayout.Label("Comfort Range   " + CorePlugin.Settings.ComfortRange.ToString("0") + " m");
            var comfortRange = Mathf.Round(GUILayout.HorizontalSlider(CorePlugin.Settings.ComfortRange, 0f, 100f));
            if (comfortRange != CorePlugin.Settings.ComfortRange) set("comfortrange", comfortRange);
            if (CorePlugin.CopperGolemInstalled)
            {
                GUILayout.Space(14f);
                GUILayout.Label("CopperGolem Range   " + CorePlugin.Settings.CopperGolemRange.ToString("0") + " m");
                var golemRange = Mathf.Round(GUILayout.HorizontalSlider(CorePlugin.Settings.CopperGolemRange, 1f, 200f));
                if (golemRange != CorePlugin.Settings.CopperGolemRange) set("coppergolemrange", golemRange);
            }
            GUILayout.Space(14f);
            GUILayout.Label("Shield Generator Range   " + CorePlugin.Settings.ShieldRange.ToString("0") + " m");
            var shieldRange = Mathf.Round(GUILayout.HorizontalSlider(CorePlugin.Settings.ShieldRange, 1f, 200f));
            if (shieldRange != CorePlugin.Settings.ShieldRange) set("shieldrange", shieldRange);
            GUILayout.Label("Shield Field Opacity   " + CorePlugin.Settings.ShieldOpacity.ToString("0") + " %");
            var shieldOpacity = Mathf.Round(GUILayout.HorizontalSlider(CorePlugin.Settings.ShieldOpacity, 0f, 100f));
            if (shieldOpacity != CorePlugin.Settings.ShieldOpacity) set("shieldopacity", shieldOpacity);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// The flag is cleared before ApplyAll runs, so later calls do nothing until ApplyRangeSoon
        /// or WorldChanged marks it again.
        /// </summary>
        public static void Update()
        {
            if (!dirty) return;
            dirty = false;
            ApplyAll();
        }

        /// <summary>
        /// Defers the reapplication to the next Update instead of doing it at once.
        /// </summary>
        public static void ApplyRangeSoon() => dirty = true;

        /// <summary>
        /// Copies the workshop range into m_rangeBuild and sets the private extension timer to 2
        /// through the field ref. It then sizes the effect-area collider to StationRange, which can
        /// differ from the raw setting.
        /// </summary>
        internal static void Apply(CraftingStation station)
        {
            if (!station) return;
            station.m_rangeBuild = CorePlugin.Settings.WorkshopRange;
            Timer(station) = 2f;
            ResizeArea(station, StationRange(station));
        }

        /// <summary>
        /// A missing or destroyed station yields 0. If the game's GetStationBuildRange throws
        /// NullReferenceException, the warning is logged and the raw m_rangeBuild is returned
        /// instead.
        /// </summary>
        internal static float StationRange(CraftingStation station)
        {
            if (!station) return 0f;
            try { return station.GetStationBuildRange(); }
            catch (NullReferenceException error)
            {
                ZLog.LogWarning("ValheimCore: station range fallback for " + station.gameObject.name + ": " + error.Message);
                return station.m_rangeBuild;
            }
        }

        /// <summary>
        /// Matches on the token name, the exact prefab name, or a spawned-copy name such as
        /// "piece_stonecutter(Clone)".
        /// </summary>
        internal static bool IsStonecutter(CraftingStation station)
        {
            if (!station) return false;
            var name = station.gameObject.name;
            return station.m_name == "$piece_stonecutter" || name == "piece_stonecutter" ||
                name.StartsWith("piece_stonecutter(", StringComparison.Ordinal);
        }

        /// <summary>
        /// When m_effectAreaCollider is unset, it searches the children, inactive ones included,
        /// for an EffectArea and takes the collider on it or under it. Only sphere and capsule
        /// radii change; any other collider, or none, is left alone.
        /// </summary>
        private static void ResizeArea(CraftingStation station, float range)
        {
            var collider = station.m_effectAreaCollider;
            if (!collider)
            {
                var area = station.GetComponentInChildren<EffectArea>(true);
                if (area) collider = area.GetComponent<Collider>() ?? area.GetComponentInChildren<Collider>();
            }
            if (collider is SphereCollider sphere) sphere.radius = range;
            else if (collider is CapsuleCollider capsule) capsule.radius = range;
        }

        private static void ApplyAll()
        {
            foreach (var instance in CraftingStation.Instances)
            {
                if (instance is CraftingStation station) Apply(station);
            }
            // Destroyed Unity objects test false, so they are pruned before the set is reapplied.
            shields.RemoveWhere(shield => !shield);
            foreach (var shield in shields) Apply(shield);
        }

        /// <summary>
        /// Registers the shield for later reapplication; the set ignores duplicates. Both radius
        /// bounds get the same value, so the radius stays fixed. A percentage of 0 hides the dome
        /// and stops. Otherwise the _Color alpha of each renderer is scaled through a property
        /// block, leaving the shared material untouched.
        /// </summary>
        internal static void Apply(ShieldGenerator shield)
        {
            if (!shield) return;
            shields.Add(shield);
            shield.m_minShieldRadius = CorePlugin.Settings.ShieldRange;
            shield.m_maxShieldRadius = CorePlugin.Settings.ShieldRange;
            if (!shield.m_shieldDome) return;
            var opacity = CorePlugin.Settings.ShieldOpacity / 100f;
            shield.m_shieldDome.SetActive(opacity > 0f);
            if (opacity <= 0f) return;
            foreach (var renderer in shield.m_shieldDome.GetComponentsInChildren<Renderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (!material || !material.HasProperty("_Color")) continue;
                // Starting from the renderer's current block keeps its other overrides. The base
                // colour is read from the shared material, not the block, so repeated applies do
                // not compound. Example: opacity 40 with material alpha 0.5 gives block alpha 0.2
                // every time.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                var color = material.GetColor("_Color");
                color.a *= opacity;
                block.SetColor("_Color", color);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Forgets all tracked shields and forces a full reapply on the next Update.
        /// </summary>
        public static void WorldChanged()
        {
            shields.Clear();
            dirty = true;
        }

        /// <summary>
        /// Starts true so the first Update applies the settings to stations that already exist.
        /// </summary>
        private static bool dirty = true;
        private static readonly HashSet<ShieldGenerator> shields = new HashSet<ShieldGenerator>();
        private static readonly AccessTools.FieldRef<CraftingStation, float> Timer =
            AccessTools.FieldRefAccess<CraftingStation, float>("m_updateExtensionTimer");
    }

    [HarmonyPatch(typeof(SE_Rested), "GetNearbyComfortPieces")]
    internal static class ComfortRangePatch
    {
        /// <summary>
        /// Swaps every float constant approximately equal to 10 in GetNearbyComfortPieces for a
        /// call to the Range getter. The call takes no arguments and pushes one float, so the stack
        /// shape is unchanged.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value &&
                    Mathf.Approximately(value, 10f))
                {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(ComfortRangePatch), nameof(Range)));
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Falls back to 10 while the settings are not loaded.
        /// </summary>
        public static float Range => CorePlugin.Settings == null ? 10f : CorePlugin.Settings.ComfortRange;
    }

    [HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class ShieldGeneratorRangeVisual
    {
        [HarmonyPostfix]
        private static void Postfix(ShieldGenerator __instance) => BuildingModule.Apply(__instance);
    }

    /// <summary>
    /// After every UpdateShield, the dome is deactivated again while opacity is 0 or below.
    /// </summary>
    [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
    internal static class ShieldGeneratorHiddenVisual
    {
        [HarmonyPostfix]
        private static void Postfix(ShieldGenerator __instance)
        {
            if (CorePlugin.Settings.ShieldOpacity <= 0f && __instance.m_shieldDome) __instance.m_shieldDome.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Start")]
    internal static class BuildingStationStart
    {
        [HarmonyPostfix]
        private static void Postfix(CraftingStation __instance) => BuildingModule.Apply(__instance);
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class StonecutterPlacement
    {
        /// <summary>
        /// Runs before Awake on stonecutter pieces only and clears their m_craftingStation, so
        /// those pieces carry no required crafting station.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Piece __instance)
        {
            var name = __instance.gameObject.name;
            if (name == "piece_stonecutter" || name.StartsWith("piece_stonecutter(", StringComparison.Ordinal))
                __instance.m_craftingStation = null;
        }
    }

    /// <summary>
    /// Runs only when the game found no station and the request was for a workbench. The first
    /// stonecutter whose range covers the point is returned. Height is ignored by moving the point
    /// to the station's y. Example: a point 20 m away sideways and 30 m higher, with a range of 25,
    /// still counts.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    internal static class StonecutterAsWorkbench
    {
        [HarmonyPostfix]
        private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
        {
            if (__result || name != "$piece_workbench") return;
            foreach (var instance in CraftingStation.Instances)
            {
                if (!(instance is CraftingStation station) || !BuildingModule.IsStonecutter(station)) continue;
                var position = point;
                position.y = station.transform.position.y;
                if (Vector3.Distance(station.transform.position, position) < BuildingModule.StationRange(station))
                {
                    __result = station;
                    return;
                }
            }
        }
    }

    internal static class HammerDismantle
    {
        /// <summary>
        /// Set only for the duration of a Player.RemovePiece call; ThreadStatic keeps the value per
        /// thread.
        /// </summary>
        [ThreadStatic]
        internal static Player Player;

        /// <summary>
        /// Returns early without a player, piece, ObjectDB or Game, or when the piece's free-build
        /// global key is set. Each recoverable requirement goes through drop conversion. Feasts
        /// scale the amount by their stack fraction and floor it, so 10 at 0.45 gives 4. Pieces not
        /// placed by a player give a third, at least 1: 5 gives 1, and 2 gives 1. The refund
        /// carries the cheated flag when the ZDO value is 2 and cheat checks are not bypassed.
        /// </summary>
        internal static void Refund(Piece piece)
        {
            var player = Player;
            if (!player || !piece || !ObjectDB.instance || !Game.instance || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return;
            var inventory = player.GetInventory();
            var feast = piece.gameObject.GetComponent<Feast>();
            var view = piece.GetComponent<ZNetView>();
            var cheated = view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_cheated, 0) == 2 && !PlayerProfile.s_bypassCheatChecks;
            var refunded = 0;
            var dropped = 0;
            foreach (var requirement in piece.m_resources)
            {
                if (!requirement.m_resItem || !requirement.m_recover) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(requirement.m_resItem.name));
                if (!prefab) continue;
                var remaining = requirement.m_amount;
                if (feast) remaining = (int)Math.Floor(remaining * feast.GetStackPercentige());
                if (remaining <= 0) continue;
                prefab = Game.instance.CheckDropConversion(null, requirement.m_resItem, prefab, ref remaining);
                if (!piece.IsPlacedByPlayer()) remaining = Mathf.Max(1, remaining / 3);
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!item) continue;
                // Splits the amount into stacks of at most the item's maximum; 120 with a maximum
                // of 50 gives 50, 50 and 20.
                while (remaining > 0)
                {
                    var stack = Mathf.Min(remaining, item.m_itemData.m_shared.m_maxStackSize);
                    var data = item.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = stack;
                    data.m_cheated = cheated;
                    if (inventory.AddItem(data)) refunded += stack;
                    else
                    {
                        // After a failed add, whatever data.m_stack holds is treated as not added.
                        // Clamping to 0..stack keeps the refunded count from going negative, and
                        // that remainder is dropped.
                        var leftover = Mathf.Clamp(data.m_stack, 0, stack);
                        refunded += stack - leftover;
                        if (leftover > 0) { DropAtFeet(player, prefab, leftover, cheated); dropped += leftover; }
                    }
                    remaining -= stack;
                }
            }
            if (refunded > 0 || dropped > 0)
                player.Message(MessageHud.MessageType.TopLeft, "Matériaux récupérés : " + refunded + (dropped > 0 ? " — au sol : " + dropped : ""));
        }

        /// <summary>
        /// Spawns the prefab a quarter metre above the player, then sets its stack and cheated flag
        /// and registers it through OnCreateNew.
        /// </summary>
        private static void DropAtFeet(Player player, GameObject prefab, int stack, bool cheated)
        {
            var position = player.transform.position + Vector3.up * .25f;
            var item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            if (!item) return;
            item.SetStack(stack);
            item.m_itemData.m_cheated = cheated;
            ItemDrop.OnCreateNew(item, cheated);
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class HammerRemoveAnyPiece
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, out State __state)
        {
            var piece = __instance.GetHoveringPiece();
            __state = new State { Previous = HammerDismantle.Player, Piece = piece, CanRemove = piece && piece.m_canBeRemoved };
            HammerDismantle.Player = __instance;
            if (piece) piece.m_canBeRemoved = true;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, State __state)
        {
            if (__state.Piece) __state.Piece.m_canBeRemoved = __state.CanRemove;
            HammerDismantle.Player = __state.Previous;
            return __exception;
        }

        internal struct State { internal Player Previous; internal Piece Piece; internal bool CanRemove; }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class HammerRemoveWithoutStation
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (HammerDismantle.Player != __instance) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class HammerWearNTearRefund
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance, ref bool blockDrop)
        {
            if (!HammerDismantle.Player || blockDrop) return;
            var piece = __instance.GetComponent<Piece>();
            var view = __instance.GetComponent<ZNetView>();
            if (!piece || !view || !view.IsValid()) return;
            HammerDismantle.Refund(piece);
            blockDrop = true;
        }
    }

    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class HammerDirectPieceRefund
    {
        [HarmonyPrefix]
        private static bool Prefix(Piece __instance)
        {
            if (!HammerDismantle.Player) return true;
            HammerDismantle.Refund(__instance);
            return false;
        }
    }
}
