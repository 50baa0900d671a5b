/*
 * Coordinates a team of non-tree planting workers on one farm area. It stores a shared cycle
 * record on the area's post, rebuilds the team from the roster and the workers' recovery records,
 * and keeps each worker's reserved input counts in step with its cargo. Read builds a Team whose
 * members are sorted by worker guid, and Supplies and SourceShare use that order to split shared
 * stock evenly. ApplyAllocation folds the cycle's per-worker allocation into that worker's
 * PlantState and then clamps it against cargo. The harvest, withdraw, return and plant hooks
 * adjust Reserved, and most of them do so only after Initialize has set TeamInitialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropTeam
    {
        /// <summary>
        /// Post key that holds the serialized Cycle. The payload carries its own version number,
        /// written first by Serialize, so the key does not change when the layout grows.
        /// </summary>
        internal const string Key = "fenvelor.crop.team.v1";

        /// <summary>
        /// Team-wide plan state shared by every member through the area's post.
        /// </summary>
        internal sealed class Cycle
        {
            internal Guid Epoch;
            internal Phase Mode;
            internal bool ResumeHarvest;
            internal string IdleStock = "";
            internal readonly List<Allocation> Allocations = new List<Allocation>();
            /// <summary>
            /// Read rejects any rounding value above 3.
            /// </summary>
            internal readonly Dictionary<string, int> Rounding = new Dictionary<string, int>(StringComparer.Ordinal);
            internal CarrotCycle.Plan Carrots = new CarrotCycle.Plan();
            internal bool CarrotsClassified;
            internal bool GroundReady;
            internal string GroundReason = "";
            internal long GroundRevision;
            internal int SupplyTurn;
            /// <summary>
            /// Read accepts at most 20000 ground sites, and each must map to a valid census point.
            /// </summary>
            internal readonly List<PlantState.Site> Ground = new List<PlantState.Site>();
            /// <summary>
            /// When set, ApplyAllocation subtracts each name's Classified count from PendingHarvest
            /// instead of applying the carrot-only rule.
            /// </summary>
            internal bool RowTasks;

            /// <summary>
            /// Writes the version 5 layout. Each later version's fields are appended after the
            /// earlier ones, so Read can stop at the end of an older payload. The per-allocation
            /// fields in later blocks are written without a count, so Read depends on the
            /// allocation count from the first block and on the same allocation order.
            /// </summary>
            internal byte[] Serialize()
            {
                ZPackage pkg = new ZPackage();
                // Must stay within the version range that Read accepts.
                pkg.Write(5);
                pkg.Write(Epoch.ToByteArray());
                pkg.Write((int)Mode);
                pkg.Write(ResumeHarvest);
                pkg.Write(IdleStock);
                PlantState.WriteCounts(pkg, Rounding);
                pkg.Write(Allocations.Count);
                foreach (Allocation a in Allocations)
                {
                    pkg.Write(a.Worker.ToByteArray());
                    PlantState.WriteCounts(pkg, a.Reserved);
                    PlantState.WriteCounts(pkg, a.Load);
                }
                Carrots.Write(pkg);
                pkg.Write(CarrotsClassified);
                foreach (Allocation a in Allocations) pkg.Write(a.CarrotExport);
                pkg.Write(GroundReady);
                pkg.Write(GroundReason);
                pkg.Write(GroundRevision);
                pkg.Write(SupplyTurn);
                pkg.Write(Ground.Count);
                foreach (PlantState.Site site in Ground)
                {
                    pkg.Write(site.Position);
                    pkg.Write(site.Family);
                    pkg.Write(site.Entry);
                }
                // Carrot output fields are written outside Carrots.Write because they belong to
                // the version 4 block.
                pkg.Write(Carrots.OutputTracked);
                pkg.Write(Carrots.OutputRemaining);
                pkg.Write(Carrots.ExportProgress.Count);
                foreach (KeyValuePair<Guid, int> progress in Carrots.ExportProgress)
                {
                    pkg.Write(progress.Key.ToByteArray());
                    pkg.Write(progress.Value);
                }
                pkg.Write(Carrots.PendingClassification.Count);
                foreach (KeyValuePair<Guid, int> pending in Carrots.PendingClassification)
                {
                    pkg.Write(pending.Key.ToByteArray());
                    pkg.Write(pending.Value);
                }
                foreach (Allocation a in Allocations) pkg.Write(a.CarrotsPending);
                pkg.Write(RowTasks);
                foreach (Allocation a in Allocations)
                {
                    PlantState.WriteCounts(pkg, a.Classified);
                    pkg.Write(a.Tasks.Count);
                    foreach (PlantState.Site site in a.Tasks)
                    {
                        pkg.Write(site.Position);
                        pkg.Write(site.Family);
                        pkg.Write(site.Entry);
                    }
                }
                return pkg.GetArray();
            }

            /// <summary>
            /// Returns true with an empty Cycle when bytes is null. It returns false on an unknown
            /// version, a bound or duplicate violation, trailing bytes, or one of the caught read
            /// exceptions. cycle is non-null on every path, and fields from newer versions keep
            /// their defaults when an older payload is read.
            /// </summary>
            internal static bool Read(byte[] bytes, out Cycle cycle)
            {
                cycle = new Cycle();
                if (bytes == null) return true;
                bool valid;
                try
                {
                ZPackage pkg = new ZPackage(bytes);
                int version = pkg.ReadInt();
                if (version < 1 || version > 5) return false;
                cycle.Epoch = global::Fenvelor.Farming.FarmHarvestState.ReadGuid(pkg);
                cycle.Mode = (Phase)pkg.ReadInt();
                cycle.ResumeHarvest = pkg.ReadBool();
                cycle.IdleStock = pkg.ReadString();
                if (version >= 2)
                {
                    // Version 1 payloads carry no rounding and no allocations.
                    if (!PlantState.ReadCounts(pkg, cycle.Rounding) || cycle.Rounding.Values.Any(n => n > 3)) return false;
                    int count = pkg.ReadInt();
                    // At most four allocations are accepted, and each worker guid must be
                    // non-empty and unique.
                    if (count < 0 || count > 4) return false;
                    for (int i = 0; i < count; i++)
                    {
                        Allocation allocation = new Allocation { Worker = global::Fenvelor.Farming.FarmHarvestState.ReadGuid(pkg) };
                        if (allocation.Worker == Guid.Empty || cycle.Allocations.Any(x => x.Worker == allocation.Worker) ||
                            !PlantState.ReadCounts(pkg, allocation.Reserved) || !PlantState.ReadCounts(pkg, allocation.Load)) return false;
                        cycle.Allocations.Add(allocation);
                    }
                }
                if (version >= 3)
                {
                    if (!cycle.Carrots.Read(pkg)) return false;
                    cycle.CarrotsClassified = pkg.ReadBool();
                    foreach (Allocation a in cycle.Allocations)
                    {
                        a.CarrotExport = pkg.ReadInt();
                        if (a.CarrotExport < 0) return false;
                    }
                }
                if (version >= 4)
                {
                    cycle.GroundReady = pkg.ReadBool();
                    cycle.GroundReason = pkg.ReadString();
                    cycle.GroundRevision = pkg.ReadLong();
                    cycle.SupplyTurn = pkg.ReadInt();
                    int sites = pkg.ReadInt();
                    // Bounds are checked after all four values are read, so an out-of-range value
                    // still consumes its bytes before the read fails.
                    if (sites < 0 || sites > 20000 || cycle.GroundReason.Length > 512 || cycle.GroundRevision < 0 || cycle.SupplyTurn < 0) return false;
                    for (int i = 0; i < sites; i++)
                    {
                        PlantState.Site s = new PlantState.Site { Position = pkg.ReadVector3(), Family = pkg.ReadString(), Entry = pkg.ReadString() };
                        global::Fenvelor.Farming.FarmMembership.Point point = global::Fenvelor.Farming.FarmCensus.Point(s.Position);
                        if (!point.IsValid || s.Family.Length > 64 || s.Entry.Length > 128) return false;
                        cycle.Ground.Add(s);
                    }
                    cycle.Carrots.OutputTracked = pkg.ReadBool();
                    cycle.Carrots.OutputRemaining = pkg.ReadInt();
                    int progress = pkg.ReadInt();
                    // Progress and pending maps each hold at most 128 workers, with no empty or
                    // repeated guid.
                    if (cycle.Carrots.OutputRemaining < 0 || progress < 0 || progress > 128) return false;
                    for (int i = 0; i < progress; i++)
                    {
                        Guid worker = global::Fenvelor.Farming.FarmHarvestState.ReadGuid(pkg);
                        int count = pkg.ReadInt();
                        if (worker == Guid.Empty || count < 0 || cycle.Carrots.ExportProgress.ContainsKey(worker)) return false;
                        cycle.Carrots.ExportProgress.Add(worker, count);
                    }
                    int pending = pkg.ReadInt();
                    if (pending < 0 || pending > 128) return false;
                    for (int i = 0; i < pending; i++)
                    {
                        Guid worker = global::Fenvelor.Farming.FarmHarvestState.ReadGuid(pkg);
                        int count = pkg.ReadInt();
                        if (worker == Guid.Empty || count < 0 || cycle.Carrots.PendingClassification.ContainsKey(worker)) return false;
                        cycle.Carrots.PendingClassification.Add(worker, count);
                    }
                    foreach (Allocation a in cycle.Allocations)
                    {
                        a.CarrotsPending = pkg.ReadInt();
                        if (a.CarrotsPending < 0) return false;
                    }
                }
                if (version >= 5)
                {
                    cycle.RowTasks = pkg.ReadBool();
                    foreach (Allocation a in cycle.Allocations)
                    {
                        if (!PlantState.ReadCounts(pkg, a.Classified)) return false;
                        int count = pkg.ReadInt();
                        // Each allocation may carry at most 16 task sites, validated the same way
                        // as ground sites.
                        if (count < 0 || count > 16) return false;
                        for (int i = 0; i < count; i++)
                        {
                            PlantState.Site site = new PlantState.Site { Position = pkg.ReadVector3(), Family = pkg.ReadString(), Entry = pkg.ReadString() };
                            global::Fenvelor.Farming.FarmMembership.Point point = global::Fenvelor.Farming.FarmCensus.Point(site.Position);
                            if (!point.IsValid || site.Family.Length > 64 || site.Entry.Length > 128) return false;
                            a.Tasks.Add(site);
                        }
                    }
                }

                // Mode must be one of the four Phase values, and Prepare needs at least one
                // allocation. The buffer must also be fully consumed: a version 5 payload with one
                // extra int at the end is rejected.
                valid = cycle.Mode >= Phase.Idle && cycle.Mode <= Phase.Prepare &&
                    cycle.IdleStock.Length <= 16384 && (cycle.Mode != Phase.Prepare || cycle.Allocations.Count > 0) && pkg.GetPos() == pkg.Size();
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OverflowException)
                {
                    // Truncated or malformed data surfaces as these exception types. Any other
                    // exception is not caught and propagates.
                    valid = false;
                }
                return valid;
            }
        }

        /// <summary>
        /// One worker in the team. Paused is true when that worker's inventory was open at the
        /// network time Read was called.
        /// </summary>
        internal sealed class Member
        {
            internal ZDO Record;
            internal global::Fenvelor.Farming.FarmHarvestState State;
            internal PlantState Plant;
            internal bool Paused;
        }

        /// <summary>
        /// Self is the member whose state was passed to Read. Members is sorted by worker guid, so
        /// every worker computes the same order.
        /// </summary>
        internal sealed class Team
        {
            internal Cycle Cycle;
            internal Member Self;
            internal readonly List<Member> Members = new List<Member>();

            /// <summary>
            /// Standing non-tree targets that have a catalog entry come first. Then come other
            /// members' planned plant positions and CropSolo claims, excluding any planned site
            /// within 0.04 horizontal of a standing plant. Only the planned sites are deduplicated,
            /// by exact position.
            /// </summary>
            internal IEnumerable<PlantState.Site> Occupied(PlantWorld.Area area)
            {
                List<PlantState.Site> standing = area.Targets.Where(t => !t.Tree && t.Entry != null).Select(t => new PlantState.Site
                {
                    Position = t.Record.GetPosition(),
                    Family = t.Entry.Family,
                    Entry = t.Entry.Id
                }).ToList();
                IEnumerable<PlantState.Site> planned = Members.Where(m => m != Self && m.Plant.Kind == PlantState.Job.Plant)
                    .Select(m => new PlantState.Site { Position = m.Plant.PlantPosition, Family = m.Plant.Family, Entry = m.Plant.Entry })
                    .Concat(CropSolo.Claimed(this, Self))
                    .Where(s => !standing.Any(x => PlantWorld.Horizontal(x.Position, s.Position) < .04f))
                    .GroupBy(s => s.Position).Select(g => g.First());
                return standing.Concat(planned);
            }

            internal IEnumerable<PlantState.Site> Known(PlantWorld.Area area)
            {
                // Gathers every member's known sites whose entry is a non-tree in the catalog and
                // inside the area. Duplicates by exact position keep the first, in member order.
                return Members.SelectMany(m => m.Plant.Sites).Where(s => PlantCatalog.Find(s.Entry)?.IsTree == false && area.Owns(s.Position, false))
                    .GroupBy(s => s.Position).Select(g => g.First());
            }

            /// <summary>
            /// Clones the source, then adds every member's reserve, Self's included. With
            /// subtractClaims, it removes the input each other member is about to plant: 10 shared
            /// seeds and one claim needing 1 leave 9, plus reserves. A claim whose Take fails
            /// leaves the stock unchanged.
            /// </summary>
            internal List<ItemDrop.ItemData> Supplies(IEnumerable<ItemDrop.ItemData> source, bool subtractClaims = true)
            {
                List<ItemDrop.ItemData> stock = source.Select(i => i.Clone()).Concat(Members.SelectMany(m => CropTeam.Reserve(m.State, m.Plant))).ToList();
                if (subtractClaims) foreach (Member member in Members.Where(m => m != Self && m.Plant.Kind == PlantState.Job.Plant))
                {
                    PlantCatalog.Entry claim = PlantCatalog.Find(member.Plant.Entry);
                    if (claim != null && PlantWork.Take(stock, claim.InputName, claim.InputCount, out List<ItemDrop.ItemData> kept, out _)) stock = kept;
                }
                return stock;
            }
        }

        /// <summary>
        /// One worker's share of the cycle: reserved and load counts, carrot export and pending
        /// targets, and row tasks.
        /// </summary>
        internal sealed class Allocation
        {
            internal Guid Worker;
            internal int CarrotExport;
            internal int CarrotsPending;
            internal readonly List<PlantState.Site> Tasks = new List<PlantState.Site>();
            internal readonly Dictionary<string, int> Classified = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Reserved = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Load = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Read checks Mode by range from Idle to Prepare, so the member order here is part of the
        /// stored format.
        /// </summary>
        internal enum Phase { Idle, Harvest, Plant, Prepare }

        /// <summary>
        /// Fails when the cycle or roster cannot be read, or when fewer than two spirits are
        /// summoned and no companion grant is set. Each summoned, non-vacant slot needs exactly one
        /// matching spirit and exactly one recovery record, otherwise the whole read fails. A
        /// member on another farm, or a tree worker, also fails the read. It returns true only when
        /// the caller's own worker is among the members.
        /// </summary>
        internal static bool Read(PlantWorld.Area area, ZDO record, global::Fenvelor.Farming.FarmHarvestState state, PlantState p, out Team team)
        {
            using RuntimePerformance.PartSample _ = new RuntimePerformance.PartSample(RuntimePerformance.Part.TeamRead);
            team = new Team();
            if (!Cycle.Read(area.Post.GetByteArray(Key), out team.Cycle) || !FarmRoster.Read(area.Post, out FarmRoster.Record roster)) return false;
            if (!area.Post.GetBool("fenvelor.crop.companion.granted.v1") && roster.Slots.Count(s => s.Status == FarmSpiritState.Stage.Summoned) < 2) return false;

            foreach (FarmSpiritState slot in roster.Slots.Where(s => s.Status == FarmSpiritState.Stage.Summoned))
            {
                if (FarmRoster.Vacant(area.Post, roster, Array.IndexOf(roster.Slots, slot))) continue;
                ZDO[] spirits = area.Records.Where(z => z != null && z.IsValid() && WorkerContext.IsSpirit(z) &&
                    z.GetString("fenvelor.spirit.token") == slot.Request.ToString("N")).ToArray();
                if (spirits.Length != 1) return false;
                // A dead spirit is skipped rather than failing the read. A spirit with no stored
                // health counts as 60.
                if (spirits[0].GetFloat(ZDOVars.s_health, 60f) <= 0f) continue;
                ZDO[] records = area.Records.Where(z => z != null && z.IsValid() && z.GetPrefab() == PrefabHashes.RecoveryRecord &&
                    z.GetString("fenvelor.harvest.worker.v1") == slot.Request.ToString("N")).ToArray();
                if (records.Length != 1) return false;
                // The caller's own worker uses the in-memory state and plant passed in rather than
                // the saved copy, so unsaved changes are seen.
                FarmHarvestState other = slot.Request == state.Worker ? state : area.ReadClaim(records[0]).Saved;
                PlantState p2 = slot.Request == state.Worker ? p : area.ReadClaim(records[0]).Plant;
                if (other == null || p2 == null || other.Farm != state.Farm || other.TreeWorker) return false;
                var member = new Member { Record = records[0], State = other, Plant = p2, Paused = FarmWorkerInventory.IsOpen(records[0], ZNet.instance.GetTime().Ticks) };
                team.Members.Add(member);
                if (other.Worker == state.Worker) team.Self = member;
            }
            // Sorting by guid gives each worker the same member indices, which SourceShare uses to
            // hand out the remainder.
            team.Members.Sort((a, b) => a.State.Worker.CompareTo(b.State.Worker));
            return team.Self != null;
        }

        /// <summary>
        /// Prefixes the revision, then lists item totals per prefab name in ordinal order, so input
        /// order does not matter. Items without a drop prefab are ignored: revision 7 with stacks
        /// of 3 and 2 Carrot gives "7:Carrot=5".
        /// </summary>
        internal static string Signature(IEnumerable<ItemDrop.ItemData> stock, long revision)
        {
            return revision.ToString() + ":" + string.Join("|", stock.Where(i => i.m_dropPrefab)
                .GroupBy(i => i.m_dropPrefab.name).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + "=" + g.Sum(i => i.m_stack)));
        }

        /// <summary>
        /// The first call marks the plant state initialized and reserves every cargo item that is
        /// an input of a non-tree entry, adding to any existing counts. Later calls only clamp.
        /// </summary>
        internal static void Initialize(FarmHarvestState state, PlantState p)
        {
            if (p.TeamInitialized) { Clamp(state, p); return; }
            p.TeamInitialized = true;
            foreach (ItemDrop.ItemData item in FarmCargo.Unpack(state.Cargo))
            {
                string name = item.m_dropPrefab.name;
                if (PlantCatalog.FindInput(name).Any(e => !e.IsTree)) Add(p.Reserved, name, item.m_stack);
            }
        }

        internal static int Count(Dictionary<string, int> values, string name) { return values.TryGetValue(name, out int n) ? n : 0; }
        /// <summary>
        /// The result is floored at zero. The checked sum throws OverflowException instead of
        /// wrapping.
        /// </summary>
        internal static void Add(Dictionary<string, int> values, string name, int amount) { values[name] = Math.Max(0, checked(Count(values, name) + amount)); }
        /// <summary>
        /// Caps each reserved count at what PlantReserves.Count reports for cargo. Dedicated seeds
        /// are then set to exactly the cargo amount, which can raise them.
        /// </summary>
        internal static void Clamp(FarmHarvestState state, PlantState p)
        {
            List<ItemDrop.ItemData> stock = FarmCargo.Unpack(state.Cargo);
            foreach (string name in p.Reserved.Keys.ToArray()) p.Reserved[name] = Math.Min(p.Reserved[name], PlantReserves.Count(stock, name));
            foreach (ItemDrop.ItemData item in stock.Where(i => DedicatedSeed(i.m_dropPrefab.name))) p.Reserved[item.m_dropPrefab.name] = PlantReserves.Count(stock, item.m_dropPrefab.name);
        }

        /// <summary>
        /// True for an input of some non-tree entry that is not the output of any non-tree entry
        /// that is not a seed producer.
        /// </summary>
        internal static bool DedicatedSeed(string name)
        {
            return PlantCatalog.FindInput(name).Any(e => !e.IsTree) &&
                !PlantCatalog.Entries.Any(e => !e.IsTree && !e.IsSeedProducer && e.OutputName == name);
        }

        /// <summary>
        /// Works on a copy, so Reserved itself is not changed. Before initialization every non-tree
        /// input in cargo is protected in full, and dedicated seeds are always protected in full.
        /// </summary>
        private static Dictionary<string, int> Protected(FarmHarvestState state, PlantState p)
        {
            Dictionary<string, int> values = new Dictionary<string, int>(p.Reserved, StringComparer.Ordinal);
            List<ItemDrop.ItemData> stock = FarmCargo.Unpack(state.Cargo);
            if (!p.TeamInitialized) foreach (ItemDrop.ItemData item in stock.Where(i => PlantCatalog.FindInput(i.m_dropPrefab.name).Any(e => !e.IsTree)))
                values[item.m_dropPrefab.name] = PlantReserves.Count(stock, item.m_dropPrefab.name);
            foreach (ItemDrop.ItemData item in stock.Where(i => DedicatedSeed(i.m_dropPrefab.name)))
                values[item.m_dropPrefab.name] = PlantReserves.Count(stock, item.m_dropPrefab.name);
            return values;
        }

        internal static List<ItemDrop.ItemData> Reserve(FarmHarvestState state, PlantState p)
        {
            List<ItemDrop.ItemData> stock = FarmCargo.Unpack(state.Cargo);
            // Before initialization, all non-tree inputs count as reserve without a split.
            if (!p.TeamInitialized) return stock.Where(i => PlantCatalog.FindInput(i.m_dropPrefab.name).Any(e => !e.IsTree)).ToList();
            return PlantReserves.Split(stock, Protected(state, p), out _);
        }

        /// <summary>
        /// Tree workers delegate to TreeFlow. Without plant state or planting entries, all cargo is
        /// output and retained stays empty. Otherwise Protected decides what stays.
        /// </summary>
        internal static List<ItemDrop.ItemData> Output(FarmHarvestState state, out List<ItemDrop.ItemData> retained)
        {
            retained = new List<ItemDrop.ItemData>();
            PlantState p = PlantWork.Peek(state);
            if (state.TreeWorker) return TreeFlow.Output(state.Cargo, out retained);
            if (p == null || state.Planting.Length == 0) return FarmCargo.Unpack(state.Cargo);
            List<ItemDrop.ItemData> output;
            retained = PlantReserves.Split(FarmCargo.Unpack(state.Cargo), Protected(state, p), out output);
            return output;
        }

        internal static bool HasOutput(FarmHarvestState state) { return Output(state, out _).Count > 0; }
        /// <summary>
        /// Uses the given plant state instead of peeking it, and skips the empty-planting shortcut
        /// that Output takes.
        /// </summary>
        internal static bool HasOutput(FarmHarvestState state, PlantState p)
        {
            if (state.TreeWorker) return HasOutput(state);
            PlantReserves.Split(FarmCargo.Unpack(state.Cargo), Protected(state, p), out List<ItemDrop.ItemData> output);
            return output.Count > 0;
        }

        /// <summary>
        /// Returns what stays with the worker: the protected items plus whatever the inventory
        /// rejected.
        /// </summary>
        internal static List<ItemDrop.ItemData> Deposit(Inventory inventory, FarmHarvestState state, out List<ItemDrop.ItemData> moved)
        {
            List<ItemDrop.ItemData> output = Output(state, out List<ItemDrop.ItemData> retained);
            List<ItemDrop.ItemData> rejected = FarmCargo.Transfer(inventory, output, out moved);
            return retained.Concat(rejected).ToList();
        }

        /// <summary>
        /// Same as Deposit, but the chest's filter decides what the inventory accepts.
        /// </summary>
        internal static List<ItemDrop.ItemData> FilteredDeposit(ZDO chest, Inventory inventory, FarmHarvestState state, out List<ItemDrop.ItemData> moved)
        {
            List<ItemDrop.ItemData> output = Output(state, out List<ItemDrop.ItemData> retained);
            List<ItemDrop.ItemData> rejected = WorkerChestFilter.Deposit(chest, inventory, output, out moved);
            return retained.Concat(rejected).ToList();
        }

        /// <summary>
        /// Every non-tree input dropped is added to Reserved, and non-dedicated ones also count as
        /// PendingHarvest, which ApplyAllocation later reduces. drops is enumerated twice, so it
        /// must yield the same items each time.
        /// </summary>
        internal static void Harvest(FarmHarvestState state, PlantState p, PlantCatalog.Entry entry, IEnumerable<ItemDrop.ItemData> drops)
        {
            if (state.TreeWorker || !p.TeamInitialized) return;
            foreach (ItemDrop.ItemData item in drops)
            {
                string name = item.m_dropPrefab.name;
                if (!PlantCatalog.FindInput(name).Any(e => !e.IsTree)) continue;
                Add(p.Reserved, name, item.m_stack);
                if (!DedicatedSeed(name)) Add(p.PendingHarvest, name, item.m_stack);
            }
            p.HarvestTurns = checked(p.HarvestTurns + 1);
            if (entry != null) Add(p.HarvestItems, entry.OutputName, drops.Where(i => i.m_dropPrefab.name == entry.OutputName).Sum(i => i.m_stack));
        }

        /// <summary>
        /// Items taken from storage into cargo become reserved.
        /// </summary>
        internal static void Withdrew(PlantState p, IEnumerable<ItemDrop.ItemData> items)
        {
            if (!p.TeamInitialized) return;
            foreach (ItemDrop.ItemData item in items) Add(p.Reserved, item.m_dropPrefab.name, item.m_stack);
        }

        /// <summary>
        /// Counts the carrots in items that may be loaded for export. Example: Load Carrot 5 with 2
        /// held in reserve keeps 3 back. Of 10 carrots in items, 7 are free; with CarrotExport 6
        /// and 4 loaded, it returns min(7, 2) = 2. Expects Self to have an allocation.
        /// </summary>
        internal static int LoadOutput(Team team, FarmHarvestState state, PlantState p, IEnumerable<ItemDrop.ItemData> items)
        {
            Allocation allocation = AllocationFor(team, team.Self);
            int reservedCarrots = Math.Max(0, Count(allocation.Load, "Carrot") - PlantReserves.Count(Reserve(state, p), "Carrot"));
            return Math.Min(Math.Max(0, PlantReserves.Count(items, "Carrot") - reservedCarrots), Math.Max(0, allocation.CarrotExport - p.CarrotExportLoaded));
        }

        internal static void CompleteLoad(PlantState p, IEnumerable<ItemDrop.ItemData> items)
        {
            ItemDrop.ItemData[] captured = items.ToArray();
            // Throws when the planned export exceeds the carrots actually withdrawn.
            if (p.TransferCarrotOutput > PlantReserves.Count(captured, "Carrot"))
                throw new InvalidDataException("Carrot output exceeds captured withdrawal");
            // With 8 carrots captured and an output of 3, Reserved Carrot rises by 8 and then
            // falls by 3, a net gain of 5.
            Withdrew(p, captured);
            Add(p.Reserved, "Carrot", -p.TransferCarrotOutput);
            p.CarrotExportLoaded = checked(p.CarrotExportLoaded + p.TransferCarrotOutput);
            p.CarrotExportTotal = checked(p.CarrotExportTotal + p.TransferCarrotOutput);
        }

        /// <summary>
        /// Reverses Withdrew. Add floors each count at zero.
        /// </summary>
        internal static void Returned(PlantState p, IEnumerable<ItemDrop.ItemData> items)
        {
            if (!p.TeamInitialized) return;
            foreach (ItemDrop.ItemData item in items) Add(p.Reserved, item.m_dropPrefab.name, -item.m_stack);
        }

        /// <summary>
        /// Consumes the entry's input from Reserved. Carrot plantings are counted only while a
        /// carrot generation is set.
        /// </summary>
        internal static void Planted(PlantState p, PlantCatalog.Entry entry)
        {
            if (!p.TeamInitialized) return;
            Add(p.Reserved, entry.InputName, -entry.InputCount);
            p.PlantTurns = checked(p.PlantTurns + 1);
            p.CropTask = checked(p.CropTask + 1);
            if (CarrotCycle.Is(entry) && p.CarrotGeneration != Guid.Empty) p.CarrotPlanted = checked(p.CarrotPlanted + 1);
        }

        /// <summary>
        /// Returns how much of stock moves this worker toward an equal share of the total. The
        /// first worker's target rounds up. Example: own 2, other 5, stock 6 and 2 workers give a
        /// total of 13, so the first takes 5 and the other takes 4. The long arithmetic keeps the
        /// sum from overflowing.
        /// </summary>
        internal static int FairShare(int own, int other, int stock, int workers, bool first)
        {
            if (workers < 2) return stock;
            long total = (long)own + other + stock;
            long target = first ? (total + workers - 1) / workers : total / workers;
            return (int)Math.Max(0, Math.Min(stock, target - own));
        }

        /// <summary>
        /// In a CropSolo batch, it takes the remaining need minus what it owns, plus any
        /// outstanding carrot export for Carrot, capped by stock. Otherwise it splits own, other
        /// and shared evenly, and the lowest indices get the remainder. Example: own 1, other 2,
        /// shared 8 across 3 members is 11, so indices 0 and 1 target 4, and index 0 takes 3.
        /// </summary>
        internal static int SourceShare(Team team, IEnumerable<ItemDrop.ItemData> stock, string name)
        {
            int own = PlantReserves.Count(Reserve(team.Self.State, team.Self.Plant), name);
            Allocation allocation = AllocationFor(team, team.Self);
            if (CropSolo.InBatch(team, team.Self))
                return Math.Min(PlantReserves.Count(stock, name), Math.Max(0, Count(CropSolo.RemainingNeed(allocation, team.Self.Plant.CropTask), name) - own) +
                    (name == "Carrot" ? Math.Max(0, allocation.CarrotExport - team.Self.Plant.CarrotExportLoaded) : 0));
            int other = team.Members.Where(m => m != team.Self).Sum(m => PlantReserves.Count(Reserve(m.State, m.Plant), name));
            int shared = PlantReserves.Count(stock, name);
            int all = own + other + shared;
            int count = team.Members.Count;
            int target = all / count + (team.Members.IndexOf(team.Self) < all % count ? 1 : 0);
            return Math.Max(0, Math.Min(shared, target - own));
        }

        /// <summary>
        /// Simulates a 6 by 1 inventory holding the current cargo and fails if that cargo does not
        /// fit. Each distinct input's share is computed against remaining, so earlier takes shrink
        /// later shared stock. Only the clones in remaining are changed, and it returns true when
        /// anything was taken.
        /// </summary>
        internal static bool Supplies(Team team, IList<ItemDrop.ItemData> stock, IEnumerable<string> inputs, byte[] cargo, out List<ItemDrop.ItemData> remaining, out List<ItemDrop.ItemData> taken)
        {
            remaining = stock.Select(i => i.Clone()).ToList();
            taken = new List<ItemDrop.ItemData>();
            Inventory inventory = new Inventory("Crop supplies", null, 6, 1);
            if (FarmCargo.Transfer(inventory, FarmCargo.Unpack(cargo), out _).Count > 0) return false;
            foreach (string name in inputs.Distinct(StringComparer.Ordinal))
            {
                int need = SourceShare(team, remaining, name);
                if (need == 0) continue;
                foreach (ItemDrop.ItemData held in remaining.Where(i => i.m_dropPrefab.name == name && i.m_stack > 0))
                {
                    ItemDrop.ItemData clone = held.Clone();
                    clone.m_stack = Math.Min(need, held.m_stack);
                    FarmCargo.Transfer(inventory, new List<ItemDrop.ItemData> { clone }, out List<ItemDrop.ItemData> rejected);
                    // Items that Transfer reports through this out list count as supplied and go
                    // into taken.
                    int supplied = rejected.Sum(i => i.m_stack);
                    held.m_stack -= supplied;
                    need -= supplied;
                    taken.AddRange(rejected);
                    if (need == 0) break;
                }
                // Empty stacks are removed so SourceShare for the next name does not see them.
                remaining.RemoveAll(i => i.m_stack == 0);
            }
            return taken.Count > 0;
        }

        internal static Allocation AllocationFor(Team team, Member member)
        {
            // Returns null when the cycle has no allocation for this member.
            return team.Cycle.Allocations.FirstOrDefault(a => a.Worker == member.State.Worker);
        }

        /// <summary>
        /// Does nothing once AllocationApplied is set, and throws when no allocation exists. It
        /// caps Reserved at the allocation. In row-task mode it reduces PendingHarvest by
        /// Classified; otherwise it drops non-carrot entries and reduces Carrot by CarrotsPending.
        /// A new carrot generation resets the planted count, and Clamp then bounds everything by
        /// cargo.
        /// </summary>
        internal static void ApplyAllocation(Team team, Member member)
        {
            if (member.Plant.AllocationApplied) return;
            Allocation allocation = AllocationFor(team, member) ?? throw new InvalidDataException("Missing crop allocation");
            foreach (string name in member.Plant.Reserved.Keys.ToArray()) member.Plant.Reserved[name] = Math.Min(member.Plant.Reserved[name], Count(allocation.Reserved, name));
            foreach (string name in member.Plant.PendingHarvest.Keys.ToArray())
            {
                if (team.Cycle.RowTasks)
                    Add(member.Plant.PendingHarvest, name, -Count(allocation.Classified, name));
                else if (name != "Carrot")
                    member.Plant.PendingHarvest.Remove(name);
                else
                    Add(member.Plant.PendingHarvest, name, -allocation.CarrotsPending);
            }
            if (member.Plant.CarrotGeneration != team.Cycle.Carrots.Generation)
            {
                member.Plant.CarrotGeneration = team.Cycle.Carrots.Generation;
                member.Plant.CarrotPlanted = 0;
            }
            member.Plant.AllocationApplied = true;
            Clamp(member.State, member.Plant);
        }
    }
}
