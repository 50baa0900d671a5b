/*
 * Decides which tree workers form a post's team and splits supplies between them. Members builds
 * the team from the area's recovery records, and Ready compares its size with the roster's living
 * count. Supplies uses the member order to give each worker a share of the stock plus what members
 * already carry, then works out what is left in the stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class TreeTeam
    {
        internal static bool Ready(PlantWorld.Area area)
        {
            if (!FarmRoster.Read(area.Post, out _)) return false;
            // Without the companion flag, a team needs at least two living roster entries. In
            // every case, each living entry must be a current member.
            if (!area.Post.GetBool("fenvelor.crop.companion.granted.v1", false)
                && FarmRoster.Living(area.Post) < 2) return false;
            return Members(area).Count == FarmRoster.Living(area.Post);
        }

        internal static List<PlantWorld.RecoveryClaim> Members(PlantWorld.Area area)
        {
            // A claim counts only if a live, linked tree object with health above zero carries a
            // token equal to the worker's Guid in N format. Sorting by worker gives every caller
            // the same order.
            return area.Records.Where(z => z != null && z.IsValid() &&
                z.GetPrefab() == PrefabHashes.RecoveryRecord)
                .Select(area.ReadClaim)
                .Where(c => c.Saved != null && c.Plant != null && c.Saved.TreeWorker &&
                    c.Saved.Farm == area.Identity && area.Records.Any(w => w != null && w.IsValid() &&
                    PlantTwins.IsTree(w) && WorkerContext.Linked(area.Post, w) &&
                    w.GetFloat(ZDOVars.s_health, 60f) > 0f &&
                    w.GetString("fenvelor.spirit.token", "") == c.Saved.Worker.ToString("N")))
                .OrderBy(c => c.Saved.Worker).ToList();
        }

        internal static bool HarvestingOthers(PlantWorld.Area area, FarmHarvestState state)
        {
            return Members(area).Any(c => c.Saved.Worker != state.Worker &&
                (c.Plant.TreeJob.Length != 0 || c.Plant.Kind == PlantState.Job.Tree));
        }

        internal static bool Supplies(PlantWorld.Area area, FarmHarvestState state,
            IList<ItemDrop.ItemData> stock, IEnumerable<string> inputs, out List<ItemDrop.ItemData> remaining,
            out List<ItemDrop.ItemData> taken)
        {
            var members = Members(area);
            int each = Math.Max(1, members.Count);
            var names = new HashSet<string>(inputs);
            var deal = new List<ItemDrop.ItemData>();
            var existing = members.SelectMany(c => FarmCargo.Unpack(c.Saved.Cargo)).ToList();
            var mine = FarmCargo.Unpack(state.Cargo);
            foreach (var name in names)
            {
                int available = stock.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).Sum(i => i.m_stack) +
                    existing.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
                // A worker missing from the team is treated as index 0.
                int index = Math.Max(0, members.FindIndex(c => c.Saved.Worker == state.Worker));
                // The remainder goes to the first workers. With 10 available among 3 members,
                // index 0 gets a target of 4, and indexes 1 and 2 get 3 each.
                int target = available / each + (index < available % each ? 1 : 0);
                // Only what this worker lacks is offered, taken from stock entries in order and
                // split off by cloning.
                int short_of = Math.Max(0, target - mine.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name)
                    .Sum(i => i.m_stack));
                foreach (var item in stock.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name))
                {
                    if (short_of == 0) break;
                    var offered = item.Clone();
                    offered.m_stack = Math.Min(offered.m_stack, short_of);
                    short_of -= offered.m_stack;
                    deal.Add(offered);
                }
            }
            bool success = PlantTrip.SuppliesWithCargo(deal, names, state.Cargo, out _, out taken);
            // remaining starts as a copy of the stock and loses each taken item by matching cargo
            // identity, across several entries if needed. A taken amount the stock cannot cover
            // throws.
            remaining = stock.Select(i => i.Clone()).ToList();
            foreach (var claimed in taken)
            {
                int needed = claimed.m_stack;
                foreach (var chosen in remaining.Where(i => FarmCargo.Equal(FarmCargo.Identity(i), FarmCargo.Identity(claimed))).ToArray())
                {
                    int move = Math.Min(needed, chosen.m_stack);
                    chosen.m_stack -= move;
                    needed -= move;
                    if (chosen.m_stack == 0) remaining.Remove(chosen);
                    if (needed == 0) break;
                }
                if (needed != 0) throw new InvalidOperationException("Tree supply share no longer matches original stock");
            }
            return success;
        }
    }
}
