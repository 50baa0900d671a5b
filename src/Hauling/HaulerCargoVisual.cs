/*
 * Builds, on clients that are not headless, a scaled-down mesh copy of the first item unpacked
 * from the hauler's packed cargo and hangs it under the spirit with a short red line. LateUpdate
 * runs at most four times a second. It stops early while the cargo bytes compare equal to the last
 * array seen, and rebuilds only when the first item's prefab-name hash changes. A hash of 0 means
 * nothing to show: the copy is destroyed and the line hidden. The line and its material are made
 * once and kept until OnDestroy.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling;

// Shows the first carried item as a small cosmetic copy with a tether.
internal sealed class HaulerCargoVisual : MonoBehaviour {
    private HaulerSpirit spirit;
    private GameObject cargo;
    private LineRenderer tether;
    private Material tetherMaterial;
    /// <summary>
    /// Stable hash of the shown item's drop prefab name; 0 when nothing is shown.
    /// </summary>
    private int shown;
    private float next;
    private byte[] cargoBytes;

    private void Awake() => spirit = GetComponent<HaulerSpirit>();

    private void LateUpdate() {
        if (GUIManager.IsHeadless() || !spirit || Time.unscaledTime < next) return;
        next = Time.unscaledTime + .25f;
        HaulerState state = spirit.State;
        ItemDrop.ItemData item = null;
        if (state == null || FarmCargo.Equal(cargoBytes, state.Cargo)) return;
        // Stored before unpacking, so bytes that fail to unpack are not retried until the cargo
        // changes.
        cargoBytes = state.Cargo;
        try {
            if (state != null) {
                List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(state.Cargo);
                if (cargo.Count > 0) item = cargo[0];
            }
        } catch { return; }
        int fingerprint = item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        if (shown == fingerprint) return;
        shown = fingerprint;
        if (cargo) Destroy(cargo);
        cargo = null;
        if (tether) tether.enabled = fingerprint != 0;
        if (fingerprint == 0) return;

        cargo = new GameObject("Cosmetic carried item");
        cargo.transform.SetParent(transform, false);
        foreach (Renderer renderer in item.m_dropPrefab.GetComponentsInChildren<Renderer>(true)) {
            Mesh mesh = renderer.GetComponent<MeshFilter>() ?
                renderer.GetComponent<MeshFilter>().sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
            if (!mesh) continue;
            GameObject part = new(renderer.name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(cargo.transform, false);
            // Maps each renderer into the prefab root's space, so the copied parts keep their
            // layout under the new parent.
            Matrix4x4 local = item.m_dropPrefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            part.transform.localPosition = local.GetColumn(3);
            part.transform.localRotation = local.rotation;
            part.transform.localScale = local.lossyScale;
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        Renderer[] renderers = cargo.GetComponentsInChildren<Renderer>();
        if (renderers.Length > 0) {
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            const float floraScale = .28f;
            // Fits the largest side to 0.28 units, so a 1.4-unit item gets scale 0.2; the .01
            // floor avoids dividing by a near-zero size.
            float scale = floraScale / Mathf.Max(.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            Vector3 boundsCenter = transform.InverseTransformPoint(bounds.center);
            cargo.transform.localScale = Vector3.one * scale;
            // Bounds were measured at scale 1, so scaling the centre by the same factor and
            // subtracting it puts the item's middle 0.36 below the spirit.
            cargo.transform.localPosition = new Vector3(0, -.36f, 0) - boundsCenter * scale;
        }
        if (!tether) {
            tetherMaterial = new Material(Shader.Find("Sprites/Default"));
            tether = BoundaryRing.Line(transform, tetherMaterial, "Cargo tether", new Color(1, .14f, .1f, .55f), false);
            tether.useWorldSpace = false;
            tether.positionCount = 2;
            tether.widthMultiplier = .016f;
            tether.SetPosition(0, Vector3.down * .167f);
            tether.SetPosition(1, Vector3.down * .26f);
        }
        tether.enabled = true;
    }

    private void OnDestroy() {
        if (cargo) Destroy(cargo);
        if (tetherMaterial) Destroy(tetherMaterial);
    }
}
