/*
 * The vault window works as two separate parts. The first is a per-instance Update, throttled to
 * every 0.25 s of unscaled time, that puts a Clear item button on the inventory GUI's container
 * panel. The second is a pair of static methods, Shape and Unshape, that share the shaped grid and
 * the line label across calls. Unshape only acts on the grid that Shape last took.
 */
using Fenvelor.Farming; using Fenvelor.Hauling;
using UnityEngine; using UnityEngine.UI;
namespace Fenvelor.Vault;

// While an empty Deephold with a chosen item is open, it offers a button to clear that item; its grid is
// shaped down to one slot above a status line.
internal sealed class VaultWindow : MonoBehaviour
{
    private Button clear;
    private float next;

    private void Update()
    {
        // next starts at 0, so the first frame runs, and headless instances never build the
        // button.
        if (Time.unscaledTime < next || Jotunn.Managers.GUIManager.IsHeadless()) return;
        next = Time.unscaledTime + 0.25f;
        InventoryGui gui = InventoryGui.instance;
        VaultChest vault = gui ? VaultChest.For(gui.m_currentContainer) : null;
        // When the button isn't needed it is only hidden, so it can be reused.
        if (!vault || !gui.m_container || !((Component)gui.m_container).gameObject.activeInHierarchy || vault.Item.Length <= 0 || vault.Total != 0) { if (clear) clear.gameObject.SetActive(false); return; }
        // The button is rebuilt if the container panel has been replaced or the button was
        // destroyed.
        if (!clear || clear.transform.parent != gui.m_container)
        {
            if (clear) Destroy(((Component)clear).gameObject);
            clear = HaulerUI.Button(gui.m_container, "Clear item", 0f, -30f, 220f, Clear, 30f);
            // The button is anchored at the panel's bottom centre, 28 units below its edge.
            RectTransform rt = (RectTransform)clear.transform; rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0f); rt.anchoredPosition = new Vector2(0f, -30f + 2f);
        }
        ((Component)clear).gameObject.SetActive(true);
    }

    private void Clear()
    {
        InventoryGui gui = InventoryGui.instance; VaultChest vault = gui ? VaultChest.For(gui.m_currentContainer) : null;
        if (!vault) return;
        // Emptiness is checked again because the contents may change between the last refresh and
        // the click.
        if (vault.Total != 0) { FarmCommandWand.Say("Empty the Deephold first"); return; }
        vault.RequestClear();
        FarmCommandWand.Say("Deephold cleared: put an item in to choose a new one");
    }

    /// <summary>
    /// The button belongs to the GUI panel rather than to this object, so it must be destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy() { if (clear) Destroy(((Component)clear).gameObject); }

    private static InventoryGrid shaped;
    private static Text line;

    internal static void Shape(InventoryGrid grid, VaultChest vault)
    {
        // Only an 8×3 grid with exactly 24 elements is reshaped, and any other grid is left alone.
        if (!grid || grid.m_width != 8 || grid.m_height != 3 || grid.m_elements.Count != 24) return;
        shaped = grid;
        InventoryElement root = grid.m_elements[0];
        float step = grid.m_elementSpace;
        // The root slot is moved to the middle of the eight columns, 3.5 steps from the left edge
        // (224 units when the step is 64), and one step down.
        float left = ((RectTransform)((Component)grid).transform).rect.width / 2f - grid.GetWidgetSize().x / 2f;
        ((RectTransform)((Component)root).transform).anchoredPosition = new Vector2(left + 7f * step / 2f, -step);
        for (int i = 1; i < grid.m_elements.Count; i++) if (((Component)grid.m_elements[i]).gameObject.activeSelf) ((Component)grid.m_elements[i]).gameObject.SetActive(false);
        // When slot (0,0) holds an item, its count shows VaultRules.SlotCount of the vault's
        // total.
        if (vault.Chest.GetInventory().GetItemAt(0, 0) != null && root.m_amount) { root.m_amount.enabled = true; root.m_amount.text = VaultRules.SlotCount(vault.Total); }
        if (!line || line.transform.parent != ((Component)root).transform)
        {
            if (line) Destroy(((Component)line).gameObject);
            // The status label sits 24 units below the root slot's bottom edge.
            line = HaulerUI.Label(((Component)root).transform, "", 0f, -((RectTransform)((Component)root).transform).rect.height / 2f - 24f, 520f, 32f, 17);
            line.alignment = TextAnchor.MiddleCenter;
        }
        line.text = vault.WindowLine();
        vault.Nudge();
    }

    internal static void Unshape(InventoryGrid grid)
    {
        if (!shaped || shaped != grid) return;
        shaped = null;
        // A width of 0 no longer passes Shape's 8-column check.
        grid.m_width = 0;
        if (line) Destroy(((Component)line).gameObject);
    }
}
