// Stand-in for TextMesh Pro: text components keep their state; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public partial class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Only stores the text; TextMesh Pro also marks its mesh for rebuild.
        /// </summary>
        [field: SerializeField] public virtual string text { get; set; } = "";
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }
    public partial class TextMeshProUGUI : TMP_Text { }
}
