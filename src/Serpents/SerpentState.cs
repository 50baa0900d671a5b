/*
 * Holds a serpent's persisted record (identity, owner, positions, travel mode, saved and draft
 * routes, cargo and freight-cycle bookkeeping) and converts it to and from the byte array stored
 * under Key. Serialize refuses a record that fails Valid or grows past MaxBytes, and it always
 * writes layout 5. Read accepts layouts 1 to 5, reads the cargo and transfer fields only from
 * layout 3 on, and returns null unless every byte is consumed and the result passes Valid.
 * SaveDraft promotes the draft route to the saved route once cargo is settled. ClearTransfer
 * resets the fields that one transfer or exchange uses.
 */
using System;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Serpents;

internal sealed class SerpentState
{
    /// <summary>
    /// The ZDO byte-array key; SerpentSelection polls it.
    /// </summary>
    internal const string Key = "fenvelor.serpent.state.v1";
    /// <summary>
    /// The limit on both the input of Read and the output of Serialize.
    /// </summary>
    internal const int MaxBytes = 84486080;
    internal Guid Identity;
    internal ZDOID Body;
    internal long OwnerPlayer;
    internal long Revision;
    internal long SettingsRevision;
    internal Vector3 TamedPosition;
    internal Vector3 Position;
    internal Mode TravelMode;
    internal SerpentRoute? Route;
    internal SerpentRoute? Draft;
    /// <summary>
    /// Either empty or an envelope accepted by CargoEnvelope.
    /// </summary>
    internal byte[] Cargo = Array.Empty<byte>();
    internal FreightStep Phase;
    internal FreightStep ResumePhase;
    /// <summary>
    /// Valid allows only 0 or 1.
    /// </summary>
    internal int Depot;
    /// <summary>
    /// Valid allows 0 through 5.
    /// </summary>
    internal int Cursor;
    /// <summary>
    /// Ranges from 0 to 3000; while Sailing it may not exceed the saved route's Length.
    /// </summary>
    internal double RouteProgress;
    internal bool Reverse;
    internal bool Delivered;
    internal bool CollectionLatched;
    internal bool Dead;
    internal long LastTravelAt;
    internal long RetryAt;
    /// <summary>
    /// Non-null and at most 256 characters.
    /// </summary>
    internal string Status = "";
    internal Guid Operation;
    /// <summary>
    /// Outside the Transfer and Exchange phases, Valid requires this field and the blobs below to
    /// be empty or zero.
    /// </summary>
    internal FarmStorageState.Link? PendingChest;
    internal byte[] Before = Array.Empty<byte>();
    internal byte[] After = Array.Empty<byte>();
    internal byte[] CargoAfter = Array.Empty<byte>();
    internal bool TransferLoading;
    internal long FilterRevision;
    internal long ExchangePlayer;
    internal byte[] Exchange = Array.Empty<byte>();

    internal bool HasCargo => !FarmCargo.Empty(Cargo);
    internal bool Pending => Phase == FreightStep.Transfer || Phase == FreightStep.Exchange;
    /// <summary>
    /// True only in cargo mode with a saved route, no draft in progress, a phase other than Idle,
    /// and a living serpent.
    /// </summary>
    internal bool Armed => TravelMode == Mode.Cargo && Route is not null && Draft is null &&
        Phase != FreightStep.Idle && !Dead;

    /// <summary>
    /// Empties everything Valid requires empty outside the pending phases, but leaves Phase and
    /// TransferLoading alone. Phase must also leave Transfer or Exchange, because those phases
    /// require a non-empty Operation and Serialize would throw.
    /// </summary>
    internal void ClearTransfer()
    {
        Operation = Guid.Empty;
        PendingChest = null;
        Before = After = CargoAfter = Exchange = Array.Empty<byte>();
        FilterRevision = ExchangePlayer = 0;
    }

    /// <summary>
    /// The checks run in order: a draft exists, no cargo and no pending phase, a length of at most
    /// 3000, then the draft's own completeness check. The first failure fills reason and returns
    /// false. On success Route takes Draft.Clone() and the draft is dropped.
    /// </summary>
    internal bool SaveDraft(out string reason)
    {
        reason = "";
        if (Draft is null) { reason = "Start a route first."; return false; }
        if (HasCargo || Pending) { reason = "Finish cargo operations before changing the route."; return false; }
        if (Draft.Length > 3000d)
        {
            reason = "Record a route of at most " + SerpentRoute.Limit + ".";
            return false;
        }
        if (!Draft.Complete(out reason)) return false;
        Route = Draft.Clone();
        Draft = null;
        return true;
    }

    internal void CancelDraft() { Draft = null; }

    /// <summary>
    /// Enum fields come from raw ints in Read, so their ranges are checked here. The final line
    /// requires all transfer fields to be empty unless a transfer or exchange is pending.
    /// </summary>
    private bool Valid()
    {
        if (Identity == Guid.Empty || Body == ZDOID.None || OwnerPlayer == 0 || Revision < 0 ||
            SettingsRevision < 0 || !SerpentRoute.Point(TamedPosition) ||
            !SerpentRoute.Point(Position) || TravelMode is not Mode.Passenger and not Mode.Cargo ||
            !CargoEnvelope(Cargo) || Draft?.Valid() == false ||
            Route?.Complete(out _) == false || !Blob(Before) || !Blob(After) ||
            !Blob(CargoAfter) || !Blob(Exchange) ||
            Phase is < 0 or > FreightStep.Dead || ResumePhase is < 0 or > FreightStep.Dead ||
            Depot is < 0 or > 1 || Cursor is < 0 or > 5 ||
            double.IsNaN(RouteProgress) || double.IsInfinity(RouteProgress) || RouteProgress < 0 ||
            RouteProgress > 3000d || !SerpentRoute.Time(LastTravelAt) ||
            !SerpentRoute.Time(RetryAt) || Status is null || Status.Length > 256 ||
            Phase == FreightStep.Sailing && (Route is null || RouteProgress > Route.Length) ||
            Phase == FreightStep.Transfer && (Operation == Guid.Empty || PendingChest is null || Before.Length == 0 ||
                After.Length == 0 || !CargoEnvelope(CargoAfter)) ||
            Phase == FreightStep.Exchange && (Operation == Guid.Empty || ExchangePlayer == 0 || Exchange.Length == 0))
        {
            return false;
        }
        return Pending || Operation == Guid.Empty && PendingChest is null && Before.Length == 0 &&
            After.Length == 0 && CargoAfter.Length == 0 && Exchange.Length == 0 && ExchangePlayer == 0;
    }

    /// <summary>
    /// For example, a 12-byte array whose int at offset 0 is 1 and whose int at offset 8 is 3
    /// passes. If the offset-0 int is 2, or the offset-8 int is 51, it fails. The int at offset 4
    /// is not checked.
    /// </summary>
    private static bool CargoEnvelope(byte[] bytes)
    {
        // An empty array, or a version-1 envelope holding at most 50 entries.
        return bytes is not null && (bytes.Length == 0 || bytes.Length >= 12 && bytes.Length <= 16_777_216 &&
            BitConverter.ToInt32(bytes, 0) == 1 && BitConverter.ToInt32(bytes, 8) >= 0 &&
            BitConverter.ToInt32(bytes, 8) <= 50);
    }

    /// <summary>
    /// Any non-null array up to 16 MiB.
    /// </summary>
    private static bool Blob(byte[] bytes) => bytes is not null && bytes.Length <= 16_777_216;

    internal byte[] Serialize()
    {
        if (!Valid()) throw new System.IO.InvalidDataException("Invalid serpent state; original retained");
        // Always writes layout 5 first, and Read must take the fields in this exact order.
        ZPackage package = new();
        package.Write(5);
        Hauling.HaulerState.WriteGuid(package, Identity);
        package.Write(Body);
        package.Write(OwnerPlayer);
        package.Write(Revision);
        package.Write(SettingsRevision);
        package.Write(TamedPosition);
        package.Write(Position);
        package.Write((int)TravelMode);
        package.Write(Route is not null);
        // Each route is written after its presence flag, and Read mirrors that pairing.
        Route?.Write(package);
        package.Write(Draft is not null);
        Draft?.Write(package);
        package.Write(Cargo);
        package.Write((int)Phase);
        package.Write((int)ResumePhase);
        package.Write(Depot);
        package.Write(Cursor);
        package.Write(RouteProgress);
        package.Write(Reverse);
        package.Write(Delivered);
        package.Write(CollectionLatched);
        package.Write(Dead);
        package.Write(LastTravelAt);
        package.Write(RetryAt);
        package.Write(Status);
        Hauling.HaulerState.WriteGuid(package, Operation);
        package.Write(PendingChest is not null);
        if (PendingChest is not null) Hauling.HaulerState.WriteLink(package, PendingChest);
        package.Write(Before);
        package.Write(After);
        package.Write(CargoAfter);
        package.Write(TransferLoading);
        package.Write(FilterRevision);
        package.Write(ExchangePlayer);
        package.Write(Exchange);
        // Size is checked only after writing, so an oversized record throws instead of returning
        // bytes.
        if (package.Size() > MaxBytes) throw new System.IO.InvalidDataException("Serpent state exceeds its size limit; original retained");
        return package.GetArray();
    }

    internal static SerpentState? Read(byte[]? bytes)
    {
        // Arrays shorter than 50 bytes are rejected before parsing.
        if (bytes is null || bytes.Length < 50 || bytes.Length > MaxBytes) return null;
        try
        {
            ZPackage package = new(bytes);
            int stored = package.ReadInt();
            // Versions 1 to 5 are accepted; the route reader is given the version to parse older
            // layouts.
            if (stored is < 1 or > 5) return null;
            SerpentState state = new()
            {
                Identity = Hauling.HaulerState.ReadGuid(package), Body = package.ReadZDOID(),
                OwnerPlayer = package.ReadLong(), Revision = package.ReadLong(),
                SettingsRevision = package.ReadLong(), TamedPosition = package.ReadVector3(),
                Position = package.ReadVector3(), TravelMode = (Mode)package.ReadInt()
            };
            if (package.ReadBool()) state.Route = SerpentRoute.Read(package, stored);
            if (package.ReadBool()) state.Draft = SerpentRoute.Read(package, stored);
            // Layouts 1 and 2 end after the draft, so these fields keep their defaults: empty
            // arrays, the Idle phase and an empty status.
            if (stored >= 3)
            {
                state.Cargo = FarmCargo.ReadBytes(package); state.Phase = (FreightStep)package.ReadInt();
                state.ResumePhase = (FreightStep)package.ReadInt(); state.Depot = package.ReadInt();
                state.Cursor = package.ReadInt(); state.RouteProgress = package.ReadDouble();
                state.Reverse = package.ReadBool(); state.Delivered = package.ReadBool();
                state.CollectionLatched = package.ReadBool(); state.Dead = package.ReadBool();
                state.LastTravelAt = package.ReadLong(); state.RetryAt = package.ReadLong();
                state.Status = package.ReadString(); state.Operation = Hauling.HaulerState.ReadGuid(package);
                if (package.ReadBool()) state.PendingChest = Hauling.HaulerState.ReadLink(package);
                state.Before = FarmCargo.ReadBytes(package); state.After = FarmCargo.ReadBytes(package);
                state.CargoAfter = FarmCargo.ReadBytes(package);
                state.TransferLoading = package.ReadBool(); state.FilterRevision = package.ReadLong();
                state.ExchangePlayer = package.ReadLong(); state.Exchange = FarmCargo.ReadBytes(package);
            }
            // Trailing unread bytes also make the read fail.
            return package.GetPos() == package.Size() && state.Valid() ? state : null;
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException or ArgumentException or OverflowException)
        {
            // Only the four listed exception types become null; any other exception propagates.
            return null;
        }
    }

    internal enum Mode { Passenger, Cargo }

    /// <summary>
    /// Stored as ints, and Valid accepts only Idle through Dead.
    /// </summary>
    internal enum FreightStep
    {
        Idle, Waiting, Loading, Unloading, Sailing, Transfer, Exchange, Recovering, Dead
    }
}
