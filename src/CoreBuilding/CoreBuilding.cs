/*
 * Lets some terrain pieces be placed without their crafting station when the plugin is ready and
 * the matching setting is on. A Harmony transpiler turns each read of Piece.m_craftingStation into
 * a call to RequiredStation, which returns null for skipped pieces and the piece's own station
 * otherwise.
 */
namespace AllaRio.CoreBuilding {
    internal static class TerrainStationPolicy {
        internal static bool SkipStation(string prefab, bool synchronized, bool raise, bool stonePath, bool basicTorches = false) {
            // Until the plugin is ready, every piece keeps its station.
            if (!synchronized || string.IsNullOrEmpty(prefab)) return false;
            if (raise && Family(prefab, "raise")) return true;
            if (stonePath && Family(prefab, "paved_road")) return true;
            return basicTorches && prefab == "piece_groundtorch_wood";
        }
        /// <summary>
        /// Root "raise" matches "raise" and "raise_x" but not "raised", since a suffix must follow
        /// an underscore.
        /// </summary>
        private static bool Family(string name, string root) => name.Equals(root, System.StringComparison.Ordinal) || name.StartsWith(root + "_", System.StringComparison.Ordinal);
    }
    internal static class TerrainStationRequirements {
        internal static CraftingStation RequiredStation(Piece piece) {
            if (!piece) return null;
            var settings = AllaRio.ValheimCore.CorePlugin.Settings;
            return TerrainStationPolicy.SkipStation(Utils.GetPrefabName(piece.gameObject), AllaRio.ValheimCore.CorePlugin.Ready, settings.HoeRaiseWithoutWorkbench, settings.StonePathWithoutStonecutter, settings.BasicTorchesWithoutWorkbench) ? null : piece.m_craftingStation;
        }
        internal static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> ReplaceStationReads(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) {
            var field = HarmonyLib.AccessTools.Field(typeof(Piece), nameof(Piece.m_craftingStation));
            var getter = HarmonyLib.AccessTools.Method(typeof(TerrainStationRequirements), nameof(RequiredStation));
            foreach (var instruction in instructions) {
                // Ldfld pops the Piece and pushes the field, and the static call takes that same
                // Piece, so swapping opcode and operand keeps the stack unchanged.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && object.Equals(instruction.operand, field)) {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = getter;
                }
                yield return instruction;
            }
        }
    }
}
