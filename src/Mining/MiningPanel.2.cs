/*
 * Runs the settings window for one mining shrine. A header shows the work switch, the worker
 * counts and the fitted pickaxe. An Ores tab holds the search radius, a tickable ore filter and
 * the renewal state, and a Storage tab holds six chest slots. OpenPost builds the window once, and
 * Update then rereads the post's ZDO every half second. Update closes the window on Escape, on
 * death, past 8 m or when the post goes invalid. Radius and ore edits stay a draft checked against
 * a baseline from the ZDO; Apply sends them as one Guid-tagged request, which Completed settles
 * through MiningNetwork's event. The static active field keeps at most one panel open.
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
using Object = UnityEngine.Object;

namespace Fenvelor.Mining
{
    internal sealed class MiningPanel : MonoBehaviour
    {
        // -------------------------------------------------------------
        // Geometry
        // -------------------------------------------------------------
        internal const float Height = 550f;
        private const float ButtonY = -229f;
        private const float StatusY = -188f;
        private const float TabY = 100f;

        private const float InfoSize = 14f;
        private const float WorkY = 219f;
        private const float CountsY = 172f;
        private const float PickaxeY = 140f;

        /// <summary>
        /// The left edge that full-width rows share. A 614-wide label from here spans -307 to 307,
        /// so it is centred on the panel.
        /// </summary>
        private const float Left = -307f;
        private const float RowTop = 49f;
        private const float RowPitch = 46f;
        private const float RowHeight = 44f;

        private const float OresLeft = -250f;
        private const float OreColumn = 300f;
        private const float RadiusY = 57f;
        private const float OresY = 20f;
        private const float OreTop = -16f;
        private const float OrePitch = 36f;
        private const float RenewalY = -128f;                // below the last ore row

        private static readonly Color CheckFrame = new Color(0.85f, 0.82f, 0.74f);
        private static readonly Color CheckOn = new Color(0.56f, 0.82f, 0.56f);
        private static readonly Color CheckOff = new Color(0.08f, 0.08f, 0.09f);
        private static readonly Color Grey = new Color32(140, 140, 140, 255);
        /// <summary>
        /// Completed counts a reply as a success only when its message starts with exactly this
        /// text.
        /// </summary>
        internal const string Saved = "Changes saved.";

        private const string RadiusTip =
            "How far from the shrine the Orebringers look for ore: 10–250 m, or up to " +
            "1000 m with an Orebringer beacon.";
        private const string OresTip =
            "Unticked ores stay in the ground. Jobs already started finish first.";
        private const string PickaxeTip =
            "Hold a pickaxe and use the shrine to fit it. The Orebringers mine what its " +
            "tier allows. The red cross gives it back.";

        // -------------------------------------------------------------
        // State
        // -------------------------------------------------------------
        private static MiningPanel active;
        /// <summary>
        /// The bool cast uses Unity's destroyed-object check, so a panel that was destroyed but not
        /// yet cleared reads as not visible.
        /// </summary>
        internal static bool Visible => (bool)active && active.isActiveAndEnabled;
        internal static MiningPost SelectedPost => Visible ? active.post : null;
        /// <summary>
        /// True for the request this panel last sent, even after it has stopped waiting for it. An
        /// empty Guid never matches, so commands sent without a request id are never claimed.
        /// </summary>
        internal static bool Quiet(Guid request) =>
            (bool)active && request != Guid.Empty && active.lastSent == request;
        internal static void Close()
        {
            // Destroying at once runs OnDestroy now, so the old panel unsubscribes and clears
            // active before OpenPost assigns its replacement.
            if ((bool)active) Object.DestroyImmediate(active.gameObject);
        }

        private MiningPost post;
        /// <summary>
        /// Filled by HaulerUI.Tabs: index 0 is the Ores page and index 1 is the Storage page.
        /// </summary>
        private readonly GameObject[] pages = new GameObject[2];
        private Text counts, pickaxeName, status, note, renewalValue;
        private InfoTip pickaxeTip, renewalTip;
        private GameObject renewalRow;
        private Button pickaxeCross, apply, close;

        /// <summary>
        /// The radius error this panel last showed, so DraftChanged can tell its own message apart
        /// from a save result.
        /// </summary>
        private string validation = "";
        private InputField radiusInput;
        private readonly Text[] storageLabels = new Text[6];
        private readonly Button[] assign = new Button[6], unassign = new Button[6], filter = new Button[6];
        private readonly Text[] oreLabels = new Text[MiningOreFilter.Ores.Length];
        private readonly Image[] oreBoxes = new Image[MiningOreFilter.Ores.Length];
        private readonly GameObject[] oreTicks = new GameObject[MiningOreFilter.Ores.Length];
        private Button[] tabs;
        /// <summary>
        /// next is the time of the next refresh. statusUntil is when a timed status message clears,
        /// where 0 means it never does. sentAt starts the 12-second wait for a save reply.
        /// </summary>
        private float next, statusUntil, sentAt;
        /// <summary>
        /// The baseline holds the saved values, and draftMask is the edited ore mask. sentRadius is
        /// kept so that a successful save can adopt exactly the radius that went out.
        /// </summary>
        private int baselineRadius, baselineMask, draftMask, sentRadius;
        private long baselineRevision, sentRevision;
        /// <summary>
        /// pending is set only while a save is unanswered. lastSent stays set after that so Quiet
        /// can still recognise the request.
        /// </summary>
        private Guid pending, lastSent;

        // The worker order, for the count line.
        private static readonly string[] Order = { "working", "going to a chest", "handing over items",
            "looking for work", "recovering items", "idle", "empty" };

        /// <summary>
        /// Does nothing for a missing post, on a headless instance or without a front GUI layer.
        /// Any open selection and any old panel are ended first.
        /// </summary>
        internal static void OpenPost(MiningPost post)
        {
            if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront)
                return;
            MiningSelection.Cancel();
            Close();
            GameObject canvas = HaulerUI.Root("Fenvelor mining post", 700f, Height);
            active = canvas.AddComponent<MiningPanel>();
            active.post = post;
            MiningMapRing.Focus(post);
            HaulerInput.Capture();
            // The subscription comes before the build. If BuildPost throws, destroying the canvas
            // runs OnDestroy, which unsubscribes and clears active before the exception is
            // rethrown.
            if ((bool)MiningNetwork.Instance) MiningNetwork.Instance.Completed += active.Completed;
            try { active.BuildPost(); }
            catch { Object.DestroyImmediate(canvas); throw; }
        }

        private static Text LeftLabel(Transform parent, string text, float left, float y, float width,
            float height = 30f, int size = 16)
        {
            // HaulerUI.Label positions by centre, so the left edge is turned into a centre: left
            // -307 with width 120 gives a centre of -247.
            return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
        }

        // Where an info tip goes: past the rendered label, with a small gap.
        private static float After(Text label, float left, float fallback)
        {
            float width = label.preferredWidth;
            if (width < 10f) width = fallback;   // not laid out yet, so a known minimum
            // The tip is placed 9 units past the label's end. With left -250 and a label not yet
            // laid out, a fallback of 86 puts it at -250 + 86 + 9 = -155.
            return left + width + 2f + 7f;
        }

        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            Button button = HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
            ((Graphic)button.GetComponentInChildren<Text>()).color = HaulerPanel.Cross;
            return button;
        }

        private static Image Box(Transform parent, string name, float x, float y, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.sizeDelta = Vector2.one * size;
            rect.anchoredPosition = new Vector2(x, y);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Boxes ignore raycasts, so a click on the checkbox reaches the row's Button
            // underneath.
            image.raycastTarget = false;
            return image;
        }

        // -------------------------------------------------------------
        // Build
        // -------------------------------------------------------------
        private void BuildPost()
        {
            // The ZDO is read once here and is applied by Load after every control exists.
            ZDO z = post.View.GetZDO();
            PostWorkButton.Add(transform, post.View, WorkY);

            counts = LeftLabel(transform, "", Left, CountsY, 614f, 28f, 15);
            counts.resizeTextForBestFit = true; counts.resizeTextMinSize = 11; counts.resizeTextMaxSize = 15;

            float pickaxeTipLeft = After(LeftLabel(transform, "Pickaxe", Left, PickaxeY, 120f), Left, 58f);
            pickaxeTip = InfoTip.Add(transform, new Vector2(pickaxeTipLeft, PickaxeY + 5f),
                PickaxeTip, 380f, 96f, true, InfoSize);
            // The pickaxe name starts just past the info tip, so the row reads as "Pickaxe", then
            // the tip, then ": name".
            pickaxeName = LeftLabel(transform, "", pickaxeTipLeft + 7f + 1f, PickaxeY, 400f, 30f, 16);
            pickaxeCross = Cross(transform, 285f, PickaxeY, () => Send(MiningNetwork.Action.ReturnTool));

            tabs = HaulerUI.Tabs(transform, new[] { "Ores", "Storage" }, TabY, pages,
                ShowPage);

            Transform mining = pages[0].transform;
            float radiusTipLeft = After(LeftLabel(mining, "Radius (m)", OresLeft, RadiusY, 130f, 36f, 18), OresLeft, 86f);
            InfoTip.Add(mining, new Vector2(radiusTipLeft, RadiusY + 5f), RadiusTip,
                380f, 76f, true, InfoSize);
            radiusInput = HaulerUI.Input(mining, "", radiusTipLeft + 7f + InfoSize + 56f, RadiusY, 112f, true);
            // Four characters allow every radius up to 1000 m.
            radiusInput.characterLimit = 4;
            // Every keystroke revalidates the draft and updates the Save button.
            radiusInput.onValueChanged.AddListener(_ => DraftChanged());

            // The ore filter: one tickable row per ore, headed by its info tip.
            Text oresLabel = LeftLabel(mining, "Ores to mine", OresLeft, OresY, 160f, 30f, 18);
            InfoTip.Add(mining, new Vector2(After(oresLabel, OresLeft, 104f), OresY + 5f), OresTip, 380f, 60f,
                true, InfoSize);
            for (int i = 0; i < MiningOreFilter.Ores.Length; i++)
            {
                // Each click lambda captures its own copy of the index; capturing i would give
                // every row the loop's final value.
                int index = i;
                MiningOreFilter.Ore ore = MiningOreFilter.Ores[i];
                // Ores fill columns of three. Index 4 lands in column 1 (x = -250 + 300 = 50) and
                // row 1 (y = -16 - 36 = -52).
                float x = OresLeft + i / 3 * OreColumn, y = OreTop - i % 3 * OrePitch;
                GameObject row = new GameObject("Ore " + ore.Item,
                    typeof(RectTransform), typeof(Image), typeof(Button));
                row.transform.SetParent(mining, false);
                RectTransform rowRect = (RectTransform)row.transform;
                rowRect.sizeDelta = new Vector2(250f, 32f);
                // The row is centred 125 to the right of x, so its 250-wide body starts at x.
                rowRect.anchoredPosition = new Vector2(x + 125f, y);
                // A clear image gives the Button a hit area across the whole row.
                row.GetComponent<Image>().color = Color.clear;
                row.GetComponent<Button>().onClick.AddListener(() => ToggleOre(index));
                Image box = Box(row.transform, "Checkbox", -116f, 0f, 18f, CheckFrame);
                // An 18-unit frame around a 14-unit inside leaves a 2-unit border, and
                // DraftChanged recolours only the inside.
                oreBoxes[i] = Box(box.transform, "Inside", 0f, 0f, 14f, CheckOff);
                GameObject mark = new GameObject("Tick", typeof(RectTransform));
                mark.transform.SetParent(oreBoxes[i].transform, false);
                oreTicks[i] = mark;
                Color tickColor = new Color(0.07f, 0.2f, 0.07f);
                ((Graphic)Box(mark.transform, "Tick", -3f, -1.25f, 1f, tickColor)).rectTransform.sizeDelta = new Vector2(6f, 2.4f);
                mark.transform.GetChild(0).localEulerAngles = new Vector3(0f, 0f, -49f);
                ((Graphic)Box(mark.transform, "Tick", 1.5f, 0.25f, 1f, tickColor)).rectTransform.sizeDelta = new Vector2(10.3f, 2.4f);
                mark.transform.GetChild(1).localEulerAngles = new Vector3(0f, 0f, 47f);
                Image sprite = HaulerFilterButton.Icon(row.transform, ore.Item + " icon",
                    new Vector2(-82f, 0f), 28f);
                // ObjectDB may not be loaded yet; without an item or a sprite, the icon is simply
                // disabled.
                GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ore.Item) : null;
                sprite.sprite = HaulerUI.Icon(item ? item.GetComponent<ItemDrop>()?.m_itemData : null);
                sprite.enabled = sprite.sprite;
                oreLabels[i] = LeftLabel(row.transform, MiningOreFilter.Label(ore), -61f, 0f, 186f, 30f, 17);
            }

            // One parent for the label, tip and value, so that RefreshPost can show or hide the
            // whole renewal line at once.
            renewalRow = new GameObject("Renewal", typeof(RectTransform));
            renewalRow.transform.SetParent(mining, false);
            float renewalTipLeft = After(LeftLabel(renewalRow.transform, "Renewal", OresLeft, RenewalY, 120f), OresLeft, 64f);
            renewalTip = InfoTip.Add(renewalRow.transform, new Vector2(renewalTipLeft, RenewalY + 5f),
                "", 440f, 120f, true, InfoSize);
            renewalValue = LeftLabel(renewalRow.transform, "", renewalTipLeft + 7f + 1f, RenewalY, 400f, 30f, 16);

            // The note shares the status line's position; SetStatus hides it whenever the status
            // has text.
            note = LeftLabel(mining, "", Left, StatusY, 614f, 40f, 15);

            Transform stock = pages[1].transform;
            for (int i = 0; i < 6; i++)
            {
                // Row 5 sits at 49 - 5 × 46 = -181.
                int index = i; float y = RowTop - i * RowPitch;
                storageLabels[i] = LeftLabel(stock, "", Left, y, 352f, RowHeight, 16);
                assign[i] = HaulerUI.Button(stock, "Assign", 106f, y, 106f, () => Assign(index), 32f);
                filter[i] = HaulerUI.Button(stock, "Filter", 200f, y, 72f, () => Filter(index), 32f);
                // Removes the chest link at this slot index.
                unassign[i] = Cross(stock, 285f, y, () => Send(MiningNetwork.Action.Remove, index));
            }

            status = LeftLabel(transform, "", Left, StatusY, 614f, 40f, 16);
            status.resizeTextForBestFit = true; status.resizeTextMinSize = 11; status.resizeTextMaxSize = 16;
            apply = HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
            close = HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);

            // Load runs before the first refresh, so the draft controls start from the saved
            // values.
            Load(z);
            ShowPage(0);
            RefreshPost();
        }

        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            // Save and the status line apply only to the Ores page. On the Storage page, Close
            // moves to the centre.
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition = new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        // A message with a duration clears itself; the note shows only while the
        // status line is empty.
        private void SetStatus(string message, float seconds = 0f)
        {
            status.text = message ?? "";
            // A duration of zero leaves the message in place until something replaces it;
            // otherwise Update clears it once the time passes.
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
            if ((bool)note) note.enabled = status.text.Length == 0;
        }

        /// <summary>
        /// Bit i is set when ore i is skipped. With ores 0 and 2 skipped, the mask is 0b101 = 5. A
        /// cleared bit means the ore is mined.
        /// </summary>
        internal static int Mask(HashSet<string> skipped)
        {
            int mask = 0;
            for (int i = 0; i < MiningOreFilter.Ores.Length; i++)
                if (skipped.Contains(MiningOreFilter.Ores[i].Item)) mask |= 1 << i;
            return mask;
        }

        // The radius fits an int; round rather than truncate a ZDO set from elsewhere.
        private static int SavedRadius(ZDO z) => Mathf.RoundToInt(MiningPost.Radius(z));

        private void Load(ZDO z)
        {
            // Resets both the baseline and the draft to the ZDO, which discards any ore edits not
            // yet sent.
            baselineRadius = SavedRadius(z);
            baselineMask = draftMask = Mask(MiningOreFilter.Skipped(z));
            baselineRevision = MiningPost.SettingsRevision(z);
            radiusInput.text = baselineRadius.ToString();
            // Run explicitly so the checkboxes, colours and Save button match the reloaded mask.
            DraftChanged();
        }

        private int DraftRadius()
        {
            // Returns -1 for anything unparseable or out of range. With a limit of 250, " 120 "
            // gives 120 after trimming, while "300" and "9" both give -1.
            int max = Mathf.RoundToInt(MiningPost.Limit(post.View.GetZDO()));
            return int.TryParse(radiusInput.text.Trim(), out int value) && value >= (int)10f && value <= max
                ? value : -1;
        }

        /// <summary>
        /// An invalid radius blocks Save even when only the ore mask has changed.
        /// </summary>
        private bool Edited() => DraftRadius() > 0 && (DraftRadius() != baselineRadius || draftMask != baselineMask);

        private void DraftChanged()
        {
            // Guards against calls made while BuildPost is still running, before the status line
            // exists.
            if (!status) return;
            // Save stays off while a save is pending.
            apply.interactable = pending == Guid.Empty && Edited();
            // Only replace our own message, never a save's confirmation.
            string problem = DraftRadius() > 0
                ? "" : "Radius: " + 10f.ToString("0") + "–" + MiningPost.Limit(post.View.GetZDO()).ToString("0") + " m.";
            if (problem.Length > 0)
            {
                SetStatus(problem, 0f);
            }
            else if (status.text == validation)
            {
                SetStatus("", 0f);
            }
            // Remembered so the next call can recognise and clear this exact message.
            validation = problem;
            for (int i = 0; i < oreBoxes.Length; i++)
            {
                // A cleared bit is drawn as ticked: green inside, tick shown, white label.
                bool ticked = (draftMask & (1 << i)) == 0;
                oreBoxes[i].color = ticked ? CheckOn : CheckOff;
                oreTicks[i].SetActive(ticked);
                oreLabels[i].color = ticked ? Color.white : Grey;
            }
        }

        private void ToggleOre(int index)
        {
            // Ore edits are locked while a save is pending, because Completed adopts the current
            // draftMask as the new baseline.
            if (pending != Guid.Empty) return;
            // XOR flips one ore. Toggling index 1 on a mask of 5 gives 7, and toggling it again
            // gives 5.
            draftMask ^= 1 << index;
            DraftChanged();
        }

        private void Apply()
        {
            int radius = DraftRadius();
            if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post.View ||
                !post.View.IsValid() || !MiningNetwork.Instance)
                return;
            ZDO z = post.View.GetZDO();
            // The radius and the ore mask go out together in one Radius command: Amount carries
            // the radius, X carries the mask, and Revision is the settings revision the edit was
            // based on.
            MiningNetwork.Command send = new MiningNetwork.Command
            {
                Request = Guid.NewGuid(), Action = MiningNetwork.Action.Radius, Subject = z.m_uid,
                Revision = MiningPost.SettingsRevision(z), Amount = radius, X = draftMask
            };
            pending = lastSent = send.Request;
            sentAt = Time.unscaledTime;
            sentRevision = send.Revision;
            sentRadius = radius;
            // A false return means nothing was sent. Clearing pending straight away lets the
            // player press Save again.
            if (!MiningNetwork.Instance.Request(send))
            {
                pending = Guid.Empty;
                SetStatus("No connection. Press Save changes once you're connected again.", 0f);
            }
            else SetStatus("Saving... You can close this window; the save still goes through.");
            DraftChanged();
        }

        private void Completed(Guid request, string message)
        {
            // Ignores replies to other requests, including a save that already timed out in
            // Update.
            if (request != pending) return;
            pending = Guid.Empty;
            if (message.StartsWith(Saved, StringComparison.Ordinal))
            {
                // What was sent becomes the new baseline, so Save turns off until something
                // changes again.
                baselineRadius = sentRadius;
                baselineMask = draftMask;
                // The baseline revision is set one past the revision that was sent. RefreshPost's
                // reload check then treats this panel's own save as already loaded and reloads
                // only for later changes.
                baselineRevision = sentRevision + 1L;
                SetStatus(message, 3f);
            }
            else SetStatus(message);   // a failure stays until the next action
            DraftChanged();
        }

        private void Update()
        {
            // Destroy is deferred to the end of the frame, and OnDestroy then unsubscribes and
            // releases input.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject); return;
            }
            if (!post || !post.View || !post.View.IsValid() ||
                (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude > 8f * 8f)
            {
                Destroy(gameObject); return;
            }
            // After 12 seconds with no reply, the panel stops waiting so that Save can be pressed
            // again.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                pending = Guid.Empty;   // the confirmation never came; the save may still land
                SetStatus("Not sure the save went through. Press Save changes to send it again.");
                DraftChanged();
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil)
                SetStatus("");
            // The full refresh runs at most twice a second, while the checks above run every
            // frame.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            RefreshPost();
        }

        private void RefreshPost()
        {
            ZDO z = post.View.GetZDO();
            bool enabled = PostWork.Enabled(z);
            int capacity = MiningAttachment.WorkerSlots(z);

            // Adopts settings saved elsewhere only when nothing is pending and the draft still
            // equals the baseline, so the player's unsaved edits are never overwritten.
            if (pending == Guid.Empty && MiningPost.SettingsRevision(z) > baselineRevision &&
                DraftRadius() == baselineRadius && draftMask == baselineMask)
                Load(z);

            // Living workers always show. Dead or empty slots show only below the current
            // capacity: with capacity 2, a dead worker in slot 3 is hidden.
            List<MiningState> sivs = MiningRecord.Slots(z).Select(MiningRecord.Peek)
                .Where(s => s != null && (s.Living || s.Slot < capacity)).OrderBy(s => s.Slot).ToList();
            counts.text = Counts(sivs.Select(s => Activity(s, enabled)));

            ItemDrop.ItemData tool = MiningPost.ReadTool(z);
            pickaxeName.text = ": " + (tool == null ? "none" : Localization.instance.Localize(tool.m_shared.m_name));
            pickaxeTip.SetText(PickaxeTip + (tool == null ? "" :
                "\nThis one is tier " + tool.m_shared.m_toolTier + "."));
            // The return cross works only when a pickaxe is fitted and the network exists.
            pickaxeCross.interactable = tool != null && (bool)MiningNetwork.Instance;

            MiningTargets.Survey survey = MiningTargets.Count(z);
            note.text = Note(survey);

            // Only while mining unlocked something: a pickaxe too weak for the deeper
            // ores alone is no reason to explain how mined ground comes back.
            MiningRenewal.Round renewal = MiningRenewal.State(z);
            bool paid = renewal != null && renewal.Paid.Count > 0;
            bool ready = renewal != null && renewal.Due.Count > 0;
            renewalRow.SetActive(paid || ready || (survey != null && survey.Problem == null && survey.Crypts.Count > 0));
            if (renewalRow.activeSelf) {
                // Paid renewal takes priority over due renewal. One paid crypt reads ": renewing 1
                // crypt", and three due crypts with none paid read ": 3 crypts ready".
                renewalValue.text = ": " + (paid ? "renewing " + Crypts(renewal.Paid.Count) : ready ? Crypts(renewal.Due.Count) + " ready" : "not yet");
                renewalTip.SetText(MiningRenewal.Describe(z));
            }

            RefreshStorage(z, MiningOutputs.Of(z));
        }

        private static string Crypts(int count) => count + (count == 1 ? " crypt" : " crypts");

        // "Orebringers: 2 working · 1 idle". Idle includes workers held by the off switch.
        internal static string Counts(IEnumerable<string> activities)
        {
            // Maps Activity's labels onto the words in Order, groups equal words and sorts them by
            // Order, with unknown words last. {"Vacant", "Looking for work", "Working"} gives
            // "Orebringers: 1 working · 1 looking for work · 1 empty".
            List<string> words = activities.Select(a => a == "Vacant" ? "empty"
                : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant()).ToList();
            if (words.Count == 0) return "Orebringers: none yet";
            return "Orebringers: " + string.Join(" · ", words.GroupBy(w => w)
                .OrderBy(g => Array.IndexOf(Order, g.Key) < 0 ? Order.Length : Array.IndexOf(Order, g.Key))
                .Select(g => g.Count() + " " + g.Key));
        }

        internal static string Note(MiningTargets.Survey survey)
        {
            // Checks are made in priority order, and only the first one that applies is shown.
            // Nothing in range reads as blank while some targets are still unbuilt.
            if (survey == null || survey.Problem != null) return "";
            if (survey.Deposits == 0 && survey.Dungeons == 0)
                return survey.Unbuilt > 0 ? "" : "Nothing left to mine in range.";
            if (survey.Locked > 0)
                return survey.Locked + (survey.Locked == 1 ? " deposit needs" : " deposits need")
                    + " a tier " + survey.LockedTier + " pickaxe.";
            if (survey.Skipped > 0 && survey.Skipped >= survey.Deposits && survey.Dungeons == 0)
                return "Every ore left in range is unticked.";
            return "";
        }

        internal static string Activity(MiningState s, bool enabled)
        {
            // A living worker with work switched off and no current action reads as held, whatever
            // its phase. Phases not listed below fall through to "Idle".
            if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
            switch (s.Phase)
            {
                case MiningState.Step.Travel: case MiningState.Step.Dig: case MiningState.Step.Extract:
                case MiningState.Step.Gather: return "Working";
                case MiningState.Step.Deliver: return "Going to a chest";
                case MiningState.Step.Search: return "Looking for work";
                case MiningState.Step.Exchange: return "Handing over items";
                case MiningState.Step.Recover: case MiningState.Step.Dropping: return "Recovering items";
                case MiningState.Step.Vacant: case MiningState.Step.Dead: return "Vacant";
                default: return "Idle";
            }
        }

        private void RefreshStorage(ZDO z, MiningOutputs outputs)
        {
            // Without outputs, every slot reads as empty and Assign is disabled.
            bool open = outputs != null;
            int linked = open ? outputs.Chests.Count : 0;
            for (int i = 0; i < 6; i++)
            {
                // Linked chests fill the first slots. With 2 links, slots 0 and 1 show chests, and
                // the rest offer Assign.
                bool has = i < linked;
                string prefix = "Chest " + (i + 1) + ": ";
                assign[i].interactable = open && MiningNetwork.Instance;
                assign[i].GetComponentInChildren<Text>().text = has ? "Replace" : "Assign";
                unassign[i].interactable = has && MiningNetwork.Instance;
                // Filter starts disabled and is enabled only once the slot's chest resolves.
                filter[i].interactable = false;
                if (!has) { storageLabels[i].text = prefix + "Empty slot"; continue; }

                FarmStorageState.Link link = outputs.Chests[i];
                string problem = MiningOutputs.Validate(z, link, out Container chest);
                HaulerFilter structural = chest ? WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO()) : null;
                filter[i].interactable = chest != null;
                // The second line shows the validation problem if there is one. Otherwise it shows
                // a hint for an unset chest, or else the distance from the shrine plus the chest's
                // filter summary.
                storageLabels[i].text = prefix + HaulerUI.ChestName(link, chest)
                    + "\n" + (problem == null
                        ? (VaultHint.Unset(chest)
                            ? "No item yet: put one in to choose it"
                            : Vector3.Distance(z.GetPosition(), link.Position).ToString("0") + " m from shrine"
                              + (structural != null ? " · " + structural.Summary : ""))
                        : problem);
            }
        }

        private void Assign(int index)
        {
            // Both values are read before the window is destroyed. A slot that holds a chest is
            // passed on to be replaced; any other slot passes -1 to add a new link.
            MiningOutputs outputs = MiningOutputs.Of(post.View.GetZDO());
            ZDO zdo = post.View.GetZDO();
            Object.DestroyImmediate(gameObject);
            MiningSelection.Begin(zdo, outputs != null && index < outputs.Chests.Count ? index : -1);
        }

        private void Filter(int index)
        {
            MiningOutputs outputs = MiningOutputs.Of(post.View.GetZDO());
            // The window closes only when the chest resolves; otherwise the click does nothing.
            Container chest = outputs != null && index < outputs.Chests.Count
                ? FarmStorage.Resolve(outputs.Chests[index]) : null;
            if ((bool)chest)
            {
                Destroy(gameObject);
                HaulerFilterPanel.Open(chest);
            }
        }

        private void Send(MiningNetwork.Action action, int index = 0, int amount = int.MaxValue)
        {
            // Unlike Apply, this sets no Request id and so is not tracked: Completed ignores it,
            // and no pending state is set.
            if (!post || !post.View || !post.View.IsValid() || !MiningNetwork.Instance) return;
            ZDO z = post.View.GetZDO();
            MiningNetwork.Instance.Request(new MiningNetwork.Command
            {
                Action = action, Subject = z.m_uid, Revision = MiningPost.SettingsRevision(z),
                Index = index, Amount = amount
            });
        }

        private void OnDestroy()
        {
            // active is cleared only if it still points here, so a panel that has already replaced
            // this one stays registered.
            if ((bool)MiningNetwork.Instance) MiningNetwork.Instance.Completed -= Completed;
            if (ReferenceEquals(active, this)) active = null;
            // Pairs with HaulerInput.Capture in OpenPost.
            HaulerInput.Refresh();
        }
    }
}
