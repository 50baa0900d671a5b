// Stand-in for UnityEngine: only the members src/ calls. Not Unity: plain state, real math.
using System;
using System.Collections.Generic;
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { }
    public interface IPointerEnterHandler { }
    public interface IPointerExitHandler { }
    public class PointerEventData { }
}
