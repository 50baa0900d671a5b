/*
 * Works out whether a Deephold with no chosen item may take one, and which item that is. Open is
 * the gate: it checks the vault ZDO and inventory. While the vault is open, Filter offers haulers
 * the first qualifying item instead of the stored worker filter. Adopt accepts a batch only when
 * every item qualifies and all share one prefab and world level.
 */
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Vault
{
    // Decides which item an unset Deephold adopts.
    internal static class VaultFill
    {
        internal static bool Open(ZDO z, Inventory inventory)
        {
            // Open needs an unset vault ZDO, an inventory that exists and is empty, and a stored
            // count that is not positive, so a vault with anything left in its store can't pick a
            // new item.
            return VaultHint.Unset(z) && inventory != null
                && inventory.NrOfItems() == 0
                && z.GetLong("fenvelor.vault.stored.v1", 0L) <= 0;
        }

        // Stackable, base-quality items without custom data qualify.
        internal static bool Qualifies(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab && item.m_shared != null
                && VaultRules.Qualifies(item.m_shared.m_maxStackSize, item.m_quality,
                    item.m_customData?.Count ?? 0);
        }

        // An open vault is offered the first qualifying item; otherwise the stored worker filter applies.
        internal static HaulerFilter Filter(ZDO z, Inventory inventory, IEnumerable<ItemDrop.ItemData> items)
        {
            if (!Open(z, inventory)) return WorkerChestFilter.Read(z);
            ItemDrop.ItemData first = items.FirstOrDefault(Qualifies);
            // If no item qualifies, the filter stays SelectedOnly with an empty list and so claims
            // nothing.
            var filter = new HaulerFilter { SelectedOnly = true };
            if (first != null) filter.Items.Add(first.m_dropPrefab.name);
            return filter;
        }

        internal static bool Adopt(IList<ItemDrop.ItemData> items, out string prefab, out int level)
        {
            prefab = null; level = 0;
            // A null or empty list fails with prefab null and level 0. Example: two stacks of one
            // prefab at world level 2 yield that prefab name and 2, while mixed world levels fail
            // at the next check.
            if (items == null || items.Count == 0 || !items.All(Qualifies)) return false;
            string first = items[0].m_dropPrefab.name;
            int world = items[0].m_worldLevel;
            if (items.Any(i => i.m_dropPrefab.name != first || i.m_worldLevel != world)) return false;
            prefab = first; level = world;
            return true;
        }
    }
}
