/*
 * Holds the saved state of one fishing worker slot and converts it to and from a ZPackage byte
 * image. The saved state covers its identity, phase, cargo byte snapshots, an in-flight
 * transaction and the current job. Serialize writes the fields in a fixed order and Read consumes
 * them in exactly that order, so a new field must be appended in both places. Both directions
 * finish with Valid, which ties the phase to the fields it needs. Read reports every malformed
 * input as null instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Fishing;

internal sealed class FishingState
{
    internal const string Key = "fenvelor.fishing.state.v1";
    internal const int CargoSlots = 10;
    internal const int KeptSlots = 5;
    internal const int Slots = 2;
    internal const int MaxSlots = 4;
    internal const int Schema = 1;
    /// <summary>
    /// Upper bound of 128 MiB, enforced when writing, when reading and inside Valid.
    /// </summary>
    private const int MaxStateBytes = 134217728;

    internal long Revision;
    internal Guid Post;
    internal Guid SlotIdentity;
    internal Guid Worker;
    internal Guid Operation;
    internal Guid LastChest;
    internal int Slot;
    internal int Caught;
    internal string Status = "Not summoned";
    internal Vector3 Anchor, LastPosition, LastSpot;
    internal Step Phase = Step.Vacant;
    internal long RetryAt, TravelUntil, SummonedAt;
    internal byte[] Cargo = Array.Empty<byte>();
    internal byte[] Held = Array.Empty<byte>();
    internal byte[] Before = Array.Empty<byte>();
    internal byte[] After = Array.Empty<byte>();
    internal byte[] CargoAfter = Array.Empty<byte>();
    internal byte[] HeldAfter = Array.Empty<byte>();
    internal long FilterRevision, ExchangePlayer;
    internal byte[] Exchange = Array.Empty<byte>();
    internal FarmStorageState.Link? PendingChest, DeliverLink;
    internal bool ReplanAfterAction;
    internal Job? Current;

    internal bool CurrentAction => Phase is Step.Cast or Step.Fetch or Step.Deliver;
    /// <summary>
    /// Deliver counts as pending only while a chest is pending, Exchange and Dropping always count,
    /// and Fetch counts only through FetchPending; Valid requires a non-empty Operation whenever
    /// this is true.
    /// </summary>
    internal bool Pending =>
        (Phase == Step.Deliver && PendingChest != null) || Phase is Step.Exchange or Step.Dropping || FetchPending;
    /// <summary>
    /// A Fetch phase whose job is a Cast, or whose Operation is empty, is not treated as pending.
    /// </summary>
    internal bool FetchPending => Phase == Step.Fetch && Current?.Kind == Task.Fetch && Operation != Guid.Empty;
    internal bool Living => Phase is not (Step.Vacant or Step.Dead or Step.Recover or Step.Dropping);
    internal bool Working => Phase is Step.Travel or Step.Cast or Step.Fetch;

    /// <summary>
    /// Deterministic: the same post and slot always give the same Guid, built from the first 16 of
    /// the 32 SHA-256 bytes. Valid compares SlotIdentity against it, so changing the prefix text or
    /// format invalidates every stored state.
    /// </summary>
    internal static Guid SlotToken(Guid post, int slot)
    {
        using SHA256 sha = SHA256.Create();
        return new Guid(sha.ComputeHash(Encoding.UTF8.GetBytes($"Fenvelor.FishingSlot.v1:{post:N}:{slot}")).Take(16).ToArray());
    }

    /// <summary>
    /// Drops only the job and movement timers and returns to Idle; cargo, worker, transaction
    /// fields and LastChest are kept.
    /// </summary>
    internal void ResetWork()
    {
        Current = null;
        DeliverLink = null;
        ReplanAfterAction = false;
        Phase = Step.Idle;
        Status = "Idle";
        RetryAt = TravelUntil = 0;
    }

    /// <summary>
    /// Leaves Phase unchanged, so a caller in a pending phase must also change Phase before
    /// serializing, or Valid rejects the empty Operation.
    /// </summary>
    internal void ClearTransaction()
    {
        Operation = Guid.Empty;
        PendingChest = null;
        Before = After = CargoAfter = HeldAfter = Exchange = Array.Empty<byte>();
        ExchangePlayer = FilterRevision = 0;
    }

    internal enum Step { Vacant, Idle, Search, Travel, Cast, Fetch, Deliver, Exchange, Recover, Dropping, Dead }
    internal enum Task { Cast, Fetch }

    /// <summary>
    /// The single task being worked; Working phases require one to exist.
    /// </summary>
    internal sealed class Job
    {
        internal Guid Operation;
        internal Task Kind;
        internal Vector3 Spot;
        internal string Bait = "";
        internal string Fish = "";
        internal FarmStorageState.Link? Chest;
        internal long CastUntil;
        internal int Found;
    }

    /// <summary>
    /// The byte order here is the file format, and Read mirrors it field by field. Optional links
    /// and the job are each preceded by a bool presence flag.
    /// </summary>
    internal byte[] Serialize()
    {
        ZPackage p = new();
        p.Write(Schema); p.Write(Revision);
        HaulerState.WriteGuid(p, Post); HaulerState.WriteGuid(p, SlotIdentity);
        HaulerState.WriteGuid(p, Worker); HaulerState.WriteGuid(p, Operation);
        p.Write(Slot); p.Write(Caught); p.Write(Anchor); p.Write(LastPosition); p.Write(LastSpot);
        p.Write((int)Phase); p.Write(FarmHarvestState.BoundedReason(Status));
        p.Write(RetryAt); p.Write(TravelUntil); p.Write(SummonedAt);
        p.Write(Cargo); p.Write(Held); p.Write(Before); p.Write(After);
        p.Write(CargoAfter); p.Write(HeldAfter); p.Write(FilterRevision);
        p.Write(ExchangePlayer); p.Write(Exchange);
        // Writes a presence flag first so Read knows whether a link follows.
        p.Write(PendingChest != null);
        if (PendingChest != null) HaulerState.WriteLink(p, PendingChest);
        p.Write(DeliverLink != null);
        if (DeliverLink != null) HaulerState.WriteLink(p, DeliverLink);
        HaulerState.WriteGuid(p, LastChest);
        p.Write(ReplanAfterAction);
        p.Write(Current != null);
        if (Current != null)
        {
            Job job = Current;
            HaulerState.WriteGuid(p, job.Operation); p.Write((int)job.Kind); p.Write(job.Spot);
            p.Write(job.Bait); p.Write(job.Fish);
            p.Write(job.Chest != null);
            if (job.Chest != null) HaulerState.WriteLink(p, job.Chest);
            p.Write(job.CastUntil); p.Write(job.Found);
        }
        // Both checks throw rather than return, so a failed save yields no bytes at all.
        if (p.Size() > MaxStateBytes)
            throw new InvalidDataException("Fishing state exceeds journal limit; original retained");
        if (!Valid(p.Size())) throw new InvalidDataException("Invalid fishing state; original retained");
        return p.GetArray();
    }

    internal static FishingState? Read(byte[]? bytes)
    {
        // Null, shorter than 100 bytes or larger than the cap is rejected before any parsing.
        if (bytes == null || bytes.Length < 100 || bytes.Length > MaxStateBytes) return null;
        try
        {
            ZPackage p = new(bytes);
            int version = p.ReadInt();
            // Versions newer than this build's Schema, or below 1, are refused.
            if (version < 1 || version > Schema) return null;
            FishingState result = new()
            {
                Revision = p.ReadLong(), Post = HaulerState.ReadGuid(p), SlotIdentity = HaulerState.ReadGuid(p),
                Worker = HaulerState.ReadGuid(p), Operation = HaulerState.ReadGuid(p), Slot = p.ReadInt(),
                Caught = p.ReadInt(), Anchor = p.ReadVector3(), LastPosition = p.ReadVector3(), LastSpot = p.ReadVector3(),
                Phase = (Step)p.ReadInt(), Status = p.ReadString(), RetryAt = p.ReadLong(), TravelUntil = p.ReadLong(), SummonedAt = p.ReadLong()
            };
            // Byte arrays are read through FarmCargo.ReadBytes rather than directly from the
            // package.
            result.Cargo = FarmCargo.ReadBytes(p); result.Held = FarmCargo.ReadBytes(p);
            result.Before = FarmCargo.ReadBytes(p); result.After = FarmCargo.ReadBytes(p);
            result.CargoAfter = FarmCargo.ReadBytes(p); result.HeldAfter = FarmCargo.ReadBytes(p);
            result.FilterRevision = p.ReadLong(); result.ExchangePlayer = p.ReadLong();
            result.Exchange = FarmCargo.ReadBytes(p);
            if (p.ReadBool()) result.PendingChest = HaulerState.ReadLink(p);
            if (p.ReadBool()) result.DeliverLink = HaulerState.ReadLink(p);
            result.LastChest = HaulerState.ReadGuid(p);
            result.ReplanAfterAction = p.ReadBool();
            // The presence flag written by Serialize decides whether a Job follows.
            if (p.ReadBool())
            {
                Job job = new()
                {
                    Operation = HaulerState.ReadGuid(p), Kind = (Task)p.ReadInt(), Spot = p.ReadVector3(),
                    Bait = p.ReadString(), Fish = p.ReadString()
                };
                if (p.ReadBool()) job.Chest = HaulerState.ReadLink(p);
                job.CastUntil = p.ReadLong(); job.Found = p.ReadInt();
                result.Current = job;
            }
            // Requires the read position to land exactly on the end, so trailing bytes reject an
            // otherwise well-formed state; Valid is then checked against the input length.
            return p.GetPos() == p.Size() && result.Valid(bytes.Length) ? result : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }

    /// <summary>
    /// Accepts values from 0 up to DateTime.MaxValue.Ticks.
    /// </summary>
    private static bool Ticks(long value) => value >= 0 && value <= DateTime.MaxValue.Ticks;

    /// <summary>
    /// Size is supplied by the caller: Serialize passes the package size and Read passes the input
    /// length. Beyond ranges, it enforces phase rules: any non-Vacant phase needs a Worker, and
    /// Exchange needs a player and a non-empty Exchange buffer.
    /// </summary>
    internal bool Valid(int size)
    {
        if (size > MaxStateBytes || Revision < 0 || Slot < 0 || Slot >= MaxSlots || Caught < 0 ||
            Post == Guid.Empty || SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256 ||
            !Ticks(RetryAt) || !Ticks(TravelUntil) || !Ticks(SummonedAt) || FilterRevision < 0 || !FarmCensus.Point(Anchor).IsValid ||
            !FarmCensus.Point(LastPosition).IsValid || !FarmCensus.Point(LastSpot).IsValid || (int)Phase < 0 || (int)Phase > (int)Step.Dead ||
            (Phase != Step.Vacant && Worker == Guid.Empty) || (Pending && Operation == Guid.Empty) ||
            (Working && Current == null) || (Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0)))
            return false;
        // A missing job passes here, because Working phases were already checked above. A present
        // job must have a known Kind, a valid spot and names of at most 64 chars. A Fetch job also
        // needs a chest and a Cast job needs bait, so a Cast job with empty Bait fails.
        Job? job = Current;
        return job == null || ((int)job.Kind is >= (int)Task.Cast and <= (int)Task.Fetch &&
            FarmCensus.Point(job.Spot).IsValid && job.Bait != null && job.Bait.Length <= 64 &&
            job.Fish != null && job.Fish.Length <= 64 && Ticks(job.CastUntil) && job.Found >= 0 &&
            (job.Kind != Task.Fetch || job.Chest != null) && (job.Kind != Task.Cast || job.Bait.Length > 0));
    }
}
