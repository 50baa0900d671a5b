/*
 * Moves a guard's collected loot from its cargo into a linked chest through a container
 * transaction that only the chest's owner commits. Plan works out, on copies, what the chest and
 * the cargo would hold after a deposit. DepositStillAllowed replays that plan from the saved
 * Before snapshot and requires it to reproduce the saved After and CargoAfter bytes under the same
 * filter revision. Allowed checks range and access rights. Settle hands the snapshots and a
 * commit-time check to WorkerContainerTransaction.Commit, then updates and saves the guard state
 * from the outcome.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>
/// Delivers a Hearthguard's collected loot from its cargo into a linked chest, committed once
/// through a container transaction.
/// </summary>
internal static class GuardDelivery
{
    /// <summary>
    /// Settle appends the slot identity to this prefix, so each guard slot has its own receipt key.
    /// </summary>
    internal const string ReceiptKey = "fenvelor.guard.chest.receipt.v1";

    /// <summary>
    /// Neither the chest nor s.Cargo is changed: the chest is copied and each unpacked item is
    /// cloned before Deposit. Returns true only when at least one item would be deposited.
    /// </summary>
    internal static bool Plan(GuardState s, ZDO chestZdo, Inventory chest, out Inventory afterChest,
        out List<ItemDrop.ItemData> afterCargo)
    {
        afterChest = FarmCargo.CopyInventory(chest);
        var pending = FarmCargo.Unpack(s.Cargo);
        // Throwing stops the plan before any deposit is computed, and the message reports that the
        // cargo is retained.
        if (pending.Count > GuardState.CargoSlots)
            throw new InvalidDataException("Hearthguard cargo exceeds saved capacity; retained");
        afterCargo = WorkerChestFilter.Deposit(chestZdo, afterChest,
            pending.Select(i => i.Clone()).ToList(),
            out var deposited);
        return deposited.Count > 0;
    }

    /// <summary>
    /// A null filter, or a filter revision that differs from the one saved when planning, returns
    /// false before any replay. Otherwise the chest is rebuilt from s.Before at the chest's current
    /// size and planned again, and the results must match s.After and s.CargoAfter byte for byte.
    /// </summary>
    internal static bool DepositStillAllowed(GuardState s, ZDO chestZdo, Inventory chest,
        HaulerFilter filter)
    {
        if (filter == null || filter.Revision != s.FilterRevision) return false;
        var transactionBefore = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
        return Plan(s, chestZdo, transactionBefore, out var afterChest, out var afterCargo) &&
               FarmCargo.Equal(FarmCargo.InventoryBytes(afterChest), s.After) &&
               FarmCargo.Equal(FarmCargo.Pack(afterCargo), s.CargoAfter);
    }

    /// <summary>
    /// The chest must lie within the post's radius, and the linked player needs container access
    /// plus FarmSettingsNetwork access at both the chest position and the post position. A
    /// destroyed chest fails the Unity bool check.
    /// </summary>
    internal static bool Allowed(ZDO post, FarmStorageState.Link link, Container chest)
    {
        if (post == null || link == null || !chest) return false;
        var radius = GuardPost.Radius(post);
        var position = post.GetPosition();
        return GuardPost.Inside(position, chest.transform.position, radius) &&
            chest.CheckAccess(link.Player) && FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) &&
            FarmSettingsNetwork.HasAccess(position, link.Player);
    }

    internal static void Settle(ZDO record, GuardState s, GuardNetwork.Command c)
    {
        var chest = FarmStorage.Resolve(s.PendingChest);
        // Only the chest's owner commits. Otherwise the transaction is kept unchanged so a later
        // call can settle it.
        if (!chest || !chest.IsOwner())
        {
            GuardWork.Status(record, s, "Transfer pending — original chest unavailable");
            return;
        }

        var chestZdo = chest.GetComponent<ZNetView>().GetZDO();
        // The worker and operation GUIDs travel with the receipt as extra data.
        var extra = new ZPackage();
        HaulerState.WriteGuid(extra, s.Worker);
        HaulerState.WriteGuid(extra, s.Operation);
        var applied = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until, s.Before, s.After,
            ReceiptKey + "." + s.SlotIdentity.ToString("N"), extra.GetArray(), () =>
            {
                var worker = GuardRecord.Worker(record, s);
                var post = GuardRecord.Post(s);
                // Checked again at commit time: the worker is alive and within 4 m of the chest,
                // and the deposit is still allowed. Missing health reads as 200, as elsewhere.
                if (c.Gone || worker == null || worker.GetFloat(ZDOVars.s_health, 200f) <= 0f ||
                    !Allowed(post, s.PendingChest, chest) ||
                    (worker.GetPosition() - chest.transform.position).sqrMagnitude > GuardWork.ChestArriveSqr) return false;
                return DepositStillAllowed(s, chestZdo, chest.GetInventory(), WorkerChestFilter.Read(chestZdo));
            }, out var acceptedExact, out var reason);
        // When the transfer is neither applied nor accepted, the transaction's reason is shown and
        // the transaction state is left in place.
        if (!applied && !acceptedExact)
        {
            GuardWork.Status(record, s, reason);
            return;
        }

        // Only an applied transfer replaces the cargo. In the other case s.Cargo keeps its value,
        // and the status reports a cancellation.
        if (applied)
        {
            s.Cargo = s.CargoAfter;
            s.LastChest = s.PendingChest.Chest;
        }
        // The transaction is cleared in both outcomes, so the next delivery plans from fresh
        // snapshots.
        s.ClearTransaction();
        s.DeliverLink = null;
        if (FarmCargo.Empty(s.Cargo))
        {
            s.ResetWork();
            s.Status = applied ? "Delivered the loot" : "Transfer cancelled before item changes";
        }
        else
        {
            // Leftover cargo means the chest was full. The guard goes idle and becomes eligible
            // to retry immediately.
            s.Phase = GuardState.Step.Idle;
            s.Status = applied ? "Storage full" : "Transfer cancelled before item changes";
            s.RetryAt = GuardNetwork.Now;
        }

        GuardRecord.Save(record, s);
    }
}
