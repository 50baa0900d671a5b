/*
 * Delivers fuel from a hauler's cargo to a station, and hands rune inputs to MiningRuneInput
 * instead. Work runs in phases across repeated calls. A Probe pass sets a travel deadline. A later
 * pass, once the worker is within reach, plans the delivery, writes the patch, the post-delivery
 * cargo and an operation id into the hauler state, and takes a worker lock on the station ZDO.
 * Settle then applies the patch under that lock and writes a receipt keyed by slot identity, so a
 * repeated Settle for the same operation does not apply twice. Cargo is committed only after the
 * receipt exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Hauling
{
    internal static class HaulerFuel
    {
        /// <summary>
        /// Parents are searched including inactive ones, so anything mounted on a Ship or Vagon is
        /// excluded. The object must also carry both a Piece and a ZNetView.
        /// </summary>
        internal static bool Eligible(GameObject g) => g && g.GetComponent<Piece>() && g.GetComponent<ZNetView>() && (GeneralStations.FuelTarget(g) || MiningRuneInput.Is(g)) &&
            !g.GetComponentInParent<Ship>(true) && !g.GetComponentInParent<Vagon>(true);
        /// <summary>
        /// Trusts the hinted ZDO only if its prefab and stored identity both match the link.
        /// Otherwise it searches within 2 units of the stored position. A null link yields null.
        /// </summary>
        internal static GameObject Resolve(FarmStorageState.Link link)
        { if (link == null) return null; var record = ZDOMan.instance?.GetZDO(link.Hint); if (record == null || record.GetPrefab() != link.Prefab || record.GetString("fenvelor.storage.identity.v1", "") != link.Chest.ToString("N")) record = FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab); return FarmRecoveryRecord.Instance<ZNetView>(record)?.gameObject; }
        /// <summary>
        /// The link's player needs access at both the hauler anchor and the station's own position.
        /// </summary>
        internal static bool Access(HaulerState s, FarmStorageState.Link link, GameObject g) => Eligible(g) && HaulerRange.Contains(s, g.transform.position) && FarmSettingsNetwork.HasAccess(s.Anchor, link.Player) && FarmSettingsNetwork.HasAccess(g.transform.position, link.Player);
        internal static Vector3 Point(FarmStorageState.Link link) => GeneralStations.WorkPoint(Resolve(link), link.Position);
        /// <summary>
        /// 6.25 is 2.5 squared, so the worker must be within 2.5 units of the station work point.
        /// </summary>
        internal static bool At(HaulerState s, ZDO worker, FarmStorageState.Link link) => worker != null && (worker.GetPosition() - Point(link)).sqrMagnitude <= 6.25f;
        internal static void Work(ZDO record, HaulerState s, HaulerNetwork.Command c, GameObject station)
        {
            if (MiningRuneInput.Is(station)) { MiningRuneInput.Work(record, s, c, station); return; }
            var view = station.GetComponent<ZNetView>(); var sd = view.GetZDO();
            if (!s.Delivering || s.Returning || !view.IsOwner() || !Access(s, s.Link, station)) { HaulerWork.Advance(record, s, false, "Fuel station inaccessible"); return; }
            var slots = FarmCargo.Unpack(s.Cargo); GeneralInput plan = null;
            // Takes the first cargo stack the station's fuel port will accept; plan then carries
            // that stack's amount and patch.
            var item = slots.FirstOrDefault(i => GeneralStations.PlanInput(station, GeneralPort.Fuel, i, out plan, out _));
            if (item == null) { HaulerWork.Advance(record, s, false, "No accepting fuel input"); return; }
            var worker = HaulerRecord.Worker(record, s);
            // The first pass only starts the approach and sets a flight deadline, then returns;
            // arrival is checked on later calls.
            if (s.Phase == HaulerState.Step.Probe) { s.Phase = HaulerState.Step.Approach; s.TravelUntil = HaulerNetwork.Now + HaulerWork.FlightBudget(s, worker.GetPosition(), Point(s.Link)); s.Status = "Delivering fuel"; HaulerRecord.Save(record, s); return; }
            // While the worker is still short of the station, this waits until TravelUntil passes
            // and only then gives up.
            if (!At(s, worker, s.Link)) { if (HaulerNetwork.Now >= s.TravelUntil) HaulerWork.Advance(record, s, false, "Fuel station path blocked"); return; }
            // The reduced stacks go only into CargoAfter here; s.Cargo is not replaced until
            // Settle confirms the receipt.
            item.m_stack -= plan.Amount; if (item.m_stack == 0) slots.Remove(item);
            var patch = new ZPackage(); plan.Patch.Write(patch); var after = FarmCargo.Pack(slots);
            // Before holds the planned patch, which Settle reads back and checks against the
            // station ZDO before applying it.
            var op = Guid.NewGuid(); s.Operation = op; s.PendingChest = s.Link; s.Before = patch.GetArray(); s.CargoAfter = after; s.FuelTransfer = true; s.Phase = HaulerState.Step.Transfer; s.Serialize();
            // If another operation holds the station, the transaction is dropped and the phase
            // falls back to Approach so the next pass replans.
            if (!WorkerResources.TryAcquire(sd, s.Worker, op, c.Until, true)) { s.FuelTransfer = false; s.ClearTransaction(); s.Phase = HaulerState.Step.Approach; HaulerWork.Status(record, s, "Station busy"); return; }
            HaulerRecord.Save(record, s); Settle(record, s, c);
        }
        internal static void Settle(ZDO record, HaulerState s, HaulerNetwork.Command c)
        {
            var station = Resolve(s.PendingChest); var owner = station ? station.GetComponent<ZNetView>() : null;
            if (MiningRuneInput.Is(station)) { MiningRuneInput.Settle(record, s, c); return; }
            if (!owner || !owner.IsOwner()) { HaulerWork.Status(record, s, "Fuel transfer pending - station unavailable"); return; }
            var sd = owner.GetZDO(); var key = "fenvelor.hauler.fuel.receipt." + s.SlotIdentity.ToString("N");
            // True when this exact operation already landed, for example when Settle runs again
            // after a save.
            var applied = sd.GetString(key, "") == s.Operation.ToString("N");
            if (!applied)
            {
                // A failed lock returns with the transaction intact, so a later Settle retries
                // with the same operation id.
                if (!WorkerResources.TryAcquire(sd, s.Worker, s.Operation, c.Until, true)) return;
                var patch = GeneralPatch.Read(new ZPackage(s.Before));
                // A station whose fuel changed since planning keeps the transaction pending and is
                // reported, not overwritten.
                if (!patch.Matches(sd, false)) { HaulerWork.Status(record, s, "Fuel changed during transfer - evidence retained"); return; }
                // Gone, a dead worker, lost access or the worker drifting away leaves applied
                // false; the transaction is then cleared without changing cargo.
                if (!c.Gone && s.Living && Access(s, s.PendingChest, station) && At(s, HaulerRecord.Worker(record, s), s.PendingChest)) { patch.Apply(sd); sd.Set(key, s.Operation.ToString("N")); applied = true; }
            }
            if (applied) s.Cargo = s.CargoAfter;
            WorkerResources.Release(sd, s.Worker, s.Operation); s.FuelTransfer = false; s.ClearTransaction();
            // Work continues at this station only if the delivery landed and some remaining stack
            // is still accepted as fuel.
            HaulerWork.AfterHandOver(record, s, applied, applied && FarmCargo.Unpack(s.Cargo).Any(i => GeneralStations.PlanInput(station, GeneralPort.Fuel, i, out _, out _)));
        }
    }
}
