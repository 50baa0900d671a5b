/*
 * Creates UI widgets through one shared instance. Each method either forwards to Jotunn's
 * GUIManager or, when the static Preview flag is set, builds the widget from plain Unity UI parts
 * with the static preview font and sprites. On the preview path, each method creates the object,
 * Place parents it and sets its anchors, position and size, and then the method styles its Image,
 * Text or InputField. Every call reads Preview and the preview assets at the moment it runs, so
 * they must be set before any widget is made.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Farming;

/// <summary>
/// Widget factories that use Jotunn's GUIManager, or build plain Unity UI
/// stand-ins in preview mode.
/// </summary>
internal sealed class FarmUI
{
    /// <summary>
    /// The one shared instance. The preview settings are static, so every caller sees the same
    /// Preview state.
    /// </summary>
    internal static readonly FarmUI Instance = new();

    internal static bool Preview;
    internal static Font PreviewFont;
    internal static Sprite PreviewWood, PreviewButton, PreviewField;
    /// <summary>
    /// Preview is read on each access, so callers get the preview font or GUIManager's font
    /// depending on the flag at that moment.
    /// </summary>
    internal Font AveriaSerif => Preview ? PreviewFont : GUIManager.Instance.AveriaSerif;

    /// <summary>
    /// Passing false to SetParent keeps the local layout under the new parent. The cast works
    /// because every object passed here is a UI object with a RectTransform. When both anchors are
    /// equal, sizeDelta is the widget's width and height.
    /// </summary>
    private static void Place(GameObject go, Transform parent, Vector2 min, Vector2 max, Vector2 pos, float width, float height)
    {
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.anchoredPosition = pos;
        rect.sizeDelta = new(width, height);
    }

    internal GameObject CreateWoodpanel(Transform parent, Vector2 min, Vector2 max, Vector2 pos, float width, float height, bool draggable)
    {
        if (!Preview) return GUIManager.Instance.CreateWoodpanel(parent, min, max, pos, width, height, draggable);
        var panel = new GameObject("Wood panel", typeof(RectTransform), typeof(Image));
        Place(panel, parent, min, max, pos, width, height);
        var image = panel.GetComponent<Image>();
        image.sprite = PreviewWood;
        // Sliced keeps the sprite's borders fixed while its middle stretches to the panel size.
        image.type = Image.Type.Sliced;
        image.color = new(0.6f, 0.6f, 0.6f, 0.98f);
        return panel;
    }

    internal GameObject CreateText(string value, Transform parent, Vector2 min, Vector2 max, Vector2 pos,
        Font font, int size, Color color, bool outline, Color outlineColor, float width, float height, bool resize)
    {
        if (!Preview) return GUIManager.Instance.CreateText(value, parent, min, max, pos, font, size, color, outline, outlineColor, width, height, resize);
        var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
        Place(text, parent, min, max, pos, width, height);
        var component = text.GetComponent<Text>();
        component.font = font;
        component.fontSize = size;
        component.color = color;
        component.text = value;
        // Rich text is on, so markup tags in value are drawn as formatting.
        component.supportRichText = true;
        return text;
    }

    internal GameObject CreateButton(string value, Transform parent, Vector2 min, Vector2 max, Vector2 pos, float width, float height)
    {
        if (!Preview) return GUIManager.Instance.CreateButton(value, parent, min, max, pos, width, height);
        // DefaultControls builds a button with a child Text, which the GetComponentInChildren call
        // below finds and restyles as the label.
        var button = DefaultControls.CreateButton(new DefaultControls.Resources { standard = PreviewButton });
        Place(button, parent, min, max, pos, width, height);
        var label = button.GetComponentInChildren<Text>();
        label.font = PreviewFont;
        label.fontSize = 18;
        label.text = value;
        label.color = new(0.9f, 0.85f, 0.72f);
        return button;
    }

    internal GameObject CreateInputField(Transform parent, Vector2 min, Vector2 max, Vector2 pos,
        InputField.ContentType type, string placeholder, int size, float width, float height)
    {
        if (!Preview) return GUIManager.Instance.CreateInputField(parent, min, max, pos, type, placeholder, size, width, height);
        // PreviewField becomes the background sprite. Only the main text component is restyled
        // below, with size as its font size.
        var field = DefaultControls.CreateInputField(new DefaultControls.Resources { inputField = PreviewField });
        Place(field, parent, min, max, pos, width, height);
        var input = field.GetComponent<InputField>();
        input.contentType = type;
        input.textComponent.font = PreviewFont;
        input.textComponent.fontSize = size;
        input.textComponent.color = Color.white;
        // Darkens the field's background Image behind the white text.
        input.GetComponent<Image>().color = new(0.25f, 0.25f, 0.25f);
        return field;
    }
}
