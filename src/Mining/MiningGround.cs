/*
 * Chooses world zones around anchors that still need generating. Reach treats a zone as a square
 * extending 32 units either side of its center and measures the gap from the anchor to that
 * square. Covering lists zones within a radius, nearest first. Unbuilt counts the ones the
 * callback reports as not generated, and Pick chooses the single nearest ungenerated zone across
 * all anchors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Mining {
    internal static class MiningGround {
        internal const float BuildSeconds = 1f;
        internal const float RetrySeconds = 0.1f;

        internal static float Reach(Vector3 anchor, Vector2s zone) {
            Vector3 center = ZoneSystem.GetZonePos(zone);
            // An anchor 50 units east of a zone's center gives dx = 18; one within 32 units gives
            // 0.
            float dx = Mathf.Max(Mathf.Abs(center.x - anchor.x) - 32f, 0f);
            float dz = Mathf.Max(Mathf.Abs(center.z - anchor.z) - 32f, 0f);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static List<Vector2s> Covering(Vector3 anchor, float radius) {
            List<Vector2s> zones = new List<Vector2s>();
            // Radii that are not finite, not positive or above 1000 give an empty list, which caps
            // how many zones are scanned.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f || radius > 1000f) { return zones; }
            Vector2s min = ZoneSystem.GetZone(anchor - new Vector3(radius, 0f, radius));
            Vector2s max = ZoneSystem.GetZone(anchor + new Vector3(radius, 0f, radius));
            for (int y = min.y; y <= max.y; y++) {
                for (int x = min.x; x <= max.x; x++) {
                    Vector2s zone = new Vector2s(x, y);
                    if (Reach(anchor, zone) <= radius) { zones.Add(zone); }
                }
            }
            zones.Sort((a, b) => Reach(anchor, a).CompareTo(Reach(anchor, b)));
            return zones;
        }

        internal static int Unbuilt(Vector3 anchor, float radius, Func<Vector2s, bool> generated) {
            int count = 0;
            foreach (Vector2s zone in Covering(anchor, radius)) {
                if (!generated(zone)) { count++; }
            }
            return count;
        }

        internal static int Pick(IList<Vector3> anchors, IList<float> radii, Func<Vector2s, bool> generated, out Vector2s zone) {
            int best = -1;
            float bestReach = float.MaxValue;
            zone = default(Vector2s);
            for (int i = 0; i < anchors.Count && i < radii.Count; i++) {
                // Because Covering is sorted by Reach, the first ungenerated zone is that anchor's
                // nearest, so the loop breaks after it. Ties keep the earlier anchor, and -1 with
                // a default zone means nothing is left to generate.
                foreach (Vector2s candidate in Covering(anchors[i], radii[i])) {
                    if (generated(candidate)) { continue; }
                    float reach = Reach(anchors[i], candidate);
                    if (reach < bestReach) {
                        best = i;
                        bestReach = reach;
                        zone = candidate;
                    }
                    break;
                }
            }
            return best;
        }
    }
}
