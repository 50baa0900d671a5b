/*
 * Moves a miner's cargo into a linked chest as a checked transaction. Plan simulates the deposit
 * through the chest's worker filter on a copy; Settle commits the saved before and after snapshots
 * through WorkerContainerTransaction with a callback checking that the worker is alive, near the
 * chest, still permitted, and that replaying Plan reproduces the snapshot. The miner state is then
 * updated and saved whether the transfer committed or was cancelled.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Mining;

internal static class MiningDelivery
{
    internal const string ReceiptKey = "fenvelor.mining.chest.receipt.v1";

    /// <summary>
    /// Works on a copy, so chest is untouched; afterCargo holds what the filter refused, and true
    /// means at least one item would move.
    /// </summary>
    internal static bool Plan(
        MiningState s,
        ZDO chestZdo,
        Inventory chest,
        out Inventory afterChest,
        out List<ItemDrop.ItemData> afterCargo
    )
    {
        afterChest = FarmCargo.CopyInventory(chest);
        List<ItemDrop.ItemData> loaded = FarmCargo.Unpack(s.Cargo);

        if (loaded.Count > 5)
        {
            throw new System.IO.InvalidDataException("Miner cargo exceeds saved capacity; retained");
        }

        afterCargo =
            WorkerChestFilter.Deposit(chestZdo, afterChest, loaded, out List<ItemDrop.ItemData> moved);

        return moved.Count > 0;
    }

    /// <summary>
    /// Replays Plan from the saved Before bytes and requires the resulting inventory and leftover
    /// cargo to match the saved After and CargoAfter bytes exactly.
    /// </summary>
    internal static bool DepositStillAllowed(
        MiningState s,
        ZDO chestZdo,
        Inventory chest,
        HaulerFilter filter
    )
    {
        // A changed chest filter or inventory voids the plan.
        if (filter == null || filter.Revision != s.FilterRevision)
        {
            return false;
        }

        // Only the live chest's size is used, so the replay does not depend on its current
        // contents.
        Inventory baseline = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
        Inventory expected;
        List<ItemDrop.ItemData> rejected;

        return Plan(s, chestZdo, baseline, out expected, out rejected)
            && FarmCargo.Equal(FarmCargo.InventoryBytes(expected), s.After)
            && FarmCargo.Equal(FarmCargo.Pack(rejected), s.CargoAfter);
    }

    /// <summary>
    /// Requires the chest inside the post's radius, chest access for the linked player, and area
    /// access at both chest and post.
    /// </summary>
    internal static bool Allowed(
        ZDO post,
        FarmStorageState.Link link,
        Container chest
    )
    {
        if (post == null || link == null || !chest)
        {
            return false;
        }

        float radius = MiningPost.Radius(post);
        Vector3 center = post.GetPosition();

        return MiningPost.Inside(center, chest.transform.position, radius)
            && chest.CheckAccess(link.Player)
            && FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player)
            && FarmSettingsNetwork.HasAccess(center, link.Player);
    }

    internal static void Settle(
        ZDO record,
        MiningState s,
        MiningNetwork.Command c
    )
    {
        Container chest = FarmStorage.Resolve(s.PendingChest);

        // Only the chest's owner commits; otherwise the transaction stays pending.
        if (!chest || !chest.IsOwner())
        {
            MiningWork.Status(record, s, "Transfer pending — original chest unavailable");
            return;
        }

        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        ZPackage result = new();
        HaulerState.WriteGuid(result, s.Worker);
        HaulerState.WriteGuid(result, s.Operation);
        // The receipt key is ReceiptKey followed by the slot identity.
        bool committed = WorkerContainerTransaction.Commit(
                chest,
                s.Worker,
                s.Operation,
                c.Until,
                s.Before,
                s.After,
                ReceiptKey + "." + s.SlotIdentity.ToString("N"),
                result.GetArray(),
                () =>
            {
                ZDO worker = MiningRecord.Worker(record, s);
                ZDO terminal = MiningRecord.Post(s);

                // Health defaults to 60 when unset, so a missing value counts as alive; 2.5 units
                // is compared squared.
                return !c.Gone
                    && worker != null
                    && worker.GetFloat(ZDOVars.s_health, 60f) > 0f
                    && Allowed(terminal, s.PendingChest, chest)
                    && (worker.GetPosition()
                            - chest.transform.position)
                        .sqrMagnitude
                        <= 2.5f * 2.5f
                    && DepositStillAllowed(
                        s,
                        zdo,
                        chest.GetInventory(),
                        WorkerChestFilter.Read(zdo)
                    );
            },
            out bool retry,
            out string error
        );

        // A hard failure keeps the transaction and records the error; a retryable one falls
        // through as a cancelled transfer.
        if (!committed && !retry)
        {
            MiningWork.Status(record, s, error);
            return;
        }

        if (committed)
        {
            s.Cargo = s.CargoAfter;
            s.LastChest = s.PendingChest.Chest;
        }

        s.ClearTransaction();
        s.DeliverLink = null;

        if (FarmCargo.Empty(s.Cargo))
        {
            s.ResetWork();
            s.Status = committed ? "Delivered ore" : "Transfer cancelled before item changes";
        }
        else
        {
            s.Phase = MiningState.Step.Idle;
            s.Status = committed ? "Storage full" : "Transfer cancelled before item changes";
            // Leftover cargo means the chest took only part, so work idles and may retry at once.
            s.RetryAt = MiningNetwork.Now;
        }

        // A disabled post asks for a replan after this action.
        if (PostWork.Disabled(MiningRecord.Post(s)))
        {
            s.ReplanAfterAction = true;
        }

        MiningRecord.Save(record, s);
    }
}
