/*
 * Handles a player's open, close, take and put requests on a guard's inventory. Execute checks the
 * requester and a lease stored on the record. For a transfer it builds a simulated exchange with
 * Prepare, puts the guard in the Exchange phase and calls Settle straight away. Settle applies the
 * stored exchange to the local player's inventory. When the exchange resolves, it copies the
 * resulting cargo and held items back onto the guard and clears the transaction.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Guarding;

internal static class GuardInventory
{
    internal static void Execute(ZDO record, GuardState s, GuardNetwork.Command c)
    {
        if (c.Action == GuardNetwork.Action.Take || c.Action == GuardNetwork.Action.Put)
        {
            c.Feedback = "Inventory access changed; select the stack again.";
        }
        var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        var worker = GuardRecord.Worker(record, s);
        var lease = FarmWorkerInventory.ReadLease(record);
        // The lease gives one session of one player access. owns is true only when session, peer,
        // player and character all match.
        var owns = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
        if (c.Action == GuardNetwork.Action.Close)
        {
            if (owns)
            {
                // Closing clears the lease by writing an empty byte array, but only when the
                // requester holds it. A close from anyone else does nothing.
                record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>());
            }
            return;
        }
        // Every request except Close must pass all of these: it comes from the peer that owns a
        // live player with the given ID; the guard has health above zero (60 is assumed if unset);
        // the worker token is current; the session is not empty; the player is within 6 units of
        // the guard; and the player has access at both the anchor and the guard's position.
        if (!player ||
            player.IsDead() ||
            player.GetOwner() != c.Peer ||
            player.GetPlayerID() != c.Player ||
            worker == null ||
            worker.GetFloat(ZDOVars.s_health, 60f) <= 0f ||
            s.Worker != c.WorkerToken ||
            c.Session == Guid.Empty ||
            (player.transform.position - worker.GetPosition()).sqrMagnitude > 6f * 6f ||
            !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) ||
            !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player))
        {
            return;
        }
        if (c.Action == GuardNetwork.Action.Open)
        {
            // An active lease held by someone else blocks opening. An expired lease, or the
            // requester's own, is replaced, which also moves its expiry forward.
            if (lease != null && lease.Active(GuardNetwork.Now) && !owns)
            {
                return;
            }
            // Until is set to GuardNetwork.Now plus 70,000,000.
            record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease
            {
                Session = c.Session,
                Peer = c.Peer,
                Player = c.Player,
                Character = c.Character,
                Until = GuardNetwork.Now + 7L * 10_000_000
            }.Serialize());
            return;
        }
        if (s.Phase == GuardState.Step.Down)
        {
            c.Feedback = "This Hearthguard is healing at the shrine. Try again once it is back on patrol.";
            return;
        }
        // Transfers run only on the client whose local player is the requester, and only under
        // that player's active lease.
        if (s.Pending ||
            player != Player.m_localPlayer ||
            player.GetOwner() != ZNet.GetUID() ||
            !owns ||
            !lease.Active(GuardNetwork.Now))
        {
            return;
        }
        var state = Prepare(s, player.GetInventory(), c);
        if (state == null)
        {
            c.Feedback = "Item changed or inventory has no room.";
            return;
        }
        c.Feedback = "";
        // The guard's work is dropped and the exchange is stored and saved before Settle runs, so
        // the pending transfer is on the record before any inventory changes.
        GuardWork.Let(s);
        s.Current = null;
        s.DeliverLink = null;
        s.Exchange = state.Serialize();
        s.ExchangePlayer = c.Player;
        s.Operation = c.Request;
        s.Phase = GuardState.Step.Exchange;
        s.Status = "Transfer pending";
        GuardRecord.Save(record, s);
        Settle(record, s, true);
    }

    /// <summary>
    /// Works out a transfer without touching the real inventory: the player's side is done on a
    /// copy and the guard's side on a temporary bag. Returns null when the item changed, nothing
    /// fits or the index is out of range.
    /// </summary>
    internal static FarmHarvestState Prepare(GuardState s, Inventory inventory, GuardNetwork.Command c)
    {
        var put = c.Action == GuardNetwork.Action.Put;
        // For Take, indices 0 to 4 address held items and 5 upward address cargo. Example: index 7
        // takes cargo slot 2.
        var held = !put && c.Index < 5;
        var cargo = FarmCargo.Unpack(s.Cargo);
        var source = FarmCargo.Unpack(s.Held);
        // Put is refused once the cargo holds more than 10 entries.
        if (put && cargo.Count > 10)
        {
            return null;
        }
        var backpack = held ? source : cargo;
        // Bag capacity is 5 for held items. For cargo it is 10 or the current cargo count,
        // whichever is larger.
        var bag = HaulerWork.Bag(backpack, held ? 5 : Math.Max(10, cargo.Count));
        var simulated = FarmCargo.CopyInventory(inventory);
        System.Collections.Generic.List<ItemDrop.ItemData> moved;
        if (put)
        {
            var item = inventory.GetItemAt(c.X, c.Y);
            // The stack at X,Y must not be equipped and must still match the signature the client
            // sent.
            if (item == null || item.m_equipped ||
                !FarmCargo.Equal(FarmWorkerInventory.Signature(item), c.Data))
            {
                return null;
            }
            var offered = item.Clone();
            // The offer is capped at the requested amount, and only what the bag accepts is
            // subtracted from the copy. Example: stack 20, amount 15, bag accepts 12, so 8 stay in
            // the copy.
            offered.m_stack = Math.Min(offered.m_stack, c.Amount);
            FarmCargo.Transfer(bag, new System.Collections.Generic.List<ItemDrop.ItemData> { offered }, out moved);
            var amount = moved.Sum(i => i.m_stack);
            if (amount == 0)
            {
                return null;
            }
            var source2 = simulated.GetItemAt(c.X, c.Y);
            source2.m_stack -= amount;
            if (source2.m_stack == 0)
            {
                simulated.GetAllItems().Remove(source2);
            }
        }
        else
        {
            var index = c.Index - (held ? 0 : 5);
            if (index < 0 || index >= backpack.Count)
            {
                return null;
            }
            var requested = backpack[index].Clone();
            requested.m_stack = Math.Min(requested.m_stack, c.Amount);
            FarmCargo.Transfer(simulated, new System.Collections.Generic.List<ItemDrop.ItemData> { requested }, out moved);
            var amount = moved.Sum(i => i.m_stack);
            if (amount == 0)
            {
                return null;
            }
            // The amount taken is removed from the bag entry at the same index, and an entry that
            // reaches zero is removed.
            bag.GetAllItems()[index].m_stack -= amount;
            if (bag.GetAllItems()[index].m_stack == 0)
            {
                bag.GetAllItems().RemoveAt(index);
            }
        }
        // Before and After hold the player's inventory without and with the transfer. Remaining
        // and HeldRemaining are the guard's cargo and held lists after it; whichever side was not
        // involved is passed through unchanged.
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
            After = FarmCargo.Pack(simulated.GetAllItems()),
            Remaining = FarmCargo.Pack(held ? cargo : bag.GetAllItems()),
            HeldRemaining = FarmCargo.Pack(held ? bag.GetAllItems() : source),
            Moved = FarmCargo.Pack(moved)
        };
    }

    /// <summary>
    /// Runs only on the client that owns the exchanging player's character, and only if the stored
    /// exchange can be read. If SettleExchange fails, the guard keeps its transaction and only its
    /// status changes. On success its cargo and held lists take the exchange's values, the
    /// transaction is cleared and its work is reset.
    /// </summary>
    internal static void Settle(ZDO record, GuardState s, bool apply)
    {
        var player = Player.m_localPlayer;
        if (!player ||
            player.GetOwner() != ZNet.GetUID() ||
            player.GetPlayerID() != s.ExchangePlayer ||
            !FarmHarvestState.TryRead(s.Exchange, out var state))
        {
            return;
        }
        if (!FarmWorkerInventory.SettleExchange(state, player.GetInventory(), player.m_customData, apply))
        {
            GuardWork.Status(record, s, "Player transfer unresolved — inventories retained");
            return;
        }
        s.Cargo = state.Cargo;
        s.Held = state.Held;
        s.ClearTransaction();
        s.ResetWork();
        GuardRecord.Save(record, s);
    }
}
