/*
 * Creates a chart row under a parent at a given offset and size, retints it as the pointer enters
 * and leaves, and runs the stored callback on click. Fields are filled only in Add, so a row made
 * any other way has no image and would fail in Paint.
 */
using System;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenvelor.Guide
{
  // One chart row whose hitbox is the whole row; the chosen row is tinted with the tab colour,
  // and every row brightens on hover.
  internal sealed class LecternRow : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
  {
    Image image;
    bool chosen;
    Action clicked;

    internal static RectTransform Add(Transform parent, float y, float width, float height,
      bool chosen, Action clicked)
    {
      var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LecternRow));
      go.transform.SetParent(parent, false);
      var rect = (RectTransform)go.transform;
      rect.sizeDelta = new Vector2(width, height);
      rect.anchoredPosition = new Vector2(0f, y);

      var row = go.GetComponent<LecternRow>();
      row.image = go.GetComponent<Image>();
      row.chosen = chosen;
      row.clicked = clicked;
      // Paints the resting state at once, so a chosen row shows its tint before any hover.
      row.Paint(false);
      return rect;
    }

    void Paint(bool lit)
    {
      // Hover raises only the alpha, from 0.32 to 0.42 when chosen and from 0.03 to 0.12
      // otherwise.
      image.color = chosen
        ? new Color(HaulerUI.TabColor.r, HaulerUI.TabColor.g, HaulerUI.TabColor.b, lit ? 0.42f : 0.32f)
        : new Color(1f, 1f, 1f, lit ? 0.12f : 0.03f);
    }

    public void OnPointerEnter(PointerEventData data)
    {
      Paint(true);
    }

    public void OnPointerExit(PointerEventData data)
    {
      Paint(false);
    }

    public void OnPointerClick(PointerEventData data)
    {
      // With a null callback the row ignores clicks but still lights on hover.
      if (clicked != null)
      {
        clicked();
      }
    }
  }
}
