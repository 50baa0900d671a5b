using UnityEngine;

namespace Fenvelor.Hauling;

/// <summary>One worker's position on the Cartography table, gliding instead of teleporting. Pure value logic; no Unity state.</summary>
internal sealed class MapGlide
{
    /// <summary>The pin reaches a fresh reading by this multiple of the last one's age. Below 1, the pin never stops between readings; the remote's pace still modulates it.</summary>
    internal const float Ease = 1.2f;
    /// <summary>
    /// A reading sooner than this after the last is treated as this far apart, so a burst of
    /// readings cannot shrink the glide to nearly nothing.
    /// </summary>
    internal const float MinGap = 0.1f;
    /// <summary>A return gap longer than this is not the step pace coming back; the next reading just arrives late.</summary>
    internal const float MaxGap = 2f;
    /// <summary>A reading farther than this from the pin is a displacement (zone change, death, recall), and snaps.</summary>
    internal const float Jump = 100f;

    private Vector3 from;
    private Vector3 to;
    private float start;
    private float span;
    private float last;

    internal MapGlide(Vector3 at, float now)
    {
        from = to = at;
        start = last = now;
    }

    /// <summary>Where the worker was last read, not where the pin is. The guide draws its line here.</summary>
    internal Vector3 Target => to;

    internal void Read(Vector3 at, Vector3 shown, float now)
    {
        // An unchanged reading is dropped without touching the clock, so the next real move
        // measures its gap from the last move, not from a repeat.
        if (at == to) return;
        float gap = Mathf.Clamp(now - last, MinGap, MaxGap);
        last = now;
        // Starting from where the pin is drawn, not the old target, keeps the pin from jumping
        // back when a reading arrives mid-glide.
        from = shown;
        to = at;
        start = now;
        // An implausible jump is a real displacement; abrupt but not a lie, and arriving at once keeps the rod and the line honest.
        span = (at - shown).sqrMagnitude > Jump * Jump ? 0 : gap * Ease;
    }

    /// <summary>
    /// A span of zero means snap; otherwise the fraction is clamped so the pin waits at the target
    /// once it arrives.
    /// </summary>
    internal Vector3 At(float now) => span <= 0 ? to : Vector3.Lerp(from, to, Mathf.Clamp01((now - start) / span));
}
