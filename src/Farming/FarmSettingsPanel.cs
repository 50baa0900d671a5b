/*
 * A Unity panel for editing a farm post's settings, with an Animals page for radius and
 * per-species thresholds and a Storage page for up to three destination chests. Open builds the
 * controls and loads the given settings as the baseline. Each field edit runs ClampStart and then
 * DraftChanged, which parses all fields into a draft and enables saving only when that draft is
 * valid and differs from the baseline. Apply sends the draft through FarmSettingsNetwork under a
 * request Guid, and OnCompleted acts only on the reply carrying that Guid for this post. Update
 * closes the panel when it stops applying, times out unanswered saves, and twice a second
 * refreshes gates, counts, worker lines and storage rows.
 */
using System.Globalization;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using static Fenvelor.Hauling.HaulerPanel;

namespace Fenvelor.Farming
{
    internal sealed class FarmSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Vertical offsets in UI units; Row(i) places species row i at AnimalTop - AnimalPitch *
        /// i, so row 0 sits at 39 and row 6 at 39 - 228 = -189.
        /// </summary>
        private const float RadiusY = 113, HeaderY = 75, AnimalTop = 39, AnimalPitch = 38;
        private const float RowTop = 110, RowPitch = 46, RowHeight = 44;
        private const float ButtonY = -281, StatusY = -240;
        internal const float Height = 654, WorkY = 271, ActionY = 217, TabY = 161;
        /// <summary>
        /// Both species arrays use one order (Boar, Deer, Wolf, Lox, Hen, Asksvin, Moose), which
        /// must also match the adults and babies arrays in RefreshCounts, because all of them are
        /// indexed by the same row number.
        /// </summary>
        private static readonly string[] SpeciesPrefabs =
        {
            "Boar", "Deer", "Wolf",
            "Lox", "Hen", "Asksvin",
            "Moose"
        };
        /// <summary>
        /// The Lox label states the cap of 15 that ClampStart enforces on field 5.
        /// </summary>
        private static readonly string[] SpeciesRows =
        {
            "Boars", "Deer", "Wolves", "Lox (limit " + 15 + ")", "Hens", "Asksvin", "Moose"
        };
        private static readonly Color LockedGrey = new Color32(140, 140, 140, 255);
        /// <summary>
        /// The one open panel: Open destroys any earlier one, and OnDestroy clears this only when
        /// it still points at the panel being destroyed.
        /// </summary>
        private static FarmSettingsPanel active;
        private FarmPost post;
        private ZDOID postId;
        /// <summary>
        /// baseline is the settings last loaded, which drafts are compared against and take their
        /// revision from; submitted is the draft held for resending while a request is outstanding.
        /// </summary>
        private FarmSettings baseline, submitted;
        private FarmSettingsNetwork network;
        /// <summary>
        /// Field 0 is the radius; Cull at values sit at indices 1, 2, 5, 7, 9, 11 and 13 and Keep
        /// alive values at 3, 4, 6, 8, 10, 12 and 14, in the order Load and TryDraft use.
        /// </summary>
        private readonly InputField[] fields = new InputField[15];
        private readonly Text[] counts = new Text[7];
        private readonly GameObject[] pages = new GameObject[2];
        private readonly Button[] tabs = new Button[2];
        private readonly Button[] assign = new Button[3];
        private readonly Text[] storageLabels = new Text[3];
        private readonly Button[] unlink = new Button[3];
        private Text status;
        private float statusUntil;
        private Text countsNote;
        private float nextCensusRefresh;
        private Text applyLabel;
        private Button apply;
        /// <summary>
        /// request is Guid.Empty when no save is pending; any other value locks the fields and
        /// turns the button into Retry save. waiting is true only between Submit and a reply or the
        /// 12-second timeout.
        /// </summary>
        private System.Guid request;
        private float sentAt;
        /// <summary>
        /// blocked records that this panel turned on GUIManager's input block, so OnDestroy turns
        /// it off only in that case.
        /// </summary>
        private bool waiting, blocked;
        private Text currentAction;
        private Button close;
        private readonly Text[] speciesRows = new Text[7];
        /// <summary>
        /// Filled by RefreshGates; a locked row is greyed and its count reads "Locked".
        /// </summary>
        private readonly bool[] locked = new bool[7];
        private const string CullTip =
            "Breeding stops when adults and young together reach this number. Babies already on the way are still born.\n" +
            "Culling starts when this many adults are in the area (or the farm is full). It stops at the Keep alive number.\n" +
            "Named animals and young are never culled.\n" +
            "Hens and asksvin lay eggs. Below Keep alive, an egg by a fire is left to hatch (a hen's egg also needs a roof). The other eggs go to your chests. Young counts eggs that are hatching.";

        /// <summary>
        /// Shows one page and tints its tab. Save and the status line appear only on the Animals
        /// page, so on the Storage page Close moves from x 80 to the centre.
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

        /// <summary>
        /// Does nothing when headless or without a GUI front. It subscribes to Completed after
        /// Load, so the reset done while loading cannot interfere with a reply.
        /// </summary>
        internal static void Open(FarmPost post, FarmSettings settings)
        {
            if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            if (active) Object.DestroyImmediate(active.gameObject);
            active = global::Fenvelor.Hauling.HaulerUI.Root("Fenvelor settings", 700f, Height).AddComponent<FarmSettingsPanel>();
            active.post = post; active.postId = post.Id;
            active.network = FarmSettingsNetwork.Instance;
            active.Build(); active.Load(settings);
            if (active.network) active.network.Completed += active.OnCompleted;
            GUIManager.BlockInput(true); active.blocked = true;
        }

        /// <summary>
        /// Turning off raycastTarget keeps the label from catching clicks meant for the controls
        /// beneath it.
        /// </summary>
        private Text Label(string text, float x, float y, float width, float height, int size = 18, Transform parent = null)
        {
            FarmUI ui = FarmUI.Instance;
            Text value = ui.CreateText(text, parent ? parent : transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), ui.AveriaSerif, size, Color.white, false, Color.black,
                width, height, false).GetComponent<Text>();
            value.alignment = TextAnchor.MiddleLeft;
            value.raycastTarget = false;
            return value;
        }

        /// <summary>
        /// Bottom-row buttons all sit at ButtonY and differ only in x.
        /// </summary>
        private Button Button(string text, float x, System.Action action)
        {
            Button button = FarmUI.Instance.CreateButton(text, transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, ButtonY), 132f, 38f).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }

        private Button PageButton(string text, Transform parent, float x, float y, float width,
            System.Action action, float height = 34f)
        {
            Button button = FarmUI.Instance.CreateButton(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), width, height).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }

        private static float Row(int i) => AnimalTop - AnimalPitch * i;

        /// <summary>
        /// Field listeners are added before status exists, so DraftChanged first checks status.
        /// ShowPage and RefreshGates run last because they use apply, close and the row labels.
        /// </summary>
        private void Build()
        {
            PostWorkButton.Add(transform, post.GetComponent<ZNetView>(), WorkY);
            currentAction = Label("", 0f, ActionY, 620f, 48f, 16);
            string[] names = { "Animals", "Storage" };
            for (int page = 0; page < pages.Length; page++)
            {
                // Each tab's lambda needs its own copy of the loop index. The x formula puts page
                // 0 at -105 and page 1 at +105.
                int capture = page;
                pages[page] = new GameObject(names[page], typeof(RectTransform));
                pages[page].transform.SetParent(transform, false);
                tabs[page] = PageButton(names[page], transform, (page * 2f - 1f) * 105f, TabY, 198f,
                    () => ShowPage(capture));
            }

            Transform animals = pages[0].transform;
            Label("Radius (m)", -244, RadiusY, 124, 36, parent: animals);
            Label("Animal", -212, HeaderY, 188, 30, 19, animals);
            Label("In area", -26, HeaderY, 172, 30, 19, animals);
            Label("Cull at", 125, HeaderY, 112, 30, 19, animals);
            InfoTip.Add(animals, new Vector2(148, HeaderY), CullTip, 360f, 210f, false, 22f);
            Label("Keep alive", 250, HeaderY, 112, 30, 19, animals);
            for (int i = 0; i < speciesRows.Length; i++)
            {
                speciesRows[i] = Label(SpeciesRows[i], -212, Row(i), 188, 36, 19, animals);
                counts[i] = Label("", -26, Row(i), 172, 36, 16, animals);
            }

            // Listed in field-index order, not row order: fields 1-4 are Boar (row 0) and Wolf
            // (row 2), 5-6 Lox (row 3), 7-8 Deer (row 1), then Hen, Asksvin and Moose. Cull at
            // sits in column x 125 and Keep alive in column 250.
            Vector2[] positions =
            {
                new Vector2(-135, RadiusY),
                new Vector2(125, Row(0)), new Vector2(125, Row(2)),
                new Vector2(250, Row(0)), new Vector2(250, Row(2)),
                new Vector2(125, Row(3)), new Vector2(250, Row(3)),
                new Vector2(125, Row(1)), new Vector2(250, Row(1)),
                new Vector2(125, Row(4)), new Vector2(250, Row(4)),
                new Vector2(125, Row(5)), new Vector2(250, Row(5)),
                new Vector2(125, Row(6)), new Vector2(250, Row(6))
            };
            // Only the radius accepts decimals. With a four-character limit, an integer field
            // holds at most 9999.
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = FarmUI.Instance.CreateInputField(animals, new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f), positions[i],
                    i == 0 ? InputField.ContentType.DecimalNumber : InputField.ContentType.IntegerNumber,
                    "", 20, 112f, 36f).GetComponent<InputField>();
                fields[i].characterLimit = 4;
                int index = i;
                fields[i].onValueChanged.AddListener(_ => { ClampStart(index); DraftChanged(); });
            }

            // countsNote shares StatusY with status; SetStatus and RefreshCounts show it only
            // while status is empty.
            countsNote = Label("", 0f, StatusY, 620f, 40f, 15, animals);
            Transform storage = pages[1].transform;
            // Rows sit at y 110, 64 and 18. The unlink buttons start with an empty action because
            // RefreshStorage clears and rebinds their listeners on every refresh.
            for (int row = 0; row < 3; row++)
            {
                int index = row;
                float y = RowTop - row * RowPitch;
                storageLabels[row] = Label("", -117f, y, 380f, RowHeight, 16, storage);
                assign[row] = PageButton("Assign", storage, 160f, y, 120f, () => Assign(index));
                unlink[row] = PageButton("✕", storage, 285f, y, 36f, () => { }, 32f);
                unlink[row].GetComponentInChildren<Text>().color = Hauling.HaulerPanel.Cross;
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

        /// <summary>
        /// A seconds value of 0 keeps the message until it is replaced. Otherwise Update blanks it
        /// once statusUntil passes, and the next RefreshCounts brings countsNote back.
        /// </summary>
        private void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
            if (countsNote) countsNote.enabled = status.text.Length == 0;
        }

        /// <summary>
        /// A species with no gate counts as open; it is locked only when its gate is TierLocked or
        /// NotObtained.
        /// </summary>
        private void RefreshGates()
        {
            for (int i = 0; i < speciesRows.Length; i++)
            {
                Progression.Gate? gate = Progression.WorkGates.Animal(SpeciesPrefabs[i]);
                Progression.GateState state = gate == null ? Progression.GateState.Open
                    : Progression.WorkGates.Check(gate.Value);
                locked[i] = state == Progression.GateState.TierLocked || state == Progression.GateState.NotObtained;
                speciesRows[i].color = counts[i].color = locked[i] ? LockedGrey : Color.white;
            }
        }

        /// <summary>
        /// Any reason Counts gives in disabled goes into countsNote. A null FarmCounts shows "..."
        /// on every unlocked row. Young for hens and asksvin includes eggs, so 2 hen babies and 3
        /// eggs show as "5 young".
        /// </summary>
        private void RefreshCounts()
        {
            string disabled;
            FarmCounts value = post.Counts(out disabled);
            countsNote.text = disabled ?? "";
            countsNote.enabled = status.text.Length == 0;
            int[] adults = value == null ? null : new[]
            {
                value.BoarAdults, value.DeerAdults, value.WolfAdults, value.LoxAdults,
                value.HenAdults, value.AsksvinAdults, value.MooseAdults
            };
            int[] babies = value == null ? null : new[]
            {
                value.BoarBabies, value.DeerBabies, value.WolfBabies, value.LoxBabies,
                value.HenBabies + value.HenEggs, value.AsksvinBabies + value.AsksvinEggs, value.MooseBabies
            };
            for (int i = 0; i < counts.Length; i++)
                counts[i].text = locked[i] ? "Locked"
                    : value == null ? "..." : adults[i] + " adults · " + babies[i] + " young";
        }

        /// <summary>
        /// Does nothing when the stored storage bytes cannot be read. An existing slot passes its
        /// chest for replacement and an empty slot passes Guid.Empty; the panel closes only when
        /// SelectRoute returns true.
        /// </summary>
        private void Assign(int index)
        {
            if (!FarmStorageState.TryRead(post.GetComponent<ZNetView>().GetZDO()
                .GetByteArray("fenvelor.storage.v1"), out FarmStorageState current)) return;
            System.Guid chest = index < current.Chests.Count ? current.Chests[index].Chest : System.Guid.Empty;
            if (FarmCommandWand.SelectRoute(post, index, chest, false))
                Destroy(gameObject);
        }

        /// <summary>
        /// Clears any pending request so the panel leaves retry mode. Values are written in
        /// invariant culture, and the radius uses the round-trip "R" format. Setting each text
        /// fires the field listeners, so a Start value over the cap may already be cut here; the
        /// closing SetControls and DraftChanged then judge the complete set.
        /// </summary>
        private void Load(FarmSettings settings)
        {
            baseline = settings; request = System.Guid.Empty; submitted = null; waiting = false;
            fields[0].text = settings.Radius.ToString("R", CultureInfo.InvariantCulture);
            fields[1].text = settings.BoarStart.ToString(CultureInfo.InvariantCulture);
            fields[2].text = settings.WolfStart.ToString(CultureInfo.InvariantCulture);
            fields[3].text = settings.BoarKeep.ToString(CultureInfo.InvariantCulture);
            fields[4].text = settings.WolfKeep.ToString(CultureInfo.InvariantCulture);
            fields[5].text = settings.LoxStart.ToString(CultureInfo.InvariantCulture);
            fields[6].text = settings.LoxKeep.ToString(CultureInfo.InvariantCulture);
            fields[7].text = settings.DeerStart.ToString(CultureInfo.InvariantCulture);
            fields[8].text = settings.DeerKeep.ToString(CultureInfo.InvariantCulture);
            fields[9].text = settings.HenStart.ToString(CultureInfo.InvariantCulture);
            fields[10].text = settings.HenKeep.ToString(CultureInfo.InvariantCulture);
            fields[11].text = settings.AsksvinStart.ToString(CultureInfo.InvariantCulture);
            fields[12].text = settings.AsksvinKeep.ToString(CultureInfo.InvariantCulture);
            fields[13].text = settings.MooseStart.ToString(CultureInfo.InvariantCulture);
            fields[14].text = settings.MooseKeep.ToString(CultureInfo.InvariantCulture);
            SetControls(); DraftChanged();
        }

        /// <summary>
        /// Fails when no baseline is loaded; otherwise the draft takes the baseline's revision and
        /// the parse result of all fifteen texts.
        /// </summary>
        private bool TryDraft(out FarmSettings draft)
        {
            draft = null;
            return baseline != null && FarmSettings.TryParse(baseline.Revision,
                fields[0].text, fields[1].text, fields[2].text, fields[3].text, fields[4].text, fields[5].text, fields[6].text,
                fields[7].text, fields[8].text, fields[9].text, fields[10].text, fields[11].text, fields[12].text,
                fields[13].text, fields[14].text, out draft);
        }

        /// <summary>
        /// Sums only Keep alive fields that parse to a positive integer, so 10, 10, 5 and four
        /// blank fields give 25.
        /// </summary>
        private int KeepTotal()
        {
            int total = 0;
            foreach (int field in new[]{ 3, 4, 6, 8, 10, 12, 14 })
                if (int.TryParse(fields[field].text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value) && value > 0) total += value;
            return total;
        }

        /// <summary>
        /// Applies only to Cull at fields once a baseline exists. Lox is capped at 15 and the
        /// others at baseline.Ceiling; parsing as long lets any oversized entry be cut, so typing
        /// 20 for Lox becomes 15.
        /// </summary>
        private void ClampStart(int index)
        {
            if (index != 1 && index != 2 && index != 5 && index != 7 && index != 9 && index != 11 && index != 13 ||
                baseline == null) return;
            int limit = index == 5 ? 15 : baseline.Ceiling;
            if (long.TryParse(fields[index].text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long value) && value > limit)
                fields[index].text = limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Skipped while a request is pending, because the fields then show the submitted draft.
        /// The boundary preview follows the radius only inside 5-40 m.
        /// </summary>
        private void DraftChanged()
        {
            if (!status || request != System.Guid.Empty) return;
            if (float.TryParse(fields[0].text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out float radiusDraft) && radiusDraft >= 5f &&
                radiusDraft <= 40f)
                FarmBoundary.Preview(post, radiusDraft);
            bool valid = TryDraft(out FarmSettings draft);
            apply.interactable = valid && !draft.SameValues(baseline);
            int keepTotal = KeepTotal();
            // With a ceiling of 30 and Keep alive values totalling 32, an invalid draft gets the
            // sum message; other invalid drafts get the general rules, and a valid draft clears
            // the status.
            SetStatus(!valid && baseline != null && keepTotal >= baseline.Ceiling
                ? "Keep alive adds up to " + keepTotal + ". Together they must stay below " +
                  baseline.Ceiling + " so a full farm can harvest."
                : !valid ? "Radius: 5-40 m. Cull at must be at least 3 and greater than Keep alive. Keep alive may be zero."
                : "");
        }

        /// <summary>
        /// One line per roster slot. A worker counts as present only if its health, read with a
        /// default of 60, is above zero and a loaded FarmSpirit has its ZDO. An occupied slot
        /// without one reads "Out of range", and empty slots at or beyond capacity are left out.
        /// </summary>
        private static string SpiritLines(ZDO post)
        {
            if (!FarmRoster.Read(post, out FarmRoster.Record roster)) return "Herdwardens still loading";
            int capacity = FarmRoster.Capacity(post);
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            for (int slot = 0; slot < roster.Slots.Length; slot++)
            {
                ZDO worker = FarmRoster.Worker(post, roster, slot);
                FarmSpirit active = worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f ? null
                    : FarmSpirit.Loaded.Find(s => s && s.View && s.View.IsValid() && s.View.GetZDO() == worker);
                string activity = active ? active.Activity()
                    : !FarmRoster.Vacant(post, roster, slot) ? "Out of range"
                    : (slot >= capacity ? null : "Empty");
                if (activity != null) lines.Add("Herdwarden " + (slot + 1) + ": " + activity);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Ignored while waiting or without a network. The first press fixes submitted and a new
        /// request Guid; Retry presses reuse both, so the same request is sent again. A false
        /// result from Submit keeps the request, so the button stays on Retry save.
        /// </summary>
        private void Apply()
        {
            if (waiting || !network) return;
            if (request == System.Guid.Empty)
            {
                if (!TryDraft(out submitted) || submitted.SameValues(baseline))
                {
                    submitted = null;
                    return;
                }
                request = System.Guid.NewGuid();
            }
            waiting = true;
            sentAt = Time.unscaledTime;
            SetControls();
            SetStatus("Saving... You can close this window; the save still goes through.");
            if (!network.Submit(postId, request, submitted))
            {
                waiting = false; SetControls();
                SetStatus("No connection. Press Retry save once you're connected again.");
            }
        }

        /// <summary>
        /// Replies for another request or post are dropped. Saved loads the returned settings,
        /// which also clears the request, and Conflict reloads the latest settings. Overlap with
        /// the post still present clears the request so the fields unlock; Denied and other
        /// outcomes keep it for Retry save.
        /// </summary>
        private void OnCompleted(System.Guid id, ZDOID target, FarmSettingsNetwork.Outcome outcome,
            FarmSettings settings)
        {
            if (id != request || target != postId) return;
            waiting = false;
            if (outcome == FarmSettingsNetwork.Outcome.Saved)
            {
                Load(settings);
                SetStatus("Changes saved.", 3f);
            }
            else if (outcome == FarmSettingsNetwork.Outcome.Conflict)
                ShowLatest(settings, "Someone else changed these settings; showing the latest. Make your change again and press Save changes.");
            else { if (outcome == FarmSettingsNetwork.Outcome.Overlap && post) { request = System.Guid.Empty; submitted = null; } SetControls();
                // For Overlap, the message comes from PostSpacing using the radius in the reply.
                SetStatus(outcome == FarmSettingsNetwork.Outcome.Denied
                    ? "Can't save: stand within 6 m of the shrine, outside any ward that blocks you."
                    : outcome == FarmSettingsNetwork.Outcome.Overlap && post
                        ? PostSpacing.Refused(post.GetComponent<ZNetView>().GetZDO(), settings.Radius)
                    : "Can't save right now. Press Retry save to try again."); }
        }

        /// <summary>
        /// Picks the newest of the post's stored settings and the reply, but never a revision older
        /// than baseline. With baseline 4, stored 5 and reply 6, revision 6 is loaded.
        /// </summary>
        private void ShowLatest(FarmSettings reply, string message, float seconds = 0f)
        {
            FarmSettings latest = post ? post.ReadSettings() : null;
            if (latest == null || (reply != null && reply.Revision > latest.Revision)) latest = reply;
            if (latest == null || latest.Revision < baseline.Revision) latest = baseline;
            Load(latest);
            SetStatus(message, seconds);
        }

        /// <summary>
        /// Adopts newer stored settings only when no save is pending and the fields still equal the
        /// baseline, so unsaved or invalid edits are never overwritten.
        /// </summary>
        private void FollowSaved()
        {
            FarmSettings latest = request == System.Guid.Empty ? post.ReadSettings() : null;
            if (latest == null || latest.Revision <= baseline.Revision ||
                !TryDraft(out FarmSettings draft) || !draft.SameValues(baseline)) return;
            ShowLatest(latest, "Showing the latest saved settings.", 4f);
        }

        /// <summary>
        /// Fields are editable only with no pending request. The button works for a retry when no
        /// send is in flight, or for a valid draft that differs from the baseline.
        /// </summary>
        private void SetControls()
        {
            foreach (InputField field in fields) field.interactable = request == System.Guid.Empty;
            applyLabel.text = request == System.Guid.Empty ? "Save changes" : "Retry save";
            apply.interactable = !waiting && (request != System.Guid.Empty
                || (TryDraft(out FarmSettings draft) && !draft.SameValues(baseline)));
        }

        /// <summary>
        /// 64 is a squared distance, so the panel closes once the player is more than 8 m from the
        /// post.
        /// </summary>
        private void Update()
        {
            if (!post || !ZNet.instance || !Player.m_localPlayer || Player.m_localPlayer.IsDead()
                || (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 64f
                || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
            // After 12 s without a reply the request is kept, so Retry save resends the same Guid
            // and draft.
            if (waiting && Time.unscaledTime - sentAt > 12f)
            {
                waiting = false; SetControls();
                SetStatus("Not sure the save went through. Press Retry save to send it again.");
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil)
            { statusUntil = 0f; status.text = ""; }
            // All the refreshes below run at most twice a second.
            if (Time.unscaledTime >= nextCensusRefresh)
            {
                nextCensusRefresh = Time.unscaledTime + 0.5f;
                FollowSaved();
                RefreshGates();
                RefreshCounts();
                currentAction.text = SpiritLines(post.GetComponent<ZNetView>().GetZDO());
                RefreshStorage();
            }
        }

        /// <summary>
        /// Listeners are cleared and rebound each time so each unlink button acts on its current
        /// link. Both buttons are disabled when the state cannot be read or FarmStorageNetwork is
        /// absent. The distance uses the stored link position, so it shows even when the chest
        /// cannot be resolved.
        /// </summary>
        private void RefreshStorage()
        {
            bool readable = FarmStorageState.TryRead(post.GetComponent<ZNetView>().GetZDO()
                .GetByteArray("fenvelor.storage.v1"), out FarmStorageState state);
            for (int i = 0; i < unlink.Length; i++)
            {
                unlink[i].onClick.RemoveAllListeners();
                assign[i].interactable = readable && FarmStorageNetwork.Instance;
                assign[i].GetComponentInChildren<Text>(true).text = readable && i < state.Chests.Count ? "Replace" : "Assign";
                unlink[i].interactable = readable && i < state.Chests.Count && FarmStorageNetwork.Instance;
                string prefix = "Destination " + (i + 1) + ": ";
                storageLabels[i].text = prefix + "Empty slot";
                if (!readable || i >= state.Chests.Count) continue;
                FarmStorageState.Link link = state.Chests[i];
                Container chest = FarmStorage.Resolve(link);
                storageLabels[i].text = prefix + (chest ? Localization.instance.Localize(chest.GetHoverName())
                                             : "Missing or too far away") + "\n"
                    + Vector3.Distance(post.transform.position, link.Position).ToString("0.0") + " m from shrine";
                unlink[i].onClick.AddListener(() => FarmStorageNetwork.Instance.Remove(post, link.Chest, false, false));
            }
        }

        /// <summary>
        /// Closes the panel only if it belongs to the given post.
        /// </summary>
        internal static void Close(FarmPost target)
        {
            if (active && active.post == target) Destroy(active.gameObject);
        }

        /// <summary>
        /// Undoes what Open set up: drops the Completed handler and releases the input block only
        /// if this panel took it. The boundary lingers unless the command wand has this post
        /// selected.
        /// </summary>
        private void OnDestroy()
        {
            if (network) network.Completed -= OnCompleted;
            if (blocked) GUIManager.BlockInput(false);
            if (!FarmCommandWand.IsSelected(post)) FarmBoundary.Linger(post);
            if (active == this) active = null;
        }
    }
}
