/*
 * Shows a modal two-tab window for one planting post. The Crops tab edits the work radius and
 * lists planted crop counts, and the Storage tab lists the starter chest and destination chests
 * with buttons to assign or unlink them. Open builds the controls, loads the given settings,
 * subscribes to the network's Completed event and blocks game input. Radius edits pass through
 * TryDraft and DraftChanged; Apply sends a draft under a request id, and OnCompleted reloads or
 * reports depending on the outcome. Update closes the window when conditions fail and refreshes
 * storage, activity and counts on timers, and OnDestroy undoes the subscription and the input
 * block.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenvelor.Planting
{
    internal sealed class CropSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// The single open panel. Open destroys it before creating another, and OnDestroy clears it
        /// only while it still refers to that instance.
        /// </summary>
        private static CropSettingsPanel active;

        private PlantingPost post;
        private FarmPost farm;
        private ZDOID postId;
        /// <summary>
        /// Settings last loaded. Drafts take its revision and part values, and Save is enabled only
        /// when a draft differs from it.
        /// </summary>
        private PlantingSettings baseline;
        /// <summary>
        /// Draft sent with the current request, kept so that Retry save resends exactly the same
        /// values.
        /// </summary>
        private PlantingSettings submitted;
        private PlantingSettingsNetwork network;
        private InputField radius;
        private Text status;
        private Text spirits;
        private Text plantedLeft;
        private Text plantedRight;
        private Text starterName;
        private Text applyLabel;
        private RectTransform starterTip;
        private readonly GameObject[] pages = new GameObject[2];
        private readonly Button[] tabs = new Button[2];
        /// <summary>
        /// Index 0 is the starter row and indexes 1 to Destinations are destination rows, so each
        /// of these arrays has Rows entries.
        /// </summary>
        private readonly Text[] storageLabels = new Text[Destinations + 1];
        private readonly Button[] assign = new Button[Destinations + 1];
        private readonly Button[] unlink = new Button[Destinations + 1];
        /// <summary>
        /// Rows is 5. RefreshStorage treats row 4 as spare: it is shown only when a chest is
        /// already linked at that index, and it never gets an Assign button.
        /// </summary>
        private const int Destinations = 4, Rows = Destinations + 1;
        private const string StarterTip = "Seeds and other planting inputs go here; surplus seeds come back to it.\nThe harvest goes to the destination chests, filled in order.";
        /// <summary>
        /// Up to seven crop lines are shown in one centred column, and longer lists are split into
        /// two columns.
        /// </summary>
        private const int OneColumn = 7;
        private const float InfoSize = 14f;
        private Button apply;
        private Button close;
        /// <summary>
        /// Unscaled time at which Update clears the status text; 0 keeps the message until it is
        /// replaced.
        /// </summary>
        private float statusUntil;
        /// <summary>
        /// Id of a save in flight or awaiting retry. Guid.Empty means nothing is pending, and only
        /// then is the radius field editable.
        /// </summary>
        private Guid request;
        private float sentAt;
        private float nextRefresh;
        private float nextCount;
        /// <summary>
        /// True from a send until a matching reply or the 12-second timeout in Update, and Apply
        /// ignores presses while it is set.
        /// </summary>
        private bool waiting;
        /// <summary>
        /// Records that this panel called BlockInput(true), so that OnDestroy releases the block
        /// only in that case.
        /// </summary>
        private bool blocked;

        /// <summary>
        /// Returns without a window on a headless instance or when there is no custom GUI front.
        /// Build must run before Load, because Load writes into the radius field and status label
        /// that Build creates.
        /// </summary>
        internal static void Open(PlantingPost post, PlantingSettings settings)
        {
            if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront)
            {
                return;
            }

            // The old panel is destroyed at once, so its OnDestroy, which unblocks input and
            // clears active, runs before this panel blocks input and becomes active.
            if (active)
            {
                DestroyImmediate(active.gameObject);
            }

            var panel = HaulerUI.Root("Fenvelor crop settings", 700f, 520f).AddComponent<CropSettingsPanel>();
            active = panel;
            panel.post = post;
            panel.farm = post.GetComponent<FarmPost>();
            panel.postId = post.Id;
            panel.network = PlantingSettingsNetwork.Instance;
            panel.Build();
            panel.Load(settings);
            // Without a network instance no event is hooked, and Apply returns without sending.
            if (panel.network)
            {
                panel.network.Completed += panel.OnCompleted;
            }
            GUIManager.BlockInput(true);
            panel.blocked = true;
        }

        private const float ListY = -83f;
        private const float ListHeight = 136f;
        private const float RowTop = 23f;
        private const float RowPitch = 46f;
        private const float RowHeight = 44f;
        private const float RowLeft = -307f;
        private const float ButtonY = -214f;

        private Text Label(string text, float x, float y, float width, float height, int size = 18, Transform parent = null)
        {
            var ui = FarmUI.Instance;
            var label = ui.CreateText(text, parent ? parent : transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y),
                ui.AveriaSerif, size, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            label.alignment = TextAnchor.MiddleLeft;
            // The label ignores raycasts, so it never catches pointer clicks aimed at buttons laid
            // out under it.
            label.raycastTarget = false;
            return label;
        }

        private Button Button(string text, Transform parent, float x, float y, float width, float height, Action action)
        {
            var button = FarmUI.Instance.CreateButton(text, parent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), width, height).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Highlights the chosen tab and shows only its page. Save and the status line exist only
        /// on Crops, so on Storage the Close button moves from x=80 to the centre.
        /// </summary>
        private void ShowPage(int page)
        {
            for (var i = 0; i < pages.Length; i++)
            {
                pages[i].SetActive(i == page);
                tabs[i].GetComponent<Image>().color = i == page ? new Color(.58f, .76f, .9f) : Color.white;
            }
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        private void Build()
        {
            // Places a work button on the panel for this post. The spirits label above the tabs is
            // filled by Update.
            PostWorkButton.Add(transform, post.GetComponent<ZNetView>(), 204f);
            spirits = Label("", 0f, 145f, 620f, 78f, 15);
            var tabNames = new[] { "Crops", "Storage" };
            for (var i = 0; i < pages.Length; i++)
            {
                // A per-iteration copy makes each tab's closure keep its own index instead of the
                // shared loop variable, which ends at 2. The tab x is (i*2-1)*105, giving -105 for
                // Crops and 105 for Storage.
                var page = i;
                pages[i] = new GameObject(tabNames[i], typeof(RectTransform));
                pages[i].transform.SetParent(transform, false);
                tabs[i] = Button(tabNames[i], transform, (i * 2 - 1) * 105, 74f, 198f, 34f, () => ShowPage(page));
            }

            var crops = pages[0].transform;
            Label("Radius (m)", -82f, 35f, 124f, 36f, 18, crops).alignment = TextAnchor.MiddleRight;
            radius = FarmUI.Instance.CreateInputField(crops, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(52f, 35f), InputField.ContentType.DecimalNumber, "", 20, 112f, 36f).GetComponent<InputField>();
            // Four characters are enough for the 5-40 m range with one decimal, such as 12.5.
            radius.characterLimit = 4;
            radius.onValueChanged.AddListener(_ => DraftChanged());
            Label("Planted crops", 0f, 0f, 620f, 30f, 19, crops).alignment = TextAnchor.MiddleCenter;
            plantedLeft = Label("", 0f, ListY, 620f, ListHeight, 16, crops);
            plantedRight = Label("", 140f, ListY, 240f, ListHeight, 16, crops);
            // A placeholder stays until Update first counts the crops, which it does only while
            // the Crops page is active.
            ShowPlanted(new[] { "Counts updating...", "" });

            var storage = pages[1].transform;
            for (var i = 0; i < Rows; i++)
            {
                var row = i;
                // Rows step down by 46 units from y=23, so row 4 sits at 23 - 4*46 = -161.
                var y = RowTop - i * RowPitch;
                storageLabels[i] = Label("", -117f, y, 380f, RowHeight, 16, storage);
                assign[i] = Button("Assign", storage, 160f, y, 120f, 34f, () => Assign(row));
                // Real unlink actions are attached in RefreshStorage, which clears and re-adds the
                // listener on every refresh.
                unlink[i] = Button("✕", storage, 285f, y, 36f, 32f, () => { });
                unlink[i].GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            }
            storageLabels[0].text = "Starter";
            var starterWidth = storageLabels[0].preferredWidth;
            // A measured width under 10 falls back to 52 units. With that fallback the icon x is
            // -307 + 52 + 9 = -246, and the starter name starts 158 units to its right.
            if (starterWidth < 10f)
            {
                starterWidth = 52f;
            }
            var starterIconX = RowLeft + starterWidth + 2f + 7f;
            starterTip = (RectTransform)InfoTip.Add(storage, new Vector2(starterIconX, RowTop + 4f), StarterTip, 380f, 96f, true, InfoSize).transform;
            starterName = Label("", starterIconX + 7f + 1f + 150f, RowTop, 300f, RowHeight, 16, storage);

            status = Label("", 0f, -173f, 620f, 40f, 16);
            apply = Button("Save changes", transform, -80f, ButtonY, 132f, 38f, Apply);
            applyLabel = apply.GetComponentInChildren<Text>();
            // Closing only destroys the object; all cleanup happens in OnDestroy.
            close = Button("Close", transform, 80f, ButtonY, 132f, 38f, () => Destroy(gameObject));
            ShowPage(0);
        }

        private void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            // With seconds = 0 the message stays until replaced; otherwise Update clears it once
            // unscaled time reaches statusUntil.
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
        }

        /// <summary>
        /// Expects a two-element array as returned by Planted. An empty second string widens the
        /// left label to 620 units and centres it; otherwise the two 240-unit columns sit at x =
        /// -140 and x = 140.
        /// </summary>
        private void ShowPlanted(string[] planted)
        {
            var oneColumn = planted[1].Length == 0;
            plantedLeft.rectTransform.anchoredPosition = new Vector2(oneColumn ? 0f : -140f, ListY);
            plantedLeft.rectTransform.sizeDelta = new Vector2(oneColumn ? 620f : 240f, ListHeight);
            plantedLeft.alignment = oneColumn ? TextAnchor.UpperCenter : TextAnchor.UpperLeft;
            plantedRight.alignment = TextAnchor.UpperLeft;
            plantedLeft.text = planted[0];
            plantedRight.text = planted[1];
        }

        /// <summary>
        /// Row 0 uses the starter role at index 0, and the other rows use destination index row -
        /// 1. The chest already linked at that index is passed so it can be replaced, or Guid.Empty
        /// for an empty slot. The panel closes only when SelectRoute returns true.
        /// </summary>
        private void Assign(int row)
        {
            var source = row == 0;
            var zdo = post.GetComponent<ZNetView>().GetZDO();
            FarmStorageState state;
            if (!PlantStorage.ReadRole(zdo, source, false, out state))
            {
                return;
            }
            var index = source ? 0 : row - 1;
            var chest = index < state.Chests.Count ? state.Chests[index].Chest : Guid.Empty;
            if (FarmCommandWand.SelectRoute(farm, index, chest, source))
            {
                Destroy(gameObject);
            }
        }

        private void RefreshStorage()
        {
            var zdo = post.GetComponent<ZNetView>().GetZDO();
            // The non-short-circuit & runs both reads, so both out values are definitely assigned
            // before the loop reads them. ready is true only if both reads succeed.
            var ready = PlantStorage.ReadRole(zdo, true, false, out var starter) & PlantStorage.ReadRole(zdo, false, false, out var dest);
            var settings = post.ReadSettings();
            for (var row = 0; row < Rows; row++)
            {
                var source = row == 0;
                var spare = row >= Destinations;
                var state = source ? starter : dest;
                var index = source ? 0 : row - 1;
                // For example, with two destination chests, rows 1 and 2 are configured, row 3
                // shows Empty slot with Assign, and spare row 4 is hidden.
                var configured = ready && index < state.Chests.Count;
                var visible = !spare || configured;
                storageLabels[row].gameObject.SetActive(visible);
                assign[row].gameObject.SetActive(visible && !spare);
                unlink[row].gameObject.SetActive(visible);
                unlink[row].onClick.RemoveAllListeners();
                // Assign needs readable storage and a storage network. Unlink additionally needs a
                // chest at that slot.
                assign[row].interactable = ready && FarmStorageNetwork.Instance;
                assign[row].GetComponentInChildren<Text>(true).text = configured ? "Replace" : "Assign";
                unlink[row].interactable = configured && FarmStorageNetwork.Instance;
                var prefix = source ? "" : "Destination " + row + ": ";
                storageLabels[row].text = source ? "Starter" : prefix + "Empty slot";
                // The starter name and info icon are reset on every pass, and a linked chest then
                // overrides them further down.
                if (source)
                {
                    starterName.text = ": Empty slot";
                    starterTip.anchoredPosition = new Vector2(starterTip.anchoredPosition.x, RowTop + 4f);
                }
                if (!configured)
                {
                    continue;
                }
                var link = state.Chests[index];
                string error = FarmStorage.Validate(farm, link, out var chest);
                var name = chest ? Localization.instance.Localize(chest.GetHoverName()) : "Missing or too far away";
                // Order of checks: outside the radius comes first, then an error from a chest that
                // was found, and otherwise the distance. When Validate fails without resolving a
                // chest, the distance is shown under the Missing or too far away name.
                var status = settings != null && !FarmStorage.Inside(post.transform.position, link.Position, settings.Radius)
                    ? "Outside the area - enlarge it or link another"
                    : error != null && chest ? "Access denied - check permissions"
                    : Vector3.Distance(post.transform.position, link.Position).ToString("0.0") + " m from shrine";
                storageLabels[row].text = (source ? "Starter" : prefix + name) + "\n" + status;
                if (source)
                {
                    starterName.text = ": " + name + "\n ";
                    // The icon moves up 9 units to line up with the two-line starter label.
                    starterTip.anchoredPosition = new Vector2(starterTip.anchoredPosition.x, RowTop + 13f);
                }
                // The closure captures this row's link and role, so unlinking removes that
                // particular chest.
                unlink[row].onClick.AddListener(() => FarmStorageNetwork.Instance.Remove(farm, link.Chest, source, false));
            }
        }

        /// <summary>
        /// Builds the two column strings for ShowPlanted. It counts targets that have an entry, are
        /// not trees and lie in the post's area, and groups them by family. Groups are ordered by
        /// count descending, then by name ordinally. Each line reads like "Wheat: 5 planted, 2
        /// ready", and the ready part appears only when some are ready.
        /// </summary>
        internal static string[] Planted(ZDO zdo)
        {
            if (zdo is null || !PlantWorld.ReadContext(zdo, out var area))
            {
                return new[] { "Counts updating...", "" };
            }
            PlantWorld.ReadTargets(area);
            var products = area.Targets.Where(t => t.Entry != null && !t.Tree && area.Owns(t.Record.GetPosition(), false))
                .GroupBy(t => t.Entry.Family)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + ": " + g.Count() + " planted" + (g.Any(t => t.Ready) ? ", " + g.Count(t => t.Ready) + " ready" : "")).ToArray();
            if (products.Length == 0)
            {
                return new[] { "No crops planted yet.", "" };
            }
            if (products.Length <= OneColumn)
            {
                return new[] { string.Join("\n", products), "" };
            }
            // The left column gets the extra line: 9 groups give split = 5, so five lines go left
            // and four go right.
            var split = (products.Length + 1) / 2;
            return new[]
            {
                string.Join("\n", products.Take(split)),
                string.Join("\n", products.Skip(split))
            };
        }

        /// <summary>
        /// Makes the given settings the new baseline and drops any pending request. The round-trip
        /// format with the invariant culture writes a radius that TryDraft parses back to the same
        /// value.
        /// </summary>
        private void Load(PlantingSettings settings)
        {
            baseline = settings;
            request = Guid.Empty;
            submitted = null;
            waiting = false;
            radius.text = settings.Radius.ToString("R", CultureInfo.InvariantCulture);
            SetControls();
            DraftChanged();
        }

        /// <summary>
        /// Parses the radius text and uses it as both radius and inner radius. Revision and part
        /// values come from the baseline, and the result counts only if IsValid accepts it.
        /// </summary>
        private bool TryDraft(out PlantingSettings draft)
        {
            draft = null;
            if (baseline == null || !PlantingSettings.TryParse(baseline.Revision, radius.text, radius.text, out var parsed))
            {
                return false;
            }
            draft = new PlantingSettings(baseline.Revision, parsed.Radius, parsed.Radius, baseline.FoodParts, baseline.SeedParts, Guid.Empty);
            return draft.IsValid();
        }

        /// <summary>
        /// Skipped while a request is pending, because the field is then locked and showing
        /// submitted values. A valid draft previews its boundary, and Save is enabled only when the
        /// draft differs from the baseline.
        /// </summary>
        private void DraftChanged()
        {
            if (!status || request != Guid.Empty || baseline == null)
            {
                return;
            }
            var valid = TryDraft(out var draft);
            if (valid)
            {
                PlantingBoundary.Preview(post, draft.Radius, draft.InnerRadius);
            }
            apply.interactable = valid && !draft.SameValues(baseline);
            SetStatus(valid ? "" : "Radius: 5-40 m.");
        }

        private void Apply()
        {
            if (waiting || !network)
            {
                return;
            }
            // The first press freezes the draft under a new id. Later presses are retries that
            // resend the same id and submitted values.
            if (request == Guid.Empty)
            {
                if (!TryDraft(out submitted) || submitted.SameValues(baseline))
                {
                    submitted = null;
                    return;
                }
                request = Guid.NewGuid();
            }
            waiting = true;
            sentAt = Time.unscaledTime;
            SetControls();
            SetStatus("Saving... You can close this window; the save still goes through.");
            // A failed send keeps the request, so the button reads Retry save and the radius stays
            // locked.
            if (!network.Submit(postId, request, submitted))
            {
                waiting = false;
                SetControls();
                SetStatus("No connection. Press Retry save once you're connected again.");
            }
        }

        /// <summary>
        /// Ignores replies for other requests or posts. Saved loads the returned settings, which
        /// clears the request. Conflict shows the newest settings. Overlap with the post still
        /// present clears the request so the radius can be edited again. Every other outcome keeps
        /// the request for Retry save.
        /// </summary>
        private void OnCompleted(Guid id, ZDOID target, PlantingSettingsNetwork.Outcome outcome, PlantingSettings settings)
        {
            if (id != request || target != postId)
            {
                return;
            }
            waiting = false;
            if (outcome == PlantingSettingsNetwork.Outcome.Saved)
            {
                Load(settings);
                SetStatus("Changes saved.", 3f);
                return;
            }
            if (outcome == PlantingSettingsNetwork.Outcome.Conflict)
            {
                ShowLatest(settings, "Someone else changed these settings; showing the latest. Make your change again and press Save changes.");
                return;
            }
            if (outcome == PlantingSettingsNetwork.Outcome.Overlap && post)
            {
                request = Guid.Empty;
                submitted = null;
            }
            SetControls();
            SetStatus(outcome == PlantingSettingsNetwork.Outcome.Denied
                ? "Can't save: stand within 6 m of the shrine, outside any ward that blocks you."
                : outcome == PlantingSettingsNetwork.Outcome.Overlap && post ? PostSpacing.Refused(post.GetComponent<ZNetView>().GetZDO(), settings.Radius)
                : "Can't save right now. Press Retry save to try again.");
        }

        /// <summary>
        /// Chooses the newest settings without going below the baseline. The post's stored settings
        /// are used first, and the reply replaces them when its revision is higher. For example,
        /// with baseline revision 3, stored revision 4 and reply revision 5, revision 5 is loaded.
        /// </summary>
        private void ShowLatest(PlantingSettings reply, string message, float seconds = 0f)
        {
            var current = post ? post.ReadSettings() : null;
            if (current == null || (reply != null && reply.Revision > current.Revision))
            {
                current = reply;
            }
            if (current == null || current.Revision < baseline.Revision)
            {
                current = baseline;
            }
            Load(current);
            SetStatus(message, seconds);
        }

        /// <summary>
        /// Follows a save made elsewhere only when no request is pending, the stored revision is
        /// newer than the baseline and the current draft still equals the baseline, so unsaved
        /// edits are never overwritten.
        /// </summary>
        private void FollowSaved()
        {
            var latest = request == Guid.Empty ? post.ReadSettings() : null;
            if (latest == null || latest.Revision <= baseline.Revision || !TryDraft(out var draft) || !draft.SameValues(baseline))
            {
                return;
            }
            ShowLatest(latest, "Showing the latest saved settings.", 4f);
        }

        private void SetControls()
        {
            radius.interactable = request == Guid.Empty;
            applyLabel.text = request == Guid.Empty ? "Save changes" : "Retry save";
            apply.interactable = !waiting && (request != Guid.Empty || (TryDraft(out var draft) && !draft.SameValues(baseline)));
        }

        private void Update()
        {
            // The distance check compares the squared distance with 64, which closes the panel
            // beyond 8 m without taking a square root.
            if (!post || !ZNet.instance || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 8f * 8f || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }
            if (waiting && Time.unscaledTime - sentAt > 12f)
            {
                waiting = false;
                SetControls();
                SetStatus("Not sure the save went through. Press Retry save to send it again.");
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil)
            {
                statusUntil = 0f;
                status.text = "";
            }
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            // Storage, activity and the followed settings refresh every 0.5 s. Crop counts refresh
            // every 2 s, and only while the Crops page is visible.
            nextRefresh = Time.unscaledTime + .5f;
            FollowSaved();
            spirits.text = PlantTwins.Activity(post.GetComponent<ZNetView>().GetZDO());
            RefreshStorage();
            if (!pages[0].activeSelf || Time.unscaledTime < nextCount)
            {
                return;
            }
            nextCount = Time.unscaledTime + 2f;
            ShowPlanted(Planted(post.GetComponent<ZNetView>().GetZDO()));
        }

        /// <summary>
        /// Closes the open panel only when it belongs to the given post.
        /// </summary>
        internal static void Close(PlantingPost target)
        {
            if (active && active.post == target)
            {
                Destroy(active.gameObject);
            }
        }

        private void OnDestroy()
        {
            if (network)
            {
                network.Completed -= OnCompleted;
            }
            if (blocked)
            {
                GUIManager.BlockInput(false);
            }
            // The boundary preview is left to linger only when no command-wand selection is active
            // for this farm.
            if (!FarmCommandWand.IsSelected(farm))
            {
                PlantingBoundary.Linger(post);
            }
            if (active == this)
            {
                active = null;
            }
        }
    }
}
