/*
 * Keeps a worker's own inventory of carried cargo and held stacks, and moves single stacks between
 * it and a player's inventory. A player first claims the worker through a short lease stored on
 * the worker's record. Each take or put is then written as a journal on the state by
 * PrepareExchange, and SettleExchange applies it to the live inventory. The state's Before and
 * After snapshots, together with a receipt in the player's custom data, decide whether the
 * exchange completes or is abandoned. Execute saves the state both before and after settling. If
 * the phase is still Exchanging afterwards, RecoverExchange resolves it later from the same
 * evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Fenvelor.Planting;
using UnityEngine;

namespace Fenvelor.Farming;

/// Dedicated worker inventory: carried cargo and held stacks, exchanged with
/// the player's inventory under a timed lease as a journaled transaction.
internal static class FarmWorkerInventory
{
    /// <summary>
    /// Held stacks always get Slots places, and carried cargo gets Slots or PlantSlots as chosen by
    /// WorkSlots. In exchange slot numbers, values below Slots address held stacks and higher
    /// values address carried cargo.
    /// </summary>
    internal const int Slots = 5, PlantSlots = 6;
    /// <summary>
    /// Key for the lease bytes on the worker's record. Writing an empty array here clears the
    /// lease, because Read rejects any buffer that isn't exactly 60 bytes long.
    /// </summary>
    internal const string LeaseKey = "fenvelor.worker.inventory.lease.v1";

    /// <summary>
    /// One player's exclusive claim on the worker inventory. The session, peer, player id and
    /// character must all match, and Until is the expiry in ticks.
    /// </summary>
    internal sealed class Lease
    {
        internal Guid Session;
        internal long Peer, Player, Until;
        internal ZDOID Character;
        /// <summary>
        /// Writes a version marker of 1, then the fields in exactly the order Read consumes them,
        /// so the two must change together.
        /// </summary>
        internal byte[] Serialize()
        {
            var p = new ZPackage();
            p.Write(1); p.Write(Session.ToByteArray()); p.Write(Peer);
            p.Write(Player); p.Write(Character); p.Write(Until);
            return p.GetArray();
        }

        internal static Lease Read(byte[] bytes)
        {
            // Null, the empty array written on close, or any other wrong length all mean there is
            // no lease.
            if (bytes == null || bytes.Length != 60) return null;
            try
            {
                var p = new ZPackage(bytes);
                if (p.ReadInt() != 1) return null;
                var lease = new Lease {
                    Session = FarmHarvestState.ReadGuid(p), Peer = p.ReadLong(),
                    Player = p.ReadLong(), Character = p.ReadZDOID(), Until = p.ReadLong()
                };
                // A lease with any zero or empty identity field, or with an expiry outside
                // DateTime's tick range, is treated as no lease.
                return lease.Session != Guid.Empty && lease.Peer != 0 && lease.Player != 0
                    && lease.Character != ZDOID.None && lease.Until > 0 && lease.Until <= DateTime.MaxValue.Ticks ? lease : null;
            }
            catch (Exception e) when (e is IOException or ArgumentException) { return null; }
        }

        /// <summary>
        /// Ticks are 100 ns, so a lease counts only if it expires within the next 10 s. Example:
        /// Until = now + 70000000 is active, but Until = now + 200000000 is not.
        /// </summary>
        internal bool Active(long now) =>
            Until > now && Until <= now + 100000000L;
        internal bool Matches(Guid session, long peer, long player, ZDOID character) =>
            Session == session && Peer == peer && Player == player && Character == character;
    }

    /// <summary>
    /// A null state or one without planting data gets 5 carried slots; a state with planting data
    /// gets 6.
    /// </summary>
    internal static int WorkSlots(FarmHarvestState state) =>
        state?.Planting == null || state.Planting.Length == 0 ? Slots : PlantSlots;
    internal static Lease ReadLease(ZDO record) => Lease.Read(record?.GetByteArray(LeaseKey));
    internal static bool IsOpen(ZDO record, long now) => ReadLease(record)?.Active(now) == true;

    /// <summary>
    /// Returns true only for these six actions; every other action, including the inventory ones,
    /// yields false.
    /// </summary>
    internal static bool BlocksWork(FarmHarvestNetwork.Action action) =>
        action == FarmHarvestNetwork.Action.None || action == FarmHarvestNetwork.Action.Reserve
        || action == FarmHarvestNetwork.Action.Capture || action == FarmHarvestNetwork.Action.Deposit
        || action == FarmHarvestNetwork.Action.Track || action == FarmHarvestNetwork.Action.Return;

    /// <summary>
    /// Requires MayExchange plus at least one stack in either carried cargo or held stacks.
    /// </summary>
    internal static bool MayTake(FarmHarvestState state)
    {
        return MayExchange(state) && (!FarmCargo.Empty(state.Cargo)
            || !FarmCargo.Empty(state.Held));
    }

    /// <summary>
    /// Exchange is blocked by a null state, a pending release, unavailable plant inventory, or any
    /// phase other than Carrying or Idle. Because of the phase check, a state already in Exchanging
    /// can't start a second exchange.
    /// </summary>
    internal static bool MayExchange(FarmHarvestState state)
    {
        return state != null && FarmCargo.Empty(state.Release)
            && PlantWork.InventoryAvailable(state)
            && (state.Phase == FarmHarvestState.Step.Carrying
                || state.Phase == FarmHarvestState.Step.Idle);
    }
    /// <summary>
    /// SHA-256 over the packed bytes of this single item. PrepareExchange compares it with the
    /// requested hash, so a put moves only a stack whose packed bytes match.
    /// </summary>
    internal static byte[] Signature(ItemDrop.ItemData item)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(FarmCargo.Pack([item]));
    }

    /// Fits one retained transaction into the smaller live carrier; excess
    /// is returned to the member rather than silently disappearing.
    internal static byte[] Fit(byte[] cargo, out byte[] excess) =>
        FitCargo(cargo, Slots, out excess);
    /// <summary>
    /// Same as Fit, but the carrier width comes from WorkSlots, so it is 6 when planting data is
    /// present.
    /// </summary>
    internal static byte[] FitForState(FarmHarvestState state, out byte[] excess) =>
        FitCargo(state.Cargo, WorkSlots(state), out excess);
    /// <summary>
    /// Unpacks the cargo into a scratch inventory that is slots wide and one row tall. Whatever
    /// Transfer can't place is packed as excess. With slots at zero or below, the whole input
    /// becomes excess and the result is empty.
    /// </summary>
    internal static byte[] FitCargo(byte[] cargo, int slots, out byte[] excess)
    {
        if (slots <= 0) { excess = cargo; return []; }
        var worker = new Inventory("Herdwarden", null, slots, 1);
        List<ItemDrop.ItemData> extra = FarmCargo.Transfer(worker, FarmCargo.Unpack(cargo), out _);
        excess = FarmCargo.Pack(extra);
        return FarmCargo.Pack(worker.GetAllItems());
    }
    /// <summary>
    /// Reads the int at byte offset 8 of the packed cargo and compares it with Slots. A buffer
    /// shorter than 12 bytes never needs fitting.
    /// </summary>
    internal static bool NeedsFit(byte[] cargo) =>
        cargo is { Length: >= 12 } && BitConverter.ToInt32(cargo, 8) > Slots;
    internal static bool NeedsFitState(FarmHarvestState state) =>
        state?.Cargo is { Length: >= 12 } && BitConverter.ToInt32(state.Cargo, 8) > WorkSlots(state);

    /// Moves one stack between the player and dedicated slot as a retained,
    /// tokenized transaction. Either side may reject the transfer; pickup
    /// and return remain separate actions.
    internal static bool PrepareExchange(FarmHarvestState state, Inventory inventory,
        bool put, int slot, int x, int y, byte[] signature, long player, Guid operation,
        int quantity = 0)
    {
        // Only the journal is built here; the player's live inventory isn't touched. A quantity of
        // 0 means the whole stack, and a negative quantity is refused.
        if (!MayExchange(state) || player == 0 || operation == Guid.Empty || quantity < 0) return false;
        var carried = FarmCargo.Unpack(state.Cargo);
        var held = FarmCargo.Unpack(state.Held);
        int workSlots = WorkSlots(state);
        // Stored cargo with more stacks than its carrier allows is refused rather than cut down.
        if (carried.Count > workSlots || held.Count > Slots) return false;
        // A take from a slot below Slots draws from held stacks, and any other take draws from
        // carried cargo. Puts always go into carried cargo.
        bool intoHeld = !put && slot < Slots;
        var source = intoHeld ? held : carried;
        var carrier = new Inventory("Herdwarden", null, intoHeld ? Slots : workSlots, 1);
        // Items are laid out left to right, so carrier index i is source index i. The
        // RemoveAt(slot) further down depends on this.
        for (int i = 0; i < source.Count; i++)
        {
            source[i].m_gridPos = new Vector2i(i, 0); carrier.GetAllItems().Add(source[i]);
        }
        // after is a copy of the player's inventory that receives the simulated change; it becomes
        // the After snapshot.
        var after = FarmCargo.CopyInventory(inventory);
        List<ItemDrop.ItemData> moved;
        if (put)
        {
            var item = inventory.GetItemAt(x, y);
            // The stack at the given grid cell must exist, be unequipped and hash to the requested
            // signature.
            if (item == null || item.m_equipped || !FarmCargo.Equal(Signature(item), signature)) return false;
            if (quantity > item.m_stack) return false;
            var candidate = item.Clone();
            if (quantity > 0) candidate.m_stack = quantity;
            _ = FarmCargo.Transfer(carrier, [candidate], out moved);
            // An explicit quantity must move in full, while quantity 0 accepts a partial fit.
            // Example: a stack of 20 with room for 15 moves 15 and leaves 5 in the copy.
            int amount = moved.Sum(i => i.m_stack); if (amount == 0 || quantity > 0 && amount != quantity) return false;
            var original = after.GetItemAt(x, y);
            if (amount == item.m_stack) after.GetAllItems().Remove(original);
            else original.m_stack = item.m_stack - amount;
        }
        else
        {
            // Carried slots are numbered after the held ones, so slot 7 becomes carried index 2.
            if (!intoHeld) slot -= Slots;
            if (slot < 0 || slot >= source.Count) return false;
            var item = source[slot];
            if (quantity > item.m_stack) return false;
            var candidate = item.Clone();
            if (quantity > 0) candidate.m_stack = quantity;
            _ = FarmCargo.Transfer(after, [candidate], out moved);
            int amount = moved.Sum(i => i.m_stack);
            if (amount == 0 || quantity > 0 && amount != quantity) return false;
            // The candidate was a clone, so the source stack is reduced here. Carrier and source
            // share item objects, so the decrement also appears in the carrier that Remaining
            // packs.
            if (amount == item.m_stack) carrier.GetAllItems().RemoveAt(slot);
            else item.m_stack -= amount;
        }
        var beforeBytes = FarmCargo.Pack(inventory.GetAllItems());
        var afterBytes = FarmCargo.Pack(after.GetAllItems());
        // Each snapshot is limited to 16777216 bytes; a larger one throws before any state field
        // is written.
        if (beforeBytes.Length > 16777216
            || afterBytes.Length > 16777216)
            throw new InvalidDataException("Player inventory exceeds transfer journal limit");
        // Remaining and HeldRemaining hold what the worker keeps afterwards, with the untouched
        // side copied through. The Exchanging phase marks the journal as pending.
        state.ClearTransaction();
        state.ResetRoute();
        state.HarvestMore = false;
        state.Before = beforeBytes;
        state.After = afterBytes;
        state.Remaining = FarmCargo.Pack(intoHeld ? carried : carrier.GetAllItems());
        state.HeldRemaining = FarmCargo.Pack(intoHeld ? carrier.GetAllItems() : held);
        state.Moved = FarmCargo.Pack(moved);
        state.Operation = operation;
        state.InventoryPlayer = player;
        state.Phase = FarmHarvestState.Step.Exchanging;
        state.Reason = "";
        return true;
    }

    /// <summary>
    /// One receipt per worker in the player's custom data; its value is the Operation guid of the
    /// exchange last applied.
    /// </summary>
    internal static string ReceiptKey(FarmHarvestState state) =>
        "fenvelor.worker.transfer." + state.Worker.ToString("N");

    /// <summary>
    /// A receipt equal to this operation means the player already has After, so only the worker
    /// side is committed. Otherwise the live inventory decides: a match with Before applies After,
    /// or abandons the exchange when apply is false. A match with After just records the receipt.
    /// Anything else returns false and leaves the journal pending.
    /// </summary>
    internal static bool SettleExchange(FarmHarvestState state, Inventory inventory,
        IDictionary<string, string> receipts, bool apply)
    {
        if (state.Phase != FarmHarvestState.Step.Exchanging) return false;
        string key = ReceiptKey(state), token = state.Operation.ToString("N");
        if (!receipts.TryGetValue(key, out var current) || current != token)
        {
            var beforePlayer = FarmCargo.Pack(inventory.GetAllItems());
            if (FarmCargo.Equal(beforePlayer, state.Before))
            {
                if (!apply) { FinishExchange(state, false); return true; }
                // Materialize the prepared inventory from its ordered bytes.
                var afterItems = FarmCargo.Unpack(state.After);
                if (!FarmCargo.Equal(FarmCargo.Pack(afterItems), state.After))
                    throw new InvalidDataException("Player transfer item data unavailable");
                // An item whose identity matches the item already at the same grid cell is reused
                // with the new stack size. All other items are cloned from the journal.
                var live = new List<ItemDrop.ItemData>();
                foreach (var item in afterItems)
                {
                    var original = inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                    if (original != null && FarmCargo.Equal(FarmCargo.Identity(original), FarmCargo.Identity(item)))
                    {
                        original.m_stack = item.m_stack;
                        live.Add(original);
                    }
                    else live.Add(item.Clone());
                }
                inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(live);
                // The rebuilt inventory must pack to exactly the prepared bytes, or this throws.
                if (!FarmCargo.Equal(FarmCargo.Pack(inventory.GetAllItems()), state.After))
                    throw new InvalidDataException("Player transfer differs from its prepared outcome");
                receipts[key] = token; inventory.Changed(false, false);
            }
            else if (!FarmCargo.Equal(beforePlayer, state.After)) return false;
            receipts[key] = token;
        }
        FinishExchange(state, true);
        return true;
    }

    /// <summary>
    /// Only an applied exchange moves Remaining and HeldRemaining into the worker. In both cases
    /// the journal and route are cleared, and the phase becomes Idle for empty cargo or Carrying
    /// otherwise.
    /// </summary>
    private static void FinishExchange(FarmHarvestState state, bool applied)
    {
        if (applied) { state.Cargo = state.Remaining; state.Held = state.HeldRemaining; }
        state.ClearTransaction(); state.ResetRoute(); state.Reason = "";
        state.Phase = FarmCargo.Empty(state.Cargo)
            ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
    }

    /// <summary>
    /// The command is ignored unless both objects exist and the player is alive. The player must be
    /// owned by the sending peer and carry the matching player id. The worker must be alive with a
    /// valid view, and its token must equal this state's worker guid.
    /// </summary>
    internal static void Execute(ZDO record, FarmHarvestState state,
        FarmHarvestNetwork.Command command)
    {
        var worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
        var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(command.Character));
        if (worker == null || player == null || player.IsDead() || player.GetOwner() != command.Peer
            || player.GetPlayerID() != command.Player || !worker.View || !worker.View.IsValid()
            || worker.GetComponent<Character>().IsDead()
            || worker.View.GetZDO().GetString("fenvelor.spirit.token") != state.Worker.ToString("N")) return;
        long now = ZNet.instance.GetTime().Ticks;
        var lease = ReadLease(record);
        bool own = lease != null && lease.Matches(command.Session, command.Peer, command.Player, command.Character);
        // Close clears only the caller's own lease, and it runs before the distance and ward
        // checks.
        if (command.Action == FarmHarvestNetwork.Action.InventoryClose)
        {
            if (own) record.Set(LeaseKey, Array.Empty<byte>());
            return;
        }
        // Every remaining action needs the player within the 6f range tested by
        // FarmStorage.Inside, and access at both the worker's position and the state's anchor.
        if (!FarmStorage.Inside(worker.transform.position, player.transform.position, 6f)
            || !FarmSettingsNetwork.HasAccess(worker.transform.position, command.Player)
            || !FarmSettingsNetwork.HasAccess(state.Anchor, command.Player)) return;
        if (command.Action == FarmHarvestNetwork.Action.InventoryOpen)
        {
            // Opening fails only while another session holds an active lease. The same session
            // renews its own lease, and an expired one is replaced. The new lease lasts 70000000
            // ticks, which is 7 s.
            if (command.Session == Guid.Empty || (lease != null && lease.Active(now) && !own)) return;
            record.Set(LeaseKey, new Lease {
                Session = command.Session, Peer = command.Peer, Player = command.Player,
                Character = command.Character, Until = now + 70000000L
            }.Serialize());
            // A worker in Selecting, Approaching, Casting or Returning drops its target, and the
            // state is saved at once.
            if (state.Phase == FarmHarvestState.Step.Selecting || state.Phase == FarmHarvestState.Step.Approaching
                || state.Phase == FarmHarvestState.Step.Casting || state.Phase == FarmHarvestState.Step.Returning)
            {
                state.CancelTarget(); FarmRecoveryRecord.Save(record, state);
            }
            return;
        }
        // Take and Put run only where the player is the local character owned by this machine, and
        // only under the caller's own unexpired lease.
        if ((command.Action != FarmHarvestNetwork.Action.InventoryTake
            && command.Action != FarmHarvestNetwork.Action.InventoryPut) ||
            player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !own || !lease.Active(now)) return;
        if (!PrepareExchange(state, player.GetInventory(),
            command.Action == FarmHarvestNetwork.Action.InventoryPut, command.Slot,
            command.ItemX, command.ItemY, command.ItemHash, command.Player, command.Request,
            command.Quantity)) return;
        // The journal is saved before the player's inventory changes, so an interrupted settle
        // leaves an Exchanging record for RecoverExchange. The state is saved again once settling
        // finishes.
        state.LastPosition = worker.transform.position;
        FarmRecoveryRecord.Save(record, state);
        if (!SettleExchange(state, player.GetInventory(), player.m_customData, true))
            throw new InvalidDataException("Player transfer outcome unresolved");
        FarmRecoveryRecord.Save(record, state);
    }

    /// <summary>
    /// Settles with apply false. An inventory still equal to Before abandons the exchange and
    /// leaves the worker's cargo as it was. A receipt, or an inventory equal to After, completes
    /// it. Any other outcome pauses the worker.
    /// </summary>
    internal static void RecoverExchange(ZDO record, FarmHarvestState state)
    {
        var player = Player.m_localPlayer;
        if (state.Phase != FarmHarvestState.Step.Exchanging || player == null
            || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != state.InventoryPlayer) return;
        if (SettleExchange(state, player.GetInventory(), player.m_customData, false))
            FarmRecoveryRecord.Save(record, state);
        else FarmHarvestWork.Pause(record, state,
            "Player transfer outcome unresolved — both inventories retained for inspection");
    }
}

/// Desktop access to an owned worker's durable dedicated inventory.
internal static class FarmWorkerInventoryPanel
{
    internal static void Open(FarmSpirit worker) => FarmInventoryPanel.Open(worker);
}
