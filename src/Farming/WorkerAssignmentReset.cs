/*
 * Resets a farm post's worker storage records after a worker death, once every summoned roster
 * slot is vacant and no slot is reserved. AfterDeath does this at most once per roster revision,
 * stored on the post under Key. Clear refuses while any recovery record near the post for the same
 * farm is still depositing, exchanging or awaiting planting settlement. It then writes new storage
 * states for every storage key of that post kind, reading all of them before writing any.
 */
using System;
using System.Linq;

namespace Fenvelor.Farming;

internal static class WorkerAssignmentReset
{
    private const string Key = "fenvelor.assignments.reset.v1";

    internal static void AfterDeath(ZDO post)
    {
        // Only the post's owner writes, and never while a plant post split is pending.
        if (post == null || post.GetOwner() != ZNet.GetUID() || Planting.PlantPostSplit.Pending(post)) return;
        if (!FarmRoster.Read(post, out FarmRoster.Record roster)) return;
        bool completedRemoval = false;
        for (int i = 0; i < roster.Slots.Length; i++)
        {
            // Any reserved slot aborts. A summoned slot that is not yet vacant also aborts, and at
            // least one summoned slot is needed to proceed.
            if (roster.Slots[i].Status == FarmSpiritState.Stage.Reserved) return;
            if (roster.Slots[i].Status != FarmSpiritState.Stage.Summoned) continue;
            completedRemoval = true;
            if (!FarmRoster.Vacant(post, roster, i)) return;
        }
        // Each Request GUID in "N" form adds 32 hex characters, so two slots give a 64-character
        // revision; any changed request changes the revision.
        string revision = String.Concat(roster.Slots.Select(x => x.Request.ToString("N")));
        // Key is written only after Clear succeeds, so a failed clear is retried on a later death.
        if (completedRemoval && post.GetString(Key) != revision && Clear(post))
            post.Set(Key, revision);
    }

    internal static bool Clear(ZDO post)
    {
        // Recovery records are gathered within 2 units of the post; a census that is not Ready
        // aborts.
        if (post == null || post.GetOwner() != ZNet.GetUID() || !FarmStorage.Identity(post, "fenvelor.identity.v1", out Guid farm)
            || FarmCensus.Collect(post.GetPosition(), 2f, out var records) != FarmCensus.State.Ready) return false;
        foreach (var record in records)
        {
            if (record == null || !record.IsValid() || record.GetPrefab() != "Fenvelor_RecoveryRecord".GetStableHashCode()
                || !Planting.PlantWorld.HasRecoveryEvidence(record)) continue;
            var state = FarmRecoveryRecord.Read(record);
            // One unreadable record state aborts the whole clear.
            if (state == null) return false;
            if (state.Farm == farm && (state.Phase == FarmHarvestState.Step.Depositing || state.Phase == FarmHarvestState.Step.Exchanging
                || (state.Planting.Length > 0 && Planting.PlantWork.NeedsSettlement(state)))) return false;
        }
        var keys = WorkerContext.IsCropPost(post)
            ? new[] { "fenvelor.storage.v1", "fenvelor.storage.source.v1", Planting.PlantStorage.Key(false), Planting.PlantStorage.CropKey(true), Planting.PlantStorage.CropKey(false) }
            : WorkerContext.IsPlanting(post)
                ? new[] { FarmStorageState.TwinKey(false, WorkerContext.IsTreePost(post)), FarmStorageState.TwinKey(true, WorkerContext.IsTreePost(post)), Planting.PlantStorage.Key(WorkerContext.IsTreePost(post)) }
                : new[] { "fenvelor.storage.v1", "fenvelor.storage.source.v1", "fenvelor.storage.tree.v1", "fenvelor.storage.tree.source.v1" };
        var stores = new byte[keys.Length][];
        for (int i = 0; i < keys.Length; i++)
        {
            // Any unreadable store, or a revision at Int64.MaxValue that would overflow on
            // increment, aborts before any write.
            if (!FarmStorageState.TryRead(post.GetByteArray(keys[i]), out var old) || old.Revision == Int64.MaxValue) return false;
            // A revision-0 state is rewritten unchanged. Otherwise the revision is bumped (5
            // becomes 6) with a new request id, the same chest and player, and LastRemove set.
            if (old.Revision == 0) stores[i] = old.Serialize();
            else stores[i] = new FarmStorageState { Revision = old.Revision + 1, LastRequest = Guid.NewGuid(), LastChest = old.LastChest, LastPlayer = old.LastPlayer, LastRemove = true }.Serialize();
        }
        for (int i = 0; i < keys.Length; i++) post.Set(keys[i], stores[i]);
        return true;
    }
}
