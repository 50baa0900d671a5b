/*
 * Plans the local member's next planting batch and settles its pending harvest, working on its
 * PlantState and the shared team cycle. AllocateSelf draws inputs first from the member's own
 * reserve and then from FreeStock. FreeStock keeps non-tree inputs and holds back what partners'
 * in-flight batches still need, found through InBatch and RemainingNeed. ClassifySelf turns
 * pending harvest into reserve adjustments and clears the pending entries. A finished allocation
 * replaces this worker's old one and resets the member's cursors so InBatch reports it as in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    /// <summary>
    /// Planned cycle built from the whole free stock.
    /// </summary>
    internal static class CropSolo
    {
        /// <summary>Work left in a batch, measured from the cursor.</summary>
        internal static Dictionary<string, int> RemainingNeed(CropTeam.Allocation a, int from)
        {
            // Ordinal keys. A null allocation gives an empty map, a negative cursor is clamped to
            // 0, and unknown entries are skipped. Example: three tasks needing 2 inputs each with
            // from = 1 sum to 4.
            Dictionary<string, int> need = new Dictionary<string, int>(StringComparer.Ordinal);
            if (a == null) return need;
            for (int i = Math.Max(0, from); i < a.Tasks.Count; i++)
            {
                PlantCatalog.Entry e = PlantCatalog.Find(a.Tasks[i].Entry);
                if (e != null) CropTeam.Add(need, e.InputName, e.InputCount);
            }
            return need;
        }

        /// <summary>Whether a member still has a batch in flight; a drained batch does not reserve.</summary>
        internal static bool InBatch(CropTeam.Team team, CropTeam.Member m)
        {
            CropTeam.Allocation a = CropTeam.AllocationFor(team, m);
            // A batch counts only once applied and while the cursor is below the task count;
            // CropTask equal to Tasks.Count means drained.
            return a != null && m.Plant.AllocationApplied && m.Plant.CropTask < a.Tasks.Count;
        }

        /// <summary>Sites still ahead in the other members' in-flight batches.</summary>
        internal static IEnumerable<PlantState.Site> Claimed(CropTeam.Team team, CropTeam.Member self)
            => team.Members.Where(m => m != self && InBatch(team, m))
                .SelectMany(m => CropTeam.AllocationFor(team, m).Tasks.Skip(m.Plant.CropTask));

        /// <summary>What belongs in the pool: non-tree inputs only, as clones.</summary>
        internal static List<ItemDrop.ItemData> FreeStock(CropTeam.Team team, IEnumerable<ItemDrop.ItemData> stock)
        {
            // Items need a drop prefab whose name matches at least one non-tree catalog entry; the
            // pool is built from clones of them.
            List<ItemDrop.ItemData> pool = stock.Where(i => i.m_dropPrefab
                && PlantCatalog.FindInput(i.m_dropPrefab.name).Any(e => !e.IsTree))
                .Select(i => i.Clone()).ToList();

            // Reserve a partner's unconsumed input before offering it as free.
            foreach (CropTeam.Member other in team.Members.Where(m => m != team.Self && InBatch(team, m)))
            {
                List<ItemDrop.ItemData> r = CropTeam.Reserve(other.State, other.Plant);
                foreach (KeyValuePair<string, int> n in RemainingNeed(CropTeam.AllocationFor(team, other), other.Plant.CropTask))
                {
                    // Only the shortfall beyond the partner's own reserve is withheld, capped by
                    // what the pool holds. Example: need 5, reserve 3, pool 10 gives take 2; a
                    // reserve of 5 or more gives 0. The pool is replaced only when Take succeeds.
                    int take = Math.Min(PlantReserves.Count(pool, n.Key),
                        Math.Max(0, n.Value - PlantReserves.Count(r, n.Key)));
                    if (take > 0 && PlantWork.Take(pool, n.Key, take, out List<ItemDrop.ItemData> left,
                        out List<ItemDrop.ItemData> _)) pool = left;
                }
            }
            return pool;
        }

        /// <summary>Harvest classification for one member.</summary>
        internal static bool ClassifySelf(CropTeam.Team team, PlantWorld.Area area,
            IEnumerable<ItemDrop.ItemData> stock)
        {
            CropTeam.Member self = team.Self;
            PlantState s = self.Plant;
            // Returns false with no state change when the team is not set up or nothing is
            // pending.
            if (!s.TeamInitialized || s.PendingHarvest.Count == 0) return false;

            List<ItemDrop.ItemData> sup = team.Supplies(stock, false);
            List<ItemDrop.ItemData> own = CropTeam.Reserve(self.State, s);
            List<PlantCatalog.Entry> seen = area.Targets.Where(t => !t.Tree && t.Entry != null)
                .Select(t => t.Entry).ToList();
            string[] fam = PlantMix.FamilyOrder(sup, team.Occupied(area), false);

            foreach (string outName in s.PendingHarvest.Keys.ToArray())
            {
                int pending = CropTeam.Count(s.PendingHarvest, outName);
                int reserved = PlantReserves.Count(own, outName);
                // Only harvest still sitting in this member's reserve can be released.
                int held = Math.Min(pending, reserved);
                PlantCatalog.Entry e = PlantCatalog.Entries.FirstOrDefault(x =>
                    !x.IsTree && !x.IsSeedProducer && x.OutputName == outName);
                if (held > 0 && e != null && !CropTeam.DedicatedSeed(outName))
                {
                    // Supply of this output left after this member's held amount and every
                    // partner's pending-and-reserved amount, floored at 0. Example: supply 10,
                    // held 3, partners 4 gives 3.
                    int held2 = Math.Max(0, PlantReserves.Count(sup, outName) - held
                        - team.Members.Where(m => m != self)
                            .Sum(m => Math.Min(CropTeam.Count(m.Plant.PendingHarvest, outName),
                                PlantReserves.Count(CropTeam.Reserve(m.State, m.Plant), outName))));
                    int ground = CropPolicy.KeepHarvest(e, held, held2,
                        PlantReserves.Count(sup, e.InputName),
                        seen.Count(x => x.Family == e.Family && !x.IsSeedProducer),
                        seen.Count(x => x.Family == e.Family && x.IsSeedProducer),
                        team.Known(area).Count(k => k.Family == e.Family),
                        CropGround.Share(area, fam, e.Family));
                    // Keeps ground units reserved and releases the rest. Example: held 3, ground 1
                    // lowers the reserve by 2.
                    CropTeam.Add(s.Reserved, outName, -(held - ground));
                }
                // Every pending output is removed, adjusted or not; iterating over the ToArray
                // copy allows this removal inside the loop.
                s.PendingHarvest.Remove(outName);
            }
            // Runs after all adjustments so the clamp sees the final reserve.
            CropTeam.Clamp(self.State, s);
            return true;
        }

        /// <summary>Allocate THE cycle from the whole free stock, in one pass.</summary>
        internal static int AllocateSelf(CropTeam.Team team, PlantWorld.Area area,
            IEnumerable<ItemDrop.ItemData> stock, Func<PlantCatalog.Entry, Vector3, string> check)
        {
            CropTeam.Member self = team.Self;
            PlantState s = self.Plant;

            // The batch has to fit beside the cargo already carried.
            Inventory bag = new Inventory("Crop batch", null, 6, 1);
            // Transfer returns what did not fit. Any leftover of the carried cargo means no room
            // for a batch, so nothing is planned.
            if (FarmCargo.Transfer(bag, FarmCargo.Unpack(self.State.Cargo),
                out List<ItemDrop.ItemData> _).Count != 0) return 0;

            // Own reserve is committed input; the rest is free stock.
            List<ItemDrop.ItemData> own = CropTeam.Reserve(self.State, s).Select(i => i.Clone()).ToList();
            List<ItemDrop.ItemData> free = FreeStock(team, stock);
            List<PlantState.Site> planned = team.Occupied(area).ToList();
            CropGround.Free ground = new CropGround.Free(area, planned, check);
            // sup ranks families from the team supplies and feeds only the ground share; order
            // ranks them from own plus free stock and drives the loop.
            string[] sup = PlantMix.FamilyOrder(team.Supplies(stock, false), planned, false);
            string[] order = PlantMix.FamilyOrder(own.Concat(free).ToList(), planned, false);

            List<PlantState.Site> tasks = new List<PlantState.Site>();
            HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);
            // At most 16 tasks. The loop also ends once every family is blocked.
            while (tasks.Count < 16)
            {
                // Families with the fewest planned sites come first; ties are broken by a rotation
                // shifted by SupplyTurn. Example: 4 families and SupplyTurn 5 give shift 1, so
                // index 1 sorts first and index 0 last.
                string[] eligible = order.Where(f => !blocked.Contains(f))
                    .OrderBy(f => planned.Count(s2 => s2.Family == f))
                    .ThenBy(f => (Array.IndexOf(order, f) - team.Cycle.SupplyTurn % Math.Max(1, order.Length)
                        + order.Length) % Math.Max(1, order.Length))
                    .ToArray();
                if (eligible.Length == 0) break;
                string fam = eligible[0];
                PlantCatalog.Entry e = CropPolicy.Choose(fam, own.Concat(free).ToList(), planned,
                    CropGround.Share(area, sup, fam));
                // The first site is searched from the member's last position, each later one from
                // the previous task, so the batch forms a chain.
                Vector3? p = e == null ? null : ground.Nearest(e, tasks.Count == 0 ? self.State.LastPosition : tasks[tasks.Count - 1].Position);
                bool fed = false;
                if (p != null)
                {
                    // Commit the stock removal before admitting the candidate.
                    int fromOwn = Math.Min(e.InputCount, PlantReserves.Count(own, e.InputName));
                    // Own reserve covers the input first, and only the remainder comes from free
                    // stock. Example: InputCount 3 with 1 in own reserve needs 2.
                    int need = e.InputCount - fromOwn;
                    bool stockOk = true;
                    if (need > 0)
                    {
                        if (!PlantWork.Take(free, e.InputName, need, out List<ItemDrop.ItemData> rest,
                            out List<ItemDrop.ItemData> taken)) stockOk = false;
                        else
                        {
                            // Tried on a copy so a failed transfer leaves the bag and free stock
                            // unchanged; both are replaced only on success.
                            Inventory b = FarmCargo.CopyInventory(bag);
                            if (FarmCargo.Transfer(b, taken, out List<ItemDrop.ItemData> _).Count != 0) stockOk = false;
                            else { bag = b; free = rest; }
                        }
                    }
                    if (stockOk)
                    {
                        if (fromOwn > 0 && PlantWork.Take(own, e.InputName, fromOwn, out List<ItemDrop.ItemData> left,
                            out List<ItemDrop.ItemData> _)) own = left;
                        PlantState.Site site = new PlantState.Site { Position = p.Value, Entry = e.Id, Family = fam };
                        tasks.Add(site);
                        planned.Add(site);
                        ground.Take(site);
                        fed = true;
                    }
                }
                // A family that yields no site or cannot be fed is not retried in this pass.
                if (!fed) blocked.Add(fam);
            }

            if (tasks.Count == 0) return 0;
            CropTeam.Allocation a = new CropTeam.Allocation { Worker = self.State.Worker };
            a.Tasks.AddRange(tasks);
            foreach (PlantState.Site t in a.Tasks)
            {
                PlantCatalog.Entry ec = PlantCatalog.Find(t.Entry);
                // Load totals the input of every task in the batch.
                CropTeam.Add(a.Load, ec.InputName, ec.InputCount);
            }
            // Drops this worker's previous allocation and any allocation whose worker is no longer
            // a team member.
            team.Cycle.Allocations.RemoveAll(x => x.Worker == a.Worker ||
                !team.Members.Any(m => m.State.Worker == x.Worker));
            team.Cycle.Allocations.Add(a);
            // Wraps to 0 at int.MaxValue instead of overflowing, which also keeps the modulo
            // rotation non-negative.
            team.Cycle.SupplyTurn = team.Cycle.SupplyTurn == int.MaxValue ? 0 : team.Cycle.SupplyTurn + 1;
            // Clearing the ground plan with GroundReady false forces it to be rebuilt for the new
            // planting phase.
            team.Cycle.RowTasks = true;

            team.Cycle.Mode = CropTeam.Phase.Plant;
            team.Cycle.Ground.Clear();
            team.Cycle.GroundReady = false;
            // Cursor 0 with AllocationApplied makes InBatch true, so partners now reserve this
            // batch's input.
            s.CropTask = 0;
            s.AllocationApplied = true;
            s.TeamDone = false;
            s.TeamEpoch = team.Cycle.Epoch;
            // Search cursors and order are reset so no earlier search state carries into the new
            // batch.
            s.SearchFamiliesLeft = s.SearchCursor = s.FamilyCursor = 0;
            s.SearchOrder = "";
            s.CropSourceSearch = false;
            return tasks.Count;
        }
    }
}
