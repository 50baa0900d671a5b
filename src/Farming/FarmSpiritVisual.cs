/*
 * Replaces a character prefab's own look with a spirit model from embedded artwork. The prefab's
 * renderers and LOD groups are switched off, and the model is added as a child. It is then scaled
 * to the capsule collider's height and stood on the capsule's base, and a FarmSpiritSway is
 * attached. Asset<T> loads one embedded bundle on first use and keeps it in a static field for
 * later lookups.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmSpiritVisual
    {
        private static AssetBundle bundle;
        internal const string ModelResource = "Fenvelor.Art.FarmSpiritV012";
        internal const string ModelPath = "assets/fenvelor/blender/farmspiritv012/farmspiritv012.prefab";

        internal static T Asset<T>(string path) where T : UnityEngine.Object
        {
            // The resource is read only while the cached bundle is unset. A missing resource or a
            // failed load throws and leaves the field unset, so the next call tries again.
            if (!bundle)
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenvelor.Art.Spirit") ?? throw new InvalidOperationException("Spirit/selection artwork missing."))
                using (MemoryStream data = new())
                {
                    input.CopyTo(data);
                    bundle = AssetBundle.LoadFromMemory(data.ToArray());
                    if (!bundle) throw new InvalidOperationException("Spirit/selection bundle could not load.");
                }
            return bundle.LoadAsset<T>(path);
        }

        internal static void Apply(GameObject prefab)
        {
            GameObject source = EmbeddedArt.Asset<GameObject>(ModelResource, ModelPath);
            CapsuleCollider anatomy = prefab.GetComponent<CapsuleCollider>();
            if (!source || !anatomy || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Spirit model/native body unavailable.");
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (Renderer old in prefab.GetComponentsInChildren<Renderer>(true))
            {
                old.enabled = false; old.forceRenderingOff = true;
            }
            GameObject visual = UnityEngine.Object.Instantiate(source, prefab.transform, false); visual.name = "FarmSpiritVisual";
            // Each vertex goes into world space and back into the model root's space, so the
            // height bounds include child offsets and scales.
            Vector3[] vertices = source.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
            float bottom = vertices.Min(v => v.y), top = vertices.Max(v => v.y), scale = anatomy.height / (top - bottom);
            visual.transform.localScale = Vector3.one * scale;
            // Example: a capsule of height 2 centred at y 1, with model bounds -0.5 to 1.5, gives
            // scale 1 and offset 0.5. That puts the model's lowest point at y 0, the capsule's
            // bottom.
            visual.transform.localPosition = Vector3.up * (anatomy.center.y - anatomy.height * 0.5f - bottom * scale);
            foreach (Transform visible in visual.GetComponentsInChildren<Transform>(true)) visible.gameObject.layer = prefab.layer;
            prefab.AddComponent<FarmSpiritSway>().Initialize(visual.transform, anatomy.center);
        }
    }
}
