/*
 * Draws ground boundary rings around nearby work posts, and red sagging wires between linked
 * hauler relays, for the local player only while a command wand is held. Update runs every frame
 * but rebuilds at most once per second unless the wand state flips. Each post kind adds Area
 * requests to a list, which is deduplicated by key, trimmed to the twelve nearest and reconciled
 * against the built rings, so unchanged rings survive. Wires are reconciled separately against the
 * set touched in that refresh. Clear tears everything down, including the shared material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Building;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.Guarding;
using Fenvelor.Hauling;
using Fenvelor.General;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Upkeep;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming; // Client-local held-wand guide; no RPC or durable state.

internal sealed class WandAreaPreview : MonoBehaviour
{
    /// <summary>
    /// One requested boundary. Key identifies it across refreshes. Sphere is true where membership
    /// was tested by full 3D distance, and is passed on to BoundaryRing.GroundPoint.
    /// </summary>
    private sealed class Area
    {
        internal string Key;
        internal Vector3 Center;
        internal float Radius;
        internal bool Sphere;
        internal Color Color;
    }

    /// <summary>
    /// A built ring. It keeps its Area so the next refresh can compare center and radius and skip
    /// rebuilding.
    /// </summary>
    private sealed class Drawing
    {
        internal Area Area;
        internal GameObject Root;
        internal LineRenderer Line;
    }

    /// <summary>
    /// Keyed by Area.Key.
    /// </summary>
    private readonly Dictionary<string, Drawing> rings = new();
    /// <summary>
    /// Keyed by the two endpoint keys joined in ordinal order, so A–B and B–A share one entry.
    /// </summary>
    private readonly Dictionary<string, LineRenderer> wires = new();
    /// <summary>
    /// One reused instance, so graph lookups allocate nothing; the object returned by GraphKey
    /// changes on its next call.
    /// </summary>
    private readonly HaulerState graphKey = new();
    private Material material;
    // Match the shrone overlay instead of expensively resolving the whole
    // travel graph every rendered frame.  This is still a one-second visual
    // cadence and changes no haulage results or durable state.
    private float next;
    /// <summary>
    /// Wand state from the previous Update; a change forces an immediate refresh past the
    /// one-second wait.
    /// </summary>
    private bool equipped;
    internal const float RelayWireHeight = 4.7f;
    /// <summary>
    /// Used instead of RelayWireHeight at the end of a wire that meets a root node (Parent &lt; 0).
    /// </summary>
    internal const float ShrineWireHeight = 2.4f;
    private HaulerState GraphKey(Guid post, Vector3 anchor)
    {
        graphKey.Post = post;
        graphKey.Anchor = anchor;
        return graphKey;
    }

    private void Update()
    {
        // Headless instances render nothing.
        if (GUIManager.IsHeadless()) return;
        Player player = Player.m_localPlayer;
        // Clear also destroys the material; the next refresh recreates it.
        if (!player || player.IsDead() || !ZNet.instance) { Clear(); return; }
        bool wand = FarmCommandWand.IsWand(player.GetRightItem());
        // These two calls run every frame, before the throttle.
        FarmCommandWand.CancelOnInput(wand);
        WandBuildMode.Sync();
        // Unequipping drops rings at once. Wires go in the reconciliation below, which runs
        // because due is true and visibleWires stays empty.
        if (!wand && equipped)
        {
            foreach (Drawing d in rings.Values) Destroy(d.Root);
            rings.Clear();
        }
        bool due = equipped != wand;
        equipped = wand;
        if (!due && Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (!material) material = new Material(Shader.Find("Sprites/Default"));
        var wanted = new List<Area>();
        HashSet<string> visibleWires = new();
        Vector3 position = player.transform.position;
        if (wand)
            foreach (FarmPost post in FarmPost.Loaded)
            {
                if (!post) continue;
                FarmSettings settings = post.ReadSettings();
                if (settings == null) continue;
                Vector3 p = post.transform.position;
                bool plant = post.IsPlanting;
                // Planting posts test horizontal distance only. With radius 10 and the player 5 m
                // across and 12 m up, a planting post counts (25 ≤ 100) but other posts do not
                // (169 > 100).
                bool inside = plant
                    ? new Vector2(position.x - p.x, position.z - p.z).sqrMagnitude <= settings.Radius * settings.Radius
                    : (position - p).sqrMagnitude <= settings.Radius * settings.Radius;
                if (inside) wanted.Add(new() { Key = "post" + post.GetInstanceID(), Center = p,
                    Radius = settings.Radius, Sphere = !plant, Color = WorkerSelectionVisual.Tint(false, plant,
                        plant && post.GetComponent<PlantingPost>().IsTree) });
            }
        if (wand)
            foreach (HaulerPost post in HaulerPost.Loaded)
            {
                // homeId keys the node that has no ZDO of its own.
                if (!post || !post.View || !post.View.IsValid() || !FarmStorage.Identity(post.View.GetZDO(), "fenvelor.hauler.post.v1", out Guid homeId)) continue;
                HaulerRange.Graph graph = HaulerRange.Get(GraphKey(homeId, post.transform.position));
                // Positions of eligible containers near any in-range node, passed to ShowBoundary.
                // containers deduplicates by uid across overlapping nodes; eligible caches the
                // verdict per prefab hash.
                var voidEdges = new List<Vector3>();
                HashSet<ZDOID> containers = new();
                Dictionary<int, bool> eligible = new();
                foreach (HaulerRange.Node edge in graph.Nodes)
                {
                    // Nodes farther than reach plus 50 m are ignored; with reach 20, a player 75 m
                    // away skips the node.
                    if (Vector3.Distance(edge.Position, position) > edge.Reach + 50f) continue;
                    // A census that is not Ready adds nothing this refresh; a later refresh
                    // retries.
                    if (FarmCensus.Collect(edge.Position, edge.Reach, out var nearby) != FarmCensus.State.Ready) continue;
                    foreach (ZDO zdo in nearby)
                        if (zdo != null && containers.Add(zdo.m_uid) && ZNetScene.instance)
                        {
                            if (!eligible.TryGetValue(zdo.GetPrefab(), out bool ok))
                            {
                                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                                ok = prefab && FarmStorage.Eligible(prefab.GetComponent<Container>());
                                eligible[zdo.GetPrefab()] = ok;
                            }
                            if (ok) voidEdges.Add(zdo.GetPosition());
                        }
                }
                for (int index = 0; index < graph.Nodes.Count; index++)
                {
                    HaulerRange.Node node = graph.Nodes[index];
                    if (Vector3.Distance(node.Position, position) > node.Reach + 50f) continue;
                    string key = node.Zdo != null ? "relay" + node.Zdo.m_uid : "home" + homeId;
                    // A Hauling Pillar's footprint is a visible promise.  Render
                    // it when the holder is actually within that boundary
                    // or is explicitly inspecting a worker pair.
                    if (graph.ShowBoundary(index, voidEdges) && (graph.Contains(position) || HaulerSelection.Active))
                        wanted.Add(new Area { Key = key, Center = node.Position, Radius = node.Reach, Sphere = true,
                            Color = WorkerSelectionVisual.Tint(true, false, false) });
                    // The 128 cap counts wires across all hauler posts together. Wires past it are
                    // left out of visibleWires, so the sweep below removes them.
                    if (node.Parent >= 0 && visibleWires.Count < 128)
                    {
                        HaulerRange.Node parent = graph.Nodes[node.Parent];
                        string parentKey = parent.Zdo != null ? "relay" + parent.Zdo.m_uid : "home" + homeId;
                        string wire = string.CompareOrdinal(key, parentKey) < 0 ? key + parentKey : parentKey + key;
                        if (visibleWires.Add(wire))
                        {
                            if (!wires.TryGetValue(wire, out LineRenderer line))
                            {
                                line = BoundaryRing.Line(transform, material, "Hauler relay connection", new Color(1f, 0.12f, 0.07f, 0.5f), false);
                                line.widthMultiplier = 0.022f;
                                line.positionCount = 25;
                                wires[wire] = line;
                            }
                            Vector3 a = node.Position + Vector3.up * RelayWireHeight;
                            // The root end of a wire sits lower, at ShrineWireHeight.
                            Vector3 b = parent.Position + Vector3.up * (parent.Parent < 0 ? ShrineWireHeight : RelayWireHeight);
                            const float wireSag = 0.6f;
                            for (int i = 0; i < 25; i++)
                            {
                                float u = i / 24f;
                                // Sine sag, zero at both ends and deepest midway, capped at 0.6 m
                                // or 2.5% of the span. A 10 m span sags 0.25 m; spans of 24 m or
                                // more sag the full 0.6 m.
                                line.SetPosition(i, Vector3.Lerp(a, b, u) + Vector3.down * (Mathf.Sin(u * Mathf.PI) * Mathf.Min(wireSag, Vector3.Distance(a, b) * 0.025f)));
                            }
                        }
                    }
                }
            }
        // Removes wires not touched this refresh. ToArray snapshots the keys because the loop
        // removes entries from the dictionary.
        foreach (string key in wires.Keys.Where(k => !visibleWires.Contains(k)).ToArray())
        {
            if (wires[key]) Destroy(wires[key].gameObject);
            wires.Remove(key);
        }
        if (wand)
            foreach (GeneralRecord post in GeneralRecord.Loaded)
            {
                if (!post) continue;
                // A cheap 30 m prefilter from the record's position, before the state's own Inside
                // test.
                if ((post.transform.position - position).sqrMagnitude > 30 * 30) continue;
                GeneralState state = post.State();
                if (state != null && state.Alive && state.Inside(position)) wanted.Add(new() { Key = "general" + state.Identity,
                    Center = state.Home.Position, Radius = 30f, Sphere = true,
                    Color = GeneralSelection.Color });
            }
        if (wand)
        {
            foreach (MiningPost post in MiningPost.Loaded) Shrine(wanted, post, post ? post.View : null, MiningPost.Radius, true, MiningSelection.Color, "mine", position);
            foreach (FishingPost post in FishingPost.Loaded) Shrine(wanted, post, post ? post.View : null, FishingPost.Radius, false, FishingSelection.Color, "fish", position);
            foreach (UpkeepPost post in UpkeepPost.Loaded) Shrine(wanted, post, post ? post.View : null, UpkeepPost.Radius, false, UpkeepSelection.Color, "upkeep", position);
            foreach (BuilderPost post in BuilderPost.Loaded) Shrine(wanted, post, post ? post.View : null, BuilderPost.Radius, false, BuilderSelection.Color, "build", position);
            foreach (ForagePost post in ForagePost.Loaded) Shrine(wanted, post, post ? post.View : null, ForagePost.Radius, false, ForageSelection.Color, "forage", position);
            foreach (GuardPost post in GuardPost.Loaded) Shrine(wanted, post, post ? post.View : null, GuardPost.Radius, false, GuardSelection.Color, "guard", position);
        }
        // Duplicate keys keep their first request. Areas are then sorted by center distance and
        // capped at twelve.
        wanted = wanted.GroupBy(a => a.Key).Select(g => g.First()).OrderBy(a => (a.Center - position).sqrMagnitude).Take(12).ToList();
        HashSet<string> keys = new(wanted.Select(a => a.Key));
        // Snapshot, then destroy rings whose key is no longer wanted.
        foreach (string key in rings.Keys.Where(k => !keys.Contains(k)).ToArray()) { Destroy(rings[key].Root); rings.Remove(key); }
        int created = 0;
        foreach (Area area in wanted)
        {
            // Only center and radius are compared; a change of color or Sphere alone does not
            // rebuild the ring.
            if (rings.TryGetValue(area.Key, out Drawing existing)
                && existing.Area.Radius == area.Radius && existing.Area.Center == area.Center) continue;
            if (existing != null) { Destroy(existing.Root); rings.Remove(area.Key); }
            // Keep this request within a normal frame's budget.  A large
            // worker settlement can have thousands of eligible sources, so
            // finish them over successive visual refreshes rather than
            // creating every missing ring at once.
            if (created++ >= 2) continue;
            var root = new GameObject("Wand area " + area.Key);
            root.transform.SetParent(transform, false);
            const int segments = 128;
            LineRenderer line = BoundaryRing.Line(root.transform, material, "Area boundary", area.Color, true);
            line.widthMultiplier = 0.25f;
            line.positionCount = segments;
            for (int i = 0; i < segments; i++)
                line.SetPosition(i, BoundaryRing.GroundPoint(area.Center, area.Radius, i * Mathf.PI * 2f / segments, area.Sphere));
            rings[area.Key] = new Drawing { Area = area, Root = root, Line = line };
        }
    }

    /// <summary>
    /// Adds a request for one post when the player is inside its radius, which is read from the
    /// post's ZDO on each refresh.
    /// </summary>
    private static void Shrine(List<Area> areas, Component post, ZNetView view, Func<ZDO,float> radius,
        bool sphere, Color color, string kind, Vector3 position)
    {
        if (!post || !view || !view.IsValid()) return;
        ZDO zdo = view.GetZDO(); Vector3 center = post.transform.position;
        float value = radius(zdo);
        Vector3 delta = position - center;
        // Horizontal-only test for non-sphere kinds, as with planting posts above.
        if (!sphere) delta.y = 0f; // Sacred Hives retain a cylinder even when a player is above them.
        // The NaN check is needed because any comparison with NaN is false, so delta.sqrMagnitude
        // > value alone would let the area through.
        if (float.IsNaN(value) || delta.sqrMagnitude > value * value) return;
        // Keys combine kind and ZDO uid, so posts of different kinds never collide.
        areas.Add(new() { Key = kind + zdo.m_uid, Center = center, Radius = value, Sphere = sphere, Color = color });
    }

    /// <summary>
    /// Resetting equipped makes the next Update see a state change and refresh immediately.
    /// </summary>
    private void Clear()
    {
        foreach (Drawing drawing in rings.Values) if (drawing.Root) Destroy(drawing.Root);
        rings.Clear();
        foreach (LineRenderer line in wires.Values) if (line) Destroy(line.gameObject);
        wires.Clear();
        if (material) Destroy(material);
        material = null;
        equipped = false;
    }
    private void OnDestroy() => Clear();
}
