/*
 * Holds one forage worker's persisted state and its binary encoding. Serialize writes a version
 * number and then every field in a fixed order, with a boolean before each optional link and the
 * job. Read must consume exactly that order, and it rejects leftover bytes or any result that
 * fails Valid. The derived properties classify Phase, and both Valid and the spirit's movement
 * logic rely on them. SlotToken gives each post slot a deterministic identity that Valid checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Foraging;

// Canonical v1 record (ASCII key "fenvelor.forage.state.v1") plus its value DTO.
internal sealed class ForageState
{
    internal const string Key = "fenvelor.forage.state.v1";
    internal const int CargoSlots = 10, KeptSlots = 5, Schema = 1;
    internal const int Slots = 4, MaxSlots = 8;
    internal enum Task { Pick, Item, Sack, Chest }
    internal enum Step { Vacant, Idle, Search, Travel, Pick, Deliver, Exchange, Recover, Dropping, Dead }
    internal enum Stage { None, Rolling, Captured, Applied }
    /// <summary>
    /// A unit of work. Valid requires an Operation once Stage leaves None, and requires a Chest job
    /// to stay at Stage None.
    /// </summary>
    internal sealed class Job
    {
        internal ZDOID Target = ZDOID.None;
        internal Guid Operation;
        internal Task Kind;
        internal Stage Stage;
        internal string Name = "";
        internal byte[] Moved = Array.Empty<byte>();
        internal Vector3 Spot, Center;
        internal int Prefab;
        internal long WorkUntil;
        internal int Tries;
    }
    internal long Revision, RetryAt, TravelUntil, SummonedAt, FilterRevision, ExchangePlayer;
    internal Guid Post, SlotIdentity, Worker, Operation, LastChest;
    internal int Slot, Picked, Looted;
    internal Vector3 Anchor, LastPosition, DeliverSpot;
    internal ZDOID LastTarget = ZDOID.None;
    internal Step Phase;
    internal string Status = "Not summoned";
    internal byte[] Cargo = Array.Empty<byte>(), Held = Array.Empty<byte>();
    internal FarmStorageState.Link PendingChest, DeliverLink;
    internal byte[] Before = Array.Empty<byte>(), After = Array.Empty<byte>(), CargoAfter = Array.Empty<byte>(), HeldAfter = Array.Empty<byte>(), Exchange = Array.Empty<byte>();
    internal Job Current;
    internal bool CurrentAction => Phase == Step.Pick || Phase == Step.Deliver;
    /// <summary>
    /// True in Pick with a job that has moved past Stage None, or with a Chest job while the
    /// state's Operation is set.
    /// </summary>
    internal bool PickPending => Phase == Step.Pick && Current != null && (Current.Stage != Stage.None || Current.Kind == Task.Chest && Operation != Guid.Empty);
    /// <summary>
    /// Pending states need an Operation in Valid unless the phase is Pick.
    /// </summary>
    internal bool Pending => (Phase == Step.Deliver && PendingChest != null) || Phase == Step.Exchange || Phase == Step.Dropping || PickPending;
    internal bool Living => Phase != Step.Vacant && Phase != Step.Dead && Phase != Step.Recover && Phase != Step.Dropping;
    internal bool Working => Phase == Step.Travel || Phase == Step.Pick;
    /// <summary>
    /// Hashes the post in "N" format and the slot with SHA-256 and keeps the first 16 bytes, so the
    /// same post and slot always give the same Guid.
    /// </summary>
    internal static Guid SlotToken(Guid post, int slot)
    {
        using SHA256 sha = SHA256.Create();
        return new(sha.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.ForageSlot.v1:" + post.ToString("N") + ":" + slot)).Take(16).ToArray());
    }
    /// <summary>
    /// Leaves transaction fields as they are; ClearTransaction resets those separately.
    /// </summary>
    internal void ResetWork()
    {
        Current = null; DeliverLink = null; Phase = Step.Idle; Status = "Idle"; RetryAt = TravelUntil = 0;
    }
    internal void ClearTransaction()
    {
        Operation = Guid.Empty; PendingChest = null;
        Before = After = CargoAfter = HeldAfter = Exchange = Array.Empty<byte>();
        ExchangePlayer = FilterRevision = 0;
    }
    internal byte[] Serialize()
    {
        // The leading 1 is the version that Read accepts.
        ZPackage package = new(); package.Write(1); package.Write(Revision);
        HaulerState.WriteGuid(package, Post); HaulerState.WriteGuid(package, SlotIdentity); HaulerState.WriteGuid(package, Worker); HaulerState.WriteGuid(package, Operation);
        package.Write(Slot); package.Write(Picked); package.Write(Looted); package.Write(Anchor); package.Write(LastPosition);
        package.Write(DeliverSpot); package.Write(LastTarget); package.Write((int)Phase); package.Write(FarmHarvestState.BoundedReason(Status));
        package.Write(RetryAt); package.Write(TravelUntil); package.Write(SummonedAt); package.Write(Cargo); package.Write(Held);
        package.Write(Before); package.Write(After); package.Write(CargoAfter); package.Write(HeldAfter);
        package.Write(FilterRevision); package.Write(ExchangePlayer); package.Write(Exchange);
        package.Write(PendingChest != null); if (PendingChest != null) HaulerState.WriteLink(package, PendingChest);
        package.Write(DeliverLink != null); if (DeliverLink != null) HaulerState.WriteLink(package, DeliverLink);
        // Written after both links; Read expects it in exactly this position.
        HaulerState.WriteGuid(package, LastChest);
        package.Write(Current != null); if (Current != null)
        {
            Job job = Current; HaulerState.WriteGuid(package, job.Operation); package.Write((int)job.Kind); package.Write((int)job.Stage);
            package.Write(job.Spot); package.Write(job.Center); package.Write(job.Target); package.Write(job.Prefab); package.Write(job.Name);
            package.Write(job.WorkUntil); package.Write(job.Moved); package.Write(job.Tries);
        }
        // Limit of 134,217,728 bytes, shared with Read and Valid; the method throws instead of
        // returning partial data.
        if (package.Size() > 134217728) throw new InvalidDataException("Forage state exceeds journal limit; original retained");
        if (!Valid(package.Size())) throw new InvalidDataException("Invalid forage state; original retained");
        return package.GetArray();
    }
    internal static ForageState Read(byte[] bytes)
    {
        // Anything under 100 bytes is rejected before parsing.
        if (bytes == null || bytes.Length < 100 || bytes.Length > 134217728) return null;
        try
        {
            ZPackage package = new(bytes);
            int version = package.ReadInt();
            if (version < 1 || version > 1) return null;
            // Object-initializer reads run in textual order, mirroring Serialize.
            ForageState state = new() { Revision = package.ReadLong(), Post = HaulerState.ReadGuid(package), SlotIdentity = HaulerState.ReadGuid(package), Worker = HaulerState.ReadGuid(package), Operation = HaulerState.ReadGuid(package), Slot = package.ReadInt(), Picked = package.ReadInt(), Looted = package.ReadInt(), Anchor = package.ReadVector3(), LastPosition = package.ReadVector3(), DeliverSpot = package.ReadVector3(), LastTarget = package.ReadZDOID(), Phase = (Step)package.ReadInt(), Status = package.ReadString(), RetryAt = package.ReadLong(), TravelUntil = package.ReadLong(), SummonedAt = package.ReadLong() };
            state.Cargo = FarmCargo.ReadBytes(package); state.Held = FarmCargo.ReadBytes(package); state.Before = FarmCargo.ReadBytes(package); state.After = FarmCargo.ReadBytes(package); state.CargoAfter = FarmCargo.ReadBytes(package); state.HeldAfter = FarmCargo.ReadBytes(package);
            state.FilterRevision = package.ReadLong(); state.ExchangePlayer = package.ReadLong(); state.Exchange = FarmCargo.ReadBytes(package);
            if (package.ReadBool()) state.PendingChest = HaulerState.ReadLink(package);
            if (package.ReadBool()) state.DeliverLink = HaulerState.ReadLink(package);
            state.LastChest = HaulerState.ReadGuid(package);
            if (package.ReadBool())
            {
                Job job = new() { Operation = HaulerState.ReadGuid(package), Kind = (Task)package.ReadInt(), Stage = (Stage)package.ReadInt(), Spot = package.ReadVector3(), Center = package.ReadVector3(), Target = package.ReadZDOID(), Prefab = package.ReadInt(), Name = package.ReadString(), WorkUntil = package.ReadLong(), Moved = FarmCargo.ReadBytes(package), Tries = package.ReadInt() };
                state.Current = job;
            }
            // Trailing unread bytes cause rejection, just like failing Valid.
            return package.GetPos() == package.Size() && state.Valid(bytes.Length) ? state : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }
    /// <summary>
    /// Accepts 0 through DateTime.MaxValue.Ticks.
    /// </summary>
    private static bool Ticks(long value) => value >= 0 && value <= DateTime.MaxValue.Ticks;
    internal bool Valid(int size)
    {
        // Enforced rules: slot 0 to 7, SlotIdentity matching SlotToken, a Worker for any phase but
        // Vacant, Current present while Working, and a player and payload during Exchange.
        if (size > 134217728 || Revision < 0 || Slot < 0 || Slot >= MaxSlots || Picked < 0 || Looted < 0 || Post == Guid.Empty || SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256 || !Ticks(RetryAt) || !Ticks(TravelUntil) || !Ticks(SummonedAt) || FilterRevision < 0 || !FarmCensus.Point(Anchor).IsValid || !FarmCensus.Point(LastPosition).IsValid || !FarmCensus.Point(DeliverSpot).IsValid || Phase < Step.Vacant || Phase > Step.Dead || (Phase != Step.Vacant && Worker == Guid.Empty) || ((Pending && Phase != Step.Pick) && Operation == Guid.Empty) || (Working && Current == null) || (Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0))) return false;
        Job job = Current; if (job == null) return true;
        // A job needs valid points, a name of at most 64 characters, and non-negative tries.
        return job.Kind >= Task.Pick && job.Kind <= Task.Chest && job.Stage >= Stage.None && job.Stage <= Stage.Applied && FarmCensus.Point(job.Spot).IsValid && FarmCensus.Point(job.Center).IsValid && job.Name != null && job.Name.Length <= 64 && Ticks(job.WorkUntil) && job.Moved != null && job.Tries >= 0 && (job.Stage == Stage.None || job.Operation != Guid.Empty) && (job.Kind != Task.Chest || job.Stage == Stage.None);
    }
}
