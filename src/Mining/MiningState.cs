/*
 * Holds one mining worker slot's persisted state and converts it to and from a versioned ZPackage
 * byte blob. Serialize writes every field in a fixed order, and Read consumes them in the same
 * order. Both run Valid, so a blob that fails the invariants is never produced or accepted. Schema
 * 2 adds the Loose list and schema 3 adds the job's Stand position; older blobs load with those
 * left at their defaults. Skipped is a small bounded expiry table: Skip and Prune maintain it and
 * IsSkipped consults it.
 */
namespace Fenvelor.Mining;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using static Farming.FarmCargo;

/// <summary>World-local mining state, schema 3.</summary>
internal sealed class MiningState
{
    internal const string Key = "fenvelor.mining.state.v1";
    internal const int CargoSlots = 5, KeptSlots = 5, Slots = 8;
    internal const int MaxSlots = 20, MaxSkipped = 32;
    /// <summary>
    /// These caps bound the lists on both write and read. Read and ReadJob reject a count above
    /// them, so changing one changes which stored blobs load.
    /// </summary>
    internal const int MaxSnapshot = 64, MaxPickups = 32, MaxDrops = 16, MaxLoose = 64;
    /// <summary>
    /// Written first in every blob. Read accepts versions 1 through this value and branches on it
    /// for later fields, so a new field needs a bump here and a version check in the reader.
    /// </summary>
    internal const int Schema = 3;
    internal long Revision, RetryAt, TravelUntil, SummonedAt, FilterRevision, ExchangePlayer;
    internal Guid Post, SlotIdentity, Worker, Operation, LastChest;
    internal int Slot;
    internal string Status = "Not summoned";
    internal Vector3 Anchor, LastPosition;
    internal Step Phase;
    /// <summary>
    /// These buffers start empty rather than null, and ClearTransaction puts the transaction
    /// buffers back to empty.
    /// </summary>
    internal byte[] Cargo = Array.Empty<byte>(), Held = Array.Empty<byte>(), Before = Array.Empty<byte>(), After = Array.Empty<byte>(), CargoAfter = Array.Empty<byte>(), HeldAfter = Array.Empty<byte>(), Exchange = Array.Empty<byte>();
    internal FarmStorageState.Link? PendingChest, DeliverLink;
    internal ZDOID LastDeposit;
    internal bool CurrentAction => Phase is Step.Dig or Step.Extract or Step.Gather or Step.Deliver;
    internal bool ReplanAfterAction;
    internal Job? Current;
    internal readonly List<SkipEntry> Skipped = new();
    internal readonly List<ZDOID> Loose = new();
    internal enum Step { Vacant, Idle, Search, Travel, Dig, Extract, Gather, Deliver, Exchange, Recover, Dropping, Dead }
    internal enum Kind { None, MineRock5, MineRock, Destructible }
    internal enum Stage { Candidate, Claimed, Digging, Ready, Struck, Collecting, Done }
    internal sealed class SkipEntry { internal ZDOID Deposit; internal int Section; internal long Until; }
    internal sealed class Pickup { internal ZDOID Drop; internal byte[] Item = Array.Empty<byte>(); internal bool Destroyed; }
    internal sealed class Job
    {
        internal Guid Operation;
        internal ZDOID Deposit;
        internal int DepositPrefab, Section, ToolTier, DigSteps, DigStalls, Found;
        internal string DepositName = "", ToolName = "", Reason = "";
        internal Vector3 DepositPosition, Center, BoundsMin, BoundsMax, Stand;
        internal Guid TakenFrom;
        internal Kind Kind;
        internal byte ToolWorldLevel;
        internal long ToolRevision, Player, DigAt, ExtractUntil, HitAt, GatherUntil;
        internal float Radius, DigHeight;
        internal Stage Stage;
        /// <summary>
        /// Rebuilt from the stored corners on each access: the center is their midpoint and the
        /// size is their difference. For example, min (0,0,0) and max (2,4,2) give center (1,2,1)
        /// and size (2,4,2).
        /// </summary>
        internal Bounds Bounds => new((BoundsMin + BoundsMax) * .5f, BoundsMax - BoundsMin);
        /// <summary>
        /// Covers Struck and every later stage, so Valid's HitAt requirement applies from Struck
        /// through Done.
        /// </summary>
        internal bool Struck => Stage is Stage.Struck or Stage.Collecting or Stage.Done;
        internal readonly List<string> Drops = new();
        internal readonly List<ZDOID> Snapshot = new();
        internal readonly List<Pickup> Pickups = new();
    }
    /// <summary>
    /// Derives a deterministic Guid by hashing a prefixed UTF-8 string of the post and slot with
    /// SHA-256 and keeping the first 16 bytes (MaxDrops is 16, the length a Guid needs). The same
    /// post and slot always give the same token, which Valid compares against SlotIdentity.
    /// </summary>
    internal static Guid SlotToken(Guid post, int slot)
    {
        using SHA256 digest = SHA256.Create();
        return new(digest.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.MiningSlot.v1:" + post.ToString("N") + ":" + slot)).Take(MaxDrops).ToArray());
    }
    /// <summary>
    /// Drops the job and delivery target and returns to Idle with both timers at zero. It leaves
    /// Operation, PendingChest and the before/after buffers as they are; ClearTransaction handles
    /// those.
    /// </summary>
    internal void ResetWork()
    {
        Current = null; DeliverLink = null; ReplanAfterAction = false;
        Phase = Step.Idle; Status = "Idle"; RetryAt = TravelUntil = 0;
    }
    /// <summary>
    /// Clears the transaction id, pending chest, snapshot buffers and exchange fields but leaves
    /// Phase unchanged. If Pending still holds afterwards, Valid fails because Operation is now
    /// empty.
    /// </summary>
    internal void ClearTransaction()
    {
        Operation = Guid.Empty;
        PendingChest = null;
        Before = After = CargoAfter = HeldAfter = Exchange = Array.Empty<byte>();
        ExchangePlayer = FilterRevision = 0;
    }
    /// <summary>
    /// True during a delivery with a pending chest, an exchange, a drop, or whenever
    /// MiningChests.Pending reports one. Valid requires a non-empty Operation whenever this holds.
    /// </summary>
    internal bool Pending => (Phase is Step.Deliver && PendingChest != null) || Phase == Step.Exchange || Phase == Step.Dropping || MiningChests.Pending(this);
    internal bool Living => Phase != Step.Vacant && Phase != Step.Dead && Phase != Step.Recover && Phase != Step.Dropping;
    internal bool Working => Phase is Step.Travel or Step.Dig or Step.Extract or Step.Gather;
    /// <summary>
    /// Matches on both deposit and section, and only entries whose Until lies after now count.
    /// </summary>
    internal bool IsSkipped(ZDOID deposit, int section, long now) =>
        Skipped.Any(e => e.Deposit == deposit && e.Section == section && e.Until > now);
    /// <summary>
    /// Replaces any entry for the same deposit and section and discards entries with Until at or
    /// below zero. It then evicts from the front, the oldest insertions, until there is room. With
    /// 32 unrelated live entries, one is evicted and the new one brings the count back to 32,
    /// within MaxSkipped.
    /// </summary>
    internal void Skip(ZDOID deposit, int section, long until)
    {
        Skipped.RemoveAll(e => (e.Deposit == deposit && e.Section == section) || e.Until <= 0);
        while (Skipped.Count >= MaxSkipped) Skipped.RemoveAt(0);
        Skipped.Add(new SkipEntry { Deposit = deposit, Section = section, Until = until });
    }
    internal void Prune(long now) => Skipped.RemoveAll(e => e.Until <= now);
    /// <summary>
    /// The write order here must match Read field for field, because Read rejects any blob with
    /// bytes left over. The optional links and the job are each preceded by a presence flag.
    /// </summary>
    internal byte[] Serialize()
    {
        ZPackage p = new();
        p.Write(Schema); p.Write(Revision);
        HaulerState.WriteGuid(p, Post); HaulerState.WriteGuid(p, SlotIdentity); HaulerState.WriteGuid(p, Worker); HaulerState.WriteGuid(p, Operation);
        p.Write(Slot); p.Write(Anchor); p.Write(LastPosition); p.Write((int)Phase); p.Write(FarmHarvestState.BoundedReason(Status));
        p.Write(RetryAt); p.Write(TravelUntil); p.Write(SummonedAt);
        p.Write(Cargo); p.Write(Held); p.Write(Before); p.Write(After); p.Write(CargoAfter); p.Write(HeldAfter);
        p.Write(FilterRevision); p.Write(ExchangePlayer); p.Write(Exchange);
        p.Write(PendingChest != null); if (PendingChest != null) HaulerState.WriteLink(p, PendingChest);
        p.Write(DeliverLink != null); if (DeliverLink != null) HaulerState.WriteLink(p, DeliverLink);
        HaulerState.WriteGuid(p, LastChest); p.Write(LastDeposit);
        p.Write(ReplanAfterAction);
        p.Write(Current != null); if (Current != null) WriteJob(p, Current);
        p.Write(Skipped.Count);
        foreach (SkipEntry e in Skipped) { p.Write(e.Deposit); p.Write(e.Section); p.Write(e.Until); }
        p.Write(Loose.Count);
        foreach (ZDOID id in Loose) p.Write(id);
        // 134217728 bytes is 128 MiB, the same ceiling Read and Valid enforce. Throwing here means
        // the caller gets no bytes to store.
        if (p.Size() > 134217728) throw new InvalidDataException("Mining state exceeds journal limit; original retained");
        if (!Valid(p.Size())) throw new InvalidDataException("Invalid mining state; original retained");
        return p.GetArray();
    }
    /// <summary>
    /// Field order must mirror ReadJob. Stand goes last because ReadJob reads it only for version 3
    /// or later.
    /// </summary>
    private static void WriteJob(ZPackage p, Job j)
    {
        HaulerState.WriteGuid(p, j.Operation);
        p.Write(j.Deposit); p.Write(j.DepositPrefab); p.Write(j.DepositPosition); p.Write(j.DepositName);
        p.Write((int)j.Kind); p.Write(j.Section); p.Write(j.Center); p.Write(j.BoundsMin); p.Write(j.BoundsMax);
        p.Write(j.ToolName); p.Write(j.ToolTier); p.Write(j.ToolWorldLevel); p.Write(j.ToolRevision);
        p.Write(j.Player); p.Write(j.Radius);
        p.Write((int)j.Stage); p.Write(j.DigSteps); p.Write(j.DigStalls); p.Write(j.DigHeight);
        p.Write(j.DigAt); p.Write(j.ExtractUntil); p.Write(j.HitAt); p.Write(j.GatherUntil);
        p.Write(j.Found); p.Write(FarmHarvestState.BoundedReason(j.Reason));
        p.Write(j.Drops.Count); foreach (string d in j.Drops) p.Write(d);
        p.Write(j.Snapshot.Count); foreach (ZDOID id in j.Snapshot) p.Write(id);
        p.Write(j.Pickups.Count);
        foreach (Pickup k in j.Pickups) { p.Write(k.Drop); p.Write(k.Item); p.Write(k.Destroyed); }
        p.Write(j.Stand);
    }
    /// <summary>
    /// Kind and Stage are cast without range checks here; Valid rejects out-of-range values
    /// afterwards. The count checks below throw InvalidDataException, which Read catches and turns
    /// into null.
    /// </summary>
    private static Job ReadJob(ZPackage p, int version)
    {
        Job j = new()
        {
            Operation = HaulerState.ReadGuid(p),
            Deposit = p.ReadZDOID(), DepositPrefab = p.ReadInt(), DepositPosition = p.ReadVector3(), DepositName = p.ReadString(),
            Kind = (Kind)p.ReadInt(), Section = p.ReadInt(), Center = p.ReadVector3(), BoundsMin = p.ReadVector3(), BoundsMax = p.ReadVector3(),
            ToolName = p.ReadString(), ToolTier = p.ReadInt(), ToolWorldLevel = p.ReadByte(), ToolRevision = p.ReadLong(),
            Player = p.ReadLong(), Radius = p.ReadSingle(),
            Stage = (Stage)p.ReadInt(), DigSteps = p.ReadInt(), DigStalls = p.ReadInt(), DigHeight = p.ReadSingle(),
            DigAt = p.ReadLong(), ExtractUntil = p.ReadLong(), HitAt = p.ReadLong(), GatherUntil = p.ReadLong(),
            Found = p.ReadInt(), Reason = p.ReadString()
        };
        int drops = p.ReadInt();
        if (drops < 0 || drops > MaxDrops) throw new InvalidDataException("Too many drop names");
        for (int i = 0; i < drops; i++)
        {
            string name = p.ReadString();
            // Each drop name must be 1 to 256 characters.
            if (name.Length == 0 || name.Length > 256) throw new InvalidDataException("Invalid drop name");
            j.Drops.Add(name);
        }
        int captured = p.ReadInt();
        if (captured is < 0 or > MaxSnapshot) throw new InvalidDataException("Too many snapshot ids");
        for (int i = 0; i < captured; i++) j.Snapshot.Add(p.ReadZDOID());
        int pickups = p.ReadInt();
        if (pickups is < 0 or > MaxPickups) throw new InvalidDataException("Too many pickups");
        for (int i = 0; i < pickups; i++) j.Pickups.Add(new Pickup { Drop = p.ReadZDOID(), Item = ReadBytes(p), Destroyed = p.ReadBool() });
        // Blobs older than schema 3 leave Stand at the zero vector.
        if (version >= 3) j.Stand = p.ReadVector3();
        return j;
    }
    /// <summary>
    /// Returns null instead of throwing for anything unusable: a null blob, a length under 100
    /// bytes or over 128 MiB, an unknown version, over-cap counts, trailing bytes, read errors of
    /// the caught types, or a state that fails Valid.
    /// </summary>
    internal static MiningState? Read(byte[]? bytes)
    {
        if (bytes == null || bytes.Length < 100 || bytes.Length > 134217728) return null;
        try
        {
            ZPackage p = new(bytes);
            int version = p.ReadInt();
            if (version is < 1 or > Schema) return null;
            MiningState s = new()
            {
                Revision = p.ReadLong(), Post = HaulerState.ReadGuid(p), SlotIdentity = HaulerState.ReadGuid(p), Worker = HaulerState.ReadGuid(p), Operation = HaulerState.ReadGuid(p),
                Slot = p.ReadInt(), Anchor = p.ReadVector3(), LastPosition = p.ReadVector3(), Phase = (Step)p.ReadInt(), Status = p.ReadString(),
                RetryAt = p.ReadLong(), TravelUntil = p.ReadLong(), SummonedAt = p.ReadLong()
            };
            s.Cargo = ReadBytes(p); s.Held = ReadBytes(p); s.Before = ReadBytes(p); s.After = ReadBytes(p); s.CargoAfter = ReadBytes(p); s.HeldAfter = ReadBytes(p);
            s.FilterRevision = p.ReadLong(); s.ExchangePlayer = p.ReadLong(); s.Exchange = ReadBytes(p);
            if (p.ReadBool()) s.PendingChest = HaulerState.ReadLink(p);
            if (p.ReadBool()) s.DeliverLink = HaulerState.ReadLink(p);
            s.LastChest = HaulerState.ReadGuid(p); s.LastDeposit = p.ReadZDOID();
            s.ReplanAfterAction = p.ReadBool();
            if (p.ReadBool()) s.Current = ReadJob(p, version);
            int skipCount = p.ReadInt();
            if (skipCount is < 0 or > MaxSkipped) return null;
            for (int i = 0; i < skipCount; i++) s.Skipped.Add(new SkipEntry { Deposit = p.ReadZDOID(), Section = p.ReadInt(), Until = p.ReadLong() });
            // The Loose list exists only from schema 2, so version 1 blobs load with it empty.
            if (version >= 2)
            {
                int loose = p.ReadInt();
                if (loose is < 0 or > MaxLoose) return null;
                for (int i = 0; i < loose; i++) s.Loose.Add(p.ReadZDOID());
            }
            // Requiring the read position to equal the size rejects trailing data. Valid receives
            // the input length, so the size cap is checked the same way as in Serialize.
            return p.GetPos() == p.Size() && s.Valid(bytes.Length) ? s : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }
    /// <summary>
    /// Accepts 0 through DateTime.MaxValue.Ticks. Zero is allowed, and ResetWork uses it for
    /// cleared timers.
    /// </summary>
    private static bool Ticks(long value) => value >= 0 && value <= DateTime.MaxValue.Ticks;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Checks the whole-state invariants: the slot token matches Post and Slot, and timestamps are
    /// in tick range. Positions must pass FarmCensus.Point, a non-Vacant phase needs a Worker, a
    /// Pending state an Operation, and a Working phase a job. An Exchange phase needs a player and
    /// payload, and Loose must hold distinct non-None ids. If there is a job, its fields are
    /// checked next.
    /// </summary>
    internal bool Valid(int size)
    {
        if (size > 134217728 || Revision < 0 || Slot is < 0 or >= MaxSlots
            || Post == Guid.Empty || SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256
            || !Ticks(RetryAt) || !Ticks(TravelUntil) || !Ticks(SummonedAt) || FilterRevision < 0
            || !FarmCensus.Point(Anchor).IsValid || !FarmCensus.Point(LastPosition).IsValid || Phase is < Step.Vacant or > Step.Dead
            || (Phase != Step.Vacant && Worker == Guid.Empty) || (Pending && Operation == Guid.Empty) || (Working && Current == null)
            || (Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0))
            || Skipped.Count > MaxSkipped || Skipped.Any(e => e.Section < 0 || !Ticks(e.Until))
            || Loose.Count > MaxLoose || Loose.Any(id => id == ZDOID.None) || Loose.Distinct().Count() != Loose.Count) return false;
        Job? j = Current;
        if (j == null) return true;
        // Found may be -1 but no lower, and a struck job must carry a non-zero HitAt. Every pickup
        // must hold a non-null, non-empty item of at most 16 MiB.
        return j.Kind is >= Kind.MineRock5 and <= Kind.Destructible && j.Stage is >= Stage.Candidate and <= Stage.Done && j.Section >= 0 && j.DepositPrefab != 0 && j.Deposit != ZDOID.None
            && FarmCensus.Point(j.DepositPosition).IsValid && FarmCensus.Point(j.Center).IsValid && FarmCensus.Point(j.BoundsMin).IsValid && FarmCensus.Point(j.BoundsMax).IsValid && FarmCensus.Point(j.Stand).IsValid && Finite(j.Radius) && Finite(j.DigHeight)
            && j.DepositName != null && j.DepositName.Length <= 256 && j.ToolName != null && j.ToolName.Length <= 256 && j.Reason != null && j.Reason.Length <= 256
            && j.DigSteps >= 0 && j.DigStalls >= 0 && j.Found >= -1 && Ticks(j.DigAt) && Ticks(j.ExtractUntil) && Ticks(j.HitAt) && Ticks(j.GatherUntil)
            && (!j.Struck || j.HitAt > 0) && j.Drops.Count <= MaxDrops && j.Snapshot.Count <= MaxSnapshot && j.Pickups.Count <= MaxPickups
            && j.Pickups.All(k => k.Drop != ZDOID.None && k.Item != null && k.Item.Length > 0 && k.Item.Length <= 16777216);
    }
}
