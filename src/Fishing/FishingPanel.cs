/*
 * Builds and runs the configuration window for one fishing shrine. It has a Fishing page, where
 * the player edits the radius and sees which fish the water in range offers and which bait the
 * linked chests hold. It also has a Storage page with six chest rows, each of which can be
 * assigned, replaced, filtered or unlinked. OpenPost keeps a single window in the static active,
 * subscribes it to FishingNetwork.Completed and builds the widgets; OnDestroy undoes both. A
 * radius save goes out as a command tagged with a fresh Guid held in pending, and Completed
 * matches the reply against it. Update closes the window, times out lost saves and redraws
 * everything from the shrine's ZDO every half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Fishing
{
    // The post's configuration window. Separate from the worker's hoard panel: this one edits the
    // shrine.
    internal sealed class FishingPanel : MonoBehaviour
    {
        internal const float Height = 550f;
        private const float ButtonY = -229f, StatusY = -188f;
        private const float TabY = 100f;
        private const float InfoSize = 14f;
        private const float WorkY = 219f, CountsY = 172f;
        private const float Left = -307f;

        private const float FishingLeft = -250f;

        private const float RadiusY = 57f;
        private const float WaterY = 14f, WaterTextY = -42f;
        private const float BaitY = -108f,
            BaitTextY = -140f;

        private const float RowTop = 49f, RowPitch = 46f, RowHeight = 44f;
        internal const string Saved = "Changes saved.";
        private const string RadiusTip = "How far from the shrine the Netcasters fish and fetch bait: "
            + "10–100 m. The water must be at least 1.5 m deep (4 m for Tuna).";
        private const string WaterTip = "Which fish the water in range can give, by the bait that draws them. "
            + "Put that bait in a linked chest.";
        private const string BaitTip = "The bait in the linked chests. A Netcaster takes a stack of up to 20 "
            + "when it runs out.";

        /// <summary>
        /// Only one panel exists at a time: OpenPost closes the previous one before storing the new
        /// one, and OnDestroy clears this only while it still points at itself.
        /// </summary>
        private static FishingPanel active;
        /// <summary>
        /// Filled by HaulerUI.Tabs: index 0 is the Fishing page and 1 the Storage page.
        /// </summary>
        private readonly GameObject[] pages = new GameObject[2];
        private FishingPost post;
        private Text counts, status, waterText, baitText;
        private Button apply, close;
        private InputField radiusInput;
        /// <summary>
        /// The last range message DraftChanged put in the status, so that it can later clear
        /// exactly that message and leave server replies alone.
        /// </summary>
        private string validation = "";
        private Button[] tabs;
        private readonly Text[] storageLabels = new Text[6];
        private readonly Button[] assign = new Button[6];
        private readonly Button[] unassign = new Button[6];
        private readonly Button[] filter = new Button[6];
        /// <summary>
        /// next is when the next half-second redraw is due, statusUntil when a timed status clears
        /// (0 keeps it), and sentAt when the pending save went out; all use unscaled time, so
        /// Time.timeScale does not affect them.
        /// </summary>
        private float next, statusUntil, sentAt;
        /// <summary>
        /// Baseline values are what the shrine is known to hold; the sent values are what the
        /// pending save carried, and they become the baseline only on success.
        /// </summary>
        private int baselineRadius, sentRadius;
        private long baselineRevision, sentRevision;
        /// <summary>
        /// pending is Empty whenever no save is in flight; lastSent is never reset, so Quiet still
        /// recognises the last save after a timeout has cleared pending.
        /// </summary>
        private Guid pending, lastSent;

        /// <summary>
        /// Unity's bool conversion is false for a destroyed object, so a closed window reads as not
        /// visible even before OnDestroy has cleared active.
        /// </summary>
        internal static bool Visible => active && active.isActiveAndEnabled;

        // The post on screen, or null.
        internal static FishingPost SelectedPost => Visible ? active.post : null;

        // A request this panel closed can still come back: its box is destroyed, but the request
        // was already sent, and the deposit must not show a form for a shrine nobody can see.
        internal static bool Quiet(Guid request) =>
            active && request != Guid.Empty && active.lastSent == request;

        /// <summary>
        /// DestroyImmediate runs the old panel's OnDestroy now, unsubscribing it and clearing
        /// active, before OpenPost stores its replacement.
        /// </summary>
        internal static void Close()
        {
            if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        }

        internal static void OpenPost(FishingPost post)
        {
            // Does nothing on a headless instance or when Jotunn has no front GUI canvas to draw
            // on.
            if (!post || Jotunn.Managers.GUIManager.IsHeadless()
                || !Jotunn.Managers.GUIManager.CustomGUIFront) return;
            FishingSelection.Cancel();
            Close();
            GameObject root = HaulerUI.Root("Fenvelor fishing post", 700f, Height);
            active = root.AddComponent<FishingPanel>();
            active.post = post;
            // Paired with HaulerInput.Refresh in OnDestroy.
            HaulerInput.Capture();
            // Subscribed before BuildPost so that, if building throws, the DestroyImmediate below
            // runs OnDestroy and removes the handler again.
            if (FishingNetwork.Instance) FishingNetwork.Instance.Completed += active.Completed;
            try { active.BuildPost(); }
            catch { UnityEngine.Object.DestroyImmediate(root); throw; }
        }

        private static Text LeftLabel(Transform parent, string text, float left, float y,
            float width, float height = 30f, int size = 16)
        {
            // HaulerUI.Label centres its pivot on x, so a left-aligned label has to start from
            // half its width to the right.
            return HaulerUI.Label(parent, text, left + width / 2f, y, width, height, size);
        }

        /// <summary>
        /// Every widget is created before Load, because setting the radius text fires DraftChanged,
        /// which needs status and apply. ShowPage(0) then hides the Storage page, and RefreshPost
        /// fills every label at once instead of after the first half-second tick.
        /// </summary>
        private void BuildPost()
        {
            ZDO z = post.View.GetZDO();
            PostWorkButton.Add(transform, post.View, WorkY);
            counts = LeftLabel(transform, "", Left, CountsY, 614f,
                28f, 15);
            counts.resizeTextForBestFit = true;
            counts.resizeTextMinSize = 11;
            counts.resizeTextMaxSize = 15;
            tabs = HaulerUI.Tabs(transform, new[] { "Fishing", "Storage" }, TabY, pages,
                ShowPage);

            Transform fishing = pages[0].transform;
            // The tip and the input are both placed after the label's measured width.
            float radiusEnd = After(LeftLabel(fishing, "Radius (m)", FishingLeft, RadiusY, 130f, 36f, 18),
                FishingLeft, 86f);
            InfoTip.Add(fishing, new Vector2(radiusEnd, RadiusY + 5f),
                RadiusTip, 380f, 76f, true, InfoSize);
            // The input goes past the label end, the 7-unit gap and the tip icon; the final 56 is
            // half the input's 112 width.
            radiusInput = HaulerUI.Input(fishing, "", radiusEnd + 7f + InfoSize + 56f,
                RadiusY, 112f, true);
            // Three digits are enough for the largest radius, 100.
            radiusInput.characterLimit = 3;
            radiusInput.onValueChanged.AddListener(_ => DraftChanged());

            Text waterHead = LeftLabel(fishing, "Water in range suits", FishingLeft, WaterY, 220f, 30f, 18);
            InfoTip.Add(fishing, new Vector2(After(waterHead, FishingLeft, 170f), WaterY + 5f),
                WaterTip, 380f, 76f, true, InfoSize);
            waterText = LeftLabel(fishing, "", FishingLeft, WaterTextY, 520f, 80f, 15);
            waterText.alignment = TextAnchor.UpperLeft;
            waterText.horizontalOverflow = HorizontalWrapMode.Wrap;
            Text baitHead = LeftLabel(fishing, "Bait in chests", FishingLeft, BaitY, 180f, 30f, 18);
            InfoTip.Add(fishing, new Vector2(After(baitHead, FishingLeft, 120f), BaitY + 5f),
                BaitTip, 380f, 60f, true, InfoSize);
            baitText = LeftLabel(fishing, "", FishingLeft, BaitTextY, 520f, 40f, 15);
            baitText.alignment = TextAnchor.UpperLeft;
            baitText.horizontalOverflow = HorizontalWrapMode.Wrap;

            Transform storage = pages[1].transform;
            // One row per chest slot, six in all; rows step down 46 units from y 49, so row 5 sits
            // at 49 − 230 = −181.
            for (int i = 0; i < 6; i++)
            {
                // A copy of i, because the lambdas would otherwise all capture the shared loop
                // variable.
                int index = i;
                float y = RowTop - i * RowPitch;
                storageLabels[i] = LeftLabel(storage, "", Left, y,
                    352f, RowHeight);
                assign[i] = HaulerUI.Button(storage, "Assign", 106f, y, 106f, () => Assign(index), 32f);
                filter[i] = HaulerUI.Button(storage, "Filter", 200f, y, 72f, () => Filter(index), 32f);
                unassign[i] = Cross(storage, 285f, y, () => Send(FishingNetwork.Action.Remove, index));
            }
            status = LeftLabel(transform, "", Left, StatusY,
                614f, 40f, 16);
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;
            apply = HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
            close = HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);

            Load(z);
            ShowPage(0);
            RefreshPost();
        }

        /// <summary>
        /// Gives the x just past a left-aligned label: for preferredWidth 80 from left −250 it
        /// returns −250 + 80 + 9 = −161.
        /// </summary>
        private static float After(Text label, float left, float fallback)
        {
            // A canvas reports a tiny width before it has laid the text out.
            float width = label.preferredWidth;
            if (width < 10f) width = fallback;
            return left + width + 2f + 7f;
        }

        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            Button button = HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
            button.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            return button;
        }

        /// <summary>
        /// While the Storage page shows, Save and the status are hidden and Close moves from x 80
        /// to the centre.
        /// </summary>
        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            // The save applies to the settings panel only; Storage gets the whole width.
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        /// <summary>
        /// With no duration the message stays until something replaces it.
        /// </summary>
        private void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
        }

        /// <summary>
        /// Rounded from the clamped stored radius, so it is always 10–100; for example, 47.6
        /// becomes 48.
        /// </summary>
        private static int SavedRadius(ZDO z) =>
            Mathf.RoundToInt(FishingPost.Radius(z));

        /// <summary>
        /// Setting the text fires onValueChanged only when the text actually changes, so
        /// DraftChanged is also called directly.
        /// </summary>
        private void Load(ZDO z)
        {
            baselineRadius = SavedRadius(z);
            baselineRevision = FishingPost.SettingsRevision(z);
            radiusInput.text = baselineRadius.ToString();
            DraftChanged();
        }

        /// <summary>
        /// Returns the typed radius or −1 for anything that is not a whole number in range: " 42 "
        /// gives 42, while "5", "101" and "abc" give −1. Callers test for &gt; 0.
        /// </summary>
        private int DraftRadius()
        {
            return int.TryParse(radiusInput.text.Trim(), out int radius)
                && radius >= FishingPost.MinRadius && radius <= FishingPost.MaxRadius ? radius : -1;
        }

        private bool Edited() => DraftRadius() > 0 && DraftRadius() != baselineRadius;

        /// <summary>
        /// Save is enabled only when no save is in flight and the draft is a valid new value. When
        /// the draft becomes valid, the status is cleared only if it still shows the earlier range
        /// message, so a server reply is not wiped by typing.
        /// </summary>
        private void DraftChanged()
        {
            if (!status) return;
            apply.interactable = pending == Guid.Empty && Edited();
            string problem = DraftRadius() > 0 ? ""
                : $"Radius: {FishingPost.MinRadius:0}–{FishingPost.MaxRadius:0} m.";
            if (problem.Length > 0) SetStatus(problem);
            else if (status.text == validation) SetStatus("");
            validation = problem;
        }

        private void Apply()
        {
            int radius = DraftRadius();
            // Silently ignores a click while a save is pending, when the draft is invalid or
            // unchanged, or when the shrine view or network is gone.
            if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post.View
                || !post.View.IsValid() || !FishingNetwork.Instance)
                return;
            ZDO z = post.View.GetZDO();
            var command = new FishingNetwork.Command
            {
                Request = Guid.NewGuid(),
                Action = FishingNetwork.Action.Radius,
                Subject = z.m_uid,
                Revision = FishingPost.SettingsRevision(z),
                Amount = radius
            };
            // Must be set before Request is called, since Completed checks replies against
            // pending.
            pending = lastSent = command.Request;
            sentAt = Time.unscaledTime;
            // Completed assumes a successful save raised the revision by one from this value.
            sentRevision = command.Revision;
            sentRadius = radius;
            // The panel outlives its own request (the new range only lands when the server has
            // checked it), so the save still goes through if the panel is closed here. Said before
            // sending: on a host the reply comes back inside Request and replaces it.
            SetStatus("Saving... You can close this window; the save still goes through.");
            // A false return means the command was not sent; clearing pending lets DraftChanged
            // enable Save again.
            if (!FishingNetwork.Instance.Request(command))
            {
                pending = Guid.Empty;
                SetStatus("No connection. Press Save changes once you're connected again.");
            }
            DraftChanged();
        }

        /// <summary>
        /// Handles FishingNetwork replies. Only the reply to the pending save is used. A message
        /// starting with Saved counts as success: the sent radius and revision become the baseline
        /// and the message shows for 3 s. Any other message is left on screen until replaced.
        /// </summary>
        private void Completed(Guid request, string message)
        {
            // The server's repeat of the same result lands here too; applying it twice doubles the
            // baseline revision and the panel re-reads values the server had not confirmed yet.
            if (request != pending) return;
            pending = Guid.Empty;
            if (message.StartsWith(Saved, StringComparison.Ordinal))
            {
                baselineRadius = sentRadius;
                baselineRevision = sentRevision + 1;
                SetStatus(message, 3f);
            }
            else SetStatus(message);
            DraftChanged();
        }

        /// <summary>
        /// Runs every frame but redraws only every 0.5 s; the close checks, the 12 s save timeout
        /// and the status expiry run every frame.
        /// </summary>
        private void Update()
        {
            // Like any window in the game, this one closes with Escape.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }
            // The shrine may close between polls; then its view is gone and the panel goes with it.
            if (!post || !post.View || !post.View.IsValid()
                || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude
                    > 64f)
            {
                Destroy(gameObject);
                return;
            }
            // Without this, a lost save would leave the panel waiting forever and the player
            // unable to save again.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                pending = Guid.Empty;
                SetStatus("Not sure the save went through. Press Save changes to send it again.");
                DraftChanged();
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil) SetStatus("");
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            RefreshPost();
        }

        /// <summary>
        /// Redraws the counts, water, bait and storage rows from the shrine's ZDO.
        /// </summary>
        private void RefreshPost()
        {
            ZDO z = post.View.GetZDO();
            bool enabled = PostWork.Enabled(z);
            int capacity = FishingAttachment.WorkerSlots(z);
            // Another client's save shows as a newer revision. The panel reloads only when no save
            // of its own is pending and the draft still equals the baseline, so unsaved typing is
            // kept. For example, with baseline revision 3, the shrine at 4 and an untouched draft,
            // Load picks up the new radius.
            if (pending == Guid.Empty
                && FishingPost.SettingsRevision(z) > baselineRevision && DraftRadius() == baselineRadius)
                Load(z);
            // Living workers always count; vacant or dead records count only while their slot is
            // below the current capacity. The list is ordered by slot.
            List<FishingState> states = FishingRecord.Slots(z).Select(FishingRecord.Peek)
                .Where(s => s != null && (s.Living || s.Slot < capacity))
                .OrderBy(s => s.Slot).ToList();
            counts.text = Counts(states.Select(s => Activity(s, enabled)), states.Sum(s => s.Caught));
            var waters = FishingCatalog.Waters(z);
            string described = FishingCatalog.Describe(waters);
            // Two different empty cases: no water deep enough at all, versus water that no fish's
            // depth needs are met by.
            waterText.text = waters.Count == 0
                ? "No water deep enough. Move the shrine nearer the water or widen the radius."
                : described.Length == 0
                    ? "Nothing: the water in range is too shallow for every fish."
                    : described;
            baitText.text = BaitLine(z);
            RefreshStorage(z, FishingOutputs.Of(z));
        }

        // The bait the linked chests hold right now, by name. Read live: what the chest holds when
        // a Netcaster looks, not what it held when the box was opened.
        internal static string BaitLine(ZDO z)
        {
            FishingOutputs outputs = FishingOutputs.Of(z);
            if (outputs == null || outputs.Chests.Count == 0) return "No chest linked yet.";
            var counts = new Dictionary<string, int>();
            int missing = 0;
            foreach (FarmStorageState.Link link in outputs.Chests)
            {
                Container chest = FarmStorage.Resolve(link);
                if (!chest) { missing++; continue; }
                chest.Load();
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    if (FishingCatalog.IsBait(item))
                        counts[item.m_dropPrefab.name] =
                            (counts.TryGetValue(item.m_dropPrefab.name, out int has) ? has : 0)
                            + item.m_stack;
            }
            // The missing count only changes the wording when no bait was found at all.
            if (counts.Count == 0)
                return missing > 0 ? "None seen (a linked chest is not loaded here)."
                    : "None. Put fishing bait in a linked chest.";
            return string.Join(" · ", FishingCatalog.Baits
                .Where(b => counts.ContainsKey(b.Prefab))
                .Select(b => $"{b.Name} ×{counts[b.Prefab]}"));
        }

        /// <summary>
        /// Turns activity labels into a summary line: labels are lowercased, "Vacant" becomes
        /// "empty" and both idle forms become "idle". Labels are then grouped and ordered by the
        /// fixed list, with unknown labels last. For example, Fishing, Fishing, Vacant with 7
        /// caught gives "Netcasters: 2 fishing · 1 empty · 7 caught".
        /// </summary>
        internal static string Counts(IEnumerable<string> activities, int caught)
        {
            var activity = activities.ToList();
            if (activity.Count == 0) return "Netcasters: none yet";
            string[] order = { "fishing", "fetching bait", "going to a chest", "handing over items",
                "looking for a spot", "recovering items", "idle", "empty" };
            string counts = string.Join(" · ",
                activity.Select(a => a == "Vacant" ? "empty"
                    : a == "Idle (work off)" ? "idle"
                    : a.ToLowerInvariant())
                    .GroupBy(w => w)
                    .OrderBy(g => Array.IndexOf(order, g.Key) < 0 ? order.Length : Array.IndexOf(order, g.Key))
                    .Select(g => $"{g.Count()} {g.Key}"));
            return $"Netcasters: {counts}" + (caught > 0 ? $" · {caught} caught" : "");
        }

        /// <summary>
        /// A living worker with work switched off and no action under way reads as work-off idle
        /// whatever its phase; otherwise the phase decides. Travel is reported by the task it leads
        /// to.
        /// </summary>
        internal static string Activity(FishingState s, bool enabled)
        {
            if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
            switch (s.Phase)
            {
                case FishingState.Step.Travel:
                    return s.Current != null && s.Current.Kind == FishingState.Task.Fetch
                        ? "Fetching bait" : "Fishing";
                case FishingState.Step.Cast:
                    return "Fishing";
                case FishingState.Step.Fetch:
                    return "Fetching bait";
                case FishingState.Step.Deliver:
                    return "Going to a chest";
                case FishingState.Step.Search:
                    return "Looking for a spot";
                case FishingState.Step.Exchange:
                    return "Handing over items";
                case FishingState.Step.Recover:
                case FishingState.Step.Dropping:
                    return "Recovering items";
                case FishingState.Step.Vacant:
                case FishingState.Step.Dead:
                    return "Vacant";
                default:
                    return "Idle";
            }
        }

        /// <summary>
        /// Rows up to the number of linked chests show a chest; the rest show an empty slot. Assign
        /// works on every row while outputs exist and the network is up, reading Replace on linked
        /// rows. Filter is reset each pass and enabled only when the chest resolves. A linked row's
        /// second line is the Validate problem if there is one, else the unset hint, else the flat
        /// distance plus any filter summary, for example "37 m from shrine · …".
        /// </summary>
        private void RefreshStorage(ZDO z, FishingOutputs outputs)
        {
            bool live = outputs != null;
            int linked = live ? outputs.Chests.Count : 0;
            for (int i = 0; i < 6; i++)
            {
                bool row = i < linked;
                string name = "Chest " + (i + 1) + ": ";
                assign[i].interactable = live && FishingNetwork.Instance;
                assign[i].GetComponentInChildren<Text>(true).text = row ? "Replace" : "Assign";
                unassign[i].interactable = row && FishingNetwork.Instance;
                filter[i].interactable = false;
                if (!row) { storageLabels[i].text = name + "Empty slot"; continue; }
                FarmStorageState.Link link = outputs.Chests[i];
                string problem = FishingOutputs.Validate(z, link, out Container chest);
                HaulerFilter chestFilter = chest
                    ? WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO()) : null;
                filter[i].interactable = chest;
                storageLabels[i].text = name + HaulerUI.ChestName(link, chest) + "\n"
                    + (problem ?? (VaultHint.Unset(chest)
                        ? "No item yet: put one in to choose it"
                        : $"{FishingPost.Flat(z.GetPosition(), link.Position):0} m from shrine"
                          + (chestFilter != null ? $" · {chestFilter.Summary}" : "")));
            }
        }

        /// <summary>
        /// The ZDO is read before the window is destroyed, so chest selection runs with no window
        /// open. A row past the linked chests is passed as −1.
        /// </summary>
        private void Assign(int index)
        {
            FishingOutputs outputs = FishingOutputs.Of(post.View.GetZDO());
            ZDO z = post.View.GetZDO();
            DestroyImmediate(gameObject);
            FishingSelection.Begin(z,
                outputs != null && index < outputs.Chests.Count ? index : -1, null);
        }

        /// <summary>
        /// When the chest does not resolve, the click does nothing and the window stays open.
        /// </summary>
        private void Filter(int index)
        {
            FishingOutputs outputs = FishingOutputs.Of(post.View.GetZDO());
            Container chest = outputs != null && index < outputs.Chests.Count
                ? FarmStorage.Resolve(outputs.Chests[index]) : null;
            if (chest)
            {
                Destroy(gameObject);
                HaulerFilterPanel.Open(chest);
            }
        }

        /// <summary>
        /// Unlike Apply, this sets no request id and neither sets nor waits on pending.
        /// </summary>
        private void Send(FishingNetwork.Action action, int index = 0, int amount = int.MaxValue)
        {
            if (!post || !post.View || !post.View.IsValid() || !FishingNetwork.Instance) return;
            ZDO z = post.View.GetZDO();
            FishingNetwork.Instance.Request(new FishingNetwork.Command
            {
                Action = action, Subject = z.m_uid, Revision = FishingPost.SettingsRevision(z),
                Index = index, Amount = amount
            });
        }

        /// <summary>
        /// Undoes what OpenPost set up: the Completed handler, the active slot and the input
        /// capture.
        /// </summary>
        private void OnDestroy()
        {
            if (FishingNetwork.Instance) FishingNetwork.Instance.Completed -= Completed;
            if (active == this) active = null;
            HaulerInput.Refresh();
        }
    }
}
