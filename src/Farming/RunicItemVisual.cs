/*
 * Replaces the model, colliders and inventory icon of existing item prefabs with artwork loaded
 * from embedded resources. Each of the three install methods first checks the art and the prefab's
 * ItemDrop, ZNetView and Rigidbody. It then measures the model's mesh bounds and strips the
 * prefab's LOD groups, non-particle renderers, mesh filters and colliders. Next it puts a new
 * "attach" node in place, moves the new hierarchy onto the prefab's layer, adds a box collider
 * sized to the bounds and sets a single icon. Install centers a piece's model, while InstallHeld
 * and Apply's wand branch build a rotated mount that puts the grip anchor at the attach origin.
 * AddHeldLight hangs an inactive point light at the model's rune or tip anchor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Installs embedded artwork on Valheim's native carried-item and world-drop prefabs.
    /// The item data stays untouched apart from its icon; the drop keeps its rigidbody physics.
    /// </summary>
    internal static class RunicItemVisual
    {
        /// <summary>
        /// Loaded by the first Apply call and reused afterwards; if loading throws, it stays null
        /// and the next call tries again.
        /// </summary>
        private static AssetBundle bundle;

        /// <summary>
        /// wand true uses the CommandWand art with a grip mount and held light; false uses the
        /// offering model and icon from the bundle, centered. Any missing piece throws
        /// InvalidOperationException.
        /// </summary>
        internal static void Apply(GameObject prefab, bool wand)
        {
            if (!bundle)
            {
                // The resource is copied into a byte array because AssetBundle.LoadFromMemory
                // takes the bundle's bytes, not a stream.
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Fenvelor.Art.Items"))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Embedded runic item artwork is missing.");
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                        if (!bundle)
                        {
                            throw new InvalidOperationException("Runic item bundle could not load.");
                        }
                    }
                }
            }

            // Read on both paths, but its fields are only used when wand is true.
            BlenderPiece art = BlenderPieceVisual.CommandWand;
            GameObject sourceModel = wand
                ? EmbeddedArt.Asset<GameObject>(art.Resource, art.Model)
                : bundle.LoadAsset<GameObject>("assets/fenvelor/items/spiritofferingvisual.prefab");
            Sprite icon = wand
                ? EmbeddedArt.Asset<Sprite>(art.Resource, art.Icon)
                : bundle.LoadAsset<Sprite>("assets/fenvelor/items/spiritofferingicon.png");
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Every check up to the mesh test below runs before anything on the prefab is
            // destroyed, so a throw leaves the prefab unchanged.
            if (!sourceModel || !icon || !item || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<Rigidbody>())
            {
                throw new InvalidOperationException("Runic item visual or native item root is incomplete.");
            }

            MeshFilter[] meshes = sourceModel.GetComponentsInChildren<MeshFilter>(true);
            // The wand needs GripAnchor, the offering needs RuneSurface, and both need
            // RuneFXAnchor; Transform.Find with a plain name only looks at direct children of the
            // model root.
            if (meshes.Length == 0 || (wand
                ? !sourceModel.transform.Find("GripAnchor")
                : !sourceModel.transform.Find("RuneSurface"))
                || !sourceModel.transform.Find("RuneFXAnchor"))
            {
                throw new InvalidOperationException("Runic item mesh/rune surface is missing.");
            }

            // Starts from the first mesh and grows to cover every mesh's bounds, each taken in its
            // own mesh space; meshes.Length was checked above, so meshes[0] exists.
            Bounds bounds = meshes[0].sharedMesh.bounds;
            foreach (MeshFilter mesh in meshes)
            {
                bounds.Encapsulate(mesh.sharedMesh.bounds);
            }

            // Strip the source prefab's LODs, meshes and renderers; particle renderers stay.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                // DestroyImmediate removes the components at once, so the Find and AddComponent
                // calls further down never see the old LODs, renderers or colliders.
                UnityEngine.Object.DestroyImmediate(group);
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer))
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                }
            }
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(mesh);
            }
            // Remove every collider from the source prefab.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // Replace the old attach node. The wand gets a mount transform that aligns its
            // authored grip anchor; other items keep an unrotated bounds-centered visual.
            Transform oldAttach = prefab.transform.Find("attach");
            // Removed immediately so that the new node is the only child named "attach".
            if (oldAttach) UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
            GameObject visual = UnityEngine.Object.Instantiate(sourceModel, prefab.transform, false);
            if (wand)
            {
                Transform grip = visual.transform.Find("GripAnchor");
                if (!grip)
                    throw new InvalidOperationException("Wand grip anchor is missing.");
                // Worked example: with the grip at (0, 0.3, 0) and bounds center (0, 0.1, 0), the
                // mount sits at (0, 0.2, 0). The visual, rotated by grasp inside a mount rotated
                // by its inverse, ends up unrotated at -center (0, -0.1, 0), and its grip lands
                // exactly on the mount origin.
                Vector3 to = grip.localPosition;
                Quaternion grasp = Quaternion.Euler(90f, 0f, 0f);
                Transform mount = new GameObject("attach").transform;
                mount.SetParent(prefab.transform, false);
                mount.localPosition = to - bounds.center;
                mount.localRotation = Quaternion.Inverse(grasp);
                visual.name = "CommandWandVisual";
                visual.transform.SetParent(mount, false);
                visual.transform.localPosition = grasp * -to;
                visual.transform.localRotation = grasp;
                mount.gameObject.layer = prefab.layer;
                // Must run after the visual is parented and placed, because the light copies the
                // rune anchor's final world position.
                AddHeldLight(mount, visual.transform);
            }
            else
            {
                visual.name = "attach";
                visual.transform.localPosition = -bounds.center;
            }
            // The mount's layer was set above; this covers the instantiated model's whole
            // hierarchy, inactive children included.
            foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = prefab.layer;
            }

            // A box collider sized to the model's bounds replaces the removed colliders.
            BoxCollider lookup = prefab.AddComponent<BoxCollider>();
            lookup.center = Vector3.zero;
            // The collider sits at the prefab origin, which now matches the model's bounds center.
            // The 0.02 floor keeps every axis non-zero; for example, a flat model measuring 0.4 ×
            // 0.3 × 0 gets a 0.4 × 0.3 × 0.02 box.
            lookup.size = new Vector3(
                Mathf.Max(0.02f, bounds.size.x),
                Mathf.Max(0.02f, bounds.size.y),
                Mathf.Max(0.02f, bounds.size.z));

            // Replaces the whole icon array with this one sprite.
            item.m_itemData.m_shared.m_icons = new[] { icon };
            Jotunn.Logger.LogInfo("Fenvelor runic item artwork installed: " + prefab.name);
        }

        /// <summary>
        /// Installs a piece's embedded model and icon on a native item prefab, centered on the
        /// model's bounds.
        /// </summary>
        internal static void Install(GameObject prefab, BlenderPiece art)
        {
            // Follows the same steps as Apply's non-wand branch, but the model and icon come from
            // the given piece, and only a mesh is required, not any named anchors.
            GameObject sourceModel = EmbeddedArt.Asset<GameObject>(art.Resource, art.Model);
            Sprite icon = EmbeddedArt.Asset<Sprite>(art.Resource, art.Icon);
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!sourceModel || !icon || !item || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<Rigidbody>())
            {
                throw new InvalidOperationException(art.Label + " artwork or native item root is incomplete.");
            }
            MeshFilter[] meshes = sourceModel.GetComponentsInChildren<MeshFilter>(true);
            if (meshes.Length == 0)
            {
                throw new InvalidOperationException(art.Label + " model has no mesh.");
            }
            Bounds bounds = meshes[0].sharedMesh.bounds;
            foreach (MeshFilter mesh in meshes)
            {
                bounds.Encapsulate(mesh.sharedMesh.bounds);
            }
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(mesh);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            Transform oldAttach = prefab.transform.Find("attach");
            if (oldAttach) UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
            GameObject visual = UnityEngine.Object.Instantiate(sourceModel, prefab.transform, false);
            visual.name = "attach";
            // Shifting by -center puts the model's bounds center on the prefab origin, where the
            // box collider is centered.
            visual.transform.localPosition = -bounds.center;
            foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = prefab.layer;
            }
            BoxCollider lookup = prefab.AddComponent<BoxCollider>();
            lookup.center = Vector3.zero;
            lookup.size = new Vector3(Mathf.Max(0.02f, bounds.size.x), Mathf.Max(0.02f, bounds.size.y), Mathf.Max(0.02f, bounds.size.z));
            item.m_itemData.m_shared.m_icons = new[] { icon };
            Jotunn.Logger.LogInfo("Fenvelor " + art.Label + " artwork installed: " + prefab.name);
        }

        /// <summary>
        /// Installs a held tool's model so that its authored grip anchor sits at the item's
        /// attach point.
        /// </summary>
        internal static void InstallHeld(GameObject prefab, BlenderPiece art)
        {
            // Unlike Apply, the grip is read from the source model, not from the instance; both
            // give the same local position, because Instantiate copies local transforms.
            GameObject src = EmbeddedArt.Asset<GameObject>(art.Resource, art.Model);
            Sprite icon = EmbeddedArt.Asset<Sprite>(art.Resource, art.Icon);
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!src || !icon || !item || !prefab.GetComponent<ZNetView>() || !prefab.GetComponent<Rigidbody>())
                throw new InvalidOperationException(art.Label + " artwork or native item root is incomplete.");
            MeshFilter[] meshes = src.GetComponentsInChildren<MeshFilter>(true);
            Transform grip = src.transform.Find("GripAnchor");
            if (meshes.Length == 0 || !grip)
                throw new InvalidOperationException(art.Label + " mesh or grip anchor is missing.");
            Bounds bounds = meshes[0].sharedMesh.bounds;
            foreach (MeshFilter mesh in meshes)
                bounds.Encapsulate(mesh.sharedMesh.bounds);
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(group);
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(renderer is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(mesh);
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            Transform oldAttach = prefab.transform.Find("attach");
            if (oldAttach) UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
            // The mount (and child) layer must match the item for native lookup/pickup rays —
            // these prefabs' layer is not the default.
            Vector3 to = grip.localPosition;
            // A quarter turn about X; the mount takes its inverse and the visual takes the turn
            // itself, so the two cancel for the model's orientation.
            Quaternion grasp = Quaternion.Euler(90f, 0f, 0f);
            Transform mount = new GameObject("attach").transform;
            mount.SetParent(prefab.transform, false);
            // The mount origin lands where the grip ends up once the model is bounds-centered; see
            // the worked example in Apply.
            mount.localPosition = to - bounds.center;
            mount.localRotation = Quaternion.Inverse(grasp);
            mount.gameObject.layer = prefab.layer;
            // Parenting to the mount first lets the next two lines set the visual's pose in the
            // mount's space.
            GameObject visual = UnityEngine.Object.Instantiate(src, mount, false);
            visual.name = art.Visual;
            visual.transform.localPosition = grasp * -to;
            visual.transform.localRotation = grasp;
            foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = prefab.layer;
            BoxCollider lookup = prefab.AddComponent<BoxCollider>();
            lookup.center = Vector3.zero;
            lookup.size = new Vector3(
                Mathf.Max(0.02f, bounds.size.x),
                Mathf.Max(0.02f, bounds.size.y),
                Mathf.Max(0.02f, bounds.size.z));
            item.m_itemData.m_shared.m_icons = new[] { icon };
            Jotunn.Logger.LogInfo("Fenvelor " + art.Label + " artwork installed: " + prefab.name);
        }

        /// <summary>
        /// Call this only after the model is in its final place. The RuneFXAnchor is tried first,
        /// then TipFXAnchor, as direct children of model; if neither exists, it throws.
        /// </summary>
        internal static void AddHeldLight(Transform attach, Transform model)
        {
            Transform rune = model.Find("RuneFXAnchor") ?? model.Find("TipFXAnchor");
            if (!rune) throw new InvalidOperationException("Wand light anchor is missing.");
            GameObject equipped = new GameObject("equiped");
            equipped.transform.SetParent(attach, false);
            // Sets the world position, so the node keeps its spot under attach even though attach
            // is rotated.
            equipped.transform.position = rune.position;
            Light light = equipped.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.30f, 1.0f);
            light.range = 10f;
            light.intensity = 2.0f;
            light.shadows = LightShadows.None;
            equipped.layer = attach.gameObject.layer;
            // Left inactive, so the light shines only once something else activates this node.
            equipped.SetActive(false);
        }
    }
}
