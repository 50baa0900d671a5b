using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Fenvelor.Away;

namespace Fenvelor.Serpents
{
    /// <summary>
    /// A serpent's terrain sectors are simulated exactly while the serpent simulates, whether it is awake or in its
    /// Universe. The soft budget applies only to the service that materialises additional zones.
    /// </summary>
    internal sealed class SerpentActivity : MonoBehaviour
    {
        internal const int SectorBudget = 32;
        internal const double SoftBudgetMs = 2;
        internal static SerpentActivity Instance;
        private HarmonyLib.Harmony harmony;
        internal double NativeMilliseconds { get; private set; }

        private readonly Dictionary<Guid, Lease> leases = new Dictionary<Guid, Lease>();
        private readonly Dictionary<Vector2s, int> sectors = new Dictionary<Vector2s, int>();
        // Only materialising zones are counted here. Resident zones are already paid for and cannot be worsened by
        // a serpent; counting them would make a populated area look permanently saturated to a bounded queue.
        private readonly Dictionary<Vector2s, int> budgeted = new Dictionary<Vector2s, int>();
        private readonly HashSet<Vector2s> residents = new HashSet<Vector2s>();
        private readonly Queue<Lease> waiting = new Queue<Lease>();
        private readonly List<ZDO> retained = new List<ZDO>();
        private readonly List<ZDO> terrain = new List<ZDO>();
        private readonly HashSet<ZDOID> terrainIds = new HashSet<ZDOID>();
        // Native terrain witnesses are paid occasionally instead of every tick for every awake or Away serpent.
        private readonly Dictionary<Vector2s, List<ZDO>> terrainWitnesses = new Dictionary<Vector2s, List<ZDO>>();
        private readonly Dictionary<Vector2s, float> terrainAt = new Dictionary<Vector2s, float>();
        private readonly Stopwatch timer = new Stopwatch();
        private ZNet world;
        private int cursor;

        internal int ActiveSectors { get { return BudgetCount(); } }

        private void Awake()
        {
            Instance = this;
            harmony = new Harmony("com.example.fenvelor.serpentactivity");
            harmony.Patch(
                AccessTools.Method(typeof(ZNetScene), "RemoveObjects"),
                prefix: new HarmonyMethod(typeof(SerpentActivity), nameof(KeepRequested)));
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
            Clear();
        }

        private void Clear()
        {
            leases.Clear(); sectors.Clear(); budgeted.Clear(); residents.Clear(); waiting.Clear();
            retained.Clear(); terrainIds.Clear(); terrainWitnesses.Clear(); terrainAt.Clear(); cursor = 0;
        }

        /// <summary>
        /// Adds persistent reservations without releasing objects already held by another part of this serpent lease.
        /// Native object lists are captured by the caller, which is the only part allowed to do that sector enumeration.
        /// </summary>
        internal bool Acquire(Guid key, ZDOID subject, Vector3 anchor, IEnumerable<ZDO> objects, bool retain,
            IEnumerable<Vector2s> sectors = null, bool budgeted = true)
        {
            // An empty key is refused because it could never be told apart from other callers.
            if (key == Guid.Empty || !SerpentRoute.Point(anchor)) return false;
            if (!leases.TryGetValue(key, out var lease))
            {
                lease = new Lease { Key = key, Subject = subject, Free = !budgeted };
                // The anchor's zone is always the first sector of a new lease, whatever objects
                // follow.
                lease.Sectors.Add(ZoneSystem.GetZone(anchor));
                leases.Add(key, lease);
                // A free lease is granted at once and skips the queue. A budgeted lease waits for
                // GrantNext.
                if (lease.Free) Grant(lease); else waiting.Enqueue(lease);
            }
            // Every Acquire refreshes Touched; the lease is released after 3 seconds without a
            // refresh unless Retain is set.
            lease.Touched = Time.unscaledTime; lease.Retain = retain;
            foreach (var zdo in objects)
                if (zdo != null && zdo.IsValid()) { Reserve(lease, zdo.GetSector()); lease.Records.Add(zdo.m_uid); }
            if (sectors != null)
                foreach (var sector in sectors) Reserve(lease, sector);
            return Ready(key);
        }

        private void Reserve(Lease lease, Vector2s sector)
        {
            if (lease.Sectors.Contains(sector)) return;
            if (lease.Free)
            {
                // A free lease is not part of the budget and must not be requeued or delay the serpent that owns
                // one of its objects.
                lease.Sectors.Add(sector);
                // A free lease adds to `sectors` only, never to `budgeted`, so it keeps its zones
                // alive without using budget.
                if (lease.Granted) Count(this.sectors, sector, 1);
                return;
            }
            // Growing a granted lease gives up its whole grant and queues it at the back. The new
            // sector must pass Fits again rather than slipping past the budget.
            if (lease.Granted) { Unreserve(lease); waiting.Enqueue(lease); }
            lease.Sectors.Add(sector);
        }

        private static void Count(Dictionary<Vector2s, int> counts, Vector2s sector, int change)
        {
            counts.TryGetValue(sector, out var count); count += change;
            // A count of zero or less removes the key, so each dictionary's Count equals the
            // number of distinct zones held.
            if (count <= 0) counts.Remove(sector); else counts[sector] = count;
        }

        private void Grant(Lease lease)
        {
            lease.Granted = true;
            foreach (var sector in lease.Sectors) { Count(sectors, sector, 1); if (!lease.Free) Count(budgeted, sector, 1); }
        }

        // Native client creation is not a fixed serial list. Each objective names every native record and generated
        // neighbouring zone its recipient needs, so readiness is the absence of missing observable prerequisites.
        internal bool Ready(Guid key) { return Check(key, false) == null; }
        internal string Blocker(Guid key) { return Check(key, true); }
        private string Check(Guid key, bool explain)
        {
            // Without an explanation an empty string is returned rather than null, so Ready
            // reports false for every blocked case.
            if (!leases.TryGetValue(key, out var lease)) return explain ? "no lease" : "";
            if (!lease.Granted)
                return explain ? "waiting its turn: " + (waiting.ToList().IndexOf(lease) + 1) + " of " + waiting.Count +
                    " in the queue, " + BudgetCount() + " of " + SectorBudget + " zones in use, needs " + lease.Sectors.Count
                               : "";
            if (!ZoneSystem.instance || !ZNetScene.instance) return explain ? "world not ready" : "";
            foreach (var sector in lease.Sectors)
            {
                // An ungenerated zone cannot be loaded, so it is skipped rather than blocking
                // readiness for ever.
                if (Ungenerated(sector)) continue;
                string zoneText = explain ? "zone " + sector.x + "," + sector.y : null;
                if (!ZoneSystem.instance.IsZoneLoaded(sector))
                    return explain ? zoneText + (ZoneSystem.instance.m_zones.ContainsKey(sector) ? " still loading its objects" : " not loaded") : "";
                // A loaded zone that has not had its ground edits scanned yet still blocks
                // readiness, which waits for the rotating scan in Update.
                if (!terrainWitnesses.TryGetValue(sector, out var terrain))
                    return explain ? zoneText + " ground edits not scanned yet" : "";
                foreach (var edit in terrain)
                    if (edit.IsValid() && !ZNetScene.instance.HaveInstance(edit))
                        return explain ? zoneText + " ground edit not created yet" : "";
            }
            foreach (var uid in lease.Records)
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo != null && zdo.IsValid() && !ZNetScene.instance.HaveInstance(zdo))
                {
                    if (!explain) return "";
                    var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    return "not created: " + (prefab ? prefab.name : "prefab " + zdo.GetPrefab()) + " at " + zdo.GetPosition().ToString("0") +
                        " (zone " + zdo.GetSector().x + "," + zdo.GetSector().y + (ZoneSystem.instance.IsZoneLoaded(zdo.GetSector()) ? " loaded)" : " not loaded)");
                }
            }
            return null;
        }

        /// <summary>Releases a reservation and wakes its zones only if this serpent is not their subject.</summary>
        internal void Release(Guid key)
        {
            // Retained leases ignore Release. Settle clears Retain first so the same call actually
            // frees them.
            if (!leases.TryGetValue(key, out var lease) || lease.Retain) return;
            Unreserve(lease); leases.Remove(key);
        }

        internal void Settle(Guid key)
        {
            if (leases.TryGetValue(key, out var lease)) lease.Retain = false;
            Release(key);
        }

        private void Unreserve(Lease lease)
        {
            if (!lease.Granted) return;
            foreach (var sector in lease.Sectors) { Count(sectors, sector, -1); if (!lease.Free) Count(budgeted, sector, -1); }
            lease.Granted = false;
        }

        internal static bool Fits(int active, int additional)
        {
            // Example with a budget of 32: Fits(30, 2) is true and Fits(30, 3) is false. Negative
            // inputs are always rejected.
            return active >= 0 && additional >= 0 && active + additional <= SectorBudget;
        }

        private int BudgetCount()
        {
            // Example: 10 budgeted zones, plus 4 residents of which 1 is still in `sectors`, gives
            // 10 + 3 = 13. Residents no lease holds stay counted until they unload, so the budget
            // cannot be refilled while they linger.
            return budgeted.Count + residents.Count(s => !sectors.ContainsKey(s));
        }

        internal int FreeSectors { get { return sectors.Keys.Count(s => !budgeted.ContainsKey(s)); } }

        internal bool GrantNext()
        {
            while (waiting.Count > 0)
            {
                Lease next = waiting.Peek();
                // Entries for released, replaced or already granted leases are dropped lazily at
                // the head, so the queue may hold stale leases.
                if (!leases.TryGetValue(next.Key, out var current) || current != next || next.Granted) { waiting.Dequeue(); continue; }
                // Counts only the zones this grant would add to BudgetCount. A resident outside
                // `sectors` is already counted there and merely moves into `budgeted`, so it costs
                // nothing. A resident held only by a free lease is not yet counted, so it costs
                // one.
                int needed = next.Sectors.Count(s => !budgeted.ContainsKey(s) && (!residents.Contains(s) || sectors.ContainsKey(s)));
                // Strict first-in-first-out order: a large lease at the head blocks smaller ones
                // behind it until it fits.
                if (!Fits(BudgetCount(), needed)) return false;
                waiting.Dequeue(); Grant(next); return true;
            }
            return false;
        }

        private void Update()
        {
            // A different ZNet instance means a new world, so every lease and zone record from the
            // old one is dropped.
            if (world != ZNet.instance) { Clear(); world = ZNet.instance; }
            if (!world || !world.IsServer() || !ZoneSystem.instance || !ZNetScene.instance || ZDOMan.instance == null) return;
            timer.Restart(); NativeMilliseconds = 0;
            foreach (var zone in residents.ToArray())
            {
                if (!ZoneSystem.instance.m_zones.TryGetValue(zone, out var status)) { residents.Remove(zone); terrainAt.Remove(zone); terrainWitnesses.Remove(zone); continue; }
                // A resident zone that no lease wants and no player is near gets its ttl pushed
                // past m_zoneTTL, so the native zone pass treats it as expired and unloads what
                // this service materialised.
                if (!sectors.ContainsKey(zone) && !PlayerArea(ZoneSystem.GetZonePos(zone))) status.m_ttl = Mathf.Max(status.m_ttl, ZoneSystem.instance.m_zoneTTL + 1);
            }
            foreach (var kv in leases.ToArray())
            {
                var lease = kv.Value;
                // A lease whose subject record is gone is dropped even when retained. Otherwise a
                // lease must be re-acquired within 3 seconds of unscaled time, or it is released.
                if (ZDOMan.instance.GetZDO(lease.Subject) == null || (!lease.Retain && Time.unscaledTime - lease.Touched > 3))
                { lease.Retain = false; Release(kv.Key); }
            }
            while (timer.Elapsed.TotalMilliseconds < SoftBudgetMs && GrantNext()) { }

            var active = sectors.Keys.ToArray();
            bool materialised = false;
            // The time limit excludes NativeMilliseconds, so only this service's own bookkeeping
            // is measured against SoftBudgetMs. Native zone creation is instead capped at one zone
            // per frame by `materialised`.
            for (int n = 0; n < active.Length && timer.Elapsed.TotalMilliseconds - NativeMilliseconds < SoftBudgetMs; n++)
            {
                var zone = active[(cursor + n) % active.Length];
                // A ttl of 0 keeps a loaded leased zone from expiring. The rotation through
                // `cursor` spreads this refresh across frames when the time limit cuts the loop
                // short.
                if (ZoneSystem.instance.m_zones.TryGetValue(zone, out var status)) status.m_ttl = 0;
                else if (!materialised && ZoneSystem.instance.IsZoneGenerated(zone))
                {
                    double startWork = timer.Elapsed.TotalMilliseconds;
                    // PokeLocalZone is timed separately so its cost counts as native work, not as
                    // this service's time.
                    ZoneSystem.instance.PokeLocalZone(zone);
                    NativeMilliseconds += timer.Elapsed.TotalMilliseconds - startWork;
                    materialised = true;
                    // Server zone creation is deferred: after PokeLocalZone, m_zones still does not contain this zone
                    // and the serpent would be chased one sector per service tick. It is materialised exactly once.
                    residents.Add(zone);
                }
            }
            // The start point moves by one each frame, so zones late in the key order still get
            // served under the time limit.
            if (active.Length > 0) cursor = (cursor + 1) % active.Length;

            // A neighbouring record of a granted serpent is its world, and ownership is carried with it; an
            // unowned object there can be stripped by a nearby native relinquish long after the dragon has gone.
            retained.Clear(); terrainIds.Clear();
            foreach (var lease in leases.Values)
                if (lease.Granted)
                    foreach (var uid in lease.Records)
                    {
                        var zdo = ZDOMan.instance.GetZDO(uid);
                        if (zdo != null && zdo.IsValid())
                        {
                            // Ownership is taken only outside every player's active area, so
                            // objects a player is near keep their native owner.
                            if (zdo.GetOwner() != ZNet.GetUID() && !PlayerArea(zdo.GetPosition()))
                            {
                                // Only claims this world, so it never reaches a client that has the record. The dragon's
                                // own objects are owned through SetControl; a scenery record loses its form without this.
                                zdo.SetOwner(ZNet.GetUID());
                                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                            }
                            retained.Add(zdo);
                        }
                    }
            // Native terrain objects are separate from the area-effect records that trigger them. A granted serpent
            // requests its retained neighbouring zones so a failed edit is converged without running every tick.
            bool terrainWork = false;
            foreach (var zone in active)
                if (ZoneSystem.instance.IsZoneLoaded(zone))
                {
                    // At most one zone is scanned for ground edits per frame. Each zone is
                    // rescanned no sooner than every 5 seconds, and the scan's own cost is kept
                    // out of the time limit.
                    if (!terrainWork && timer.Elapsed.TotalMilliseconds - NativeMilliseconds < SoftBudgetMs &&
                        (!terrainAt.TryGetValue(zone, out var at) || Time.unscaledTime - at > 5))
                    {
                        terrainWork = true;
                        terrain.Clear();
                        double z0 = timer.Elapsed.TotalMilliseconds;
                        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), terrain, null);
                        NativeMilliseconds += timer.Elapsed.TotalMilliseconds - z0;
                        var found = new List<ZDO>();
                        foreach (var z in terrain)
                        {
                            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                            if (prefab && prefab.GetComponent<TerrainComp>()) found.Add(z);
                        }
                        terrainWitnesses[zone] = found; terrainAt[zone] = Time.unscaledTime;
                    }
                    // terrainIds stops an edit that appears in several witness lists from being
                    // added to `retained` twice.
                    if (terrainWitnesses.TryGetValue(zone, out var witnesses))
                        foreach (var edit in witnesses)
                            if (edit.IsValid() && terrainIds.Add(edit.m_uid)) retained.Add(edit);
                }
            // Convert records already created after a budgeted zone arrives without scanning a completely extant zone.
            for (int n = 0; n < retained.Count; n++)
            {
                // Starting at `cursor` and stopping after the first CreateObject creates at most
                // one object per frame, without always retrying the same stuck record first.
                var zdo = retained[(cursor + n) % retained.Count];
                if (ZoneSystem.instance.IsZoneLoaded(zdo.GetSector()) && !ZNetScene.instance.HaveInstance(zdo))
                {
                    double c0 = timer.Elapsed.TotalMilliseconds;
                    ZNetScene.instance.CreateObject(zdo);
                    NativeMilliseconds += timer.Elapsed.TotalMilliseconds - c0;
                    break;
                }
            }
            timer.Stop();
        }

        private static void KeepRequested(List<ZDO> currentNearObjects)
        {
            if (!Instance || !ZNet.instance || !ZNet.instance.IsServer()) return;
            // ZNet's native `destroyDistantObjects`/`isPrivate`/`SendObjects` prunes aggregate every connected
            // client's current request; neither it nor native relevance can create an independent per-client
            // reservation. An object is released only once no client, AwayWork snapshot or authored object requests it.
            foreach (var zdo in Instance.retained) if (zdo != null && zdo.IsValid()) currentNearObjects.Add(zdo);
            global::Fenvelor.Away.AwayWork.Instance?.Keep(currentNearObjects);
        }

        internal static bool Ungenerated(Vector2s zone)
        {
            return ZNet.instance && ZNet.instance.IsServer() && ZoneSystem.instance && !ZoneSystem.instance.IsZoneGenerated(zone);
        }

        internal static bool Ungenerated(Vector3 point) { return Ungenerated(ZoneSystem.GetZone(point)); }

        /// <summary>AwayWork/登録 use this same area test: a live player is a real observable, never an ambient fallback.</summary>
        internal static bool PlayerArea(Vector3 point)
        {
            // With no world, every point counts as a player area, so nothing is claimed or forced
            // to unload.
            if (!ZNet.instance || !ZoneSystem.instance) return true;
            if (Player.m_localPlayer && ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition())) return true;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && peer.m_characterID != ZDOID.None && ZNetScene.InActiveArea(point, peer.GetRefPos())) return true;
            return false;
        }
    private sealed class Lease
        {
            internal Guid Key;
            internal ZDOID Subject;
            internal float Touched;
            internal bool Retain;
            internal bool Granted;
            internal bool Free;
            internal readonly HashSet<Vector2s> Sectors = new HashSet<Vector2s>();
            internal readonly HashSet<ZDOID> Records = new HashSet<ZDOID>();
        }
    }
}
