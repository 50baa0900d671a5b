/*
 * Handles the cargo panel's commands against a worker record and supplies the planning that the
 * panel also runs as a dry run. Execute manages the access lease for Open and Close. For Put and
 * Take it checks the lease and player, builds an exchange with Prepare, stores it in the worker
 * state and settles it at once. Prepare works on copies of the player inventory and the worker's
 * cargo or held items, and returns a before-and-after record, or null when nothing can move.
 * Settle applies the stored exchange to the local player's inventory and writes the resulting
 * cargo back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Building;

internal static class BuilderInventory
{
    internal static void Execute(ZDO record, BuilderState s, BuilderNetwork.Command c)
    {
        // Failure feedback is set first so each early return reports it; a successful exchange
        // clears it.
        if (c.Action is BuilderNetwork.Action.Take or BuilderNetwork.Action.Put)
            c.Feedback = "Inventory access changed; select the stack again.";
        var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        var worker = BuilderRecord.Worker(record, s);
        var oldLease = FarmWorkerInventory.ReadLease(record);
        var acceptedSession = oldLease != null && oldLease.Matches(c.Session, c.Peer, c.Player, c.Character);
        if (c.Action == BuilderNetwork.Action.Close)
        {
            // Closing never grants access.
            if (acceptedSession)
                record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>());
            return;
        }

        // Every other action needs the named player alive, owned by the sending peer and within 6
        // units of the worker (36 squared), access at the anchor and at the worker, and a live
        // worker whose token matches.
        if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player ||
            worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f || s.Worker != c.WorkerToken ||
            c.Session == Guid.Empty ||
            (player.transform.position - worker.GetPosition()).sqrMagnitude > 36f ||
            !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) ||
            !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player)) return;
        if (c.Action == BuilderNetwork.Action.Open)
        {
            // Another session's still-active lease blocks opening; an expired lease or one of the
            // same session is overwritten, which is how renewal extends the deadline.
            if (oldLease != null && oldLease.Active(BuilderNetwork.Now) && !acceptedSession) return;
            record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease
            {
                Session = c.Session, Peer = c.Peer, Player = c.Player, Character = c.Character,
                Until = BuilderNetwork.Now + 70000000L
            }.Serialize());
            return;
        }

        // Moves run only where the requesting player is the local, locally owned character,
        // because the exchange edits that player's inventory directly.
        if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() ||
            !acceptedSession || !oldLease.Active(BuilderNetwork.Now)) return;
        var exchange = Prepare(s, player.GetInventory(), c);
        if (exchange == null)
        {
            c.Feedback = "Item changed or inventory has no room.";
            return;
        }

        c.Feedback = "";
        // The worker's current build target is released before it enters the exchange phase.
        if (s.Current != null) BuilderScan.Release(s.Current.Target, s.Worker);
        s.Current = null;
        s.DeliverLink = null;
        s.Exchange = exchange.Serialize();
        s.ExchangePlayer = c.Player;
        s.Operation = c.Request;
        s.Phase = BuilderState.Step.Exchange;
        s.Status = "Transfer pending";
        // The state is saved with the exchange before settling, so a settle that does not finish
        // leaves the plan on record.
        BuilderRecord.Save(record, s);
        Settle(record, s, true);
    }

    internal static FarmHarvestState Prepare(BuilderState s, Inventory inventory,
        BuilderNetwork.Command c)
    {
        // Command indices below held address the worker's held items; index held and above address
        // cargo.
        const int held = 5;
        var put = c.Action == BuilderNetwork.Action.Put;
        var putHeld = !put && c.Index < held;
        var cargo = FarmCargo.Unpack(s.Cargo);
        var keep = FarmCargo.Unpack(s.Held);
        if (put && cargo.Count > 10) return null;
        var source = putHeld ? keep : cargo;
        // Cargo capacity is at least 10 slots, and held capacity is 5 slots.
        var sourceBag = HaulerWork.Bag(source, putHeld ? held :
            Math.Max(10, cargo.Count));
        var after = FarmCargo.CopyInventory(inventory);
        List<ItemDrop.ItemData> received;
        if (put)
        {
            var stack = inventory.GetItemAt(c.X, c.Y);
            // The stack must still be at the given position, unequipped, and carry the signature
            // the panel sent, or nothing moves.
            if (stack == null || stack.m_equipped ||
                !FarmCargo.Equal(FarmWorkerInventory.Signature(stack), c.Data)) return null;
            var offered = stack.Clone();
            offered.m_stack = Math.Min(offered.m_stack, c.Amount);
            FarmCargo.Transfer(sourceBag, new List<ItemDrop.ItemData> { offered }, out received);
            var moved = received.Sum(i => i.m_stack);
            if (moved == 0) return null;
            var changed = after.GetItemAt(c.X, c.Y);
            changed.m_stack -= moved;
            if (changed.m_stack == 0) after.GetAllItems().Remove(changed);
        }
        else
        {
            // Take with Index 7 and Amount 3 on a stack of 10: the index becomes 2, three items
            // are offered, and if all fit the cargo stack drops to 7.
            var index = c.Index - (putHeld ? 0 : held);
            if (index < 0 || index >= source.Count) return null;
            var offered = source[index].Clone();
            offered.m_stack = Math.Min(offered.m_stack, c.Amount);
            FarmCargo.Transfer(after, new List<ItemDrop.ItemData> { offered }, out received);
            var moved = received.Sum(i => i.m_stack);
            if (moved == 0) return null;
            var changed = sourceBag.GetAllItems()[index];
            changed.m_stack -= moved;
            // An emptied stack is removed so it leaves no empty slot in the saved list.
            if (changed.m_stack == 0) sourceBag.GetAllItems().RemoveAt(index);
        }

        // Before and After are the player inventory bytes; Remaining and HeldRemaining are the
        // worker's lists after the move, and the list that was not touched passes through
        // unchanged.
        return new FarmHarvestState
        {
            Phase = FarmHarvestState.Step.Exchanging, Worker = s.Worker, Farm = s.Post, Anchor = s.Anchor,
            LastPosition = s.LastPosition, Operation = c.Request, InventoryPlayer = c.Player,
            Cargo = s.Cargo, Held = s.Held, Before = FarmCargo.Pack(inventory.GetAllItems()),
            After = FarmCargo.Pack(after.GetAllItems()),
            Remaining = FarmCargo.Pack(putHeld ? cargo : sourceBag.GetAllItems()),
            HeldRemaining = FarmCargo.Pack(putHeld ? sourceBag.GetAllItems() : keep),
            Moved = FarmCargo.Pack(received)
        };
    }

    internal static void Settle(ZDO record, BuilderState s, bool apply)
    {
        var player = Player.m_localPlayer;
        // Only the client owning the player recorded in the exchange can settle it.
        if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer ||
            !FarmHarvestState.TryRead(s.Exchange, out var exchange)) return;
        // If the exchange cannot be settled, the state keeps the transaction and only the status
        // changes.
        if (!FarmWorkerInventory.SettleExchange(exchange, player.GetInventory(), player.m_customData, apply))
        {
            BuilderWork.Status(record, s, "Player transfer unresolved — inventories retained");
            return;
        }

        s.Cargo = exchange.Cargo;
        s.Held = exchange.Held;
        s.ClearTransaction();
        s.ResetWork();
        BuilderRecord.Save(record, s);
    }
}
