/*
 * Uses Harmony prefixes to keep damage and the Burning and Smoked status effects off the mod's
 * spirit characters, and to make them tolerate fire and smoke when created. In the same namespace,
 * WandAreaPreview runs each frame on the local client while the command wand is held. It draws
 * boundary rings for nearby farm posts, hauler relay nodes and living generals, and sagging wires
 * between each hauler node and its parent. The rings and wires it creates are kept in dictionaries
 * keyed by string. These are refreshed at most once a second or when the wand is equipped or
 * unequipped, and torn down when the player is gone.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class SpiritDamage
    {
        /// <summary>
        /// Holds the Harmony instance from Start so Stop can remove exactly these patches.
        /// </summary>
        private static Harmony patches;

        /// <summary>
        /// A character counts as a spirit if it carries any of the four spirit components.
        /// </summary>
        internal static bool IsSpirit(Character character) => character && (character.GetComponent<FarmSpirit>()
            || character.GetComponent<global::Fenvelor.Hauling.HaulerSpirit>()
            || character.GetComponent<global::Fenvelor.General.GeneralSpirit>()
            || character.GetComponent<global::Fenvelor.Mining.MiningSpirit>());

        /// <summary>
        /// Non-spirits are never blocked. A warded mining spirit takes nothing. Any other spirit is
        /// hurt only when the hit has an attacker that is neither the spirit itself nor a player. A
        /// null hit or a hit with no attacker is refused.
        /// </summary>
        internal static bool Allowed(Character target, HitData hit)
        {
            if (!IsSpirit(target)) return true;
            if (global::Fenvelor.Mining.MiningSpirit.Warded(target)) return false;
            Character attacker = hit?.GetAttacker();
            return attacker && attacker != target && !attacker.IsPlayer();
        }

        internal static void Start()
        {
            patches = new Harmony("com.calnotro.fenvelor.spirit.damage");
            // The same Damage prefix guards both the networked damage RPC and ApplyDamage. A false
            // return skips either one.
            patches.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Damage)));
            patches.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Damage)));
            // Every overload SEMan declares with this name gets the Status prefix.
            foreach (var add in AccessTools.GetDeclaredMethods(typeof(SEMan)).Where(m => m.Name == "AddStatusEffect"))
                patches.Patch(add, prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Status)));
            // The Awake postfix runs after the character's own setup, so the tolerance flags it
            // sets are not overwritten by Awake.
            patches.Patch(AccessTools.Method(typeof(Character), "Awake"), postfix: new HarmonyMethod(typeof(SpiritDamage), nameof(Initialize)));
        }

        private static void Initialize(Character __instance)
        {
            if (IsSpirit(__instance)) { __instance.m_tolerateFire = true; __instance.m_tolerateSmoke = true; }
        }

        /// <summary>
        /// Compares against the stable hashes of the names Burning and Smoked.
        /// </summary>
        internal static bool HarmfulStatus(int hash) => hash == "Burning".GetStableHashCode() || hash == "Smoked".GetStableHashCode();
        private static bool Status(SEMan __instance, object[] __args)
        {
            if (!IsSpirit(__instance.m_character)) return true;
            // Overloads give either a name hash or a StatusEffect, whose name is hashed. Any other
            // first argument falls back to 0 and is checked like any other hash.
            int hash = __args[0] is int id ? id : __args[0] is StatusEffect status ? status.name.GetStableHashCode() : 0;
            return !HarmfulStatus(hash);
        }

        private static bool Damage(Character __instance, HitData hit) => Allowed(__instance, hit);

        /// <summary>
        /// Safe to call before Start or twice, because patches is null then.
        /// </summary>
        internal static void Stop() { patches?.UnpatchSelf(); patches = null; }
    }

    // While the wand is held, each nearby work area draws a boundary ring and hauler relays draw
    // the wires between them.
    internal sealed class WandAreaPreview : MonoBehaviour
    {
        /// <summary>
        /// One boundary to draw. Sphere selects full 3D distance rather than flat ground distance
        /// in GroundPoint.
        /// </summary>
        private sealed class Area { internal string Key; internal Vector3 Center; internal float Radius; internal bool Sphere; internal Color Color; }
        private sealed class Drawing { internal Area Area; internal GameObject Root; internal LineRenderer Line; }
        /// <summary>
        /// Drawn rings keyed by Area.Key; they persist between refreshes until their area leaves
        /// the list or changes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Drawing> rings = new System.Collections.Generic.Dictionary<string, Drawing>();
        /// <summary>
        /// Relay wires keyed by the ordered pair of node keys.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, LineRenderer> wires = new System.Collections.Generic.Dictionary<string, LineRenderer>();
        /// <summary>
        /// Wire end heights above a node: relays use 4.7, and a node whose parent index is negative
        /// uses 2.4.
        /// </summary>
        internal const float RelayWireHeight = 4.7f; internal const float ShrineWireHeight = 2.4f;
        private readonly global::Fenvelor.Hauling.HaulerState graphKey = new global::Fenvelor.Hauling.HaulerState();
        /// <summary>
        /// Reuses one HaulerState object for every lookup instead of allocating one per post each
        /// refresh. The key's fields change on each call.
        /// </summary>
        private global::Fenvelor.Hauling.HaulerState GraphKey(System.Guid post, Vector3 anchor) { graphKey.Post = post; graphKey.Anchor = anchor; return graphKey; }
        private Material material;
        /// <summary>
        /// Unscaled time of the next allowed refresh.
        /// </summary>
        private float next;
        private bool equipped;

        private void Update()
        {
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            Player player = Player.m_localPlayer;
            // Without a living local player or a network instance, every drawing and the material
            // are dropped.
            if (!player || player.IsDead() || !ZNet.instance) { Clear(); return; }
            bool wand = FarmCommandWand.IsWand(player.GetRightItem());
            FarmCommandWand.CancelOnInput(wand);
            WandBuildMode.Sync();
            // On unequip the rings go at once. The wires stay until this same refresh finds no
            // visible wires and removes them below.
            if (!wand && equipped)
            {
                foreach (Drawing old in rings.Values) Destroy(old.Root);
                rings.Clear();
            }
            bool transition = equipped != wand;
            equipped = wand;
            // An equip change forces a refresh immediately. Otherwise refreshes run once per
            // second of unscaled time.
            if (!transition && Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            if (!material) material = new Material(Shader.Find("Sprites/Default"));
            // Show only the nearest few authoritative areas.
            var areas = new System.Collections.Generic.List<Area>();
            var visibleWires = new System.Collections.Generic.HashSet<string>();
            Vector3 origin = player.transform.position;
            if (wand) foreach (FarmPost post in FarmPost.Loaded)
            {
                if (!post) continue; global::Fenvelor.Farming.FarmSettings s = post.ReadSettings(); if (s == null) continue;
                Vector3 c = post.transform.position;
                // Planting posts test flat XZ distance, so height does not matter. Other posts
                // test 3D distance. Example: with radius 10, a player 6 m across and 9 m above a
                // planting post is inside; a non-planting post has a distance of about 10.8 and
                // the player is outside.
                bool inside = post.IsPlanting
                    ? new Vector2(origin.x - c.x, origin.z - c.z).sqrMagnitude <= s.Radius * s.Radius
                    : (origin - c).sqrMagnitude <= s.Radius * s.Radius;
                if (inside) areas.Add(new Area { Key = "post" + post.GetInstanceID(), Center = c, Radius = s.Radius, Sphere = !post.IsPlanting,
                    Color = WorkerSelectionVisual.Tint(false, post.IsPlanting, post.IsPlanting && post.GetComponent<global::Fenvelor.Planting.PlantingPost>().IsTree) });
            }
            // Each hauler post draws its relay boundaries and the wires between its relays.
            if (wand) foreach (global::Fenvelor.Hauling.HaulerPost post in global::Fenvelor.Hauling.HaulerPost.Loaded)
            {
                // Posts without a valid view, or without a stored identity, are skipped.
                if (!post || !post.View || !post.View.IsValid()
                    || !FarmStorage.Identity(post.View.GetZDO(), "fenvelor.hauler.post.v1", out System.Guid home)) continue;
                global::Fenvelor.Hauling.HaulerRange.Graph graph = global::Fenvelor.Hauling.HaulerRange.Get(GraphKey(home, post.transform.position));
                var containers = new System.Collections.Generic.List<Vector3>();
                var counted = new System.Collections.Generic.HashSet<ZDOID>();
                // Caches whether each prefab hash is an eligible container, so a prefab is looked
                // up once per post per refresh.
                var eligible = new System.Collections.Generic.Dictionary<int, bool>();
                foreach (global::Fenvelor.Hauling.HaulerRange.Node visibleNode in graph.Nodes)
                {
                    Vector3 toVisible = visibleNode.Position - origin;
                    // Only nodes within their reach plus 50 m of the player are censused, and only
                    // complete census results are used.
                    if (toVisible.sqrMagnitude <= (visibleNode.Reach + 50f) * (visibleNode.Reach + 50f)
                        && FarmCensus.Collect(visibleNode.Position, visibleNode.Reach, out System.Collections.Generic.List<ZDO> census) == FarmCensus.Status.Complete)
                    foreach (ZDO zdo in census)
                    {
                        // counted keeps a container found by two overlapping nodes from being
                        // added twice.
                        if (zdo != null && counted.Add(zdo.m_uid) && ZNetScene.instance)
                        {
                            if (!eligible.TryGetValue(zdo.GetPrefab(), out bool ok))
                            {
                                GameObject candidate = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                                ok = candidate && FarmStorage.Eligible(candidate.GetComponent<Container>());
                                eligible[zdo.GetPrefab()] = ok; // Never touch component/prefab names every second.
                            }
                            if (ok) containers.Add(zdo.GetPosition());
                        }
                    }
                }
                for (int index = 0; index < graph.Nodes.Count; index++)
                {
                    global::Fenvelor.Hauling.HaulerRange.Node node = graph.Nodes[index];
                    Vector3 toWire = node.Position - origin;
                    // The same reach plus 50 m cutoff limits boundaries and wires.
                    if (toWire.sqrMagnitude > (node.Reach + 50f) * (node.Reach + 50f)) continue;
                    string nodeKey = node.Zdo != null ? "relay" + node.Zdo.m_uid : "home" + home;
                    // The boundary shows only if the graph allows it for these containers, and
                    // only while the player is inside the graph or a hauler selection is active.
                    if (graph.ShowBoundary(index, containers) && (graph.Contains(origin) || global::Fenvelor.Hauling.HaulerSelection.Active))
                        areas.Add(new Area { Key = nodeKey, Center = node.Position, Radius = node.Reach, Sphere = true,
                            Color = WorkerSelectionVisual.Tint(true, false, false) });
                    // Root nodes have no parent and get no wire. Once 128 wires are visible in
                    // this refresh, no more are added.
                    if (node.Parent < 0 || visibleWires.Count >= 128) continue;
                    global::Fenvelor.Hauling.HaulerRange.Node parent = graph.Nodes[node.Parent];
                    string parentKey = parent.Zdo != null ? "relay" + parent.Zdo.m_uid : "home" + home;
                    // Orders the two keys so a wire gets the same key from either end. A home key
                    // always sorts before a relay key.
                    string wireKey = string.CompareOrdinal(nodeKey, parentKey) < 0 ? nodeKey + parentKey : parentKey + nodeKey;
                    if (!visibleWires.Add(wireKey)) continue;
                    if (!wires.TryGetValue(wireKey, out LineRenderer wire))
                    {
                        wire = BoundaryRing.Line(transform, material, "Hauler relay connection",
                            new Color(1f, .12f, .07f, .5f), false);
                        wire.widthMultiplier = .022f; wire.positionCount = 25; wires[wireKey] = wire;
                    }
                    Vector3 a = node.Position + Vector3.up * RelayWireHeight;
                    Vector3 b = parent.Position + Vector3.up * (parent.Parent < 0 ? ShrineWireHeight : RelayWireHeight);
                    for (int point = 0; point < 25; point++)
                    {
                        float span = point / 24f;
                        // Sags the 25 points along a half sine. The dip is min(0.6, distance ×
                        // 0.025): a 10 m wire dips 0.25 at its middle, and any wire of 24 m or
                        // more dips 0.6.
                        wire.SetPosition(point, Vector3.Lerp(a, b, span) + Vector3.down * (Mathf.Sin(span * Mathf.PI) * Mathf.Min(.6f, Vector3.Distance(a, b) * .025f)));
                    }
                }
            }
            // Wires not seen in this refresh are destroyed, including every wire once the wand is
            // put away.
            foreach (string key in wires.Keys.Where(k => !visibleWires.Contains(k)).ToArray())
            { if (wires[key]) Destroy(wires[key].gameObject); wires.Remove(key); }
            // Each living general shows its home circle while the player stands inside it.
            if (wand) foreach (global::Fenvelor.General.GeneralRecord place in global::Fenvelor.General.GeneralRecord.Loaded)
                {
                    // Generals more than 30 m away (900 = 30²) are skipped before their state is
                    // read.
                    if (!place || (place.transform.position - origin).sqrMagnitude > 900f) continue;
                    global::Fenvelor.General.GeneralState state = place.State();
                    if (state != null && state.Alive && state.Inside(origin)) areas.Add(new Area { Key = "general" + state.Identity,
                        Center = state.Home.Position, Radius = 30f, Sphere = true, Color = global::Fenvelor.General.GeneralSelection.Color });
                }
            // Keeps the first area per key, then the 12 nearest to the player.
            areas = areas.GroupBy(a => a.Key).Select(g => g.First()).OrderBy(a => (a.Center - origin).sqrMagnitude).Take(12).ToList();
            var keys = new System.Collections.Generic.HashSet<string>(areas.Select(a => a.Key));
            // Rings whose area fell out of the 12 are removed.
            foreach (string gone in rings.Keys.Where(k => !keys.Contains(k)).ToArray()) { Destroy(rings[gone].Root); rings.Remove(gone); }
            int traced = 0;
            foreach (Area area in areas)
            {
                if (rings.TryGetValue(area.Key, out Drawing old))
                {
                    // A ring with the same center and radius is kept as is. A moved or resized
                    // ring is destroyed first, so if the two-per-refresh limit is already used it
                    // stays gone until a later refresh.
                    if (old.Area.Radius == area.Radius && old.Area.Center == area.Center) continue; Destroy(old.Root); rings.Remove(area.Key);
                }
                // Trace at most two newly visible rings in one frame; unchanged selections are free.
                if (traced++ >= 2) continue;
                GameObject root = new GameObject("Wand area " + area.Key);
                root.transform.SetParent(transform, false);
                LineRenderer line = BoundaryRing.Line(root.transform, material, "Area boundary", area.Color, true);
                line.widthMultiplier = .25f; line.positionCount = 128;
                // Samples 128 points evenly around the circle, one every 2π/128 radians, each
                // placed on the ground by BoundaryRing.GroundPoint.
                for (int index = 0; index < 128; index++) line.SetPosition(index,
                    BoundaryRing.GroundPoint(area.Center, area.Radius, index * Mathf.PI * 2f / 128f, area.Sphere));
                rings[area.Key] = new Drawing { Area = area, Root = root, Line = line };
            }
        }

        /// <summary>
        /// Also resets equipped, so the next Update with a wand in hand counts as a transition and
        /// refreshes at once.
        /// </summary>
        private void Clear()
        {
            foreach (Drawing r in rings.Values) if (r.Root) Destroy(r.Root);
            rings.Clear();
            foreach (LineRenderer wire in wires.Values) if (wire) Destroy(wire.gameObject);
            wires.Clear();
            if (material) Destroy(material); material = null; equipped = false;
        }

        private void OnDestroy() => Clear();
    }
}
