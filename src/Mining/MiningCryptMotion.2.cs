/*
 * Checks whether a worker-sized sphere can stand at a point or sweep between points, and turns a
 * list of path corners into a route it can follow through cramped crypt space. FlightPath drives
 * the rest: it moves blocked corners onto free ledges with Settled or beside themselves with
 * Beside, then keeps only corners reachable in one clear sweep and bridges gaps with Leg, Around
 * and Shifted. Clear is the basic passability test, run one unit above stored points. The hit
 * buffers and shift cache are static and shared, so each query's results must be read before the
 * next query runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Mining;

internal static class MiningCryptMotion
{
    /// <summary>
    /// Radius of the sphere used in every overlap test and sphere sweep here.
    /// </summary>
    internal const float Radius = 0.24f;
    /// <summary>
    /// Sweep and ray results shared by Clear, Around and Sees.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[128];
    private static readonly Collider[] overlaps = new Collider[64];
    /// <summary>
    /// Zero means the layer mask has not been built yet.
    /// </summary>
    private static int mask;
    /// <summary>
    /// Highest step above a corner that Settled accepts as a ledge.
    /// </summary>
    internal const float Climb = 1.5f;
    /// <summary>
    /// Largest height gap FloorNear accepts between a sampled floor and the wanted height.
    /// </summary>
    internal const float SameFloor = 0.5f;
    /// <summary>
    /// Raises above the higher end of a leg that Leg tries in order.
    /// </summary>
    internal static readonly float[] Over = [0f, SameFloor, 1f];
    /// <summary>
    /// Shifted results keyed by previous point, waypoint and target; a null value records a failed
    /// search so it is not repeated.
    /// </summary>
    private static readonly Dictionary<
        (Vector3, Vector3, Vector3),
        List<Vector3>
    > shifts = new();
    /// <summary>
    /// Frame the shifts cache belongs to; -1 forces a reset on first use.
    /// </summary>
    private static int shiftFrame = -1;
    /// <summary>
    /// Distances Around pushes a detour point away from a wall, nearest first.
    /// </summary>
    internal static readonly float[] Aside = [0.1f, 0.2f, 0.3f];
    /// <summary>
    /// Downward ray results shared by Settled, FloorNear and FloorUnder.
    /// </summary>
    private static readonly RaycastHit[] below = new RaycastHit[16];
    private static readonly List<float> tops = new();
    /// <summary>
    /// Ring radii sampled around a blocked point by Beside and Shifted, smallest first.
    /// </summary>
    internal static readonly float[] Nudges = [0.25f, 0.5f, 0.75f, 1f];
    /// <summary>
    /// Eight directions per ring, 45 degrees apart, because the angle is turn * PI / 4.
    /// </summary>
    private const int CircleSteps = 8;
    private const int MaxShifts = 1024;

    private static int Mask
    {
        get
        {
            if (mask == 0)
            {
                return mask = LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "terrain",
                    "vehicle"
                );
            }

            return mask;
        }
    }

    /// <summary>
    /// Characters and dropped items are not obstacles, so a creature or loose ore never blocks a
    /// route; a destroyed collider fails the first test.
    /// </summary>
    private static bool Solid(Collider collider)
    {
        return collider
            && !collider.GetComponentInParent<Character>()
            && !collider.GetComponentInParent<ItemDrop>();
    }

    /// <summary>
    /// Passable when the sphere at the destination overlaps nothing solid and a sweep from start to
    /// destination hits nothing solid. With the same point passed twice the sweep is skipped, so
    /// only room at that point is tested.
    /// </summary>
    internal static bool Clear(Vector3 from, Vector3 to)
    {
        int overlap = Physics.OverlapSphereNonAlloc(
            to,
            Radius,
            overlaps,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        // A full buffer may hide further colliders, so the spot counts as blocked.
        if (overlap >= overlaps.Length)
        {
            return false;
        }

        for (int index = 0; index < overlap; index++)
        {
            if (Solid(overlaps[index]))
            {
                return false;
            }
        }

        Vector3 route = to - from;
        float distance = route.magnitude;

        if (distance < 0.001f)
        {
            return true;
        }

        int count = Physics.SphereCastNonAlloc(
            from,
            Radius,
            route / distance,
            hits,
            distance,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        // Same reasoning as the overlap buffer: a full sweep buffer counts as blocked.
        if (count >= hits.Length)
        {
            return false;
        }

        for (int index = 0; index < count; index++)
        {
            if (Solid(hits[index].collider))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rewrites corners in place into a followable route and returns true, or returns false when
    /// some leg cannot be bridged; on failure corners keeps its adjusted points rather than the
    /// route. An empty list succeeds.
    /// </summary>
    internal static bool FlightPath(List<Vector3> corners)
    {
        if (corners.Count == 0)
        {
            return true;
        }

        for (int index = 0; index < corners.Count; index++)
        {
            corners[index] = Settled(corners[index]);

            if (index > 0)
            {
                // Each later corner, if blocked, moves to a nearby spot reachable from the corner
                // before it.
                corners[index] = Beside(corners[index], corners[index - 1]);
            }
        }

        Vector3 lift = Vector3.up * 1f;
        List<Vector3> route = [corners[0]];

        for (int from = 0; from < corners.Count - 1; )
        {
            Vector3 origin = corners[from];
            int lookahead = -1;

            // Scans backwards for the farthest corner reachable in one clear sweep. Example:
            // corners 0 to 4 with 0 to 4 blocked but 0 to 3 clear gives route 0, 3, then the
            // search continues from 3.
            for (int ahead = corners.Count - 1; ahead > from; ahead--)
            {
                if (Clear(origin + lift, corners[ahead] + lift))
                {
                    lookahead = ahead;
                    break;
                }
            }

            // No shortcut even to the next corner: Leg may insert raised points; failing that,
            // Shifted moves the previous route point sideways.
            if (lookahead < 0)
            {
                lookahead = from + 1;

                if (
                    !Leg(origin, corners[lookahead], route)
                    && !Shifted(route, corners[lookahead])
                )
                {
                    return false;
                }
            }

            // Appended after any points Leg or Shifted inserted.
            route.Add(corners[lookahead]);
            from = lookahead;
        }

        corners.Clear();
        corners.AddRange(route);
        return true;
    }

    /// <summary>
    /// Bridges a blocked step by rising from a to a common height, crossing level, then dropping to
    /// b. Example: a.y 2, b.y 3, raise 0 gives start (a.x, 3, a.z), which is added, and finish
    /// equal to b, which is skipped since the caller adds b. If no raise works, a single detour
    /// point from Around is tried.
    /// </summary>
    private static bool Leg(Vector3 a, Vector3 b, List<Vector3> route)
    {
        Vector3 lift = Vector3.up * 1f;

        foreach (float over in Over)
        {
            Vector3 start = a;
            Vector3 finish = b;
            start.y = finish.y = Mathf.Max(a.y, b.y) + over;

            if (
                Clear(a + lift, start + lift)
                && Clear(start + lift, finish + lift)
                && Clear(finish + lift, b + lift)
            )
            {
                if ((start - a).sqrMagnitude > 0.0001f)
                {
                    route.Add(start);
                }

                if ((finish - b).sqrMagnitude > 0.0001f)
                {
                    route.Add(finish);
                }

                return true;
            }
        }

        if (Around(a + lift, b + lift, out Vector3 via))
        {
            // Around works on lifted points, so the lift is removed before storing.
            route.Add(via - lift);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empties the shift cache outside the per-frame reset in Shifted.
    /// </summary>
    internal static void Forget()
    {
        shifts.Clear();
    }

    /// <summary>
    /// Replaces the last route point with a spot on nearby floor that has room, is reachable from
    /// the point before it, and reaches b directly or through Leg. Needs at least two route points,
    /// so the first corner is never shifted.
    /// </summary>
    private static bool Shifted(List<Vector3> route, Vector3 b)
    {
        if (route.Count < 2)
        {
            return false;
        }

        // Cached answers hold only for the frame they were computed in.
        if (shiftFrame != Time.frameCount)
        {
            shifts.Clear();
            shiftFrame = Time.frameCount;
        }

        Vector3 a = route[route.Count - 2];
        Vector3 waypoint = route[route.Count - 1];
        (Vector3, Vector3, Vector3) key = (a, waypoint, b);

        if (!shifts.TryGetValue(key, out List<Vector3> through))
        {
            through = null;
            Vector3 lift = Vector3.up * 1f;

            foreach (float nudge in Nudges)
            {
                // The null test ends the ring once a spot is found; the break below ends the outer
                // loop.
                for (int turn = 0; turn < CircleSteps && through == null; turn++)
                {
                    float angle = turn * Mathf.PI / 4f;
                    Vector3 aside =
                        waypoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * nudge;

                    if (FloorNear(aside, waypoint.y, out float floor))
                    {
                        aside.y = floor;

                        if (
                            Clear(aside + lift, aside + lift)
                            && Clear(a + lift, aside + lift)
                        )
                        {
                            // Leg appends into this list, so the shifted spot stays first and
                            // raised points follow it.
                            List<Vector3> around =
                                [aside];

                            if (Clear(aside + lift, b + lift) || Leg(aside, b, around))
                            {
                                through = around;
                            }
                        }
                    }
                }

                if (through != null)
                {
                    break;
                }
            }

            // At the cap the whole cache is dropped rather than single entries.
            if (shifts.Count >= MaxShifts)
            {
                shifts.Clear();
            }

            shifts[key] = through;
        }

        if (through == null)
        {
            return false;
        }

        // The waypoint is replaced, not kept, so the route runs a, shifted spot, then b.
        route[route.Count - 1] = through[0];

        for (int index = 1; index < through.Count; index++)
        {
            route.Add(through[index]);
        }

        return true;
    }

    /// <summary>
    /// Finds one detour point beside the nearest solid wall between from and to, pushed out along
    /// the wall's horizontal normal, clear from both ends; via stays equal to to on failure.
    /// </summary>
    private static bool Around(Vector3 from, Vector3 to, out Vector3 via)
    {
        via = to;
        Vector3 offset = to - from;
        float distance = offset.magnitude;

        if (distance < 0.001f)
        {
            return false;
        }

        int count = Physics.SphereCastNonAlloc(
            from,
            Radius,
            offset / distance,
            hits,
            distance,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        if (count >= hits.Length)
        {
            return false;
        }

        RaycastHit wall = default;
        bool found = false;

        for (int index = 0; index < count; index++)
        {
            // Zero-distance hits are colliders already overlapping the start sphere and give no
            // usable contact point.
            if (!Solid(hits[index].collider) || hits[index].distance <= 0f)
            {
                continue;
            }

            if (!found || hits[index].distance < wall.distance)
            {
                // RaycastHit is a struct, so wall is a copy that survives the Clear calls below
                // reusing hits.
                wall = hits[index];
                found = true;
            }
        }

        if (!found)
        {
            return false;
        }

        Vector3 normal = wall.normal;
        normal.y = 0f;

        // A horizontal normal part under 0.5 long means a floor- or ceiling-like surface with no
        // clear sideways direction.
        if (normal.sqrMagnitude < 0.25f)
        {
            return false;
        }

        normal.Normalize();
        // Sphere centre at the moment of contact, base for the outward steps.
        Vector3 center = from + offset / distance * wall.distance;

        foreach (float step in Aside)
        {
            Vector3 spot = center + normal * step;

            if (Clear(from, spot) && Clear(spot, to))
            {
                via = spot;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps a corner with room; otherwise lifts it to the lowest ledge within Climb above that has
    /// room, else returns it unchanged.
    /// </summary>
    internal static Vector3 Settled(Vector3 corner)
    {
        Vector3 lift = Vector3.up * 1f;

        if (Clear(corner + lift, corner + lift))
        {
            return corner;
        }

        // Starts Climb above the lifted corner and runs down 2.5 units to corner height, covering
        // exactly the band a new floor may lie in.
        int count = Physics.RaycastNonAlloc(
            corner + lift + Vector3.up * Climb,
            Vector3.down,
            below,
            lift.y + Climb,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        if (count >= below.Length)
        {
            return corner;
        }

        tops.Clear();

        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = below[index];

            // Normal y of at least 0.5 keeps slopes up to 60 degrees; ore piles are not ledges.
            if (
                hit.point.y > corner.y
                && hit.point.y <= corner.y + Climb
                && hit.normal.y >= 0.5f
                && Solid(hit.collider)
                && !MiningCrypt.IsPile(hit.collider)
            )
            {
                tops.Add(hit.point.y);
            }
        }

        // Ascending order lets the lowest free ledge win.
        tops.Sort();

        foreach (float height in tops)
        {
            Vector3 spot = new(corner.x, height, corner.z);

            if (Clear(spot + lift, spot + lift))
            {
                return spot;
            }
        }

        return corner;
    }

    /// <summary>
    /// Tries 32 spots around a blocked corner and returns the first on floor within SameFloor of
    /// its height that has room and is reachable from before.
    /// </summary>
    internal static Vector3 Beside(Vector3 corner, Vector3 before)
    {
        Vector3 lift = Vector3.up * 1f;

        if (Clear(corner + lift, corner + lift))
        {
            return corner;
        }

        foreach (float nudge in Nudges)
        {
            for (int turn = 0; turn < CircleSteps; turn++)
            {
                float angle = turn * Mathf.PI / 4f;

                Vector3 aside =
                    corner
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * nudge;

                if (
                    FloorNear(
                        aside,
                        corner.y,
                        out float floor
                    )
                )
                {
                    aside.y = floor;

                    if (
                        Clear(
                            aside + lift,
                            aside + lift
                        )
                        && Clear(
                            before + lift,
                            aside + lift
                        )
                    )
                    {
                        return aside;
                    }
                }
            }
        }

        return corner;
    }

    /// <summary>
    /// Casts from one unit above spot down two units and picks the walkable, solid, non-pile hit
    /// closest to height. Example: height 3 with hits at 2.6 and 3.2 picks 3.2.
    /// </summary>
    private static bool FloorNear(
        Vector3 spot,
        float height,
        out float floor
    )
    {
        floor = height;
        bool found = false;

        int count = Physics.RaycastNonAlloc(
            spot + Vector3.up * 1f,
            Vector3.down,
            below,
            2f,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        if (count >= below.Length)
        {
            return false;
        }

        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = below[index];

            if (
                hit.normal.y < 0.5f
                || Mathf.Abs(hit.point.y - height) > SameFloor
                || !Solid(hit.collider)
                || MiningCrypt.IsPile(hit.collider)
            )
            {
                continue;
            }

            if (
                !found
                || Mathf.Abs(hit.point.y - height)
                < Mathf.Abs(floor - height)
            )
            {
                floor = hit.point.y;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Highest walkable, solid, non-pile surface within drop below point; floor stays at point when
    /// none is found.
    /// </summary>
    internal static bool FloorUnder(
        Vector3 point,
        float drop,
        out Vector3 floor
    )
    {
        floor = point;
        bool found = false;

        int count = Physics.RaycastNonAlloc(
            point,
            Vector3.down,
            below,
            drop,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        if (count >= below.Length)
        {
            return false;
        }

        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = below[index];

            if (
                hit.normal.y < 0.5f
                || !Solid(hit.collider)
                || MiningCrypt.IsPile(hit.collider)
            )
            {
                continue;
            }

            if (
                !found
                || hit.point.y > floor.y
            )
            {
                floor = hit.point;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Thin-ray line of sight: any solid hit blocks it except hits on the pile of deposit; with
    /// ZDOID.None every solid hit blocks.
    /// </summary>
    internal static bool Sees(
        Vector3 from,
        Vector3 to,
        ZDOID deposit
    )
    {
        Vector3 route = to - from;
        float distance = route.magnitude;

        if (distance < 0.001f)
        {
            return true;
        }

        int count = Physics.RaycastNonAlloc(
            from,
            route / distance,
            hits,
            distance,
            Mask,
            QueryTriggerInteraction.Ignore
        );

        if (count >= hits.Length)
        {
            return false;
        }

        for (int index = 0; index < count; index++)
        {
            if (!Solid(hits[index].collider))
            {
                continue;
            }

            if (
                deposit == ZDOID.None
                || MiningCrypt.PileOf(hits[index].collider) != deposit
            )
            {
                return false;
            }
        }

        return true;
    }
}
