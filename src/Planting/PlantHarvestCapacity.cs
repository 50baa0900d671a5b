/*
 * Estimates the largest harvest that a pick, a tree fell or the rest of a tree job could yield,
 * and refuses the work unless that worst case fits in the worker's cargo. Each Can method hands
 * Check a delegate that builds the maximum item list. Check packs that list with FarmCargo and
 * tests it with PlantTrip.Fits twice: first against empty cargo, then against the bytes already
 * carried. MaximumPick and Table take every stack range at its top and charge every entry for
 * every draw, so the counts are upper bounds, not likely drops. Broken definitions or out-of-range
 * numbers raise InvalidDataException or OverflowException, and Check turns these into a refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Planting {
    internal static class PlantHarvestCapacity {
        internal static bool CanPick(byte[] cargo, Pickable target, out string reason) {
            return Check(cargo, () => MaximumPick(target), out reason);
        }
        internal static bool CanTree(byte[] cargo, GameObject target, out string reason) {
            return Check(cargo, () => MaximumTree(target), out reason);
        }
        /// <summary>
        /// The resolver returns the live object when PlantTreeWork.Live finds one. A section with
        /// no target ID falls back to its scene prefab. A section whose target is set but not found
        /// resolves to null, and so does any section when no ZNetScene exists; Tree then throws and
        /// the check fails.
        /// </summary>
        internal static bool CanRemainingTree(byte[] cargo, PlantTreeWork.Job job, out string reason) {
            return Check(cargo, () => MaximumRemaining(job, section => {
                if (!ZNetScene.instance) return null;
                var live = PlantTreeWork.Live(section);
                if (!live) return section.Target == ZDOID.None
                    ? ZNetScene.instance.GetPrefab(section.Prefab)
                    : null;
                return live;
            }), out reason);
        }
        /// <summary>
        /// The empty-cargo test runs first, so a harvest that could never fit is reported as
        /// skipped rather than as a request to unload. Only the three caught exception types become
        /// refusals; any other exception reaches the caller.
        /// </summary>
        private static bool Check(byte[] cargo, Func<List<ItemDrop.ItemData>> maximum, out string reason) {
            try {
                byte[] harvest = FarmCargo.Pack(maximum());
                if (!PlantTrip.Fits(Array.Empty<byte>(), harvest)) {
                    reason = "Too much to carry in six cargo slots; this one is skipped";
                    return false;
                }
                if (!PlantTrip.Fits(cargo, harvest)) {
                    reason = "Unload work inventory before harvesting; leave room for all possible drops";
                    return false;
                }
                reason = "";
                return true;
            } catch (Exception ex) when (ex is InvalidDataException || ex is OverflowException || ex is ArgumentException) {
                reason = "Maximum harvest is unavailable; target and carried items retained";
                return false;
            }
        }
        /// <summary>
        /// The primary amount is m_amount as is when m_dontScale is set or no Game exists.
        /// Otherwise it is the larger of m_minAmountScaled and the game's scaled amount. Amounts
        /// outside 0..10000 are rejected.
        /// </summary>
        internal static List<ItemDrop.ItemData> MaximumPick(Pickable pick) {
            if (!pick || !pick.m_itemPrefab) throw new InvalidDataException("Missing pickable definition");
            var result = new List<ItemDrop.ItemData>();
            int primary = pick.m_dontScale || !Game.instance
                ? pick.m_amount
                : Math.Max(pick.m_minAmountScaled,
                    Game.instance.ScaleDrops(pick.m_itemPrefab, pick.m_amount));
            if (primary < 0 || primary > 10000)
                throw new InvalidDataException("Unsupported primary amount");
            if (primary > 0)
                Add(result, PlantHarvest.NativeItem(pick.m_itemPrefab, 1, Game.m_worldLevel), primary);
            // A null table means the pickable has no extra drops, but a table whose entry list is
            // null is treated as broken.
            DropTable table = pick.m_extraDrops;
            if (table == null) return result;
            if (table.m_drops == null) throw new InvalidDataException("Missing drop entries");
            if (table.m_drops.Count == 0) return result;
            int draws = Draws(table);
            foreach (DropTable.DropData drop in table.m_drops) {
                ItemDrop.ItemData item = Template(drop.m_item);
                int minimum = Math.Max(1, drop.m_stackMin);
                // Example: stackMin 1, stackMax 3 and a max stack of 50 give subExclusive 3, so
                // one = RangeMaximum(1, 4) = 3.
                int subExclusive = Math.Min(item.m_shared.m_maxStackSize, drop.m_stackMax);
                int one = RangeMaximum(minimum, checked(subExclusive + 1));
                // With a resource rate of 2, the same entry gives Rounded(max(1, 4) * 2) = 8. That
                // is kept because it exceeds 3, and the next step caps it at the item's max stack
                // size.
                if (!drop.m_dontScale && Game.m_resourceRate != 1f && Scaled(item)) {
                    one = Math.Max(one, Math.Max(1, Rounded(
                        Math.Max(minimum, checked(subExclusive + 1)) * Rate())));
                }
                one = Math.Min(one, item.m_shared.m_maxStackSize);
                // A oneOfEach table yields each entry once; otherwise each entry is counted once
                // per draw, e.g. 8 per draw with 3 draws adds 24.
                if (one > 0 && draws > 0)
                    Add(result, PlantHarvest.NativeItem(drop.m_item, 1, Game.m_worldLevel),
                        checked(one * (table.m_oneOfEach ? 1 : draws)));
            }
            return result;
        }
        /// <summary>
        /// Walks the whole tree hierarchy, then makes sure at least two replacement seeds are
        /// counted. Seeds the tree already drops count toward those two.
        /// </summary>
        internal static List<ItemDrop.ItemData> MaximumTree(GameObject target) {
            var result = new List<ItemDrop.ItemData>();
            int visited = 0;
            Tree(target, result, new HashSet<int>(), ref visited);
            MinimumSeed(result, PlantTreeWork.ReplacementEntry(target)?.InputName, 2);
            return result;
        }
        /// <summary>
        /// Starts from the cargo the job already holds and adds only sections from Index onward
        /// that are still Waiting; other phases are skipped. A Rolling section aborts, since its
        /// drops are already under way. Each section gets a fresh path set but shares the visited
        /// counter, so the whole job is limited to 4096 nodes. Unless the job is releasing, seeds
        /// are topped up to goal minus count.
        /// </summary>
        internal static List<ItemDrop.ItemData> MaximumRemaining(
            PlantTreeWork.Job job, Func<PlantTreeWork.Section, GameObject> resolve) {
            if (job == null || resolve == null) throw new InvalidDataException("Missing tree job");
            var result = FarmCargo.Unpack(job.PendingCargo);
            int visited = 0;
            foreach (var section in job.Sections.Skip(job.Index)) {
                if (section.Phase == PlantTreeWork.Stage.Rolling)
                    throw new InvalidDataException("Unknown already-started roll");
                if (section.Phase != PlantTreeWork.Stage.Waiting) continue;
                Tree(resolve(section), result, new HashSet<int>(), ref visited);
            }
            if (!job.Releasing)
                MinimumSeed(result, job.ReplacementInput, job.ReplacementGoal - job.ReplacementCount);
            return result;
        }
        /// <summary>
        /// Tops up to count: seeds already in the result count toward it. For example, a goal of 2
        /// with one seed among the drops adds one. The seed prefab is looked up in ZNetScene first,
        /// then in ObjectDB.
        /// </summary>
        private static void MinimumSeed(List<ItemDrop.ItemData> result, string input, int count) {
            if (string.IsNullOrEmpty(input)) return;
            count -= PlantReserves.Count(result, input);
            if (count <= 0) return;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(input)
                : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(input)
                : null;
            if (!prefab) throw new InvalidDataException("Tree replacement seed definition unavailable");
            Add(result, PlantHarvest.NativeItem(prefab, 1, Game.m_worldLevel), count);
        }
        /// <summary>
        /// Depth-first walk over a tree stage and the stages it spawns. path holds the instance IDs
        /// on the current branch and each is removed on return. So the same prefab may appear in
        /// sibling branches, such as one per sublog point, but never as its own ancestor. The walk
        /// is limited to 4096 visits in total and a depth of 64.
        /// </summary>
        private static void Tree(GameObject target, List<ItemDrop.ItemData> result,
            HashSet<int> path, ref int visited) {
            if (!target || ++visited > 4096 || path.Count >= 64 ||
                !path.Add(target.GetInstanceID()))
                throw new InvalidDataException("Missing or cyclic tree hierarchy");
            TreeBase treeBase = target.GetComponent<TreeBase>();
            TreeLog log = target.GetComponent<TreeLog>();
            var destructible = target.GetComponent<Destructible>();
            var dynamic = target.GetComponent<DropOnDestroyed>();
            if (!treeBase && !log && !destructible)
                throw new InvalidDataException("Unsupported tree stage");
            // The drop table comes from TreeBase first, then TreeLog, then DropOnDestroyed. A
            // Destructible without DropOnDestroyed adds no drops itself, but what it spawns is
            // still walked.
            DropTable table = treeBase ? treeBase.m_dropWhenDestroyed
                : log ? log.m_dropWhenDestroyed
                : dynamic ? dynamic.m_dropWhenDestroyed : null;
            var view = target.GetComponent<ZNetView>();
            // The cheated flag is read from the target's ZDO and stamped on every item this node
            // yields.
            bool cheated = view && view.GetZDO() != null
                && view.GetZDO().GetBool(ZDOVars.s_cheated, false);
            Table(table, log, cheated, result);
            // A TreeBase must have both a log prefab and a spawn point; the stub is optional.
            if (treeBase) {
                if (!treeBase.m_logPrefab || !treeBase.m_logSpawnPoint)
                    throw new InvalidDataException("Missing tree log");
                Tree(treeBase.m_logPrefab, result, path, ref visited);
                if (treeBase.m_stubPrefab) Tree(treeBase.m_stubPrefab, result, path, ref visited);
            } else if (log && log.m_subLogPrefab) {
                // The sublog prefab is walked once per spawn point, and any missing point aborts
                // the estimate.
                if (log.m_subLogPoints == null || log.m_subLogPoints.Any(p => !p))
                    throw new InvalidDataException("Missing sublog points");
                foreach (Transform _ in log.m_subLogPoints)
                    Tree(log.m_subLogPrefab, result, path, ref visited);
            } else if (destructible && destructible.m_spawnWhenDestroyed) {
                Tree(destructible.m_spawnWhenDestroyed, result, path, ref visited);
            }
            path.Remove(target.GetInstanceID());
        }
        /// <summary>
        /// The resource rate is split into whole parts and a fractional remainder. Rate 2.5 gives 3
        /// parts with factors 1, 1 and 0.5. Rate 0 gives no parts, so the table adds nothing.
        /// </summary>
        private static void Table(DropTable table, bool log, bool cheated,
            List<ItemDrop.ItemData> result) {
            if (table == null) return;
            if (table.m_drops == null) throw new InvalidDataException("Missing drop entries");
            if (table.m_drops.Count == 0) return;
            int draws = Draws(table);
            float rate = Rate();
            int parts = (int)Math.Ceiling(rate);
            for (int part = 0; part < parts; ++part) {
                float factor = part == parts - 1 && rate % 1f != 0f ? rate % 1f : 1f;
                // Only on the fractional last part, and only when there are more draws than
                // entries, draws are scaled down. Example: 5 draws at 0.5 gives Rounded(2.5) = 2.
                if (factor < 1f && draws > table.m_drops.Count)
                    draws = Math.Max(1, Rounded(draws * factor));
                foreach (DropTable.DropData drop in table.m_drops) {
                    // A dontScale entry counts only in the first part, as RangeMaximum(stackMin,
                    // stackMax), so 1 and 3 give 2. A scaled entry takes the larger of its two
                    // rounded bounds, at least 1; stackMax 3 at factor 0.5 gives Rounded(1.5) = 2.
                    // In a oneOfEach table an entry counts at most once per part.
                    int each = checked((drop.m_dontScale
                        ? (part == 0
                            ? RangeMaximum(drop.m_stackMin, drop.m_stackMax)
                            : 0)
                        : Math.Max(1, Math.Max(
                            Rounded(drop.m_stackMin * factor),
                            Rounded(drop.m_stackMax * factor)))) *
                        (table.m_oneOfEach ? Math.Min(1, draws) : draws));
                    if (each <= 0) continue;
                    GameObject prefab = drop.m_item;
                    ItemDrop.ItemData data = Template(prefab);
                    int conversion = 1;
                    // For log drops, CheckDropConversion may replace the prefab and set a
                    // multiplier. The template is then re-read from the resulting prefab, and the
                    // final count also multiplies by that prefab's own stack.
                    if (log && Game.instance) {
                        prefab = Game.instance.CheckDropConversion(new HitData(),
                            prefab.GetComponent<ItemDrop>(), prefab, ref conversion);
                    }
                    data = Template(prefab);
                    var item = data.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_worldLevel = (byte)Game.m_worldLevel;
                    item.m_cheated = cheated;
                    Add(result, item, checked(each * conversion * data.m_stack));
                }
            }
        }
        private static bool Scaled(ItemDrop.ItemData item) {
            return !Game.instance ||
                   !Game.instance.m_nonScaledDropTypes.Contains(item.m_shared.m_itemType);
        }
        /// <summary>
        /// Accepts only finite rates from 0 to 1000; anything else stops the estimate.
        /// </summary>
        private static float Rate() {
            float rate = Game.m_resourceRate;
            if (float.IsNaN(rate) || float.IsInfinity(rate) || rate < 0f || rate > 1000f)
                throw new InvalidDataException("Unsupported resource rate");
            return rate;
        }
        /// <summary>
        /// Rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4. Values outside the int range
        /// are rejected before the cast.
        /// </summary>
        private static int Rounded(float value) {
            if (float.IsNaN(value) || float.IsInfinity(value) ||
                value < int.MinValue || value >= int.MaxValue)
                throw new InvalidDataException("Unsupported drop bound");
            return checked((int)Math.Round(value, MidpointRounding.ToEven));
        }
        /// <summary>
        /// Returns maximumExclusive - 1 when the range is non-empty, otherwise minimum: (1, 4)
        /// gives 3 and (5, 3) gives 5.
        /// </summary>
        private static int RangeMaximum(int minimum, int maximumExclusive) {
            return minimum < maximumExclusive ? checked(maximumExclusive - 1) : minimum;
        }
        /// <summary>
        /// Rejects a table with a NaN or infinite chance, any NaN, infinite or negative weight, or
        /// a zero weight in a table with more than one entry. A negative chance gives 0 draws.
        /// Otherwise the count is the top of dropMin..dropMax (1..3 gives 3), never below 0.
        /// </summary>
        private static int Draws(DropTable table) {
            if (table.m_drops == null || float.IsNaN(table.m_dropChance) ||
                float.IsInfinity(table.m_dropChance) || table.m_drops.Any(d =>
                    float.IsNaN(d.m_weight) || float.IsInfinity(d.m_weight) || d.m_weight < 0f ||
                    (d.m_weight == 0f && table.m_drops.Count > 1)))
                throw new InvalidDataException("Unsupported drop table");
            return !(table.m_dropChance < 0f)
                ? Math.Max(0, RangeMaximum(table.m_dropMin, checked(table.m_dropMax + 1)))
                : 0;
        }

        /// <summary>
        /// Requires an ItemDrop with shared data and with max stack and stack both at least 1. It
        /// returns the prefab's own ItemData, which Table and Add clone before changing.
        /// </summary>
        private static ItemDrop.ItemData Template(GameObject prefab) {
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || drop.m_itemData?.m_shared == null ||
                drop.m_itemData.m_shared.m_maxStackSize < 1 || drop.m_itemData.m_stack < 1)
                throw new InvalidDataException("Missing native item definition");
            return drop.m_itemData;
        }

        /// <summary>
        /// Adds count to the first entry with an equal FarmCargo identity, or else appends a clone
        /// with m_stack set to count. A zero count does nothing, a negative count throws, and an
        /// overflowing sum throws OverflowException.
        /// </summary>
        private static void Add(List<ItemDrop.ItemData> result, ItemDrop.ItemData template, int count) {
            if (count < 0) throw new InvalidDataException("Invalid drop count");
            if (count == 0) return;
            byte[] identity = FarmCargo.Identity(template);
            var existing = result.FirstOrDefault(
                i => FarmCargo.Equal(FarmCargo.Identity(i), identity));
            if (existing != null) {
                existing.m_stack = checked(existing.m_stack + count);
                return;
            }
            var item = template.Clone();
            item.m_stack = count;
            result.Add(item);
        }
    }
}
