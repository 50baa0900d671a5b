/*
 * Holds the saved state of one general worker and its per-station tasks, and turns it into a
 * versioned byte blob and back. GeneralTask describes one station assignment: station, source
 * chest, up to three destinations, recipe and carried cargo. GeneralState owns up to six tasks
 * with optional deferred copies, the current step, journal and exchange buffers. Serialize always
 * writes version 6. Read accepts versions 1 to 6, reads later sections only when the version
 * includes them, then validates the result and returns null instead of throwing on bad data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General;

internal sealed class GeneralTask
{
    /// <summary>
    /// This counts Destination plus Extra, so Extra holds at most two links; ReadExtra enforces
    /// this with count &gt;= MaxDestinations.
    /// </summary>
    internal const int MaxDestinations = 3;
    internal GeneralLink Station;
    internal GeneralLink Source;
    internal GeneralLink Destination;
    internal readonly List<GeneralLink> Extra = new();
    internal string Recipe = "";
    internal string Ingredient = "";
    internal string Status = "Choose a task";
    internal long Crafter;
    internal string CrafterName = "";
    /// <summary>
    /// Cargo envelopes as parsed by GeneralState.Count: empty means no cargo; otherwise at least 12
    /// bytes, with 1 in the first int and the item count at offset 8.
    /// </summary>
    internal byte[] Inputs = Array.Empty<byte>();
    internal byte[] Outputs = Array.Empty<byte>();
    internal bool Removing;
    internal bool Changing;
    internal string NextRecipe = "";
    internal string NextIngredient = "";
    internal IEnumerable<GeneralLink> Destinations
    {
        get
        {
            if (Destination != null) yield return Destination;
            foreach (GeneralLink value in Extra) yield return value;
        }
    }
    /// <summary>
    /// Destinations are compared in order by GUID and port only, so links to the same objects with
    /// different hints or positions still count as equal.
    /// </summary>
    internal bool SameDestinations(GeneralTask other) => Destinations.Select(d => (d.Id, d.Port)).SequenceEqual(other.Destinations.Select(d => (d.Id, d.Port)));
    internal void CopyDestinations(GeneralTask from)
    {
        // The link objects are shared with the source task, not cloned; only the Extra list itself
        // is separate.
        Destination = from.Destination;
        Extra.Clear();
        Extra.AddRange(from.Extra);
    }
    internal void RemoveDestination(int index)
    {
        // Removing the primary destination promotes the first extra. With Destination A and Extra
        // [B, C], index 0 leaves B with [C], and index 2 leaves A with [B]. Indices past the end
        // change nothing.
        if (index == 0) { Destination = Extra.Count > 0 ? Extra[0] : null; if (Extra.Count > 0) Extra.RemoveAt(0); }
        else if (index - 1 < Extra.Count) Extra.RemoveAt(index - 1);
    }
    internal void WriteExtra(ZPackage p)
    {
        p.Write(Extra.Count);
        foreach (GeneralLink value in Extra) GeneralLink.Write(p, value);
    }
    internal void ReadExtra(ZPackage p)
    {
        int count = p.ReadInt();
        // From 0 to 2 extras are allowed, since Destination takes the third slot.
        if (count is < 0 or >= MaxDestinations) throw new InvalidDataException("Too many general destinations");
        for (int i = 0; i < count; i++) Extra.Add(GeneralLink.Read(p));
        // This runs after Destination has been read. Extras without a primary destination are
        // rejected, and so are extras whose port is neither Station nor Chest.
        if ((count > 0 && Destination == null) || Extra.Any(d => d == null || (d.Port != GeneralPort.Station && d.Port != GeneralPort.Chest)))
            throw new InvalidDataException("Invalid general destination");
    }
    /// <summary>
    /// Extra destinations are not written here; the caller writes them later through WriteExtra,
    /// and Read must mirror the same order.
    /// </summary>
    internal void Write(ZPackage p)
    {
        GeneralLink.Write(p, Station);
        GeneralLink.Write(p, Source);
        GeneralLink.Write(p, Destination);
        p.Write(Recipe);
        p.Write(Ingredient);
        p.Write(Status);
        p.Write(Crafter);
        p.Write(CrafterName);
        p.Write(Inputs);
        p.Write(Outputs);
        p.Write(Removing);
        p.Write(Changing);
        p.Write(NextRecipe);
        p.Write(NextIngredient);
    }
    internal static GeneralTask Read(ZPackage p)
    {
        GeneralTask value = new()
        {
            Station = GeneralLink.Read(p),
            Source = GeneralLink.Read(p),
            Destination = GeneralLink.Read(p),
            Recipe = p.ReadString(),
            Ingredient = p.ReadString(),
            Status = p.ReadString(),
            Crafter = p.ReadLong(),
            CrafterName = p.ReadString(),
            Inputs = FarmCargo.ReadBytes(p),
            Outputs = FarmCargo.ReadBytes(p),
            Removing = p.ReadBool(),
            Changing = p.ReadBool(),
            NextRecipe = p.ReadString(),
            NextIngredient = p.ReadString()
        };
        // String lengths are capped, Source must be a chest link and Station a station link;
        // Destination's port is not restricted here.
        if (value.Recipe.Length > 512 || value.Ingredient.Length > 256 || value.Status.Length > 256 || value.CrafterName.Length > 128 || value.NextRecipe.Length > 512 || value.NextIngredient.Length > 256
            || (value.Source != null && value.Source.Port != GeneralPort.Chest) || (value.Station != null && value.Station.Port != GeneralPort.Station)) throw new InvalidDataException("Invalid general task");
        return value;
    }
}

internal sealed class GeneralState
{
    internal const string Key = "fenvelor.general.state.v1";
    internal const int MaxStations = 6;
    /// <summary>
    /// Tasks stored in the version 1 layout; tasks 3 to 5 exist only from version 6, so the format
    /// splits the task array at this index.
    /// </summary>
    internal const int BaseStations = 3;
    /// <summary>
    /// Ceiling on the summed cargo counts of every task's Inputs and Outputs, checked through
    /// UsedSlots in Read.
    /// </summary>
    internal const int CargoSlots = 10;
    /// <summary>
    /// Ceiling on the item count in Held.
    /// </summary>
    internal const int KeptSlots = 5;
    internal const int TraySlots = 10;
    /// <summary>
    /// Every task link must lie within this distance of Home; Inside compares squared distances, so
    /// 30 becomes 900.
    /// </summary>
    internal const float Radius = 30f;
    internal const float Reach = 2.5f;
    internal const float CraftSeconds = 2f;

    internal Guid Identity;
    internal Guid Worker;
    internal Guid DropOperation;
    internal GeneralLink Home;
    internal GeneralLink Focus;
    internal Guid Leader;
    internal Guid LeaderWorker;
    internal bool ReplanAfterAction;
    internal GeneralTask[] Tasks = Enumerable.Range(0, MaxStations).Select(_ => new GeneralTask()).ToArray();
    /// <summary>
    /// Slots may be null; Read accepts a non-null entry only when its Inputs and Outputs are empty.
    /// </summary>
    internal GeneralTask[] DeferredTasks = new GeneralTask[MaxStations];
    internal GeneralStep Step;
    internal int TaskIndex;
    internal int Cursor;
    internal bool Enabled;
    internal bool Alive;
    internal bool HomeLost;
    internal bool AssignmentsReset;
    internal long Revision;
    internal long SettingsRevision;
    internal long Until;
    internal long RetryAt;
    internal long[] TaskRetryAt = new long[MaxStations];
    internal Vector3 LastPosition;
    internal string Status = "Work OFF - configure tasks";
    internal ZDOID WorkerHint;
    internal ZDOID DropHint;
    internal byte[] Held = Array.Empty<byte>();
    internal GeneralTransaction Journal;
    internal byte[] Recovery = Array.Empty<byte>();
    internal byte[] RecoveryAfter = Array.Empty<byte>();
    internal byte[] Exchange = Array.Empty<byte>();
    internal byte[] ExchangeNext = Array.Empty<byte>();
    internal long ExchangePlayer;
    internal bool Pending => Journal != null || Exchange.Length > 0 || Step == GeneralStep.Dropping;
    /// <summary>
    /// Yields null rather than throwing when TaskIndex is out of range.
    /// </summary>
    internal GeneralTask Task => TaskIndex >= 0 && TaskIndex < MaxStations ? Tasks[TaskIndex] : null;
    internal static bool Inside(Vector3 anchor, Vector3 point) => FarmCensus.Point(anchor).IsValid && FarmCensus.Point(point).IsValid && (anchor - point).sqrMagnitude <= Radius * Radius;
    internal bool Inside(Vector3 point) => Home != null && Inside(Home.Position, point);
    internal int UsedSlots => Tasks.Sum(t => Count(t.Inputs) + Count(t.Outputs));
    internal static int Count(byte[] bytes)
    {
        // An empty array means no cargo; null or any malformed envelope throws, which Read turns
        // into a null result. For example, a 12-byte array with 1 at offset 0 and 7 at offset 8
        // counts as 7.
        if (bytes is { Length: 0 }) return 0;
        if (bytes == null || bytes.Length < 12 || BitConverter.ToInt32(bytes, 0) != 1) throw new InvalidDataException("Invalid cargo envelope");
        int count = BitConverter.ToInt32(bytes, 8);
        // Counts above 4096 are treated as corrupt.
        if (count is < 0 or > 4096) throw new InvalidDataException("Invalid cargo count");
        return count;
    }
    internal void Idle(string status = "Idle")
    {
        Step = GeneralStep.Idle;
        Focus = null;
        Until = 0;
        Status = status;
    }
    /// <summary>
    /// Deep copy by serialize and read back, so it also throws if the current state would fail
    /// Read's validation.
    /// </summary>
    internal GeneralState Copy()
    {
        byte[] bytes = Serialize();
        return Read(bytes) ?? throw new InvalidDataException("General state failed round trip");
    }
    internal byte[] Serialize()
    {
        ZPackage p = new();
        // Read gates each later section on this number and rejects leftover bytes, so any appended
        // field needs a matching version-gated read.
        p.Write(6);
        GuidTo(p, Identity);
        GuidTo(p, Worker);
        GuidTo(p, DropOperation);
        GeneralLink.Write(p, Home);
        GeneralLink.Write(p, Focus);
        p.Write((int)Step);
        p.Write(TaskIndex);
        p.Write(Cursor);
        p.Write(Enabled);
        p.Write(Alive);
        p.Write(HomeLost);
        p.Write(Revision);
        p.Write(SettingsRevision);
        p.Write(Until);
        p.Write(RetryAt);
        p.Write(LastPosition);
        p.Write(Status);
        p.Write(WorkerHint);
        p.Write(DropHint);
        p.Write(Held);
        p.Write(Recovery);
        p.Write(RecoveryAfter);
        // Only the first three tasks go here, in the version 1 order; the other three are appended
        // in the version 6 block.
        for (int i = 0; i < BaseStations; i++) Tasks[i].Write(p);
        p.Write(Journal != null);
        Journal?.Write(p);
        p.Write(Exchange);
        p.Write(ExchangeNext);
        p.Write(ExchangePlayer);
        for (int i = 0; i < BaseStations; i++) p.Write(TaskRetryAt[i]);
        p.Write(AssignmentsReset);
        GuidTo(p, Leader);
        GuidTo(p, LeaderWorker);
        p.Write(ReplanAfterAction);
        // Each deferred slot gets a presence flag first, so null entries round-trip.
        for (int i = 0; i < BaseStations; i++)
        {
            p.Write(DeferredTasks[i] != null);
            DeferredTasks[i]?.Write(p);
        }
        // Extras for base tasks follow all deferred tasks, matching the version 5 block in Read;
        // null deferred slots write nothing.
        for (int i = 0; i < BaseStations; i++) Tasks[i].WriteExtra(p);
        for (int i = 0; i < BaseStations; i++) DeferredTasks[i]?.WriteExtra(p);
        // Version 6 block: each of tasks 3 to 5 writes its task, retry time, deferred copy and
        // extras together, unlike the grouped layout above.
        for (int i = BaseStations; i < MaxStations; i++)
        {
            Tasks[i].Write(p);
            p.Write(TaskRetryAt[i]);
            p.Write(DeferredTasks[i] != null);
            DeferredTasks[i]?.Write(p);
            Tasks[i].WriteExtra(p);
            DeferredTasks[i]?.WriteExtra(p);
        }
        byte[] value = p.GetArray();
        // Blobs over 32 MiB (33554432 bytes) are refused; Read applies the same ceiling.
        if (value.Length > 33554432) throw new InvalidDataException("General journal too large");
        return value;
    }
    internal static GeneralState Read(byte[] bytes)
    {
        // Inputs shorter than 100 bytes are rejected before any parsing.
        if (bytes == null || bytes.Length < 100 || bytes.Length > 33554432) return null;
        try
        {
            ZPackage p = new(bytes);
            int version = p.ReadInt();
            // All versions share the leading fields; each block below is read only when the
            // version includes it, and otherwise the defaults stay.
            if (version is < 1 or > 6) return null;
            GeneralState value = new()
            {
                Identity = GuidFrom(p),
                Worker = GuidFrom(p),
                DropOperation = GuidFrom(p),
                Home = GeneralLink.Read(p),
                Focus = GeneralLink.Read(p),
                Step = (GeneralStep)p.ReadInt(),
                TaskIndex = p.ReadInt(),
                Cursor = p.ReadInt(),
                Enabled = p.ReadBool(),
                Alive = p.ReadBool(),
                HomeLost = p.ReadBool(),
                Revision = p.ReadLong(),
                SettingsRevision = p.ReadLong(),
                Until = p.ReadLong(),
                RetryAt = p.ReadLong(),
                LastPosition = p.ReadVector3(),
                Status = p.ReadString(),
                WorkerHint = p.ReadZDOID(),
                DropHint = p.ReadZDOID(),
                Held = FarmCargo.ReadBytes(p),
                Recovery = FarmCargo.ReadBytes(p),
                RecoveryAfter = FarmCargo.ReadBytes(p)
            };
            // These tasks read without their extras; versions below 5 leave every Extra list
            // empty.
            for (int i = 0; i < BaseStations; i++) value.Tasks[i] = GeneralTask.Read(p);
            if (p.ReadBool()) value.Journal = GeneralTransaction.Read(p);
            value.Exchange = FarmCargo.ReadBytes(p);
            value.ExchangeNext = FarmCargo.ReadBytes(p);
            value.ExchangePlayer = p.ReadLong();
            if (version >= 2) for (int i = 0; i < BaseStations; i++) value.TaskRetryAt[i] = p.ReadLong();
            if (version >= 2) value.AssignmentsReset = p.ReadBool();
            if (version >= 3)
            {
                value.Leader = GuidFrom(p);
                value.LeaderWorker = GuidFrom(p);
            }
            if (version >= 4)
            {
                value.ReplanAfterAction = p.ReadBool();
                for (int i = 0; i < BaseStations; i++) if (p.ReadBool()) value.DeferredTasks[i] = GeneralTask.Read(p);
            }
            if (version >= 5)
            {
                for (int i = 0; i < BaseStations; i++) value.Tasks[i].ReadExtra(p);
                for (int i = 0; i < BaseStations; i++) value.DeferredTasks[i]?.ReadExtra(p);
            }
            if (version >= 6)
            {
                for (int i = BaseStations; i < MaxStations; i++)
                {
                    value.Tasks[i] = GeneralTask.Read(p);
                    value.TaskRetryAt[i] = p.ReadLong();
                    if (p.ReadBool()) value.DeferredTasks[i] = GeneralTask.Read(p);
                    value.Tasks[i].ReadExtra(p);
                    value.DeferredTasks[i]?.ReadExtra(p);
                }
            }
            // The reader must sit exactly at the end, so trailing or missing bytes fail. Indices,
            // step, timestamps and status length are range-checked, a live worker needs a Worker
            // id, and Held and total task cargo are capped.
            if (p.GetPos() != p.Size()
                || value.Identity == Guid.Empty || value.Home == null || value.Home.Port != GeneralPort.Station
                || value.Revision < 0 || value.SettingsRevision < 0
                || value.Until < 0 || value.RetryAt < 0 || value.TaskRetryAt.Any(t => t < 0)
                || value.TaskIndex < 0 || value.TaskIndex >= MaxStations || value.Cursor < 0 || value.Cursor >= MaxStations
                || value.Step < GeneralStep.Idle || value.Step > GeneralStep.Configure || value.Status.Length > 256
                || !FarmCensus.Point(value.LastPosition).IsValid || value.Alive && value.Worker == Guid.Empty
                || Count(value.Held) > KeptSlots || value.UsedSlots > CargoSlots)
                return null;
            // Station ids of assigned tasks are gathered to make sure no station is assigned
            // twice.
            Guid[] working = value.Tasks.Where(t => t.Station != null).Select(t => t.Station.Id).ToArray();
            // Unless HomeLost is set, task 0 must point at Home. Every station, source and
            // destination link in live and deferred tasks must lie within Radius of Home, and
            // deferred tasks must carry no cargo.
            if (working.Distinct().Count() != working.Length
                || !value.HomeLost && value.Tasks[0].Station?.Id != value.Home.Id
                || value.Tasks.Concat(value.DeferredTasks.Where(t => t != null)).SelectMany(t => new[] { t.Station, t.Source }.Concat(t.Destinations)).Any(l => l != null && !value.Inside(l.Position))
                || value.DeferredTasks.Any(t => t != null && (!FarmCargo.Empty(t.Inputs) || !FarmCargo.Empty(t.Outputs))))
                return null;
            return value;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException) { return null; }
    }
    /// <summary>
    /// The Guid goes out as its 16-byte array form; GuidFrom reads it back through
    /// FarmHarvestState.ReadGuid.
    /// </summary>
    internal static void GuidTo(ZPackage p, Guid value) => p.Write(value.ToByteArray());
    internal static Guid GuidFrom(ZPackage p) => FarmHarvestState.ReadGuid(p);
}
