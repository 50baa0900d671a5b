/*
 * Handles player take and put commands against a mining worker's held slots and cargo. Execute
 * checks the player, worker and access, and manages a lease stored on the record that reserves the
 * inventory for one session. For Take or Put it builds an exchange with Prepare, stores it in the
 * state and calls Settle. Prepare works on copies and leaves the player's inventory untouched.
 * Settle adopts the exchange's cargo and clears the transaction only when
 * FarmWorkerInventory.SettleExchange succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Mining {
    internal static class MiningInventory {
        private const string LeaseKey = "fenvelor.worker.inventory.lease.v1";

        internal static void Execute(ZDO record, MiningState s, MiningNetwork.Command c) {
            if (c.Action == MiningNetwork.Action.Take || c.Action == MiningNetwork.Action.Put) {
                // Preset to a failure message so any early return below leaves it in place; it is
                // cleared only once an exchange is prepared.
                c.Feedback = "Inventory access changed; select the stack again.";
            }
            Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            ZDO worker = MiningRecord.Worker(record, s);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            bool ours = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
            if (c.Action == MiningNetwork.Action.Close) {
                // Close releases the lease only when this session holds it.
                if (ours) { record.Set(LeaseKey, Array.Empty<byte>()); }
                return;
            }
            // The player must stand within 6 units of the worker (36 is 6 squared). The worker
            // counts as alive when its health, defaulting to 60 if unset, is above zero.
            if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player
                || worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f || s.Worker != c.WorkerToken
                || c.Session == Guid.Empty || (player.transform.position - worker.GetPosition()).sqrMagnitude > 36f
                || !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) || !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player)) {
                return;
            }
            if (c.Action == MiningNetwork.Action.Open) {
                // An active lease held by another session blocks Open; this session's own lease is
                // simply renewed.
                if (lease != null && lease.Active(MiningNetwork.Now) && !ours) { return; }
                record.Set(LeaseKey, new FarmWorkerInventory.Lease {
                    Session = c.Session,
                    Peer = c.Peer,
                    Player = c.Player,
                    Character = c.Character,
                    Until = MiningNetwork.Now + 70000000L
                }.Serialize());
                return;
            }
            // The transfer runs only on the machine that owns the local player, with this
            // session's lease still active and no pending work.
            if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !ours || !lease.Active(MiningNetwork.Now)) {
                return;
            }
            FarmHarvestState exchange = Prepare(s, player.GetInventory(), c);
            if (exchange == null) {
                c.Feedback = "Item changed or inventory has no room.";
                return;
            }
            c.Feedback = "";
            // Current work and delivery are cleared while the exchange is pending, and the state
            // is saved before Settle so the exchange survives an interruption.
            s.Current = null;
            s.DeliverLink = null;
            s.ReplanAfterAction = false;
            s.Exchange = exchange.Serialize();
            s.ExchangePlayer = c.Player;
            s.Operation = c.Request;
            s.Phase = MiningState.Step.Exchange;
            s.Status = "Transfer pending";
            MiningRecord.Save(record, s);
            Settle(record, s, true);
        }

        internal static FarmHarvestState Prepare(MiningState s, Inventory inventory, MiningNetwork.Command c) {
            bool put = c.Action == MiningNetwork.Action.Put;
            // Indexes 0 to 4 address held slots and 5 and up address cargo, so index 7 takes from
            // cargo slot 2.
            bool fromHeld = !put && c.Index < 5;
            List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo);
            List<ItemDrop.ItemData> held = FarmCargo.Unpack(s.Held);
            if (put && cargo.Count > 5) { return null; }
            List<ItemDrop.ItemData> source = fromHeld ? held : cargo;
            Inventory bag = HaulerWork.Bag(source, fromHeld ? 5 : Math.Max(5, cargo.Count));
            Inventory copy = FarmCargo.CopyInventory(inventory);
            List<ItemDrop.ItemData> moved;
            if (put) {
                ItemDrop.ItemData item = inventory.GetItemAt(c.X, c.Y);
                // Only an unequipped stack whose signature still matches the command's data can be
                // offered.
                if (item == null || item.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(item), c.Data)) { return null; }
                ItemDrop.ItemData offered = item.Clone();
                offered.m_stack = Math.Min(offered.m_stack, c.Amount);
                FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { offered }, out moved);
                int amount = moved.Sum(i => i.m_stack);
                if (amount == 0) { return null; }
                // The moved amount is removed from the copy of the player's inventory: a stack of
                // 20 with 8 moved leaves 12, and a stack reduced to zero is removed.
                ItemDrop.ItemData remaining = copy.GetItemAt(c.X, c.Y);
                remaining.m_stack -= amount;
                if (remaining.m_stack == 0) { copy.GetAllItems().Remove(remaining); }
            } else {
                int slot = c.Index - (fromHeld ? 0 : 5);
                if (slot < 0 || slot >= source.Count) { return null; }
                ItemDrop.ItemData taken = source[slot].Clone();
                taken.m_stack = Math.Min(taken.m_stack, c.Amount);
                FarmCargo.Transfer(copy, new List<ItemDrop.ItemData> { taken }, out moved);
                int amount = moved.Sum(i => i.m_stack);
                if (amount == 0) { return null; }
                // The taken amount comes out of the bag built from the source list, so Remaining
                // or HeldRemaining reflects the worker's side after the move.
                bag.GetAllItems()[slot].m_stack -= amount;
                if (bag.GetAllItems()[slot].m_stack == 0) { bag.GetAllItems().RemoveAt(slot); }
            }
            return new FarmHarvestState {
                Phase = FarmHarvestState.Step.Exchanging,
                Worker = s.Worker,
                Farm = s.Post,
                Anchor = s.Anchor,
                LastPosition = s.LastPosition,
                Operation = c.Request,
                InventoryPlayer = c.Player,
                Cargo = s.Cargo,
                Held = s.Held,
                Before = FarmCargo.Pack(inventory.GetAllItems()),
                After = FarmCargo.Pack(copy.GetAllItems()),
                Remaining = FarmCargo.Pack(fromHeld ? cargo : bag.GetAllItems()),
                HeldRemaining = FarmCargo.Pack(fromHeld ? bag.GetAllItems() : held),
                Moved = FarmCargo.Pack(moved)
            };
        }

        internal static void Settle(ZDO record, MiningState s, bool apply) {
            Player player = Player.m_localPlayer;
            FarmHarvestState exchange;
            if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer
                || !FarmHarvestState.TryRead(s.Exchange, out exchange)) {
                return;
            }
            // On failure the status is set and the cargo, held items and pending exchange are all
            // kept.
            if (!FarmWorkerInventory.SettleExchange(exchange, player.GetInventory(), player.m_customData, apply)) {
                MiningWork.Status(record, s, "Player transfer unresolved — inventories retained");
                return;
            }
            s.Cargo = exchange.Cargo;
            s.Held = exchange.Held;
            s.ClearTransaction();
            s.ResetWork();
            MiningRecord.Save(record, s);
        }
    }
}
