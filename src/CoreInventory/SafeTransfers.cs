/*
 * Runs a planned list of transfer steps through the game's own move call as one all-or-nothing
 * batch. Before any move, it snapshots every source and target inventory, recording each item's
 * stack, position and cheated flag. Each step is checked for slot bounds, access, source ownership
 * and enough stack, and after the move the stack must have dropped by exactly the planned amount.
 * Any failure throws, which restores every snapshot, calls each inventory's Changed method and
 * returns false.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace AllaRio.CoreInventory {
    public static class SafeTransfers {
        /// <summary>
        /// Restore edits the item list directly, so inventories are refreshed through this delegate
        /// to Changed, built with Harmony's AccessTools.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Notify = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        private sealed class ItemState {
            public ItemDrop.ItemData Item;
            public int Stack;
            public Vector2i Position;
            public bool Cheated;
        }

        private sealed class Backup {
            public readonly List<ItemState> Items = new List<ItemState>();
            public Inventory Inventory;
            public Backup(Inventory inventory) {
                Inventory = inventory;
                // Keeps the same item objects, so a restore rewinds them in place.
                foreach (var item in inventory.GetAllItems()) Items.Add(new ItemState { Item = item, Stack = item.m_stack, Position = item.m_gridPos, Cheated = item.m_cheated });
            }

            public void Restore() {
                var target = Inventory.GetAllItems();
                // Item objects not in the snapshot are dropped from the list, and the snapshot
                // order returns.
                target.Clear();
                foreach (var state in Items) {
                    state.Item.m_stack = state.Stack;
                    state.Item.m_gridPos = state.Position;
                    state.Item.m_cheated = state.Cheated;
                    target.Add(state.Item);
                }
            }
        }

        public static bool Execute(List<TransferStep> steps, Func<bool> accessStillValid) {
            // An empty list succeeds without checking access.
            if (steps.Count == 0) return true;
            if (!accessStillValid()) return false;
            var backups = new Dictionary<Inventory, Backup>();
            foreach (var step in steps) {
                // All snapshots are taken before the first move, so rollback returns to the state
                // before the batch.
                if (!backups.ContainsKey(step.Source)) backups.Add(step.Source, new Backup(step.Source));
                if (!backups.ContainsKey(step.Target)) backups.Add(step.Target, new Backup(step.Target));
            }
            try {
                foreach (var step in steps) {
                    if (step.X < 0 || step.Y < 0 || step.X >= step.Target.GetWidth() || step.Y >= step.Target.GetHeight()) throw new InvalidOperationException("Invalid target slot.");
                    // Checked again for every step because earlier steps, or other code, may have
                    // changed access or the source.
                    if (!accessStillValid() || !step.Source.ContainsItem(step.Item) || step.Item.m_stack < step.Amount) throw new InvalidOperationException("Storage changed before transfer.");
                    int before = step.Item.m_stack;
                    // For example, a stack of 10 moving 4 must hold 6 afterwards, otherwise the
                    // whole batch is rolled back.
                    if (!step.Target.MoveItemToThis(step.Source, step.Item, step.Amount, step.X, step.Y) || step.Item.m_stack != before - step.Amount) throw new InvalidOperationException("Incomplete native transfer.");
                }
                return true;
            } catch {
                // Every inventory is restored before any is notified.
                foreach (var backup in backups.Values) backup.Restore();
                foreach (var backup in backups.Values) Notify(backup.Inventory, true, false);
                return false;
            }
        }
    }
}
