/*
 * Replaces a native character prefab's look with an embedded model and finds parts of that model.
 * Apply disables the prefab's LOD groups and renderers and adds the model as a child named
 * ModelName. It scales the model to 0.917 of the capsule height, stands it on the capsule bottom,
 * moves it to the prefab's layer and adds a sway component. Tip and Slack look up the rod tip and
 * the slack renderer, returning null when absent.
 */
using Fenvelor.Farming;
using System;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Fishing
{
    internal static class FishingSpiritVisual
    {
        internal const string Resource = "Fenvelor.Art.FishingSpiritV001";
        internal const string ModelPath = "assets/fenvelor/blender/fishingspiritv001/fishingspiritv001.prefab";
        internal const string ModelName = "FishingSpiritModel";
        internal const string RodTip = "RodTip";
        internal const string SlackPart = "hide while casting";
        internal const float Height = 0.917f;
        internal const float CapsuleHeight = 2f;
        internal const float CapsuleRadius = 0.5f;

        internal static GameObject Model()
        { return EmbeddedArt.Asset<GameObject>(Resource, ModelPath); }

        internal static void Apply(GameObject prefab)
        {
            GameObject source = Model(); CapsuleCollider col = prefab.GetComponent<CapsuleCollider>();
            // Setup fails with an exception rather than leaving a body without a visible model.
            if (!source || !col || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Netcaster model/native body unavailable.");
            // Hide the native body's LODs and renderers; the embedded model is the
            // only visible mesh.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
            GameObject visual = UnityEngine.Object.Instantiate(source, prefab.transform, false); visual.name = ModelName;
            // Scale the model's meshes to a share of the capsule height and stand
            // them on the capsule's bottom.
            Vector3[] points = source.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
            float lowest = points.Min(v => v.y), highest = points.Max(v => v.y), height = col.height * Height;
            float scale = height / (highest - lowest); visual.transform.localScale = Vector3.one * scale;
            // Example: capsule height 2 and center y 1 give a height of 1.834. A model spanning
            // -0.1 to 0.816 gets scale about 2 and position 0.283, which puts its bottom at 0.083,
            // the capsule bottom minus the spare height.
            visual.transform.localPosition = Vector3.up * (col.center.y - height * .5f - lowest * scale);
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            prefab.AddComponent<FarmSpiritSway>().Initialize(visual.transform, col.center);
        }

        internal static Transform Tip(Transform body)
        { Transform visual = body ? body.Find(ModelName) : null; return visual ? visual.Find(RodTip): null; }
        internal static Renderer Slack(Transform body)
        { Transform visual = body ? body.Find(ModelName) : null; return visual ? visual.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.Contains(SlackPart)) : null; }
    }
}
