/*
 * Commits one prepared inventory change to a chest and records a receipt. A chest already holding
 * the receipt counts as done. Otherwise the worker acquires the chest through WorkerResources,
 * loads it and asks FarmCargo.Evidence whether the contents match the before or the after state.
 * Before runs validate, swaps in the after contents, checks both the live and saved items, then
 * writes the receipt. After only saves, confirms and writes the receipt. Live is rechecked after
 * each step that can take time or call out. The method returns true only with the receipt written,
 * and cancelled is set only when validate declines.
 */
using System;
using System.IO;
using System.Linq;

namespace Fenvelor.Farming;

internal static class WorkerContainerTransaction
{
    internal static bool Commit(Container chest, Guid worker, Guid operation, long until, byte[] before, byte[] after,
        string receiptKey, byte[] receipt, Func<bool> validate, out bool cancelled, out string reason)
    {
        // Default reason for the early Live failures that do not set their own.
        cancelled = false; reason = "Container unavailable; transaction retained";
        if (!Live(chest, until)) return false;
        var view = View(chest).GetZDO();
        // A matching receipt means an earlier attempt finished, so a retry just releases and
        // succeeds.
        if (FarmCargo.Equal(view.GetByteArray(receiptKey), receipt)) { WorkerResources.Release(view, worker, operation); reason = ""; return true; }
        if (chest.IsInUse()) { reason = "Container in use; close it to resume"; return false; }
        if (!WorkerResources.TryAcquire(view, worker, operation, until, true)) { reason = "Another worker is settling this container; waiting"; return false; }
        chest.Load();
        var inventory = chest.GetInventory();
        if (!Live(chest, until)) return false;
        var evidence = FarmCargo.Evidence(FarmCargo.InventoryBytes(inventory), before, after,
            view.GetByteArray(receiptKey), receipt);
        if (evidence == FarmCargo.DepositEvidence.Before)
        {
            bool ready = validate();
            if (!Live(chest, until)) return false;
            if (!ready)
            {
                // The only failure that releases the acquisition; other false returns leave it in
                // place.
                cancelled = true; WorkerResources.Release(view, worker, operation); reason = "Transfer cancelled before changing items"; return false;
            }
            var replacement = FarmCargo.RestoreInventory(after, inventory.GetWidth(), inventory.GetHeight());
            if (!Live(chest, until)) { reason = "Transfer ownership changed; retrying"; return false; }
            // Contents must still equal before after validate and preparation, or nothing is
            // changed.
            if (!FarmCargo.SameInventory(FarmCargo.InventoryBytes(inventory), before))
            { reason = "Container changed during preparation; transaction retained"; return false; }
            // The chest is listed in Mutating during the swap and removed in finally even if the
            // check throws.
            FarmHarvestWork.Mutating.Add(chest);
            try
            {
                // Clones keep the chest from sharing item instances with the replacement
                // inventory.
                inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(replacement.GetAllItems().Select(i => i.Clone()));
                chest.Save(); inventory.Changed(false, false); chest.Save();
                // Both the live inventory and the saved item bytes must equal after, or the
                // receipt is not written.
                if (!FarmCargo.SameInventory(FarmCargo.InventoryBytes(inventory), after) || !FarmCargo.SameInventory(view.GetByteArray(ZDOVars.s_items), after))
                    throw new InvalidDataException("Inventory callback changed the transfer outcome; journal retained");
                if (!Live(chest, until)) return false;
                view.Set(receiptKey, receipt);
            }
            finally { FarmHarvestWork.Mutating.Remove(chest); }
        }
        else if (evidence == FarmCargo.DepositEvidence.After)
        {
            // The items already show the after state, so only persistence is confirmed.
            if (!Live(chest, until)) return false; chest.Save();
            if (!FarmCargo.SameInventory(view.GetByteArray(ZDOVars.s_items), after)) { reason = "Container persistence differs from prepared outcome; journal retained"; return false; }
            view.Set(receiptKey, receipt);
        }
        else { reason = "Container transfer outcome unresolved; items and recovery journal retained"; return false; }
        WorkerResources.Release(view, worker, operation); reason = ""; return true;
    }

    internal static ZNetView View(Container chest) => chest ? (chest.m_rootObjectOverride ? chest.m_rootObjectOverride : chest.GetComponent<ZNetView>()) : null;
    /// <summary>
    /// Requires an existing, valid, locally owned view and network time before the until deadline
    /// in ticks.
    /// </summary>
    private static bool Live(Container chest, long until) => chest && View(chest) && View(chest).IsValid() && chest.IsOwner() && ZNet.instance && ZNet.instance.GetTime().Ticks < until;
}
