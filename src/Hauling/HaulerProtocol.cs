/*
 * Works out where a hauling post reaches. HaulerRange grows a tree from the post's anchor through
 * relay objects, adding each relay within 200 units of a node already in the tree. It answers
 * containment, clamping and waypoint-route queries, and caches both the graphs and the per-sector
 * object scans for about a second. HaulerRecord handles the persistent per-slot record ZDOs. Each
 * holds a serialized HaulerState, is found near the post's position by a slot token, and is linked
 * to its worker spirit through a Target connection. The server creates any missing records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;

namespace Fenvelor.Hauling
{
    internal static class HaulerRange
    {
        /// <summary>
        /// The limit counts the anchor node, so a graph holds at most 127 relays.
        /// </summary>
        internal const int MaxNodes = 128;

        private static float sectorsUntil;
        /// <summary>
        /// Remembers which ZDOMan the caches were built against; when ZDOMan.instance changes, Get
        /// clears everything so no ZDO from an earlier instance is reused.
        /// </summary>
        private static ZDOMan manager;
        /// <summary>
        /// Keyed by the post identity Guid, so posts never share a cached graph.
        /// </summary>
        private static readonly Dictionary<Guid, Graph> graphs = new Dictionary<Guid, Graph>();
        /// <summary>
        /// Each entry keeps only relay and post ZDOs from one sector, filled lazily by Nearby and
        /// wiped once sectorsUntil passes.
        /// </summary>
        private static readonly Dictionary<uint, List<ZDO>> sectors = new Dictionary<uint, List<ZDO>>();

        internal static void Clear()
        {
            graphs.Clear();
            sectors.Clear();
            sectorsUntil = 0f;
            manager = ZDOMan.instance;
        }

        internal static HaulerRange.Graph Get(HaulerState s)
        {
            if (manager != ZDOMan.instance)
                Clear();
            Graph graph;
            // A cached graph is reused only while under a second old and while all its relay ZDOs
            // are unchanged.
            if (graphs.TryGetValue(s.Post, out graph) && UnityEngine.Time.unscaledTime < graph.Until && graph.StillValid())
                return graph;
            if (graphs.Count >= 256)
                graphs.Clear();
            graph = Build(s.Anchor, Nearby);
            graph.Until = UnityEngine.Time.unscaledTime + 1f;
            graphs[s.Post] = graph;
            return graph;
        }

        /// <summary>
        /// Breadth-first growth that uses the node list itself as the queue. Each node scans its
        /// surroundings and appends unseen relays within 200 units, recording the scanning node as
        /// Parent. Example: anchor at 0 and a relay A at 150 gives A index 1, parent 0. A relay B
        /// at 300 from the anchor but 150 from A is found when index 1 is scanned, and gets parent
        /// 1.
        /// </summary>
        internal static Graph Build(UnityEngine.Vector3 anchor, Func<UnityEngine.Vector3, IEnumerable<ZDO>> nearby)
        {
            Graph graph = new Graph();
            graph.Nodes.Add(new Node { Position = anchor });
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            int relay = "Fenvelor_HaulerRelay".GetStableHashCode();
            for (int index = 0; index < graph.Nodes.Count && graph.Nodes.Count < MaxNodes; index++)
            {
                UnityEngine.Vector3 origin = graph.Nodes[index].Position;
                // Sorting by the uid string fixes the order of discovery, so the same objects
                // always give the same node indices and parents.
                foreach (ZDO zdo in nearby(origin).Where(z => z != null).OrderBy(z => z.m_uid.ToString(), StringComparer.Ordinal))
                {
                    if (graph.Nodes.Count >= MaxNodes)
                        break;
                    if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == relay && !seen.Contains(zdo.m_uid) && HaulerState.Within(origin, zdo.GetPosition(), 200f))
                    {
                        // Tracking seen uids keeps a relay from being added twice when several
                        // nodes are within 200 units of it.
                        seen.Add(zdo.m_uid);
                        graph.Nodes.Add(new Node { Zdo = zdo, Position = zdo.GetPosition(), Parent = index });
                    }
                }
            }
            return graph;
        }

        /// <summary>
        /// Yields relay and post ZDOs from every zone touched by a square extending 200 units
        /// either side of center on x and z. Because it is an iterator, the cache check runs only
        /// when enumeration starts.
        /// </summary>
        internal static IEnumerable<ZDO> Nearby(UnityEngine.Vector3 center)
        {
            if (ZDOMan.instance?.m_objectsBySector == null)
                yield break;
            if (UnityEngine.Time.unscaledTime >= sectorsUntil)
            {
                sectors.Clear();
                sectorsUntil = UnityEngine.Time.unscaledTime + 1f;
            }
            UnityEngine.Vector3 extent = new UnityEngine.Vector3(200f, 0f, 200f);
            Vector2s min = ZoneSystem.GetZone(center - extent);
            Vector2s max = ZoneSystem.GetZone(center + extent);
            int relay = "Fenvelor_HaulerRelay".GetStableHashCode();
            int post = "Fenvelor_HaulerPost".GetStableHashCode();
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                    // Skips sector 0 and any index past the end of m_objectsBySector, so the array
                    // lookup below stays in range.
                    if (sector == 0u || sector >= ZDOMan.instance.m_objectsBySector.Length)
                        continue;
                    List<ZDO> cached;
                    if (!sectors.TryGetValue(sector, out cached))
                    {
                        List<ZDO> objects = ZDOMan.instance.m_objectsBySector[sector];
                        cached = new List<ZDO>();
                        if (objects != null)
                        {
                            foreach (ZDO zdo in objects)
                            {
                                if (zdo != null && (zdo.GetPrefab() == relay || zdo.GetPrefab() == post))
                                    cached.Add(zdo);
                            }
                        }
                        sectors[sector] = cached;
                    }
                    foreach (ZDO zdo in cached)
                    {
                        // The sector cache can be up to a second old, so a ZDO is yielded only if
                        // ZDOMan still maps its uid to that same object.
                        if (ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                            yield return zdo;
                    }
                }
            }
        }

        internal static bool Contains(HaulerState s, UnityEngine.Vector3 point)
        {
            return Get(s).Contains(point);
        }

        /// <summary>
        /// Returns the index of the route point within 0.01 units of leg, so a worker can pick up a
        /// saved route partway. Index 0 is never matched, so 0 means starting over. It also means
        /// no route, no match, or a leg that fails the FarmCensus.Point check.
        /// </summary>
        internal static int Resume(IList<UnityEngine.Vector3> route, UnityEngine.Vector3 leg)
        {
            if (route == null || !FarmCensus.Point(leg).IsValid)
                return 0;
            for (int index = 1; index < route.Count; index++)
            {
                if ((route[index] - leg).sqrMagnitude < 0.0001f)
                    return index;
            }
            return 0;
        }

        internal sealed class Node
        {
            internal ZDO Zdo;
            internal UnityEngine.Vector3 Position;
            /// <summary>
            /// A relay covers 200 units, while the anchor node, which has no ZDO, covers 30.
            /// </summary>
            internal float Reach { get { return Zdo != null ? 200f : 30f; } }
            /// <summary>
            /// -1 marks the anchor as the root; each relay stores the index of the node that found
            /// it.
            /// </summary>
            internal int Parent = -1;
        }

        internal sealed class Graph
        {
            /// <summary>
            /// Unscaled time after which Get rebuilds this graph.
            /// </summary>
            internal float Until;

            /// <summary>
            /// Compares tree shape index by index: the node counts must match, and each node must
            /// have the same parent and exactly the same position.
            /// </summary>
            internal bool SameConnections(Graph other)
            {
                if (other == null || Nodes.Count != other.Nodes.Count)
                    return false;
                return Nodes.Select((n, i) => n.Parent == other.Nodes[i].Parent && n.Position == other.Nodes[i].Position).All(same => same);
            }

            /// <summary>
            /// A point is inside when it passes the FarmCensus.Point check and lies within the
            /// Reach of at least one node.
            /// </summary>
            internal bool Contains(UnityEngine.Vector3 point)
            {
                if (!FarmCensus.Point(point).IsValid)
                    return false;
                foreach (Node node in Nodes)
                {
                    if (HaulerState.Within(node.Position, point, node.Reach))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Points already inside are returned unchanged. Otherwise each node's
            /// HaulerSpirit.Clamp result is tried and the one closest to the original point is
            /// kept.
            /// </summary>
            internal UnityEngine.Vector3 Clamp(UnityEngine.Vector3 point)
            {
                if (Contains(point) || Nodes.Count == 0)
                    return point;
                UnityEngine.Vector3 best = Nodes[0].Position;
                float bestDistance = float.MaxValue;
                foreach (Node node in Nodes)
                {
                    UnityEngine.Vector3 clamped = HaulerSpirit.Clamp(point, node.Position, node.Reach);
                    float distance = (clamped - point).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        best = clamped;
                        bestDistance = distance;
                    }
                }
                return best;
            }

            /// <summary>
            /// Draws a boundary for the anchor, for leaf relays with no children, and for any relay
            /// with a chest in reach. Interior relays with no chests stay hidden.
            /// </summary>
            internal bool ShowBoundary(int index, IEnumerable<UnityEngine.Vector3> chests)
            {
                return index == 0
                    || !Nodes.Any(n => n.Parent == index)
                    || chests.Any(p => HaulerState.Within(Nodes[index].Position, p, Nodes[index].Reach));
            }

            /// <summary>
            /// Route waypoints between nodes sit 3 units above the node.
            /// </summary>
            internal static UnityEngine.Vector3 Highway(Node node)
            {
                return node.Position + UnityEngine.Vector3.up * 3f;
            }

            /// <summary>
            /// Picks the closest node whose Reach covers the point, or -1 if none does.
            /// </summary>
            private int Nearest(UnityEngine.Vector3 point)
            {
                int nearest = -1;
                float nearestDistance = float.MaxValue;
                for (int index = 0; index < Nodes.Count; index++)
                {
                    float distance = (Nodes[index].Position - point).sqrMagnitude;
                    if (HaulerState.Within(Nodes[index].Position, point, Nodes[index].Reach) && distance < nearestDistance)
                    {
                        nearest = index;
                        nearestDistance = distance;
                    }
                }
                return nearest;
            }

            /// <summary>
            /// Returns an empty list when either end is outside the graph. When both ends share a
            /// nearest node, the route is just [to]. Otherwise a breadth-first search runs over
            /// parent and child links, and the node chain is turned into raised waypoints. Example:
            /// start 2 and goal 3, both children of node 1, give [Highway(2), Highway(1),
            /// Highway(3), to].
            /// </summary>
            internal List<UnityEngine.Vector3> Route(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
            {
                List<UnityEngine.Vector3> route = new List<UnityEngine.Vector3>();
                if (!Contains(from) || !Contains(to))
                    return route;
                int start = Nearest(from);
                int goal = Nearest(to);
                if (start == goal)
                {
                    route.Add(to);
                    return route;
                }
                // -2 marks unvisited nodes; -1 marks the start, which ends the backtracking loop
                // below.
                int[] previous = Enumerable.Repeat(-2, Nodes.Count).ToArray();
                Queue<int> queue = new Queue<int>();
                previous[start] = -1;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    if (current == goal)
                    {
                        for (int step = current; step >= 0; step = previous[step])
                            route.Add(Highway(Nodes[step]));
                        route.Reverse();
                        route.Add(to);
                        return route;
                    }
                    for (int next = 0; next < Nodes.Count; next++)
                    {
                        // Each dequeue scans every node for tree neighbours. With at most 128
                        // nodes that bounded cost is accepted.
                        if (previous[next] == -2 && (Nodes[next].Parent == current || Nodes[current].Parent == next))
                        {
                            previous[next] = current;
                            queue.Enqueue(next);
                        }
                    }
                }
                return route;
            }

            /// <summary>
            /// Fails as soon as a relay ZDO is no longer registered, is invalid, has a different
            /// prefab, or has moved more than about 0.03 units. The anchor node is not checked.
            /// </summary>
            internal bool StillValid()
            {
                int relay = "Fenvelor_HaulerRelay".GetStableHashCode();
                foreach (Node node in Nodes)
                {
                    if (node.Zdo == null)
                        continue;
                    if (ZDOMan.instance?.GetZDO(node.Zdo.m_uid) != node.Zdo
                        || !node.Zdo.IsValid()
                        || node.Zdo.GetPrefab() != relay
                        || (node.Zdo.GetPosition() - node.Position).sqrMagnitude > 0.001f)
                        return false;
                }
                return true;
            }

            internal readonly List<Node> Nodes = new List<Node>();
        }
    }

    internal sealed class HaulerRecord : UnityEngine.MonoBehaviour
    {
        internal const string IdentityKey = "fenvelor.hauler.slot.v1";

        internal ZNetView View;

        internal static readonly List<HaulerRecord> Loaded = new List<HaulerRecord>();

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        /// <summary>
        /// Returns null for null input or any ZDO that is not a record prefab, before the stored
        /// state bytes are read.
        /// </summary>
        internal static HaulerState Read(global::ZDO record)
        {
            if (record == null || record.GetPrefab() != "Fenvelor_HaulerRecord".GetStableHashCode())
                return null;
            return HaulerState.Read(record.GetByteArray("fenvelor.hauler.state.v1", null));
        }

        /// <summary>
        /// Writes only when this peer owns the record, and throws otherwise. The Revision check
        /// also keeps the increment from overflowing. The passed state is changed in place, so the
        /// caller's copy carries the new revision.
        /// </summary>
        internal static void Save(global::ZDO record, HaulerState state)
        {
            if (record == null || record.GetOwner() != ZNet.GetUID() || state.Revision == long.MaxValue)
                throw new InvalidOperationException("Hauler record authority changed");
            state.Revision++;
            record.Set("fenvelor.hauler.state.v1", state.Serialize());
        }

        /// <summary>
        /// Records sit at the post position, so lookup uses a 2-unit radius around the anchor and
        /// matches the slot token.
        /// </summary>
        internal static global::ZDO Find(UnityEngine.Vector3 anchor, Guid slot)
        {
            return FarmStorage.Find(anchor, 2f, IdentityKey, slot, "Fenvelor_HaulerRecord".GetStableHashCode());
        }

        internal static global::ZDO Post(HaulerState s)
        {
            return FarmStorage.Find(s.Anchor, 2f, "fenvelor.hauler.post.v1", s.Post, "Fenvelor_HaulerPost".GetStableHashCode());
        }

        internal static global::ZDO Worker(global::ZDO record, HaulerState s)
        {
            // Follows the record's Target connection. The ZDO is accepted only if it is a spirit
            // whose worker key matches this state's Worker in "N" format, which rejects stale
            // links.
            ZDO worker = record == null ? null : ZDOMan.instance?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            if (worker == null
                || worker.GetPrefab() != "Fenvelor_HaulerSpirit".GetStableHashCode()
                || worker.GetString("fenvelor.hauler.worker.v1", "") != s.Worker.ToString("N"))
                return null;
            return worker;
        }

        internal static global::ZDO For(HaulerSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid())
                return null;
            ZDO zdo = spirit.View.GetZDO();
            Guid slot;
            if (!FarmStorage.Identity(zdo, IdentityKey, out slot))
                return null;
            // A spirit carries its slot token and its anchor, and the pair locates its record. A
            // missing anchor falls back to the origin.
            return Find(zdo.GetVec3("fenvelor.hauler.anchor.v1", UnityEngine.Vector3.zero), slot);
        }

        internal static IEnumerable<global::ZDO> Slots(global::ZDO post)
        {
            Guid identity;
            if (post == null || !FarmStorage.Identity(post, "fenvelor.hauler.post.v1", out identity))
                yield break;
            // Always yields six entries when the post has an identity, and any entry is null when
            // that slot's record is not found, whatever WorkerSlots allows.
            for (int i = 0; i < 6; i++)
                yield return Find(post.GetPosition(), HaulerState.SlotToken(identity, i));
        }

        internal static bool ProvenDestroyed(ZDOID id)
        {
            // True only when the id is real and ZDOMan has it among its dead ZDOs; an unknown id
            // is not treated as destroyed.
            return id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
        }

        /// <summary>
        /// Runs only on the server, and only when there are at most 100000 objects to scan;
        /// otherwise it returns false. True means the scan finished, and found is set only when
        /// exactly one spirit carries the token. Zero matches give true with null. Two or more give
        /// false with null, so callers cannot tell a duplicate from a skipped scan.
        /// </summary>
        internal static bool FindDisconnectedWorker(Guid token, out global::ZDO found)
        {
            found = null;
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance?.m_objectsByID == null || ZDOMan.instance.m_objectsByID.Count > 100000)
                return false;
            string worker = token.ToString("N");
            int spirit = "Fenvelor_HaulerSpirit".GetStableHashCode();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == spirit && zdo.GetString("fenvelor.hauler.worker.v1", "") == worker)
                {
                    if (found != null)
                    {
                        found = null;
                        return false;
                    }
                    found = zdo;
                }
            }
            return true;
        }

        internal static void EnsureSlots(global::ZDO post)
        {
            Guid identity;
            List<ZDO> census;
            // Proceeds only on the server, for a post with an identity, and when
            // FarmCensus.Collect returns 0.
            if (!ZNet.instance.IsServer()
                || !FarmStorage.Identity(post, "fenvelor.hauler.post.v1", out identity)
                || FarmCensus.Collect(post.GetPosition(), 2f, out census) != 0)
                return;
            int recordPrefab = "Fenvelor_HaulerRecord".GetStableHashCode();
            for (int slot = 0; slot < HaulerAttachment.WorkerSlots(post); slot++)
            {
                Guid token = HaulerState.SlotToken(identity, slot);
                // An existing record with this slot's token is left alone, so repeated calls
                // create nothing twice.
                if (census.Any(z => z != null && z.IsValid() && z.GetPrefab() == recordPrefab && z.GetString(IdentityKey, "") == token.ToString("N")))
                    continue;
                ZDO record = ZDOMan.instance.CreateNewZDO(post.GetPosition(), recordPrefab);
                record.SetPrefab(recordPrefab);
                record.Persistent = true;
                record.Set(IdentityKey, token.ToString("N"));
                // The first state starts at the post with its last position at the anchor. Save
                // requires this peer to own the new ZDO and raises the revision before storing it.
                Save(record, new HaulerState
                {
                    Post = identity,
                    SlotIdentity = token,
                    Slot = slot,
                    Anchor = post.GetPosition(),
                    LastPosition = post.GetPosition()
                });
            }
        }
    }
}
