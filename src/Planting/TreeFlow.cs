/*
 * Splits a harvester's cargo into tree seeds and other items. It also decides when a tree worker
 * may deposit, resume a saved tree job, switch between harvesting and planting, or count as
 * resting. An item counts as a tree seed when its drop prefab is a catalog input for at least one
 * tree entry. A tree worker may store seeds only while its current plant job is a tree return
 * reservation. The resting checks read the worker's status text, so they depend on reasons
 * starting with the constants defined here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting;

// Keeps normal field seeds out of the tree batch while letting a tree-return reservation bring the
// same physical seeds back to their shrine.
internal static class TreeFlow
{
    /// <summary>
    /// Resting matches these texts by prefix, so callers may add detail after them and the worker
    /// still counts as resting.
    /// </summary>
    internal const string NoGround = "No suitable tree ground; carrying seeds until space is available";
    internal const string NoCapacity = "Free cargo space to finish harvesting; seeds are kept";
    internal const string Waiting = "Waiting for tree seeds or mature trees";

    internal static bool IsSeed(ItemDrop.ItemData item)
    {
        // An item with no drop prefab is never a seed.
        return item.m_dropPrefab && PlantCatalog.FindInput(item.m_dropPrefab.name).Any(e => e.IsTree);
    }

    internal static List<ItemDrop.ItemData> Output(byte[] cargo, out List<ItemDrop.ItemData> seeds)
    {
        // Returns the stacks that are not seeds and hands the seeds back through the out
        // parameter.
        var stacks = FarmCargo.Unpack(cargo);
        // With no tree entries in the catalog, every stack goes to seeds: five unpacked stacks
        // give five seeds and an empty output list.
        if (!PlantCatalog.Entries.Any(e => e.IsTree)) { seeds = stacks; return new List<ItemDrop.ItemData>(); }
        seeds = stacks.Where(IsSeed).ToList();
        return stacks.Where(i => !IsSeed(i)).ToList();
    }

    internal static bool MayDeposit(FarmHarvestState state, byte[] moved)
    {
        // Workers that are not tree workers may always deposit.
        if (!state.TreeWorker) return true;
        // A tree worker is refused outright when the catalog has no tree entries. Otherwise a
        // transfer with no seeds passes, and one with seeds passes only during a return
        // reservation.
        return PlantCatalog.Entries.Any(e => e.IsTree) && (!FarmCargo.Unpack(moved).Any(IsSeed) ||
            TemporaryStorage(PlantWork.Peek(state)));
    }

    internal static bool TemporaryStorage(PlantState plant)
    {
        return plant != null && plant.ReturnInputs && plant.TreeBatch && plant.Kind == PlantState.Job.ReturnReserve;
    }

    internal static bool CanResume(byte[] cargo, PlantTreeWork.Job tree, out string reason)
    {
        // This default reason is reported only when there is no saved journal; each later branch
        // sets its own reason.
        reason = "Saved tree journal unavailable";
        if (tree == null) return false;
        // A pending cargo receipt is handled first, and resuming needs room for exactly that
        // pending cargo.
        if (tree.CargoReceipt != Guid.Empty)
        {
            reason = NoCapacity;
            return PlantTrip.Fits(cargo, tree.PendingCargo);
        }
        // A finished job only needs room for the replacement seed it will hand back.
        if (tree.Complete)
        {
            reason = NoCapacity;
            return PlantTrip.Fits(cargo,
                PlantTreeWork.ReplacementSeed(tree, name => ZNetScene.instance.GetPrefab(name)));
        }
        // Only a section still waiting to be cut needs a cargo capacity check. Other steps resume straight away.
        if (tree.Sections[tree.Index].Phase != PlantTreeWork.Stage.Waiting) return true;
        return PlantHarvestCapacity.CanRemainingTree(cargo, tree, out reason);
    }

    // True while the machine should harvest/grow. False starts planting that job's seeds.
    internal static bool Harvesting(PlantState p, int ready)
    {
        // No ready trees ends the batch and starts a planting trip.
        if (ready == 0)
        {
            p.TreeBatch = false;
            p.PlantingTrip = true;
            return false;
        }
        // A batch starts only when no planting trip is running. With 3 ready, PlantingTrip true
        // and TreeBatch false, the method returns false and planting carries on.
        if (!p.PlantingTrip) p.TreeBatch = true;
        return p.TreeBatch;
    }

    internal static bool Resting(FarmHarvestState state)
    {
        // Peeks at the current plant job so both checks judge the same snapshot.
        return RestingSnapshot(state, state == null ? null : PlantWork.Peek(state));
    }

    internal static bool RestingSnapshot(FarmHarvestState state, PlantState plant)
    {
        // Only an idle or carrying tree worker can rest, with the exact text Storage full or one
        // of the three prefixes. It also needs a current plant job that is not settling.
        if (state != null && state.TreeWorker && (state.Phase == FarmHarvestState.Step.Idle ||
            state.Phase == FarmHarvestState.Step.Carrying) && (state.Reason == "Storage full" ||
            Rest(state.Reason, NoGround) || Rest(state.Reason, NoCapacity) ||
            Rest(state.Reason, Waiting))) return plant != null && !plant.Settling;
        return false;
    }

    private static bool Rest(string reason, string text)
    {
        // The ordinal prefix check treats a null reason as not matching.
        return reason != null && reason.StartsWith(text, StringComparison.Ordinal);
    }
}
