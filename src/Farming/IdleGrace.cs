/*
 * Reports a body as settling for 4 seconds after it first goes off a job; an on-job call forgets
 * its start time, and reaching 4096 tracked bodies clears the table, restarting every grace
 * period.
 */
using System.Collections.Generic;

namespace Fenvelor.Farming;

static internal class IdleGrace
{
    internal const float Seconds = 4f;
    static readonly Dictionary<ZDOID, float> since = new();
    internal static bool Settling(ZDOID body, bool onJob) =>
        Settling(body, onJob, UnityEngine.Time.unscaledTime);
    internal static bool Settling(ZDOID body, bool onJob, float now)
    {
        if (onJob)
        {
            since.Remove(body);
            return false;
        }
        if (!since.TryGetValue(body, out float began))
        {
            if (since.Count >= 4096) since.Clear();
            since[body] = began = now;
        }
        return now - began < Seconds;
    }
}
