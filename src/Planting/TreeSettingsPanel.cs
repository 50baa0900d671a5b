/*
 * Opens one panel per client for editing a planting post's radius and for showing and relinking
 * its storage chests. Open replaces any existing panel, builds two tabbed pages, loads the given
 * settings as the baseline, subscribes to save replies and blocks game input until OnDestroy
 * releases it. Each edit is parsed into a draft. Apply sends that draft under a request id, which
 * is kept for retries until an Accepted, Conflict or Overlap reply clears it. Update closes the
 * panel when the player moves more than 8 m away, dies or presses Escape. It also marks unanswered
 * saves as uncertain after 12 s and, every half second, refreshes the activity text, the chest
 * rows and any newer saved revision.
 */
using System;
using System.Globalization;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Planting;

internal sealed class TreeSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// At most one panel exists: Open destroys the previous one, and OnDestroy clears this field
    /// only if it still points at itself.
    /// </summary>
    private static TreeSettingsPanel active;
    private PlantingPost post;
    private FarmPost farm;
    private ZDOID postId;
    /// <summary>
    /// baseline is the last loaded settings. submitted is the draft sent under the current request,
    /// and it is resent unchanged on retry.
    /// </summary>
    private PlantingSettings baseline, submitted;
    private PlantingSettingsNetwork network;
    private InputField radius;
    private Text status, spirits, applyLabel;
    private Button apply, close;
    /// <summary>
    /// A statusUntil of 0 keeps the status message shown. sentAt drives the 12 s save timeout, and
    /// nextRefresh throttles refreshes to once every half second.
    /// </summary>
    private float statusUntil, sentAt, nextRefresh;
    /// <summary>
    /// Empty means no save is pending. Any other value locks the radius field and turns the button
    /// into Retry save.
    /// </summary>
    private Guid request = Guid.Empty;
    /// <summary>
    /// waiting is true while a reply is awaited. blocked records that this panel blocked game
    /// input, so OnDestroy only releases what it took.
    /// </summary>
    private bool waiting, blocked;
    private readonly GameObject[] pages = new GameObject[2];
    private readonly Button[] tabs = new Button[2];
    private readonly Text[] storageLabels = new Text[4];
    private readonly Button[] assign = new Button[4], unlink = new Button[4];
    private const int Rows = 4;
    private const float RowTop = -7f, RowPitch = 46f, RowHeight = 44f, RowLeft = -307f, ButtonY = -214f;

    internal static void Open(PlantingPost post, PlantingSettings settings)
    {
        if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        // DestroyImmediate runs the old panel's OnDestroy now, so it clears active and releases
        // input before the new panel claims them.
        if (active) DestroyImmediate(active.gameObject);
        GameObject root = HaulerUI.Root("Fenvelor tree settings", 700f, 520f);
        var panel = root.AddComponent<TreeSettingsPanel>();
        active = panel;
        panel.post = post;
        panel.farm = post.GetComponent<FarmPost>();
        panel.postId = post.Id;
        panel.network = PlantingSettingsNetwork.Instance;
        // Build must come before Load, because Load writes the radius field and calls
        // DraftChanged, which reads the status label and Apply button.
        panel.Build();
        panel.Load(settings);
        if (panel.network) panel.network.Completed += panel.OnCompleted;
        GUIManager.BlockInput(true);
        panel.blocked = true;
    }

    /// <summary>
    /// Labels ignore raycasts so they never block clicks on the buttons beneath them, and they
    /// default to the panel root as parent.
    /// </summary>
    private Text Label(string text, float x, float y, float width, float height, int size = 18, Transform parent = null)
    {
        FarmUI ui = FarmUI.Instance;
        Text label = ui.CreateText(text, parent ? parent : transform, new Vector2(.5f, .5f),
            new Vector2(.5f, .5f), new Vector2(x, y), ui.AveriaSerif, size, Color.white, false,
            Color.black, width, height).GetComponent<Text>();
        label.alignment = TextAnchor.MiddleLeft;
        label.raycastTarget = false;
        return label;
    }

    private Button Button(string text, Transform parent, float x, float y, float width, float height, Action action)
    {
        Button button = FarmUI.Instance.CreateButton(text, parent,
            new Vector2(.5f, .5f), new Vector2(.5f, .5f),
            new Vector2(x, y), width, height).GetComponent<Button>();
        button.onClick.AddListener(() => action());
        return button;
    }

    private void ShowPage(int page)
    {
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].SetActive(i == page);
            // The open tab is tinted blue and the other tab stays white.
            tabs[i].GetComponent<Image>().color = i == page ? new Color(.58f, .76f, .9f) : Color.white;
        }
        // Save changes and the status line exist only on the Trees page, so Close moves to the
        // centre when they are hidden.
        apply.gameObject.SetActive(page == 0);
        status.gameObject.SetActive(page == 0);
        close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0f, ButtonY);
    }

    private void Build()
    {
        PostWorkButton.Add(transform, post.GetComponent<ZNetView>(), 204f);
        spirits = Label("", 0f, 145f, 620f, 78f, 15);
        string[] names = { "Trees", "Storage" };
        for (int i = 0; i < pages.Length; i++)
        {
            // The closure needs its own copy, because a for loop shares one variable and every tab
            // would otherwise open page 2.
            int page = i;
            pages[i] = new GameObject(names[i], typeof(RectTransform));
            pages[i].transform.SetParent(transform, false);
            // With a spacing of (i * 2 - 1) * 105, the Trees tab sits at x -105 and the Storage
            // tab at x 105.
            tabs[i] = Button(names[i], transform, (i * 2 - 1) * 105f, 74f, 198f, 34f, () => ShowPage(page));
        }
        Transform trees = pages[0].transform;
        Label("Radius (m)", -82f, -58f, 124f, 36f, 18, trees).alignment = TextAnchor.MiddleRight;
        radius = FarmUI.Instance.CreateInputField(trees,
            new Vector2(.5f, .5f), new Vector2(.5f, .5f),
            new Vector2(52f, -58f), InputField.ContentType.DecimalNumber, "",
            20, 112f, 36f).GetComponent<InputField>();
        radius.characterLimit = 4;
        // Every keystroke re-parses the draft; DraftChanged returns early while the status label
        // does not exist yet.
        radius.onValueChanged.AddListener(_ => DraftChanged());
        Transform storage = pages[1].transform;
        Label("Saplings come from these chests and wood goes into them, in this order.", 0f, 39f, 620f, 28f, 16, storage);
        for (int i = 0; i < Rows; i++)
        {
            int index = i;
            // The rows sit at y -7, -53, -99 and -145.
            float y = RowTop - i * RowPitch;
            storageLabels[i] = Label("", RowLeft + 190f, y, 380f, RowHeight, 16, storage);
            assign[i] = Button("Assign", storage, 160f, y, 120f, 34f, () => Assign(index));
            // The unlink listeners are attached in RefreshStorage, which clears and reattaches
            // them on each pass.
            unlink[i] = Button("✕", storage, 285f, y, 36f, 32f, () => { });
            unlink[i].GetComponentInChildren<Text>().color = HaulerPanel.Cross;
        }
        status = Label("", 0f, -173f, 620f, 40f, 16);
        apply = Button("Save changes", transform, -80f, ButtonY, 132f, 38f, Apply);
        applyLabel = apply.GetComponentInChildren<Text>();
        // Closing only destroys the panel; OnDestroy does all the cleanup.
        close = Button("Close", transform, 80f, ButtonY, 132f, 38f, () => Destroy(gameObject));
        ShowPage(0);
    }

    private void SetStatus(string message, float seconds = 0f)
    {
        status.text = message ?? "";
        // A positive duration is turned into an absolute time that Update checks; 0 keeps the
        // message until it is replaced.
        statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
    }

    private void Assign(int index)
    {
        FarmStorageState device;
        // Without the farm's storage links the button does nothing.
        if (!FarmCommandWand.Links(farm, out device)) return;
        Guid current = index < device.Chests.Count ? device.Chests[index].Chest : Guid.Empty;
        // The chest already in this slot, or Empty for a free slot, is passed on. The panel closes
        // when SelectRoute reports that selection has begun.
        if (FarmCommandWand.SelectRoute(farm, index, current, false)) Destroy(gameObject);
    }

    private void RefreshStorage()
    {
        FarmStorageState device;
        bool available = FarmCommandWand.Links(farm, out device);
        PlantingSettings area = post.ReadSettings();
        for (int i = 0; i < Rows; i++)
        {
            // The first three rows always show and can be assigned. The fourth row appears only
            // when a fourth chest is linked, and then it offers only unlink.
            bool extra = i >= 3;
            bool present = !extra || available && i < device.Chests.Count;
            storageLabels[i].gameObject.SetActive(present);
            assign[i].gameObject.SetActive(present && !extra);
            unlink[i].gameObject.SetActive(present);
            // Listeners are cleared on every pass so the half-second refresh does not stack
            // duplicate unlink actions.
            unlink[i].onClick.RemoveAllListeners();
            assign[i].interactable = available && FarmStorageNetwork.Instance;
            assign[i].GetComponentInChildren<Text>().text =
                available && i < device.Chests.Count ? "Replace" : "Assign";
            unlink[i].interactable = available && i < device.Chests.Count && FarmStorageNetwork.Instance;
            storageLabels[i].text = (i + 1) + ". Empty slot";
            if (!available || i >= device.Chests.Count) continue;
            FarmStorageState.Link link = device.Chests[i];
            string problem = FarmStorage.Validate(farm, link, out Container container);
            string name = container ? Localization.instance.Localize(container.GetHoverName()) : "Missing or too far away";
            // Being outside the area takes priority over access denied, which applies only when
            // the chest was found. Otherwise a chest 12.34 m away reads 12.3 m from shrine.
            string state = area != null && !FarmStorage.Inside(post.transform.position, link.Position, area.Radius)
                ? "Outside the area - enlarge it or link another"
                : problem != null && container ? "Access denied - check permissions"
                : (Vector3.Distance(post.transform.position, link.Position)).ToString("0.0") + " m from shrine";
            storageLabels[i].text = (i + 1) + ". " + name + "\n" + state;
            // link is declared inside the loop, so each row's listener removes its own chest.
            unlink[i].onClick.AddListener(() => FarmStorageNetwork.Instance.Remove(farm, link.Chest, false, true));
        }
    }

    private void Load(PlantingSettings settings)
    {
        // Loading always drops any pending request, so later replies to it are ignored by
        // OnCompleted.
        baseline = settings;
        request = Guid.Empty;
        submitted = null;
        waiting = false;
        // The round-trip format with the invariant culture writes text that parses back to the
        // same radius whatever the player's locale.
        radius.text = settings.Radius.ToString("R", CultureInfo.InvariantCulture);
        SetControls();
        DraftChanged();
    }

    private bool TryDraft(out PlantingSettings draft)
    {
        draft = null;
        // The inner radius field is always parsed as 0, and the draft keeps the baseline's
        // revision and its food and seed parts.
        if (baseline == null || !PlantingSettings.TryParse(baseline.Revision, radius.text,
                "0", out PlantingSettings parsed)) return false;
        draft = new PlantingSettings(baseline.Revision, parsed.Radius, 0f,
            baseline.FoodParts, baseline.SeedParts);
        return draft.IsValid();
    }

    private void DraftChanged()
    {
        // No draft is evaluated while a save is pending, because the field is locked and submitted
        // is frozen.
        if (!status || request != Guid.Empty || baseline == null) return;
        bool valid = TryDraft(out PlantingSettings draft);
        if (valid) PlantingBoundary.Preview(post, draft.Radius, draft.InnerRadius);
        // Save changes is enabled only when the draft is valid and actually differs from the
        // baseline.
        apply.interactable = valid && !draft.SameValues(baseline);
        SetStatus(valid ? "" : "Radius: 5-40 m.");
    }

    private void Apply()
    {
        if (waiting || !network) return;
        if (request == Guid.Empty)
        {
            // The first press freezes the draft into submitted under a new id; later retries skip
            // this and resend the same id and settings.
            if (!TryDraft(out submitted) || submitted.SameValues(baseline)) { submitted = null; return; }
            request = Guid.NewGuid();
        }
        waiting = true;
        sentAt = Time.unscaledTime;
        SetControls();
        SetStatus("Saving... You can close this window; the save still goes through.");
        // A failed send immediately unlocks the button so the player can retry once connected.
        if (!network.Submit(postId, request, submitted))
        {
            waiting = false;
            SetControls();
            SetStatus("No connection. Press Retry save once you're connected again.");
        }
    }

    private void OnCompleted(Guid id, ZDOID target, PlantingSettingsNetwork.Outcome outcome, PlantingSettings settings)
    {
        // Replies to other requests or other posts are ignored, including replies to a request
        // that Load has since cleared.
        if (id != request || target != postId) return;
        waiting = false;
        if (outcome == PlantingSettingsNetwork.Outcome.Accepted)
        {
            Load(settings);
            SetStatus("Changes saved.", 3f);
        }
        else if (outcome == PlantingSettingsNetwork.Outcome.Conflict)
            ShowLatest(settings, "Someone else changed these settings; showing the latest. Make your change again and press Save changes.");
        else
        {
            // Overlap clears the request so the player can change the radius. Denied and other
            // failures keep it, so the button offers Retry save.
            if (outcome == PlantingSettingsNetwork.Outcome.Overlap && post)
            {
                request = Guid.Empty;
                submitted = null;
            }
            SetControls();
            SetStatus(outcome == PlantingSettingsNetwork.Outcome.Denied ? "Can't save: stand within 6 m of the shrine, outside any ward that blocks you."
                : outcome == PlantingSettingsNetwork.Outcome.Overlap && post
                ? PostSpacing.Refused(post.GetComponent<ZNetView>().GetZDO(), settings.Radius)
                : "Can't save right now. Press Retry save to try again.");
        }
    }

    private void ShowLatest(PlantingSettings reply, string message, float seconds = 0f)
    {
        // Loads the newest of the post's stored settings and the reply, never older than the
        // baseline. With baseline 4, stored 5 and reply 6, revision 6 is loaded.
        PlantingSettings current = post ? post.ReadSettings() : null;
        if (current == null || reply != null && reply.Revision > current.Revision) current = reply;
        if (current == null || current.Revision < baseline.Revision) current = baseline;
        Load(current);
        SetStatus(message, seconds);
    }

    private void FollowSaved()
    {
        // Newer saved settings are only followed when no save is pending and the field still
        // matches the baseline, so unsaved edits are never overwritten.
        PlantingSettings current = request == Guid.Empty ? post.ReadSettings() : null;
        if (current == null || current.Revision <= baseline.Revision || !TryDraft(out PlantingSettings change)
            || !change.SameValues(baseline)) return;
        ShowLatest(current, "Showing the latest saved settings.", 4f);
    }

    private void SetControls()
    {
        // The radius is locked while a request exists, which keeps retries consistent with
        // submitted.
        radius.interactable = request == Guid.Empty;
        applyLabel.text = request == Guid.Empty ? "Save changes" : "Retry save";
        apply.interactable = !waiting && (request != Guid.Empty || TryDraft(out PlantingSettings draft) && !draft.SameValues(baseline));
    }

    private void Update()
    {
        // 64 is 8 m squared, so stepping more than 8 m from the shrine closes the panel.
        if (!post || !ZNet.instance || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
            (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64f
            || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
        // After 12 s without a reply, only waiting is cleared. The request stays, so Retry save
        // resends the same id.
        if (waiting && Time.unscaledTime - sentAt > 12f)
        {
            waiting = false;
            SetControls();
            SetStatus("Not sure the save went through. Press Retry save to send it again.");
        }
        if (statusUntil > 0f && Time.unscaledTime >= statusUntil) { statusUntil = 0f; status.text = ""; }
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.5f;
        FollowSaved();
        spirits.text = PlantTwins.Activity(post.GetComponent<ZNetView>().GetZDO());
        RefreshStorage();
    }

    /// <summary>
    /// Closes the open panel only when it shows the given post.
    /// </summary>
    internal static void Close(PlantingPost target)
    {
        if (active && active.post == target) Destroy(active.gameObject);
    }

    private void OnDestroy()
    {
        if (network) network.Completed -= OnCompleted;
        if (blocked) GUIManager.BlockInput(false);
        // The boundary preview lingers after closing unless the farm is selected with the command
        // wand.
        if (!FarmCommandWand.IsSelected(farm)) PlantingBoundary.Linger(post);
        if (active == this) active = null;
    }
}
