using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Vault
{
    /// <summary>
    /// A single-item vault: one prefab at one world level, kept in a 24-cell grid eight wide plus a
    /// backlog counted on the ZDO, sized in stacks by linked upgrades within 5 units.
    /// </summary>
    internal sealed class VaultChest : MonoBehaviour
    {
        internal const string IdentityKey = "fenvelor.vault.identity.v1";
        internal const string ItemKey = "fenvelor.vault.item.v1";
        internal const string LevelKey = "fenvelor.vault.level.v1";
        internal const string StoredKey = "fenvelor.vault.stored.v1";
        internal const string CapacityKey = "fenvelor.vault.capacity.v1";
        private const string ClearRpc = "Fenvelor_VaultClear";
        /// <summary>
        /// Names this instance as holder of the worker-resource lock while it rewrites the grid.
        /// </summary>
        private readonly Guid settler = Guid.NewGuid();

        /// <summary>
        /// Every live vault, searched by For(Inventory); entries join in Awake and leave in
        /// OnDestroy.
        /// </summary>
        internal static readonly List<VaultChest> Loaded = new List<VaultChest>();

        private ZNetView view;
        private Container chest;
        private float nextCapacity;
        private float nextNudge;

        internal Container Chest { get { return chest; } }
        internal ZDO Zdo { get { return view != null && view.IsValid() ? view.GetZDO() : null; } }
        /// <summary>The one prefab this vault holds, empty until the first item arrives.</summary>
        internal string Item { get { return (Zdo == null ? null : Zdo.GetString(ItemKey, "")) ?? ""; } }
        internal int ItemLevel { get { return Zdo == null ? 0 : Zdo.GetInt(LevelKey, 0); } }
        /// <summary>The part of the held total that is not in the grid.</summary>
        internal long Stored { get { return Math.Max(0L, Zdo == null ? 0L : Zdo.GetLong(StoredKey, 0L)); } }
        /// <summary>This vault's capacity in stacks, refreshed every couple of seconds from the
        /// upgrades standing around it.</summary>
        internal int CapacityStacks { get { return Zdo == null ? VaultRules.LevelStacks[0] : Zdo.GetInt(CapacityKey, VaultRules.LevelStacks[0]); } }
        /// <summary>The durable random key naming this structure.</summary>
        internal string Identity { get { return (Zdo == null ? null : Zdo.GetString(IdentityKey, "")) ?? ""; } }
        /// <summary>
        /// Null until an item is chosen or when the name is not in ObjectDB.
        /// </summary>
        internal GameObject ItemPrefab { get { return Item.Length > 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Item) : null; } }
        internal int StackSize
        {
            get
            {
                GameObject prefab = ItemPrefab;
                // At least 1, so capacity and layout math never divide or multiply by zero.
                return prefab == null ? 1 : Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            }
        }
        /// <summary>The amount in the slots alone; the rest is the backlog.</summary>
        private long SlotAmount
        {
            get { return chest == null || chest.GetInventory() == null ? 0L : chest.GetInventory().GetAllItems().Sum(i => (long)i.m_stack); }
        }
        /// <summary>
        /// The held amount is the grid plus the backlog; capacity and the accept test use this
        /// figure.
        /// </summary>
        internal long Total { get { return SlotAmount + Stored; } }

        internal static VaultChest For(Container container)
        {
            return container == null ? null : container.GetComponent<VaultChest>();
        }

        /// <summary>The Deephold whose slots a grid belongs to.</summary>
        internal static VaultChest For(Inventory inventory)
        {
            if (inventory == null) { return null; }
            foreach (VaultChest chest in Loaded)
            {
                if (chest != null && chest.chest != null && chest.chest.GetInventory() == inventory) { return chest; }
            }
            return null;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            chest = GetComponent<Container>();
            // Ghost copies and views without a valid ZDO or container never register, join Loaded
            // or settle.
            if (view == null || !view.IsValid() || view.m_ghost || chest == null) { return; }
            view.Register(ClearRpc, new Action<long>(RpcClear));
            Loaded.Add(this);
            // Settles once a second, starting one second after load.
            InvokeRepeating(nameof(Settle), 1f, 1f);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        /// <summary>The guard a put decides on, ahead of the game moving anything.</summary>
        internal bool MayPut(ItemDrop.ItemData item, out string refusal)
        {
            refusal = null;
            ZDO zdo = Zdo;
            // A missing ZDO or drop prefab means the vault cannot judge the item, so the put is
            // refused.
            if (zdo == null || item == null || item.m_dropPrefab == null) { refusal = "The Deephold isn't ready; open it again"; return false; }
            if (!VaultRules.Qualifies(item.m_shared.m_maxStackSize, item.m_quality, item.m_customData == null ? 0 : item.m_customData.Count))
            {
                refusal = "A Deephold holds only plain stackable items";
                return false;
            }
            if (Item.Length == 0)
            {
                // Choosing the held item is left to the owner.
                if (!view.IsOwner()) { refusal = "Open the Deephold again"; return false; }
                // An item is chosen only when the grid and the backlog are both empty; otherwise
                // old contents would be held under a new name.
                if (!VaultRules.Empty(chest.GetInventory().NrOfItems(), Stored))
                {
                    refusal = "Empty the Deephold first";
                    return false;
                }
                zdo.Set(ItemKey, item.m_dropPrefab.name);
                zdo.Set(LevelKey, item.m_worldLevel);
                return true;
            }
            if (!Matches(item)) { refusal = "This Deephold holds only " + ItemName(); return false; }
            // Fullness compares the held total to the stack capacity and the backlog to its own
            // limit, both from the current stack count and stack size.
            int stacks = CapacityStacks, size = StackSize;
            if (!VaultRules.Accepts(true, Total, VaultRules.Capacity(stacks, size), Stored, VaultRules.StoreLimit(stacks, size))) { refusal = "This Deephold is full"; return false; }
            return true;
        }

        internal bool Matches(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null
                && VaultRules.Matches(item.m_dropPrefab.name, item.m_worldLevel, item.m_quality, item.m_customData == null ? 0 : item.m_customData.Count, Item, ItemLevel);
        }

        internal string ItemName()
        {
            GameObject prefab = ItemPrefab;
            return prefab == null || Localization.instance == null ? Item : Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        internal string Title()
        {
            return VaultRules.Title(Item.Length > 0 ? ItemName() : null, Total, CapacityStacks, StackSize);
        }

        internal string WindowLine()
        {
            return VaultRules.WindowLine(Item.Length > 0 ? ItemName() : null, Total, CapacityStacks, StackSize);
        }

        /// <summary>Settles early when the first slot holds less than it could, at most every 0.2 seconds.</summary>
        internal void Nudge()
        {
            Inventory inventory = chest == null ? null : chest.GetInventory();
            if (inventory == null || Time.time < nextNudge || Item.Length == 0) { return; }
            // Nothing to do when the first slot already holds a full stack, or the whole total if
            // that is smaller.
            if ((inventory.GetItemAt(0, 0) == null ? 0 : inventory.GetItemAt(0, 0).m_stack) >= Math.Min(StackSize, Total)) { return; }
            // The 0.2 second spacing keeps repeated nudges from settling on every call.
            nextNudge = Time.time + 0.2f;
            Settle();
        }

        /// <summary>Keeps each vault tiered to what stands around it, lays out its grid and backlog,
        /// and writes the hauler filter that says whether it still accepts.</summary>
        private void Settle()
        {
            ZDO zdo = Zdo;
            Inventory inventory = chest == null ? null : chest.GetInventory();
            if (zdo == null || !view.IsOwner() || inventory == null) { return; }
            // Every structure carries a durable random key.
            if (zdo.GetString(IdentityKey, "").Length == 0) { zdo.Set(IdentityKey, Guid.NewGuid().ToString("N")); }
            if (Time.time >= nextCapacity)
            {
                // The upgrade census is heavier, so it runs at most every two seconds while the
                // layout settles every second.
                nextCapacity = Time.time + 2;
                RefreshCapacity(zdo);
            }
            // Skips settling while another worker holds the resources or a drag is open on this
            // chest.
            if (Farming.WorkerResources.Prepared(zdo) || Dragging()) { return; }
            GameObject prefab = ItemPrefab;
            bool nameKnown = Item.Length > 0 && prefab != null;
            string identified;
            int identifiedLevel;
            // A chest holding loose items but no name adopts one from its stacks.
            if (Item.Length == 0 && Stored == 0 && VaultFill.Adopt(inventory.GetAllItems(), out identified, out identifiedLevel))
            {
                zdo.Set(ItemKey, identified);
                zdo.Set(LevelKey, identifiedLevel);
                prefab = ItemPrefab;
                nameKnown = Item.Length > 0 && prefab != null;
            }
            if (nameKnown)
            {
                // A foreign item in the grid stops the layout and closes the chest to haulers
                // until it is removed.
                if (inventory.GetAllItems().Any(item => !Matches(item))) { WriteFilter(zdo, false); return; }
                // A slot is addressed as y * 8 + x, so the grid must be a true view of
                // disjoint cells inside the eight-wide chest.
                int[] placed = new int[24];
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    int cell = item.m_gridPos.y * 8 + item.m_gridPos.x;
                    // Any stack out of the eight-wide grid, past 24 cells or sharing a cell leaves
                    // the layout untouched this round.
                    if (item.m_gridPos.x < 0 || item.m_gridPos.x >= 8 || cell < 0 || cell >= placed.Length || placed[cell] != 0) { return; }
                    placed[cell] = item.m_stack;
                }
                int size = StackSize; long backlog = Stored;
                int[] target;
                long shorts;
                // Layout errors are logged and the chest stops accepting instead of breaking the
                // repeating settle.
                try { target = VaultRules.Layout(placed, backlog, size, VaultRules.StoreLimit(CapacityStacks, size), out shorts); }
                catch (Exception reason) when (reason is ArgumentException || reason is InvalidOperationException)
                {
                    Jotunn.Logger.LogWarning("Deephold " + zdo.m_uid + " not settled: " + reason.Message);
                    WriteFilter(zdo, false);
                    return;
                }
                // Writes only when the backlog or some cell differs, so a settled vault costs no
                // ZDO or save traffic.
                if (shorts != backlog || !target.SequenceEqual(placed))
                {
                    Apply(zdo, inventory, prefab, placed, target, backlog, shorts);
                }
            }
            WriteFilter(zdo, VaultRules.Accepts(nameKnown, Total, VaultRules.Capacity(CapacityStacks, StackSize), Stored, VaultRules.StoreLimit(CapacityStacks, StackSize)));
        }

        /// <summary>A drag in progress owns its cell: the drag's item sits in none of the
        /// chest's slots, and moving the grid underneath it would make the drop land wrong.</summary>
        private bool Dragging()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && gui.m_currentContainer == chest && (gui.m_dragItem != null || gui.m_splitItem != null);
        }

        /// <summary>Rewrites the grid to the target layout and records the new backlog, refusing
        /// any change that would alter the held total.</summary>
        private void Apply(ZDO zdo, Inventory inventory, GameObject prefab, int[] slots, int[] target, long stored, long store)
        {
            // The old grid plus backlog must equal the new grid plus backlog, e.g. slots 50+30
            // with 0 stored may become 80 in one slot with 0 stored, never 80 with 10.
            if (slots.Sum(n => (long)n) + stored != target.Sum(n => (long)n) + store)
            {
                // Refusing here keeps the record and the inventory unchanged.
                Jotunn.Logger.LogError("Deephold " + zdo.m_uid + " settle would change its total; nothing written");
                return;
            }
            // New stacks are built before the lock is taken, so the locked section only moves
            // references.
            Dictionary<int, ItemDrop.ItemData> created = new Dictionary<int, ItemDrop.ItemData>();
            for (int cell = 0; cell < 24; cell++)
            {
                if (target[cell] > 0 && inventory.GetItemAt(cell % 8, cell / 8) == null)
                {
                    created[cell] = NewStack(prefab, target[cell], cell % 8, cell / 8);
                }
            }
            Guid owner = Guid.NewGuid();
            // The lock lasts five seconds of network time; if another holder has it, nothing is
            // changed this round.
            if (!Farming.WorkerResources.TryAcquire(zdo, settler, owner, ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerSecond * 5, false)) { return; }
            // Marks the chest as being rewritten so harvest work can see these inventory edits as
            // settling.
            Farming.FarmHarvestWork.Mutating.Add(chest);
            try
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int cell = 0; cell < 24; cell++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(cell % 8, cell / 8);
                    if (target[cell] == 0)
                    {
                        if (item != null) { items.Remove(item); }
                        continue;
                    }
                    if (item != null) { item.m_stack = target[cell]; }
                    else { items.Add(created[cell]); }
                }
                zdo.Set(StoredKey, store);
            }
            finally
            {
                Farming.FarmHarvestWork.Mutating.Remove(chest);
                Farming.WorkerResources.Release(zdo, settler, owner);
            }
            // Change and save come after the release, so listeners see the finished grid.
            inventory.Changed(false, false);
            chest.Save();
        }

        private ItemDrop.ItemData NewStack(GameObject prefab, int amount, int x, int y)
        {
            // Each new stack clones the prefab's item data, so created stacks never share one data
            // object.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            item.m_worldLevel = ItemLevel;
            item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        private void WriteFilter(ZDO zdo, bool accepts)
        {
            HaulerFilter filter = VaultRules.Filter(Item, accepts);
            HaulerFilter current = HaulerFilter.Read(zdo.GetByteArray("fenvelor.chest.hauler.filter.v1", null));
            // An unchanged rule set is not rewritten, so haulers do not see a new revision.
            if (current != null && current.SameRules(filter)) { return; }
            // The revision counts up from 1 and wraps back to 1 instead of overflowing at
            // long.MaxValue.
            filter.Revision = current == null || current.Revision == long.MaxValue ? 1 : current.Revision + 1;
            zdo.Set("fenvelor.chest.hauler.filter.v1", filter.Serialize());
        }

        private void RefreshCapacity(ZDO zdo)
        {
            string identity = zdo.GetString(IdentityKey, "");
            // Without an identity no upgrade can be linked yet, so the capacity stays as it is.
            if (identity.Length == 0) { return; }
            List<int> lent = new List<int>();
            List<ZDO> loaded = new List<ZDO>();
            // A chest keeps its capacity when a census does not complete.
            for (int i = 0; i < VaultRegistration.UpgradeNames.Length; i++)
            {
                // One search per upgrade type; any incomplete search drops the whole refresh.
                if (Farming.FarmCensus.CollectPrefab(transform.position, 5f, VaultRegistration.UpgradeNames[i].GetStableHashCode(), loaded) != Farming.FarmCensus.State.Ready) { return; }
                // Only an upgrade linked to this chest's own identity counts.
                if (loaded.Any(record => record != null && record.IsValid() && record.GetString("fenvelor.vault.upgrade.vault.v1", "") == identity)) { lent.Add(i + 1); }
            }
            // Upgrade levels are 1-based by their place in UpgradeNames; the best linked level
            // picks the stack count.
            int capacity = VaultRules.CapacityStacks(VaultRules.BestLevel(lent));
            if (zdo.GetInt(CapacityKey, VaultRules.LevelStacks[0]) != capacity) { zdo.Set(CapacityKey, capacity); }
        }

        /// <summary>Asks the owner to forget the held item.</summary>
        internal void RequestClear()
        {
            // The request goes to the owner, who alone decides whether clearing is allowed.
            if (Zdo != null) { view.InvokeRPC(ClearRpc, Array.Empty<object>()); }
        }

        /// <summary>The owner forgets the held item, but only when the vault is still empty.</summary>
        private void RpcClear(long sender)
        {
            ZDO zdo = Zdo;
            if (zdo == null || !view.IsOwner() || chest == null) { return; }
            // The panel button's own check, answered again by the writer rather than believed: a
            // hauler's delivery may already have entered between the walk that offered the button
            // and this word arriving, and forgetting the item then would strand what it held.
            if (!VaultRules.Empty(chest.GetInventory().NrOfItems(), Stored)) { return; }
            zdo.Set(ItemKey, "");
            zdo.Set(LevelKey, 0);
            // Once forgotten, the vault is closed to haulers until a new item is chosen.
            WriteFilter(zdo, false);
        }
    }
}
