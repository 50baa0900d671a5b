using UnityEngine;

namespace Fenvelor.Mining
{
    /// <summary>
    /// Lands the terrain cuts that MiningExcavation.Queue holds, one batch at a time, on the
    /// frames the plugin's object runs.
    /// </summary>
    internal sealed class MiningCutLanding : MonoBehaviour
    {
        private void Update() { MiningExcavation.Land(Time.unscaledTime); }
    }
}
