/*
 * Holds one upkeep worker's persisted state: its phase in an eleven-step machine, its current job,
 * cargo and snapshot byte arrays, and any open chest transaction. Serialize and Read handle the
 * fields in one fixed order through a ZPackage. Both check the result with Valid, so a record is
 * either fully consistent or rejected. Pending, Working and Living summarise the phase for
 * movement and status code. SlotToken derives a deterministic identity from post and slot, and
 * Valid requires it to match.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Upkeep;

internal sealed class UpkeepState
{
    internal const string Key = "fenvelor.upkeep.state.v1";
    /// <summary>
    /// Slot indices must stay below Slots, which is 4. Schema is the newest format that Read
    /// accepts.
    /// </summary>
    internal const int CargoSlots = 10, KeptSlots = 5, Slots = 4, MaxSlots = 4, Schema = 1;
    /// <summary>
    /// 134217728 bytes is 128 MiB, the ceiling both for serialized output and for accepted input.
    /// </summary>
    private const int MaxBytes = 134217728;
    internal enum Step
    { Vacant, Idle, Search, Travel, Mend, Fetch, Deliver, Exchange, Recover, Dropping, Dead }
    internal enum Task
    { Repair, Refuel, Fetch }
    internal sealed class Job
    {
        internal Guid Operation;
        internal Task Kind;
        internal ZDOID Target = ZDOID.None;
        internal Vector3 Spot, Center;
        internal string Fuel = "", Name = "";
        internal FarmStorageState.Link Chest;
        internal long WorkUntil;
        internal int Found, Tries;
    }
    internal long Revision, RetryAt, TravelUntil, SummonedAt, FilterRevision, ExchangePlayer;
    internal Guid Post, SlotIdentity, Worker, Operation, LastChest;
    internal int Slot, Repaired, Fueled;
    internal Vector3 Anchor, LastPosition, DeliverSpot;
    internal ZDOID LastTarget = ZDOID.None;
    internal Step Phase;
    internal string Status = "Not summoned";
    internal FarmStorageState.Link PendingChest, DeliverLink;
    internal Job Current;
    internal byte[] Cargo = [], Held = [], Before = [], After = [], CargoAfter = [], HeldAfter = [], Exchange = [];
    internal bool CurrentAction => Phase == Step.Mend || Phase == Step.Fetch || Phase == Step.Deliver;
    /// <summary>
    /// Pending covers the steps with an open chest transaction. Valid requires a non-empty
    /// Operation whenever it is true.
    /// </summary>
    internal bool Pending => Phase == Step.Deliver && PendingChest != null || Phase == Step.Exchange || Phase == Step.Dropping || FetchPending;
    internal bool FetchPending => Phase == Step.Fetch && Current?.Kind == Task.Fetch && Operation != Guid.Empty;
    /// <summary>
    /// Dropping counts as not living even though it also counts as Pending.
    /// </summary>
    internal bool Living => Phase is not (Step.Vacant or Step.Dead or Step.Recover or Step.Dropping);
    internal bool Working => Phase is Step.Travel or Step.Mend or Step.Fetch;
    internal static Guid SlotToken(Guid post, int slot)
    {
        using var sha = SHA256.Create();
        // The SHA-256 hash of a versioned prefix, the post id without dashes and the slot number
        // is cut to its first 16 bytes. The same post and slot therefore always give the same
        // token.
        return new(sha.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.UpkeepSlot.v1:" + post.ToString("N") + ":" + slot)).Take(16).ToArray());
    }
    internal void ResetWork()
    { Current = null; DeliverLink = null; Phase = Step.Idle; Status = "Idle"; RetryAt = TravelUntil = 0; }
    internal void ClearTransaction()
    {
        // Snapshot arrays are reset to empty rather than null, which keeps Exchange.Length
        // readable in Valid.
        Operation = Guid.Empty; PendingChest = null; Before = After = CargoAfter = HeldAfter = Exchange = []; ExchangePlayer = FilterRevision = 0;
    }
    internal byte[] Serialize()
    {
        var x = new ZPackage(); x.Write(Schema); x.Write(Revision); HaulerState.WriteGuid(x, Post); HaulerState.WriteGuid(x, SlotIdentity); HaulerState.WriteGuid(x, Worker);
        HaulerState.WriteGuid(x, Operation); x.Write(Slot); x.Write(Repaired); x.Write(Fueled);
        x.Write(Anchor); x.Write(LastPosition); x.Write(DeliverSpot); x.Write(LastTarget); x.Write((int)Phase); x.Write(FarmHarvestState.BoundedReason(Status));
        x.Write(RetryAt); x.Write(TravelUntil); x.Write(SummonedAt); x.Write(Cargo); x.Write(Held); x.Write(Before); x.Write(After); x.Write(CargoAfter); x.Write(HeldAfter);
        x.Write(FilterRevision); x.Write(ExchangePlayer); x.Write(Exchange);
        // Each optional link is written as a presence flag followed by the link. Read checks the
        // same flag before reading one.
        x.Write(PendingChest != null); if (PendingChest != null) HaulerState.WriteLink(x, PendingChest);
        x.Write(DeliverLink != null); if (DeliverLink != null) HaulerState.WriteLink(x, DeliverLink);
        HaulerState.WriteGuid(x, LastChest);
        // Job fields use the same flag pattern. Read splits them between its initializer and the
        // block after it, but in this exact order.
        x.Write(Current != null);
        if (Current != null)
        {
            var job = Current; HaulerState.WriteGuid(x, job.Operation); x.Write((int)job.Kind); x.Write(job.Spot); x.Write(job.Center); x.Write(job.Target);
            x.Write(job.Fuel); x.Write(job.Name); x.Write(job.Chest != null); if (job.Chest != null) HaulerState.WriteLink(x, job.Chest);
            x.Write(job.WorkUntil); x.Write(job.Found); x.Write(job.Tries);
        }
        // Oversized or invalid state throws instead of returning bytes, so a caller never gets a
        // buffer that Read would reject.
        if (x.Size() > MaxBytes) throw new InvalidDataException("Upkeep state exceeds journal limit; original retained");
        if (!Valid(x.Size())) throw new InvalidDataException("Invalid upkeep state; original retained");
        return x.GetArray();
    }
    internal static UpkeepState Read(byte[] bytes)
    {
        // Anything under 100 bytes or over the 128 MiB limit is rejected before parsing starts.
        if (bytes == null || bytes.Length is < 100 or > MaxBytes) return null;
        try
        {
            var x = new ZPackage(bytes); int schema = x.ReadInt();
            if (schema is < 1 or > Schema) return null;
            // Object initializer assignments run in the order written, which is what lines these
            // sequential reads up with Serialize.
            var s = new UpkeepState { Revision = x.ReadLong(), Post = HaulerState.ReadGuid(x), SlotIdentity = HaulerState.ReadGuid(x), Worker = HaulerState.ReadGuid(x), Operation = HaulerState.ReadGuid(x), Slot = x.ReadInt(), Repaired = x.ReadInt(), Fueled = x.ReadInt(),
                Anchor = x.ReadVector3(), LastPosition = x.ReadVector3(), DeliverSpot = x.ReadVector3(), LastTarget = x.ReadZDOID(), Phase = (Step)x.ReadInt(), Status = x.ReadString(),
                RetryAt = x.ReadLong(), TravelUntil = x.ReadLong(), SummonedAt = x.ReadLong(), Cargo = FarmCargo.ReadBytes(x), Held = FarmCargo.ReadBytes(x),
                Before = FarmCargo.ReadBytes(x), After = FarmCargo.ReadBytes(x), CargoAfter = FarmCargo.ReadBytes(x), HeldAfter = FarmCargo.ReadBytes(x), FilterRevision = x.ReadLong(),
                ExchangePlayer = x.ReadLong(), Exchange = FarmCargo.ReadBytes(x) };
            // Each brace-less if guards only the read right after it. LastChest is always read.
            if (x.ReadBool()) s.PendingChest = HaulerState.ReadLink(x); if (x.ReadBool()) s.DeliverLink = HaulerState.ReadLink(x); s.LastChest = HaulerState.ReadGuid(x);
            if (x.ReadBool()) s.Current = new Job { Operation = HaulerState.ReadGuid(x), Kind = (Task)x.ReadInt(), Spot = x.ReadVector3(), Center = x.ReadVector3(), Target = x.ReadZDOID(), Fuel = x.ReadString(), Name = x.ReadString() };
            if (s.Current != null)
            {
                if (x.ReadBool()) s.Current.Chest = HaulerState.ReadLink(x);
                s.Current.WorkUntil = x.ReadLong(); s.Current.Found = x.ReadInt(); s.Current.Tries = x.ReadInt();
            }
            // Leftover bytes or a failed Valid check make the whole read return null, as does any
            // of the caught exception types.
            return x.GetPos() == x.Size() && s.Valid(bytes.Length) ? s : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }
    /// <summary>
    /// Timestamps are DateTime ticks, valid from 0 up to DateTime.MaxValue.Ticks.
    /// </summary>
    private static bool Ticks(long value) => value >= 0 && value <= DateTime.MaxValue.Ticks;
    internal bool Valid(int size)
    {
        // Besides range checks, fields must agree with each other. A non-vacant phase needs a
        // Worker id, Pending needs an Operation, Working needs a Current job, and Exchange needs a
        // player and payload.
        if (size > MaxBytes || Revision < 0 || Slot is < 0 or >= Slots || Repaired < 0 || Fueled < 0 ||
            Post == Guid.Empty || SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256 ||
            !Ticks(RetryAt) || !Ticks(TravelUntil) || !Ticks(SummonedAt) || FilterRevision < 0 ||
            !FarmCensus.Point(Anchor).IsValid || !FarmCensus.Point(LastPosition).IsValid || !FarmCensus.Point(DeliverSpot).IsValid ||
            Phase < Step.Vacant || Phase > Step.Dead || (Phase != Step.Vacant && Worker == Guid.Empty) ||
            (Pending && Operation == Guid.Empty) || (Working && Current == null) || (Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0))) return false;
        var job = Current;
        // A Fetch job must name a chest, and every kind except Repair needs a fuel name. Fuel and
        // job names are capped at 64 characters.
        return job == null || job.Kind >= Task.Repair && job.Kind <= Task.Fetch && FarmCensus.Point(job.Spot).IsValid && FarmCensus.Point(job.Center).IsValid &&
            job.Fuel != null && job.Fuel.Length <= 64 && job.Name != null && job.Name.Length <= 64 && Ticks(job.WorkUntil) && job.Found >= 0 && job.Tries >= 0 &&
            (job.Kind != Task.Fetch || job.Chest != null) && (job.Kind == Task.Repair || job.Fuel.Length > 0);
    }
}
