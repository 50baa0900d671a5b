/*
 * Stateless placement rules for away work, which runs while no player is nearby. Classify turns
 * caller-supplied object traits into a group. Inside tests whether a point lies in a flat circle,
 * and Serves checks readiness before reusing Inside with the building margin. Covering lists the
 * zones under a circle's bounding square. Away probes a player-area predicate around a circle, and
 * Describe turns the same facts into a status line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Away
{
    // Pure object policy. Callers supply ZDO facts to Classify.
    internal static class AwayRules
    {
        /// <summary>
        /// Never marks objects that away work leaves alone; the other three values are the groups
        /// Classify can return for included objects.
        /// </summary>
        internal enum Group
        {
            Never = -1,
            Building = 0,
            Plant = 1,
            Living = 2
        }

        internal struct Traits
        {
            internal bool Other;
            internal bool Spawner;
            internal bool Location;
            internal bool Terrain;
            internal bool Transient;
            internal bool Vehicle;
            internal bool Creature;
            internal bool Building;
            internal bool Livestock;
            internal bool Worker;
        }

        /// <summary>
        /// Precedence matters. Other excludes everything, then Worker or Livestock yields Living
        /// even when Creature or Building is also set. For example, Creature plus Livestock gives
        /// Living, Creature alone gives Never, and no flags at all gives Plant.
        /// </summary>
        internal static Group Classify(Traits t)
        {
            if (t.Other)
            {
                return Group.Never;
            }
            if (t.Worker || t.Livestock)
            {
                return Group.Living;
            }
            if (t.Spawner || t.Location || t.Terrain || t.Transient
                || t.Vehicle || t.Creature)
            {
                return Group.Never;
            }
            return t.Building ? Group.Building : Group.Plant;
        }

        /// <summary>
        /// Extra reach added only for the Building group, so buildings slightly outside the radius
        /// still count.
        /// </summary>
        internal const float BuildingMargin = 10f;

        /// <summary>
        /// Compares only x and z, so height never matters, and squares both sides to avoid a root.
        /// A NaN or negative radius gives false. For example, a building with radius 20 has a reach
        /// of 30, so a point at dx 18, dz 24 gives 324 + 576 = 900 ≤ 900 and is inside.
        /// </summary>
        internal static bool Inside(Vector3 center, float radius, Group group, Vector3 point)
        {
            if (group == Group.Never || float.IsNaN(radius) || radius < 0f)
            {
                return false;
            }
            float reach = radius + (group == Group.Building ? BuildingMargin : 0f);
            float dx = point.x - center.x;
            float dz = point.z - center.z;
            return dx * dx + dz * dz <= reach * reach;
        }

        /// <summary>
        /// A total of zero gives false even when present is also zero. The point is always tested
        /// with the building margin.
        /// </summary>
        internal static bool Serves(Vector3 center, float radius, bool active, bool ready,
            int present, int total, Vector3 point)
        {
            return active && ready && total > 0 && present >= total
                && Inside(center, radius, Group.Building, point);
        }

        // Every zone touched by the square around the circle, both bounds included.
        internal static List<Vector2s> Covering(Vector3 center, float reach)
        {
            // The loop runs x outer and z inner, and Vector2s.y carries the z index. A reach
            // spanning two zones on each axis yields four entries.
            var zones = new List<Vector2s>();
            Vector2s min = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
            Vector2s max = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
            for (int x = min.x; x <= max.x; x++)
            {
                for (int z = min.y; z <= max.y; z++)
                {
                    zones.Add(new Vector2s(x, z));
                }
            }
            return zones;
        }

        /// <summary>
        /// A null predicate means not away. If the centre is outside the player area, the circle is
        /// away. Otherwise eight rim points are sampled at 45° steps, and any one outside also
        /// means away. Ground between the samples is not tested.
        /// </summary>
        internal static bool Away(Vector3 center, float radius, Func<Vector3, bool> playerArea)
        {
            if (playerArea == null) return false;
            if (!playerArea(center)) return true;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                if (!playerArea(center + new Vector3(Mathf.Cos(angle) * radius,
                    0f, Mathf.Sin(angle) * radius)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in priority order. For example, enabled, living and active with present 3 of
        /// total 5 gives "Away: loading 3 of 5", while total 0 reads as working.
        /// </summary>
        internal static string Describe(bool enabled, bool living, bool active, bool away,
            int present, int total)
        {
            if (!enabled) return "Away work off";
            if (!living) return "No living spirit";
            if (!active) return away ? "Away: starting" : "A player is here";
            return present >= total ? "Away: working" : "Away: loading " + present + " of " + total;
        }
    }
}
