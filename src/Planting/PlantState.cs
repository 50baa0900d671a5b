/*
 * Holds the resumable state of one planting job and converts it to a versioned byte journal and
 * back. Serialize always writes version 13, in a fixed field order that TryRead mirrors. The site
 * list goes in a length-prefixed block that is cached until Sites changes count or SitesChanged is
 * called. TryRead accepts versions 2 to 13 and reads later fields only when the stored version has
 * them. It rejects any journal with out-of-range values or unread trailing bytes. PlantStorage
 * reads a post's chest links for the tree or crop role and checks nearby recovery records before
 * allowing a chest to be unlinked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Planting;

internal sealed class PlantState
{
    /// <summary>
    /// Stored as an int; TryRead rejects values outside None through LoadCrop, so a member added
    /// after LoadCrop also needs that range check widened.
    /// </summary>
    internal enum Job
    {
        None,
        Plant,
        Pick,
        Tree,
        ReturnReserve,
        LoadCrop
    }

    /// <summary>
    /// Stored as an int and range-checked against None through TreeActive on read; Settling and the
    /// prepared-stage check in TryRead depend on specific members.
    /// </summary>
    internal enum Step
    {
        None,
        ToSource,
        WithdrawPrepared,
        ToTarget,
        Casting,
        PlacePrepared,
        Rolling,
        Captured,
        Applied,
        TransferPrepared,
        TreeActive
    }

    /// <summary>
    /// Sites sharing the same Family and Entry pair share one kind id when serialized; on read
    /// Family is limited to 64 characters and Entry to 128.
    /// </summary>
    internal sealed class Site
    {
        internal Vector3 Position;
        internal string Family;
        internal string Entry;
    }
    internal Job Kind;
    internal Step Stage;
    /// <summary>
    /// TryRead requires Operation to be non-empty whenever Kind is not None, and Chest to be
    /// non-empty in the WithdrawPrepared and TransferPrepared stages.
    /// </summary>
    internal Guid Operation, TargetIdentity, Chest, AcceptedTreeCargo;
    internal string Entry = "", Family = "", PreferredFamily = "", SearchOrder = "", TeamDecision = "";
    internal ZDOID Target;
    internal int TargetPrefab, SearchCursor, FamilyCursor, SearchFamiliesLeft, StorageCursor;
    /// <summary>
    /// Until must lie between 0 and DateTime.MaxValue.Ticks, and SourceRevision must be
    /// non-negative, or the journal is rejected.
    /// </summary>
    internal long Until, SourceRevision, Player;
    internal Vector3 Position, PlantPosition;
    /// <summary>
    /// ReturnInputs may only be true together with PlantingTrip; journals older than version 3
    /// derive PlantingTrip from Kind being Plant.
    /// </summary>
    internal bool TreeBatch, DeliverSurplus, PlantingTrip, ReturnInputs, CropReplant;
    internal Vector3 SearchOrigin;
    internal bool TeamInitialized, TeamDone, CropSourceSearch;
    internal Guid TeamEpoch;
    internal int HarvestTurns, PlantTurns;
    internal bool AllocationApplied;
    internal Guid CarrotGeneration;
    /// <summary>
    /// All four counters must be non-negative on read, and a positive CarrotPlanted requires a
    /// non-empty CarrotGeneration.
    /// </summary>
    internal int CarrotPlanted, CarrotExportLoaded, TransferCarrotOutput, CarrotExportTotal;
    /// <summary>
    /// Accepted on read only in the range 0 to 16.
    /// </summary>
    internal int CropTask;
    /// <summary>
    /// Each count dictionary holds at most 128 entries with non-empty keys up to 128 characters and
    /// non-negative values; HarvestOdd values above 3 are also rejected.
    /// </summary>
    internal readonly Dictionary<string, int> Reserved = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> HarvestOdd = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> HarvestItems = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> PendingHarvest = new(StringComparer.Ordinal);
    internal readonly List<string> Batches = new();
    internal readonly List<Site> Sites = new();
    /// <summary>
    /// In the WithdrawPrepared and TransferPrepared stages, Before and After must both be non-empty
    /// for the journal to load.
    /// </summary>
    internal byte[] Before = Array.Empty<byte>(), After = Array.Empty<byte>(), CargoAfter = Array.Empty<byte>();
    internal byte[] Moved = Array.Empty<byte>(), TreeJob = Array.Empty<byte>();

    // Cached sites block; it is rebuilt once Sites changes size or
    // SitesChanged drops it.
    internal void SitesChanged() { siteBlock = null; siteBlockCount = -1; }
    internal bool SitesCached => siteBlock != null && siteBlockCount == Sites.Count;
    private byte[] siteBlock;
    private int siteBlockCount = -1;

    private byte[] SiteBlock()
    {
        if (SitesCached) return siteBlock;
        // Each site takes 12 bytes for its position and 2 for its kind id, plus headroom for the
        // kind table; 100 sites start a 1,656-byte package.
        ZPackage b = Farming.Packages.Sized(Sites.Count * 14 + 256);
        WriteSites(b);
        siteBlock = b.GetArray();
        siteBlockCount = Sites.Count;
        return siteBlock;
    }

    internal byte[] Serialize()
    {
        byte[] block = SiteBlock();
        // Strings are sized at two bytes per character and 1024 bytes cover the fixed-size fields,
        // so the package rarely has to grow.
        ZPackage p = Farming.Packages.Sized(block.Length + Before.Length + After.Length+CargoAfter.Length+Moved.Length+TreeJob.Length+TeamDecision.Length*2+SearchOrder.Length*2 + 1024);
        // The leading version number and the order of every write below must match TryRead
        // exactly; moving a write shifts every later field.
        p.Write(13); p.Write((int)Kind); p.Write((int)Stage);
        p.Write(Operation.ToByteArray()); p.Write(TargetIdentity.ToByteArray()); p.Write(Chest.ToByteArray()); p.Write(AcceptedTreeCargo.ToByteArray()); p.Write(Target);
        p.Write(TargetPrefab); p.Write(SearchCursor); p.Write(FamilyCursor);
        p.Write(Until); p.Write(SourceRevision); p.Write(Player);
        p.Write(Entry); p.Write(Family); p.Write(Position); p.Write(PlantPosition); p.Write(TreeBatch);
        p.Write(DeliverSurplus); p.Write(Batches.Count);
        foreach (string b in Batches) p.Write(b);
        // Written as a length-prefixed byte array so TryRead can parse it as a separate package
        // and keep the exact bytes as its cache.
        p.Write(block);
        p.Write(Before); p.Write(After);p.Write(CargoAfter);p.Write(Moved); p.Write(TreeJob);
        p.Write(PlantingTrip);p.Write(ReturnInputs);p.Write(SearchFamiliesLeft);
        p.Write(PreferredFamily);p.Write(SearchOrder);p.Write(StorageCursor);
        p.Write(CropReplant);p.Write(SearchOrigin);
        p.Write(TeamInitialized);p.Write(TeamDone);p.Write(TeamEpoch.ToByteArray());
        p.Write(HarvestTurns);p.Write(PlantTurns);
        WriteCounts(p,Reserved);WriteCounts(p,HarvestOdd);WriteCounts(p,HarvestItems);
        p.Write(CropSourceSearch); p.Write(TeamDecision);
        p.Write(AllocationApplied);WriteCounts(p,PendingHarvest);
        p.Write(CarrotGeneration.ToByteArray());p.Write(CarrotPlanted);p.Write(CarrotExportLoaded);p.Write(TransferCarrotOutput);
        p.Write(CarrotExportTotal);
        p.Write(CropTask);
        byte[] data = p.GetArray();
        // The same 16 MiB limit is enforced by TryRead, so a journal that passes here is not
        // rejected on size when read back.
        if (data.Length > 16 * 1024 * 1024) throw new InvalidDataException("Planting journal too large; preserve the last saved state");
        return data;
    }

    // Kind dictionary, then each site as position plus dictionary id.
    internal const int MaxSiteKinds = 65536;

    private void WriteSites(ZPackage p)
    {
        // Kinds are numbered in first-seen order, and ids maps each pair to its index in that
        // order.
        List<(string Family, string Entry)> kinds = new();
        Dictionary<(string, string), int> ids = new();
        foreach (Site s in Sites)
        {
            var key = (s.Family, s.Entry);
            if (!ids.ContainsKey(key)) { ids[key] = kinds.Count; kinds.Add(key); }
        }
        // Ids are written as ushort, so 65,536 kinds (ids 0 to 65,535) is the most that can be
        // encoded.
        if (kinds.Count > MaxSiteKinds) throw new InvalidDataException("Too many kinds of planting site");
        p.Write(kinds.Count);
        foreach (var k in kinds) { p.Write(k.Family); p.Write(k.Entry); }
        p.Write(Sites.Count);
        foreach (Site s in Sites)
        {
            p.Write(s.Position); p.Write((ushort)ids[(s.Family, s.Entry)]);
        }
    }

    /// <summary>
    /// Before version 12 each site carries its own strings. From version 12 on, a kind table
    /// precedes position-and-id pairs. Counts are bounded by the byte length divided by a minimum
    /// per-entry size, so a corrupt count fails before the loop instead of allocating.
    /// </summary>
    private static bool ReadSites(ZPackage p, int version, int length, PlantState s)
    {
        if (version < 12)
        {
            int n = p.ReadInt();
            if (n < 0 || n > length / 20) return false;
            for (int i = 0; i < n; i++)
            {
                var site = new Site { Position = p.ReadVector3(), Family = p.ReadString(), Entry = p.ReadString() };
                if (!FarmCensus.Point(site.Position).IsValid || site.Family.Length > 64 || site.Entry.Length > 128) return false;
                s.Sites.Add(site);
            }
            return true;
        }
        int kinds = p.ReadInt();
        // Each kind holds two strings, each at least one length byte, hence length / 2.
        if (kinds < 0 || kinds > MaxSiteKinds || kinds > length / 2) return false;
        var table = new (string, string)[kinds];
        for (int i = 0; i < kinds; i++)
        {
            string f = p.ReadString(), e = p.ReadString();
            if (f.Length > 64 || e.Length > 128) return false;
            table[i] = (f, e);
        }
        int n2 = p.ReadInt();
        // A site is exactly a 12-byte position plus a 2-byte id, hence length / 14.
        if (n2 < 0 || n2 > length / 14) return false;
        for (int i = 0; i < n2; i++)
        {
            Vector3 pos = p.ReadVector3();
            int kind = p.ReadUShort();
            if (!FarmCensus.Point(pos).IsValid || kind >= kinds) return false;
            s.Sites.Add(new Site { Position = pos, Family = table[kind].Item1, Entry = table[kind].Item2 });
        }
        return true;
    }

    /// <summary>
    /// Null input fails. An empty array yields a fresh default state. Any other input produces a
    /// state only after every check passes; otherwise state stays null.
    /// </summary>
    internal static bool TryRead(byte[] data, out PlantState state)
    {
        state = null;
        if (data == null) return false;
        const int MaxJournalBytes = 16 * 1024 * 1024;
        if (data.Length == 0) { state = new PlantState(); return true; }
        // Anything shorter than 150 bytes cannot hold the fixed fields of even the oldest layout.
        if (data.Length < 150 || data.Length > MaxJournalBytes) return false;
        try
        {
            ZPackage p = Farming.Packages.Over(data);
            int version = p.ReadInt();
            if (version < 2 || version > 13) return false;
            var s = new PlantState
            {
                Kind = (Job)p.ReadInt(), Stage = (Step)p.ReadInt(),
                Operation = FarmHarvestState.ReadGuid(p), TargetIdentity = FarmHarvestState.ReadGuid(p), Chest = FarmHarvestState.ReadGuid(p), AcceptedTreeCargo = FarmHarvestState.ReadGuid(p), Target = p.ReadZDOID(),
                TargetPrefab = p.ReadInt(), SearchCursor = p.ReadInt(), FamilyCursor = p.ReadInt(),
                Until = p.ReadLong(), SourceRevision = p.ReadLong(), Player = p.ReadLong(), Entry = p.ReadString(), Family = p.ReadString(),
                Position = p.ReadVector3(), PlantPosition = p.ReadVector3(), TreeBatch = p.ReadBool(), DeliverSurplus = p.ReadBool()
            };
            // The enums are checked after the cast, because the cast accepts any int.
            if (s.Kind < Job.None || s.Kind > Job.LoadCrop || s.Stage < Step.None || s.Stage > Step.TreeActive
                || s.Entry.Length > 128 || s.Family.Length > 64 || s.SearchCursor < 0 || s.FamilyCursor < 0 || s.Until < 0 || s.Until > DateTime.MaxValue.Ticks
                || s.SourceRevision < 0 || !FarmCensus.Point(s.Position).IsValid || !FarmCensus.Point(s.PlantPosition).IsValid
                || (s.Kind != Job.None && s.Operation == Guid.Empty)) return false;
            int count = p.ReadInt();
            if (count < 0 || count > 128) return false;
            for (int i = 0; i < count; i++)
            {
                string b = p.ReadString();
                // Duplicate batch names are rejected as well as over-long ones.
                if (b.Length > 64 || s.Batches.Contains(b)) return false;
                s.Batches.Add(b);
            }
            if (version >= 13)
            {
                // Version 13: the sites block is its own length-prefixed
                // field and seeds the cache.
                byte[] block = FarmCargo.ReadBytes(p);
                // The block is parsed with the version 12 site layout, bounded by its own length
                // rather than the whole journal.
                if (!ReadSites(Farming.Packages.Over(block), 12, block.Length, s)) return false;
                s.siteBlock = block;
                s.siteBlockCount = s.Sites.Count;
            }
            else if (!ReadSites(p, version, data.Length, s)) return false;
            s.Before = FarmCargo.ReadBytes(p);
            s.After = FarmCargo.ReadBytes(p);
            s.CargoAfter=FarmCargo.ReadBytes(p);
            s.Moved=FarmCargo.ReadBytes(p);
            s.TreeJob=FarmCargo.ReadBytes(p);
            // Fields added in later versions keep their defaults when the journal predates them.
            if(version>=3){s.PlantingTrip=p.ReadBool();s.ReturnInputs=p.ReadBool();s.SearchFamiliesLeft=p.ReadInt();}
            else s.PlantingTrip=s.Kind==Job.Plant;
            if(version>=4){s.PreferredFamily=p.ReadString();s.SearchOrder=p.ReadString();}
            if(version>=5)s.StorageCursor=p.ReadInt();
            if(version>=6){s.CropReplant=p.ReadBool();s.SearchOrigin=p.ReadVector3();}
            if(version>=7)
            {
                s.TeamInitialized=p.ReadBool();s.TeamDone=p.ReadBool();s.TeamEpoch=FarmHarvestState.ReadGuid(p);
                s.HarvestTurns=p.ReadInt();s.PlantTurns=p.ReadInt();
                if(s.HarvestTurns<0||s.PlantTurns<0||!ReadCounts(p,s.Reserved)||!ReadCounts(p,s.HarvestOdd)||!ReadCounts(p,s.HarvestItems))return false;
                foreach(int rolls in s.HarvestOdd.Values)if(rolls>3)return false;
                s.CropSourceSearch=p.ReadBool();s.TeamDecision=p.ReadString();
                if(s.TeamDecision.Length>16*1024)return false;
            }
            if(version>=8){s.AllocationApplied=p.ReadBool();if(!ReadCounts(p,s.PendingHarvest))return false;}
            if(version>=9){s.CarrotGeneration=FarmHarvestState.ReadGuid(p);s.CarrotPlanted=p.ReadInt();s.CarrotExportLoaded=p.ReadInt();s.TransferCarrotOutput=p.ReadInt();
                if(s.CarrotPlanted<0||s.CarrotExportLoaded<0||s.TransferCarrotOutput<0||(s.CarrotPlanted>0&&s.CarrotGeneration==Guid.Empty))return false;}
            if(version>=10){s.CarrotExportTotal=p.ReadInt();if(s.CarrotExportTotal<0)return false;}
            if(version>=11)
            {
                s.CropTask=p.ReadInt();
                if(s.CropTask<0||s.CropTask>16)return false;
            }
            // Pre-version-6 journals leave SearchOrigin at the zero vector, which must still pass
            // the point check. A read position short of Size means trailing bytes, which fails the
            // journal.
            if (!FarmCensus.Point(s.SearchOrigin).IsValid || s.StorageCursor < 0 || s.PreferredFamily.Length > 64||s.SearchOrder.Length>8192
                || s.ReturnInputs && !s.PlantingTrip || s.SearchFamiliesLeft < 0 || s.SearchFamiliesLeft > 128
                || p.GetPos() != p.Size()) return false;
            // A prepared withdrawal or transfer must carry its chest and
            // both cargo images.
            if ((s.Stage == Step.WithdrawPrepared || s.Stage == Step.TransferPrepared) && (s.Chest == Guid.Empty || s.Before.Length == 0|| s.After.Length == 0)) return false;
            state = s;
            return true;
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is OverflowException) { return false; }
    }

    /// <summary>
    /// Resets only the active job's identity, stage, cargo images and carrot transfer output.
    /// Sites, Batches, the team and count fields, TreeJob, AcceptedTreeCargo and PlantPosition
    /// carry over to the next job. AdvanceStorage runs first, so the next search starts at a new
    /// storage position.
    /// </summary>
    internal void ClearJob()
    {
        AdvanceStorage();CropSourceSearch=false;
        Kind = Job.None; Stage = Step.None;
        Operation = TargetIdentity = Chest = Guid.Empty;
        Target = ZDOID.None; TargetPrefab = 0; Until = 0;
        Entry = Family = ""; Before = After = CargoAfter=Moved = Array.Empty<byte>();TransferCarrotOutput=0;
    }
    /// <summary>
    /// The entry count comes first and ReadCounts enforces the limits listed on the dictionaries.
    /// </summary>
    internal static void WriteCounts(ZPackage p, Dictionary<string,int> counts)
    {
        p.Write(counts.Count);foreach(var kv in counts){p.Write(kv.Key);p.Write(kv.Value);}
    }
    internal static bool ReadCounts(ZPackage p, Dictionary<string,int> counts)
    {
        int n=p.ReadInt();if(n<0||n>128)return false;
        for(int i=0;i<n;i++)
        {
            string k=p.ReadString();int v=p.ReadInt();
            if(k.Length==0||k.Length>128||v<0||counts.ContainsKey(k))return false;
            counts.Add(k,v);
        }
        return true;
    }
    /// <summary>
    /// Wraps from int.MaxValue to 0 instead of overflowing to a negative cursor, which TryRead
    /// would reject.
    /// </summary>
    internal void AdvanceStorage(){StorageCursor=StorageCursor==int.MaxValue?0:StorageCursor+1;SearchFamiliesLeft=0;}

    /// <summary>
    /// True from a prepared withdrawal or placement through to Applied and TransferPrepared; false
    /// for None, ToSource, ToTarget, Casting and TreeActive.
    /// </summary>
    internal bool Settling => Stage is Step.WithdrawPrepared or Step.PlacePrepared or Step.Rolling or Step.Captured or Step.Applied or Step.TransferPrepared;
}

// Reads a post's chest links and decides whether a chest may be unlinked.
internal static class PlantStorage
{
    /// <summary>
    /// When unset, HasPending reports every chest as pending, so any recovery record for the same
    /// farm and role blocks unlinking.
    /// </summary>
    internal static Func<FarmHarvestState, Guid, bool> BlocksUnlink;
    internal static string Key(bool tree) => tree ? "fenvelor.storage.tree.shared.v1" : "fenvelor.storage.crop.shared.v1";
    internal static string CropKey(bool source) => source ? "fenvelor.storage.crop.starter.v1" : "fenvelor.storage.crop.output.v1";
    /// <summary>
    /// The tree role always uses the shared tree record. For crops the exact role key wins when
    /// present. The source role never falls back, so a missing starter record goes to TryReadRole
    /// as null. Only the output role falls back to Read.
    /// </summary>
    internal static bool ReadRole(ZDO post, bool source, bool tree, out FarmStorageState links)
    { links=null; if(tree)return Read(post,true,out links); if(post==null)return false; byte[] exact=post.GetByteArray(CropKey(source),null); if(exact!=null||source)return FarmStorageState.TryReadRole(exact,source,out links); return Read(post,false,out links); }
    /// <summary>
    /// Prefers the shared record. Otherwise it merges the two twin-role records, failing if either
    /// cannot be read.
    /// </summary>
    internal static bool Read(ZDO post, bool tree, out FarmStorageState links)
    {
        links = null;
        if (post == null) return false;
        byte[] b = post.GetByteArray(Key(tree), null);
        if (b != null) return FarmStorageState.TryRead(b, out links);
        if (!FarmStorageState.TryReadRole(post.GetByteArray(FarmStorageState.TwinKey(true, tree), null), true, out FarmStorageState source)
            || !FarmStorageState.TryReadRole(post.GetByteArray(FarmStorageState.TwinKey(false, tree), null), false, out FarmStorageState dest)) return false;
        links = Combine(source, dest); return true;
    }
    /// <summary>
    /// Metadata comes from the higher revision, and ties go to output; for example, both at
    /// revision 5 take output's values. Chests are deduplicated by id with source entries winning.
    /// LastRemove is recomputed as true when LastChest is absent from the merged list.
    /// </summary>
    internal static FarmStorageState Combine(FarmStorageState source, FarmStorageState output)
    {
        var latest = source.Revision > output.Revision ? source : output;
        var result = new FarmStorageState { Revision = latest.Revision, LastRequest = latest.LastRequest, LastChest = latest.LastChest, LastPlayer = latest.LastPlayer, LastRemove = latest.LastRemove };
        result.Chests.AddRange(source.Chests.Concat(output.Chests).GroupBy(c => c.Chest).Select(g => g.First()));
        if (result.Revision > 0) result.LastRemove = result.Get(result.LastChest) == null;
        return result;
    }
    // The source role answers when it knows the chest, or when the
    // destinations do not know it and the source holds no chests.
    internal static bool SelectSource(FarmStorageState source, FarmStorageState destinations, Guid chest)
        => source.Get(chest) != null || destinations.Get(chest) == null && source.Chests.Count == 0;

    internal static bool HasPending(FarmHarvestState state, Guid chest)
        => BlocksUnlink == null || BlocksUnlink(state, chest);
    /// <summary>
    /// Requires the local peer to own the post, a readable farm identity and a ready census around
    /// it. Any unreadable recovery record blocks the unlink. So does a record for this farm and
    /// role that another peer owns, that the storage network flags, or that is pending. A summoned
    /// spirit additionally needs a matching job whose Worker equals its request.
    /// </summary>
    internal static bool CanUnlink(ZDO post, Guid chest, bool tree = false)
    {
        if (post == null || post.GetOwner() != ZNet.GetUID()
            || !FarmStorage.Identity(post, "fenvelor.identity.v1", out Guid farm)
            || FarmCensus.Collect(post.GetPosition(), 2, out List<ZDO> zdos) != FarmCensus.State.Ready) return false;
        FarmSpiritState spirit = PlantTwins.ReadState(post, tree);
        if (spirit == null) return false;
        (ZDO Record, FarmHarvestState State)[] jobs=zdos.Where(z=>z!=null&&z.IsValid()&&z.GetPrefab()=="Fenvelor_RecoveryRecord".GetStableHashCode()&&PlantWorld.HasRecoveryEvidence(z)).Select(z=>(z,FarmRecoveryRecord.Read(z))).ToArray();
        if (jobs.Any(j => j.State == null || j.State.Farm == farm && PlantTwins.IsTree(j.State) == tree && (j.Record.GetOwner()!=ZNet.GetUID() || FarmStorageNetwork.BlocksAutomaticUnlink(j.State, farm.ToString("N"), chest) || HasPending(j.State, chest))))return false;
        return spirit.Status!=FarmSpiritState.Stage.Summoned || jobs.Any(j=>j.State.Farm==farm&&PlantTwins.IsTree(j.State)==tree&&j.State.Worker==spirit.Request);
    }
}
