/*
 * Edits one farm shrine's settings and shows live farm state. Open builds the single active panel,
 * loads the shrine's settings into nine input fields and subscribes to the network's completion
 * event. Every edit re-validates the draft. Apply sends the draft under a request id, and
 * OnCompleted matches the reply by that id and shrine. Update polls twice a second to refresh
 * census counts, progression gates, herdwarden activity, storage links and any newer saved
 * settings. It also closes the panel when the player leaves, dies or presses Escape, and OnDestroy
 * undoes the subscription and input block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Fenvelor.Farming;

/// <summary>The farm's settings panel, opened from its shrine: the radius, each species'
/// cull thresholds, what the herdwardens are doing, and the linked storage.</summary>
internal sealed class FarmSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Input order is 0 radius, 1 boar start, 2 wolf start, 3 boar keep, 4 wolf keep, 5 lox start,
    /// 6 lox keep, 7 deer start and 8 deer keep; Load, TryDraft, KeepTotal and ClampStart all rely
    /// on this order.
    /// </summary>
    private readonly InputField[] fields = new InputField[9];
    private readonly Text[] counts = new Text[4];
    private readonly GameObject[] pages = new GameObject[2];
    private readonly Button[] tabs = new Button[2];
    private readonly Button[] assign = new Button[3];
    private readonly Text[] storageLabels = new Text[3];
    private readonly Button[] unlink = new Button[3];

    /// <summary>
    /// Indexes here match SpeciesRows, speciesRows, counts and locked: 0 boar, 1 deer, 2 wolf, 3
    /// lox.
    /// </summary>
    private static readonly string[] SpeciesPrefabs = { "Boar", "Deer", "Wolf", "Lox" };
    private static readonly string[] SpeciesRows =
        { "Boars", "Deer", "Wolves", "Lox (limit 15)" };
    private readonly Text[] speciesRows = new Text[4];
    private readonly bool[] locked = new bool[4];
    private static readonly Color LockedGrey = new(140 / 255f, 140 / 255f, 140 / 255f);
    private const float RadiusY = 56f, HeaderY = 18f;
    /// <summary>
    /// Offsets are anchored at the panel centre in UI units, and animal row i sits at AnimalTop -
    /// AnimalPitch * i.
    /// </summary>
    private const float AnimalTop = -18f, AnimalPitch = 38f, RowTop = 53f, RowPitch = 46f, RowHeight = 44f;
    private const float ButtonY = -224f, StatusY = -183f;
    /// <summary>
    /// Holds the one open panel; Open destroys any previous one before replacing it, and OnDestroy
    /// clears this only if it still points at itself.
    /// </summary>
    private static FarmSettingsPanel active;
    private FarmPost post;
    private ZDOID postId;
    /// <summary>
    /// baseline is the last loaded settings that drafts are compared with; submitted is the draft
    /// frozen when a request id was made, and a retry resends it unchanged.
    /// </summary>
    private FarmSettings baseline, submitted;
    /// <summary>
    /// Non-empty while a save is pending or needs a retry; it locks the fields and turns the button
    /// into Retry save.
    /// </summary>
    private Guid request;
    private float sentAt;
    /// <summary>
    /// waiting covers only the time until a reply or the 12 s timeout; blocked records that Open
    /// turned on GUI input blocking, so OnDestroy turns it off.
    /// </summary>
    private bool waiting, blocked;
    private FarmSettingsNetwork network;
    private Text status, countsNote, currentAction, applyLabel;
    private Button apply, close;
    private float statusUntil, nextCensusRefresh;

    /// <summary>
    /// Only the Animals page shows Save and the status line, so on the Storage page Close moves
    /// from x 80 to the centre.
    /// </summary>
    private void ShowPage(int page)
    {
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].SetActive(i == page);
            tabs[i].GetComponent<Image>().color = i == page ? new Color(0.58f, 0.76f, 0.9f) : Color.white;
        }
        apply.gameObject.SetActive(page == 0);
        status.gameObject.SetActive(page == 0);
        close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0f, ButtonY);
    }

    internal static void Open(FarmPost post, FarmSettings settings)
    {
        // No panel is built on a headless instance or without the custom GUI layer.
        if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        // DestroyImmediate runs the old panel's OnDestroy now, so its event handler and input
        // block are released before the new panel claims active.
        if (active) DestroyImmediate(active.gameObject);
        active = HaulerUI.Root("Fenvelor settings", 700f, 540f).AddComponent<FarmSettingsPanel>();
        active.post = post;
        active.postId = post.Id;
        active.network = FarmSettingsNetwork.Instance;
        // Build must come first, because Load writes the fields and SetControls needs the Save
        // button and its label.
        active.Build();
        active.Load(settings);
        if (active.network) active.network.Completed += active.OnCompleted;
        GUIManager.BlockInput(true);
        active.blocked = true;
    }

    private Text Label(string text, float x, float y, float width, float height, int size = 18,
        Transform parent = null)
    {
        var ui = FarmUI.Instance;
        var label = ui.CreateText(
            text, parent ? parent : transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y),
            ui.AveriaSerif, size, Color.white, false, Color.black, width, height, false)
            .GetComponent<Text>();
        label.alignment = TextAnchor.MiddleLeft;
        // Labels ignore raycasts so they never take clicks meant for buttons or fields under them.
        label.raycastTarget = false;
        return label;
    }

    private Button Button(string text, float x, Action action)
    {
        var button = FarmUI.Instance
            .CreateButton(text, transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, ButtonY), 132f, 38f)
            .GetComponent<Button>();
        button.onClick.AddListener(() => action());
        return button;
    }

    private Button PageButton(string text, Transform parent, float x, float y, float width, Action action, float height = 34f)
    {
        var button = FarmUI.Instance.CreateButton(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), width, height)
            .GetComponent<Button>();
        button.onClick.AddListener(() => action());
        return button;
    }

    /// <summary>
    /// Row 0 is at -18, row 1 at -56, row 2 at -94 and row 3 at -132.
    /// </summary>
    private static float Row(int i) => AnimalTop - AnimalPitch * i;

    private const string CullTip = "Culling starts when this many adults are in the area (or the farm is full). " +
                                   "It stops at the Keep alive number.\nNamed animals and young are never culled.";

    private void Build()
    {
        PostWorkButton.Add(transform, post.GetComponent<ZNetView>(), 214f);
        currentAction = Label("", 0f, 160f, 620f, 48f, 16);
        string[] titles = { "Animals", "Storage" };
        for (int page = 0; page < pages.Length; page++)
        {
            int index = page;
            pages[page] = new GameObject(titles[page], typeof(RectTransform));
            pages[page].transform.SetParent(transform, false);
            // Tabs land at x -105 and 105; index is a per-iteration copy so each tab's lambda
            // keeps its own page.
            tabs[page] = PageButton(titles[page], transform, (page * 2f - 1f) * 105f, 104f, 198f, () => ShowPage(index), 34f);
        }

        var animals = pages[0].transform;
        Label("Radius (m)", -244f, RadiusY, 124f, 36f, 18, animals);
        Label("Animal", -212f, HeaderY, 188f, 30f, 19, animals);
        Label("In area", -26f, HeaderY, 172f, 30f, 19, animals);
        Label("Cull at", 125f, HeaderY, 112f, 30f, 19, animals);
        InfoTip.Add(animals, new Vector2(148f, HeaderY), CullTip, 360f, 96f);
        Label("Keep alive", 250f, HeaderY, 112f, 30f, 19, animals);
        for (int i = 0; i < SpeciesRows.Length; i++)
        {
            speciesRows[i] = Label(SpeciesRows[i], -212f, Row(i), 188f, 36f, 19, animals);
            counts[i] = Label("", -26f, Row(i), 172f, 36f, 16, animals);
        }
        // Gives each field's position by fields index: column x 125 is Cull at and 250 is Keep
        // alive, and rows follow Boars, Deer, Wolves, Lox, so field 7, deer cull, sits at Row(1).
        var boxes = new Vector2[]
        {
            new(-135f, RadiusY), new(125f, Row(0)), new(125f, Row(2)),
            new(250f, Row(0)), new(250f, Row(2)), new(125f, Row(3)),
            new(250f, Row(3)), new(125f, Row(1)), new(250f, Row(1)),
        };
        for (int i = 0; i < fields.Length; i++)
        {
            fields[i] = FarmUI.Instance.CreateInputField(animals, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                boxes[i], i == 0 ? InputField.ContentType.DecimalNumber : InputField.ContentType.IntegerNumber,
                "", 20, 112f, 36f).GetComponent<InputField>();
            fields[i].characterLimit = 4;
            int index = i;
            // Clamps first, then re-validates; a clamped write fires this listener again with an
            // in-range value, which ends the chain.
            fields[i].onValueChanged.AddListener(_ => { ClampStart(index); DraftChanged(); });
        }
        // Shares its spot with status on the Animals page; SetStatus and RefreshCounts show it
        // only while status is empty.
        countsNote = Label("", 0f, StatusY, 620f, 40f, 15, animals);

        var storage = pages[1].transform;
        for (int row = 0; row < 3; row++)
        {
            int index = row;
            float y = RowTop - row * RowPitch;
            storageLabels[row] = Label("", -117f, y, 380f, RowHeight, 16, storage);
            assign[row] = PageButton("Assign", storage, 160f, y, 120f, () => Assign(index), 34f);
            // Placeholder click handler; RefreshStorage replaces it for rows holding a chest.
            unlink[row] = PageButton("✕", storage, 285f, y, 36f, () => { }, 32f);
            unlink[row].GetComponentInChildren<Text>().color = HaulerPanel.Cross;
        }

        status = Label("", 0f, StatusY, 620f, 40f, 16);
        status.resizeTextForBestFit = true;
        status.resizeTextMinSize = 11;
        status.resizeTextMaxSize = 16;
        apply = Button("Save changes", -80f, Apply);
        applyLabel = apply.GetComponentInChildren<Text>();
        close = Button("Close", 80f, () => Destroy(gameObject));
        ShowPage(0);
        RefreshGates();
    }

    private void SetStatus(string message, float seconds = 0f)
    {
        status.text = message ?? "";
        // Zero seconds keeps the message until it is replaced; otherwise Update clears it once
        // unscaled time passes the deadline.
        statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
        if (countsNote) countsNote.enabled = status.text.Length == 0;
    }

    /// <summary>Greys out species whose progression gate is tier-locked or not yet obtained.</summary>
    private void RefreshGates()
    {
        for (int i = 0; i < speciesRows.Length; i++)
        {
            var gate = WorkGates.Animal(SpeciesPrefabs[i]);
            // A species with no gate counts as open.
            var state = gate.HasValue ? WorkGates.Check(gate.Value) : GateState.Open;
            locked[i] = state == GateState.TierLocked || state == GateState.NotObtained;
            speciesRows[i].color = counts[i].color = locked[i] ? LockedGrey : Color.white;
        }
    }

    private void RefreshCounts()
    {
        var census = post.Counts(out string failure);
        countsNote.text = failure ?? "";
        countsNote.enabled = status.text.Length == 0;
        // Both arrays follow species order; with no census every unlocked row shows "...", and any
        // failure text goes to countsNote.
        int[] adults = census == null ? null : new[] { census.BoarAdults, census.DeerAdults, census.WolfAdults, census.LoxAdults };
        int[] babies = census == null ? null : new[] { census.BoarBabies, census.DeerBabies, census.WolfBabies, census.LoxBabies };
        // Locked rows say Locked even when a census exists; otherwise a row reads like "3 adults ·
        // 1 young".
        for (int i = 0; i < counts.Length; i++)
            counts[i].text = locked[i]
                ? "Locked"
                : census == null ? "..." : adults[i] + " adults · " + babies[i] + " young";
    }

    /// <summary>Hands the storage slot to the command wand to pick a chest for; the panel
    /// closes once the route is armed.</summary>
    private void Assign(int index)
    {
        var record = post.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.storage.v1", null);
        // An unreadable storage record leaves the panel open and does nothing.
        if (!FarmStorageState.TryRead(record, out var state)) return;
        // A slot past the linked chests is empty and passes Guid.Empty; otherwise the current
        // chest is passed, so the wand replaces it.
        var destination = index < state.Chests.Count ? state.Chests[index].Chest : Guid.Empty;
        // Closing here goes through OnDestroy, which skips the boundary linger while the wand has
        // this post selected.
        if (FarmCommandWand.SelectRoute(post, index, destination)) Destroy(gameObject);
    }

    private void Load(FarmSettings settings)
    {
        // baseline is set first because each field write below fires ClampStart and DraftChanged,
        // which read it; request is cleared so those DraftChanged calls are not skipped.
        baseline = settings;
        request = Guid.Empty;
        submitted = null;
        waiting = false;
        fields[0].text = settings.Radius.ToString("R", CultureInfo.InvariantCulture);
        fields[1].text = settings.BoarStart.ToString(CultureInfo.InvariantCulture);
        fields[2].text = settings.WolfStart.ToString(CultureInfo.InvariantCulture);
        fields[3].text = settings.BoarKeep.ToString(CultureInfo.InvariantCulture);
        fields[4].text = settings.WolfKeep.ToString(CultureInfo.InvariantCulture);
        fields[5].text = settings.LoxStart.ToString(CultureInfo.InvariantCulture);
        fields[6].text = settings.LoxKeep.ToString(CultureInfo.InvariantCulture);
        fields[7].text = settings.DeerStart.ToString(CultureInfo.InvariantCulture);
        fields[8].text = settings.DeerKeep.ToString(CultureInfo.InvariantCulture);
        SetControls();
        // The field writes validated partial mixes of old and new values, so this final pass sets
        // the real Save state and status.
        DraftChanged();
    }

    private bool TryDraft(out FarmSettings draft)
    {
        draft = null;
        // Drafts carry the baseline's revision; with no baseline nothing parses.
        return baseline != null && FarmSettings.TryParse(baseline.Revision,
            fields[0].text, fields[1].text, fields[2].text, fields[3].text, fields[4].text, fields[5].text,
            fields[6].text, fields[7].text, fields[8].text, out draft);
    }

    private int KeepTotal()
    {
        int total = 0;
        // Only the four keep-alive fields count, and blank, unparsable, zero or negative text adds
        // nothing, so keeps of 4, 2, 3 and 5 total 14.
        foreach (int box in new[] { 3, 4, 6, 8 })
            if (int.TryParse(fields[box].text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int keep) && keep > 0)
                total += keep;
        return total;
    }

    private void ClampStart(int index)
    {
        // Only the four cull-at fields clamp.
        if ((index != 1 && index != 2 && index != 5 && index != 7) || baseline == null) return;
        // Lox caps at 15 and the others at the baseline ceiling; with ceiling 30, typing 45
        // becomes 30 and a lox entry of 20 becomes 15.
        int max = index == 5 ? 15 : baseline.Ceiling;
        // Text that does not parse is left alone for TryDraft to reject.
        if (long.TryParse(fields[index].text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) && value > max)
            fields[index].text = max.ToString(CultureInfo.InvariantCulture);
    }

    private void DraftChanged()
    {
        // Skipped before status exists and while a request is pending, since the fields are locked
        // then.
        if (!status || request != Guid.Empty) return;
        // The boundary preview only follows radii inside 5-40 m; other text leaves the last
        // preview in place.
        if (float.TryParse(fields[0].text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float radius)
            && radius >= 5f && radius <= 40f)
            FarmBoundary.Preview(post, radius);
        bool valid = TryDraft(out var draft);
        // Save is enabled only for a valid draft that differs from the baseline.
        apply.interactable = valid && !draft.SameValues(baseline);
        int keep = KeepTotal();
        // A keep-alive sum that reaches the ceiling is named first: with ceiling 20, keeps of 6,
        // 6, 5 and 3 sum to 20 and the message shows that total. Other invalid drafts get the
        // general rules, and a valid draft clears the status.
        SetStatus(!valid && baseline != null && keep >= baseline.Ceiling
            ? "Keep alive adds up to " + keep + ". Together the four must stay below " + baseline.Ceiling + " so a full farm can harvest."
            : !valid
                ? "Radius: 5-40 m. Cull at must be at least 3 and greater than Keep alive. Keep alive may be zero."
                : "");
    }

    private static string SpiritLines(ZDO post)
    {
        // Roster data that is not yet readable yields a single line.
        if (!FarmRoster.Read(post, out var record)) return "Herdwardens still loading";
        int capacity = FarmRoster.Capacity(post);
        var shown = new List<string>();
        for (int index = 0; index < record.Slots.Length; index++)
        {
            var worker = FarmRoster.Worker(post, record, index);
            // A missing worker, or one at zero health (60 when unset), has no loaded spirit; any
            // other worker is matched to a loaded spirit whose network object is that worker.
            var loaded = worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f
                ? null
                : FarmSpirit.Loaded.Find(spirit => spirit && spirit.View && spirit.View.IsValid() && spirit.View.GetZDO() == worker);
            // A loaded spirit reports its activity and an occupied slot without one is Out of
            // range; a vacant slot reads Empty within capacity and is left out beyond it.
            var action = loaded
                ? loaded.Activity()
                : !FarmRoster.Vacant(post, record, index)
                    ? "Out of range"
                    : index >= capacity ? null : "Empty";
            // Herdwardens are numbered from 1.
            if (action != null) shown.Add("Herdwarden " + (index + 1) + ": " + action);
        }
        return string.Join("\n", shown);
    }

    private void Apply()
    {
        // Ignored while a send awaits its reply or when there is no network.
        if (waiting || !network) return;
        // A new request id is made only for a fresh, valid and changed draft; a retry resends the
        // same submitted settings under the same id, so a reply to the first send still matches.
        if (request == Guid.Empty)
        {
            if (!TryDraft(out submitted) || submitted.SameValues(baseline)) { submitted = null; return; }
            request = Guid.NewGuid();
        }
        waiting = true;
        sentAt = Time.unscaledTime;
        SetControls();
        SetStatus("Saving... You can close this window; the save still goes through.");
        // A failed send keeps the request, so the button stays Retry save.
        if (!network.Submit(postId, request, submitted))
        {
            waiting = false; SetControls();
            SetStatus("No connection. Press Retry save once you're connected again.");
        }
    }

    private void OnCompleted(Guid id, ZDOID target, FarmSettingsNetwork.Outcome outcome, FarmSettings settings)
    {
        // Replies for other requests or shrines are ignored.
        if (id != request || target != postId) return;
        waiting = false;
        // Load clears the request and resets the status, so the saved message must be set after
        // it.
        if (outcome == FarmSettingsNetwork.Outcome.Saved) { Load(settings); SetStatus("Changes saved.", 3f); return; }
        if (outcome == FarmSettingsNetwork.Outcome.Conflict)
        {
            ShowLatest(settings, "Someone else changed these settings; showing the latest. Make your change again and press Save changes.");
            return;
        }
        // A refused overlap drops the pending request so the settings can be edited again.
        if (outcome == FarmSettingsNetwork.Outcome.Overlap && post) { request = Guid.Empty; submitted = null; }
        // Denied and other failures keep the request, leaving Retry save to resend it.
        SetControls();
        // The overlap text is built from the reply's radius; an overlap after the shrine is gone
        // falls through to the generic message.
        SetStatus(outcome == FarmSettingsNetwork.Outcome.Denied
            ? "Can't save: stand within 6 m of the shrine, outside any ward that blocks you."
            : outcome == FarmSettingsNetwork.Outcome.Overlap && post
                ? PostSpacing.Refused(post.GetComponent<ZNetView>().GetZDO(), settings.Radius)
                : "Can't save right now. Press Retry save to try again.");
    }

    private void ShowLatest(FarmSettings reply, string message, float seconds = 0f)
    {
        // Starts from the shrine's local settings, takes the reply if it is newer or nothing
        // exists locally, and never goes back past the baseline: baseline 5, local 6 and reply 7
        // loads 7, while local 4 with no reply loads 5.
        var latest = post ? post.ReadSettings() : null;
        if (latest == null || (reply != null && reply.Revision > latest.Revision)) latest = reply;
        if (latest == null || latest.Revision < baseline.Revision) latest = baseline;
        // Load clears any pending request.
        Load(latest);
        SetStatus(message, seconds);
    }

    private void FollowSaved()
    {
        // Applies only with no pending request, a newer saved revision, and a draft still equal to
        // the baseline, so unsaved edits are never overwritten by the half-second poll.
        var saved = request == Guid.Empty ? post.ReadSettings() : null;
        if (saved == null || saved.Revision <= baseline.Revision || !TryDraft(out var draft) || !draft.SameValues(baseline)) return;
        ShowLatest(saved, "Showing the latest saved settings.", 4f);
    }

    private void SetControls()
    {
        // Fields lock while a request is pending so a retry cannot send different values under the
        // same id.
        foreach (var box in fields) box.interactable = request == Guid.Empty;
        applyLabel.text = request == Guid.Empty ? "Save changes" : "Retry save";
        // A pending request can be retried once the panel is not waiting; otherwise Save needs a
        // valid, changed draft.
        apply.interactable = !waiting && (request != Guid.Empty || (TryDraft(out var draft) && !draft.SameValues(baseline)));
    }

    private void Update()
    {
        // Closes when the shrine or session is gone, the player is dead or beyond 8 m (64 is 8
        // squared), or Escape is pressed.
        if (!post || !ZNet.instance || !Player.m_localPlayer || Player.m_localPlayer.IsDead()
            || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64f
            || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
        // After 12 s without a reply the request stays set, so Retry save resends the same id.
        if (waiting && Time.unscaledTime - sentAt > 12f)
        {
            waiting = false; SetControls(); SetStatus("Not sure the save went through. Press Retry save to send it again.");
        }
        if (statusUntil > 0f && Time.unscaledTime >= statusUntil) { statusUntil = 0f; status.text = ""; }
        // Starts at zero, so the first frame refreshes at once and then every half second of
        // unscaled time.
        if (Time.unscaledTime >= nextCensusRefresh)
        {
            nextCensusRefresh = Time.unscaledTime + .5f;
            FollowSaved();
            // Gates refresh before counts because RefreshCounts reads locked.
            RefreshGates();
            RefreshCounts();
            currentAction.text = SpiritLines(post.GetComponent<ZNetView>().GetZDO());
            RefreshStorage();
        }
    }

    private void RefreshStorage()
    {
        bool readable = FarmStorageState.TryRead(post.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.storage.v1", null), out var state);
        for (int row = 0; row < unlink.Length; row++)
        {
            // Listeners are rebuilt on each refresh, so old ones are removed first to stop them
            // piling up and to drop handlers for rows that are now empty.
            unlink[row].onClick.RemoveAllListeners();
            // Assign needs a readable record and the storage network, and unlink also needs a
            // chest in that row.
            assign[row].interactable = readable && FarmStorageNetwork.Instance;
            assign[row].GetComponentInChildren<Text>().text = readable && row < state.Chests.Count ? "Replace" : "Assign";
            unlink[row].interactable = readable && row < state.Chests.Count && FarmStorageNetwork.Instance;
            string source = "Destination " + (row + 1) + ": ";
            storageLabels[row].text = source + "Empty slot";
            if (!readable || row >= state.Chests.Count) continue;
            var link = state.Chests[row];
            var chest = FarmStorage.Resolve(link);
            // The distance uses the link's stored position, shown to one decimal such as 12.3 m,
            // even when the chest cannot be resolved.
            storageLabels[row].text = source + (chest ? Localization.instance.Localize(chest.GetHoverName()) : "Missing or too far away")
                + "\n" + Vector3.Distance(post.transform.position, link.Position).ToString("0.0") + " m from shrine";
            // link is a per-iteration local, so each row removes its own chest.
            unlink[row].onClick.AddListener(() => FarmStorageNetwork.Instance.Remove(post, link.Chest));
        }
    }

    /// <summary>The shrine closing us directly (walked away, demolished) rather than the player.</summary>
    internal static void Close(FarmPost target)
    {
        // Ignored when the open panel belongs to another shrine.
        if (active && active.post == target) Destroy(active.gameObject);
    }

    private void OnDestroy()
    {
        // Unhooks the reply event and releases input only if Open blocked it; the boundary lingers
        // unless the command wand has taken this post for route picking.
        if (network) network.Completed -= OnCompleted;
        if (blocked) GUIManager.BlockInput(false);
        if (!FarmCommandWand.IsSelected(post)) FarmBoundary.Linger(post);
        // A panel replaced through Open's DestroyImmediate clears active before the new one is
        // set.
        if (active == this) active = null;
    }
}
