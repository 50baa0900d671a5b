/*
 * Runs one interactive selection session as a component on its own GameObject, with the static
 * active field holding that session. Use or Begin starts the session from a wand use. Target turns
 * each chest click into a Link or Remove command sent through MiningNetwork, and it allows one
 * request at a time until Feedback matches the request id. LateUpdate ends the session on timeout,
 * Escape, a lost wand or player, or a missing reply. Once a second it also redraws the radius ring
 * and gathers the renderers of pickable chests, which are outlined every frame through a camera
 * command buffer. Cancel and OnDestroy release the buffer and the materials the session created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Serpents;

namespace Fenvelor.Mining
{
    /// <summary>Choosing, with a command wand, the chests an Orebringer shrine stores its
    /// ore in. Starting it cancels any other selection in progress.</summary>
    internal sealed class MiningSelection : MonoBehaviour
    {
        /// <summary>
        /// The single running selection; the static members read it and Cancel clears it.
        /// </summary>
        private static MiningSelection active;
        private MiningSpirit spirit;
        private ZDOID postId;
        /// <summary>
        /// Slot being filled, or -1 for open picking, where clicking a linked chest unlinks it.
        /// </summary>
        private int index;
        /// <summary>
        /// Unscaled time at which the session lapses; pushed 120 seconds ahead at start and on
        /// every submitted click.
        /// </summary>
        private float until;
        /// <summary>
        /// Next time the ring and chest list are refreshed; Feedback sets it to 0 to force a
        /// refresh on the next frame.
        /// </summary>
        private float next;
        private float sentAt;
        /// <summary>
        /// Request id of the command awaiting Feedback, or Guid.Empty when none is pending; sentAt
        /// starts its 12 second reply timeout.
        /// </summary>
        private Guid submitting;
        private Material mask;
        private Material outline;
        private Material lineMaterial;
        /// <summary>
        /// Camera the buffer is attached to; when the game camera changes, LateUpdate moves the
        /// buffer to the new one.
        /// </summary>
        private Camera camera;
        private CommandBuffer buffer;
        private BoundaryRing ring;
        /// <summary>
        /// Renderers of pickable chests, rebuilt once a second and capped at 256.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        internal static readonly Color Color = MiningSpiritVisual.Tint;

        internal static bool Active { get { return active; } }
        private ZDO Post { get { return ZDOMan.instance?.GetZDO(postId); } }
        internal static MiningPost SelectedPost { get { return active ? FarmRecoveryRecord.Instance<MiningPost>(active.Post) : null; } }
        internal static MiningSpirit SelectedSpirit
        {
            get
            {
                // Returns null once the spirit or its view is gone, so callers never get a stale
                // spirit.
                if (!active || !active.spirit || !active.spirit.View || !active.spirit.View.IsValid()) return null;
                return active.spirit;
            }
        }

        /// <summary>
        /// Linked chest count, or 0 when the post or its outputs can't be read.
        /// </summary>
        private int Count { get { return MiningOutputs.Of(Post)?.Chests.Count ?? 0; } }

        /// <summary>Using a command wand starts choosing which chests store the ore; using
        /// it again on the same selection cancels it.</summary>
        /// <param name="spirit">The spirit the wand was used on, if any; its label is shown
        /// in the prompt.</param>
        internal static bool Use(ZDO post, MiningSpirit spirit, Humanoid user, ItemDrop.ItemData item)
        {
            // Only the local player using a wand is handled; any other use returns false, so it is
            // not treated as handled here.
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            if (!user.IsItemEquiped(item)) user.EquipItem(item);
            if (post == null || !post.IsValid())
            {
                MiningNetwork.Say("This Orebringer's shrine is not loaded here. Walk nearer to it.");
                return true;
            }
            // A second use on the same post and spirit during open picking turns the session off.
            // A slot-fill session is replaced by a new open one instead.
            if (active && active.postId == post.m_uid && active.spirit == spirit && active.index < 0)
            {
                Cancel();
                MiningNetwork.Say("Selection cancelled. A chest you already clicked may still finish linking.");
                return true;
            }
            Begin(post, -1, spirit);
            return true;
        }

        /// <param name="index">-1 for any slot, 0 or above to fill a specific one.</param>
        internal static void Begin(ZDO post, int index, MiningSpirit spirit = null)
        {
            // Only one selection at a time.
            SerpentSelection.Cancel();
            SerpentMap.ClearSelection();
            GeneralSelection.Cancel();
            Hauling.HaulerSelection.Cancel();
            Cancel();
            FarmCommandWand.Clear();
            Player player = Player.m_localPlayer;
            if (post == null || !post.IsValid() || !player) return;
            ItemDrop.ItemData wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
            // Without a wand no session starts; the shrine panel opens instead when the post is
            // loaded here.
            if (wand == null)
            {
                MiningNetwork.Say("You need a command wand in your inventory to choose output chests.");
                MiningPost opened = FarmRecoveryRecord.Instance<MiningPost>(post);
                if (opened) MiningPanel.OpenPost(opened);
                return;
            }
            // The ward check on the shrine's position runs before any objects are created.
            if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
            {
                MiningNetwork.Say("A ward you can't use protects this Orebringer shrine.");
                return;
            }
            player.EquipItem(wand);
            WandBuildMode.Exit();
            GameObject root = new GameObject("Fenvelor mining chest selection");
            active = root.AddComponent<MiningSelection>();
            active.postId = post.m_uid;
            active.spirit = spirit;
            active.index = index;
            active.until = Time.unscaledTime + 120;
            MiningMapRing.Focus(post.m_uid);
            active.mask = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
            active.outline = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
            active.outline.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.9f));
            active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
            active.ring = new BoundaryRing(root.transform, active.lineMaterial, "Mining radius boundary", new Color(Color.r, Color.g, Color.b, 0.9f));
            active.ring.Draw(post.GetPosition(), MiningPost.Radius(post), false);
            active.Prompt();
        }

        private void Prompt()
        {
            if (index >= 0)
            {
                MiningNetwork.Say("Now click the chest for output " + (index + 1) + " with the wand. Press Escape to cancel.");
            }
            else
            {
                MiningNetwork.Say(
                    (spirit ? spirit.Label : "Orebringer shrine") + " selected. Click up to "
                    + 6 + " chests inside the mining area to store the ore; they fill in the order you click them ("
                    + Count + " linked). Click a linked chest again to unlink it. Press Escape when you're done.");
            }
        }

        /// <summary>
        /// Chest clicks go through Target with the chest's GameObject.
        /// </summary>
        internal static bool Chest(Container chest) { return Target(chest ? chest.gameObject : null); }

        internal static bool Target(GameObject target)
        {
            if (!active) return false;
            GameObject root = GeneralStations.Root(target);
            Container container = root ? root.GetComponent<Container>() : null;
            ZDO post = active.Post;
            // If the post can no longer be found, the session ends; returning true still marks the
            // click as consumed.
            if (post == null) { Cancel(); return true; }
            ZNetView view = root ? root.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !FarmStorage.Eligible(container))
            {
                MiningNetwork.Say("Pick a chest you built, inside the mining area.");
                return true;
            }
            // Only one command is in flight at a time: further clicks are refused until Feedback
            // arrives or the reply times out.
            if (active.submitting != Guid.Empty)
            {
                MiningNetwork.Say("Still linking the last chest. Wait a moment.");
                return true;
            }
            MiningOutputs outputs = MiningOutputs.Of(post);
            Guid identity;
            // Finds the slot this chest already fills by its stored identity. The result is -1
            // when the chest isn't linked, has no identity, or the outputs can't be read.
            int existing = outputs != null && FarmStorage.Identity(view.GetZDO(), "fenvelor.storage.identity.v1", out identity)
                ? outputs.Chests.FindIndex(l => l.Chest == identity) : -1;
            // Clicking the chest that is already in the slot being filled sends nothing.
            if (existing >= 0 && existing == active.index)
            {
                MiningNetwork.Say("That chest is already output " + (existing + 1) + ".");
                return true;
            }
            MiningNetwork.Command c = new MiningNetwork.Command { Subject = active.postId, Revision = MiningPost.SettingsRevision(post) };
            // During open picking, clicking a linked chest unlinks it. Every other click links the
            // chest, after the radius check, either to the chosen slot or, with -1, to any slot.
            if (existing >= 0 && active.index < 0) { c.Action = MiningNetwork.Action.Remove; c.Index = existing; }
            else
            {
                if (!MiningPost.Inside(post.GetPosition(), root.transform.position, MiningPost.Radius(post)))
                {
                    MiningNetwork.Say("Pick a chest you built, inside the mining area.");
                    return true;
                }
                c.Action = MiningNetwork.Action.Link;
                c.Target = view.GetZDO().m_uid;
                c.Index = active.index;
            }
            // The request id is kept so Feedback can match the reply; each click also renews the
            // 120 second lapse.
            active.submitting = c.Request = Guid.NewGuid();
            active.sentAt = Time.unscaledTime;
            active.until = Time.unscaledTime + 120;
            // A failed send ends the session at once, because no reply would ever clear
            // submitting.
            if (!MiningNetwork.Instance || !MiningNetwork.Instance.Request(c))
            {
                MiningNetwork.Say("No connection. Click the shrine again with the wand to keep linking.");
                Cancel();
            }
            return true;
        }

        internal static void Feedback(MiningNetwork.Command c)
        {
            // Replies to other or older requests are ignored.
            if (!active || active.submitting != c.Request) return;
            active.submitting = Guid.Empty;
            active.next = 0;
            // A change counts only for a Link reply whose data is the single byte 1. Any other
            // reply just frees the next click and refreshes the highlights.
            bool changed = c.Action == MiningNetwork.Action.Link && c.Data.Length == 1 && c.Data[0] == 1;
            // Filling one slot ends with that pick; open picking ends once every slot is linked.
            if (changed && active.index >= 0) { Cancel(); return; }
            // Open picking ends once Count, read from the post at this point, reaches 6. For
            // example, a sixth successful link after five ends the session if the post already
            // shows six chests.
            if (changed && active.Count >= 6) { Cancel(); return; }
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            ZDO post = Post;
            // Any of these ends the session: the post is gone, the player is missing or dead, the
            // wand has left the right hand, the lapse time has passed, or Escape was pressed.
            if (post == null || !post.IsValid() || !player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
            // A request with no Feedback after 12 seconds ends the session rather than blocking
            // clicks forever.
            if (submitting != Guid.Empty && Time.unscaledTime - sentAt >= 12)
            {
                MiningNetwork.Say("No reply about the last chest. Open the shrine to see which chests were linked.");
                Cancel();
                return;
            }
            Camera cam = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            // Rebinds the command buffer when the active camera changes, detaching it from the old
            // camera first.
            if (camera != cam)
            {
                Detach();
                camera = cam;
                if (camera)
                {
                    buffer = new CommandBuffer { name = "Mining chest silhouettes" };
                    camera.AddCommandBuffer(CameraEvent.AfterEverything, buffer);
                }
            }
            float radius = MiningPost.Radius(post);
            // The scan runs at most once a second; the ring resize and outline drawing below run
            // every frame.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                ring.Draw(post.GetPosition(), radius, false);
                renderers.Clear();
                MiningOutputs outputs = MiningOutputs.Of(post);
                // Chests are lit only while there is a slot left to fill.
                if (outputs != null && (index >= 0 || outputs.Chests.Count < 6)
                        && FarmCensus.Collect(player.transform.position, 40f, out List<ZDO> crowd) == 0)
                {
                    foreach (ZDO obj in crowd)
                    {
                        // Chests linked to other slots stay unlit; the one in the slot being filled is still pickable.
                        Guid identity;
                        if (obj != null && renderers.Count < 256 && MiningPost.Inside(post.GetPosition(), obj.GetPosition(), radius))
                        {
                            ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(obj);
                            Container container = view ? view.GetComponent<Container>() : null;
                            // A chest is lit only if it is eligible storage, the player can open
                            // it and use the wards there, and it either has no identity or its
                            // identity isn't linked in another slot.
                            if (FarmStorage.Eligible(container) && container.CheckAccess(player.GetPlayerID())
                                    && FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())
                                    && (!FarmStorage.Identity(obj, "fenvelor.storage.identity.v1", out identity)
                                        || !outputs.Chests.Where((l, i) => i != index).Any(l => l.Chest == identity)))
                            {
                                renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
                            }
                        }
                    }
                }
            }
            ring.Resize(post.GetPosition(), radius);
            // Outlines are drawn into the buffer each frame from the cached renderers.
            if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
        }

        private void Detach()
        {
            if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
            buffer?.Release();
            buffer = null;
            camera = null;
        }

        internal static void Cancel()
        {
            // active is cleared before Destroy, so code that runs during teardown already sees no
            // session.
            if (active) { MiningSelection selection = active; active = null; Destroy(selection.gameObject); }
        }

        private void OnDestroy()
        {
            Detach();
            if (mask) Destroy(mask);
            if (outline) Destroy(outline);
            if (lineMaterial) Destroy(lineMaterial);
            // When the object is destroyed directly, active is cleared only if it still points at
            // this instance, so a newer session is kept.
            if (active == this) active = null;
        }
    }
}
