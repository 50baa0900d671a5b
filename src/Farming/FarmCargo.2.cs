/*
 * Serializes harvested item lists into a bounded byte format, reads them back with strict
 * validation, and moves them into a container inventory. Pack writes schema 1, the current item
 * version, a count and one length-prefixed item blob per entry. Unpack throws on anything it
 * cannot consume exactly, instead of dropping data. Inventory snapshots from InventoryBytes are
 * compared with SameInventory, which ignores the leading version int, and Evidence uses those
 * comparisons to decide whether a deposit happened. Identity and StackIdentity give normalized
 * item bytes, so Transfer can merge items into existing stacks before it uses empty slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmCargo
    {
        /// <summary>
        /// Upper bound for a packed cargo blob, a single entry read by ReadBytes and a restored
        /// inventory; Pack throws rather than go over it.
        /// </summary>
        internal const int MaxBytes = 16777216;
        /// <summary>
        /// KnownVersion accepts this item version alongside the running one, so blobs and
        /// inventories written with it still load.
        /// </summary>
        internal const int OldItemVersion = 109;
        internal enum DepositEvidence { Receipt, Before, After, Ambiguous }
        private static int itemVersion;
        internal static int ItemVersion
        {
            // Found once by saving an empty 1x1 inventory and reading its first int, the version
            // the inventory save writes; the result is cached in itemVersion, where 0 means not
            // yet read.
            get { return itemVersion == 0 ? itemVersion = BitConverter.ToInt32(InventoryBytes(new Inventory("Fenvelor item version", null, 1, 1)), 0) : itemVersion; }
        }
        internal static bool KnownVersion(int version) { return version == OldItemVersion || version == ItemVersion; }
        /// <summary>
        /// True for a zero-length blob, or for exactly the 12-byte header Pack writes for no items:
        /// schema 1, a known version and count 0. A null array is not empty.
        /// </summary>
        internal static bool Empty(byte[] bytes) { return bytes != null && (bytes.Length == 0 || (bytes.Length == 12 && BitConverter.ToInt32(bytes, 0) == 1 && KnownVersion(BitConverter.ToInt32(bytes, 4)) && BitConverter.ToInt32(bytes, 8) == 0)); }
        internal static byte[] Pack(IList<ItemDrop.ItemData> items)
        {
            // Unpack and Empty read schema, version and count in this order, so the header order
            // must not change.
            var p = new ZPackage(); p.Write(1); p.Write(ItemVersion); p.Write(items.Count);
            foreach (ItemDrop.ItemData item in items)
            {
                // Items without a drop prefab or with a non-positive stack could not be restored
                // by Unpack, so they are rejected before anything is returned.
                if (item == null || !item.m_dropPrefab || item.m_stack <= 0) throw new InvalidDataException("Invalid cargo item");
                var entry = new ZPackage(); item.Save(entry); p.Write(entry.GetArray());
            }
            byte[] bytes = p.GetArray();
            // The size is checked on the finished array, so a cargo list that is too large fails
            // as a whole rather than being cut short.
            if (bytes.Length > MaxBytes) throw new InvalidDataException("Cargo serialization limit exceeded; harvest must remain unresolved, never truncate");
            return bytes;
        }
        internal static List<ItemDrop.ItemData> Unpack(byte[] bytes)
        {
            // Null or empty input means no cargo, which matches Empty.
            if (bytes == null || bytes.Length == 0) return new List<ItemDrop.ItemData>();
            if (bytes.Length > MaxBytes) throw new InvalidDataException("Oversized cargo");
            var root = new ZPackage(bytes);
            if (root.ReadInt() != 1) throw new InvalidDataException("Unknown cargo schema");
            int version = root.ReadInt();
            if (!KnownVersion(version)) throw new InvalidDataException("Unknown cargo schema");
            int count = root.ReadInt();
            // Bounds the count by the blob size so a corrupt header cannot drive a huge loop; for
            // example, a 96-byte blob allows at most 12 entries.
            if (count < 0 || count > bytes.Length / 8) throw new InvalidDataException("Invalid cargo count");
            var result = new List<ItemDrop.ItemData>();
            for (int i = 0; i < count; i++)
            {
                var entry = new ZPackage(ReadBytes(root));
                (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(entry, (Version.Item)version);
                GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                // An entry fails if its prefab is unknown to ObjectDB or if bytes are left over in
                // it; throwing leaves the caller's blob untouched instead of returning a partial
                // list.
                if (prefab == 0 || item == null || !drop || item.m_stack <= 0 || entry.GetPos() != entry.Size()) throw new InvalidDataException("Cargo prefab/data unavailable; original bytes retained");
                // The drop prefab and shared data are taken from the registered prefab, not from
                // the blob.
                item.m_dropPrefab = go; item.m_shared = drop.m_itemData.m_shared;
                result.Add(item);
            }
            // Bytes after the last entry mean the count and the data disagree.
            if (root.GetPos() != root.Size()) throw new InvalidDataException("Trailing cargo data");
            return result;
        }
        /// <summary>
        /// Reads an int length and then that many bytes, refusing negative lengths, lengths above
        /// MaxBytes and lengths past the end of the package.
        /// </summary>
        internal static byte[] ReadBytes(ZPackage p)
        { int length = p.ReadInt(); if (length < 0 || length > MaxBytes || length > p.Size() - p.GetPos()) throw new InvalidDataException("Invalid blob length"); return p.ReadByteArray(length); }
        /// <summary>
        /// Byte-wise comparison in which null never equals anything, not even another null.
        /// </summary>
        internal static bool Equal(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            if (ReferenceEquals(a, b)) return true;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Picks the strongest proof of a deposit. A receipt equal to the expected bytes wins even
        /// when the inventory matches neither snapshot. Otherwise the current inventory is matched
        /// against the pre-deposit snapshot first, so when before and after are identical the
        /// result is Before, never After.
        /// </summary>
        internal static DepositEvidence Evidence(byte[] current, byte[] before, byte[] after, byte[] receipt, byte[] expected)
        {
            if (Equal(receipt, expected)) return DepositEvidence.Receipt;
            if (SameInventory(current, before)) return DepositEvidence.Before;
            if (SameInventory(current, after)) return DepositEvidence.After;
            return DepositEvidence.Ambiguous;
        }
        /// <summary>
        /// Equal bytes match outright. Otherwise both arrays must start with a known version int
        /// and agree on every byte after it, so contents saved under OldItemVersion match the same
        /// contents saved under the current version.
        /// </summary>
        internal static bool SameInventory(byte[] a, byte[] b)
        {
            if (Equal(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length || a.Length < 4 || !KnownVersion(BitConverter.ToInt32(a, 0)) || !KnownVersion(BitConverter.ToInt32(b, 0))) return false;
            for (int i = 4; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Serializes a clone with stack, grid position, equipped and picked-up state reset, so two
        /// items that differ only in those fields give identical bytes.
        /// </summary>
        internal static byte[] Identity(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone(); copy.m_stack = 1; copy.m_gridPos = new Vector2i(0, 0); copy.m_equipped = false; copy.m_pickedUp = false;
            var p = new ZPackage(); copy.Save(p); return p.GetArray();
        }
        /// <summary>
        /// Also clears the cheated flag so cheated and normal items of one kind count as stackable;
        /// Transfer then carries the flag onto the target stack.
        /// </summary>
        internal static byte[] StackIdentity(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone(); copy.m_cheated = false; return Identity(copy);
        }
        internal static byte[] InventoryBytes(Inventory inventory) { var p = new ZPackage(); inventory.Save(p); return p.GetArray(); }
        internal static Inventory RestoreInventory(byte[] bytes, int width, int height)
        {
            // Six bytes is the smallest possible header: the version int plus the ushort item
            // count.
            if (bytes == null || bytes.Length < 6 || bytes.Length > MaxBytes || width <= 0 || height <= 0) throw new InvalidDataException("Invalid prepared inventory");
            var p = new ZPackage(bytes);
            int version = p.ReadInt();
            if (!KnownVersion(version)) throw new InvalidDataException("Unknown prepared inventory version");
            int count = p.ReadUShort();
            // The long multiply keeps width*height from overflowing; the count may not exceed the
            // grid cells or one item per 8 bytes.
            if (count > (long)width * height || count > bytes.Length / 8) throw new InvalidDataException("Invalid prepared inventory count");
            var result = new Inventory("Fenvelor container transaction", null, width, height);
            var positions = new HashSet<Vector2i>();
            for (int i = 0; i < count; i++)
            {
                (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(p, (Version.Item)version);
                GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                // Each item must come from a registered prefab, fit its stack limit and sit on a
                // distinct cell inside the grid; positions rejects a second item on the same cell.
                if (prefab == 0 || item == null || !drop || drop.m_itemData.m_shared == null || item.m_stack <= 0 || item.m_stack > drop.m_itemData.m_shared.m_maxStackSize || item.m_gridPos.x < 0 || item.m_gridPos.x >= width || item.m_gridPos.y < 0 || item.m_gridPos.y >= height || !positions.Add(item.m_gridPos)) throw new InvalidDataException("Prepared inventory item unavailable or invalid");
                item.m_dropPrefab = go; item.m_shared = drop.m_itemData.m_shared;
                result.GetAllItems().Add(item);
            }
            // Saving the rebuilt inventory again must reproduce the input apart from the version
            // int, so any field the load dropped or changed aborts the restore.
            if (p.GetPos() != p.Size() || !SameInventory(InventoryBytes(result), bytes)) throw new InvalidDataException("Prepared inventory cannot be restored losslessly");
            return result;
        }
        internal static Inventory CopyInventory(Inventory inventory)
        { var copy = new Inventory("Fenvelor transfer plan", null, inventory.GetWidth(), inventory.GetHeight()); copy.GetAllItems().AddRange(inventory.GetAllItems().Select(i => i.Clone())); return copy; }
        /// <summary>
        /// Turns (prefab, count) loot pairs into stacks. The total is the count times the prefab's
        /// own stack, computed with checked so an overflow throws, and is then split by the stack
        /// limit. For example, 3 drops of a 20-stack with limit 50 give 60 items as stacks of 50
        /// and 10; a count of 0 gives none.
        /// </summary>
        internal static List<ItemDrop.ItemData> FromDrops(List<KeyValuePair<GameObject, int>> drops, bool cheated)
        {
            var result = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<GameObject, int> drop in drops)
            {
                if (drop.Value < 0 || !drop.Key || !drop.Key.GetComponent<ItemDrop>()) throw new InvalidDataException("Unsupported native loot entry");
                ItemDrop.ItemData source = drop.Key.GetComponent<ItemDrop>().m_itemData;
                int total = checked(drop.Value * source.m_stack);
                // With a limit below 1 each new stack would be 0 and the loop below would never
                // end.
                if (source.m_shared.m_maxStackSize < 1) throw new InvalidDataException("Invalid native stack limit");
                while (total > 0)
                {
                    ItemDrop.ItemData stack = source.Clone();
                    stack.m_dropPrefab = drop.Key; stack.m_stack = Math.Min(total, stack.m_shared.m_maxStackSize);
                    stack.m_worldLevel = (byte)Game.m_worldLevel; stack.m_cheated = cheated;
                    result.Add(stack); total -= stack.m_stack;
                }
            }
            return result;
        }
        /// <summary>
        /// Works on clones of each cargo item, so the cargo list itself is not changed. Returns
        /// what did not fit and reports what was delivered through moved.
        /// </summary>
        internal static List<ItemDrop.ItemData> Transfer(Inventory destination, List<ItemDrop.ItemData> cargo, out List<ItemDrop.ItemData> moved)
        {
            moved = new List<ItemDrop.ItemData>();
            var remaining = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData original in cargo)
            {
                ItemDrop.ItemData source = original.Clone();
                int requested = source.m_stack;
                byte[] sourceIdentity = StackIdentity(source);
                // Matching stacks already in the destination are topped up first. For example, 70
                // items against a stack holding 40 of 50 merge 10, which leaves 60 for new slots.
                foreach (ItemDrop.ItemData target in destination.GetAllItems())
                    if (source.m_stack != 0 && Equal(StackIdentity(target), sourceIdentity))
                    {
                        int accepted = Math.Min(source.m_stack, Math.Max(0, target.m_shared.m_maxStackSize - target.m_stack));
                        // A target stack becomes cheated as soon as any cheated items are merged
                        // into it.
                        if (accepted > 0 && source.m_cheated) target.m_cheated = true;
                        target.m_stack += accepted; source.m_stack -= accepted;
                    }
                while (source.m_stack > 0)
                {
                    Vector2i place = destination.FindEmptySlot(false);
                    // With no empty slot left, the rest stays in source and ends up in remaining.
                    if (place.x < 0) break;
                    ItemDrop.ItemData fresh = source.Clone(); fresh.m_stack = Math.Min(source.m_stack, source.m_shared.m_maxStackSize);
                    // Guards against a zero stack limit, which would otherwise make this loop run
                    // forever.
                    if (fresh.m_stack <= 0) throw new InvalidDataException("Invalid cargo stack size");
                    fresh.m_gridPos = place; fresh.m_equipped = false;
                    destination.GetAllItems().Add(fresh); source.m_stack -= fresh.m_stack;
                }
                if (source.m_stack > 0) remaining.Add(source);
                // moved gets a clone of the original carrying the delivered amount, and only when
                // at least one item went in.
                if (requested > source.m_stack)
                {
                    ItemDrop.ItemData delivered = original.Clone();
                    delivered.m_stack = requested - source.m_stack;
                    moved.Add(delivered);
                }
            }
            return remaining;
        }
    }
}
