/*
 * Shows one builder post's settings, linked chests and Stonelayer activity in a panel, and sends
 * the player's changes to the server. OpenPost builds the single active panel, Update closes it
 * when the player leaves or dies and otherwise refreshes it from the post's ZDO every half second.
 * A radius edit is a draft compared with a baseline; Apply sends it as a request, and Completed
 * adopts it only when the reply for that same request starts with Saved. Chest and rebuild changes
 * go through Send without tracking a reply, and show up on a later refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace Fenvelor.Building
{
    /// <summary>
    /// The builder post's panel: its work button, building settings and chest
    /// view, and a count of what the Stonelayers it employs are doing.
    /// Changes are sent, confirmed by the server, then shown; closing
    /// meanwhile is harmless.
    /// </summary>
    internal sealed class BuilderPanel : MonoBehaviour
    {
        /// <summary>
        /// Height of the panel root; OpenPost passes it when creating the window.
        /// </summary>
        internal const float Height = 550f;
        /// <summary>The panel geometry, in one place. The labels are centered on
        /// Left + width/2, so moving the left edge moves them all.</summary>
        private const float ButtonY = -229f;
        /// <summary>
        /// Vertical positions of the shared status line, the tab strip, the work button and the
        /// count line, and the size of the info tips.
        /// </summary>
        private const float StatusY = -188f;
        private const float TabY = 100f;
        private const float InfoSize = 14f;
        private const float WorkY = 219f;
        private const float CountsY = 172f;
        private const float Left = -307f, RowTop = 49f, RowPitch = 46f, RowHeight = 44f;
        private const float BuilderLeft = -250f;
        private const float RadiusY = 57f;
        private const float RebuildY = 15f;
        private const float PlansY = -24f, PlansTextY = -64f;
        private const float CostY = -108f, CostTextY = -142f;
        private const string RadiusTip = "How far from the shrine the Stonelayers build and fetch materials: 10–100 m. Link chests inside it.";
        internal const string RebuildTip = "When a piece any player built in range is smashed or falls down, the Stonelayers plan it again and rebuild it. Pieces you take down yourself are never put back.";
        private const string PlansTip = "The plans in range. A plan is built once the pieces under it stand, the station it needs is near it, and its materials are in a linked chest.";
        private const string CostTip = "What every plan in range costs, whatever it's waiting for, against what the linked chests hold.";
        /// <summary>
        /// The order in which activity groups appear in the count line; an activity missing from
        /// this list sorts after all of them.
        /// </summary>
        private static readonly string[] Order = { "building", "fetching materials", "going to a chest",
            "handing over items", "looking for plans", "recovering items", "idle", "empty" };
        /// <summary>
        /// Index 0 holds the Building page and index 1 the Storage page; BuildPost reads both right
        /// after creating the tabs.
        /// </summary>
        private readonly GameObject[] pages = new GameObject[2];
        /// <summary>
        /// The one open panel, or null; opening a post destroys the previous panel first.
        /// </summary>
        private static BuilderPanel active;
        private BuilderPost post;
        private Text counts, status, plansText, costText;
        private Button apply, close, rebuild;
        private InputField radiusInput;
        private Button[] tabs;
        private string validation = "";
        /// <summary>
        /// next throttles refreshes, statusUntil is when a timed status clears (0 means it stays),
        /// and sentAt starts the 12 second reply timeout.
        /// </summary>
        private float next, statusUntil, sentAt;
        /// <summary>
        /// The baseline values are the last saved radius and settings revision; the sent values
        /// belong to the request in flight and become the baseline once it succeeds.
        /// </summary>
        private int baselineRadius, sentRadius;
        private long baselineRevision, sentRevision;
        /// <summary>
        /// pending is the request still awaiting a reply, Guid.Empty when there is none; lastSent
        /// keeps the id after the reply so Quiet can still match it.
        /// </summary>
        private Guid pending, lastSent;
        private readonly Text[] storageLabels = new Text[6];
        private readonly Button[] assign = new Button[6], unassign = new Button[6], filter = new Button[6];
        /// <summary>
        /// Unity's object test treats a destroyed panel as false, so a closed panel is never
        /// reported as visible.
        /// </summary>
        internal static bool Visible => active && active.isActiveAndEnabled;
        internal static BuilderPost SelectedPost => Visible ? active.post : null;
        /// <summary>
        /// True only for the id this panel sent last; Guid.Empty never matches.
        /// </summary>
        internal static bool Quiet(Guid request) => active && request != Guid.Empty && active.lastSent == request;
        /// <summary>
        /// Completed treats any reply that starts with this text as a successful save.
        /// </summary>
        internal const string Saved = "Changes saved.";

        /// <summary>
        /// Destroys the panel at once rather than at the end of the frame, so OpenPost can build
        /// the next one in the same call.
        /// </summary>
        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void OpenPost(BuilderPost post)
        {
            // Opens nothing when running headless or when there is no GUI canvas to draw on.
            if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            // A new panel replaces any banner and discards an unsent assignment.
            BuilderSelection.Cancel();
            Close();
            var root = HaulerUI.Root("Fenvelor builder post", 700f, Height);
            active = root.AddComponent<BuilderPanel>();
            active.post = post;
            // No game controls while they're being typed into.
            HaulerInput.Capture();
            // Subscribed here and unsubscribed in OnDestroy, so replies only reach a panel that
            // still exists.
            if (BuilderNetwork.Instance) BuilderNetwork.Instance.Completed += active.Completed;
            // If building the widgets throws, the half-built panel is removed before the error
            // propagates.
            try { active.BuildPost(); }
            catch { DestroyImmediate(root); throw; }
        }

        // Labels placed by their left edge rather than their center.

        private static Text LeftLabel(Transform parent, string text, float left, float y, float width,
            float height = 30f, int size = 16)
        {
            // Converts the left edge to the center the label helper expects; for example Left -307
            // with width 614 centers the label on 0.
            return HaulerUI.Label(parent, text, left + (width * 0.5f), y, width, height, size);
        }

        /// <summary>Where the info tip goes, past label.</summary>
        private static float After(Text label, float left, float fallback)
        {
            // Text that has not been measured yet reports almost no width, so anything under 10
            // falls back to the caller's estimate.
            float width = label.preferredWidth;
            if (width < 10f) width = fallback;
            // Left edge plus text width, a 2 unit gap and half the 14 unit tip; for example -250 +
            // 80 + 2 + 7 gives -161.
            return left + width + 2f + 28f / 4f;
        }

        /// <summary>The rows' remove cross.</summary>
        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            Button b = HaulerUI.Button(parent, "\u2715", x, y, 36f, clicked, 32f);
            b.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            return b;
        }

        /// <summary>
        /// Creates every widget before Load, ShowPage and RefreshPost run, because those read the
        /// status line, the Save button, the radius box and the storage rows.
        /// </summary>
        private void BuildPost()
        {
            ZDO post = this.post.View.GetZDO();

            PostWorkButton.Add(transform, this.post.View, WorkY);
            counts = LeftLabel(transform, "", Left, CountsY, 614f, 28f, 15);
            counts.resizeTextForBestFit = true;
            counts.resizeTextMinSize = 11;
            counts.resizeTextMaxSize = 15;

            // Tabs, as everywhere else in the mod.
            tabs = HaulerUI.Tabs(transform, new[] { "Building", "Storage" }, TabY, pages, ShowPage);

            // The radius the Stonelayers work inside, what they rebuild,
            // and the plans in range with what they cost.
            Transform building = pages[0].transform;
            // The label's measured width places its info tip, and the input box sits 77 units past
            // the tip.
            float radiusLeft = After(LeftLabel(building, "Radius (m)", BuilderLeft, RadiusY, 130f, 36f, 18),
                BuilderLeft, 86f);
            InfoTip.Add(building, new Vector2(radiusLeft, 62f), RadiusTip, 380f, 76f, true, InfoSize);
            radiusInput = HaulerUI.Input(building, "",
                radiusLeft + (7f + InfoSize) + 56f, RadiusY, 112f, true);
            // Three characters are enough for the largest allowed radius, 100.
            radiusInput.characterLimit = 3;
            // Fires on every keystroke, and also when Load writes the saved value into the box.
            radiusInput.onValueChanged.AddListener(_ => DraftChanged());
            float rebuildLeft = After(LeftLabel(building, "Rebuild", BuilderLeft, RebuildY, 130f, 36f, 18),
                BuilderLeft, 70f);
            InfoTip.Add(building, new Vector2(rebuildLeft, 20f), RebuildTip, 380f, 76f, true, InfoSize);
            rebuild = HaulerUI.Button(building, "On", rebuildLeft + (7f + InfoSize) + 56f, RebuildY, 112f,
                ToggleRebuild, 34f);
            Text plansLabel = LeftLabel(building, "Plans", BuilderLeft, PlansY, 220f, 30f, 18);
            InfoTip.Add(building, new Vector2(After(plansLabel, BuilderLeft, 60f), -19f), PlansTip, 380f, 76f, true, InfoSize);
            plansText = LeftLabel(building, "", BuilderLeft, PlansTextY, 520f, 60f, 15);
            plansText.alignment = TextAnchor.UpperLeft;
            plansText.horizontalOverflow = HorizontalWrapMode.Wrap;
            Text costLabel = LeftLabel(building, "Materials (in chests / needed)", BuilderLeft, CostY, 300f, 30f, 18);
            InfoTip.Add(building, new Vector2(After(costLabel, BuilderLeft, 260f), -103f), CostTip, 380f, 60f, true, InfoSize);
            costText = LeftLabel(building, "", BuilderLeft, CostTextY, 520f, RowHeight, 15);
            costText.alignment = TextAnchor.UpperLeft;
            costText.horizontalOverflow = HorizontalWrapMode.Wrap;
            costText.resizeTextForBestFit = true;
            costText.resizeTextMinSize = 10;
            costText.resizeTextMaxSize = 15;
            plansText.resizeTextForBestFit = true;
            plansText.resizeTextMinSize = 11;
            plansText.resizeTextMaxSize = 15;

            Transform storage = pages[1].transform;
            for (int i = 0; i < 6; i++) {
                // Copies the loop variable so each row's buttons act on their own slot rather than
                // on the final value of i.
                int index = i;
                // Rows step down by 46 from 49, so the sixth row sits at 49 - 5 × 46 = -181.
                float y = RowTop - (i * RowPitch);
                storageLabels[i] = LeftLabel(storage, "", Left, y, 352f, RowHeight, 16);
                assign[i] = HaulerUI.Button(storage, "Assign", 106f, y, 106f, () => Assign(index), 32f);
                filter[i] = HaulerUI.Button(storage, "Filter", 200f, y, 72f, () => Filter(index), 32f);
                unassign[i] = Cross(storage, 285f, y, () => Send(BuilderNetwork.Action.Remove, index));
            }
            status = LeftLabel(transform, "", Left, StatusY, 614f, 40f, 16);
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;

            apply = HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
            // Closing uses a deferred Destroy, and OnDestroy then unsubscribes and releases the
            // input capture.
            close = HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
            Load(post);
            ShowPage(0);
            RefreshPost();
        }

        /// <summary>
        /// The Save button and status line only belong to the Building page; on the Storage page
        /// Close moves to the center.
        /// </summary>
        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        /// <summary>
        /// A message with no duration stays until something replaces it; a timed one is cleared by
        /// Update.
        /// </summary>
        private void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
        }

        /// <summary>
        /// The clamped radius rounded to whole meters, for example 37.6 becomes 38, so it compares
        /// with the integer draft.
        /// </summary>
        private static int SavedRadius(ZDO z) { return Mathf.RoundToInt(BuilderPost.Radius(z)); }

        /// <summary>
        /// Resets the baseline to what the post has stored and puts it back in the radius box,
        /// which drops any unsaved edit.
        /// </summary>
        private void Load(ZDO z)
        {
            baselineRadius = SavedRadius(z);
            baselineRevision = BuilderPost.SettingsRevision(z);
            radiusInput.text = baselineRadius.ToString();
            // Called directly because writing the same text again does not raise the change event.
            DraftChanged();
        }

        /// <summary>The radius box as a number; -1 when it isn't one.</summary>
        private int DraftRadius()
        {
            // Blank, non-numeric or out-of-range text gives -1; for example "5" and "abc" both
            // give -1, while " 100 " gives 100.
            return int.TryParse(radiusInput.text.Trim(), out int v) && v >= BuilderPost.MinRadius
                && v <= BuilderPost.MaxRadius
                ? v : -1;
        }

        /// <summary>
        /// An invalid draft never counts as an edit, so Save stays disabled.
        /// </summary>
        private bool Edited() { int r = DraftRadius(); return r > 0 && r != baselineRadius; }

        private void DraftChanged()
        {
            if (!status) return;
            // Save is enabled only while no request is in flight and the draft is a valid new
            // radius.
            apply.interactable = pending == Guid.Empty && Edited();
            // The range message shows while the draft is invalid; once it is valid again, the
            // status is cleared only if it still shows that same message, so saving or error
            // messages are left alone.
            string invalid = DraftRadius() > 0 ? ""
                : "Radius: " + BuilderPost.MinRadius.ToString("0") + "–" + BuilderPost.MaxRadius.ToString("0") + " m.";
            if (invalid.Length > 0) SetStatus(invalid);
            else if (status.text == validation) SetStatus("");
            validation = invalid;
        }

        private void Apply()
        {
            int radius = DraftRadius();
            // Does nothing while a save is in flight, when there is no valid edit, or when the
            // post or the network object is gone.
            if (pending != Guid.Empty || radius <= 0 || !Edited()
                || !post || !post.View || !post.View.IsValid() || !BuilderNetwork.Instance) return;
            ZDO z = post.View.GetZDO();
            var command = new BuilderNetwork.Command { Request = Guid.NewGuid(), Action = BuilderNetwork.Action.Radius,
                Subject = z.m_uid, Revision = BuilderPost.SettingsRevision(z), Amount = radius };
            // Recorded before sending so a reply that arrives during the Request call can already
            // be matched.
            pending = lastSent = command.Request;
            sentAt = Time.unscaledTime;
            sentRevision = command.Revision;
            sentRadius = radius;
            // Said before sending: on a host the reply comes back inside Request and replaces it.
            SetStatus("Saving... You can close this window; the save still goes through.");
            // A failed send clears pending at once, so the player can press Save again.
            if (!BuilderNetwork.Instance.Request(command)) { pending = Guid.Empty; SetStatus("No connection. Press Save changes once you're connected again."); }
            DraftChanged();
        }

        /// <summary>
        /// Replies for other requests are ignored, and so is a late reply after the timeout has
        /// cleared pending.
        /// </summary>
        private void Completed(Guid request, string message)
        {
            if (request != pending) return;
            pending = Guid.Empty;
            if (message.StartsWith(Saved, StringComparison.Ordinal))
            {
                baselineRadius = sentRadius;
                // Assumes the save advanced the revision by one, as Bump does, so RefreshPost does
                // not reload the panel because of this player's own save.
                baselineRevision = sentRevision + 1L;
                // Success messages clear after 3 seconds; failure messages stay until replaced.
                SetStatus(message, 3f);
            }
            else SetStatus(message);
            DraftChanged();
        }

        private void Update()
        {
            // Closes when there is no local player, the player is dead, or Escape is pressed.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape))
            { Destroy(gameObject); return; }
            // Also closes when the post is gone or the player is more than 8 m away (squared
            // distance over 64).
            if (!post || !post.View || !post.View.IsValid()
                || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 8f * 8f)
            { Destroy(gameObject); return; }

            // After 12 seconds without a reply the save is treated as unknown; any reply that
            // arrives later is ignored.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                pending = Guid.Empty;
                SetStatus("Not sure the save went through. Press Save changes to send it again.");
                DraftChanged();
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil) SetStatus("");
            // The full refresh runs at most twice a second; the checks above run every frame.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;

            RefreshPost();
        }

        /// <summary>Resyncs the draft from another player's save and refreshes
        /// the Stonelayer counts, the plans and their cost, the rebuild toggle
        /// and the chests.</summary>
        private void RefreshPost()
        {
            ZDO z = post.View.GetZDO();
            bool enabled = PostWork.Enabled(z);
            int capacity = BuilderAttachment.WorkerSlots(z);
            // Takes in a save made elsewhere only when nothing is in flight, the stored revision
            // is newer, and the box still shows the baseline, so an unsaved edit is never
            // overwritten.
            if (pending == Guid.Empty && BuilderPost.SettingsRevision(z) > baselineRevision
                && DraftRadius() == baselineRadius) Load(z);

            // Living records count wherever they sit; the others only within
            // the post's slots.
            List<BuilderState> rows = BuilderRecord.Slots(z).Select(BuilderRecord.Peek)
                .Where(s => s != null && (s.Living || s.Slot < capacity))
                .OrderBy(s => s.Slot).ToList();
            // For example activities Building, Building and Vacant with 3 built give "Stonelayers:
            // 2 building · 1 empty · 3 built".
            counts.text = Counts(rows.Select(s => Activity(s, enabled)), rows.Sum(s => s.Built));

            BuilderScan.Area area = BuilderScan.Of(z);
            plansText.text = BuilderScan.Line(area);
            costText.text = CostLine(z, area);

            // Also finds the button's text while the Building page is hidden.
            rebuild.GetComponentInChildren<Text>(true).text = BuilderPost.Rebuilds(z) ? "On" : "Off";
            // Rebuild can only be toggled while the network object exists.
            rebuild.interactable = BuilderNetwork.Instance;
            RefreshStorage(z, BuilderOutputs.Of(z));
        }

        /// <summary>The post's materials line: what the plans cost against the
        /// linked chests, or just what they need when no chest is linked.</summary>
        internal static string CostLine(ZDO z, BuilderScan.Area area)
        {
            // With no needs the line says whether any plans exist at all.
            Dictionary<string, int> needs = area.Needs;
            if (needs.Count == 0) return area.Total <= 0 ? "No plans in range." : "The plans cost nothing.";
            BuilderOutputs outputs = BuilderOutputs.Of(z);
            bool hasChest = outputs != null && outputs.Chests.Count > 0;
            // Needs are listed alphabetically by display name in the current culture.
            IOrderedEnumerable<KeyValuePair<string, int>> ordered = needs.OrderBy(n => BuilderNeeds.Name(n.Key),
                StringComparer.CurrentCulture);
            if (!hasChest)
                return "Needed: " + string.Join(" · ", ordered.Select(n => BuilderNeeds.Name(n.Key)
                    + " " + n.Value)) + ". No chest linked yet.";
            // Each need shows as held/needed, with 0 held for an item the chests don't have, and a
            // note is added when a linked chest isn't loaded.
            Dictionary<string, BuilderSupply.Holding> stock = BuilderSupply.Stock(z, out bool unloaded);
            return string.Join(" · ", ordered.Select(n => BuilderNeeds.Name(n.Key) + " "
                + (stock.TryGetValue(n.Key, out var s) ? s.Count : 0) + "/" + n.Value))
                + (unloaded ? " (a linked chest is not loaded here)" : "");
        }

        /// <summary>The post's count line, phrased like the other buildings'.</summary>
        internal static string Counts(IEnumerable<string> activities, int built)
        {
            // Maps the panel's activity names onto the lowercase keys used in Order.
            List<string> workers = activities.Select(a => a == "Vacant" ? "empty"
                : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant()).ToList();
            if (workers.Count == 0) return "Stonelayers: none yet";
            // Groups identical activities, sorts the groups by their place in Order, and appends
            // the built total only when it is above zero.
            return "Stonelayers: " + string.Join(" · ", workers.GroupBy(w => w)
                .OrderBy(g => { int i = Array.IndexOf(Order, g.Key); return i < 0 ? Order.Length : i; })
                .Select(g => g.Count() + " " + g.Key)) + (built > 0 ? " · " + built + " built" : "");
        }

        internal static string Activity(BuilderState s, bool enabled)
        {
            // A living Stonelayer with work turned off reads as idle unless it is in the middle of
            // an action.
            if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
            switch (s.Phase)
            {
                // During travel the current task decides the label; with no task it reads Idle.
                case BuilderState.Step.Travel: return s.Current == null ? "Idle"
                    : s.Current.Kind == BuilderState.Task.Fetch ? "Fetching materials" : "Building";
                case BuilderState.Step.Build: case BuilderState.Step.Placing: return "Building";
                case BuilderState.Step.Fetch: return "Fetching materials";
                case BuilderState.Step.Deliver: return "Going to a chest";
                case BuilderState.Step.Search: return "Looking for plans";
                case BuilderState.Step.Exchange: return "Handing over items";
                case BuilderState.Step.Recover: case BuilderState.Step.Dropping: return "Recovering items";
                // Dead and vacant slots are both shown as empty.
                case BuilderState.Step.Vacant: case BuilderState.Step.Dead: return "Vacant";
                default: return "Idle";
            }
        }

        private void ToggleRebuild()
        {
            if (!post || !post.View || !post.View.IsValid()) return;
            // Sends 1 while rebuilding is on and 2 while it is off.
            Send(BuilderNetwork.Action.Rebuild, amount: BuilderPost.Rebuilds(post.View.GetZDO()) ? 1 : 2);
        }

        /// <summary>
        /// Slots below the chest count show their chest; the remaining ones up to six show as
        /// empty.
        /// </summary>
        private void RefreshStorage(ZDO z, BuilderOutputs outputs)
        {
            bool valid = outputs != null;
            int count = valid ? outputs.Chests.Count : 0;
            for (int i = 0; i < 6; i++)
            {
                bool configured = i < count;
                string prefix = "Chest " + (i + 1) + ": ";
                // Assign needs a readable outputs record and a network object; on a filled slot it
                // reads Replace.
                assign[i].interactable = (valid && BuilderNetwork.Instance);
                assign[i].GetComponentInChildren<Text>(true).text = configured ? "Replace" : "Assign";
                unassign[i].interactable = (configured && BuilderNetwork.Instance);
                // Filter stays disabled unless the slot's chest resolves to a container.
                filter[i].interactable = false;
                if (!configured) { storageLabels[i].text = prefix + "Empty slot"; continue; }
                var link = outputs.Chests[i];
                string problem = BuilderOutputs.Validate(z, link, out Container container);
                var filterOptions = container ? WorkerChestFilter.Read(container.GetComponent<ZNetView>().GetZDO()) : null;
                filter[i].interactable = container;
                storageLabels[i].text = prefix + HaulerUI.ChestName(link, container) + "\n"
                    + (problem ?? (!VaultHint.Unset(container)
                        ? BuilderPost.Flat(z.GetPosition(), link.Position).ToString("0") + " m from shrine"
                            + (filterOptions != null ? " · " + filterOptions.Summary : "")
                        : "No item yet: put one in to choose it"));
            }
        }

        private void Assign(int index)
        {
            // The post's ZDO is read before the panel destroys itself, and the selection then
            // starts with no panel open.
            BuilderOutputs outputs = BuilderOutputs.Of(this.post.View.GetZDO());
            ZDO post = this.post.View.GetZDO();
            DestroyImmediate(gameObject);
            BuilderSelection.Begin(post,
                outputs != null && index < outputs.Chests.Count ? index : -1, null);
        }

        /// <summary>
        /// Swaps this panel for the chest's filter panel; does nothing if the chest can't be
        /// resolved.
        /// </summary>
        private void Filter(int index)
        {
            BuilderOutputs outputs = BuilderOutputs.Of(post.View.GetZDO());
            Container container = outputs != null && index < outputs.Chests.Count
                ? FarmStorage.Resolve(outputs.Chests[index]) : null;
            if (container)
            {
                Destroy(gameObject); HaulerFilterPanel.Open(container);
            }
        }

        /// <summary>
        /// Sends without tracking the reply; the result shows up on a later refresh.
        /// </summary>
        private void Send(BuilderNetwork.Action action, int index = 0, int amount = int.MaxValue)
        {
            if (!post || !post.View || !post.View.IsValid() || !BuilderNetwork.Instance) return;
            ZDO z = post.View.GetZDO();
            BuilderNetwork.Instance.Request(new BuilderNetwork.Command { Action = action, Subject = z.m_uid,
                Revision = BuilderPost.SettingsRevision(z), Index = index, Amount = amount });
        }

        private void OnDestroy()
        {
            if (BuilderNetwork.Instance) BuilderNetwork.Instance.Completed -= Completed;
            // Only clears active when it still points here, so a newer panel stays registered.
            if (active == this) active = null;
            // Releases the input capture taken in OpenPost.
            HaulerInput.Refresh();
        }
    }
}
