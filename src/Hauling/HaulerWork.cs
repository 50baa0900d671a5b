/*
 * Runs a hauling worker's job, with all its state in a HaulerState read from a record ZDO and
 * saved back through HaulerRecord.Save after each change. Execute takes each network command and
 * either hands it to another handler, edits routes or filters, summons a worker, or runs one work
 * tick. A tick moves the worker through the phases Probe, Approach, Transfer and back. At
 * Transfer, SettleTransfer commits a before/after chest snapshot under a lock. Advance and
 * AdvanceState then choose the next route step, and FinishPass drops to Idle until BeginPass
 * starts the next round-robin pass. A call to a relay (muster), item recovery after the body is
 * gone, and waits at a busy drop-off all interrupt this loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Hauling
{
    /// <summary>
    /// Holds no mutable fields of its own; each method works on the HaulerState and record ZDO
    /// passed in, so a caller that changes state must save it through HaulerRecord.Save or one of
    /// the helpers here that does.
    /// </summary>
    internal static class HaulerWork
    {
        /// <summary>
        /// Only a prefix: SettleTransfer appends "." and the slot identity in "N" format to build
        /// the key under which the commit stores its receipt of worker token and operation id.
        /// </summary>
        internal const string ReceiptKey = "fenvelor.hauler.chest.receipt.v1";
        /// <summary>
        /// RecoverDrop sets this key on each spawned item drop to the operation id. A later
        /// Dropping pass then treats the drop as done only if the connected ZDO carries the same
        /// id.
        /// </summary>
        internal const string DropKey = "fenvelor.hauler.drop.v1";
        /// <summary>
        /// One second in 100-nanosecond ticks. WaitAtDropOff sets RetryAt this far ahead, and
        /// WaitingAtDropOff holds ticks until it passes.
        /// </summary>
        internal const long DropOffRetryTicks = 10000000L;

        /// <summary>
        /// A slot can only be summoned into when it is Vacant or Dead, carries no cargo or held
        /// items and has no transaction pending. This stops a new worker from replacing one whose
        /// items are not yet recovered.
        /// </summary>
        internal static bool CanSummon(HaulerState s)
        {
            return s != null && (s.Phase == HaulerState.Step.Vacant || s.Phase == HaulerState.Step.Dead) && FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held) && !s.Pending;
        }

        // Rejects a missing or unloaded chest, one outside the hauling area, one without access,
        // one in use, and one with a transfer still pending.
        internal static string Validate(HaulerState s, FarmStorageState.Link link, out Container chest)
        {
            // The out chest stays null on every early rejection before resolution, so callers must
            // check the returned reason before using it.
            chest = null;
            if (link == null) return "Not assigned";
            // The saved link position is checked before resolving. The resolved chest's real
            // position is checked again below, in case the chest now stands somewhere else.
            if (!HaulerRange.Contains(s, link.Position)) return "Outside connected hauling area";
            chest = FarmStorage.Resolve(link);
            if (!chest) return "Not loaded / missing";
            if (!HaulerRange.Contains(s, chest.transform.position)) return "Outside connected hauling area";
            // Access is required three ways for the player who set the link: by the chest itself,
            // by the settings network at the chest, and at the worker's anchor.
            if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) || !FarmSettingsNetwork.HasAccess(s.Anchor, link.Player)) return "Access denied";
            if (chest.IsInUse()) return "Chest in use";
            // A transfer another operation has already prepared on this chest's ZDO blocks this
            // one until it settles.
            if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO())) return "Transfer pending";
            return null;
        }

        /// <summary>
        /// WorkSwitch, StartMode and Filter are handled without reading hauler state. Every other
        /// action needs a readable HaulerState, and later branches return as soon as one matches,
        /// so the order of the checks below decides which handler wins.
        /// </summary>
        internal static void Execute(ZDO record, HaulerNetwork.Command c)
        {
            if (c.Action == HaulerNetwork.Action.WorkSwitch)
            {
                PostWork.Execute(record, c);
                return;
            }
            if (c.Action == HaulerNetwork.Action.StartMode)
            {
                HaulerStart.Execute(record, c);
                return;
            }
            if (c.Action == HaulerNetwork.Action.Filter)
            {
                SetFilter(record, c);
                return;
            }
            // A record that cannot be read as hauler state makes the command a no-op.
            HaulerState s = HaulerRecord.Read(record);
            if (s == null) return;

            // Restore a missing record-to-worker link when the reported worker carries this record's token.
            if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == ZDOID.None && c.Worker != ZDOID.None)
            {
                // The reported worker is only linked back if it has the spirit prefab and its
                // saved worker token equals this record's token in "N" format, the same value
                // Summon stamps on the spawned worker.
                ZDO generation = ZDOMan.instance.GetZDO(c.Worker);
                if (generation != null && generation.GetPrefab() == "Fenvelor_HaulerSpirit".GetStableHashCode()
                    && generation.GetString("fenvelor.hauler.worker.v1", "") == s.Worker.ToString("N"))
                    record.SetConnection(ZDOExtraData.ConnectionType.Target, generation.m_uid);
            }

            // While the post's work is switched off, ticks leave a living, idle worker alone.
            if ((c.Action == HaulerNetwork.Action.Work || c.Action == HaulerNetwork.Action.WaitTurn)
                && !c.Gone && !s.Pending && s.Living && !s.CurrentAction && !s.Mustering
                && PostWork.Disabled(HaulerRecord.Post(s)))
                return;
            // A worker waiting for its chest turn only reports status. Status writes nothing when
            // the text is unchanged, and nothing is written while a transaction is pending.
            if (c.Action == HaulerNetwork.Action.WaitTurn)
            {
                if (!s.Pending) Status(record, s,
                    c.Source ? (s.Delivering ? "Delivering" : "Collecting") : "Waiting for chest turn");
                return;
            }
            if (c.Action == HaulerNetwork.Action.Summon)
            {
                Summon(record, s, c);
                return;
            }
            // Opening, closing and moving items in the worker's own inventory panel are all left
            // to HaulerInventory.
            if (c.Action == HaulerNetwork.Action.Open || c.Action == HaulerNetwork.Action.Close
                || c.Action == HaulerNetwork.Action.Take || c.Action == HaulerNetwork.Action.Put)
            {
                HaulerInventory.Execute(record, s, c);
                return;
            }
            // An assignment is closed only for the live, owned character of the requesting player
            // standing within 8 m of a living worker (64 is 8 squared), with a matching worker
            // token and settings revision and access at anchor and worker. Any mismatch drops the
            // command without feedback.
            if (c.Action == HaulerNetwork.Action.AssignmentDone)
            {
                Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
                ZDO worker = HaulerRecord.Worker(record, s);
                if (player == null || player.IsDead() || player.GetOwner() != c.Peer
                    || player.GetPlayerID() != c.Player || worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f
                    || s.Worker != c.WorkerToken || (player.transform.position - worker.GetPosition()).sqrMagnitude > 64f
                    || s.SettingsRevision != c.SettingsRevision || !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player)
                    || !FarmSettingsNetwork.HasAccess(worker.GetPosition(), c.Player)) return;
                // FinishAssignment reports whether anything changed, so the record is saved and
                // feedback set only then.
                if (s.FinishAssignment())
                {
                    HaulerRecord.Save(record, s);
                    c.Feedback = "Assignment done. Work resumes when this menu closes.";
                }
                return;
            }
            if (c.Action == HaulerNetwork.Action.Call)
            {
                Call(record, s, c);
                return;
            }
            // From here only Work and Retire continue to the tick logic below; every other action
            // is treated as a route edit.
            if (c.Action != HaulerNetwork.Action.Work && c.Action != HaulerNetwork.Action.Retire)
            {
                Edit(record, s, c);
                return;
            }
            // A pending transfer is always settled before any new planning. Fuel hand-overs use
            // HaulerFuel, and chest transfers use the journal in SettleTransfer.
            if (s.Phase == HaulerState.Step.Transfer)
            {
                if (s.FuelTransfer) HaulerFuel.Settle(record, s, c);
                else SettleTransfer(record, s, c);
                return;
            }
            if (s.Phase == HaulerState.Step.Exchange)
            {
                HaulerInventory.Settle(record, s, false);
                return;
            }
            // Recovery goes one stack per tick until FinishDrop reaches the Dead phase.
            if (s.Phase == HaulerState.Step.Recover || s.Phase == HaulerState.Step.Dropping)
            {
                RecoverDrop(record, s);
                return;
            }

            // A gone body clears the job. If the body exists here alive but this peer does not own
            // it, nothing changes this tick.
            if (c.Gone)
            {
                // These are cleared before the phase change, so recovery does not resume an old
                // job or a pending replan.
                s.JobLink = null;
                s.ReplanAfterAction = false;
                HaulerSpirit generation = FarmRecoveryRecord.Instance<HaulerSpirit>(HaulerRecord.Worker(record, s));
                if (generation && generation.View.IsOwner())
                {
                    // Remember the body location first so its items can be dropped there once it is gone.
                    s.LastPosition = generation.transform.position;
                    s.Phase = HaulerState.Step.Recover; s.Status = "Recovering items"; HaulerRecord.Save(record, s);
                    ZNetScene.instance.Destroy(generation.gameObject);
                }
                else if (HaulerRecord.Worker(record, s) == null || HaulerRecord.Worker(record, s).GetFloat(ZDOVars.s_health, 60f) <= 0f)
                {
                    // A body that is gone or dead has its items recovered right away.
                    s.Phase = HaulerState.Step.Recover; s.Status = "Recovering items";
                    HaulerRecord.Save(record, s);
                }
                return;
            }
            // Work ticks need a living slot, a post and a body record; otherwise they do nothing.
            if (!s.Living || HaulerRecord.Post(s) == null || HaulerRecord.Worker(record, s) == null) return;
            ZDO h = HaulerRecord.Worker(record, s);
            // Refreshed every tick so that item recovery, which drops at LastPosition, uses the
            // last place the body was seen.
            s.LastPosition = h.GetPosition();
            // Outside the hauling area the current work is abandoned and retried later.
            if (!HaulerRange.Contains(s, h.GetPosition()))
            {
                // 20,000,000 ticks is a two-second pause before the Idle phase may try again.
                s.ResetWork(); s.RetryAt = HaulerNetwork.Now + 20000000L;
                s.Status = "Outside connected hauling area - restore a relay";
                HaulerRecord.Save(record, s);
                return;
            }
            // The record is saved only when the muster outcome changed something, so a plain Hold
            // writes nothing.
            if (s.Phase == HaulerState.Step.Muster)
            {
                MusterOutcome outcome = AdvanceMuster(s, h.GetPosition(), HaulerNetwork.Now,
                    FarmWorkerInventory.IsOpen(record, HaulerNetwork.Now), HaulerRange.Contains(s, s.MusterAt));
                if (outcome != MusterOutcome.Hold) HaulerRecord.Save(record, s);
                return;
            }
            // A saved call is obeyed before any other work once no action is in flight.
            if (s.Mustering && !s.CurrentAction)
            {
                StartMuster(s, h.GetPosition(), HaulerNetwork.Now, HaulerRange.Contains(s, s.MusterAt));
                HaulerRecord.Save(record, s);
                return;
            }
            // A guided visit to a newly set chest runs before route work. AdvanceVisit reports
            // whether state changed, and only then is it saved.
            if (s.Guiding)
            {
                if (s.AdvanceVisit(h.GetPosition(), HaulerNetwork.Now)) HaulerRecord.Save(record, s);
                return;
            }
            // While the worker's inventory panel is open, all work holds.
            if (FarmWorkerInventory.IsOpen(record, HaulerNetwork.Now)) return;
            // Holds the tick while WaitAtDropOff's one-second retry window is still open during
            // Probe or Approach.
            if (WaitingAtDropOff(s, HaulerNetwork.Now)) return;
            // Idle waits for RetryAt. A failed BeginPass is saved only if it changed the status
            // text, so repeated identical failures do not rewrite the record.
            if (s.Phase == HaulerState.Step.Idle)
            {
                if (HaulerNetwork.Now < s.RetryAt) return;
                string before = s.Status;
                if (!BeginPass(s)) { if (s.Status != before) HaulerRecord.Save(record, s); return; }
                HaulerRecord.Save(record, s);
                return;
            }
            // Without a current target link, the step is skipped through Advance with no reason,
            // which moves on to the next route or ends the pass.
            if (s.Link == null) { Advance(record, s, false); return; }
            if (HaulerActivity.Waking(s.Link, out string waiting)) { Status(record, s, waiting); return; }
            // A fuel station is only used as a delivery target, and never while returning cargo to
            // its origin.
            GameObject fireplace = s.Delivering && !s.Returning ? HaulerFuel.Resolve(s.Link) : null;
            if (HaulerFuel.Eligible(fireplace))
            {
                HaulerFuel.Work(record, s, c, fireplace);
                return;
            }
            // When the flight deadline has passed and the worker is still more than 2.5 m from the
            // target (6.25 is 2.5 squared), the step is given up as blocked. The cargo stays with
            // the worker.
            if (s.Phase == HaulerState.Step.Approach && HaulerNetwork.Now >= s.TravelUntil
                && (h.GetPosition() - s.Link.Position).sqrMagnitude > 6.25f)
            {
                Advance(record, s, false, "Flight path blocked — cargo retained");
                return;
            }
            // Besides Validate's checks, the chest must be owned on this peer, because the
            // transaction below changes its inventory.
            string invalid = Validate(s, s.Link, out Container chest);
            if (invalid != null || !chest || !chest.IsOwner())
            {
                invalid = invalid ?? "Chest owner unavailable";
                // A delivery with cargo waits one second at a briefly unavailable drop-off; for
                // any other reason, or when waiting is not allowed, it moves on.
                if (!WaitAtDropOff(record, s, invalid)) Advance(record, s, false, invalid);
                return;
            }
            // The chest inventory is loaded before planning, so the snapshot taken below matches
            // what the commit will compare against.
            chest.Load();
            // A pick-up is only worked once HaulerStart reports the chest ready for this post,
            // unless an action is already under way.
            if (!s.Delivering && !s.CurrentAction && !HaulerStart.Ready(HaulerRecord.Post(s), chest.GetComponent<ZNetView>().GetZDO(), chest.GetInventory()))
            { Advance(record, s, false, "Waiting for the pick-up chest to fill up"); return; }
            // Returning cargo ignores the chest's stored filter and plans with a freshly
            // constructed HaulerFilter. A pick-up reads the filter too, but PlanTransferSelected
            // only uses it when delivering.
            HaulerFilter filter = s.Returning ? new HaulerFilter() : HaulerFilter.Read(
                chest.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1"));
            if (s.Delivering && filter == null) { Advance(record, s, false, "Chest filter unavailable"); return; }
            // Pick-ups are limited by the room left at the current route's drop-off, so the worker
            // only collects what that drop-off can still take.
            DropOffRoom room = s.Delivering ? null : Room(Outlets(s));
            // Failure reasons are chosen in order. A delivery with empty cargo gives "". An unset
            // Deephold gives a hint. If any cargo item passes the filter the reason is "Storage
            // full", otherwise none is accepted. A pick-up with items explains that the drop-off
            // wants none of them; an empty pick-up reports that.
            if (!PlanTransferSelected(s, chest.GetInventory(), filter, out Inventory planned, out List<ItemDrop.ItemData> cargo, room))
            {
                Advance(record, s, false,
                    s.Delivering ? (FarmCargo.Empty(s.Cargo) ? ""
                        : !s.Returning && Vault.VaultHint.Unset(chest) ? "The Deephold has no item yet. Put one in to choose it."
                        : FarmCargo.Unpack(s.Cargo).Any(filter.Accepts) ? "Storage full"
                        : "Drop-off accepts none of the cargo")
                    : chest.GetInventory().NrOfItems() > 0 ? Vault.VaultHint.Explain("Drop-off wants nothing from this pick-up", UnsetDestination(s) ? 1 : 0, 1) : "Pick-up is empty");
                return;
            }
            // A successful plan during Probe only starts the flight, with a deadline from
            // FlightBudget. The transfer is planned again on a later tick once the worker is
            // close.
            if (s.Phase == HaulerState.Step.Probe)
            {
                s.Phase = HaulerState.Step.Approach;
                s.TravelUntil = HaulerNetwork.Now + FlightBudget(s, h.GetPosition(), s.Link.Position);
                s.Status = s.Delivering ? "Delivering" : "Collecting";
                HaulerRecord.Save(record, s);
                return;
            }
            // The transfer needs the worker within 2.5 m of the chest; until then the tick simply
            // waits.
            if ((h.GetPosition() - chest.transform.position).sqrMagnitude > 6.25f) return;
            // The operation id, the chest before and after, and the resulting cargo together form
            // the journal that SettleTransfer commits or cancels.
            Guid operation = Guid.NewGuid();
            byte[] chestBefore = FarmCargo.InventoryBytes(chest.GetInventory());
            byte[] after = FarmCargo.InventoryBytes(planned);
            byte[] cargoAfter = FarmCargo.Pack(cargo);
            // The chest lock is held under this operation id until the command's Until time. A
            // busy lock is handled like any other brief drop-off reason.
            if (!WorkerResources.TryAcquire(chest.GetComponent<ZNetView>().GetZDO(), s.Worker, operation, c.Until, true))
            {
                if (!WaitAtDropOff(record, s, "Chest busy")) Advance(record, s, false, "Chest busy");
                return;
            }
            // The journal is saved with phase Transfer before settling. If SettleTransfer cannot
            // finish now, later ticks reach it again through the Transfer branch at the top.
            s.Operation = operation; s.PendingChest = s.Link;
            s.Before = chestBefore; s.After = after; s.CargoAfter = cargoAfter;
            s.FilterRevision = filter != null ? filter.Revision : 0L;
            s.Phase = HaulerState.Step.Transfer;
            s.Status = "Transfer pending";
            HaulerRecord.Save(record, s);
            SettleTransfer(record, s, c);
        }

        /// <summary>
        /// Plans without drop-off room limits. DepositStillAllowed uses it to replay a saved plan.
        /// </summary>
        internal static bool PlanTransfer(HaulerState s, Inventory chest, HaulerFilter filter, out Inventory planned, out List<ItemDrop.ItemData> cargo)
        {
            return PlanTransferSelected(s, chest, filter, out planned, out cargo, null);
        }

        /// <summary>
        /// Returns false without changing phase when no route is complete and the worker either
        /// carries nothing or has no origin. For example, two routes each missing a drop-off with
        /// empty cargo give the "No complete route" status. Cargo that has an origin still gets a
        /// pass, so it can go home.
        /// </summary>
        internal static bool BeginPass(HaulerState s)
        {
            bool empty = FarmCargo.Empty(s.Cargo);
            if (s.Routes.All(r => !r.Complete) && (empty || s.Origin == null))
            {
                s.Status = (s.Routes.Count == 0 ? "No routes set" : "No complete route - set each route's pick-up and drop-off")
                    + (empty ? "" : " - open the Haulwright to take its cargo");
                return false;
            }
            s.Delivering = false; s.Returning = false; s.Progress = false; s.BlockedReason = ""; s.Cursor = 0;
            // Count is non-zero here: an empty list makes All true and, with empty cargo, returns
            // above. So an empty worker starts the pass at NextRoute modulo the route count.
            if (empty) { s.Origin = null; s.Bound = null; s.Cursor = s.NextRoute % s.Routes.Count; }
            else if (s.Origin == null) s.Delivering = true;
            else
            {
                // Cargo with an origin goes back along the route that still joins the same pick-up
                // and drop-off. If that route no longer exists, the cargo is returned to its
                // origin instead.
                int back = s.Origin == null || s.Bound == null ? -1 : s.Routes.FindIndex(r =>
                    r.Complete && r.From.Chest == s.Origin.Chest && r.To.Chest == s.Bound.Chest);
                if (back >= 0) { s.Cursor = back; s.Delivering = true; }
                else { s.Returning = true; s.Delivering = true; s.Status = "Returning cargo - its route is gone"; }
            }
            s.Phase = HaulerState.Step.Probe;
            return true;
        }

        private static bool PlanTransferSelected(HaulerState s, Inventory chest, HaulerFilter filter,
            out Inventory planned, out List<ItemDrop.ItemData> cargo, DropOffRoom room)
        {
            // Planning works on a copy of the chest; the real inventory only changes through the
            // later commit.
            planned = FarmCargo.CopyInventory(chest);
            cargo = FarmCargo.Unpack(s.Cargo);
            // Saved cargo beyond the carrying capacity is kept as it is and never planned with.
            if (cargo.Count > 10) throw new InvalidDataException("Hauler cargo exceeds saved capacity; retained");
            // Delivering deposits the cargo into the copy through the filter. The plan counts only
            // if at least one item was deposited.
            if (s.Delivering)
            {
                if (filter == null) return false;
                cargo = WorkerChestFilter.Deposit(filter, planned, cargo, out List<ItemDrop.ItemData> deposited);
                return deposited.Count > 0;
            }
            // More saved cargo than the attachment's slots gives no pick-up plan at all.
            int attachedSlots = HaulerAttachment.CargoSlots(s);
            if (cargo.Count > attachedSlots) return false;
            Inventory bag = Bag(cargo, attachedSlots);
            // Space for the cargo already carried is reserved first, so items loaded now cannot
            // use the same drop-off space twice.
            room?.ReserveAll(cargo);
            // Load moves items from the copied chest into the bag within the room's limits. The
            // bag's contents become the new cargo.
            bool changed = DropOffRoom.Load(planned, bag, room);
            cargo = bag.GetAllItems();
            return changed;
        }

        /// <summary>
        /// True when the current route's drop-off is a Deephold prefab whose resolved record has no
        /// chosen item yet.
        /// </summary>
        private static bool UnsetDestination(HaulerState s)
        {
            return s.Current?.To is { } d && Vault.VaultHint.Deephold(d.Prefab)
                && Vault.VaultHint.Unset(HaulerActivity.Resolve(d));
        }

        // One drop-off target of the current route: a chest, a fuel station, or a rune input post.
        internal sealed class Outlet
        { internal HaulerFilter Filter; internal Inventory Inventory; internal GameObject Station; internal GameObject Prefab; internal float Fuel; internal ZDO Post; }

        /// <summary>
        /// Builds at most one outlet, for the current route's drop-off. A loaded object is
        /// inspected directly; otherwise the saved ZDO and its prefab stand in for it.
        /// </summary>
        internal static List<Outlet> Outlets(HaulerState s)
        {
            List<Outlet> result = new List<Outlet>();
            foreach (var link in s.Current?.To != null ? new[] { s.Current.To } : Enumerable.Empty<FarmStorageState.Link>())
            {
                // A rune input post is checked before fuel eligibility, and a chest is the
                // fallback. A chest without a readable filter adds no outlet.
                GameObject fireplace = HaulerFuel.Resolve(link);
                if (fireplace)
                {
                    if (MiningRuneInput.Is(fireplace))
                        result.Add(new Outlet { Post = fireplace.GetComponent<ZNetView>().GetZDO() });
                    else if (HaulerFuel.Eligible(fireplace))
                        result.Add(new Outlet { Station = fireplace });
                    else
                    {
                        Container container = fireplace.GetComponent<Container>();
                        HaulerFilter filter = FarmStorage.Eligible(container)
                            ? HaulerFilter.Read(container.GetComponent<ZNetView>().GetZDO()
                                .GetByteArray("fenvelor.chest.hauler.filter.v1")) : null;
                        if (filter != null) { container.Load(); result.Add(new Outlet { Filter = filter, Inventory = container.GetInventory() }); }
                    }
                    continue;
                }
                // For an unloaded target, fuel comes from the saved fuel value, and chest contents
                // and filter come from the saved byte arrays.
                ZDO target = HaulerActivity.Resolve(link);
                GameObject prefab = target == null || !ZNetScene.instance ? null
                    : ZNetScene.instance.GetPrefab(target.GetPrefab());
                if (!prefab) continue;
                if (MiningRuneInput.Is(prefab))
                    result.Add(new Outlet { Post = target });
                else if (HaulerFuel.Eligible(prefab))
                    result.Add(new Outlet { Prefab = prefab, Fuel = target.GetFloat(ZDOVars.s_fuel, 0f) });
                else
                {
                    Container container = prefab.GetComponent<Container>();
                    Outlet saved = FarmStorage.Eligible(container) ? Saved(
                        HaulerFilter.Read(target.GetByteArray("fenvelor.chest.hauler.filter.v1")),
                        target.GetByteArray(ZDOVars.s_items), container.m_width, container.m_height) : null;
                    if (saved != null) result.Add(saved);
                }
            }
            return result;
        }

        // An unloaded chest outlet from its saved filter and items; without a filter or with
        // non-positive dimensions it grants no capacity.
        internal static Outlet Saved(HaulerFilter filter, byte[] items, int width, int height)
        {
            // No filter or a non-positive size yields null, so Outlets adds nothing and the room
            // grants no capacity.
            if (filter == null || width <= 0 || height <= 0) return null;
            try
            {
                // A chest with no saved items is treated as an empty inventory of its own width
                // and height.
                return new Outlet { Filter = filter, Inventory = items == null || items.Length == 0
                    ? new Inventory("Hauler destination", null, width, height)
                    : FarmCargo.RestoreInventory(items, width, height) };
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException
                || e is ArgumentException || e is IndexOutOfRangeException) { return null; }
        }

        // One shared room for all outlets, so space promised to one outlet is not counted twice.
        internal static DropOffRoom Room(List<Outlet> outlets)
        {
            // Each outlet adds either a per-item counter or a chest. Posts are tested first, then
            // loaded stations, then unloaded fuel prefabs, and anything else is added as a chest.
            DropOffRoom room = new DropOffRoom();
            foreach (Outlet outlet in outlets)
            {
                // Each lambda holds its own outlet, so every counter keeps reading the outlet it
                // was made for.
                Outlet captured = outlet;
                // A rune post takes the amount MiningRenewal reports as wanted, but only for items
                // MiningRuneInput says it wants; anything else counts as 0.
                if (captured.Post != null) room.AddCounted(item =>
                    MiningRuneInput.Wants(captured.Post, item) ? MiningRenewal.Wanted(captured.Post) : 0);
                else if (captured.Station)
                    room.AddCounted(item => StationFuelSpace(captured.Station, item));
                else if (captured.Prefab)
                    room.AddCounted(item => FuelSpace(captured.Prefab, captured.Fuel, item));
                else room.AddChest(captured.Filter, captured.Inventory);
            }
            return room;
        }

        // A loaded station without a record, or with a frozen one, offers no space.
        private static int StationFuelSpace(GameObject station, ItemDrop.ItemData item)
        {
            // Fuel is read from the station's live record at the time the room is asked, not when
            // the room was built.
            ZDO record = station.GetComponent<ZNetView>()?.GetZDO();
            return record == null || GeneralTransaction.Frozen(record) ? 0 : FuelSpace(station,
                record.GetFloat(ZDOVars.s_fuel, 0f), item);
        }

        // Whole fuel units the station can still take of this item.
        internal static int FuelSpace(GameObject station, float fuel, ItemDrop.ItemData item)
        {
            // Matches the item by its drop prefab name against the station's fuel item. Worked
            // example: a smelter with max 20 and fuel 13.5 gives floor(6.5) = 6 units. A
            // refillable fireplace with finite fuel uses its floored max; a cooking station not
            // using fuel, or any other station, gives 0.
            if (!station || item == null || !item.m_dropPrefab || item.m_stack <= 0) return 0;
            string prefab = item.m_dropPrefab.name;
            int max = 0; bool accepts = false;
            if (station.GetComponent<Smelter>() is { } smelter)
            {
                max = smelter.m_maxFuel;
                accepts = smelter.m_fuelItem && smelter.m_fuelItem.name == prefab;
            }
            else if (station.GetComponent<CookingStation>() is { } cook)
            {
                max = cook.m_useFuel ? cook.m_maxFuel : 0;
                accepts = cook.m_fuelItem && cook.m_fuelItem.name == prefab;
            }
            else if (station.GetComponent<Fireplace>() is { } hearth)
            {
                max = hearth.m_canRefill && !hearth.m_infiniteFuel
                    ? Mathf.FloorToInt(hearth.m_maxFuel) : 0;
                accepts = hearth.m_fuelItem && hearth.m_fuelItem.name == prefab;
            }
            else if (station.GetComponent<ShieldGenerator>() is { } shield)
            {
                max = shield.m_maxFuel;
                accepts = shield.m_fuelItems.Any(i => i && i.name == prefab);
            }
            return accepts ? Math.Max(0, Mathf.FloorToInt(max - fuel)) : 0;
        }

        // A temporary one-row inventory holding the carried items; rejects more items than slots.
        internal static Inventory Bag(List<ItemDrop.ItemData> items, int slots)
        {
            // Each item is cloned and placed left to right in row 0, so changing the bag never
            // touches the caller's list.
            if (items.Count > slots) throw new InvalidDataException("Carried inventory exceeds capacity");
            Inventory inventory = new Inventory("Hauler spirit", null, slots, 1);
            for (int i = 0; i < items.Count; i++) { ItemDrop.ItemData copy = items[i].Clone(); copy.m_gridPos = new Vector2i(i, 0); inventory.GetAllItems().Add(copy); }
            return inventory;
        }

        /// <summary>
        /// Capacity here means room in five slots.
        /// </summary>
        internal static bool HasCapacity(byte[] bytes) { return HasRoom(bytes, 5); }

        /// <summary>
        /// For example, four items in five slots gives true, and five items give true only if at
        /// least one stack is below its maximum; five full stacks give false.
        /// </summary>
        internal static bool HasRoom(byte[] bytes, int slots)
        {
            var items = FarmCargo.Unpack(bytes);
            return items.Count < slots || (items.Count == slots && items.Any(i => i.m_stack < i.m_shared.m_maxStackSize));
        }

        /// <summary>
        /// The flight time in seconds is max(20, path length / 4 + 2 per waypoint + 10), converted
        /// to 100-nanosecond ticks. A 100 m route through 3 waypoints gives 25 + 6 + 10 = 41
        /// seconds, or 410,000,000 ticks.
        /// </summary>
        internal static long FlightBudget(HaulerState s, Vector3 from, Vector3 to)
        {
            List<Vector3> points = HaulerRange.Get(s).Route(from, to);
            float length = 0f;
            // The length is summed leg by leg from the start through each waypoint the range's
            // router returns.
            foreach (Vector3 point in points) { length += Vector3.Distance(from, point); from = point; }
            return (long)(Mathf.Max(20f, length / 4f + points.Count * 2f + 10f) * 10000000f);
        }

        // The full before/after inventory is the transfer receipt; the cargo changes only when the
        // chest commit succeeds after every condition has been checked again.
        private static void SettleTransfer(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // The chest comes from the journalled PendingChest, not the current link, so a
            // settings change cannot redirect a pending transfer.
            Container chest = FarmStorage.Resolve(s.PendingChest);
            if (!chest || !chest.IsOwner()) { Status(record, s, "Transfer pending — original chest unavailable"); return; }
            // The receipt holds the worker token followed by the operation id.
            var receipt = new ZPackage(); HaulerState.WriteGuid(receipt, s.Worker); HaulerState.WriteGuid(receipt, s.Operation);
            // The commit checks all of these again before writing: command not gone, body alive,
            // chest and body in range and within 2.5 m of each other, link player's access, and
            // for deliveries an exact replay of the plan.
            bool committed = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until,
                s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), receipt.GetArray(),
                () => { var body = HaulerRecord.Worker(record, s); HaulerFilter f = s.Returning ? new HaulerFilter() : HaulerFilter.Read(chest.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1")); return !c.Gone && body != null && body.GetFloat(ZDOVars.s_health, 60f) > 0f && HaulerRange.Contains(s, chest.transform.position) && HaulerRange.Contains(s, body.GetPosition())
                        && (body.GetPosition() - chest.transform.position).sqrMagnitude <= 6.25f && chest.CheckAccess(s.PendingChest.Player)
                        && FarmSettingsNetwork.HasAccess(chest.transform.position, s.PendingChest.Player) && FarmSettingsNetwork.HasAccess(s.Anchor, s.PendingChest.Player)
                        && (!s.Delivering || DepositStillAllowed(s, chest.GetInventory(), f)); },
                out bool conflicted, out string reason);
            // Neither committed nor conflicted leaves the journal and the Transfer phase in place
            // and only shows the reason, so the next tick tries the commit again.
            if (!committed && !conflicted)
            {
                Status(record, s, reason);
                return;
            }
            // On the first pick-up into empty cargo, the chest and the route's drop-off are
            // recorded as origin and bound for a later return. NextRoute moves to the route after
            // this one, so the next pass starts there.
            if (committed)
            {
                if (!s.Delivering)
                {
                    if (FarmCargo.Empty(s.Cargo)) { s.Origin = s.PendingChest; s.Bound = s.Current?.To; }
                    s.NextRoute = (s.Cursor + 1) % Math.Max(1, s.Routes.Count);
                }
                s.Cargo = s.CargoAfter;
                // An emptied pick-up is reported to HaulerStart for this post.
                if (!s.Delivering && chest.GetInventory().NrOfItems() == 0)
                    HaulerStart.Emptied(HaulerRecord.Post(s), chest.GetComponent<ZNetView>().GetZDO());
            }
            // A commit or a conflict both end the journal; only a conflict reports that no items
            // changed.
            s.ClearTransaction();
            Advance(record, s, committed, conflicted ? "Transfer cancelled before item changes" : "");
        }

        // A deposit is still allowed only if replanning from the saved baseline with the same filter
        // revision gives exactly the saved chest and cargo outcome.
        internal static bool DepositStillAllowed(HaulerState s, Inventory chest, HaulerFilter filter)
        {
            // A changed filter revision rejects the deposit at once. Otherwise the saved
            // before-bytes are restored at the chest's size and the plan is run again against
            // them.
            if (filter == null || filter.Revision != s.FilterRevision) return false;
            Inventory baseline = FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight());
            return PlanTransfer(s, baseline, filter, out var planned, out var cargo)
                && FarmCargo.Equal(FarmCargo.InventoryBytes(planned), s.After)
                && FarmCargo.Equal(FarmCargo.Pack(cargo), s.CargoAfter);
        }

        // Reasons for which a drop-off is only briefly unavailable.
        internal static bool BriefDropOffReason(string reason)
        {
            // Only these four exact strings count as brief.
            return reason == "Chest in use" || reason == "Transfer pending" || reason == "Chest busy"
                || reason == "Chest owner unavailable";
        }

        /// <summary>
        /// Only an ongoing delivery that carries cargo, with no pending replan, waits at a
        /// drop-off.
        /// </summary>
        internal static bool WaitsAtDropOff(HaulerState s, string reason)
        {
            return s.Delivering && !s.Returning && !s.ReplanAfterAction && !FarmCargo.Empty(s.Cargo)
                && BriefDropOffReason(reason);
        }

        // Waits one second at a briefly unavailable drop-off instead of giving up on it.
        private static bool WaitAtDropOff(ZDO record, HaulerState s, string reason)
        {
            // A post with work switched off never waits, so Advance can apply its replan instead.
            if (!WaitsAtDropOff(s, reason) || PostWork.Disabled(HaulerRecord.Post(s))) return false;
            s.RetryAt = HaulerNetwork.Now + DropOffRetryTicks;
            s.Status = reason;
            HaulerRecord.Save(record, s);
            return true;
        }

        /// <summary>
        /// The wait only holds ticks in Probe or Approach, so a pending transfer or a muster is not
        /// held up by it.
        /// </summary>
        internal static bool WaitingAtDropOff(HaulerState s, long now)
        {
            return s.Delivering && !s.Returning
                && (s.Phase == HaulerState.Step.Probe || s.Phase == HaulerState.Step.Approach)
                && now < s.RetryAt;
        }

        // After a committed hand-over with more to do, the worker probes again; otherwise it advances.
        internal static void AfterHandOver(ZDO record, HaulerState s, bool committed, bool more)
        {
            // Besides the caller's more flag, the worker probes again only with cargo left, no
            // pending replan and work still on at the post.
            if (committed && more && !s.ReplanAfterAction && !FarmCargo.Empty(s.Cargo)
                && !PostWork.Disabled(HaulerRecord.Post(s)))
            {
                s.Progress = true; s.Phase = HaulerState.Step.Probe; HaulerRecord.Save(record, s);
            }
            else Advance(record, s, committed);
        }

        /// <summary>
        /// A post with work switched off forces a replan, so AdvanceState resets the work instead
        /// of moving to the next step.
        /// </summary>
        internal static void Advance(ZDO record, HaulerState s, bool moved, string reason = "")
        {
            if (PostWork.Disabled(HaulerRecord.Post(s))) s.ReplanAfterAction = true;
            AdvanceState(s, moved, reason);
            HaulerRecord.Save(record, s);
        }

        internal static void AdvanceState(HaulerState s, bool moved, string reason = "")
        {
            if (s.ReplanAfterAction)
            {
                // A pending replan drops all progress; the given reason, or a default text,
                // becomes the status.
                s.ResetWork(); s.Status = string.IsNullOrEmpty(reason) ? "Applying updated settings" : reason; return;
            }
            // The blocked reason keeps whichever reason ranks highest in ReasonPriority during the
            // pass.
            if (ReasonPriority(reason) > ReasonPriority(s.BlockedReason)) s.BlockedReason = reason;
            s.Progress |= moved; s.Phase = HaulerState.Step.Probe;
            bool empty = FarmCargo.Empty(s.Cargo);
            // A return ends the pass. Empty cargo means the return is done and origin and bound
            // are cleared; otherwise the cargo stays marked for return. Either way a two-second
            // retry follows when a network instance exists.
            if (s.Returning)
            {
                if (empty) { s.Returning = false; s.Origin = null; s.Bound = null; }
                FinishPass(s);
                s.Status = s.Returning ? "Pick-up full or unavailable - return cargo retained" : "Returned undeliverable cargo";
                s.RetryAt = ZNet.instance ? HaulerNetwork.Now + 20000000L : 0L;
                return;
            }
            // After a pick-up, cargo switches the worker to delivery on the same route. With
            // nothing picked up it tries the next route, or ends the pass.
            if (!s.Delivering)
            {
                if (!empty) { s.Delivering = true; s.BlockedReason = ""; }
                else if (!NextRoute(s)) { FinishPass(s); return; }
            }
            else if (empty) { FinishPass(s); return; }
            else if (s.Origin != null) { s.Returning = true; s.Status = "Returning undeliverable cargo"; }
            else if (++s.Cursor >= s.Routes.Count) { FinishPass(s); return; }
            // A leftover "Transfer pending" status is replaced once the worker is probing again.
            if (s.Phase == HaulerState.Step.Probe && s.Status.StartsWith("Transfer pending", StringComparison.Ordinal))
                s.Status = s.Delivering ? "Delivering" : "Collecting";
        }

        // Round-robin: after this pass begins at NextRoute % Count, stop instead of visiting the
        // same route twice in one pass.
        internal static bool NextRoute(HaulerState s)
        {
            if (s.Routes.Count == 0) return false;
            // Worked example with 3 routes and NextRoute 4: the pass starts at index 1, and the
            // cursor goes 1 to 2 to 0; the next step would reach 1 again, so it returns false.
            int index = (s.Cursor + 1) % s.Routes.Count;
            if (index == s.NextRoute % s.Routes.Count) return false;
            s.Cursor = index;
            return true;
        }

        private static void FinishPass(HaulerState s)
        {
            // The cursor resets to 0. When empty, an unproductive pass also resets NextRoute to 0,
            // so the next pass starts from the first route.
            s.Phase = HaulerState.Step.Idle;
            s.Cursor = 0;
            bool empty = FarmCargo.Empty(s.Cargo);
            if (empty)
            {
                s.Origin = null; s.Bound = null; s.Returning = false;
                if (!s.Progress) s.NextRoute = 0;
            }
            // Status order: cargo with no routes, then a blocked reason unless the pass made
            // progress and ended empty, then progress, then empty or undeliverable.
            s.Status = !empty && s.Routes.Count == 0 ? "No routes set - open the Haulwright to take its cargo"
                : !string.IsNullOrEmpty(s.BlockedReason) && (!s.Progress || !empty) ? s.BlockedReason
                : s.Progress ? "Collecting"
                : empty ? "Nothing to haul" : "Drop-off accepts none of the cargo";
            // A pass that moved items may start again at once; otherwise the worker waits two
            // seconds.
            s.RetryAt = ZNet.instance ? HaulerNetwork.Now + (s.Progress ? 0L : 20000000L) : 0L;
        }

        internal static int ReasonPriority(string reason)
        {
            // Ranks run from 0 to 6. Empty is 0, "Pick-up is empty" 1, the two "wants none"
            // reasons 2 and "Storage full" 3. Any other text is 4, text containing "use" or "busy"
            // (case-insensitive) is 5, and text containing "pending" is 6. "Chest in use" is
            // therefore 5 and "Transfer pending" 6.
            if (string.IsNullOrEmpty(reason)) return 0;
            if (reason == "Pick-up is empty") return 1;
            if (reason == "Drop-off accepts none of the cargo" || reason == "Drop-off wants nothing from this pick-up") return 2;
            if (reason == "Storage full") return 3;
            if (reason.IndexOf("pending", StringComparison.OrdinalIgnoreCase) >= 0) return 6;
            if (reason.IndexOf("use", StringComparison.OrdinalIgnoreCase) >= 0 || reason.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
            return 4;
        }

        internal static void Status(ZDO record, HaulerState s, string status)
        {
            // An unchanged status writes nothing. A new one is cut to at most 256 characters
            // before it is saved.
            if (s.Status == status) return;
            s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
            HaulerRecord.Save(record, s);
        }

        // Fresh player and access checks gate every settings change.
        private static bool Access(HaulerState s, HaulerNetwork.Command c, out Player player)
        {
            player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            return player != null && !player.IsDead() && player.GetOwner() == c.Peer && player.GetPlayerID() == c.Player
                && FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
        }

        private static void Edit(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // Edits are refused during a pending transaction, for another worker's token, without
            // fresh access, or when the settings revision the menu saw is no longer current.
            if (s.Pending || s.Worker != c.WorkerToken || !Access(s, c, out Player player) || s.SettingsRevision != c.SettingsRevision) return;
            if (c.Action == HaulerNetwork.Action.Link)
            {
                ZNetView node = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(c.Target));
                Container chest = node ? node.GetComponent<Container>() : null;
                // A pick-up must be an eligible chest the player can open; a drop-off may also be
                // a fuel station. The target must be owned here, in range, within 6 m of the
                // player (36 is 6 squared), and the index must run from -1 for a new route up to
                // the last route.
                if (node && node.IsOwner() && ((FarmStorage.Eligible(chest) && chest.CheckAccess(c.Player))
                    || (!c.Source && HaulerFuel.Eligible(node.gameObject)))
                    && FarmSettingsNetwork.HasAccess(node.transform.position, c.Player)
                    && HaulerRange.Contains(s, node.transform.position)
                    && (node.transform.position - player.transform.position).sqrMagnitude <= 36f
                    && c.Index >= -1 && c.Index < s.Routes.Count)
                {
                    // A new route can only begin from a pick-up, and only while fewer than six
                    // routes exist.
                    if (c.Index < 0 && (!c.Source || s.Routes.Count >= 6)) return;
                    ZDO zdo = node.GetZDO();
                    // A chest with an unreadable identity string is refused. One with no identity
                    // gets a new id in "N" format.
                    if (!FarmStorage.Identity(zdo, "fenvelor.storage.identity.v1", out Guid identity))
                    {
                        if (!string.IsNullOrEmpty(zdo.GetString("fenvelor.storage.identity.v1", ""))) return;
                        identity = Guid.NewGuid(); zdo.Set("fenvelor.storage.identity.v1", identity.ToString("N"));
                    }
                    HaulerState.Route current = c.Index >= 0 ? s.Routes[c.Index] : null;
                    // The other end of an existing route is kept, so RouteError judges the whole
                    // proposed pair against the other routes.
                    Guid source = c.Source ? identity : current?.From?.Chest ?? Guid.Empty, destination = c.Source ? current?.To?.Chest ?? Guid.Empty : identity;
                    string proposed = s.RouteError(source, destination, c.Index);
                    if (proposed != null) { c.Feedback = proposed; return; }
                    var link = new FarmStorageState.Link { Chest = identity, Hint = zdo.m_uid, Position = node.transform.position, Player = c.Player, Prefab = zdo.GetPrefab() };
                    // PreserveAction is applied before the routes change, so an action already in
                    // flight can finish.
                    s.PreserveAction();
                    if (current == null) { current = new HaulerState.Route(); s.Routes.Add(current); }
                    if (c.Source) current.From = link; else current.To = link;
                    // The worker visits the newly set chest; a visit in progress gets extra time for it.
                    if (!s.CurrentAction) s.BeginVisit(link, c.Source, HaulerNetwork.Now);
                    // The extra time is the flight from the last known body position to the new
                    // link.
                    if (s.Guiding) s.VisitUntil += FlightBudget(s, s.LastPosition, link.Position);
                    // Route numbers in feedback count from 1; a new route takes the new count.
                    int routeNumber = c.Index >= 0 ? c.Index + 1 : s.Routes.Count;
                    c.Feedback = s.SetupComplete
                        ? "All 6 routes are set. The Haulwright goes back to work now."
                        : (c.Source ? $"Route {routeNumber}: pick-up set." + (current.To == null ? " Now click the drop-off, or press Escape to set it later." : "")
                            : $"Route {routeNumber}: drop-off set." + (current.From == null ? " It still needs a pick-up." : ""));
                }
                else return;
            }
            else
            {
                // Removing and reordering need the worker's body within 6 m of the player and a
                // valid route index.
                ZDO body = HaulerRecord.Worker(record, s);
                if (body == null || (body.GetPosition() - player.transform.position).sqrMagnitude > 36f
                    || c.Index < 0 || c.Index >= s.Routes.Count) return;
                s.PreserveAction();
                if (c.Action == HaulerNetwork.Action.Remove) s.Routes.RemoveAt(c.Index);
                else
                {
                    // MoveUp swaps with the route before; any other action swaps with the one
                    // after. A swap past either end is ignored.
                    int other = c.Index + (c.Action == HaulerNetwork.Action.MoveUp ? -1 : 1);
                    if (other < 0 || other >= s.Routes.Count) return;
                    HaulerState.Route moved = s.Routes[other]; s.Routes[other] = s.Routes[c.Index]; s.Routes[c.Index] = moved;
                }
            }
            // Every accepted edit raises the revision, which makes older open menus fail the
            // revision check above.
            s.SettingsRevision++;
            // Removing or reordering routes restarts the work plan unless an action or a call is under way.
            if (c.Action != HaulerNetwork.Action.Link && !s.CurrentAction && s.Phase != HaulerState.Step.Muster) s.ResetWork();
            HaulerRecord.Save(record, s);
            // A single byte 1 in Data tells the caller the link was accepted.
            if (c.Action == HaulerNetwork.Action.Link) c.Data = new byte[] { 1 };
        }

        private static void Call(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // A call is only accepted for a living worker with the caller's token, readable call
            // data, access at the anchor and a relay point inside the hauling area.
            if (!s.Living || s.Worker != c.WorkerToken || !HaulerMuster.TryRead(c.Data, out Vector3 at, out ZDOID post)
                || !FarmSettingsNetwork.HasAccess(s.Anchor, c.Player) || !HaulerRange.Contains(s, at)) return;
            ZDO body = HaulerRecord.Worker(record, s);
            if (body == null) return;
            ApplyCall(s, at, body.GetPosition(), HaulerNetwork.Now);
            HaulerRecord.Save(record, s);
        }

        internal static void ApplyCall(HaulerState s, Vector3 at, Vector3 position, long now)
        {
            // MusterUntil 0 marks the worker as not yet gathered at the relay.
            s.MusterAt = at; s.Called = now; s.MusterUntil = 0L;
            // An action in flight finishes first; the saved call is obeyed afterwards.
            if (s.CurrentAction) { s.PreserveAction(); return; }
            // While a transaction is pending, only the call is saved.
            if (!s.Pending) BeginMuster(s, position, now);
        }

        // A call older than the call window, or to a disconnected relay, is dropped and work resumes.
        internal static bool StartMuster(HaulerState s, Vector3 position, long now, bool connected)
        {
            // Worked case: a call older than CallTicks, or one whose relay point has left the
            // connected area, is cleared and normal work resumes.
            if (!connected || now > s.Called + HaulerMuster.CallTicks)
            { s.ClearCall(); s.ResetWork(); s.Status = "Call expired - resuming"; return false; }
            BeginMuster(s, position, now);
            return true;
        }

        // Always a fresh flight to the relay with cleared work.
        internal static void BeginMuster(HaulerState s, Vector3 position, long now)
        {
            // Clearing the work first means no route step or cargo plan survives into the muster.
            s.ResetWork();
            s.Phase = HaulerState.Step.Muster; s.MusterUntil = 0L;
            s.TravelUntil = now + FlightBudget(s, position, HaulerMuster.Anchor(s));
            s.Status = "Called to a relay";
        }

        // Arriving starts the gathering time. While a panel is open and fewer than ten seconds
        // remain, the time is extended to forty seconds from now.
        internal enum MusterOutcome { Hold, Arrived, Extended, Done }

        internal static MusterOutcome AdvanceMuster(HaulerState s, Vector3 position, long now,
            bool panelOpen, bool connected)
        {
            // A lost connection ends the muster at once, from any state.
            if (!connected) { s.ClearCall(); s.ResetWork(); s.Status = "Relay disconnected - resuming"; return MusterOutcome.Done; }
            if (s.MusterUntil == 0L)
            {
                if (HaulerMuster.Arrived(s, position))
                {
                    // Arrival starts the gathering window of AssembleTicks from now.
                    s.MusterUntil = now + HaulerMuster.AssembleTicks;
                    s.Status = "Gathered at the relay for a minute - open it to assign chests";
                    return MusterOutcome.Arrived;
                }
                // Not arriving before the flight deadline gives up on the call.
                if (now >= s.TravelUntil) { s.ClearCall(); s.ResetWork(); s.Status = "Could not reach the relay - resuming"; return MusterOutcome.Done; }
                return MusterOutcome.Hold;
            }
            if (panelOpen)
            {
                // 100,000,000 ticks is ten seconds. With seven seconds left and a panel open, the
                // end moves to now plus 400,000,000 ticks, forty seconds.
                if (s.MusterUntil >= now + 100000000L) return MusterOutcome.Hold;
                s.MusterUntil = now + 400000000L;
                return MusterOutcome.Extended;
            }
            if (now >= s.MusterUntil)
            { s.ClearCall(); s.ResetWork(); s.Status = "Resuming work"; return MusterOutcome.Done; }
            return MusterOutcome.Hold;
        }

        // One chest's whitelist, saved only by a nearby player with access to the loaded chest.
        private static void SetFilter(ZDO record, HaulerNetwork.Command c)
        {
            Container chest = FarmRecoveryRecord.Instance<Container>(record);
            // Deephold chests are refused here with feedback.
            if (Vault.VaultChest.For(chest) != null) { c.Feedback = "A Deephold sets its own filter."; return; }
            Player owner = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            // The submitted baseline revision must still be the stored one; the save advances it by one.
            HaulerFilter next = HaulerFilter.Read(c.Data), current = HaulerFilter.Read(record.GetByteArray("fenvelor.chest.hauler.filter.v1"));
            // Every failed check gives the same feedback. A stored revision at long.MaxValue is
            // refused, so the increment below cannot overflow.
            if (!FarmStorage.Eligible(chest) || !chest.IsOwner() || owner == null || owner.IsDead() || owner.GetOwner() != c.Peer
                || owner.GetPlayerID() != c.Player || (chest.transform.position - owner.transform.position).sqrMagnitude > 36f
                || !chest.CheckAccess(c.Player)
                || !FarmSettingsNetwork.HasAccess(chest.transform.position, c.Player)
                || next == null || current == null || current.Revision != c.Revision || current.Revision == long.MaxValue) { c.Feedback = "Filter not saved: the chest changed or you lost access. Open the chest again."; return; }
            if (next.Items.Count > 10) { c.Feedback = "Filter not saved: maximum 10 items per chest."; return; }
            // Only real item names may be added.
            if (next.Items.Any(n => !current.Items.Contains(n) && (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(n)))) return;
            // A filter with any items is marked SelectedOnly; an empty list clears that flag.
            next.SelectedOnly = next.Items.Count > 0;
            next.Revision = current.Revision + 1L;
            record.Set("fenvelor.chest.hauler.filter.v1", next.Serialize()); c.Feedback = "Changes saved.";
            Jotunn.Logger.LogInfo($"Hauler chest filter {record.m_uid} revision {next.Revision}: {next.Summary} [{string.Join(",", next.Items)}]");
        }

        private static void Summon(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            // Only the local player, whose character this peer owns, standing within 6 m of the
            // anchor, can summon.
            if (!CanSummon(s) || !Access(s, c, out Player player) || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || HaulerRecord.Post(s) == null || (s.Anchor - player.transform.position).sqrMagnitude > 36f) return;
            // Free slots are checked before a stone can be consumed.
            ZDO post = HaulerRecord.Post(s);
            // Living workers across all slots of the post are counted against the attachment's
            // worker slots.
            if (HaulerRecord.Slots(post).Select(HaulerRecord.Read).Count(h => h?.Living == true)
                >= HaulerAttachment.WorkerSlots(post))
            { c.Feedback = "This shrine has no free Haulwright slot. Your summoning stone was not used."; return; }
            ItemDrop.ItemData offering = player.GetInventory().GetAllItems().FirstOrDefault(
                i => i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_HaulerOffering" && i.m_stack > 0);
            if (offering == null) { c.Feedback = "You need a Haulwright summoning stone in your inventory."; return; }
            GameObject prefab = ZNetScene.instance.GetPrefab("Fenvelor_HaulerSpirit");
            if (!prefab) return;
            GameObject instance = null;
            // The serialized state taken before spawning is what the catch block restores if
            // payment does not happen.
            bool paid = false; byte[] previous = s.Serialize();
            try
            {
                // Workers spread sideways by slot: slot 0 appears 0.7 m left of the anchor, slot 1
                // at it and slot 2 0.7 m right, all 1.5 m up and 0.8 m forward.
                instance = UnityEngine.Object.Instantiate(prefab, s.Anchor + new Vector3((s.Slot - 1) * 0.7f, 1.5f, 0.8f), Quaternion.identity);
                ZNetView view = instance.GetComponent<ZNetView>();
                Character character = instance.GetComponent<Character>();
                // The spawned object must be valid and owned here, and the record must be owned by
                // this peer, before any state changes.
                if (!view || !view.IsValid() || !view.IsOwner() || !character || record.GetOwner() != ZNet.GetUID()) throw new InvalidOperationException("Hauler spawn authority unavailable");
                s.ClearAssignments();
                s.Worker = c.Request; s.ClearTransaction(); s.ResetWork();
                s.LastPosition = instance.transform.position;
                // Summoning order: the new worker is stamped later than every other slot's worker.
                long latest = HaulerRecord.Slots(post).Select(HaulerRecord.Read).Where(h => h != null).Select(h => h.SummonedAt).DefaultIfEmpty(0L).Max();
                // For example, if the latest slot was stamped at tick 5 and Now is smaller, this
                // worker gets 6. At DateTime.MaxValue ticks the value is not increased.
                s.SummonedAt = Math.Max(HaulerNetwork.Now, latest < DateTime.MaxValue.Ticks ? latest + 1L : latest);
                ZDO zdo = view.GetZDO();
                // These keys tie the body to its token, slot, anchor and index; the token is the
                // value Execute checks when it restores a lost link.
                zdo.Set("fenvelor.hauler.worker.v1", s.Worker.ToString("N"));
                zdo.Set("fenvelor.hauler.slot.v1", s.SlotIdentity.ToString("N"));
                zdo.Set("fenvelor.hauler.anchor.v1", s.Anchor); zdo.Set("fenvelor.hauler.index.v1", s.Slot);
                // Health 60 matches the default used when other methods here read a body's health.
                character.SetTamed(true); character.SetMaxHealth(60f); character.SetHealth(60f);
                record.SetConnection(ZDOExtraData.ConnectionType.Target, zdo.m_uid);
                // The state is saved before the stone is taken. If RemoveItem fails, paid is set
                // back to false and the throw rolls everything back.
                HaulerRecord.Save(record, s); paid = true;
                if (!player.GetInventory().RemoveItem(offering, 1)) { paid = false; throw new InvalidOperationException("Offering unavailable at payment"); }
                c.Feedback = $"Haulwright {s.Slot + 1} summoned. One summoning stone used. Next, click it with the command wand to set its routes.";
            }
            catch
            {
                // Rollback clears the link, restores the earlier state under the current revision
                // number and destroys the spawned body if owned here. The exception is always
                // thrown again.
                if (!paid)
                {
                    record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
                    var before = HaulerState.Read(previous); before.Revision = s.Revision; HaulerRecord.Save(record, before);
                    if (instance && instance.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(instance);
                }
                throw;
            }
        }

        private static void RecoverDrop(ZDO record, HaulerState s)
        {
            // A recovering slot keeps no assignments.
            s.ClearAssignments();
            if (s.Phase == HaulerState.Step.Dropping)
            {
                // A Dropping journal only finishes if the linked ZDO carries this operation's drop
                // key. Otherwise the status is shown and the journal is kept for later ticks.
                ZDO dropped = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
                if (dropped == null || dropped.GetString(DropKey, "") != s.Operation.ToString("N"))
                { Status(record, s, "Recovery drop outcome unresolved; journal retained"); return; }
                FinishDrop(record, s);
                return;
            }
            // Cargo and held items are merged into one list; with nothing left the slot becomes
            // Dead and can be summoned into again.
            var items = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
            if (items.Count == 0) { s.Phase = HaulerState.Step.Dead; s.Status = "Vacant — offer to replace"; HaulerRecord.Save(record, s); return; }
            s.Cargo = FarmCargo.Pack(items); s.Held = Array.Empty<byte>();
            // CargoAfter is everything but the first stack, which is the one dropped on this pass.
            s.CargoAfter = FarmCargo.Pack(items.Skip(1).ToList());
            // The drop is journalled before the item is spawned, one stack per pass.
            s.Operation = Guid.NewGuid(); s.Phase = HaulerState.Step.Dropping; s.Status = "Recovering items";
            // The link is cleared and the journal saved before spawning. If no stamped drop
            // follows, the Dropping branch finds no match and keeps the journal.
            record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None); HaulerRecord.Save(record, s);
            // The stack appears 0.2 m above the last known body position.
            ItemDrop drop = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack, s.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
            if (!drop || !drop.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Recovery drop outcome unavailable");
            ZDO zdo = drop.GetComponent<ZNetView>().GetZDO(); zdo.Set(DropKey, s.Operation.ToString("N"));
            record.SetConnection(ZDOExtraData.ConnectionType.Target, zdo.m_uid);
            FinishDrop(record, s);
        }

        /// <summary>
        /// Adopting the remainder either ends recovery as Dead when it is empty, or returns to
        /// Recover so the next tick drops the next stack.
        /// </summary>
        private static void FinishDrop(ZDO record, HaulerState s)
        {
            s.Cargo = s.CargoAfter;
            s.ClearTransaction(); s.Phase = FarmCargo.Empty(s.Cargo) ? HaulerState.Step.Dead : HaulerState.Step.Recover;
            s.Status = s.Phase == HaulerState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
            HaulerRecord.Save(record, s);
        }
    }
}
