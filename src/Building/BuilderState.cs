/*
 * Holds a builder's persisted phase, cargo buffers, transaction data and current job, and converts
 * them to and from a versioned ZPackage byte array. Serialize and Read walk the fields in one
 * fixed order, writing a boolean flag before each optional link and before the job, so the two
 * must change together. Both run Valid, which rejects out-of-range values and phase combinations
 * the derived properties rely on, such as a Working phase without a job. CurrentAction, Pending,
 * Living and Working classify Phase for the movement and status code.
 */
using System;
using System.IO;
using Fenvelor.Farming; using Fenvelor.Hauling; using UnityEngine;

namespace Fenvelor.Building
{
    // Durable owner-written phase.
    internal sealed class BuilderState
    {
        /// <summary>
        /// Schema is the version written first and the highest version Read accepts; MaxSlots
        /// bounds Slot in Valid.
        /// </summary>
        internal const string Key = "fenvelor.builder.state.v1"; internal const int Schema = 1, CargoSlots = 10, KeptSlots = 5,
            Slots = 4, MaxSlots = 4;
        /// <summary>
        /// Phases are stored as their integer values, so reordering or inserting members changes
        /// what saved states mean. Valid rejects numbers outside the enum.
        /// </summary>
        internal enum Step { Vacant, Idle, Search, Travel, Build, Fetch, Deliver, Exchange, Recover, Dropping, Dead, Placing }
        internal enum Task { Build, Fetch }
        /// <summary>
        /// A fetch job must carry a Chest link; Valid rejects the whole state if its job breaks any
        /// limit.
        /// </summary>
        internal sealed class Job
        {
            internal Guid Operation; internal Task Kind; internal Vector3 Spot, Center; internal Quaternion Rotation = Quaternion.identity;
            internal ZDOID Target = ZDOID.None; internal int Piece; internal string Name = ""; internal byte[] Want = Array.Empty<byte>();
            internal FarmStorageState.Link Chest; internal long WorkUntil; internal int Found, Tries;
        }
        internal long Revision, RetryAt, TravelUntil, SummonedAt, FilterRevision, ExchangePlayer; internal Guid Post, SlotIdentity, Worker, Operation, LastChest;
        internal int Slot, Built; internal Vector3 Anchor, LastPosition, DeliverSpot; internal ZDOID LastTarget = ZDOID.None;
        internal Step Phase; internal string Status = "Not summoned";
        internal byte[] Cargo = Array.Empty<byte>(), Held = Array.Empty<byte>(), Before = Array.Empty<byte>(), After = Array.Empty<byte>(),
            CargoAfter = Array.Empty<byte>(), HeldAfter = Array.Empty<byte>(), Exchange = Array.Empty<byte>();
        internal FarmStorageState.Link PendingChest, DeliverLink;
        internal Job Current;
        internal bool CurrentAction => Phase is Step.Build or Step.Fetch or Step.Deliver or Step.Placing;
        /// <summary>
        /// Marks an unfinished transaction, and Valid requires a non-empty Operation whenever it is
        /// true.
        /// </summary>
        internal bool Pending => Phase == Step.Deliver && PendingChest != null || Phase == Step.Exchange || Phase == Step.Dropping ||
            Phase == Step.Placing || FetchPending;
        internal bool FetchPending => Phase == Step.Fetch && Current != null && Current.Kind == Task.Fetch && Operation != Guid.Empty;
        /// <summary>
        /// Vacant, Dead, Recover and Dropping are the phases in which the worker does not count as
        /// living; Goal only lets work-off apply to living workers.
        /// </summary>
        internal bool Living => Phase != Step.Vacant && Phase != Step.Dead && Phase != Step.Recover && Phase != Step.Dropping;
        internal bool Working => Phase == Step.Travel || Phase == Step.Build || Phase == Step.Fetch || Phase == Step.Placing;
        /// <summary>
        /// Derives a deterministic Guid by hashing a prefixed string of post id and slot with
        /// SHA-256 and keeping the first 16 bytes. The same post and slot always give the same
        /// token, and Valid requires SlotIdentity to equal it.
        /// </summary>
        internal static Guid SlotToken(Guid post, int slot)
        {
            using var hash = System.Security.Cryptography.SHA256.Create();
            byte[] bytes = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Fenvelor.BuilderSlot.v1:" + post.ToString("N") + ":" +
                slot));
            return new Guid(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(bytes, 16)));
        }

        /// <summary>
        /// Clears the job and delivery target and returns to Idle, but leaves Operation,
        /// PendingChest and the transaction buffers for ClearTransaction.
        /// </summary>
        internal void ResetWork()
        {
            Current = null; DeliverLink = null; Phase = Step.Idle; Status = "Idle";
            // Zeroing TravelUntil also ends the Idle-with-travel holding case that
            // BuilderSpirit.Holding checks.
            RetryAt = TravelUntil = 0;
        }

        internal void ClearTransaction()
        {
            // Leaves Phase untouched, so a state still in Exchange, or in another pending phase,
            // with an empty Operation fails Valid at the next Serialize.
            Operation = Guid.Empty; PendingChest = null; Before = After = CargoAfter = HeldAfter = Exchange = Array.Empty<byte>();
            ExchangePlayer = FilterRevision = 0;
        }

        internal byte[] Serialize()
        {
            var package = new ZPackage(); package.Write(Schema); package.Write(Revision); HaulerState.WriteGuid(package, Post); HaulerState.WriteGuid(package, SlotIdentity);
            HaulerState.WriteGuid(package, Worker); HaulerState.WriteGuid(package, Operation); package.Write(Slot); package.Write(Built); package.Write(Anchor);
            package.Write(LastPosition); package.Write(DeliverSpot); package.Write(LastTarget); package.Write((int)Phase);
            package.Write(FarmHarvestState.BoundedReason(Status)); package.Write(RetryAt); package.Write(TravelUntil); package.Write(SummonedAt);
            package.Write(Cargo); package.Write(Held); package.Write(Before); package.Write(After); package.Write(CargoAfter); package.Write(HeldAfter);
            package.Write(FilterRevision); package.Write(ExchangePlayer); package.Write(Exchange); package.Write(PendingChest != null);
            if (PendingChest != null) HaulerState.WriteLink(package, PendingChest); package.Write(DeliverLink != null);
            if (DeliverLink != null) HaulerState.WriteLink(package, DeliverLink); HaulerState.WriteGuid(package, LastChest); package.Write(Current != null);
            if (Current != null)
            {
                Job job = Current; HaulerState.WriteGuid(package, job.Operation); package.Write((int)job.Kind); package.Write(job.Spot);
                package.Write(job.Center); package.Write(job.Rotation); package.Write(job.Target); package.Write(job.Piece); package.Write(job.Name); package.Write(job.Want);
                package.Write(job.Chest != null);
                if (job.Chest != null) HaulerState.WriteLink(package, job.Chest); package.Write(job.WorkUntil); package.Write(job.Found); package.Write(job.Tries);
            }
            // 128 << 20 is 134,217,728 bytes. Oversized or invalid states throw instead of
            // returning bytes, so no output exists to replace a stored copy.
            if (package.Size() > 128 << 20) throw new InvalidDataException("Builder state exceeds journal limit; original retained");
            if (!Valid(package.Size())) throw new InvalidDataException("Invalid builder state; original retained");
            return package.GetArray();
        }

        internal static BuilderState Read(byte[] bytes)
        {
            // Arrays under 100 bytes or above the 128 MiB limit are rejected without parsing.
            if (bytes == null || bytes.Length < 100 || bytes.Length > 128 << 20) return null;
            try
            {
                var package = new ZPackage(bytes);
                int schema = package.ReadInt(); if (schema < 1 || schema > Schema) return null;
                var state = new BuilderState { Revision = package.ReadLong(), Post = HaulerState.ReadGuid(package), SlotIdentity = HaulerState.ReadGuid(package),
                    Worker = HaulerState.ReadGuid(package), Operation = HaulerState.ReadGuid(package), Slot = package.ReadInt(), Built = package.ReadInt(),
                    Anchor = package.ReadVector3(), LastPosition = package.ReadVector3(), DeliverSpot = package.ReadVector3(), LastTarget = package.ReadZDOID(),
                    Phase = (Step)package.ReadInt(), Status = package.ReadString(), RetryAt = package.ReadLong(), TravelUntil = package.ReadLong(), SummonedAt = package.ReadLong() };
                state.Cargo = FarmCargo.ReadBytes(package); state.Held = FarmCargo.ReadBytes(package); state.Before = FarmCargo.ReadBytes(package);
                state.After = FarmCargo.ReadBytes(package); state.CargoAfter = FarmCargo.ReadBytes(package); state.HeldAfter = FarmCargo.ReadBytes(package);
                state.FilterRevision = package.ReadLong(); state.ExchangePlayer = package.ReadLong(); state.Exchange = FarmCargo.ReadBytes(package);
                if (package.ReadBool()) state.PendingChest = HaulerState.ReadLink(package);
                if (package.ReadBool()) state.DeliverLink = HaulerState.ReadLink(package);
                state.LastChest = HaulerState.ReadGuid(package);
                if (package.ReadBool())
                {
                    var job = new Job { Operation = HaulerState.ReadGuid(package), Kind = (Task)package.ReadInt(), Spot = package.ReadVector3(),
                        Center = package.ReadVector3(), Rotation = package.ReadQuaternion(), Target = package.ReadZDOID(), Piece = package.ReadInt(),
                        Name = package.ReadString(), Want = FarmCargo.ReadBytes(package) };
                    // The job's WorkUntil, Found and Tries follow the optional chest link,
                    // matching the order Serialize writes them in.
                    if (package.ReadBool()) job.Chest = HaulerState.ReadLink(package); job.WorkUntil = package.ReadLong(); job.Found = package.ReadInt(); job.Tries = package.ReadInt();
                    state.Current = job;
                }
                // Unread trailing bytes reject the state just as a failed Valid check does, so a
                // layout mismatch returns null rather than a half-read state.
                return package.GetPos() != package.Size() || !state.Valid(bytes.Length) ? null : state;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
        }

        /// <summary>
        /// Accepts tick counts from 0 up to DateTime.MaxValue.Ticks; ResetWork uses 0 to clear
        /// RetryAt and TravelUntil.
        /// </summary>
        private static bool Ticks(long value) => value >= 0 && value <= DateTime.MaxValue.Ticks;
        internal bool Valid(int size)
        {
            // Phase-dependent rules: every phase except Vacant needs a Worker, Pending needs an
            // Operation, Working needs a Current job, Placing needs a Build job, and Exchange
            // needs a player and a non-empty exchange payload.
            if (size > (128 << 20) || Revision < 0 || Slot < 0 || Slot >= MaxSlots || Built < 0 || Post == Guid.Empty ||
                SlotIdentity != SlotToken(Post, Slot) || Status == null || Status.Length > 256 || !Ticks(RetryAt) ||
                !Ticks(TravelUntil) || !Ticks(SummonedAt) || FilterRevision < 0 || !FarmCensus.Point(Anchor).IsValid ||
                !FarmCensus.Point(LastPosition).IsValid || !FarmCensus.Point(DeliverSpot).IsValid || !Enum.IsDefined(typeof(Step), Phase) ||
                Phase != Step.Vacant && Worker == Guid.Empty || Pending && Operation == Guid.Empty ||
                Working && Current == null || Phase == Step.Placing && Current?.Kind != Task.Build ||
                Phase == Step.Exchange && (ExchangePlayer == 0 || Exchange.Length == 0)) return false;
            Job job = Current;
            // Compares the rotation's squared length with 1 within 0.01: a dot of 0.995 passes and
            // 0.98 fails. Name is capped at 64 characters and Want at 4096 bytes.
            return job == null || Enum.IsDefined(typeof(Task), job.Kind) && FarmCensus.Point(job.Spot).IsValid &&
                FarmCensus.Point(job.Center).IsValid && job.Name != null && job.Name.Length <= 64 && job.Want != null &&
                job.Want.Length <= 4096 && Ticks(job.WorkUntil) && job.Found >= 0 && job.Tries >= 0 &&
                (job.Kind != Task.Fetch || job.Chest != null) && Mathf.Abs(Quaternion.Dot(job.Rotation, job.Rotation) - 1f) < .01f;
        }
    }
}
