/*
 * Lets one player at a time open a farm worker's inventory and move items between their own
 * inventory and the worker's held and cargo lists. Execute validates a command, and a short lease
 * in the worker's record decides who may act. PrepareExchange works out the move on copies and
 * journals both inventory snapshots in the state. Execute saves that state before SettleExchange
 * writes the result into the live inventory. A per-worker receipt in the player's custom data, or
 * a match with either snapshot, lets RecoverExchange commit or roll back an exchange left
 * unfinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Planting;

namespace Fenvelor.Farming;

static internal class FarmWorkerInventory
{
    /// <summary>
    /// Slots 0 to 4 of a request address the held list; from 5 up they address cargo, see
    /// PrepareExchange.
    /// </summary>
    internal const int Slots = 5;
    internal const int CargoSlots = 10;
    internal const int PlantSlots = 10;
    internal const string LeaseKey = "fenvelor.worker.inventory.lease.v1";
    internal static int WorkSlots(FarmHarvestState state) => PlantSlots;
    /// <summary>
    /// Who has the worker's inventory open, stored as bytes under LeaseKey in the worker's record.
    /// </summary>
    internal sealed class Lease
    {
        internal Guid Session;
        internal long Peer;
        internal long Player;
        internal long Until;
        internal ZDOID Character;
        internal byte[] Serialize()
        {
            ZPackage package = new();
            package.Write(1);package.Write(Session.ToByteArray());
            package.Write(Peer);package.Write(Player);package.Write(Character);
            package.Write(Until);
            return package.GetArray();
        }
        internal static Lease Read(byte[] bytes)
        {
            // Only the exact length of the fixed layout Serialize writes is parsed; any other
            // length, and any version other than 1, gives null.
            if (bytes == null || bytes.Length != sizeof(int) + 16 + 3 * sizeof(long) + 2 * sizeof(uint) + sizeof(long))
                return null;
            try
            {
                ZPackage package = new(bytes);
                if (package.ReadInt() != 1) return null;
                Lease lease = new()
                {
                    Session = FarmHarvestState.ReadGuid(package),
                    Peer = package.ReadLong(),
                    Player = package.ReadLong(),
                    Character = package.ReadZDOID(),
                    Until = package.ReadLong()
                };
                // An empty session, a zero peer or player, no character, or an expiry outside the
                // valid tick range reads as no lease.
                return lease.Session == Guid.Empty || lease.Peer == 0 ||
                    lease.Player == 0 || lease.Character == ZDOID.None || lease.Until <= 0 ||
                    lease.Until > DateTime.MaxValue.Ticks ? null : lease;
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is ArgumentException)
            {
                return null;
            }
        }
        /// <summary>
        /// Active only while the expiry lies within the next 10 seconds: with now at 100 s, an
        /// expiry at 107 s is active, but one at 115 s or 99 s is not. Execute writes expiries 7
        /// seconds ahead.
        /// </summary>
        internal bool Active(long now) => Until > now && Until <= now + TimeSpan.TicksPerSecond * 10;
        internal bool Matches(Guid session, long peer, long player, ZDOID character) =>
            Session == session && Peer == peer && Player == player && Character == character;
    }

    internal static Lease ReadLease(ZDO record) =>
        Lease.Read(record?.GetByteArray(LeaseKey));
    internal static bool IsOpen(ZDO record, long now) => ReadLease(record)?.Active(now) ?? false;

    internal static bool BlocksWork(FarmHarvestNetwork.Action action) =>
        action is FarmHarvestNetwork.Action.Select or FarmHarvestNetwork.Action.Reserve ||
            action is FarmHarvestNetwork.Action.Capture or FarmHarvestNetwork.Action.Deposit ||
            action is FarmHarvestNetwork.Action.Track or FarmHarvestNetwork.Action.Return;

    internal static bool MayTake(FarmHarvestState state) =>
        MayExchange(state) && (!FarmCargo.Empty(state.Cargo) || !FarmCargo.Empty(state.Held));
    /// <summary>
    /// A null state is refused; otherwise exchanges wait while release items are pending, while
    /// PlantWork reports the inventory unavailable, and in any phase other than Carrying or Idle.
    /// </summary>
    internal static bool MayExchange(FarmHarvestState state) =>
        state != null && FarmCargo.Empty(state.Release) && PlantWork.InventoryAvailable(state) &&
        (state.Phase == FarmHarvestState.Step.Carrying || state.Phase == FarmHarvestState.Step.Idle);

    /// <summary>
    /// Hashes the item packed alone, so a put can name an exact stack by content and is refused if
    /// the live item hashes differently.
    /// </summary>
    internal static byte[] Signature(ItemDrop.ItemData item)
    {
        using SHA256 sha = SHA256.Create();
        return sha.ComputeHash(FarmCargo.Pack(new[] { item }));
    }

    internal static byte[] Fit(byte[] cargo, out byte[] excess) => FitCargo(cargo, CargoSlots, out excess);
    internal static byte[] FitForState(FarmHarvestState state, out byte[] excess) =>
        FitCargo(state.Cargo, WorkSlots(state), out excess);

    /// <summary>
    /// Cargo goes into a one-row grid of the given width; what FarmCargo.Transfer returns becomes
    /// the packed excess, and the grid's contents become the fitted cargo.
    /// </summary>
    internal static byte[] FitCargo(byte[] cargo, int slots, out byte[] excess)
    {
        // Forced work has no bag and must not create a grid with zero columns.
        if (slots <= 0)
        {
            excess = cargo;
            return Array.Empty<byte>();
        }
        Inventory box = new("Herdwarden", null, slots, 1);
        excess = FarmCargo.Pack(FarmCargo.Transfer(box, FarmCargo.Unpack(cargo), out _));
        return FarmCargo.Pack(box.GetAllItems());
    }
    /// <summary>
    /// Reads the int after the first eight bytes of the packed data instead of unpacking it; data
    /// under twelve bytes never needs a fit.
    /// </summary>
    internal static bool NeedsFit(byte[] cargo) =>
        cargo is { Length: >= sizeof(int) + sizeof(long) } &&
        BitConverter.ToInt32(cargo, sizeof(long)) > CargoSlots;
    internal static bool NeedsFitState(FarmHarvestState state) =>
        state?.Cargo is { Length: >= sizeof(int) + sizeof(long) } &&
            BitConverter.ToInt32(state.Cargo, sizeof(long)) > WorkSlots(state);

    // Prepare before moving any item and journal one outcome. The held five-slot
    // inventory is only temporary physical placement; relationship state keeps
    // cargo and held cargo in separate persisted values.
    internal static bool PrepareExchange(
        FarmHarvestState state, Inventory inventory, bool put, int slot, int x, int y, byte[] signature,
        long player, Guid operation, int quantity = 0)
    {
        if (!MayExchange(state) || player == 0 || operation == Guid.Empty || quantity < 0) return false;
        List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(state.Cargo);
        List<ItemDrop.ItemData> held = FarmCargo.Unpack(state.Held);
        int capacity = WorkSlots(state);
        // Stored lists larger than their grids are refused, since the source grid built below has
        // only that many cells.
        if (cargo.Count > capacity || held.Count > Slots) return false;
        // Only a take from slots 0 to 4 uses the held list; puts always go to cargo, and a take of
        // slot 7 uses cargo index 2.
        bool worker = !put && slot < Slots;
        List<ItemDrop.ItemData> source = worker ? held : cargo;
        Inventory sourceBox = new("Herdwarden", null, worker ? Slots : capacity, 1);
        List<ItemDrop.ItemData> moved;
        // Items are added straight into the grid's list at columns 0, 1, 2 and on, so list index
        // equals slot, which RemoveAt in the take branch relies on.
        for (int index = 0; index < source.Count; index++)
        {
            source[index].m_gridPos = new(index, 0);
            sourceBox.GetAllItems().Add(source[index]);
        }
        // Edits go to this copy and to sourceBox; the live inventory stays untouched until
        // SettleExchange.
        Inventory players = FarmCargo.CopyInventory(inventory);
        if (put)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            // The cell must still hold an unequipped item with the requested signature, so a
            // changed inventory refuses the put.
            if (item is null || item.m_equipped || !FarmCargo.Equal(Signature(item), signature)) return false;
            if (quantity > item.m_stack) return false;
            ItemDrop.ItemData subject = item.Clone();
            // A zero request remains a whole-stack transfer for existing hosts.
            if (quantity > 0) subject.m_stack = quantity;
            FarmCargo.Transfer(sourceBox, new List<ItemDrop.ItemData> { subject }, out moved);
            // A specific quantity must move in full: asking for 5 where only 3 fit refuses the
            // put.
            int changed = moved.Sum(entry => entry.m_stack);
            if (changed == 0 || quantity > 0 && changed != quantity) return false;
            ItemDrop.ItemData removed = players.GetItemAt(x, y);
            if (changed == item.m_stack) players.GetAllItems().Remove(removed);
            else removed.m_stack = item.m_stack - changed;
        }
        else
        {
            if (!worker) slot -= Slots;
            if (slot < 0 || slot >= source.Count) return false;
            ItemDrop.ItemData subject = source[slot];
            if (quantity > subject.m_stack) return false;
            ItemDrop.ItemData offered = subject.Clone();
            if (quantity > 0) offered.m_stack = quantity;
            FarmCargo.Transfer(players, new List<ItemDrop.ItemData> { offered }, out moved);
            int changed = moved.Sum(entry => entry.m_stack);
            if (changed == 0 || quantity > 0 && changed != quantity) return false;
            // subject is the object inside sourceBox, so lowering its stack updates the remaining
            // list.
            if (changed == subject.m_stack) sourceBox.GetAllItems().RemoveAt(slot);
            else subject.m_stack -= changed;
        }
        byte[] before = FarmCargo.Pack(inventory.GetAllItems());
        byte[] after = FarmCargo.Pack(players.GetAllItems());
        // Either snapshot over 16777216 bytes throws before the state is touched.
        if (before.Length > 16777216 || after.Length > 16777216) throw
            new System.IO.InvalidDataException("Player inventory exceeds transfer journal limit");
        state.ClearTransaction();
        state.ResetRoute();
        state.HarvestMore = false;
        state.Before = before;
        state.After = after;
        // Only the list that was the source changes; the other is stored as it was.
        state.Remaining = FarmCargo.Pack(worker ? cargo : sourceBox.GetAllItems());
        state.HeldRemaining = FarmCargo.Pack(worker ? sourceBox.GetAllItems() : held);
        state.Moved = FarmCargo.Pack(moved);
        state.Operation = operation;
        state.InventoryPlayer = player;
        state.Phase = FarmHarvestState.Step.Exchanging;
        state.Reason = "";
        return true;
    }

    internal static string ReceiptKey(FarmHarvestState state) =>
        "fenvelor.worker.transfer." + state.Worker.ToString("N");
    /// <summary>
    /// Returns true when the outcome is settled. A receipt naming this operation, or a live
    /// inventory already equal to After, commits. An inventory equal to Before is rewritten to
    /// After and committed when apply is true, and rolled back when it is false. Any other
    /// inventory returns false and keeps the Exchanging state.
    /// </summary>
    internal static bool SettleExchange(
        FarmHarvestState state, Inventory inventory, IDictionary<string, string> receipts, bool apply)
    {
        if (state.Phase != FarmHarvestState.Step.Exchanging) return false;
        string key = ReceiptKey(state);
        string id = state.Operation.ToString("N");
        if (!receipts.TryGetValue(key, out string current) || current != id)
        {
            byte[] observed = FarmCargo.Pack(inventory.GetAllItems());
            if (FarmCargo.Equal(observed, state.Before))
            {
                if (!apply)
                {
                    FinishExchange(state, false);
                    return true;
                }
                List<ItemDrop.ItemData> outcome = FarmCargo.Unpack(state.After);
                // Unpacking must reproduce After byte for byte; otherwise it throws rather than
                // write a different inventory.
                if (!FarmCargo.Equal(FarmCargo.Pack(outcome), state.After))
                    throw new System.IO.InvalidDataException("Player transfer item data unavailable");
                // Unchanged stacks remain the live item object, so they are
                // neither duplicated nor replaced during settle.
                List<ItemDrop.ItemData> updated = new();
                foreach (ItemDrop.ItemData item in outcome)
                {
                    ItemDrop.ItemData live = inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                    if (live is not null && FarmCargo.Equal(FarmCargo.Identity(live), FarmCargo.Identity(item)))
                    {
                        live.m_stack = item.m_stack;
                        updated.Add(live);
                    }
                    else updated.Add(item.Clone());
                }
                inventory.GetAllItems().Clear();
                inventory.GetAllItems().AddRange(updated);
                if (!FarmCargo.Equal(FarmCargo.Pack(inventory.GetAllItems()), state.After))
                    throw new System.IO.InvalidDataException("Player transfer differs from its prepared outcome");
                receipts[key] = id;
                inventory.Changed(false, false);
            }
            else if (!FarmCargo.Equal(observed, state.After)) return false;
            // Reached after applying or when the inventory already equals After; recording the
            // receipt makes later calls take the receipt path.
            receipts[key] = id;
        }
        FinishExchange(state, true);
        return true;
    }

    /// <summary>
    /// The journal is cleared either way; the phase becomes Idle when cargo is empty, even if held
    /// items remain, and Carrying otherwise.
    /// </summary>
    static void FinishExchange(FarmHarvestState state, bool applied)
    {
        if (applied)
        {
            state.Cargo = state.Remaining;
            state.Held = state.HeldRemaining;
        }
        state.ClearTransaction();
        state.ResetRoute();
        state.Reason = "";
        state.Phase = FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle :
            FarmHarvestState.Step.Carrying;
    }

    /// <summary>
    /// Silently drops the command unless worker and character exist and are alive, the command's
    /// peer and player own the character, and the worker's token equals the state's worker id.
    /// </summary>
    internal static void Execute(
        ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
    {
        FarmSpirit worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
        Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(command.Character));
        if (worker == null || player == null || player.IsDead() ||
            player.GetOwner() != command.Peer || player.GetPlayerID() != command.Player ||
            worker.View == null || !worker.View.IsValid() ||
            worker.GetComponent<Character>().IsDead() ||
            worker.View.GetZDO().GetString("fenvelor.spirit.token") != state.Worker.ToString("N")) return;
        long now = ZNet.instance.GetTime().Ticks;
        long allowance = TimeSpan.TicksPerSecond * 7;
        Lease current = ReadLease(record);
        bool actor = current is not null && current.Matches(
            command.Session, command.Peer, command.Player, command.Character);
        // Close comes before the distance and ward checks, so the holder can release the lease
        // from anywhere; a close from anyone else does nothing.
        if (command.Action is FarmHarvestNetwork.Action.InventoryClose)
        {
            if (actor) record.Set(LeaseKey, Array.Empty<byte>());
            return;
        }
        if (!FarmStorage.Inside(worker.transform.position, player.transform.position, 6f) ||
            !FarmSettingsNetwork.HasAccess(worker.transform.position, command.Player) ||
            !FarmSettingsNetwork.HasAccess(state.Anchor, command.Player)) return;
        if (command.Action is FarmHarvestNetwork.Action.InventoryOpen)
        {
            // Refused without a session id or while someone else's lease is active; the holder
            // opening again renews the expiry.
            if (command.Session == Guid.Empty || current is not null && current.Active(now) && !actor) return;
            Lease lease = new()
            {
                Session = command.Session, Peer = command.Peer,
                Player = command.Player, Character = command.Character, Until = now + allowance
            };
            record.Set(LeaseKey, lease.Serialize());
            // Opening cancels the worker's current target in these four phases and saves the
            // record.
            if (state.Phase is FarmHarvestState.Step.Selecting or
                FarmHarvestState.Step.Approaching or FarmHarvestState.Step.Casting or FarmHarvestState.Step.Returning)
            {
                state.CancelTarget();
                FarmRecoveryRecord.Save(record, state);
            }
            return;
        }
        // Moves run only in the process owning the local player, and only for the holder of an
        // unexpired lease.
        if (command.Action is not FarmHarvestNetwork.Action.InventoryTake and
            not FarmHarvestNetwork.Action.InventoryPut || player != Player.m_localPlayer ||
            player.GetOwner() != ZNet.GetUID() || !actor || !current.Active(now)) return;
        if (!PrepareExchange(
            state, player.GetInventory(), command.Action is FarmHarvestNetwork.Action.InventoryPut,
            command.Slot, command.ItemX, command.ItemY, command.ItemHash, command.Player,
            command.Request, command.Quantity)) return;
        state.LastPosition = worker.transform.position;
        // Persist the outcome before settling it into the inventory.
        FarmRecoveryRecord.Save(record, state);
        // A false result throws, leaving the saved Exchanging state for RecoverExchange.
        if (!SettleExchange(state, player.GetInventory(), player.m_customData, true))
            throw new System.IO.InvalidDataException("Player transfer outcome unresolved");
        FarmRecoveryRecord.Save(record, state);
    }

    /// <summary>
    /// Settles without writing the inventory: a receipt or an inventory equal to After commits, one
    /// equal to Before rolls back, and any other pauses the worker. Only the local player recorded
    /// as InventoryPlayer can resolve it.
    /// </summary>
    internal static void RecoverExchange(ZDO record, FarmHarvestState state)
    {
        Player player = Player.m_localPlayer;
        if (state.Phase != FarmHarvestState.Step.Exchanging || player == null ||
            player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != state.InventoryPlayer) return;
        if (SettleExchange(state, player.GetInventory(), player.m_customData, false))
            FarmRecoveryRecord.Save(record, state);
        else
            FarmHarvestWork.Pause(record, state,
                "Player transfer outcome unresolved — both inventories retained for inspection");
    }
}
