/*
 * Holds one guard slot's persisted state and turns it into a versioned ZPackage byte array and
 * back. Serialize writes fields in a fixed order that Read mirrors exactly. Read accepts schemas 1
 * and 2 and reads the assignment block only for schema 2. Both directions finish with Valid, which
 * enforces ranges and the links between Phase, Worker, Operation, Current and the assignment
 * fields. The derived properties classify the guard as home, on assignment, following or busy, and
 * they drive which anchor Station returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>
/// Mutable state record. Its bounds are enforced only when Valid runs during Serialize or Read.
/// </summary>
internal sealed class GuardState
{
    internal const string Key = "fenvelor.guard.state.v1";
    internal const int CargoSlots = 10;
    internal const int KeptSlots = 5;
    internal const int Slots = 4;
    internal const int MaxSlots = 8;
    internal const int MaxProven = 24;
    /// <summary>
    /// Written first by Serialize. Raising it requires a matching branch in Read, as schema 1 lacks
    /// the assignment block.
    /// </summary>
    internal const int Schema = 2;

    internal string Status = "Not summoned";
    internal long Revision;
    internal long RetryAt, TravelUntil, SummonedAt, FilterRevision, ExchangePlayer, FollowPlayer, DownUntil;
    internal System.Guid Post, SlotIdentity, Worker, Operation, LastChest;
    internal int Slot, Kills, Collected;
    internal Vector3 Anchor, LastPosition, DeliverSpot;
    internal Step Phase = Step.Vacant;
    internal string FollowName = "";
    internal bool FollowActive;
    internal byte[] Cargo = System.Array.Empty<byte>(), Held = System.Array.Empty<byte>();
    internal byte[] Before = System.Array.Empty<byte>(), After = System.Array.Empty<byte>();
    internal byte[] CargoAfter = System.Array.Empty<byte>(), HeldAfter = System.Array.Empty<byte>();
    internal byte[] Exchange = System.Array.Empty<byte>();
    internal Farming.FarmStorageState.Link PendingChest, DeliverLink;
    internal readonly List<int> Proven = new();
    internal ZDOID AssignedPost = ZDOID.None;
    internal Vector3 AssignedAnchor;
    internal float AssignedRadius;
    internal int AssignedKind;
    internal string AssignedName = "";
    internal long AssignedAt;
    internal Job Current;
    /// <summary>
    /// True only while collecting with a job whose item has been captured.
    /// </summary>
    internal bool CollectPending =>
        Phase == Step.Collect && Current != null && Current.Stage == Stage.Captured;
    /// <summary>
    /// A Deliver phase counts only once a target chest is recorded, whereas Exchange, Dropping and
    /// a captured collect always count.
    /// </summary>
    internal bool Pending =>
        (Phase == Step.Deliver && PendingChest != null)
        || Phase == Step.Exchange || Phase == Step.Dropping || CollectPending;
    internal bool Living =>
        Phase != Step.Vacant && Phase != Step.Dead && Phase != Step.Recover && Phase != Step.Dropping;
    internal bool Following =>
        FollowPlayer != 0 && FollowActive;
    internal bool Assigned =>
        AssignedPost != ZDOID.None;
    /// <summary>
    /// A guard with FollowPlayer set but FollowActive false still counts as home when unassigned.
    /// </summary>
    internal bool Home => Living && Phase != Step.Down && !Following && !Assigned;
    /// <summary>
    /// Unlike Home, any nonzero FollowPlayer blocks this, even when following is inactive.
    /// </summary>
    internal bool OnAssignment =>
        Living && Phase != Step.Down && Assigned &&
        FollowPlayer == 0;
    /// <summary>
    /// An assigned guard that is followed or down falls back to its own Anchor.
    /// </summary>
    internal Vector3 Station => OnAssignment ? AssignedAnchor : Anchor;
    /// <summary>
    /// Resets every assignment field together. Valid requires AssignedPost and AssignedKind to be
    /// set or cleared as a pair.
    /// </summary>
    internal void Unassign()
    {
        AssignedPost = ZDOID.None;
        AssignedAnchor = Vector3.zero;
        AssignedRadius = 0;
        AssignedKind = 0;
        AssignedName = "";
        AssignedAt = 0;
    }
    internal bool Working => Phase == Step.Collect;
    internal bool CurrentAction => Phase == Step.Deliver || CollectPending;
    internal enum Step
    {
        Vacant, Idle, Collect, Deliver, Exchange, Down, Recover, Dropping, Dead
    }
    internal enum Stage
    {
        None, Captured
    }
    internal sealed class Job
    {
        internal System.Guid Operation;
        internal Stage Stage;
        internal Vector3 Spot, Center;
        internal ZDOID Target = ZDOID.None;
        internal int Creature;
        internal string Name = "";
        internal byte[] Item = System.Array.Empty<byte>();
    }
    /// <summary>
    /// Derives a deterministic Guid from the first 16 bytes of a SHA-256 hash over a prefix, the
    /// post Guid in "N" form and the slot number. Valid recomputes it, so SlotIdentity cannot
    /// disagree with Post and Slot.
    /// </summary>
    internal static System.Guid SlotToken(System.Guid post, int slot)
    {
        using var sha = SHA256.Create();
        return new(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
            "Fenvelor.GuardSlot.v1:" + post.ToString("N") + ":" + slot.ToString())).Take(16).ToArray());
    }
    /// <summary>
    /// Drops the job and delivery target and returns to Idle. It leaves the transaction fields
    /// alone, which ClearTransaction clears separately.
    /// </summary>
    internal void ResetWork()
    {
        Current = null; DeliverLink = null; Phase = Step.Idle; Status = "Idle";
        RetryAt = TravelUntil = 0;
    }
    internal void ClearTransaction()
    {
        Operation = System.Guid.Empty; PendingChest = null;
        Before = After = CargoAfter = HeldAfter = Exchange = System.Array.Empty<byte>();
        ExchangePlayer = FilterRevision = 0;
    }
    /// <summary>
    /// Keeps a bounded list of distinct nonzero creature ids. With 24 stored, adding a new id
    /// evicts the oldest at index 0.
    /// </summary>
    internal void Prove(int creature)
    {
        if (creature == 0 || Proven.Contains(creature)) return;
        if (Proven.Count >= MaxProven) Proven.RemoveAt(0);
        Proven.Add(creature);
    }
    internal byte[] Serialize()
    {
        // The write order here is the read order in Read. Any field inserted or moved in one place
        // must be matched in the other, or Read's final position check rejects the data.
        var package = new ZPackage(); package.Write(Schema);
        package.Write(Revision); Hauling.HaulerState.WriteGuid(package, Post); Hauling.HaulerState.WriteGuid(package, SlotIdentity);
        Hauling.HaulerState.WriteGuid(package, Worker); Hauling.HaulerState.WriteGuid(package, Operation);
        package.Write(Slot); package.Write(Kills); package.Write(Collected); package.Write(Anchor); package.Write(LastPosition);
        package.Write(DeliverSpot); package.Write((int)Phase); package.Write(Farming.FarmHarvestState.BoundedReason(Status));
        package.Write(RetryAt); package.Write(TravelUntil); package.Write(SummonedAt); package.Write(DownUntil);
        package.Write(FollowPlayer); package.Write(FollowName ?? ""); package.Write(FollowActive);
        package.Write(Cargo); package.Write(Held); package.Write(Before); package.Write(After); package.Write(CargoAfter);
        package.Write(HeldAfter); package.Write(FilterRevision); package.Write(ExchangePlayer); package.Write(Exchange);
        package.Write(PendingChest != null); if (PendingChest != null) Hauling.HaulerState.WriteLink(package, PendingChest);
        package.Write(DeliverLink != null); if (DeliverLink != null) Hauling.HaulerState.WriteLink(package, DeliverLink);
        // Optional links are each preceded by a presence flag. LastChest is always written.
        Hauling.HaulerState.WriteGuid(package, LastChest);
        package.Write(Proven.Count); foreach (var value in Proven) package.Write(value);
        package.Write(Current != null);
        if (Current != null)
        {
            var j = Current;
            Hauling.HaulerState.WriteGuid(package, j.Operation); package.Write((int)j.Stage);
            package.Write(j.Spot); package.Write(j.Center); package.Write(j.Target); package.Write(j.Creature);
            package.Write(j.Name); package.Write(j.Item);
        }
        package.Write(AssignedPost); package.Write(AssignedAnchor); package.Write(AssignedRadius);
        package.Write(AssignedKind); package.Write(AssignedName ?? "");
        package.Write(AssignedAt);
        // 134217728 bytes is 128 MiB, the same ceiling that Read and Valid apply.
        if (package.Size() > 134217728)
            throw new System.IO.InvalidDataException("Guard state exceeds journal limit; original retained");
        // A state that fails Valid throws rather than producing bytes that Read would later
        // reject.
        if (!Valid(package.Size())) throw new System.IO.InvalidDataException("Invalid guard state; original retained");
        return package.GetArray();
    }
    internal static GuardState Read(byte[] bytes)
    {
        // Anything under 100 bytes is rejected outright as too short to hold the fixed fields.
        if (bytes == null || bytes.Length < 100 || bytes.Length > 134217728) return null;
        try
        {
            // Schema versions outside 1 to 2 are treated as unreadable rather than guessed at.
            var package = new ZPackage(bytes); var schema = package.ReadInt(); if (schema < 1 || schema > Schema) return null;
            var guard = new GuardState
            {
                Revision = package.ReadLong(), Post = Hauling.HaulerState.ReadGuid(package), SlotIdentity = Hauling.HaulerState.ReadGuid(package),
                Worker = Hauling.HaulerState.ReadGuid(package), Operation = Hauling.HaulerState.ReadGuid(package),
                Slot = package.ReadInt(), Kills = package.ReadInt(), Collected = package.ReadInt(), Anchor = package.ReadVector3(), LastPosition = package.ReadVector3(),
                DeliverSpot = package.ReadVector3(), Phase = (Step)package.ReadInt(), Status = package.ReadString(), RetryAt = package.ReadLong(),
                TravelUntil = package.ReadLong(), SummonedAt = package.ReadLong(), DownUntil = package.ReadLong(),
                FollowPlayer = package.ReadLong(), FollowName = package.ReadString(), FollowActive = package.ReadBool(),
                Cargo = Farming.FarmCargo.ReadBytes(package), Held = Farming.FarmCargo.ReadBytes(package), Before = Farming.FarmCargo.ReadBytes(package), After = Farming.FarmCargo.ReadBytes(package),
                CargoAfter = Farming.FarmCargo.ReadBytes(package), HeldAfter = Farming.FarmCargo.ReadBytes(package), FilterRevision = package.ReadLong(), ExchangePlayer = package.ReadLong(), Exchange = Farming.FarmCargo.ReadBytes(package)
            };
            if (package.ReadBool()) guard.PendingChest = Hauling.HaulerState.ReadLink(package);
            if (package.ReadBool()) guard.DeliverLink = Hauling.HaulerState.ReadLink(package);
            guard.LastChest = Hauling.HaulerState.ReadGuid(package); var proven = package.ReadInt();
            // The count is bounded before looping, so a corrupt count cannot drive a huge loop or
            // oversize the list.
            if (proven < 0 || proven > MaxProven) return null; for (int i = 0; i < proven; i++) guard.Proven.Add(package.ReadInt());
            if (package.ReadBool())
            {
                var j = new Job { Operation = Hauling.HaulerState.ReadGuid(package), Stage = (Stage)package.ReadInt(), Spot = package.ReadVector3(), Center = package.ReadVector3(), Target = package.ReadZDOID() };
                j.Creature = package.ReadInt(); j.Name = package.ReadString(); j.Item = Farming.FarmCargo.ReadBytes(package); guard.Current = j;
            }
            // Schema 1 data stops here and leaves the assignment fields at their cleared defaults.
            if (schema >= 2)
            {
                guard.AssignedPost = package.ReadZDOID(); guard.AssignedAnchor = package.ReadVector3();
                guard.AssignedRadius = package.ReadSingle(); guard.AssignedKind = package.ReadInt();
                guard.AssignedName = package.ReadString(); guard.AssignedAt = package.ReadLong();
            }
            // Any trailing bytes, or a state that fails Valid, reject the whole record. Only the
            // listed exception types become null, and any other exception propagates.
            return package.GetPos() == package.Size() && guard.Valid(bytes.Length) ? guard : null;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException or System.ArgumentException or System.OverflowException) { return null; }
    }
    /// <summary>
    /// Accepts a tick count from 0 up to DateTime.MaxValue.Ticks.
    /// </summary>
    private static bool Ticks(long value) => value >= 0 && value <= System.DateTime.MaxValue.Ticks;
    /// <summary>
    /// Phase is range-checked here, because Read casts the raw int without checking. Every
    /// non-vacant guard needs a Worker. A pending step other than Collect needs an Operation.
    /// Collecting needs a job. Exchange needs both a player and a payload.
    /// </summary>
    internal bool Valid(int size)
    {
        if (size > 134217728 || Revision < 0 || Slot < 0 || Slot >= MaxSlots || Kills < 0 || Collected < 0 ||
            Post == System.Guid.Empty || SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256 ||
            FollowName == null || FollowName.Length > 64 || FollowPlayer < 0 ||
            !Ticks(RetryAt) || !Ticks(TravelUntil) || !Ticks(SummonedAt) || !Ticks(DownUntil) ||
            FilterRevision < 0 || !Farming.FarmCensus.Point(Anchor).IsValid || !Farming.FarmCensus.Point(LastPosition).IsValid || !Farming.FarmCensus.Point(DeliverSpot).IsValid ||
            (int)Phase < 0 || (int)Phase > (int)Step.Dead || ((Phase != Step.Vacant) && Worker == System.Guid.Empty) || (Pending && Phase != Step.Collect && Operation == System.Guid.Empty) ||
            (Working && Current == null) || (Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0)) || Proven.Count > MaxProven || AssignedName == null || AssignedName.Length > 64 ||
            !Farming.FarmCensus.Point(AssignedAnchor).IsValid || float.IsNaN(AssignedRadius) || AssignedRadius < 0 || AssignedRadius > 10000 ||
            AssignedKind < 0 || AssignedKind > 2 || Assigned != (AssignedKind != 0) || !Ticks(AssignedAt))
            return false;
        // A captured job must carry its operation and a non-empty item, while a job in stage None
        // may have neither.
        var job = Current; if (job == null) return true;
        return (int)job.Stage >= (int)Stage.None && (int)job.Stage <= (int)Stage.Captured && Farming.FarmCensus.Point(job.Spot).IsValid && Farming.FarmCensus.Point(job.Center).IsValid &&
               job.Name != null && job.Name.Length <= 64 && job.Item != null && (job.Stage == Stage.None || (job.Operation != System.Guid.Empty && job.Item.Length > 0));
    }
}
