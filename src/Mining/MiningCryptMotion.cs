/*
 * Turns path corners into a route that a small sphere can fly along. Passability is tested with
 * sphere overlaps and sweeps that ignore characters, item drops and, while passing, rock piles.
 * FlightPath lifts each corner with Settled, nudges it with Beside, then skips ahead to the
 * farthest corner in clear sight. Blocked legs fall back first to Leg, which goes over or around,
 * and then to Shifted, which moves the previous route point. All queries share static buffers, so
 * each result is read before the next query runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class MiningCryptMotion
    {
        private static int mask;
        /// <summary>
        /// Looked up on first use and cached.
        /// </summary>
        private static int Mask => mask == 0
            ? mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")
            : mask;

        internal const float Radius = 0.24f;

        /// <summary>
        /// Highest step Settled lifts a corner by; also used as the navmesh agent climb.
        /// </summary>
        internal const float Climb = 1.5f;

        /// <summary>
        /// Height tolerance FloorNear allows between a probed floor and its reference height.
        /// </summary>
        internal const float SameFloor = 0.5f;

        /// <summary>
        /// Shared by Clear, Around and Sees; a query that fills a buffer counts as blocked.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[128];

        private static readonly Collider[] overlaps = new Collider[64];

        internal static readonly float[] Over = { 0f, 0.5f, 1f };
        internal static readonly float[] Aside = { 0.1f, 0.2f, 0.3f };
        /// <summary>
        /// Ring radii for Beside and Shifted, each tried in eight directions 45 degrees apart
        /// before moving to the next radius.
        /// </summary>
        internal static readonly float[] Nudges = { 0.25f, 0.5f, 0.75f, 1f };

        /// <summary>
        /// Shifted results, with failures stored as null, keyed with Passing because Solid depends
        /// on it; emptied on each new frame, at 1024 entries, or by Forget.
        /// </summary>
        private static readonly Dictionary<(Vector3, Vector3, Vector3, bool), List<Vector3>> shifts =
            new Dictionary<(Vector3, Vector3, Vector3, bool), List<Vector3>>();
        private static int shiftFrame = -1;

        private static readonly RaycastHit[] below = new RaycastHit[16];
        private static readonly List<float> tops = new List<float>();

        // Characters and dropped items never block; rock piles only block when not passing.
        private static bool Solid(Collider collider) =>
            collider && !collider.GetComponentInParent<Character>() &&
            !collider.GetComponentInParent<ItemDrop>() &&
            (!MiningCryptNavigation.Passing || !MiningCrypt.IsPile(collider));

        /// <summary>
        /// The end must have no solid overlap and the sweep must hit nothing solid; passing the
        /// same point twice only checks that the point is free.
        /// </summary>
        internal static bool Clear(Vector3 from, Vector3 to)
        {
            int count = Physics.OverlapSphereNonAlloc(to, Radius, overlaps, Mask,
                QueryTriggerInteraction.Ignore);
            if (count >= overlaps.Length) return false;
            for (int i = 0; i < count; i++)
                if (Solid(overlaps[i])) return false;
            Vector3 away = to - from;
            float span = away.magnitude;
            if (span < 0.001f) return true;
            count = Physics.SphereCastNonAlloc(from, Radius, away / span, hits,
                span, Mask, QueryTriggerInteraction.Ignore);
            if (count >= hits.Length) return false;
            // SphereCastNonAlloc reports an already overlapping collider as distance zero
            // with an arbitrary normal, so the answer is read across every hit rather than
            // from the first one.
            for (int i = 0; i < count; i++)
                if (Solid(hits[i].collider)) return false;
            return true;
        }

        /// <summary>
        /// Rewrites corners in place and returns false if some leg cannot be made passable, leaving
        /// the settled and nudged corners but no route. Sight checks run one unit above the floor
        /// points.
        /// </summary>
        internal static bool FlightPath(List<Vector3> corners)
        {
            if (corners.Count == 0) return true;

            for (int i = 0; i < corners.Count; i++)
            {
                corners[i] = Settled(corners[i]);
                // Each corner is nudged relative to the already adjusted corner before it.
                if (i > 0) corners[i] = Beside(corners[i], corners[i - 1]);
            }

            Vector3 lift = Vector3.up;
            List<Vector3> route = new List<Vector3> { corners[0] };
            int next;
            for (int at = 0; at < corners.Count - 1; at = next)
            {
                Vector3 start = corners[at];
                next = -1;
                // Scanning backward lets the farthest visible corner win: if C is the farthest
                // clear corner from A among A, B, C, D, the route jumps to C and scans again from
                // there.
                for (int j = corners.Count - 1; j > at; j--)
                    if (Clear(start + lift, corners[j] + lift))
                    {
                        next = j;
                        break;
                    }

                // Not even the next corner is visible, so go over or around it, or else move the
                // previous route point.
                if (next < 0)
                {
                    next = at + 1;
                    if (!Leg(start, corners[next], route) && !Shifted(route, corners[next]))
                        return false;
                }

                route.Add(corners[next]);
            }

            corners.Clear();
            corners.AddRange(route);
            return true;
        }

        /// <summary>
        /// Appends the points between start and end, but not end itself. It first rises straight up
        /// to the higher endpoint plus each Over height, crosses level, and drops. For start at y 0
        /// and end at y 1 with Over 0, the cross point equals end, so only the rise is added.
        /// Otherwise Around supplies one side point.
        /// </summary>
        private static bool Leg(Vector3 start, Vector3 end, List<Vector3> route)
        {
            Vector3 lift = Vector3.up;
            foreach (float over in Over)
            {
                Vector3 rise = start;
                Vector3 across = end;
                rise.y = across.y = Mathf.Max(start.y, end.y) + over;
                if (Clear(start + lift, rise + lift) && Clear(rise + lift, across + lift) &&
                    Clear(across + lift, end + lift))
                {
                    if ((rise - start).sqrMagnitude > 0.0001f) route.Add(rise);
                    if ((across - end).sqrMagnitude > 0.0001f) route.Add(across);
                    return true;
                }
            }

            if (Around(start + lift, end + lift, out Vector3 via))
            {
                // Around works on lifted points, so the lift comes off here.
                route.Add(via - lift);
                return true;
            }

            return false;
        }

        internal static void Forget()
        {
            shifts.Clear();
        }

        /// <summary>
        /// Moves the last route point to a nearby floor spot that is reachable from the point
        /// before it and from which next is reachable directly or via Leg; any Leg points follow
        /// the spot. The first corner is never moved, since two route points are needed.
        /// </summary>
        private static bool Shifted(List<Vector3> route, Vector3 next)
        {
            if (route.Count < 2) return false;
            if (shiftFrame != Time.frameCount)
            {
                shifts.Clear();
                shiftFrame = Time.frameCount;
            }

            Vector3 before = route[route.Count - 2];
            Vector3 last = route[route.Count - 1];
            var key = (before, last, next, MiningCryptNavigation.Passing);
            if (!shifts.TryGetValue(key, out List<Vector3> shift))
            {
                shift = null;
                Vector3 lift = Vector3.up;
                foreach (float nudge in Nudges)
                {
                    for (int i = 0; i < 8 && shift == null; i++)
                    {
                        Vector3 spot = last + new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f,
                            Mathf.Sin(i * Mathf.PI / 4f)) * nudge;
                        if (!FloorNear(spot, last.y, out float floor)) continue;
                        spot.y = floor;
                        if (Clear(spot + lift, spot + lift) && Clear(before + lift, spot + lift))
                        {
                            List<Vector3> legs = new List<Vector3> { spot };
                            if (Clear(spot + lift, next + lift) || Leg(spot, next, legs))
                                shift = legs;
                        }
                    }

                    if (shift != null) break;
                }

                if (shifts.Count >= 1024) shifts.Clear();
                // Failures are cached as well, so a dead end is searched only once per frame.
                shifts[key] = shift;
            }

            if (shift == null) return false;
            route[route.Count - 1] = shift[0];
            for (int i = 1; i < shift.Count; i++)
                route.Add(shift[i]);
            return true;
        }

        /// <summary>
        /// Sidesteps the nearest solid hit on the sweep; zero-distance hits are skipped because
        /// their normal is arbitrary. A flattened normal shorter than 0.5 faces mostly up or down
        /// and gives no side to step toward. For a wall facing -x met with the sphere center at x
        /// 2, it tries x 1.9, 1.8, then 1.7, each of which must be clear from both ends.
        /// </summary>
        private static bool Around(Vector3 from, Vector3 to, out Vector3 via)
        {
            via = to;
            Vector3 away = to - from;
            float span = away.magnitude;
            if (span < 0.001f) return false;
            int count = Physics.SphereCastNonAlloc(from, Radius, away / span, hits,
                span, Mask, QueryTriggerInteraction.Ignore);
            if (count >= hits.Length) return false;

            RaycastHit nearest = default;
            bool found = false;
            for (int i = 0; i < count; i++)
                if (Solid(hits[i].collider) && hits[i].distance > 0f &&
                    (!found || hits[i].distance < nearest.distance))
                {
                    nearest = hits[i];
                    found = true;
                }

            if (!found) return false;
            Vector3 side = nearest.normal;
            side.y = 0f;
            if (side.sqrMagnitude < 0.25f) return false;
            side.Normalize();
            Vector3 contact = from + away / span * nearest.distance;
            foreach (float aside in Aside)
            {
                Vector3 point = contact + side * aside;
                if (Clear(from, point) && Clear(point, to))
                {
                    via = point;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A blocked corner is lifted to the lowest clear upward surface at most Climb above it;
        /// the ray starts Climb plus one unit up and ends at the corner's height. With surfaces at
        /// 0.8 and 1.4 above a corner at y 0, 0.8 is tried first, and the corner is kept if neither
        /// is clear.
        /// </summary>
        internal static Vector3 Settled(Vector3 corner)
        {
            Vector3 lift = Vector3.up;
            if (Clear(corner + lift, corner + lift)) return corner;
            int count = Physics.RaycastNonAlloc(corner + lift + Vector3.up * Climb, Vector3.down,
                below, lift.y + Climb, Mask, QueryTriggerInteraction.Ignore);
            if (count >= below.Length) return corner;

            tops.Clear();
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = below[i];
                // A normal y of at least 0.5 keeps slopes up to 60 degrees; piles are not used as
                // footing.
                if (hit.point.y > corner.y && hit.point.y <= corner.y + Climb &&
                    hit.normal.y >= 0.5f && Solid(hit.collider) && !MiningCrypt.IsPile(hit.collider))
                    tops.Add(hit.point.y);
            }

            tops.Sort();
            foreach (float top in tops)
            {
                Vector3 raised = new Vector3(corner.x, top, corner.z);
                if (Clear(raised + lift, raised + lift)) return raised;
            }

            return corner;
        }

        /// <summary>
        /// Returns the first clear ring spot that has floor near the corner's height and is
        /// reachable from before, or the corner itself if none fits.
        /// </summary>
        internal static Vector3 Beside(Vector3 corner, Vector3 before)
        {
            Vector3 lift = Vector3.up;
            if (Clear(corner + lift, corner + lift)) return corner;
            foreach (float nudge in Nudges)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 spot = corner + new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f,
                        Mathf.Sin(i * Mathf.PI / 4f)) * nudge;
                    if (!FloorNear(spot, corner.y, out float floor)) continue;
                    spot.y = floor;
                    if (Clear(spot + lift, spot + lift) && Clear(before + lift, spot + lift))
                        return spot;
                }
            }

            return corner;
        }

        /// <summary>
        /// Sees surfaces from one unit above spot to one unit below it and keeps the upward-facing
        /// hit nearest to height, within SameFloor.
        /// </summary>
        private static bool FloorNear(Vector3 spot, float height, out float floor)
        {
            floor = height;
            bool found = false;
            int count = Physics.RaycastNonAlloc(spot + Vector3.up, Vector3.down, below, 2f, Mask,
                QueryTriggerInteraction.Ignore);
            if (count >= below.Length) return false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = below[i];
                if (hit.normal.y >= 0.5f && Mathf.Abs(hit.point.y - height) <= SameFloor &&
                    Solid(hit.collider) && !MiningCrypt.IsPile(hit.collider) &&
                    (!found || Mathf.Abs(hit.point.y - height) < Mathf.Abs(floor - height)))
                {
                    floor = hit.point.y;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Keeps the highest upward-facing non-pile surface within drop below point.
        /// </summary>
        internal static bool FloorUnder(Vector3 point, float drop, out Vector3 floor)
        {
            floor = point;
            bool found = false;
            int count = Physics.RaycastNonAlloc(point, Vector3.down, below, drop, Mask,
                QueryTriggerInteraction.Ignore);
            if (count >= below.Length) return false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = below[i];
                if (hit.normal.y >= 0.5f && Solid(hit.collider) && !MiningCrypt.IsPile(hit.collider) &&
                    (!found || hit.point.y > floor.y))
                {
                    floor = hit.point;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Thin-ray line of sight in which hits on the given deposit's pile don't block; ZDOID.None
        /// makes every solid hit block.
        /// </summary>
        internal static bool Sees(Vector3 from, Vector3 to, ZDOID deposit)
        {
            Vector3 away = to - from;
            float span = away.magnitude;
            if (span < 0.001f) return true;
            int count = Physics.RaycastNonAlloc(from, away / span, hits, span, Mask,
                QueryTriggerInteraction.Ignore);
            if (count >= hits.Length) return false;
            for (int i = 0; i < count; i++)
                if (Solid(hits[i].collider) &&
                    (deposit == ZDOID.None || MiningCrypt.PileOf(hits[i].collider) != deposit))
                    return false;
            return true;
        }
    }
}
