/*
 * Plans where an item amount would land in an inventory without moving anything. The constructor
 * copies the occupied slots into a private grid of width by visible rows, or by full height when
 * the row count is negative. Each Allocate call then fills that grid and records TransferStep
 * entries for a later executor. Allocate updates the grid as it plans, so later calls on the same
 * plan see slots and stacks already claimed by earlier calls.
 */
using System;
using System.Collections.Generic;

namespace AllaRio.CoreInventory {
    public sealed class TransferStep {
        public Inventory Source;
        public Inventory Target;
        public ItemDrop.ItemData Item;
        public int Amount;
        public int X;
        public int Y;
    }

    public sealed class CapacityPlan {
        private readonly Cell[,] cells;
        public CapacityPlan(Inventory inventory) {
            // The equipment rows below the player's visible rows are no room for other items.
            int rows = AllaRio.CoreEquipment.EquipmentModule.VisibleRows(inventory);
            cells = new Cell[inventory.GetWidth(), rows >= 0 ? rows : inventory.GetHeight()];
            foreach (var item in inventory.GetAllItems()) {
                // Items whose position falls outside the planned grid are skipped, so they claim
                // no slot.
                if (item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0 && item.m_gridPos.x < cells.GetLength(0) && item.m_gridPos.y < cells.GetLength(1)) {
                    cells[item.m_gridPos.x, item.m_gridPos.y] = new Cell { Type = item, Count = item.m_stack };
                }
            }
        }

        /// <summary>
        /// Returns how much was planned, which can be less than amount when room runs out. For
        /// example, with a max stack of 20, a compatible cell at 15 and amount 12, pass 0 plans 5
        /// there and pass 1 plans 7 into the first empty cell, scanning row by row, and the call
        /// returns 12.
        /// </summary>
        public int Allocate(Inventory source, Inventory target, ItemDrop.ItemData item, int amount, List<TransferStep> output) {
            int left = amount;
            for (int pass = 0; pass < 2 && left > 0; pass++) {
                for (int y = 0; y < cells.GetLength(1) && left > 0; y++) {
                    for (int x = 0; x < cells.GetLength(0) && left > 0; x++) {
                        var cell = cells[x, y];
                        if (pass == 0 && (cell == null || !InventoryAccess.StackCompatible(cell.Type, item))) continue;
                        if (pass == 1 && cell != null) continue;
                        // A cell already above the item's max stack gives negative room, which the
                        // next check skips.
                        int room = cell == null ? item.m_shared.m_maxStackSize : item.m_shared.m_maxStackSize - cell.Count;
                        int move = Math.Min(room, left);
                        if (move <= 0) continue;
                        output.Add(new TransferStep { Source = source, Target = target, Item = item, Amount = move, X = x, Y = y });
                        // Writing the new cell back makes later calls treat this slot as a partial
                        // stack of this item.
                        if (cell == null) cells[x, y] = cell = new Cell { Type = item };
                        cell.Count += move;
                        left -= move;
                    }
                }
            }
            return amount - left;
        }

        private sealed class Cell {
            public ItemDrop.ItemData Type;
            public int Count;
        }
    }
}
