/*
 * Finds and checks ground positions for new plants around a center. Crops fill a disc of the inner
 * radius, and trees fill a ring between the inner and outer radii. Candidates yields grid points
 * inside that area, and Ground snaps a point to terrain height. Check then runs the biome,
 * climate, water, roof, obstacle and neighbor-spacing tests in order and reports the first failure
 * as a player-facing reason. The obstacle buffer and layer masks are static and shared by all
 * calls.
 */
using System.Collections.Generic;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting;

internal static class PlantPlacement
{
/// <summary>
/// This is the extra clearance kept around a footprint for obstacles, and also the smallest spacing
/// Candidates accepts.
/// </summary>
internal const float Margin = 0.25f;
private static readonly Collider[] obstacles = new Collider[256];
private static int roofMask = -1, obstacleMask = -1;
internal static bool InArea(Vector3 position, Vector3 center, float outer, float inner, bool tree)
{
    if (!Finite(position) || !Finite(center) || !FarmMembership.Finite(outer) || !FarmMembership.Finite(inner) || outer < 5f ||
        outer > 40f || inner < 0 || inner > outer) return false;
    var dx = position.x - center.x; var dz = position.z - center.z; var distance = dx * dx + dz * dz;
    // For example, with outer 20 and inner 8, a tree 10 away is inside the ring but a crop 10 away
    // is not. An inner radius of 0 gives trees the full disc and crops nothing.
    return tree ? distance <= outer * outer && (inner == 0 || distance > inner * inner) : inner > 0 && distance <= inner * inner;
}
internal static IEnumerable<Vector3> Candidates(Vector3 center, float outer, float inner, PlantCatalog.Entry entry)
{
    if (entry == null || !Finite(center) || !FarmMembership.Finite(outer) || outer < 5f || outer > 40f ||
        !FarmMembership.Finite(entry.Spacing) || entry.Spacing < Margin) yield break;
    var boundary = entry.IsTree ? outer : inner;
    var step = entry.Spacing;
    if (!FarmMembership.Finite(boundary) || boundary <= 0 || boundary > outer) yield break;
    // Grid points are whole multiples of the spacing in world coordinates, not offsets from the
    // center, so plots line up across calls. For example, center x 10.3, boundary 5 and step 2
    // give x from 6 to 14.
    var xmin = Mathf.CeilToInt((center.x - boundary) / step);
    var xmax = Mathf.FloorToInt((center.x + boundary) / step);
    var zmin = Mathf.CeilToInt((center.z - boundary) / step);
    var zmax = Mathf.FloorToInt((center.z + boundary) / step);
    for (var z = zmin; z <= zmax; z++)
    {
        for (var x = xmin; x <= xmax; x++)
        {
            var candidate = new Vector3(x * step, center.y, z * step);
            if (InArea(candidate, center, outer, inner, entry.IsTree)) yield return candidate;
        }
    }
}
internal static bool Ground(Vector3 candidate, out Vector3 position)
{
    position = candidate;
    if (!Finite(candidate) || !ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(candidate, out var height)) return false;
    position.y = height; return FarmMembership.Finite(height);
}
internal static bool Check(PlantCatalog.Entry entry, Vector3 position, out string reason,
    IList<ZDO> nearby = null)
{
    reason = "Planting definition or active ground is unavailable.";
    var rules = entry?.Rules;
    if (!rules || !Finite(position) || !ZoneSystem.instance || !ZNetScene.instance) return false;
    var heightmap = Heightmap.FindHeightmap(position);
    // A position more than 0.3 above or below the terrain is rejected with the generic reason.
    if (!heightmap || !Ground(position, out var actual) || Mathf.Abs(position.y - actual.y) > 0.3f) return false;
    var biome = heightmap.GetBiome(position, 0.02f, false);
    if ((rules.m_biome & biome) == 0) { reason = "This plant needs a different biome."; return false; }
    if (rules.m_needCultivatedGround && !heightmap.IsCultivated(position)) { reason = "Cultivate clear ground for crops and berry bushes."; return false; }
    // A shield generator lifts only the climate test, not the biome test.
    if (((!rules.m_tolerateHeat && biome == Heightmap.Biome.AshLands) ||
        (!rules.m_tolerateCold && (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth))) &&
        !ShieldGenerator.IsInsideShield(position)) { reason = "This plant needs protection from the local climate."; return false; }
    if (position.y < ZoneSystem.instance.m_waterLevel) { reason = "Planting ground is underwater."; return false; }
    if (roofMask == -1) roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
    if (Physics.Raycast(position + Vector3.up * 0.02f, Vector3.up, 100f, roofMask)) { reason = "Clear the roof or obstruction above this planting site."; return false; }
    if (obstacleMask == -1) obstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    // One site may not touch any nonground obstruction or its buffer.
    var count = Physics.OverlapSphereNonAlloc(position, entry.Footprint + Margin, obstacles, obstacleMask);
    // A full buffer may have dropped hits, so it is reported separately rather than trusted as a
    // count.
    if (count >= obstacles.Length) { reason = "This planting site has too many obstructions."; return false; }
    if (count != 0) { reason = "Leave more space around plants, buildings and obstructions."; return false; }
    if (nearby == null)
    {
        // Without a supplied neighbor list, records are gathered within the entry's search reach,
        // capped at 80.
        if (FarmCensus.Collect(position, Mathf.Min(80f, PlantCatalog.SearchReach(entry)),
            out var gathered) != FarmCensus.State.Ready)
        {
            reason = "Waiting for nearby planting records.";
            return false;
        }
        nearby = gathered;
    }
    if (!ClearOfPlants(entry, position, nearby)) { reason = "Leave space for neighboring plants and bushes to grow."; return false; }
    reason = ""; return true;
}
internal static bool ClearOfPlants(PlantCatalog.Entry entry, Vector3 position, IList<ZDO> records)
{
    // An empty list passes, and a list over 20000 records fails outright.
    if (entry == null || records == null || records.Count > 20000) return false;
    foreach (var record in records)
    {
        if (record == null || !record.IsValid() ||
            (!PlantCatalog.TrySeedling(record.GetPrefab(), out var other) && !PlantCatalog.TryMature(record.GetPrefab(), out other))) continue;
        var delta = position - record.GetPosition();
        var horizontal = delta.x * delta.x + delta.z * delta.z;
        var clear = PlantCatalog.Clearance(entry, other);
        // Vertical separation counts only between two non-tree plants. For example, with clearance
        // 2, a crop 1.5 away horizontally but 6 below passes, since 6 is not under max(5, 2).
        if (horizontal < clear * clear && (entry.IsTree || other.IsTree || Mathf.Abs(delta.y) < Mathf.Max(5f, clear))) return false;
    }
    return true;
}
private static bool Finite(Vector3 value) => FarmMembership.Finite(value.x) && FarmMembership.Finite(value.y) && FarmMembership.Finite(value.z);
}
