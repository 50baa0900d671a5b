/*
 * Creates the shared panel widgets on FarmUI's factory, anchoring each one to its parent's centre
 * so x and y are offsets from the middle. Root fits a wood panel to the screen, and Label, Button
 * and Input wrap single controls. Scroll assembles a masked vertical scroll view and returns the
 * content rect that callers fill. Tabs and ShowPage lay out and switch tab pages, and ChestName
 * labels a link through a chain of fallbacks.
 */
using System;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.UI;
namespace Fenvelor.Hauling {
/// <summary>Small custom widgets shared by the worker's panels.</summary>
internal static class HaulerUI {
    static readonly Vector2 Center = new Vector2(.5f, .5f);
    internal static readonly Color TabColor = new Color(.58f, .76f, .9f);
    /// <summary>
    /// Returns the icon for the item's variant, or the first icon when the variant is out of range.
    /// Returns null when there is no item or no icons.
    /// </summary>
    internal static Sprite Icon(ItemDrop.ItemData item) {
        Sprite[] icons = item?.m_shared?.m_icons;
        if (icons == null || icons.Length == 0) return null;
        int i = item.m_variant;
        return icons[i >= 0 && i < icons.Length ? i : 0];
    }
    internal static GameObject Root(string name, float width, float height) {
        var root = FarmUI.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Center, Center, Vector2.zero, width, height, false);
        root.name = name;
        // Shrinks but never enlarges the panel, leaving a 20-unit margin each side. For example, a
        // 700×600 panel on a 1280×540 screen gives min(1280/740, 540/640) ≈ 0.84.
        root.transform.localScale = Vector3.one * Mathf.Min(1f, Mathf.Min(Screen.width / (width + 40f), Screen.height / (height + 40f)));
        return root;
    }
    internal static Text Label(Transform parent, string text, float x, float y, float width, float height = 32f, int size = 17) {
        var label = FarmUI.Instance.CreateText(text, parent, Center, Center, new Vector2(x, y), FarmUI.Instance.AveriaSerif, size, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
        // Labels ignore raycasts, so they never block clicks on the buttons beneath them.
        label.raycastTarget = false;
        label.alignment = TextAnchor.MiddleLeft;
        return label;
    }
    internal static Button Button(Transform parent, string text, float x, float y, float width, Action clicked, float height = 30f) {
        var button = FarmUI.Instance.CreateButton(text, parent, Center, Center, new Vector2(x, y), width, height).GetComponent<Button>();
        button.onClick.AddListener(() => clicked());
        return button;
    }
    internal static InputField Input(Transform parent, string value, float x, float y, float width, bool numeric = false) {
        var input = FarmUI.Instance.CreateInputField(parent, Center, Center, new Vector2(x, y), numeric ? InputField.ContentType.IntegerNumber : InputField.ContentType.Standard, "", 17, width, 32f).GetComponent<InputField>();
        input.text = value;
        // Nine characters keep any typed integer within int range.
        input.characterLimit = numeric ? 9 : 128;
        return input;
    }
    /// <summary>A clipped vertical scroll area; returns its content item.</summary>
    internal static RectTransform Scroll(Transform parent, string name, float x, float y, float width, float height) {
        // Builds a tinted area, a full-size viewport that RectMask2D clips, and a content rect
        // under it. Scrolling is vertical only and clamped.
        var area = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        area.transform.SetParent(parent, false);
        var rect = (RectTransform)area.transform;
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
        area.GetComponent<Image>().color = new Color(.06f, .07f, .08f, .80f);
        var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(area.transform, false);
        var view = (RectTransform)viewport.transform;
        view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
        view.offsetMin = view.offsetMax = Vector2.zero;
        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(viewport.transform, false);
        var item = (RectTransform)content.transform;
        // Anchored and pivoted at top centre, so a taller sizeDelta grows the content downward
        // from the top of the viewport.
        item.anchorMin = new Vector2(.5f, 1f); item.anchorMax = new Vector2(.5f, 1f); item.pivot = new Vector2(.5f, 1f);
        item.sizeDelta = new Vector2(width, height);
        var scroll = area.GetComponent<ScrollRect>();
        scroll.viewport = view;
        scroll.content = item;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        return item;
    }
    /// <summary>Create a row of equal tabs, with an optional page for each; a click reports the tab's index.</summary>
    internal static Button[] Tabs(Transform parent, string[] titles, float y, GameObject[] pages, Action<int> shown) {
        var buttons = new Button[titles.Length];
        // Tabs are 198 wide for up to three titles, 150 for four and 120 beyond, centred with
        // 12-unit gaps. For four titles the x values are -243, -81, 81 and 243.
        float width = titles.Length <= 3 ? 198f : titles.Length == 4 ? 150f : 120f;
        for (int i = 0; i < titles.Length; i++) {
            int page = i;
            // When given, pages must be at least as long as titles. It is filled in place with one
            // empty page per tab.
            if (pages != null) { pages[i] = new GameObject(titles[i], typeof(RectTransform)); pages[i].transform.SetParent(parent, false); }
            buttons[i] = Button(parent, titles[i], (i - (titles.Length - 1) * .5f) * (width + 12f), y, width, () => shown(page), 34f);
        }
        return buttons;
    }
    /// <summary>Make only the chosen page visible and light its tab distinctly.</summary>
    internal static void ShowPage(GameObject[] pages, Button[] tabs, int page) {
        // Loops over the tabs, so pages may be null or contain destroyed entries.
        for (int i = 0; i < tabs.Length; i++) {
            if (pages != null && pages[i]) pages[i].SetActive(i == page);
            tabs[i].GetComponent<Image>().color = i == page ? TabColor : Color.white;
        }
    }
    internal static string ItemName(ItemDrop.ItemData item) { return Localization.instance.Localize(item.m_shared.m_name); }
    internal static string ChestName(FarmStorageState.Link link) {
        return ChestName(link, FarmStorage.Resolve(link));
    }
    /// <summary>Name the linked container, falling back to a fuel or rune station, then to a generic chest label.</summary>
    internal static string ChestName(FarmStorageState.Link link, Container chest) {
        // A name stored for the container, or for the activity resolved from the link, takes
        // priority.
        string named = chest ? ChestNames.Get(chest) : ChestNames.Get(HaulerActivity.Resolve(link));
        if (named.Length > 0) return named;
        var optional = chest ? null : HaulerFuel.Resolve(link);
        // Falls back to the chest's hover name; otherwise to an eligible station's name tagged
        // runes or fuel; otherwise to "Chest". The first four hex digits of the link's Guid are
        // appended to tell entries apart.
        return (chest ? Localization.instance.Localize(chest.GetHoverName())
            : HaulerFuel.Eligible(optional) ? global::Fenvelor.General.GeneralStations.Name(optional) + (global::Fenvelor.Mining.MiningRuneInput.Is(optional) ? " (runes)" : " (fuel)") : "Chest") + " · " + link.Chest.ToString("N").Substring(0, 4);
    }
    /// <summary>
    /// Destroy is deferred, so the children remain until the end of the frame.
    /// </summary>
    internal static void Clear(Transform parent) { foreach (Transform child in parent) UnityEngine.Object.Destroy(child.gameObject); }
}
}
