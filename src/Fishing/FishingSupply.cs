/*
 * Fetches bait for a Netcaster from the chests linked to its post. Choose finds a linked chest
 * holding bait that some nearby water can use. Take checks the worker's range and the chest's
 * availability, sizes the worker's share with Takers and Share, and simulates the withdrawal with
 * Plan. It stores the before and after chest bytes and the planned cargo, then hands off to
 * Settle. Settle commits through WorkerContainerTransaction.Commit, and its callback replays the
 * plan through StillPlanned. Done clears the job and sends the worker back to searching.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Fishing
{
    internal static class FishingSupply
    {
        internal const string ReceiptKey = "fenvelor.fishing.bait.receipt.v1";
        internal const int TakeAmount = 20;

        // The bait in the linked chests is divided evenly among the Netcasters that
        // still need some, rather than the first one taking all of it. Each trip still
        // takes at most TakeAmount; a fleet of one still takes the full amount.
        internal static int Share(int available, int takers)
        {
            takers = Math.Max(1, takers);
            // Rounds the split up: 45 bait for 2 takers gives (45+1)/2 = 23, capped to 20; 7 for 3
            // gives (7+2)/3 = 3. No bait gives 0.
            return available > 0 ? Math.Min(TakeAmount, (available + takers - 1) / takers) : 0;
        }

        // Only a Netcaster without bait can take some, so only those share it out.
        internal static int Takers(ZDO post)
        {
            var n = 0;
            foreach (var slot in FishingRecord.Slots(post))
            {
                var state = FishingRecord.Peek(slot);
                if (state != null && state.Living && BaitInCargo(FarmCargo.Unpack(state.Cargo)) == null) n++;
            }
            // The result is at least 1, so Share never divides by zero even when every worker
            // already holds bait.
            return Math.Max(1, n);
        }

        internal static int Held(List<ItemDrop.ItemData> cargo)
        {
            return cargo.Where(FishingCatalog.IsBait).Sum(i => i.m_stack);
        }

        internal static ItemDrop.ItemData BaitInCargo(List<ItemDrop.ItemData> cargo)
        {
            return cargo.FirstOrDefault(FishingCatalog.IsBait);
        }

        /// <summary>
        /// Either Link and Bait are set, for a usable chest, or only Reason is, explaining why none
        /// was found.
        /// </summary>
        internal sealed class Choice { internal FarmStorageState.Link Link; internal FishingCatalog.Bait Bait; internal string Reason; }

        // A chest is skipped unless it actually holds bait with a water it can work out here.
        internal static Choice Choose(ZDO post, IList<FishingCatalog.Water> waters, out int unloaded)
        {
            unloaded = 0;
            var settings = FishingOutputs.Of(post);
            if (settings == null) return new Choice { Reason = "Shrine unavailable" };
            string reason = null;
            foreach (var link in settings.Chests)
            {
                Container chest; string problem;
                // Any validation problem skips the link, but only "Not loaded / missing" adds to
                // unloaded, which feeds the final waiting message.
                if ((problem = FishingOutputs.Validate(post, link, out chest)) != null) { if (problem == "Not loaded / missing") unloaded++; continue; }
                chest.Load();
                foreach (var item in chest.GetInventory().GetAllItems())
                {
                    if (!FishingCatalog.IsBait(item)) continue;
                    var bait = FishingCatalog.BaitOf(item.m_dropPrefab.name);
                    if (FishingCatalog.Possible(waters, bait).Count > 0) return new Choice { Link = link, Bait = bait };
                    // Only the first unusable bait's explanation is kept, and it outranks the
                    // unloaded and empty-chest messages below.
                    reason = reason ?? FishingCatalog.Nothing(bait);
                }
            }
            return new Choice { Reason = reason ?? (unloaded > 0 ? "Waiting for a linked chest to load" : "No bait in the linked chests — put some in") };
        }

        /// <summary>
        /// Returns the count of bait moved into a bag built from the cargo. The target is
        /// min(limit, 20) minus the bait already held, and the largest matching stacks are drawn
        /// first. For example, limit 20 with 5 held needs 15: stacks of 10 and 8 give 10, then 5,
        /// leaving 3 in the chest.
        /// </summary>
        internal static int Plan(Inventory chest, List<ItemDrop.ItemData> cargo, string bait, int limit, out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo)
        {
            afterChest = FarmCargo.CopyInventory(chest);
            afterCargo = cargo.Select(i => i.Clone()).ToList();
            // Oversized cargo returns 0 with the untouched copies as outputs.
            if (cargo.Count > FishingState.CargoSlots) return 0;
            var bag = HaulerWork.Bag(cargo, FishingState.CargoSlots);
            var took = 0;
            var needed = Math.Min(limit, TakeAmount) - Held(cargo);
            foreach (var item in afterChest.GetAllItems().Where(i => FishingCatalog.IsBait(i) && i.m_dropPrefab.name == bait)
                .OrderByDescending(i => i.m_stack).ToList())
            {
                if (needed <= 0) break;
                var asked = item.Clone(); asked.m_stack = Math.Min(item.m_stack, needed);
                // Transfer returns what did not fit, so moved is the asked amount minus that
                // remainder; a full bag moves nothing and the next stack is tried.
                var left = FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { asked }, out _);
                var moved = asked.m_stack - left.Sum(i => i.m_stack);
                if (moved <= 0) continue;
                took += moved;
                needed -= moved;
                if (moved == item.m_stack) afterChest.GetAllItems().Remove(item); else item.m_stack -= moved;
            }
            // afterCargo is replaced by the bag contents only when something moved; otherwise it
            // stays the cloned original cargo.
            if (took > 0) afterCargo = bag.GetAllItems().ToList();
            return took;
        }

        internal static void Take(ZDO record, FishingState s, FishingNetwork.Command c)
        {
            // An Operation other than Guid.Empty marks a transfer planned earlier that still has
            // to be settled.
            var job = s.Current; var hasPending = s.Operation != Guid.Empty; var post = FishingRecord.Post(s);
            var chest = FarmStorage.Resolve(job.Chest);
            if (chest == null)
            {
                if (hasPending) { FishingWork.Status(record, s, "Taking bait — chest not loaded here; transfer retained"); return; }
                // A chest still found near its saved position means it is merely unloaded here, so
                // the job waits instead of ending.
                if (FarmStorage.Find(job.Chest.Position, 2f, "fenvelor.storage.identity.v1", job.Chest.Chest, job.Chest.Prefab) != null) { FishingWork.Status(record, s, "Waiting for the bait chest to load"); return; }
                Done(record, s, "The bait chest is gone"); return;
            }
            var view = WorkerContainerTransaction.View(chest);
            // Only the owner of the chest's view plans or settles, so other peers leave the record
            // alone.
            if (!view.IsOwner()) return;
            // A pending operation resumes settlement rather than planning again, which would
            // overwrite the saved before and after bytes.
            if (hasPending) { Settle(record, s, chest, c); return; }
            var worker = FishingRecord.Worker(record, s); if (c.Gone || worker == null) return;
            string problem; int available, takers, use; Inventory aChest; List<ItemDrop.ItemData> aCargo; Container postChest;
            // These two problems are not fatal: an in-use chest is waited on below, and a pending
            // transfer settles later.
            if ((problem = FishingOutputs.Validate(post, job.Chest, out postChest)) != null && problem != "Chest in use" && problem != "Transfer pending") { Done(record, s, problem + " — looking for bait elsewhere"); return; }
            if ((worker.GetPosition() - chest.transform.position).sqrMagnitude > 6.25f) { Done(record, s, "Too far from the bait chest — searching again"); return; }
            if (chest.IsInUse()) { FishingWork.Status(record, s, "Waiting for the bait chest (in use)"); return; }
            // Another worker's prepared transfer on the same chest must settle before this one
            // plans against its contents.
            if (WorkerResources.Prepared(view.GetZDO())) { FishingWork.Status(record, s, "Waiting for the bait chest (another transfer is settling)"); return; }
            chest.Load();
            available = chest.GetInventory().GetAllItems().Where(i => FishingCatalog.IsBait(i) && i.m_dropPrefab.name == job.Bait).Sum(i => i.m_stack);
            takers = Takers(post);
            // This worker's share of the matching bait, spread across all Netcasters that lack
            // bait, is the limit for Plan.
            use = Plan(chest.GetInventory(), FarmCargo.Unpack(s.Cargo), job.Bait, Share(available, takers), out aChest, out aCargo);
            if (use == 0) { Done(record, s, "No " + FishingCatalog.Name(job.Bait) + " left in " + HaulerUI.ChestName(job.Chest, chest)); return; }
            // The planned outcome is saved before committing, so a later call can settle the same
            // operation through the pending path.
            s.Operation = Guid.NewGuid(); s.Before = FarmCargo.InventoryBytes(chest.GetInventory()); s.After = FarmCargo.InventoryBytes(aChest); s.CargoAfter = FarmCargo.Pack(aCargo);
            // Found records the planned amount; StillPlanned replays with it and Settle reports
            // it.
            job.Found = use; s.Status = "Taking " + use + " " + FishingCatalog.Name(job.Bait).ToLowerInvariant() + " from " + HaulerUI.ChestName(job.Chest, chest) + (takers > 1 ? " (its share among " + takers + " Netcasters)" : "");
            FishingRecord.Save(record, s);
            Settle(record, s, chest, c);
        }

        private static void Settle(ZDO record, FishingState s, Container chest, FishingNetwork.Command c)
        {
            var job = s.Current; var post = WorkerContainerTransaction.View(chest).GetZDO();
            var claim = new ZPackage();
            HaulerState.WriteGuid(claim, s.Worker); HaulerState.WriteGuid(claim, s.Operation);
            bool changed; string status;
            var committed = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until, s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), claim.GetArray(),
                () => { var worker = FishingRecord.Worker(record, s); return !c.Gone && worker != null && worker.GetFloat(ZDOVars.s_health, 60f) > 0f && (worker.GetPosition() - chest.transform.position).sqrMagnitude <= 6.25f && StillPlanned(s, chest.GetInventory()); },
                out changed, out status);
            // Still undecided, so only the status changes and the transaction stays stored for the
            // next call.
            if (!committed && !changed) { FishingWork.Status(record, s, status); return; }
            // Found is read before ClearTransaction runs; the new cargo is taken only when the
            // commit happened.
            var took = job.Found; if (committed) s.Cargo = s.CargoAfter;
            s.ClearTransaction(); Done(record, s, committed ? "Took " + took + " " + FishingCatalog.Name(job.Bait).ToLowerInvariant() : "Bait left in the chest (transfer cancelled before item changes)");
        }

        private static bool StillPlanned(FishingState s, Inventory chest)
        {
            Inventory aChest; List<ItemDrop.ItemData> aCargo;
            var expected = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
            // Cargo is still the pre-transfer cargo here, so replaying with Found plus the held
            // bait as the limit must reproduce the stored bytes exactly.
            var cargo = FarmCargo.Unpack(s.Cargo);
            // Plan subtracts Held again, so the replay asks for exactly Found: 5 held and 15 found
            // give a limit of 20 and need 15.
            return Plan(expected, cargo, s.Current.Bait, s.Current.Found + Held(cargo), out aChest, out aCargo) > 0 && FarmCargo.Equal(FarmCargo.InventoryBytes(aChest), s.After)
                && FarmCargo.Equal(FarmCargo.Pack(aCargo), s.CargoAfter);
        }

        /// <summary>
        /// Ends the bait job and returns to Search with no retry delay; a disabled post also flags
        /// a replan after this action.
        /// </summary>
        private static void Done(ZDO record, FishingState s, string status) { s.Current = null; s.RetryAt = 0; s.Phase = FishingState.Step.Search; s.Status = status; if (PostWork.Disabled(FishingRecord.Post(s))) s.ReplanAfterAction = true; FishingRecord.Save(record, s); }
    }
}
