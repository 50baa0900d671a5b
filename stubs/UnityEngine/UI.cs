// Stand-in for UnityEngine: only the members src/ calls. Not Unity: plain state, real math.
using System;
using System.Collections.Generic;
namespace UnityEngine.UI
{
    public class Button { }
    public class Dropdown { }
    public class Image { }
    public class InputField { }
    public class MaskableGraphic { }
    public class RawImage { }
    public class Text { }
    public class VertexHelper { }
}
