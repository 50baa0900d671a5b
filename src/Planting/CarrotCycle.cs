/*
 * Plans how a farm team's carrots and carrot seeds are planted. A Plan picks a route: route 1
 * plants entries that are not seed producers using seeds, and route 2 plants seed-producing
 * entries, with Goal sized by Replant. Observe folds each worker's planted and exported counters
 * into the plan. NeedsPlan and Next decide when to replace the plan, while Choose, MoreSupplies
 * and Limit steer workers while it runs. Capacity counts usable ground incrementally in roughly 2
 * ms slices through a per-post Scan cache, so it may need several calls before it reports
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CarrotCycle
    {
        /// <summary>
        /// Route 0 means no plan. Completed counts plantings observed for Generation, Progress
        /// keeps the last planted counter seen per worker, and OutputRemaining counts harvested
        /// carrots still expected to be exported.
        /// </summary>
        internal sealed class Plan
        {
            internal Guid Generation;
            internal int Route, Goal, Completed;
            internal bool Export, DrainFood;
            internal int OutputRemaining;
            internal bool OutputTracked;
            internal readonly Dictionary<Guid, int> ExportProgress = new Dictionary<Guid, int>();
            internal readonly Dictionary<Guid, int> PendingClassification = new Dictionary<Guid, int>();
            internal readonly Dictionary<Guid, int> Progress = new Dictionary<Guid, int>();
            /// <summary>
            /// Clamped at zero, so a Goal lowered by Limit below Completed reads as nothing left.
            /// </summary>
            internal int Remaining { get { return Math.Max(0, Goal - Completed); } }
            internal string Input { get { return Route == 1 ? Seed : Food; } }

            /// <summary>
            /// Only Generation, Route, Goal, Completed, the two flags and Progress travel in the
            /// package; export tracking and OutputRemaining keep their defaults after Read.
            /// </summary>
            internal void Write(ZPackage p)
            {
                p.Write(Generation.ToByteArray()); p.Write(Route); p.Write(Goal); p.Write(Completed); p.Write(Export); p.Write(DrainFood);
                p.Write(Progress.Count); foreach (var value in Progress) { p.Write(value.Key.ToByteArray()); p.Write(value.Value); }
            }

            internal bool Read(ZPackage p)
            {
                Generation = FarmHarvestState.ReadGuid(p); Route = p.ReadInt(); Goal = p.ReadInt(); Completed = p.ReadInt(); Export = p.ReadBool(); DrainFood = p.ReadBool();
                int count = p.ReadInt();
                // Rejects routes outside 0 to 2, negative or inconsistent counts, more than 128
                // workers, and a non-zero route without a generation.
                if (Route < 0 || Route > 2 || Goal < 0 || Completed < 0 || Completed > Goal || count < 0 || count > 128 || (Route != 0 && Generation == Guid.Empty)) return false;
                ulong total = 0;
                for (int i = 0; i < count; i++) { Guid worker = FarmHarvestState.ReadGuid(p); int progress = p.ReadInt(); if (worker == Guid.Empty || progress < 0 || Progress.ContainsKey(worker)) return false; Progress.Add(worker, progress); total += (ulong)progress; }
                // Progress entries must be distinct, non-empty workers whose counts sum exactly to
                // Completed; a total that matches only by overflow is impossible because the sum
                // is unsigned 64-bit.
                return (ulong)Completed == total;
            }
        }

        internal const string Family = "Carrot", Food = "Carrot", Seed = "CarrotSeeds";
        internal static bool Is(PlantCatalog.Entry entry) { return entry?.Family == Family; }

        /// <summary>
        /// The result is the larger of the seed count and three per carrot, halved and rounded up
        /// while harvesting. For example, 5 carrots and 4 seeds with harvest give 3 × 3 = 9;
        /// without harvest they give 15.
        /// </summary>
        internal static int Desired(int carrots, int seeds, bool harvest)
        {
            return (int)Math.Min(int.MaxValue, Math.Max((long)seeds, 3L * (harvest ? (carrots + 1L) / 2L : carrots)));
        }

        /// <summary>
        /// Returns how many carrots to plant as seed producers: the shortfall between the
        /// capacity-limited demand and the seeds on hand, divided by three and rounded up, never
        /// more than the carrots held. With 5 carrots, 4 seeds, capacity 6 and harvest, desired is
        /// 6 and (6 − 4 + 2) / 3 = 1. Zero capacity returns every carrot.
        /// </summary>
        internal static int Replant(int carrots, int seeds, int capacity, bool harvest)
        {
            if (capacity <= 0) return carrots;
            long desired = Math.Min((long)capacity, Desired(carrots, seeds, harvest));
            return (int)Math.Min(carrots, Math.Max(0L, desired - seeds + 2L) / 3L);
        }

        internal static bool Standing(PlantWorld.Area area)
        {
            return area.Targets.Any(t => Is(t.Entry));
        }

        internal static int Pending(CropTeam.Team team)
        {
            return team.Members.Sum(m => CropTeam.Count(m.Plant.PendingHarvest, Food));
        }

        internal static bool Observe(CropTeam.Team team)
        {
            var plan = team.Cycle.Carrots; bool changed = false;
            foreach (var member in team.Members)
            {
                // A worker seen for the first time takes its current export total as the baseline,
                // so exports made before tracking began are not subtracted.
                int lastExport; int processed = plan.ExportProgress.TryGetValue(member.State.Worker, out lastExport) ? lastExport : member.Plant.CarrotExportTotal;
                int exported = Math.Max(0, member.Plant.CarrotExportTotal - processed);
                if (exported > 0) { plan.OutputRemaining = Math.Max(0, plan.OutputRemaining - exported); changed = true; }
                if (!plan.ExportProgress.ContainsKey(member.State.Worker) || exported > 0) { plan.ExportProgress[member.State.Worker] = member.Plant.CarrotExportTotal; changed = true; }
            }
            foreach (var member in team.Members.Where(m => m.Plant.CarrotGeneration == plan.Generation && plan.Generation != Guid.Empty))
            {
                int last; int observed = plan.Progress.TryGetValue(member.State.Worker, out last) ? last : 0;
                // Only workers stamped with this plan's generation count, and only increases since
                // the last sighting are added. The checked addition throws instead of wrapping
                // Completed.
                if (member.Plant.CarrotPlanted > observed) { plan.Completed = checked(plan.Completed + member.Plant.CarrotPlanted - observed); plan.Progress[member.State.Worker] = member.Plant.CarrotPlanted; changed = true; }
            }
            return changed;
        }

        internal static bool NeedsPlan(CropTeam.Team team, PlantWorld.Area area, IEnumerable<ItemDrop.ItemData> pool)
        {
            var plan = team.Cycle.Carrots;
            // A standing carrot target or a worker busy planting carrots blocks a new plan, as
            // does unexported output or an unfinished route whose input is still in the pool.
            if (Standing(area) || team.Members.Any(m => m.Plant.Kind == PlantState.Job.Plant && m.Plant.Family == Family)) return false;
            if (plan.OutputRemaining > 0) return false;
            if (plan.Route != 0 && plan.Remaining > 0 && PlantReserves.Count(pool, plan.Input) > 0) return false;
            return PlantReserves.Count(pool, Food) > 0 || PlantReserves.Count(pool, Seed) > 0;
        }

        internal static void Next(CropTeam.Team team, IEnumerable<ItemDrop.ItemData> pool, int capacity)
        {
            // With no capacity, the team falls back to an empty route-0 plan.
            if (capacity <= 0) { team.Cycle.Carrots = new Plan(); return; }
            int carrots = PlantReserves.Count(pool, Food), seeds = PlantReserves.Count(pool, Seed);
            var old = team.Cycle.Carrots;
            bool harvest = Pending(team) > 0 || old.Route == 1;
            // Seed producers are planned only while harvesting or when no seeds are left.
            // Otherwise components is 0 and the plan plants up to capacity seeds on route 1.
            int components = harvest || seeds == 0 ? Replant(carrots, seeds, capacity, harvest) : 0;
            // With 5 carrots, 4 seeds, capacity 6 and 2 pending: components is 1, giving route 2
            // with goal 1 and OutputRemaining min(2, 4) = 2. Export stays on once any plan set it.
            var plan = new Plan { Generation = Guid.NewGuid(), Route = components > 0 ? 2 : 1, Goal = components > 0 ? components : Math.Min(seeds, capacity), Export = harvest || old.Export, OutputTracked = true, OutputRemaining = Math.Min(Pending(team), Math.Max(0, carrots - components)) };
            plan.DrainFood = components == 0 && plan.OutputRemaining > 0;
            // Baselines are recorded at creation, so Observe subtracts only exports made after
            // this plan started.
            foreach (var member in team.Members) { plan.ExportProgress[member.State.Worker] = member.Plant.CarrotExportTotal; plan.PendingClassification[member.State.Worker] = CropTeam.Count(member.Plant.PendingHarvest, Food); }
            team.Cycle.Carrots = plan;
        }

        internal static bool Classify(CropTeam.Team team, PlantWorld.Area area)
        {
            return team.Cycle.Carrots.Export && (team.Cycle.Carrots.DrainFood || team.Cycle.Carrots.Route == 2);
        }

        internal static PlantCatalog.Entry Choose(CropTeam.Team team, IEnumerable<ItemDrop.ItemData> pool)
        {
            var plan = team.Cycle.Carrots;
            int occupied = team.Members.Count(m => m.Plant.Kind == PlantState.Job.Plant && m.Plant.Family == Family);
            // No entry is offered while no plan exists, while harvested food is being drained, or
            // when the workers already planting cover the remaining goal.
            if (plan.Route == 0 || (plan.DrainFood && plan.OutputRemaining > 0) || plan.Remaining <= occupied || !PlantMix.Open(Family)) return null;
            return PlantCatalog.Entries.FirstOrDefault(e => Is(e) && e.IsSeedProducer == (plan.Route == 2) && PlantReserves.Count(pool, e.InputName) >= e.InputCount);
        }

        internal static bool MoreSupplies(CropTeam.Team team, IEnumerable<ItemDrop.ItemData> stock)
        {
            var plan = team.Cycle.Carrots;
            var reserved = team.Members.SelectMany(m => CropTeam.Reserve(m.State, m.Plant)).ToArray();
            int carrots = PlantReserves.Count(stock, Food);
            if (plan.OutputRemaining > 0 && carrots > 0) return true;
            // Once draining finishes, seeds in stock or held by any member still count as supplies
            // to fetch.
            if (plan.DrainFood && plan.OutputRemaining == 0 && PlantReserves.Count(stock, Seed) + PlantReserves.Count(reserved, Seed) > 0) return true;
            return plan.Route != 0 && plan.Remaining > 0 && PlantReserves.Count(reserved, plan.Input) == 0 && PlantReserves.Count(stock, plan.Input) > 0;
        }

        internal static bool Limit(CropTeam.Team team, int vacancies)
        {
            var plan = team.Cycle.Carrots;
            int occupied = team.Members.Count(m => m.Plant.Kind == PlantState.Job.Plant && m.Plant.Family == Family);
            // Lowers the goal to what finished, open and occupied slots can reach; it never raises
            // it. Goal 10, Completed 3, 2 vacancies and 1 occupied gives 6, and the method returns
            // true.
            int limit = Math.Min(plan.Goal, checked(plan.Completed + Math.Max(0, vacancies) + occupied));
            if (limit == plan.Goal) return false;
            plan.Goal = limit;
            return true;
        }

        internal sealed class Scan
        {
            internal string Signature;
            internal Vector3[] Candidates;
            internal readonly List<Vector3> Valid = new List<Vector3>();
            internal int Cursor;

            /// <summary>
            /// Returns false when interrupted and true once candidates run out or limit points are
            /// valid. At most 64 candidates are examined per call, and yield is consulted only
            /// after the first, so each call makes progress. A candidate within spacing of an
            /// accepted point is skipped without running check.
            /// </summary>
            internal bool Advance(int limit, float spacing, Func<Vector3, Vector3?> check, Func<bool> yield)
            {
                int checks = 0;
                while (Cursor < Candidates.Length && Valid.Count < limit)
                {
                    if (checks++ >= 64 || (checks > 1 && yield())) return false;
                    Vector3 candidate = Candidates[Cursor++];
                    if (!Valid.Any(p => PlantWorld.Horizontal(p, candidate) < spacing * spacing))
                    {
                        Vector3? found = check(candidate);
                        if (found != null) Valid.Add(found.Value);
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Keyed by post; the whole cache is dropped once it reaches 128 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, Scan> scans = new Dictionary<ZDOID, Scan>();

        internal static bool Capacity(PlantWorld.Area area, CropTeam.Team team, IEnumerable<ItemDrop.ItemData> pool, Func<PlantCatalog.Entry, Vector3, bool> valid, out int capacity)
        {
            capacity = 0;
            var food = PlantCatalog.Entries.FirstOrDefault(e => Is(e) && !e.IsSeedProducer);
            var seed = PlantCatalog.Entries.FirstOrDefault(e => Is(e) && e.IsSeedProducer);
            // Without both carrot entries in the catalog, capacity stays 0 and the scan reports
            // itself complete.
            if (food == null || seed == null) return true;
            int desired = Desired(PlantReserves.Count(pool, Food), PlantReserves.Count(pool, Seed), Pending(team) > 0 || team.Cycle.Carrots.Route == 1);
            // A change to the pool, the area settings revision or the plan generation restarts the
            // scan from scratch.
            string signature = CropTeam.Signature(pool, area.Settings.Revision) + ";" + team.Cycle.Carrots.Generation;
            Scan scan;
            if (!scans.TryGetValue(area.Post.m_uid, out scan) || scan.Signature != signature)
            {
                if (scans.Count >= 128) scans.Clear();
                // Known carrot positions come first, followed by placement candidates. Duplicates
                // are removed, and the list is sorted by horizontal distance from the post, with
                // ties broken by z and then x, so the nearest ground is accepted first.
                scan = new Scan { Signature = signature, Candidates = team.Known(area).Where(s => s.Family == Family).Select(s => s.Position).Concat(PlantPlacement.Candidates(area.Post.GetPosition(), area.Settings.Radius, area.Settings.InnerRadius, food)).Distinct().OrderBy(v => PlantWorld.Horizontal(v, area.Post.GetPosition())).ThenBy(v => v.z).ThenBy(v => v.x).ToArray() };
                scans[area.Post.m_uid] = scan;
            }
            long started = Stopwatch.GetTimestamp();
            // A point counts only if it has ground and both the food and seed entries accept it
            // there. The yield test stops the slice once 2 ms have passed.
            bool complete = scan.Advance(desired, food.Spacing, point => { Vector3 p; return PlantPlacement.Ground(point, out p) && valid(food, p) && valid(seed, p) ? (Vector3?)p : null; }, () => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= 2.0);
            capacity = scan.Valid.Count;
            // A finished scan is dropped, so the next call rescans. An unfinished scan keeps its
            // cursor, and the capacity reported meanwhile is only a partial count.
            if (complete) scans.Remove(area.Post.m_uid);
            return complete;
        }
    }
}
