/*
 * Shows and edits one mining post's settings. OpenPost builds a single panel that the static
 * active field points to, and RefreshPost reads the post's ZDO every half second to redraw worker
 * counts, the fitted pickaxe and key, the renewal state and the six chest rows. The radius field
 * and ore ticks are a draft, held in the radius text and draftMask and compared against a baseline
 * loaded from the ZDO. Apply sends the draft as one network command tagged with a request id, and
 * the panel stays pending until Completed hears that id or twelve seconds pass. Update closes the
 * panel on Escape, on the player's death, or once the player is more than 8 m from the post.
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

namespace Fenvelor.Mining
{
    /// <summary>The mining post's panel: what its Orebringers are doing, the fitted pickaxe and key, the
    /// radius and ores to mine, and the chests their output goes to.</summary>
    internal sealed class MiningPanel : MonoBehaviour
    {
        /// <summary>
        /// OpenPost uses this as the root's height; the other layout constants are anchored
        /// positions and sizes inside that root.
        /// </summary>
        internal const float Height = 590f;
        private const float ButtonY = -249f;
        private const float StatusY = -208f;
        private const float TabY = 120f;
        private const float InfoSize = 14f;
        private const float WorkY = 239f;
        private const float CountsY = 192f;
        private const float PickaxeY = 160f;
        private const float Left = -307f;
        private const float RowTop = 69f;
        private const float RowPitch = 46f;
        private const float RowHeight = 44f;
        private const float OresLeft = -300f;
        private const float OreColumn = 205f;
        private const float OreWidth = 195f;
        private const float RadiusY = 77f;
        private const float OresY = 40f;
        private const float OreTop = 6f;
        private const float OrePitch = 30f;
        private const float RenewalY = -150f;
        private const int OreRows = 5;
        /// <summary>
        /// Completed treats any reply message that begins with this text as a successful save.
        /// </summary>
        internal const string Saved = "Changes saved.";

        // The checkbox is drawn from plain squares rather than taken from the game's sprites.
        private static readonly Color CheckFrame = new Color(0.85f, 0.82f, 0.74f);
        private static readonly Color CheckOn = new Color(0.56f, 0.82f, 0.56f);
        private static readonly Color CheckOff = new Color(0.08f, 0.08f, 0.09f);

        private static readonly Color Grey = new Color32(0x8C, 0x8C, 0x8C, 0xFF);

        private const string RadiusTip = "How far from the shrine the Orebringers look for ore: 10–250 m, or up to 1000 m with an Orebringer beacon.";
        private const string OresTip = "Unticked ores stay in the ground. Stone that comes with ore still comes. Jobs already started finish first.";
        private const string PickaxeTip = "Hold a pickaxe and use the shrine to fit it. The Orebringers mine what its tier allows. The red cross gives it back.";

        /// <summary>
        /// Holds at most one open panel. OpenPost sets it and OnDestroy clears it.
        /// </summary>
        private static MiningPanel active;

        // The order in which the activity counts are listed; anything else goes last.
        private static readonly string[] Order =
        {
            "working", "in the mine", "going to a chest", "handing over items",
            "looking for work", "recovering items", "idle", "empty"
        };
        /// <summary>
        /// HaulerUI.Tabs fills this array: slot 0 is the Ores page and slot 1 is the Storage page.
        /// </summary>
        private readonly GameObject[] pages = new GameObject[2];
        private MiningPost post;
        private Text counts;
        private Text pickaxeName;
        private Text keyName;
        private Text status;
        private Text note;
        private Text renewalValue;
        private InfoTip pickaxeTip;
        private InfoTip renewalTip;
        private GameObject renewalRow;
        private Button pickaxeCross;
        private Button keyCross;
        private Button apply;
        private Button close;
        private InputField radiusInput;
        private Button[] tabs;
        /// <summary>
        /// The unscaled time at which the next RefreshPost may run.
        /// </summary>
        private float next;
        /// <summary>
        /// Zero means the status text stays until it is replaced; otherwise it is the unscaled time
        /// at which the status clears.
        /// </summary>
        private float statusUntil;
        /// <summary>
        /// The time Apply sent its command, used for the twelve-second timeout in Update.
        /// </summary>
        private float sentAt;
        /// <summary>
        /// The saved radius and ore mask. The draft counts as edited only when it differs from
        /// these.
        /// </summary>
        private int baselineRadius;
        private int baselineMask;
        private int draftMask;
        /// <summary>
        /// The last validation message DraftChanged wrote. DraftChanged clears the status only
        /// while it still shows this text, so typing does not wipe a save result.
        /// </summary>
        private string validation = "";
        private long baselineRevision;
        /// <summary>
        /// The settings revision carried by the sent command; a successful reply sets the baseline
        /// revision one past it.
        /// </summary>
        private long sentRevision;
        private int sentRadius;
        /// <summary>
        /// Guid.Empty while no save is in flight. lastSent keeps the id after the reply arrives.
        /// </summary>
        private Guid pending;
        private Guid lastSent;
        /// <summary>
        /// One entry per chest row on the Storage page. There are always six rows.
        /// </summary>
        private readonly Text[] storageLabels = new Text[6];
        private readonly Button[] assign = new Button[6];
        private readonly Button[] unassign = new Button[6];
        private readonly Button[] filter = new Button[6];
        /// <summary>
        /// One entry per ore, in MiningOreFilter.Ores order.
        /// </summary>
        private readonly Text[] oreLabels = new Text[MiningOreFilter.Ores.Length];
        private readonly Image[] oreBoxes = new Image[MiningOreFilter.Ores.Length];
        private readonly GameObject[] oreTicks = new GameObject[MiningOreFilter.Ores.Length];

        /// <summary>
        /// The Unity bool check also treats a destroyed panel as not visible.
        /// </summary>
        internal static bool Visible => active && active.isActiveAndEnabled;
        internal static MiningPost SelectedPost => Visible ? active.post : null;

        /// <summary>
        /// True only for the non-empty id that this panel's Apply last sent. Commands from Send
        /// carry no id, so they never match. lastSent is not cleared on completion, so this stays
        /// true after the reply arrives.
        /// </summary>
        internal static bool Quiet(Guid request) =>
            active && request != Guid.Empty && active.lastSent == request;

        /// <summary>
        /// Destroys immediately so the old panel's OnDestroy runs (unsubscribing and clearing
        /// active) before OpenPost assigns a new panel to active.
        /// </summary>
        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        /// <summary>
        /// Does nothing for a missing post, on a headless build, or without a custom GUI front. The
        /// Completed handler is subscribed before BuildPost, and if building throws, destroying the
        /// root runs OnDestroy, which unsubscribes again and clears active before the exception is
        /// rethrown.
        /// </summary>
        internal static void OpenPost(MiningPost post)
        {
            if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            MiningSelection.Cancel();
            Close();
            var root = HaulerUI.Root("Fenvelor mining post", 700f, Height);
            active = root.AddComponent<MiningPanel>();
            active.post = post;
            MiningMapRing.Focus(post);
            HaulerInput.Capture();
            if (MiningNetwork.Instance) MiningNetwork.Instance.Completed += active.Completed;
            try { active.BuildPost(); }
            catch { DestroyImmediate(root); throw; }
        }

        private static Text LeftLabel(Transform parent, string text, float left, float y, float width,
            float height = 30f, int size = 16)
        {
            // HaulerUI.Label positions by the centre, so the centre is the left edge plus half the
            // width. For example, left -307 with width 614 centres the label at 0.
            return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
        }

        // Where a field follows a label: just past the label's text, or past a fallback width while the
        // label has no width of its own yet.
        private static float After(Text label, float left, float fallback)
        {
            // For example, a label 50 wide at -307 puts the field at -307 + 50 + 9 = -248. A label
            // that still reports 0 with fallback 58 gives -240.
            var width = label.preferredWidth;
            if (width < 10f) width = fallback;
            return left + width + 2f + 7f;
        }

        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            // A red ✕ button. The pickaxe, key and chest-row crosses all use it.
            var cross = HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
            cross.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            return cross;
        }

        private static Image Box(Transform parent, string name, float x, float y, float size, Color color)
        {
            // A flat coloured square centred at (x, y). raycastTarget is off so the squares take
            // no clicks of their own.
            var box = new GameObject(name, typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            var rect = (RectTransform)box.transform;
            rect.sizeDelta = Vector2.one * size;
            rect.anchoredPosition = new Vector2(x, y);
            var image = box.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private void BuildPost()
        {
            // Builds the header first, then the two tab pages, then the status and buttons. Load,
            // ShowPage and RefreshPost come last because they use widgets made above.
            var z = post.View.GetZDO();
            // The post's work button sits above this panel.
            PostWorkButton.Add(transform, post.View, WorkY);
            // Built to the panel's size and shrunk to fit, because a string that is silently cut off is
            // worse than one that is slightly smaller.
            counts = LeftLabel(transform, "", Left, CountsY, 614f, 28f, 15);
            counts.resizeTextForBestFit = true;
            counts.resizeTextMinSize = 11;
            counts.resizeTextMaxSize = 15;
            // The tip icon sits just past the "Pickaxe" label, and the pickaxe name starts 8 units
            // past the tip.
            float pickaxe = After(LeftLabel(transform, "Pickaxe", Left, PickaxeY, 120f), Left, 58f);
            pickaxeTip = InfoTip.Add(transform, new Vector2(pickaxe, PickaxeY + 5f),
                PickaxeTip, 380f, 96f);
            pickaxeName = LeftLabel(transform, "", pickaxe + 7f + 1f, PickaxeY, 200f);
            pickaxeName.resizeTextForBestFit = true;
            pickaxeName.resizeTextMinSize = 11;
            pickaxeName.resizeTextMaxSize = 16;
            // The cross asks the network to give the fitted pickaxe back; RefreshPost enables it
            // only while a pickaxe is fitted.
            pickaxeCross = Cross(transform, -18f, PickaxeY, () => Send(MiningNetwork.Action.ReturnTool));

            // Second, after the pickaxe rather than underneath it, so the two cost one row between them.
            float key = After(LeftLabel(transform, "Key", 12f, PickaxeY, 60f), 12f, 30f);
            InfoTip.Add(transform, new Vector2(key, PickaxeY + 5f),
                "A dungeon key (the Swamp key) put in here opens the locked gates of the " +
                "dungeons in this shrine's radius when its workers or its Hearthguards " +
                "need to get in. It is never used up; the red cross gives it back.",
                380f, 76f);
            keyName = LeftLabel(transform, "", key + 7f + 1f, PickaxeY, 200f);
            keyName.resizeTextForBestFit = true;
            keyName.resizeTextMinSize = 11;
            keyName.resizeTextMaxSize = 16;
            keyCross = Cross(transform, 285f, PickaxeY, () => Send(MiningNetwork.Action.ReturnKey));

            // The tab buttons call ShowPage with their page index.
            tabs = HaulerUI.Tabs(transform, new[] { "Ores", "Storage" }, TabY, pages, ShowPage);

            // The first page: how far the Orebringers look and which ores they mine.
            var ores = pages[0].transform;

            float radius = After(LeftLabel(ores, "Radius (m)", OresLeft, RadiusY, 130f, 36f, 18), OresLeft, 86f);
            InfoTip.Add(ores, new Vector2(radius, RadiusY + 5f), RadiusTip, 380f, 76f);
            // The input starts past the label, the gap, the tip icon and a further 56 units.
            radiusInput = HaulerUI.Input(ores, "", radius + 7f + InfoSize + 56f, RadiusY, 112f);
            // Four characters are enough for the largest allowed radius, 1000.
            radiusInput.characterLimit = 4;
            // Each keystroke re-validates the radius and updates the Save button.
            radiusInput.onValueChanged.AddListener(_ => DraftChanged());
            // The column wraps in the order MiningOreFilter lists them, which is also the order of the
            // bits in the ore mask.
            var oresLabel = LeftLabel(ores, "Ores to mine", OresLeft, OresY, PickaxeY, OrePitch, 18);
            InfoTip.Add(ores, new Vector2(After(oresLabel, OresLeft, 104f), OresY + 5f),
                OresTip, 380f, 76f);
            for (int index = 0; index < MiningOreFilter.Ores.Length; index++)
            {
                // The index is copied so each row's click handler keeps its own ore.
                int slot = index;
                var ore = MiningOreFilter.Ores[index];
                float column = OreWidth * 0.5f;
                // Five ores per column, filling down and then across. For example, index 7 is
                // column 1 and row 2, so x = -300 + 205 = -95 and y = 6 - 60 = -54; the row's
                // centre is then x + 97.5.
                float x = OresLeft + (index / OreRows) * OreColumn;
                float y = OreTop - (index % OreRows) * OrePitch;
                var row = new GameObject("Ore " + ore.Item, typeof(RectTransform),
                    typeof(Image), typeof(Button));
                row.transform.SetParent(ores, false);
                var rowRect = (RectTransform)row.transform;
                rowRect.sizeDelta = new Vector2(OreWidth, 28f);
                rowRect.anchoredPosition = new Vector2(x + column, y);
                // The whole row is the button. The tick is drawn from plain squares over the box.
                row.GetComponent<Image>().color = Color.clear;
                row.GetComponent<Button>().onClick.AddListener(() => ToggleOre(slot));
                // An 18-unit frame with a 14-unit inner square leaves a 2-unit border.
                var box = Box(row.transform, "Checkbox", -column + 9f, 0f, 18f, CheckFrame);
                oreBoxes[index] = Box(box.transform, "Inside", 0f, 0f, InfoSize, CheckOff);
                // Two tilted strips make the tick. The pair is a child of its own so it can be switched
                // on and off together.
                var tick = new GameObject("Tick", typeof(RectTransform));
                tick.transform.SetParent(oreBoxes[index].transform, false);
                oreTicks[index] = tick;
                var dark = new Color(0.07f, 0.20f, 0.07f);
                // Each strip is made 1 unit square and then resized. GetChild(0) and GetChild(1)
                // are these two strips, in the order they were created.
                var short_ = Box(tick.transform, "Tick", -3f, -1.25f, 1f, dark);
                short_.rectTransform.sizeDelta = new Vector2(6f, 2.4f);
                tick.transform.GetChild(0).localEulerAngles = new Vector3(0f, 0f, -49f);
                var tail = Box(tick.transform, "Tick", 1.5f, 0.25f, 1f, dark);
                tail.rectTransform.sizeDelta = new Vector2(10.3f, 2.4f);
                tick.transform.GetChild(1).localEulerAngles = new Vector3(0f, 0f, 47f);
                var icon = HaulerFilterButton.Icon(row.transform, ore.Item + " icon",
                    new Vector2(-column + 43f, 0f), 26f);
                // Without an ObjectDB or a matching prefab the sprite is null, and the icon is
                // hidden.
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ore.Item) : null;
                icon.sprite = HaulerUI.Icon(prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null);
                icon.enabled = icon.sprite;
                oreLabels[index] = LeftLabel(row.transform, MiningOreFilter.Label(ore), -column + 62f, 0f,
                    133f, 28f, 16);
                oreLabels[index].resizeTextForBestFit = true;
                oreLabels[index].resizeTextMinSize = 12;
                oreLabels[index].resizeTextMaxSize = 16;
            }
            // The renewal row is shown only when there is something to say about renewals.
            renewalRow = new GameObject("Renewal", typeof(RectTransform));
            renewalRow.transform.SetParent(ores, false);
            float renewalLeft = After(LeftLabel(renewalRow.transform, "Renewal", OresLeft, RenewalY, 120f), OresLeft, 64f);
            renewalTip = InfoTip.Add(renewalRow.transform, new Vector2(renewalLeft, RenewalY + 5f),
                "", 440f, 120f);
            renewalValue = LeftLabel(renewalRow.transform, "", renewalLeft + 7f + 1f,
                RenewalY, 400f);

            // The note shares its spot with the status. SetStatus shows the note only while the
            // status is empty.
            note = LeftLabel(ores, "", Left, StatusY, 614f, OresY, 15);
            var storage = pages[1].transform;
            for (int slot = 0; slot < 6; slot++)
            {
                int index = slot;
                // Rows step down 46 units from 69, so slot 5 sits at -161.
                float y = RowTop - slot * RowPitch;
                storageLabels[slot] = LeftLabel(storage, "", Left, y, 352f, RowHeight, 16);
                assign[slot] = HaulerUI.Button(storage, "Assign", 106f, y, 106f,
                    () => Assign(index), 32f);
                filter[slot] = HaulerUI.Button(storage, "Filter", 200f, y, 72f,
                    () => Filter(index), 32f);
                // The cross sends Remove for this row's index. RefreshStorage enables it only on a
                // filled row.
                unassign[slot] = Cross(storage, 285f, y, () => Send(MiningNetwork.Action.Remove, index));
            }

            // Save changes and its status belong to the Ores page only.
            status = LeftLabel(transform, "", Left, StatusY, 614f, OresY, 16);
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;
            apply = HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
            // Destroy is deferred to the end of the frame; OnDestroy does the cleanup.
            close = HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
            // Load fills the draft from the saved settings. RefreshPost runs at once so the panel
            // does not open blank for half a second.
            Load(z);
            ShowPage(0);
            RefreshPost();
        }

        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            // With Save hidden on the Storage page, Close moves to the centre.
            apply.gameObject.SetActive(page == 0);
            status.gameObject.SetActive(page == 0);
            close.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(page == 0 ? 80f : 0f, ButtonY);
        }

        private void SetStatus(string message, float seconds = 0f)
        {
            // A duration of zero keeps the message until something replaces it; a positive
            // duration lets Update clear it.
            status.text = message ?? "";
            statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
            if (note) note.enabled = status.text.Length == 0;
        }

        // Each set bit is an ore, by its index in MiningOreFilter.Ores, that is skipped.
        internal static int Mask(HashSet<string> skipped)
        {
            // For example, if the ores at indices 0 and 2 are skipped, the mask is 0b101, which is
            // 5.
            int mask = 0;
            for (int index = 0; index < MiningOreFilter.Ores.Length; index++)
                if (skipped.Contains(MiningOreFilter.Ores[index].Item)) mask |= 1 << index;
            return mask;
        }

        // Rounding where the box is read: casting straight would floor it, so an ordinary 75 came out 74.
        private static int SavedRadius(ZDO z)
        {
            return Mathf.RoundToInt(MiningPost.Radius(z));
        }

        private void Load(ZDO z)
        {
            // Resets both baseline and draft to the saved values, which discards any unsaved
            // edits.
            baselineRadius = SavedRadius(z);
            baselineMask = draftMask = Mask(MiningOreFilter.Skipped(z));
            baselineRevision = MiningPost.SettingsRevision(z);
            // Setting the text fires onValueChanged only when the text changes, so DraftChanged is
            // also called directly below.
            radiusInput.text = baselineRadius.ToString();
            DraftChanged();
        }

        private int DraftRadius()
        {
            // Returns -1 for text that is not a number or lies outside 10 up to the post's limit.
            // For example, " 75 " gives 75, "5" gives -1, and with a limit of 250, "300" gives -1.
            int maximum = Mathf.RoundToInt(MiningPost.Limit(post.View.GetZDO()));
            return int.TryParse(radiusInput.text.Trim(), out var value) &&
                value >= 10 && value <= maximum ? value : -1;
        }

        /// <summary>
        /// An invalid radius never counts as an edit, so ore changes cannot be saved while the
        /// radius is out of range.
        /// </summary>
        private bool Edited() =>
            DraftRadius() is var value && value > 0 && (value != baselineRadius ||
                draftMask != baselineMask);

        private void DraftChanged()
        {
            // Returns early while the status label does not exist yet.
            if (!status) return;
            // Save is enabled only when no save is pending and the draft differs from the
            // baseline.
            apply.interactable = pending == Guid.Empty && Edited();
            string message = DraftRadius() > 0 ? "" :
                $"Radius: 10–{MiningPost.Limit(post.View.GetZDO()):0} m.";
            if (message.Length > 0) SetStatus(message);
            else if (status.text == validation) SetStatus("");
            validation = message;
            for (int index = 0; index < oreBoxes.Length; index++)
            {
                // A clear bit means the ore is mined: the box is green with a tick, and the label
                // is white rather than grey.
                bool mines = (draftMask & (1 << index)) == 0;
                oreBoxes[index].color = mines ? CheckOn : CheckOff;
                oreTicks[index].SetActive(mines);
                oreLabels[index].color = mines ? Color.white : Grey;
            }
        }

        private void ToggleOre(int index)
        {
            // Ticks are locked while a save is pending, so draftMask still equals the mask that
            // was sent when Completed copies it to the baseline.
            if (pending != Guid.Empty) return;
            draftMask ^= 1 << index;
            DraftChanged();
        }

        private void Apply()
        {
            int radius = DraftRadius();
            // Returns silently while a save is pending, when the radius is invalid or unchanged,
            // or when the post or network is gone.
            if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post.View ||
                !post.View.IsValid() || !MiningNetwork.Instance) return;
            var z = post.View.GetZDO();
            // The radius goes in Amount and the skip mask in X. Revision is the settings revision
            // read at this moment.
            var command = new MiningNetwork.Command
            {
                Request = Guid.NewGuid(), Action = MiningNetwork.Action.Radius, Subject = z.m_uid,
                Revision = MiningPost.SettingsRevision(z), Amount = radius, X = draftMask
            };
            // pending and lastSent are set before Request, because on a host the reply can arrive
            // inside the call.
            pending = lastSent = command.Request;
            sentAt = Time.unscaledTime;
            sentRevision = command.Revision;
            sentRadius = radius;
            // Said before sending: on a host the reply comes back inside Request and replaces it.
            SetStatus("Saving... You can close this window; the save still goes through.");
            if (!MiningNetwork.Instance.Request(command))
            {
                // A request that never left says so right away rather than waiting for the
                // twelve-second timeout.
                pending = Guid.Empty;
                SetStatus("No connection. Press Save changes once you're connected again.");
            }
            DraftChanged();
        }

        /// <summary>
        /// Ignores replies whose id is not the pending one.
        /// </summary>
        private void Completed(Guid request, string message)
        {
            if (request != pending) return;
            pending = Guid.Empty;
            if (message.StartsWith(Saved, StringComparison.Ordinal))
            {
                // Uses the sent radius rather than the current text, which may have been edited
                // since. The revision is set one past the one sent, so RefreshPost does not reload
                // the page on a revision that this save produced.
                baselineRadius = sentRadius; baselineMask = draftMask;
                baselineRevision = sentRevision + 1L;
                // A success message fades after three seconds; a failure stays until it is
                // replaced.
                SetStatus(message, 3f);
            }
            else SetStatus(message);
            DraftChanged();
        }

        private void Update()
        {
            // The panel closes with no local player, when the player dies, or when Escape is
            // pressed.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape))
            { Destroy(gameObject); return; }
            // It also closes when the post is gone or the player is more than 8 m away; 64 is 8
            // squared.
            if (!post || !post.View || !post.View.IsValid() ||
                (Player.m_localPlayer.transform.position - post.transform.position).sqrMagnitude >
                    64f)
            { Destroy(gameObject); return; }
            // After twelve seconds without a reply, pending is released so Save can be pressed
            // again.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                pending = Guid.Empty;
                SetStatus("Not sure the save went through. Press Save changes to send it again.");
                DraftChanged();
            }
            if (statusUntil > 0f && Time.unscaledTime >= statusUntil) SetStatus("");
            // The ZDO is read at most twice a second.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            RefreshPost();
        }

        private void RefreshPost()
        {
            var z = post.View.GetZDO();
            bool enabled = PostWork.Enabled(z);
            int capacity = MiningAttachment.WorkerSlots(z);
            // A save made elsewhere moves the revision; the page reloads it only while nothing here is
            // pending or edited.
            if (pending == Guid.Empty && MiningPost.SettingsRevision(z) > baselineRevision &&
                DraftRadius() == baselineRadius && draftMask == baselineMask) Load(z);
            // Keeps each living worker and each record in a slot below the current capacity,
            // ordered by slot.
            var watchers = MiningRecord.Slots(z).Select(MiningRecord.Peek).Where(
                s => s != null && (s.Living || s.Slot < capacity)).OrderBy(s => s.Slot).ToList();
            counts.text = Counts(watchers.Select(s => Activity(s, enabled)));
            var pickaxe = MiningPost.ReadTool(z);
            // Shows ": none" when no pickaxe is fitted, otherwise the item's localized name.
            pickaxeName.text = ": " + (pickaxe == null ? "none" : Localization.instance.Localize(pickaxe.m_shared.m_name));
            var key = DungeonKey.Read(z);
            keyName.text = ": " + (key == null ? "none" : DungeonKey.Text(key));
            // Both crosses need something fitted and a network instance.
            keyCross.interactable = key != null && (bool)MiningNetwork.Instance;
            pickaxeTip.SetText(PickaxeTip + (pickaxe == null ? "" :
                $"\nThis one is tier {pickaxe.m_shared.m_toolTier}."));
            pickaxeCross.interactable = pickaxe != null && (bool)MiningNetwork.Instance;
            var survey = MiningTargets.Count(z);
            note.text = Note(survey, MiningPit.Ready(z));
            // The renewal row is worth showing once renewals are paid or due, or at least one crypt
            // is in range.
            var renewal = MiningRenewal.State(z);
            bool paid = renewal != null && renewal.Paid.Count > 0;
            bool due = renewal != null && renewal.Due.Count > 0;
            renewalRow.SetActive(paid || due || survey != null && survey.Problem == null && survey.Crypts.Count > 0);
            if (renewalRow.activeSelf)
            {
                // Paid renewals take precedence over due ones. For example, 1 paid shows ":
                // renewing 1 crypt", and 2 due shows ": 2 crypts ready".
                renewalValue.text = ": " + (paid ? "renewing " + Crypts(renewal.Paid.Count) :
                    due ? Crypts(renewal.Due.Count) + " ready" : "not yet");
                renewalTip.SetText(MiningRenewal.Describe(z));
            }

            RefreshStorage(z, MiningOutputs.Of(z));
        }

        private static string Crypts(int count) => count + (count == 1 ? " crypt" : " crypts");

        // One sentence about why nothing is being mined, or nothing at all.
        internal static string Note(MiningTargets.Survey survey, bool pit = false)
        {
            // A survey that is missing or has a problem gives no note.
            if (survey == null || survey.Problem != null) return "";
            if (survey.Deposits == 0 && survey.Dungeons == 0)
            {
                // With nothing to mine but unbuilt targets remaining, no note is given.
                if (survey.Unbuilt > 0) return "";
                if (pit) return "Nothing left to mine in range: the Orebringers dig in their mine.";
                return "Nothing left to mine in range.";
            }
            // Locked deposits come before skipped ones. For example, 3 locked at tier 2 gives "3
            // deposits need a tier 2 pickaxe."
            if (survey.Locked > 0)
                return survey.Locked + (survey.Locked == 1 ? " deposit needs" : " deposits need") +
                    $" a tier {survey.LockedTier} pickaxe.";
            // Shown only when every deposit left in range is skipped and there are no dungeons.
            if (survey.Skipped > 0 && survey.Skipped >= survey.Deposits && survey.Dungeons == 0)
                return "Every ore left in range is unticked.";
            return "";
        }

        /// <summary>
        /// For example, Working, Working, Vacant, Idle becomes working 2, empty 1, idle 1, and
        /// ordering by Order gives "Orebringers: 2 working · 1 idle · 1 empty". Labels not in Order
        /// sort last, and groups with the same rank keep their first-seen order. An empty input
        /// gives "none yet".
        /// </summary>
        internal static string Counts(IEnumerable<string> activities) =>
            activities.Select(a => a == "Vacant" ? "empty" : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant())
                .GroupBy(w => w).OrderBy(g => Array.IndexOf(Order, g.Key) is var i && i < 0 ? Order.Length : i)
                .Select(g => $"{g.Count()} {g.Key}").ToList() is var words && words.Count == 0
                    ? "Orebringers: none yet"
                    : "Orebringers: " + string.Join(" · ", words);

        internal static string Activity(MiningState s, bool enabled)
        {
            // With work switched off, a worker still finishes the action it already has in hand.
            if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
            // Travel, Dig, Extract and Gather all count as working, except digging on a pit
            // section, which shows as in the mine. Phases not listed count as idle.
            switch (s.Phase)
            {
                case MiningState.Step.Travel:
                case MiningState.Step.Dig:
                case MiningState.Step.Extract:
                case MiningState.Step.Gather:
                    return s.Current != null && MiningPit.Is(s.Current.Section) &&
                        s.Phase == MiningState.Step.Dig ? "In the mine" : "Working";
                case MiningState.Step.Deliver: return "Going to a chest";
                case MiningState.Step.Search: return "Looking for work";
                case MiningState.Step.Exchange: return "Handing over items";
                case MiningState.Step.Recover:
                case MiningState.Step.Dropping: return "Recovering items";
                case MiningState.Step.Vacant:
                case MiningState.Step.Dead: return "Vacant";
                default: return "Idle";
            }
        }

        /// <summary>Closes the panel and starts choosing a chest for the slot; a filled slot is
        /// replaced.</summary>
        private void Assign(int index)
        {
            // Reads the outputs and shrine before destroying the panel. The slot index is passed
            // only when the slot holds a chest, and -1 otherwise.
            var outputs = MiningOutputs.Of(post.View.GetZDO());
            var shrine = post.View.GetZDO();
            DestroyImmediate(gameObject);
            MiningSelection.Begin(shrine, outputs != null && index < outputs.Chests.Count ? index : -1);
        }

        private void Filter(int index)
        {
            var outputs = MiningOutputs.Of(post.View.GetZDO());
            // Does nothing when the slot is empty or its chest cannot be resolved.
            var chest = outputs != null && index < outputs.Chests.Count ? FarmStorage.Resolve(outputs.Chests[index]) : null;
            if (!chest) return;
            Destroy(gameObject);
            HaulerFilterPanel.Open(chest);
        }

        private void Send(MiningNetwork.Action action, int index = 0,
            int amount = int.MaxValue)
        {
            // Request is left unset, so these commands take no part in pending or lastSent.
            if (!post || !post.View || !post.View.IsValid() || !MiningNetwork.Instance) return;
            var z = post.View.GetZDO();
            MiningNetwork.Instance.Request(new MiningNetwork.Command
            {
                Action = action, Subject = z.m_uid, Revision = MiningPost.SettingsRevision(z), Index = index,
                Amount = amount
            });
        }

        private void RefreshStorage(ZDO z, MiningOutputs outputs)
        {
            // When the outputs cannot be read, every row shows as empty and Assign is disabled.
            bool read = outputs != null;
            int count = read ? outputs.Chests.Count : 0;
            for (int slot = 0; slot < 6; slot++)
            {
                bool linked = slot < count;
                string space = "Chest " + (slot + 1) + ": ";
                assign[slot].interactable = read && MiningNetwork.Instance;
                // On a filled row the button replaces the chest.
                assign[slot].GetComponentInChildren<Text>(true).text = linked ? "Replace" : "Assign";
                unassign[slot].interactable = linked && MiningNetwork.Instance;
                // Filter starts disabled and is enabled below only when the row's chest resolves.
                filter[slot].interactable = false;
                if (!linked) { storageLabels[slot].text = space + "Empty slot"; continue; }
                var link = outputs.Chests[slot];
                string problem = MiningOutputs.Validate(z, link, out var chest);
                var chestFilter = chest ? WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO()) : null;
                filter[slot].interactable = chest;
                // The first line is the chest name. The second line is the validation problem if
                // there is one, else a prompt while the chest has no chosen item, else its
                // distance from the shrine plus any filter summary. For example, "Chest 2: name"
                // followed by "34 m from shrine".
                storageLabels[slot].text = space + HaulerUI.ChestName(link, chest) + "\n" + (problem ??
                    (VaultHint.Unset(chest)
                        ? "No item yet: put one in to choose it"
                        : Vector3.Distance(z.GetPosition(), link.Position).ToString("0") + " m from shrine" +
                        (chestFilter == null ? "" : " · " + chestFilter.Summary)));
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes from Completed. active is cleared only if it still points here, since a
            // newer panel may already have replaced it.
            if (MiningNetwork.Instance) MiningNetwork.Instance.Completed -= Completed;
            if (active == this) active = null;
            HaulerInput.Refresh();
        }
    }
}
