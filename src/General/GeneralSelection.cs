/*
 * Runs a temporary, wand-driven picking mode in which the local player clicks stations or chests
 * near a General's home to assign them to its task slots. Begin cancels other picking modes,
 * requires a command wand, creates the single active component, draws the home sphere and prompts
 * the player. Target receives each clicked object, re-reads the team's leader record, validates
 * the click and sends a network command. In LinkStation mode the selection stays open and blocks
 * further clicks until LateUpdate sees the change in the record or 10 s pass. LateUpdate also ends
 * the mode and, once per second, rebuilds the outlined objects drawn through a camera command
 * buffer.
 */
namespace Fenvelor.General;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Serpents;

internal sealed class GeneralSelection : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// The one running selection. It is static so Target and Cancel can reach it from outside;
    /// Begin replaces it, and Cancel or OnDestroy clears it.
    /// </summary>
    private static GeneralSelection active;
    private GeneralSpirit worker;
    /// <summary>
    /// Latest record used for eligibility and highlights; Target and LateUpdate replace it with
    /// freshly read leader state.
    /// </summary>
    private GeneralState state;
    private int slot;
    private int index;
    private GeneralNetwork.Action action;
    private GeneralPort port;
    /// <summary>
    /// Unscaled-time deadline set 120 s after Begin; LateUpdate cancels once it has passed.
    /// </summary>
    private float until;
    /// <summary>
    /// Time of the next highlight rebuild; set to 0 after a confirmed change so the outlines
    /// refresh on the next frame.
    /// </summary>
    private float next;
    /// <summary>
    /// Station id the slot held when picking began; Target aborts a source or destination pick if
    /// the slot's station has changed since.
    /// </summary>
    private Guid expectedStation;
    private Guid pendingStation;
    /// <summary>
    /// ZDOID.None means no station request is waiting; any other value makes Target refuse clicks
    /// until LateUpdate confirms the change or pendingUntil passes.
    /// </summary>
    private ZDOID pendingTarget;
    /// <summary>
    /// Chooses which confirmation LateUpdate waits for: the slot emptied or marked Removing, or the
    /// slot's station resolving to pendingTarget.
    /// </summary>
    private bool pendingRemoval;
    private float pendingUntil;
    private int pendingSlot;
    private Material mask, outline;
    private Material lineMaterial;
    private Camera camera;
    private CommandBuffer buffer;
    private readonly List<Renderer> renderers = new List<Renderer>();
    internal const string ChimeHint = "This Runekeeper already has 3 stations. Build a Runekeeper chime within 30 m of its home station to give it up to 6, or click one of its stations to take it away.";
    internal static readonly Color Color = new Color(0.66f, 0.28f, 0.95f);
    internal static bool Active => active;
    internal static GeneralSpirit SelectedSpirit => active ? active.worker : null;

    internal static void Begin(GeneralSpirit spirit, GeneralState s, int slot, GeneralNetwork.Action action, GeneralPort port, int index = 0)
    {
        SerpentSelection.Cancel(); SerpentMap.ClearSelection();
        // A follower's state is swapped for its leader's record, so every pick edits the team's
        // shared tasks.
        if (s != null && s.Leader != Guid.Empty) s = GeneralRecord.Read(GeneralTeam.LeaderRecord(s));
        if (s == null) return;
        // Cancel destroys any earlier General selection before the new one is created, so at most
        // one component is alive.
        Cancel(); FarmCommandWand.Clear(); HaulerSelection.Cancel(); Fenvelor.Mining.MiningSelection.Cancel();
        var avatar = Player.m_localPlayer;
        // Uses the first wand in the inventory; without one the panel is reopened instead of
        // starting selection.
        ItemDrop.ItemData wand = avatar ? avatar.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand) : null;
        if (wand == null) { GeneralNetwork.Say("You need a command wand in your inventory to choose stations and chests."); GeneralPanel.Open(spirit); return; }
        avatar.EquipItem(wand); WandBuildMode.Exit();
        active = new GameObject("General station selection").AddComponent<GeneralSelection>();
        active.worker = spirit; active.state = s; active.slot = slot; active.action = action; active.port = port; active.index = index;
        active.until = Time.unscaledTime + 120f;
        // Indexes Tasks with slot directly, so slot must be within the task array.
        active.expectedStation = s.Tasks[slot].Station?.Id ?? Guid.Empty;
        active.mask = new(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
        active.outline = new(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader")); active.outline.SetColor("_Color", Color);
        active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
        // Draws three 30 m rings in the XZ, XY and YZ planes around home, 128 points each, at 35%
        // alpha. For example, i = 32 gives angle π/2, so ring 0 places that point at home + (0, 0,
        // 30).
        for (int d = 0; d < 3; d++)
        {
            var line = BoundaryRing.Line(active.transform, active.lineMaterial, "General home sphere", Color * new Color(1f, 1f, 1f, 0.35f), true);
            line.widthMultiplier = 0.05f; line.positionCount = 128;
            for (int i = 0; i < 128; i++)
            {
                float angle = i * Mathf.PI * 2f / 128, c = Mathf.Cos(angle) * 30f, e = Mathf.Sin(angle) * 30f;
                line.SetPosition(i, s.Home.Position + (d == 0 ? new Vector3(c, 0f, e) : d == 1 ? new Vector3(c, e, 0f) : new Vector3(0f, c, e)));
            }
        }
        // Station linking allows many clicks, so it returns without a one-shot prompt and leaves
        // the selection open.
        if (action == GeneralNetwork.Action.LinkStation)
        {
            GeneralNetwork.Say("Click up to " + $"{WorkerUpgrades.GeneralStationLimit(s)} stations to give them to this Runekeeper (click one again to take it away). " +
                               "Press Escape when you're done, then click each station with the wand to set its task and chests.");
            return;
        }
        GeneralNetwork.Say($"Station {slot + 1}: left-click " + (action == GeneralNetwork.Action.LinkSource ? "the chest its ingredients come from" :
            action == GeneralNetwork.Action.LinkStation ? "a production station" : "the chest or station its products go to") + " inside the purple 30 m home sphere. Press Escape to cancel.");
    }

    /// <summary>
    /// Anything outside the home sphere is rejected. Stations qualify only when unclaimed or
    /// already claimed by this General's identity in "N" format. Sources must be storage
    /// containers, and destinations may be containers, fuel targets or stations.
    /// </summary>
    private bool Eligible(GameObject g)
    {
        if (!g || !this.state.Inside(g.transform.position)) return false;
        if (action == GeneralNetwork.Action.LinkStation)
        {
            var claim = g.GetComponent<ZNetView>()?.GetZDO()?.GetString("fenvelor.general.claim.v1", "");
            return GeneralStations.Eligible(g) && (claim == "" || claim == state.Identity.ToString("N"));
        }
        return action == GeneralNetwork.Action.LinkSource ? FarmStorage.Eligible(g.GetComponent<Container>()) :
            FarmStorage.Eligible(g.GetComponent<Container>()) || GeneralStations.FuelTarget(g) || GeneralStations.Eligible(g);
    }

    /// <summary>
    /// Returns true whenever a selection is active, even for rejected clicks, so the click counts
    /// as handled; it returns false only when no selection runs.
    /// </summary>
    internal static bool Target(GameObject target)
    {
        if (!active) return false;
        if (active.pendingTarget != ZDOID.None) { GeneralNetwork.Say("Still saving the last station. Wait a moment, or press Escape to stop selecting."); return true; }
        // Eligibility and the ZDO are checked on the object GeneralStations.Root returns, not on
        // the raw clicked object.
        var independent = GeneralStations.Root(target);
        if (!active.Eligible(independent)) { GeneralNetwork.Say("Pick a station or chest this Runekeeper can use, within 30 m of its home station."); return true; }
        var view = independent.GetComponent<ZNetView>();
        var anchor = GeneralRecord.For(active.worker);
        var current = GeneralRecord.Read(anchor); if (current != null && current.Leader != Guid.Empty) anchor = GeneralTeam.LeaderRecord(current);
        var s = GeneralRecord.Read(anchor);
        // Stops selecting if the object has no valid network view, the record is gone, or it now
        // belongs to a different worker.
        if (!view || !view.IsValid() || s == null || s.Worker != active.state.Worker) { Cancel(); return true; }
        active.state = s;
        if (active.action == GeneralNetwork.Action.LinkStation)
        {
            // existing is the slot already holding this station; free reuses that slot for a
            // removal, otherwise it takes the first empty slot. With Tasks [home, A, null, B] and
            // limit 3, clicking A removes slot 1 and clicking a new C fills slot 2. With [home, A,
            // B, null], free is 3, which is at least the limit, so the player gets the limit
            // message.
            int existing = Array.FindIndex(s.Tasks, t => t.Station != null && t.Station.Matches(view.GetZDO())),
                limit = WorkerUpgrades.GeneralStationLimit(s),
                free = existing >= 0 ? existing : Array.FindIndex(s.Tasks, t => t.Station == null);
            // Slot 0 is the home station and is never offered for removal.
            if (existing == 0) { GeneralNetwork.Say("The home station can't be removed. To stop it, clear its task in the station's menu."); return true; }
            if (free < 0 || free >= limit)
            {
                // Below the maximum of 6 the message points to the chime, which raises the limit.
                GeneralNetwork.Say(limit < 6 ? ChimeHint : $"This Runekeeper already has {limit} stations. Click one of its other stations to take it away first.");
                return true;
            }
            if (s.Tasks[free].Removing) { GeneralNetwork.Say("This station is being removed. The Runekeeper first puts back what it carries for it, or you can take it from its Cargo."); return true; }
            // Records the request so LateUpdate can detect its effect in the record; a second
            // click is blocked for up to 10 s.
            active.pendingSlot = free; active.pendingTarget = view.GetZDO().m_uid; active.pendingStation = s.Tasks[free].Station?.Id ?? Guid.Empty;
            active.pendingRemoval = existing >= 0; active.pendingUntil = Time.unscaledTime + 10f;
            GeneralNetwork.Instance?.Request(new GeneralNetwork.Command { Action = existing >= 0 ? GeneralNetwork.Action.RemoveStation : GeneralNetwork.Action.LinkStation, Subject = anchor.m_uid,
                Target = view.GetZDO().m_uid, Worker = s.Worker, SettingsRevision = s.SettingsRevision, Slot = free, Station = active.pendingStation, AtStation = existing >= 0, Port = GeneralPort.Station });
            return true;
        }
        else if ((s.Tasks[active.slot].Station?.Id ?? Guid.Empty) != active.expectedStation) { GeneralNetwork.Say("Someone else just changed this station. Open it again."); Cancel(); return true; }
        // These picks are one-shot: send the command, confirm to the player, and end the
        // selection.
        GeneralNetwork.Instance?.Request(new GeneralNetwork.Command { Action = active.action, Subject = anchor.m_uid, Target = view.GetZDO().m_uid, Worker = s.Worker,
            SettingsRevision = s.SettingsRevision, Slot = active.slot, Station = active.expectedStation, Port = active.port, ItemIndex = active.index });
        GeneralNetwork.Say(active.action == GeneralNetwork.Action.LinkDestination ? "Output chosen. Click the station with the wand to check its chests." : "Source chosen. Click the station with the wand to check its chests.");
        Cancel(); return true;
    }
    /// <summary>
    /// Collects every task's station, source and destinations, keeps only those resolving to live
    /// objects, removes duplicates and returns at most 15 transforms; a null state yields an empty
    /// array.
    /// </summary>
    internal static Transform[] Assignments(GeneralState s) => s == null ? Array.Empty<Transform>() : s.Tasks.SelectMany(t => new[] { t.Station, t.Source }.Concat(t.Destinations))
        .Where(l => l != null).Select(l => l.Resolve()).Where(g => g).Select(g => g.transform).Distinct().Take(15).ToArray();

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        // Ends selection when the spirit or player is gone, the player is dead, the wand is no
        // longer in the right hand, time runs out, or Escape is pressed.
        if (!worker || !player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
        if (pendingTarget != ZDOID.None)
        {
            var anchor = GeneralRecord.For(worker); var current = GeneralRecord.Read(anchor); if (current != null && current.Leader != Guid.Empty) anchor = GeneralTeam.LeaderRecord(current);
            var s = GeneralRecord.Read(anchor); var task = s == null ? null : s.Tasks[pendingSlot];
            // A removal counts as done once the slot is empty or marked Removing; an addition
            // counts once the slot's station resolves to the clicked ZDO. Otherwise, 10 s after
            // the click the mode cancels with a notice.
            if (task != null && (pendingRemoval
                    ? task.Station == null || task.Removing          // gone for good, or being returned now
                    : task.Station?.ResolveZdo()?.m_uid == pendingTarget))
            { state = s; pendingTarget = ZDOID.None; next = 0f; GeneralNetwork.Say(pendingRemoval
                    ? "Station removed. The Runekeeper puts back what it carried for it. Click another station, or press Escape when you're done."
                    : "Station added. Click another station, or press Escape and then click a station with the wand to set its task and chests."); }
            else if (Time.unscaledTime >= pendingUntil) { GeneralNetwork.Say("No reply about that station. Open the Runekeeper to see which stations it has."); Cancel(); return; }
        }
        var camera = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        // The command buffer is tied to one camera, so a camera change detaches it from the old
        // camera and attaches a new buffer.
        if (this.camera != camera) { Detach(); this.camera = camera; if (camera) { buffer = new CommandBuffer { name = "General station silhouettes" }; camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, buffer); } }
        if (Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + 1f; renderers.Clear();
            // Only a Ready census within 30 m is used. Objects outside the sphere, ineligible
            // ones, and those the local player lacks access to are skipped, and the total is
            // capped at 256 mesh renderers.
            if (FarmCensus.Collect(state.Home.Position, 30f, out var entries) == FarmCensus.State.Ready) foreach (var record in entries)
            {
                if (renderers.Count >= 256) break;
                if (record is null || !state.Inside(record.GetPosition())) continue;
                var independent = FarmRecoveryRecord.Instance<ZNetView>(record);
                if (!independent || !Eligible(independent.gameObject) || !FarmSettingsNetwork.HasAccess(record.GetPosition(), player.GetPlayerID())) continue;
                renderers.AddRange(independent.GetComponentsInChildren<MeshRenderer>().Take(256 - renderers.Count));
            }
        }
        // Draws every frame from the cached renderer list; the list itself only changes on the
        // once-per-second rebuild.
        if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
    }
    private void Detach() { if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, buffer); buffer?.Release(); buffer = null; camera = null; }
    /// <summary>
    /// active is cleared before Destroy, which Unity defers to the end of the frame, so Active
    /// reads false at once.
    /// </summary>
    internal static void Cancel() { if (active) { var old = active; active = null; Destroy(old.gameObject); } }
    private void OnDestroy() { Detach();
        if (mask) Destroy(mask);
        if (outline) Destroy(outline);
        if (lineMaterial) Destroy(lineMaterial);
        // Clears active only when it still points here, so destroying an older instance leaves a
        // newer selection running.
        if (active == this) active = null; }
}
