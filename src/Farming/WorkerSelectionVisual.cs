/*
 * Each frame, while the local player is alive and holding the command wand, picks one focus (a
 * post of some role, a rune or vault upgrade, a hauler or farm post, or a worker) and outlines it
 * together with the chests it feeds, drawing animated lines from it to each chest. LateUpdate
 * walks a fixed priority chain in which the first branch that finds something hands off to a
 * Present method and returns; the worker path at the end runs the same steps inline. Every path
 * shares one set of fields: on a focus change it calls Hide and then Build, it swaps the command
 * buffer when the main camera changes, it refreshes targets on a timer through SetConnections and
 * the subjects list, and it calls Animate and the outline draw every frame. Hide tears all of this
 * down and also runs when the component is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Building;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.General;
using Fenvelor.Guarding;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Upkeep;
using Fenvelor.Vault;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Planting;
using Object = UnityEngine.Object;

namespace Fenvelor.Farming
{
    // While a command wand is equipped, outline the selected or hovered worker or post together with the chests
    // it is connected to, and draw animated lines from it to each of those chests.
    internal sealed class WorkerSelectionVisual : MonoBehaviour
    {
        /// <summary>
        /// Current focus, compared by reference to detect a change. It may be a post or station
        /// transform as well as a worker.
        /// </summary>
        private Transform worker;
        /// <summary>
        /// Set only on the worker path. The Present methods rebuild whenever it is non-null, so
        /// moving from a worker to a post at the same transform still resets the visuals.
        /// </summary>
        private Character character;
        /// <summary>
        /// When present, lines start from the capsule's centre rather than from the worker's pivot.
        /// </summary>
        private CapsuleCollider capsule;
        /// <summary>
        /// Parent of every connection root, so destroying it in Hide removes all lines and sparks
        /// at once.
        /// </summary>
        private GameObject effects;
        private GameObject sparkPrefab;
        private Camera camera;
        /// <summary>
        /// Draws the outline. It is bound to the current camera by Attach and is null whenever no
        /// camera is attached.
        /// </summary>
        private CommandBuffer commands;
        /// <summary>
        /// Created in Build and destroyed in Hide. The outline material takes its colour from color
        /// at build time.
        /// </summary>
        private Material mask, outline, trailMaterial;
        /// <summary>
        /// One block reused for every spark, with its colours set again just before each
        /// SetPropertyBlock call.
        /// </summary>
        private MaterialPropertyBlock properties;
        /// <summary>
        /// Must be chosen before Build runs, because Build writes it into the outline material.
        /// Lines and sparks read it later.
        /// </summary>
        private Color color;
        /// <summary>
        /// Unscaled time of the next target refresh. It is set to 0 on a focus change so the first
        /// frame refreshes at once.
        /// </summary>
        private float next;
        /// <summary>
        /// Renderers to outline: the focus plus every target. The list is rebuilt on each refresh.
        /// </summary>
        private readonly List<Renderer> subjects = new List<Renderer>();
        /// <summary>
        /// One entry per drawn line. It is compared with newly computed pairs so unchanged sets are
        /// not rebuilt.
        /// </summary>
        private readonly List<Connection> connections = new List<Connection>();
        /// <summary>
        /// From is null when the line starts at the focus. Center is the target's combined bounds
        /// centre stored in the target's local space, so the end point follows the target if it
        /// moves.
        /// </summary>
        private sealed class Connection
        {
            internal Transform Target, From;
            internal Vector3 Center;
            internal GameObject Root;
            internal LineRenderer Line;
            internal Renderer[] Sparks;
        }
        /// <summary>
        /// The hauler check wins over planting: Tint(true, true, x) is red whatever the tree flag
        /// is.
        /// </summary>
        internal static Color Tint(bool hauler, bool planting, bool tree) =>
            hauler ? new Color(1f, .12f, .09f) : planting ? PlantTwinVisual.Color(tree) : new Color(.30f, .85f, 1f);
        /// <summary>
        /// A straight lerp plus a sine arch that peaks at t = 0.5, with height equal to 9% of the
        /// distance capped at 0.8. Chests 5 apart arch 0.45 high; chests 20 apart would give 1.8,
        /// capped to 0.8. t is clamped, so values outside 0..1 give the endpoints.
        /// </summary>
        internal static Vector3 TrailPoint(Vector3 from, Vector3 to, float t) => Vector3.Lerp(from, to, Mathf.Clamp01(t)) +
            Vector3.up * (Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * Mathf.Min(.8f, Vector3.Distance(from, to) * .09f));
        /// <summary>
        /// True only when all three flags hold.
        /// </summary>
        internal static bool VisibleWithWand(bool selected, bool alive, bool equipped) => selected && alive && equipped;
        /// <summary>
        /// Converts the capsule centre to world space by scaling, then rotating, then offsetting
        /// from the pivot. With scale (2,2,2), centre (0,1,0) and no rotation, the result is pivot
        /// + (0,2,0).
        /// </summary>
        internal static Vector3 BodyMiddle(Vector3 pivot, Quaternion rotation, Vector3 scale, Vector3 capsuleCenter) => pivot + rotation * Vector3.Scale(scale, capsuleCenter);
        /// <summary>
        /// With hauling state, the chests are both ends of every route, null ends dropped, one link
        /// kept per chest, at most 20. Otherwise the post's role chests are read: a planting post
        /// reads its PlantStorage role, other posts decode their stored storage record, and a
        /// non-tree planting post also adds its retainer role's chests. A null post gives an empty
        /// list.
        /// </summary>
        internal static List<FarmStorageState.Link> AssignmentLinks(ZDO post, bool planting, bool tree, HaulerState hauling)
        {
            // Hauling state takes precedence over the post arguments.
            if (hauling != null)
                return hauling.Routes.SelectMany(r => new[] { r.From, r.To }).Where(l => l != null)
                    .GroupBy(l => l.Chest).Select(g => g.First()).Take(20).ToList();
            var links = new List<FarmStorageState.Link>();
            if (post == null) return links;
            // Both ternary branches assign role, so it is only used when the chosen read succeeds.
            if (planting ? PlantStorage.ReadRole(post, false, tree, out var role)
                : FarmStorageState.TryRead(post.GetByteArray("fenvelor.storage.v1"), out role)) links.AddRange(role.Chests);
            // This branch can add chests already in the list. Callers remove duplicates after
            // resolving.
            if (planting && !tree && PlantStorage.ReadRole(post, true, false, out var retainer)) links.AddRange(retainer.Chests);
            return links;
        }
        /// <summary>
        /// Branch order decides which focus wins: mining, upkeep, forage, guard, builder and
        /// fishing posts, then the general rune, planting upgrades, vault upgrades, vault chests,
        /// hauler posts, farm posts, and finally a selected or hovered worker.
        /// </summary>
        private void LateUpdate()
        {
            // Headless instances render nothing, so no visuals are built.
            if (GUIManager.IsHeadless()) return;
            var player = Player.m_localPlayer;
            // Hide clears the focus, so when the player is back and holding the wand everything is
            // rebuilt from scratch.
            if (!player || player.IsDead()) { Hide(); return; }
            var equipped = FarmCommandWand.IsWand(player.GetRightItem());
            if (!equipped) { Hide(); return; }
            var spirit = FarmCommandWand.SelectedSpirit;
            // For each role, the first non-null source wins: world selection first, then the
            // panels in the order written.
            var hauler = HaulerSelection.SelectedSpirit ?? HaulerPanel.SelectedSpirit ?? HaulerCargoPanel.SelectedSpirit;
            var general = GeneralSelection.SelectedSpirit ?? GeneralPanel.SelectedSpirit ?? GeneralCargoPanel.SelectedSpirit ?? GeneralTrayPanel.SelectedSpirit;
            var miner = MiningSelection.SelectedSpirit ?? MiningCargoPanel.SelectedSpirit;
            var fisher = FishingSelection.SelectedSpirit ?? FishingCargoPanel.SelectedSpirit;
            var upkeep = UpkeepSelection.SelectedSpirit ?? UpkeepCargoPanel.SelectedSpirit;
            var builder = BuilderSelection.SelectedSpirit ?? BuilderCargoPanel.SelectedSpirit;
            var forage = ForageSelection.SelectedSpirit ?? ForageCargoPanel.SelectedSpirit;
            var guard = GuardSelection.SelectedSpirit ?? GuardCargoPanel.SelectedSpirit;
            // A hovered worker takes precedence over the panel selections.
            var hover = player.GetHoverObject();
            var hovered = hover ? hover.GetComponentInParent<HaulerSpirit>() : null;
            var hoveredFarm = hover ? hover.GetComponentInParent<FarmSpirit>() : null;
            var hoveredGeneral = hover ? hover.GetComponentInParent<GeneralSpirit>() : null;
            var hoveredMiner = hover ? hover.GetComponentInParent<MiningSpirit>() : null;
            var hoveredFisher = hover ? hover.GetComponentInParent<FishingSpirit>() : null;
            var hoveredUpkeep = hover ? hover.GetComponentInParent<UpkeepSpirit>() : null;
            var hoveredBuilder = hover ? hover.GetComponentInParent<BuilderSpirit>() : null;
            var hoveredForage = hover ? hover.GetComponentInParent<ForageSpirit>() : null;
            var hoveredGuard = hover ? hover.GetComponentInParent<GuardSpirit>() : null;
            // When the hover is not a worker, the hover may be a general station. Its assigned
            // record, if any, leads to that station's worker instance.
            if (!hoveredGeneral && !hoveredFarm && !hovered && !hoveredMiner && !hoveredFisher &&
                !hoveredUpkeep && !hoveredBuilder && !hoveredForage && !hoveredGuard && hover)
            {
                var station = GeneralStations.Root(hover);
                var state = GeneralRecord.Read(GeneralRecord.Assigned(station ? station.GetComponent<ZNetView>()?.GetZDO() : null));
                if (state != null) hoveredGeneral = FarmRecoveryRecord.Instance<GeneralSpirit>(GeneralRecord.Worker(state));
            }
            // A hovered worker replaces all nine selections at once, so every other role becomes
            // null and only the hovered role remains.
            if (hovered || hoveredFarm || hoveredGeneral || hoveredMiner || hoveredFisher || hoveredUpkeep || hoveredBuilder || hoveredForage || hoveredGuard)
            {
                // These assignments also clear selections of other roles. That lets the post
                // branches below run their `!worker` checks against the hovered worker only.
                hauler = hovered; spirit = hoveredFarm; general = hoveredGeneral; miner = hoveredMiner; fisher = hoveredFisher;
                upkeep = hoveredUpkeep; builder = hoveredBuilder; forage = hoveredForage; guard = hoveredGuard;
            }
            // Only an active placement ghost counts, so an inactive ghost object is treated as
            // none.
            var ghostObject = player.m_placementGhost && player.m_placementGhost.activeInHierarchy ? player.m_placementGhost : null;
            var miningGhost = ghostObject ? ghostObject.GetComponent<MiningAttachment>() : null;
            var miningMap = hover ? hover.GetComponentInParent<MiningAttachment>() : null;
            // Post sources in order: selection, panel, the post nearest a placing attachment
            // ghost, the post bound to a hovered attachment, and finally a hovered post. The
            // hovered post only counts when no miner is hovered.
            var mining = MiningSelection.SelectedPost ?? MiningPanel.SelectedPost ?? (miningGhost ? MiningAttachment.Nearest(miningGhost.transform.position) :
                miningMap ? miningMap.BoundPost() : hover && !hoveredMiner ? hover.GetComponentInParent<MiningPost>() : null);
            // A selected or hovered miner skips the post view, so that worker's own lines are
            // drawn further down.
            if (mining && !miner) { PresentMiningPost(mining, miningGhost); return; }
            var upkeepGhost = ghostObject ? ghostObject.GetComponent<UpkeepAttachment>() : null;
            var upkeepMap = hover ? hover.GetComponentInParent<UpkeepAttachment>() : null;
            var upkeepPost = UpkeepSelection.SelectedPost ?? UpkeepPanel.SelectedPost ?? (upkeepGhost ? UpkeepAttachment.Nearest(upkeepGhost.transform.position) :
                upkeepMap ? upkeepMap.BoundPost() : hover && !hoveredUpkeep ? hover.GetComponentInParent<UpkeepPost>() : null);
            if (upkeepPost && !upkeep)
            {
                // The lambda runs only on refresh. It merges the post's output chests with its
                // attachment targets, with duplicates removed.
                PresentUpgrades(upkeepPost.transform, UpkeepSelection.Color, () =>
                    UpkeepTargets(upkeepPost.View && upkeepPost.View.IsValid() ? upkeepPost.View.GetZDO() : null)
                        .Concat(UpkeepAttachment.VisualTargets(upkeepPost, upkeepGhost)).Distinct().ToArray());
                return;
            }
            var forageGhost = ghostObject ? ghostObject.GetComponent<ForageAttachment>() : null;
            var forageMap = hover ? hover.GetComponentInParent<ForageAttachment>() : null;
            var forage2 = ForageSelection.SelectedPost ?? ForagePanel.SelectedPost ?? (forageGhost ? ForageAttachment.Nearest(forageGhost.transform.position) :
                forageMap ? forageMap.BoundPost() : hover && !hoveredForage ? hover.GetComponentInParent<ForagePost>() : null);
            if (forage2 && !forage)
            {
                PresentUpgrades(forage2.transform, ForageSelection.Color, () =>
                    ForageTargets(forage2.View && forage2.View.IsValid() ? forage2.View.GetZDO() : null)
                        .Concat(ForageAttachment.VisualTargets(forage2, forageGhost)).Distinct().ToArray());
                return;
            }
            var guardGhost = ghostObject ? ghostObject.GetComponent<GuardAttachment>() : null;
            var guardMap = hover ? hover.GetComponentInParent<GuardAttachment>() : null;
            var guardTotem = hover ? hover.GetComponentInParent<GuardSpawner>() : null;
            var guardPost = GuardSelection.SelectedPost ?? GuardPanel.SelectedPost ?? (guardGhost ? GuardAttachment.Nearest(guardGhost.transform.position) :
                guardMap ? guardMap.BoundPost() : guardTotem ? guardTotem.BoundShrine() :
                hover && !hoveredGuard ? hover.GetComponentInParent<GuardPost>() : null);
            if (guardPost && !guard)
            {
                PresentUpgrades(guardPost.transform, GuardSelection.Color, () =>
                    GuardTargets(guardPost.View && guardPost.View.IsValid() ? guardPost.View.GetZDO() : null)
                        .Concat(GuardSpawner.VisualTargets(guardPost))
                        .Concat(GuardAttachment.VisualTargets(guardPost, guardGhost)).Distinct().ToArray());
                return;
            }
            var builderGhost = ghostObject ? ghostObject.GetComponent<BuilderAttachment>() : null;
            var builderMap = hover ? hover.GetComponentInParent<BuilderAttachment>() : null;
            var builderPost = BuilderSelection.SelectedPost ?? BuilderPanel.SelectedPost ?? (builderGhost ? BuilderAttachment.Nearest(builderGhost.transform.position) :
                builderMap ? builderMap.BoundPost() : hover && !hoveredBuilder ? hover.GetComponentInParent<BuilderPost>() : null);
            if (builderPost && !builder)
            {
                PresentUpgrades(builderPost.transform, BuilderSelection.Color, () =>
                    BuilderTargets(builderPost.View && builderPost.View.IsValid() ? builderPost.View.GetZDO() : null)
                        .Concat(BuilderAttachment.VisualTargets(builderPost, builderGhost)).Distinct().ToArray());
                return;
            }
            var fishingGhost = ghostObject ? ghostObject.GetComponent<FishingAttachment>() : null;
            var fishingMap = hover ? hover.GetComponentInParent<FishingAttachment>() : null;
            var fishingPost = FishingSelection.SelectedPost ?? FishingPanel.SelectedPost ?? (fishingGhost ? FishingAttachment.Nearest(fishingGhost.transform.position) :
                fishingMap ? fishingMap.BoundPost() : hover && !hoveredFisher ? hover.GetComponentInParent<FishingPost>() : null);
            if (fishingPost && !fisher)
            {
                PresentUpgrades(fishingPost.transform, FishingSelection.Color, () =>
                    FishingTargets(fishingPost.View && fishingPost.View.IsValid() ? fishingPost.View.GetZDO() : null)
                        .Concat(FishingAttachment.VisualTargets(fishingPost, fishingGhost)).Distinct().ToArray());
                return;
            }
            var runeGhost = ghostObject ? ghostObject.GetComponent<WorkerUpgrades>() : null;
            var runeUpgrade = runeGhost ? runeGhost : hover ? hover.GetComponentInParent<WorkerUpgrades>() : null;
            // Role 0 is handled as a general station rune. When no home is found, control falls
            // through to the checks below.
            if (runeUpgrade && runeUpgrade.Role == 0)
            {
                // station is only used when home is non-null.
                var home = WorkerUpgrades.GeneralHome(runeUpgrade.transform.position, out var station);
                if (home != null)
                {
                    PresentUpgrades(station.transform, GeneralSelection.Color, () => WorkerUpgrades.GeneralTargets(home, runeGhost));
                    return;
                }
            }
            var plantingPost = hover && !hoveredFarm ? hover.GetComponentInParent<FarmPost>() : null;
            // A non-general rune points at a post: a ghost rune uses the nearest post, with the
            // tree flag taken from Role == 2, and a placed rune uses its bound post. Without a
            // rune, a hovered planting farm post is used.
            var upkeepPlantingPost = runeUpgrade && runeUpgrade.Role != 0
                ? (runeGhost ? WorkerUpgrades.Nearest(runeGhost.transform.position, runeGhost.Role == 2)
                    : runeUpgrade.BoundPost()) : plantingPost && plantingPost.IsPlanting ? plantingPost : null;
            if (upkeepPlantingPost)
            {
                var post = upkeepPlantingPost;
                var tree = post.GetComponent<PlantingPost>().IsTree;
                PresentUpgrades(post.transform, Tint(false, true, tree), () => WorkerUpgrades.VisualTargets(post, runeGhost));
                return;
            }
            var runeVaultGhost = ghostObject ? ghostObject.GetComponent<VaultUpgrade>() : null;
            var runeVault = runeVaultGhost ? runeVaultGhost : hover ? hover.GetComponentInParent<VaultUpgrade>() : null;
            if (runeVault)
            {
                PresentUpgrades(runeVault.transform, VaultUpgrade.Color, () => VaultUpgrade.Served(runeVault.transform.position));
                return;
            }
            // A hovered vault chest is used only when none of the spirit, hauler, general, miner,
            // fisher or builder selections is set.
            var bargainVault = hover && !spirit && !hauler && !general && !miner && !fisher && !builder
                ? hover.GetComponentInParent<VaultChest>() : null;
            if (bargainVault)
            {
                PresentUpgrades(bargainVault.transform, VaultUpgrade.Color, () => VaultUpgrade.VisualTargets(bargainVault));
                return;
            }
            var ghost = ghostObject ? ghostObject.GetComponent<FarmAttachment>() : null;
            var map = hover ? hover.GetComponentInParent<FarmAttachment>() : null;
            var farmPost = hover ? hover.GetComponentInParent<FarmPost>() : null;
            var haulerGhost = ghostObject ? ghostObject.GetComponent<HaulerAttachment>() : null;
            var haulerMap = hover ? hover.GetComponentInParent<HaulerAttachment>() : null;
            // Hauler posts have no selection or panel source here, only a ghost, a bound
            // attachment or the hover.
            var haulerPost = haulerGhost ? HaulerAttachment.Nearest(haulerGhost.transform.position) :
                haulerMap ? haulerMap.BoundPost() : hover ? hover.GetComponentInParent<HaulerPost>() : null;
            if (haulerPost) { PresentHaulerAttachments(haulerPost, haulerGhost); return; }
            // Hovered planting posts are excluded because they were handled by the upgrade branch
            // above.
            var post2 = ghost ? FarmAttachment.Nearest(ghost.transform.position) : map ? map.BoundPost() :
                farmPost && !farmPost.IsPlanting ? farmPost : null;
            // With no post and no worker of any role, the farm post nearest the player becomes the
            // focus.
            if (!post2 && !general && !hauler && !spirit && !miner && !fisher && !builder && !forage && !guard && !upkeep)
                post2 = FarmAttachment.Nearest(player.transform.position);
            if (post2) { PresentAttachments(post2, ghost); return; }
            // When several roles are set, the first in this order wins. The colour and targets
            // chains below use the same order.
            var target = general ? general.transform : miner ? miner.transform : fisher ? fisher.transform : upkeep ? upkeep.transform : builder ? builder.transform : forage ? forage.transform : guard ? guard.transform : hauler ? hauler.transform : spirit ? spirit.transform : null;
            // A target with no Character component gets `?? true`, so it counts as dead and is
            // hidden.
            if (!VisibleWithWand(target, !target || !(target.GetComponent<Character>()?.IsDead() ?? true), equipped)) { Hide(); return; }
            // A new worker rebuilds everything. Hide clears worker, so the fields are reassigned
            // after it.
            if (worker != target)
            {
                Hide(); worker = target; character = target.GetComponent<Character>(); capsule = target.GetComponent<CapsuleCollider>();
                var selectedPost = spirit && spirit.View && spirit.View.IsValid() ? spirit.View.GetZDO() : null;
                // Farm and hauler workers fall through to Tint. Planting and tree flags come from
                // the selected farm spirit's own record.
                color = general ? GeneralSelection.Color : miner ? MiningSelection.Color : fisher ? FishingSelection.Color :
                    upkeep ? UpkeepSelection.Color : builder ? BuilderSelection.Color : forage ? ForageSelection.Color : guard ? GuardSelection.Color :
                    Tint(hauler, selectedPost != null && WorkerContext.IsPlanting(selectedPost), selectedPost != null && PlantTwins.IsTree(selectedPost));
                // If Build fails because assets are missing, worker is cleared again, so the next
                // frame retries.
                if (!Build()) { Hide(); return; }
                next = 0;
            }
            // Prefers the game camera and falls back to Camera.main. A change moves the command
            // buffer to the new camera.
            var main = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            // character is checked because the worker object may have been destroyed since it was
            // chosen.
            if (!camera || !worker || !character) return;
            // Workers refresh once per second. Post views refresh every 0.2 s, and mining posts
            // every 0.5 s.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                var post = spirit ? FarmStorage.PostFor(spirit) : null;
                // The farm spirit's post supplies the record and the planting flag, and the
                // spirit's own record supplies the tree flag. A hauler passes its state, which
                // overrides both.
                var links = AssignmentLinks(post ? post.GetComponent<ZNetView>().GetZDO() : null, post && post.IsPlanting,
                    spirit && spirit.View && spirit.View.IsValid() && PlantTwins.IsTree(spirit.View.GetZDO()), hauler ? hauler.State : null);
                // Role workers read their post's output chests. Haulers resolve links through
                // HaulerFuel, and farm workers through FarmStorage. Unresolved links are dropped,
                // and the result is capped at 20.
                var targets = general ? GeneralSelection.Assignments(general.State) :
                    miner ? MiningTargets(miner.State == null ? null : MiningRecord.Post(miner.State)) :
                    fisher ? FishingTargets(fisher.State == null ? null : FishingRecord.Post(fisher.State)) :
                    upkeep ? UpkeepTargets(upkeep.State == null ? null : UpkeepRecord.Post(upkeep.State)) :
                    builder ? BuilderTargets(builder.State == null ? null : BuilderRecord.Post(builder.State)) :
                    forage ? ForageTargets(forage.State == null ? null : ForageRecord.Post(forage.State)) :
                    guard ? GuardTargets(guard.State == null ? null : GuardRecord.Post(guard.State)) :
                    hauler ? links.Select(HaulerFuel.Resolve).Where(g => g)
                        .Select(g => g.transform).Distinct().Take(20).ToArray() :
                    links.Select(FarmStorage.Resolve).Where(c => c)
                        .Select(c => c.transform).Distinct().Take(20).ToArray();
                // Passing the general state lets destinations with a resolvable station draw their
                // line from that station.
                SetConnections(targets, general ? general.State : null);
                subjects.Clear();
                // The worker is outlined with both mesh and skinned renderers, while chests use
                // mesh renderers only.
                subjects.AddRange(worker.GetComponentsInChildren<Renderer>().Where(r => r is MeshRenderer || r is SkinnedMeshRenderer));
                foreach (var aim in targets) subjects.AddRange(aim.GetComponentsInChildren<MeshRenderer>());
            }
            // Runs every frame so lines follow moving workers and chests between refreshes.
            Animate(capsule ? BodyMiddle(worker.position, worker.rotation, worker.lossyScale, capsule.center) : worker.position, Time.unscaledTime);
            // The outline is drawn every frame from the current subjects list.
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }
        private void PresentAttachments(FarmPost post, FarmAttachment ghost)
        {
            // Rebuilds when the focus differs or when the previous focus was a worker. Hide clears
            // character.
            if (worker != post.transform || character)
            {
                // Farm posts use the default cyan from Tint(false, false, false).
                Hide(); worker = post.transform; color = Tint(false, false, false);
                if (!Build()) { Hide(); return; }
                next = 0;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + .2f;
                var targets = FarmAttachment.VisualTargets(post, ghost);
                SetConnections(targets);
                subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var aim in targets) subjects.AddRange(aim.GetComponentsInChildren<MeshRenderer>());
            }
            // Lines start 0.8 above the post pivot because posts have no capsule.
            Animate(post.transform.position + Vector3.up * .8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }
        /// <summary>
        /// Resolves the post's output chests, drops missing ones, removes duplicates and caps the
        /// result at 20. A null post or absent outputs gives an empty array.
        /// </summary>
        private static Transform[] MiningTargets(ZDO post)
        {
            var output = post == null ? null : MiningOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Same resolution as MiningTargets, reading the upkeep outputs.
        /// </summary>
        private static Transform[] UpkeepTargets(ZDO post)
        {
            var output = post == null ? null : UpkeepOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Same resolution, reading the builder outputs.
        /// </summary>
        private static Transform[] BuilderTargets(ZDO post)
        {
            var output = post == null ? null : BuilderOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Same resolution, reading the forage outputs.
        /// </summary>
        private static Transform[] ForageTargets(ZDO post)
        {
            var output = post == null ? null : ForageOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Same resolution, reading the guard outputs.
        /// </summary>
        private static Transform[] GuardTargets(ZDO post)
        {
            var output = post == null ? null : GuardOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Same resolution, reading the fishing outputs.
        /// </summary>
        private static Transform[] FishingTargets(ZDO post)
        {
            var output = post == null ? null : FishingOutputs.Of(post);
            return output != null
                ? output.Chests.Select(FarmStorage.Resolve).Where(c => c).Distinct().Take(20).Select(c => c.transform).ToArray()
                : new Transform[0];
        }
        /// <summary>
        /// Like PresentAttachments, but it also focuses the mining map ring when the post changes,
        /// and refreshes every 0.5 s.
        /// </summary>
        private void PresentMiningPost(MiningPost post, MiningAttachment ghost)
        {
            if (worker != post.transform || character)
            {
                Hide(); worker = post.transform; color = MiningSelection.Color; MiningMapRing.Focus(post);
                if (!Build()) { Hide(); return; }
                next = 0;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + .5f;
                // The output chests are merged with the attachment targets, which can include the
                // ghost's preview targets.
                var targets = MiningTargets(post.View && post.View.IsValid() ? post.View.GetZDO() : null)
                    .Concat(MiningAttachment.VisualTargets(post, ghost)).Distinct().ToArray();
                SetConnections(targets); subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var aim in targets) subjects.AddRange(aim.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(post.transform.position + Vector3.up * .8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }
        /// <summary>
        /// The shared path for post and upgrade views. targetsOf is called only on refresh, at most
        /// every 0.2 s.
        /// </summary>
        private void PresentUpgrades(Transform center, Color tint, System.Func<Transform[]> targetsOf)
        {
            if (worker != center || character)
            {
                Hide(); worker = center; color = tint;
                if (!Build()) { Hide(); return; }
                next = 0;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + .2f;
                var targets = targetsOf();
                SetConnections(targets);
                subjects.Clear();
                subjects.AddRange(center.GetComponentsInChildren<MeshRenderer>());
                foreach (var aim in targets) subjects.AddRange(aim.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(center.position + Vector3.up * .8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }
        /// <summary>
        /// Hauler posts use red, from Tint(true, false, false).
        /// </summary>
        private void PresentHaulerAttachments(HaulerPost post, HaulerAttachment ghost)
        {
            if (worker != post.transform || character)
            {
                Hide(); worker = post.transform; color = Tint(true, false, false);
                if (!Build()) { Hide(); return; }
                next = 0;
            }
            var main = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != main) { Detach(); camera = main; Attach(); }
            if (!camera) return;
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + .2f;
                var targets = HaulerAttachment.VisualTargets(post, ghost);
                SetConnections(targets);
                subjects.Clear();
                subjects.AddRange(post.GetComponentsInChildren<MeshRenderer>());
                foreach (var aim in targets) subjects.AddRange(aim.GetComponentsInChildren<MeshRenderer>());
            }
            Animate(post.transform.position + Vector3.up * .8f, Time.unscaledTime);
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }
        /// <summary>
        /// Loads two shaders and the spark prefab and returns false before creating anything if any
        /// is missing. The effects root is parented to this component so it is destroyed along with
        /// it.
        /// </summary>
        private bool Build()
        {
            var maskShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader");
            var outlineShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
            sparkPrefab = HaulerRegistration.Asset<GameObject>("WorkerSelectionSpark.prefab");
            if (!(maskShader && outlineShader && sparkPrefab)) return false;
            mask = new Material(maskShader);
            outline = new Material(outlineShader);
            // Bakes the current color into the outline, which is why callers set color before
            // calling Build.
            outline.SetColor("_Color", color);
            effects = new GameObject("Selected worker chest connections");
            effects.transform.SetParent(transform, false);
            trailMaterial = new Material(Shader.Find("Sprites/Default"));
            properties = new MaterialPropertyBlock();
            return true;
        }
        /// <summary>
        /// Destroyed targets are dropped and duplicates removed, with at most 20 kept. Every pair
        /// starts with a null From, meaning the line starts at the focus.
        /// </summary>
        private void SetConnections(Transform[] targets, GeneralState general = null)
        {
            targets = targets.Where(t => t).Distinct().Take(20).ToArray();
            var pairs = targets.Select(t => (Target: t, From: (Transform)null)).ToList();
            // For a general worker, each destination whose task has a resolvable station gets its line
            // from that station instead of from the worker.
            if (general != null)
                foreach (var task in general.Tasks)
                    foreach (var link in task.Destinations)
                    {
                        // Station and destination are resolved per link. A pair is only changed
                        // when both exist.
                        var from = task.Station?.Resolve();
                        var destination = link.Resolve();
                        if (from && destination)
                        {
                            // Only the focus-sourced pair for that destination is removed, so the
                            // station line replaces it. A destination listed by several tasks gets
                            // one line per task.
                            pairs.RemoveAll(p => p.Target == destination.transform && !p.From);
                            pairs.Add((destination.transform, from.transform));
                        }
                    }
            // Rebuild the lines only when the set of connections has changed.
            if (pairs.Select(p => (p.Target, p.From))
                .SequenceEqual(connections.Select(c => (c.Target, c.From)))) return;
            // Destroying each root removes its line and its sparks.
            foreach (var old in connections) if (old.Root) Destroy(old.Root);
            connections.Clear();
            // Keeps about 84 sparks in total: 1 target gives 84, clamped to 28; 5 targets give 16;
            // 20 targets give 4. The count uses targets, not pairs.
            var sparkCount = Mathf.Clamp(84 / Mathf.Max(1, targets.Length), 4, 28);
            foreach (var pair in pairs)
            {
                var target = pair.Target;
                var root = new GameObject("Worker to assigned chest");
                root.transform.SetParent(effects.transform, false);
                // Merges the bounds of all mesh renderers on the target. A target with none uses a
                // zero-size box at its pivot.
                var bounds = target.GetComponentsInChildren<MeshRenderer>().Select(r => r.bounds)
                    .DefaultIfEmpty(new Bounds(target.position, Vector3.zero)).Aggregate((a, b) => { a.Encapsulate(b); return a; });
                // The line is drawn at 18% opacity in the focus colour.
                var line = BoundaryRing.Line(root.transform, trailMaterial, "Assignment connection", new Color(color.r, color.g, color.b, .18f), false);
                line.widthMultiplier = .012f;
                // 25 points, matching the loop in Animate.
                line.positionCount = 25;
                var sparks = new Renderer[sparkCount];
                // Each slot gets its own prefab instance, and only that instance's first renderer
                // is kept.
                for (var i = 0; i < sparks.Length; i++) sparks[i] = Instantiate(sparkPrefab, root.transform).GetComponentInChildren<Renderer>();
                connections.Add(new Connection { Target = target, From = pair.From, Center = target.InverseTransformPoint(bounds.center), Root = root, Line = line, Sparks = sparks });
            }
        }
        private void Animate(Vector3 from, float time)
        {
            for (var index = 0; index < connections.Count; index++)
            {
                var c = connections[index];
                // A destroyed target only hides its line. The entry stays until the next rebuild.
                if (!c.Target) { c.Root.SetActive(false); continue; }
                var end = c.Target.TransformPoint(c.Center);
                // Station-sourced lines start one unit above the station's pivot.
                var start = c.From ? c.From.position + Vector3.up : from;
                // j / 24 runs from 0 to 1 inclusive, so the first and last points sit exactly on
                // the endpoints.
                for (var j = 0; j < 25; j++) c.Line.SetPosition(j, TrailPoint(start, end, j / 24f));
                for (var j = 0; j < c.Sparks.Length; j++)
                {
                    // Sparks advance 0.6 of the path per second, so each crossing takes about 1.67
                    // s. They are evenly phased (4 sparks start at 0, .25, .5 and .75), and index
                    // * .173 offsets each line so they do not pulse together.
                    var t = Mathf.Repeat(time * .60f + j / (float)c.Sparks.Length + index * .173f, 1f);
                    // Fade is 0 at both ends and 1 at the midpoint. It drives both the alpha and
                    // the jitter.
                    var fade = Mathf.Sin(t * Mathf.PI);
                    // Twinkle swings between 0.35 and 1.
                    var twinkle = .35f + .65f * Mathf.Pow(Mathf.Sin(time * 7 + j * 2.4f), 2);
                    // The jitter of up to 0.07 is scaled by fade, so sparks sit on the line at its
                    // ends.
                    var point = TrailPoint(start, end, t) + fade * .07f * new Vector3(Mathf.Sin(j * 7 + time * 2), Mathf.Cos(j * 3 + time * 3), Mathf.Sin(j * 11 + time));
                    var spark = c.Sparks[j];
                    spark.transform.position = point;
                    // Faces the camera and spins at 45 degrees per second, with a per-spark angle
                    // offset.
                    spark.transform.rotation = camera ? camera.transform.rotation * Quaternion.Euler(0, 0, time * 45 + j * 29) : Quaternion.identity;
                    // Spark size ranges from 0.012 to 0.03 with the twinkle.
                    spark.transform.localScale = Vector3.one * (.012f + .018f * twinkle);
                    properties.SetColor("_Color", new Color(color.r, color.g, color.b, fade * twinkle));
                    properties.SetColor("_EmissionColor", color * .6f);
                    spark.SetPropertyBlock(properties);
                }
            }
        }
        /// <summary>
        /// With no camera, commands stays null and the outline draw is skipped.
        /// </summary>
        private void Attach()
        {
            if (!camera) return;
            commands = new CommandBuffer { name = "Selected worker and assigned chests" };
            camera.AddCommandBuffer(CameraEvent.AfterEverything, commands);
        }
        /// <summary>
        /// Clearing camera makes the next frame's camera check call Attach again.
        /// </summary>
        private void Detach()
        {
            if (camera && commands != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, commands);
            commands?.Release(); commands = null; camera = null;
        }
        /// <summary>
        /// Clearing worker and character forces the next frame to rebuild the visuals through
        /// Build.
        /// </summary>
        private void Hide()
        {
            Detach();
            if (effects) Destroy(effects);
            // Materials created in Build are destroyed here, and the fields are nulled so Build
            // makes fresh ones.
            foreach (var material in new[] { mask, outline, trailMaterial }) if (material) Destroy(material);
            mask = outline = trailMaterial = null;
            effects = null; worker = null; character = null; capsule = null; subjects.Clear(); connections.Clear(); sparkPrefab = null;
        }
        /// <summary>
        /// Releases the command buffer and destroys the created objects and materials when the
        /// component goes away.
        /// </summary>
        private void OnDestroy() => Hide();
    }
}
