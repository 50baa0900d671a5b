/*
 * Orders planting sites into a serpentine path and walks a worker's allocated task list to find
 * the next site that can still be planted. Next moves p.CropTask past unusable tasks, so the index
 * on the plant state holds the progress between calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropRows
    {
        // Sites serpentine through stable lanes: rows are grouped by z and each lane alternates
        // its direction along x.
        internal static PlantState.Site[] Order(IEnumerable<PlantState.Site> sites) =>
            sites.GroupBy(s => Mathf.RoundToInt(s.Position.z * 10f)).OrderBy(g => g.Key)
                .SelectMany((row, i) => i % 2 == 0 ? row.OrderBy(s => s.Position.x) :
                    row.OrderByDescending(s => s.Position.x)).ToArray();
        internal static bool Next(CropTeam.Team team, PlantWorld.Area area, PlantState p,
            System.Func<PlantCatalog.Entry, Vector3, bool> valid, out PlantState.Site task)
        {
            task = null;
            CropTeam.Allocation mine = CropTeam.AllocationFor(team, team.Self);
            // A worker with no allocation gets no task.
            if (mine == null) return false;
            List<ItemDrop.ItemData> reserved = CropTeam.Reserve(team.Self.State, p);
            while (p.CropTask < mine.Tasks.Count)
            {
                PlantState.Site site = mine.Tasks[p.CropTask];
                PlantCatalog.Entry entry = PlantCatalog.Find(site.Entry);
                // A site qualifies only if its entry is known, its family is open, the reserved
                // stock covers the input count, the area owns the position and the caller's check
                // passes. A failed task is skipped for good, and an exhausted list leaves CropTask
                // equal to the task count.
                if (entry != null && PlantMix.Open(entry.Family) &&
                    PlantReserves.Count(reserved, entry.InputName) >= entry.InputCount &&
                    area.Owns(site.Position, false) && valid(entry, site.Position))
                {
                    task = site;
                    return true;
                }
                p.CropTask++;
            }
            return false;
        }
    }
}
