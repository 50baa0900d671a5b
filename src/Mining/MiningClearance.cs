/*
 * Work and Home answers are cached in static dictionaries keyed on positions rounded to a 0.1 m
 * grid (a coordinate of 1.234 becomes 12) and expire after a fixed span of unscaled time. Clear is
 * the shared test: a point fails when ground rises above its feet, when solid colliders lie within
 * Body plus Roam, or when it sits inside geometry. Work walks precomputed offsets nearest-first
 * and keeps the first clear one, while Home fills worker slots in ascending order so later slots
 * keep their spacing from earlier ones. Caches are emptied entirely when they reach their size
 * cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Mining
{
    // Local display positions for miners: a work spot with room around the
    // mine point, and spaced idle homes around a shared anchor. Never alters
    // the real point. When no playable world is present every answer is the
    // natural one.
    internal static class MiningClearance
    {
        /// <summary>
        /// A point counts as buried when the ground rises above it minus this radius, and the
        /// overlap sphere in Clear starts at this radius.
        /// </summary>
        internal const float Body = 0.45f;

        /// <summary>
        /// Side margin checked around home spots, and also the weight per metre of height when
        /// ordering work offsets.
        /// </summary>
        internal const float Roam = 0.6f;

        /// <summary>
        /// Length of both raycasts in Inside.
        /// </summary>
        internal const float Above = 40f;

        /// <summary>
        /// 0.36 = 0.6²: a worker within 0.6 m of its point counts as placed.
        /// </summary>
        internal const float PlaceSqr = 0.36f;

        internal const float HomeSpacing = 1.2f;

        internal const float WorkSeconds = 2f;
        internal const float HomeSeconds = 10f;

        internal const float PlaceSeconds = 8f;

        // Per-slot candidate budget.
        internal const int MaxHomeChecks = 80;

        // Bounded caches: a full clear at the cap only costs re-queries.
        internal const int MaxCache = 256;

        /// <summary>
        /// Layer mask computed on first use; zero means it has not been computed yet.
        /// </summary>
        private static int mask;
        private static int Mask
        {
            get { return mask != 0 ? mask :
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"); }
        }

        internal static bool World { get { return (UnityEngine.Object)ZoneSystem.instance; } }

        /// <summary>
        /// Without a ZoneSystem every point is clear. With roam, the ground test also runs at four
        /// points roam metres away along ±x and ±z, each against the original height, and the
        /// sphere radius grows by roam.
        /// </summary>
        internal static bool Clear(Vector3 point, float roam = 0f)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones) return true;
            if (Covered(zones, point, point.y)) return false;
            if (roam > 0f)
                foreach (Vector3 step in new[]
                    { new Vector3(roam, 0f, 0f), new Vector3(-roam, 0f, 0f), new Vector3(0f, 0f, roam),
                      new Vector3(0f, 0f, -roam) })
                    if (Covered(zones, point + step, point.y)) return false;
            if (Physics.CheckSphere(point, Body + roam, Mask,
                QueryTriggerInteraction.Ignore)) return false;
            return !Inside(point);
        }

        /// <summary>
        /// Reports not covered when no ground height is available at that spot.
        /// </summary>
        private static bool Covered(ZoneSystem zones, Vector3 at, float y)
        {
            float ground;
            return zones.GetGroundHeight(at, out ground) && ground > y - Body;
        }

        private static readonly RaycastHit[] above = new RaycastHit[32];

        /// <summary>
        /// A downward cast from Above metres up finds the first surface over the point; with none,
        /// the point is open. If an upward cast from the point reaches that same collider, the
        /// point lies beneath it as under a ceiling; if not, the point is taken to be within it,
        /// since a Unity ray does not report a collider it starts inside. Hits beyond the buffer's
        /// 32 are not seen.
        /// </summary>
        private static bool Inside(Vector3 point)
        {
            RaycastHit first;
            if (!Physics.Raycast(point + Vector3.up * Above, Vector3.down, out first, Above,
                Mask, QueryTriggerInteraction.Ignore)) return false;
            int hits = Physics.RaycastNonAlloc(point, Vector3.up, above, Above,
                Mask, QueryTriggerInteraction.Ignore);
            bool overhead = false;
            for (int i = 0; i < hits; i++)
            {
                if (above[i].collider == first.collider) overhead = true;
                // Resets each used slot so the shared buffer holds no collider references between
                // calls.
                above[i] = default(RaycastHit);
            }
            return !overhead;
        }

        internal static readonly Vector3[] WorkOffsets = Offsets();

        private sealed class Homes
        {
            internal float Until;
            internal readonly Dictionary<int, Vector3> Slots = new Dictionary<int, Vector3>();
        }

        private struct Kept
        {
            internal Vector3 Point;
            internal float Until;
        }

        private static readonly Dictionary<Vector3Int, Kept> work = new Dictionary<Vector3Int, Kept>();

        /// <summary>
        /// 7 straight-up offsets plus 3 distances × 8 directions at 45° × 4 heights give 103
        /// offsets, ordered by horizontal distance plus 0.6 per metre of height. Example: 1.5 m up
        /// ranks 0.9, ahead of 1 m sideways at 1.0, and 2 m up ranks 1.2. The zero offset ranks
        /// first, so the hover point itself is tried first.
        /// </summary>
        private static Vector3[] Offsets()
        {
            List<Vector3> offsets = new List<Vector3>();
            foreach (float up in new[] { 0f, 0.5f, 1f, 1.5f, 2f, 3f, 4f })
                offsets.Add(Vector3.up * up);
            foreach (float distance in new[] { 1f, 2f, 3f })
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    foreach (float up in new[] { 0f, 1f, 2f, 3f })
                        offsets.Add(new Vector3(Mathf.Cos(angle) * distance, up, Mathf.Sin(angle) * distance));
                }
            return offsets.OrderBy(o => new Vector2(o.x, o.z).magnitude + o.y * Roam).ToArray();
        }

        /// <summary>
        /// Returns the first clear point among the offsets, or the hover point when none is clear,
        /// and keeps it for WorkSeconds so repeated calls skip the physics queries.
        /// </summary>
        internal static Vector3 Work(Vector3 hover)
        {
            if (!World) return hover;
            Vector3Int key = Vector3Int.RoundToInt(hover * 10f);
            float now = Time.unscaledTime;
            Kept kept;
            if (work.TryGetValue(key, out kept) && now < kept.Until) return kept.Point;
            if (work.Count >= MaxCache) work.Clear();
            Vector3 spot = hover;
            foreach (Vector3 offset in WorkOffsets)
                if (Clear(hover + offset))
                {
                    spot = hover + offset;
                    break;
                }
            work[key] = new Kept { Point = spot, Until = now + WorkSeconds };
            return spot;
        }

        private static readonly Dictionary<Vector3Int, Homes> homes = new Dictionary<Vector3Int, Homes>();

        internal static readonly Vector3[] HomeOffsets = Ring();

        /// <summary>
        /// 5 ring distances × 18 directions at 20° × 4 heights give 360 candidates, each 1.6 m plus
        /// its step above the anchor.
        /// </summary>
        private static Vector3[] Ring()
        {
            List<Vector3> offsets = new List<Vector3>();
            foreach (float ringDistance in new[] { 3f, 4.5f, 6.3f, 7.5f, 9f })
                for (int i = 0; i < 18; i++)
                {
                    float angle = i * Mathf.PI / 9f;
                    foreach (float up in new[] { 0f, 1f, 2f, 3.4f })
                        offsets.Add(new Vector3(Mathf.Cos(angle) * ringDistance,
                            1.6f + up, Mathf.Sin(angle) * ringDistance));
                }
            return offsets.ToArray();
        }

        private static readonly Dictionary<System.Guid, Wait> placing = new Dictionary<System.Guid, Wait>();

        // Idle pose for a worker slot around a shared anchor, cached per
        // anchor for HomeSeconds; lower slots are placed first.
        internal static Vector3 Home(Vector3 anchor, int slot, Vector3 natural)
        {
            // Slots outside 0 to 19 keep their natural spot. An expired anchor entry is replaced
            // by an empty one, which drops all of its slots.
            if (!World || slot < 0 || slot >= 20) return natural;
            Vector3Int key = Vector3Int.RoundToInt(anchor * 10f);
            float now = Time.unscaledTime;
            Homes set;
            if (!homes.TryGetValue(key, out set) || now >= set.Until)
            {
                if (homes.Count >= 64) homes.Clear();
                homes[key] = set = new Homes { Until = now + HomeSeconds };
            }
            Vector3 kept;
            if (set.Slots.TryGetValue(slot, out kept)) return kept;
            // Missing lower slots are placed first from their own natural spots, so this slot's
            // spacing does not depend on the order in which slots are asked for.
            for (int lower = 0; lower < slot; lower++)
                if (!set.Slots.ContainsKey(lower))
                    Place(anchor, lower, MiningSpirit.HomeSpot(anchor, lower), set);
            return Place(anchor, slot, natural, set);
        }

        /// <summary>
        /// The natural spot wins when it is spaced and clear; otherwise ring candidates are tried
        /// closest first by Rank. Crowded candidates are skipped without using the budget, and
        /// after MaxHomeChecks clearance tests the search stops and the natural spot is kept even
        /// if it is crowded.
        /// </summary>
        private static Vector3 Place(Vector3 anchor, int slot, Vector3 natural, Homes set)
        {
            Vector3 spot = natural;
            if (!Spaced(natural, set, slot) || !Clear(natural, Roam))
            {
                int checks = 0;
                foreach (Vector3 offset in HomeOffsets.OrderBy(o => Rank(anchor + o, natural)))
                {
                    Vector3 candidate = anchor + offset;
                    if (!Spaced(candidate, set, slot)) continue;
                    if (++checks > MaxHomeChecks) break;
                    if (Clear(candidate, Roam))
                    {
                        spot = candidate;
                        break;
                    }
                }
            }
            set.Slots[slot] = spot;
            return spot;
        }

        /// <summary>
        /// Horizontal distance plus 0.7 per metre above the natural spot, with no cost for lower
        /// spots. Example: 2 m sideways and 1 m up ranks 2.7.
        /// </summary>
        internal static float Rank(Vector3 spot, Vector3 natural)
        {
            return new Vector2(spot.x - natural.x, spot.z - natural.z).magnitude
                   + Mathf.Max(0f, spot.y - natural.y) * 0.7f;
        }

        // At least HomeSpacing from every other slot of the same anchor.
        private static bool Spaced(Vector3 spot, Homes set, int slot)
        {
            // 1.44 = HomeSpacing²; the slot's own earlier entry is ignored.
            return set.Slots.All(p => p.Key == slot || (p.Value - spot).sqrMagnitude >= 1.44f);
        }

        // True once the worker stands at its point, or after it has waited
        // PlaceSeconds for the same point.
        internal static bool InPlace(System.Guid worker, Vector3 position, Vector3 point)
        {
            // Reaching the point, or having no world, ends any wait for this worker.
            if ((position - point).sqrMagnitude <= PlaceSqr || !World)
            {
                placing.Remove(worker);
                return true;
            }
            float now = Time.unscaledTime;
            Wait wait;
            // A new wait starts when none exists or the point has moved more than 1 m, so small
            // drifts of the target keep the running timer.
            if (!placing.TryGetValue(worker, out wait) || (wait.Point - point).sqrMagnitude > 1f)
            {
                if (placing.Count >= MaxCache) placing.Clear();
                placing[worker] = wait = new Wait { Point = point, Since = now };
            }
            return now - wait.Since >= PlaceSeconds;
        }

        private struct Wait
        {
            internal Vector3 Point;
            internal float Since;
        }
    }
}
