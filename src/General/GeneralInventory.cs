/*
 * Moves items between a player's inventory and a worker's bags, which are stored as packed byte
 * arrays inside the worker state. Get and Set map a bag number onto a byte array, and Bag rebuilds
 * a temporary Inventory so that Add and Prepare can run transfers through it. Execute checks the
 * command and the access lease, and has Prepare work on copies of the state and inventory. It then
 * stores the exchange with its prepared next state and calls Settle, which applies or rolls back
 * the player side and saves the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General
{
    internal static class GeneralInventory
    {
        internal static Inventory Bag(IEnumerable<ItemDrop.ItemData> items, int slots)
        {
            Inventory bag = new Inventory("General spirit", null, Math.Max(1, slots), 1);
            foreach (ItemDrop.ItemData item in items)
            {
                ItemDrop.ItemData copy = item.Clone();
                copy.m_gridPos = new Vector2i(bag.GetAllItems().Count, 0);
                bag.GetAllItems().Add(copy);
            }
            return bag;
        }
        /// <summary>
        /// Bag 0 is the held bag. An odd bag b is the inputs of task (b-1)/2 and an even bag is
        /// that task's outputs, so bag 3 is task 1 inputs and bag 4 is task 1 outputs; Set uses the
        /// same mapping.
        /// </summary>
        internal static byte[] Get(GeneralState s, int bag) { return bag == 0 ? s.Held : (bag % 2 == 1 ? s.Tasks[(bag - 1) / 2].Inputs : s.Tasks[(bag - 1) / 2].Outputs); }
        internal static void Set(GeneralState s, int bag, byte[] bytes) { if (bag == 0) s.Held = bytes; else if (bag % 2 == 1) s.Tasks[(bag - 1) / 2].Inputs = bytes; else s.Tasks[(bag - 1) / 2].Outputs = bytes; }
        internal static bool Add(GeneralState s, int slot, bool output, IEnumerable<ItemDrop.ItemData> items, out List<ItemDrop.ItemData> moved)
        {
            int bag = slot * 2 + (output ? 2 : 1); List<ItemDrop.ItemData> current = FarmCargo.Unpack(Get(s, bag));
            if (s.UsedSlots >= 10 && current.Count == 0) { moved = new List<ItemDrop.ItemData>(); return false; }
            // Capacity is ten minus UsedSlots plus this bag's own item count: with 7 used and 2
            // items here, the bag gets 5 slots. The packed bag is stored even after a partial fit,
            // and the result is true only when nothing was left over.
            Inventory next = Bag(current, 10 - s.UsedSlots + current.Count); List<ItemDrop.ItemData> remaining = FarmCargo.Transfer(next, items.ToList(), out moved); Set(s, bag, FarmCargo.Pack(next.GetAllItems())); return remaining.Count == 0;
        }
        internal static void Execute(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            // This is set before any check, so every early return from a Take or Put leaves this
            // message; a successful transfer clears it further down.
            if (c.Action == GeneralNetwork.Action.Take || c.Action == GeneralNetwork.Action.Put) c.Feedback = "Inventory access changed; select the stack again.";
            Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character)); ZDO worker = GeneralRecord.Worker(s);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record); bool owns = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
            // Close comes before validation so a holder can always release its own lease, while
            // anyone else's lease is left alone.
            if (c.Action == GeneralNetwork.Action.Close) { if (owns) record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>()); return; }
            if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player || worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f || s.Worker != c.Worker || c.Session == Guid.Empty || !GeneralNetwork.Bound(s, c) || !GeneralNetwork.NearControl(s, c, player.transform.position) || !FarmSettingsNetwork.HasAccess(s.Home.Position, c.Player) || !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player)) return;
            // Open is refused only while another party holds an unexpired lease; otherwise it
            // writes or renews a lease running seven seconds from now.
            if (c.Action == GeneralNetwork.Action.Open) { if (lease != null && lease.Active(GeneralNetwork.Now) && !owns) return; record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease { Session = c.Session, Peer = c.Peer, Player = c.Player, Character = c.Character, Until = GeneralNetwork.Now + 7 * TimeSpan.TicksPerSecond }.Serialize()); return; }
            // A transfer runs only on the client that owns the local player, while it holds the
            // live lease and no other operation is pending.
            if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !owns || !lease.Active(GeneralNetwork.Now)) return;
            // Prepare edits only copies, so a failure leaves the live state and the real inventory
            // untouched.
            GeneralState next = s.Copy(); FarmHarvestState op = Prepare(s, next, player.GetInventory(), c); if (op == null) { c.Feedback = "Item changed or inventory has no room."; return; }
            c.Feedback = ""; s.Exchange = op.Serialize(); s.ExchangeNext = next.Serialize(); s.ExchangePlayer = c.Player; s.Status = "Player transfer pending"; GeneralRecord.Save(record, s); Settle(record, s, true);
        }
        internal static FarmHarvestState Prepare(GeneralState s, GeneralState next, Inventory inventory, GeneralNetwork.Command c)
        {
            bool put = c.Action == GeneralNetwork.Action.Put;
            // Bags 0 to 6 cover the held bag and tasks 0 to 2, and Put may only target an input
            // bag, which is an odd number. The held bag gets five slots, a put bag gets Add's free
            // capacity, and a take bag is exactly as large as its contents.
            if (c.Bag < 0 || c.Bag > 6 || put && (c.Bag == 0 || c.Bag % 2 == 0) || c.Amount <= 0) return null;
            List<ItemDrop.ItemData> current = FarmCargo.Unpack(Get(s, c.Bag)); Inventory player = FarmCargo.CopyInventory(inventory), bag = Bag(current, c.Bag == 0 ? 5 : Math.Max(1, put ? 10 - s.UsedSlots + current.Count : current.Count));
            List<ItemDrop.ItemData> remaining;
            if (put)
            {
                ItemDrop.ItemData source = inventory.GetItemAt(c.X, c.Y); if (source == null || source.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(source), c.Data)) return null; GeneralTask task = s.Tasks[(c.Bag - 1) / 2];
                if (task.Station == null || task.Changing || task.Removing || !GeneralRecipes.Accepts(GeneralRecipes.Get(task.Station.Resolve(), task.Recipe), task.Ingredient, source) || s.UsedSlots >= 10 && current.Count == 0) return null;
                // At most the requested amount is offered, so a stack of 20 with Amount 50 offers
                // 20. The out list receives the items that actually moved.
                ItemDrop.ItemData item = source.Clone(); item.m_stack = Math.Min(item.m_stack, c.Amount); FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { item }, out remaining);
                int accepted = remaining.Sum(i => i.m_stack);
                // The accepted count comes off the copied player inventory: if 15 of 20 fit, 5
                // stay in that slot.
                if (accepted == 0) return null; ItemDrop.ItemData leftover = player.GetItemAt(c.X, c.Y); leftover.m_stack -= accepted; if (leftover.m_stack == 0) player.GetAllItems().Remove(leftover);
            }
            else
            {
                if (c.ItemIndex < 0 || c.ItemIndex >= current.Count || !FarmCargo.Equal(FarmWorkerInventory.Signature(current[c.ItemIndex]), c.Data)) return null;
                ItemDrop.ItemData item = current[c.ItemIndex].Clone(); item.m_stack = Math.Min(item.m_stack, c.Amount); FarmCargo.Transfer(player, new List<ItemDrop.ItemData> { item }, out remaining);
                int accepted = remaining.Sum(i => i.m_stack);
                // The index matches because Bag appended the items in the same order as current.
                if (accepted == 0) return null; bag.GetAllItems()[c.ItemIndex].m_stack -= accepted; if (bag.GetAllItems()[c.ItemIndex].m_stack == 0) bag.GetAllItems().RemoveAt(c.ItemIndex);
            }
            // Only next receives the new bag contents; the live state keeps the old ones until
            // Settle.
            Set(next, c.Bag, FarmCargo.Pack(bag.GetAllItems())); next.Idle("Idle");
            // Before holds the real inventory and After holds the edited copy, which lets the
            // settle step apply or undo the player side.
            return new FarmHarvestState { Phase = FarmHarvestState.Step.Exchanging, Worker = s.Worker, Farm = s.Identity, Anchor = s.Home.Position, LastPosition = s.LastPosition, Operation = c.Request, InventoryPlayer = c.Player, Cargo = FarmCargo.Pack(new List<ItemDrop.ItemData>()), Held = s.Held, Before = FarmCargo.Pack(inventory.GetAllItems()), After = FarmCargo.Pack(player.GetAllItems()), Remaining = FarmCargo.Pack(remaining), HeldRemaining = next.Held, Moved = FarmCargo.Pack(remaining) };
        }
        internal static void Settle(ZDO record, GeneralState s, bool apply)
        {
            Player player = Player.m_localPlayer; FarmHarvestState state;
            if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer || !FarmHarvestState.TryRead(s.Exchange, out state)) return;
            // On failure the exchange fields stay set and only the status changes, so the transfer
            // remains pending for a later call.
            if (!FarmWorkerInventory.SettleExchange(state, player.GetInventory(), player.m_customData, apply)) { GeneralWork.Status(record, s, "Player transfer unresolved - inventories retained"); return; }
            // An applied exchange takes its Remaining (the moved items) as Cargo, so a non-empty
            // Cargo means the prepared next state is used. A rolled-back one keeps the current state.
            GeneralState final = !FarmCargo.Empty(state.Cargo) ? GeneralState.Read(s.ExchangeNext) : s;
            // Clearing the exchange fields marks the transfer finished. Revision, Enabled and
            // SettingsRevision are taken from the live state, so the older prepared snapshot does
            // not overwrite them.
            if (final == null) throw new InvalidOperationException("Player transfer outcome unavailable"); final.Exchange = final.ExchangeNext = Array.Empty<byte>(); final.ExchangePlayer = 0; final.Revision = s.Revision; final.Enabled = s.Enabled; final.SettingsRevision = s.SettingsRevision; final.Idle("Idle"); GeneralRecord.Save(record, final);
        }
    }
}
