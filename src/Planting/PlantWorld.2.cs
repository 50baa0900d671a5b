/*
 * Builds a per-post picture of a planting area from nearby network records and answers questions
 * about it for the workers. ReadJobContext checks the post, takes a clean census of records around
 * it and collects every planting post nearby. ReadTargets then sorts the in-radius records into
 * crop and tree targets, keeping only those this post owns and recording gated families as held
 * back. The Area object caches its targets, held-back text, zone activity and parsed recovery
 * records, so one Area serves one pass of reads. Recovery records, witness lists and a static
 * in-memory claim list keep workers from taking the same plant, pick or planting spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Away;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class PlantWorld
    {
        /// <summary>
        /// Cap on how many held-back families HeldBack lists; Locked itself may hold more.
        /// </summary>
        internal const int MaxHeldBack = 3;
        /// <summary>
        /// Process-wide planting-spot claims; ClaimPosition clears them when the ZNet instance
        /// changes and drops entries once their Until tick has passed.
        /// </summary>
        private static readonly List<Claim> claims = new List<Claim>();
        private static ZNet claimNetwork;

        /// <summary>
        /// One planting post found by the census, with its identity and role-adjusted settings,
        /// used for ownership decisions.
        /// </summary>
        internal sealed class Post
        {
            internal ZDO Record;
            internal Guid Identity;
            internal PlantingSettings Settings;
        }

        /// <summary>
        /// One plant or tree record inside the post's radius. Instance is null when the object is
        /// not loaded, and then Ready stays false.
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
        /// Everything read for a single post. Targets is filled once by ReadTargets, and the
        /// private caches live only as long as this object does.
        /// </summary>
        internal sealed class Area
        {
            internal ZDO Post;
            internal Guid Identity;
            internal PlantingSettings Settings;
            internal readonly List<Post> Posts = new List<Post>();
            internal List<ZDO> Records;
            internal readonly List<Target> Targets = new List<Target>();
            internal bool TargetsRead;
            /// <summary>
            /// Families already passed through HoldBack or HoldBackTree, so each family is
            /// gate-checked at most once per area.
            /// </summary>
            internal readonly HashSet<string> HeldFamilies = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Families whose gate is neither Open nor Waiting, with the gate and state used later
            /// to build the reason text.
            /// </summary>
            internal readonly List<(string Family, Gate Gate, GateState State)> Locked =
                new List<(string Family, Gate Gate, GateState State)>();
            /// <summary>
            /// Set when any gate reports Waiting; WithHeldBack only mentions it when nothing is
            /// locked.
            /// </summary>
            internal bool GateWaiting;
            /// <summary>
            /// Result of the global area-ready check per zone, so records in the same zone share
            /// one lookup.
            /// </summary>
            private readonly Dictionary<Vector2s, bool> activeZones = new Dictionary<Vector2s, bool>();
            /// <summary>
            /// Parsed recovery records keyed by record, reused until the record changes.
            /// </summary>
            private readonly Dictionary<ZDO, RecoveryClaim> recoveryClaims = new Dictionary<ZDO, RecoveryClaim>();

            /// <summary>
            /// Adding a lock clears the cached HeldBack list, so the next read rebuilds it with the
            /// new entry.
            /// </summary>
            internal void Lock(string family, Gate gate, GateState state)
            {
                Locked.Add((family, gate, state));
                heldBack = null;
            }

            private List<string> heldBack;
            internal List<string> HeldBack
            {
                get
                {
                    // Sorted by gate tier, then by family name with ordinal comparison, so the
                    // order is stable. Only the first MaxHeldBack entries become "family — reason"
                    // strings, and the list is cached until the next Lock.
                    return heldBack ?? (heldBack = Locked
                        .OrderBy(l => l.Gate.Tier).ThenBy(l => l.Family, StringComparer.Ordinal)
                        .Take(MaxHeldBack)
                        .Select(l => l.Family + " — " + WorkGates.Reason(l.Gate, l.State))
                        .ToList());
                }
            }

            /// <summary>
            /// True only when the nearest post of the same role covering the point is this post. A
            /// point that no post covers gets Guid.Empty and never matches.
            /// </summary>
            internal bool Owns(Vector3 point, bool tree)
            {
                return Select(point, tree, Posts) == Identity;
            }

            /// <summary>
            /// The loaded check runs on every call. Only the fallback check is cached per zone.
            /// </summary>
            internal bool Active(Vector3 point)
            {
                // Recheck any loaded player directly; spawn-point occupancy lags behind movement.
                if (AwayWork.Loaded(point)) return true;
                Vector2s zone = ZoneSystem.GetZone(point);
                if (!activeZones.TryGetValue(zone, out bool active))
                    activeZones[zone] = active = PlantWorld.Active(point);
                return active;
            }

            /// <summary>
            /// Parses the record again only when its data revision, payload array reference or
            /// worker string differs from the cached claim. Plant is null when there is no saved
            /// state.
            /// </summary>
            internal RecoveryClaim ReadClaim(ZDO record)
            {
                byte[] payload = record.GetByteArray("fenvelor.harvest.record.v1");
                string identity = record.GetString("fenvelor.harvest.worker.v1", "");
                if (!recoveryClaims.TryGetValue(record, out var claim) ||
                    claim.Revision != record.DataRevision || claim.Payload != payload || claim.Identity != identity)
                {
                    FarmHarvestState saved = FarmRecoveryRecord.Read(record);
                    claim = new RecoveryClaim
                    {
                        Revision = record.DataRevision, Payload = payload, Identity = identity,
                        Saved = saved, Plant = saved == null ? null : PlantWork.Peek(saved)
                    };
                    recoveryClaims[record] = claim;
                }
                return claim;
            }
        }

        internal sealed class RecoveryClaim
        {
            internal uint Revision;
            internal byte[] Payload;
            internal string Identity;
            internal FarmHarvestState Saved;
            internal PlantState Plant;
        }


        /// <summary>
        /// Picks the owning post for a point. It skips posts of the other role and posts whose ring
        /// (Radius minus InnerRadius) does not contain the point, then takes the smallest squared
        /// horizontal distance. On an exact tie the lower Guid wins, so every area reaches the same
        /// answer. Example: two posts both 25 (5 squared) away gives the smaller identity.
        /// </summary>
        internal static Guid Select(Vector3 point, bool tree, IEnumerable<Post> posts)
        {
            Guid owner = Guid.Empty;
            float best = float.PositiveInfinity;
            foreach (Post post in posts)
            {
                if (WorkerContext.IsTreePost(post.Record) != tree) continue;
                if (!PlantPlacement.InArea(point, post.Record.GetPosition(), post.Settings.Radius,
                    post.Settings.InnerRadius, tree)) continue;
                float distance = Horizontal(point, post.Record.GetPosition());
                if (distance < best || (distance == best &&
                    (owner == Guid.Empty || post.Identity.CompareTo(owner) < 0)))
                {
                    best = distance;
                    owner = post.Identity;
                }
            }
            return owner;
        }

        /// <summary>
        /// Returns the squared distance on the x/z plane with height ignored. Callers compare it
        /// with squared limits, e.g. a radius of 10 is checked against 100.
        /// </summary>
        internal static float Horizontal(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Needs a scene. It is then true when the point is loaded for away work or the engine
        /// reports the area ready.
        /// </summary>
        internal static bool Active(Vector3 point)
        {
            // Loaded ownership is the worker's address even when global lookup is unavailable.
            return ZNetScene.instance && (AwayWork.Loaded(point) || ZNetScene.instance.IsAreaReady(point));
        }

        /// <summary>
        /// Checks that every witnessed record still exists and has not gone back below its recorded
        /// data revision. A null list or a missing ZDOMan gives false, and an empty list gives
        /// true.
        /// </summary>
        internal static bool HaveWitnesses(FarmBreedingArea.Witness[] witnesses)
        {
            if (witnesses == null || ZDOMan.instance == null) return false;
            foreach (var item in witnesses)
            {
                ZDO record = ZDOMan.instance.GetZDO(item.Id);
                if (record == null || !record.IsValid() || record.DataRevision < item.Revision)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Context first, then targets. A failed context leaves area null and reads no targets.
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
        /// Fails without an area if the post is not a planting post, the catalog is not ready, the
        /// settings or identity cannot be read, the settings are invalid, or the census is not
        /// Clean.
        /// </summary>
        internal static bool ReadJobContext(ZDO post, PlantingSettings jobSettings, out Area area)
        {
            area = null;
            if (!WorkerContext.IsPlanting(post) || !WorkerContext.IsPost(post) || !PlantCatalog.Ready ||
                !PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1"),
                out PlantingSettings settings) ||
                !FarmStorage.Identity(post, "fenvelor.identity.v1", out Guid identity)) return false;
            // A job may carry its own settings, and these replace the stored ones for this post
            // only.
            if (jobSettings != null) settings = jobSettings;
            // The census reaches 40 units past the post's radius. Planting posts beyond that are
            // not collected, so they take no part in Select for this area.
            if (!settings.IsValid() || FarmCensus.Collect(post.GetPosition(), settings.Radius + 40f,
                out List<ZDO> records) != FarmCensus.Health.Clean) return false;
            Area result = new Area
            {
                Post = post, Settings = settings.ForRole(WorkerContext.IsTreePost(post)),
                Identity = identity, Records = records
            };
            // Two posts with the same identity make ownership ambiguous, so a duplicate rejects
            // the whole area, as do unreadable identity or settings.
            HashSet<Guid> ids = new HashSet<Guid>();
            foreach (ZDO record in records.Where(r => r != null && r.IsValid() &&
                WorkerContext.IsPost(r) && WorkerContext.IsPlanting(r)))
            {
                if (!FarmStorage.Identity(record, "fenvelor.identity.v1", out Guid id) || !ids.Add(id) ||
                    !PlantingSettings.TryDeserialize(
                        record.GetByteArray("fenvelor.planting.settings.v1"), out PlantingSettings raw))
                    return false;
                // The post being read uses the same settings as area.Settings, so the same radius
                // decides both ownership and targets.
                result.Posts.Add(new Post
                {
                    Record = record, Identity = id,
                    Settings = (record.m_uid == post.m_uid ? settings : raw).ForRole(
                        WorkerContext.IsTreePost(record))
                });
            }
            area = result;
            return true;
        }

        internal static void ReadTargets(Area area)
        {
            // Runs once per Area. Later calls keep the first result even if records change.
            if (area.TargetsRead) return;
            area.TargetsRead = true;
            using var profile = new RuntimePerformance.Sample(RuntimePerformance.Loop.PlantTargets);
            foreach (ZDO record in area.Records)
            {
                // Keeps only records within Radius of the post, compared as squared distance.
                if (record == null || !record.IsValid() ||
                    Horizontal(record.GetPosition(), area.Post.GetPosition()) >
                    area.Settings.Radius * area.Settings.Radius) continue;
                // Seedling prefabs are looked up first and mature prefabs as a fallback. A record
                // matching neither can still count as a tree if its loaded instance is a tree
                // prefab.
                bool seedling = PlantCatalog.TrySeedling(record.GetPrefab(), out PlantCatalog.Entry entry);
                if (!seedling) PlantCatalog.TryMature(record.GetPrefab(), out entry);
                // Small ZDO state is enough to own an away area; keep seed identities and the
                // harvest/tree/cleanup predicates independent of a dormant cropland being loaded.
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(record.m_uid) : null;
                // With no catalog entry, a record is a tree only when its instance is loaded.
                // Unloaded unknown records are dropped on the next line.
                bool tree = entry != null ? entry.IsTree : instance && PlantTreeWork.IsTreePrefab(instance);
                if (entry == null && !tree) continue;
                // Targets owned by a nearer post are skipped, so overlapping areas never both list
                // the same record.
                if (!area.Owns(record.GetPosition(), tree)) continue;
                bool open;
                if (entry != null)
                {
                    open = PlantMix.Open(entry.Family);
                    if (!open) HoldBack(area, entry.Family);
                }
                else
                {
                    Gate? gate = PlantTreeGate.Of(record.GetPrefab());
                    open = WorkGates.Open(gate);
                    if (!open) HoldBackTree(area, record.GetPrefab(), gate.Value);
                }
                // Ready requires an open gate, a loaded instance, an active zone and a mature
                // (non-seedling) plant. Trees must also pass CanHarvest, and crops must be
                // pickable.
                bool ready = open && instance && area.Active(record.GetPosition()) && (tree
                    ? !seedling && PlantTreeWork.CanHarvest(instance)
                    : !seedling && PlantHarvest.Ready(instance.GetComponent<Pickable>()));
                area.Targets.Add(new Target { Record = record, Entry = entry,
                    Instance = instance, Growing = seedling, Ready = ready, Tree = tree });
            }
        }

        /// <summary>
        /// A null family or one already held returns at once. A family with no gate is still marked
        /// as held but adds no lock.
        /// </summary>
        internal static void HoldBack(Area area, string family)
        {
            if (family == null || !area.HeldFamilies.Add(family)) return;
            Gate? gate = WorkGates.Plant(family);
            if (gate != null) Hold(area, family, gate.Value);
        }

        internal static void HoldBackTree(Area area, int prefabHash, Gate gate)
        {
            string family = PlantTreeGate.Name(prefabHash);
            if (area.HeldFamilies.Add(family)) Hold(area, family, gate);
        }

        /// <summary>
        /// Waiting only sets the flag, and Open adds nothing. Every other state becomes a lock that
        /// is shown to players.
        /// </summary>
        private static void Hold(Area area, string name, Gate gate)
        {
            GateState state = WorkGates.Check(gate);
            if (state == GateState.Waiting) area.GateWaiting = true;
            else if (state != GateState.Open) area.Lock(name, gate, state);
        }

        /// <summary>
        /// Marks closed families as held back only when the stock holds enough input to plant them
        /// once, so gates on seeds nobody carries are not reported.
        /// </summary>
        internal static void HoldBackStock(Area area, IList<ItemDrop.ItemData> stock, bool tree)
        {
            Dictionary<string, int> output = null;
            foreach (PlantCatalog.Entry entry in PlantCatalog.Entries)
            {
                if (entry.IsTree != tree || area.HeldFamilies.Contains(entry.Family) ||
                    PlantMix.Open(entry.Family)) continue;
                // Stock totals by drop prefab name are built lazily, at most once, and only if
                // some entry needs them. Example: two stacks of 3 of the same seed give 6.
                output = output ?? stock.Where(i => i.m_dropPrefab != null)
                    .GroupBy(i => i.m_dropPrefab.name, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack), StringComparer.Ordinal);
                // A missing input counts as 0, so an entry is held only when its total reaches
                // InputCount.
                if ((output.TryGetValue(entry.InputName, out int count) ? count : 0) >= entry.InputCount)
                    HoldBack(area, entry.Family);
            }
        }

        /// <summary>
        /// With no locks, the reason gains a waiting note only if some gate was Waiting; otherwise
        /// it is returned unchanged.
        /// </summary>
        internal static string WithHeldBack(string reason, Area area)
        {
            if (area.Locked.Count == 0)
                return area.GateWaiting
                    ? FarmHarvestState.BoundedReason(reason + " · Waiting for the world's progression state")
                    : reason;
            var families = area.HeldBack;
            string value = reason + " · held back: " + families[0];
            // Further families are appended only while the text stays within 256 characters,
            // counting the "; " separator. The result still passes through BoundedReason.
            for (int i = 1; i < families.Count &&
                value.Length + 2 + families[i].Length <= 256; i++)
                value += "; " + families[i];
            return FarmHarvestState.BoundedReason(value);
        }

        internal static string HeldBackReason(string family)
        {
            return HeldBackReason(family, WorkGates.Plant(family));
        }

        /// <summary>
        /// A null gate is treated as Open, so Gate.Value is read only in the last branch, where a
        /// gate exists.
        /// </summary>
        internal static string HeldBackReason(string name, Gate? gate)
        {
            GateState state = gate == null ? GateState.Open : WorkGates.Check(gate.Value);
            return state == GateState.Waiting ? "Waiting for the world's progression state" :
                state == GateState.Open ? name + " held back by its work gate" :
                name + " held back — " + WorkGates.Reason(gate.Value, state);
        }

        /// <summary>
        /// Collects the records whose revisions a saved step depends on: every post, a crop post's
        /// linked chests, relevant recovery records and, for planting jobs, nearby plants.
        /// HaveWitnesses can then detect changes.
        /// </summary>
        internal static bool Witnesses(Area area, PlantState state, ZDO record,
            out FarmBreedingArea.Witness[] witnesses)
        {
            using var profile = new RuntimePerformance.PartSample(RuntimePerformance.Part.Witnesses);
            Dictionary<ZDOID, ZDO> revisions = new Dictionary<ZDOID, ZDO>();
            // Keyed by record id, so a record matched by several rules appears only once.
            foreach (Post table in area.Posts) revisions[table.Record.m_uid] = table.Record;
            if (WorkerContext.IsCropPost(area.Post) && PlantStorage.ReadRole(area.Post, true, false,
                out FarmStorageState storage))
                foreach (FarmStorageState.Link link in storage.Chests)
                {
                    ZDO chest = FarmStorage.FindInRecords(area.Records,
                        "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
                    if (chest != null) revisions[chest.m_uid] = chest;
                }
            var entry = PlantCatalog.Find(state.Entry);
            foreach (ZDO item in area.Records.Where(r => r != null && r.IsValid()))
            {
                // Include saved replay homes; core only allows the named owner to remove one.
                if (item.GetPrefab() == PrefabHashes.RecoveryRecord && PlantWorld.HasRecoveryEvidence(item))
                {
                    // Records with no readable plan or with a planting plan are always included.
                    // Pick and tree plans count only for a crop post whose saved farm is this
                    // area.
                    PlantState pending = area.ReadClaim(item).Plant;
                    if (pending == null || pending.Kind == PlantState.Job.Plant ||
                        (WorkerContext.IsCropPost(area.Post) &&
                        area.ReadClaim(item).Saved?.Farm == area.Identity))
                        revisions[item.m_uid] = item;
                }
                // For planting jobs, any seedling or mature catalog plant within the entry's
                // search reach of the planting spot is included.
                if (entry != null && state.Kind == PlantState.Job.Plant &&
                    Horizontal(item.GetPosition(), state.PlantPosition) <
                    Mathf.Pow(PlantCatalog.SearchReach(entry), 2f) &&
                    (PlantCatalog.TrySeedling(item.GetPrefab(), out _) ||
                    PlantCatalog.TryMature(item.GetPrefab(), out _))) revisions[item.m_uid] = item;
            }
            // The record passed in is never its own witness.
            revisions.Remove(record.m_uid);
            // More than 512 witnesses fails without a list.
            if (revisions.Count > 512)
            {
                witnesses = null;
                return false;
            }
            witnesses = revisions.Values.Select(r => new FarmBreedingArea.Witness
            {
                Id = r.m_uid,
                Revision = r.DataRevision
            }).ToArray();
            return true;
        }

        /// <summary>
        /// Stores a site for each catalog target. Unknown trees found only by prefab have no entry
        /// and are skipped.
        /// </summary>
        internal static void Discover(Area area, PlantState state)
        {
            using var profile = new RuntimePerformance.PartSample(RuntimePerformance.Part.Discover);
            foreach (Target target in area.Targets.Where(t => t.Entry != null))
                Remember(state, target.Record.GetPosition(), target.Entry);
        }

        /// <summary>
        /// Positions count as the same site within 0.2 horizontally (0.04 squared) and under 1
        /// vertically. A match is updated to the new family and entry instead of being duplicated.
        /// </summary>
        internal static void Remember(PlantState state, Vector3 position, PlantCatalog.Entry entry)
        {
            PlantState.Site existing = state.Sites.FirstOrDefault(s =>
                Horizontal(s.Position, position) < 0.04f && Mathf.Abs(s.Position.y - position.y) < 1f);
            if (existing == null) state.Sites.Add(new PlantState.Site
            {
                Position = position, Family = entry.Family, Entry = entry.Id
            });
            else
            {
                existing.Family = entry.Family;
                existing.Entry = entry.Id;
            }
        }

        /// <summary>
        /// Uses the same 0.2 horizontal and 1 vertical tolerance as Remember.
        /// </summary>
        internal static bool Occupied(Area area, PlantState.Site site)
        {
            return area.Targets.Any(t => t.Entry != null && Horizontal(t.Record.GetPosition(), site.Position) < 0.04f &&
                Mathf.Abs(t.Record.GetPosition().y - site.Position.y) < 1f);
        }

        /// <summary>
        /// Yields only remembered sites whose entry still exists and whose position this post owns
        /// for that entry's role. It is evaluated lazily on each enumeration.
        /// </summary>
        internal static IEnumerable<PlantState.Site> Sites(Area area, PlantState state)
        {
            return state.Sites.Where(site =>
            {
                PlantCatalog.Entry entry = PlantCatalog.Find(site.Entry);
                return entry != null && area.Owns(site.Position, entry.IsTree);
            });
        }

        /// <summary>
        /// One entry per growing seedling, so an entry repeats once per plant.
        /// </summary>
        internal static IEnumerable<PlantCatalog.Entry> Growing(Area area)
        {
            return area.Targets.Where(t => t.Entry != null && t.Growing).Select(t => t.Entry);
        }

        /// <summary>
        /// A record counts as a recovery record if it has a saved payload or a non-empty worker
        /// string.
        /// </summary>
        internal static bool HasRecoveryEvidence(ZDO record)
        {
            return record.GetByteArray("fenvelor.harvest.record.v1") != null ||
                !string.IsNullOrEmpty(record.GetString("fenvelor.harvest.worker.v1", ""));
        }

        /// <summary>
        /// Returns true when no other worker's planting plan blocks this spot.
        /// </summary>
        internal static bool ClearClaim(Area area, FarmHarvestState worker, PlantCatalog.Entry entry, Vector3 position)
        {
            int hash = "Fenvelor_RecoveryRecord".GetStableHashCode();
            foreach (ZDO record in area.Records.Where(r => r != null && r.IsValid() &&
                r.GetPrefab() == hash && HasRecoveryEvidence(r)))
            {
                var claim = area.ReadClaim(record);
                FarmHarvestState saved = claim.Saved;
                PlantState pending = claim.Plant;
                // A recovery record whose plan cannot be read blocks the spot outright.
                if (pending == null) return false;
                // This worker's own record and non-planting plans never block.
                if (saved.Worker == worker.Worker || pending.Kind != PlantState.Job.Plant) continue;
                PlantCatalog.Entry held = PlantCatalog.Find(pending.Entry);
                if (held == null) continue;
                float allowed = PlantCatalog.Clearance(entry, held);
                if (Horizontal(position, pending.PlantPosition) >= allowed * allowed) continue;
                // A conflicting plan that is already place-prepared always blocks. Otherwise the
                // farm with the lower Guid wins, and an equal farm also blocks.
                if (pending.Stage == PlantState.Step.PlacePrepared ||
                    saved.Farm.CompareTo(worker.Farm) < 0 || saved.Farm == worker.Farm) return false;
            }
            return true;
        }

        /// <summary>
        /// Available unless another worker's saved pick or tree plan names this target.
        /// </summary>
        internal static bool TargetAvailable(Area area, FarmHarvestState worker, Target target)
        {
            return !ClaimedTargets(area, worker).Contains(target.Record.m_uid);
        }

        /// <summary>
        /// Builds the set of targets named by other workers' saved pick or tree plans. Each call
        /// re-collects it, using the area's recovery cache.
        /// </summary>
        internal static HashSet<ZDOID> ClaimedTargets(Area area, FarmHarvestState worker)
        {
            HashSet<ZDOID> targets = new HashSet<ZDOID>();
            foreach (ZDO record in area.Records.Where(r => r != null && r.IsValid() &&
                r.GetPrefab() == PrefabHashes.RecoveryRecord && HasRecoveryEvidence(r)))
            {
                var claim = area.ReadClaim(record);
                if (claim.Saved == null || claim.Plant == null || claim.Saved.Worker == worker.Worker ||
                    (claim.Plant.Kind != PlantState.Job.Pick && claim.Plant.Kind != PlantState.Job.Tree)) continue;
                targets.Add(claim.Plant.Target);
            }
            return targets;
        }

        /// <summary>
        /// Checks the in-memory claims and then records this worker's planting spot until the given
        /// tick. Returns false when another worker's live claim lies within the clearance of the
        /// two entries.
        /// </summary>
        internal static bool ClaimPosition(FarmHarvestState worker, PlantState state, long until)
        {
            // A new ZNet instance means a new session, so old claims are dropped.
            if (claimNetwork != ZNet.instance) { claims.Clear(); claimNetwork = ZNet.instance; }
            long now = ZNet.instance.GetTime().Ticks;
            claims.RemoveAll(c => c.Until <= now);
            // Non-planting jobs pass after expired claims are pruned and add no claim.
            if (state.Kind != PlantState.Job.Plant) return true;
            PlantCatalog.Entry entry = PlantCatalog.Find(state.Entry);
            if (entry == null) return false;
            foreach (Claim claim in claims)
            {
                // A worker's own earlier claim never conflicts; it is replaced below.
                if (claim.Worker == worker.Worker) continue;
                float distance = Horizontal(claim.Position, state.PlantPosition);
                // Clearance is squared to match Horizontal. Example: a clearance of 2 blocks
                // claims less than 2 units apart (squared distance below 4).
                if (distance < Mathf.Pow(PlantCatalog.Clearance(claim.Entry, entry), 2f)) return false;
            }
            // Each worker holds at most one claim.
            claims.RemoveAll(c => c.Worker == worker.Worker);
            claims.Add(new Claim { Worker = worker.Worker, Operation = state.Operation,
                Position = state.PlantPosition, Entry = entry, Until = until });
            return true;
        }

        /// <summary>
        /// One in-memory planting-spot reservation. Until is compared with ZNet time in ticks.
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
