/*
 * Builds and runs a two-page window for one upkeep post: the Upkeep page edits the work radius and
 * shows what needs work and what fuel the linked chests hold, and the Storage page lists six chest
 * slots with assign, filter and remove buttons. Only one panel exists at a time, held in a static
 * field. OpenPost closes any earlier panel, builds the widgets, loads the saved radius and
 * subscribes to the network's Completed event, which OnDestroy unsubscribes. A save sends a radius
 * command with a fresh request id and waits for Completed to report that id, or for twelve seconds
 * to pass. Update closes the window when the player dies, presses Escape, walks more than 8 m away
 * or the post goes, and otherwise refreshes the display every half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Upkeep
{
    internal sealed class UpkeepPanel : MonoBehaviour
    {
        internal const float Height = 550f;
        /// <summary>
        /// Layout positions in canvas units; Left and UpkeepLeft are left edges, which LeftLabel
        /// turns into centres.
        /// </summary>
        private const float ButtonY = -229f, StatusY = -188f, TabY = 100f, InfoSize = 14f, WorkY = 219f, CountsY = 172f, Left = -307f, RowTop = 49f;
        private const float RowPitch = 46f, RowHeight = 44f, UpkeepLeft = -250f, RadiusY = 57f, NeedY = 14f, NeedTextY = -42f;
        private const float FuelY = -108f, FuelTextY = -140f;
        /// <summary>
        /// Page roots for Upkeep (0) and Storage (1); HaulerUI.Tabs fills them, since BuildPost
        /// reads pages[0] straight after that call.
        /// </summary>
        private readonly GameObject[] pages = new GameObject[2];
        /// <summary>
        /// The one open panel. OnDestroy clears it only while it still points at that panel, so a
        /// newer panel is never unset by an older one.
        /// </summary>
        private static UpkeepPanel active;
        internal static bool Visible => (bool)active && active.isActiveAndEnabled;
        internal static UpkeepPost SelectedPost => Visible ? active.post : null;
        /// <summary>
        /// True only for the id of this panel's last save. Commands from Send carry no Request id,
        /// and Guid.Empty never matches, so those never count.
        /// </summary>
        internal static bool Quiet(Guid request) => (bool)active && request != Guid.Empty && active.lastSent == request;
        internal static void Close()
        {
            // Immediate, so the old panel's OnDestroy has already unsubscribed and refreshed input
            // before OpenPost installs and captures for the new one.
            if ((bool)active) DestroyImmediate(active.gameObject);
        }

        internal static void OpenPost(UpkeepPost post)
        {
            // No window on a headless server, without a GUI front, or for a missing or destroyed
            // post.
            if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            UpkeepSelection.Cancel();
            Close();
            var canvas = HaulerUI.Root("Fenvelor upkeep post", 700, UpkeepPanel.Height);
            active = canvas.AddComponent<UpkeepPanel>();
            active.post = post;
            HaulerInput.Capture();
            // Subscribed only after active is set; OnDestroy removes the same handler.
            if ((bool)UpkeepNetwork.Instance) UpkeepNetwork.Instance.Completed += active.Completed;
            // A half-built window is destroyed right away and the exception passes on.
            try { active.BuildPost(); }
            catch { DestroyImmediate(canvas); throw; }
        }

        /// <summary>
        /// Converts a left edge to the centre the label helper expects: left -250 with width 130
        /// gives a centre of -185.
        /// </summary>
        private static Text LeftLabel(Transform parent, string text, float left, float y, float width,
            float height = 30f, int size = 16) => HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);

        // Places something just after a piece of text. Falls back to a guess when the text has
        // no width yet.
        private static float After(Text label, float left, float fallback)
        {
            // A width under 10 is taken as text that is not laid out yet, so the fallback is used.
            // A 90-wide label at -250 gives -250 + 90 + 9 = -151.
            float width = label.preferredWidth;
            return left + (width >= 10f ? width : fallback) + 2f + 7f;
        }

        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            // Tinted with the shared cross colour so the remove button reads as destructive.
            var button = HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
            button.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            return button;
        }

        /// <summary>
        /// The range message last shown. DraftChanged clears the status only while it still shows
        /// this text, so save results are not wiped by typing.
        /// </summary>
        private string validation = "";
        private Text counts, status, needText, fuelText;
        private InputField radiusInput;
        /// <summary>
        /// Six slots per array, matching the six rows built in BuildPost and filled in
        /// RefreshStorage.
        /// </summary>
        private readonly Text[] storageLabels = new Text[6];
        private readonly Button[] assign = new Button[6], unassign = new Button[6], filter = new Button[6];
        private Button apply, close;
        private Button[] tabs;
        private UpkeepPost post;
        /// <summary>
        /// next is the time of the next refresh; statusUntil of 0 means the status stays; sentAt is
        /// when the pending save left.
        /// </summary>
        private float next, statusUntil, sentAt;
        /// <summary>
        /// baseline values are the last known saved settings; sent values belong to the save in
        /// flight and become the baseline when it succeeds.
        /// </summary>
        private int baselineRadius, sentRadius;
        private long baselineRevision, sentRevision;
        /// <summary>
        /// pending is Guid.Empty when no save is waiting; lastSent keeps the id after pending
        /// clears, for Quiet.
        /// </summary>
        private Guid pending, lastSent;

        private void BuildPost()
        {
            // Read first but loaded last. Load triggers DraftChanged, which needs status and apply
            // to exist; typing during the build is stopped by DraftChanged's null check on status.
            var saved = post.View.GetZDO();
            PostWorkButton.Add(transform, post.View, WorkY);
            counts = LeftLabel(transform, "", Left, CountsY, 614f, 28f, 15);
            counts.resizeTextForBestFit = true;
            counts.resizeTextMinSize = 11;
            counts.resizeTextMaxSize = 15;
            tabs = HaulerUI.Tabs(transform, new[] { "Upkeep", "Storage" }, TabY, pages, ShowPage);
            var upkeepPage = pages[0].transform;
            var radiusWidth = After(LeftLabel(upkeepPage, "Radius (m)", UpkeepLeft, RadiusY, 130, 36f, 18), UpkeepLeft, 86f);
            InfoTip.Add(upkeepPage, new Vector2(radiusWidth, RadiusY + 5f), RadiusTip, 380f, 76f, true, InfoSize);
            radiusInput = HaulerUI.Input(upkeepPage, "", radiusWidth + 7f + InfoSize + 56f, RadiusY, 112, true);
            // Three characters hold every value from 10 to 50.
            radiusInput.characterLimit = 3;
            // Each keystroke revalidates and re-enables or disables Save.
            radiusInput.onValueChanged.AddListener(_ => DraftChanged());
            var needHeading = LeftLabel(upkeepPage, "Needs work", UpkeepLeft, NeedY, 220, 30f, 18);
            InfoTip.Add(upkeepPage, new Vector2(After(needHeading, UpkeepLeft, TabY), NeedY + 5f), NeedTip, 380f, 76f, true, InfoSize);
            needText = LeftLabel(upkeepPage, "", UpkeepLeft, NeedTextY, 520, 80f, 15);
            needText.alignment = TextAnchor.UpperLeft;
            needText.horizontalOverflow = HorizontalWrapMode.Wrap;
            var fuelHeading = LeftLabel(upkeepPage, "Fuel in chests", UpkeepLeft, FuelY, 180, 30f, 18);
            InfoTip.Add(upkeepPage, new Vector2(After(fuelHeading, UpkeepLeft, 120), FuelY + 5f), FuelTip, 380f, 60f, true, InfoSize);
            fuelText = LeftLabel(upkeepPage, "", UpkeepLeft, FuelTextY, 520, 40f, 15);
            fuelText.alignment = TextAnchor.UpperLeft;
            fuelText.horizontalOverflow = HorizontalWrapMode.Wrap;
            var storage = pages[1].transform;
            // Row i sits at 49 - 46i: row 0 at 49, row 5 at -181.
            for (var i = 0; i < 6; i++)
            {
                // A per-iteration copy. The for variable is shared across iterations, so without
                // it every button would see its final value of 6.
                var slot = i;
                var y = RowTop - i * RowPitch;
                storageLabels[i] = LeftLabel(storage, "", Left, y, 352, RowHeight);
                assign[i] = HaulerUI.Button(storage, "Assign", 106, y, 106, () => Assign(slot), 32f);
                filter[i] = HaulerUI.Button(storage, "Filter", 200, y, 72, () => Filter(slot), 32f);
                unassign[i] = Cross(storage, 285, y, () => Send(UpkeepNetwork.Action.Remove, slot));
            }
            status = LeftLabel(transform, "", Left, StatusY, 614f, 40f, 16);
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;
            apply = HaulerUI.Button(transform, "Save changes", -80, ButtonY, 132f, Apply, 38f);
            close = HaulerUI.Button(transform, "Close", 80, ButtonY, 132f, () => Destroy(gameObject), 38f);
            // Filled last so the input, status and Save button all exist; ShowPage then hides the
            // storage rows.
            Load(saved);
            ShowPage(0);
            RefreshPost();
        }

        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            // Save and the status line belong to the radius edit, so they show only on the Upkeep
            // page, and Close moves to the centre on the Storage page.
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0, ButtonY);
        }

        private void SetStatus(string message, float seconds = 0)
        {
            status.text = message ?? "";
            // Zero seconds keeps the message until something replaces it.
            statusUntil = seconds > 0 ? Time.unscaledTime + seconds : 0;
        }

        /// <summary>
        /// The stored float is rounded for the text field: 27.6 shows as 28.
        /// </summary>
        private static int SavedRadius(ZDO z) => Mathf.RoundToInt(UpkeepPost.Radius(z));

        private void Load(ZDO z)
        {
            baselineRadius = SavedRadius(z);
            baselineRevision = UpkeepPost.SettingsRevision(z);
            radiusInput.text = baselineRadius.ToString();
            // Setting the text already fires onValueChanged; the explicit call also covers text
            // that did not change.
            DraftChanged();
        }

        // A number outside the limits is refused rather than clamped, so nothing is saved that
        // the player did not type.
        private int DraftRadius()
        {
            // Returns -1 for anything invalid: " 25 " gives 25, while "5", "60" and "abc" give -1.
            return int.TryParse(radiusInput.text.Trim(), out var radius) && radius >= UpkeepPost.MinRadius && radius <= UpkeepPost.MaxRadius ? radius : -1;
        }

        /// <summary>
        /// True only for a valid radius that differs from the last saved one.
        /// </summary>
        private bool Edited() => DraftRadius() is var radius && radius > 0 && radius != baselineRadius;

        private void DraftChanged()
        {
            if (!status) return;
            // Save stays off while a save is in flight, so one request at a time.
            apply.interactable = pending == Guid.Empty && Edited();
            // An invalid draft shows the allowed range, for example "Radius: 10–50 m.".
            var problem = DraftRadius() > 0 ? "" : "Radius: " + UpkeepPost.MinRadius.ToString("0") + "–" + UpkeepPost.MaxRadius.ToString("0") + " m.";
            if (problem.Length > 0) SetStatus(problem);
            else if (status.text == validation) SetStatus("");
            validation = problem;
        }

        private void Apply()
        {
            var radius = DraftRadius();
            // Silently ignored while pending, for an unchanged or invalid draft, or without a
            // valid post or network.
            if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post.View || !post.View.IsValid() || !UpkeepNetwork.Instance) return;
            var zdo = post.View.GetZDO();
            // Carries the settings revision the edit was based on, alongside the new radius.
            var command = new UpkeepNetwork.Command { Request = Guid.NewGuid(), Action = UpkeepNetwork.Action.Radius, Subject = zdo.m_uid,
                Revision = UpkeepPost.SettingsRevision(zdo), Amount = radius };
            // Both are set before Request, because on a host Completed can run inside that call
            // and must already find this id pending.
            pending = lastSent = command.Request;
            sentAt = Time.unscaledTime;
            sentRevision = command.Revision;
            sentRadius = radius;
            // Said before sending: on a host the reply comes back inside Request and replaces it.
            SetStatus("Saving... You can close this window; the save still goes through.");
            // A false return means nothing was sent, so pending is cleared and Save becomes usable
            // again.
            if (!UpkeepNetwork.Instance.Request(command))
            {
                pending = Guid.Empty;
                SetStatus("No connection. Press Save changes once you're connected again.");
            }
            // Re-evaluates Save, which is disabled while pending.
            DraftChanged();
        }

        private void Completed(Guid request, string message)
        {
            // Replies for other ids are dropped, including a late reply to a save that already
            // timed out.
            if (request != pending) return;
            pending = Guid.Empty;
            // Success is recognised by the Saved prefix. The baseline revision becomes sent + 1
            // for the one bump the save makes: a save based on revision 4 expects 5, and only a
            // higher revision makes RefreshPost reload.
            if (message.StartsWith(Saved, StringComparison.Ordinal))
            {
                baselineRadius = sentRadius;
                baselineRevision = sentRevision + 1;
                SetStatus(message, 3);
            }
            else SetStatus(message);     // A failure stays until the player reacts to it.
            DraftChanged();
        }

        /// <summary>
        /// Compared as a prefix in Completed, so a success reply must start with this text.
        /// </summary>
        internal const string Saved = "Changes saved.";
        private const string RadiusTip = "How far from the shrine the Hallmenders work and fetch fuel: 10–50 m.";
        private const string NeedTip = "What needs a Hallmender in range right now: pieces at 75% health or less, and fires at half fuel or less.";
        private const string FuelTip = "The fuel in the linked chests. Each fire burns its own: wood, resin, coal and so on. Repairs need nothing.";

        private void Update()
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
            // 64 is 8 m squared.
            if (!post || !post.View || !post.View.IsValid() || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64) { Destroy(gameObject); return; }
            // After 12 s without a reply, the save is abandoned and Save is enabled again.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f) { pending = Guid.Empty; SetStatus("Not sure the save went through. Press Save changes to send it again."); DraftChanged(); }
            if (statusUntil > 0 && Time.unscaledTime >= statusUntil) SetStatus("");
            // Throttles RefreshPost to twice a second; the close checks and timeouts above still
            // run every frame.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            RefreshPost();
        }

        private void RefreshPost()
        {
            var z = post.View.GetZDO();
            var live = Fenvelor.Farming.PostWork.Enabled(z);
            var slots = UpkeepAttachment.WorkerSlots(z);
            // Show the saved value, unless the player has something typed they have not saved yet.
            if (pending == Guid.Empty && UpkeepPost.SettingsRevision(z) > baselineRevision && DraftRadius() == baselineRadius) Load(z);
            // A record is kept while alive or while its slot is within the current count. With 2
            // slots, a dead record in slot 3 is dropped and a living one is kept.
            var workers = UpkeepRecord.Slots(z).Select(UpkeepRecord.Peek).Where(s => s != null && (s.Living || s.Slot < slots)).OrderBy(s => s.Slot).ToList();
            counts.text = Counts(workers.Select(s => Activity(s, live)), workers.Sum(s => s.Repaired), workers.Sum(s => s.Fueled));
            needText.text = NeedLine(UpkeepScan.Of(z));
            fuelText.text = FuelLine(z);
            RefreshStorage(z, UpkeepOutputs.Of(z));
        }

        /// <summary>
        /// What needs a Hallmender right now, with the reasons a piece is skipped.
        /// </summary>
        internal static string NeedLine(UpkeepScan.Area area) => Needs(area.Repairs.Count, area.Fires.Count, area.Threatened, area.Rained);

        /// <summary>
        /// Joins the non-zero parts: 1 repair and 2 fires give "1 piece to repair · 2 fires need
        /// fuel".
        /// </summary>
        internal static string Needs(int repairs, int fires, int threatened, int rained)
        {
            var words = new List<string>();
            if (repairs > 0) words.Add(repairs + (repairs == 1 ? " piece" : " pieces") + " to repair");
            if (fires > 0) words.Add(fires + (fires == 1 ? " fire needs" : " fires need") + " fuel");
            if (threatened > 0) words.Add(threatened + " waiting for enemies to leave");
            if (rained > 0) words.Add(rained + " waiting for the rain to stop");
            return words.Count > 0 ? string.Join(" · ", words) : "Nothing right now.";
        }

        /// <summary>The fuel in the linked chests: what the fires can use right now.</summary>
        internal static string FuelLine(ZDO z)
        {
            var outputs = UpkeepOutputs.Of(z);
            // No outputs and no linked chests read the same to the player.
            if (outputs is null || outputs.Chests.Count == 0) return "No chest linked yet.";
            var totals = new Dictionary<string, int>();
            var unseen = 0;
            foreach (var link in outputs.Chests)
            {
                var chest = FarmStorage.Resolve(link);
                // An unresolved chest cannot be counted, so it is tallied to explain an empty
                // result.
                if (!chest) { unseen++; continue; }
                chest.Load();
                foreach (var item in chest.GetInventory().GetAllItems())
                {
                    // Only prefabs listed as fuel count; other items in the chest are skipped.
                    if (!item.m_dropPrefab || !UpkeepScan.Fuels.Contains(item.m_dropPrefab.name)) continue;
                    // Stacks are summed per prefab name across all chests, so two chests holding
                    // 20 and 30 of one fuel show 50.
                    totals[item.m_dropPrefab.name] = (totals.TryGetValue(item.m_dropPrefab.name, out var held) ? held : 0) + item.m_stack;
                }
            }
            if (totals.Count == 0) return unseen > 0 ? "None seen (a linked chest is not loaded here)." : "None. Put wood, resin or coal in a linked chest.";
            // Sorted by prefab name so the line keeps its order between refreshes.
            return string.Join(" · ", totals.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => UpkeepScan.FuelName(pair.Key) + " ×" + pair.Value));
        }

        /// <summary>
        /// Display order for activity groups; any text not listed sorts after all of these.
        /// </summary>
        private static readonly string[] Order = { "repairing", "adding fuel", "fetching fuel", "going to a chest", "handing over items", "looking for work", "recovering items", "idle", "empty" };

        internal static string Counts(IEnumerable<string> activities, int repaired, int fueled)
        {
            // The two labels that differ from their Order keys are mapped; all others are just
            // lowercased.
            var each = activities.Select(a => a == "Vacant" ? "empty" : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant()).ToList();
            if (each.Count == 0) return "Hallmenders: none yet";
            // Activities "Repairing", "Vacant", "Repairing" become "2 repairing · 1 empty".
            var grouped = each.GroupBy(w => w).OrderBy(g => Array.IndexOf(Order, g.Key) < 0 ? Order.Length : Array.IndexOf(Order, g.Key));
            // Totals are appended only when non-zero, for example "Hallmenders: 2 repairing · 1
            // idle · 3 repaired".
            return "Hallmenders: " + string.Join(" · ", grouped.Select(g => g.Count() + " " + g.Key))
                + (repaired > 0 ? " · " + repaired + " repaired" : "") + (fueled > 0 ? " · " + fueled + " fuel added" : "");
        }

        internal static string Activity(UpkeepState s, bool enabled)
        {
            // A living worker with work switched off and no current action shows this whatever its
            // phase.
            if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
            // Travel and Mend are named by the current task's kind. Without a task they match no
            // other arm and fall to "Idle".
            return s.Phase switch
            {
                UpkeepState.Step.Travel or UpkeepState.Step.Mend when s.Current is not null
                    => s.Current.Kind == UpkeepState.Task.Fetch ? "Fetching fuel" : s.Current.Kind == UpkeepState.Task.Refuel ? "Adding fuel" : "Repairing",
                UpkeepState.Step.Fetch => "Fetching fuel",
                UpkeepState.Step.Deliver => "Going to a chest",
                UpkeepState.Step.Search => "Looking for work",
                UpkeepState.Step.Exchange => "Handing over items",
                UpkeepState.Step.Recover or UpkeepState.Step.Dropping => "Recovering items",
                UpkeepState.Step.Vacant or UpkeepState.Step.Dead => "Vacant",
                _ => "Idle"
            };
        }

        private void RefreshStorage(ZDO z, UpkeepOutputs outputs)
        {
            // Without outputs, every slot shows as empty and all buttons are disabled.
            var available = outputs != null;
            var count = available ? outputs.Chests.Count : 0;
            for (var i = 0; i < 6; i++)
            {
                var used = i < count;
                var prefix = "Chest " + (i + 1) + ": ";
                assign[i].interactable = available && UpkeepNetwork.Instance;
                assign[i].GetComponentInChildren<Text>(true).text = used ? "Replace" : "Assign";
                unassign[i].interactable = used && UpkeepNetwork.Instance;
                // Disabled first and re-enabled only when the slot's chest resolves.
                filter[i].interactable = false;
                if (!used) { storageLabels[i].text = prefix + "Empty slot"; continue; }
                var link = outputs.Chests[i];
                // A non-null problem replaces the distance line; chest is then used for the name
                // and the filter rule.
                var problem = UpkeepOutputs.Validate(z, link, out var chest);
                var rule = chest ? WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO()) : null;
                filter[i].interactable = chest;
                storageLabels[i].text = prefix + HaulerUI.ChestName(link, chest) + "\n"
                    + (problem ?? (VaultHint.Unset(chest) ? "No item yet: put one in to choose it"
                        : UpkeepPost.Flat(z.GetPosition(), link.Position).ToString("0") + " m from shrine" + (rule is not null ? " · " + rule.Summary : "")));
            }
        }

        /// <summary>
        /// The ZDO is read before the panel is destroyed. An occupied slot passes its index to
        /// replace, and an empty one passes -1.
        /// </summary>
        private void Assign(int index)
        {
            var saved = UpkeepOutputs.Of(post.View.GetZDO());
            var zdo = post.View.GetZDO();
            // Immediate, so the panel is gone before chest selection starts.
            DestroyImmediate(gameObject);
            UpkeepSelection.Begin(zdo, saved is not null && index < saved.Chests.Count ? index : -1, null);
        }

        // The rule for one chest: the same item window the rest of the mod uses, opened over
        // this one.
        private void Filter(int index)
        {
            var saved = UpkeepOutputs.Of(post.View.GetZDO());
            var chest = saved is not null && index < saved.Chests.Count ? FarmStorage.Resolve(saved.Chests[index]) : null;
            // A chest that is not resolved here leaves the panel open and does nothing.
            if (!chest) return;
            Destroy(gameObject);
            HaulerFilterPanel.Open(chest);
        }

        /// <summary>
        /// Sent without a Request id, so Completed never matches its reply and no pending state is
        /// kept.
        /// </summary>
        private void Send(UpkeepNetwork.Action action, int index = 0, int amount = int.MaxValue)
        {
            if (!post || !post.View || !post.View.IsValid() || !UpkeepNetwork.Instance) return;
            var zdo = post.View.GetZDO();
            UpkeepNetwork.Instance.Request(new UpkeepNetwork.Command { Action = action, Subject = zdo.m_uid, Revision = UpkeepPost.SettingsRevision(zdo), Index = index, Amount = amount });
        }

        private void OnDestroy()
        {
            if ((bool)UpkeepNetwork.Instance) UpkeepNetwork.Instance.Completed -= Completed;
            if (active == this) active = null;
            // Runs on every close path, including OpenPost replacing this panel.
            HaulerInput.Refresh();
        }
    }
}
