/*
 * Applies a chest's stored hauler filter. Allows needs every item to pass. Deposit sends accepted
 * items through FarmCargo.Transfer into the planned inventory and returns copies of rejected ones.
 * AllowsChange checks that an inventory edit added nothing the filter rejects. With no filter,
 * Allows and AllowsChange are false and Deposit returns copies of all items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Hauling;

namespace Fenvelor.Farming;

// Chest filter checks and deposit previews for worker chests.
internal static class WorkerChestFilter
{
    internal static HaulerFilter Read(ZDO chest) => chest == null ? null : HaulerFilter.Read(chest.GetByteArray("fenvelor.chest.hauler.filter.v1"));
    internal static bool Allows(ZDO chest, IEnumerable<ItemDrop.ItemData> items)
    {
        // With a filter, an empty item set passes, since All is true on empty input.
        var filter = Read(chest); return filter != null && items.All(filter.Accepts);
    }

    internal static List<ItemDrop.ItemData> Deposit(ZDO chest, Inventory planned, List<ItemDrop.ItemData> items, out List<ItemDrop.ItemData> moved)
        => Deposit(Read(chest), planned, items, out moved);

    internal static List<ItemDrop.ItemData> Deposit(HaulerFilter filter, Inventory planned, List<ItemDrop.ItemData> items, out List<ItemDrop.ItemData> moved)
    {
        if (filter == null) { moved = []; return [.. items.Select(i => i.Clone())]; }
        // Accepted items go through the planned inventory; rejected ones are returned as copies.
        var accepted = FarmCargo.Transfer(planned, [.. items.Where(filter.Accepts)], out moved);
        // Rejected copies come first, followed by the list Transfer returns.
        return [.. items.Where(i => !filter.Accepts(i)).Select(i => i.Clone()), .. accepted];
    }

    internal static bool AllowsChange(ZDO chest, Inventory before, Inventory after)
        => AllowsChange(Read(chest), before, after);
    internal static bool AllowsChange(HaulerFilter filter, Inventory before, Inventory after)
    {
        if (filter == null) return false;
        // Items the filter rejects must already have been present in at least the same quantity before the change.
        var baseline = before.GetAllItems().Select(i => i.Clone()).ToList();
        foreach (var item in after.GetAllItems())
        {
            if (filter.Accepts(item)) continue;
            int remaining = item.m_stack; byte[] identity = FarmCargo.Identity(item);
            foreach (var current in baseline.Where(i => FarmCargo.Equal(FarmCargo.Identity(i), identity)))
            {
                // Matching baseline stacks are used up. Five rejected items against baseline
                // stacks 3 and 4 take 3 then 2, leaving 0, so the change passes. Against a single
                // stack of 3, 2 remain and it fails; a later after-stack cannot reuse counts
                // already taken.
                int subtract = Math.Min(remaining, current.m_stack); remaining -= subtract; current.m_stack -= subtract;
                if (remaining == 0) break;
            }
            if (remaining > 0) return false;
        }
        return true;
    }
}
