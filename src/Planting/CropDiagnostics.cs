/*
 * Builds a one-line status text for a crop post from its networked record. It decodes the team
 * cycle journal, then appends details for each starter and destination chest, a field census
 * grouped by crop family, and one entry per recovery record that belongs to this farm. Every
 * section goes into a single StringBuilder, separated by " | ". It returns an empty string for
 * posts that are not crop posts, and stops early with a short marker when the journal or the area
 * context cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static ItemDrop;
using Fenvelor.Farming;
using UnityEngine;

// Compact field diagnostics.
namespace Fenvelor.Planting
{
    internal static class CropDiagnostics
    {
        /// <summary>
        /// Sums stack sizes per drop prefab name, so two stacks named A holding 3 and 2 give "A=5".
        /// </summary>
        private static string Counts(IEnumerable<ItemData> items) =>
            string.Join(",", items.GroupBy(i => i.m_dropPrefab.name)
                .Select(g => g.Key + "=" + g.Sum(i => i.m_stack)));
        /// <summary>
        /// Entries with a count of zero or less are left out of the text.
        /// </summary>
        private static string Counts(Dictionary<string, int> items) =>
            string.Join(",", items.Where(p => p.Value > 0).Select(p => p.Key + "=" + p.Value));

        internal static string Describe(FarmPost post)
        {
            ZDO zdo = post.GetComponent<ZNetView>()?.GetZDO();
            // No view, no record, or a post that is not a crop post yields an empty string, so
            // appending the result adds nothing.
            if (zdo == null || !WorkerContext.IsCropPost(zdo)) return "";
            CropTeam.Cycle ring;
            // An undecodable journal ends the description here, before the storage, census and
            // worker sections.
            if (!CropTeam.Cycle.Read(zdo.GetByteArray("fenvelor.crop.team.v1", null), out ring))
                return " | Crop journal invalid; retained";
            StringBuilder text = new StringBuilder(" | Crop phase=")
                .Append(ring.Mode).Append(" epoch=").Append(ring.Epoch)
                .Append(" rows=").Append(ring.RowTasks)
                .Append(" ground=").Append(ring.Ground.Count).Append(" reason=").Append(ring.GroundReason);
            // Runs twice, once for the seed role (labelled Starter) and once for the other role
            // (Destination). A role whose storage state cannot be read is skipped.
            foreach (bool seed in new[] { true, false })
            {
                FarmStorageState storage;
                if (!PlantStorage.ReadRole(zdo, seed, false, out storage)) continue;
                foreach (FarmStorageState.Link link in storage.Chests)
                {
                    Container chest;
                    string state = FarmStorage.Validate(post, link, out chest);
                    text.Append(seed ? " | Starter: " : " | Destination: ").Append(link.Chest).Append(' ');
                    // A non-null validation message, or a chest that Unity reports as missing or
                    // destroyed, writes only the message and moves to the next link.
                    if (state != null || !chest) { text.Append(state); continue; }
                    Inventory inventory = chest.GetInventory();
                    // The slots figure is used slots over the grid size, width times height.
                    text.Append(chest.IsInUse() ? "OPEN " : "closed ")
                        .Append("owner=").Append(chest.IsOwner())
                        .Append(" slots=").Append(inventory.GetAllItems().Count)
                        .Append('/').Append(inventory.GetWidth() * inventory.GetHeight())
                        .Append(" items[").Append(Counts(inventory.GetAllItems())).Append(']');
                }
            }
            PlantWorld.Area area;
            // Without an area context, the census and worker sections are replaced by a single
            // marker.
            if (!PlantWorld.ReadContext(zdo, out area)) return text.Append(" | Census unavailable").ToString();
            // Called before Targets is read below.
            PlantWorld.ReadTargets(area);
            // Counts exclude trees and targets without a catalog entry. Within each family, a
            // target that is neither ready nor growing is counted as other.
            text.Append(" | Field ").Append(string.Join(",", area.Targets.Where(t => t.Entry != null && !t.Tree)
                .GroupBy(t => t.Entry.Family).Select(g => g.Key + ":ready=" +
                    g.Count(t => t.Ready) + "/growing=" + g.Count(t => t.Growing) + "/other=" +
                    g.Count(t => !t.Ready && !t.Growing))));
            // Only records whose prefab hash matches the recovery record name and that carry
            // recovery evidence are reported.
            foreach (ZDO record in area.Records.Where(r => r != null &&
                r.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_RecoveryRecord") &&
                PlantWorld.HasRecoveryEvidence(r)))
            {
                PlantWorld.RecoveryClaim claim = area.ReadClaim(record);
                FarmHarvestState state = claim.Saved;
                PlantState plant = claim.Plant;
                // Skips claims that lack a saved state or plant, that belong to another farm
                // identity, or that are tree workers.
                if (state == null || plant == null || state.Farm != area.Identity || state.TreeWorker) continue;
                // Matches the ring's allocation by worker. If there is none, the quota is shown as
                // "none" and the counts as zero.
                CropTeam.Allocation owned = ring.Allocations.FirstOrDefault(x => x.Worker == state.Worker);
                text.Append(" | Worker=").Append(state.Worker).Append(" job=").Append(plant.Kind)
                    .Append('/').Append(plant.Stage).Append(" phase=").Append(state.Phase)
                    .Append(" done=").Append(plant.TeamDone).Append(" epoch=").Append(plant.TeamEpoch)
                    .Append(" applied=").Append(plant.AllocationApplied)
                    .Append(" cargo[").Append(Counts(FarmCargo.Unpack(state.Cargo))).Append("] protected[")
                    .Append(Counts(plant.Reserved)).Append("] pending[")
                    .Append(Counts(plant.PendingHarvest)).Append("] quota[")
                    .Append(owned == null ? "none" : Counts(owned.Load))
                    .Append("] outputQuota=").Append(owned != null ? owned.CarrotExport : 0)
                    .Append(" rowTask=").Append(plant.CropTask).Append('/')
                    .Append(owned != null ? owned.Tasks.Count : 0).Append(" next=");
                // The next task is the allocation task at the plant's CropTask index. An index at
                // or past the end of the list prints "none".
                if (owned == null || plant.CropTask >= owned.Tasks.Count) text.Append("none");
                else text.Append(owned.Tasks[plant.CropTask].Entry).Append('@')
                    .Append(owned.Tasks[plant.CropTask].Position);
                text.Append(" status=").Append(state.Reason);
            }
            return text.ToString();
        }
    }
}
