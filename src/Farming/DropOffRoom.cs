using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Hauling;

namespace Fenvelor.Farming
{
    // Tallies the room a set of outlets has left for (item, amount): chests whose filters accept the item,
    // or counted capacities supplied by the caller.
    internal sealed class DropOffRoom
    {
        /// <summary>
        /// Each outlet takes an item and an amount, reserves what it can, and returns how many fit.
        /// </summary>
        private readonly List<Func<ItemDrop.ItemData, int, int>> outlets = new List<Func<ItemDrop.ItemData, int, int>>();

        internal bool Empty { get { return outlets.Count == 0; } }

        internal void AddChest(HaulerFilter filter, Inventory inventory)
        {
            if (filter == null || inventory == null) return;
            // Probes go into a copy of the chest, so the real chest is never filled. The copy
            // keeps the space used by earlier reservations.
            var copy = FarmCargo.CopyInventory(inventory);
            outlets.Add((item, amount) =>
            {
                if (!filter.Accepts(item)) return 0;
                var probe = item.Clone();
                probe.m_stack = amount;
                List<ItemDrop.ItemData> moved;
                FarmCargo.Transfer(copy, new List<ItemDrop.ItemData> { probe }, out moved);
                return moved.Sum(i => i.m_stack);
            });
        }

        // Caps each prefab at the room the caller reports, less what earlier reservations already used.
        internal void AddCounted(Func<ItemDrop.ItemData, int> room)
        {
            // Use is counted per prefab name across every call on this outlet, so the caller's
            // room cannot be spent twice.
            var used = new Dictionary<string, int>();
            outlets.Add((item, amount) =>
            {
                var prefab = item.m_dropPrefab.name;
                int spent;
                used.TryGetValue(prefab, out spent);
                // Worked example: room 10, 7 already spent, 5 asked gives 3.
                var send = Math.Min(amount, Math.Max(0, room(item) - spent));
                used[prefab] = spent + send;
                return send;
            });
        }

        // Reserves up to amount across the outlets in the order they were added; returns how much fits.
        internal int Reserve(ItemDrop.ItemData item, int amount)
        {
            if (item == null || item.m_dropPrefab == null || amount <= 0) return 0;
            var placed = 0;
            foreach (var outlet in outlets)
            {
                // The earlier outlets are filled first, and any later outlet is asked only for
                // what is still left.
                if (placed >= amount) break;
                placed += outlet(item, amount - placed);
            }
            return placed;
        }

        // Reserves room for items that are already being carried.
        internal void ReserveAll(IEnumerable<ItemDrop.ItemData> carried)
        {
            foreach (var item in carried) Reserve(item, item.m_stack);
        }

        // Moves picked-up items into the bag, each capped to what the bag can hold and, when a room is given,
        // to what that room can still receive.
        internal static bool Load(Inventory pickUp, Inventory bag, DropOffRoom room)
        {
            var gathered = false;
            // Loops over a snapshot, since emptied items are removed from the inventory while it
            // runs.
            foreach (var item in pickUp.GetAllItems().ToList())
            {
                List<ItemDrop.ItemData> accepted;
                // Probes a copy of the bag so the real bag does not change if the room refuses.
                FarmCargo.Transfer(FarmCargo.CopyInventory(bag), new List<ItemDrop.ItemData> { item.Clone() }, out accepted);
                int capacity = accepted.Sum(i => i.m_stack);
                // Reserving with the bag's capacity means the room is spent only on items that
                // will actually move.
                if (room != null) capacity = room.Reserve(item, capacity);
                if (capacity <= 0) continue;
                var onward = item.Clone();
                onward.m_stack = capacity;
                List<ItemDrop.ItemData> moved;
                FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { onward }, out moved);
                var sent = moved.Sum(i => i.m_stack);
                if (sent <= 0) continue;
                item.m_stack -= sent;
                // Empty stacks are taken out of the pick-up inventory; partly moved ones stay with
                // their smaller count.
                if (item.m_stack <= 0) pickUp.GetAllItems().Remove(item);
                gathered = true;
            }
            return gathered;
        }
    }
}
