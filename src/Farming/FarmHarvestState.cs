/*
 * Holds one worker's harvest transaction and converts it to and from a versioned ZPackage.
 * Serialize always writes version 9, and Parse reads the fields in exactly the same order, then
 * rejects any package whose phase, identifiers and byte payloads contradict each other. The
 * remaining methods move Phase between steps and clear per-operation fields in fixed groups.
 * Status turns the phase, or a pause reason, into display text.
 */
using System;
using System.IO;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>Persisted harvest transaction of a worker, stored as a versioned package.</summary>
internal sealed class FarmHarvestState
{
    /// <summary>
    /// Stored as its int value, so member order is part of the format; Parse accepts only values
    /// from Idle through Exchanging.
    /// </summary>
    internal enum Step
    {
        Idle, Selecting, Casting, Rolling, Captured, Carrying, Depositing, Returning,
        Recovering, Dropping, Dead, Approaching, Releasing, ReleasePending, Exchanging
    }

    /// <summary>
    /// BoundedReason cuts Reason to this many characters both before it is written and after it is
    /// read.
    /// </summary>
    internal const int MaxReasonLength = 256;
    /// <summary>
    /// Until is a tick deadline: AdvanceApproach compares it with now, and Parse bounds it by
    /// DateTime.MaxValue.Ticks.
    /// </summary>
    internal long Revision, SettingsRevision, LinkRevision, Until;
    internal long InventoryPlayer;
    internal Guid Farm, Worker, Operation, Animal, Chest;
    internal string Reason = "";
    internal Vector3 Anchor, LastPosition, ChestPosition;
    internal ZDOID Target;
    internal int TargetPrefab, ChestPrefab;
    internal bool Boars, Wolves, WolfNext, Loxen;
    internal bool HarvestMore;
    internal bool Deer, DeerNext;
    internal bool Hens, Asksvin, Moose;
    internal Step Phase;
    /// <summary>
    /// Cargo is what the worker carries; Before, After, Remaining and Moved belong to one operation
    /// and are cleared by ClearTransaction together with HeldRemaining, while Release, Held and
    /// Planting outlive it.
    /// </summary>
    internal byte[] Cargo = Array.Empty<byte>(), Before = Array.Empty<byte>(), After = Array.Empty<byte>(),
        Remaining = Array.Empty<byte>(), Moved = Array.Empty<byte>(), Release = Array.Empty<byte>();
    internal byte[] Held = Array.Empty<byte>(), HeldRemaining = Array.Empty<byte>();
    internal byte[] Planting = Array.Empty<byte>();
    internal bool TreeWorker;

    internal byte[] Serialize()
    {
        ZPackage p = new ZPackage();
        // The version leads, and Parse reads everything after it in this order, so write and read
        // order must match field for field.
        p.Write(9);
        p.Write(Revision);
        p.Write((int)Phase);
        // Each Guid goes out as a length-prefixed byte array, which ReadGuid checks for exactly 16
        // bytes.
        p.Write(Farm.ToByteArray());
        p.Write(Worker.ToByteArray());
        p.Write(Operation.ToByteArray());
        p.Write(Animal.ToByteArray());
        p.Write(Chest.ToByteArray());
        p.Write(Anchor); p.Write(LastPosition); p.Write(ChestPosition); p.Write(Target);
        p.Write(TargetPrefab); p.Write(ChestPrefab); p.Write(SettingsRevision);
        p.Write(LinkRevision); p.Write(Until);
        p.Write(Boars); p.Write(Wolves); p.Write(WolfNext); p.Write(BoundedReason(Reason));
        p.Write(Cargo); p.Write(Before); p.Write(After); p.Write(Remaining); p.Write(Moved);
        p.Write(Release); p.Write(InventoryPlayer); p.Write(Held); p.Write(HeldRemaining);
        p.Write(Planting);
        p.Write(TreeWorker);
        p.Write(Loxen);
        p.Write(HarvestMore);
        p.Write(Deer);
        p.Write(DeerNext);
        p.Write(Hens); p.Write(Asksvin); p.Write(Moose);
        return p.GetArray();
    }

    /// <summary>Validates the complete, size-bounded envelope.</summary>
    internal static bool TryRead(byte[] bytes, out FarmHarvestState state)
        => Parse(bytes, false, out state);

    /// <summary>Record recovery additionally turns an idle envelope that still holds cargo
    /// back into a carrying one.</summary>
    internal static bool TryReadRecord(byte[] bytes, out FarmHarvestState state)
        => Parse(bytes, true, out state);

    private static bool Parse(byte[] bytes, bool record, out FarmHarvestState state)
    {
        state = null;
        // Arrays below or above fixed size bounds are refused before any parsing.
        if (bytes == null || bytes.Length < 180 || bytes.Length > 150995968) return false;
        // Only read and format errors are caught and turned into false; any other exception
        // reaches the caller.
        try
        {
            ZPackage p = new ZPackage(bytes);
            int version = p.ReadInt();
            // Versions 1 to 9 are accepted; each later version only appends fields, so older
            // packages read with the newer fields left at their defaults.
            if (version < 1 || version > 9) return false;
            FarmHarvestState s = new FarmHarvestState { Revision = p.ReadLong(), Phase = (Step)p.ReadInt() };
            s.Farm = ReadGuid(p); s.Worker = ReadGuid(p); s.Operation = ReadGuid(p);
            s.Animal = ReadGuid(p); s.Chest = ReadGuid(p);
            s.Anchor = p.ReadVector3(); s.LastPosition = p.ReadVector3();
            s.ChestPosition = p.ReadVector3(); s.Target = p.ReadZDOID();
            s.TargetPrefab = p.ReadInt(); s.ChestPrefab = p.ReadInt();
            s.SettingsRevision = p.ReadLong(); s.LinkRevision = p.ReadLong(); s.Until = p.ReadLong();
            s.Boars = p.ReadBool(); s.Wolves = p.ReadBool(); s.WolfNext = p.ReadBool();
            s.Reason = BoundedReason(p.ReadString());
            s.Cargo = FarmCargo.ReadBytes(p); s.Before = FarmCargo.ReadBytes(p);
            s.After = FarmCargo.ReadBytes(p); s.Remaining = FarmCargo.ReadBytes(p);
            s.Moved = FarmCargo.ReadBytes(p);
            if (version >= 2) s.Release = FarmCargo.ReadBytes(p);
            if (version >= 3) s.InventoryPlayer = p.ReadLong();
            if (version >= 4) { s.Held = FarmCargo.ReadBytes(p); s.HeldRemaining = FarmCargo.ReadBytes(p); }
            if (version >= 5) s.Planting = FarmCargo.ReadBytes(p);
            if (version >= 6) s.TreeWorker = p.ReadBool();
            if (version >= 7)
            {
                s.Loxen = p.ReadBool();
                s.HarvestMore = p.ReadBool();
            }
            if (version >= 8)
            {
                s.Deer = p.ReadBool();
                s.DeerNext = p.ReadBool();
            }
            if (version >= 9)
            {
                s.Hens = p.ReadBool(); s.Asksvin = p.ReadBool(); s.Moose = p.ReadBool();
            }
            // Done before validation, because an idle phase holding cargo would otherwise fail the
            // empty-cargo rule below.
            if (record && s.Phase == Step.Idle && s.Operation == Guid.Empty &&
                s.Planting.Length == 0 && !s.TreeWorker && !FarmCargo.Empty(s.Cargo))
                s.Phase = Step.Carrying;
            // The whole package must be consumed, so trailing bytes fail; the phase is
            // range-checked because the int cast accepts any value.
            if (p.GetPos() != p.Size() || s.Revision < 0 || s.SettingsRevision < 0 ||
                s.LinkRevision < 0 || s.Until < 0 || s.Until > DateTime.MaxValue.Ticks ||
                s.Farm == Guid.Empty || s.Worker == Guid.Empty || s.Phase < Step.Idle ||
                s.Phase > Step.Exchanging || !FarmCensus.Point(s.Anchor).IsValid ||
                !FarmCensus.Point(s.LastPosition).IsValid || !FarmCensus.Point(s.ChestPosition).IsValid)
                return false;
            // These phases belong to a running operation and need its identifier.
            if ((s.Phase is Step.Casting or Step.Rolling or Step.Captured or Step.Depositing
                or Step.Dropping or Step.Selecting or Step.Approaching or Step.ReleasePending)
                && s.Operation == Guid.Empty)
                return false;
            // Targeting phases need a target and one of the seven harvestable prefab hashes or an
            // egg. The "is" pattern binds tighter than "&&", so the whole phase list is tested first.
            if (s.Phase is Step.Selecting or Step.Casting or Step.Rolling or Step.Captured or Step.Approaching
                && (s.Target == ZDOID.None || (s.TargetPrefab != "Boar".GetStableHashCode() &&
                                             s.TargetPrefab != "Wolf".GetStableHashCode() &&
                                             s.TargetPrefab != "Lox".GetStableHashCode() &&
                                             s.TargetPrefab != DeerRegistration.DeerHash &&
                                             s.TargetPrefab != PrefabHashes.Hen &&
                                             s.TargetPrefab != PrefabHashes.Asksvin &&
                                             s.TargetPrefab != PrefabHashes.Moose &&
                                             !FarmEggs.IsEgg(s.TargetPrefab))))
                return false;
            if (s.Phase is Step.Casting or Step.Rolling or Step.Captured or Step.Approaching && s.Animal == Guid.Empty) return false;
            if (s.Phase == Step.Depositing && (s.Chest == Guid.Empty || s.Before.Length == 0 || s.After.Length == 0)) return false;
            // Phases that must hold no cargo; the next test exempts the targeting phases when
            // HarvestMore is set with no planting and no tree worker, so such a worker may select
            // another animal while still carrying.
            bool empty = s.Phase is Step.Idle or Step.Selecting or Step.Casting or Step.Rolling or Step.Returning or Step.Dead or Step.Approaching;
            if (version >= 7 && s.HarvestMore && s.Planting.Length == 0 && !s.TreeWorker &&
                s.Phase is Step.Selecting or Step.Casting or Step.Rolling or Step.Approaching)
                empty = false;
            if (empty && !FarmCargo.Empty(s.Cargo)) return false;
            // Releasing and ReleasePending need a Release payload; every other phase except
            // Captured must have none.
            if (s.Phase is Step.Releasing or Step.ReleasePending ? FarmCargo.Empty(s.Release) :
                s.Phase != Step.Captured && !FarmCargo.Empty(s.Release)) return false;
            if (s.Phase == Step.ReleasePending && FarmCargo.Empty(s.Moved)) return false;
            // Only Exchanging may name an inventory player or hold HeldRemaining, and it needs the
            // operation, both snapshots and a Moved payload.
            if (s.Phase == Step.Exchanging)
            {
                if (s.Operation == Guid.Empty || s.InventoryPlayer == 0 || s.Before.Length == 0 ||
                    s.After.Length == 0 || FarmCargo.Empty(s.Moved))
                    return false;
            }
            else if (s.InventoryPlayer != 0 || !FarmCargo.Empty(s.HeldRemaining))
                return false;
            if (s.Phase == Step.Dead && !FarmCargo.Empty(s.Held)) return false;
            if ((s.Phase is Step.Carrying or Step.Depositing or Step.Recovering or Step.Dropping) &&
                FarmCargo.Empty(s.Cargo))
                return false;
            state = s;
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or OverflowException)
        { return false; }
    }

    /// <summary>
    /// Null or empty gives ""; a 300-character reason keeps its first 256.
    /// </summary>
    internal static string BoundedReason(string reason)
        => string.IsNullOrEmpty(reason) ? "" :
           reason.Length <= MaxReasonLength ? reason : reason.Substring(0, MaxReasonLength);
    internal static Guid ReadGuid(ZPackage p)
    {
        // Reads the length prefix Serialize writes with each GUID array and refuses anything but
        // 16, which the catch in Parse turns into false.
        if (p.ReadInt() != 16) throw new InvalidDataException("Invalid GUID length");
        return new Guid(p.ReadByteArray(16));
    }
    internal void ClearTransaction()
    {
        // Clears the fields of one operation and leaves Phase, Cargo, Held, Release, Planting,
        // Reason and the chest route untouched.
        Operation = Guid.Empty; Animal = Guid.Empty; Target = ZDOID.None;
        TargetPrefab = 0; Before = After = Remaining = Moved = HeldRemaining = Array.Empty<byte>();
        Until = 0; InventoryPlayer = 0;
    }
    internal void CancelTarget()
    {
        // A worker with cargo returns to Carrying rather than Idle; route and reason are cleared
        // either way.
        Phase = FarmCargo.Empty(Cargo) ? Step.Idle : Step.Carrying;
        ClearTransaction(); ResetRoute(); Reason = "";
    }
    internal void CompleteDelivery()
    {
        if (Phase != Step.Depositing) throw new InvalidOperationException("No deposit to complete");
        // What the chest did not take becomes the new cargo; an empty unpacked list ends in Idle.
        Cargo = Remaining; Phase = FarmCargo.Unpack(Cargo).Count == 0 ? Step.Idle : Step.Carrying;
        ClearTransaction();
        // While still carrying crop output the route is kept and a pause reason is set, so Status
        // shows the worker as paused instead of the route being reset.
        if (Phase == Step.Carrying && global::Fenvelor.Planting.CropTeam.HasOutput(this))
        {
            Reason = "Storage full — checking the next chest in order"; return;
        }
        ResetRoute(); Reason = "";
    }
    internal void ResetRoute()
    {
        Chest = Guid.Empty; ChestPrefab = 0; ChestPosition = Vector3.zero; LinkRevision = 0;
    }

    /// <summary>A target must be within range before casting starts.</summary>
    internal bool AdvanceApproach(bool withinRange, long now, bool faster = false)
    {
        // Other phases return false without any change.
        if (Phase != Step.Approaching && Phase != Step.Casting) return false;
        if (!withinRange)
        {
            // Leaving range drops back to Approaching and clears the deadline, so casting restarts
            // with its full time.
            Phase = Step.Approaching; Until = 0; return false;
        }
        if (Phase == Step.Approaching)
        {
            Phase = Step.Casting;
            // One second when faster, otherwise 1.5 seconds (15,000,000 ticks); checked throws
            // OverflowException if now is near long.MaxValue. Example: now 100,000,000 gives Until
            // 115,000,000, and a later call at 115,000,000 returns true.
            Until = checked(now + (faster ? TimeSpan.TicksPerSecond :
                TimeSpan.TicksPerSecond * 3 / 2));
            return false;
        }
        return now >= Until;
    }

    /// <summary>
    /// A non-empty Reason overrides the phase text; the discard arm covers Dead and any value
    /// outside the enum.
    /// </summary>
    internal string Status => !string.IsNullOrEmpty(Reason) ? "Paused — " + Reason :
        Phase switch
        {
            Step.Idle => "Idle — waiting for adult thresholds",
            Step.Selecting => "Selecting an eligible adult",
            Step.Approaching => "Flying to the selected animal",
            Step.Casting => "Harvesting — casting",
            Step.Rolling => "Harvest recovery pending",
            Step.Captured => "Settling harvest",
            Step.Carrying => "Carrying loot to storage",
            Step.Depositing => "Delivering loot",
            Step.Returning => "Returning to farm",
            Step.Recovering => "Dropping recovered cargo",
            Step.Dropping => "Settling cargo drop",
            Step.Exchanging => "Settling player inventory transfer",
            Step.Releasing => "Releasing items for collection",
            Step.ReleasePending => "Settling released items",
            _ => "Dead — cargo settled"
        };
}
