/*
 * Holds one planting worker's current job (its kind, stage, target, chest, cargo snapshots, team
 * turns, harvest counts and carrot counters) and turns it into a versioned binary blob and back.
 * Serialize writes every field under format 11 in one fixed order. TryRead accepts formats 2
 * through 11, reads each later field only when the stored version has it, and leaves the field at
 * its default otherwise. It rejects any blob that fails a bound check or leaves unread bytes.
 * ClearJob resets only the per-job fields and moves on to the next storage slot through
 * AdvanceStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal sealed class PlantState
    {
        /// <summary>
        /// The value is stored as an int, so reordering changes what saved journals mean. TryRead
        /// range-checks against None..LoadCrop, so a new value has to go last and the check must be
        /// widened.
        /// </summary>
        internal enum Job { None, Plant, Pick, Tree, ReturnReserve, LoadCrop }
        /// <summary>
        /// Stored as an int and range-checked in TryRead against None..TreeActive, so the same
        /// ordering and range rules as Job apply here.
        /// </summary>
        internal enum Step { None, ToSource, WithdrawPrepared, ToTarget, Casting, PlacePrepared, Rolling,
            Captured, Applied, TransferPrepared, TreeActive }
        internal Job Kind; internal Step Stage;
        internal Guid Operation; internal Guid TargetIdentity; internal Guid Chest;
        internal Guid AcceptedTreeCargo;
        internal ZDOID Target; internal int TargetPrefab; internal int SearchCursor; internal int FamilyCursor;
        internal int SearchFamiliesLeft;
        internal int StorageCursor;
        internal long Until; internal long SourceRevision; internal long Player;
        internal string Entry = ""; internal string Family = "";
        /// <summary>
        /// These four count maps use ordinal keys. ReadCounts limits each one to 128 entries, with
        /// non-empty keys of at most 128 characters, no duplicates and no negative counts.
        /// </summary>
        internal readonly Dictionary<string, int> Reserved = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> HarvestOdd = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> HarvestItems = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> PendingHarvest = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly List<string> Batches = new List<string>();
        internal readonly List<Site> Sites = new List<Site>();
        internal sealed class Site { internal Vector3 Position; internal string Family, Entry; }
        internal Vector3 Position; internal Vector3 PlantPosition; internal bool TreeBatch; internal bool DeliverSurplus;
        internal bool PlantingTrip; internal bool ReturnInputs; internal string PreferredFamily = "";
        internal string SearchOrder = "";
        internal Vector3 SearchOrigin; internal bool TeamInitialized;
        internal bool TeamDone; internal Guid TeamEpoch; internal int HarvestTurns; internal int PlantTurns;
        internal bool CropReplant;
        internal bool CropSourceSearch;
        internal string TeamDecision = ""; internal bool AllocationApplied;
        /// <summary>
        /// In the WithdrawPrepared and TransferPrepared stages, TryRead requires a non-empty Before
        /// and After and a non-empty Chest.
        /// </summary>
        internal byte[] Before = Array.Empty<byte>();
        internal byte[] After = Array.Empty<byte>();
        internal byte[] CargoAfter = Array.Empty<byte>(); internal byte[] Moved = Array.Empty<byte>();
        internal byte[] TreeJob = Array.Empty<byte>();
        internal Guid CarrotGeneration; internal int CarrotPlanted; internal int CarrotExportLoaded;
        internal int TransferCarrotOutput; internal int CarrotExportTotal;
        internal int CropTask;
        /// <summary>
        /// True for the six stages from WithdrawPrepared through TransferPrepared except ToTarget
        /// and Casting. False for None, ToSource, ToTarget, Casting and TreeActive.
        /// </summary>
        internal bool Settling => Stage == Step.WithdrawPrepared || Stage == Step.PlacePrepared ||
                                  Stage == Step.Rolling || Stage == Step.Captured || Stage == Step.Applied ||
                                  Stage == Step.TransferPrepared;
        internal byte[] Serialize()
        {
            ZPackage p = new ZPackage();
            // Format version. TryRead must read in exactly this order and checks that the whole
            // blob is consumed. A new field therefore goes at the end, together with a new version
            // number and a matching version branch in TryRead.
            p.Write(11);
            // Guids are written as byte arrays. TryRead reads them back through
            // FarmHarvestState.ReadGuid in the same slots.
            p.Write((int)Kind); p.Write((int)Stage); p.Write(Operation.ToByteArray());
            p.Write(TargetIdentity.ToByteArray()); p.Write(Chest.ToByteArray());
            p.Write(AcceptedTreeCargo.ToByteArray());
            p.Write(Target); p.Write(TargetPrefab); p.Write(SearchCursor); p.Write(FamilyCursor);
            p.Write(Until); p.Write(SourceRevision); p.Write(Player); p.Write(Entry); p.Write(Family);
            p.Write(Position); p.Write(PlantPosition); p.Write(TreeBatch); p.Write(DeliverSurplus);
            p.Write(Batches.Count); foreach (string q in Batches) p.Write(q);
            p.Write(Sites.Count);
            foreach (Site s in Sites) { p.Write(s.Position); p.Write(s.Family); p.Write(s.Entry); }
            // These five arrays are read back in this order with FarmCargo.ReadBytes.
            p.Write(Before); p.Write(After); p.Write(CargoAfter); p.Write(Moved); p.Write(TreeJob);
            p.Write(PlantingTrip); p.Write(ReturnInputs); p.Write(SearchFamiliesLeft); p.Write(PreferredFamily);
            p.Write(SearchOrder); p.Write(StorageCursor); p.Write(CropReplant); p.Write(SearchOrigin);
            p.Write(TeamInitialized); p.Write(TeamDone); p.Write(TeamEpoch.ToByteArray()); p.Write(HarvestTurns);
            p.Write(PlantTurns); WriteCounts(p, Reserved); WriteCounts(p, HarvestOdd); WriteCounts(p, HarvestItems);
            p.Write(CropSourceSearch); p.Write(TeamDecision); p.Write(AllocationApplied);
            WriteCounts(p, PendingHarvest);
            p.Write(CarrotGeneration.ToByteArray()); p.Write(CarrotPlanted); p.Write(CarrotExportLoaded);
            p.Write(TransferCarrotOutput); p.Write(CarrotExportTotal);
            p.Write(CropTask);
            byte[] bytes = p.GetArray();
            // The limit is 16 * 1024 * 1024 = 16,777,216 bytes, which is also TryRead's upper
            // bound. Throwing means no oversized blob is ever returned for storage.
            if (bytes.Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Planting journal too large; preserve the last saved state");
            return bytes;
        }
        /// <summary>
        /// A null blob fails. An empty blob yields a fresh default state and succeeds. Every other
        /// blob must parse completely and pass every check, or state stays null.
        /// </summary>
        internal static bool TryRead(byte[] data, out PlantState state)
        {
            state = null;
            if (data == null) return false;
            if (data.Length == 0)
            {
                state = new PlantState();
                return true;
            }
            // Blobs of 1 to 149 bytes are rejected as too short to hold the fixed header.
            if (data.Length < 150 || data.Length > 16 * 1024 * 1024) return false;
            try
            {
                ZPackage p = new ZPackage(data);
                int v = p.ReadInt(); if (v < 2 || v > 11) return false;
                PlantState result = new PlantState { Kind = (Job)p.ReadInt(), Stage = (Step)p.ReadInt(),
                    Operation = FarmHarvestState.ReadGuid(p), TargetIdentity = FarmHarvestState.ReadGuid(p),
                    Chest = FarmHarvestState.ReadGuid(p), AcceptedTreeCargo = FarmHarvestState.ReadGuid(p),
                    Target = p.ReadZDOID(), TargetPrefab = p.ReadInt(), SearchCursor = p.ReadInt(),
                    FamilyCursor = p.ReadInt(), Until = p.ReadLong(), SourceRevision = p.ReadLong(),
                    Player = p.ReadLong(), Entry = p.ReadString(), Family = p.ReadString(),
                    Position = p.ReadVector3(), PlantPosition = p.ReadVector3(), TreeBatch = p.ReadBool(),
                    DeliverSurplus = p.ReadBool() };
                // This checks the fixed header: both enums in range, Entry up to 128 and Family up
                // to 64 characters, non-negative cursors, Until within DateTime tick range, and
                // positions accepted by FarmCensus.Point. Any job other than None must also carry
                // a non-empty Operation.
                if (result.Kind < Job.None || result.Kind > Job.LoadCrop || result.Stage < Step.None || result.Stage > Step.TreeActive
                    || result.Entry.Length > 128 || result.Family.Length > 64
                    || result.SearchCursor < 0 || result.FamilyCursor < 0 || result.Until < 0
                    || result.Until > DateTime.MaxValue.Ticks || result.SourceRevision < 0
                    || !FarmCensus.Point(result.Position).IsValid || !FarmCensus.Point(result.PlantPosition).IsValid
                    || result.Kind != Job.None && result.Operation == Guid.Empty) return false;
                // At most 128 batch names, each up to 64 characters, with duplicates rejected.
                int n = p.ReadInt(); if (n < 0 || n > 128) return false;
                for (int i = 0; i < n; i++)
                {
                    string b = p.ReadString();
                    if (b.Length > 64 || result.Batches.Contains(b)) return false;
                    result.Batches.Add(b);
                }
                // The site count is bounded by the blob size. For example, a 1,000-byte blob
                // allows at most 50 sites, so a corrupt count cannot force a huge loop.
                n = p.ReadInt(); if (n < 0 || n > data.Length / 20) return false;
                for (int i = 0; i < n; i++)
                {
                    Site s = new Site { Position = p.ReadVector3(), Family = p.ReadString(), Entry = p.ReadString() };
                    if (!FarmCensus.Point(s.Position).IsValid || s.Family.Length > 64 || s.Entry.Length > 128)
                        return false;
                    result.Sites.Add(s);
                }
                result.Before = FarmCargo.ReadBytes(p); result.After = FarmCargo.ReadBytes(p);
                result.CargoAfter = FarmCargo.ReadBytes(p); result.Moved = FarmCargo.ReadBytes(p);
                result.TreeJob = FarmCargo.ReadBytes(p);
                // Format 2 blobs lack these fields. PlantingTrip is then inferred from a Plant
                // job, ReturnInputs stays false and SearchFamiliesLeft stays 0.
                if (v >= 3)
                {
                    result.PlantingTrip = p.ReadBool(); result.ReturnInputs = p.ReadBool();
                    result.SearchFamiliesLeft = p.ReadInt();
                }
                else result.PlantingTrip = result.Kind == Job.Plant;
                if (v >= 4)
                {
                    result.PreferredFamily = p.ReadString(); result.SearchOrder = p.ReadString();
                }
                if (v >= 5) result.StorageCursor = p.ReadInt();
                if (v >= 6)
                {
                    result.CropReplant = p.ReadBool(); result.SearchOrigin = p.ReadVector3();
                }
                if (v >= 7)
                {
                    result.TeamInitialized = p.ReadBool(); result.TeamDone = p.ReadBool();
                    result.TeamEpoch = FarmHarvestState.ReadGuid(p);
                    result.HarvestTurns = p.ReadInt(); result.PlantTurns = p.ReadInt();
                    if (result.HarvestTurns < 0 || result.PlantTurns < 0
                        || !ReadCounts(p, result.Reserved) || !ReadCounts(p, result.HarvestOdd)
                        || !ReadCounts(p, result.HarvestItems)) return false;
                    // Any HarvestOdd count above 3 makes the blob invalid.
                    foreach (int harvestCount in result.HarvestOdd.Values)
                        if (harvestCount > 3) return false;
                    result.CropSourceSearch = p.ReadBool();
                    result.TeamDecision = p.ReadString();
                    if (result.TeamDecision.Length > 16 * 1024) return false;
                }
                if (v >= 8)
                {
                    result.AllocationApplied = p.ReadBool();
                    if (!ReadCounts(p, result.PendingHarvest)) return false;
                }
                if (v >= 9)
                {
                    result.CarrotGeneration = FarmHarvestState.ReadGuid(p);
                    result.CarrotPlanted = p.ReadInt(); result.CarrotExportLoaded = p.ReadInt();
                    result.TransferCarrotOutput = p.ReadInt();
                    if (result.CarrotPlanted < 0 || result.CarrotExportLoaded < 0 || result.TransferCarrotOutput < 0
                        || result.CarrotPlanted > 0 && result.CarrotGeneration == Guid.Empty) return false;
                }
                if (v >= 10)
                {
                    result.CarrotExportTotal = p.ReadInt();
                    if (result.CarrotExportTotal < 0) return false;
                }
                if (v >= 11)
                {
                    result.CropTask = p.ReadInt();
                    if (result.CropTask < 0 || result.CropTask > 16) return false;
                }
                // The checks from here on run after every version branch, so they apply equally to
                // values that were read and to defaults left by older formats.
                if (!FarmCensus.Point(result.SearchOrigin).IsValid) return false;
                if (result.StorageCursor < 0) return false;
                if (result.PreferredFamily.Length > 64 || result.SearchOrder.Length > 8192) return false;
                // ReturnInputs is only allowed on a planting trip, and SearchFamiliesLeft must be
                // between 0 and 128.
                if (result.ReturnInputs && !result.PlantingTrip || result.SearchFamiliesLeft < 0
                    || result.SearchFamiliesLeft > 128) return false;
                // Trailing bytes cause rejection. For example, a version-11 body labelled as
                // version 10 leaves the final CropTask int unread and fails here.
                if (p.GetPos() != p.Size()) return false;
                if (result.Stage == Step.WithdrawPrepared || result.Stage == Step.TransferPrepared)
                    if (result.Chest == Guid.Empty || result.Before.Length == 0 || result.After.Length == 0)
                        return false;
                state = result;
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException
                || e is ArgumentException || e is OverflowException) { return false; }
        }
        /// <summary>
        /// This moves the storage cursor forward, then clears the job identity, target, timing,
        /// entry, family, snapshots and TransferCarrotOutput. It leaves untouched Batches, Sites,
        /// team fields, count maps, TreeJob, AcceptedTreeCargo, Player, the positions and the other
        /// carrot counters.
        /// </summary>
        internal void ClearJob()
        {
            AdvanceStorage();
            CropSourceSearch = false;
            Kind = Job.None; Stage = Step.None; Operation = TargetIdentity = Chest = Guid.Empty;
            Target = ZDOID.None; TargetPrefab = 0; Until = 0;
            Entry = Family = "";
            Before = After = CargoAfter = Moved = Array.Empty<byte>(); TransferCarrotOutput = 0;
        }
        /// <summary>
        /// The layout is an entry count followed by key/value pairs in dictionary enumeration
        /// order, which is the layout ReadCounts expects.
        /// </summary>
        internal static void WriteCounts(ZPackage p, Dictionary<string,int> counts)
        {
            p.Write(counts.Count);
            foreach (KeyValuePair<string,int> pair in counts) { p.Write(pair.Key); p.Write(pair.Value); }
        }
        /// <summary>
        /// Entries are added to the dictionary passed in. On failure, the entries read before the
        /// bad one stay in that dictionary, and the caller sees false.
        /// </summary>
        internal static bool ReadCounts(ZPackage p, Dictionary<string,int> counts)
        {
            int n = p.ReadInt(); if (n < 0 || n > 128) return false;
            for (int i = 0; i < n; i++)
            {
                string key = p.ReadString(); int count = p.ReadInt();
                if (key.Length == 0 || key.Length > 128 || count < 0 ||
                    counts.ContainsKey(key)) return false;
                counts.Add(key, count);
            }
            return true;
        }
        internal void AdvanceStorage()
        {
            // Wraps to 0 instead of overflowing to int.MinValue, which TryRead would reject as a
            // negative StorageCursor. Resetting SearchFamiliesLeft starts the next slot with no
            // family search left.
            StorageCursor = StorageCursor == int.MaxValue ? 0 : StorageCursor + 1;
            SearchFamiliesLeft = 0;
        }
    }
}
