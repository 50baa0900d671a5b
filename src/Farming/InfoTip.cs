using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// One explanatory "i": hover it and the tip shows at once. The tip is a
// sibling placed in the same parent, in that parent's coordinates.
namespace Fenvelor.Farming;

internal sealed class InfoTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    static Sprite ring;

    // Default badge diameter.
    internal const float Size = 22f;

    GameObject tip;
    Text body;

    // `size` is the "i" target's DIAMETER in px: the circle and its glyph both
    // scale from it, so one knob resizes the whole badge. Callers own layout,
    // so pass the diameter plus your own gap — the badge never reserves space.
    internal static InfoTip Add(Transform parent, Vector2 position, string text,
        float width, float height, bool rightward = false, float size = Size)
    {
        FarmUI ui = FarmUI.Instance;
        GameObject host = new("Info", typeof(RectTransform), typeof(Image), typeof(InfoTip));
        Place(host, parent, position, size, size);
        Image circle = host.GetComponent<Image>();
        circle.sprite = Ring();
        circle.color = Color.white;
        circle.raycastTarget = true;
        // Glyph offset and font scale with the diameter: at 44 px the "i" gets font size 30 and a
        // 2 px upward nudge.
        Text glyph = ui.CreateText("i", host.transform, new(.5f, .5f), new(.5f, .5f), new(0f, size / Size),
            ui.AveriaSerif, Mathf.RoundToInt(15f * size / Size), Color.white, false, Color.black,
            size, size, false).GetComponent<Text>();
        glyph.alignment = TextAnchor.MiddleCenter;
        glyph.fontStyle = FontStyle.Bold;
        glyph.raycastTarget = false;
        InfoTip tip = host.GetComponent<InfoTip>();
        tip.tip = new("Tip", typeof(RectTransform), typeof(Image));
        // Align the tip with the circle's outer edge and extend it leftward by
        // default (badges on a right-hand heading); `rightward` flips it for
        // badges on a left edge.
        float edge = rightward ? position.x - size * .5f : position.x + size * .5f;
        // The tip's top sits 4 px below the badge's bottom edge.
        Place(tip.tip, parent, new(rightward ? edge + width * .5f : edge - width * .5f,
            position.y - size * .5f - 4f - height * .5f), width, height);
        Image tipBg = tip.tip.GetComponent<Image>();
        tipBg.color = new(.07f, .05f, .03f, .94f);
        tipBg.raycastTarget = false;
        Text body = ui.CreateText(text, tip.tip.transform, new(.5f, .5f), new(.5f, .5f), Vector2.zero,
            ui.AveriaSerif, 15, Color.white, false, Color.black, width - 20f, height - 10f, false).GetComponent<Text>();
        body.alignment = TextAnchor.MiddleLeft;
        body.raycastTarget = false;
        tip.body = body;
        tip.tip.SetActive(false);
        return tip;
    }

    // Small explanations should read as close to the component size as possible,
    // while longer text can still take a smaller line space to stay within bounds.
    internal void SetText(string text)
    {
        // Best fit is switched on only here; text set by Add stays at a fixed size 15.
        if (!body || body.text == text) return;
        body.text = text;
        body.resizeTextForBestFit = true;
        body.resizeTextMinSize = 10;
        body.resizeTextMaxSize = 15;
    }

    static void Place(GameObject go, Transform parent, Vector2 position, float width, float height)
    {
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new(.5f, .5f);
        rect.sizeDelta = new(width, height);
        rect.anchoredPosition = position;
    }

    public void OnPointerEnter(PointerEventData data)
    {
        if (!tip) return;
        // Moved last so it draws over siblings added after it.
        tip.transform.SetAsLastSibling();
        tip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (tip) tip.SetActive(false);
    }

    // Closing the panel can happen while hovering; never orphan the popup.
    void OnDisable()
    {
        if (tip) tip.SetActive(false);
    }

    // A plain thin ring, antialiased — drawn on first use so no asset file is
    // involved.
    static Sprite Ring()
    {
        // Cached in a static; HideAndDontSave keeps it from being unloaded or saved with a scene.
        if (ring) return ring;
        const int Span = 48;
        Texture2D tex = new(Span, Span, TextureFormat.RGBA32, false) { name = "Fenvelor info ring" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave;
        Color32[] pixels = new Color32[Span * Span];
        for (int y = 0; y < Span; y++)
            for (int x = 0; x < Span; x++)
            {
                // Pixel centres mapped to -1..1, so r is 1 at the texture edge.
                float fx = (x + .5f) / Span * 2f - 1f, fy = (y + .5f) / Span * 2f - 1f;
                float r = Mathf.Sqrt(fx * fx + fy * fy);
                // Soft antialiased ring band near the rim: opaque from 0.8 to
                // 0.97 of the radius, feathered over a few pixels at both edges.
                float alpha = Mathf.Clamp01((0.97f - r) / 0.06f) *
                              Mathf.Clamp01((r - 0.8f) / 0.06f);
                pixels[y * Span + x] = new Color(1f, 1f, 1f, alpha);
            }
        tex.SetPixels32(pixels);
        // Passing true drops the CPU copy, so pixels must be written before this call.
        tex.Apply(false, true);
        ring = Sprite.Create(tex, new(0f, 0f, Span, Span), new(.5f, .5f), pixelsPerUnit: 100f);
        ring.hideFlags = HideFlags.HideAndDontSave;
        return ring;
    }
}
