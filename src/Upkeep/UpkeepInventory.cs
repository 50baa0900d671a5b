/*
 * Handles commands on a worker's inventory. Open and Close take or drop a lease that is stored on
 * the record. Take and Put pass checks on the player, the worker, distance, access and lease, and
 * then Prepare works out the transfer on working inventories and returns it as a pending
 * FarmHarvestState. Execute writes that into the state's Exchange, sets the Exchange phase and
 * saves. Settle then applies the exchange to the local player's inventory and moves the pending
 * cargo and held lists into the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Upkeep;

internal static class UpkeepInventory
{
    internal static void Execute(ZDO record, UpkeepState s, UpkeepNetwork.Command c)
    {
        // The feedback is set before any check, so every early return for Take or Put leaves this
        // message; it changes only once Prepare has run.
        if (c.Action == UpkeepNetwork.Action.Take || c.Action == UpkeepNetwork.Action.Put)
            c.Feedback = "Inventory access changed; select the stack again.";
        Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        ZDO worker = UpkeepRecord.Worker(record, s);
        FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
        // The caller owns the lease only if session, peer, player and character all match.
        bool owner = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
        if (c.Action == UpkeepNetwork.Action.Close)
        {
            // A Close from anyone who is not the owner does nothing, and Close skips all the
            // checks below.
            if (owner) record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>());
            return;
        }
        // The distance check compares the squared distance with 36, which is 6 units: at 5 units
        // the value is 25 and passes, at 7 units it is 49 and the command is dropped.
        if (!player || player.IsDead() || player.GetOwner() != c.Peer ||
            player.GetPlayerID() != c.Player || worker == null ||
            worker.GetFloat(ZDOVars.s_health, 60f) <= 0f ||
            s.Worker != c.WorkerToken || c.Session == Guid.Empty ||
            (player.transform.position - worker.GetPosition()).sqrMagnitude > 36f ||
            !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) ||
            !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player))
            return;
        if (c.Action == UpkeepNetwork.Action.Open)
        {
            // Open fails only when someone else holds a lease that has not expired; an expired
            // lease or the caller's own is overwritten, which renews Until.
            if (lease != null && lease.Active(UpkeepNetwork.Now) && !owner) return;
            record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease
            {
                Session = c.Session, Peer = c.Peer, Player = c.Player,
                Character = c.Character, Until = UpkeepNetwork.Now + 70000000L
            }.Serialize());
            return;
        }
        // Transfers run only on the machine whose local player sent the command, only when no
        // exchange is pending, and only under the caller's unexpired lease.
        if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() ||
            !owner || !lease.Active(UpkeepNetwork.Now)) return;
        FarmHarvestState pending = Prepare(s, player.GetInventory(), c);
        if (pending == null)
        {
            c.Feedback = "Item changed or inventory has no room.";
            return;
        }
        c.Feedback = "";
        if (s.Current != null) UpkeepScan.Release(s.Current.Target, s.Worker);
        s.Current = null; s.DeliverLink = null; s.Exchange = pending.Serialize();
        s.ExchangePlayer = c.Player; s.Operation = c.Request;
        s.Phase = UpkeepState.Step.Exchange; s.Status = "Transfer pending";
        // Saving before Settle keeps the pending exchange on the record if settling fails, because
        // a failed Settle does not clear it.
        UpkeepRecord.Save(record, s);
        Settle(record, s, true);
    }

    internal static FarmHarvestState Prepare(UpkeepState s, Inventory inventory,
                                             UpkeepNetwork.Command c)
    {
        bool put = c.Action == UpkeepNetwork.Action.Put;
        // Takes from indexes below KeptSlots use the held list, while Put always targets cargo.
        bool secondary = !put && c.Index < UpkeepState.KeptSlots;
        List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo);
        List<ItemDrop.ItemData> held = FarmCargo.Unpack(s.Held);
        // A Put fails when cargo already has more entries than CargoSlots.
        if (put && cargo.Count > UpkeepState.CargoSlots) return null;
        List<ItemDrop.ItemData> source = secondary ? held : cargo;
        Inventory worker = HaulerWork.Bag(source, secondary ? UpkeepState.KeptSlots : Math.Max(UpkeepState.CargoSlots, cargo.Count));
        Inventory player = FarmCargo.CopyInventory(inventory);
        List<ItemDrop.ItemData> changed;
        if (put)
        {
            ItemDrop.ItemData original = inventory.GetItemAt(c.X, c.Y);
            if (original == null || original.m_equipped ||
                !FarmCargo.Equal(FarmWorkerInventory.Signature(original), c.Data))
                return null;
            ItemDrop.ItemData item = original.Clone();
            // The requested amount caps the stack: a stack of 20 with Amount 5 becomes a clone of
            // 5.
            item.m_stack = Math.Min(item.m_stack, c.Amount);
            FarmCargo.Transfer(worker, new List<ItemDrop.ItemData> { item },
                out changed);
            // moved counts only what fit, so when 3 of 5 fit, only 3 come off the source stack.
            int moved = changed.Sum(i => i.m_stack);
            if (moved == 0) return null;
            ItemDrop.ItemData source2 = player.GetItemAt(c.X, c.Y);
            source2.m_stack -= moved;
            if (source2.m_stack == 0) player.GetAllItems().Remove(source2);
        }
        else
        {
            // Cargo indexes are offset by 5, while held indexes are used as given.
            int at = c.Index - (secondary ? 0 : 5);
            if (at < 0 || at >= source.Count) return null;
            ItemDrop.ItemData item = source[at].Clone();
            item.m_stack = Math.Min(item.m_stack, c.Amount);
            FarmCargo.Transfer(player, new List<ItemDrop.ItemData> { item },
                out changed);
            int moved = changed.Sum(i => i.m_stack);
            if (moved == 0) return null;
            worker.GetAllItems()[at].m_stack -= moved;
            if (worker.GetAllItems()[at].m_stack == 0) worker.GetAllItems().RemoveAt(at);
        }
        // Remaining and HeldRemaining hold the edited bag in the list it came from and leave the
        // other list unchanged.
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
            After = FarmCargo.Pack(player.GetAllItems()),
            Remaining = FarmCargo.Pack(secondary ? cargo : worker.GetAllItems()),
            HeldRemaining = FarmCargo.Pack(secondary ? worker.GetAllItems() : held),
            Moved = FarmCargo.Pack(changed)
        };
    }

    /// <summary>
    /// Only the local player named in the exchange can settle it. On failure the exchange stays and
    /// the status is set. On success the state takes cargo and held from the exchange, then the
    /// transaction and work are reset.
    /// </summary>
    internal static void Settle(ZDO record, UpkeepState s, bool apply)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.GetOwner() != ZNet.GetUID() ||
            player.GetPlayerID() != s.ExchangePlayer ||
            !FarmHarvestState.TryRead(s.Exchange, out FarmHarvestState pending)) return;
        if (!FarmWorkerInventory.SettleExchange(pending, player.GetInventory(),
            player.m_customData, apply))
        {
            UpkeepWork.Status(record, s, "Player transfer unresolved — inventories retained");
            return;
        }
        s.Cargo = pending.Cargo; s.Held = pending.Held; s.ClearTransaction(); s.ResetWork();
        UpkeepRecord.Save(record, s);
    }
}
