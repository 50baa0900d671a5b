/*
 * Builds an "i" badge that uses a generated ring sprite, plus a hidden tooltip panel; both are
 * parented to the given transform, not to each other. Entering the badge with the pointer shows
 * the tip above its siblings, and leaving or disabling the badge hides it. The ring texture is
 * drawn once and shared by every badge.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenvelor.Farming;

/// Small "i" badge that shows a tooltip panel while the pointer rests on it.
internal sealed class InfoTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal const float Size = 22f;
    private static Sprite ring;
    private GameObject tip;
    private Text body;

    internal static InfoTip Add(Transform parent, Vector2 position, string text,
        float width, float height, bool rightward = false, float size = Size)
    {
        var ui = FarmUI.Instance;
        var go = new GameObject("Info", typeof(RectTransform), typeof(Image), typeof(InfoTip));
        Place(go, parent, position, size, size);
        var badge = go.GetComponent<Image>();
        badge.sprite = Ring(); badge.color = Color.white; badge.raycastTarget = true;
        // The letter's font size and vertical nudge scale with size relative to the 22 default, so
        // a 44 badge gets 30-point text.
        var letter = ui.CreateText("i", go.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, size / Size), ui.AveriaSerif, Mathf.RoundToInt(15f * size / Size),
            Color.white, false, Color.black, size, size, false).GetComponent<Text>();
        letter.alignment = TextAnchor.MiddleCenter; letter.fontStyle = FontStyle.Bold;
        letter.raycastTarget = false;
        var info = go.GetComponent<InfoTip>();
        info.tip = new GameObject("Tip", typeof(RectTransform), typeof(Image));
        // The tip sits 4 below the badge. Leftward, its right edge lines up with the badge's right
        // edge; rightward, the two left edges line up. Example: a badge at x 100 of size 22 with a
        // tip width of 200 puts the tip at x 11 leftward or 189 rightward.
        float x = rightward
            ? position.x - size * 0.5f + width * 0.5f
            : position.x + size * 0.5f - width * 0.5f;
        Place(info.tip, parent, new Vector2(x, position.y - size * 0.5f - 4f - height * 0.5f), width, height);
        var back = info.tip.GetComponent<Image>();
        back.color = new Color(0.07f, 0.05f, 0.03f, 0.94f); back.raycastTarget = false;
        var label = ui.CreateText(text, info.tip.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, ui.AveriaSerif, 15, Color.white, false, Color.black,
            width - 20f, height - 10f, false).GetComponent<Text>();
        label.alignment = TextAnchor.MiddleLeft; label.raycastTarget = false;
        info.body = label;
        info.tip.SetActive(false);
        return info;
    }

    internal void SetText(string text)
    {
        // Unchanged text is skipped, and new text turns on best fit between 10 and 15.
        if (!body || body.text == text) return;
        body.text = text;
        body.resizeTextForBestFit = true;
        body.resizeTextMinSize = 10;
        body.resizeTextMaxSize = 15;
    }

    private static void Place(GameObject go, Transform parent, Vector2 position, float width, float height)
    {
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(width, height);
    }

    public void OnPointerEnter(PointerEventData data)
    {
        if (!tip) return;
        // Moving the tip to the last sibling draws it over the others.
        tip.transform.SetAsLastSibling();
        tip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (tip) tip.SetActive(false);
    }

    /// <summary>
    /// A tip still showing when its badge is disabled gets hidden here.
    /// </summary>
    private void OnDisable()
    {
        if (tip) tip.SetActive(false);
    }

    private static Sprite Ring()
    {
        if (ring) return ring;
        var texture = new Texture2D(48, 48, TextureFormat.RGBA32, false) { name = "Fenvelor info ring" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color32[48 * 48];
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 48; x++)
            {
                // Each pixel centre maps to the range -1 to 1. Alpha is full between radii 0.86
                // and 0.91, fades to zero at 0.8 and at 0.97, and is zero in the centre.
                float dx = (x + 0.5f) / 48f * 2f - 1f, dy = (y + 0.5f) / 48f * 2f - 1f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float outer = Mathf.Clamp01((0.97f - distance) / 0.06f);
                float inner = Mathf.Clamp01((distance - 0.8f) / 0.06f);
                pixels[y * 48 + x] = new Color(1f, 1f, 1f, outer * inner);
            }
        texture.SetPixels32(pixels);
        // makeNoLongerReadable is true, so the pixel data can't be read back; the sprite uses 100
        // pixels per unit.
        texture.Apply(false, true);
        ring = Sprite.Create(texture, new Rect(0f, 0f, 48f, 48f), new Vector2(0.5f, 0.5f), 100f);
        ring.hideFlags = HideFlags.HideAndDontSave;
        return ring;
    }
}
