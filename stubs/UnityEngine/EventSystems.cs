// Stand-in for UnityEngine.EventSystems: the UI base behaviour and pointer interfaces; no pointer ever moves.
using System;
using System.Collections.Generic;
namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Unlike Unity, where PointerEventData needs an EventSystem to construct, this stub has a
        /// parameterless constructor.
        /// </summary>
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }
    public partial interface IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}
