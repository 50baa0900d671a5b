// Stand-in for UnityEngine: only the members src/ calls. Not Unity: plain state, real math.
using System;
using System.Collections.Generic;
namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
    public enum GraphicsDeviceType { }
    public enum ShadowCastingMode { }
}
