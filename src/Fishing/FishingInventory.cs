/*
 * Moves items between the local player's inventory and the fishing worker's bags as a two-step
 * exchange. Execute checks each command against the inventory lease stored on the post record, the
 * player and the worker. Open and Close grant or clear that lease. Take and Put build a
 * transaction with Prepare, store it in the state as the Exchange phase, save it and then call
 * Settle. Until Settle succeeds, the exchange stays in the record and the status reports it
 * unresolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Fishing
{
    // Moving items between a player's inventory and the fishing worker's bag, guarded by an
    // inventory lease on the post's record.
    internal static class FishingInventory
    {
        internal static void Execute(ZDO record, FishingState s, FishingNetwork.Command c)
        {
            // The stale-access message is set first, so any early return for Take or Put leaves it
            // as the feedback; only the outcome of Prepare replaces it.
            if (c.Action == FishingNetwork.Action.Take || c.Action == FishingNetwork.Action.Put)
            {
                c.Feedback = "Inventory access changed; select the stack again.";
            }
            var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            ZDO worker = FishingRecord.Worker(record, s);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            bool holder = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
            // Close is handled before the player checks, so the holder can release the lease even
            // when dead or out of range; a Close from anyone else changes nothing.
            if (c.Action == FishingNetwork.Action.Close)
            {
                if (holder)
                {
                    record.Set("fenvelor.worker.inventory.lease.v1", new byte[0]);
                }
                return;
            }
            // Only a live player near the worker, with access to both the post and the
            // worker, gets any further.
            if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player
                || worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f || s.Worker != c.WorkerToken
                || c.Session == Guid.Empty || (player.transform.position - worker.GetPosition()).sqrMagnitude > 36f
                || !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) || !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player))
            {
                // 36 is the square of 6, so the player must stand within 6 m of the worker; a
                // worker record with no health value counts as 60 and passes.
                return;
            }
            if (c.Action == FishingNetwork.Action.Open)
            {
                // A live lease held by another session blocks opening; an expired lease, or the
                // caller's own, is replaced with a fresh one running to Now plus 70000000.
                if (lease != null && lease.Active(FishingNetwork.Now) && !holder)
                {
                    return;
                }
                record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease
                {
                    Session = c.Session,
                    Peer = c.Peer,
                    Player = c.Player,
                    Character = c.Character,
                    Until = FishingNetwork.Now + 70000000L
                }.Serialize());
                return;
            }
            // Transfers run only on the client that owns the local player, with no exchange
            // already pending and the caller still holding an unexpired lease.
            if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID()
                || !holder || !lease.Active(FishingNetwork.Now))
            {
                return;
            }
            FarmHarvestState transaction = Prepare(s, player.GetInventory(), c);
            if (transaction == null)
            {
                c.Feedback = "Item changed or inventory has no room.";
                return;
            }
            // Clearing the current task, delivery link and replan flag halts the worker's plan
            // during the Exchange phase; the state is saved before Settle, so the transaction
            // survives if settling fails.
            c.Feedback = "";
            s.Current = null;
            s.DeliverLink = null;
            s.ReplanAfterAction = false;
            s.Exchange = transaction.Serialize();
            s.ExchangePlayer = c.Player;
            s.Operation = c.Request;
            s.Phase = FishingState.Step.Exchange;
            s.Status = "Transfer pending";
            FishingRecord.Save(record, s);
            Settle(record, s, true);
        }

        internal static FarmHarvestState Prepare(FishingState s, Inventory inventory, FishingNetwork.Command c)
        {
            // Indices 0 to 4 address the held items and 5 upward the cargo, so Take with Index 7
            // reads cargo[2]; Put always goes into the cargo.
            bool put = c.Action == FishingNetwork.Action.Put;
            bool rig = !put && c.Index < 5;
            var cargo = FarmCargo.Unpack(s.Cargo);
            var held = FarmCargo.Unpack(s.Held);
            // A Put is refused when the cargo already holds more than 10 stacks.
            if (put && cargo.Count > 10)
            {
                return null;
            }
            List<ItemDrop.ItemData> source = rig ? held : cargo;
            // The held bag gets 5 slots, the cargo bag at least 10, or as many as the cargo has.
            var sources = HaulerWork.Bag(source, rig ? 5 : Mathf.Max(10, cargo.Count));
            // All changes are made on a copy of the player's inventory; Before and After record
            // both versions for Settle.
            Inventory target = FarmCargo.CopyInventory(inventory);
            List<ItemDrop.ItemData> leftover;
            if (put)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(c.X, c.Y);
                if (item == null || item.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(item), c.Data))
                {
                    return null;
                }
                ItemDrop.ItemData one = item.Clone();
                one.m_stack = Math.Min(one.m_stack, c.Amount);
                FarmCargo.Transfer(sources, new List<ItemDrop.ItemData> { one }, out leftover);
                // The amount moved is summed from the stacks Transfer returns in leftover; zero
                // means nothing fitted.
                int moved = leftover.Sum(i => i.m_stack);
                if (moved == 0)
                {
                    return null;
                }
                ItemDrop.ItemData existing = target.GetItemAt(c.X, c.Y);
                // The same cell of the copied inventory loses what moved, and a cell that reaches
                // zero is removed.
                existing.m_stack -= moved;
                if (existing.m_stack == 0)
                {
                    target.GetAllItems().Remove(existing);
                }
            }
            else
            {
                int index = c.Index - (rig ? 0 : 5);
                if (index < 0 || index >= source.Count)
                {
                    return null;
                }
                ItemDrop.ItemData one = source[index].Clone();
                one.m_stack = Math.Min(one.m_stack, c.Amount);
                FarmCargo.Transfer(target, new List<ItemDrop.ItemData> { one }, out leftover);
                int moved = leftover.Sum(i => i.m_stack);
                if (moved == 0)
                {
                    return null;
                }
                // The bag slot at the same index loses what moved, e.g. 8 taken from a 20-stack
                // leaves 12; a slot that reaches zero is dropped.
                sources.GetAllItems()[index].m_stack -= moved;
                if (sources.GetAllItems()[index].m_stack == 0)
                {
                    sources.GetAllItems().RemoveAt(index);
                }
            }
            return new FarmHarvestState
            {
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
                After = FarmCargo.Pack(target.GetAllItems()),
                Remaining = FarmCargo.Pack(rig ? cargo : sources.GetAllItems()),
                HeldRemaining = FarmCargo.Pack(rig ? sources.GetAllItems() : held),
                Moved = FarmCargo.Pack(leftover)
            };
        }

        internal static void Settle(ZDO record, FishingState s, bool apply)
        {
            // Only the client whose local player started the exchange can settle it; elsewhere, or
            // when the exchange can't be read, the call does nothing.
            Player player = Player.m_localPlayer;
            FarmHarvestState transaction;
            if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer
                || !FarmHarvestState.TryRead(s.Exchange, out transaction))
            {
                return;
            }
            if (!FarmWorkerInventory.SettleExchange(transaction, player.GetInventory(), player.m_customData, apply))
            {
                // On failure the stored transaction and both inventories stay as they are; only
                // the status changes.
                FishingWork.Status(record, s, "Player transfer unresolved — inventories retained");
                return;
            }
            // On success the worker's bags take the transaction's Cargo and Held, the transaction
            // and work plan are reset, and the record is saved.
            s.Cargo = transaction.Cargo;
            s.Held = transaction.Held;
            s.ClearTransaction();
            s.ResetWork();
            FishingRecord.Save(record, s);
        }
    }
}
