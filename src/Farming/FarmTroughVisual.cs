/*
 * Rebuilds a trough prefab's look and collision in place. It destroys every LODGroup, Renderer,
 * MeshFilter and Collider on the prefab and its children, including inactive ones. It then adds
 * one child object holding a single combined mesh of scaled cube boards, drawn with a timber
 * material taken from the art bundle's visual prefab. Board clones and retextures each cube, and
 * Apply merges the boards, frees the clones, adds five box colliders and points the WearNTear
 * state fields at the new child. The bundle must already be loaded by FarmUpgradeRegistration,
 * since Asset reads from it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// Replaces the trough prefab's renderers and colliders with a timber mesh
/// built from boards and simple box colliders.
/// </summary>
internal static class FarmTroughVisual
{
    internal static void Apply(GameObject prefab)
    {
        // The material is found before the prefab is stripped; First throws
        // InvalidOperationException if no material name contains TimberAndRope.
        var wood = FarmUpgradeRegistration.Asset<GameObject>(0, "visual.prefab").GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials).First(m => m && m.name.Contains("TimberAndRope"));
        // DestroyImmediate removes each component at once rather than at the end of the frame, so
        // none of the old geometry or collision is left beside the new timber child.
        foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(renderer);
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(filter);
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);

        var timber = new GameObject("Trough timber");
        timber.transform.SetParent(prefab.transform, false);
        // The child takes the prefab's layer, so its renderer and colliders sit on the same layer
        // as the piece.
        timber.layer = prefab.layer;
        var combine = new List<CombineInstance>();
        Board(combine, new(0f, 0.34f, 0f), new(2.5f, 0.16f, 1.05f)); // floor
        // Tilt is in degrees about the X axis and turns each board around its own center.
        Board(combine, new(0f, 0.64f, 0.52f), new(2.6f, 0.5f, 0.13f), 8f);   // front and back boards lean outward
        Board(combine, new(0f, 0.64f, -0.52f), new(2.6f, 0.5f, 0.13f), -8f);
        Board(combine, new(-1.22f, 0.64f, 0f), new(0.14f, 0.5f, 1.12f)); // ends
        Board(combine, new(1.22f, 0.64f, 0f), new(0.14f, 0.5f, 1.12f));
        // Four feet, one for each pair of x = ±1 and z = ±0.4. Each is centered at 0.22 with
        // height 0.46, so it spans about -0.01 to 0.45 and overlaps the floor board at 0.26 to
        // 0.42.
        foreach (float x in new[] { -1f, 1f }) foreach (float z in new[] { -0.4f, 0.4f })
            Board(combine, new(x, 0.22f, z), new(0.2f, 0.46f, 0.2f)); // visible feet
        var mesh = new Mesh { name = "Fenvelor trough timber" };
        // With mergeSubMeshes true, the result is one submesh, so the single wood material covers
        // every board. With useMatrices true, each board's position, tilt and scale are baked into
        // the vertices.
        mesh.CombineMeshes(combine.ToArray(), true, true);
        timber.AddComponent<MeshFilter>().sharedMesh = mesh;
        timber.AddComponent<MeshRenderer>().sharedMaterial = wood;
        // CombineMeshes has already written the boards into mesh, so the per-board clones made by
        // Board can be destroyed.
        foreach (var part in combine) Object.DestroyImmediate(part.mesh);

        // Colliders for the base and the four walls.
        Box(timber, new(0f, 0.25f, 0f), new(2.5f, 0.5f, 1.1f));
        // Collider centers and sizes are in the timber child's local space. These wall boxes stay
        // upright while the front and back boards lean.
        Box(timber, new(0f, 0.68f, 0.52f), new(2.6f, 0.4f, 0.16f));
        Box(timber, new(0f, 0.68f, -0.52f), new(2.6f, 0.4f, 0.16f));
        Box(timber, new(1.22f, 0.68f, 0f), new(0.16f, 0.4f, 1.1f));
        Box(timber, new(-1.22f, 0.68f, 0f), new(0.16f, 0.4f, 1.1f));

        var wear = prefab.GetComponent<WearNTear>();
        if (wear)
        {
            // All three wear-state fields show the same timber child, and the wet and snow fields
            // are cleared. Fragmentation uses the timber child as its only root.
            wear.m_new = wear.m_worn = wear.m_broken = timber;
            wear.m_wet = null;
            wear.m_snow = wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            wear.m_fragmentRoots = new[] { timber };
        }
    }

    /// <summary>
    /// Each call adds another BoxCollider to go, with center and size in go's local space.
    /// </summary>
    private static void Box(GameObject go, Vector3 position, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = position;
        box.size = size;
    }

    /// <summary>
    /// Clones the built-in cube mesh so the shared primitive mesh is left untouched. It rescales
    /// the clone's UVs and queues it with its transform. The temporary cube object is destroyed,
    /// but the cloned mesh stays in parts for the caller to destroy.
    /// </summary>
    private static void Board(List<CombineInstance> parts, Vector3 position, Vector3 scale, float tilt = 0f)
    {
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var mesh = Object.Instantiate(primitive.GetComponent<MeshFilter>().sharedMesh);
        var uv = mesh.uv;
        var normals = mesh.normals;
        for (int i = 0; i < uv.Length; i++)
            uv[i] = new Vector2(0.03f, 0.04f) + Vector2.Scale(uv[i], (Mathf.Abs(normals[i].y) > .5f ? new Vector2(scale.x, scale.z) : Mathf.Abs(normals[i].x) > .5f ? new Vector2(scale.z, scale.y) : new Vector2(scale.x, scale.y)) * .25f);
        mesh.uv = uv;
        mesh.colors = Enumerable.Repeat(Color.white, mesh.vertexCount).ToArray();
        // Tangents are derived from UVs, so they are recalculated after the UV change.
        mesh.RecalculateTangents();
        // The TRS applies scale first, then the tilt, then the position, so each board is sized
        // along its own axes before it leans.
        parts.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(position, Quaternion.Euler(tilt, 0f, 0f), scale) });
        Object.DestroyImmediate(primitive);
    }
}
