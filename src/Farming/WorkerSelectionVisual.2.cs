/*
 * Draws, on the local client and only while the command wand is in the right hand, an outline
 * around one chosen subject and its linked chests, plus faint arcs carrying sparks from the
 * subject to each chest. LateUpdate picks that subject anew each frame in a fixed priority: a
 * mining post, a General's upgrade station, a planting post or its upgrade, a vault, a haul post,
 * a farm post, and finally the selected or hovered spirit. Every path shares the same state.
 * `worker` names the current subject, Build creates the materials and the effects root,
 * SetConnections rebuilds arcs only when the target list changes, Animate moves them every frame,
 * and a camera command buffer draws the outline. Hide tears everything down and runs before each
 * subject change, so materials and effect objects from the previous subject are destroyed.
 */
using Jotunn.Managers;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Vault;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Farming
{
    // Outlines the selected worker or post together with its assigned chests and draws
    // pulsing connections from it to each of them while the command wand is held.
    internal sealed class WorkerSelectionVisual : MonoBehaviour
    {
        /// <summary>
        /// The transform the current visuals belong to; comparing it with the newly chosen subject
        /// decides whether everything is rebuilt. Hide sets it to null.
        /// </summary>
        private Transform worker;
        /// <summary>
        /// Set only on the spirit path. The Present methods treat a non-null value as a leftover
        /// spirit selection and rebuild, and the spirit path stops drawing while it is null.
        /// </summary>
        private Character character;
        private CapsuleCollider capsule;
        private GameObject effects;
        private GameObject sparkPrefab;
        private Camera camera;
        /// <summary>
        /// Attached at CameraEvent.AfterEverything on `camera` and refilled every frame with the
        /// outline draw; it is replaced whenever the camera changes.
        /// </summary>
        private CommandBuffer commands;
        private Material mask;
        private Material outline;
        private Material trailMaterial;
        private MaterialPropertyBlock properties;
        private Color color;
        /// <summary>
        /// Unscaled time at which the targets and outlined renderers are next refreshed; setting it
        /// to zero forces a refresh on the next frame.
        /// </summary>
        private float next;
        /// <summary>
        /// Renderers handed to the outline draw: the subject's meshes followed by those of every
        /// target.
        /// </summary>
        private readonly List<Renderer> subjects = new List<Renderer>();
        private readonly List<Connection> connections = new List<Connection>();

        /// <summary>
        /// Center is kept in the target's local space, so the arc's end follows the chest if it
        /// moves. From is null for plain connections, which start at the origin passed to Animate.
        /// </summary>
        private sealed class Connection
        {
            internal Transform Target;
            internal Transform From;
            internal Vector3 Center;
            internal GameObject Root;
            internal LineRenderer Line;
            internal Renderer[] Sparks;
        }

        /// <summary>
        /// Hauler wins over planting. For example, Tint(true, true, true) still returns the red,
        /// and Tint(false, false, false) returns the light blue used for farm posts.
        /// </summary>
        internal static Color Tint(bool hauler, bool planting, bool tree)
            => hauler ? new Color(1f, 0.12f, 0.09f, 1f)
                : planting ? Planting.PlantTwinVisual.Color(tree) : new Color(0.3f, 0.85f, 1f, 1f);

        // Lifted above the straight line and rounded at both ends, so the sparks
        // arc between their ends rather than cutting through the terrain.
        internal static Vector3 TrailPoint(Vector3 from, Vector3 to, float t)
        {
            t = Mathf.Clamp01(t);
            // The lift is sin(tπ) times a height capped at 0.8. Ends 5 apart peak at 5 × 0.09 =
            // 0.45 at t = 0.5; ends 20 apart would give 1.8 and are capped to 0.8. The lift is
            // zero at both ends.
            return Vector3.Lerp(from, to, t)
                + Vector3.up * (Mathf.Sin(t * Mathf.PI)
                    * Mathf.Min(0.8f, Vector3.Distance(from, to) * 0.09f));
        }

        /// <summary>
        /// All three conditions must hold; the caller passes a non-null target as `selected`.
        /// </summary>
        internal static bool VisibleWithWand(bool selected, bool alive, bool equipped)
            => selected && alive && equipped;

        /// <summary>
        /// The collider centre is local, so it is scaled component by component, rotated and then
        /// offset. Pivot (0,0,0), identity rotation, scale (2,2,2) and centre (0,1,0) give (0,2,0).
        /// </summary>
        internal static Vector3 BodyMiddle(Vector3 pivot, Quaternion rotation, Vector3 scale, Vector3 capsuleCenter)
            => pivot + rotation * Vector3.Scale(scale, capsuleCenter);

        // Hauling nominates chests in the route table (every link names a chest, whatever
        // side of the route, so a source-only chest still shows assigned); farming stores
        // links on the post.
        internal static List<FarmStorageState.Link> AssignmentLinks(
            ZDO post,
            bool planting,
            bool tree,
            HaulerState hauling)
        {
            // With hauler state the post arguments are ignored. Both ends of every route are
            // flattened, null ends are dropped, the first link per chest is kept and the list is
            // cut to 20.
            if (hauling != null)
                return hauling.Routes
                    .SelectMany(r => new[] { r.From, r.To })
                    .Where(l => l != null)
                    .GroupBy(l => l.Chest)
                    .Select(g => g.First())
                    .Take(20)
                    .ToList();

            // A null post yields an empty list, and so does a failed read, since nothing is added
            // unless the read succeeds.
            var list = new List<FarmStorageState.Link>();
            if (post == null) return list;
            // Planting posts read their role through PlantStorage; other posts decode the storage
            // byte array kept on the post's ZDO.
            if (planting
                    ? PlantStorage.ReadRole(post, false, tree, out var planted)
                    : FarmStorageState.TryRead(post.GetByteArray("fenvelor.storage.v1"), out planted))
                list.AddRange(planted.Chests);
            // Non-tree planting posts also add the chests of the role read with the true flag.
            // Duplicates are left here and removed after the links resolve to transforms.
            if (planting && !tree && PlantStorage.ReadRole(post, true, false, out var planting2))
                list.AddRange(planting2.Chests);
            return list;
        }

        private void LateUpdate()
        {
            // Nothing is drawn on a dedicated server.
            if (GUIManager.IsHeadless()) return;
            var player = Player.m_localPlayer;
            // No local player or a dead one removes all visuals, including the command buffer.
            if (!player || player.IsDead()) { Hide(); return; }
            bool equipped = FarmCommandWand.IsWand(player.GetRightItem());
            if (!equipped) { Hide(); return; }
            // Each kind takes the first non-null selection from its selection class or panels.
            var selectedFarm = FarmCommandWand.SelectedSpirit;
            var selectedHauler = HaulerSelection.SelectedSpirit ?? HaulerPanel.SelectedSpirit
                ?? HaulerCargoPanel.SelectedSpirit;
            var selectedGeneral = GeneralSelection.SelectedSpirit
                ?? GeneralPanel.SelectedSpirit ?? GeneralCargoPanel.SelectedSpirit
                ?? GeneralTrayPanel.SelectedSpirit;
            var selectedMining = MiningSelection.SelectedSpirit ?? MiningCargoPanel.SelectedSpirit;
            var hovered = player.GetHoverObject();
            // Looking directly at any spirit also makes it the selected aide.
            var hoveredHauler = hovered ? hovered.GetComponentInParent<HaulerSpirit>() : null;
            var hoveredFarm = hovered ? hovered.GetComponentInParent<FarmSpirit>() : null;
            var hoveredGeneral = hovered ? hovered.GetComponentInParent<GeneralSpirit>() : null;
            var hoveredMining = hovered ? hovered.GetComponentInParent<MiningSpirit>() : null;
            // The station lookup runs only when the hovered object belongs to none of the four
            // spirit kinds.
            if (!hoveredGeneral && !hoveredFarm && !hoveredHauler && !hoveredMining && hovered)
            {
                var station = GeneralStations.Root(hovered);
                var state = GeneralRecord.Read(GeneralRecord.Assigned(
                    station ? station.GetComponent<ZNetView>()?.GetZDO() : null));
                // Looking at a station selects the aide assigned to it.
                if (state != null) hoveredGeneral = FarmRecoveryRecord.Instance<GeneralSpirit>(
                    GeneralRecord.Worker(state));
            }
            // Hovering any spirit overwrites all four selections, so kinds that are not hovered
            // become null and only the hovered kind stays selected.
            if (hoveredHauler || hoveredFarm || hoveredGeneral || hoveredMining)
            {
                selectedHauler = hoveredHauler;
                selectedFarm = hoveredFarm;
                selectedGeneral = hoveredGeneral;
                selectedMining = hoveredMining;
            }
            // A mining attachment being placed nominates the post nearest to it.
            var mineGhost = player.m_placementGhost && player.m_placementGhost.activeInHierarchy
                ? player.m_placementGhost.GetComponent<MiningAttachment>() : null;
            // The attachment being aimed at, resolvable to its post whoever built it.
            var mineAim = hovered ? hovered.GetComponentInParent<MiningAttachment>() : null;
            // Hovering a mining station nominates it and brings up its assigned chests.
            var miningPost = MiningSelection.SelectedPost ?? MiningPanel.SelectedPost
                ?? (mineGhost ? MiningAttachment.Nearest(mineGhost.transform.position)
                    : mineAim ? mineAim.BoundPost()
                    : hovered && !hoveredMining ? hovered.GetComponentInParent<MiningPost>() : null);
            // A mining post takes precedence over every later check unless a mining spirit is
            // selected or hovered.
            if (miningPost && !selectedMining) { PresentMiningPost(miningPost, mineGhost); return; }
            var runeGhost = player.m_placementGhost && player.m_placementGhost.activeInHierarchy
                ? player.m_placementGhost : null;
            // The General's own upgrades show first, presenting their station's targets.
            var recoveryGhost = runeGhost
                ? runeGhost.GetComponent<WorkerUpgrades>() : null;
            var recovery = recoveryGhost
                ? recoveryGhost : hovered ? hovered.GetComponentInParent<WorkerUpgrades>() : null;
            // Role 0 is handled here as a General's upgrade. If no home station is found, the code
            // falls through to the post checks below.
            if (recovery && recovery.Role == 0)
            {
                var home = WorkerUpgrades.GeneralHome(recovery.transform.position, out var station);
                if (home != null)
                {
                    // Targets are passed as a function so they are recomputed on each 0.2 s
                    // refresh rather than fixed when presentation starts.
                    PresentUpgrades(station.transform, GeneralSelection.Color,
                        () => WorkerUpgrades.GeneralTargets(home, recoveryGhost));
                    return;
                }
            }
            // Only a post hovered directly, not through a farm spirit, counts here, and only
            // planting posts are taken; other farm posts are handled further down.
            var hoveredPost = hovered && !hoveredFarm ? hovered.GetComponentInParent<FarmPost>() : null;
            // A ghost upgrade is matched to the nearest post, passing whether its role is 2; a
            // placed upgrade uses the post it is bound to.
            var recoveryPost = recovery && recovery.Role != 0
                ? (recoveryGhost ? WorkerUpgrades.Nearest(recoveryGhost.transform.position, recoveryGhost.Role == 2)
                    : recovery.BoundPost())
                : hoveredPost && hoveredPost.IsPlanting ? hoveredPost : null;
            if (recoveryPost)
            {
                // The tint follows the post's tree or crop twin.
                var twin = recoveryPost.GetComponent<Planting.PlantingPost>().IsTree;
                PresentUpgrades(recoveryPost.transform, Tint(false, true, twin),
                    () => WorkerUpgrades.VisualTargets(recoveryPost, recoveryGhost));
                return;
            }
            var vaultGhost = runeGhost ? runeGhost.GetComponent<VaultUpgrade>() : null;
            var vaultUpgrade = vaultGhost
                ? vaultGhost : hovered ? hovered.GetComponentInParent<VaultUpgrade>() : null;
            // A free-standing vault hovered on its own shows its connections to each
            // assigned chest; the upgrade's binding wins while one is at hand.
            var vault = vaultGhost ? VaultUpgrade.Nearest(vaultGhost.transform.position)
                : vaultUpgrade ? vaultUpgrade.BoundVault()
                : hovered && !selectedFarm && !selectedHauler && !selectedGeneral && !selectedMining
                    ? hovered.GetComponentInParent<VaultChest>() : null;
            if (vault)
            {
                PresentUpgrades(vault.transform, VaultUpgrade.Color,
                    () => VaultUpgrade.VisualTargets(vault, vaultGhost));
                return;
            }
            var attachment = player.m_placementGhost
                && player.m_placementGhost.activeInHierarchy
                ? player.m_placementGhost.GetComponent<FarmAttachment>() : null;
            var hoveredAttachment = hovered ? hovered.GetComponentInParent<FarmAttachment>() : null;
            var hoveredAssignedPost = hovered ? hovered.GetComponentInParent<FarmPost>() : null;
            var haulerGhost = player.m_placementGhost
                && player.m_placementGhost.activeInHierarchy
                ? player.m_placementGhost.GetComponent<HaulerAttachment>() : null;
            var hoveredHaulerAttachment = hovered
                ? hovered.GetComponentInParent<HaulerAttachment>() : null;
            // A ghost is matched to the nearest haul post, a placed attachment to its bound post,
            // and otherwise a hovered haul post itself.
            var haulerPost = haulerGhost
                ? HaulerAttachment.Nearest(haulerGhost.transform.position)
                : hoveredHaulerAttachment ? hoveredHaulerAttachment.BoundPost()
                : hovered ? hovered.GetComponentInParent<HaulerPost>() : null;
            if (haulerPost)
            {
                // Hauler attachments present their post in the haulers' red.
                PresentHaulerAttachments(haulerPost, haulerGhost);
                return;
            }
            // Hovered planting posts are excluded, since they were already handled as upgrade
            // posts above.
            var assignedPost = attachment ? FarmAttachment.Nearest(attachment.transform.position)
                : hoveredAttachment ? hoveredAttachment.BoundPost()
                : hoveredAssignedPost && !hoveredAssignedPost.IsPlanting ? hoveredAssignedPost : null;
            // With nothing hovered or selected, the farm post nearest the player is presented, so
            // holding the wand alone can show a post's assignments.
            if (!assignedPost && !selectedGeneral && !selectedHauler && !selectedFarm && !selectedMining)
                assignedPost = FarmAttachment.Nearest(player.transform.position);
            if (assignedPost) { PresentAttachments(assignedPost, attachment); return; }
            // Priority among spirits: General, then mining, then hauler, then farm.
            var target = selectedGeneral ? selectedGeneral.transform
                : selectedMining ? selectedMining.transform
                : selectedHauler ? selectedHauler.transform
                : selectedFarm ? selectedFarm.transform : null;
            // The alive flag is false when the target has no Character, because the
            // null-coalescing default of true counts as dead, so such targets are hidden.
            if (!VisibleWithWand(target, !target || !(target.GetComponent<Character>()?.IsDead() ?? true), equipped))
            {
                Hide();
                return;
            }
            // A new subject first clears the previous visuals, then caches its Character and
            // collider for the later checks and for centring.
            if (worker != target)
            {
                Hide();
                worker = target;
                character = target.GetComponent<Character>();
                capsule = target.GetComponent<CapsuleCollider>();
                // The ZDO is read only for a farm spirit and decides whether the planting or tree
                // tint applies.
                var view = selectedFarm && selectedFarm.View && selectedFarm.View.IsValid()
                    ? selectedFarm.View.GetZDO() : null;
                color = selectedGeneral ? GeneralSelection.Color
                    : selectedMining ? MiningSelection.Color
                    : Tint(selectedHauler, view != null && WorkerContext.IsPlanting(view),
                        view != null && Planting.PlantTwins.IsTree(view));
                // On failure Hide resets `worker`, so Build is retried on the next frame.
                if (!Build()) { Hide(); return; }
                next = 0f;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : UnityEngine.Camera.main;
            // When the camera changes, the buffer is removed from the old camera and a new one is
            // attached to the new camera.
            if (camera != main) { Detach(); camera = main; Attach(); }
            // The spirit path requires a Character; posts and stations are drawn only by the
            // Present methods.
            if (!camera || !worker || !character) return;
            if (Time.unscaledTime >= next)
            {
                // Spirits refresh their targets once per second, while post presentations use 0.5
                // s or 0.2 s.
                next = Time.unscaledTime + 1f;
                // Hauling's links name a chest per side and are read from the routes,
                // so a source-only chest still shows assigned.
                var post = selectedFarm ? FarmStorage.PostFor(selectedFarm) : null;
                var tree = selectedFarm && selectedFarm.View && selectedFarm.View.IsValid()
                    && PlantTwins.IsTree(selectedFarm.View.GetZDO());
                // Hauler state, when present, overrides the post in AssignmentLinks.
                var links = AssignmentLinks(post ? post.GetComponent<ZNetView>().GetZDO() : null,
                    post && post.IsPlanting, tree, selectedHauler ? selectedHauler.State : null);
                // Every branch resolves to transforms, drops unresolved entries, deduplicates and
                // caps the list at 20.
                var targets = selectedGeneral ? GeneralSelection.Assignments(selectedGeneral.State)
                    : selectedMining
                    ? MiningTargets(selectedMining.State is null ? null
                        : MiningRecord.Post(selectedMining.State))
                    : selectedHauler
                    ? links.Select(HaulerFuel.Resolve).Where(g => g)
                        .Select(g => g.transform).Distinct().Take(20).ToArray()
                    : links.Select(FarmStorage.Resolve).Where(c => c)
                        .Select(c => c.transform).Distinct().Take(20).ToArray();
                // Passing the General's state lets its task destinations connect from their
                // stations.
                SetConnections(targets, selectedGeneral ? selectedGeneral.State : null);
                subjects.Clear();
                // Only the worker's mesh, never the accessory effect underneath it.
                subjects.AddRange(worker.GetComponentsInChildren<Renderer>().Where(r =>
                    r is MeshRenderer || r is SkinnedMeshRenderer));
                // Targets contribute MeshRenderers only.
                foreach (var chest in targets) subjects.AddRange(chest.GetComponentsInChildren<MeshRenderer>());
            }
            // Centre on the spirit's collider when it has one.
            Animate(capsule
                ? BodyMiddle(worker.position, worker.rotation, worker.lossyScale, capsule.center)
                : worker.position, Time.unscaledTime);
            // The outline is written into the buffer every frame, even between refreshes.
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        // Presents a mining post with its output chests and its attachments' targets.
        private void PresentMiningPost(MiningPost post, MiningAttachment ghost)
        {
            // The `character` check forces a rebuild when the previous subject was a spirit, and
            // Hide clears it so later frames keep the built visuals.
            if (worker != post.transform || character)
            {
                Hide();
                worker = post.transform;
                color = MiningSelection.Color;
                // The map ring is focused once per rebuild, not on every frame.
                MiningMapRing.Focus(post);
                if (!Build()) { Hide(); return; }
                next = 0f;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : UnityEngine.Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 0.5f;
                // The post's stored output chests join its attachments' targets.
                var targets = MiningTargets(
                        post.View && post.View.IsValid() ? post.View.GetZDO() : null)
                    .Concat(MiningAttachment.VisualTargets(post, ghost)).Distinct().ToArray();
                SetConnections(targets, null);
                subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var target in targets) subjects.AddRange(target.GetComponentsInChildren<MeshRenderer>());
            }
            // Arcs start 0.8 above the post's pivot.
            Animate(post.transform.position + Vector3.up * 0.8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        // A vault, an upgraded post or a General's station: outlined in the given tint
        // with connections pulsing toward each of its targets.
        private void PresentUpgrades(Transform center, Color tint, Func<Transform[]> targetsOf)
        {
            if (worker != center || character)
            {
                Hide();
                worker = center;
                color = tint;
                if (!Build()) { Hide(); return; }
                next = 0f;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : UnityEngine.Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 0.2f;
                // Called on every refresh, so new or removed targets appear within 0.2 s.
                var targets = targetsOf();
                SetConnections(targets, null);
                subjects.Clear();
                subjects.AddRange(center.GetComponentsInChildren<MeshRenderer>());
                foreach (var target in targets) subjects.AddRange(target.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(center.position + Vector3.up * 0.8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        // Runs the same presentation for a placed or ghost attachment's farm post.
        private void PresentAttachments(FarmPost post, FarmAttachment ghost)
        {
            if (worker != post.transform || character)
            {
                Hide();
                worker = post.transform;
                color = Tint(false, false, false);
                if (!Build()) { Hide(); return; }
                next = 0f;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : UnityEngine.Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 0.2f;
                var targets = FarmAttachment.VisualTargets(post, ghost);
                SetConnections(targets, null);
                subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var target in targets) subjects.AddRange(target.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(post.transform.position + Vector3.up * 0.8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        /// <summary>
        /// A null ZDO or missing outputs gives an empty array. Otherwise resolved chests are
        /// deduplicated and capped at 20.
        /// </summary>
        private static Transform[] MiningTargets(ZDO post)
        {
            var outputs = post == null ? null : MiningOutputs.Of(post);
            return outputs == null ? new Transform[0]
                : outputs.Chests.Select(FarmStorage.Resolve).Where(c => c)
                    .Select(c => c.transform).Distinct().Take(20).ToArray();
        }

        // Runs the same presentation for a placed or ghost attachment's haul post, in
        // the haulers' red.
        private void PresentHaulerAttachments(HaulerPost post, HaulerAttachment ghost)
        {
            if (worker != post.transform || character)
            {
                Hide();
                worker = post.transform;
                color = Tint(true, false, false);
                if (!Build()) { Hide(); return; }
                next = 0f;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : UnityEngine.Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 0.2f;
                var targets = HaulerAttachment.VisualTargets(post, ghost);
                SetConnections(targets, null);
                subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var target in targets) subjects.AddRange(target.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(post.transform.position + Vector3.up * 0.8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        /// <summary>
        /// Every asset is checked before any material is created, so a failure leaves nothing to
        /// destroy. `color` must already be set, because the outline colour is fixed here.
        /// </summary>
        private bool Build()
        {
            var maskShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader");
            var outlineShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
            sparkPrefab = HaulerRegistration.Asset<GameObject>("WorkerSelectionSpark.prefab");
            if (!maskShader || !outlineShader || !sparkPrefab) return false;
            mask = new Material(maskShader);
            outline = new Material(outlineShader); outline.SetColor("_Color", color);
            effects = new GameObject("Selected worker chest connections");
            // Parenting under this component means destroying `effects` also destroys every
            // connection and spark.
            effects.transform.SetParent(transform, false);
            trailMaterial = new Material(Shader.Find("Sprites/Default"));
            properties = new MaterialPropertyBlock();
            return true;
        }

        private void SetConnections(Transform[] targets, GeneralState general = null)
        {
            // Destroyed targets are dropped, duplicates removed, and at most 20 are kept.
            targets = targets.Where(t => t).Distinct().Take(20).ToArray();
            // A General's task destinations connect from their station rather than from
            // the worker; each replaces the plain connection to the same chest.
            var pairs = targets.Select(t => (t, (Transform)null)).ToList();
            // Only destinations whose task station and destination both resolve are added, and
            // they are added even if absent from the plain targets.
            if (general != null)
                foreach (var task in general.Tasks)
                foreach (var link in task.Destinations)
                {
                    var hub = task.Station?.Resolve();
                    var destination = link.Resolve();
                    if (!hub || !destination) continue;
                    pairs.RemoveAll(p => p.Item1 == destination.transform && p.Item2 == null);
                    pairs.Add((destination.transform, hub.transform));
                }
            // Pairs are compared in order, so an unchanged list keeps the existing objects and the
            // sparks do not restart. The same set in a new order rebuilds everything.
            if (connections.Select(c => (c.Target, c.From)).SequenceEqual(pairs)) return;
            foreach (var connection in connections) if (connection.Root) Destroy(connection.Root);
            connections.Clear();
            // The more connections there are, the fewer sparks each one carries.
            int sparks = Mathf.Clamp(84 / Mathf.Max(1, targets.Length), 4, 28);
            foreach (var pair in pairs)
            {
                var target = pair.Item1;
                var effect = new GameObject("Worker to assigned chest");
                effect.transform.SetParent(effects.transform, false);
                var renderers = target.GetComponentsInChildren<MeshRenderer>();
                // Starts as a zero-size box at the pivot and grows to the union of all mesh bounds
                // when meshes exist.
                var bounds = new Bounds(target.position, Vector3.zero);
                if (renderers.Length > 0)
                {
                    bounds = renderers[0].bounds;
                    foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                }
                // A faint, thin arc that the sparks travel along.
                var line = BoundaryRing.Line(effect.transform, trailMaterial, "Assignment connection",
                    new Color(color.r, color.g, color.b, 0.18f), false);
                // The 25 points match Animate's loop, which samples t = s/24.
                line.widthMultiplier = 0.012f; line.positionCount = 25;
                var sparkObjects = new Renderer[sparks];
                for (int j = 0; j < sparkObjects.Length; j++)
                    sparkObjects[j] = Instantiate(sparkPrefab, effect.transform)
                        .GetComponentInChildren<Renderer>();
                connections.Add(new Connection { Target = target, From = pair.Item2,
                    Center = target.InverseTransformPoint(bounds.center), Root = effect,
                    Line = line, Sparks = sparkObjects });
            }
        }

        // Moves each connection's arc and sparks from the worker (or the connection's
        // own source) to the centre of its chest.
        private void Animate(Vector3 from, float time)
        {
            // A plain loop: this runs every frame for the life of the selection.
            for (int connection = 0; connection < connections.Count; connection++)
            {
                var c = connections[connection];
                // A destroyed chest only hides its connection; the next refresh drops it from the
                // list.
                if (!c.Target) { c.Root.SetActive(false); continue; }
                var end = c.Target.TransformPoint(c.Center);
                // Station-sourced connections start 1 above the station.
                var origin = c.From ? c.From.position + Vector3.up : from;
                for (int s = 0; s < 25; s++)
                    c.Line.SetPosition(s, TrailPoint(origin, end, s / 24f));
                for (int i = 0; i < c.Sparks.Length; i++)
                {
                    // Sparks cross an arc about every 1.67 s. i/n spaces them evenly, and
                    // connection × 0.173 offsets the arcs from one another; 4 sparks on connection
                    // 0 at time 0 sit at t = 0, 0.25, 0.5 and 0.75.
                    float t = Mathf.Repeat(
                        time * 0.6f
                            + i / (float)c.Sparks.Length + connection * 0.173f, 1);
                    // Zero at both ends, so sparks fade in and out as they wrap.
                    var fade = Mathf.Sin(t * Mathf.PI);
                    // Squared sine keeps flicker between 0.35 and 1.
                    var flicker = 0.35f + 0.65f * Mathf.Pow(Mathf.Sin(time * 7f + i * 2.4f), 2f);
                    // A small wobble, at most 0.07, that also shrinks to zero at the ends.
                    var position = TrailPoint(origin, end, t) + fade * 0.07f
                        * new Vector3(Mathf.Sin(i * 7 + time * 2f), Mathf.Cos(i * 3 + time * 3f), Mathf.Sin(i * 11 + time));
                    var renderer = c.Sparks[i];
                    renderer.transform.position = position;
                    // Sparks face the camera and spin at 45 degrees per second, offset per spark.
                    renderer.transform.rotation = camera
                        ? camera.transform.rotation * Quaternion.Euler(0, 0, time * 45 + i * 29)
                        : Quaternion.identity;
                    // Scale ranges from 0.012 to 0.03 with flicker.
                    renderer.transform.localScale = Vector3.one * (0.012f + .018f * flicker);
                    // One property block is reused; each renderer receives it right after its
                    // colours are set.
                    properties.SetColor("_Color", new Color(color.r, color.g, color.b, fade * flicker));
                    properties.SetColor("_EmissionColor", color * 0.6f);
                    renderer.SetPropertyBlock(properties);
                }
            }
        }
        /// <summary>
        /// A fresh buffer is created on each attach, and nothing happens without a camera.
        /// </summary>
        private void Attach() { if (!camera) return; commands = new CommandBuffer { name = "Selected worker and assigned chests" }; camera.AddCommandBuffer(CameraEvent.AfterEverything, commands); }
        /// <summary>
        /// Clearing `camera` makes the next frame's camera check attach again.
        /// </summary>
        private void Detach() { if (camera && commands != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, commands); commands?.Release(); commands = null; camera = null; }
        /// <summary>
        /// Effects, materials and the buffer are destroyed. The spark prefab is a loaded asset, so
        /// it is only dropped. Connection roots go with `effects`.
        /// </summary>
        private void Hide()
        {
            Detach();
            if (effects) Destroy(effects);
            foreach (var material in new[] { mask, outline, trailMaterial }) if (material) Destroy(material);
            outline = mask = trailMaterial = null; effects = null; worker = null; character = null; capsule = null; subjects.Clear();
            connections.Clear(); sparkPrefab = null;
        }
        /// <summary>
        /// Removes the command buffer from the camera and destroys the materials and effects when
        /// this component goes.
        /// </summary>
        private void OnDestroy() => Hide();
    }
}
