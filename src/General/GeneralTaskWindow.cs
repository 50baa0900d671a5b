/*
 * Builds a task picker from a clone of the game's crafting panel. Create instantiates the panel
 * under a parent and runs Wire, which finds the needed parts on the clone by replaying
 * sibling-index paths recorded on the prefab. Wire also strips native handlers, hides unused parts
 * and empties the recipe list. Fit then trims stray native graphics and reports the visible
 * bounds. SetRows, SetDetail, SetStation and SetSlots fill the panel, and Select moves the row
 * highlight. Every member except the static helpers depends on the fields Wire sets, so nothing
 * else works on a window Create did not return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.General {
  // A copy of the native InventoryGui crafting panel, re-anchored to the middle of its new
  // parent at the prefab's own size, with every native press removed.
  internal sealed class GeneralTaskWindow {
    /// <summary>
    /// Amber colours MarkCurrent uses for the current task's row: a faint tint at 16% alpha and a
    /// solid bar in the same amber as the current row's label.
    /// </summary>
    internal static readonly Color CurrentTint = new Color(1f, 0.82f, 0.35f, 0.16f);
    internal static readonly Color CurrentBar = new Color(1f, 0.82f, 0.35f);

    /// <summary>
    /// Set by Create; Size is the native panel size the clone is pinned to.
    /// </summary>
    internal RectTransform Root;
    internal Vector2 Size;
    // The native craft button becomes Set task: same art.
    internal Button SetButton;

    private RectTransform list;
    /// <summary>
    /// The list's height when wired, before its rows are removed; SetRows never makes the list
    /// shorter than this.
    /// </summary>
    private float listBase;
    /// <summary>
    /// Vertical step between task rows, taken from the native spacing or 30 when that is not
    /// positive.
    /// </summary>
    private float rowSpace;
    private GameObject rowPrefab;
    private Image icon, stationIcon;
    // The native requirement rows that have an icon and an amount.
    private Transform[] slots = Array.Empty<Transform>();
    private TMP_Text name, description, stationName, stationLevel;

    private GameObject levelRoot;
    private Button tabButton;
    /// <summary>
    /// Row clones made by SetRows, destroyed and replaced on its next call.
    /// </summary>
    private readonly List<GameObject> rows = new List<GameObject>();

    /// <summary>
    /// Open picks a lit or dimmed icon, and Current adds the amber tint and bar.
    /// </summary>
    internal struct Row { internal Sprite Icon; internal string Text; internal bool Open, Current; }
    /// <summary>
    /// Amount is what the task needs and Have what is counted; Choice makes the slot pressable, and
    /// Chosen shows it in amber.
    /// </summary>
    internal struct Slot {
      internal ItemDrop Item;
      internal int Amount, Have;
      internal bool Chosen;
      internal bool Choice;
    }
    /// <summary>
    /// Set by Fit: the list view's bounds in Root space.
    /// </summary>
    internal Rect ListBounds;

    // Zero when there is no native crafting panel to copy.
    internal static Vector2 NativeSize() {
      InventoryGui gui = InventoryGui.instance;
      // Any missing piece, whether the instance, its crafting panel or the row prefab, gives zero,
      // which Usable rejects.
      return gui && gui.m_crafting && gui.m_recipeElementPrefab ? gui.m_crafting.rect.size : Vector2.zero;
    }
    /// <summary>
    /// Both sides must be at least 200, so a zero size from NativeSize always fails.
    /// </summary>
    internal static bool Usable(Vector2 size) => size.x >= 200f && size.y >= 200f;

    internal static GeneralTaskWindow Create(Transform parent, Vector2 position) {
      InventoryGui gui = InventoryGui.instance;
      Vector2 native = NativeSize();
      if (!gui || !Usable(native)) return null;
      RectTransform prefab = gui.m_crafting;
      // The clone keeps the prefab's local layout under the new parent.
      GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, parent, false);
      go.name = "Fenvelor task window";
      var window = new GeneralTaskWindow { Root = (RectTransform)go.transform, Size = native };
      try {
        // Routes are recorded on the prefab and followed on the clone, which works because the
        // clone has just been copied and has the same hierarchy.
        window.Wire(gui, prefab);
      }
      catch (Exception exception) {
        // An incompatible crafting panel must never leave a broken clone on screen.
        UnityEngine.Object.DestroyImmediate(go);
        Jotunn.Logger.LogWarning("Fenvelor General task window unavailable, using the list instead: " + exception.Message);
        return null;
      }
      RectTransform rect = window.Root;
      // With the pivot and anchors centred, sizeDelta equals the prefab size whatever the parent's
      // size, and position offsets from the parent's centre.
      rect.pivot = new Vector2(0.5f, 0.5f);
      rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
      rect.sizeDelta = native;
      rect.anchoredPosition = position;
      rect.localScale = Vector3.one;
      rect.localRotation = Quaternion.identity;
      // The clone copies the prefab's active state, which may be off.
      go.SetActive(true);
      return window;
    }

    // The sibling indices from root down to part, or null when part is not under root.
    internal static List<int> Route(Transform part, Transform root) {
      // Walks up from part, collecting each sibling index, then reverses to root-first order. For
      // example, the second child of root's first child gives [0, 1]. part equal to root gives an
      // empty route, and running out of parents gives null.
      var route = new List<int>();
      for (Transform p = part; p; p = p.parent) {
        if (p == root) {
          route.Reverse();
          return route;
        }
        route.Add(p.GetSiblingIndex());
      }
      return null;
    }

    /// <summary>
    /// Replays a route from Root. A null route, or an index past a child count, gives null, and an
    /// empty route gives Root itself.
    /// </summary>
    private Transform Follow(List<int> route) {
      if (route == null) return null;
      Transform part = Root;
      foreach (int index in route) {
        if (index >= part.childCount) return null;
        part = part.GetChild(index);
      }
      return part;
    }

    // The parts are named by native field on the prefab and found on the copy by their
    // position in the hierarchy.
    private void Wire(InventoryGui gui, RectTransform native) {
      // A missing native field becomes a null route, which Follow turns into null.
      List<int> RouteOf(Component part) {
        return part ? Route(part.transform, native) : null;
      }
      List<int> listR = RouteOf(gui.m_recipeListRoot), iconR = RouteOf(gui.m_recipeIcon);
      List<int> nameR = RouteOf(gui.m_recipeName), descR = RouteOf(gui.m_recipeDecription);
      List<int> stationIconR = RouteOf(gui.m_craftingStationIcon), stationNameR = RouteOf(gui.m_craftingStationName);
      List<int> levelR = RouteOf(gui.m_craftingStationLevelRoot), levelNumR = RouteOf(gui.m_craftingStationLevel);
      List<int> craftR = RouteOf(gui.m_craftButton), tabR = RouteOf(gui.m_tabCraft);
      var reqR = new List<List<int>>();
      foreach (GameObject req in gui.m_recipeRequirementList) reqR.Add(req ? Route(req.transform, native) : null);
      // The cancel, progress, variant, quality, repair and upgrade parts are hidden.
      var dead = new List<List<int>>();
      foreach (Component x in new Component[] {
          gui.m_craftCancelButton, gui.m_craftProgressPanel, gui.m_variantButton, gui.m_qualityPanel, gui.m_repairButton,
          gui.m_repairPanel, gui.m_repairButtonGlow, gui.m_repairPanelSelection, gui.m_upgradeItemIcon, gui.m_upgradeItemDurability,
          gui.m_upgradeItemName, gui.m_upgradeItemQuality, gui.m_upgradeItemNextQuality, gui.m_upgradeItemIndex, gui.m_itemCraftType,
          gui.m_minStationLevelIcon, gui.m_minStationLevelText, gui.m_tabUpgrade }) dead.Add(RouteOf(x));
      dead.Add(gui.m_upgradeItemQualityArrow ? Route(gui.m_upgradeItemQualityArrow.transform, native) : null);
      // Nothing on our copy may keep a native press: button listeners are cleared and
      // input handlers, group handlers and ensure-visible behaviours are removed.
      foreach (Button button in Root.GetComponentsInChildren<Button>(true)) button.onClick = new Button.ButtonClickedEvent();
      // DestroyImmediate, rather than the deferred Destroy, removes these at once, before the
      // clone is first shown.
      foreach (UIInputHandler handler in Root.GetComponentsInChildren<UIInputHandler>(true)) UnityEngine.Object.DestroyImmediate(handler);
      foreach (UIGroupHandler group in Root.GetComponentsInChildren<UIGroupHandler>(true)) UnityEngine.Object.DestroyImmediate(group);
      foreach (ScrollRectEnsureVisible ensure in Root.GetComponentsInChildren<ScrollRectEnsureVisible>(true)) UnityEngine.Object.DestroyImmediate(ensure);

      // The list and the four parts fetched through Need are required and throw; Create catches
      // this and destroys the clone. The station parts below are optional and may stay null.
      list = Follow(listR) as RectTransform ?? throw new InvalidOperationException("recipe list not found");
      icon = Need<Image>(iconR, "recipe icon");
      name = Need<TMP_Text>(nameR, "recipe name");
      description = Need<TMP_Text>(descR, "recipe description");
      SetButton = Need<Button>(craftR, "craft button");
      stationIcon = Follow(stationIconR)?.GetComponent<Image>();
      stationName = Follow(stationNameR)?.GetComponent<TMP_Text>();
      levelRoot = Follow(levelR)?.gameObject;
      stationLevel = Follow(levelNumR)?.GetComponent<TMP_Text>();

      var slotList = new List<Transform>();
      foreach (List<int> route in reqR) {
        Transform part = Follow(route);
        // Only requirement rows with both a res_icon and a res_amount child become slots, so
        // SlotCount can be less than the native list length.
        if (part && part.Find("res_icon") && part.Find("res_amount")) slotList.Add(part);
      }
      slots = slotList.ToArray();

      var deadParts = new List<Transform>();
      foreach (List<int> route in dead) {
        Transform part = Follow(route);
        if (part) deadParts.Add(part);
      }

      foreach (Transform part in deadParts) part.gameObject.SetActive(false);
      Relabel(SetButton, "Set task");
      Button craftTab = Follow(tabR)?.GetComponent<Button>();
      if (craftTab) Relabel(craftTab, "Tasks");
      tabButton = craftTab;
      rowPrefab = gui.m_recipeElementPrefab;
      rowSpace = gui.m_recipeListSpace > 0f ? gui.m_recipeListSpace : 30f;
      // Read before the rows below are removed.
      listBase = list.rect.height;
      // The copied recipe rows are removed; SetRows builds the task rows.
      for (int child = list.childCount - 1; child >= 0; child--) UnityEngine.Object.DestroyImmediate(list.GetChild(child).gameObject);
    }

    // Hides the station header and tab, disables native graphics that neither belong to
    // the kept parts nor overlap them, and returns the bounds of what is left.
    internal Rect Fit() {
      // Station parts are hidden first; the canvas and layout are then rebuilt so the corners read
      // below match the current layout.
      foreach (Component part in new Component[] { stationIcon, stationName, stationLevel, tabButton }) {
        if (part) part.gameObject.SetActive(false);
      }
      if (levelRoot) levelRoot.SetActive(false);
      Canvas.ForceUpdateCanvases();
      LayoutRebuilder.ForceRebuildLayoutImmediate(Root);

      RectTransform view = ListView();

      // Graphics under any of these parts are never disabled.
      var protectedParts = new List<Transform> { view, icon.transform, name.transform, description.transform, SetButton.transform };
      protectedParts.AddRange(slots);
      var scroll = view.GetComponent<ScrollRect>();
      if (scroll && scroll.verticalScrollbar) protectedParts.Add(scroll.verticalScrollbar.transform);
      var protect = protectedParts.Select(p => Bounds((RectTransform)p)).ToList();
      ListBounds = Bounds(view);
      Rect frame = Root.rect;
      Rect? union = null;
      // Graphics inside the list are skipped, and so are hidden and already-disabled ones. A
      // graphic outside the protected parts is disabled if it spans at least 85% of the frame both
      // ways, or if no protected rect covers a quarter of its area. For example, a 300 by 200
      // graphic overlapping a protected rect by 10000 of its 60000 area covers 16.7% and is
      // disabled. Kept graphics under one unit wide or tall are not added to the union.
      foreach (Graphic graphic in Root.GetComponentsInChildren<Graphic>(true)) {
        if (!graphic.enabled || !Shown(graphic.transform) || graphic.transform.IsChildOf(list)) continue;
        Rect outer = Bounds(graphic.rectTransform);
        bool ours = protectedParts.Any(p => graphic.transform.IsChildOf(p));
        bool backing = outer.width >= frame.width * 0.85f && outer.height >= frame.height * 0.85f;
        bool obstructs = protect.Any(a => Overlap(outer, a) >= outer.width * outer.height * 0.25f);
        if (!ours && (backing || !obstructs)) { graphic.enabled = false; continue; }
        if (outer.width < 1f || outer.height < 1f) continue;
        union = !union.HasValue ? outer : Rect.MinMaxRect(
          Mathf.Min(union.Value.xMin, outer.xMin), Mathf.Min(union.Value.yMin, outer.yMin),
          Mathf.Max(union.Value.xMax, outer.xMax), Mathf.Max(union.Value.yMax, outer.yMax));
      }
      // With nothing kept, the whole panel rect is returned.
      return union ?? frame;
    }

    /// <summary>
    /// The nearest ScrollRect between the list and Root; failing that, the list's parent unless
    /// that is Root, or else the list itself.
    /// </summary>
    private RectTransform ListView() {
      for (Transform p = list.parent; p && p != Root; p = p.parent) {
        if (p.GetComponent<ScrollRect>()) return (RectTransform)p;
      }
      return list.parent && list.parent != Root ? (RectTransform)list.parent : list;
    }

    // Bounds in the Root's own space.
    private Rect Bounds(RectTransform part) {
      var corners = new Vector3[4];
      part.GetWorldCorners(corners);
      // Corners 0 and 2 are opposite corners; min and max order them even under a flip.
      Vector3 a = Root.InverseTransformPoint(corners[0]), b = Root.InverseTransformPoint(corners[2]);
      return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }
    private static float Overlap(Rect a, Rect b) {
      // Intersection area, zero when the rects do not meet. For example, (0,0,10,10) and
      // (5,5,10,10) overlap in 5 by 5, giving 25.
      return Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin)) * Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin));
    }
    // Derived from the hierarchy up to Root rather than activeInHierarchy.
    private bool Shown(Transform part) {
      // The walk stops before Root, so the Root's own active state and its parents are ignored.
      for (Transform p = part; p && p != Root; p = p.parent) {
        if (!p.gameObject.activeSelf) return false;
      }
      return true;
    }

    private T Need<T>(List<int> route, string what) where T : Component {
      // Throws when the route fails or the part lacks a T.
      return Follow(route) is Transform part && part.GetComponent<T>() is T component ? component : throw new InvalidOperationException(what + " not found");
    }

    // Keep the native label and its position. Its Localize is destroyed, or it
    // retranslates the label.
    private static void Relabel(Button button, string text) {
      // The first label found, including one on an inactive child.
      TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
      if (!label) return;
      foreach (var localize in label.GetComponents<Localize>()) UnityEngine.Object.DestroyImmediate(localize);
      label.text = text;
    }

    // Recipe rows describe tasks now: a lit icon for an open task and a dim one otherwise.
    internal void SetRows(IList<Row> entries, int selected, Action<int> clicked) {
      // Destroy is deferred, so old rows stay under the list until the frame ends.
      foreach (GameObject row in rows) {
        if (row) UnityEngine.Object.Destroy(row);
      }
      rows.Clear();
      for (int i = 0; i < entries.Count; i++) {
        Row entry = entries[i];
        // A per-iteration copy; the listener would otherwise capture the shared loop variable and
        // see entries.Count.
        int index = i;
        GameObject row = UnityEngine.Object.Instantiate(rowPrefab, list);
        row.SetActive(true);
        rows.Add(row);
        ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -i * rowSpace);
        Image rowIcon = row.transform.Find("icon")?.GetComponent<Image>();
        if (rowIcon) {
          rowIcon.sprite = entry.Icon;
          // With no sprite the icon is hidden.
          rowIcon.enabled = rowIcon.sprite;
          rowIcon.color = entry.Open ? Color.white : new Color(1f, 1f, 1f, 0.35f);
        }
        TMP_Text label = row.transform.Find("name")?.GetComponent<TMP_Text>();
        if (label) {
          label.text = entry.Text;
          // Current beats open: amber, then white, then grey.
          label.color = entry.Current ? new Color(1f, 0.82f, 0.35f) : entry.Open ? Color.white : new Color(0.66f, 0.66f, 0.66f);
        }
        row.transform.Find("Durability")?.gameObject.SetActive(false);
        row.transform.Find("QualityLevel")?.gameObject.SetActive(false);
        // Only the row at index selected is highlighted; an out-of-range value highlights none.
        row.transform.Find("selected")?.gameObject.SetActive(i == selected);
        if (entry.Current) MarkCurrent(row.transform);
        Button button = row.GetComponent<Button>();
        if (button) button.onClick.AddListener(() => clicked(index));
      }
      // For example, 12 rows at a step of 30 need 360; with a base of 400 the list stays at 400.
      list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(listBase, entries.Count * rowSpace));
    }

    // The current task's row: a tint placed first, under the row's own art, and a bar
    // running the row's height at its left edge.
    private static void MarkCurrent(Transform row) {
      // Anchors from 0 to 1 with zero size stretch the tint over the whole row, and as first
      // sibling it draws behind the row.
      Strip(row, "Current task tint", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, CurrentTint)
        .SetAsFirstSibling();
      // Anchored to the left edge at full height: 4 wide, 4 shorter than the row, 2 in from the
      // edge.
      Strip(row, "Current task bar", Vector2.zero, new Vector2(0f, 1f), new Vector2(2f, 0f), new Vector2(4f, -4f), CurrentBar);
    }

    private static Transform Strip(Transform row, string name, Vector2 min, Vector2 max, Vector2 position, Vector2 size, Color color) {
      var go = new GameObject(name, typeof(RectTransform), typeof(Image));
      go.transform.SetParent(row, false);
      var rect = (RectTransform)go.transform;
      rect.anchorMin = min;
      rect.anchorMax = max;
      rect.pivot = new Vector2(0f, 0.5f);
      rect.anchoredPosition = position;
      rect.sizeDelta = size;
      Image image = go.GetComponent<Image>();
      image.color = color;
      // Keeps the strip from taking clicks meant for the row's button.
      image.raycastTarget = false;
      return go.transform;
    }

    /// <summary>
    /// Moves the highlight without rebuilding rows, and skips rows already destroyed.
    /// </summary>
    internal void Select(int selected) {
      for (int i = 0; i < rows.Count; i++) {
        if (rows[i]) rows[i].transform.Find("selected")?.gameObject.SetActive(i == selected);
      }
    }

    // The native station header as-is: workbench sprite, name, level.
    internal void SetStation(GameObject station, string title) {
      // The icon comes from the CraftingStation's own icon, then the Piece icon, then none.
      CraftingStation crafting = station ? station.GetComponent<CraftingStation>() : null;
      Piece piece = station ? station.GetComponent<Piece>() : null;
      if (stationIcon) {
        stationIcon.sprite = crafting && crafting.m_icon ? crafting.m_icon : piece ? piece.m_icon : null;
        stationIcon.enabled = stationIcon.sprite;
      }
      if (stationName) stationName.text = title;
      // The level is shown only for a CraftingStation.
      if (levelRoot) levelRoot.SetActive(crafting);
      if (stationLevel && crafting) stationLevel.text = crafting.GetLevel(true).ToString();
    }

    internal void SetDetail(Sprite picture, string title, string text) {
      icon.sprite = picture;
      // A null picture hides the icon.
      icon.enabled = picture;
      name.text = title;
      description.text = text;
    }

    /// <summary>
    /// Entries past this count are never shown by SetSlots.
    /// </summary>
    internal int SlotCount => slots.Length;

    // Only a slot that offers a choice is wired to a press.
    internal void SetSlots(IList<Slot> entries, Action<int> chosen) {
      for (int i = 0; i < slots.Length; i++) {
        Transform part = slots[i];
        // A slot is used only when an entry exists for it and has an item; the rest are emptied.
        bool used = i < entries.Count && entries[i].Item;
        Image art = part.Find("res_icon")?.GetComponent<Image>();
        TMP_Text label = part.Find("res_name")?.GetComponent<TMP_Text>();
        TMP_Text amount = part.Find("res_amount")?.GetComponent<TMP_Text>();
        UITooltip tip = part.GetComponent<UITooltip>();
        if (art) art.gameObject.SetActive(used);
        if (label) label.gameObject.SetActive(used);
        if (amount) amount.gameObject.SetActive(used);
        Button button = part.GetComponent<Button>();
        if (!used) {
          if (tip) tip.m_text = "";
          if (button) button.enabled = false;
          continue;
        }
        Slot one = entries[i];
        string name = Localization.instance.Localize(one.Item.m_itemData.m_shared.m_name);
        if (art) {
          art.sprite = one.Item.m_itemData.GetIcon();
          // An unchosen option is dimmed.
          art.color = one.Choice && !one.Chosen ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
        }
        if (label) {
          label.text = name;
          label.color = one.Chosen ? new Color(1f, 0.82f, 0.35f) : Color.white;
        }
        if (amount) {
          amount.text = one.Amount.ToString();
          // Red when short; for example, needing 5 with 3 at hand.
          amount.color = one.Have < one.Amount ? new Color(1f, 0.35f, 0.3f) : Color.white;
        }
        if (tip) tip.m_text = name + (one.Choice ? "\nClick to use this ingredient" : "") + "\nIn the source chest and tray: " + one.Have;

        if (one.Choice) {
          if (!button) {
            // A slot with no Button gets one, with no visual transition.
            button = part.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
          }
          button.enabled = true;
          // The listeners are replaced on each call, so repeated SetSlots calls do not stack
          // presses.
          button.onClick = new Button.ButtonClickedEvent();
          // Captured per slot so each press reports its own index.
          int index = i;
          button.onClick.AddListener(() => chosen(index));
        }
        else if (button) {
          button.enabled = false;
        }
      }
    }
  }
}
