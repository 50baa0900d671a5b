/*
 * Drives one hauler's delivery of runes to a shrine in steps. Work checks access and cargo and
 * sends the worker on its approach. On arrival it records the planned hand-over in the hauler
 * state and takes a WorkerResources lock on the shrine, then calls Settle. Settle applies the
 * hand-over only if the shrine's receipt for this slot does not already name the operation, and it
 * stores that receipt with the new round state, so a repeated Settle does not take runes twice.
 * The hauler's cargo becomes the precomputed CargoAfter only when the hand-over is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Mining
{
    /// <summary>A hauler's delivery of Runes of Renewal to an Orebringer shrine: it
    /// carries runes there and hands over as many as the shrine still wants. HaulerFuel
    /// is reused for the journey itself: container access and arrival.</summary>
    internal static class MiningRuneInput
    {
        /// <summary>Each slot records the last hand-over it finished, so a repeated one
        /// is not applied twice.</summary>
        internal const string ReceiptPrefix = "fenvelor.hauler.rune.receipt.";
        internal const string Label = "Takes Runes of Renewal";

        internal static bool Is(GameObject g)
        {
            // Any object that carries a MiningPost component counts as a rune target.
            return g && g.GetComponent<MiningPost>();
        }

        /// <summary>Runes only, and only while the shrine still wants one: no chest is
        /// emptied for an input nobody has asked it for.</summary>
        internal static bool Wants(ZDO post, ItemDrop.ItemData item)
        {
            return MiningRenewal.IsRune(item) && MiningRenewal.Wanted(post) > 0;
        }

        /// <summary>
        /// Reads back the rune count that Work wrote into Before. Unreadable data, extra bytes, or
        /// a count outside 1 to 32 all give 0, and Settle treats 0 as nothing to hand over.
        /// </summary>
        private static int Runes(byte[] before)
        {
            try
            {
                ZPackage p = new ZPackage(before);
                int n = p.ReadInt();
                return p.GetPos() == p.Size() && n > 0 && n <= 32 ? n : 0;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is EndOfStreamException)
            {
                return 0;
            }
        }

        internal static void Work(ZDO record, HaulerState s, HaulerNetwork.Command c, GameObject station)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            ZDO post = view.GetZDO();
            // Each failure in this method ends the step through Advance with a reason shown to the
            // player.
            if (!s.Delivering || s.Returning || !view.IsOwner() || !HaulerFuel.Access(s, s.Link, station))
            {
                HaulerWork.Advance(record, s, false, "Orebringer shrine inaccessible");
                return;
            }
            List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo);
            int wanted = MiningRenewal.Wanted(post);
            ItemDrop.ItemData rune = cargo.FirstOrDefault(MiningRenewal.IsRune);
            // Checked before travel, so the hauler does not fly to a shrine that wants nothing, or
            // fly there with no rune.
            if (rune == null || wanted <= 0)
            {
                HaulerWork.Advance(record, s, false, wanted <= 0 ? "No crypt to renew yet" : "No Rune of Renewal carried");
                return;
            }
            ZDO worker = HaulerRecord.Worker(record, s);
            // The first call only starts the approach and sets a travel deadline from
            // FlightBudget; later calls check for arrival.
            if (s.Phase == HaulerState.Step.Probe)
            {
                s.Phase = HaulerState.Step.Approach;
                s.TravelUntil = HaulerNetwork.Now + HaulerWork.FlightBudget(s, worker.GetPosition(), HaulerFuel.Point(s.Link));
                s.Status = "Bringing runes to the Orebringer shrine";
                HaulerRecord.Save(record, s);
                return;
            }
            if (!HaulerFuel.At(s, worker, s.Link))
            {
                // Not there yet: the hauler keeps waiting until TravelUntil passes, then gives up
                // as blocked.
                if (HaulerNetwork.Now >= s.TravelUntil) HaulerWork.Advance(record, s, false, "Orebringer shrine path blocked");
                return;
            }
            // Hands over no more than the shrine wants. If 3 are wanted from a stack of 5, 2 stay
            // in cargo. If 5 are wanted from a stack of 2, the whole stack goes and the item is
            // removed.
            int amount = Math.Min(wanted, rune.m_stack);
            rune.m_stack -= amount;
            if (rune.m_stack == 0) cargo.Remove(rune);
            // The amount, the target and the cargo as it will be afterward are all recorded in the
            // state before the lock is taken, so Settle can finish the hand-over from the state
            // alone.
            ZPackage before = new ZPackage();
            before.Write(amount);
            Guid operation = Guid.NewGuid();
            s.Operation = operation;
            s.PendingChest = s.Link;
            s.Before = before.GetArray();
            s.CargoAfter = FarmCargo.Pack(cargo);
            s.FuelTransfer = true;
            s.Phase = HaulerState.Step.Transfer;
            s.Serialize();
            // If the shrine is held by another operation, the recorded transaction is cleared and
            // the worker returns to Approach to retry; s.Cargo has not been assigned at this
            // point.
            if (!WorkerResources.TryAcquire(post, s.Worker, operation, c.Until, true))
            {
                s.FuelTransfer = false;
                s.ClearTransaction();
                s.Phase = HaulerState.Step.Approach;
                HaulerWork.Status(record, s, "Orebringer shrine busy");
                return;
            }
            HaulerRecord.Save(record, s);
            Settle(record, s, c);
        }

        internal static void Settle(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // Works from the saved PendingChest, so it can run again later without Work. Without
            // an owned shrine instance it only updates the status and leaves the transaction
            // pending.
            GameObject chest = HaulerFuel.Resolve(s.PendingChest);
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            if (!view || !view.IsOwner())
            {
                HaulerWork.Status(record, s, "Rune hand-over pending - Orebringer shrine unavailable");
                return;
            }
            ZDO post = view.GetZDO();
            string receipt = ReceiptPrefix + s.SlotIdentity.ToString("N");
            // A matching receipt means this operation was already applied, so only the hauler side
            // is left to finish.
            bool complete = post.GetString(receipt, "") == s.Operation.ToString("N");
            if (!complete)
            {
                // Without the lock the transaction stays pending and nothing is released.
                if (!WorkerResources.TryAcquire(post, s.Worker, s.Operation, c.Until, true)) return;
                int amount = Runes(s.Before);
                MiningRenewal.Round state = MiningRenewal.State(post);
                // Runes are taken only while the command stands and the worker is alive, at an
                // accessible shrine, and the round has at least as many due as are handed over.
                // Otherwise complete stays false and the cargo is kept.
                if (!c.Gone && s.Living && amount > 0 && state != null
                        && state.Due.Count >= amount && HaulerFuel.Access(s, s.PendingChest, chest)
                        && HaulerFuel.At(s, HaulerRecord.Worker(record, s), s.PendingChest))
                {
                    state.Take(amount);
                    // The round state and the receipt are written together on the shrine ZDO.
                    post.Set("fenvelor.mining.renewal.v2", state.Pack());
                    post.Set(receipt, s.Operation.ToString("N"));
                    complete = true;
                }
            }
            // Only a completed hand-over replaces the cargo with the remainder computed in Work.
            if (complete) s.Cargo = s.CargoAfter;
            WorkerResources.Release(post, s.Worker, s.Operation);
            s.FuelTransfer = false;
            s.ClearTransaction();
            // The last argument says whether another delivery is worth making: the shrine still
            // wants runes and some remain in cargo.
            HaulerWork.AfterHandOver(record, s, complete,
                complete && MiningRenewal.Wanted(post) > 0
                    && FarmCargo.Unpack(s.Cargo).Any(MiningRenewal.IsRune));
        }
    }
}
