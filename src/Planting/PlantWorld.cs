/*
 * Reads a planting post and the world records around it into an Area. The Area decides which post
 * owns each point and collects the plants and trees that post can work. It also records families
 * held back by progression gates and tracks remembered plant sites. ReadJobContext runs first and
 * fills Posts and Records, then ReadTargets fills Targets once. Witnesses snapshot record
 * revisions that HaveWitnesses checks later. ClearClaim, ClaimedTargets and ClaimPosition settle
 * conflicts between workers, the last through a static claim list tied to the current ZNet
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Progression;

namespace Fenvelor.Planting
{
    internal static class PlantWorld
    {
        /// <summary>
        /// Caps how many locked entries Area.HeldBack lists, and so how many WithHeldBack can show.
        /// </summary>
        internal const int MaxHeldBack = 3;

        /// <summary>
        /// The ZNet instance the claims list belongs to; when ZNet.instance differs, ClaimPosition
        /// empties the list before using it.
        /// </summary>
        private static ZNet claimNetwork;

        /// <summary>
        /// One planting post found in the census, with settings already narrowed by ForRole to its
        /// tree or crop role.
        /// </summary>
        internal sealed class Post
        {
            internal ZDO Record;
            internal Guid Identity;
            internal PlantingSettings Settings;
        }

        /// <summary>
        /// A plant or tree record inside the reading post's radius and owned by it. Entry is null
        /// for a tree known only from its loaded instance; Growing marks a seedling prefab.
        /// </summary>
        internal sealed class Target
        {
            internal ZDO Record;
            internal PlantCatalog.Entry Entry;
            internal GameObject Instance;
            internal bool Growing;
            internal bool Ready;
            internal bool Tree;
        }

        /// <summary>
        /// Position claims shared across all areas, at most one per worker, because ClaimPosition
        /// drops a worker's older claim before adding the new one.
        /// </summary>
        private static readonly List<Claim> claims = new List<Claim>();

        /// <summary>
        /// Picks the owning post for a point: among posts of the same kind (tree or crop) whose
        /// area contains the point, the nearest by squared horizontal distance wins. Returns
        /// Guid.Empty when none match. Example: posts 3 and 5 units away give 9 and 25, so the
        /// first wins.
        /// </summary>
        internal static Guid Select(Vector3 point, bool tree, IEnumerable<Post> posts)
        {
            var best = Guid.Empty;
            var distance = float.PositiveInfinity;
            foreach (var post in posts)
            {
                if (WorkerContext.IsTreePost(post.Record) != tree) continue;
                if (!PlantPlacement.InArea(point, post.Record.GetPosition(), post.Settings.Radius,
                    post.Settings.InnerRadius, tree)) continue;
                var d = Horizontal(point, post.Record.GetPosition());
                // An exact distance tie goes to the smaller Guid, so the result does not depend on
                // the order posts are enumerated.
                if (d < distance || (d == distance && (best == Guid.Empty ||
                    post.Identity.CompareTo(best) < 0)))
                {
                    distance = d;
                    best = post.Identity;
                }
            }
            return best;
        }

        /// <summary>
        /// Squared distance in the XZ plane, ignoring height; callers compare it with squared
        /// radii. Example: (0,0,0) and (3,9,4) give 9 + 16 = 25.
        /// </summary>
        internal static float Horizontal(Vector3 a, Vector3 b)
        {
            var x = a.x - b.x;
            var z = a.z - b.z;
            return x * x + z * z;
        }

        /// <summary>
        /// True only with a scene present, and when either away work has the point loaded or the
        /// scene reports the area ready.
        /// </summary>
        internal static bool Active(Vector3 point)
        {
            return ZNetScene.instance && (Away.AwayWork.Loaded(point) ||
                ZNetScene.instance.IsAreaReady(point));
        }

        /// <summary>
        /// Checks that every witnessed record still exists, is valid, and has a data revision no
        /// lower than the one captured. A null array, or no ZDOMan, gives false; an empty array
        /// gives true.
        /// </summary>
        internal static bool HaveWitnesses(FarmBreedingArea.Witness[] witnesses)
        {
            if (witnesses == null || ZDOMan.instance == null) return false;
            foreach (var w in witnesses)
            {
                var zdo = ZDOMan.instance.GetZDO(w.Id);
                if (zdo == null || !zdo.IsValid() || zdo.DataRevision < w.Revision) return false;
            }
            return true;
        }

        /// <summary>
        /// Full read: context first, then targets; targets are not read when the context fails.
        /// </summary>
        internal static bool Read(ZDO post, out Area area)
        {
            if (!ReadContext(post, out area)) return false;
            ReadTargets(area);
            return true;
        }

        internal static bool ReadContext(ZDO post, out Area area)
        {
            return ReadJobContext(post, null, out area);
        }

        /// <summary>
        /// Builds an Area for a planting post, or returns false with area null. It fails if the
        /// post is not a planting post, the catalog is not ready, stored settings or identity are
        /// missing, settings are invalid, or the census is not Ready. It also fails if any planting
        /// post in the census lacks an identity, repeats one, or has unreadable settings.
        /// </summary>
        internal static bool ReadJobContext(ZDO post, PlantingSettings jobSettings,
            out Area area)
        {
            area = null;
            if (!WorkerContext.IsPlanting(post) || !WorkerContext.IsPost(post) ||
                !PlantCatalog.Ready) return false;
            if (!PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1", null),
                    out var settings) ||
                !FarmStorage.Identity(post, "fenvelor.identity.v1", out var identity)) return false;
            // Job settings replace the stored ones for this post only; other posts keep their own.
            if (jobSettings != null) settings = jobSettings;
            // The census covers the post's radius plus 40 units, so posts beyond the radius whose
            // areas may overlap this one still appear in Posts.
            if (!settings.IsValid() || FarmCensus.Collect(post.GetPosition(),
                    settings.Radius + 40f, out var census) != FarmCensus.State.Ready) return false;
            var result = new Area
            {
                Post = post,
                Settings = settings.ForRole(WorkerContext.IsTreePost(post)),
                Identity = identity,
                Records = census
            };
            // A repeated identity fails the whole read instead of skipping one post, so Select
            // never has to choose between two posts with the same Guid.
            var seen = new HashSet<Guid>();
            foreach (var record in census.Where(r => r != null && r.IsValid() &&
                WorkerContext.IsPost(r) && WorkerContext.IsPlanting(r)))
            {
                if (!FarmStorage.Identity(record, "fenvelor.identity.v1", out var recordIdentity) ||
                    !seen.Add(recordIdentity) ||
                    !PlantingSettings.TryDeserialize(record.GetByteArray("fenvelor.planting.settings.v1", null),
                        out var recordSettings)) return false;
                result.Posts.Add(new Post
                {
                    Record = record,
                    Identity = recordIdentity,
                    Settings = (record.m_uid == post.m_uid ? settings : recordSettings)
                        .ForRole(WorkerContext.IsTreePost(record))
                });
            }
            area = result;
            return true;
        }

        /// <summary>
        /// Fills Targets at most once per Area, guarded by TargetsRead. Each record within the
        /// radius is classed as a seedling, a mature catalog plant, or, with no entry, a tree
        /// recognised from its loaded instance. Others are skipped, as are points another post
        /// owns. Closed gates are recorded through HoldBack or HoldBackTree.
        /// </summary>
        internal static void ReadTargets(Area area)
        {
            if (area.TargetsRead) return;
            area.TargetsRead = true;
            using (new RuntimePerformance.Sample(RuntimePerformance.Loop.PlantTargets))
            {
                foreach (var record in area.Records)
                {
                    if (record == null || !record.IsValid()) continue;
                    var distance = Horizontal(record.GetPosition(), area.Post.GetPosition());
                    // The squared distance is compared with the squared radius; a radius of 10
                    // accepts records up to 100.
                    if (distance > area.Settings.Radius * area.Settings.Radius) continue;
                    var growing = PlantCatalog.TrySeedling(record.GetPrefab(), out var entry);
                    // Only looked up when not a seedling; entry can stay null, which then depends
                    // on a loaded instance to count as a tree.
                    if (!growing) PlantCatalog.TryMature(record.GetPrefab(), out entry);
                    var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(record.m_uid) : null;
                    var tree = entry != null ? entry.IsTree : instance && PlantTreeWork.IsTreePrefab(instance);
                    if (entry == null && !tree) continue;
                    if (!area.Owns(record.GetPosition(), tree)) continue;
                    bool open;
                    if (entry != null)
                    {
                        open = PlantMix.Open(entry.Family);
                        if (!open) HoldBack(area, entry.Family);
                    }
                    else
                    {
                        var gate = PlantTreeGate.Of(record.GetPrefab());
                        open = WorkGates.Open(gate);
                        if (!open) HoldBackTree(area, record.GetPrefab(), gate.Value);
                    }
                    // Ready needs an open gate, a loaded instance, an active zone and a
                    // non-growing plant that passes the kind's harvest check. Growing and gated
                    // targets are still added with Ready false.
                    var ready = open && instance && area.Active(record.GetPosition()) &&
                        (tree ? !growing && PlantTreeWork.CanHarvest(instance) :
                            !growing && PlantHarvest.Ready(instance.GetComponent<Pickable>()));
                    area.Targets.Add(new Target
                    {
                        Record = record,
                        Entry = entry,
                        Instance = instance,
                        Growing = growing,
                        Ready = ready,
                        Tree = tree
                    });
                }
            }
        }

        /// <summary>
        /// Each family is handled once per area through HeldFamilies; a null family is ignored. A
        /// family with no gate is marked held but never locked.
        /// </summary>
        internal static void HoldBack(Area area, string family)
        {
            if (family == null || !area.HeldFamilies.Add(family)) return;
            var gate = WorkGates.Plant(family);
            if (gate != null) Hold(area, family, gate.Value);
        }

        /// <summary>
        /// Trees are keyed by the name derived from their prefab hash, sharing HeldFamilies with
        /// plant families.
        /// </summary>
        internal static void HoldBackTree(Area area, int prefabHash, Gate gate)
        {
            var name = PlantTreeGate.Name(prefabHash);
            if (area.HeldFamilies.Add(name)) Hold(area, name, gate);
        }

        /// <summary>
        /// Waiting only raises GateWaiting; any state other than Open or Waiting adds a Locked
        /// entry; Open does nothing.
        /// </summary>
        private static void Hold(Area area, string name, Gate gate)
        {
            var state = WorkGates.Check(gate);
            if (state == GateState.Waiting) { area.GateWaiting = true; return; }
            if (state != GateState.Open) area.Lock(name, gate, state);
        }

        /// <summary>
        /// Holds back closed-mix families of the given kind only when stock holds enough input to
        /// plant them. Counts are built once, on the first such entry, by summing stacks per drop
        /// prefab name; items without a drop prefab are ignored. Example: stacks of 5 and 3 give 8,
        /// short of an InputCount of 10, so nothing is held.
        /// </summary>
        internal static void HoldBackStock(Area area, IList<ItemDrop.ItemData> stock, bool tree)
        {
            Dictionary<string, int> counts = null;
            foreach (var entry in PlantCatalog.Entries)
            {
                if (entry.IsTree != tree || area.HeldFamilies.Contains(entry.Family) ||
                    PlantMix.Open(entry.Family)) continue;
                if (counts == null)
                {
                    counts = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var item in stock)
                    {
                        if (!item.m_dropPrefab) continue;
                        var name = item.m_dropPrefab.name;
                        counts[name] = (counts.TryGetValue(name, out var have) ? have : 0) + item.m_stack;
                    }
                }
                if ((counts.TryGetValue(entry.InputName, out var count) ? count : 0) >= entry.InputCount)
                    HoldBack(area, entry.Family);
            }
        }

        /// <summary>
        /// With no locks, returns the reason alone, or with a waiting note when a gate was Waiting.
        /// Otherwise appends the sorted HeldBack entries before bounding the text.
        /// </summary>
        internal static string WithHeldBack(string reason, Area area)
        {
            if (area.Locked.Count == 0)
                return area.GateWaiting
                    ? FarmHarvestState.BoundedReason(reason + " · Waiting for the world's progression state")
                    : reason;
            var locked = area.HeldBack;
            // The first entry is always added; later ones only while the text stays within 256
            // characters, counting 2 for the separator.
            var text = reason + " · held back: " + locked[0];
            for (var k = 1; k < locked.Count && text.Length + 2 + locked[k].Length <= 256; k++)
                text += "; " + locked[k];
            return FarmHarvestState.BoundedReason(text);
        }

        internal static string HeldBackReason(string family)
        {
            return HeldBackReason(family, WorkGates.Plant(family));
        }

        /// <summary>
        /// A null gate counts as Open, which gives the generic work-gate message without touching
        /// gate.Value.
        /// </summary>
        internal static string HeldBackReason(string name, Gate? gate)
        {
            var state = gate == null ? GateState.Open : WorkGates.Check(gate.Value);
            return state == GateState.Waiting ? "Waiting for the world's progression state" :
                state == GateState.Open ? name + " held back by its work gate" :
                name + " held back — " + WorkGates.Reason(gate.Value, state);
        }

        /// <summary>
        /// Collects the records whose revisions vouch for a job: every post and, for a crop post,
        /// its resolved storage chests. It adds recovery records whose claim is empty, is a Plant
        /// job, or belongs to this crop farm. For Plant jobs it also adds plant records within
        /// search reach of the planting spot. More than 512 records fail with null.
        /// </summary>
        internal static bool Witnesses(Area area, PlantState state, ZDO record,
            out FarmBreedingArea.Witness[] witnesses)
        {
            using (new RuntimePerformance.PartSample(RuntimePerformance.Part.Witnesses))
            {
                // Keyed by ZDOID, so a record matched by several rules is witnessed once.
                var zdos = new Dictionary<ZDOID, ZDO>();
                foreach (var post in area.Posts) zdos[post.Record.m_uid] = post.Record;
                if (WorkerContext.IsCropPost(area.Post) &&
                    PlantStorage.ReadRole(area.Post, true, false, out var storage))
                    foreach (var chest in storage.Chests)
                    {
                        var resolved = FarmStorage.FindInRecords(area.Records,
                            "fenvelor.storage.identity.v1", chest.Chest, chest.Prefab);
                        if (resolved != null) zdos[resolved.m_uid] = resolved;
                    }

                var recorded = PlantCatalog.Find(state.Entry);
                foreach (var scanned in area.Records.Where(r => r != null && r.IsValid()))
                {
                    if (scanned.GetPrefab() == PrefabHashes.RecoveryRecord &&
                        HasRecoveryEvidence(scanned))
                    {
                        var claim = area.ReadClaim(scanned);
                        var candidate = claim.Plant;
                        if (candidate == null || candidate.Kind == PlantState.Job.Plant ||
                            (WorkerContext.IsCropPost(area.Post) && claim.Saved?.Farm == area.Identity))
                            zdos[scanned.m_uid] = scanned;
                    }
                    // Search reach is squared to match Horizontal; a reach of 3 accepts squared
                    // distances below 9.
                    if (recorded != null && state.Kind == PlantState.Job.Plant &&
                        Horizontal(scanned.GetPosition(), state.PlantPosition) <
                        Mathf.Pow(PlantCatalog.SearchReach(recorded), 2f) &&
                        (PlantCatalog.TrySeedling(scanned.GetPrefab(), out _) ||
                         PlantCatalog.TryMature(scanned.GetPrefab(), out _)))
                        zdos[scanned.m_uid] = scanned;
                }
                // The given record is left out even if a rule above added it.
                zdos.Remove(record.m_uid);
                if (zdos.Count > 512) { witnesses = null; return false; }
                witnesses = zdos.Values.Select(r => new FarmBreedingArea.Witness
                {
                    Id = r.m_uid,
                    Revision = r.DataRevision
                }).ToArray();
                return true;
            }
        }

        /// <summary>
        /// Builds one SiteIndex over the state's sites and remembers every target with a catalog
        /// entry; trees without an entry are not remembered.
        /// </summary>
        internal static void Discover(Area area, PlantState state)
        {
            using (new RuntimePerformance.PartSample(RuntimePerformance.Part.Discover))
            {
                var index = new SiteIndex(state.Sites);
                foreach (var target in area.Targets)
                {
                    if (target.Entry != null)
                        Remember(state, index, target.Record.GetPosition(), target.Entry);
                }
            }
        }

        /// <summary>
        /// Without an index the site lookup is a linear scan of state.Sites.
        /// </summary>
        internal static void Remember(PlantState state, Vector3 position,
            PlantCatalog.Entry entry)
        {
            Remember(state, null, position, entry);
        }

        /// <summary>
        /// Updates the site at the same spot, or appends a new one; SitesChanged is called only
        /// when a site is created or its family or entry actually changes.
        /// </summary>
        private static void Remember(PlantState state, SiteIndex index, Vector3 position,
            PlantCatalog.Entry entry)
        {
            // Both lookups return the earliest matching site in list order, so indexed and
            // unindexed calls update the same site.
            var site = index != null ? index.Find(position) :
                state.Sites.FirstOrDefault(s => SameSpot(s.Position, position));
            if (site != null)
            {
                if (site.Family == entry.Family && site.Entry == entry.Id) return;
                site.Family = entry.Family;
                site.Entry = entry.Id;
                state.SitesChanged();
                return;
            }
            var created = new PlantState.Site
            {
                Position = position,
                Family = entry.Family,
                Entry = entry.Id
            };
            // SiteIndex.Add appends to the same list it indexes, so state.Sites and the index stay
            // aligned.
            if (index != null) index.Add(created);
            else state.Sites.Add(created);
            state.SitesChanged();
        }

        internal static bool Occupied(Area area, PlantState.Site site)
        {
            return area.Occupied(site.Position);
        }

        /// <summary>
        /// Snapshot of one post's read, with caches that live only as long as this object.
        /// </summary>
        internal sealed class Area
        {
            internal ZDO Post;
            internal Guid Identity;
            internal PlantingSettings Settings;
            internal List<ZDO> Records;
            internal readonly List<Post> Posts = new List<Post>();
            internal readonly List<Target> Targets = new List<Target>();
            internal readonly HashSet<string> HeldFamilies =
                new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<(string Family, Gate Gate, GateState State)> Locked =
                new List<(string, Gate, GateState)>();
            internal bool TargetsRead;
            internal bool GateWaiting;
            /// <summary>
            /// Cached result of HeldBack; Lock clears it so the next read re-sorts.
            /// </summary>
            private List<string> heldBack;
            /// <summary>
            /// Starts at -1 to force the first build; the cell map is rebuilt whenever the target
            /// count differs.
            /// </summary>
            private int indexedTargets = -1;
            private Dictionary<long, List<Target>> targetCells;
            /// <summary>
            /// Readiness per zone, computed once per zone for this Area.
            /// </summary>
            private readonly Dictionary<Vector2s, bool> activeZones =
                new Dictionary<Vector2s, bool>();
            /// <summary>
            /// Parsed recovery records, reused while revision, payload reference and worker string
            /// are unchanged.
            /// </summary>
            private readonly Dictionary<ZDO, RecoveryClaim> recoveryClaims =
                new Dictionary<ZDO, RecoveryClaim>();

            internal void Lock(string family, Gate gate, GateState state)
            {
                Locked.Add((family, gate, state));
                heldBack = null;
            }

            /// <summary>
            /// Locks sorted by gate tier, then family in ordinal order, keeping the first three as
            /// "family — reason" strings.
            /// </summary>
            internal List<string> HeldBack => heldBack ?? (heldBack = Locked
                .OrderBy(l => l.Gate.Tier).ThenBy(l => l.Family, StringComparer.Ordinal)
                .Take(MaxHeldBack)
                .Select(l => l.Family + " — " + WorkGates.Reason(l.Gate, l.State)).ToList());

            internal bool Owns(Vector3 point, bool tree)
            {
                return Select(point, tree, Posts) == Identity;
            }

            /// <summary>
            /// Finds a catalog target at the same spot using a map of 1×1 unit cells. Trees without
            /// an entry are not indexed, so they never count as occupying a spot.
            /// </summary>
            internal bool Occupied(Vector3 position)
            {
                if (targetCells == null || indexedTargets != Targets.Count)
                {
                    targetCells = new Dictionary<long, List<Target>>();
                    indexedTargets = Targets.Count;
                    foreach (var target in Targets)
                    {
                        if (target.Entry == null) continue;
                        var at = target.Record.GetPosition();
                        var key = Cell(at.x, at.z);
                        if (!targetCells.TryGetValue(key, out var bucket))
                            targetCells[key] = bucket = new List<Target>();
                        bucket.Add(target);
                    }
                }
                // Searches the 3×3 cells around the point, because SameSpot reaches 0.2 units and
                // can cross a cell edge. Example: (4.9, y, -0.1) gives cells x 3..5 and z -2..0.
                var xl = Mathf.FloorToInt(position.x);
                var zl = Mathf.FloorToInt(position.z);
                for (var x = xl - 1; x <= xl + 1; x++)
                for (var z = zl - 1; z <= zl + 1; z++)
                {
                    if (!targetCells.TryGetValue(Cell(x, z), out var near)) continue;
                    foreach (var target in near)
                        if (SameSpot(target.Record.GetPosition(), position)) return true;
                }
                return false;
            }

            /// <summary>
            /// Points that away work has loaded skip the zone cache entirely.
            /// </summary>
            internal bool Active(Vector3 point)
            {
                if (Away.AwayWork.Loaded(point)) return true;
                var zone = ZoneSystem.GetZone(point);
                if (!activeZones.TryGetValue(zone, out var ready))
                    activeZones[zone] = ready = PlantWorld.Active(point);
                return ready;
            }

            internal RecoveryClaim ReadClaim(ZDO record)
            {
                var payload = record.GetByteArray("fenvelor.harvest.record.v1", null);
                var identity = record.GetString("fenvelor.harvest.worker.v1", "");
                // Payload is a byte array, so != compares references, not contents.
                if (!recoveryClaims.TryGetValue(record, out var claim) ||
                    claim.Revision != record.DataRevision || claim.Payload != payload ||
                    claim.Identity != identity)
                {
                    // Plant is null when no saved record could be read.
                    var saved = FarmRecoveryRecord.Read(record);
                    claim = new RecoveryClaim
                    {
                        Revision = record.DataRevision,
                        Payload = payload,
                        Identity = identity,
                        Saved = saved,
                        Plant = saved == null ? null : PlantWork.Peek(saved)
                    };
                    recoveryClaims[record] = claim;
                }
                return claim;
            }
        }

        /// <summary>
        /// Buckets indices into a shared site list by 1×1 cell for near-spot lookups.
        /// </summary>
        internal sealed class SiteIndex
        {
            private readonly List<PlantState.Site> sites;
            private readonly Dictionary<long, List<int>> cells =
                new Dictionary<long, List<int>>();

            internal SiteIndex(List<PlantState.Site> sites)
            {
                this.sites = sites;
                for (var i = 0; i < sites.Count; i++) Index(i);
            }

            private void Index(int i)
            {
                var key = Cell(sites[i].Position.x, sites[i].Position.z);
                if (!cells.TryGetValue(key, out var bucket)) cells[key] = bucket = new List<int>();
                bucket.Add(i);
            }

            // The lowest index among near-coincident sites, so an overlapping duplicate
            // never displaces the site the world actually remembers.
            internal PlantState.Site Find(Vector3 position)
            {
                var xl = Mathf.FloorToInt(position.x);
                var zl = Mathf.FloorToInt(position.z);
                var best = int.MaxValue;
                // Neighbouring cells are searched because a match within 0.2 units can lie across
                // a cell edge.
                for (var x = xl - 1; x <= xl + 1; x++)
                for (var z = zl - 1; z <= zl + 1; z++)
                {
                    if (!cells.TryGetValue(Cell(x, z), out var bucket)) continue;
                    foreach (var i in bucket)
                        if (i < best && SameSpot(sites[i].Position, position)) best = i;
                }
                return best == int.MaxValue ? null : sites[best];
            }

            internal void Add(PlantState.Site site)
            {
                sites.Add(site);
                Index(sites.Count - 1);
            }
        }

        /// <summary>
        /// Packs floor(x) into the high 32 bits, XORed with floor(z) as an unsigned low word.
        /// Example: x 2.7, z -1.2 give (2 &lt;&lt; 32) ^ 0xFFFFFFFF = 12884901887.
        /// </summary>
        internal static long Cell(float x, float z)
        {
            return ((long)Mathf.FloorToInt(x) << 32) ^ unchecked((uint)Mathf.FloorToInt(z));
        }

        /// <summary>
        /// Same spot means under 0.2 units apart horizontally (0.04 squared) and under 1 unit apart
        /// in height.
        /// </summary>
        internal static bool SameSpot(Vector3 a, Vector3 b)
        {
            return Horizontal(a, b) < 0.04f && Mathf.Abs(a.y - b.y) < 1f;
        }

        /// <summary>
        /// Lazily filters remembered sites to those with a known catalog entry that this area owns.
        /// </summary>
        internal static IEnumerable<PlantState.Site> Sites(Area area, PlantState state)
        {
            return state.Sites.Where(s =>
            {
                var entry = PlantCatalog.Find(s.Entry);
                return entry != null && area.Owns(s.Position, entry.IsTree);
            });
        }

        /// <summary>
        /// One entry per growing target, so an entry can repeat.
        /// </summary>
        internal static IEnumerable<PlantCatalog.Entry> Growing(Area area)
        {
            return area.Targets.Where(t => t.Entry != null && t.Growing).Select(t => t.Entry);
        }

        /// <summary>
        /// A recovery record counts once it has either a harvest payload or a non-empty worker
        /// string.
        /// </summary>
        internal static bool HasRecoveryEvidence(ZDO record)
        {
            return record.GetByteArray("fenvelor.harvest.record.v1", null) != null ||
                !string.IsNullOrEmpty(record.GetString("fenvelor.harvest.worker.v1", ""));
        }

        /// <summary>
        /// Decides whether this worker may plant at a position against other workers' recorded
        /// Plant jobs. It returns false at once if any evidenced recovery record has no readable
        /// plant state. It also returns false when a conflicting job within clearance is at
        /// PlacePrepared, or comes from a farm whose Guid is less than or equal to this worker's.
        /// </summary>
        internal static bool ClearClaim(Area area, FarmHarvestState worker,
            PlantCatalog.Entry entry, Vector3 position)
        {
            var prefab = "Fenvelor_RecoveryRecord".GetStableHashCode();
            foreach (var record in area.Records)
            {
                if (record == null || !record.IsValid() || record.GetPrefab() != prefab ||
                    !HasRecoveryEvidence(record)) continue;
                var claim = area.ReadClaim(record);
                var saved = claim.Saved;
                var state = claim.Plant;
                if (state == null) return false;
                // The worker's own record and jobs other than planting never block.
                if (saved.Worker == worker.Worker || state.Kind != PlantState.Job.Plant) continue;
                var other = PlantCatalog.Find(state.Entry);
                if (other == null) continue;
                var clearance = PlantCatalog.Clearance(entry, other);
                // Clearance is squared; a clearance of 2 blocks only spots less than 2 units away.
                if (Horizontal(position, state.PlantPosition) >= clearance * clearance) continue;
                // An equal farm Guid also blocks, so the worker yields unless the other farm's
                // Guid is strictly greater and the other job has not reached PlacePrepared.
                if (state.Stage == PlantState.Step.PlacePrepared ||
                    saved.Farm.CompareTo(worker.Farm) < 0 || saved.Farm == worker.Farm)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the full claimed set on each call.
        /// </summary>
        internal static bool TargetAvailable(Area area, FarmHarvestState worker, Target target)
        {
            return !ClaimedTargets(area, worker).Contains(target.Record.m_uid);
        }

        /// <summary>
        /// Collects the targets of other workers' Pick and Tree jobs found in evidenced recovery
        /// records; records without a readable state are skipped.
        /// </summary>
        internal static HashSet<ZDOID> ClaimedTargets(Area area, FarmHarvestState worker)
        {
            var result = new HashSet<ZDOID>();
            var prefab = PrefabHashes.RecoveryRecord;
            foreach (var record in area.Records)
            {
                if (record == null || !record.IsValid() || record.GetPrefab() != prefab ||
                    !HasRecoveryEvidence(record)) continue;
                var claim = area.ReadClaim(record);
                var saved = claim.Saved;
                if (saved == null || claim.Plant == null || saved.Worker == worker.Worker) continue;
                var other = claim.Plant;
                if (other.Kind == PlantState.Job.Pick || other.Kind == PlantState.Job.Tree)
                    result.Add(other.Target);
            }
            return result;
        }

        /// <summary>
        /// Reserves a planting spot in the shared claim list until the given time, compared with
        /// ZNet time in ticks. Expired claims are pruned first. Non-plant jobs succeed without
        /// claiming, and an unknown entry fails. Another worker's claim within the pair's clearance
        /// rejects the spot. Otherwise this worker's previous claim is replaced.
        /// </summary>
        internal static bool ClaimPosition(FarmHarvestState worker, PlantState state, long until)
        {
            if (claimNetwork != ZNet.instance)
            {
                claims.Clear();
                claimNetwork = ZNet.instance;
            }
            var now = ZNet.instance.GetTime().Ticks;
            claims.RemoveAll(c => c.Until <= now);
            if (state.Kind != PlantState.Job.Plant) return true;
            var entry = PlantCatalog.Find(state.Entry);
            if (entry == null) return false;
            foreach (var claim in claims)
            {
                if (claim.Worker == worker.Worker) continue;
                var reach = PlantCatalog.Clearance(claim.Entry, entry);
                // Example: a clearance of 2 rejects spots whose squared distance is below 4.
                if (Horizontal(claim.Position, state.PlantPosition) < Mathf.Pow(reach, 2f))
                    return false;
            }
            claims.RemoveAll(c => c.Worker == worker.Worker);
            claims.Add(new Claim
            {
                Worker = worker.Worker,
                Operation = state.Operation,
                Position = state.PlantPosition,
                Entry = entry,
                Until = until
            });
            return true;
        }

        /// <summary>
        /// A parsed recovery record plus the revision, payload and worker string it was parsed
        /// from, which ReadClaim compares before reusing it.
        /// </summary>
        internal sealed class RecoveryClaim
        {
            internal uint Revision;
            internal byte[] Payload;
            internal string Identity;
            internal FarmHarvestState Saved;
            internal PlantState Plant;
        }

        /// <summary>
        /// One worker's reserved planting spot, entry and expiry time in ticks.
        /// </summary>
        private sealed class Claim
        {
            internal Guid Worker;
            internal Guid Operation;
            internal Vector3 Position;
            internal PlantCatalog.Entry Entry;
            internal long Until;
        }
    }
}
