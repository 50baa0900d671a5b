using UnityEngine;

namespace Fenvelor.Hauling
{
    // Glides each map dot toward its new place instead of snapping. `at` is where the thing
    // is now and `shown` is where its dot is. The interval since the last report sets the
    // pace of the glide. Re-reading the same place changes nothing and the glide carries on
    // from where the dot has got to, and a jump of more than `Jump` snaps.
    internal sealed class MapGlide
    {
        internal const float Ease = 1.2f, MinGap = 0.1f, MaxGap = 2f, Jump = 100f;

        private Vector3 from, to;
        private float start, span, last;

        internal MapGlide(Vector3 at, float now) { from = to = at; start = last = now; }

        internal Vector3 Target { get { return to; } }

        internal void Read(Vector3 at, Vector3 shown, float now)
        {
            if (at == to) return;
            // Clamped, so a report after a long pause glides for at most 2.4 s and rapid reports
            // for at least 0.12 s.
            float gap = Mathf.Clamp(now - last, MinGap, MaxGap);
            last = now;
            from = shown;
            to = at;
            start = now;
            // Reports 0.5 s apart give 0.6 s glides, so the dot is still moving when the next
            // report arrives. The jump is measured from the dot, and squares skip a square root.
            span = (at - shown).sqrMagnitude > Jump * Jump ? 0f : gap * Ease;
        }

        internal Vector3 At(float now)
        {
            return span <= 0f ? to : Vector3.Lerp(from, to, Mathf.Clamp01((now - start) / span));
        }
    }
}
