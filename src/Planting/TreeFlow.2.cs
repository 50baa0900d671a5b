/*
 * Helpers for tree workers. They split cargo into tree seeds and other output, decide when cargo
 * may go into storage, whether a saved tree job can resume given free cargo space, and whether a
 * worker is resting. Resting is recognised from the worker's phase and the start of its reason
 * text, matched against the constants declared here.
 */
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class TreeFlow
    {
        internal const string NoGround = "No suitable tree ground; carrying seeds until space is available";
        internal const string NoCapacity = "Free cargo space to finish harvesting; seeds are kept";
        internal const string Waiting = "Waiting for tree seeds or mature trees";

        /// <summary>
        /// An item is a seed when its drop prefab name is an input of any tree catalog entry.
        /// </summary>
        internal static bool IsSeed(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null &&
                PlantCatalog.FindInput(item.m_dropPrefab.name).Any(e => e.IsTree);
        }

        /// <summary>
        /// With no tree entries in the catalog, all cargo is returned as seeds and nothing is
        /// output.
        /// </summary>
        internal static List<ItemDrop.ItemData> Output(byte[] cargo, out List<ItemDrop.ItemData> seeds)
        {
            List<ItemDrop.ItemData> items = FarmCargo.Unpack(cargo);
            if (!PlantCatalog.Entries.Any(e => e.IsTree))
            {
                seeds = items;
                return new List<ItemDrop.ItemData>();
            }
            seeds = items.Where(IsSeed).ToList();
            return items.Where(i => !IsSeed(i)).ToList();
        }

        /// <summary>
        /// Other workers may always deposit. Tree workers need tree entries in the catalog, and may
        /// move seeds only while returning reserve inputs during a tree batch.
        /// </summary>
        internal static bool MayDeposit(FarmHarvestState state, byte[] moved)
        {
            return !state.TreeWorker || (PlantCatalog.Entries.Any(e => e.IsTree) &&
                (!FarmCargo.Unpack(moved).Any(IsSeed) || TemporaryStorage(PlantWork.Peek(state))));
        }

        internal static bool TemporaryStorage(PlantState p)
        {
            return p != null && p.ReturnInputs && p.TreeBatch && p.Kind == PlantState.Job.ReturnReserve;
        }

        /// <summary>
        /// The reason starts as the missing-journal text, and each later branch replaces it with
        /// the check that decides the result.
        /// </summary>
        internal static bool CanResume(byte[] cargo, PlantTreeWork.Job tree, out string reason)
        {
            reason = "Saved tree journal unavailable";
            if (tree == null) return false;
            // A pending cargo receipt means cargo still has to be received, so only that cargo
            // must fit.
            if (tree.CargoReceipt != System.Guid.Empty)
            {
                reason = NoCapacity;
                return PlantTrip.Fits(cargo, tree.PendingCargo);
            }
            if (tree.Complete)
            {
                reason = NoCapacity;
                return PlantTrip.Fits(cargo, PlantTreeWork.ReplacementSeed(tree,
                    n => ZNetScene.instance.GetPrefab(n)));
            }
            // Only the harvesting phase needs a capacity check for the rest of the tree.
            if (tree.Sections[tree.Index].Phase != PlantTreeWork.Phase.Harvesting) return true;
            return PlantHarvestCapacity.CanRemainingTree(cargo, tree, out reason);
        }

        /// <summary>
        /// No ready trees ends the batch and switches to a planting trip. A batch starts only when
        /// not on a planting trip. Example: ready 2 on a planting trip returns the current
        /// TreeBatch, which is false after an earlier zero.
        /// </summary>
        internal static bool Harvesting(PlantState p, int ready)
        {
            if (ready == 0) { p.TreeBatch = false; p.PlantingTrip = true; return false; }
            if (!p.PlantingTrip) p.TreeBatch = true;
            return p.TreeBatch;
        }

        internal static bool Resting(FarmHarvestState state)
        {
            return RestingSnapshot(state, state == null ? null : PlantWork.Peek(state));
        }

        /// <summary>
        /// Reasons are matched by prefix, so text appended after a rest reason, such as held-back
        /// notes, still counts. The plant state must exist and not be settling.
        /// </summary>
        internal static bool RestingSnapshot(FarmHarvestState state, PlantState plant)
        {
            return state != null && state.TreeWorker &&
                (state.Phase == FarmHarvestState.Step.Ready ||
                state.Phase == FarmHarvestState.Step.Carrying) &&
                (state.Reason == "Storage full" || Rest(state.Reason, NoGround) ||
                Rest(state.Reason, NoCapacity) || Rest(state.Reason, Waiting)) &&
                plant != null && !plant.Settling;
        }

        private static bool Rest(string reason, string text)
        {
            return reason != null && reason.StartsWith(text, System.StringComparison.Ordinal);
        }
    }
}
