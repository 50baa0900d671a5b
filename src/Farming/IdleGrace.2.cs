using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming;

/// Short grace period before a body that has left its job counts as idle.
internal static class IdleGrace
{
    internal const float Seconds = 4f;
    private static readonly Dictionary<ZDOID, float> since = new();

    internal static bool Settling(ZDOID body, bool onJob) =>
        Settling(body, onJob, Time.unscaledTime);

    internal static bool Settling(ZDOID body, bool onJob, float now)
    {
        // Returning to a job resets the timer.
        if (onJob) { since.Remove(body); return false; }
        if (!since.TryGetValue(body, out var start))
        {
            // The table is cleared once it reaches 4096 bodies, so the timer restarts for every
            // body still waiting.
            if (since.Count >= 4096) since.Clear();
            since[body] = start = now;
        }
        // For example, a body that left its job at 10.0 s is settling until 14.0 s.
        return now - start < Seconds;
    }
}
