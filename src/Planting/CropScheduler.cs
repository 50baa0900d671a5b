/*
 * Chooses the text that explains why a crop team is not planting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ItemDrop;

namespace Fenvelor.Planting
{
    internal static class CropScheduler
    {
        internal static string IdleReason(CropTeam.Team team, PlantWorld.Area area, IEnumerable<ItemData> stock, int ready)
        {
            List<ItemData> pool = team.Supplies(stock, true);
            // If the pooled supplies hold input for any open non-tree family, the ground cache
            // decides between the two reasons, using only families whose input count is fully
            // covered.
            if (pool.Any(i => PlantCatalog.FindInput(i.m_dropPrefab.name).Any(e => !e.IsTree &&
                PlantMix.Open(e.Family))))
                return CropGround.Reason(area, PlantMix.FamilyOrder(pool, team.Occupied(area), false).Where(f =>
                    PlantCatalog.Entries.Any(e => !e.IsTree && e.Family == f &&
                        PlantReserves.Count(pool, e.InputName) >= e.InputCount)));
            // With no usable input, the message depends on whether any crops are ready.
            if (ready <= 0) return "Waiting for crops to mature or starter inputs";
            return "Waiting for five ready crops or a recovery harvest";
        }
    }
}
