using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Away;

/// <summary>What the away-work switch does, and what may count.</summary>
internal static class AwayRules
{
    /// <summary>How far past the settlement's own fence pieces still count.</summary>
    internal const float BuildingMargin = 10f;

    /// <summary>Never, or one of the three groups a name and a kind place an object in.</summary>
    internal enum Group { Never = -1, Building = 0, Plant = 1, Living = 2 }

    /// <summary>What Valheim calls an object that belongs to an area, as flags rather than names.</summary>
    internal struct Traits
    {
        internal bool Other, Spawner, Location, Terrain, Transient, Vehicle, Creature;
        internal bool Building, Livestock, Worker;
    }

    /// <summary>Which group an object's traits place it in.</summary>
    internal static Group Classify(Traits t)
    {
        // Workers and livestock are living; spawners, locations, terrain, passing things,
        // vehicles and creatures never count; the rest is a building or a plant.
        if (t.Other) return Group.Never;
        // Order matters: Other beats everything, and a worker or livestock counts as living even
        // when it is also flagged as a creature or transient.
        if (t.Worker || t.Livestock) return Group.Living;
        if (t.Spawner || t.Location || t.Terrain || t.Transient || t.Vehicle || t.Creature) return Group.Never;
        return t.Building ? Group.Building : Group.Plant;
    }

    /// <summary>Whether a point is close enough to a settlement's fence to count as inside it.</summary>
    internal static bool Inside(Vector3 center, float radius, Group group, Vector3 point)
    {
        // A NaN or negative radius never counts.
        if (group == Group.Never || float.IsNaN(radius) || radius < 0f) return false;
        // Height is ignored. With radius 20, a building 29 away horizontally is inside (reach 30),
        // while a plant at the same spot is not.
        float reach = radius + (group == Group.Building ? BuildingMargin : 0f);
        float dx = point.x - center.x, dz = point.z - center.z;
        return dx * dx + dz * dz <= reach * reach;
    }

    /// <summary>Whether a building is served: only while active, ready and fully loaded, and within reach.</summary>
    internal static bool Serves(Vector3 center, float radius, bool active, bool ready, int present, int total, Vector3 point)
        => active && ready && total > 0 && present >= total && Inside(center, radius, Group.Building, point);

    /// <summary>Which zones a settlement's reach touches.</summary>
    internal static List<Vector2s> Covering(Vector3 center, float reach)
    {
        // The square of zones covering the reach on every side, both ends included.
        List<Vector2s> zones = new();
        Vector2s min = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
        Vector2s max = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
        for (int x = min.x; x <= max.x; x++)
            for (int z = min.y; z <= max.y; z++)
                zones.Add(new Vector2s(x, z));
        return zones;
    }

    /// <summary>Whether a settlement is away: its centre or any point on its fence lies outside the players' area.</summary>
    internal static bool Away(Vector3 center, float radius, Func<Vector3, bool> playerArea)
    {
        // Without a player-area test, a settlement is never away.
        if (playerArea == null) return false;
        if (!playerArea(center)) return true;
        // Eight points on the fence at 45° steps; any one of them outside makes the settlement
        // away.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            if (!playerArea(center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius))) return true;
        }
        return false;
    }

    /// <summary>The words a settlement has in its panel.</summary>
    internal static string Describe(bool enabled, bool living, bool active, bool away, int present, int total)
    {
        // Checked in this order. When present is at least total, including zero of zero, it reads
        // as working.
        if (!enabled) return "Away work off";
        if (!living) return "No living spirit";
        if (!active) return away ? "Away: starting" : "A player is here";
        return present >= total ? "Away: working" : "Away: loading " + present + " of " + total;
    }
}
