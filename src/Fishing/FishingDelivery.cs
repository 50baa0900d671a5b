/*
 * Moves a Netcaster's caught fish from its cargo into a linked chest through a two-phase container
 * transaction. Plan simulates the deposit on a copy of the chest, keeping bait in the cargo and
 * putting back any fish that did not fit. Settle commits the saved before and after chest bytes
 * through WorkerContainerTransaction.Commit. At commit time, its callback checks the worker, the
 * post link and DepositStillAllowed, which replays Plan against the saved pre-transfer chest.
 * Afterwards the worker either idles for a retry while fish remain or has its work reset.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Fishing
{
    internal static class FishingDelivery
    {
        internal const string ReceiptKey = "fenvelor.fishing.chest.receipt.v1";

        internal static List<ItemDrop.ItemData> Fish(List<ItemDrop.ItemData> cargo)
        {
            return cargo.Where(i => !FishingCatalog.IsBait(i)).ToList();
        }

        internal static List<ItemDrop.ItemData> Bait(List<ItemDrop.ItemData> cargo)
        {
            return cargo.Where(FishingCatalog.IsBait).ToList();
        }

        /// <summary>
        /// Returns true when the chest filter rejected any fish. The deposit goes into a copy made
        /// by CopyInventory, and afterCargo lists the bait first, then the leftover fish.
        /// </summary>
        internal static bool Plan(FishingState s, ZDO chestZdo, Inventory chest, out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo)
        {
            afterChest = FarmCargo.CopyInventory(chest);
            var cargo = FarmCargo.Unpack(s.Cargo);
            // More than 10 stacks means the saved cargo does not match the capacity, so planning
            // stops with an exception instead of producing a result.
            if (cargo.Count > 10) throw new InvalidDataException("Netcaster cargo exceeds saved capacity; retained");
            List<ItemDrop.ItemData> rejected;
            var leftover = WorkerChestFilter.Deposit(chestZdo, afterChest, Fish(cargo).Select(i => i.Clone()).ToList(), out rejected);
            afterCargo = Bait(cargo).Concat(leftover).ToList();
            return rejected.Count > 0;
        }

        /// <summary>
        /// The replay starts from s.Before restored at the live chest's size and must reproduce
        /// s.After and s.CargoAfter byte for byte. A null filter, or one whose revision differs
        /// from s.FilterRevision, refuses the deposit. Plan's return value is part of the
        /// conjunction, so this passes only when the replay reports rejected fish.
        /// </summary>
        internal static bool DepositStillAllowed(FishingState s, ZDO chestZdo, Inventory chest, HaulerFilter filter)
        {
            if (filter == null || filter.Revision != s.FilterRevision) return false;
            var expected = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
            Inventory after; List<ItemDrop.ItemData> cargo;
            return Plan(s, chestZdo, expected, out after, out cargo)
                && FarmCargo.Equal(FarmCargo.InventoryBytes(after), s.After)
                && FarmCargo.Equal(FarmCargo.Pack(cargo), s.CargoAfter);
        }

        /// <summary>
        /// The chest must lie within the post's radius, and the linked player needs chest access
        /// plus settings access at both the chest and the post.
        /// </summary>
        internal static bool Allowed(ZDO post, FarmStorageState.Link link, Container chest)
        {
            if (post == null || link == null || !chest) return false;
            var radius = FishingPost.Radius(post); var center = post.GetPosition();
            return FishingPost.Inside(center, chest.transform.position, radius)
                && chest.CheckAccess(link.Player) && FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) && FarmSettingsNetwork.HasAccess(center, link.Player);
        }

        internal static void Settle(ZDO record, FishingState s, FishingNetwork.Command c)
        {
            var chest = FarmStorage.Resolve(s.PendingChest);
            if (chest == null || !chest.IsOwner()) { FishingWork.Status(record, s, "Transfer pending — original chest unavailable"); return; }
            var chestZdo = chest.GetComponent<ZNetView>().GetZDO();
            var claim = new ZPackage();
            HaulerState.WriteGuid(claim, s.Worker); HaulerState.WriteGuid(claim, s.Operation);
            bool changed; string status;
            // The claim package carries the worker and operation ids, and the receipt key is made
            // per slot from SlotIdentity. The callback re-checks conditions when the commit is
            // decided.
            var committed = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until, s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), claim.GetArray(),
                () =>
                {
                    var worker = FishingRecord.Worker(record, s); var post = FishingRecord.Post(s);
                    // 6.25 is 2.5 squared, so the worker must stand within 2.5 units of the chest;
                    // a missing health value counts as 60.
                    return !c.Gone && worker != null && worker.GetFloat(ZDOVars.s_health, 60f) > 0f && Allowed(post, s.PendingChest, chest)
                        && (worker.GetPosition() - chest.transform.position).sqrMagnitude <= 6.25f && DepositStillAllowed(s, chestZdo, chest.GetInventory(), WorkerChestFilter.Read(chestZdo));
                }, out changed, out status);
            // Neither committed nor changed leaves the transaction pending: only the status is
            // updated, and the saved data stays for a later call.
            if (!committed && !changed) { FishingWork.Status(record, s, status); return; }
            if (committed) { s.Cargo = s.CargoAfter; s.LastChest = s.PendingChest.Chest; }
            // Both outcomes clear the transaction; fish still in cargo after a commit mean the
            // chest ran out of room, so the worker idles and may retry at once.
            s.ClearTransaction(); s.DeliverLink = null;
            if (Fish(FarmCargo.Unpack(s.Cargo)).Count > 0)
            {
                s.Phase = FishingState.Step.Idle; s.Status = committed ? "Storage full" : "Transfer cancelled before item changes"; s.RetryAt = FishingNetwork.Now;
            }
            else { s.ResetWork(); s.Status = committed ? "Delivered the catch" : "Transfer cancelled before item changes"; }
            if (PostWork.Disabled(FishingRecord.Post(s))) s.ReplanAfterAction = true;
            FishingRecord.Save(record, s);
        }
    }
}
