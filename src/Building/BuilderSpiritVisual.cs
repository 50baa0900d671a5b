/*
 * Replaces a helper prefab's visuals with an embedded model sized to its capsule collider. Apply
 * hides every existing renderer and LOD group, then instantiates the model as a child. It scales
 * the model so its vertical extent is 0.917 of the capsule height, centres that extent on the
 * capsule centre, moves the model to the prefab's layer and attaches a sway component. It throws
 * when the model, the capsule or the Character is missing.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Building
{
    // Public, immutable token/model/body contract applied to the local helper prefab.
    internal static class BuilderSpiritVisual
    {
        internal const string Resource = "Fenvelor.Art.BuilderSpiritV001";
        internal const string ModelPath = "assets/fenvelor/blender/builderspiritv001/" +
            "builderspiritv001.prefab";
        internal const string ModelName = "BuilderSpiritModel"; internal const string TrowelName = "ImplementPivot";
        internal const float Height = .917f;
        internal static GameObject Model() => EmbeddedArt.Asset<GameObject>(Resource, ModelPath);

        internal static void Apply(GameObject prefab)
        {
            var source = Model();
            var body = prefab.GetComponent<CapsuleCollider>();
            if (!source || !body || !prefab.GetComponent<Character>())
                throw new InvalidOperationException("Stonelayer model/native body unavailable.");
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false; renderer.forceRenderingOff = true;
            }

            GameObject model = UnityEngine.Object.Instantiate(source, prefab.transform, false);
            model.name = ModelName;
            // Vertices are brought into the source root's local space, so the height span includes
            // child transforms but not the source's own placement.
            var vertices = source.GetComponentsInChildren<MeshFilter>()
                .SelectMany(m => m.sharedMesh.vertices.Select(v =>
                    source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
            float min = vertices.Min(v => v.y), max = vertices.Max(v => v.y), target = body.height * Height;
            float scale = target / (max - min);
            // Foot contact + the model's own horizontal visual center on the native centered capsule.
            model.transform.localScale = Vector3.one * scale;
            // Example: a capsule of height 2 with centre y 1 gives a target of 1.834. A model
            // spanning y 0 to 0.917 gets scale 2 and local y 1 − 0.917 − 0 = 0.083, so it runs
            // from 0.083 to 1.917.
            model.transform.localPosition = Vector3.up * (body.center.y - target * .5f - min * scale);
            foreach (var transform in model.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = prefab.layer;
            prefab.AddComponent<FarmSpiritSway>().Initialize(model.transform, body.center);
        }
    }
}
