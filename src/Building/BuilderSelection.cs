/*
 * Runs a wand-driven mode in which the local player links chests to a builder post as material
 * sources, or assigns one chest to a given slot. Use starts or toggles the mode from a wand click.
 * Begin cancels every other selection mode and creates a host GameObject for the single static
 * active instance. Target turns a clicked chest into a Link or Remove command for BuilderNetwork,
 * and Feedback matches the reply by its request Guid. Every frame LateUpdate ends the mode when
 * its conditions fail, refreshes the highlighted chests once a second, and draws their outlines
 * through a camera command buffer. Cancel destroys the host, and OnDestroy frees the buffer and
 * materials.
 */
namespace Fenvelor.Building;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Farming;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.General;
using Fenvelor.Guarding;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using Fenvelor.Upkeep;

internal sealed class BuilderSelection : MonoBehaviour
{
    internal static readonly Color Color = BuilderRegistration.Tint;
    /// <summary>
    /// The one live selection. It is static so that click handlers and network replies can reach
    /// it.
    /// </summary>
    private static BuilderSelection active;
    private ZDOID postId;
    /// <summary>
    /// -1 means free linking of up to 6 chests. A value of 0 or more assigns that one slot and then
    /// finishes.
    /// </summary>
    private int index;
    /// <summary>
    /// Deadline for the mode. Each submitted click pushes it back to 120 seconds from that click.
    /// </summary>
    private float until;
    /// <summary>
    /// Time of the next highlight refresh. Feedback sets it to zero to force a refresh at once.
    /// </summary>
    private float next;
    /// <summary>
    /// When the pending request went out, used for the 12 second reply timeout.
    /// </summary>
    private float sentAt;
    /// <summary>
    /// Request Guid of the command awaiting a reply, or Guid.Empty when none is pending. Only one
    /// request is in flight at a time.
    /// </summary>
    private Guid submitting;
    private Material mask;
    private Material outline;
    private Material lineMaterial;
    private Camera camera;
    private CommandBuffer buffer;
    private BoundaryRing ring;
    /// <summary>
    /// Mesh renderers of the chests currently outlined, rebuilt at each refresh and capped at 256.
    /// </summary>
    private readonly List<Renderer> renderers = [];

    internal static bool Active => active;
    private ZDO Post =>
        ZDOMan.instance?.GetZDO(this.postId);
    /// <summary>
    /// Null when no selection is live or the post has no loaded BuilderPost instance.
    /// </summary>
    internal static BuilderPost SelectedPost => active ?
        FarmRecoveryRecord.Instance<BuilderPost>(active.Post) : null;
    private BuilderSpirit spirit;
    /// <summary>
    /// Null when the selection has no spirit or the spirit's network view is gone.
    /// </summary>
    internal static BuilderSpirit SelectedSpirit => active && active.spirit &&
        active.spirit.View && active.spirit.View.IsValid() ? active.spirit : null;

    /// <summary>
    /// Returns false only when the user isn't the local player or the item isn't a wand, which
    /// leaves the click for other handlers. Every other case consumes the click and equips the
    /// wand.
    /// </summary>
    internal static bool Use(
        ZDO post, BuilderSpirit spirit, Humanoid user, ItemDrop.ItemData item)
    {
        if (user != Player.m_localPlayer ||
            !FarmCommandWand.IsWand(item))
            return false;
        if (!user.IsItemEquiped(item))
            user.EquipItem(item, true);
        if (post == null || !post.IsValid())
        {
            BuilderNetwork.Say("This Stonelayer's shrine is not loaded here. " +
                "Walk nearer to it.");
            return true;
        }
        // A second click on the same post and spirit cancels free mode. In slot mode the click
        // restarts the selection in free mode.
        if (active && active.postId == post.m_uid &&
            active.spirit == spirit && active.index < 0)
        {
            Cancel();
            BuilderNetwork.Say("Selection cancelled. A chest you already clicked " +
                "may still finish linking.");
            return true;
        }
        Begin(post, -1, spirit);
        return true;
    }

    /// <summary>
    /// The Cancel calls ensure that only one selection mode of any kind is live. The early returns
    /// after them leave no selection at all.
    /// </summary>
    internal static void Begin(ZDO post, int index, BuilderSpirit spirit = null)
    {
        SerpentSelection.Cancel();
        SerpentMap.ClearSelection();
        GeneralSelection.Cancel();
        HaulerSelection.Cancel();
        MiningSelection.Cancel();
        FishingSelection.Cancel();
        UpkeepSelection.Cancel();
        ForageSelection.Cancel();
        GuardSelection.Cancel();
        Cancel();
        FarmCommandWand.Clear();
        var player = Player.m_localPlayer;
        if (post == null || !post.IsValid() || !player) return;
        // Takes the first wand found in the inventory.
        var wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
        if (wand == null)
        {
            BuilderNetwork.Say("You need a command wand in your inventory to choose chests.");
            // Without a wand, the post's panel opens instead, if the post instance is loaded.
            var instance = FarmRecoveryRecord.Instance<BuilderPost>(post);
            if (instance) BuilderPanel.OpenPost(instance);
            return;
        }
        if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
        {
            BuilderNetwork.Say("A ward you can't use protects this Stonelayer shrine.");
            return;
        }
        // LateUpdate cancels the mode unless a wand is in the right hand, so the wand must be
        // equipped before the mode starts.
        player.EquipItem(wand, true);
        WandBuildMode.Exit();
        var go = new GameObject("Fenvelor builder chest selection");
        active = go.AddComponent<BuilderSelection>();
        active.postId = post.m_uid;
        active.spirit = spirit;
        active.index = index;
        active.until = Time.unscaledTime + 120f;
        active.mask = new Material(FarmSpiritVisual.Asset<Shader>(
            "assets/fenvelor/selectionmask.shader"));
        active.outline = new Material(FarmSpiritVisual.Asset<Shader>(
            "assets/fenvelor/selectionoutline.shader"));
        active.outline.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.9f));
        active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
        active.ring = new BoundaryRing(go.transform, active.lineMaterial,
            "Builder radius boundary", new Color(Color.r, Color.g, Color.b, 0.9f));
        // Drawn once here. LateUpdate redraws the ring every second and resizes it every frame.
        active.ring.Draw(post.GetPosition(), BuilderPost.Radius(post), false);
        active.Prompt();
    }

    /// <summary>
    /// Number of linked chests, or 0 when the post or its outputs are missing.
    /// </summary>
    private int Count => BuilderOutputs.Of(this.Post)?.Chests.Count ?? 0;

    private void Prompt()
    {
        // Slot numbers are shown one-based, so index 0 reads as slot 1.
        if (this.index >= 0)
            BuilderNetwork.Say("Now click the chest for slot " +
                (this.index + 1) + " with the wand. Press Escape to cancel.");
        else
            BuilderNetwork.Say((this.spirit ? this.spirit.Label : "Stonelayer shrine") +
                " selected. Click up to " + 6 +
                " chests inside the work area for the materials (" + this.Count +
                " linked). Click a linked chest again to unlink it. Press Escape when " +
                "you're done.");
    }

    internal static bool Chest(Container chest) =>
        Target(chest ? chest.gameObject : null);

    /// <summary>
    /// Returns false only when no selection is live. Every rejection is reported to the player and
    /// still consumes the click.
    /// </summary>
    internal static bool Target(GameObject target)
    {
        if (!active) return false;
        var root = GeneralStations.Root(target);
        var chest = root ? root.GetComponent<Container>() : null;
        var post = active.Post;
        // The post has vanished, so the mode ends.
        if (post == null)
        {
            Cancel();
            return true;
        }
        var view = root ? root.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !FarmStorage.Eligible(chest))
        {
            BuilderNetwork.Say("Pick a chest you built, inside the work area.");
            return true;
        }
        // A second click is refused while a reply is pending.
        if (active.submitting != Guid.Empty)
        {
            BuilderNetwork.Say("Still linking the last chest. Wait a moment.");
            return true;
        }
        var outputs = BuilderOutputs.Of(post);
        // Position of this chest in the post's list, matched by storage identity. It is -1 when
        // there are no outputs or the chest has no identity.
        var existing = outputs != null && FarmStorage.Identity(view.GetZDO(),
            "fenvelor.storage.identity.v1", out var identity) ?
            outputs.Chests.FindIndex(l => l.Chest == identity) : -1;
        // In slot mode, clicking the chest that already fills that slot does nothing.
        if (existing >= 0 && existing == active.index)
        {
            BuilderNetwork.Say("That chest is already slot " + (existing + 1) + ".");
            return true;
        }
        var command = new BuilderNetwork.Command
        {
            Subject = active.postId,
            Revision = BuilderPost.SettingsRevision(post)
        };
        // In free mode, clicking a linked chest removes it, and removal skips the radius check. In
        // slot mode, a chest linked elsewhere goes through Link instead: a chest in slot 0 clicked
        // for index 2 sends Link with Index 2.
        if (existing >= 0 && active.index < 0)
        {
            command.Action = BuilderNetwork.Action.Remove;
            command.Index = existing;
        }
        else if (BuilderPost.Inside(post.GetPosition(), root.transform.position,
            BuilderPost.Radius(post)))
        {
            command.Action = BuilderNetwork.Action.Link;
            command.Target = view.GetZDO().m_uid;
            command.Index = active.index;
        }
        else
        {
            BuilderNetwork.Say("Pick a chest you built, inside the work area.");
            return true;
        }
        // The same Guid goes into the command and into submitting, so Feedback can match the
        // reply.
        active.submitting = command.Request = Guid.NewGuid();
        active.sentAt = Time.unscaledTime;
        active.until = Time.unscaledTime + 120f;
        // When there is no network instance or the request fails, the mode ends instead of waiting
        // for a reply that won't come.
        if (!BuilderNetwork.Instance ||
            !BuilderNetwork.Instance.Request(command))
        {
            BuilderNetwork.Say("No connection. Click the shrine again with the " +
                "wand to keep linking.");
            Cancel();
        }
        return true;
    }

    internal static void Feedback(BuilderNetwork.Command c)
    {
        // Replies to other requests, or replies arriving after the mode ended, are ignored.
        if (!active || active.submitting != c.Request) return;
        active.submitting = Guid.Empty;
        active.next = 0f;
        // A link counts as done only when it is a Link action whose Data is the single byte 1.
        var linked = c.Action == BuilderNetwork.Action.Link &&
            c.Data.Length == 1 && c.Data[0] == 1;
        // A successful slot assignment ends the mode. In free mode the mode ends once 6 chests are
        // linked. A failed link or a removal keeps the mode open.
        if (linked && active.index >= 0)
        {
            Cancel();
            return;
        }
        if (linked && active.Count >= 6) Cancel();
    }

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var post = this.Post;
        // The mode ends when the post is gone, the player is missing or dead, no wand is in the
        // right hand, the deadline has passed, or Escape is pressed.
        if (post == null || !post.IsValid() || !player || player.IsDead() ||
            !FarmCommandWand.IsWand(player.GetRightItem()) ||
            Time.unscaledTime > this.until || Input.GetKeyDown(KeyCode.Escape))
        {
            Cancel();
            return;
        }
        // A reply missing after 12 seconds ends the mode.
        if (this.submitting != Guid.Empty &&
            Time.unscaledTime - this.sentAt >= 12f)
        {
            BuilderNetwork.Say("No reply about the last chest. Open the shrine to " +
                "see which chests were linked.");
            Cancel();
            return;
        }
        var current = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        // When the camera changes, the buffer moves to the new camera so the outlines keep
        // drawing.
        if (this.camera != current)
        {
            this.Detach();
            this.camera = current;
            if (this.camera)
            {
                this.buffer = new CommandBuffer
                {
                    name = "Builder chest silhouettes"
                };
                this.camera.AddCommandBuffer(CameraEvent.AfterEverything, this.buffer);
            }
        }
        var radius = BuilderPost.Radius(post);
        if (Time.unscaledTime >= this.next)
        {
            this.next = Time.unscaledTime + 1f;
            this.ring.Draw(post.GetPosition(), radius, false);
            this.renderers.Clear();
            var outputs = BuilderOutputs.Of(post);
            // Candidates are gathered only in slot mode or while fewer than 6 chests are linked,
            // searching within 40 units of the player.
            if (outputs != null && (this.index >= 0 ||
                outputs.Chests.Count < 6) &&
                FarmCensus.Collect(player.transform.position,
                    40f, out var found) == FarmCensus.State.Ready)
            {
                foreach (var candidate in found)
                {
                    if (this.renderers.Count >= 256)
                        break;
                    if (candidate == null ||
                        !BuilderPost.Inside(post.GetPosition(), candidate.GetPosition(), radius))
                        continue;
                    var view = FarmRecoveryRecord.Instance<ZNetView>(candidate);
                    if (!view)
                        continue;
                    var chest = view.GetComponent<Container>();
                    // Skips chests that aren't eligible, that the player can't open, that sit
                    // behind a ward the player can't use, or that are already linked in a slot
                    // other than the one being assigned. In free mode the index is -1, so every
                    // linked chest is skipped.
                    if (!FarmStorage.Eligible(chest) ||
                        !chest.CheckAccess(player.GetPlayerID()) ||
                        !FarmSettingsNetwork.HasAccess(view.transform.position,
                            player.GetPlayerID()) ||
                        FarmStorage.Identity(candidate,
                            "fenvelor.storage.identity.v1", out var identity) &&
                        outputs.Chests.Where((l, i) => i != this.index)
                            .Any(l => l.Chest == identity))
                        continue;
                    this.renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
                }
            }
        }
        // The ring is resized every frame while the chest list refreshes only once a second.
        this.ring.Resize(post.GetPosition(), radius);
        if (this.buffer != null)
            FarmStorageHighlight.Draw(this.buffer, this.renderers,
                this.mask, this.outline);
    }

    /// <summary>
    /// Removes the buffer from the camera before releasing it.
    /// </summary>
    private void Detach()
    {
        if (this.camera && this.buffer != null)
            this.camera.RemoveCommandBuffer(CameraEvent.AfterEverything, this.buffer);
        this.buffer?.Release();
        this.buffer = null;
        this.camera = null;
    }

    internal static void Cancel()
    {
        // Clearing active before Destroy means a new Begin, or a later call in the same frame, no
        // longer sees this instance while Unity's Destroy is still pending.
        if (!active) return;
        var previous = active;
        active = null;
        Destroy(previous.gameObject);
    }

    private void OnDestroy()
    {
        this.Detach();
        if (this.mask) Destroy(this.mask);
        if (this.outline) Destroy(this.outline);
        if (this.lineMaterial) Destroy(this.lineMaterial);
        // Clears active only when it still points here, so destroying an older instance never
        // wipes a newer selection.
        if (active == this) active = null;
    }
}
