/*
 * Replaces the visible model, collider, attach point and icon of an existing item prefab with
 * embedded artwork, keeping the prefab's ItemDrop, ZNetView and Rigidbody as the working root.
 * Apply handles the command wand and the spirit offering: offering art comes from an asset bundle
 * read out of the assembly on first use, and wand art comes from EmbeddedArt. Install does the
 * same swap for any BlenderPiece without the anchor checks. The wand also gets a held light beside
 * its model. SpinMotion is a separate component that turns its transform steadily about a fixed
 * tilted axis.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class RunicItemVisual
    {
        // The artist owns shape and texture; the native root owns physics and pickup.
        private static AssetBundle bundle;

        internal static void Apply(GameObject prefab, bool wand)
        {
            // The if governs the whole using block, so the resource is read only while no bundle
            // is loaded. The stream is copied into memory because AssetBundle.LoadFromMemory needs
            // a byte array. A missing resource or a bundle that will not load throws instead of
            // leaving the field empty.
            if (!bundle)
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenvelor.Art.Items")
                ?? throw new InvalidOperationException("Embedded runic item artwork is missing."))
            using (MemoryStream copy = new MemoryStream()) {
                source.CopyTo(copy);
                bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                if (!bundle) throw new InvalidOperationException("Runic item bundle could not load.");
            }

            // The wand flag picks the source: the CommandWand model and icon from EmbeddedArt, or
            // else the spirit offering prefab and icon from the loaded bundle.
            BlenderPiece art = BlenderPieceVisual.CommandWand; GameObject source2 = wand ? EmbeddedArt.Asset<GameObject>(art.Resource, art.Model) : bundle.LoadAsset<GameObject>("assets/fenvelor/items/spiritofferingvisual.prefab"); Sprite icon = wand ? EmbeddedArt.Asset<Sprite>(art.Resource, art.Icon) : bundle.LoadAsset<Sprite>("assets/fenvelor/items/spiritofferingicon.png"); ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Everything is checked before the prefab is touched, so a failure throws while the
            // prefab still has its old visuals.
            if (!source2 || !icon || !item || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<Rigidbody>()) throw new InvalidOperationException("Runic item visual or native item root is incomplete.");
            MeshFilter[] meshes = source2.GetComponentsInChildren<MeshFilter>(true);
            // The wand must carry a GripAnchor and the offering a RuneSurface; both need a
            // RuneFXAnchor.
            if (meshes.Length == 0 || (!source2.transform.Find(wand ? "GripAnchor" : "RuneSurface") || !source2.transform.Find("RuneFXAnchor"))) throw new InvalidOperationException("Runic item mesh/rune surface is missing.");
            // One box enclosing every mesh's bounds. Its center is used to center the art on the
            // prefab and its size sets the collider.
            Bounds bounds = meshes[0].sharedMesh.bounds; foreach (MeshFilter mesh in meshes) bounds.Encapsulate(mesh.sharedMesh.bounds);

            // Strips the prefab's old visuals and colliders. ParticleSystemRenderers are kept, so
            // any particle effects on the prefab survive.
            foreach (LODGroup old in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(old);
            foreach (Renderer old in prefab.GetComponentsInChildren<Renderer>(true)) if (!(old is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(old);
            foreach (MeshFilter old in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(old);
            foreach (Collider old in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(old);
            // The old attach child is removed so the new art, or the wand's new attach object, is
            // the only one with that name.
            Transform oldAttach = prefab.transform.Find("attach"); if (oldAttach) UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
            GameObject visual = UnityEngine.Object.Instantiate(source2, prefab.transform, false);
            if (wand) {
                // Places the grip at the attach origin without moving the model. Relative to
                // attach the visual sits at flip * -rest, so the grip lands at flip * -rest + flip
                // * rest = 0. In prefab space the visual origin is (rest - bounds.center) +
                // Inverse(flip) * (flip * -rest) = -bounds.center, and the two rotations cancel.
                // The net placement matches the offering branch.
                Transform grip = visual.transform.Find("GripAnchor") ?? throw new InvalidOperationException("Wand grip anchor is missing."); Vector3 rest = grip.localPosition; Quaternion flip = Quaternion.Euler(90f, 0f, 0f);
                Transform attach = new GameObject("attach").transform; attach.SetParent(prefab.transform, false); attach.localPosition = rest - bounds.center; attach.localRotation = Quaternion.Inverse(flip);
                visual.name = "CommandWandVisual"; visual.transform.SetParent(attach, false); visual.transform.localPosition = flip * -rest; visual.transform.localRotation = flip;
                attach.gameObject.layer = prefab.layer;
                // Keep the held light factory beside, not inside, the spinning visual.
                AddHeldLight(attach, visual.transform);
            }
            else { visual.name = "attach"; visual.transform.localPosition = -bounds.center; }
            // Every child of the art takes the prefab's layer, including inactive ones.
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = prefab.layer;
            BoxCollider collider = prefab.AddComponent<BoxCollider>(); collider.center = Vector3.zero;
            // Each side is at least 0.02, so a flat model with a height of 0 still gets a collider
            // 0.02 thick.
            collider.size = new Vector3(Mathf.Max(0.02f, bounds.size.x), Mathf.Max(0.02f, bounds.size.y), Mathf.Max(0.02f, bounds.size.z));
            // The icon list is replaced with only the new icon.
            item.m_itemData.m_shared.m_icons = new[] { icon };
            Jotunn.Logger.LogInfo("Fenvelor runic item artwork installed: " + prefab.name);
        }

        /// <summary>
        /// Same strip, center and collider steps as the offering branch of Apply, for any
        /// BlenderPiece. It needs at least one mesh and no named anchors, and adds no light.
        /// </summary>
        internal static void Install(GameObject prefab, BlenderPiece art)
        {
            GameObject source = EmbeddedArt.Asset<GameObject>(art.Resource, art.Model);
            Sprite icon = EmbeddedArt.Asset<Sprite>(art.Resource, art.Icon);
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!source || !icon || !item || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<Rigidbody>()) throw new InvalidOperationException(art.Label + " artwork or native item root is incomplete.");
            MeshFilter[] meshes = source.GetComponentsInChildren<MeshFilter>(true);
            if (meshes.Length == 0) throw new InvalidOperationException(art.Label + " model has no mesh.");
            Bounds bounds = meshes[0].sharedMesh.bounds; foreach (MeshFilter mesh in meshes) bounds.Encapsulate(mesh.sharedMesh.bounds);

            // Keep the native ItemDrop/ZNetView root and remove upstream visual proxies.
            foreach (LODGroup old in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(old);
            foreach (Renderer old in prefab.GetComponentsInChildren<Renderer>(true)) if (!(old is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(old);
            foreach (MeshFilter old in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(old);
            foreach (Collider old in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(old);
            Transform oldAttach = prefab.transform.Find("attach"); if (oldAttach) UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
            GameObject visual = UnityEngine.Object.Instantiate(source, prefab.transform, false);
            visual.name = "attach"; visual.transform.localPosition = -bounds.center;
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = prefab.layer;
            BoxCollider collider = prefab.AddComponent<BoxCollider>(); collider.center = Vector3.zero;
            collider.size = new Vector3(Mathf.Max(0.02f, bounds.size.x), Mathf.Max(0.02f, bounds.size.y), Mathf.Max(0.02f, bounds.size.z));
            item.m_itemData.m_shared.m_icons = new[] { icon };
            Jotunn.Logger.LogInfo("Fenvelor " + art.Label + " artwork installed: " + prefab.name);
        }

        /// <summary>
        /// The light object is parented to attach but placed at the rune or tip anchor's world
        /// position. Because of that, the caller must add the model under attach before calling.
        /// </summary>
        internal static void AddHeldLight(Transform attach, Transform model)
        {
            // RuneFXAnchor is tried first, then TipFXAnchor.
            Transform anchor = model.Find("RuneFXAnchor") ?? model.Find("TipFXAnchor");
            if (!anchor) throw new InvalidOperationException("Wand light anchor is missing.");
            GameObject heldLight = new GameObject("equiped");
            // Valheim activates this object on equip and hierarchically owns its light.
            // Keep it outside the replicated visual tree so only this local copy glows.
            heldLight.transform.SetParent(attach, false); heldLight.transform.position = anchor.position;
            Light light = heldLight.AddComponent<Light>(); light.type = LightType.Point;
            light.color = new Color(0.30f, 0.85f, 1f); light.range = 10f; light.intensity = 1.5f;
            // It starts inactive, so it gives no light until something activates it.
            light.shadows = LightShadows.Soft; heldLight.layer = attach.gameObject.layer; heldLight.SetActive(false);
        }
    }

    /// <summary>
    /// Each frame it sets the local rotation to the rest rotation times a turn about Axis. One full
    /// turn takes Period seconds: 360 / 14 ≈ 25.7 degrees per second.
    /// </summary>
    internal sealed class SpinMotion : MonoBehaviour
    {
        internal static readonly Vector3 Axis = new Vector3(-0.21f, 0.89f, 0.41f).normalized;
        internal const string SpinPrefix = "Spin ";
        internal const float Period = 14f;
        private Quaternion rest;
        /// <summary>
        /// The rest rotation is read once at Start, so rotation set by other code after that is
        /// overwritten every LateUpdate.
        /// </summary>
        private void Start() => rest = transform.localRotation;
        /// <summary>
        /// The angle comes from Time.time, not from time since Start. Every instance is at the same
        /// turn offset from its own rest rotation.
        /// </summary>
        private void LateUpdate() => transform.localRotation = rest * Quaternion.AngleAxis(Time.time * (360f / Period), Axis);
    }
}
