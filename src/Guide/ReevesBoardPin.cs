/*
 * Keeps at most one temporary map pin: Show destroys any earlier pin object, adds a new pin and
 * centres the map on it, and the hidden object's Update removes itself once the timer passes or
 * the minimap is gone, with OnDestroy taking the pin back off the map.
 */
using UnityEngine;

namespace Fenvelor.Guide
{
    // Puts a temporary pin on the local map where the board pointed; it goes after
    // `Seconds` or when the map does.
    internal sealed class ReevesBoardPin : MonoBehaviour
    {
        internal const float Seconds = 120f;
        private static ReevesBoardPin current;
        private Minimap.PinData pin;
        private Minimap map;
        private float until;

        internal static void Show(Vector3 at, string label)
        {
            Minimap map = Minimap.instance;
            if (!map) return;
            if (current) Destroy(current.gameObject);
            GameObject gameObject = new GameObject("Fenvelor Reeve's board pin");
            current = gameObject.AddComponent<ReevesBoardPin>();
            current.map = map;
            // Unscaled time, so the 120 s countdown still runs when the time scale is zero.
            current.until = Time.unscaledTime + Seconds;
            current.pin = map.AddPin(at, Minimap.PinType.Icon3, label, false, false);
            map.ShowPointOnMap(at);
        }

        private void Update()
        {
            if (!map || Time.unscaledTime >= until) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (map && pin != null) map.RemovePin(pin);
            // Destroy at Show is deferred, so by now current already points at the newer pin and
            // this check keeps it.
            if (current == this) current = null;
        }
    }
}
