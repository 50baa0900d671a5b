/*
 * Holds the status texts for a cargo panel and sizes it. Height turns grid rows into a panel
 * height, and Fit resizes the panel and places the title, grid, recover button and status relative
 * to that height.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Farming;

internal static class CargoWindow
{
    internal const string Waiting = "Waiting for access. Stay close.";
    internal const string Finishing = "Finishing a move...";
    internal const string Changed = "Inventory changed. Select the stack again.";
    internal const string NoRoom = "No room. Split the stack or free a slot.";
    internal const string NoConnection = "No connection. Nothing was moved.";
    internal const string Recover = "Take back kept items";
    internal const float Hold = 2f;

    /// <summary>
    /// Each row adds 90 to a base of 120, plus 40 for the recover button. For example, 3 rows with
    /// recovery give 120 + 270 + 40 = 430.
    /// </summary>
    internal static float Height(int rows, bool recover)
    {
        return 120f + 90f * rows + (recover ? 40f : 0f);
    }

    internal static void Fit(Transform panel, Text title, InventoryGrid grid, Button recover,
        Text status, int rows, float top)
    {
        // Recovery space counts only when the button exists and is active. Rows are raised to at
        // least 1, so an empty grid still gets one row of height.
        bool recovery = recover && recover.gameObject.activeSelf;
        float height = Height(Math.Max(1, rows), recovery), half = height / 2f;
        RectTransform box = (RectTransform)panel;
        box.sizeDelta = new Vector2(box.sizeDelta.x, height);
        // The panel's y position is `top` minus half its height, so growing the panel moves its
        // center down.
        box.anchoredPosition = new Vector2(box.anchoredPosition.x, top - half);

        ((RectTransform)title.transform).anchoredPosition = new Vector2(0f, half - 45f);
        ((RectTransform)grid.transform).anchoredPosition = new Vector2(0f, half - 75f);
        if (recover) ((RectTransform)recover.transform).anchoredPosition = new Vector2(0f, -half + 80f);
        ((RectTransform)status.transform).anchoredPosition = new Vector2(0f, -half + 40f);
    }
}
