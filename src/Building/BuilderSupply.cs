/*
 * Works out which building materials a builder wants, counts what a station's linked chests hold,
 * and moves wanted materials from one chest into a worker's cargo. Want lists cross the wire as
 * packed bytes, and ReadWant rejects or filters anything malformed. Take plans the move with Plan
 * against copies, then records the operation id, chest snapshots and resulting cargo on the state
 * and saves them before calling Settle. A later Take that finds an operation id already set goes
 * straight to Settle rather than planning again. The commit is guarded by StillPlanned, which
 * reruns Plan from the recorded chest to check that the result has not changed.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Fenvelor.Building {
    internal static class BuilderSupply {
        /// <summary>
        /// Settle appends the slot identity to this key, so each slot's transfer gets its own
        /// receipt key.
        /// </summary>
        internal const string ReceiptKey = "fenvelor.builder.take.receipt.v1";
        internal const int Ahead = 12;
        // ---------------------------------------------------------------- wire format

        internal static byte[] PackWant(List<BuilderNeeds.Need> want) {
            // Layout is the count as an int, then each need's item string followed by its amount
            // int; ReadWant reads them back in the same order.
            var pkg = new ZPackage();
            pkg.Write(want.Count);
            foreach (BuilderNeeds.Need need in want) { pkg.Write(need.Item); pkg.Write(need.Amount); }
            return pkg.GetArray();
        }

        /// <summary>
        /// An empty list stands for every failure: null or fewer than 4 bytes (too short for the
        /// count), a count outside 0..64, or a read exception part way through.
        /// </summary>
        internal static List<BuilderNeeds.Need> ReadWant(byte[] bytes) {
            var want = new List<BuilderNeeds.Need>();
            if (bytes == null || bytes.Length < 4) return want;
            try {
                var pkg = new ZPackage(bytes);
                int count = pkg.ReadInt();
                // A count out of range discards the whole list, where a bad entry below only drops
                // that entry.
                if (count < 0 || count > 64) return new List<BuilderNeeds.Need>();
                for (int i = 0; i < count; i++) {
                    string item = pkg.ReadString();
                    int amount = pkg.ReadInt();
                    // Entries with an empty name, a name over 64 characters, or a non-positive
                    // amount are skipped one by one while the rest are kept.
                    if (item.Length > 0 && item.Length <= 64 && amount > 0)
                        want.Add(new BuilderNeeds.Need { Item = item, Amount = amount });
                }
            } catch (Exception ex) when (ex is System.IO.IOException || ex is System.IO.EndOfStreamException || ex is ArgumentException) {
                return new List<BuilderNeeds.Need>();
            }
            return want;
        }

        /// <summary>Everything the builder wants, combined by item.</summary>
        internal static List<BuilderNeeds.Need> Merge(List<BuilderNeeds.Need> first,
                                                              IEnumerable<BuilderNeeds.Need> extra) {
            // Matches are replaced with new Need values rather than changed in place, so the
            // caller's first list is left as it was. Example: first {Wood 5}, extra {Wood 3, Stone
            // 2} gives {Wood 8, Stone 2}; duplicates already inside first are not combined.
            var merged = first.Select(n => n).ToList();
            foreach (BuilderNeeds.Need n in extra) {
                int i = merged.FindIndex(a => a.Item == n.Item);
                if (i >= 0) merged[i] = new BuilderNeeds.Need { Item = n.Item, Amount = merged[i].Amount + n.Amount };
                else merged.Add(n);
            }
            return merged;
        }

        /// <summary>
        /// Count totals an item across every counted chest; First is the first chest not in use
        /// that holds it, or null if every chest holding it is busy.
        /// </summary>
        internal sealed class Holding {
            internal int Count;
            internal FarmStorageState.Link First;
        }

        /// <summary>
        /// Chests that cannot be reached are skipped, and so are chests that fail validation for
        /// reasons other than being in use or having a transfer pending. A chest that is not loaded
        /// sets unloaded so the caller can tell that the totals may be low. Items are keyed by
        /// their drop prefab name.
        /// </summary>
        internal static Dictionary<string, Holding> Stock(ZDO post, out bool unloaded) {
            unloaded = false;
            var stock = new Dictionary<string, Holding>();
            BuilderOutputs built = BuilderOutputs.Of(post);
            if (built == null) return stock;
            foreach (FarmStorageState.Link link in built.Chests) {
                if (BuilderScan.CantReach(link.Hint)) continue;
                string rejection = BuilderOutputs.Validate(post, link, out Container held);
                if (rejection == "Not loaded / missing") { unloaded = true; continue; }
                bool inUse = rejection == "Chest in use" || rejection == "Transfer pending";
                if (rejection != null && !inUse) continue;
                if (!held) continue;
                // The container is loaded before its items are read, so the counts come from its
                // current contents.
                held.Load();
                foreach (ItemDrop.ItemData item in held.GetInventory().GetAllItems()) {
                    if (!item.m_dropPrefab) continue;
                    var name = item.m_dropPrefab.name;
                    if (!stock.TryGetValue(name, out Holding have)) stock[name] = have = new Holding();
                    have.Count += item.m_stack;
                    // An occupied chest is not a source for a new trip, but its items still
                    // count toward this station's materials.
                    if (have.First == null && !inUse) have.First = link;
                }
            }
            return stock;
        }

        // ---------------------------------------------- what the trip carries, what it takes

        /// <summary>Transfers the wanted materials into the cargo, working against copies.
        /// Returns how many are taken; the cargo copy is replaced only when something is.</summary>
        internal static int Plan(Inventory chest, List<ItemDrop.ItemData> cargo,
                                         List<BuilderNeeds.Need> want,
                                         out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo) {
            // The chest and cargo passed in are never changed; if nothing is taken, afterCargo
            // stays an unchanged clone of the cargo.
            afterChest = FarmCargo.CopyInventory(chest);
            afterCargo = cargo.Select(i => i.Clone()).ToList();
            // Cargo with more than 10 entries returns 0 with both copies still untouched.
            if (cargo.Count > 10) return 0;
            // HaulerWork.Bag builds the working bag from the cargo, with a limit of 10.
            Inventory bag = HaulerWork.Bag(cargo, 10);
            int taken = 0;
            foreach (BuilderNeeds.Need need in want) {
                int left = need.Amount;
                // Largest stacks first — fewer slots, fewer touches of the chest.
                foreach (ItemDrop.ItemData item in afterChest.GetAllItems()
                             .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == need.Item)
                             .OrderByDescending(i => i.m_stack).ToList()) {
                    if (left <= 0) break;
                    ItemDrop.ItemData offered = item.Clone();
                    offered.m_stack = Math.Min(item.m_stack, left);
                    // The list Transfer returns is treated as what did not fit, so moved is the
                    // offered amount minus it.
                    List<ItemDrop.ItemData> accepted = FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { offered }, out _);
                    int carried = accepted.Sum(l => l.m_stack);
                    // Example: need 30 Wood, chest stacks 50 and 20. The 50 stack offers 30; if
                    // the bag fits only 12, then carried is 18, moved is 12 and left is 18, and
                    // the 20 stack then offers 18.
                    int moved = offered.m_stack - carried;
                    // If nothing fit, the next stack is still tried, since a different stack may
                    // merge into an existing slot.
                    if (moved <= 0) continue;
                    taken += moved;
                    left -= moved;
                    // A stack that moves in full is removed; otherwise its count in the chest copy
                    // is reduced by the amount moved.
                    if (moved == item.m_stack) afterChest.GetAllItems().Remove(item);
                    else item.m_stack -= moved;
                }
            }
            if (taken > 0) afterCargo = bag.GetAllItems().ToList();
            return taken;
        }

        internal static void Take(ZDO record, BuilderState s, BuilderNetwork.Command c) {
            BuilderState.Job job = s.Current;
            // A non-empty operation id means a recorded transfer is already pending, so it is
            // settled rather than planned again.
            bool settling = s.Operation != Guid.Empty;
            ZDO post = BuilderRecord.Post(s);
            Container chest = FarmStorage.Resolve(job.Chest);
            // -------------------------------------------------------------
            // The chest is no longer there: unloaded, removed, or never there.
            if (!chest) {
                // While settling, an unresolved chest keeps the recorded transfer so it can finish
                // once the chest loads.
                if (settling) { BuilderWork.Status(record, s, "Taking materials — chest not loaded here; transfer retained"); return; }
                // A stored identity within 2 units means the chest still exists and has only not
                // resolved yet; the job ends only if none is found.
                if (FarmStorage.Find(job.Chest.Position, 2f,
                                        "fenvelor.storage.identity.v1", job.Chest.Chest, job.Chest.Prefab) != null) {
                    BuilderWork.Status(record, s, "Waiting for the chest to load");
                    return;
                }
                BuilderWork.Done(record, s, "The chest is gone");
                return;
            }
            ZNetView view = WorkerContainerTransaction.View(chest);
            if (!view.IsOwner()) return;         // only the chest's owner may change it
            if (settling) { Settle(record, s, chest, c); return; }

            ZDO worker = BuilderRecord.Worker(record, s);
            // A gone command or a missing worker leaves without any status change.
            if (c.Gone || worker == null) return;
            // The target is re-validated too: a station that burned or was dismantled
            // while the worker walked is not delivered into.
            string rejection = BuilderOutputs.Validate(post, job.Chest, out _);
            if (rejection != null && rejection != "Chest in use" && rejection != "Transfer pending") {
                BuilderWork.Done(record, s, rejection + " — looking for materials elsewhere"); return;
            }
            // 16 is a squared distance, so the worker must be within 4 units; the settle guard
            // uses the same limit.
            if ((worker.GetPosition() - chest.transform.position).sqrMagnitude > 16f) {
                BuilderWork.Done(record, s, "Too far from the chest — searching again"); return;
            }
            // A player's hands on the chest are not ours to interrupt.
            if (chest.IsInUse()) { BuilderWork.Status(record, s, "Waiting for the chest (in use)"); return; }
            // Another worker's prepared transaction on this chest blocks this one until it
            // settles.
            if (WorkerResources.Prepared(view.GetZDO())) { BuilderWork.Status(record, s, "Waiting for the chest (another transfer is settling)"); return; }
            chest.Load();
            var want = ReadWant(job.Want);
            int taken = Plan(chest.GetInventory(), FarmCargo.Unpack(s.Cargo), want,
                out Inventory after, out List<ItemDrop.ItemData> afterCargo);
            if (taken == 0 && BuilderWork.FreeSlots(FarmCargo.Unpack(s.Cargo)) == 0) {
                // The bag is full: carry what it has to the station now. The reservation
                // releases here, because nothing will be taken.
                BuilderScan.Release(job.Target, s.Worker);
                s.Current = null;
                BuilderWork.BeginDeliver(record, s, post);
                return;
            }
            // Free slots with nothing taken means the chest holds none of the wanted items in a
            // form that fits.
            if (taken == 0) { BuilderWork.Done(record, s, "Nothing it needs left in " + HaulerUI.ChestName(job.Chest, chest)); return; }
            // -------------------------------------------------------------
            // The transfer is recorded before it is settled.
            s.Operation = Guid.NewGuid();
            s.Before = FarmCargo.InventoryBytes(chest.GetInventory());
            s.After = FarmCargo.InventoryBytes(after);
            s.CargoAfter = FarmCargo.Pack(afterCargo);
            // Found keeps the planned count for the completion message, since the state is cleared
            // before that message is built.
            job.Found = taken;
            s.Status = "Taking materials from " + HaulerUI.ChestName(job.Chest, chest);
            BuilderRecord.Save(record, s);
            Settle(record, s, chest, c);
        }

        /// <summary>Settling a material transfer: it commits only while the worker is alive,
        /// near the chest and the plan still holds.</summary>
        private static void Settle(ZDO record, BuilderState s, Container chest, BuilderNetwork.Command c) {
            BuilderState.Job job = s.Current;
            // The auxiliary payload carries the worker id and then the operation id, and is passed
            // to Commit with the receipt.
            ZPackage auxiliary = new ZPackage();
            HaulerState.WriteGuid(auxiliary, s.Worker);
            HaulerState.WriteGuid(auxiliary, s.Operation);
            bool settled = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation,
                c.Until, s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), auxiliary.GetArray(),
                () => {
                    ZDO current = BuilderRecord.Worker(record, s);
                    // A health value of 60 is used when the worker record has none, so only a
                    // stored value at or below zero fails the check.
                    return !c.Gone && current != null && current.GetFloat(ZDOVars.s_health, 60f) > 0f
                           && (current.GetPosition() - chest.transform.position).sqrMagnitude <= 16f
                           && StillPlanned(s, chest.GetInventory());
                }, out bool committed, out string reason);
            // Neither settled nor committed: the transfer stays recorded and only the reason is
            // shown, so a later call retries it.
            if (!settled && !committed) { BuilderWork.Status(record, s, reason); return; }
            int taken = job.Found;
            // The cargo changes only when the chest change really went through; a cancelled commit
            // keeps the old cargo.
            if (settled) s.Cargo = s.CargoAfter;
            // Clearing the transaction lets the next Take plan afresh instead of settling again.
            s.ClearTransaction();
            BuilderWork.Done(record, s, settled ? "Took " + taken + " materials" : "Materials left in the chest (transfer cancelled before item changes)");
        }

        /// <summary>The guard function: planning again from the recorded chest still takes
        /// materials and yields the recorded chest and cargo.</summary>
        private static bool StillPlanned(BuilderState s, Inventory chest) {
            // The recorded chest is rebuilt with the live chest's width and height so that Plan
            // runs on the same grid.
            Inventory expected = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
            List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo);
            // Cargo that has changed since recording gives a different packed result and fails the
            // guard, as does a plan that would now take nothing.
            return Plan(expected, cargo, ReadWant(s.Current.Want), out Inventory next, out List<ItemDrop.ItemData> nextCargo) > 0
                   && FarmCargo.Equal(FarmCargo.InventoryBytes(next), s.After)
                   && FarmCargo.Equal(FarmCargo.Pack(nextCargo), s.CargoAfter);
        }
    }
}
