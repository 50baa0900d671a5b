/*
 * Polls the inventory GUI every 0.25 seconds and, for an eligible open chest, attaches a name
 * button and a funnel filter button to the vanilla container panel. The funnel's tint and tooltip
 * show the chest's stored worker filter, and clicking it hides the inventory and opens
 * `HaulerFilterPanel`. The funnel sprite is drawn procedurally once and cached.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Fenvelor.Vault;

namespace Fenvelor.Hauling;

/// <summary>Adds the worker-filter and chest-name controls to the vanilla container panel.</summary>
internal sealed class HaulerFilterButton : MonoBehaviour
{
    /// <summary>
    /// `Open` tints the funnel when any item is allowed; `Limited` is used when the filter is
    /// selected-only or cannot be read.
    /// </summary>
    internal static readonly Color Open = new(.93f, .89f, .80f), Limited = new(1, .66f, .12f);
    private Button button, nameButton;
    private Image funnel;
    private UITooltip tooltip;
    private Container chest;
    private float next;
    private static Sprite funnelSprite;

    private void Show()
    {
        // The chest is copied to a local before the inventory is hidden, so the filter panel opens
        // for the chest that was on screen.
        Container selected = chest;
        if (InventoryGui.instance) InventoryGui.instance.Hide();
        if (selected) HaulerFilterPanel.Open(selected);
    }

    private void Update()
    {
        if (Time.unscaledTime < next || GUIManager.IsHeadless()) return;
        next = Time.unscaledTime + .25f;
        InventoryGui gui = InventoryGui.instance;
        chest = gui ? gui.m_currentContainer : null;
        if (!gui || !gui.m_container || !gui.m_container.gameObject.activeInHierarchy
            || !global::Fenvelor.Farming.FarmStorage.Eligible(chest))
        {
            if (button) button.gameObject.SetActive(false);
            if (nameButton) nameButton.gameObject.SetActive(false);
            return;
        }
        // The buttons are parented to the vanilla container panel, so they are rebuilt whenever
        // that panel is missing or replaced.
        if (!button || button.transform.parent != gui.m_container.transform)
        {
            if (button) Destroy(button.gameObject);
            if (nameButton) Destroy(nameButton.gameObject);
            nameButton = HaulerUI.Button(gui.m_container, "Name chest", 0, -30, 170, () => ChestNames.Ask(chest), 30);
            RectTransform nameRect = (RectTransform)nameButton.transform; nameRect.anchorMax = nameRect.anchorMin = new(.5f, 0); nameRect.anchoredPosition = new(-22, -28);
            button = HaulerUI.Button(gui.m_container, "", 0, -30, 40, Show, 32);
            button.name = "Hauler filter indicator";
            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMax = rect.anchorMin = new(.5f, 0);
            rect.anchoredPosition = new(91, -28);
            funnel = Icon(button.transform, "Funnel", Vector2.zero, 27);
            funnel.sprite = Funnel();
            tooltip = button.gameObject.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = gui.m_playerGrid && gui.m_playerGrid.m_elementPrefab
                ? gui.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)?.m_tooltipPrefab : null;
        }
        // Vault chests get the name button but not the filter indicator.
        button.gameObject.SetActive(!VaultChest.For(chest));
        nameButton.gameObject.SetActive(true);
        string name = ChestNames.Get(chest); nameButton.GetComponentInChildren<Text>().text = name.Length > 0 ? "Name: " + name : "Name chest";
        // A missing filter array is passed to `Read` as null. A null result is shown as limited
        // and unreadable, never as open.
        byte[] filter = chest.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1", null);
        HaulerFilter parsed = HaulerFilter.Read(filter);
        funnel.color = parsed is null or { SelectedOnly: true } ? Limited : Open;
        if (tooltip && tooltip.m_tooltipPrefab)
        {
            tooltip.m_topic = "Worker filter";
            tooltip.m_text = Describe(parsed);
        }
    }

    /// <summary>
    /// Lists at most 10 item names; longer lists return a prompt instead, to keep the tooltip
    /// short.
    /// </summary>
    internal static string Describe(HaulerFilter f)
    {
        if (f == null) return "This chest's filter can't be read right now.";
        if (!f.SelectedOnly) return "Workers may put in any item.";
        if (f.Items.Count == 0) return "Workers put nothing in this chest.";
        return f.Items.Count <= 10
            ? "Workers put in only " + string.Join(", ", f.Items.Select(HaulerFilterPanel.ItemName)) + "."
            : "More than 10 items: open the filter and remove some.";
    }

    /// <summary>
    /// `raycastTarget` is off so clicks on the icon reach the button underneath.
    /// </summary>
    internal static Image Icon(Transform parent, string name, Vector2 position, float size)
    {
        GameObject holder = new(name, typeof(RectTransform), typeof(Image)); holder.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)holder.transform; rect.anchoredPosition = position; rect.sizeDelta = Vector2.one * size;
        Image image = holder.GetComponent<Image>(); image.preserveAspect = true; image.raycastTarget = false; return image;
    }

    /// <summary>Draws a funnel: a wide rim, a tapering hopper, then a narrow spout; aspect is preserved.</summary>
    internal static Sprite Funnel()
    {
        if (funnelSprite) return funnelSprite;
        // Each of the 48x48 pixels takes 16 samples on a 4x4 grid. Alpha is the share of samples
        // inside the shape, so 10 hits give 0.625, which smooths the edges.
        const int n = 48;
        Texture2D texture = new(n, n, TextureFormat.RGBA32, false) { name = "Fenvelor filter funnel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        Color32[] pixels = new Color32[n * n];
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
        {
            int covered = 0;
            for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++)
            {
                // `u` spans -1 to 1 across the texture. `v` runs from near 0 at the top to near 1
                // at the bottom, because row 0 of the pixel array is the texture's bottom row.
                float u = ((x + (sx + .5f) / 4) / n) * 2 - 1, v = 1 - (y + (sy + .5f) / 4) / n;
                if (InFunnel(u, v)) covered++;
            }
            pixels[y * n + x] = new Color(1, 1, 1, covered / 16f);
        }
        texture.SetPixels32(pixels); texture.Apply(false, true);
        funnelSprite = Sprite.Create(texture, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 100);
        funnelSprite.hideFlags = HideFlags.HideAndDontSave; return funnelSprite;
    }

    /// <summary>
    /// Shape bands are measured down from the top. A rim band at v 0.08 to 0.20 has half-width
    /// 0.94. The hopper then narrows linearly to 0.17; at v 0.38 the half-width is 0.555. The
    /// spout's lower edge slants from v 0.92 at u -0.17 to 0.82 at u 0.17.
    /// </summary>
    internal static bool InFunnel(float u, float v)
    {
        float x = Mathf.Abs(u);
        if (v >= .08f && v < .20f) return x < .94f;
        if (v >= .20f && v < .56f) return x < Mathf.Lerp(.94f, .17f, (v - .20f) / .36f);
        return v >= .56f && x < .17f && v < .92f - .10f * (u + .17f) / .34f;
    }

    /// <summary>
    /// The buttons live under the vanilla container panel rather than this object, so they have to
    /// be destroyed explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (button) Destroy(button.gameObject);
        if (nameButton) Destroy(nameButton.gameObject);
    }
}
