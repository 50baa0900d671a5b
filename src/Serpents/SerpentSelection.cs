/*
 * Runs one chest-linking session for a route depot of one serpent. Begin cancels the other wand
 * selections, equips the command wand and creates a host object whose component becomes the static
 * active session. Target handles each click, and UseMounted forwards clicks to it while riding.
 * Target checks the chest against the depot anchor, sends a link, unlink or replace command to
 * SerpentNetwork, and then blocks further clicks until the settings revision rises, a reply
 * arrives or 12 seconds pass. LateUpdate polls the serpent record, redraws the 30 m ring and
 * outlines eligible chests through a camera command buffer. Cancel destroys the host, and
 * OnDestroy unhooks the reply event and frees the materials and buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Serpents;

internal sealed class SerpentSelection : MonoBehaviour
{
    /// <summary>
    /// The single running session, kept static so the static entry points can reach it; Cancel and
    /// OnDestroy clear it.
    /// </summary>
    private static SerpentSelection? active;
    private SerpentBody? body;
    /// <summary>
    /// The serpent whose record is polled and which every command names as its Subject.
    /// </summary>
    private ZDOID subject;
    /// <summary>
    /// 0 selects route.A, any other value selects route.B.
    /// </summary>
    private int depot;
    /// <summary>
    /// True edits the depot's Sources (pick-up); false edits its Destinations (drop-off).
    /// </summary>
    private bool source;
    /// <summary>
    /// Request id of the command awaiting an outcome. Guid.Empty means none is waiting, and Target
    /// refuses new chest clicks while it is set.
    /// </summary>
    private Guid pending;
    private long sentRevision;
    /// <summary>
    /// Time of the next ring redraw and chest scan. Completed sets it to 0 so the outlines refresh
    /// on the next frame.
    /// </summary>
    private float next;
    private float sentAt;
    /// <summary>
    /// Deadline in unscaled time. It is set to 180 s after Begin and pushed out again by each
    /// command sent.
    /// </summary>
    private float until;
    private bool acknowledged;
    /// <summary>
    /// The last array read from the record. It is compared by reference, so the record is parsed
    /// again only when the ZDO returns a different array object.
    /// </summary>
    private byte[]? payload;
    private SerpentState? cachedState;
    private float nextState;
    /// <summary>
    /// Slot to overwrite; -1 means add or toggle.
    /// </summary>
    private int replace = -1;
    /// <summary>
    /// Mesh renderers to outline, rebuilt once per second.
    /// </summary>
    private readonly List<Renderer> renderers = [];
    private Material? mask;
    private Material? outline;
    private Material? lineMaterial;
    private Camera? camera;
    private CommandBuffer? buffer;
    private BoundaryRing? ring;
    internal const float WandRange = 10f;
    internal const float DepotAimRange = 45f;

    // The mount consumes its mouse buttons while riding, so record the wand's own decision for this
    // frame. The mount reads it only after the equipment has had its turn, and only until next frame.
    private static int handledFrame = -1;
    /// <summary>
    /// True only in the frame UseMounted last ran, so a second call in that frame returns at once.
    /// </summary>
    internal static bool WandHandled => handledFrame == Time.frameCount;
    internal static bool Active => active;

    // One physics query, nearest hit first. Riding sits directly on a serpent, so its own body is
    // invisible to this aim.
    private static readonly RaycastHit[] aimHits = new RaycastHit[32];
    private static readonly Comparer<RaycastHit> nearestFirst =
        Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
    /// <summary>
    /// Casts from the camera up to 80 m against the interact mask. At most 32 hits fit the shared
    /// buffer. Only the first hit that is neither the player's own rigidbody nor the ridden serpent
    /// decides the result: a depot within 45 m of the eye, a serpent within 10 m, or null. Farther
    /// hits are never tried, so a chest in front of a serpent yields null.
    /// </summary>
    internal static GameObject? Aim(Player? player)
    {
        if (!player || !GameCamera.instance) return null;
        SerpentBody? rider = player!.GetDoodadController() is SerpentMount mount ? mount.Body : null;
        Transform camera = GameCamera.instance.transform;
        int hits = Physics.RaycastNonAlloc(camera.position, camera.forward, aimHits, 80f, player.m_interactMask);
        // Sorts only the filled prefix, because RaycastNonAlloc returns hits in no particular
        // order.
        Array.Sort(aimHits, 0, hits, nearestFirst);
        for (int i = 0; i < hits; i++)
        {
            Collider collider = aimHits[i].collider;
            if (collider.attachedRigidbody
                && collider.attachedRigidbody.gameObject == player.gameObject) continue;
            SerpentBody? hit = collider.GetComponentInParent<SerpentBody>();
            if (rider && hit == rider) continue;
            float distance = Vector3.Distance(player.m_eye.position, aimHits[i].point);
            // A depot answers from farther away than a serpent does.
            if (collider.GetComponentInParent<SerpentDepot>() is { } structure)
                return distance <= DepotAimRange ? structure.gameObject : null;
            return hit && distance <= WandRange ? hit!.gameObject : null;
        }
        return null;
    }

    // Raw hover first (the whole model still answers for taming), then the wand's aim for the
    // body it forbids.
    internal static GameObject? WandTarget(Player? player)
    {
        // Hover wins whenever it returns anything, and Aim is only the fallback.
        GameObject? hover = player ? player!.GetHoverObject() : null;
        return hover ? hover : Aim(player);
    }

    internal static void Begin(ZDOID serpent, SerpentBody? body, int depot, bool source, int replace = -1)
    {
        // Clears every other wand selection first, so only one selection mode runs at a time.
        Cancel();
        FarmCommandWand.Clear();
        Hauling.HaulerSelection.Cancel();
        General.GeneralSelection.Cancel();
        Mining.MiningSelection.Cancel();
        Player? player = Player.m_localPlayer;
        ItemDrop.ItemData? wand = player
            ? player!.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand)
            : null;
        // Without a wand in the inventory, or with no serpent id, no session is created.
        if (wand is null || serpent == ZDOID.None)
        {
            FarmCommandWand.Say("You need a command wand in your inventory to choose chests.");
            return;
        }
        // The wand must stay in the right hand, because LateUpdate cancels the session as soon as
        // it leaves.
        player!.EquipItem(wand!, true);
        WandBuildMode.Exit();
        GameObject host = new("Serpent chest selection");
        active = host.AddComponent<SerpentSelection>();
        active.body = body;
        active.subject = serpent;
        active.depot = depot;
        active.source = source;
        active.replace = replace;
        if (body) SerpentMap.Watch(body!);
        active.until = Time.unscaledTime + 180f;
        // These materials belong to the session and are destroyed in OnDestroy.
        active.mask = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
        active.outline = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
        active.outline.SetColor("_Color", new Color(0.35f, 0.82f, 1f, 0.9f));
        active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
        active.ring = new BoundaryRing(host.transform, active.lineMaterial, "Serpent depot 30m",
            new Color(0.35f, 0.82f, 1f, 0.8f));
        // Paired with the unsubscribe in OnDestroy.
        if (SerpentNetwork.Instance) SerpentNetwork.Instance!.Completed += active.Completed;
        string mode = source ? "pick-up" : "drop-off";
        // The slot is shown counting from one, so replace 0 reads as "chest 1".
        FarmCommandWand.Say(replace >= 0
            ? "Click the chest (within 30 m of the depot) to use as " + mode + " chest " + (replace + 1) + " instead. Press Escape to keep the old one."
            : "Click chests within 30 m of the depot to add them as " + mode + " chests. Click a linked chest again to unlink it. Click the depot or press Escape when you're done.");
    }

    // Shared by the mount's button and by the serpent body itself, so a mounted rider can reach
    // the depot panel or the chest selection through the model.
    internal static void UseMounted(SerpentBody body)
    {
        // Does nothing if this frame was already handled or either panel is open.
        if (WandHandled || SerpentPanel.Visible || SerpentDepotPanel.Visible) return;
        handledFrame = Time.frameCount;
        Player? player = Player.m_localPlayer;
        GameObject? target = player ? player!.GetHoverObject() : null;
        SerpentDepot? hoverDepot = target ? target!.GetComponentInParent<SerpentDepot>() : null;
        // If the hover is neither a depot nor a container, the camera aim may still find a depot
        // past the serpent's own model.
        if (!target || (!hoverDepot && !target!.GetComponentInParent<Container>()))
        {
            // The serpent's own model owns the ray, so aim past the caster's own body; for chest
            // linking that aim is the point.
            GameObject? aimed = Aim(player);
            if (aimed) target = aimed;
        }
        SerpentDepot? depot = target ? target!.GetComponentInParent<SerpentDepot>() : null;
        // While a session runs, depots and chests go to Target, which opens the depot panel itself
        // for a depot.
        if (active && target && (depot || target!.GetComponentInParent<Container>()))
        {
            Target(target);
            return;
        }
        if (depot)
        {
            SerpentDepotPanel.Open(depot!);
            return;
        }
        // With no session and no depot, the click opens the ridden serpent's panel.
        SerpentBody.OpenPanel?.Invoke(body);
    }

    /// <summary>
    /// Returns false only when no session is active, and true whenever the click was consumed,
    /// including on rejection. The checks run in order: the session's own serpent opens its panel,
    /// any depot opens its panel, a pending request blocks, and then the chest is validated.
    /// </summary>
    internal static bool Target(GameObject? target)
    {
        if (!active) return false;
        SerpentBody? rider = target ? target!.GetComponentInParent<SerpentBody>() : null;
        if (rider && rider!.View && rider.View.IsValid() && rider.View.GetZDO().m_uid == active!.subject)
        {
            SerpentPanel.Open(rider);
            return true;
        }
        SerpentDepot? selectedDepot = target ? target!.GetComponentInParent<SerpentDepot>() : null;
        if (selectedDepot)
        {
            SerpentDepotPanel.Open(selectedDepot!);
            return true;
        }
        if (active!.pending != Guid.Empty)
        {
            FarmCommandWand.Say("Still linking the last chest. Wait a moment.");
            return true;
        }
        Container? container = target ? target!.GetComponentInParent<Container>() : null;
        ZDO? state = ZDOMan.instance?.GetZDO(active.subject);
        SerpentState? model = SerpentRecord.Read(state);
        SerpentRoute? route = model?.Route;
        // If the serpent has no saved route, there is nothing to link, so the session ends.
        if (route is null)
        {
            Cancel();
            return true;
        }
        SerpentRoute.Depot intended = active.depot == 0 ? route.A : route.B;
        // 900 is 30², so the chest must lie within 30 m of the chosen depot's anchor.
        if (!FarmStorage.Eligible(container) ||
            (container!.transform.position - intended.Anchor).sqrMagnitude > 900f)
        {
            FarmCommandWand.Say("Pick a chest you built, within 30 m of this depot.");
            return true;
        }
        ZNetView view = container.GetComponent<ZNetView>();
        // A chest without a valid view, or a missing network, consumes the click without sending
        // anything.
        if (!view || !view.IsValid() || !SerpentNetwork.Instance) return true;
        List<FarmStorageState.Link> list = active.source ? intended.Sources : intended.Destinations;
        FarmStorage.Identity(view.GetZDO(), "fenvelor.storage.identity.v1", out Guid chest);
        // A chest with an empty identity never counts as found.
        int found = list.FindIndex(l => l.Chest == chest && chest != Guid.Empty);
        // Re-picking a chest that is already linked replaces nothing, so reject it. Escape keeps
        // the old choice.
        if (active.replace >= 0 && found >= 0)
        {
            FarmCommandWand.Say("That chest is already linked here. Pick another, or press Escape.");
            return true;
        }
        // In replace mode, an already-linked chest was rejected above, so the command is Link with
        // Index = replace. Otherwise a linked chest at index 2 sends Remove with Index 2, and an
        // unlinked chest sends Link with Index -1.
        SerpentNetwork.Command command = new()
        {
            Request = Guid.NewGuid(), Subject = active.subject, Target = view.GetZDO().m_uid,
            SettingsRevision = model!.SettingsRevision, Depot = active.depot, Source = active.source,
            Index = active.replace >= 0 ? active.replace : found,
            Action = found >= 0
                ? SerpentNetwork.Action.Remove
                : SerpentNetwork.Action.Link
        };
        // LateUpdate compares this revision and send time to decide when the request has settled.
        active.pending = command.Request;
        active.sentRevision = model.SettingsRevision;
        active.sentAt = Time.unscaledTime;
        active.acknowledged = false;
        active.until = Time.unscaledTime + 180f;
        SerpentNetwork.Instance!.Request(command);
        return true;
    }

    /// <summary>
    /// Ignores answers to other requests. It does not clear pending itself; LateUpdate does that
    /// once a second has passed since sending.
    /// </summary>
    private void Completed(Guid request, string message)
    {
        if (pending != request) return;
        acknowledged = true;
        FarmCommandWand.Say(message);
        next = 0f;
    }

    private void LateUpdate()
    {
        Player? player = Player.m_localPlayer;
        // The session ends on death, when the wand leaves the right hand, at the deadline or on
        // Escape.
        if (!player || player!.IsDead() ||
            !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape))
        {
            Cancel();
            return;
        }
        // The record is read again only when its stored bytes change.
        if (Time.unscaledTime >= nextState)
        {
            // Polls the record at most four times a second.
            nextState = Time.unscaledTime + 0.25f;
            ZDO? record = ZDOMan.instance?.GetZDO(subject);
            if (record is null)
            {
                Cancel();
                return;
            }
            byte[]? fresh = record.GetByteArray(SerpentState.Key);
            if (!ReferenceEquals(fresh, payload))
            {
                payload = fresh;
                cachedState = SerpentRecord.Read(record);
            }
        }
        SerpentState? state = cachedState;
        SerpentRoute? route = state?.Route;
        if (route is null)
        {
            Cancel();
            return;
        }
        // A replacement that landed returns to the depot's panel. Otherwise wait for the new
        // revision or an answer, and give up after a while.
        if (pending != Guid.Empty)
        {
            // Once a replacement raises the settings revision, the depot's panel opens, or the
            // session ends if the depot object cannot be resolved.
            if (replace >= 0 && state!.SettingsRevision > sentRevision)
            {
                SerpentDepot? host = FarmRecoveryRecord.Instance<SerpentDepot>(
                    SerpentDepot.Resolve((depot == 0 ? route.A : route.B).Structure));
                if (host) SerpentDepotPanel.Open(host!);
                else Cancel();
                return;
            }
            // The request settles when the revision rises, or 1 s after sending once a reply has
            // come. With neither after 12 s, the session gives up.
            if (state!.SettingsRevision > sentRevision
                || acknowledged && Time.unscaledTime - sentAt > 1f)
            {
                pending = Guid.Empty;
            }
            else if (Time.unscaledTime - sentAt > 12f)
            {
                FarmCommandWand.Say("No reply about the last chest. Click the depot with the wand to see its chests.");
                Cancel();
                return;
            }
        }
        SerpentRoute.Depot selected = depot == 0 ? route.A : route.B;
        Camera? current = GameCamera.instance ? GameCamera.instance!.m_camera : Camera.main;
        // The command buffer is tied to one camera, so it is rebuilt whenever the active camera
        // changes.
        if (camera != current)
        {
            Detach();
            camera = current;
            if (camera)
            {
                buffer = new CommandBuffer { name = "Serpent depot selection" };
                camera!.AddCommandBuffer(CameraEvent.AfterEverything, buffer);
            }
        }
        if (Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + 1f;
            ring!.Draw(selected.Anchor, 30f, true);
            renderers.Clear();
            // Until the census is Ready, the list stays empty and no chests are outlined for that
            // second.
            if (FarmCensus.Collect(selected.Anchor, 30f, out List<ZDO> containers) == FarmCensus.State.Ready)
            {
                // Chests come from the census and the recovery table, so no view is created per chest.
                foreach (ZDO zdo in containers)
                {
                    // Stops adding chests once 256 or more renderers are held; a single chest can
                    // push the count past 256.
                    if (renderers.Count >= 256 || zdo is null) continue;
                    if ((zdo.GetPosition() - selected.Anchor).sqrMagnitude > 900f) continue;
                    Container? unit = FarmRecoveryRecord.Instance<Container>(zdo);
                    // Outlines only chests that pass the same eligibility check as Target and that
                    // the local player may open and edit.
                    if (!FarmStorage.Eligible(unit) || !unit!.CheckAccess(player.GetPlayerID())
                        || !FarmSettingsNetwork.HasAccess(zdo.GetPosition(), player.GetPlayerID())) continue;
                    renderers.AddRange(unit.GetComponentsInChildren<MeshRenderer>());
                }
            }
        }
        // Runs every frame, while the full redraw happens once a second.
        ring!.Resize(selected.Anchor, 30f);
        if (buffer is not null) FarmStorageHighlight.Draw(buffer, renderers, mask!, outline!);
    }

    private void Detach()
    {
        // Removes the buffer from the camera before releasing it.
        if (camera && buffer is not null) camera!.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
        buffer?.Release();
        buffer = null;
        camera = null;
    }

    /// <summary>
    /// Clears active before Destroy, because Destroy takes effect later and Active must read false
    /// at once.
    /// </summary>
    internal static void Cancel()
    {
        if (active)
        {
            SerpentSelection? current = active;
            active = null;
            UnityEngine.Object.Destroy(current!.gameObject);
        }
    }

    private void OnDestroy()
    {
        if (SerpentNetwork.Instance) SerpentNetwork.Instance!.Completed -= Completed;
        Detach();
        if (mask) UnityEngine.Object.Destroy(mask);
        if (outline) UnityEngine.Object.Destroy(outline);
        if (lineMaterial) UnityEngine.Object.Destroy(lineMaterial);
        // Clears active only if it still points here, so a session that Begin has already replaced
        // is not erased when the old one is destroyed.
        if (active == this) active = null;
    }
}
