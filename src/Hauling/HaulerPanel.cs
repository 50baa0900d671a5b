/*
 * Shows one panel at a time, held in a static field: either one hauler worker's routes or a post's
 * list of worker activity. Open and OpenPost destroy any panel already showing, build a wood
 * panel, attach this component and capture input. Update closes the panel on Escape, when the
 * local player is dead, or beyond 8 units, and otherwise polls the shared ZDO records. In worker
 * mode, edits go out as HaulerNetwork commands that carry the record id, worker token, a per-panel
 * session Guid and the state's revisions. The layout is rebuilt only when the settings revision
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using UnityEngine;
using UnityEngine.UI;
namespace Fenvelor.Hauling {
/// <summary>Worker panel with one row per route (From, To, remove), and the post panel with its workers' activity.</summary>
internal sealed class HaulerPanel : MonoBehaviour {
    /// <summary>
    /// The one open panel. OnDestroy clears it only while it still points at this instance.
    /// </summary>
    static HaulerPanel active;
    /// <summary>
    /// Exactly one of worker and post is set, and that choice fixes the mode. Update checks post
    /// first.
    /// </summary>
    HaulerSpirit worker;
    HaulerPost post;
    ZDO record;
    HaulerState state;
    /// <summary>
    /// A new Guid for each Open, sent with every command from this panel.
    /// </summary>
    System.Guid session;
    GameObject body;
    Text heading;
    Text spirits;
    /// <summary>
    /// Unscaled times of the next poll and the next Open re-send. Both start at 0, so the first
    /// Update acts at once.
    /// </summary>
    float next;
    float nextLease;
    Button startMode;
    /// <summary>
    /// Becomes true once the post's work button is placed, so it is added only once.
    /// </summary>
    bool workAdded;
    /// <summary>
    /// Refresh also rebuilds while body is null, so the first loaded state always builds the page
    /// whatever its revision.
    /// </summary>
    long layoutRevision = -1L;
    internal const float PostHeight = 340f;
    const float PostWorkY = 114f;
    const float PostLinesY = 32f;
    const float CollectY = -60f;
    const float PostCloseY = -124f;
    internal static readonly Color Dim = new Color(.75f, .75f, .75f);
    internal static readonly Color Cross = new Color(.95f, .30f, .25f);
    internal static readonly Color Line = new Color(.55f, .55f, .55f, .8f);
    internal const float SpiritHeight = 600f;
    const float TitleY = 262f, ActivityY = 228f, SpiritWorkY = 192f, TabY = 146f, LabelsY = 110f, BoxY = -33f, AddY = -180f, CloseY = -250f;
    static readonly Vector2 Center = new Vector2(.5f, .5f);
    /// <summary>
    /// False when no panel exists or it is disabled, so SelectedSpirit is null in both cases.
    /// </summary>
    internal static bool Visible { get { return active && active.isActiveAndEnabled; } }
    internal static HaulerSpirit SelectedSpirit { get { return Visible ? active.worker : null; } }
    /// <summary>
    /// Returns without building when the spirit is missing, the game is headless or there is no
    /// front canvas. If Build or Refresh throws, the new root is destroyed before the exception is
    /// rethrown.
    /// </summary>
    internal static void Open(HaulerSpirit spirit) {
        if (!spirit || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        HaulerSelection.Cancel();
        // DestroyImmediate runs the old panel's OnDestroy synchronously (Close command, active
        // reset) before active is reassigned below.
        if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        var back = HaulerUI.Root("Fenvelor hauler management", 700f, SpiritHeight);
        active = back.AddComponent<HaulerPanel>();
        active.worker = spirit;
        active.session = Guid.NewGuid();
        HaulerInput.Capture();
        try { active.Build(); active.Refresh(); }
        catch { UnityEngine.Object.DestroyImmediate(back); throw; }
    }
    /// <summary>
    /// Unlike Open, this leaves any hauler selection running and does no first refresh. Because
    /// next starts at 0, the first Update fills the text.
    /// </summary>
    internal static void OpenPost(HaulerPost post) {
        if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        var back = HaulerUI.Root("Fenvelor hauler post", 700f, PostHeight);
        active = back.AddComponent<HaulerPanel>();
        active.post = post;
        active.BuildPost();
        HaulerInput.Capture();
    }
    void BuildPost() {
        PostWorkButton.Add(transform, post.View, PostWorkY);
        spirits = HaulerUI.Label(transform, "Loading Haulwrights...", 0, PostLinesY, 620f, 104f, 14);
        startMode = HaulerUI.Button(transform, "Collect: immediately", 0f, CollectY, 420f, ChangeStart, 34f);
        HaulerUI.Button(transform, "Close", 0f, PostCloseY, 132f, () => Destroy(gameObject), 38f);
        if (post.View && post.View.IsValid()) HaulerBoundary.Preview(post);
    }
    /// <summary>
    /// Not living, vacant or dead reads "Empty" before the enabled flag is checked, so "work off"
    /// never hides a missing worker. Phases not listed read "Idle".
    /// </summary>
    internal static string Activity(HaulerState s, bool enabled) {
        if (!s.Living || s.Phase == HaulerState.Step.Vacant || s.Phase == HaulerState.Step.Dead) return "Empty";
        if (!enabled) return "Idle (work off)";
        switch (s.Phase) {
            case HaulerState.Step.Probe: case HaulerState.Step.Approach: case HaulerState.Step.Transfer: return "Working";
            case HaulerState.Step.Exchange: return "Handing over items";
            case HaulerState.Step.Recover: case HaulerState.Step.Dropping: return "Recovering items";
            case HaulerState.Step.Visit: return "Visiting a chest";
            case HaulerState.Step.WaitForDestination: return "Setting up routes";
            case HaulerState.Step.Muster: return "At the relay";
            default: return "Idle";
        }
    }
    /// <summary>
    /// Requests the opposite of the post's current WaitForFull value, tagged with its current
    /// revision. The button text changes only on the next poll.
    /// </summary>
    void ChangeStart() {
        if (!post || !post.View || !post.View.IsValid() || !HaulerNetwork.Instance) return;
        var z = post.View.GetZDO();
        HaulerNetwork.Instance.Request(new HaulerNetwork.Command { Action = HaulerNetwork.Action.StartMode, Subject = z.m_uid, Revision = HaulerStart.Revision(z), Source = !HaulerStart.WaitForFull(z) });
    }
    void Build() {
        heading = HaulerUI.Label(transform, worker.Label, 0, TitleY, 620f, 40f, 28);
        spirits = HaulerUI.Label(transform, "Opening Haulwright...", 0, ActivityY, 620f, 26f, 15);
        spirits.color = Dim;
        // Routes is the current page, so its tab is drawn highlighted and its click does nothing.
        var tabs = HaulerUI.Button(transform, "Routes", -80f, TabY, 150f, () => { });
        tabs.GetComponent<Image>().color = HaulerUI.TabColor;
        var tabOutline = tabs.gameObject.AddComponent<Outline>();
        tabOutline.effectColor = GeneralPanel.Outlined;
        tabOutline.effectDistance = new Vector2(2f, -2f);
        // The worker is kept in a local before the panel is destroyed immediately, so OnDestroy
        // has sent Close before the cargo panel opens.
        HaulerUI.Button(transform, "Cargo", 80f, TabY, 150f, () => { var owner = worker; DestroyImmediate(gameObject); HaulerCargoPanel.Open(owner); });
        HaulerUI.Button(transform, "Close", 0f, CloseY, 132f, () => Destroy(gameObject), 38f);
    }
    void Update() {
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
        if (post) {
            // Post mode closes when the post's view is invalid or the player is farther than 8
            // units, compared as squared distance against 64.
            if (!post.View || !post.View.IsValid() || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 8f * 8f) { Destroy(gameObject); return; }
            if (Time.unscaledTime >= next) {
                next = Time.unscaledTime + .5f;
                var z = post.View.GetZDO();
                bool enabled = PostWork.Enabled(z);
                int capacity = HaulerAttachment.WorkerSlots(z);
                // Keeps a slot if it is living or lies below the current capacity. For example,
                // with capacity 2 a living worker in slot 3 is still listed, but an empty slot 3
                // is hidden.
                var states = HaulerRecord.Slots(z).Select(HaulerRecord.Read).Where(s => s != null && (s.Living || s.Slot < capacity)).ToList();
                spirits.text = string.Join("\n", states.Select(s => "Haulwright " + (s.Slot + 1) + ": " + Activity(s, enabled)));
                startMode.GetComponentInChildren<Text>().text = HaulerStart.WaitForFull(z) ? "Collect: when a pick-up chest is full" : "Collect: immediately";
                HaulerBoundary.Preview(post);
            }
            return;
        }
        // Worker mode closes when the worker is gone, has an invalid view, is dead, or is more
        // than 8 units away.
        if (!worker || !worker.View || !worker.View.IsValid() || worker.GetComponent<Character>().IsDead() || (Player.m_localPlayer.transform.position - worker.transform.position).sqrMagnitude > 8f * 8f) { Destroy(gameObject); return; }
        if (Time.unscaledTime >= next) { next = Time.unscaledTime + 1f; Refresh(); }
        // Open is re-sent every 2 seconds, but only after a state has loaded, because Send needs
        // the state's token and revisions.
        if (Time.unscaledTime >= nextLease && state != null) { nextLease = Time.unscaledTime + 2f; Send(HaulerNetwork.Action.Open); }
    }
    void Refresh() {
        // The record is looked up again only when missing or invalid.
        if (record == null || !record.IsValid()) record = HaulerRecord.For(worker);
        state = HaulerRecord.Read(record);
        // A null state leaves the UI as it is and keeps both the lease and Send silent.
        if (state == null) return;
        heading.text = worker.Label;
        ZDO post = HaulerRecord.Post(state);
        // The post lookup is retried on each refresh until the button can be added.
        if (!workAdded) {
            var shrine = FarmRecoveryRecord.Instance<ZNetView>(post);
            if (shrine) { PostWorkButton.Add(transform, shrine, SpiritWorkY); workAdded = true; }
        }
        // Work counts as on while a request is pending, while the worker is mustering, or while
        // the post's work is not disabled.
        spirits.text = Activity(state, state.Pending || state.Mustering || !PostWork.Disabled(post));
        if (layoutRevision != state.SettingsRevision || !body) Rebuild();
    }
    void Rebuild() {
        if (state == null) return;
        // Immediate destruction removes the old page before the new one is parented, so the two
        // never coexist for a frame.
        if (body) DestroyImmediate(body);
        body = new GameObject("Hauler page", typeof(RectTransform));
        body.transform.SetParent(transform, false);
        ((RectTransform)body.transform).sizeDelta = new Vector2(620f, 320f);
        layoutRevision = state.SettingsRevision;
        BuildRoutes();
    }
    void BuildRoutes() {
        var routes = state.Routes;
        HaulerUI.Label(body.transform, "From", -188f, LabelsY, 236f, 26f, 15).color = Dim;
        HaulerUI.Label(body.transform, "To", 128f, LabelsY, 236f, 26f, 15).color = Dim;
        var content = HaulerUI.Scroll(body.transform, "Routes", 0, BoxY, 620f, 250f);
        content.sizeDelta = new Vector2(620f, 250f);
        var divider = new GameObject("Column line", typeof(RectTransform), typeof(Image));
        divider.transform.SetParent(content, false);
        ((RectTransform)divider.transform).anchoredPosition = new Vector2(-12f, 0);
        ((RectTransform)divider.transform).sizeDelta = new Vector2(2f, 236f);
        divider.GetComponent<Image>().color = Line;
        divider.GetComponent<Image>().raycastTarget = false;

        float rowTop = content.rect.height * .5f;
        // At most six rows. Content is 250 high, so rowTop is 125 and the rows sit at y = 100, 60,
        // 20, -20, -60, -100.
        for (int i = 0; i < routes.Count && i < 6; i++) {
            // index is copied so each closure keeps its own row number rather than the loop's
            // final value.
            int index = i; float y = rowTop - i * 40 - 25;
            HaulerUI.Label(content, (i + 1) + ".", -292f, y, 28f, PostLinesY, 15);
            End(content, routes[i].From, -150f, y, () => Select(index, true));
            End(content, routes[i].To, 128f, y, () => Select(index, false));
            var remove = HaulerUI.Button(content, "✕", 285f, y, 36f, () => Send(HaulerNetwork.Action.Remove, index), PostLinesY);
            remove.GetComponentInChildren<Text>().color = Cross;
            // Row controls stay disabled while a change is pending.
            remove.interactable = !state.Pending;
        }
        // Index -1 starts a new route, picking its From end first. The button appears only below
        // the six-route limit.
        if (routes.Count < 6) HaulerUI.Button(body.transform, "+ Add Route", -210f, AddY, 200f, () => Select(-1, true), PostLinesY).interactable = !state.Pending;
    }
    /// <summary>
    /// A null link shows as a dimmed "None". Every end button is disabled while a change is
    /// pending.
    /// </summary>
    void End(Transform parent, FarmStorageState.Link link, float x, float y, Action clicked) {
        var button = HaulerUI.Button(parent, link == null ? "None" : HaulerUI.ChestName(link), x, y, 236f, clicked, PostLinesY);
        button.interactable = !state.Pending;
        if (link == null) button.GetComponentInChildren<Text>().color = Dim;
    }
    void Select(int index, bool from) {
        // Worker and state are copied before the immediate destroy, which sends Close, and are
        // then handed to the selection.
        var owner = worker; var held = state;
        DestroyImmediate(gameObject);
        HaulerSelection.Begin(owner, held, index, from);
    }
    void Send(HaulerNetwork.Action action, int index = 0, bool source = false, ItemDrop.ItemData item = null) {
        // Does nothing without a state, a record or a network instance.
        if (state == null || record == null || !HaulerNetwork.Instance) return;
        int amount = int.MaxValue;
        var command = new HaulerNetwork.Command { Action = action, Subject = record.m_uid, WorkerToken = state.Worker, Session = session, Index = index, Source = source, Revision = state.Revision, SettingsRevision = state.SettingsRevision, Amount = amount };
        // An item adds its signature and grid position. Otherwise Data, X and Y stay at their
        // defaults.
        if (item != null) { command.Data = FarmWorkerInventory.Signature(item); command.X = item.m_gridPos.x; command.Y = item.m_gridPos.y; }
        HaulerNetwork.Instance.Request(command);
    }
    void OnDestroy() {
        // Close is sent only in worker mode once a record was found. Post mode instead leaves the
        // boundary preview lingering.
        if (worker && record != null) Send(HaulerNetwork.Action.Close);
        if (post) HaulerBoundary.Linger(post);
        if (active == this) active = null;
        HaulerInput.Refresh();
    }
}
}
