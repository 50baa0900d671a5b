/*
 * Holds the vault's capacity tiers and the arithmetic behind them. This covers capacity and store
 * limit from a stack count, and the redistribution of the 8×3 grid against a hidden store. It also
 * covers acceptance and matching tests and the display strings. A stack count of 0 means unlimited
 * throughout and maps to long.MaxValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenvelor.Hauling;

namespace Fenvelor.Vault
{
    // Pure arithmetic and policy.
    internal static class VaultRules
    {
        internal const string Name = "Deephold";
        internal const int Width = 8;
        internal const int Height = 3;
        internal const int Slots = Width * Height;
        internal const int TopSlots = Width;
        internal const int Unlimited = 0;
        internal const float Reach = 5f;

        // base, silverdeep, tarflame, svelgr
        internal static readonly int[] LevelStacks = { 75, 200, 500, 0 };

        internal static int CapacityStacks(int level)
        { return level >= 0 && level < LevelStacks.Length ? LevelStacks[level] : LevelStacks[0]; }

        internal static int BestLevel(IEnumerable<int> levels)
        { return levels == null ? 0 : System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Where(levels, l => l >= 1 && l < LevelStacks.Length), 0)); }

        // Unlimited remains its own level, never a large limit.
        internal static long Capacity(int stacks, int stackSize)
        { return stacks == Unlimited ? long.MaxValue : (long)stacks * Math.Max(1, stackSize); }

        // What exceeds the visible slots is kept in the store.
        internal static long StoreLimit(int stacks, int stackSize)
        {
            // The 24 visible slots are left out. Example: 75 stacks of 50 give (75 - 24) × 50 =
            // 2,550 in the store; fewer than 24 stacks give 0.
            return stacks == Unlimited ? long.MaxValue
                : Math.Max(0L, (long)(stacks - Slots) * Math.Max(1, stackSize));
        }

        // The top row is refilled from the bottom rows, then from the store; the bottom rows
        // spill into the store up to its limit, and all partial stacks are coalesced.
        internal static int[] Layout(int[] slots, long store, int stackSize, long storeLimit, out long newStore)
        {
            // Example with stack size 50, top 300, bottom 500, store 100 and limit 2,550. free is
            // 100, so 100 moves from the bottom to the top, leaving the bottom at 400 and nothing
            // to take from the store. The remaining 400 fits under the limit, so the result is
            // eight full top slots, an empty bottom and a store of 500.
            if (slots == null || slots.Length != Slots || stackSize < 1 || store < 0) throw new ArgumentException("Bad vault layout input");
            long top = 0, bottom = 0;
            for (int i = 0; i < Slots; i++)
            {
                if (slots[i] < 0) throw new ArgumentException("Negative vault slot");
                if (i < TopSlots) top += slots[i]; else bottom += slots[i];
            }
            // free is zero once the top row already holds a full row or more.
            long free = Math.Max(0, (long)TopSlots * stackSize - top);
            long toTop = Math.Min(free, bottom); bottom -= toTop; top += toTop;
            long fromOverflow = Math.Min(free - toTop, store);
            store -= fromOverflow; top += fromOverflow;
            // An unlimited store takes all of the bottom; otherwise it takes only the room left
            // under the limit, never a negative amount.
            long toBottom = storeLimit == long.MaxValue ? bottom : Math.Max(0L, Math.Min(bottom, storeLimit - store));
            bottom -= toBottom; store += toBottom;
            // Pack fills slots from the left with full stacks and a final remainder. It throws
            // when the amount won't fit, such as more than 16 stacks left in the bottom under a
            // limited store.
            int[] next = new int[Slots]; Pack(next, 0, TopSlots, top, stackSize);
            Pack(next, TopSlots, Slots - TopSlots, bottom, stackSize);
            newStore = store; return next;
        }

        private static void Pack(int[] slots, int start, int count, long amount, int stackSize)
        {
            for (int i = 0; i < count && amount > 0; i++)
            {
                int take = (int)Math.Min(stackSize, amount); slots[start + i] = take; amount -= take;
            }
            if (amount > 0) throw new InvalidOperationException("Vault slots overflow");
        }

        internal static bool Accepts(bool itemSet, long total, long capacity, long store, long storeLimit)
        { return itemSet && total >= 0 && store >= 0 && total < capacity && store <= storeLimit; }

        internal static bool Qualifies(int maxStack, int quality, int customData)
        {
            // Stackable items (max stack above 1) at quality 1 or below, with no custom data,
            // qualify; tools and single items never do.
            return maxStack > 1 && quality <= 1 && customData == 0;
        }

        internal static bool Matches(string prefab, int worldLevel, int quality, int customData,
            string item, int itemLevel)
        {
            // The world level must equal the chosen level exactly, and an empty chosen item
            // matches nothing.
            return !string.IsNullOrEmpty(item) && prefab == item && worldLevel == itemLevel
                && quality <= 1 && customData == 0;
        }

        internal static bool Empty(int slotItems, long store)
        { return slotItems == 0 && store == 0; }

        internal static string Title(string itemName, long total, int stacks, int stackSize)
        {
            if (string.IsNullOrEmpty(itemName)) return Name + " · empty, put an item in to choose it";
            // Invariant culture keeps comma separators in every locale. Example: 1234 of an item
            // in 75 stacks of 50 reads "Deephold · name 1,234 / 3,750".
            string count = total.ToString("N0", CultureInfo.InvariantCulture);
            if (stacks == Unlimited) return Name + " · " + itemName + " " + count + " (unlimited)";
            long capacity = Capacity(stacks, stackSize);
            return Name + " · " + itemName + " " + count + " / " + capacity.ToString("N0", CultureInfo.InvariantCulture)
                + (total > capacity ? " · over capacity" : total == capacity ? " · full" : "");
        }

        // The window title never changes.
        internal static string WindowTitle()
        {
            return Name;
        }

        internal static string WindowLine(string itemName, long total, int stacks, int stackSize)
        {
            if (string.IsNullOrEmpty(itemName)) return "Empty. Put an item in to choose what it holds.";
            string count = total.ToString("N0", CultureInfo.InvariantCulture);
            if (stacks == Unlimited) return itemName + " · " + count + " · no limit";
            long capacity = Capacity(stacks, stackSize);
            return itemName + " · " + count + " / " + capacity.ToString("N0", CultureInfo.InvariantCulture)
                + (total > capacity ? " · over capacity" : total == capacity ? " · full" : "");
        }

        // Short badge: exact below 100,000, then rounded thousands or millions.
        internal static string SlotCount(long total)
        {
            // Results truncate rather than round. Examples: 99,999 gives "99,999", 250,000 gives
            // "250k", 2,345,678 gives 23 / 10.0 = "2.3M", and 12,000,000 gives "12M".
            if (total < 100000L) return total.ToString("N0", CultureInfo.InvariantCulture);
            if (total < 1000000L) return (total / 1000L).ToString(CultureInfo.InvariantCulture) + "k";
            if (total < 10000000L) return (total / 100000L / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + "M";
            return (total / 1000000L).ToString(CultureInfo.InvariantCulture) + "M";
        }

        // The filter an open hauler copies. An empty vault claims nothing.
        internal static HaulerFilter Filter(string item, bool accepts)
        {
            var filter = new HaulerFilter { SelectedOnly = true };
            // When the vault doesn't accept or has no item, the SelectedOnly filter stays empty
            // and claims nothing.
            if (accepts && !string.IsNullOrEmpty(item)) filter.Items.Add(item);
            return filter;
        }
    }
}
