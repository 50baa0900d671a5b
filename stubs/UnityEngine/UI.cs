// Stand-in for UnityEngine.UI (and Canvas): UI components keep their state and raise their events; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine
{
    public partial class Canvas : Behaviour { public static void ForceUpdateCanvases() { } }
    public partial class CanvasRenderer : Component { }
    public partial struct UIVertex
    {
        public Vector3 position; public Color32 color; public Vector4 uv0;
    }
}
namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
        [field: SerializeField] public virtual bool raycastTarget { get; set; } = true;
        [field: SerializeField] public virtual Material material { get; set; }
        public RectTransform rectTransform => StandInLoop.MakeRect(gameObject);
        /// <summary>
        /// Does nothing here; in Unity it queues the graphic's mesh to be rebuilt before the next
        /// draw.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// Only clears the helper; Unity's Graphic fills it with one quad covering the rect in the
        /// graphic's colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }
    public abstract partial class MaskableGraphic : Graphic { }
    public partial class Text : MaskableGraphic
    {
        [field: SerializeField] public virtual string text { get; set; } = "";
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public FontStyle fontStyle { get; set; }
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool supportRichText { get; set; } = true;
        [field: SerializeField] public bool resizeTextForBestFit { get; set; }
        [field: SerializeField] public int resizeTextMinSize { get; set; } = 10;
        [field: SerializeField] public int resizeTextMaxSize { get; set; } = 40;
        [field: SerializeField] public HorizontalWrapMode horizontalOverflow { get; set; }
        /// <summary>
        /// Width and height are always 0 here; Unity's Text measures them from font, size and
        /// content.
        /// </summary>
        public virtual float preferredWidth => 0f;
        public virtual float preferredHeight => 0f;
    }
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
    }
    public partial class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
        [field: SerializeField] public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
    public partial class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_verts = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();
        public int currentVertCount => m_verts.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => m_verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
        public void Dispose() { }
    }
    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
    }
    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        /// <summary>
        /// Ignores eventData; Unity's Button reacts only to the left mouse button, and its
        /// interactable check also takes parent CanvasGroups into account.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && interactable) m_OnClick.Invoke(); }
    }
    public partial class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        /// <summary>
        /// The label gets the raw text even for Password content, where Unity's InputField shows
        /// asterisks.
        /// </summary>
        public string text { get => m_Text; set { var v = value ?? ""; if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit); if (v == m_Text) return; m_Text = v; if (textComponent != null) textComponent.text = v; m_OnValueChanged.Invoke(v); } }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public ContentType contentType { get; set; }
        [field: SerializeField] public Graphic placeholder { get; set; }
        [field: SerializeField] public Text textComponent { get; set; }
    }
    public partial class Dropdown : Selectable
    {
        [Serializable] public partial class OptionData
        {
            [field: SerializeField] public string text { get; set; }
            [field: SerializeField] public Sprite image { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();
        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        /// <summary>
        /// No caption is refreshed, unlike Unity's Dropdown; with no options Unity ignores the set,
        /// while this sets 0 and raises the event if the old value was not 0.
        /// </summary>
        public int value { get => m_Value; set { int v = m_Options.Count == 0 ? 0 : Mathf.Clamp(value, 0, m_Options.Count - 1); if (v == m_Value) return; m_Value = v; m_OnValueChanged.Invoke(v); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); }
    }
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Stored as given; Unity derives it from the content and viewport bounds and moves the
        /// content when it is set.
        /// </summary>
        [field: SerializeField] public float verticalNormalizedPosition { get; set; } = 1f;
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
    }
    public partial class Scrollbar : Selectable { }
    public static partial class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { } }
    public abstract partial class BaseMeshEffect : UIBehaviour { }
    public partial class Shadow : BaseMeshEffect
    {
        [field: SerializeField] public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        [field: SerializeField] public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        [field: SerializeField] public bool useGraphicAlpha { get; set; } = true;
    }
    public partial class Outline : Shadow { }
    public partial class RectMask2D : UIBehaviour { }
    public abstract partial class LayoutGroup : UIBehaviour { }

    public static partial class DefaultControls
    {
        public partial struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }
        private static GameObject Element(string name, Vector2 size, Transform parent = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform; rt.sizeDelta = size;
            if (parent != null) rt.SetParent(parent, false);
            return go;
        }
        private static Text Label(string name, Transform parent, string text)
        {
            var t = Element(name, Vector2.zero, parent).AddComponent<Text>();
            t.text = text; t.color = new Color(0.196f, 0.196f, 0.196f, 1f);
            var rt = t.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            return t;
        }
        public static GameObject CreateText(Resources resources) { var go = Element("Text", new Vector2(160f, 30f)); go.AddComponent<Text>().text = "New Text"; return go; }
        public static GameObject CreateButton(Resources resources)
        {
            var go = Element("Button", new Vector2(160f, 30f));
            var image = go.AddComponent<Image>(); image.sprite = resources.standard; image.type = Image.Type.Sliced;
            go.AddComponent<Button>().targetGraphic = image;
            Label("Text", go.transform, "Button").alignment = TextAnchor.MiddleCenter;
            return go;
        }
        public static GameObject CreateInputField(Resources resources)
        {
            var go = Element("InputField", new Vector2(160f, 30f));
            var image = go.AddComponent<Image>(); image.sprite = resources.inputField; image.type = Image.Type.Sliced;
            var field = go.AddComponent<InputField>(); field.targetGraphic = image;
            var placeholder = Label("Placeholder", go.transform, "Enter text..."); placeholder.fontStyle = FontStyle.Italic;
            var text = Label("Text", go.transform, ""); text.supportRichText = false;
            field.textComponent = text; field.placeholder = placeholder;
            return go;
        }
        /// <summary>
        /// Unity's version also gives the item a Toggle, background and checkmark, adds a scrollbar
        /// and mask, and wires the template, caption and item text into the Dropdown; none of that
        /// happens here.
        /// </summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            var go = Element("Dropdown", new Vector2(160f, 30f));
            var image = go.AddComponent<Image>(); image.sprite = resources.standard; image.type = Image.Type.Sliced;
            var dropdown = go.AddComponent<Dropdown>(); dropdown.targetGraphic = image;
            Label("Label", go.transform, "Option A");
            var arrow = Element("Arrow", new Vector2(20f, 20f), go.transform).AddComponent<Image>(); arrow.sprite = resources.dropdown;
            var template = Element("Template", new Vector2(0f, 150f), go.transform);
            var viewport = Element("Viewport", Vector2.zero, template.transform);
            var content = Element("Content", new Vector2(0f, 28f), viewport.transform);
            var item = Element("Item", new Vector2(0f, 20f), content.transform);
            Label("Item Label", item.transform, "Option A");
            var scroll = template.AddComponent<ScrollRect>(); scroll.content = (RectTransform)content.transform; scroll.viewport = (RectTransform)viewport.transform; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            template.SetActive(false);
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });
            return go;
        }
    }
}
