/*
 * Shows a Unity panel where the local player picks up to ten item prefab ids that workers may put
 * into one chest. Open reads the chest's stored filter from its ZDO, builds the fixed widgets
 * once, then Load copies the saved rules into a draft set, and Populate rebuilds the chosen-slot
 * row and search grid whenever the draft or search text changes. Save sends the draft as a network
 * command and marks it pending until Completed or a twelve-second timeout in Update clears it.
 * Update also polls the ZDO every 0.2 s to adopt newer revisions. Open destroys any earlier panel,
 * so the static active tracks only the latest one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Fenvelor.Farming;
using Fenvelor.Vault;

namespace Fenvelor.Hauling
{
  // Hauler filter page.
  internal sealed class HaulerFilterPanel : MonoBehaviour
  {
    internal const float Width = 700f;
    internal const float Height = 500f;
    const float TitleY = 212f;
    const float PutInY = 174f;
    const float SlotY = 130f;
    const float SlotNameY = 96f;
    const float SearchY = 60f;
    const float HintY = 30f;
    const float TileTop = -8f;
    const float TilePitch = 80f;
    const float StatusY = -165f;
    const float ButtonY = -213f;
    const float Left = -310f;
    const float InfoSize = 14f;
    internal const int Tiles = 16, Columns = 8;
    internal const float SlotPitch = 58f;
    internal const float SlotSize = 50f;
    internal const float TileColumn = 76f;
    internal const float IconSize = 38f;
    internal const string Saved = "Changes saved.";
    const string PutInTip = "Workers only put the chosen items in this chest. With nothing chosen, they may put in any item. You can always put in or take out anything yourself.";
    static readonly Color SlotColor = new Color(0.06f, 0.07f, 0.08f, 0.85f);
    static readonly Color SlotEdge = new Color(0.43f, 0.38f, 0.30f);
    static readonly Color Dim = new Color(0.75f, 0.75f, 0.75f);
    static readonly Color Faded = new Color(1f, 1f, 1f, 0.4f);
    /// <summary>
    /// The newest open panel; Visible and Quiet read it, and OnDestroy clears it only if it still
    /// points at this instance.
    /// </summary>
    static HaulerFilterPanel active;
    Container chest;
    /// <summary>
    /// Rules last known to be saved; the draft is compared against it to decide whether there are
    /// unsaved edits.
    /// </summary>
    HaulerFilter baseline;
    /// <summary>
    /// Ordinal sorted set, so the chosen-slot row is ordered by id, not by display name.
    /// </summary>
    readonly SortedSet<string> draft = new SortedSet<string>(StringComparer.Ordinal);
    readonly List<Entry> items = new List<Entry>();
    readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>(StringComparer.Ordinal);
    Text putIn, hint, status;
    InputField search;
    Button save;
    GameObject slots, tiles;
    /// <summary>
    /// pending is non-empty only while a reply is awaited; lastSent keeps the id after pending
    /// clears, so Quiet can still recognise late echoes of it.
    /// </summary>
    Guid pending, lastSent;
    /// <summary>
    /// next is the time of the next ZDO poll, sentAt the send time for the timeout, and statusUntil
    /// the expiry of a timed message, with 0 meaning none.
    /// </summary>
    float next, sentAt, statusUntil;
    /// <summary>
    /// The baseline revision at send time; a successful reply sets the baseline to this plus one.
    /// </summary>
    long sentRevision;
    /// <summary>
    /// When set, this text replaces the computed problem text in the status line.
    /// </summary>
    string message;

    internal static bool Visible
    {
      get { return (bool)active && active.isActiveAndEnabled; }
    }

    // True while updates for this request are its own echo.
    internal static bool Quiet(Guid request)
    {
      // An empty request id never counts as an echo, even if lastSent is also empty.
      return (bool)active && request != Guid.Empty && active.lastSent == request;
    }

    sealed class Entry
    {
      internal string Id, Name;
      internal Sprite Icon;
      /// <summary>
      /// Stays false for placeholder entries made by Find, which keeps them out of search results
      /// unless already chosen.
      /// </summary>
      internal bool Known;
    }

    internal static void Open(Container target)
    {
      if (!FarmStorage.Eligible(target) || GUIManager.IsHeadless() ||
          !(bool)GUIManager.CustomGUIFront) return;
      if ((bool)VaultChest.For(target))
      {
        HaulerNetwork.Say("A Deephold sets its own filter.");
        return;
      }
      // DestroyImmediate runs the old panel's OnDestroy now, unhooking its handler and nulling
      // active, before the new panel is assigned.
      if ((bool)active) DestroyImmediate(active.gameObject);
      var rules = HaulerFilter.Read(target.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1", null));
      // A null result means the stored data could not be parsed, so no panel is created.
      if (rules == null)
      {
        HaulerNetwork.Say("This chest's filter can't be read right now. Nothing was changed.");
        return;
      }
      var go = HaulerUI.Root("Fenvelor chest hauler filter", Width, Height);
      active = go.AddComponent<HaulerFilterPanel>();
      active.chest = target;
      HaulerInput.Capture();
      if ((bool)HaulerNetwork.Instance) HaulerNetwork.Instance.InventoryCompleted += active.Completed;
      // If building or loading throws, the half-built panel is destroyed, which also unhooks
      // Completed, and the exception is passed on.
      try { active.Build(); active.Load(rules); }
      catch { DestroyImmediate(go); throw; }
    }

    static Text LeftLabel(Transform parent, string text, float left, float y,
      float width, float height = 30f, int size = 16)
    {
      // HaulerUI.Label places text by its centre, so half the width is added to make left the left
      // edge; left -310 with width 200 gives centre -210.
      return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
    }

    static Text Centred(Transform parent, string text, float x, float y,
      float width, float height, int size)
    {
      var l = HaulerUI.Label(parent, text, x, y, width, height, size);
      l.alignment = TextAnchor.MiddleCenter;
      return l;
    }

    void Build()
    {
      Centred(transform, Title(chest), 0, TitleY, 620, 40, 26);
      var pitLabel = LeftLabel(transform, "Workers may put in", Left, PutInY, 200, HintY);
      // Falls back to 146 when the label reports a preferred width of 10 or less.
      var pitWidth = pitLabel.preferredWidth > 10f ? pitLabel.preferredWidth : 146f;
      var pitGap = 2f;
      var pitAfterLabel = Left + pitWidth + pitGap;
      float pitTipRight = 7.0f;
      // With a width of 146, the label ends at -310 + 146 + 2 = -162, the tip sits at -155, and
      // the value text starts at -147.
      var pitUnderLabel = pitAfterLabel + pitTipRight;
      InfoTip.Add(transform, new Vector2(pitUnderLabel, PutInY + 5f),
        PutInTip, 400f, SlotNameY, true, InfoSize);
      putIn = LeftLabel(transform, "", pitUnderLabel + 8, PutInY, 300, HintY);
      search = HaulerUI.Input(transform, "", 0, SearchY, 620, false);
      if (search.placeholder is Text placeholder) placeholder.text = "Search items you've found";
      // Every keystroke rebuilds the slots and tiles.
      search.onValueChanged.AddListener(_ => Populate());
      hint = LeftLabel(transform, "", Left, HintY, 620, 24, 13);
      hint.color = Dim;
      status = Centred(transform, "", 0, StatusY, 620, 40, 15);
      save = HaulerUI.Button(transform, "Save changes", -80, ButtonY, 170, Save, 38);
      HaulerUI.Button(transform, "Close", 100, ButtonY, 132,
        () => Destroy(gameObject), 38);
      // ObjectDB may list a prefab name more than once; the first one counts.
      if ((bool)ObjectDB.instance)
        foreach (var prefab in ObjectDB.instance.m_items.Where(g => g)
          .GroupBy(g => g.name).Select(g => g.First()))
        {
          var item = prefab.GetComponent<ItemDrop>();
          if (!item || item.m_itemData?.m_shared == null) continue;
          var name = HaulerUI.ItemName(item.m_itemData);
          // Unlocalised "$" tokens and blank names fall back to the prefab name.
          if (string.IsNullOrWhiteSpace(name) || name.StartsWith("$"))
            name = prefab.name;
          var e = new Entry { Id = prefab.name, Name = name,
            Icon = HaulerUI.Icon(item.m_itemData),
            Known = Known(Player.m_localPlayer, item.m_itemData) };
          items.Add(e);
          byId[e.Id] = e;
        }
      // The tile list is ordered by display name, case-insensitively, in the current culture.
      items.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
    }

    internal static string Title(Container chest)
    {
      var custom = ChestNames.Get(chest);
      // A custom chest name wins whenever it is non-empty.
      if (custom.Length > 0) return custom;
      var prefab = chest ? Localization.instance.Localize(chest.m_name) : "";
      return string.IsNullOrWhiteSpace(prefab) || prefab.StartsWith("$")
        ? "Chest" : prefab;
    }

    internal static string ItemName(string id)
    {
      var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
      var data = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
      var name = data?.m_shared != null ? HaulerUI.ItemName(data) : "";
      // Falls back to the raw id when the prefab is missing or its name is blank or unlocalised.
      return string.IsNullOrWhiteSpace(name) || name.StartsWith("$") ? id : name;
    }

    internal static bool Matches(string id, string name, string term)
    {
      // A blank term never matches; otherwise the trimmed term may appear anywhere in the display
      // name or the id, so " wood " matches id "Wood".
      return !string.IsNullOrWhiteSpace(term) &&
        (name.IndexOf(term.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 ||
         id.IndexOf(term.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // An item counts as found once its material or recipe is known.
    internal static bool Known(Player player, ItemDrop.ItemData item)
    {
      return player && item?.m_shared != null &&
        (player.IsMaterialKnown(item.m_shared.m_name) ||
         player.IsRecipeKnown(item.m_shared.m_name));
    }

    internal static HaulerFilter Rules(IEnumerable<string> chosen, long revision)
    {
      var f = new HaulerFilter { Revision = revision };
      f.Items.UnionWith(chosen);
      // An empty selection yields SelectedOnly false, the "any item" rules.
      f.SelectedOnly = f.Items.Count > 0;
      return f;
    }

    internal static bool Edited(HaulerFilter saved, IEnumerable<string> chosen)
    {
      // Rules are rebuilt with the saved revision so that only the rule contents are compared; a
      // null saved filter always counts as edited.
      return saved == null || !saved.SameRules(Rules(chosen, saved.Revision));
    }

    void Load(HaulerFilter f)
    {
      baseline = f;
      draft.Clear();
      // Items stored while SelectedOnly is false are not loaded into the draft.
      if (f.SelectedOnly) draft.UnionWith(f.Items);
      Populate();
    }

    void Populate()
    {
      // The slot row and tile grid are rebuilt from scratch on each call, so listeners and markers
      // never carry over.
      if (slots) DestroyImmediate(slots);
      if (tiles) DestroyImmediate(tiles);
      slots = new GameObject("Chosen items", typeof(RectTransform));
      slots.transform.SetParent(transform, false);
      tiles = new GameObject("Item tiles", typeof(RectTransform));
      tiles.transform.SetParent(transform, false);
      var idle = pending == Guid.Empty;
      var chosen = draft.ToList();
      for (int i = 0; i < 10; i++)
      {
        // Ten slots centred on zero: offsets run from -4.5 to 4.5 pitches, -261 to 261.
        float sx = (i - 4.5f) * SlotPitch;
        if (i >= chosen.Count) { Slot(slots.transform, sx, SlotY, null); continue; }
        var id = chosen[i];
        // Ids missing from ObjectDB get a placeholder entry, so saved ids stay visible and
        // removable.
        var e = Find(id);
        var button = Slot(slots.transform, sx, SlotY, e);
        // Slot and tile buttons are disabled while a save is pending.
        button.interactable = idle;
        button.onClick.AddListener(() => Toggle(id));
        var x = Centred(button.transform, "✕", 16, 16, 18, 18, 14);
        x.color = HaulerPanel.Cross;
        var n = Centred(slots.transform, e.Name, sx, SlotNameY, 56, 18, 11);
        n.resizeTextForBestFit = true;
        n.resizeTextMinSize = 8;
        n.resizeTextMaxSize = 11;
      }
      var term = search ? search.text.Trim() : "";
      var list = term.Length == 0
        ? InHand()
        : items.Where(e => Matches(e.Id, e.Name, term) && (e.Known || draft.Contains(e.Id))).ToList();
      hint.text = term.Length == 0
        ? list.Count > 0 ? $"In this chest and your inventory" : ""
        : list.Count > Tiles ? $"Showing {Tiles} of {list.Count}. Type more to narrow it down." : "";
      if (list.Count == 0)
        Centred(tiles.transform, term.Length == 0
          ? "Type an item name to search."
          : "No items you've found match.", 0, TileTop - 40, 620, 40, Tiles);
      for (int i = 0; i < list.Count && i < Tiles; i++)
      {
        var e = list[i];
        var held = draft.Contains(e.Id);
        // Eight per row centred on zero; i = 9 gives column 1, row 1, so x = (1 - 3.5) * 76 = -190
        // and y = -8 - 80 = -88.
        float x = (i % Columns - (Columns - 1) / 2f) * TileColumn;
        float y = TileTop - (i / Columns) * TilePitch;
        var tile = Slot(tiles.transform, x, y, e);
        // Once ten are chosen, unchosen tiles are disabled, but chosen ones still toggle off.
        tile.interactable = idle && (held || draft.Count < 10);
        tile.onClick.AddListener(() => Toggle(e.Id));
        if (held)
        {
          // Relies on Slot having added an "Icon" child, which it does for every non-null entry.
          tile.transform.Find("Icon").GetComponent<Image>().color = Faded;
          Tick(tile.transform, new Vector2(15, 15));
        }
        var n = Centred(tiles.transform, e.Name, x, y - 37f, 74, 26, 12);
        n.resizeTextForBestFit = true;
        n.resizeTextMinSize = 9;
        n.resizeTextMaxSize = 12;
        if (held) n.color = Dim;
      }
      Refresh();
    }

    Entry Find(string id)
    {
      return byId.TryGetValue(id, out var e)
        ? e
        : new Entry { Id = id, Name = id + " (unavailable)" };
    }

    List<Entry> InHand()
    {
      // The chest first, then the player's inventory; each id counts once.
      var ids = new List<string>();
      var inventories = new[]
      {
        chest ? chest.GetInventory() : null,
        Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null,
      };
      foreach (var inv in inventories)
      {
        if (inv == null) continue;
        foreach (var item in inv.GetAllItems())
        {
          var id = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
          if (id != null && byId.ContainsKey(id) && !ids.Contains(id)) ids.Add(id);
        }
      }
      // Keeps first-seen order, so chest items come before inventory items.
      return ids.Select(id => byId[id]).ToList();
    }

    static Button Slot(Transform parent, float x, float y, Entry entry)
    {
      var go = new GameObject(entry == null ? "Empty slot" : entry.Id,
        typeof(RectTransform),
        typeof(Image),
        typeof(Outline),
        typeof(Button));
      go.transform.SetParent(parent, false);
      var rect = (RectTransform)go.transform;
      rect.anchoredPosition = new Vector2(x, y);
      rect.sizeDelta = new Vector2(SlotSize, SlotSize);
      var image = go.GetComponent<Image>();
      image.color = SlotColor;
      // Empty slots neither catch clicks nor become interactable.
      image.raycastTarget = entry != null;
      var outline = go.GetComponent<Outline>();
      outline.effectColor = SlotEdge;
      outline.effectDistance = new Vector2(2.0f, -2.0f);
      var button = go.GetComponent<Button>();
      button.targetGraphic = image;
      button.interactable = entry != null;
      if (entry != null)
      {
        var icon = HaulerFilterButton.Icon(go.transform, "Icon", Vector2.zero, 38);
        icon.sprite = entry.Icon;
        // The icon is hidden when the entry has no sprite.
        icon.enabled = entry.Icon;
      }
      return button;
    }

    static void Tick(Transform parent, Vector2 at)
    {
      var tick = new GameObject("Tick", typeof(RectTransform));
      tick.transform.SetParent(parent, false);
      ((RectTransform)tick.transform).anchoredPosition = at;
      var green = new Color(0.47f, 0.78f, 0.43f);
      // Two rotated green bars form a check mark.
      Bar(tick.transform, new Vector2(-4, -1.5f), new Vector2(8, 3), -49, green);
      Bar(tick.transform, new Vector2(2, 0.5f), new Vector2(13.5f, 3), 47, green);
    }

    static void Bar(Transform parent, Vector2 at, Vector2 size, float angle, Color color)
    {
      var bar = new GameObject("Bar", typeof(RectTransform), typeof(Image));
      bar.transform.SetParent(parent, false);
      var rect = (RectTransform)bar.transform;
      rect.anchoredPosition = at;
      rect.sizeDelta = size;
      rect.localEulerAngles = new Vector3(0, 0, angle);
      var image = bar.GetComponent<Image>();
      image.color = color;
      image.raycastTarget = false;
    }

    void Toggle(string id)
    {
      if (pending != Guid.Empty) return;
      // An edit clears any message.
      if (!draft.Remove(id) && draft.Count < 10) draft.Add(id);
      if (message != null) SetMessage(null);
      Populate();
    }

    bool Near()
    {
      // 36 is 6 squared, so this is the 6 m range named in the status message.
      return chest && Player.m_localPlayer && (Player.m_localPlayer.transform.position - chest.transform.position).sqrMagnitude <= 36f;
    }

    void Refresh()
    {
      // Skipped until Build has created the status label.
      if (!status) return;
      var edited = Edited(baseline, draft);
      var near = Near();
      putIn.text = ": " + (draft.Count == 0 ? "any item" : "only these");
      save.interactable = pending == Guid.Empty && edited && near &&
        draft.Count <= 10;
      search.interactable = pending == Guid.Empty;
      status.text = message ?? Problem(baseline, draft.Count, edited, near);
    }

    // With an empty selection Save clears the rules, which is the "any item" case.
    internal static string Problem(HaulerFilter saved, int chosen, bool edited, bool close)
    {
      if (chosen > 10) return "More than 10 items: take some out, then save.";
      // Saved rules that are selected-only but list no items block all worker deposits, and saving
      // an empty draft replaces them with "any item".
      if (chosen == 0 && saved != null && saved.SelectedOnly && saved.Items.Count == 0)
        return "Workers put nothing in this chest now. Save changes to let them put in any item.";
      if (edited && !close) return "Stand within 6 m of the chest to save.";
      // At exactly ten, the status line shows the cap as a note rather than an error.
      return chosen == 10 ? "10 items is the most a chest can have." : "";
    }

    // seconds = 0 keeps the text until it is replaced.
    void SetMessage(string text, float seconds = 0.0f)
    {
      message = text;
      // A three-second message set at time 100 expires at 103, and Update then clears it.
      statusUntil = text != null && seconds > 0.0f
        ? Time.unscaledTime + seconds : 0.0f;
      Refresh();
    }

    void Save()
    {
      // Same conditions that enable the Save button, plus a live network instance.
      if (pending != Guid.Empty || !Edited(baseline, draft) || !Near() || draft.Count > 10 ||
          !(bool)HaulerNetwork.Instance) return;
      var command = new HaulerNetwork.Command
      {
        Request = Guid.NewGuid(),
        Action = HaulerNetwork.Action.Filter,
        Subject = chest.GetComponent<ZNetView>().GetZDO().m_uid,
        Revision = baseline.Revision,
        Data = Rules(draft, baseline.Revision).Serialize(),
      };
      // Both fields are set, so Quiet recognises the echo and Completed matches the reply.
      pending = lastSent = command.Request;
      sentAt = Time.unscaledTime;
      sentRevision = baseline.Revision;
      // If the request could not be sent, pending is cleared at once so the player can retry.
      if (!HaulerNetwork.Instance.Request(command))
      {
        pending = Guid.Empty;
        SetMessage("No connection. Press Save changes once you're connected again.");
      }
      else SetMessage("Saving...");
      // Rebuilding disables the slots, tiles and search while pending.
      Populate();
    }

    void Completed(Guid request, string text)
    {
      // Replies for other requests, or replies arriving after the timeout cleared pending, are
      // ignored.
      if (request != pending) return;
      pending = Guid.Empty;
      if (text.StartsWith(Saved, StringComparison.Ordinal))
      {
        // The draft cannot change while pending, so it matches what was sent; a revision of 4
        // becomes a baseline of 5.
        baseline = Rules(draft, sentRevision + 1L);
        // Success text fades after three seconds, while failure text stays until it is replaced.
        SetMessage(text, 3f);
      }
      else SetMessage(text);
      Populate();
    }

    void Update()
    {
      var player = Player.m_localPlayer;
      // Destroy is deferred to the end of the frame, so this frame's Update returns right away.
      if (!chest || !player || player.IsDead() || Input.GetKeyDown(KeyCode.Escape))
      {
        Destroy(gameObject);
        return;
      }
      // No answer after twelve seconds: let the player send it again.
      if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
      {
        pending = Guid.Empty;
        SetMessage("Not sure the save went through. Press Save changes to send it again.");
        Populate();
      }
      // Clears a timed message once it expires.
      if (statusUntil > 0.0f && Time.unscaledTime >= statusUntil) SetMessage(null);
      if (Time.unscaledTime < next) return;
      // The ZDO is read at most every 0.2 s.
      next = Time.unscaledTime + 0.2f;
      // Another player's change; our own save echoes through the same path.
      var fresh = HaulerFilter.Read(chest.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1", null));
      // A newer revision is adopted only when idle and nothing is unsaved; with baseline 5 and
      // stored 6 the panel reloads, while any unsaved edit keeps the draft.
      if (pending == Guid.Empty && fresh != null && fresh.Revision > baseline.Revision && !Edited(baseline, draft))
      {
        Load(fresh);
        return;
      }
      // Refreshing on each poll also re-checks distance, so the Save button tracks the player's
      // position.
      Refresh();
    }

    void OnDestroy()
    {
      if ((bool)HaulerNetwork.Instance) HaulerNetwork.Instance.InventoryCompleted -= Completed;
      if (active == this) active = null;
      // Pairs with HaulerInput.Capture in Open.
      HaulerInput.Refresh();
    }
  }
}
