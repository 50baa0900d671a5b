// Stand-in for the game's own types (global namespace), as src/ uses them: GUI and HUD. Not the game: plain state, nothing drawn.
// Minimap pins and MessageHud messages are kept in lists so a test can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_container, m_crafting, m_info, m_recipeListRoot, m_craftingStationLevelRoot, m_craftProgressPanel, m_qualityPanel, m_repairPanel, m_repairPanelSelection, m_minStationLevelIcon;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_containerName, m_recipeName, m_recipeDecription, m_craftingStationName, m_craftingStationLevel, m_upgradeItemName, m_upgradeItemQuality, m_upgradeItemNextQuality, m_upgradeItemIndex, m_upgradeItemDurability, m_itemCraftType, m_minStationLevelText;
    public Image m_recipeIcon, m_craftingStationIcon, m_upgradeItemIcon, m_repairButtonGlow;
    public Button m_craftButton, m_craftCancelButton, m_variantButton, m_repairButton, m_tabCraft, m_tabUpgrade;
    public GameObject m_recipeElementPrefab, m_upgradeItemQualityArrow;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public float m_recipeListSpace = 30f;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem, m_splitItem;
    public Inventory m_dragInventory, m_splitInventory;
    public int m_dragAmount = 1;
    public bool m_animatorVisible;
    public void Awake()
    {
        instance = this;
        // The screen's own parts, blank: the crafting and info panels, the player's grid, and the container pane
        // (hidden until a chest is shown) holding the container's grid.
        RectTransform Part(string name) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(transform, false); return (RectTransform)go.transform; }
        m_crafting = Part("Crafting"); m_info = Part("Info"); m_container = Part("Container"); m_container.gameObject.SetActive(false);
        m_playerGrid = Part("PlayerGrid").gameObject.AddComponent<InventoryGrid>(); m_containerGrid = Part("ContainerGrid").gameObject.AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(m_container, false);
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_animatorVisible;
    public void Show(Container container, int activeGroup = 1)
    {
        m_animatorVisible = true;
        m_currentContainer = container;
        if (Player.m_localPlayer) UpdateContainer(Player.m_localPlayer);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_animatorVisible = false; m_currentContainer = null; m_container.gameObject.SetActive(false); SetupDragItem(null, null, 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!m_animatorVisible) return;
        m_container.gameObject.SetActive(m_currentContainer);
        if (!m_currentContainer) return;
        m_holdTime += Time.deltaTime;
        if (m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }
    private float m_holdTime;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null && item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
        else if (m_dragItem != null && grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 0);
    }
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    /// <summary>
    /// Empty in this stub: the game's method fills the recipe list and requirement slots for the
    /// current crafting station, while here nothing on the screen changes.
    /// </summary>
    public void UpdateCraftingPanel(bool focusView = false) { }
    /// <summary>
    /// Only records the item and the inventory it came from; the game opens a slider dialog for
    /// choosing how many to split off, and this stub shows nothing.
    /// </summary>
    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory) { m_splitItem = item; m_splitInventory = fromInventory; }
    public void HideSplitDialog() { m_splitItem = null; m_splitInventory = null; }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 10f;
    public int m_width = 4, m_height = 4;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick, m_onReleased;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only remembers the inventory. The game's grid also builds and refreshes one element for each
    /// slot, but this stub adds nothing to m_elements and ignores the player and the dragged item.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) { m_inventory = inventory; }
    public Vector2 GetWidgetSize() => new Vector2(m_width * m_elementSpace, m_height * m_elementSpace);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        if (m_inventory == fromInventory) { m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y); return true; }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public partial class InventoryElement : MonoBehaviour { public Vector2i m_pos; public Image m_icon; public TMP_Text m_amount; }

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }
    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public Image m_iconElement;
        public float m_worldSize;
        public bool m_save, m_checked;
        public long m_ownerID;
    }
    public static Minimap instance;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;
    public Vector3 m_mapCenter;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }
    public void RemovePin(PinData pin) { if (m_pins.Remove(pin)) m_pinUpdateRequired = true; }
    public void SetMapMode(MapMode mode) { m_mode = mode; if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large); }
    public void ShowPointOnMap(Vector3 point) { SetMapMode(MapMode.Large); m_mapCenter = point; }
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        int half = m_textureSize / 2;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public TMP_Text m_messageCenterText, m_messageText;
    public readonly List<KeyValuePair<MessageType, string>> m_messages = new List<KeyValuePair<MessageType, string>>();
    public struct CrossFadeText { public TMP_Text text; public float alpha, time; }
    public List<CrossFadeText> _crossFadeTextBuffer = new List<CrossFadeText>();
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconOnly = false)
    {
        m_messages.Add(new KeyValuePair<MessageType, string>(type, text));
        if (type == MessageType.Center)
        {
            if (m_messageCenterText) m_messageCenterText.text = text;
            _crossFadeTextBuffer.Add(new CrossFadeText { text = m_messageCenterText, alpha = 1f, time = 0f });
            _crossFadeTextBuffer.Add(new CrossFadeText { text = m_messageCenterText, alpha = 0f, time = 4f });
        }
        else if (m_messageText) m_messageText.text = text;
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public bool m_pieceSelectionVisible;
    public void Awake() { instance = this; var build = new GameObject("BuildHud"); build.transform.SetParent(transform, false); m_buildUi = build.AddComponent<BuildUi>(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;
    public static void HidePieceSelection() { if (instance) instance.m_pieceSelectionVisible = false; }
    public void TogglePieceSelection() { m_pieceSelectionVisible = !m_pieceSelectionVisible; if (m_pieceSelectionVisible && m_buildUi) m_buildUi.OpenBuildMenu(); }
}

public partial interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

public abstract partial class PieceListBase : IPieceList
{
    public abstract string DisplayName { get; }
    public virtual bool ShowTags => false;
    public virtual bool CanCustomizeTags => false;
    public virtual int TagCount => 0;
    public virtual int TagSeparatorIndex => -1;
    public virtual string GetTagDisplayName(int index) => "";
    public virtual int GetTagIdByIndex(int index) => index;
    public virtual void UpdateAvailableTags(PieceTable pieceTable) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) { foreach (Piece piece in pieceTable.m_availablePieces) resultOut.Add(piece); }
}

public partial class ByUsagePieceList : PieceListBase
{
    public override string DisplayName => "$hud_by_usage";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) { foreach (Piece piece in pieceTable.m_availablePieces) resultOut.Add(piece); }
}
public partial class ByMaterialPieceList : PieceListBase
{
    public override string DisplayName => "$hud_by_material";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) { foreach (Piece piece in pieceTable.m_availablePieces) resultOut.Add(piece); }
}
public partial class RecentPieceList : PieceListBase
{
    public override string DisplayName => "$hud_recent";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) { }
}
public partial class FavoritePieceList : PieceListBase
{
    public override string DisplayName => "$hud_favorites";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut) { }
}

public partial class TabHandler : MonoBehaviour
{
    [Serializable] public partial class Tab { public Button m_button; }
    public List<Tab> m_tabs = new List<Tab>();
}

public partial class BuildUi : MonoBehaviour
{
    public List<IPieceList> m_pieceLists = new List<IPieceList>();
    public int m_currentPieceList;
    public TabHandler m_tabHandler;
    public RectTransform m_tabContainer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_pieceLists = new List<IPieceList> { new ByUsagePieceList(), new ByMaterialPieceList(), new RecentPieceList(), new FavoritePieceList() }; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu() { }
    public void SelectPieceList(int index, bool keepSelection) { if (index >= 0 && index < m_pieceLists.Count) m_currentPieceList = index; }
}

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public TextMeshProUGUI m_buildRotateKey;
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints() { }
}

public partial class UITooltip : MonoBehaviour
{
    public string m_text = "", m_topic = "";
    public GameObject m_tooltipPrefab;
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public abstract partial class PopupBase { }
public partial class YesNoPopup : PopupBase
{
    public readonly string m_header, m_text;
    public readonly Action m_yes, m_no;
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool canCloseWithBack = true) { m_header = header; m_text = text; m_yes = yesCallback; m_no = noCallback; }
}
public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();
    public void Awake() { instance = this; }
    public static bool IsAvailable() => instance;
    public static bool IsVisible() => instance && instance.m_popups.Count > 0;
    public static void Push(PopupBase popup) { if (instance) instance.m_popups.Push(popup); }
    public static void Pop() { if (instance && instance.m_popups.Count > 0) instance.m_popups.Pop(); }
}

public partial interface TextReceiver { string GetText(); void SetText(string text); }
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public bool m_visibleFrame;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visibleFrame;
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit; m_visibleFrame = true; }
    public void OnEnter(string text) { TextReceiver sign = m_queuedSign; m_queuedSign = null; m_visibleFrame = false; sign?.SetText(text); }
    public void Hide() { m_queuedSign = null; m_visibleFrame = false; }
}

public partial class EnemyHud : MonoBehaviour
{
    public partial class HudData { public Character m_character; public RectTransform m_level2, m_level3; }
    public static EnemyHud instance;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt) { foreach (Character c in m_huds.Keys.Where(c => !c).ToList()) m_huds.Remove(c); }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera, m_skyCamera;
    public float m_fov = 65f, m_maxDistance = 6f, m_maxDistanceBoat = 6f, m_distance = 4f;
    public bool m_mouseCapture;
    public void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); UpdateMouseCapture(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_distance = Mathf.Clamp(m_distance, 0f, m_maxDistance);
        if (player.m_eye) transform.position = player.m_eye.position - player.m_eye.forward * m_distance;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { m_mouseCapture = !TextInput.IsVisible() && !InventoryGui.IsVisible(); }
}

public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
}

public partial class UIInputHandler : MonoBehaviour { }
public partial class UIGroupHandler : MonoBehaviour { }
public partial class ScrollRectEnsureVisible : MonoBehaviour { }
public partial class Localize : MonoBehaviour { }
public partial interface IEquipmentVisual { void Setup(int style); }
public partial class ParticleIntensityScaler : MonoBehaviour { public int m_quality = 1; public void SetQuality(int quality) { m_quality = quality; } }

// A guide marker on some vanilla prefabs; the plug-in only removes it from its clones.
public partial class GuidePoint : MonoBehaviour { }
