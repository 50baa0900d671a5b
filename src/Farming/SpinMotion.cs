using UnityEngine;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Spins its transform about a fixed tilted axis, one full turn every Period seconds.
    /// </summary>
    internal sealed class SpinMotion : MonoBehaviour
    {
        internal const string SpinPrefix = "Spin ";
        internal const float Period = 14f;

        internal static readonly Vector3 Axis = new Vector3(-0.21f, 0.89f, 0.41f).normalized;

        private Quaternion rest;

        /// <summary>
        /// rest is captured once, so the spin is always applied on top of the starting rotation.
        /// </summary>
        private void Start() => rest = transform.localRotation;

        /// <summary>
        /// About 25.7° per second. This is driven by Time.time, so the spin follows the time scale
        /// and all instances stay in phase.
        /// </summary>
        private void LateUpdate() =>
            transform.localRotation = rest * Quaternion.AngleAxis(Time.time * (360f / Period), Axis);
    }
}
