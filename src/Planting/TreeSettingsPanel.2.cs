/*
 * Shows one settings window for a planting post, with one page for editing its radius and another
 * for the chests it draws from and fills. Opening builds the widgets, loads the current settings
 * as the baseline and subscribes to save results. Each edit re-validates the draft and previews
 * the boundary. Saving sends the draft with a request key that is kept for retries until a reply
 * for that key and post arrives; the reply then reloads the baseline or reports the refusal. Every
 * half second Update checks for newer saved settings, refreshes the activity text and rebuilds the
 * storage rows, and OnDestroy releases the subscription and input block taken in Open.
 */
using System;
using System.Linq;
using BepInEx;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Fenvelor.Planting
{
    internal sealed class TreeSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// At most one panel exists: Open destroys the previous one, and OnDestroy clears this
        /// field only if it still points at itself.
        /// </summary>
        static TreeSettingsPanel active;
        PlantingPost post;
        FarmPost farm;
        ZDOID postId;
        /// <summary>
        /// baseline holds the last loaded settings that edits are compared against; submitted holds
        /// the draft being sent and is resent unchanged on retries.
        /// </summary>
        PlantingSettings baseline, submitted;
        PlantingSettingsNetwork network;
        InputField radius;
        Text status, spirits, applyLabel;
        Button apply, close;
        readonly GameObject[] pages = new GameObject[2];
        readonly Button[] tabs = new Button[2];
        readonly Text[] storageLabels = new Text[Rows];
        readonly Button[] assign = new Button[Rows];
        readonly Button[] unlink = new Button[Rows];
        /// <summary>
        /// statusUntil is zero when the status text does not expire; nextRefresh limits Update's
        /// slower work to once every 0.5 s.
        /// </summary>
        float statusUntil, nextRefresh;
        /// <summary>
        /// Guid.Empty means no save is outstanding. Any other value is the key of a pending save,
        /// kept across retries and cleared only by Load or an Overlap reply.
        /// </summary>
        Guid request;
        float sentAt;
        /// <summary>
        /// waiting is true from a send until its reply or the 12 s timeout; blocked records that
        /// Open blocked input, so OnDestroy releases only what was taken.
        /// </summary>
        bool waiting, blocked;
        const int Rows = 4;
        /// <summary>
        /// Storage row i sits at y = RowTop - i * RowPitch, so the four rows land at -7, -53, -99
        /// and -145.
        /// </summary>
        const float RowTop = -7f, RowPitch = 46f, RowHeight = 44f, RowLeft = -307f, ButtonY = -214f;

        internal static void Open(PlantingPost post, PlantingSettings settings)
        {
            // Does nothing when there is no visible UI, for example on a headless server.
            if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            if (active) DestroyImmediate(active.gameObject);
            var open = HaulerUI.Root("Fenvelor tree settings", 700f, 520f).AddComponent<TreeSettingsPanel>();
            active = open;
            open.post = post;
            open.farm = post.GetComponent<FarmPost>();
            open.postId = post.Id;
            open.network = PlantingSettingsNetwork.Instance;
            open.Build();
            open.Load(settings);
            // If the network instance is absent, no save result is ever received and Apply returns
            // early.
            if (open.network) open.network.Completed += open.OnCompleted;
            GUIManager.BlockInput(true);
            open.blocked = true;
        }

        Text Label(string text, float x, float y, float width, float height, int size = 18, Transform parent = null)
        {
            var farm = FarmUI.Instance;
            var label = farm.CreateText(text, parent ? parent : transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(x, y), farm.AveriaSerif, size, Color.white, false, Color.black, width, height, false)
                .GetComponent<Text>();
            label.alignment = TextAnchor.MiddleLeft;
            // Labels ignore raycasts so they never swallow clicks meant for buttons beneath them.
            label.raycastTarget = false;
            return label;
        }

        Button Button(string text, Transform parent, float x, float y, float width, float height,
            Action action)
        {
            var button = FarmUI.Instance.CreateButton(text, parent, new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(x, y), width, height).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }

        void ShowPage(int page)
        {
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].SetActive(i == page);
                tabs[i].GetComponent<Image>().color = i == page ? new Color(.58f, .76f, .9f) : Color.white;
            }
            // Save and status belong to the radius page; on the storage page Close moves from x 80
            // to the centre.
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        void Build()
        {
            PostWorkButton.Add(transform, post.GetComponent<ZNetView>(), 204f);
            spirits = Label("", 0f, 145f, 620f, 78f, 15);
            var names = new[] { "Trees", "Storage" };
            for (int i = 0; i < pages.Length; i++)
            {
                int page = i;
                pages[i] = new GameObject(names[i], typeof(RectTransform));
                pages[i].transform.SetParent(transform, false);
                // page is copied on each iteration so every tab's lambda keeps its own index; the
                // tabs sit at x -105 and 105.
                tabs[i] = Button(names[i], transform, (i * 2 - 1) * 105, 74f, 198f, 34f, () => ShowPage(page));
            }

            var treesPage = pages[0].transform;
            Label("Radius (m)", -82f, -58f, 124f, 36f, 18, treesPage).alignment = TextAnchor.MiddleRight;
            radius = FarmUI.Instance.CreateInputField(treesPage, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(52f, -58f), InputField.ContentType.DecimalNumber, "", 20, 112f, 36f).GetComponent<InputField>();
            radius.characterLimit = 4;
            // Every keystroke re-validates and re-previews the draft but never saves it.
            radius.onValueChanged.AddListener(_ => DraftChanged());

            var storagePage = pages[1].transform;
            Label("Saplings come from these chests and wood goes into them, in this order.", 0f, 39f, 620f, 28f,
                16, storagePage);
            for (int i = 0; i < Rows; i++)
            {
                int index = i;
                float y = RowTop - i * RowPitch;
                storageLabels[i] = Label("", -117f, y, 380f, RowHeight, 16, storagePage);
                assign[i] = Button("Assign", storagePage, 160f, y, 120f, 34f, () => Assign(index));
                // The unlink action is attached in RefreshStorage, which replaces the listener on
                // every refresh to match the current link.
                unlink[i] = Button("✕", storagePage, 285f, y, 36f, 32f, () => { });
                unlink[i].GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            }
            status = Label("", 0f, -173f, 620f, 40f, 16);

            apply = Button("Save changes", transform, -80f, ButtonY, 132f, 38f, Apply);
            applyLabel = apply.GetComponentInChildren<Text>();
            close = Button("Close", transform, 80f, ButtonY, 132f, 38f, () => Destroy(gameObject));
            ShowPage(0);
        }

        void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            // A positive duration sets an expiry that Update enforces; zero keeps the message
            // until it is replaced.
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
        }

        void Assign(int index)
        {
            if (!FarmCommandWand.Links(farm, out var links)) return;
            // Passes the chest already in that slot so it can be replaced, or Guid.Empty for an
            // empty slot. The panel closes once selection starts.
            var selected = index < links.Chests.Count ? links.Chests[index].Chest : Guid.Empty;
            if (FarmCommandWand.SelectRoute(farm, index, selected, false)) Destroy(gameObject);
        }

        void RefreshStorage()
        {
            var linked = FarmCommandWand.Links(farm, out var links);
            var settings = post.ReadSettings();
            for (int i = 0; i < Rows; i++)
            {
                // The first three rows are always shown. The last row is shown only when a fourth
                // chest is linked, and it never offers Assign. With two links, rows 1-2 show
                // chests, row 3 shows Empty slot with Assign, and row 4 is hidden.
                var optional = i == Rows - 1;
                var present = !optional || linked && i < links.Chests.Count;
                storageLabels[i].gameObject.SetActive(present);
                assign[i].gameObject.SetActive(present && !optional);
                unlink[i].gameObject.SetActive(present);
                // Listeners are cleared on every pass so a row never unlinks a chest that has
                // since moved to another slot.
                unlink[i].onClick.RemoveAllListeners();
                assign[i].interactable = linked && FarmStorageNetwork.Instance;
                assign[i].GetComponentInChildren<Text>(true).text = linked && i < links.Chests.Count ? "Replace" : "Assign";
                unlink[i].interactable = linked && i < links.Chests.Count && FarmStorageNetwork.Instance;
                storageLabels[i].text = $"{i + 1}. Empty slot";
                if (!linked || i >= links.Chests.Count) continue;
                var link = links.Chests[i];
                var problem = FarmStorage.Validate(farm, link, out var container);
                var name = container ? Localization.instance.Localize(container.GetHoverName()) : "Missing or too far away";
                // Being outside the radius is reported before a validation problem, and a problem
                // counts as a permission issue only when the container was found.
                var state = settings != null && !FarmStorage.Inside(post.transform.position, link.Position,
                    settings.Radius) ? "Outside the area - enlarge it or link another" :
                    problem != null && container ? "Access denied - check permissions" :
                    $"{Vector3.Distance(post.transform.position, link.Position):0.0} m from shrine";
                storageLabels[i].text = $"{i + 1}. {name}\n{state}";
                // link is a fresh local on each iteration, so each listener captures its own
                // chest.
                unlink[i].onClick.AddListener(() => FarmStorageNetwork.Instance.Remove(farm, link.Chest, false, true));
            }
        }

        void Load(PlantingSettings settings)
        {
            // Load resets all request state, so it is also how a finished save returns the panel
            // to editing.
            baseline = settings;
            request = Guid.Empty;
            submitted = null;
            waiting = false;
            // The round-trip R format with invariant culture keeps the text parseable back to the
            // same value in any locale.
            radius.text = settings.Radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            SetControls();
            DraftChanged();
        }

        bool TryDraft(out PlantingSettings draft)
        {
            draft = null;
            // Parsing uses the baseline revision. The third value is fixed at zero and the food
            // and seed parts carry over unchanged, so only the radius can differ from the
            // baseline.
            if (baseline == null || !PlantingSettings.TryParse(baseline.Revision, radius.text, "0",
                out var parsed)) return false;
            draft = new PlantingSettings(baseline.Revision, parsed.Radius, 0f, baseline.FoodParts,
                baseline.SeedParts, Guid.Empty);
            return draft.IsValid();
        }

        // Preview only; never saves.
        void DraftChanged()
        {
            // While a request is pending the draft is frozen, so no preview or status update is
            // made. The status check returns before Build has created the label.
            if (!status || request != Guid.Empty || baseline == null) return;
            bool valid = TryDraft(out var draft);
            if (valid) PlantingBoundary.Preview(post, draft.Radius, draft.InnerRadius);
            // Saving is offered only for a valid draft that differs from the baseline.
            apply.interactable = valid && !draft.SameValues(baseline);
            SetStatus(valid ? "" : "Radius: 5-40 m.");
        }

        void Apply()
        {
            if (waiting || !network) return;
            // A fresh key is made only for a new draft. A retry resends the same key and the same
            // submitted values, so the server can recognise a repeat.
            if (request == Guid.Empty)
            {
                if (!TryDraft(out submitted) || submitted.SameValues(baseline)) { submitted = null; return; }
                request = Guid.NewGuid();
            }
            waiting = true;
            sentAt = Time.unscaledTime;
            SetControls();
            SetStatus("Saving... You can close this window; the save still goes through.");
            // If the send itself fails, the key is kept and the button becomes Retry save for the
            // same request.
            if (!network.Submit(postId, request, submitted))
            {
                waiting = false;
                SetControls();
                SetStatus("No connection. Press Retry save once you're connected again.");
            }
        }

        void OnCompleted(Guid id, ZDOID target, PlantingSettingsNetwork.Outcome outcome,
            PlantingSettings settings)
        {
            // Replies for older keys or for other posts are ignored.
            if (id != request || target != postId) return;
            waiting = false;
            if (outcome == PlantingSettingsNetwork.Outcome.Saved)
            {
                // Load takes the saved settings as the new baseline and clears the key.
                Load(settings);
                SetStatus("Changes saved.", 3f);
            }
            else if (outcome == PlantingSettingsNetwork.Outcome.Conflict)
                ShowLatest(settings, "Someone else changed these settings; showing the latest. " +
                    "Make your change again and press Save changes.");
            else
            {
                if (outcome == PlantingSettingsNetwork.Outcome.Overlap && post)
                {
                    // The server refused this exact request before saving.  Force creation of a
                    // fresh idempotency key if the player has to retry the same draft.
                    request = Guid.Empty;
                    submitted = null;
                }
                SetControls();
                SetStatus(outcome == PlantingSettingsNetwork.Outcome.Denied ?
                    "Can't save: stand within 6 m of the shrine, outside any ward that blocks you." :
                    outcome == PlantingSettingsNetwork.Outcome.Overlap && post ?
                    PostSpacing.Refused(post.GetComponent<ZNetView>().GetZDO(), settings.Radius) :
                    "Can't save right now. Press Retry save to try again.");
            }
        }

        void ShowLatest(PlantingSettings reply, string message, float seconds = 0f)
        {
            var current = post ? post.ReadSettings() : null;
            // The reply is authoritative for its own revision even when the local read
            // has not caught up yet.
            if (current == null || (reply != null && reply.Revision > current.Revision)) current = reply;
            // Never falls back below the baseline. With baseline revision 4, a local read at 5 and
            // a reply at 6, revision 6 is loaded; with both missing, the baseline is reloaded.
            if (current == null || current.Revision < baseline.Revision) current = baseline;
            Load(current);
            SetStatus(message, seconds);
        }

        void FollowSaved()
        {
            // Runs only with nothing pending. It adopts a newer saved revision only when the draft
            // still equals the baseline, so unsaved edits are never overwritten.
            var settings = request == Guid.Empty ? post.ReadSettings() : null;
            if (settings == null || settings.Revision <= baseline.Revision || !TryDraft(out var draft)
                || !draft.SameValues(baseline)) return;
            ShowLatest(settings, "Showing the latest saved settings.", 4f);
        }

        void SetControls()
        {
            // The radius is locked while a key is pending so that a retry resends exactly what was
            // first submitted.
            radius.interactable = request == Guid.Empty;
            applyLabel.text = request == Guid.Empty ? "Save changes" : "Retry save";
            // For a pending key, retry stays available whenever no send is in flight.
            apply.interactable = !waiting && (request != Guid.Empty || (TryDraft(out var draft)
                && !draft.SameValues(baseline)));
        }

        void Update()
        {
            // 64 is a squared distance, so the panel closes once the player is more than 8 m from
            // the post.
            if (!post || !ZNet.instance || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64f
                || Input.GetKeyDown(KeyCode.Escape))
            { Destroy(gameObject); return; }
            // After 12 s without a reply the outcome is unknown, so retry is enabled with the same
            // key.
            if (waiting && Time.unscaledTime - sentAt > 12f)
            {
                waiting = false;
                SetControls();
                SetStatus("Not sure the save went through. Press Retry save to send it again.");
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil) { statusUntil = 0f; status.text = ""; }
            // The remaining work runs at most twice a second.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .5f;
            FollowSaved();
            spirits.text = PlantTwins.Activity(post.GetComponent<ZNetView>().GetZDO());
            RefreshStorage();
        }

        internal static void Close(PlantingPost target)
        {
            // Closes the panel only if it belongs to the given post.
            if (active && active.post == target) Destroy(active.gameObject);
        }

        void OnDestroy()
        {
            if (network) network.Completed -= OnCompleted;
            if (blocked) GUIManager.BlockInput(false);
            // Hands the boundary to PlantingBoundary.Linger unless the command wand has this farm
            // selected.
            if (!FarmCommandWand.IsSelected(farm)) PlantingBoundary.Linger(post);
            if (active == this) active = null;
        }
    }
}
