/*
 * Builds a catalog of supported seedlings from resolved prefabs, indexed by id, by the stable hash
 * of each seedling id, and by the hash of each grown or aliased prefab name. Initialize clears all
 * state and adds a fixed list of vegetables, crops, tree saplings and berry species. It then maps
 * wild pickables onto their seedling entries and finally equalizes footprints within families that
 * have a seed producer. Add throws on any prefab it cannot verify, which aborts the rebuild and
 * leaves Ready false. Footprints come from collider geometry, and Clearance, SearchReach and
 * MaximumFootprint turn them into spacing distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Planting;

// Prefab-derived catalog of the supported plants.
internal static class PlantCatalog
{
    internal sealed class Entry
    {
        internal string Id, Family, InputName, OutputName;
        /// <summary>
        /// ExpectedHarvestInputYield is nonzero only when the harvest returns the planting input
        /// itself.
        /// </summary>
        internal int InputCount, BaseOutputAmount, ExpectedHarvestInputYield;
        internal GameObject SeedlingPrefab;
        internal GameObject[] GrownPrefabs;
        internal bool IsTree, IsSeedProducer, IsPersistent;
        internal float Radius, Footprint, CanopyRadius, Spacing;
        /// <summary>
        /// Null when the seedling prefab is missing or destroyed.
        /// </summary>
        internal Plant Rules => this.SeedlingPrefab
            ? this.SeedlingPrefab.GetComponent<Plant>()
            : null;
    }

    private static readonly List<Entry> entries = [];
    private static readonly Dictionary<int, Entry> seedlings = [];
    /// <summary>
    /// Holds grown prefab hashes from Add plus any aliased native pickables.
    /// </summary>
    private static readonly Dictionary<int, Entry> mature = [];
    internal static IReadOnlyList<Entry> Entries => entries;
    internal static bool Ready { get; private set; }

    internal static bool TrySeedling(int hash, out Entry entry) =>
        seedlings.TryGetValue(hash, out entry);
    internal static bool TryMature(int hash, out Entry entry) =>
        mature.TryGetValue(hash, out entry);
    /// <summary>
    /// Returns null for an unknown id; Alias then ignores the mapping.
    /// </summary>
    internal static Entry Find(string id) => entries.FirstOrDefault(e => e.Id == id);
    internal static IEnumerable<Entry> FindInput(string name) =>
        entries.Where(e => e.InputName == name);

    internal static void Initialize() =>
        Initialize(PrefabManager.Instance.GetPrefab);

    internal static void Initialize(Func<string, GameObject> resolve)
    {
        Ready = false;   // not ready again until the rebuild finishes
        entries.Clear();
        seedlings.Clear();
        mature.Clear();
        // Reset to the 3 m floor; Add only raises it.
        MaximumFootprint = 3f;

        // Native vegetables; the seed variants produce seeds.
        Add(resolve, "sapling_carrot", "Carrot");
        Add(resolve, "sapling_seedcarrot", "Carrot", true);
        Add(resolve, "sapling_turnip", "Turnip");
        Add(resolve, "sapling_seedturnip", "Turnip", true);
        Add(resolve, "sapling_onion", "Onion");
        Add(resolve, "sapling_seedonion", "Onion", true);
        // Native crops.
        Add(resolve, "sapling_barley", "Barley");
        Add(resolve, "sapling_flax", "Flax");
        Add(resolve, "sapling_oat", "Oats");
        Add(resolve, "sapling_Kale", "Kale");
        Add(resolve, "sapling_seedkale", "Kale", true);
        Add(resolve, "sapling_poteitr", "Poteitr");
        Add(resolve, "sapling_jotunpuffs", "Jotun puffs");
        Add(resolve, "sapling_magecap", "Magecap");
        // Native tree saplings.
        Add(resolve, "Beech_Sapling", "Beech");
        Add(resolve, "Birch_Sapling", "Birch");
        Add(resolve, "Oak_Sapling", "Oak");
        Add(resolve, "FirTree_Sapling", "Fir");
        Add(resolve, "PineTree_Sapling", "Pine");
        Add(resolve, "FirTree_big_Sapling", "Frost fir");
        // Berry seedlings, with their native pickables as mature aliases.
        foreach (var berry in BerryRegistration.Species)
        {
            Add(resolve, berry.SeedlingName, berry.Family);
            // The alias is skipped silently when the native prefab is missing or has no Pickable.
            Alias(resolve, berry.NativeName, Find(berry.SeedlingName));
        }
        // Wild barley and flax pickables count as mature crops.
        Alias(resolve, "Pickable_Barley_Wild", Find("sapling_barley"));
        Alias(resolve, "Pickable_Flax_Wild", Find("sapling_flax"));
        // Families with a seed producer share their largest footprint.
        foreach (var family in entries.GroupBy(e => e.Family)
            .Where(g => g.Any(e => e.IsSeedProducer)))
        {
            // Example: carrot at 0.4 m and seed carrot at 0.6 m both become 0.6 m, giving spacing
            // 0.6 + 0.6 + 0.25 = 1.45 m. MaximumFootprint needs no update because that maximum was
            // already counted.
            var floor = family.Max(e => e.Footprint);
            foreach (var entry in family)
            {
                entry.Footprint = floor;
                entry.Spacing = Clearance(entry, entry);
            }
        }
        Ready = true;
    }

    private static void Add(Func<string, GameObject> resolve, string id,
        string family, bool seedProducer = false)
    {
        var seedling = resolve(id);
        var plant = seedling ? seedling.GetComponent<Plant>() : null;
        var piece = seedling ? seedling.GetComponent<Piece>() : null;
        // Rejects seedlings without Plant or Piece, attaching or vine growth, no grown prefabs, a
        // grown prefab without ZNetView, or anything other than exactly one resource with a
        // positive amount.
        if (!plant || !piece || plant.m_attachDistance > 0f ||
            plant.m_growRadiusVines > 0f ||
            plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0 ||
            plant.m_grownPrefabs.Any(p => !p || !p.GetComponent<ZNetView>()) ||
            piece.m_resources == null || piece.m_resources.Length != 1 ||
            !piece.m_resources[0].m_resItem || piece.m_resources[0].m_amount <= 0)
            throw new InvalidOperationException("Unsupported or missing planting definition: " + id);
        var grown = plant.m_grownPrefabs;
        // A seedling is a tree only when every grown prefab has TreeBase.
        var isTree = grown.All(p => p.GetComponent<TreeBase>());
        var harvest = grown.Select(p => p.GetComponent<Pickable>()).ToArray();
        // Every non-tree variant must yield a positive amount of a real item.
        if (!isTree && harvest.Any(p => !p || !p.m_itemPrefab || !(p.m_amount > 0)))
            throw new InvalidOperationException("Unverified planting harvest: " + id);
        var resource = piece.m_resources[0];
        var entry = new Entry
        {
            Id = id, Family = family, InputName = resource.m_resItem.name,
            InputCount = resource.m_amount, SeedlingPrefab = seedling,
            GrownPrefabs = grown.ToArray(), IsTree = isTree,
            IsSeedProducer = seedProducer,
            IsPersistent = !isTree && harvest.All(p =>
                p.m_respawnTimeMinutes > 0f || p.m_hideWhenPicked),
            OutputName = isTree ? "" : harvest[0].m_itemPrefab.name,
            BaseOutputAmount = isTree ? 0 : harvest.Min(p => p.m_amount),
            Radius = plant.m_growRadius
        };
        entry.ExpectedHarvestInputYield = entry.OutputName == entry.InputName
            ? entry.BaseOutputAmount : 0;
        // Footprint is the largest of grow radius, the seedling's colliders at scale 1, and each
        // grown prefab at maximum scale.
        entry.Footprint = Mathf.Max(entry.Radius, ColliderFootprint(seedling, 1f));
        foreach (var grownPrefab in grown)
        {
            entry.Footprint = Mathf.Max(entry.Footprint,
                ColliderFootprint(grownPrefab, plant.m_maxScale));
            if (isTree)
                entry.CanopyRadius = Mathf.Max(entry.CanopyRadius,
                    ColliderFootprintCore(grownPrefab, plant.m_maxScale, true));
        }
        entry.Spacing = Clearance(entry, entry);
        // Tracking canopy radius + 1 lets SearchReach cover the canopy rule in Clearance for any
        // catalogued neighbour.
        MaximumFootprint = Mathf.Max(MaximumFootprint, entry.Footprint,
            entry.CanopyRadius + 1f);
        entries.Add(entry);
        // Dictionary.Add throws if two seedlings share an id hash or a grown prefab name hash.
        seedlings.Add(id.GetStableHashCode(), entry);
        foreach (var grownPrefab in grown)
            mature.Add(grownPrefab.name.GetStableHashCode(), entry);
    }

    private static void Alias(Func<string, GameObject> resolve, string name,
        Entry entry)
    {
        var prefab = resolve(name);
        if (!prefab || !prefab.GetComponent<Pickable>() || entry == null) return;
        // The indexer overwrites, so an alias can replace an earlier mature mapping.
        mature[name.GetStableHashCode()] = entry;
    }

    internal static float ColliderFootprint(GameObject prefab, float scale) =>
        ColliderFootprintCore(prefab, scale, false);

    private static float ColliderFootprintCore(GameObject prefab, float scale,
        bool fullHeight)
    {
        float radius = 0f;
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            // Only enabled non-trigger colliders on the five listed layers count.
            if (collider.isTrigger || !collider.enabled) continue;
            var layer = LayerMask.LayerToName(collider.gameObject.layer);
            if (layer != "Default" && layer != "static_solid" &&
                layer != "Default_small" && layer != "piece" && layer != "piece_nonsolid") continue;
            Bounds bounds;
            // Bounds are built in the collider's own local space for each primitive shape; other
            // collider kinds, and meshes without a shared mesh, are skipped.
            if (collider is BoxCollider box) bounds = new Bounds(box.center, box.size);
            else if (collider is SphereCollider sphere)
                bounds = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
            else if (collider is CapsuleCollider capsule)
            {
                var size = Vector3.one * (capsule.radius * 2f);
                // Example: radius 0.5, height 3 along Y (direction 1) gives size (1, 3, 1).
                size[capsule.direction] = capsule.height;
                bounds = new Bounds(capsule.center, size);
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh)
                bounds = mesh.sharedMesh.bounds;
            else continue;
            // Maps collider space into the prefab root's space; the result is then scaled about
            // the root origin.
            var matrix = prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            // Full-height sizing reads every vertex of a readable mesh collider.
            if (fullHeight && collider is MeshCollider treeMesh && treeMesh.sharedMesh &&
                treeMesh.sharedMesh.isReadable)
            {
                foreach (var vertex in treeMesh.sharedMesh.vertices)
                {
                    var point = matrix.MultiplyPoint3x4(vertex) * scale;
                    // Reach is measured horizontally from the root's vertical axis.
                    radius = Mathf.Max(radius, new Vector2(point.x, point.z).magnitude);
                }
                continue;
            }
            // A tree's readable mesh collider counts only within the growth band.
            if (prefab.GetComponent<TreeBase>() && collider is MeshCollider std &&
                std.sharedMesh && std.sharedMesh.isReadable)
            {
                radius = Mathf.Max(radius, GrowthBandFootprint(std.sharedMesh,
                    matrix, scale));
                continue;
            }
            float bottom = float.PositiveInfinity, reach = 0f;
            // Each bit of i picks a sign per axis, e.g. i = 5 gives (+x, −y, +z).
            for (int i = 0; i < 8; i++)
            {
                var p = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var q = matrix.MultiplyPoint3x4(p) * scale;
                bottom = Mathf.Min(bottom, q.y);
                reach = Mathf.Max(reach, new Vector2(q.x, q.z).magnitude);
            }
            // Bounds whose lowest corner is at most 3.25 m up count with their
            // full horizontal reach.
            if (fullHeight || bottom <= 3.25f) radius = Mathf.Max(radius, reach);
        }
        return radius;
    }

    internal static float Clearance(Entry a, Entry b)
    {
        // Example: two crops of 0.5 m give 1.25 m; if either is a tree, the result is at least 6 m
        // and each canopy radius + 1.
        float floorClearance = a.Footprint + b.Footprint + 0.25f;
        if (!a.IsTree && !b.IsTree) return floorClearance;
        return Mathf.Max(floorClearance, 6f, a.CanopyRadius + 1f,
            b.CanopyRadius + 1f);
    }
    internal static float MaximumFootprint { get; private set; } = 3f;
    /// <summary>
    /// Since MaximumFootprint is at least every footprint and every canopy radius + 1, this reach
    /// is at least Clearance(entry, b) for every catalogued b.
    /// </summary>
    internal static float SearchReach(Entry entry) =>
        Mathf.Max(6f, entry.Footprint + MaximumFootprint + 0.25f,
            entry.CanopyRadius + 1f);

    // Horizontal bound of mesh edges whose endpoint altitude, or the exact
    // linear crossing of the ±3.25 m band edges, lies in the band.
    internal static float GrowthBandFootprint(Mesh mesh, Matrix4x4 matrix, float scale)
    {
        // Mesh.vertices returns a copy, so transforming it in place leaves the mesh untouched.
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = matrix.MultiplyPoint3x4(vertices[i]) * scale;
        float radius = 0f;
        void Include(Vector3 point) =>
            radius = Mathf.Max(radius, new Vector2(point.x, point.z).magnitude);
        void Edge(Vector3 a, Vector3 b)
        {
            void Cross(float plane)
            {
                // Only strict crossings count. Example: a.y = 2, b.y = 5, plane 3.25 gives t =
                // 1.25 / 3 ≈ 0.417.
                if ((a.y < plane && b.y > plane) || (b.y < plane && a.y > plane))
                    Include(Vector3.LerpUnclamped(a, b,
                        (plane - a.y) / (b.y - a.y)));
            }
            // Endpoints count inclusively at ±3.25 m.
            if (a.y >= -3.25f && a.y <= 3.25f) Include(a);
            if (b.y >= -3.25f && b.y <= 3.25f) Include(b);
            Cross(-3.25f);
            Cross(3.25f);
        }
        // Edges shared by triangles are visited more than once, which the running maximum makes
        // harmless.
        for (int i = 0; i < triangles.Length; i += 3)
        {
            var a = vertices[triangles[i]];
            var b = vertices[triangles[i + 1]];
            var c = vertices[triangles[i + 2]];
            Edge(a, b);
            Edge(b, c);
            Edge(c, a);
        }
        return radius;
    }
}
