/*
 * Finds, for a mining deposit made of collider sections, a navmesh point to stand on from which a
 * section face can be seen and reached, and caches the answer per deposit. Look is the entry
 * point: it marks buried sections as dead, asks Approach for a path from the landing toward the
 * footprint, and turns the place where that path meets the deposit, or its end, into a Stand.
 * Fronts, Judge and Gate produce that stand by probing faces along candidate directions. Every
 * stand is checked with Walk, which pathfinds and rejects paths that cross another pile, and with
 * Sees, which ray-tests the section. When nothing opens, Viewpoints and ThroughStands search rings
 * around the sections, and Report, Explain and Summary write throttled log lines. Each keyed cache
 * is a static dictionary that is emptied whole when it reaches its cap, and Forget empties them
 * all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class MiningCrypt
    {
        /// <summary>
        /// Horizontal distance, 4.5 units, within which a stand may be from a section or from the
        /// fallback point; it is also the farthest ray hit on a section that counts as seen.
        /// </summary>
        internal const float Reach = 4.5f;
        /// <summary>
        /// Largest height gap that still counts between a path end and a section, or between a
        /// walk's end and its target.
        /// </summary>
        internal const float Rise = 3f;
        /// <summary>
        /// Height above a standing point at which sight lines and face probes start.
        /// </summary>
        internal const float Eye = 1f;
        /// <summary>
        /// Radius of the body capsule swept in Across, and extra margin added behind the face
        /// probes' start points.
        /// </summary>
        internal const float Probe = 0.3f;
        /// <summary>
        /// Knee and Head are the lower and upper centres of the capsule swept along each path leg,
        /// so with the 0.3 radius the sweep covers 0.05 to 1.65 units above the corner.
        /// </summary>
        internal const float Knee = 0.35f;
        internal const float Head = 1.35f;
        /// <summary>
        /// How far back along the path, from where it first touches the deposit, Approach places
        /// the fallback point.
        /// </summary>
        internal const float StandBack = 1.5f;
        /// <summary>
        /// Horizontal slack allowed between a walk's last corner and its target; it also pushes the
        /// face probe start this far outside the bounds.
        /// </summary>
        internal const float EndReach = 1.5f;
        /// <summary>
        /// Approach results are reused for 4 seconds after a path was found but only half a second
        /// after a failure, so failures are retried quickly.
        /// </summary>
        internal const float StandSeconds = 4f;
        internal const float RetrySeconds = 0.5f;
        /// <summary>
        /// Navmesh tiles built within this many seconds are left alone by Refresh.
        /// </summary>
        internal const float RefreshSeconds = 2f;

        /// <summary>
        /// A ground point, the horizontal facing toward the rock, the walked path length to reach
        /// it (Depth), and whether it was accepted by distance alone rather than by sight
        /// (Through).
        /// </summary>
        internal sealed class Stand
        {
            internal Vector3 Point;
            internal Vector3 Direction;
            internal float Depth;
            internal bool Through;
        }

        /// <summary>
        /// Result of one Look: Ready means a path came back, Open maps a section Index to the stand
        /// that works it, Closed counts sections without one, and Blocker and Walked say where a
        /// failed approach stopped.
        /// </summary>
        internal sealed class Pile
        {
            internal bool Ready;
            internal bool OutOfReach;
            internal Bounds Footprint;
            internal Stand Stand;
            internal readonly Dictionary<int, Stand> Open = new Dictionary<int, Stand>();
            internal int Closed;
            internal string Blocker;
            internal float Walked;

            /// <summary>
            /// Infinity when there is no stand, so any distance comparison ranks such a pile after
            /// every pile that has one.
            /// </summary>
            internal float Depth => Stand == null ? float.PositiveInfinity : Stand.Depth;
        }

        /// <summary>
        /// One Approach result with the time and landing it was computed for; At doubles as a
        /// version stamp that Look compares to decide whether its cached Pile is still current.
        /// </summary>
        private sealed class ApproachCache
        {
            internal float At;
            internal Vector3 Landing;
            internal bool Ready;
            internal Stand Stand;
            internal string Blocker;
            internal float Walked;
        }
        private static readonly Dictionary<ZDOID, ApproachCache> approaches = new();

        /// <summary>
        /// Cached Look result, valid while the standing sections hash to Standing and the approach
        /// stamp equals StandsAt; Broken marks a MineRock5 deposit so Stuck can consult it.
        /// </summary>
        private sealed class PileCache
        {
            internal int Standing;
            internal float StandsAt;
            internal Pile Pile;
            internal bool Broken;
        }
        private static readonly Dictionary<ZDOID, PileCache> piles = new();
        /// <summary>
        /// Size at which each per-deposit, per-zone and per-chest dictionary is emptied whole
        /// rather than trimmed.
        /// </summary>
        internal const int MaxCached = 256;

        /// <summary>
        /// Last log time per deposit and per zone, limiting Report and Summary to one line each
        /// every 60 seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> reported = new();
        private static readonly Dictionary<Vector2s, float> summarized = new();
        internal const float ReportSeconds = 60f;

        /// <summary>
        /// Reused buffers: hits holds up to 16 capsule hits per Across call, and scratch holds the
        /// path Approach is walking and is handed to Explain.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private static readonly List<Vector3> scratch = new();

        /// <summary>
        /// Escape searches 12 bearings 30 degrees apart on rings 1, 2 and 3 units out, looking up
        /// to 2.5 units down for a floor.
        /// </summary>
        internal static readonly float[] EscapeRings = { 1f, 2f, 3f };
        internal const int EscapeSteps = 12;
        internal const float EscapeDrop = 2.5f;

        /// <summary>
        /// Side outputs of the most recent Walk: a one-letter reason it failed, a space when it has
        /// not, and the pile it ran into for the A and X faults.
        /// </summary>
        internal static char WalkFault;
        internal static ZDOID WalkPile;

        /// <summary>
        /// Deposit currently inside Look; Stuck never excuses it, so the deposit being judged still
        /// blocks walks through its own colliders.
        /// </summary>
        private static ZDOID judging;

        /// <summary>
        /// Per-collider answer of Spent, emptied once it reaches 4096 entries.
        /// </summary>
        private static readonly Dictionary<Collider, bool> spent = new();
        private static int solidMask;
        /// <summary>
        /// Layer mask of solid geometry, built on first use from six named layers and shared by
        /// every ray, sweep and overlap here.
        /// </summary>
        private static int SolidMask
        {
            get
            {
                if (solidMask == 0) solidMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" });
                return solidMask;
            }
        }

        /// <summary>
        /// Empties every cache here and the motion helper's state, so the next Look for any deposit
        /// recomputes everything.
        /// </summary>
        internal static void Forget()
        {
            approaches.Clear();
            piles.Clear();
            reported.Clear();
            summarized.Clear();
            doors.Clear();
            explained.Clear();
            spent.Clear();
            viewless.Clear();
            chestStands.Clear();
            MiningCryptMotion.Forget();
        }

        /// <summary>
        /// Drops only the approach and pile results of one deposit; viewpoint misses, chest stands
        /// and log throttles keep their entries.
        /// </summary>
        internal static void Invalidate(ZDOID deposit)
        {
            approaches.Remove(deposit);
            piles.Remove(deposit);
        }

        /// <summary>
        /// Offers the cached stand's eye point as a waypoint between hover and the pile; it returns
        /// false, leaving via equal to hover, when there is no cached stand, when the point is
        /// within 1 cm of hover, or when the line between them is not clear.
        /// </summary>
        internal static bool Via(ZDOID deposit, Vector3 hover, out Vector3 via)
        {
            via = hover;
            if (deposit == ZDOID.None || !piles.TryGetValue(deposit, out PileCache cached) || cached.Pile.Stand == null) return false;
            via = cached.Pile.Stand.Point + Vector3.up * Eye;
            return (via - hover).sqrMagnitude > 0.0001f && MiningCryptMotion.Clear(via, hover);
        }

        /// <summary>
        /// Looks for a nearby floor point to drop to from hover, inner ring first, and accepts the
        /// first with a clear line from hover to its eye height and a Route from it to the target;
        /// that point is put first in corners, and on failure corners is left empty.
        /// </summary>
        internal static bool Escape(Vector3 hover, Vector3 to, Vector3 landing, List<Vector3> corners, ZDOID except)
        {
            Vector3 lift = Vector3.up * Eye;
            foreach (float ring in EscapeRings)
            {
                for (int step = 0; step < EscapeSteps; step++)
                {
                    // Example: step 3 gives 3 * 2π / 12 = π/2, whose cosine 0 and sine 1 make the
                    // +z bearing.
                    float angle = step * 2f * Mathf.PI / EscapeSteps;
                    if (MiningCryptMotion.FloorUnder(hover + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring, EscapeDrop, out Vector3 ground)
                        && MiningCryptMotion.Clear(hover, ground + lift)
                        && Route(ground, to, landing, corners, except))
                    {
                        corners.Insert(0, ground);
                        return true;
                    }
                }
            }
            corners.Clear();
            return false;
        }

        /// <summary>
        /// Buffers for the ray tests in Nearest and Open and for the sphere overlap in InStone.
        /// </summary>
        private static readonly RaycastHit[] rays = new RaycastHit[32];
        private static readonly Collider[] overlaps = new Collider[16];

        /// <summary>
        /// A ray hit on a cell less than this above the floor found beneath the viewer does not
        /// count as exposure.
        /// </summary>
        internal const float FloorMargin = 0.2f;

        /// <summary>
        /// Viewpoint and exposure searches use rings 1, 2.2 and 3.4 units beyond the widest
        /// horizontal extent, 16 bearings 22.5 degrees apart, and in Exposed eye heights 1, 1.5 and
        /// 2 above the floor.
        /// </summary>
        internal static readonly float[] EyeRings = { 1f, 2.2f, 3.4f };
        internal static readonly float[] EyeLifts = { 1f, 1.5f, 2f };
        internal const float EyeStep = 22.5f;

        /// <summary>
        /// Viewpoints stops after 6 candidate points that passed the air and sight tests, and does
        /// not search a deposit again for 30 seconds after a miss with the same standing sections.
        /// </summary>
        internal const int ViewWalks = 6;
        internal const float ViewRetrySeconds = 30f;
        /// <summary>
        /// Per deposit, the Standing hash and time of the last fruitless Viewpoints search.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<int, float>> viewless = new();

        /// <summary>
        /// ThroughStands accepts a point within 3 units of a section's bounds without a sight test,
        /// trying up to 8 walks on rings 0.6, 1.2 and 2 units out.
        /// </summary>
        internal const float ThroughReach = 3f;
        internal const int ThroughWalks = 8;
        internal static readonly float[] ThroughRings = { 0.6f, 1.2f, 2f };

        /// <summary>
        /// A chest face must be hit within 2.5 units; chest stand results, a null one included, are
        /// kept 10 seconds.
        /// </summary>
        internal const float ChestReach = 2.5f;
        internal const float ChestSeconds = 10f;
        internal static readonly float[] ChestRings = { 0.6f, 1.2f, 2f };
        private static readonly Dictionary<ZDOID, KeyValuePair<float, Stand>> chestStands = new();

        /// <summary>
        /// Piles that blocked a walk in Gate with an A or X fault; Explanation clears it before its
        /// trace, and additions stop at 64 entries.
        /// </summary>
        internal static readonly HashSet<ZDOID> Crossed = new();
        private static readonly Dictionary<ZDOID, float> explained = new();

        /// <summary>
        /// Blocker text for an approach that reached the deposit but found no face to work; Look
        /// and Way test for it by reference to this constant.
        /// </summary>
        internal const string NoFront = "no reachable exposed front";

        /// <summary>
        /// Candidates sweeps ±15 to ±90 degrees in 15 degree steps around the doorway or path
        /// direction.
        /// </summary>
        internal const float SweepStep = 15f;
        internal const float SweepLimit = 90f;

        /// <summary>
        /// A doorway counts only within 3 units of the footprint centre; Dungeon looks 8 units
        /// around a point; face probes step 0.25 in height, which is also the tolerance on a walk's
        /// end height.
        /// </summary>
        internal const float DoorReach = 3f;
        /// <summary>
        /// RoomConnection positions and forwards gathered per zone, refreshed after 4 seconds.
        /// </summary>
        private static readonly Dictionary<Vector2s, DoorCache> doors = new();
        private static readonly Collider[] around = new Collider[64];
        internal const float DungeonReach = 8f;
        internal const float AimStep = 0.25f;

        private sealed class DoorCache
        {
            internal float At;
            internal readonly List<KeyValuePair<Vector3, Vector3>> Doors = new();
        }

        /// <summary>
        /// Judges one deposit from the landing and returns a Pile whose Open entries say which
        /// sections can be worked and from which stand.
        /// </summary>
        internal static Pile Look(ZDO deposit, List<MiningTargets.Section> sections, Vector3 landing)
        {
            // The previous judging value is restored in finally, so a nested Look leaves the outer
            // deposit marked when it returns.
            ZDOID outer = judging;
            judging = deposit.m_uid;
            try
            {
                // Sections found Spent are marked dead first, so the footprint, the Standing hash
                // and every search below ignore them.
                foreach (MiningTargets.Section s in sections)
                {
                    if (s.Alive && Spent(s.Collider)) s.Alive = false;
                }
                ApproachCache approach = Approach(deposit, sections, landing);
                int standing = Standing(sections);
                // The cached pile stands only while the same sections stand and Approach handed
                // back the same record; a recomputed approach carries a new At and forces a
                // rebuild.
                if (piles.TryGetValue(deposit.m_uid, out PileCache cached) && cached.Standing == standing && cached.StandsAt == approach.At)
                    return cached.Pile;
                if (piles.Count >= MaxCached) piles.Clear();
                var pile = new Pile
                {
                    Ready = approach.Ready,
                    Footprint = Footprint(sections),
                    Stand = approach.Stand,
                    Blocker = approach.Blocker,
                    Walked = approach.Walked
                };
                // On the first look, or when sections have fallen since the last one, Refresh
                // marks the navmesh tiles around the footprint stale so paths can use the freed
                // space.
                if (cached == null || cached.Standing != standing) Refresh(pile.Footprint.center);
                // With no approach stand every standing section is closed; otherwise each is
                // probed from the stand's eye along the stand's facing.
                if (pile.Stand == null)
                    pile.Closed = sections.Count(x => x.Alive);
                else
                {
                    foreach (MiningTargets.Section s in sections)
                    {
                        if (!s.Alive) continue;
                        // A section opens when a face along the stand direction exists at eye
                        // height, the line from the stand's eye to that point is clear, and the
                        // point sees the section; its stand sits 1 unit lower and its Depth adds
                        // the straight hop, so a 12 unit walk plus a 2.5 unit hop gives 14.5.
                        if (SurfaceStand(s, pile.Stand.Direction, pile.Stand.Point.y + 1f, out Vector3 opens)
                            && MiningCryptMotion.Clear(pile.Stand.Point + Vector3.up, opens)
                            && Sees(opens, s, sections))
                            pile.Open[s.Index] = new Stand { Point = opens - Vector3.up, Depth = pile.Stand.Depth + Vector3.Distance(pile.Stand.Point + Vector3.up, opens) };
                        else
                            pile.Closed++;
                    }
                    // Nothing opened although a stand exists, so the line from the stand's eye to
                    // the nearest standing section is logged.
                    if (pile.Open.Count == 0 && Nearest(pile.Stand.Point + Vector3.up, sections, out MiningTargets.Section face))
                        Report(deposit, sections, pile, landing, face);
                }
                // walled means a path exists but nothing can be worked from it, either from the
                // stand or because no front was found; only then do the ring searches run.
                bool walled = pile.Ready && pile.Open.Count == 0 && (pile.Stand != null || pile.Blocker == NoFront);
                if (walled) Viewpoints(deposit.m_uid, standing, landing, sections, pile);
                // OutOfReach holds only when the ring search also came up empty for this exact set
                // of standing sections, now or within its 30 second retry window.
                pile.OutOfReach = walled && pile.Open.Count == 0 && viewless.TryGetValue(deposit.m_uid, out var miss) && miss.Key == standing;
                var eligible = MiningTargets.Eligible();
                // Broken records whether the deposit's kind is MineRock5, which Stuck reads when
                // other deposits' walks cross this one.
                piles[deposit.m_uid] = new PileCache
                {
                    Standing = standing,
                    StandsAt = approach.At,
                    Pile = pile,
                    Broken = eligible != null && eligible.TryGetValue(deposit.GetPrefab(), out MiningState.Kind kind) && kind == MiningState.Kind.MineRock5
                };
                return pile;
            }
            finally
            {
                judging = outer;
            }
        }

        /// <summary>
        /// Searches around each standing section, highest top first, for an eye point in open air
        /// that sees the section, whose floor Walk reaches and which has a clear line from the
        /// reached eye. The first success per section becomes its open stand, moves that section
        /// from Closed to Open, and replaces the pile's stand if its walk is shorter.
        /// </summary>
        private static void Viewpoints(ZDOID deposit, int standing, Vector3 landing, List<MiningTargets.Section> sections, Pile pile)
        {
            float now = Time.unscaledTime;
            // A recent miss for the same standing sections is not searched again.
            if (viewless.TryGetValue(deposit, out var miss) && miss.Key == standing && now - miss.Value < ViewRetrySeconds) return;
            int tried = 0;
            var corners = new List<Vector3>();
            Vector3 lift = Vector3.up;
            foreach (MiningTargets.Section s in sections.Where(x => x.Alive && x.Collider).OrderByDescending(x => x.Bounds.max.y))
            {
                if (tried >= ViewWalks) break;
                Bounds b = s.Bounds;
                float across = Mathf.Max(b.extents.x, b.extents.z);
                Stand best = null;
                foreach (float ring in EyeRings)
                {
                    for (float bearing = 0f; bearing < 360f && best == null && tried < ViewWalks; bearing += EyeStep)
                    {
                        // Example: a section 1.5 wide on ring 1 at bearing 90 gives a point 2.5
                        // units from the centre along +x.
                        Vector3 outward = b.center + Turn(Vector3.forward, bearing) * (across + ring);
                        // The floor is sought first from half a unit above the section's top, then
                        // from its centre height, each ray reaching the section's height plus 3
                        // downward.
                        if (!Floor(new Vector3(outward.x, b.max.y + 0.5f, outward.z), b.size.y + 3f, out float ground)
                            && !Floor(new Vector3(outward.x, b.center.y, outward.z), b.size.y + 3f, out ground)) continue;
                        var point = new Vector3(outward.x, ground, outward.z) + lift;
                        if (!Air(point) || !Sees(point, s, sections)) continue;
                        // Only points that passed the air and sight tests count toward the walk
                        // limit.
                        tried++;
                        if (!Walk(landing, point - lift, corners)) continue;
                        Vector3 reached = corners[corners.Count - 1];
                        // The walk must end at the chosen point: within 0.5 units horizontally and
                        // one AimStep of its floor height.
                        if (Utils.DistanceXZ(reached, point) > 0.5f || Mathf.Abs(reached.y - ground) > AimStep) continue;
                        if (!MiningCryptMotion.Clear(reached + lift, point)) continue;
                        var direction = b.center - point;
                        direction.y = 0f;
                        best = new Stand { Point = point - lift, Direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : Vector3.forward, Depth = Length(landing, corners) };
                    }
                    if (best != null) break;
                }
                if (best == null) continue;
                pile.Open[s.Index] = best;
                pile.Closed = Mathf.Max(0, pile.Closed - 1);
                if (pile.Stand == null || best.Depth < pile.Stand.Depth) pile.Stand = best;
            }
            // If no section got a viewpoint, fall back to stands that are merely close enough.
            if (pile.Open.Count == 0) ThroughStands(landing, sections, pile);
            // Any success clears the recorded miss; otherwise the miss is stamped with this
            // standing hash and time.
            if (pile.Open.Count > 0) { viewless.Remove(deposit); return; }
            if (viewless.Count >= MaxCached) viewless.Clear();
            viewless[deposit] = new KeyValuePair<int, float>(standing, now);
        }

        /// <summary>
        /// Like Viewpoints but without a sight test: a floor point whose eye is in open air and
        /// within ThroughReach of the section's bounds is enough, so stands found here carry
        /// Through. The limit of 8 walks covers all sections together and the search returns as
        /// soon as it is spent.
        /// </summary>
        private static void ThroughStands(Vector3 landing, List<MiningTargets.Section> sections, Pile pile)
        {
            int tried = 0;
            var corners = new List<Vector3>();
            Vector3 lift = Vector3.up;
            foreach (MiningTargets.Section s in sections.Where(x => x.Alive && x.Collider).OrderByDescending(x => x.Bounds.max.y))
            {
                if (tried >= ThroughWalks) return;
                Bounds b = s.Bounds;
                float across = Mathf.Max(b.extents.x, b.extents.z);
                Stand best = null;
                foreach (float ring in ThroughRings)
                {
                    for (float bearing = 0f; bearing < 360f && best == null && tried < ThroughWalks; bearing += EyeStep)
                    {
                        Vector3 point = b.center + Turn(Vector3.forward, bearing) * (across + ring);
                        if (!Floor(new Vector3(point.x, b.max.y + 0.5f, point.z), b.size.y + 3f, out float ground)
                            && !Floor(new Vector3(point.x, b.center.y, point.z), b.size.y + 3f, out ground)) continue;
                        var at = new Vector3(point.x, ground, point.z) + lift;
                        if (!Air(at) || !WithinThrough(b, at)) continue;
                        tried++;
                        if (!Walk(landing, at - lift, corners)) continue;
                        Vector3 reached = corners[corners.Count - 1];
                        if (Utils.DistanceXZ(reached, at) > 0.5f || Mathf.Abs(reached.y - ground) > AimStep) continue;
                        if (!MiningCryptMotion.Clear(reached + lift, at)) continue;
                        var direction = b.center - at;
                        direction.y = 0f;
                        best = new Stand { Point = at - lift, Direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : Vector3.forward, Depth = Length(landing, corners), Through = true };
                    }
                    if (best != null) break;
                }
                if (best == null) continue;
                pile.Open[s.Index] = best;
                pile.Closed = Mathf.Max(0, pile.Closed - 1);
                if (pile.Stand == null || best.Depth < pile.Stand.Depth) pile.Stand = best;
            }
        }

        /// <summary>
        /// Distance from the point to the nearest point of the bounds, which is zero for a point
        /// inside them.
        /// </summary>
        internal static bool WithinThrough(Bounds cell, Vector3 hover)
            => Vector3.Distance(cell.ClosestPoint(hover), hover) <= ThroughReach;

        /// <summary>
        /// True only when the cached pile has an open stand for this section index and that stand
        /// came from ThroughStands.
        /// </summary>
        internal static bool Through(ZDOID deposit, int section)
            => piles.TryGetValue(deposit, out var c) && c.Pile.Open.TryGetValue(section, out var s) && s.Through;

        /// <summary>
        /// Finds the shortest-walk stand around a chest collider on rings 0.6, 1.2 and 2 units
        /// beyond its widest extent, with floors sought only from above its top and up to 6 walks.
        /// Unlike the section searches it keeps the shortest of all accepted walks rather than
        /// stopping at the first. The result is cached per chest, and a missing body caches null.
        /// </summary>
        internal static Stand ChestStand(ZDOID chest, Collider body, Vector3 landing)
        {
            float now = Time.unscaledTime;
            if (chestStands.TryGetValue(chest, out var cached) && now - cached.Key < ChestSeconds) return cached.Value;
            Stand best = null;
            if (body)
            {
                Bounds b = body.bounds;
                float across = Mathf.Max(b.extents.x, b.extents.z);
                var corners = new List<Vector3>();
                Vector3 lift = Vector3.up;
                int tried = 0;
                foreach (float ring in ChestRings)
                {
                    for (float bearing = 0f; bearing < 360f && tried < 6; bearing += EyeStep)
                    {
                        Vector3 outward = b.center + Turn(Vector3.forward, bearing) * (across + ring);
                        if (!Floor(new Vector3(outward.x, b.max.y + 0.5f, outward.z), b.size.y + 3f, out float ground)) continue;
                        var point = new Vector3(outward.x, ground, outward.z) + lift;
                        if (!Air(point) || !SeesChest(point, body)) continue;
                        tried++;
                        if (!Walk(landing, point - lift, corners)) continue;
                        Vector3 reached = corners[corners.Count - 1];
                        if (Utils.DistanceXZ(reached, point) > 0.5f || Mathf.Abs(reached.y - ground) > AimStep) continue;
                        if (!MiningCryptMotion.Clear(reached + lift, point)) continue;
                        float depth = Length(landing, corners);
                        if (best != null && depth >= best.Depth) continue;
                        var direction = b.center - point;
                        direction.y = 0f;
                        best = new Stand { Point = point - lift, Direction = direction.sqrMagnitude > 1e-4f ? direction.normalized : Vector3.forward, Depth = depth };
                    }
                }
            }
            if (chestStands.Count >= MaxCached) chestStands.Clear();
            chestStands[chest] = new KeyValuePair<float, Stand>(now, best);
            return best;
        }

        /// <summary>
        /// The chest counts as seen when a ray toward its bounds centre hits its collider within
        /// 2.5 units and the motion helper reports a clear sight to 0.02 short of that hit; an eye
        /// within 0.05 of the centre always sees it.
        /// </summary>
        internal static bool SeesChest(Vector3 eye, Collider body)
        {
            Vector3 to = body.bounds.center - eye;
            float along = to.magnitude;
            if (along < 0.05f) return true;
            var ray = new Ray(eye, to / along);
            if (!body.Raycast(ray, out RaycastHit box, along + 0.5f)) return false;
            if (box.distance > ChestReach) return false;
            return MiningCryptMotion.Sees(eye, ray.GetPoint(Mathf.Max(0f, box.distance - 0.02f)), ZDOID.None);
        }

        /// <summary>
        /// Picks the standing section whose bounds come closest to the eye; false when none stands.
        /// </summary>
        private static bool Nearest(Vector3 eye, List<MiningTargets.Section> sections, out MiningTargets.Section face)
        {
            face = null;
            float closest = float.MaxValue;
            foreach (MiningTargets.Section s in sections)
            {
                if (!s.Alive) continue;
                float d = (s.Bounds.ClosestPoint(eye) - eye).sqrMagnitude;
                if (d < closest) { closest = d; face = s; }
            }
            return face != null;
        }

        /// <summary>
        /// Logs, at most once a minute per zone, why a zone gave no work, but only when no looked
        /// pile has an open section; each pile is described by Way.
        /// </summary>
        internal static void Summary(Vector2s zone, Vector3 landing, List<KeyValuePair<string, Pile>> looked)
        {
            float now = Time.unscaledTime;
            if (looked.Any(p => p.Value.Open.Count > 0)) return;
            if (summarized.TryGetValue(zone, out float last) && now - last < ReportSeconds) return;
            if (summarized.Count >= MaxCached) summarized.Clear();
            summarized[zone] = now;
            Jotunn.Logger.LogInfo($"Fenvelor crypt {zone.x},{zone.y}: no work from landing {landing:0.0}"
                + (looked.Count == 0 ? "; no loaded pile" :
                    "; " + string.Join("; ", looked.Select(p => $"{p.Key} at {p.Value.Footprint.center:0.0}: {Way(p.Value)}"))));
        }

        /// <summary>
        /// Gives the first reason that applies: no path at all, a path that stopped short or met
        /// another pile, or the stand with its open and closed counts.
        /// </summary>
        internal static string Way(Pile pile)
        {
            if (!pile.Ready) return "navmesh not ready";
            if (pile.Stand == null)
                return pile.Blocker == null ? $"the path ends {pile.Walked:0} m short" : $"the way meets {pile.Blocker} {pile.Walked:0} m in";
            return $"stand {pile.Stand.Point:0.0} (walk {pile.Stand.Depth:0} m), {pile.Open.Count} open, {pile.Closed} closed";
        }

        /// <summary>
        /// Logs, at most once a minute per deposit, what the line from the stand's eye to the
        /// nearest section's centre passes through, all layers and triggers included, nearest six
        /// first, with the section's collider state and bounds.
        /// </summary>
        private static void Report(ZDO deposit, List<MiningTargets.Section> sections, Pile pile, Vector3 landing, MiningTargets.Section face)
        {
            float now = Time.unscaledTime;
            if (reported.TryGetValue(deposit.m_uid, out float last) && now - last < ReportSeconds) return;
            if (reported.Count >= MaxCached) reported.Clear();
            reported[deposit.m_uid] = now;
            Vector3 eye = pile.Stand.Point + Vector3.up;
            Vector3 to = face.Bounds.center - eye;
            IEnumerable<string> hits = Physics.RaycastAll(eye, to.normalized, to.magnitude + 0.5f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).Take(6)
                .Select(h => $"{h.collider.name}({LayerMask.LayerToName(h.collider.gameObject.layer)}, {h.collider.transform.root.name}, {h.distance:0.00}{(h.collider.isTrigger ? ", trigger" : "")})");
            string probed = face.Collider ? face.Collider.name + (face.Collider.enabled && face.Collider.gameObject.activeInHierarchy ? "" : " (inactive)") : "none";
            var spawner = ZNetScene.instance ? ZNetScene.instance.GetPrefab(deposit.GetPrefab()) : null;
            Jotunn.Logger.LogInfo($"Fenvelor crypt: nothing seen at {(spawner ? spawner.name : deposit.GetPrefab().ToString())} {deposit.GetPosition():0.0}: "
                + $"{sections.Count(x => x.Alive)} standing, stand {pile.Stand.Point:0.0} (walk {pile.Stand.Depth:0} m), landing {landing:0.0}; "
                + $"section {face.Index} {probed} bounds {face.Bounds.center:0.0}+-{face.Bounds.extents:0.0}; "
                + $"the line met: {string.Join(", ", hits)}");
        }

        /// <summary>
        /// Order-sensitive hash of the standing section indices, where the +1 keeps index 0 from
        /// leaving the hash unchanged. Example: sections 0 and 2 standing give 17*31+1 = 528, then
        /// 528*31+3 = 16371.
        /// </summary>
        internal static int Standing(List<MiningTargets.Section> sections)
        {
            int h = 17;
            foreach (MiningTargets.Section s in sections) if (s.Alive) h = h * 31 + s.Index + 1;
            return h;
        }

        /// <summary>
        /// Paths from the landing to the footprint centre and turns the result into a stand.
        /// Walking the path leg by leg, the first leg whose sweep touches a pile decides: another
        /// pile becomes the Blocker, while this deposit yields a fallback point before the contact.
        /// A path that touches no pile is used when its end lies within Reach and Rise of a
        /// standing section.
        /// </summary>
        private static ApproachCache Approach(ZDO deposit, List<MiningTargets.Section> sections, Vector3 landing)
        {
            float now = Time.unscaledTime;
            if (approaches.TryGetValue(deposit.m_uid, out ApproachCache stale))
            {
                // A cached result is reused within 4 seconds if it found a path, 0.5 seconds if
                // not, and only while the landing has moved less than 1 unit.
                if (now - stale.At < (stale.Ready ? StandSeconds : RetrySeconds))
                {
                    if ((stale.Landing - landing).sqrMagnitude < 1f) return stale;
                }
            }
            if (approaches.Count >= MaxCached) approaches.Clear();
            var record = new ApproachCache { At = now, Landing = landing };
            // The record is stored before any work, so a failed attempt is also cached until its
            // retry time passes.
            approaches[deposit.m_uid] = record;

            Bounds bounds = Footprint(sections);
            Pathfinding paths = Pathfinding.instance;
            // No standing sections or no pathfinder leaves Ready false.
            if (bounds.size == Vector3.zero || !paths) return record;

            paths.PokeArea(bounds.center, MiningCryptNavigation.Agent(Pathfinding.instance));
            scratch.Clear();
            if (!paths.GetPath(landing, bounds.center, scratch, MiningCryptNavigation.Agent(Pathfinding.instance), false, false, false) || scratch.Count == 0)
            { scratch.Clear(); return record; }

            // Ready means only that some path came back; whether it leads to a stand is decided
            // below.
            record.Ready = true;

            float walked = 0f;
            for (int i = 1; i < scratch.Count; i++)
            {
                float leg = Vector3.Distance(scratch[i - 1], scratch[i]);
                // Across reports the nearest pile the body capsule touches on this leg and how far
                // into the leg; Walked records the total distance to that contact.
                if (Across(scratch[i - 1], scratch[i], ZDOID.None, out ZDOID pile, out float into))
                {
                    record.Walked = walked + into;

                    if (pile != deposit.m_uid)
                    {
                        record.Blocker = Name(pile);
                        return record;
                    }

                    Vector3 leg2 = scratch[i] - scratch[i - 1];
                    // The fallback lies StandBack before the contact measured along the path, not
                    // in a straight line.
                    Vector3 backoff = Retreat(scratch, i, into, StandBack);
                    // Probe directions are, in order, the nearest doorway's axis, the direction of
                    // the leg that made contact, and sweeps around them; the first direction that
                    // yields a stand wins.
                    Vector3 axis = Doorway(ZoneSystem.GetZone(deposit.GetPosition()), bounds);
                    record.Stand = Fronts(landing, sections, leg2, backoff, axis);
                    if (record.Stand == null) { record.Blocker = NoFront; Explain(deposit, sections, landing, scratch, leg2, backoff, axis); }
                    return record;
                }
                walked += leg;
            }
            // The path never touched a pile, so its last corner becomes the fallback and EndLeg
            // supplies the direction.
            Vector3 end = scratch[scratch.Count - 1];
            record.Walked = walked;

            // Stand within reach of any surface. ClosestPoint, not the collider centre: a long box's
            // centre can be far from a face it is standing next to.
            foreach (MiningTargets.Section s in sections)
            {
                if (!s.Alive) continue;
                Vector3 reached = s.Bounds.ClosestPoint(end + Vector3.up);
                // Only the first qualifying section starts the search, and Fronts still judges
                // every section from there.
                if (Utils.DistanceXZ(reached, end) > Reach || Mathf.Abs(reached.y - end.y) > Rise) continue;
                Vector3 axisXZ = Doorway(ZoneSystem.GetZone(deposit.GetPosition()), bounds);
                Vector3 leg3 = EndLeg(scratch, bounds.center);
                record.Stand = Fronts(landing, sections, leg3, end, axisXZ);
                if (record.Stand == null) { record.Blocker = NoFront; Explain(deposit, sections, landing, scratch, leg3, end, axisXZ); }
                break;
            }
            return record;
        }

        private static Stand Front(Vector3 landing, List<MiningTargets.Section> sections, Vector3 direction, Vector3 fallback)
            => Judge(landing, sections, direction, fallback, null);

        /// <summary>
        /// Flattens the direction and returns, over all sections, the Gate stand with the shortest
        /// walk; with a trace it appends one verdict character per section in list order.
        /// </summary>
        private static Stand Judge(Vector3 landing, List<MiningTargets.Section> sections, Vector3 direction, Vector3 fallback, StringBuilder trace)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 1e-3f) return null;
            direction.Normalize();
            Stand best = null;
            foreach (MiningTargets.Section s in sections)
            {
                char verdict = Gate(landing, sections, s, direction, fallback, out Stand stand);
                trace?.Append(verdict);
                if (stand != null && (best == null || stand.Depth < best.Depth)) best = stand;
            }
            return best;
        }

        /// <summary>
        /// Passes a Walk fault through, recording the pile for crossings found before (A) or after
        /// (X) the flight path check.
        /// </summary>
        private static char Faulted(char fault)
        {
            if ((fault == 'A' || fault == 'X') && WalkPile != ZDOID.None && Crossed.Count < 64) Crossed.Add(WalkPile);
            return fault;
        }

        /// <summary>
        /// Tests one section along one direction in two passes. The first probe, at the fallback's
        /// eye height with no floor limit, finds a face and a stand within Reach of the fallback,
        /// and the walk there reveals the real ground height from its last corner. The second
        /// probe, at that ground's eye height, accepts only faces at most 1 unit below it; the
        /// stand is walked again and checked for arrival, a clear line and sight, and each early
        /// exit returns its own character for traces.
        /// </summary>
        private static char Gate(Vector3 landing, List<MiningTargets.Section> sections, MiningTargets.Section section, Vector3 direction, Vector3 fallback, out Stand stand)
        {
            stand = null;
            if (!section.Alive) return '.';
            if (!FaceStand(section, direction, fallback.y + Eye, float.NegativeInfinity, out Vector3 at, out _)) return '1';
            if (Utils.DistanceXZ(at, fallback) > Reach) return 'R';
            var corners = new List<Vector3>();
            if (!Walk(landing, at - Vector3.up, corners)) return Faulted(WalkFault);
            // Example: a fallback at y 10 probes at 11; if the walk ends on ground 10.4 the second
            // probe is at 11.4 and uses faces from 10.45 up.
            float ground = corners[corners.Count - 1].y;
            if (!SurfaceStand(section, direction, ground + Eye, out at)) return '2';
            // Faults on the second walk are lower-cased to tell them from the first.
            if (!Walk(landing, at - Vector3.up, corners)) return char.ToLowerInvariant(Faulted(WalkFault));
            Vector3 reached = corners[corners.Count - 1];
            if (Utils.DistanceXZ(reached, at) > 0.5f) return 'E';
            if (Mathf.Abs(reached.y - ground) > AimStep) return 'F';
            if (!MiningCryptMotion.Clear(reached + Vector3.up, at)) return 'C';
            if (!Sees(at, section, sections)) return 'S';
            stand = new Stand { Point = at - Vector3.up, Direction = direction, Depth = Length(landing, corners) };
            return '+';
        }

        /// <summary>
        /// Writes Explanation at most once a minute per deposit; an exception while building it
        /// becomes a warning, so the Look that called it goes on.
        /// </summary>
        private static void Explain(ZDO deposit, List<MiningTargets.Section> sections, Vector3 landing, List<Vector3> corners, Vector3 leg, Vector3 fallback, Vector3 axis)
        {
            float now = Time.unscaledTime;
            if (explained.TryGetValue(deposit.m_uid, out float last) && now - last < ReportSeconds) return;
            if (explained.Count >= MaxCached) explained.Clear();
            explained[deposit.m_uid] = now;
            try
            {
                Jotunn.Logger.LogInfo(Explanation(deposit, sections, landing, corners, leg, fallback, axis));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Fenvelor crypt: could not explain the pile at {deposit.GetPosition():0.0}: {e.Message}");
            }
        }

        /// <summary>
        /// Builds one long log line: the deposit's pose, the landing, standing indices, the
        /// approach corners, fallback and doorway axis, dungeon rooms within 20 units, spent
        /// sections, then the Judge verdict characters for each candidate direction, and last the
        /// piles that blocked walks.
        /// </summary>
        private static string Explanation(ZDO deposit, List<MiningTargets.Section> sections, Vector3 landing, List<Vector3> corners, Vector3 leg, Vector3 fallback, Vector3 axis)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(deposit.GetPrefab()) : null;
            var text = new StringBuilder("Fenvelor crypt: no front for ");
            text.Append(prefab ? prefab.name : deposit.GetPrefab().ToString())
                .Append(" at ").Append(deposit.GetPosition().ToString("0.00"))
                .Append(" rotation ").Append(deposit.GetRotation().eulerAngles.ToString("0.0"))
                .Append("; landing ").Append(landing.ToString("0.00"))
                .Append("; standing ").Append(string.Join(",", sections.Where(x => x.Alive).Select(x => x.Index.ToString()).ToArray()))
                .Append("; approach ").Append(string.Join(" ", corners.Select(c => c.ToString("0.00")).ToArray()))
                .Append("; fallback ").Append(fallback.ToString("0.00"))
                .Append("; doorway axis ").Append(axis.ToString("0.00"));
            DungeonGenerator dungeon = Dungeon(deposit.GetPosition());
            text.Append("; dungeon ").Append(dungeon ? dungeon.name : "none");
            if (dungeon)
            {
                foreach (Room room in dungeon.GetComponentsInChildren<Room>(true))
                {
                    if (Vector3.Distance(room.transform.position, deposit.GetPosition()) >= 20f) continue;
                    text.Append("; room ").Append(room.name)
                        .Append(" at ").Append(room.transform.position.ToString("0.00"))
                        .Append(" rotation ").Append(room.transform.rotation.eulerAngles.y.ToString("0.0"));
                }
            }
            text.Append("; spent ").Append(string.Join(",", sections.Where(x => !x.Alive && x.Collider && Spent(x.Collider)).Select(x => x.Index.ToString()).ToArray()));
            // Crossed is emptied so the walks met listed below come from this trace alone.
            Crossed.Clear();
            foreach (Vector3 direction in Candidates(leg, axis, Footprint(sections).center - fallback))
            {
                var trace = new StringBuilder();
                Judge(landing, sections, direction, fallback, trace);
                text.Append("; ").Append(direction.ToString("0.00")).Append(' ').Append(trace.ToString());
            }
            foreach (ZDOID met in Crossed)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(met) : null;
                text.Append("; walks met ").Append(Name(met)).Append(" at ").Append(zdo == null ? "?" : zdo.GetPosition().ToString("0.00"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Tries the candidate directions in order and returns the first stand found; later
        /// directions are not tried once one succeeds, even if they would walk shorter.
        /// </summary>
        private static Stand Fronts(Vector3 landing, List<MiningTargets.Section> sections, Vector3 leg, Vector3 fallback, Vector3 axis)
        {
            foreach (Vector3 direction in Candidates(leg, axis, Footprint(sections).center - fallback))
            {
                Stand stand = Front(landing, sections, direction, fallback);
                if (stand != null) return stand;
            }
            return null;
        }

        /// <summary>
        /// Returns the flattened forward of the nearest RoomConnection within 3 units of the
        /// footprint centre, or zero when none is that close. Connections, inactive ones included,
        /// are gathered from the dungeon around the footprint or else from the zone's location, and
        /// cached per zone for 4 seconds.
        /// </summary>
        internal static Vector3 Doorway(Vector2s zone, Bounds footprint)
        {
            float now = Time.unscaledTime;
            if (!doors.TryGetValue(zone, out DoorCache cached) || now - cached.At >= 4f)
            {
                if (doors.Count >= MaxCached) doors.Clear();
                cached = new DoorCache { At = now };
                doors[zone] = cached;
                DungeonGenerator dungeon = Dungeon(footprint.center);
                var location = Location.GetZoneLocation(zone);
                Transform root = dungeon ? dungeon.transform : location ? location.transform : null;
                if (root) foreach (RoomConnection connection in root.GetComponentsInChildren<RoomConnection>(true))
                {
                    cached.Doors.Add(new KeyValuePair<Vector3, Vector3>(connection.transform.position, connection.transform.forward));
                }
            }
            var best = Vector3.zero;
            float distance = DoorReach;
            foreach (var door in cached.Doors)
            {
                float d = Vector3.Distance(door.Key, footprint.center);
                if (d < distance) { distance = d; best = door.Value; }
            }
            best.y = 0f;
            return best;
        }

        /// <summary>
        /// Face probe limited to faces no more than 1 unit below the given height; the stand comes
        /// back at that height.
        /// </summary>
        internal static bool SurfaceStand(MiningTargets.Section section, Vector3 direction, float height, out Vector3 stand)
            => FaceStand(section, direction, height, height - 1f, out stand, out _);

        /// <summary>
        /// Casts rays at the section's own collider from a point outside its bounds, along the
        /// direction, at heights fanning out from the clamped eye height in AimStep steps, below
        /// before above. The first hit is the face, and the stand lies 1.8 units back from it along
        /// the direction, at the requested height rather than the hit's.
        /// </summary>
        private static bool FaceStand(MiningTargets.Section section, Vector3 direction, float height, float floor, out Vector3 stand, out Vector3 face)
        {
            face = stand = Vector3.zero;
            direction.y = 0f;
            if (direction.sqrMagnitude < 1e-3f || !section.Collider) return false;
            direction.Normalize();
            Bounds bounds = section.Bounds;
            // Faces are sought from 0.05 above the higher of the bounds' bottom and the floor
            // limit up to 0.05 below the top; an empty band means no face.
            float low = Mathf.Max(bounds.min.y, floor) + 0.05f;
            float high = bounds.max.y - 0.05f;
            if (high < low) return false;
            float eye = Mathf.Clamp(height, low, high);
            float half = bounds.extents.magnitude;
            float reachBack = half + EndReach + Probe;
            // Example: bounds from 0 to 3 and height 1.5 give levels 1.5, 1.25, 1.75, 1.0, 2.0 and
            // so on; a level outside the band by less than one step is clamped onto its edge.
            for (float offset = 0f; eye - offset > low - AimStep || eye + offset < high + AimStep; offset += AimStep)
            {
                for (int sign = offset > 0f ? -1 : 1; sign <= 1; sign += 2)
                {
                    float level = eye + sign * offset;
                    if (level <= low - AimStep || level >= high + AimStep) continue;
                    float at = Mathf.Clamp(level, low, high);
                    Vector3 origin = FrontPoint(bounds, direction, at);
                    var ray = new Ray(origin, direction);
                    // The ray reaches twice the half-diagonal plus margins, enough to cross the
                    // whole box from its start point.
                    if (!section.Collider.Raycast(ray, out RaycastHit hit, reachBack * 2f)) continue;
                    face = hit.point;
                    stand = face - direction * 1.8f;
                    stand.y = height;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Places a point behind the box centre, against the direction, at the box's extent along
        /// that direction plus EndReach and Probe, at the given height. Example: direction +x and x
        /// extent 2 give a point 3.8 units on the -x side of the centre.
        /// </summary>
        internal static Vector3 FrontPoint(Bounds footprint, Vector3 direction, float floor)
        {
            direction.y = 0f;
            direction = direction.sqrMagnitude > 1e-3f ? direction.normalized : Vector3.forward;
            float reach = Mathf.Abs(direction.x) * footprint.extents.x + Mathf.Abs(direction.z) * footprint.extents.z;
            var origin = footprint.center - direction * (reach + EndReach + Probe);
            origin.y = floor;
            return origin;
        }

        /// <summary>
        /// Steps back a distance from a point that lies the given length into leg i, crossing
        /// earlier legs as needed, and returns corners[0] when the path before it is shorter.
        /// Example: 0.5 into leg 2 with back 1.5 and a previous leg 4 long gives the point 3 units
        /// along that previous leg.
        /// </summary>
        internal static Vector3 Retreat(List<Vector3> corners, int i, float along, float back)
        {
            while (along < back)
            {
                back -= along;
                i--;
                if (i < 1) return corners[0];
                along = Vector3.Distance(corners[i - 1], corners[i]);
            }
            Vector3 start = corners[i - 1];
            Vector3 leg = corners[i] - start;
            float length = leg.magnitude;
            return length > 0.001f ? start + leg / length * (along - back) : start;
        }

        /// <summary>
        /// Union of the standing sections' bounds; a default zero-size box when none stand, which
        /// Approach treats as nothing to do.
        /// </summary>
        internal static Bounds Footprint(List<MiningTargets.Section> sections)
        {
            bool any = false;
            Bounds footprint = default;
            foreach (MiningTargets.Section s in sections)
            {
                if (!s.Alive) continue;
                if (!any) { footprint = s.Bounds; any = true; }
                else footprint.Encapsulate(s.Bounds);
            }
            return footprint;
        }

        /// <summary>
        /// A section is seen when any of nine aims (eye height inside it, centre, halfway up, top,
        /// four horizontal offsets) gives a ray that hits this section's collider within Reach, the
        /// motion helper sees to just before the hit, and no other standing section lies in front.
        /// An aim within 0.05 of the eye counts as seen.
        /// </summary>
        internal static bool Sees(Vector3 eye, MiningTargets.Section section, List<MiningTargets.Section> sections)
        {
            Bounds bounds = section.Bounds;
            Vector3 level = bounds.center;
            level.y = Mathf.Clamp(eye.y, bounds.min.y + 0.05f, bounds.max.y - 0.05f);
            var first = new[] { level, bounds.center, bounds.center + Vector3.up * (bounds.extents.y * 0.5f) };
            foreach (Vector3 aim in first.Concat(Aims(bounds, eye.y).Skip(1)))
            {
                Vector3 to = aim - eye;
                float distance = to.magnitude;
                if (distance < 0.05f) return true;
                var ray = new Ray(eye, to / distance);
                if (!section.Collider || !section.Collider.Raycast(ray, out RaycastHit hit, distance + 0.5f)) continue;
                if (hit.distance > Reach) continue;
                if (MiningCryptMotion.Sees(eye, ray.GetPoint(Mathf.Max(0f, hit.distance - 0.01f)), PileOf(section.Collider))
                    && !Hidden(ray, hit.distance, section, sections))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when another standing section's collider is hit by the same ray before the given
        /// distance.
        /// </summary>
        private static bool Hidden(Ray ray, float reach, MiningTargets.Section section, List<MiningTargets.Section> sections)
        {
            foreach (MiningTargets.Section other in sections)
            {
                if (ReferenceEquals(other, section) || !other.Alive || !other.Collider) continue;
                if (other.Collider.Raycast(ray, out _, reach)) return true;
            }
            return false;
        }

        /// <summary>
        /// Height of the nearest stone below, accepted only if that surface faces upward.
        /// </summary>
        private static bool Floor(Vector3 from, float depth, out float floor)
        {
            floor = 0f;
            if (!Nearest(from, Vector3.down, depth, out RaycastHit hit) || hit.normal.y <= 0f) return false;
            floor = hit.point.y;
            return true;
        }

        /// <summary>
        /// A point is open air when no stone lies within 0.24 of it, the nearest stone above is not
        /// an upward-facing surface met from below, and an upward-facing floor lies beneath; both
        /// rays reach 30 units, the value of ViewRetrySeconds.
        /// </summary>
        private static bool Air(Vector3 point)
        {
            if (InStone(point)) return false;
            if (Nearest(point, Vector3.up, ViewRetrySeconds, out RaycastHit above) && above.normal.y > 0f) return false;
            return Nearest(point, Vector3.down, ViewRetrySeconds, out RaycastHit floor) && floor.normal.y > 0f;
        }

        /// <summary>
        /// Nearest stone hit along a ray, with backface hits switched on for the call and the old
        /// setting restored even on an exception; the hits are scanned because the non-allocating
        /// results are unordered, and hits beyond 32 are dropped.
        /// </summary>
        private static bool Nearest(Vector3 from, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                int count = Physics.RaycastNonAlloc(from, direction, rays, distance, SolidMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && i < rays.Length; i++)
                {
                    if (!Stone(rays[i].collider)) continue;
                    if (!any || rays[i].distance < nearest.distance) { nearest = rays[i]; any = true; }
                }
            }
            finally { Physics.queriesHitBackfaces = back; }
            return any;
        }

        /// <summary>
        /// Counts a collider as solid unless it belongs to a live eligible pile, or its network
        /// view is invalid while its prefab name's hash is eligible.
        /// </summary>
        internal static bool Stone(Collider collider)
        {
            if (!collider || PileOf(collider) != ZDOID.None) return false;
            ZNetView placed = collider.GetComponentInParent<ZNetView>();
            var eligible = MiningTargets.Eligible();
            return !placed || placed.IsValid() || eligible == null
                || !eligible.ContainsKey(Utils.GetPrefabName(placed.gameObject).GetStableHashCode());
        }

        /// <summary>
        /// Any stone collider within a 0.24 radius means the point is embedded.
        /// </summary>
        private static bool InStone(Vector3 point)
        {
            int count = Physics.OverlapSphereNonAlloc(point, 0.24f, overlaps, SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < overlaps.Length; i++)
            {
                if (Stone(overlaps[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Straight line test that fails on any stone collider; piles never block it, since Stone
        /// excludes them.
        /// </summary>
        private static bool Open(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(from, delta / distance, rays, distance, SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < rays.Length; i++)
            {
                if (Stone(rays[i].collider)) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the pile whose network object sits within 0.1 units of the given point, looking
        /// 1.5 units around it with triggers included.
        /// </summary>
        internal static ZDOID Successor(Vector3 at)
        {
            int count = Physics.OverlapSphereNonAlloc(at, 1.5f, around, SolidMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count && i < around.Length; i++)
            {
                ZDOID pile = PileOf(around[i]);
                if (pile == ZDOID.None) continue;
                if ((around[i].GetComponentInParent<ZNetView>().transform.position - at).sqrMagnitude < 0.01f) return pile;
            }
            return ZDOID.None;
        }

        internal static bool IsPile(Collider collider) => PileOf(collider) != ZDOID.None;

        /// <summary>
        /// Deposit id owning a collider, or None unless its nearest parent network view is valid
        /// and its prefab is eligible.
        /// </summary>
        internal static ZDOID PileOf(Collider collider)
        {
            ZNetView own = collider ? collider.GetComponentInParent<ZNetView>() : null;
            var eligible = MiningTargets.Eligible();
            if (!own || !own.IsValid() || eligible == null || !eligible.ContainsKey(own.GetZDO().GetPrefab())) return ZDOID.None;
            return own.GetZDO().m_uid;
        }

        /// <summary>
        /// Prefab name of a pile for log text, or "a pile" when the object or prefab is unknown.
        /// </summary>
        private static string Name(ZDOID pile)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(pile);
            GameObject prefab = zdo != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab ? prefab.name : "a pile";
        }

        /// <summary>
        /// A collider is spent when its deposit is a MineRock5 kind and no point around it sees an
        /// exposed part; the answer is cached per collider until the cache reaches 4096 entries.
        /// </summary>
        internal static bool Spent(Collider cell)
        {
            if (!cell) return false;
            if (spent.TryGetValue(cell, out bool answer)) return answer;
            if (spent.Count >= 4096) spent.Clear();
            bool deep = Broken(cell) && !Exposed(cell);
            spent[cell] = deep;
            return deep;
        }

        private static bool Broken(Collider cell)
        {
            ZNetView own = cell.GetComponentInParent<ZNetView>();
            var eligible = MiningTargets.Eligible();
            return own && own.IsValid() && eligible != null
                && eligible.TryGetValue(own.GetZDO().GetPrefab(), out var state) && state == MiningState.Kind.MineRock5;
        }

        /// <summary>
        /// Searches rings and bearings around the cell, at three eye heights above each floor
        /// found, for an air point whose ray to one of the seven aims hits the cell within Reach
        /// and above the floor margin, with no stone between.
        /// </summary>
        private static bool Exposed(Collider cell)
        {
            Bounds bounds = cell.bounds;
            float across = Mathf.Max(bounds.extents.x, bounds.extents.z);
            foreach (float ring in EyeRings)
            {
                for (float bearing = 0f; bearing < 360f; bearing += EyeStep)
                {
                    Vector3 outward = bounds.center + Turn(Vector3.forward, bearing) * (across + ring);
                    if (!Floor(new Vector3(outward.x, bounds.max.y + 0.5f, outward.z), bounds.size.y + 3f, out float ground)
                        && !Floor(new Vector3(outward.x, bounds.center.y, outward.z), bounds.size.y + 3f, out ground)) continue;
                    foreach (float lift in EyeLifts)
                    {
                        Vector3 from = new Vector3(outward.x, ground + lift, outward.z);
                        if (!Air(from)) continue;
                        foreach (Vector3 toward in Aims(bounds, from.y))
                        {
                            Vector3 delta = toward - from;
                            float distance = delta.magnitude;
                            if (distance < 0.01f) continue;
                            var ray = new Ray(from, delta / distance);
                            if (!cell.Raycast(ray, out RaycastHit hit, distance + 1f)) continue;
                            if (hit.distance > Reach || hit.point.y < ground + FloorMargin) continue;
                            if (Open(from, hit.point - ray.direction * 0.02f)) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Seven points: centre, just under the top, the eye height clamped into the box, and four
        /// horizontal offsets at 60% of the extents.
        /// </summary>
        private static IEnumerable<Vector3> Aims(Bounds bounds, float eye)
        {
            Vector3 center = bounds.center;
            Vector3 spread = bounds.extents * 0.6f;
            yield return center;
            yield return new Vector3(center.x, bounds.max.y - 0.05f, center.z);
            yield return new Vector3(center.x, Mathf.Clamp(eye, bounds.min.y, bounds.max.y), center.z);
            yield return center + new Vector3(spread.x, 0f, spread.z);
            yield return center + new Vector3(-spread.x, 0f, spread.z);
            yield return center + new Vector3(spread.x, 0f, -spread.z);
            yield return center + new Vector3(-spread.x, 0f, -spread.z);
        }

        /// <summary>
        /// Sweeps a capsule from knee to head height along the leg and returns the nearest pile
        /// collider it touches, skipping the excepted pile, spent colliders and Stuck piles; along
        /// is that hit's distance into the leg. Legs shorter than 0.01 never block.
        /// </summary>
        private static bool Across(Vector3 a, Vector3 b, ZDOID except, out ZDOID pile, out float along)
        {
            pile = ZDOID.None;
            along = float.MaxValue;
            Vector3 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.01f) return false;

            Vector3 direction = delta / length;
            Vector3 feet = a + Vector3.up * Knee;
            Vector3 head = a + Vector3.up * Head;
            int count = Physics.CapsuleCastNonAlloc(feet, head, Probe, direction, hits, length, SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                ZDOID turned = PileOf(hits[i].collider);
                if (turned == ZDOID.None || turned == except || hits[i].distance >= along || Spent(hits[i].collider)) continue;
                if (Stuck(turned)) continue;
                along = hits[i].distance;
                pile = turned;
            }
            return pile != ZDOID.None;
        }

        /// <summary>
        /// A pile does not block walks when it is a MineRock5 deposit whose own look found a path
        /// but no stand, unless it is the deposit being judged.
        /// </summary>
        internal static bool Stuck(ZDOID pile)
            => pile != judging && piles.TryGetValue(pile, out PileCache cached) && cached.Broken && cached.Pile.Ready && cached.Pile.Stand == null;

        /// <summary>
        /// Checks the four navmesh tiles at 2 unit diagonal offsets from the point; each not built
        /// within the last 2 seconds gets its poke time set to now and its build time pushed back
        /// to -1000.
        /// </summary>
        internal static void Refresh(Vector3 point)
        {
            Pathfinding paths = Pathfinding.instance;
            if (!paths) return;

            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    Pathfinding.NavMeshTile tile = paths.GetNavTile(point + new Vector3(x * 2f, 0f, z * 2f), MiningCryptNavigation.Agent(Pathfinding.instance));
                    if (Time.time - tile.m_buildTime < RefreshSeconds) continue;
                    tile.m_pokeTime = Time.time;
                    tile.m_buildTime = -1000f;
                }
            }
        }

        /// <summary>
        /// Pathfinds between two points and accepts the path only when it ends within 1.5
        /// horizontally and 3 vertically of the target, crosses no pile, passes
        /// MiningCryptMotion.FlightPath, and still crosses no pile afterwards. Failure empties
        /// corners and sets WalkFault to P, D, A, L or X, with A and X also setting WalkPile; on
        /// success the last corner is where the walk really ends.
        /// </summary>
        internal static bool Walk(Vector3 from, Vector3 to, List<Vector3> corners, bool smooth = false, ZDOID except = default)
        {
            corners.Clear();
            WalkFault = ' ';
            WalkPile = ZDOID.None;
            if (!Pathfinding.instance || !Pathfinding.instance.GetPath(from, to, corners, MiningCryptNavigation.Agent(Pathfinding.instance), true, smooth, false) || corners.Count == 0)
            { corners.Clear(); WalkFault = 'P'; return false; }
            Vector3 end = corners[corners.Count - 1];
            if (Utils.DistanceXZ(end, to) > EndReach || Mathf.Abs(end.y - to.y) > Rise)
            { corners.Clear(); WalkFault = 'D'; return false; }

            for (int i = 1; i < corners.Count; i++)
            {
                if (Across(corners[i - 1], corners[i], except, out ZDOID pile, out float blocked))
                { corners.Clear(); WalkFault = 'A'; WalkPile = pile; return false; }
            }

            if (!MiningCryptMotion.FlightPath(corners))
            { corners.Clear(); WalkFault = 'L'; return false; }

            for (int i = 1; i < corners.Count; i++)
            {
                if (Across(corners[i - 1], corners[i], except, out ZDOID pile, out float blocked))
                { corners.Clear(); WalkFault = 'X'; WalkPile = pile; return false; }
            }
            return true;
        }

        /// <summary>
        /// Tries a direct walk, then a walk back to the landing followed by one from the landing to
        /// the target, joined into corners.
        /// </summary>
        internal static bool Route(Vector3 from, Vector3 to, Vector3 landing, List<Vector3> corners, ZDOID except = default)
        {
            if (Walk(from, to, corners, false, except)) return true;
            if (Walk(from, landing, corners, false, except))
            {
                var more = new List<Vector3>();
                if (Walk(landing, to, more, false, except))
                { corners.AddRange(more); return true; }
            }
            corners.Clear();
            return false;
        }

        /// <summary>
        /// Polyline length from the start point through every corner; an empty list gives 0.
        /// </summary>
        internal static float Length(Vector3 from, List<Vector3> corners)
        {
            float length = 0f;
            foreach (Vector3 corner in corners)
            {
                length += Vector3.Distance(from, corner);
                from = corner;
            }
            return length;
        }

        /// <summary>
        /// Yields probe directions in order: the doorway axis turned to point from the fallback
        /// toward the footprint, the path leg, then ±15 to ±90 degree turns around the last of
        /// those that exists, up to 14 in all, and nothing when both are zero.
        /// </summary>
        internal static IEnumerable<Vector3> Candidates(Vector3 leg, Vector3 axis, Vector3 toward)
        {
            leg.y = axis.y = toward.y = 0f;
            Vector3 about = Vector3.zero;
            if (axis.sqrMagnitude > 1e-3f)
            {
                // A doorway opens along its own line in either direction.
                about = Vector3.Dot(axis, toward) < 0f ? -axis.normalized : axis.normalized;
                yield return about;
            }
            if (leg.sqrMagnitude >= 1e-3f) { about = leg.normalized; yield return about; }
            if (about == Vector3.zero) yield break;
            // Example: with leg +z the sweep yields 15 and -15 degrees first and ends at +x and
            // -x.
            for (float degrees = SweepStep; degrees <= SweepLimit; degrees += SweepStep)
            {
                yield return Turn(about, degrees);
                yield return Turn(about, -degrees);
            }
        }

        /// <summary>About the vertical, so a rotated answer keeps every face's own height.</summary>
        private static Vector3 Turn(Vector3 v, float degrees)
        {
            // Positive degrees turn +z toward +x, so 90 degrees maps (0,0,1) to (1,0,0); the y
            // component is dropped.
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector3(v.x * c + v.z * s, 0f, v.z * c - v.x * s);
        }

        /// <summary>
        /// Returns the first DungeonGenerator found above any solid collider within 8 units; it
        /// shares the around buffer with Successor.
        /// </summary>
        internal static DungeonGenerator Dungeon(Vector3 point)
        {
            int count = Physics.OverlapSphereNonAlloc(point, DungeonReach, around, SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < around.Length; i++)
            {
                DungeonGenerator found = around[i] ? around[i].GetComponentInParent<DungeonGenerator>() : null;
                if (found) return found;
            }
            return null;
        }

        /// <summary>
        /// Direction to probe from a path end: toward the footprint centre when the end is at least
        /// 0.1 units from it horizontally or the path has a single corner, otherwise the last leg's
        /// direction; zero for an empty path or a lone corner on the centre.
        /// </summary>
        internal static Vector3 EndLeg(List<Vector3> corners, Vector3 center)
        {
            if (corners.Count == 0) return Vector3.zero;
            Vector3 reached = corners[corners.Count - 1];
            Vector3 toward = center - reached;
            Vector2 horizontal = new(toward.x, toward.z);
            if (horizontal.sqrMagnitude >= 0.01f || corners.Count < 2)
            {
                horizontal = new Vector2(toward.x, toward.z);
                return horizontal.sqrMagnitude < 0.01f ? Vector3.zero : toward;
            }
            return reached - corners[corners.Count - 2];
        }
    }
}
