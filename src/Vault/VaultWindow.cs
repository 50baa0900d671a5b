/*
 * Reshapes an open Deephold inventory and adds a clear button. Shape keeps all 24 slot elements of
 * the grid but shows only the first, centred, with the total in short form and a status line below
 * it; Unshape drops the static record for that grid. The component's Update polls the open
 * container four times a second and shows the "Clear item" button only while a Deephold with a
 * chosen item is empty. Clear then asks that Deephold to drop its chosen item.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Vault
{
    /// <summary>Shows a Deephold's inventory as a single tile with its total count and a line with the item
    /// and capacity below it, and offers a button to clear the chosen item once the Deephold is empty.</summary>
    sealed class VaultWindow : MonoBehaviour
    {
        Button clear;
        float next;

        void Update()
        {
            // unscaledTime keeps the 0.25 s poll running while game time is paused, and a headless
            // instance skips the poll.
            if (Time.unscaledTime < next || Jotunn.Managers.GUIManager.IsHeadless()) { return; }
            next = Time.unscaledTime + 0.25f;
            var menu = InventoryGui.instance;
            var vault = menu ? VaultChest.For(menu.m_currentContainer) : null;
            // The button is hidden unless a Deephold is open, the container panel is active, an
            // item has been chosen and the total is 0.
            if (!vault || !menu.m_container || !menu.m_container.gameObject.activeInHierarchy || vault.Item.Length <= 0 || vault.Total != 0L)
            {
                if (clear) { clear.gameObject.SetActive(false); }
                return;
            }
            // Rebuilt when the container panel it was parented to has changed, and the old button
            // is destroyed first.
            if (!clear || clear.transform.parent != menu.m_container.transform)
            {
                if (clear) { Destroy(clear.gameObject); }
                clear = HaulerUI.Button(menu.m_container, "Clear item", 0f, -30f, 220f, Clear);
                var layout = (RectTransform)clear.transform;
                layout.anchorMin = layout.anchorMax = new Vector2(0.5f, 0f);
                layout.anchoredPosition = new Vector2(0f, -28f);
            }
            clear.gameObject.SetActive(true);
        }

        void Clear()
        {
            var menu = InventoryGui.instance;
            var vault = menu ? VaultChest.For(menu.m_currentContainer) : null;
            if (!vault) { return; }
            // Checked again because the total can change between the last poll and the click.
            if (vault.Total != 0L)
            {
                FarmCommandWand.Say("Empty the Deephold first");
                return;
            }
            vault.RequestClear();
            FarmCommandWand.Say("Deephold cleared: put an item in to choose a new one");
        }

        void OnDestroy()
        {
            if (clear) { Destroy(clear.gameObject); }
        }

        internal static void Shape(InventoryGrid grid, VaultChest vault)
        {
            // Only the 8 by 3 grid with 24 elements is reshaped; any other grid is left untouched.
            if (!grid || grid.m_width != VaultRules.Width || grid.m_height != VaultRules.Height || grid.m_elements.Count != VaultRules.Slots) { return; }
            // There is a single static record, so shaping a second grid replaces the first, and
            // Unshape acts only on the grid recorded here.
            shaped = grid;
            var first = grid.m_elements[0];
            var space = grid.m_elementSpace;
            // Keep the real 24 elements, but show only the first one, centred.
            var centerX = ((RectTransform)grid.transform).rect.width / 2f - grid.GetWidgetSize().x / 2f;
            ((RectTransform)first.transform).anchoredPosition = new Vector2(centerX + (VaultRules.Width - 1) * space / 2f, -space);
            for (var i = 1; i < grid.m_elements.Count; i++)
            {
                if (grid.m_elements[i].gameObject.activeSelf) { grid.m_elements[i].gameObject.SetActive(false); }
            }
            // The tile's stack count is replaced by the Deephold's whole total, shortened by
            // SlotCount, but only when slot 0 holds an item.
            if (vault.Chest.GetInventory().GetItemAt(0, 0) != null && first.m_amount)
            {
                first.m_amount.enabled = true;
                first.m_amount.text = VaultRules.SlotCount(vault.Total);
            }
            // The status label is reused while it stays under the first element and is recreated
            // otherwise.
            if (!line || line.transform.parent != first.transform)
            {
                if (line) { Destroy(line.gameObject); }
                line = HaulerUI.Label(first.transform, "", 0f, -((RectTransform)first.transform).rect.height / 2f - 24f, 520f, 32f, 17);
                line.alignment = TextAnchor.MiddleCenter;
            }
            line.text = vault.WindowLine();
            vault.Nudge();
        }

        internal static void Unshape(InventoryGrid grid)
        {
            // Any grid other than the one Shape recorded last is ignored.
            if (!shaped || shaped != grid) { return; }
            shaped = null;
            grid.m_width = 0;
            if (line) { Destroy(line.gameObject); }
        }

        static InventoryGrid shaped;
        static Text line;
    }
}
