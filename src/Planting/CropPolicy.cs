/*
 * Decides which catalog entry a family should plant from the given stock, and how much of a
 * harvest to keep back as future planting input. Both methods look up the family's seed producer
 * in the catalog. Choose returns null when the family is closed or nothing is affordable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ItemDrop;

namespace Fenvelor.Planting
{
    internal static class CropPolicy
    {
        /// <summary>
        /// Halves and rounds up: Half(5) = 3, Half(4) = 2.
        /// </summary>
        internal static int Half(int n) => n / 2 + n % 2;
        internal static PlantCatalog.Entry Choose(string family, IEnumerable<ItemData> stock,
            IEnumerable<PlantState.Site> occupied, int capacity)
        {
            if (!PlantMix.Open(family)) return null;
            PlantCatalog.Entry[] given = PlantCatalog.Entries.Where(e => !e.IsTree && e.Family == family).ToArray();
            PlantCatalog.Entry food = given.FirstOrDefault(e => !e.IsSeedProducer);
            PlantCatalog.Entry seed = given.FirstOrDefault(e => e.IsSeedProducer);
            if (food == null) return null;
            // Prefers the seed producer when it consumes the food's output, its input is in stock,
            // and the output of its existing sites is below capacity times the food's input count.
            // With capacity 10, an input count of 1 and a seed yield of 3, it is chosen while
            // there are three or fewer seed sites.
            if (seed != null && seed.InputName == food.OutputName && Has(seed) &&
                occupied.Count(s => s.Family == family && s.Entry == seed.Id) * seed.BaseOutputAmount <
                    Math.Max(1, capacity) * food.InputCount) return seed;
            // Otherwise the food entry if affordable, then the seed entry, else null.
            if (Has(food)) return food;
            return Has(seed) ? seed : null;
            bool Has(PlantCatalog.Entry entry)
            {
                return entry != null && PlantReserves.Count(stock, entry.InputName) >= entry.InputCount;
            }
        }
        // Preserve enough same-kind input for the whole affordable field. Seed producers keep at
        // most half a harvest, capped by the seeds the remaining capacity still needs; crops that
        // replant their own output keep their upkeep plus up to half the rest.
        internal static int KeepHarvest(PlantCatalog.Entry entry, int harvest, int otherInputs,
            int savedSeeds, int standingFood, int standingSeed, int known, int capacity)
        {
            if (harvest <= 0) return 0;
            PlantCatalog.Entry seed = PlantCatalog.Entries.FirstOrDefault(e => e.Family == entry.Family && e.IsSeedProducer);
            // This branch applies when the family's seed producer consumes this entry's output and
            // the entry does not itself consume that input.
            if (seed != null && seed.InputName == entry.OutputName && seed.InputName != entry.InputName)
            {
                int wanted = Half(harvest);
                if (capacity > 0)
                {
                    long existing = savedSeeds + (long)standingSeed * seed.BaseOutputAmount;
                    // Long arithmetic guards the products. For example, with capacity 10, one
                    // standing food site and one standing seed site, an input count of 1, 2 saved
                    // seeds and a yield of 3: existing is 5, need is 8 - 5 = 3, and seeds is 1.
                    long need = Math.Max(0L, (long)(capacity - standingFood - standingSeed) * entry.InputCount - existing);
                    int seeds = (int)Math.Min(int.MaxValue, (need + seed.BaseOutputAmount - 1L) / seed.BaseOutputAmount);
                    int reserve = (int)Math.Min(int.MaxValue, (long)seeds * seed.InputCount);
                    wanted = Math.Min(wanted, Math.Max(0, reserve - otherInputs));
                }
                return wanted;
            }
            // Entries whose output is not their own input, and which were not handled above, keep
            // nothing.
            if (entry.InputName != entry.OutputName) return 0;
            int standing = standingFood + standingSeed;
            // Persistent entries need no upkeep. Others need at least one input's worth, more when
            // there are more known sites than standing ones.
            int upkeep = entry.IsPersistent ? 0 : Math.Max(1, known - standing) * entry.InputCount;
            upkeep = Math.Min(harvest, Math.Max(0, upkeep - otherInputs));
            int harvestsLeft = Half(harvest - upkeep);
            int affordable = Math.Max(0, capacity - standing) * entry.InputCount;
            // With a harvest of 10, upkeep 2, harvestsLeft Half(8) = 4 and affordable (8 - 2) × 1
            // = 6, the result is min(10, max(2, min(6, 6))) = 6.
            return Math.Min(harvest, Math.Max(upkeep, Math.Min(upkeep + harvestsLeft,
                Math.Max(0, affordable - otherInputs))));
        }
    }
}
