/*
 * Handles inventory commands against a hauler's worker. A lease stored on the hauler record ties
 * Open access to one session, peer, player and character. Take and Put run only on the client that
 * owns the local player: Prepare simulates the move on copies and stores the result as a pending
 * exchange, and Settle then applies it to the real player inventory. Hauler cargo is committed
 * only after SettleExchange succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;

namespace Fenvelor.Hauling
{
    internal static class HaulerInventory
    {
        internal static void Execute(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // The failure message is set up front; it is cleared only on the success path, so any
            // early return leaves it in place.
            if (c.Action is HaulerNetwork.Action.Take or HaulerNetwork.Action.Put) c.Feedback = "Inventory access changed; select the stack again.";
            var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            var sd = HaulerRecord.Worker(record, s);
            var current = FarmWorkerInventory.ReadLease(record);
            var owns = current != null && current.Matches(c.Session, c.Peer, c.Player, c.Character);
            // Close skips the other checks and clears the lease only if this caller holds it.
            if (c.Action == HaulerNetwork.Action.Close) { if (owns) record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>()); return; }
            // 36 is 6 squared, so the player must be within 6 units of the worker. A worker with
            // no stored health counts as 60 and passes.
            if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player || sd == null || sd.GetFloat(ZDOVars.s_health, 60f) <= 0f ||
                s.Worker != c.WorkerToken || c.Session == Guid.Empty || (player.transform.position - sd.GetPosition()).sqrMagnitude > 36f ||
                !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) || !FarmSettingsNetwork.HasAccess(sd.GetPosition(), c.Player)) return;
            if (c.Action == HaulerNetwork.Action.Open)
            {
                // An active lease held by someone else blocks Open; an expired lease or the
                // caller's own can be replaced, which renews it.
                if (current != null && current.Active(HaulerNetwork.Now) && !owns) return;
                record.Set("fenvelor.worker.inventory.lease.v1", new FarmWorkerInventory.Lease { Session = c.Session, Peer = c.Peer, Player = c.Player, Character = c.Character, Until = HaulerNetwork.Now + 70000000L }.Serialize());
                if (ResetsOnOpen(s, c.Source)) { s.ResetWork(); HaulerRecord.Save(record, s); }
                return;
            }
            // Take and Put also need no pending transaction and an active lease held by this
            // caller.
            if (s.Pending || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !owns || !current.Active(HaulerNetwork.Now)) return;
            var prepared = Prepare(s, player.GetInventory(), c);
            if (prepared == null) { c.Feedback = "Item changed or inventory has no room."; return; }
            c.Feedback = ""; s.JobLink = null; s.ReplanAfterAction = false;
            s.Exchange = prepared.Serialize(); s.ExchangePlayer = c.Player; s.Operation = c.Request; s.Phase = HaulerState.Step.Exchange; s.Status = "Transfer pending";
            HaulerRecord.Save(record, s); Settle(record, s, true);
        }
        /// <summary>
        /// Resets only mid-task: not while guiding unless the command came from the source, and
        /// never from Idle or Muster.
        /// </summary>
        internal static bool ResetsOnOpen(HaulerState s, bool source) => (!s.Guiding || source) && !s.Pending && !s.CurrentAction && s.Phase != HaulerState.Step.Idle && s.Phase != HaulerState.Step.Muster;
        internal static FarmHarvestState Prepare(HaulerState s, Inventory inventory, HaulerNetwork.Command c)
        {
            // From the hauler's side, Put means it takes the player's item into its bag.
            var take = c.Action == HaulerNetwork.Action.Put; // unequipped backpack only; equipped gear cannot cross.
            // Indexes 0 to 4 address held slots; higher indexes address cargo shifted by 5, so
            // index 7 is cargo position 2.
            var worn = !take && c.Index < 5;
            var slots = FarmCargo.Unpack(s.Cargo); var held = FarmCargo.Unpack(s.Held);
            // A bag already over capacity accepts nothing more.
            var capacity = HaulerAttachment.CargoSlots(s); if (take && slots.Count > capacity) return null;
            // Sizing cargo to at least its current count keeps existing overflow stacks
            // addressable by position.
            var source = worn ? held : slots; var bag = HaulerWork.Bag(source, worn ? 5 : Math.Max(capacity, slots.Count));
            // Changes go to the copy, so Before and After can be packed from the live and
            // simulated inventories.
            var inventoryCopy = FarmCargo.CopyInventory(inventory);
            List<ItemDrop.ItemData> rejected;
            if (take)
            {
                var actual = inventory.GetItemAt(c.X, c.Y);
                // A stack that moved, became equipped or no longer matches the client's signature
                // makes the whole request fail.
                if (actual == null || actual.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(actual), c.Data)) return null;
                var offer = actual.Clone(); offer.m_stack = Math.Min(offer.m_stack, c.Amount);
                FarmCargo.Transfer(bag, [offer], out rejected);
                // The out list is summed as the amount moved and later packed as Moved; zero means
                // nothing fit.
                var moved = rejected.Sum(i => i.m_stack); if (moved == 0) return null;
                var playerItem = inventoryCopy.GetItemAt(c.X, c.Y); playerItem.m_stack -= moved; if (playerItem.m_stack == 0) inventoryCopy.GetAllItems().Remove(playerItem);
            }
            else
            {
                var position = c.Index - (worn ? 0 : 5); if (position < 0 || position >= source.Count) return null;
                var offer = source[position].Clone(); offer.m_stack = Math.Min(offer.m_stack, c.Amount);
                FarmCargo.Transfer(inventoryCopy, [offer], out rejected);
                var moved = rejected.Sum(i => i.m_stack); if (moved == 0) return null;
                // The source stack is reduced at the same position, and the entry is removed once
                // it reaches zero.
                bag.GetAllItems()[position].m_stack -= moved; if (bag.GetAllItems()[position].m_stack == 0) bag.GetAllItems().RemoveAt(position);
            }
            return new FarmHarvestState
            {
                Phase = FarmHarvestState.Step.Exchanging, Worker = s.Worker, Farm = s.Post, Anchor = s.Anchor, LastPosition = s.LastPosition,
                Operation = c.Request, InventoryPlayer = c.Player, Cargo = s.Cargo, Held = s.Held, Before = FarmCargo.Pack(inventory.GetAllItems()),
                After = FarmCargo.Pack(inventoryCopy.GetAllItems()), Remaining = FarmCargo.Pack(worn ? slots : bag.GetAllItems()),
                HeldRemaining = FarmCargo.Pack(worn ? bag.GetAllItems() : held), Moved = FarmCargo.Pack(rejected)
            };
        }
        internal static void Settle(ZDO record, HaulerState s, bool apply)
        {
            var player = Player.m_localPlayer;
            // Only the client owning the local player named in the exchange can settle it.
            if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer || !FarmHarvestState.TryRead(s.Exchange, out var exchange)) return;
            // On failure the transaction stays recorded and both inventories keep their contents.
            if (!FarmWorkerInventory.SettleExchange(exchange, player.GetInventory(), player.m_customData, apply)) { HaulerWork.Status(record, s, "Player transfer unresolved — inventories retained"); return; }
            // If cargo grew, the hauler drops its origin and return trip, since it now holds new
            // goods.
            if (FarmCargo.Unpack(exchange.Cargo).Sum(i => i.m_stack) > FarmCargo.Unpack(s.Cargo).Sum(i => i.m_stack)) { s.Origin = null; s.Returning = false; }
            s.Cargo = exchange.Cargo; s.Held = exchange.Held; s.ClearTransaction(); s.ResetWork(); HaulerRecord.Save(record, s);
        }
    }
}
