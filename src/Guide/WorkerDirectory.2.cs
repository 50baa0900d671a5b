/*
 * Keeps a list of worker posts, spirits and serpents with their status, and on multiplayer clients
 * fetches that list from the server over one custom RPC. Ask() is the entry point: on the server
 * it builds rows from ZDOs and stores the nearest ones directly; on a client it sends a
 * version-only request, and Update resends it every two seconds until a valid reply arrives or ten
 * seconds pass. The server builds rows through All(), which caches the list for five seconds and
 * rescans ZDO ids every ten, then replies with the nearest rows plus totals. Every entry point
 * first calls ResetWorld, so all cached state, registrations and results are dropped whenever
 * ZNet.instance changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Guide;
// One client asks one host; the host reads authoritative ZDOs.
internal sealed class WorkerDirectory : MonoBehaviour
{
    const string RpcName = "Fenvelor.Workers.Directory.v1";
    /// <summary>
    /// Written first in both request and reply; a mismatch makes Answer ignore the request and
    /// ReadReply return null, so both sides must agree.
    /// </summary>
    internal const int Version = 2;
    /// <summary>
    /// MaxRows caps rows per reply via Nearest, the three text limits are applied by Clip and
    /// rechecked by ReadReply, and MaxReply bounds the reply size in bytes.
    /// </summary>
    internal const int MaxRows = 96, MaxStatus = 48, MaxDo = 80, MaxName = 20, MaxReply = 24 * 1024;
    internal const int MaxSpirits = 64;
    internal const int MaxTotal = 100000;
    /// <summary>
    /// Serves two purposes: how often All rescans ZDO ids, and how long a client waits before
    /// setting Unanswered.
    /// </summary>
    const float DiscoverySeconds = 10f;
    const float RowSeconds = 5f;
    /// <summary>
    /// Compared with ZDO.GetPrefab() in Describe to pick the branch that reads each kind of post.
    /// </summary>
    static readonly int FarmHash = "Fenvelor_FarmPost".GetStableHashCode();
    static readonly int CropHash = "Fenvelor_PlantingPost".GetStableHashCode();
    static readonly int TreeHash = "Fenvelor_TreePost".GetStableHashCode();
    static readonly int MiningHash = "Fenvelor_MiningPost".GetStableHashCode();
    static readonly int HaulerHash = "Fenvelor_HaulerPost".GetStableHashCode();
    static readonly int GeneralHash = "Fenvelor_GeneralRecord".GetStableHashCode();
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
    /// </summary>
    internal static WorkerDirectory Instance;
    internal sealed class Row
    {
        /// <summary>
        /// Kind holds a LecternCatalog.Kind as an int; State is set by Judge to 0 for working, 1
        /// for idle and 2 for needing attention.
        /// </summary>
        internal int Kind, Biome, Living, Capacity, Station, State;
        internal Vector3 Position;
        internal bool WorkOn;
        internal long Creator;
        internal bool NeedsYou => State == 2;
        internal string Status = "", Name = "", Do = "";
    }
    /// <summary>
    /// Replaced by a copy in Accept and emptied by ResetWorld, so readers never see a list being
    /// filled.
    /// </summary>
    internal List<Row> Rows { get; private set; } = new();
    internal int Total { get; private set; }
    internal int Needs { get; private set; }
    /// <summary>
    /// Known turns true after the first accepted result; Unanswered turns true only when a client
    /// times out.
    /// </summary>
    internal bool Known { get; private set; }
    internal bool Unanswered { get; private set; }
    ZNet world;
    /// <summary>
    /// ZRpc connections on which RpcName is registered, tracked so each can be unregistered when it
    /// drops or the world changes.
    /// </summary>
    readonly HashSet<ZRpc> peers = new();
    /// <summary>
    /// Peer uid to the time before which further requests from that peer are ignored; expired
    /// entries are pruned in Connect.
    /// </summary>
    readonly Dictionary<long, float> answered = new();
    /// <summary>
    /// Cached result of All and the time it was built.
    /// </summary>
    List<Row> all;
    float builtAt;
    readonly List<ZDOID> discovered = new();
    readonly List<ZDO> found = new();
    /// <summary>
    /// Negative infinity makes the first All call discover at once and the first Warn call log at
    /// once.
    /// </summary>
    float discoveredAt = float.NegativeInfinity, nextConnections, nextAsk, askedAt, warnedAt = float.NegativeInfinity;
    bool asking;
    void Awake() { Instance = this; }
    void OnDestroy()
    {
        foreach (ZRpc peer in peers) peer.Unregister(RpcName);
        peers.Clear();
        if (Instance == this) Instance = null;
    }
    void Update()
    {
        ResetWorld();
        // Connection upkeep and resends run at most every quarter second.
        if (!world || Time.unscaledTime < nextConnections) return;
        nextConnections = Time.unscaledTime + .25f;
        Connect();
        if (!asking) return;
        // askedAt is set only when a request starts, so repeated Ask calls do not extend the
        // window: asks at 0 and 4 seconds still time out at 10.
        if (Time.unscaledTime - askedAt >= DiscoverySeconds) { asking = false; Unanswered = true; }
        else if (Time.unscaledTime >= nextAsk) Send();
    }
    internal void Ask()
    {
        ResetWorld();
        if (!world) return;
        // A server or host answers itself from the local player's position, or the reference
        // position without a player; a client starts or continues asking instead.
        if (world.IsServer())
        {
            Player you = Player.m_localPlayer;
            List<Row> rows = All();
            Accept(Nearest(rows, you ? you.transform.position : world.GetReferencePosition()), rows.Count, rows.Count(r => r.NeedsYou));
        }
        else { if (!asking) askedAt = Time.unscaledTime; asking = true; Connect(); Send(); }
    }
    void Connect()
    {
        // Keeps registrations in step with ready peers; peers.Add returns false for a known ZRpc,
        // so the handler is registered once per connection.
        HashSet<ZRpc> live = new();
        foreach (ZNetPeer peer in world.GetPeers().Where(p => p.IsReady()))
        {
            live.Add(peer.m_rpc);
            if (peers.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }
        // ToArray takes a snapshot because removing from the set while enumerating it would throw.
        foreach (ZRpc peer in peers.Where(r => !live.Contains(r)).ToArray()) { peer.Unregister(RpcName); peers.Remove(peer); }
        foreach (long uid in answered.Where(pair => pair.Value <= Time.unscaledTime).Select(pair => pair.Key).ToArray()) answered.Remove(uid);
    }
    /// <summary>
    /// nextAsk advances before the send, so a missing or disconnected server peer is retried two
    /// seconds later rather than every tick.
    /// </summary>
    void Send() { nextAsk = Time.unscaledTime + 2f; ZRpc server = world.GetServerPeer()?.m_rpc; if (server != null && server.IsConnected()) server.Invoke(RpcName, Request()); }
    /// <summary>
    /// The request is only the 4-byte version, which Answer checks through Size() == 4.
    /// </summary>
    internal static ZPackage Request() { ZPackage q = new(); q.Write(Version); return q; }
    void Receive(ZRpc sender, ZPackage packet)
    {
        // Drops packets arriving after a world change or from a connection this component never
        // registered.
        if (!world || world != ZNet.instance || !peers.Contains(sender) || packet == null) return;
        // A client accepts replies only from its server peer; a rejected reply leaves earlier
        // results in place and the request keeps retrying.
        if (world.IsServer()) Answer(sender, packet);
        else if (world.GetServerPeer()?.m_rpc == sender) { List<Row> rows = ReadReply(packet, out int total, out int needs); if (rows != null) Accept(rows, total, needs); }
    }
    void Answer(ZRpc sender, ZPackage request)
    {
        ZNetPeer peer = world.GetPeer(sender);
        // The peer must be ready and the request exactly one int long.
        if (peer == null || !peer.IsReady() || request.Size() != 4) return;
        request.SetPos(0);
        // Answers each peer at most once per second: a request at 10.0 sets the limit to 11.0, so
        // another at 10.5 is dropped.
        if (request.ReadInt() != Version || answered.TryGetValue(peer.m_uid, out float again) && again > Time.unscaledTime) return;
        answered[peer.m_uid] = Time.unscaledTime + 1f;
        List<Row> rows = All();
        // Totals count every row, while only the MaxRows rows nearest the peer's reference
        // position are sent.
        if (sender.IsConnected()) sender.Invoke(RpcName, Reply(Nearest(rows, peer.GetRefPos()), rows.Count, rows.Count(r => r.NeedsYou)));
    }
    /// <summary>
    /// Clears asking and Unanswered, so an accepted result ends the client's retry loop.
    /// </summary>
    void Accept(List<Row> rows, int total, int needs) { Rows = new(rows); Total = total; Needs = needs; Known = true; asking = false; Unanswered = false; }
    /// <summary>
    /// Squared distance avoids a square root and keeps the same order; OrderBy is stable, so ties
    /// keep their source order.
    /// </summary>
    internal static List<Row> Nearest(List<Row> rows, Vector3 viewer) =>
        rows.OrderBy(r => (r.Position - viewer).sqrMagnitude).Take(MaxRows).ToList();
    List<Row> All()
    {
        float now = Time.unscaledTime;
        // Within RowSeconds the same list instance is returned.
        if (all != null && now < builtAt + RowSeconds) return all;
        // Between rescans rows are rebuilt from cached ids, so a newly placed post can take up to
        // ten seconds to appear.
        if (now >= discoveredAt + DiscoverySeconds) { Discover(); discoveredAt = now; }
        List<Row> rows = new();
        foreach (ZDOID id in discovered)
        {
            ZDO z = ZDOMan.instance?.GetZDO(id);
            if (z == null || !z.IsValid()) continue;
            // One failing record is logged and skipped instead of aborting the whole list.
            try { if (Describe(z) is { } row) rows.Add(row); } catch (Exception e) { Warn(e); }
        }
        // Serpents come from SerpentTravel.Known rather than from the id scan.
        foreach (ZDO z in Serpents.SerpentTravel.Known)
        {
            if (z == null || !z.IsValid()) continue;
            try { if (Serpents.SerpentRecord.Read(z) is { } s) rows.Add(Finish(Serpent(z, s))); }
            catch (Exception e) { Warn(e); }
        }
        all = rows; builtAt = now;
        return rows;
    }
    void Discover()
    {
        discovered.Clear();
        string[] bases = ["fenvelor.identity.v1", "fenvelor.mining.post.v1", "fenvelor.hauler.post.v1", "fenvelor.general.record.v1"];
        // Collects ids of ZDOs holding a string value under any of these keys; a ZDO with several
        // keys appears several times.
        foreach (string name in bases) discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, name.GetStableHashCode()));
        // Distinct keeps the first occurrence, so scan order is preserved while duplicates go.
        List<ZDOID> ids = discovered.Distinct().ToList();
        discovered.Clear(); discovered.AddRange(ids);
    }
    Row Describe(ZDO z)
    {
        int prefab = z.GetPrefab();
        // Defaults for every kind; the general record branch overrides position, creator and work
        // flag from its home.
        Row row = new() { Position = z.GetPosition(), Creator = z.GetLong(ZDOVars.s_creator), WorkOn = !global::Fenvelor.Farming.PostWork.Disabled(z) };
        WorkerAttention.Need need;
        List<string> activities;
        if (prefab == FarmHash || prefab == CropHash || prefab == TreeHash)
        {
            LecternCatalog.Kind kind = prefab == FarmHash ? LecternCatalog.Kind.FarmHerd
                : prefab == CropHash ? LecternCatalog.Kind.Grainwarden : LecternCatalog.Kind.Woodkeeper;
            row.Kind = (int)kind; row.Living = global::Fenvelor.Farming.FarmRoster.Living(z);
            row.Capacity = global::Fenvelor.Farming.FarmRoster.Capacity(z);
            var states = FarmStates(z);
            // Grainwarden and Woodkeeper posts use planting texts; only FarmHerd uses
            // HerdActivity.
            bool planting = kind != LecternCatalog.Kind.FarmHerd;
            activities = states.Select(s => planting ? global::Fenvelor.Planting.PlantWork.Activity(s) : HerdActivity(s)).ToList();
            // Attention is chosen in order: no living workers, then for herd posts missing or
            // chestless storage, then with work on the first reason among worker states and, for
            // planting posts, their plant statuses.
            need = row.Living == 0 ? WorkerAttention.Nobody(kind) : !planting && (!global::Fenvelor.Farming.FarmStorageState.TryRead(
                z.GetByteArray("fenvelor.storage.v1"), out var storage) || storage.Chests.Count == 0)
                ? WorkerAttention.NoChest : row.WorkOn
                ? WorkerAttention.First(states.Select(s => s.Reason).Concat(planting ? states.Select(global::Fenvelor.Planting.PlantWork.Status) : Enumerable.Empty<string>())) : null;
        }
        else if (prefab == MiningHash)
        {
            row.Kind = (int)LecternCatalog.Kind.Orebringer;
            var states = global::Fenvelor.Mining.MiningRecord.Slots(z).Select(global::Fenvelor.Mining.MiningRecord.Peek)
                .Where(s => s != null).ToList();
            var living = states.Where(s => s.Living).ToList();
            row.Living = living.Count; row.Capacity = global::Fenvelor.Mining.MiningAttachment.WorkerSlots(z);
            activities = living.Select(s => global::Fenvelor.Mining.MiningPanel.Activity(s, row.WorkOn)).ToList();
            string gap = global::Fenvelor.Mining.MiningPost.SetupGap(z);
            // With work off, only non-living slot statuses are considered; a setup gap uses
            // WorkerAttention.For or falls back to a need titled by Step(gap).
            need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Orebringer)
                : gap == null ? WorkerAttention.First(states.Where(s => row.WorkOn || !s.Living).Select(s => s.Status))
                : WorkerAttention.For(gap) ?? new WorkerAttention.Need(Step(gap), "Stand near the shrine and open it.");
        }
        else if (prefab == HaulerHash)
        {
            row.Kind = (int)LecternCatalog.Kind.Haulwright;
            var states = global::Fenvelor.Hauling.HaulerRecord.Slots(z).Select(global::Fenvelor.Hauling.HaulerRecord.Read)
                .Where(s => s != null).ToList();
            var living = states.Where(s => s.Living).ToList();
            row.Living = living.Count; row.Capacity = global::Fenvelor.Hauling.HaulerAttachment.WorkerSlots(z);
            activities = living.Select(s => global::Fenvelor.Hauling.HaulerPanel.Activity(s, row.WorkOn)).ToList();
            // Same rule as mining without a setup gap: statuses of non-living slots always count,
            // living ones only while work is on.
            need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Haulwright)
                : WorkerAttention.First(states.Where(s => row.WorkOn || !s.Living).Select(s => s.Status));
        }
        else if (prefab == GeneralHash)
        {
            global::Fenvelor.General.GeneralState r = global::Fenvelor.General.GeneralRecord.Read(z);
            // Records with a leader or without a home produce no row.
            if (r == null || r.Leader != Guid.Empty || r.Home == null) return null;
            row.Kind = (int)LecternCatalog.Kind.Runekeeper; row.Position = r.Home.Position;
            row.Creator = r.Home.Player; row.Station = r.Home.Prefab;
            row.WorkOn = r.Enabled;
            // Capacity is 2 when the upgrade flag with suffix 2 is set, otherwise 1.
            row.Capacity = z.GetBool("fenvelor.worker.upgrade.active." + 2, false) ? 2 : 1;
            // If the census finds general records within 2 units of the home, living ones among
            // them are counted; otherwise this record alone gives 1 or 0. The found buffer is
            // reused between calls.
            row.Living = global::Fenvelor.Farming.FarmCensus.CollectPrefab(r.Home.Position, 2f, GeneralHash, found)
                == global::Fenvelor.Farming.FarmCensus.Result.Found
                ? found.Select(global::Fenvelor.General.GeneralRecord.Read).Count(x => x != null && x.Alive)
                : (r.Alive ? 1 : 0);
            activities = [global::Fenvelor.General.GeneralSpirit.Activity(r)];
            need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Runekeeper)
                : r.Tasks.All(t => t.Station == null) ? WorkerAttention.NoTasks
                : r.Enabled ? WorkerAttention.First(new[] { r.Status }.Concat(r.Tasks.Where(t => t.Station != null).Select(t => t.Status))) : null;
        }
        else return null;
        return Finish(Judge(row, need, activities));
    }
    static List<global::Fenvelor.Farming.FarmHarvestState> FarmStates(ZDO post)
    {
        List<global::Fenvelor.Farming.FarmHarvestState> states = new();
        // An unreadable roster gives no states; workers that are missing or at zero health are
        // skipped, with health defaulting to 60 when unset.
        if (!global::Fenvelor.Farming.FarmRoster.Read(post, out var roster)) return states;
        for (int i = 0; i < roster.Slots.Length; i++)
        {
            ZDO worker = global::Fenvelor.Farming.FarmRoster.Worker(post, roster, i);
            if (worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f) continue;
            global::Fenvelor.Farming.FarmHarvestState state = global::Fenvelor.Farming.FarmRecoveryRecord.Read(
                global::Fenvelor.Farming.FarmRecoveryRecord.Find(post.GetPosition(), roster.Slots[i].Request));
            if (state != null) states.Add(state);
        }
        return states;
    }
    /// <summary>
    /// Maps harvest phases to display labels; any other phase reads as Idle.
    /// </summary>
    internal static string HerdActivity(global::Fenvelor.Farming.FarmHarvestState s) =>
        s.Phase is global::Fenvelor.Farming.FarmHarvestState.Step.Casting or global::Fenvelor.Farming.FarmHarvestState.Step.Approaching
            ? "Harvesting"
            : s.Phase is global::Fenvelor.Farming.FarmHarvestState.Step.Carrying or global::Fenvelor.Farming.FarmHarvestState.Step.Depositing
                ? "Going to a chest"
                : s.Phase == global::Fenvelor.Farming.FarmHarvestState.Step.Returning ? "Returning"
                : s.Phase == global::Fenvelor.Farming.FarmHarvestState.Step.Exchanging ? "Handing over items"
                : s.Phase is global::Fenvelor.Farming.FarmHarvestState.Step.Rolling or
                    global::Fenvelor.Farming.FarmHarvestState.Step.Recovering or
                    global::Fenvelor.Farming.FarmHarvestState.Step.Dropping ? "Recovering items" : "Idle";
    /// <summary>
    /// Need wins over everything; otherwise work off means idle, all idle activities (including an
    /// empty list) mean Idle, and else the most common non-idle activity becomes the status.
    /// </summary>
    internal static Row Judge(Row row, WorkerAttention.Need need, List<string> activities)
    {
        if (need != null) { row.State = 2; row.Status = need.Short; row.Do = need.Do; return row; }
        row.Do = "";
        if (!row.WorkOn) { row.State = 1; row.Status = "Idle (work off)"; return row; }
        row.State = activities.All(WorkerAttention.Idle) ? 1 : 0;
        row.Status = row.State == 1 ? "Idle" : Most(activities.Where(a => !WorkerAttention.Idle(a)));
        return row;
    }
    static Row Serpent(ZDO z, global::Fenvelor.Serpents.SerpentState s)
    {
        // Serpents always have capacity 1 and work on, with one living spirit unless dead.
        Row row = new() { Kind = (int)LecternCatalog.Kind.TideWight, Position = z.GetPosition(),
            Living = s.Dead ? 0 : 1, Capacity = 1, WorkOn = true,
            Name = global::Fenvelor.Serpents.SerpentFleet.Label(global::Fenvelor.Serpents.SerpentRecord.CustomName(z), s.Identity) };
        var fleet = global::Fenvelor.Serpents.SerpentFleet.Describe(z, s);
        bool working = !s.Dead && s.TravelMode == global::Fenvelor.Serpents.SerpentState.Mode.Cargo;
        // Attention is checked only for a living serpent in cargo mode: no route gives NoRoute,
        // otherwise its stored status is looked up.
        WorkerAttention.Need need = !working ? null : s.Route == null ? WorkerAttention.NoRoute
            : WorkerAttention.For(global::Fenvelor.Serpents.SerpentRecord.Status(z));
        Judge(row, need, new() { working ? "Working" : "Idle" });
        // Without a need the status shows the fleet location text, while State from Judge is kept.
        if (need == null) row.Status = global::Fenvelor.Serpents.SerpentFleet.Where(fleet);
        return row;
    }
    static Row Finish(Row row)
    {
        // Biome is 0 when no world generator exists.
        row.Biome = WorldGenerator.instance != null
            ? (int)WorldGenerator.instance.GetBiome(row.Position.x, row.Position.z) : 0;
        // Clamping and clipping keep every row within the ranges ReadReply accepts.
        row.Living = Mathf.Clamp(row.Living, 0, MaxSpirits);
        row.Capacity = Mathf.Clamp(row.Capacity, 0, MaxSpirits);
        row.Status = Clip(row.Status, MaxStatus); row.Name = Clip(row.Name, MaxName); row.Do = Clip(row.Do, MaxDo);
        return row;
    }
    internal static string Step(string gap)
    {
        // Returns the text before the first colon, or the whole text when there is no colon or it
        // comes first: "Build:Forge" gives "Build".
        int at = gap.IndexOf(':');
        return at <= 0 ? gap : gap[..at];
    }
    /// <summary>
    /// Most frequent entry wins, ties go to the ordinally smaller text and an empty input gives
    /// "Work on": Mining, Hauling, Mining gives Mining.
    /// </summary>
    internal static string Most(IEnumerable<string> activities) =>
        activities.GroupBy(a => a).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).FirstOrDefault() ?? "Work on";
    /// <summary>
    /// Long text keeps max - 1 characters, trimmed, plus one ellipsis character, so the result
    /// never exceeds max: "abcdefg" at 5 becomes "abcd…".
    /// </summary>
    internal static string Clip(string text, int max) => string.IsNullOrEmpty(text) ? ""
        : text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
    void Warn(Exception e)
    {
        // At most one warning per minute; failures in between are not logged.
        if (Time.unscaledTime - warnedAt < 60f) return;
        warnedAt = Time.unscaledTime;
        Jotunn.Logger.LogWarning("Fenvelor lectern: a worker could not be listed: " + e);
    }
    internal static ZPackage Reply(List<Row> rows, int total, int needs)
    {
        // A 16-byte header of four ints, then fixed-order fields per row; ReadReply must read them
        // in exactly this order.
        ZPackage p = new(); p.Write(Version); p.Write(total); p.Write(needs); p.Write(rows.Count);
        foreach (Row r in rows)
        {
            p.Write(r.Kind); p.Write(r.Position); p.Write(r.Biome); p.Write(r.Living); p.Write(r.Capacity);
            p.Write(r.WorkOn); p.Write(r.Creator); p.Write(r.Station); p.Write(r.State);
            p.Write(Clip(r.Status, MaxStatus)); p.Write(Clip(r.Name, MaxName)); p.Write(Clip(r.Do, MaxDo));
        }
        return p;
    }
    internal static List<Row> ReadReply(ZPackage reply, out int total, out int needs)
    {
        total = needs = 0;
        // Rejects anything shorter than the header or larger than MaxReply before parsing.
        if (reply == null || reply.Size() < 16 || reply.Size() > MaxReply) return null;
        // Any listed read exception makes the whole reply null; other exception types are not
        // caught.
        try
        {
            reply.SetPos(0);
            if (reply.ReadInt() != Version) return null;
            total = reply.ReadInt(); needs = reply.ReadInt(); int count = reply.ReadInt();
            // Header sanity: count within 0..MaxRows, total at least count and at most MaxTotal,
            // needs within 0..total.
            if (count is < 0 or > MaxRows || total < count || total > MaxTotal || needs < 0 || needs > total) return null;
            List<Row> rows = new(count);
            for (int i = 0; i < count; i++)
            {
                Row r = new()
                {
                    Kind = reply.ReadInt(), Position = reply.ReadVector3(), Biome = reply.ReadInt(),
                    Living = reply.ReadInt(), Capacity = reply.ReadInt(), WorkOn = reply.ReadBool(),
                    Creator = reply.ReadLong(), Station = reply.ReadInt(), State = reply.ReadInt(),
                    Status = reply.ReadString(), Name = reply.ReadString(), Do = reply.ReadString()
                };
                // One out-of-range row rejects the whole reply rather than keeping a partial list.
                if (r.Kind is < 0 or > (int)LecternCatalog.Kind.TideWight || !Finite(r.Position) ||
                    r.Living is < 0 or > MaxSpirits || r.Capacity is < 0 or > MaxSpirits || r.State is < 0 or > 2 ||
                    r.Status == null || r.Status.Length > MaxStatus || r.Name == null || r.Name.Length > MaxName ||
                    r.Do == null || r.Do.Length > MaxDo) return null;
                rows.Add(r);
            }
            // Trailing unread bytes also reject the reply.
            return reply.GetPos() == reply.Size() ? rows : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or OverflowException or FormatException or EndOfStreamException) { return null; }
    }
    /// <summary>
    /// Rejects NaN and infinity in any component.
    /// </summary>
    static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x)
        && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    void ResetWorld()
    {
        // Any change of ZNet.instance, including to none, unregisters handlers and clears caches
        // and results; nextConnections 0 lets the next Update reconnect at once.
        if (world == ZNet.instance) return;
        foreach (ZRpc peer in peers) peer.Unregister(RpcName);
        peers.Clear(); answered.Clear(); world = ZNet.instance; all = null;
        discovered.Clear(); discoveredAt = float.NegativeInfinity;
        Rows = new(); Total = Needs = 0; Known = asking = Unanswered = false; nextConnections = 0;
    }
}
