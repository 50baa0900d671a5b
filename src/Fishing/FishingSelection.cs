/*
 * Runs a wand-driven mode for linking chests to a fishing shrine, held in one static instance so
 * static entry points can reach it. Use starts or toggles the mode from a wand click on the shrine
 * or a worker. Begin cancels every other selection mode, checks for a wand and ward access, then
 * builds a GameObject carrying this component, its materials and a boundary ring. Target turns
 * each later chest click into a Link or Remove command tagged with a fresh request Guid. Feedback
 * matches the reply to that Guid. LateUpdate enforces the exit conditions and outlines chests that
 * can still be linked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;

namespace Fenvelor.Fishing
{
    internal sealed class FishingSelection : MonoBehaviour
    {
        internal static readonly Color Color = FishingRegistration.Tint;
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// The one live selection. Cancel and OnDestroy clear it, and Unity's bool conversion also
        /// makes it false once its object is destroyed.
        /// </summary>
        private static FishingSelection active;
        private FishingSpirit spirit;
        /// <summary>
        /// The shrine is held by id and looked up again through Post each time, so an unloaded
        /// shrine reads as null rather than as a stale object.
        /// </summary>
        private ZDOID postId;
        // -1 marks a pure selection click; 0..5 request one chest slot.
        private int index;
        /// <summary>
        /// Unscaled-time deadline: 120 s after Begin, pushed back by 120 s on every click that is
        /// sent.
        /// </summary>
        private float until;
        /// <summary>
        /// Time of the next once-a-second chest census; Feedback sets it to zero to force a census
        /// on the next frame.
        /// </summary>
        private float next;
        /// <summary>
        /// When the pending command was sent, used for the 12 s reply timeout.
        /// </summary>
        private float sentAt;
        /// <summary>
        /// Request Guid of the command awaiting a reply; Guid.Empty means none. While it is set,
        /// Target refuses new clicks.
        /// </summary>
        private Guid submitting;
        private Material mask, outline, lineMaterial;
        private Camera camera;
        /// <summary>
        /// Attached to the camera at AfterEverything and rebuilt whenever the active camera
        /// changes.
        /// </summary>
        private CommandBuffer buffer;
        private BoundaryRing ring;

        internal static bool Active
        {
            get { return active; }
        }

        private ZDO Post
        {
            get { return ZDOMan.instance?.GetZDO(postId); }
        }

        internal static FishingPost SelectedPost
        {
            // Null when nothing is selected; otherwise the loaded FishingPost component for the
            // shrine's record.
            get { return active ? FarmRecoveryRecord.Instance<FishingPost>(active.Post) : null; }
        }

        internal static FishingSpirit SelectedSpirit
        {
            get
            {
                // Only non-null while the spirit and its network view still exist and are valid.
                return active && active.spirit && active.spirit.View &&
                    active.spirit.View.IsValid()
                    ? active.spirit : null;
            }
        }

        /// <summary>
        /// Returns false only for other players or non-wand items, so the caller can handle the
        /// click normally; every other outcome consumes the click.
        /// </summary>
        internal static bool Use(ZDO post, FishingSpirit spirit, Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            if (!user.IsItemEquiped(item)) user.EquipItem(item);
            if (post == null || !post.IsValid())
            {
                FishingNetwork.Say("This Netcaster's shrine is not loaded here. Walk nearer to it.");
                return true;
            }
            // A second click on the same shrine and spirit toggles off only a plain selection; a
            // slot-specific selection (index 0 or more) is replaced by a plain one instead.
            if (active && active.postId == post.m_uid && active.spirit == spirit && active.index < 0)
            {
                Cancel();
                FishingNetwork.Say("Selection cancelled. A chest you already clicked may still finish linking.");
                return true;
            }
            Begin(post, -1, spirit);
            return true;
        }

        /// <summary>
        /// Index -1 starts a plain selection; 0 to 5 asks for one slot. All other modes and any old
        /// selection are cancelled first, so even an early return leaves no selection active.
        /// </summary>
        internal static void Begin(ZDO post, int index, FishingSpirit spirit = null)
        {
            SerpentSelection.Cancel();
            SerpentMap.ClearSelection();
            GeneralSelection.Cancel();
            HaulerSelection.Cancel();
            MiningSelection.Cancel();
            Cancel();
            FarmCommandWand.Clear();
            Player player = Player.m_localPlayer;
            if (post == null || !post.IsValid() || !player) return;
            // Takes the first wand in the inventory, equipped or not.
            ItemDrop.ItemData wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
            if (wand == null)
            {
                FishingNetwork.Say("You need a command wand in your inventory to choose chests.");
                // Cargo needs no wand: funnel the stuck player to the panel instead.
                FishingPost shrine = FarmRecoveryRecord.Instance<FishingPost>(post);
                if (shrine) FishingPanel.OpenPost(shrine);
                return;
            }
            // The wand is equipped only when ward access passes; otherwise nothing is created.
            if (FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
                player.EquipItem(wand);
            else
            {
                FishingNetwork.Say("A ward you can't use protects this Netcaster shrine.");
                return;
            }
            Farming.WandBuildMode.Exit();
            GameObject root = new GameObject("Fenvelor fishing chest selection");
            active = root.AddComponent<FishingSelection>();
            active.postId = post.m_uid;
            active.spirit = spirit;
            active.index = index;
            active.until = Time.unscaledTime + 120f;
            active.mask = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
            active.outline = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
            // The outline and ring both use the shared tint at alpha 0.9.
            active.outline.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.9f));
            active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
            active.ring = new BoundaryRing(
                root.transform,
                active.lineMaterial,
                "Fishing radius boundary",
                new Color(Color.r, Color.g, Color.b, 0.9f));
            active.ring.Draw(
                post.GetPosition(),
                FishingPost.Radius(post),
                false);
            active.Prompt();
        }

        /// <summary>
        /// Number of linked chests; 0 when the shrine is unloaded or has no outputs record.
        /// </summary>
        private int Count { get { return FishingOutputs.Of(Post)?.Chests.Count ?? 0; } }

        private void Prompt()
        {
            if (index >= 0)
                FishingNetwork.Say("Now click the chest for slot " + (index + 1) + " with the wand. Press Escape to cancel.");
            else
                FishingNetwork.Say((spirit ? spirit.Label : "Netcaster shrine") + " selected. Click up to " + 6 +
                    " chests inside the fishing area for the catch and the bait; they fill in the order you click them (" +
                    Count + " linked). Click a linked chest again to unlink it. Press Escape when you're done.");
        }

        internal static bool Chest(Container chest)
        {
            return Target(chest ? chest.gameObject : null);
        }

        /// <summary>
        /// Returns false only when no selection is active; every other path consumes the click,
        /// including refusals, which only show a message.
        /// </summary>
        internal static bool Target(GameObject target)
        {
            if (!active) return false;
            GameObject root = GeneralStations.Root(target);
            Container chest = root ? root.GetComponent<Container>() : null;
            ZDO post = active.Post;
            // The shrine vanished, so the mode ends, but the click is still consumed.
            if (post == null) { Cancel(); return true; }
            ZNetView view = root ? root.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !FarmStorage.Eligible(chest)) { FishingNetwork.Say("Pick a chest you built, inside the fishing area."); return true; }
            if (active.submitting != Guid.Empty) { FishingNetwork.Say("Still linking the last chest. Wait a moment."); return true; }
            FishingOutputs outputs = FishingOutputs.Of(post);
            // Finds the chest's current slot by its storage identity; -1 when there is no outputs
            // record, the chest has no identity, or it is not linked.
            int existing = outputs != null && FarmStorage.Identity(view.GetZDO(), "fenvelor.storage.identity.v1", out Guid id)
                ? outputs.Chests.FindIndex(l => l.Chest == id) : -1;
            // Asking for the slot the chest already holds sends nothing.
            if (existing >= 0 && existing == active.index) { FishingNetwork.Say("That chest is already slot " + (existing + 1) + "."); return true; }
            FishingNetwork.Command c = new FishingNetwork.Command { Subject = active.postId, Revision = FishingPost.SettingsRevision(post) };
            // Pure selection clicks retain the old unlink toggle; a scripted slot
            // never removes a chest through ambiguity.
            if (existing >= 0 && active.index < 0) { c.Action = FishingNetwork.Action.Remove; c.Index = existing; }
            else
            {
                // The area check applies only to linking, so a linked chest can be unlinked from
                // outside the radius.
                if (!FishingPost.Inside(post.GetPosition(), root.transform.position, FishingPost.Radius(post))) { FishingNetwork.Say("Pick a chest you built, inside the fishing area."); return true; }
                c.Action = FishingNetwork.Action.Link; c.Target = view.GetZDO().m_uid; c.Index = active.index;
            }
            // The same new Guid goes into the command and into submitting, so Feedback can match
            // the reply.
            active.submitting = c.Request = Guid.NewGuid();
            active.sentAt = Time.unscaledTime;
            active.until = Time.unscaledTime + 120f;
            // If there is no network instance or the send fails, the mode ends, so no request is
            // left pending forever.
            if (!FishingNetwork.Instance || !FishingNetwork.Instance.Request(c))
            {
                FishingNetwork.Say("No connection. Click the shrine again with the wand to keep linking.");
                Cancel();
            }
            return true;
        }


        /// <summary>
        /// Replies without the pending Guid are ignored, including replies that arrive after a new
        /// selection has started. Linked counts only when the reply data is exactly one byte equal
        /// to 1. A successful slot link ends slot mode, and plain mode ends at the sixth chest.
        /// Removes and failed links leave the mode open.
        /// </summary>
        internal static void Feedback(FishingNetwork.Command command)
        {
            if (!active || active.submitting != command.Request) return;
            active.submitting = Guid.Empty;
            active.next = 0f;
            bool linked = command.Action == FishingNetwork.Action.Link && command.Data.Length == 1 && command.Data[0] == 1;
            if (linked && active.index >= 0) { Cancel(); return; }
            if (linked && active.Count >= 6) { Cancel(); return; }
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            ZDO post = Post;
            // Ends the mode if the shrine unloads, the player dies or unequips the wand, 120 s
            // pass without a click, or Escape is pressed.
            if (post == null || !post.IsValid() || !player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
            // A reply that takes 12 s or more ends the mode, because the link result is then
            // unknown.
            if (submitting != Guid.Empty && Time.unscaledTime - sentAt >= 12f)
            {
                FishingNetwork.Say("No reply about the last chest. Open the shrine to see which chests were linked.");
                Cancel(); return;
            }
            Camera currentCamera = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            // On a camera change, the buffer is detached from the old camera and a new one is
            // attached, so outlines follow the view that renders.
            if (camera != currentCamera) { Detach(); camera = currentCamera; if (camera) { buffer = new CommandBuffer { name = "Fishing chest silhouettes" }; camera.AddCommandBuffer(CameraEvent.AfterEverything, buffer); } }
            float radius = FishingPost.Radius(post);
            // Run the chest census once a second, not on every frame.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                ring.Draw(post.GetPosition(), radius, false);
                renderers.Clear();
                FishingOutputs outputs = FishingOutputs.Of(post);
                // Plain mode with six chests linked skips the census, and because renderers was
                // just cleared, nothing is outlined. Slot mode always runs it, since it can
                // replace a chest.
                if (outputs != null && (index >= 0 || outputs.Chests.Count < 6) &&
                    FarmCensus.Collect(player.transform.position, 40f,
                        out List<ZDO> chests) == FarmCensus.State.Ready)
                {
                    foreach (ZDO chest in chests)
                    {
                        // The cap is checked before each chest is added, so one chest's meshes can
                        // push the total a little past 256.
                        if (renderers.Count >= 256 || chest == null) continue;
                        if (!FishingPost.Inside(
                            post.GetPosition(),
                            chest.GetPosition(),
                            radius)) continue;
                        // Only chests loaded on this client can be outlined.
                        ZNetView localView = FarmRecoveryRecord.Instance<ZNetView>(chest);
                        if (!localView) continue;
                        Container localChest = localView.GetComponent<Container>();
                        if (!FarmStorage.Eligible(localChest) ||
                            !localChest.CheckAccess(player.GetPlayerID()) ||
                            !FarmSettingsNetwork.HasAccess(localView.transform.position, player.GetPlayerID())) continue;
                        // Chests without an identity or not linked in another slot are outlined.
                        // In plain mode no slot index equals -1, so every linked chest is
                        // excluded. In slot 2 mode, the chest now in slot 2 is still outlined.
                        if (!FarmStorage.Identity(chest, "fenvelor.storage.identity.v1", out Guid idv) ||
                            !outputs.Chests.Where((_, i) => i != index).Any(l => l.Chest == idv))
                        {
                            renderers.AddRange(localView.GetComponentsInChildren<MeshRenderer>());
                        }
                    }
                }
            }
            // The ring is redrawn once a second but resized every frame; the outline is drawn
            // every frame from the cached list.
            ring.Resize(post.GetPosition(), radius);
            if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
        }

        private void Detach()
        {
            if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
            buffer?.Release(); buffer = null; camera = null;
        }
        /// <summary>
        /// Clears active before the deferred Destroy, so Active is false at once; OnDestroy frees
        /// the rest.
        /// </summary>
        internal static void Cancel()
        {
            if (!active) return;
            FishingSelection selection = active;
            active = null;
            Destroy(selection.gameObject);
        }
        private void OnDestroy()
        {
            Detach();
            if (mask) Destroy(mask);
            if (outline) Destroy(outline);
            if (lineMaterial) Destroy(lineMaterial);
            // The guard keeps a newer selection, made by Begin after this one was cancelled, from
            // being cleared.
            if (active == this) active = null;
        }
    }
}
