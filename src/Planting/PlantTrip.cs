using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;

namespace Fenvelor.Planting
{
    /// <summary>Bookkeeping for a supply trip: what a worker can take from a stock into its hands.</summary>
    internal static class PlantTrip
    {
        internal static bool Supplies(IList<ItemDrop.ItemData> stock, IEnumerable<string> inputs,
            out List<ItemDrop.ItemData> remaining, out List<ItemDrop.ItemData> taken) =>
            SuppliesWithCargo(stock, inputs, Array.Empty<byte>(), out remaining, out taken);

        internal static bool SuppliesWithCargo(IList<ItemDrop.ItemData> stock, IEnumerable<string> inputs,
            byte[] cargo, out List<ItemDrop.ItemData> remaining, out List<ItemDrop.ItemData> taken)
        {
            // Clone the whole roster, zero-stack things included.
            remaining = stock.Select(i => i.Clone()).ToList();
            taken = new List<ItemDrop.ItemData>();
            var hands = new Inventory("Plant spirit supplies", null, 6, 1);
            // The hands start with the cargo already held; if any of it fails to fit, the trip is
            // refused before anything is taken from the stock.
            if (FarmCargo.Transfer(hands, FarmCargo.Unpack(cargo), out _).Count > 0) return false;
            // Duplicate input names are dropped so the same input is not served twice in one pass.
            var names = inputs.Distinct(System.StringComparer.Ordinal).ToArray();
            // Two passes: the first gives every input a single stack so each gets a share of the
            // six slots, and the second fills what room is left.
            foreach (var one in new[] { true, false })
                foreach (string name in names)
                    foreach (var item in remaining.Where(i =>
                        (bool)i.m_dropPrefab && i.m_dropPrefab.name == name && i.m_stack > 0).ToArray())
                    {
                        // On the first pass each input gets at most one stack.
                        var part = item.Clone();
                        // One transfer never offers more than a full stack. For example, 130 with
                        // a max stack of 50 offers 50, and the rest waits for a later match or
                        // pass.
                        part.m_stack = Math.Min(part.m_stack, part.m_shared.m_maxStackSize);
                        FarmCargo.Transfer(hands, new List<ItemDrop.ItemData> { part }, out var moved);
                        taken.AddRange(moved);
                        // Only the amount that actually moved is taken off the stock, so a partial
                        // fit leaves the rest in remaining.
                        item.m_stack -= moved.Sum(i => i.m_stack);
                        if (one) break;
                    }
            // Stock drained to zero is removed only at the end, because the passes still iterate
            // over remaining.
            remaining.RemoveAll(i => i.m_stack == 0);
            return taken.Count != 0;
        }

        internal static bool Fits(byte[] cargo, byte[] addition)
        {
            // The held cargo and the addition are packed together and fitted into six slots;
            // anything handed back means the addition does not fit.
            FarmWorkerInventory.FitCargo(FarmCargo.Pack(FarmCargo.Unpack(cargo).Concat(
                FarmCargo.Unpack(addition)).ToList()), 6, out var returned);
            return FarmCargo.Empty(returned);
        }

        /// <summary>Whether there is room to carry one more thing.</summary>
        internal static bool HasRoom(byte[] cargo)
        {
            var held = FarmCargo.Unpack(cargo);
            // Fewer than six held entries leaves a free slot; with six, there is room only where a
            // stack is below its max.
            if (held.Count < 6) return true;
            return held.Any(i => i.m_stack < i.m_shared.m_maxStackSize);
        }

        /// <summary>Whether every grown form of the plant can be gathered whole with the cargo held.
        /// A whole-crop pick is all or nothing, so a single free slot is not enough.</summary>
        internal static bool CanPick(byte[] cargo, PlantCatalog.Entry entry)
        {
            // With no grown forms known, there is nothing that can be shown to fit, so picking is
            // refused.
            if (entry?.GrownPrefabs == null || entry.GrownPrefabs.Length == 0) return false;
            foreach (var prefab in entry.GrownPrefabs)
                if (!prefab || !PlantHarvestCapacity.CanPick(cargo, prefab.GetComponent<Pickable>(), out _))
                    return false;
            return true;
        }
    }
}
