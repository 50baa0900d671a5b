/*
 * Swaps the visible model of a tree or crop worker prefab for embedded artwork. Apply hides every
 * existing LOD group and renderer and parents a copy of the artwork under the prefab. It then
 * scales and positions that copy from the capsule collider's height and center, copies the
 * prefab's layer onto it, tints its lights with Color, and adds a sway component.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    /// <summary>The new model artwork, normalized to the twins' existing native body size.</summary>
    internal static class PlantTwinVisual
    {
        private const string ArtFolder = "assets/fenvelor/twinsv2/";
        private const string ArtSuffix = "twinv2.prefab";
        internal const string TreeResource = "Fenvelor.Art.TreeSpiritV007";
        internal const string TreeModelPath = "assets/fenvelor/blender/treespiritv007/treespiritv007.prefab";
        internal const string CropResource = "Fenvelor.Art.CropSpiritV004";
        internal const string CropModelPath = "assets/fenvelor/blender/cropspiritv004/cropspiritv004.prefab";
        internal const float TreeHeight = 0.668f;
        internal const float CropHeight = 0.751f;

        internal static Color Color(bool tree) => tree ? new Color(.08f, .62f, .34f, 1f) : new Color(.66f, 1f, .55f, 1f);

        internal static void Apply(GameObject prefab, bool tree)
        {
            var source = tree ? EmbeddedArt.Asset<GameObject>(TreeResource, TreeModelPath)
                : EmbeddedArt.Asset<GameObject>(CropResource, CropModelPath);
            var body = prefab.GetComponent<CapsuleCollider>();
            // Fails at once if the artwork, the capsule or the Character is missing, before the
            // prefab has been changed.
            if (!source || !body || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Twin artwork/native body unavailable");

            foreach (var g in prefab.GetComponentsInChildren<LODGroup>(true)) g.enabled = false;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; r.forceRenderingOff = true; }
            var visual = UnityEngine.Object.Instantiate(source, prefab.transform, false);
            visual.name = "PlantTwinVisual";
            // Every mesh vertex goes from mesh-local space to world space and then into the source
            // root's space, so the bounds include each child's offset and scale.
            var points = source.GetComponentsInChildren<MeshFilter>()
                .SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v))))
                .ToArray();
            // Example: tree, collider height 2, artwork spanning y 0 to 1.5 gives scale 0.668 × 2
            // / 1.5 ≈ 0.891.
            float low = points.Min(v => v.y), scale = (tree ? TreeHeight : CropHeight) * body.height / (points.Max(v => v.y) - low);
            visual.transform.localScale = Vector3.one * scale;
            // Centres the scaled art vertically on the collider. With center y 1 and height 2, a
            // tree's base sits at 1 − 0.668 = 0.332, shifted down by low × scale.
            visual.transform.localPosition = Vector3.up * (body.center.y - (tree ? TreeHeight : CropHeight) * body.height * .5f - low * scale);
            // Copies the prefab's layer onto every node of the artwork, inactive ones included.
            foreach (var t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.color = Color(tree);
            prefab.AddComponent<FarmSpiritSway>().Initialize(visual.transform, body.center);
        }
    }
}
