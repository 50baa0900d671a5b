/*
 * Scans the build plans inside a post's radius and sorts each one either into a ready list or into
 * a single count of why it is blocked. The result is cached per post for a short stretch of
 * unscaled time. Line turns an Area into status text, Order sorts ready plans for a worker, and
 * StillThere rechecks a plan before work on it. Claims and unreachable marks sit in static
 * dictionaries keyed by the plan's ZDOID, each with an unscaled expiry time, so workers identified
 * by Guid steer away from each other's targets and from targets they failed to reach. Forget
 * empties all three dictionaries.
 */
namespace Fenvelor.Building;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;

internal static class BuilderScan
{
    /// <summary>
    /// A cached Area is reused while it is younger than this many seconds.
    /// </summary>
    internal const float ScanSeconds = 2f;
    /// <summary>
    /// A claim holds this long from the latest Claim call, and calling Claim again renews it.
    /// </summary>
    internal const float ClaimSeconds = 90f;
    internal const float UnreachableSeconds = 120f;
    /// <summary>
    /// Scan results per post id. When 64 entries have piled up the whole cache is dropped, not one
    /// entry.
    /// </summary>
    private static readonly Dictionary<ZDOID, Area> areas = [];
    /// <summary>
    /// Per target, the claiming worker and the unscaled time the claim lapses. An expired entry
    /// stays here until it is overwritten, released or forgotten.
    /// </summary>
    private static readonly Dictionary<ZDOID, KeyValuePair<Guid, float>> claims = [];
    /// <summary>
    /// Per target, the unscaled time until which it counts as unreachable. CantReach removes
    /// expired entries when it reads them.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> unreachable = [];

    internal sealed class Plan
    {
        internal ZDOID Target;
        internal BuildPlan Thing;
        internal Vector3 At;
        internal string Name = "";
        internal int Piece;
        internal bool Station;
        internal List<BuilderNeeds.Need> Needs;
    }

    /// <summary>
    /// Total counts every valid plan in range. Only blocked plans are counted by reason, and a plan
    /// waiting on a station goes into Stations without being counted, so Total can exceed Ready
    /// plus the counters.
    /// </summary>
    internal sealed class Area
    {
        internal float At;
        internal int Total, Unsupported, Under, Warded, Barred;
        internal readonly List<Plan> Ready = [];
        internal readonly SortedSet<string> Stations = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Needs = new(StringComparer.Ordinal);
        internal readonly SortedSet<string> StuckStations = new(StringComparer.Ordinal);
    }

    internal static void Forget()
    {
        areas.Clear();
        claims.Clear();
        unreachable.Clear();
    }

    // What work the builder will find here. Memoized for the scan interval: ready plans, what they
    // want, which stations are missing. The stat line reads the same numbers the orders work from,
    // without walking the list again.
    internal static Area Of(ZDO post)
    {
        if (post == null) return new Area();
        // For example, a scan at 10.0 is reused when asked at 11.5 (a gap of 1.5) but redone at
        // 12.0.
        if (areas.TryGetValue(post.m_uid, out Area cached) && Time.unscaledTime - cached.At < ScanSeconds) return cached;
        if (areas.Count >= 64) areas.Clear();
        var area = new Area { At = Time.unscaledTime };
        areas[post.m_uid] = area;
        var origin = post.GetPosition();
        var radius = BuilderPost.Radius(post);
        foreach (var plan in BuildPlan.Loaded)
        {
            // Plans that are destroyed, lack a valid view or model, or lie outside the radius are
            // skipped and do not add to Total.
            if (!plan || !plan.View || !plan.View.IsValid() || !plan.Model || !BuilderPost.Inside(origin, plan.transform.position, radius)) continue;
            area.Total++;
            // Needs sums materials over every plan in range, whatever its state. Two plans that
            // each want 4 of an item give 8.
            foreach (var need in BuilderNeeds.Of(plan.Piece))
                area.Needs[need.Item] = (area.Needs.TryGetValue(need.Item, out var n) ? n : 0) + need.Amount;
            var station = BuilderNeeds.StationOf(plan.Prefab);
            // Records a station's localized name when that station's own plan is unsupported or
            // not standing. Line uses this to explain why a required station can't go up.
            if (station && (!plan.Sound || !plan.Stands)) area.StuckStations.Add(Localization.instance.Localize(station.m_name));
            // The checks run in a fixed order: support, standing, no-build zone, missing station,
            // ward. A plan failing several checks lands only in the first bucket it fails.
            if (!plan.Sound) area.Unsupported++;
            else if (!plan.Stands) area.Under++;
            else if (Location.IsInsideNoBuildLocation(plan.transform.position)) area.Barred++;
            else
            {
                // The name of the required station goes into the set, so several plans needing the
                // same station add one entry.
                var need = BuilderNeeds.MissingStation(plan.Piece, plan.transform.position);
                if (need != null) area.Stations.Add(need);
                else if (plan.Creator != 0 && !FarmSettingsNetwork.HasAccess(plan.transform.position, plan.Creator)) area.Warded++;
                else area.Ready.Add(new Plan
                {
                    Target = plan.View.GetZDO().m_uid,
                    Thing = plan,
                    At = plan.transform.position,
                    Name = BuilderWork.Short(plan.GetHoverName()),
                    Piece = plan.PieceHash,
                    Station = BuilderNeeds.IsStation(plan.Prefab),
                    Needs = BuilderNeeds.Of(plan.Piece),
                });
            }
        }
        return area;
    }

    // What the work area says this stretch is.
    internal static string Line(Area area)
    {
        if (area.Total == 0) return "No plans in range. Place some with a measuring rod.";
        var parts = new List<string> { area.Total + (area.Total == 1 ? " plan" : " plans") };
        if (area.Ready.Count > 0) parts.Add(area.Ready.Count + " ready to build");
        if (area.Under > 0) parts.Add(area.Under + " waiting for the pieces under them");
        if (area.Unsupported > 0) parts.Add(area.Unsupported + " with nothing holding them up");
        if (area.Stations.Count > 0) parts.Add("some need a " + string.Join(" or ", area.Stations) + " in range");
        // Stations that plans require and whose own plans are stuck. For example, a plan needs a
        // workbench and the workbench plan is floating.
        var blocked = area.Stations.Where(area.StuckStations.Contains).ToList();
        if (blocked.Count > 0) parts.Add("the " + string.Join(" and ", blocked) + " plan can't go up yet: plan one that stands on the ground");
        if (area.Warded > 0) parts.Add(area.Warded + " inside a ward their planner can't use");
        if (area.Barred > 0) parts.Add(area.Barred + " where building isn't allowed");
        return string.Join(" · ", parts);
    }

    // Stations ahead of everything, then bottom-up by storey, then nearest first.
    internal static List<Plan> Order(IEnumerable<Plan> plans, Vector3 from) =>
        plans.OrderByDescending(p => p.Station).ThenBy(p => Mathf.Floor(p.At.y)).ThenBy(p => (p.At - from).sqrMagnitude).ToList();

    // True while the plan is still loaded and standing.
    internal static bool StillThere(Plan plan) => plan.Thing && plan.Thing.View && plan.Thing.View.IsValid() && plan.Thing.Stands;

    // A plan claimed by one worker is theirs for a while; the others look elsewhere until the claim lapses.
    internal static bool Claimed(ZDOID target, Guid worker) =>
        claims.TryGetValue(target, out var claim) && claim.Key != worker && claim.Value > Time.unscaledTime;

    internal static void Claim(ZDOID target, Guid worker)
    {
        // Overwrites any existing claim, including another worker's. ZDOID.None is ignored.
        if (target != ZDOID.None) claims[target] = new KeyValuePair<Guid, float>(worker, Time.unscaledTime + ClaimSeconds);
    }

    internal static void Release(ZDOID target, Guid worker)
    {
        // Only the claiming worker can release. A call from any other worker does nothing.
        if (claims.TryGetValue(target, out var claim) && claim.Key == worker) claims.Remove(target);
    }

    internal static void Unreachable(ZDOID target)
    {
        // A target marked at 100 counts as unreachable until 220.
        if (target != ZDOID.None) unreachable[target] = Time.unscaledTime + UnreachableSeconds;
    }

    internal static bool CantReach(ZDOID target)
    {
        // A target that was never marked, or whose mark has lapsed, is reachable. A lapsed mark is
        // deleted here.
        if (!unreachable.TryGetValue(target, out var until)) return false;
        if (until > Time.unscaledTime) return true;
        unreachable.Remove(target);
        return false;
    }
}
