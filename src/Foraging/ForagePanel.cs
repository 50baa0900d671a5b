/*
 * Shows a window for one forage post with three tabs: foraging settings and status, a tickable
 * list of items to pick, and six storage chest slots. OpenPost builds it, reads the saved radius
 * and unticked items from the post's ZDO into a baseline, and copies them into an editable draft.
 * Apply sends the draft as one network command and waits for the matching Completed callback
 * before moving the baseline. Update closes the window when the player leaves and redraws the
 * post's status every half second. A single panel is open at a time, tracked by the static active
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Foraging;

internal sealed class ForagePanel : MonoBehaviour
{
	/// <summary>
	/// The one open panel, or null; OpenPost replaces it and OnDestroy clears it.
	/// </summary>
	private static ForagePanel? active;
	private ForagePost? post;
	private Text? counts;
	private Text? status;
	private Text? needText;
	private Text? fuelText;
	private Text? keyName;
	private RectTransform? itemList;
	private Text? itemsNote;
	private Button? apply;
	private Button? close;
	private Button? keyCross;
	private InputField? radiusInput;
	/// <summary>
	/// Unticked items as last loaded or saved; Edited and Unchanged compare the draft against this
	/// set.
	/// </summary>
	private HashSet<string> baselineSkipped = new(StringComparer.Ordinal);
	/// <summary>
	/// Unticked items as currently edited on the Items tab. It starts as a copy so that toggles
	/// never change the baseline.
	/// </summary>
	private HashSet<string> draftSkipped = new(StringComparer.Ordinal);
	/// <summary>
	/// Checkbox parts for each item key now in the list; DraftChanged recolours them from
	/// draftSkipped.
	/// </summary>
	private readonly Dictionary<string, ItemRow> itemRows = new(StringComparer.Ordinal);
	/// <summary>
	/// Item keys in the order last drawn, so RefreshItems can skip a rebuild when nothing changed.
	/// </summary>
	private List<string> shown = [];
	private sealed class ItemRow { public Image? Box; public GameObject? Tick; public Text? Label; }
	private Button[]? tabs;
	/// <summary>
	/// Filled by HaulerUI.Tabs: index 0 is Foraging, 1 is Items and 2 is Storage.
	/// </summary>
	private readonly GameObject[] pages = new GameObject[3];
	/// <summary>
	/// Earliest unscaled time for the next RefreshPost.
	/// </summary>
	private float next;
	/// <summary>
	/// Unscaled time at which the status line clears; 0 keeps it shown.
	/// </summary>
	private float statusUntil;
	/// <summary>
	/// The radius error text last shown, so DraftChanged can clear it without wiping other
	/// messages.
	/// </summary>
	private string validation = "";
	/// <summary>
	/// Time the pending save was sent; Update gives up on it after 12 seconds.
	/// </summary>
	private float sentAt;
	internal const float Height = 550f;
	private const float ButtonY = -229f, StatusY = -188f, TabY = 100f, InfoSize = 14f;
	private const float WorkY = 219f, CountsY = 172f, Left = -307f, RowTop = 49f;
	private const float RowPitch = 46f, RowHeight = 44f;
	private const float ForageLeft = -250f, RadiusY = 57f, NeedY = 14f, NeedTextY = -42f;
	private const float FuelY = -108f, FuelTextY = -140f;
	private const float ListWidth = 614f, ListTop = 35f, ListHeight = 192f;
	private const float ItemColumn = 200f, ItemWidth = 192f, ItemPitch = 30f;
	private const int ItemColumns = 3;
	private const string RadiusTip = "How far from the shrine the Wildbringers pick: 10–100 m, or up to 500 m with a Wildbringer cairn.";
	private const string NeedTip = "What the Wildbringers can pick in range right now, and what has been picked and is growing back.";
	private const string FuelTip = "With a Wildbringer lantern, the Wildbringers also go into dungeons you have cleared, for what lies about and what the chests hold.";
	private const string ItemsTip = "Unticked items stay where they lie, and in dungeon chests. The list shows what is in range. Jobs already started finish first.";
	private static readonly Color CheckFrame = new(0.85f, 0.82f, 0.74f), CheckOn = new(0.56f, 0.82f, 0.56f), CheckOff = new(0.08f, 0.08f, 0.09f);
	private static readonly Color Grey = new Color32(140, 140, 140, 255);
	private Button[] storageClear = new Button[6];
	private Button[] storagePut = new Button[6];
	private Text[] storageLabels = new Text[6];
	private Button[] assign = new Button[6], unassign = new Button[6], filter = new Button[6];
	/// <summary>
	/// Display order of activity groups in Counts; a group missing from this list sorts after all
	/// of them.
	/// </summary>
	private static readonly string[] Order =
	{
		"picking", "going to pick", "going to a chest", "handing over items",
		"looking for work", "recovering items", "idle", "empty"
	};
	/// <summary>
	/// pending is the save still awaiting a reply, or Guid.Empty. lastSent keeps the last save's id
	/// after a reply or timeout so Quiet can still match it.
	/// </summary>
	private Guid pending, lastSent;
	/// <summary>
	/// sentRadius and sentRevision hold what the pending save carried. Completed copies them into
	/// the baseline on success.
	/// </summary>
	private int baselineRadius, sentRadius;
	private long baselineRevision, sentRevision;
	internal const string Saved = "Changes saved.";
	private const string NoItems = "Nothing in range yet. Items show up here once there is something to pick.";

	internal static bool Visible => active && active!.isActiveAndEnabled;
	internal static ForagePost? SelectedPost => Visible ? active!.post : null;
	/// <summary>
	/// Lets other code check whether a request id is the save this panel last sent.
	/// </summary>
	internal static bool Quiet(Guid request) => active && request != Guid.Empty && active!.lastSent == request;
	internal static void Close()
	{
		// DestroyImmediate removes the old panel at once, so OpenPost never runs with two panels
		// alive.
		if (active) UnityEngine.Object.DestroyImmediate(active!.gameObject);
	}

	internal static void OpenPost(ForagePost post)
	{
		// Does nothing for a destroyed post, on a headless instance, or when the custom GUI layer
		// is missing.
		if (!post || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
		ForageSelection.Cancel();
		Close();
		GameObject root = Hauling.HaulerUI.Root("Fenvelor forage post", 700f, Height);
		active = root.AddComponent<ForagePanel>();
		active.post = post;
		Hauling.HaulerInput.Capture();
		// Subscribed before building so no reply is missed; OnDestroy unsubscribes.
		if (ForageNetwork.Instance) ForageNetwork.Instance.Completed += active.Completed;
		// If building throws, the root is destroyed and the exception rethrown so no half-built
		// window is left.
		try { active.BuildPost(); }
		catch { UnityEngine.Object.DestroyImmediate(root); throw; }
	}

	private static Text LeftLabel(Transform parent, string text, float left, float y, float width, float height = 30f, int size = 16)
		=> Hauling.HaulerUI.Label(parent, text, left + width * .5f, y, width, height, size);

	/// <summary>
	/// Returns the x just past a label's text, for placing an info icon. Width under 10 means the
	/// text is not laid out yet, so the fallback is used. For example, left -250 and width 80 give
	/// -250 + 80 + 9 = -161.
	/// </summary>
	private static float After(Text label, float left, float fallback)
	{
		float width = label.preferredWidth;
		if (width < 10f) width = fallback;
		return left + width + 2f + 7f;
	}

	private static Button Cross(Transform parent, float x, float y, Action clicked)
	{
		Button button = Hauling.HaulerUI.Button(parent, "✕", x, y, 36f, clicked, 32f);
		button.GetComponentInChildren<Text>()!.color = Hauling.HaulerPanel.Cross;
		return button;
	}

	private void BuildPost()
	{
		ZDO z = post!.View.GetZDO();
		Farming.PostWorkButton.Add(transform, post.View, WorkY);
		counts = LeftLabel(transform, "", Left, CountsY, ListWidth, 28f, 15);
		counts.resizeTextForBestFit = true;
		counts.resizeTextMinSize = 11;
		counts.resizeTextMaxSize = 15;
		tabs = Hauling.HaulerUI.Tabs(transform, new[] { "Foraging", "Items", "Storage" }, TabY, pages, ShowPage);
		Transform tab = pages[0].transform;
		UnityEngine.UI.Text radiusLabel = LeftLabel(tab, "Radius (m)", ForageLeft, RadiusY, 130f, 36f, 18);
		float radiusLeft = After(radiusLabel, ForageLeft, 86f);
		Farming.InfoTip.Add(tab, new Vector2(radiusLeft, 62f), RadiusTip, 380f, 76f, true, InfoSize);
		// The input sits to the right of the info icon that After placed after the label.
		radiusInput = Hauling.HaulerUI.Input(tab, "", radiusLeft + 7f + 14f + 56f, RadiusY, 112f, true);
		// Three digits are enough for the largest radius, 500.
		radiusInput.characterLimit = 3;
		// Every keystroke re-checks the draft so Save changes and the error text stay current.
		radiusInput.onValueChanged.AddListener(_ => DraftChanged());
		UnityEngine.UI.Text needsLabel = LeftLabel(tab, "In range", ForageLeft, NeedY, 220f, ItemPitch, 18);
		Farming.InfoTip.Add(tab, new Vector2(After(needsLabel, ForageLeft, TabY), 19f), NeedTip, 380f, 76f, true, InfoSize);
		needText = LeftLabel(tab, "", ForageLeft, NeedTextY, 520f, 80f, 15);
		needText.alignment = TextAnchor.UpperLeft;
		needText.horizontalOverflow = HorizontalWrapMode.Wrap;
		UnityEngine.UI.Text dungeonsLabel = LeftLabel(tab, "Dungeons", ForageLeft, FuelY, 180f, ItemPitch, 18);
		Farming.InfoTip.Add(tab, new Vector2(After(dungeonsLabel, ForageLeft, 120f), -103f), FuelTip, 380f, 60f, true, InfoSize);
		// The label is placed and measured in one call; After gives the x where the key's info
		// icon and name go.
		float keyLeft = After(LeftLabel(tab, "Key", 20f, FuelY, 60f, ItemPitch, 18), 20f, ItemPitch);
		Farming.InfoTip.Add(tab, new Vector2(keyLeft, -103f), "A dungeon key (the Swamp key) put in here opens the locked gates of the dungeons in this shrine's radius when its workers or its Hearthguards need to get in. It is never used up; the red cross gives it back.", 380f, 76f, true, InfoSize);
		keyName = LeftLabel(tab, "", keyLeft + 7f + 1f, FuelY, 190f, ItemPitch, 16);
		keyName.resizeTextForBestFit = true;
		keyName.resizeTextMinSize = 11;
		keyName.resizeTextMaxSize = 16;
		keyCross = Cross(tab, 285f, FuelY, () => Send(ForageNetwork.Action.ReturnKey));
		fuelText = LeftLabel(tab, "", ForageLeft, FuelTextY, 520f, 40f, 15);
		fuelText.alignment = TextAnchor.UpperLeft;
		fuelText.horizontalOverflow = HorizontalWrapMode.Wrap;
		Transform itemsPage = pages[1].transform;
		UnityEngine.UI.Text itemsLabel = LeftLabel(itemsPage, "Items to pick", Left, RadiusY, 160f, ItemPitch, 18);
		Farming.InfoTip.Add(itemsPage, new Vector2(After(itemsLabel, Left, 110f), TabY - 19f - 19f), ItemsTip, 380f, 76f, true, InfoSize);
		itemList = Hauling.HaulerUI.Scroll(itemsPage, "Items to pick", 0f, -(ListTop + 26f), ListWidth, ListHeight);
		itemsNote = LeftLabel(itemsPage, NoItems, -295f, 11f, 590f, ItemPitch, 15);
		Transform storage = pages[2].transform;
		for (int i = 0; i < 6; i++)
		{
			// The loop variable is copied into j so each button's lambda keeps its own row index.
			// Rows step down 46 units: row 0 at y 49, row 5 at -181.
			int j = i; float y = RowTop - i * RowPitch;
			storageLabels[i] = LeftLabel(storage, "", Left, y, 352f, RowHeight);
			assign[i] = Hauling.HaulerUI.Button(storage, "Assign", 106f, y, 106f, () => Assign(j));
			filter[i] = Hauling.HaulerUI.Button(storage, "Filter", ItemColumn, y, 72f, () => Filter(j));
			unassign[i] = Cross(storage, 285f, y, () => Send(ForageNetwork.Action.Remove, j));
		}
		status = LeftLabel(transform, "", Left, StatusY, ListWidth, 40f, 16);
		status.resizeTextForBestFit = true;
		status.resizeTextMinSize = 11;
		status.resizeTextMaxSize = 16;
		apply = Hauling.HaulerUI.Button(transform, "Save changes", -80f, ButtonY, 132f, Apply, 38f);
		close = Hauling.HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
		// Load comes after every control exists because it sets the radius text and calls
		// DraftChanged, which touches status, apply and the item rows.
		Load(z);
		ShowPage(0);
		RefreshPost();
	}

	/// <summary>
	/// The Foraging and Items tabs show Save changes and the status line. The Storage tab hides
	/// them and moves Close to the centre.
	/// </summary>
	private void ShowPage(int page)
	{
		Hauling.HaulerUI.ShowPage(pages, tabs, page);
		bool item = page < 2;
		apply!.gameObject.SetActive(item);
		status!.gameObject.SetActive(item);
		close!.GetComponent<RectTransform>().anchoredPosition = new Vector2(item ? 80f : 0f, ButtonY);
	}

	private void SetStatus(string message, float seconds = 0f)
	{
		status!.text = message ?? "";
		// A positive duration sets an expiry that Update checks; 0 keeps the message until
		// something replaces it.
		statusUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
	}

	private static int SavedRadius(ZDO z) => Mathf.RoundToInt(ForagePost.Radius(z));

	/// <summary>
	/// Takes a fresh baseline from the ZDO and resets the draft to match, dropping any unsaved
	/// edits.
	/// </summary>
	private void Load(ZDO z)
	{
		baselineRadius = SavedRadius(z);
		baselineRevision = ForagePost.SettingsRevision(z);
		baselineSkipped = ForageItems.Skipped(z);
		draftSkipped = new HashSet<string>(baselineSkipped, StringComparer.Ordinal);
		radiusInput!.text = baselineRadius.ToString();
		DraftChanged();
	}

	/// <summary>
	/// Returns the typed radius only when it parses as an integer from 10 to Limit; otherwise -1.
	/// For example, "5" or "abc" gives -1.
	/// </summary>
	private int DraftRadius() => int.TryParse(radiusInput!.text.Trim(), out int value) && value >= 10f && value <= Limit ? value : -1;
	/// <summary>
	/// Edited is true only for a valid radius that differs from the baseline in radius or in
	/// unticked items.
	/// </summary>
	private bool Edited() => DraftRadius() > 0 && (DraftRadius() != baselineRadius || !draftSkipped.SetEquals(baselineSkipped));
	/// <summary>
	/// Unchanged has no validity check, so an invalid radius counts as changed; RefreshPost then
	/// keeps the user's draft.
	/// </summary>
	private bool Unchanged => DraftRadius() == baselineRadius && draftSkipped.SetEquals(baselineSkipped);

	private void DraftChanged()
	{
		// status is null until BuildPost creates it, so calls made before then do nothing.
		if (!status) return;
		bool idle = pending == Guid.Empty;
		// Save changes stays disabled while a save is pending, since only one reply is tracked.
		apply!.interactable = idle && Edited();
		// Empty when the radius is valid; otherwise a range message naming Limit, plus the cairn
		// note when Limit is below 500.
		string message = DraftRadius() > 0 ? "" : $"Radius: {10f:0}–{Limit:0} m{(Limit < 500f ? $" ({500f:0} m with a Wildbringer cairn)." : ".")}";
		if (message.Length > 0) SetStatus(message);
		else if (status!.text == validation) SetStatus("");
		validation = message;
		foreach (KeyValuePair<string, ItemRow> row in itemRows)
		{
			bool ticked = !draftSkipped.Contains(row.Key);
			row.Value.Box!.color = ticked ? CheckOn : CheckOff;
			row.Value.Tick!.SetActive(ticked);
			row.Value.Label!.color = ticked ? Color.white : Grey;
		}
	}

	private void ToggleItem(string item)
	{
		// Clicks are ignored while a save is pending, so the sent draft and the later baseline
		// copy in Completed stay the same.
		if (pending != Guid.Empty) return;
		// Remove fails when the item is ticked, so the item is added to the skipped set; either
		// way the click flips it.
		if (!draftSkipped.Remove(item)) draftSkipped.Add(item);
		DraftChanged();
	}

	private void RefreshItems(ForageScan.Area area)
	{
		// Items in range are merged with both skipped sets, so an unticked item stays listed even
		// out of range and can be ticked again. Keys are sorted by their display label, ignoring
		// case.
		List<string> list = area.Items.Concat(draftSkipped).Concat(baselineSkipped).Distinct().Select(i => new KeyValuePair<string, string>(i, ForageItems.Label(i))).OrderBy(p => p.Value, StringComparer.OrdinalIgnoreCase).Select(p => p.Key).ToList();
		// The note is updated before the early return so it stays correct even when no rebuild
		// happens.
		itemsNote!.enabled = list.Count == 0;
		if (list.SequenceEqual(shown)) return;
		shown = list;
		itemRows.Clear();
		for (int i = itemList!.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(itemList.GetChild(i).gameObject);
		// Rounds up: eight items fill three rows.
		int rows = (list.Count + ItemColumns - 1) / ItemColumns;
		// The content is at least as tall as the 192-unit viewport. Eight items need 3 × 30 + 8 =
		// 98, so 192 is used.
		itemList.sizeDelta = new Vector2(ListWidth, Mathf.Max(192f, rows * ItemPitch + 8f));
		for (int i = 0; i < list.Count; i++)
		{
			string item = list[i];
			GameObject go = new("Item " + item, typeof(RectTransform), typeof(Image), typeof(Button));
			go.transform.SetParent(itemList, false);
			RectTransform rt = (RectTransform)go.transform;
			rt.anchorMax = rt.anchorMin = new Vector2(.5f, 1f);
			rt.sizeDelta = new Vector2(192f, 28f);
			// Column is i % 3 and row is i / 3. Item 4 lands in column 1, row 1, at x = -297 + 200
			// + 96 = -1 and y = -4 - 30 - 14 = -48.
			rt.anchoredPosition = new Vector2(-297f + i % 3 * ItemColumn + 96f, -4f - i / 3 * ItemPitch - 14f);
			go.GetComponent<Image>().color = Color.clear;
			go.GetComponent<Button>().onClick.AddListener(() => ToggleItem(item));
			// A 14-unit dark square inside an 18-unit frame. The returned inner image is what
			// DraftChanged recolours.
			Image checkbox = Box(Box(go.transform, "Checkbox", -96f + 9f, 0f, 18f, CheckFrame).transform, "Inside", 0f, 0f, 14f, CheckOff);
			GameObject tick = new("Tick", typeof(RectTransform)); tick.transform.SetParent(checkbox.transform, false);
			Color mark = new(.07f, .2f, .07f);
			// Two thin bars rotated -49° and 47° form the tick. Its parent object is toggled as a
			// whole.
			Image stroke = Box(tick.transform, "Tick", -3f, -1.25f, 1f, mark); stroke.rectTransform.sizeDelta = new Vector2(6f, 2.4f); tick.transform.GetChild(0).localEulerAngles = new Vector3(0f, 0f, -49f);
			Image dot = Box(tick.transform, "Tick", 1.5f, .25f, 1f, mark); dot.rectTransform.sizeDelta = new Vector2(10.3f, 2.4f); tick.transform.GetChild(1).localEulerAngles = new Vector3(0f, 0f, 47f);
			Image icon = Hauling.HaulerFilterButton.Icon(go.transform, item + " icon", new Vector2(-96f + 43f, 0f), 26f);
			var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
			icon.sprite = Hauling.HaulerUI.Icon(prefab ? prefab!.GetComponent<ItemDrop>()?.m_itemData : null);
			// Hides the icon when no sprite was found for the item.
			icon.enabled = icon.sprite;
			Text label = LeftLabel(go.transform, ForageItems.Label(item), -96f + 62f, 0f, 130f, 28f, 16);
			label.resizeTextForBestFit = true; label.resizeTextMinSize = 12; label.resizeTextMaxSize = 16;
			// Rows are recorded so the DraftChanged call after the loop paints their ticked state.
			itemRows[item] = new ItemRow { Box = checkbox, Tick = tick, Label = label };
		}
		DraftChanged();
	}

	private static Image Box(Transform parent, string name, float x, float y, float size, Color color)
	{
		GameObject go = new(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
		RectTransform rt = (RectTransform)go.transform; rt.sizeDelta = Vector2.one * size; rt.anchoredPosition = new Vector2(x, y);
		// raycastTarget is off so clicks pass through to the row's Button.
		Image image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
	}

	private void Apply()
	{
		int radius = DraftRadius();
		// Ignores the click when a save is pending, the draft is invalid or unchanged, the post's
		// view is gone, or there is no network instance.
		if (pending != Guid.Empty || radius <= 0 || !Edited() || !post || !post!.View || !post.View.IsValid() || !ForageNetwork.Instance) return;
		ZDO z = post.View.GetZDO();
		// One command carries both the radius and the UTF-8 text of the skipped set. It also
		// carries the settings revision the draft was based on.
		var command = new ForageNetwork.Command { Request = Guid.NewGuid(), Action = ForageNetwork.Action.Radius, Subject = z.m_uid, Revision = ForagePost.SettingsRevision(z), Amount = radius, Y = 1, Data = Encoding.UTF8.GetBytes(ForageItems.Write(draftSkipped)) };
		// The same id goes to pending for the reply check and to lastSent for Quiet.
		pending = lastSent = command.Request;
		sentAt = Time.unscaledTime;
		sentRevision = command.Revision;
		sentRadius = radius;
		// Said before sending: on a host the reply comes back inside Request and replaces it.
		SetStatus("Saving... You can close this window; the save still goes through.");
		// A false return means nothing was sent, so pending is cleared and Save changes can be
		// pressed again.
		if (!ForageNetwork.Instance.Request(command))
		{
			pending = Guid.Empty; SetStatus("No connection. Press Save changes once you're connected again.");
		}
		DraftChanged();
	}

	private void Completed(Guid request, string message)
	{
		// Replies to other requests, or arriving after a timeout cleared pending, are ignored.
		if (request != pending) return;
		pending = Guid.Empty;
		// Success is recognised by the reply starting with the Saved text.
		if (message.StartsWith(Saved, StringComparison.Ordinal))
		{
			baselineRadius = sentRadius;
			baselineSkipped = new HashSet<string>(draftSkipped, StringComparer.Ordinal);
			// The baseline revision is set one past the sent revision, so RefreshPost does not
			// reload the ZDO for this save.
			baselineRevision = sentRevision + 1;
			// A success message fades after 3 seconds; a failure message stays until replaced.
			SetStatus(message, 3f);
		}
		else
		{
			SetStatus(message);
		}
		DraftChanged();
	}

	private void Update()
	{
		if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
		// Closes when the post or its view is gone, or the player is more than 8 m away (64 is 8
		// squared, compared with sqrMagnitude).
		if (!post || !post!.View || !post!.View.IsValid() || (Player.m_localPlayer.transform.position - post!.transform.position).sqrMagnitude > 64f) { Destroy(gameObject); return; }
		// After 12 seconds without a reply, the save is treated as lost and Save changes is
		// enabled again.
		if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
		{
			pending = Guid.Empty; SetStatus("Not sure the save went through. Press Save changes to send it again."); DraftChanged();
		}
		if (statusUntil > 0f && Time.unscaledTime >= statusUntil) SetStatus("");
		// Refreshes the post at most twice a second; timeouts and status expiry above are still
		// checked every frame.
		if (Time.unscaledTime < next) return;
		next = Time.unscaledTime + .5f; RefreshPost();
	}

	private void RefreshPost()
	{
		ZDO post = this.post!.View.GetZDO();
		bool enabled = Farming.PostWork.Enabled(post);
		int slots = ForageAttachment.WorkerSlots(post);
		// Takes in a newer revision saved elsewhere only when no save is pending and the user has
		// no unsaved edits, so a draft is never overwritten.
		if (pending == Guid.Empty && ForagePost.SettingsRevision(post) > baselineRevision && Unchanged) Load(post);
		// Keeps living workers and any slot below the current worker slot count, ordered by slot.
		List<ForageState> states = ForageRecord.Slots(post).Select(ForageRecord.Peek)
			.Where(s => s != null && (s.Living || s.Slot < slots))
			.OrderBy(s => s!.Slot).Cast<ForageState>().ToList();
		counts!.text = Counts(states.Select(s => Activity(s, enabled)), states.Sum(s => s.Picked), states.Sum(s => s.Looted));
		var area = ForageScan.Of(post);
		needText!.text = NeedLine(area) + ForageRenewal.Line(post);
		fuelText!.text = DungeonLine(post, area);
		var key = Mining.DungeonKey.Read(post);
		// Shown after the "Key" label, so the text starts with a colon.
		keyName!.text = ": " + (key == null ? "none" : Mining.DungeonKey.Text(key));
		// Returning the key needs a stored key and a network instance.
		keyCross!.interactable = key != null && ForageNetwork.Instance;
		// Runs each refresh, but RefreshItems only rebuilds rows when the sorted item list
		// changed.
		RefreshItems(area);
		RefreshStorage(post, ForageOutputs.Of(post));
	}

	private float Limit => post && post!.View && post.View.IsValid() ? ForageAttachment.RadiusLimit(post.View.GetZDO()) : TabY;
	internal static string NeedLine(ForageScan.Area area) => area.Problem ?? Needs(area.Ready, area.Regrowing, area.Skipped);
	internal static string Needs(int ready, int regrowing, int skipped = 0)
	{
		List<string> parts = new();
		if (ready > 0) parts.Add($"{ready} ready to pick");
		if (regrowing > 0) parts.Add($"{regrowing} growing back");
		if (skipped > 0) parts.Add($"{skipped} unticked on the Items tab");
		// Joins the non-zero parts. For example, ready 3, regrowing 0 and skipped 2 give "3 ready
		// to pick · 2 unticked on the Items tab".
		return parts.Count == 0 ? "Nothing to pick right now." : string.Join(" · ", parts);
	}
	internal static string DungeonLine(ZDO z, ForageScan.Area area)
	{
		// Adds a second line when Hearthguards are clearing a spot for this post.
		string fight = Guarding.GuardClearing.BeingCleared(z, out var spot) ? "\nHearthguards: " + Guarding.GuardClearing.Label(spot) : "";
		return Line(z, area) + fight;
	}

	private static string Line(ZDO z, ForageScan.Area area)
	{
		// Checked in order: no lantern, then no dungeon in range, then a count line that mentions
		// chests only when there are any.
		if (!ForageAttachment.Dungeons(z)) return "Build a Wildbringer lantern to send them into cleared dungeons.";
		if (area.Dungeons == 0) return "No cleared dungeon with its entrance in range.";
		return area.Dungeons + (area.Dungeons == 1 ? " cleared dungeon" : " cleared dungeons") +
			" in range" + (area.Chests > 0 ? " · " + area.Chests + (area.Chests == 1 ? " chest" : " chests") + " to empty" : "");
	}

	internal static string Counts(IEnumerable<string> activities, int picked, int looted)
	{
		// "Vacant" becomes "empty" and "Idle (work off)" becomes "idle"; the rest are lowercased
		// to match the Order list.
		List<string> list = [.. activities.Select(a => a == "Vacant" ? "empty" : a == "Idle (work off)" ? "idle" : a.ToLowerInvariant())];
		// Groups equal activities and orders the groups by Order. For example, Picking, Vacant,
		// Picking with 5 picked gives "Wildbringers: 2 picking · 1 empty · 5 picked".
		return list.Count == 0 ? "Wildbringers: none yet" :
			"Wildbringers: " + string.Join(" · ", list.GroupBy(w => w).OrderBy(g => Array.IndexOf(Order, g.Key) < 0 ? Order.Length : Array.IndexOf(Order, g.Key))
				.Select(g => g.Count() + " " + g.Key)) + (picked > 0 ? " · " + picked + " picked" : "") + (looted > 0 ? " · " + looted + " items from dungeon chests" : "");
	}

	internal static string Activity(ForageState s, bool enabled)
	{
		// A living worker with work switched off and no current action shows as idle, whatever its
		// phase.
		if (s.Living && !enabled && !s.CurrentAction) return "Idle (work off)";
		return s.Phase switch
		{
			ForageState.Step.Travel => s.Current is null ? "Idle" : "Going to pick",
			ForageState.Step.Pick => "Picking",
			ForageState.Step.Deliver => "Going to a chest",
			ForageState.Step.Search => "Looking for work",
			ForageState.Step.Exchange => "Handing over items",
			ForageState.Step.Recover or ForageState.Step.Dropping => "Recovering items",
			ForageState.Step.Vacant or ForageState.Step.Dead => "Vacant",
			_ => "Idle"
		};
	}

	private void RefreshStorage(ZDO z, ForageOutputs? outputs)
	{
		bool any = outputs != null;
		int chests = any ? outputs!.Chests.Count : 0;
		for (int i = 0; i < 6; i++)
		{
			bool open = i < chests;
			string prefix = "Chest " + (i + 1) + ": ";
			// Assign also works on empty slots. It reads Replace when the slot already holds a
			// chest.
			assign[i].interactable = any && ForageNetwork.Instance;
			assign[i].GetComponentInChildren<Text>(true)!.text = open ? "Replace" : "Assign";
			unassign[i].interactable = open && ForageNetwork.Instance;
			// Filter is disabled first and enabled below only for a chest that resolves.
			filter[i].interactable = false;
			if (!open) { storageLabels[i].text = prefix + "Empty slot"; continue; }
			var link = outputs!.Chests[i];
			string? block = ForageOutputs.Validate(z, link, out Container? found);
			var picky = found ? Farming.WorkerChestFilter.Read(found!.GetComponent<ZNetView>().GetZDO()) : null;
			filter[i].interactable = found;
			storageLabels[i].text = prefix + Hauling.HaulerUI.ChestName(link, found) + "\n" +
				(block ?? (Vault.VaultHint.Unset(found) ? "No item yet: put one in to choose it" :
					$"{ForagePost.Flat(z.GetPosition(), link.Position):0} m from shrine" + (picky is null ? "" : $" · {picky.Summary}")));
		}
	}

	private void Assign(int index)
	{
		// Outputs and the ZDO are read before DestroyImmediate, since the panel is gone
		// afterwards.
		ForageOutputs? outputs = ForageOutputs.Of(post!.View.GetZDO());
		ZDO? z = post!.View.GetZDO();
		UnityEngine.Object.DestroyImmediate(gameObject);
		// Passes the slot index when it holds a chest, so the pick replaces it; -1 asks for a new
		// slot.
		ForageSelection.Begin(z, outputs != null && index < outputs.Chests.Count ? index : -1);
	}

	private void Filter(int index)
	{
		ForageOutputs? outputs = ForageOutputs.Of(post!.View.GetZDO());
		Container? found = outputs != null && index < outputs.Chests.Count ? Farming.FarmStorage.Resolve(outputs.Chests[index]) : null;
		// Stays open when the chest cannot be resolved; otherwise the panel closes and hands over
		// to the filter panel.
		if (!found) return;
		Destroy(gameObject); Hauling.HaulerFilterPanel.Open(found!);
	}

	private void Send(ForageNetwork.Action action, int index = 0, int amount = int.MaxValue)
	{
		if (!post || !post!.View || !post!.View.IsValid() || !ForageNetwork.Instance) return;
		ZDO z = post!.View.GetZDO();
		// Used for key return and chest removal. These commands are not tracked by pending, and
		// their replies do not change the draft.
		ForageNetwork.Instance.Request(new ForageNetwork.Command { Action = action, Subject = z.m_uid, Revision = ForagePost.SettingsRevision(z), Index = index, Amount = amount });
	}

	private void OnDestroy()
	{
		if (ForageNetwork.Instance) ForageNetwork.Instance.Completed -= Completed;
		// Clears active only when it is still this panel, so closing an old panel cannot clear a
		// newer one.
		if (active == this) active = null;
		Hauling.HaulerInput.Refresh();
	}
}
