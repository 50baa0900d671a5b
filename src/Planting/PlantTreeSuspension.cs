/*
 * Freezes a tree while PlantTreePatches.Reserved reports it as reserved, and puts it back when the
 * reservation ends. Suspending records the colliders' enabled flags and the rigidbody and
 * impact-effect settings, then turns them off, so Restore can return each one. Static helpers
 * measure the tree's visible mesh bounds for a given pose, choose an upright or lying rotation,
 * test a pose for overlapping world colliders and write a pose to the network object. While
 * suspended, a tree is registered with PlantTreeOutline, one shared component that redraws every
 * registered tree into a mask each frame and blits an outline onto the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Planting;

/// <summary>
/// Keeps a reserved tree perfectly still.
/// </summary>
internal sealed class PlantTreeSuspension : MonoBehaviour {
  private Rigidbody body;
  private Collider[] colliders;
  /// <summary>
  /// Enabled flag of each collider as it was when suspension began, kept in the same order as
  /// colliders so Restore can match them by index.
  /// </summary>
  private bool[] collisionStates;
  private ImpactEffect impact;
  private bool applied;
  /// <summary>
  /// Rigidbody settings recorded when suspension is applied and written back by Restore.
  /// </summary>
  private bool kinematic;
  private bool gravity;
  private bool collisions;
  private bool impactEnabled;
  private RigidbodyConstraints constraints;
  private ZNetView view;
  /// <summary>
  /// Time of the next reservation poll while the tree is not suspended.
  /// </summary>
  private float nextCheck;

  internal static void Attach(GameObject target) {
    var suspension = target.GetComponent<PlantTreeSuspension>();
    // AddComponent runs Awake first, so the cached references exist before Refresh freezes the
    // tree in this same call.
    if (!suspension) suspension = target.AddComponent<PlantTreeSuspension>();
    suspension.Refresh();
  }

  private void Awake() {
    view = GetComponent<ZNetView>();
    body = GetComponent<Rigidbody>();
    impact = GetComponent<ImpactEffect>();
    colliders = GetComponentsInChildren<Collider>(true);
  }

  private void FixedUpdate() {
    // While suspended, the freeze is re-applied every physics step; otherwise reservation is
    // polled at most every 0.25 seconds.
    if (applied || Time.time >= nextCheck) {
      nextCheck = Time.time + 0.25f;
      Refresh();
    }
  }

  private void Refresh() {
    bool reserved = PlantTreePatches.Reserved(gameObject);
    if (reserved && !applied) {
      applied = true;
      // The snapshot must be taken before the colliders are disabled below, or Restore would bring
      // back all-disabled states.
      collisionStates = colliders.Select(c => c.enabled).ToArray();
      if (body) {
        kinematic = body.isKinematic;
        gravity = body.useGravity;
        collisions = body.detectCollisions;
        constraints = body.constraints;
      }
      if (impact) {
        impactEnabled = impact.enabled;
        impact.enabled = false;
      }
      foreach (var collider in colliders) if (collider) collider.enabled = false;
      PlantTreeOutline.Add(this);
    } else if (!reserved && applied) Restore();
    // The freeze below runs on every call while reserved, so any other code that turns physics
    // back on is overridden on the next step.
    if (!reserved || !body) return;
    if (!body.isKinematic) {
      body.linearVelocity = Vector3.zero;
      body.angularVelocity = Vector3.zero;
    }
    body.useGravity = false;
    body.detectCollisions = false;
    body.isKinematic = true;
    body.constraints = RigidbodyConstraints.FreezeAll;
  }

  /// <summary>
  /// Combined renderer bounds for the visible tree, ignoring collision-only and
  /// unrelated child objects.
  /// </summary>
  internal static bool BoundsAt(GameObject prefab, Vector3 scale, Vector3 position, Quaternion rotation, out Bounds bounds) {
    bounds = default;
    bool found = false;
    if (!prefab) return false;
    // The submitted pose replaces the prefab root's own world placement.
    var submit = Matrix4x4.TRS(position, rotation, scale);
    foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
      if (!filter.sharedMesh) continue;
      var renderer = filter.GetComponent<MeshRenderer>();
      if (!renderer || !renderer.enabled) continue;
      var raw = filter.sharedMesh.bounds;
      // Maps mesh-local points to world, then into the prefab root's local space, then into the
      // submitted pose. A root at identity with a child at (0,2,0), submitted at (10,0,0), maps a
      // mesh-local origin to (10,2,0).
      var toWorldSpace = submit * prefab.transform.worldToLocalMatrix
        * filter.transform.localToWorldMatrix;
      // The three low bits of corner pick the sign on each axis, so corner 5 (binary 101) is the
      // (+x, -y, +z) corner.
      for (int corner = 0; corner < 8; corner++) {
        var sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
          (corner & 4) == 0 ? -1 : 1);
        var point = toWorldSpace.MultiplyPoint3x4(raw.center + Vector3.Scale(raw.extents, sign));
        // The first corner seeds a zero-size box, so the result does not also enclose the world
        // origin as a default Bounds would.
        if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
        else bounds.Encapsulate(point);
      }
    }
    return found;
  }

  /// <summary>Upright yaw with the longest visible axis pointing up and the lowest visible bound at the given bottom.</summary>
  internal static bool UprightPose(GameObject prefab, Vector3 scale, float yaw, Vector3 column,
      float bottom, out Vector3 position, out Quaternion rotation, out float top) {
    position = column;
    rotation = Quaternion.identity;
    top = bottom;
    if (!BoundsAt(prefab, scale, Vector3.zero, Quaternion.identity, out var bounds)) return false;
    var size = bounds.size;
    // Picks the longest unrotated axis, with ties going to y and then x. A size of (1,4,2) picks
    // right.
    var axis = size.y >= size.x && size.y >= size.z ? Vector3.up
      : size.x >= size.z ? Vector3.right : Vector3.forward;
    rotation = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.FromToRotation(axis, Vector3.up);
    if (!BoundsAt(prefab, scale, Vector3.zero, rotation, out var upright)) return false;
    // Shifts the pose so the upright bounds are centred on column in x and z and rest their lowest
    // point on bottom. With upright.center.x = 0.5 and column.x = 10, position.x is 9.5.
    position = new Vector3(column.x - upright.center.x, bottom - upright.min.y, column.z - upright.center.z);
    top = bottom + upright.size.y;
    return true;
  }

  /// <summary>Turn the longest visible axis to lie along the ground.</summary>
  internal static bool HorizontalPose(GameObject prefab, Vector3 scale,
      out Quaternion rotation, out Bounds bounds) {
    rotation = Quaternion.identity;
    if (!BoundsAt(prefab, scale, Vector3.zero, Quaternion.identity, out bounds)) return false;
    var size = bounds.size;
    var axis = size.y >= size.x && size.y >= size.z ? Vector3.up
      : size.x >= size.z ? Vector3.right : Vector3.forward;
    // Lays the longest axis along z. The returned bounds are measured at the origin under this
    // rotation.
    rotation = Quaternion.FromToRotation(axis, Vector3.forward);
    return BoundsAt(prefab, scale, Vector3.zero, rotation, out bounds);
  }

  /// <summary>True if the combined visible bounds overlap no world collider outside the tree.</summary>
  internal static bool ClearRestingPose(GameObject target, Vector3 position, Quaternion rotation) {
    if (!BoundsAt(target, target.transform.localScale, position, rotation, out var bounds)) return false;
    int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
      "piece_nonsolid", "character", "character_net", "character_noenv", "character_ghost", "vehicle");
    // The box is the world-aligned visible bounds grown by 0.05 on every side.
    int hits = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + Vector3.one * 0.05f,
      restingObstacles, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
    // A full buffer may have dropped hits, so the pose is treated as blocked.
    if (hits >= restingObstacles.Length) return false;
    for (int i = 0; i < hits; i++) {
      var collider = restingObstacles[i];
      // Colliders inside the tree's own hierarchy do not count as obstacles.
      if (collider && !collider.transform.IsChildOf(target.transform)) return false;
    }
    return true;
  }

  /// <summary>Move an already-spawned clone and make its network position authoritative.</summary>
  internal static bool ApplyPose(GameObject target, Vector3 position, Quaternion rotation) {
    var view = target.GetComponent<ZNetView>();
    // Only the owner may move the object; the ZDO writes below carry the pose to other clients.
    if (!view || !view.IsValid() || !view.IsOwner()) return false;
    target.transform.SetPositionAndRotation(position, rotation);
    view.GetZDO().SetPosition(position);
    view.GetZDO().SetRotation(rotation);
    return true;
  }

  internal static void Release(GameObject target) {
    var suspension = target.GetComponent<PlantTreeSuspension>();
    if (suspension) suspension.Restore();
  }

  private void Restore() {
    // Guarded so repeated calls from Release, Refresh or both do nothing.
    if (!applied) return;
    applied = false;
    PlantTreeOutline.Remove(this);
    // Colliders destroyed since the snapshot are skipped.
    for (int i = 0; i < colliders.Length; i++) if (colliders[i]) colliders[i].enabled = collisionStates[i];
    if (impact) impact.enabled = impactEnabled;
    if (body) {
      body.constraints = constraints;
      body.useGravity = gravity;
      body.detectCollisions = collisions;
      // Prefers the kinematic flag of the registered prefab's Rigidbody over the flag recorded at
      // suspension, and keeps non-owners kinematic.
      var prefab = view && view.IsValid() && ZNetScene.instance
        ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null;
      var original = prefab ? prefab.GetComponent<Rigidbody>() : null;
      body.isKinematic = (view && view.IsValid() && !view.IsOwner()) ||
        (original ? original.isKinematic : kinematic);
      if (!body.isKinematic) {
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
      }
    }
  }

  /// <summary>
  /// Removing the destroyed component keeps the outline set free of stale entries.
  /// </summary>
  private void OnDestroy() => PlantTreeOutline.Remove(this);

  /// <summary>
  /// One shared hit buffer of 128 colliders for every ClearRestingPose call.
  /// </summary>
  private static readonly Collider[] restingObstacles = new Collider[128];
}

/// <summary>Outlines only the suspended tree subjects.</summary>
internal sealed class PlantTreeOutline : MonoBehaviour {
  /// <summary>
  /// Suspended trees to outline; shared by all instances and emptied by Stop.
  /// </summary>
  private static readonly HashSet<PlantTreeSuspension> subjects = new();
  private static readonly int MaskId = Shader.PropertyToID("_FenvelorTreeMask");
  /// <summary>
  /// The single drawing component, created lazily by Add.
  /// </summary>
  private static PlantTreeOutline active;
  private Camera camera;
  private CommandBuffer commands;
  private Material mask;
  private Material outline;
  // Standing trees use an authored alpha-test shader. Its opaque and leaf
  // materials cannot share one mask shader, so keep a mask material per source material.
  private readonly Dictionary<Material, Material> treeMasks = new();
  private Shader treeMaskShader;

  internal static void Add(PlantTreeSuspension target) {
    // Headless instances never register trees or create the drawer.
    if (GUIManager.IsHeadless()) return;
    subjects.Add(target);
    if (active) return;
    var maskShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader");
    var outlineShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
    // If a shader is missing, active stays null and the next Add tries again, while the tree
    // remains registered.
    if (!maskShader || !outlineShader) return;
    active = new GameObject("Fenvelor suspended tree outlines").AddComponent<PlantTreeOutline>();
    active.mask = new Material(maskShader);
    active.outline = new Material(outlineShader);
    active.outline.SetColor("_Color", PlantTwinVisual.Color(true));
    // May be null, in which case DrawSubject draws nothing for standing trees.
    active.treeMaskShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/treeselectionmask.shader");
  }

  internal static void Remove(PlantTreeSuspension target) => subjects.Remove(target);

  private void LateUpdate() {
    var current = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
    // A new camera gets a fresh command buffer; the old one is detached and released first.
    if (current != camera) {
      Detach();
      camera = current;
      if (camera) {
        commands = new CommandBuffer { name = "Fenvelor suspended tree outlines" };
        camera.AddCommandBuffer(CameraEvent.AfterEverything, commands);
      }
    }

    if (commands == null) return;
    // The buffer is re-recorded from scratch every frame from the current subjects.
    commands.Clear();
    // Width and height of -1 size the mask to the camera's pixel size.
    commands.GetTemporaryRT(MaskId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.ARGB32);
    commands.SetRenderTarget(MaskId);
    commands.ClearRenderTarget(false, true, Color.clear);
    foreach (var target in subjects.Where(s => s)) {
      // Objects with a TreeBase component count as standing trees and use the per-material
      // alpha-tested masks.
      DrawSubject(commands, target.gameObject, target.GetComponent<TreeBase>() != null,
        camera, mask, treeMaskShader, treeMasks);
    }
    commands.Blit(MaskId, BuiltinRenderTextureType.CameraTarget, outline, 0);
    commands.ReleaseTemporaryRT(MaskId);
  }

  /// <summary>
  /// For standing trees, keeps only renderers of the LOD level the camera would show, so the
  /// outline matches the visible mesh.
  /// </summary>
  internal static Renderer[] RenderersFor(GameObject target, Camera camera, bool standing) {
    var all = target.GetComponentsInChildren<MeshRenderer>().Cast<Renderer>().ToArray();
    if (!standing || !camera) return all;
    var excluded = new HashSet<Renderer>();
    foreach (var group in target.GetComponentsInChildren<LODGroup>()) {
      var lods = group.GetLODs();
      if (lods.Length == 0) continue;
      var scale = group.transform.lossyScale;
      float size = group.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
      float projected = camera.orthographic
        ? 2f * camera.orthographicSize
        : 2f * Vector3.Distance(camera.transform.position, group.transform.TransformPoint(group.localReferencePoint))
          * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
      // Screen-relative height. For size 10, bias 1, distance 20 and a 60 degree field of view,
      // projected is about 23.09 and height about 0.433, which picks the first LOD whose
      // transition height is at most 0.433.
      float height = size * QualitySettings.lodBias / Mathf.Max(0.001f, projected);
      int level = Array.FindIndex(lods, lod => height >= lod.screenRelativeTransitionHeight);
      // Clamped by maximumLODLevel. A level of -1 means smaller than every threshold, and then no
      // LOD renderer is kept.
      if (level >= 0) level = Mathf.Min(lods.Length - 1, Mathf.Max(level, QualitySettings.maximumLODLevel));
      var visible = new HashSet<Renderer>(level >= 0 ? lods[level].renderers : Array.Empty<Renderer>());
      // Renderers in any other LOD level are dropped; renderers outside every LOD group stay.
      foreach (var renderer in lods.SelectMany(lod => lod.renderers)) if (!visible.Contains(renderer)) excluded.Add(renderer);
    }
    return all.Where(renderer => !excluded.Contains(renderer)).ToArray();
  }

  /// <summary>
  /// Copies the source's texture, tiling, cutoff and colour alpha so the mask cuts out the same
  /// leaf pixels. Missing properties fall back to a white texture, a cutoff of 0.5 and an alpha of
  /// 1.
  /// </summary>
  internal static void ConfigureMask(Material source, Material target) {
    bool texture = source && source.HasProperty("_MainTex");
    target.SetTexture("_MainTex", texture ? source.GetTexture("_MainTex") : Texture2D.whiteTexture);
    target.SetTextureScale("_MainTex", texture ? source.GetTextureScale("_MainTex") : Vector2.one);
    target.SetTextureOffset("_MainTex", texture ? source.GetTextureOffset("_MainTex") : Vector2.zero);
    target.SetFloat("_Cutoff", source && source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : 0.5f);
    target.SetFloat("_Alpha", source && source.HasProperty("_Color") ? source.GetColor("_Color").a : 1f);
  }

  internal static void DrawSubject(CommandBuffer buffer, GameObject target, bool standing,
      Camera camera, Material solidMask, Shader treeShader, Dictionary<Material, Material> cache) {
    foreach (var renderer in RenderersFor(target, camera, standing)) {
      if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
      var materials = renderer.sharedMaterials;
      for (int slot = 0; slot < materials.Length; slot++) {
        Material maskMaterial = solidMask;
        var material = materials[slot];
        if (standing) {
          // Empty material slots are skipped for standing trees, since no mask can be built for
          // them.
          if (!treeShader || !material) continue;
          if (!cache.TryGetValue(material, out maskMaterial)) {
            maskMaterial = new Material(treeShader);
            cache.Add(material, maskMaterial);
          }
          // Settings are copied on every draw, not only when the cached material is created.
          ConfigureMask(material, maskMaterial);
        }
        // The slot is used as the submesh index so each submesh is drawn with its own mask.
        buffer.DrawRenderer(renderer, maskMaterial, slot, 0);
      }
    }
  }

  private void Detach() {
    if (camera && commands != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, commands);
    commands?.Release();
    commands = null;
    camera = null;
  }

  internal static void Stop() {
    subjects.Clear();
    // Destroying the drawer runs its OnDestroy, which releases the camera buffer and materials.
    if (active) Destroy(active.gameObject);
    active = null;
  }

  private void OnDestroy() {
    Detach();
    if (mask) Destroy(mask);
    if (outline) Destroy(outline);
    // Frees the materials created in Add and the per-source masks created in DrawSubject.
    foreach (var material in treeMasks.Values) if (material) Destroy(material);
    treeMasks.Clear();
  }
}
