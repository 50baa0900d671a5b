// Stand-in for UnityEngine: only the members src/ calls. Not Unity: plain state, real math.
using System;
using System.Collections.Generic;
namespace TMPro
{
    public class TMP_Text { }
}
