/*
 * Holds the Deephold's storage arithmetic and display text without touching game state. Capacity
 * comes from a level table, and the contents are split between 24 visible slots and a numeric
 * store. Layout moves items between the 8 top slots, the other 16 and the store, using the limit
 * from StoreLimit so that slots plus store stay within capacity. Accepts, Qualifies and Matches
 * decide whether an item may go in. Title, WindowLine and SlotCount format totals, and Filter
 * builds the hauler filter for the chosen item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fenvelor.Hauling;

namespace Fenvelor.Vault
{
    /// <summary>Pure rules for the Deephold collector: stack-based storage for the first item put in,
    /// with upgrades within reach raising its capacity.</summary>
    static class VaultRules
    {
        internal const string Name = "Deephold";
        internal const int Width = 8;
        internal const int Height = 3;
        internal const int Slots = Width * Height;
        internal const int TopSlots = 8;
        /// <summary>
        /// The index is the upgrade level: 0 is the bare Deephold and 3 is unlimited, stored as 0
        /// through the Unlimited constant.
        /// </summary>
        internal static readonly int[] LevelStacks = { 75, 200, 500, Unlimited };
        internal const int Unlimited = 0;
        internal const float Reach = 10f;
        internal static string ReachText => Reach.ToString("0", CultureInfo.InvariantCulture) + " m";

        /// <summary>
        /// Levels outside 0 to 3 fall back to the base 75 stacks.
        /// </summary>
        internal static int CapacityStacks(int level) => level >= 0 && level < LevelStacks.Length ? LevelStacks[level] : LevelStacks[0];

        /// <summary>
        /// Only levels 1 to 3 count, and null or no valid level gives 0. For {2, 7, 1} the 7 is
        /// dropped and the answer is 2.
        /// </summary>
        internal static int BestLevel(IEnumerable<int> levels) => levels == null ? 0 : (levels.Where(l => l >= 1 && l < LevelStacks.Length).DefaultIfEmpty(0)).Max();

        /// <summary>
        /// Computed in long with a stack size of at least 1, so large values cannot overflow int;
        /// 75 stacks of 50 gives 3,750.
        /// </summary>
        internal static long Capacity(int stacks, int stackSize) => stacks == Unlimited ? long.MaxValue : ((long)stacks) * Math.Max(1, stackSize);

        /// <summary>
        /// The part of capacity left once the 24 slots are full: 75 stacks of 50 gives (75 − 24) ×
        /// 50 = 2,550. It is never negative.
        /// </summary>
        internal static long StoreLimit(int stacks, int stackSize) => stacks == Unlimited ? long.MaxValue : Math.Max(0L, ((long)stacks - Slots) * Math.Max(1, stackSize));

        /// <summary>
        /// Rebalances slots and store without creating or deleting items: the top 8 slots are filled
        /// from the other 16 slots and then from the store, then the other 16 slots move into the
        /// store up to its limit.
        /// </summary>
        internal static int[] Layout(int[] slots, long store, int stackSize, long storeLimit, out long newStore)
        {
            if (slots == null || slots.Length != Slots || stackSize < 1 || store < 0L)
            {
                throw new ArgumentException("Bad vault layout input");
            }
            // Only the total of each region matters, because the old slot-by-slot split is thrown
            // away and rebuilt by Pack.
            long top = 0L, bottom = 0L;
            for (var i = 0; i < Slots; i++)
            {
                if (slots[i] < 0)
                {
                    throw new ArgumentException("Negative vault slot");
                }
                if (i < TopSlots) { top += slots[i]; } else { bottom += slots[i]; }
            }
            // With stack size 50, top 350, bottom 120, store 500 and limit 2,550, topSpace is 50
            // and all of it comes from the bottom (bottom 70, top 400). Nothing comes from the
            // store, and then all 70 go into the store. The result is 400 in the top slots, 0
            // below and a store of 570, so the 970 total is unchanged.
            var topSpace = Math.Max(0L, ((long)TopSlots * stackSize) - top);
            var fromBottom = Math.Min(topSpace, bottom);
            bottom -= fromBottom; top += fromBottom;
            var fromStore = Math.Min(topSpace - fromBottom, store);
            store -= fromStore; top += fromStore;
            // The room left in the store is clamped at 0, so a store already past its limit takes
            // nothing and the rest stays in the lower slots.
            var stored = storeLimit == long.MaxValue ? bottom : Math.Max(0L, Math.Min(bottom, storeLimit - store));
            bottom -= stored; store += stored;
            var result = new int[Slots];
            Pack(result, 0, TopSlots, top, stackSize);
            Pack(result, TopSlots, Slots - TopSlots, bottom, stackSize);
            newStore = store;
            return result;
        }

        /// <summary>
        /// Fills slots from start with full stacks and puts the remainder in the last used slot;
        /// later slots stay 0. Throws when amount is more than count × stackSize, and Layout lets
        /// that exception through.
        /// </summary>
        static void Pack(int[] slots, int start, int count, long amount, int stackSize)
        {
            for (var i = 0; i < count && amount > 0L; i++)
            {
                var part = (int)Math.Min(stackSize, amount);
                slots[start + i] = part; amount -= part;
            }
            if (amount > 0L) { throw new InvalidOperationException("Vault slots overflow"); }
        }

        /// <summary>
        /// Total must be strictly below capacity, so a full Deephold refuses more. An unset item or
        /// a store past its limit also refuses.
        /// </summary>
        internal static bool Accepts(bool itemSet, long total, long capacity, long store, long storeLimit)
            => itemSet && total >= 0L && store >= 0L && total < capacity && store <= storeLimit;

        /// <summary>Whether an item may start or join a Deephold.</summary>
        internal static bool Qualifies(int maxStack, int quality, int customData)
            => maxStack > 1 && quality <= 1 && customData == 0;

        /// <summary>
        /// Both the prefab name and the world level must equal the chosen item's, and an empty
        /// chosen item never matches.
        /// </summary>
        internal static bool Matches(string prefab, int worldLevel, int quality, int customData,
                                      string item, int itemLevel)
            => !string.IsNullOrEmpty(item) && prefab == item && worldLevel == itemLevel
               && quality <= 1 && customData == 0;

        internal static bool Empty(int slotItems, long store) => slotItems == 0 && store == 0L;

        internal static string Title(string itemName, long total, int stacks, int stackSize)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return "Deephold · empty, put an item in to choose it";
            }
            var count = total.ToString("N0", CultureInfo.InvariantCulture);
            if (stacks == Unlimited)
            {
                return "Deephold · " + itemName + " " + count + " (unlimited)";
            }
            var cap = Capacity(stacks, stackSize);
            return "Deephold · " + itemName + " " + count + " / " + cap.ToString("N0", CultureInfo.InvariantCulture)
                 + (total > cap ? " · over capacity" : total == cap ? " · full" : "");
        }
        internal static string WindowTitle() => Name;
        internal static string WindowLine(string itemName, long total, int stacks, int stackSize)
        {
            if (string.IsNullOrEmpty(itemName)) { return "Empty. Put an item in to choose what it holds."; }
            var count = total.ToString("N0", CultureInfo.InvariantCulture);
            if (stacks == Unlimited) { return itemName + " · " + count + " · no limit"; }
            var cap = Capacity(stacks, stackSize);
            return itemName + " · " + count + " / " + cap.ToString("N0", CultureInfo.InvariantCulture)
                    + (total > cap ? " · over capacity" : total == cap ? " · full" : "");
        }

        /// <summary>Short count for an inventory tile: whole numbers below 100,000, then k, then M.</summary>
        internal static string SlotCount(long total)
        {
            if (total >= 100000L)
            {
                // From 1,000,000 to 9,999,999 one decimal is kept by truncation, so 1,234,567
                // shows 1.2M. From 10,000,000 only whole millions show, so 12,345,678 shows 12M;
                // below a million, 250,000 shows 250k.
                if (total >= 1000000L) { return total < 10000000L ? (total / 100000L / 10d).ToString("0.0", CultureInfo.InvariantCulture) + "M"
                                     : (total / 1000000L).ToString(CultureInfo.InvariantCulture) + "M"; }
                return (total / 1000L).ToString(CultureInfo.InvariantCulture) + "k";
            }
            return total.ToString("N0", CultureInfo.InvariantCulture);
        }

        internal static HaulerFilter Filter(string item, bool accepts)
        {
            // When nothing is accepted the filter still has SelectedOnly set but lists no items.
            var filter = new HaulerFilter { SelectedOnly = true };
            if (accepts && !string.IsNullOrEmpty(item))
            {
                filter.Items.Add(item);
            }
            return filter;
        }
    }
}
