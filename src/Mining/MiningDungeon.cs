/*
 * Reads a sunken crypt's zone live to tell whether it can be mined, and steers a worker between
 * the surface and the crypt's interior. Inspect walks the zone sector's ZDOs in one pass and sorts
 * each prefab through the cached Classify into a Report; Skipped and CryptLabel build on that
 * Report. Next drives movement: outside, it sends the worker to a spot in front of the outer
 * teleport, then to its foot, then jumps him to the inner landing. Inside, it hands off to Follow,
 * which asks MiningCrypt for corners and walks them with Advance. The report, class, gateway and
 * nav caches are static, are emptied together by Forget, and are each cleared wholesale when they
 * reach a fixed count.
 */
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    /// Live reads of the ZDOs in a sunken crypt, plus the way through its passages.
    internal static class MiningDungeon
    {
        /// Dungeon interiors sit above this height, so the height is the test.
        internal const float InteriorHeight = 3000f;

        /// Height above the passage floor a worker is steered at.
        internal const float HoverInside = 1f;
        /// <summary>
        /// Distance in front of the outer teleport, along its flattened forward, where a worker
        /// lines up before entering and returns to after leaving.
        /// </summary>
        internal const float Approach = 4f;
        /// <summary>
        /// Distance within which a staging point counts as reached. It is measured flat outside and
        /// in 3D at the inner exit.
        /// </summary>
        internal const float Near = 1.5f;
        /// <summary>
        /// A corner counts as passed only within this distance of its raised point, so corners are
        /// followed closely.
        /// </summary>
        internal const float CornerReach = 0.1f;
        /// <summary>
        /// Keyed doors outside the crypt count toward its gates only within this flat distance of
        /// the location proxy.
        /// </summary>
        internal const float GateReach = 24f;
        /// <summary>
        /// Reports and gateway lookups younger than this are reused instead of recomputed.
        /// </summary>
        internal const float ReportSeconds = 5f;
        /// <summary>
        /// A path older than this is recomputed even if it still works.
        /// </summary>
        internal const float PathSeconds = 5f;
        /// <summary>
        /// Minimum gap between route attempts, so a route that keeps failing is retried at most
        /// once a second.
        /// </summary>
        internal const float PathRetrySeconds = 1f;
        /// <summary>
        /// Escape is tried at most once in this span, unless the worker has moved more than half a
        /// unit since the last try.
        /// </summary>
        internal const float EscapeSeconds = 5f;

        /// When the worker first found no way forward; cleared once he has one again.
        internal const string BlockedKey = "fenvelor.mining.blocked.since";

        /// Locations whose prefab name starts with this hold ore.
        internal const string OreLocationPrefix = "SunkenCrypt";

        private const int Leaving = 2;

        /// <summary>
        /// Counts for one zone from a single Inspect pass. At is the unscaled time it was made,
        /// which the cache uses to judge its age.
        /// </summary>
        internal sealed class Report
        {
            internal Vector2s Zone;
            internal ZDOID Proxy;
            internal Vector3 Anchor;
            internal bool Located;
            internal float At;
            internal int Latent;
            internal int Piles;
            internal int Eggs;
            internal int Triggers;
            internal int Creatures;
            internal int Ore;
            internal int ClosedGates;
            internal int OpenGates;

            /// <summary>
            /// Ore and open gates do not count against clearing, and an unlocated crypt is never
            /// cleared.
            /// </summary>
            internal bool Cleared => Located && Latent == 0 && Piles == 0 && Eggs == 0
                && Triggers == 0 && Creatures == 0 && ClosedGates == 0;

            // Open for mining. When warded, entry itself is guarded, so only gates count.
            internal bool Open(bool warded) => warded ? Located && ClosedGates == 0 : Cleared;

            /// <summary>
            /// Gives the short reason for the warded case, which looks only at the entrance and
            /// gates, and the full list otherwise.
            /// </summary>
            internal string Blocker(bool warded)
            {
                if (warded)
                {
                    if (!Located)
                    {
                        return "entrance not found";
                    }
                    return ClosedGates > 0 ? "gate closed" : "open";
                }
                return Reason;
            }

            /// <summary>
            /// Lists the blockers in a fixed order. For example, 1 closed gate and 2 creatures give
            /// "gate closed, 2 creatures".
            /// </summary>
            internal string Reason
            {
                get
                {
                    if (!Located) return "entrance not found";
                    List<string> n = new List<string>();
                    if (ClosedGates > 0) n.Add("gate closed");
                    if (Creatures > 0) n.Add(Creatures + (Creatures == 1 ? " creature" : " creatures"));
                    if (Piles > 0) n.Add(Piles + (Piles == 1 ? " body pile" : " body piles"));
                    if (Latent > 0) n.Add(Latent + (Latent == 1 ? " unvisited spawner" : " unvisited spawners"));
                    if (Eggs > 0) n.Add(Eggs + (Eggs == 1 ? " egg" : " eggs"));
                    if (Triggers > 0) n.Add(Triggers + (Triggers == 1 ? " trap spawner" : " trap spawners"));
                    return n.Count == 0 ? "cleared" : string.Join(", ", n);
                }
            }
        }

        /// <summary>
        /// The classes Classify sorts prefabs into; None covers everything that is not counted.
        /// </summary>
        internal enum Encounter
        {
            None,
            Spawner,
            Pile,
            Egg,
            Trigger,
            Creature,
            Ore,
            Gate
        }

        /// <summary>
        /// Reports keyed by zone, dropped when the ZDOMan instance changes.
        /// </summary>
        private static readonly Dictionary<Vector2s, Report> reports = new Dictionary<Vector2s, Report>();
        /// <summary>
        /// Class of each prefab hash, reset when the ZNetScene instance changes.
        /// </summary>
        private static readonly Dictionary<int, Encounter> encounters = new Dictionary<int, Encounter>();
        /// <summary>
        /// Keyed by location prefab name rather than zone, so every crypt of one kind shares an
        /// answer. Unlike the other caches it has no size limit.
        /// </summary>
        private static readonly Dictionary<string, bool> skipped = new Dictionary<string, bool>();
        private static ZDOMan reportManager;
        private static ZNetScene encounterScene;

        /// A spawner held back by its global keys cannot fire, so its presence says nothing
        /// about what is inside.
        internal static bool Dormant(int prefab)
        {
            // Uses the scene Classify last captured, so it finds nothing until Classify has run.
            // Inspect classifies a prefab before asking about it.
            CreatureSpawner component = encounterScene ? encounterScene.GetPrefab(prefab)?.GetComponentInChildren<CreatureSpawner>(true) : null;
            if (component)
            {
                // With no ZoneSystem, every key reads as missing.
                return Dormant(component.m_requiredGlobalKey, component.m_blockingGlobalKey, key => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key));
            }
            return false;
        }

        internal static bool Dormant(string required, string blocking, System.Func<string, bool> haveKey)
        {
            // && binds tighter than ||. So: a required key that is set but absent, or a blocking
            // key that is set and present. For example, required "a" absent gives true; both keys
            // empty gives false.
            return !string.IsNullOrEmpty(required) && !haveKey(required) || !string.IsNullOrEmpty(blocking) && haveKey(blocking);
        }

        /// <summary>
        /// The outer and inner teleport positions. The landing points lie one unit forward and one
        /// unit down from each teleport, and OutForward is the outer teleport's facing flattened
        /// onto the ground.
        /// </summary>
        internal sealed class Gateway
        {
            internal Vector3 Outside;
            internal Vector3 Inside;
            internal Vector3 LandInside;
            internal Vector3 LandOutside;
            internal Vector3 OutForward;
        }

        private sealed class GatewayCache
        {
            internal Gateway Gateway;
            internal float At;
        }

        private static readonly Dictionary<Vector2s, GatewayCache> gateways = new Dictionary<Vector2s, GatewayCache>();

        /// <summary>
        /// Only the owner writes. The first blocked call stamps the time, later blocked calls keep
        /// it, and an unblocked call resets it to 0, so writes happen only on a change.
        /// </summary>
        internal static void Blocked(ZDO worker, bool blocked)
        {
            if (worker.GetOwner() != ZNet.GetUID()) return;
            long since = worker.GetLong(BlockedKey, 0L);
            if (blocked && since == 0L) worker.Set(BlockedKey, MiningNetwork.Now);
            else if (!blocked && since != 0L) worker.Set(BlockedKey, 0L);
        }

        /// <summary>
        /// Dropping the corners forces Follow to recompute. Within PathRetrySeconds of the last
        /// attempt, though, Follow returns false and holds the worker in place.
        /// </summary>
        internal static void Repath(ZDOID worker)
        {
            if (navs.TryGetValue(worker, out Nav nav)) nav.Corners = null;
        }

        internal static bool Interior(Vector3 point)
        {
            return point.y > InteriorHeight;
        }

        /// <summary>
        /// Both points are inside but in different zones, so the worker must leave one crypt to
        /// reach the other.
        /// </summary>
        internal static bool OtherCrypt(Vector3 a, Vector3 b)
        {
            return Interior(a) && Interior(b) && ZoneSystem.GetZone(a) != ZoneSystem.GetZone(b);
        }

        /// Straight distance on one level; across the entrance only the ground distance counts.
        internal static float Distance(Vector3 a, Vector3 b)
        {
            // For example, a point inside at y 3005 and one outside at y 30 are compared by their
            // x and z only.
            return Interior(a) == Interior(b) ? Vector3.Distance(a, b) : Utils.DistanceXZ(a, b);
        }

        /// <summary>
        /// The location prefix is matched case-sensitively.
        /// </summary>
        internal static bool HoldsOre(ZDO proxy)
        {
            return proxy is not null && ZoneSystem.instance && ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location, 0)) is { } location
                && location.m_prefabName is not null && location.m_prefabName.StartsWith(OreLocationPrefix, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// The order of checks matters. Renewable wins first, then no ore or finished work reads as
        /// done, then active mining. Only after those do blockers or the ore count show.
        /// </summary>
        internal static string CryptLabel(Report report, bool mining, bool finished = false, bool renewable = false)
        {
            if (report is null || !report.Located) return "Sunken crypt";
            if (renewable) return "Sunken crypt: mining done, ready to renew";
            if (report.Ore == 0 || finished && !mining) return "Sunken crypt: mining done";
            if (mining) return "Sunken crypt: being mined";
            // A closed gate alone is shown in place of the full list of blockers.
            if (!report.Cleared) return report.ClosedGates > 0 ? "Sunken crypt: gate closed" : "Sunken crypt: not cleared (" + report.Reason + ")";
            return "Sunken crypt: open, " + report.Ore + (report.Ore == 1 ? " ore pile" : " ore piles");
        }

        /// <summary>
        /// reportManager and encounterScene are kept; with the caches empty they only decide when
        /// the next reset happens.
        /// </summary>
        internal static void Forget()
        {
            skipped.Clear();
            reports.Clear();
            encounters.Clear();
            gateways.Clear();
            navs.Clear();
        }

        /// Counted live from the zone's objects and kept for a few seconds.
        internal static Report Inspect(Vector2s zone)
        {
            // A new ZDOMan means a new world, so old reports are dropped.
            if (!ReferenceEquals(reportManager, ZDOMan.instance))
            {
                reports.Clear();
                reportManager = ZDOMan.instance;
            }
            // A cached report is returned even if it was empty or unlocated.
            if (reports.TryGetValue(zone, out Report cached) && Time.unscaledTime - cached.At < ReportSeconds) return cached;
            if (reports.Count >= 256) reports.Clear();
            Report report = new Report { Zone = zone, At = Time.unscaledTime };
            // The report is stored before it is filled, so the early returns below still cache an
            // empty report for ReportSeconds.
            reports[zone] = report;
            if (ZDOMan.instance?.m_objectsBySector is null) return report;
            // Index 0 and indices past the array are treated as a zone with no objects.
            uint index = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (index == 0 || index >= ZDOMan.instance.m_objectsBySector.Length) return report;
            List<ZDO> sector = ZDOMan.instance.m_objectsBySector[index];
            if (sector is null) return report;
            GameObject proxyPrefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_locationProxyPrefab : null;
            // Falls back to the name "LocationProxy" when the proxy prefab is unavailable.
            int proxyHash = (proxyPrefab ? proxyPrefab.name : "LocationProxy").GetStableHashCode();
            List<KeyValuePair<Vector3, bool>> gates = new List<KeyValuePair<Vector3, bool>>();
            foreach (ZDO zdo in sector)
            {
                if (zdo is null || !zdo.IsValid()) continue;
                Vector3 position = zdo.GetPosition();
                int prefab = zdo.GetPrefab();
                // Outside ZDOs add only the proxy and keyed gates; everything else outside is
                // ignored.
                if (!Interior(position))
                {
                    // If a sector holds several proxies, the last one seen wins.
                    if (prefab == proxyHash) { report.Proxy = zdo.m_uid; report.Anchor = position; report.Located = true; }
                    else if (Classify(prefab) == Encounter.Gate) gates.Add(new KeyValuePair<Vector3, bool>(position, zdo.GetInt(ZDOVars.s_state, 0) != 0));
                    continue;
                }
                switch (Classify(prefab))
                {
                    case Encounter.Spawner:
                        // A spawner counts only if it has spawned nothing yet and its keys let it
                        // fire.
                        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None && !Dormant(prefab)) report.Latent++;
                        break;
                    case Encounter.Pile: report.Piles++; break;
                    case Encounter.Egg: report.Eggs++; break;
                    case Encounter.Trigger: report.Triggers++; break;
                    case Encounter.Creature:
                        // Tamed creatures do not block clearing.
                        if (!zdo.GetBool(ZDOVars.s_tamed, false)) report.Creatures++;
                        break;
                    case Encounter.Ore:
                        report.Ore++;
                        break;
                }
            }
            // Gates are collected first because the proxy may come after them in sector order, and
            // their distance is measured from its anchor.
            if (report.Located)
            {
                foreach (KeyValuePair<Vector3, bool> gate in gates)
                {
                    if (Utils.DistanceXZ(gate.Key, report.Anchor) > GateReach) continue;
                    if (gate.Value) report.OpenGates++;
                    else report.ClosedGates++;
                }
            }
            return report;
        }

        /// Hildir's crypts and any crypt holding a boss are left alone; the answer is kept
        /// per location.
        internal static bool Skipped(Vector2s zone)
        {
            // An unlocated crypt is never skipped, and that answer is not cached.
            Report header = Inspect(zone);
            if (!header.Located) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(header.Proxy);
            ZoneSystem.ZoneLocation location = zdo is not null && ZoneSystem.instance ? ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location, 0)) : null;
            string name = location?.m_prefabName ?? "";
            // An empty name bypasses the cache and is recomputed on every call.
            if (name.Length > 0 && skipped.TryGetValue(name, out bool known)) return known;
            // The prefix test ignores case. A boss found once marks every crypt with that location
            // name.
            bool skip = name.StartsWith("Hildir_", System.StringComparison.OrdinalIgnoreCase) || BossInside(zone);
            if (name.Length > 0) skipped[name] = skip;
            return skip;
        }

        /// <summary>
        /// Matches the text anywhere in the name, ignoring case, unlike the prefix test in Skipped.
        /// </summary>
        internal static bool Hildir(string prefab)
        {
            return !(prefab is null) && prefab.IndexOf("Hildir", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks at interior ZDOs only. A boss is a Character prefab flagged as boss or named with
        /// Hildir, or a spawner whose creature prefab is such a Character.
        /// </summary>
        private static bool BossInside(Vector2s zone)
        {
            if (ZDOMan.instance?.m_objectsBySector is null || !(ZNetScene.instance is { } scene) || !scene) return false;
            uint index = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (index == 0 || index >= ZDOMan.instance.m_objectsBySector.Length || ZDOMan.instance.m_objectsBySector[index] is null) return false;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsBySector[index])
            {
                if (zdo is null || !zdo.IsValid() || !Interior(zdo.GetPosition()) || scene.GetPrefab(zdo.GetPrefab()) is not { } prefab) continue;
                if (prefab.GetComponent<Character>() is { } creature && (creature.m_boss || Hildir(prefab.name))) return true;
                if (prefab.GetComponentInChildren<CreatureSpawner>(true) is { } spawner && spawner.m_creaturePrefab is { } boss && boss.GetComponent<Character>() is { } spawned && (spawned.m_boss || Hildir(boss.name))) return true;
            }
            return false;
        }

        /// <summary>
        /// The eligible set is read once per prefab, so later changes to MiningTargets.Eligible are
        /// not seen until the cache resets.
        /// </summary>
        internal static Encounter Classify(int prefab)
        {
            if (!ReferenceEquals(encounterScene, ZNetScene.instance))
            {
                encounters.Clear();
                encounterScene = ZNetScene.instance;
            }
            if (encounters.TryGetValue(prefab, out Encounter cached)) return cached;
            if (encounters.Count >= 4096) encounters.Clear();
            cached = Classify(encounterScene ? encounterScene.GetPrefab(prefab) : null, MiningTargets.Eligible());
            encounters[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// The order decides overlaps. A Character that also holds a spawner is a Creature, players
        /// are None, a door is a Gate only with a key item, and ore is matched by the prefab name's
        /// hash.
        /// </summary>
        internal static Encounter Classify(GameObject prefab, Dictionary<int, MiningState.Kind> eligible)
        {
            if (!prefab || prefab.GetComponent<Player>()) return Encounter.None;
            if (prefab.GetComponent<Character>()) return Encounter.Creature;
            if (prefab.GetComponentInChildren<CreatureSpawner>(true)) return Encounter.Spawner;
            if (prefab.GetComponentInChildren<SpawnArea>(true)) return Encounter.Pile;
            if (prefab.GetComponentInChildren<EggHatch>(true)) return Encounter.Egg;
            if (prefab.GetComponentInChildren<TriggerSpawner>(true)) return Encounter.Trigger;
            if (prefab.GetComponent<Door>() is { } door && door.m_keyItem) return Encounter.Gate;
            return eligible is null || !eligible.ContainsKey(prefab.name.GetStableHashCode()) ? Encounter.None : Encounter.Ore;
        }

        /// Zones near the anchor that hold an interior and an entrance within reach, nearest first.
        internal static List<Vector2s> Entrances(Vector3 anchor, float radius)
        {
            List<KeyValuePair<float, Vector2s>> found = new List<KeyValuePair<float, Vector2s>>();
            if (ZDOMan.instance?.m_objectsBySector is null || !ZoneSystem.instance) return new List<Vector2s>();
            GameObject proxyPrefab = ZoneSystem.instance.m_locationProxyPrefab;
            int proxyHash = (proxyPrefab ? proxyPrefab.name : "LocationProxy").GetStableHashCode();
            Vector2s center = ZoneSystem.GetZone(anchor);
            int ring = Mathf.CeilToInt(radius / 64f) + 1;
            for (int dx = -ring; dx <= ring; dx++)
            {
                for (int dy = -ring; dy <= ring; dy++)
                {
                    Vector2s zone = new Vector2s(center.x + dx, center.y + dy);
                    uint index = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
                    if (index == 0 || index >= ZDOMan.instance.m_objectsBySector.Length) continue;
                    List<ZDO> sector = ZDOMan.instance.m_objectsBySector[index];
                    if (sector is null) continue;
                    bool door = false;
                    float nearest = float.MaxValue;
                    foreach (ZDO zdo in sector)
                    {
                        if (zdo is null || !zdo.IsValid()) continue;
                        Vector3 position = zdo.GetPosition();
                        if (Interior(position)) { door = true; continue; }
                        if (zdo.GetPrefab() == proxyHash) nearest = Mathf.Min(nearest, Utils.DistanceXZ(position, anchor));
                    }
                    // nearest stays at MaxValue when the zone has no proxy, so such zones fail the
                    // radius test.
                    if (door && nearest <= radius) found.Add(new KeyValuePair<float, Vector2s>(nearest, zone));
                }
            }
            return found.OrderBy(f => f.Key).Select(f => f.Value).ToList();
        }

        /// <summary>
        /// A missing gateway is cached too, so a zone whose location is not loaded is looked up
        /// again only after ReportSeconds.
        /// </summary>
        internal static bool Entrance(Vector2s zone, out Gateway gateway)
        {
            if (gateways.TryGetValue(zone, out GatewayCache cache) && Time.unscaledTime - cache.At < ReportSeconds)
            {
                gateway = cache.Gateway;
                return gateway != null;
            }
            gateway = Gateways(Location.GetZoneLocation(zone));
            if (gateways.Count >= 256) gateways.Clear();
            gateways[zone] = new GatewayCache { Gateway = gateway, At = Time.unscaledTime };
            return gateway != null;
        }

        /// <summary>
        /// Takes the first teleport with a target point on each side of the interior height. Both
        /// are needed, or the result is null.
        /// </summary>
        internal static Gateway Gateways(Location location)
        {
            if (!location) return null;
            Teleport outside = null;
            Teleport inside = null;
            foreach (Teleport teleport in location.GetComponentsInChildren<Teleport>(true))
            {
                if (!teleport.m_targetPoint) continue;
                if (Interior(teleport.transform.position)) inside ??= teleport;
                else outside ??= teleport;
            }
            if (!outside || !inside) return null;
            return new Gateway
            {
                Outside = outside.transform.position,
                Inside = inside.transform.position,
                OutForward = Flat(outside.transform.forward),
                LandInside = inside.transform.position + inside.transform.forward - inside.transform.up,
                LandOutside = outside.transform.position + outside.transform.forward - outside.transform.up
            };
        }

        /// <summary>
        /// A forward pointing straight up or down falls back to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Per-worker steering state. Stage 0 heads to the spot before the entrance, 1 heads to the
        /// teleport's foot, and 2 walks back out to that spot after leaving.
        /// </summary>
        private sealed class Nav
        {
            internal List<Vector3> Corners;
            internal int Index;
            internal float ComputedAt = float.NegativeInfinity;
            internal int Stage;
            internal Vector3 Target;
            internal Vector3 Approach;
            internal float EscapedAt = float.NegativeInfinity;
            internal Vector3 EscapedFrom;
            internal string Problem;
        }

        private static readonly Dictionary<ZDOID, Nav> navs = new Dictionary<ZDOID, Nav>();

        /// <summary>
        /// Reaching 512 entries clears every worker's progress, not only the oldest.
        /// </summary>
        private static Nav NavOf(ZDOID id)
        {
            if (!navs.TryGetValue(id, out Nav nav))
            {
                if (navs.Count >= 512) navs.Clear();
                nav = new Nav();
                navs[id] = nav;
            }
            return nav;
        }

        internal static string Problem(ZDOID id)
        {
            return navs.TryGetValue(id, out Nav nav) ? nav.Problem : null;
        }

        /// The next spot to walk toward. Between outside and inside the way goes through the
        /// entrance; inside, a path through the crypt's passages is read and followed.
        internal static bool Next(ZDOID id, Vector3 from, Vector3 target, out Vector3 waypoint, out bool jump, ZDOID except = default)
        {
            waypoint = target;
            jump = false;
            bool fromInterior = Interior(from);
            bool toInterior = Interior(target);
            // Set when the worker is inside and must first leave, either for the surface or for
            // another crypt.
            bool other = fromInterior && (!toInterior || OtherCrypt(from, target));
            Nav nav = NavOf(id);
            // After a jump out, the worker first walks back to the approach spot, and only then is
            // steered normally.
            if (!fromInterior && nav.Stage == 2)
            {
                if (Utils.DistanceXZ(from, nav.Approach) < Near) nav.Stage = 0;
                else { waypoint = nav.Approach; return true; }
            }
            bool level = fromInterior == toInterior;
            // When both points are outside, the target is walked to directly and any stage is
            // reset.
            if (level && !other)
            {
                if (!fromInterior)
                {
                    nav.Stage = 0;
                    nav.Problem = null;
                    return true;
                }
                // Inside and already within 0.1 of a clear target, so no path is needed.
                if ((from - target).sqrMagnitude < 0.01f && MiningCryptMotion.Clear(from, target)) return true;
            }
            // The gateway belongs to the zone of whichever end is inside.
            if (!Entrance(ZoneSystem.GetZone(fromInterior ? from : target), out Gateway gateway))
            {
                nav.Problem = "Dungeon entrance not loaded";
                return false;
            }
            Vector3 travel = Vector3.up * HoverInside;
            if (!fromInterior)
            {
                Vector3 beside = gateway.Outside + gateway.OutForward * Approach + travel;
                Vector3 foot = gateway.Outside + travel;
                // Stage 0 lines the worker up in front of the teleport before letting him close in
                // on its foot.
                if (nav.Stage < 1)
                {
                    if (Utils.DistanceXZ(from, beside) < Near) nav.Stage = 1;
                    else { waypoint = beside; nav.Problem = null; return true; }
                }
                // At the foot, he jumps to the inner landing. The stage resets and the corners are
                // cleared so a fresh path starts inside.
                if (Utils.DistanceXZ(from, foot) < Near)
                {
                    jump = true;
                    waypoint = gateway.LandInside + travel;
                    nav.Stage = 0;
                    nav.Corners = null;
                    return true;
                }
                waypoint = foot;
                return true;
            }
            // The inner landing serves both as the exit point and as the landing passed on for
            // routing.
            Vector3 exit = gateway.LandInside + travel;
            if (other)
            {
                // Both points here are inside, so full 3D distance is used.
                if (Vector3.Distance(from, exit) < Near && MiningCryptMotion.Clear(from, exit))
                {
                    jump = true;
                    waypoint = gateway.LandOutside + travel;
                    nav.Corners = null;
                    nav.Stage = 2;
                    nav.Approach = gateway.Outside + gateway.OutForward * Approach + travel;
                    return true;
                }
                // Until he reaches the exit, a worker leaving is routed to it rather than to his
                // real target.
                target = exit;
            }
            return Follow(nav, from, target, exit, except, out waypoint);
        }

        /// <summary>
        /// Routes are built in floor coordinates, with HoverInside taken off and added back by
        /// Advance. A route is recomputed when the target moves, when it is older than PathSeconds,
        /// or when it is missing.
        /// </summary>
        private static bool Follow(Nav nav, Vector3 from, Vector3 target, Vector3 landing, ZDOID except, out Vector3 waypoint)
        {
            float now = Time.unscaledTime;
            // The target counts as moved only when it has shifted by more than one unit.
            bool changed = (target - nav.Target).sqrMagnitude > 1f;
            if (nav.Corners is null || changed || now - nav.ComputedAt > PathSeconds)
            {
                if (changed) nav.Corners = null;
                if (now - nav.ComputedAt >= PathRetrySeconds)
                {
                    nav.ComputedAt = now;
                    nav.Target = target;
                    List<Vector3> corners = new List<Vector3>();
                    Vector3 floor = Vector3.up * HoverInside;
                    bool found = MiningCrypt.Route(from - floor, target - floor, landing - floor, corners, except);
                    // When no direct route exists, a route to a via point is tried, with the
                    // target appended as the last corner.
                    if (!found && MiningCrypt.Via(except, target, out Vector3 via) && MiningCrypt.Route(from - floor, via - floor, landing - floor, corners, except))
                    {
                        corners.Add(target - floor);
                        found = true;
                    }
                    if (found)
                    {
                        // A route is kept only if the first corner Advance would pick is reachable
                        // in a straight clear line.
                        int first = 0;
                        found = MiningCryptMotion.Clear(from, Advance(corners, ref first, from, target));
                    }
                    // Escape is tried again only after EscapeSeconds, or sooner if the worker has
                    // moved since the last try.
                    if (!found && (now - nav.EscapedAt >= EscapeSeconds || (from - nav.EscapedFrom).sqrMagnitude > 0.25f))
                    {
                        nav.EscapedAt = now;
                        nav.EscapedFrom = from;
                        found = MiningCrypt.Escape(from, target - floor, landing - floor, corners, except);
                    }
                    if (found)
                    {
                        nav.Corners = corners;
                        nav.Index = 0;
                        nav.Problem = null;
                    }
                    else
                    {
                        nav.Corners = null;
                        nav.Problem = "No open way inside the dungeon";
                    }
                }
                // Within the retry gap with no corners, the worker holds his position.
                if (nav.Corners is null) { waypoint = from; return false; }
            }
            waypoint = Advance(nav.Corners, ref nav.Index, from, target);
            // Each step is checked again, so a blocked passage drops the path and a recompute
            // follows.
            if (!MiningCryptMotion.Clear(from, waypoint))
            {
                nav.Corners = null;
                nav.Problem = "Crypt passage blocked";
                waypoint = from;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips corners already reached and returns the next one raised by HoverInside, or the
        /// target once all are passed. For example, with index 0 and the worker within 0.1 of the
        /// first raised corner, index becomes 1 and the second corner is returned.
        /// </summary>
        internal static Vector3 Advance(List<Vector3> corners, ref int index, Vector3 from, Vector3 target)
        {
            while (index < corners.Count && Vector3.Distance(from, corners[index] + Vector3.up * HoverInside) < CornerReach) index++;
            return index < corners.Count ? corners[index] + Vector3.up * HoverInside : target;
        }

        /// Outside points are held within the area; inside points are left as they are.
        internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius)
        {
            // Only surface points are held within the radius; interior coordinates sit far above
            // and are not clamped.
            return Interior(point) ? point : FarmSpiritTravel.Clamp(point, anchor, radius);
        }
    }
}
