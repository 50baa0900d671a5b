/*
 * Holds dungeons on the server by zone. Hold finds the dungeon, takes a SerpentActivity lease
 * keyed by LeaseKey and records a Held entry; callers must repeat it within TouchSeconds or Update
 * settles the lease and drops the entry. Once the zone is loaded, List gathers the dungeon's
 * objects and queues those without an instance, proxy first and generator second, and Update
 * creates them under one per-frame time budget. Objects also join a hold through Attach and the
 * AddInstance postfix Adopt, and Keep hands the tracked live objects to a caller's list. Ready and
 * Describe read the same progress: scan, lease, creation queue, then rooms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Away
{
    // Keeps a dungeon loaded on the server while nobody is near it, creating
    // its objects a few milliseconds per frame until its rooms exist.
    internal sealed class DungeonHold : MonoBehaviour
    {
        /// <summary>
        /// Seconds a hold survives without a Hold call before Update releases it.
        /// </summary>
        internal const float TouchSeconds = 5f;
        /// <summary>
        /// Milliseconds of object creation allowed per frame, shared by all held zones together.
        /// </summary>
        internal const double CreateBudgetMs = 3d;

        /// <summary>
        /// Set in Awake and read by the static Adopt postfix; OnDestroy clears it only when it
        /// still points to the same instance.
        /// </summary>
        internal static DungeonHold Instance;

        private Harmony harmony;
        private ZNet world;
        private ZNetScene scene;
        /// <summary>
        /// Cached stable hash of the location proxy prefab name; 0 means not yet computed, and
        /// Update resets it when the session changes.
        /// </summary>
        private static int proxyHash;

        /// <summary>
        /// One entry per held zone, keyed by zone coordinates.
        /// </summary>
        private readonly Dictionary<Vector2s, Held> held = new Dictionary<Vector2s, Held>();
        /// <summary>
        /// Reused buffer for the zone scan in List, cleared before each use.
        /// </summary>
        private readonly List<ZDO> scratch = new List<ZDO>();
        private readonly Stopwatch budget = new Stopwatch();

        public DungeonHold()
        {
        }

        private void Awake()
        {
            Instance = this;
            harmony = new Harmony("com.calnotro.fenvelor.dungeonhold");
            // Postfix on ZNetScene.AddInstance, so objects instantiated later inside a held
            // dungeon still join its hold.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "AddInstance"), null, new HarmonyMethod(typeof(DungeonHold), "Adopt"));
        }

        private void OnDestroy()
        {
            // Every lease is settled before the entries are dropped, so none stays acquired after
            // this component is gone.
            harmony?.UnpatchSelf();
            Clear();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Clear()
        {
            foreach (Held h in held.Values)
            {
                SerpentActivity.Instance?.Settle(h.Key);
            }
            held.Clear();
        }

        /// <summary>
        /// Deterministic, so the same zone always maps to the same lease. It keeps the first 16 of
        /// the 32 SHA-256 bytes. For zone (3,-2) the hashed text is
        /// "Fenvelor.DungeonHold.v1:3:-2".
        /// </summary>
        internal static Guid LeaseKey(Vector2s zone)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.DungeonHold.v1:" + zone.x.ToString() + ":" + zone.y.ToString()));
                return new Guid(hash.Take(16).ToArray());
            }
        }

        private static int ProxyHash
        {
            get
            {
                if (proxyHash == 0)
                {
                    // Falls back to the name "LocationProxy" when the zone system or its proxy
                    // prefab is not available.
                    string name = ZoneSystem.instance && ZoneSystem.instance.m_locationProxyPrefab
                        ? ZoneSystem.instance.m_locationProxyPrefab.name
                        : "LocationProxy";
                    proxyHash = name.GetStableHashCode();
                }
                return proxyHash;
            }
        }

        internal int Count
        {
            get { return held.Count; }
        }

        internal bool Holding(Vector2s zone)
        {
            return held.ContainsKey(zone);
        }

        /// <summary>
        /// Returns false when not running as a server or when MiningDungeon.Inspect locates no
        /// dungeon in the zone; otherwise creates the entry on the first call, refreshes Touched
        /// and the lease on every call, and reports whether the dungeon is fully loaded.
        /// </summary>
        internal bool Hold(Vector2s zone)
        {
            if (!world || !world.IsServer() || !SerpentActivity.Instance || !ZoneSystem.instance)
            {
                return false;
            }
            float now = Time.unscaledTime;
            Held h;
            if (!held.TryGetValue(zone, out h))
            {
                MiningDungeon.Report report = MiningDungeon.Inspect(zone);
                if (!report.Located)
                {
                    return false;
                }
                h = new Held
                {
                    Zone = zone,
                    Key = LeaseKey(zone),
                    Subject = report.Proxy,
                    Anchor = report.Anchor,
                    Started = now
                };
                held[zone] = h;
                Jotunn.Logger.LogInfo("Fenvelor dungeon hold: loading the dungeon at " + h.Anchor.ToString("0") + " (zone " + zone.x.ToString() + "," + zone.y.ToString() + ") on the server.");
            }
            h.Touched = now;
            // The lease covers just this one zone, with no extra objects.
            SerpentActivity.Instance.Acquire(h.Key, h.Subject, h.Anchor, Array.Empty<ZDO>(), false, new Vector2s[] { zone }, false);
            return Ready(h);
        }

        internal bool Ready(Vector2s zone)
        {
            Held h;
            return held.TryGetValue(zone, out h) && Ready(h);
        }

        private bool Ready(Held h)
        {
            // Not ready while the zone scan has not run, objects remain queued or the lease is not
            // ready; after that at least one room must exist.
            if (h.Listing || h.Next < h.Pending.Count || !SerpentActivity.Instance.Ready(h.Key))
            {
                return false;
            }
            return Rooms(h) > 0;
        }

        private int Rooms(Held h)
        {
            // Counts Room components under the generator's live instance, inactive ones included;
            // 0 when no generator was found or it has no instance.
            ZNetView view = h.Generator != null && h.Generator.IsValid() ? scene.FindInstance(h.Generator) : null;
            if (!view)
            {
                return 0;
            }
            return view.GetComponentsInChildren<Room>(true).Length;
        }

        internal void Attach(Vector2s zone, ZDO z)
        {
            Held h;
            // Listed deduplicates by id, so attaching the same object twice adds it once.
            if (z != null && z.IsValid() && held.TryGetValue(zone, out h) && h.Listed.Add(z.m_uid))
            {
                h.Objects.Add(z);
            }
        }

        /// <summary>
        /// Checks in the same order as Ready, so the text names the first stage still blocking.
        /// </summary>
        internal string Describe(Vector2s zone)
        {
            Held h;
            if (!held.TryGetValue(zone, out h))
            {
                return "not held";
            }
            if (h.Listing)
            {
                return "waiting for the zone";
            }
            if (!SerpentActivity.Instance.Ready(h.Key))
            {
                return "ground: " + SerpentActivity.Instance.Blocker(h.Key);
            }
            if (h.Next < h.Pending.Count)
            {
                return "creating " + h.Next.ToString() + " of " + h.Pending.Count.ToString();
            }
            int rooms = Rooms(h);
            if (rooms <= 0)
            {
                return "waiting for the rooms";
            }
            return "loaded, " + rooms.ToString() + " rooms, " + h.Objects.Count.ToString() + " objects";
        }

        private void Update()
        {
            // A new ZNet or ZNetScene means a different session: old leases are settled and the
            // proxy hash is recomputed.
            if (world != ZNet.instance || scene != ZNetScene.instance)
            {
                Clear();
                world = ZNet.instance;
                scene = ZNetScene.instance;
                proxyHash = 0;
            }
            if (!world || !world.IsServer() || held.Count == 0 || !scene || !ZoneSystem.instance || ZDOMan.instance == null || !SerpentActivity.Instance)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Copied to an array because entries are removed from the dictionary inside the loop.
            Held[] stale = held.Values.Where(x => now - x.Touched > TouchSeconds).ToArray();
            foreach (Held h in stale)
            {
                SerpentActivity.Instance.Settle(h.Key);
                held.Remove(h.Zone);
                Jotunn.Logger.LogInfo("Fenvelor dungeon hold: released the dungeon at " + h.Anchor.ToString("0") + ".");
            }
            // One budget for all holds this frame; if the first zone spends 3 ms creating objects,
            // the method returns before visiting the remaining zones until the next frame.
            budget.Restart();
            foreach (Held h in held.Values)
            {
                // Renews each visited lease every frame while the hold lives.
                SerpentActivity.Instance.Acquire(h.Key, h.Subject, h.Anchor, Array.Empty<ZDO>(), false, new Vector2s[] { h.Zone }, false);
                if (h.Listing)
                {
                    // The scan waits until the zone is loaded so its objects can be found.
                    if (ZoneSystem.instance.IsZoneLoaded(h.Zone))
                    {
                        List(h);
                    }
                    continue;
                }
                while (h.Next < h.Pending.Count && budget.Elapsed.TotalMilliseconds < CreateBudgetMs)
                {
                    // Next advances even when the object is skipped or fails, so one bad entry
                    // cannot stall the queue.
                    ZDO zdo = h.Pending[h.Next++];
                    if (zdo != null && zdo.IsValid() && !scene.HaveInstance(zdo))
                    {
                        // Takes ownership before the instance is created.
                        Claim(zdo);
                        try
                        {
                            scene.CreateObject(zdo);
                        }
                        catch (Exception e)
                        {
                            Jotunn.Logger.LogWarning("Fenvelor dungeon hold: could not load an object (prefab " + zdo.GetPrefab().ToString() + "): " + e.Message);
                        }
                    }
                }
                if (budget.Elapsed.TotalMilliseconds >= CreateBudgetMs)
                {
                    return;
                }
            }
        }

        private void List(Held h)
        {
            // Cleared first so the scan runs only once per hold.
            h.Listing = false;
            scratch.Clear();
            ZDOMan.instance.FindSectorObjects(h.Zone, new SimulationDistance(0, 0, false), scratch, null);
            foreach (ZDO zdo in scratch)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                Vector3 position = zdo.GetPosition();
                // An object belongs when it lies in the dungeon interior, is the location proxy,
                // or is a keyed door within 24 units of the anchor on the XZ plane.
                bool belongs = MiningDungeon.Interior(position)
                    || zdo.GetPrefab() == ProxyHash
                    || (Utils.DistanceXZ(position, h.Anchor) <= 24f && Gate(zdo.GetPrefab()));
                if (belongs && h.Listed.Add(zdo.m_uid))
                {
                    h.Objects.Add(zdo);
                    // Objects that already have an instance are tracked but not queued.
                    if (!scene.HaveInstance(zdo))
                    {
                        h.Pending.Add(zdo);
                    }
                    // Keeps the last object whose prefab has a DungeonGenerator as the one Rooms
                    // inspects.
                    if (Order(zdo) == 1)
                    {
                        h.Generator = zdo;
                    }
                }
            }
            // Creation order: the proxy (0) first, the generator (1) next, everything else (2)
            // last.
            h.Pending.Sort((a, b) => Order(a).CompareTo(Order(b)));
        }

        /// <summary>
        /// Returns 0 for the proxy, 1 for prefabs with a DungeonGenerator, and 2 for all others,
        /// including prefabs the scene does not know.
        /// </summary>
        private int Order(ZDO z)
        {
            if (z.GetPrefab() == ProxyHash)
            {
                return 0;
            }
            GameObject prefab = scene.GetPrefab(z.GetPrefab());
            if (!prefab || !prefab.GetComponent<DungeonGenerator>())
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// True only for prefabs whose Door component requires a key item.
        /// </summary>
        private bool Gate(int prefab)
        {
            GameObject go = scene.GetPrefab(prefab);
            Door door = go ? go.GetComponent<Door>() : null;
            return door && door.m_keyItem;
        }

        private static void Claim(ZDO z)
        {
            // Leaves ownership alone when this peer already owns the object or
            // SerpentActivity.PlayerArea reports its position.
            if (z.GetOwner() != ZNet.GetUID() && !SerpentActivity.PlayerArea(z.GetPosition()))
            {
                z.SetOwner(ZNet.GetUID());
            }
        }

        /// <summary>
        /// Harmony binds the zdo argument by name. Objects are taken only on a server, only inside
        /// the dungeon interior, and only when the zone computed from their position is held.
        /// </summary>
        private static void Adopt(ZDO zdo)
        {
            DungeonHold self = Instance;
            if (!self || self.held.Count == 0 || zdo == null || !self.world || !self.world.IsServer())
            {
                return;
            }
            Vector3 position = zdo.GetPosition();
            if (!MiningDungeon.Interior(position))
            {
                return;
            }
            Held h;
            if (self.held.TryGetValue(ZoneSystem.GetZone(position), out h) && h.Listed.Add(zdo.m_uid))
            {
                h.Objects.Add(zdo);
            }
        }

        /// <summary>
        /// Appends every valid tracked object of held zones that are present in the zone system's
        /// zone table to near; invalid ones are pruned instead.
        /// </summary>
        internal void Keep(List<ZDO> near)
        {
            Dictionary<Vector2s, ZoneSystem.ZoneData> zones = ZoneSystem.instance?.m_zones;
            if (zones == null)
            {
                return;
            }
            foreach (Held h in held.Values)
            {
                if (!zones.ContainsKey(h.Zone))
                {
                    continue;
                }
                // Iterates backwards so RemoveAt does not skip the following element.
                for (int i = h.Objects.Count - 1; i >= 0; i--)
                {
                    ZDO zdo = h.Objects[i];
                    if (zdo == null || !zdo.IsValid())
                    {
                        h.Objects.RemoveAt(i);
                        if (zdo != null)
                        {
                            // Also forgets the id so the object can be tracked again later.
                            h.Listed.Remove(zdo.m_uid);
                        }
                    }
                    else
                    {
                        near.Add(zdo);
                    }
                }
            }
        }

        /// <summary>
        /// Per-zone progress of a hold: created by Hold, filled by List, Attach and Adopt, and
        /// worked through by Update.
        /// </summary>
        private sealed class Held
        {
            internal Vector2s Zone;
            internal Guid Key;
            internal ZDOID Subject;
            internal Vector3 Anchor;
            internal ZDO Generator;
            internal float Touched;
            internal float Started;
            /// <summary>
            /// Index of the next Pending object Update will create.
            /// </summary>
            internal int Next;
            internal readonly List<ZDO> Objects = new List<ZDO>();
            /// <summary>
            /// Ids already in Objects, keeping that list free of duplicates.
            /// </summary>
            internal readonly HashSet<ZDOID> Listed = new HashSet<ZDOID>();
            /// <summary>
            /// Objects found without an instance, waiting to be created in Order.
            /// </summary>
            internal readonly List<ZDO> Pending = new List<ZDO>();
            /// <summary>
            /// True until List has scanned the zone.
            /// </summary>
            internal bool Listing = true;
        }
    }
}
