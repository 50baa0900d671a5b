/*
 * Runs one wand-driven selection at a time, held in the static active instance that Begin creates
 * after cancelling every other wand mode. In chest mode, Target turns a wand click into a Link or
 * Remove command for GuardNetwork and stores its request id. Feedback clears that id when the
 * matching reply arrives, and LateUpdate redraws the radius ring and outlines the eligible chests
 * through a camera command buffer. In assigning mode, Target passes clicks to Send, which calls
 * the guard home, sends it home or assigns it to another shrine. ShrineThen is a separate
 * two-click path that works without an active selection, and Cancel destroys the object so
 * OnDestroy frees the buffer and materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Serpents;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Guarding;

/// <summary>
/// Choosing a Hearthguard shrine's chests with the wand: the same building
/// silhouettes and radius boundary the farm's chest selection uses.
/// </summary>
internal sealed class GuardSelection : MonoBehaviour
{
    internal static readonly Color Color = GuardRegistration.Tint;
    /// <summary>
    /// The single live selection. It is tested with Unity's bool conversion, so a destroyed
    /// instance counts as none.
    /// </summary>
    private static GuardSelection active;
    internal static bool Active => active;

    // A shrine clicked with the wand stays picked this long for a Hearthguard
    // clicked next, which is then sent to guard it.
    internal const float ShrineFirstTime = 120f;
    /// <summary>
    /// Set by ShrineThen when a shrine is clicked, and read and reset on every later ShrineThen
    /// call.
    /// </summary>
    private static float shrineFirstAt;
    private static ZDOID shrineFirst = ZDOID.None;
    /// <summary>
    /// Send uses this name prefix to recognise this mod's other prefabs, so it can give a hint
    /// instead of passing the click on.
    /// </summary>
    private const string DevKitPrefix = "Fenvelor_";

    private GuardSpirit spirit;
    private ZDOID postId, recordId;
    /// <summary>
    /// True when the selection sends a spirit to a shrine rather than picking chests. LateUpdate
    /// then draws no ring or outlines.
    /// </summary>
    private bool assigning;
    /// <summary>
    /// -1 toggles links, 0 or more is the slot to fill. A confirmed link into a slot ends the
    /// selection.
    /// </summary>
    private int index;
    /// <summary>
    /// until is the selection's deadline, next is the time of the next chest rescan, and sentAt is
    /// when the pending request went out, used for the 12-second timeout.
    /// </summary>
    private float until, next, sentAt;
    /// <summary>
    /// Guid.Empty while no chest command is waiting for a reply.
    /// </summary>
    private Guid submitting;
    private Material mask, outline, lineMaterial;
    private Camera camera;
    private CommandBuffer buffer;
    private BoundaryRing ring;
    private readonly List<Renderer> renderers = [];

    internal static bool Assigning => active && active.assigning;
    private ZDO Post => ZDOMan.instance?.GetZDO(postId);

    internal static GuardPost SelectedPost => active ? FarmRecoveryRecord.Instance<GuardPost>(active.Post) : null;

    internal static GuardSpirit SelectedSpirit => active && active.spirit && active.spirit.View && active.spirit.View.IsValid()
        ? active.spirit : null;

    /// <summary>
    /// Returns false only when the user isn't the local player or the item isn't a wand, so other
    /// handlers can take the click. Every other case counts as handled.
    /// </summary>
    internal static bool Use(ZDO post, GuardSpirit spirit, Humanoid user, ItemDrop.ItemData item)
    {
        if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
        if (!user.IsItemEquiped(item)) user.EquipItem(item);
        if (post == null || !post.IsValid())
        {
            GuardNetwork.Say("This Hearthguard's shrine is not loaded here. Walk nearer to it.");
            return true;
        }

        // Using the wand again on the same shrine and spirit, while not picking a slot, toggles
        // the selection off.
        if (active && active.postId == post.m_uid && active.spirit == spirit && active.index < 0)
        {
            Cancel();
            GuardNetwork.Say("Selection cancelled. A chest you already clicked may still finish linking.");
            return true;
        }
        Begin(post, -1, spirit);
        return true;
    }

    /// <summary>
    /// Cancels every other selection mode and clears the wand's state, so only one wand selection
    /// is ever live.
    /// </summary>
    private static void CancelAll()
    {
        SerpentSelection.Cancel();
        SerpentMap.ClearSelection();
        GeneralSelection.Cancel();
        Hauling.HaulerSelection.Cancel();
        Mining.MiningSelection.Cancel();
        Fishing.FishingSelection.Cancel();
        Upkeep.UpkeepSelection.Cancel();
        Building.BuilderSelection.Cancel();
        Foraging.ForageSelection.Cancel();
        Cancel();
        FarmCommandWand.Clear();
    }

    /// <summary>
    /// Two clicks with the wand: a shrine first, then a Hearthguard within
    /// ShrineFirstTime, which is then sent to guard that shrine. The shrine
    /// counts only while hauler picking is on or a General is assigned to it.
    /// </summary>
    internal static bool ShrineThen(GameObject hover)
    {
        // The stored shrine is copied and then cleared at once, so it can pair with at most one
        // following click.
        var player = Player.m_localPlayer;
        var first = shrineFirst;
        var at = shrineFirstAt;
        shrineFirst = ZDOID.None;
        if (!player || ZDOMan.instance == null) return false;

        var hit = hover ? hover.GetComponentInParent<GuardSpirit>() : null;
        if (!hit)
        {
            var shrine = hover ? hover.GetComponentInParent<ZNetView>() : null;
            // Containers are excluded so that clicking a chest never counts as a shrine pick.
            // GuardAssign.Classify must also accept the object.
            if (shrine && shrine.IsValid() && !shrine.GetComponent<Container>()
                && GuardAssign.Classify(shrine.GetZDO(), out _, out _, out _))
            {
                shrineFirst = shrine.GetZDO().m_uid;
                shrineFirstAt = Time.unscaledTime;
            }
            // Returns false so the shrine click still gets its normal handling.
            return false;
        }
        // Example: a shrine clicked at t=100 and a Hearthguard clicked at t=230 gives 130 > 120,
        // so the pair is ignored.
        if (first == ZDOID.None || Time.unscaledTime - at > ShrineFirstTime) return false;
        var target = ZDOMan.instance.GetZDO(first);
        if (!GuardAssign.Classify(target, out var kind, out _, out _)) return false;
        // The shrine counts only while hauler picking is active or a General is assigned to it.
        if (!Hauling.HaulerSelection.Active && GeneralRecord.Assigned(target) == null) return false;

        CancelAll();
        var record = GuardRecord.For(hit);
        // A spirit with no State in memory falls back to reading its record ZDO.
        var s = hit.State ?? GuardRecord.Read(record);
        if (record == null || s == null || !s.Living)
        {
            GuardNetwork.Say("That Hearthguard isn't loaded here any more.");
            return true;
        }
        Assign(record.m_uid, s, target, player);
        return true;
    }

    /// <summary>
    /// Asks for a Hearthguard that follows the player to guard the target shrine.
    /// </summary>
    private static void Assign(ZDOID recordId, GuardState s, ZDO target, Player player)
    {
        // The follow check lives here, so both ShrineThen and Send refuse to move a guard that
        // doesn't follow this player.
        if (s.FollowPlayer != player.GetPlayerID())
        {
            GuardNetwork.Say("Only a Hearthguard that follows you can be sent to another shrine. Pick it with Follow me on its shrine first.");
            return;
        }
        // The target shrine travels in Data, encoded by GuardAssign.Ask, and the worker token
        // comes from the guard's state.
        var command = new GuardNetwork.Command { Request = Guid.NewGuid(), Subject = recordId,
            WorkerToken = s.Worker, Action = GuardNetwork.Action.Assign, Index = 0,
            Data = GuardAssign.Ask(target.m_uid) };
        if (!GuardNetwork.Instance || !GuardNetwork.Instance.Request(command))
            GuardNetwork.Say("No connection. Try again once you're connected.");
    }

    /// <param name="index">-1 to toggle the link, or a slot to pick up to.</param>
    /// <param name="spirit">
    /// The spirit the selection was started from, or null. A spirit that
    /// follows the player or is assigned elsewhere is sent to a shrine instead
    /// of picking chests.
    /// </param>
    internal static void Begin(ZDO post, int index, GuardSpirit spirit = null)
    {
        // Other selections are cancelled before any check, so even a Begin that fails ends them.
        CancelAll();
        var player = Player.m_localPlayer;
        if (post == null || !post.IsValid() || !player) return;
        // Takes the first wand in the inventory and equips it further down.
        var wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
        if (wand == null)
        {
            GuardNetwork.Say("You need a command wand in your inventory to choose chests.");
            // With no wand, the shrine's panel opens instead, when its GuardPost instance is
            // loaded.
            var shrine = FarmRecoveryRecord.Instance<GuardPost>(post);
            if (shrine) GuardPanel.OpenPost(shrine);
            return;
        }
        if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
        {
            GuardNetwork.Say("A ward you can't use protects this Hearthguard shrine.");
            return;
        }
        player.EquipItem(wand);
        WandBuildMode.Exit();
        var go = new GameObject("Fenvelor guard chest selection");
        active = go.AddComponent<GuardSelection>();
        active.postId = post.m_uid;
        active.spirit = spirit;
        active.index = index;
        // Gives the selection 120 seconds. Each chest command sent from Target restarts this
        // window.
        active.until = Time.unscaledTime + ShrineFirstTime;
        var s = spirit ? spirit.State ?? GuardRecord.Read(GuardRecord.For(spirit)) : null;
        // Assigning mode needs toggle mode (index < 0) and a spirit that follows this player or is
        // already assigned. Otherwise the spirit only labels the prompt.
        if (s != null && index < 0 && (s.FollowPlayer == player.GetPlayerID() || s.Assigned))
        {
            active.assigning = true;
            // Becomes ZDOID.None if the spirit has no record. Send then finds no record, reports
            // the guard gone and cancels.
            active.recordId = GuardRecord.For(spirit)?.m_uid ?? ZDOID.None;
        }
        active.mask = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
        active.outline = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
        active.outline.SetColor("_Color", new(Color.r, Color.g, Color.b, 0.9f));
        active.lineMaterial = new(Shader.Find("Sprites/Default"));
        active.ring = new(go.transform, active.lineMaterial, "Guard radius boundary",
            new(Color.r, Color.g, Color.b, 0.9f));
        // The ring is drawn here only for chest picking. LateUpdate redraws it each second after
        // that.
        if (!active.assigning) active.ring.Draw(post.GetPosition(), GuardPost.Radius(post), false);
        active.Prompt();
    }

    /// <summary>
    /// The number of linked chests, or 0 when the shrine or its outputs block can't be read.
    /// </summary>
    private int Count => GuardOutputs.Of(Post)?.Chests.Count ?? 0;

    private void Prompt()
    {
        // Slots are shown 1-based: index 2 prompts for slot 3.
        if (index >= 0)
            GuardNetwork.Say($"Now click the chest for slot {index + 1} with the wand. Press Escape to cancel.");
        else if (assigning)
        {
            // Its own shrine calls it home while it's assigned elsewhere.
            var s = spirit ? spirit.State : null;
            // The two endings match Send: an assigned guard gets CallHome, a following guard gets
            // SendHome.
            GuardNetwork.Say($"{spirit.Label} selected. Click another worker's shrine with the wand to have it guard there"
                + (s != null && s.Assigned ? ", or its own shrine to call it home." : ", or its own shrine to send it home.")
                + " Press Escape to cancel.");
        }
        else GuardNetwork.Say($"{(spirit ? spirit.Label : "Hearthguard shrine")} selected. Click up to {6} chests inside the work area for what they pick ({Count} linked). Click a linked chest again to unlink it. Press Escape when you're done.");
    }

    internal static bool Chest(Container chest) => Target(chest ? chest.gameObject : null);

    /// <summary>
    /// A chest under the wand to link or unlink, or, while sending a guard,
    /// the shrine to send it to. A Hearthguard is left alone, so its own
    /// menu still opens.
    /// </summary>
    internal static bool Target(GameObject target)
    {
        // Order matters here. Spirits are skipped first so their own menu opens. In assigning
        // mode, a click Send declines falls through to chest handling.
        if (!active) return false;
        if (target && target.GetComponentInParent<GuardSpirit>()) return false;
        if (active.assigning && active.Send(target)) return true;

        var root = GeneralStations.Root(target);
        var chest = root ? root.GetComponent<Container>() : null;
        var post = active.Post;
        // If the shrine's ZDO is gone, the selection ends but the click is still consumed.
        if (post == null) { Cancel(); return true; }
        var view = root ? root.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !FarmStorage.Eligible(chest))
        {
            GuardNetwork.Say("Pick a chest you built, inside the work area.");
            return true;
        }
        // Only one chest command may be pending at a time. Its reply clears submitting in
        // Feedback.
        if (active.submitting != Guid.Empty) { GuardNetwork.Say("Still linking the last chest. Wait a moment."); return true; }
        var block = GuardOutputs.Of(post);
        // existing is the slot that already holds this chest, found by its storage identity, or
        // -1.
        var existing = block != null && FarmStorage.Identity(view.GetZDO(), "fenvelor.storage.identity.v1", out var id)
            ? block.Chests.FindIndex(l => l.Chest == id) : -1;
        if (existing >= 0 && existing == active.index) { GuardNetwork.Say($"That chest is already slot {existing + 1}."); return true; }
        var command = new GuardNetwork.Command { Subject = active.postId, Revision = GuardPost.SettingsRevision(post) };
        // In toggle mode, clicking a linked chest unlinks it. In slot mode, a chest linked in
        // another slot goes to the Link branch with the chosen index.
        if (existing >= 0 && active.index < 0)
        {
            command.Action = GuardNetwork.Action.Remove;
            command.Index = existing;
        }
        else
        {
            // The radius check applies only to linking, so a linked chest outside the area can
            // still be removed.
            if (!GuardPost.Inside(post.GetPosition(), root.transform.position, GuardPost.Radius(post)))
            { GuardNetwork.Say("Pick a chest you built, inside the work area."); return true; }
            command.Action = GuardNetwork.Action.Link;
            command.Target = view.GetZDO().m_uid;
            command.Index = active.index;
        }
        // The request id is kept so Feedback can match the reply to this command.
        active.submitting = command.Request = Guid.NewGuid();
        active.sentAt = Time.unscaledTime;
        active.until = Time.unscaledTime + ShrineFirstTime;
        // If the request can't be sent, the selection ends and the user has to start again from
        // the shrine.
        if (!GuardNetwork.Instance || !GuardNetwork.Instance.Request(command))
        { GuardNetwork.Say("No connection. Click the shrine again with the wand to keep linking."); Cancel(); }
        return true;
    }

    /// <summary>
    /// True when the click was handled: the guard's own shrine calls it home
    /// or sends it home, another worker's shrine gets it assigned there, and
    /// other shrines of this mod only get a hint.
    /// </summary>
    private bool Send(GameObject target)
    {
        var view = target ? target.GetComponentInParent<ZNetView>() : null;
        // Returning false lets Target treat the object as a chest click. Containers are always
        // passed on this way.
        if (!view || !view.IsValid() || view.GetComponent<Container>()) return false;
        var go = view.gameObject;
        var postZdo = view.GetZDO();
        var player = Player.m_localPlayer;
        // The guard's record is read fresh from its ZDO rather than from the cached spirit State.
        var record = ZDOMan.instance.GetZDO(recordId);
        var s = GuardRecord.Read(record);
        if (record == null || s == null || !s.Living || !player)
        { GuardNetwork.Say("That Hearthguard isn't loaded here any more."); Cancel(); return true; }

        // Slots are shown 1-based: Slot 0 becomes Hearthguard 1.
        var name = $"Hearthguard {s.Slot + 1}";
        var command = new GuardNetwork.Command { Request = Guid.NewGuid(), Subject = recordId, WorkerToken = s.Worker };
        // The guard's own shrine calls it home if assigned, sends it home if following, and
        // otherwise just reports it home. A shrine Classify accepts gets Assign. Other prefabs of
        // this mod only get a hint, and anything else returns false.
        if (postZdo.m_uid == postId)
        {
            if (s.Assigned) command.Action = GuardNetwork.Action.CallHome;
            else if (s.FollowPlayer != 0) command.Action = GuardNetwork.Action.SendHome;
            else { GuardNetwork.Say($"{name} is already at home."); Cancel(); return true; }
        }
        else if (GuardAssign.Classify(postZdo, out _, out _, out _))
        { Assign(recordId, s, postZdo, player); Cancel(); return true; }
        else if (postZdo.GetPrefab() == "Fenvelor_GuardPost".GetStableHashCode()
                 || Utils.GetPrefabName(go).StartsWith(DevKitPrefix, StringComparison.Ordinal))
        {
            GuardNetwork.Say("Hearthguards can guard another worker's shrine or the Runekeeper's home, not that.");
            return true;
        }
        else return false;

        // Only the CallHome and SendHome cases reach this point. The other branches have already
        // returned.
        if (!GuardNetwork.Instance || !GuardNetwork.Instance.Request(command))
            GuardNetwork.Say("No connection. Try again once you're connected.");
        Cancel();
        return true;
    }
    /// <summary>
    /// Applies a server reply to the pending chest command. Replies whose request id doesn't match
    /// are ignored.
    /// </summary>
    internal static void Feedback(GuardNetwork.Command c)
    {
        if (!active || active.submitting != c.Request) return;
        active.submitting = Guid.Empty;
        // Setting next to 0 makes LateUpdate rescan on its next frame, so the outlines reflect the
        // new link state.
        active.next = 0;
        // Counts as a link only when the reply is a Link whose Data is the single byte 1.
        bool linked = c.Action == GuardNetwork.Action.Link && c.Data.Length == 1 && c.Data[0] == 1;
        // A slot pick ends after one successful link. A toggle selection ends once 6 chests are
        // linked, and otherwise stays open for more clicks.
        if (linked && active.index >= 0) { Cancel(); return; }
        if (linked && active.Count >= 6) { Cancel(); return; }
    }

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var post = Post;
        // The selection ends when the shrine unloads, the player dies or puts the wand away, the
        // deadline passes or Escape is pressed.
        if (post == null || !post.IsValid() || !player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape))
        { Cancel(); return; }
        // A reply missing for 12 seconds ends the selection, because submitting would otherwise
        // block every further click.
        if (submitting != Guid.Empty && Time.unscaledTime - sentAt >= 12f)
        {
            GuardNetwork.Say("No reply about the last chest. Open the shrine to see which chests were linked.");
            Cancel();
            return;
        }
        // This local named active is the current game camera. When the camera changes, the buffer
        // is detached from the old one and a new buffer is attached to the new one.
        var active = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        if (this.camera != active)
        {
            Detach();
            this.camera = active;
            if (this.camera) { buffer = new CommandBuffer { name = "Guard chest silhouettes" }; this.camera.AddCommandBuffer(CameraEvent.AfterEverything, buffer); }
        }
        float radius = GuardPost.Radius(post);
        // Assigning mode returns here, after the camera check, so nothing is outlined.
        if (assigning) return;
        if (Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + 1f;
            ring.Draw(post.GetPosition(), radius, false);
            renderers.Clear();
            var block = GuardOutputs.Of(post);
            // Chests are gathered only in slot mode or while fewer than 6 are linked, and only
            // when FarmCensus.Collect returns 0 for a 40-unit area around the player.
            if (block != null && (index >= 0 || block.Chests.Count < 6) && FarmCensus.Collect(player.transform.position, 40f, out var prefabs) == 0)
                foreach (var prefab in prefabs)
                {
                    // Stops taking new chests once 256 renderers are collected. A chest's
                    // renderers are added all at once, so the total can go somewhat past 256.
                    if (renderers.Count >= 256 || prefab == null || !GuardPost.Inside(post.GetPosition(), prefab.GetPosition(), radius)) continue;
                    var view = FarmRecoveryRecord.Instance<ZNetView>(prefab);
                    if (!view) continue;
                    var chest = view.GetComponent<Container>();
                    if (!FarmStorage.Eligible(chest) || !chest.CheckAccess(player.GetPlayerID()) || !FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())) continue;
                    // Skips chests linked in other slots. In slot mode the chest already in that
                    // slot still shows, while in toggle mode (index -1) every linked chest is
                    // hidden.
                    if (FarmStorage.Identity(prefab, "fenvelor.storage.identity.v1", out var id) && block.Chests.Where((_, i) => i != index).Any(l => l.Chest == id)) continue;
                    renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
                }
        }
        // Resize runs every frame, while Draw runs only on each rescan.
        ring.Resize(post.GetPosition(), radius);
        if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
    }

    private void Detach()
    {
        // The buffer must be removed from the same camera it was added to, before it is released.
        if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
        buffer?.Release();
        buffer = null;
        camera = null;
    }

    internal static void Cancel()
    {
        if (!active) return;
        // active is cleared before Destroy, which Unity defers to the end of the frame, so the
        // selection reads as over at once.
        var doomed = active;
        active = null;
        Destroy(doomed.gameObject);
    }

    private void OnDestroy()
    {
        Detach();
        if (mask) Destroy(mask);
        if (outline) Destroy(outline);
        if (lineMaterial) Destroy(lineMaterial);
        // Clears the static only if it still points to this instance, so a newer selection started
        // after Cancel stays in place.
        if (active == this) active = null;
    }
}
