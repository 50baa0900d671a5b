/*
 * Lists the world's worker posts and serpents as short summary rows and gives a client the rows
 * nearest to it over one RPC. On the server or host, Ask builds the rows directly. On a client,
 * Ask starts a request to the server peer, and Update resends it every two seconds until a reply
 * arrives or ten seconds pass. The server's Answer limits each peer to one reply a second. It
 * takes the rows from the cached All, keeps the ones nearest the peer and writes them with Reply.
 * ReadReply checks every field before Accept publishes Rows, Total and Needs. ResetWorld drops all
 * of this state whenever ZNet.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;
namespace Fenvelor.Guide
{
    /// <summary>A short RPC from a guide client to the server or host, which asks the worker directory's factual questions about the world itself.</summary>
    internal sealed class WorkerDirectory : MonoBehaviour
    {
        /// <summary>
        /// One name serves both directions. Receive decides what a packet is by whether this
        /// machine is the server: a server treats it as a request, and a client treats it as a
        /// reply.
        /// </summary>
        private const string RpcName = "Fenvelor.Workers.Directory.v1";
        /// <summary>The directory's own packet version, which this build writes and does not accept from any other.</summary>
        internal const int Version = 2;
        /// <summary>The directory's size limits, which this build applies as well to the rows it writes as to those it reads.</summary>
        internal const int MaxRows = 96, MaxStatus = 48, MaxDo = 80, MaxName = 20, MaxReply = 24576, MaxSpirits = 64,
            MaxTotal = 100000;
        /// <summary>
        /// Describe compares these hashes with ZDO.GetPrefab to pick the branch that describes a
        /// post. Stable hashes give the same value on every machine.
        /// </summary>
        private static readonly int FarmHash = StringExtensionMethods.GetStableHashCode("Fenvelor_FarmPost");
        private static readonly int CropHash = StringExtensionMethods.GetStableHashCode("Fenvelor_PlantingPost");
        private static readonly int TreeHash = StringExtensionMethods.GetStableHashCode("Fenvelor_TreePost");
        private static readonly int MiningHash = StringExtensionMethods.GetStableHashCode("Fenvelor_MiningPost");
        private static readonly int HaulerHash = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost");
        private static readonly int GeneralHash = StringExtensionMethods.GetStableHashCode("Fenvelor_GeneralRecord");
        private static readonly int FishingHash = StringExtensionMethods.GetStableHashCode("Fenvelor_FishingPost");
        private static readonly int UpkeepHash = StringExtensionMethods.GetStableHashCode("Fenvelor_UpkeepPost");
        private static readonly int BuilderHash = StringExtensionMethods.GetStableHashCode("Fenvelor_BuilderPost");
        private static readonly int ForageHash = StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost");
        private static readonly int GuardHash = StringExtensionMethods.GetStableHashCode("Fenvelor_GuardPost");
        /// <summary>
        /// DiscoverySeconds is both how often All rescans the world for post ids and how long a
        /// client waits for a reply before it gives up. RowSeconds is how long a built row list is
        /// reused.
        /// </summary>
        private const float DiscoverySeconds = 10f, RowSeconds = 5f;
        internal static WorkerDirectory Instance;
        /// <summary>
        /// One summary per post or serpent. Judge sets State: 0 means working, 1 means idle and 2
        /// means it needs the player. Every string field is clipped by Finish and checked again by
        /// ReadReply.
        /// </summary>
        internal sealed class Row
        {
            internal int Kind, Biome, Living, Capacity, Station, State;
            internal string Status = "", Name = "", Do = "";
            internal Vector3 Position;
            internal bool WorkOn;
            internal bool NeedsYou => State == 2;
            /// <summary>The player who built the post.</summary>
            internal long Creator;
        }
        /// <summary>
        /// Accept replaces Rows with a new list, so a caller that still holds the old list never
        /// sees it change. Total and Needs count every row in the world, not only the rows sent.
        /// </summary>
        internal List<Row> Rows { get; private set; } = new List<Row>();
        internal int Total { get; private set; }
        internal int Needs { get; private set; }
        internal bool Known { get; private set; }
        internal bool Unanswered { get; private set; }
        /// <summary>
        /// These are the connections that have the RPC registered. Connect keeps the set equal to
        /// the ready peers, so every registration is later undone.
        /// </summary>
        private readonly HashSet<ZRpc> peers = new HashSet<ZRpc>();
        /// <summary>
        /// Maps a peer uid to the time until which that peer's requests are ignored. Connect drops
        /// entries whose time has passed.
        /// </summary>
        private readonly Dictionary<long, float> answered = new Dictionary<long, float>();
        /// <summary>
        /// Cached ZDO ids from the last Discover. Describe's Runekeeper branch reuses the found
        /// list as a scratch buffer for CollectPrefab.
        /// </summary>
        private readonly List<ZDOID> discovered = new List<ZDOID>();
        private readonly List<ZDO> found = new List<ZDO>();
        private ZNet world;
        private List<Row> all;
        /// <summary>
        /// discoveredAt and warnedAt start at negative infinity, so the first All call always runs
        /// Discover and the first failure is always logged.
        /// </summary>
        private float discoveredAt = float.NegativeInfinity, builtAt, nextConnections, nextAsk, askedAt,
            warnedAt = float.NegativeInfinity;
        private bool asking;
        private void Awake() { Instance = this; }
        private void OnDestroy()
        {
            // Unregisters from every connection this instance registered on, so a destroyed
            // instance never receives packets.
            foreach (var peer in peers) peer.Unregister(RpcName);
            peers.Clear();
            if (Instance == this) Instance = null;
        }
        private void Update()
        {
            // Runs first so that a new or closed session clears stale rows and registrations
            // before anything else uses them.
            ResetWorld();
            if (!world || Time.unscaledTime < nextConnections) return;
            // Peer checks and resends happen at most four times a second, not once per frame.
            nextConnections = Time.unscaledTime + .25f;
            Connect();
            if (!asking) return;
            // The window is measured from askedAt. For example, a request made at 100 s is given
            // up at 110 s, and then Unanswered tells the caller that no reply came.
            if (Time.unscaledTime - askedAt >= DiscoverySeconds) { asking = false; Unanswered = true; return; }
            if (Time.unscaledTime >= nextAsk) Send();
        }
        internal void Ask()
        {
            ResetWorld();
            if (!world) return;
            if (world.IsServer())
            {
                // The server or host needs no network trip. It orders the rows around the local
                // player, or around the reference position when there is no player.
                var player = Player.m_localPlayer;
                var rows = All();
                Accept(Nearest(rows, player ? player.transform.position : world.GetReferencePosition()), rows.Count,
                    rows.Count(row => row.NeedsYou));
                return;
            }
            // askedAt is set only at the start of a request, so calling Ask again while waiting
            // does not stretch the ten-second window.
            if (!asking) askedAt = Time.unscaledTime;
            asking = true;
            Connect();
            Send();
        }
        private void Connect()
        {
            var live = new HashSet<ZRpc>();
            // Only peers that are ready get the handler. A peer that is not ready yet is picked up
            // by a later Connect.
            foreach (var peer in world.GetPeers().Where(p => p.IsReady()))
            {
                live.Add(peer.m_rpc);
                if (peers.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // ToArray takes a copy first, because removing from peers while enumerating it would
            // throw. Connections that are gone are unregistered and forgotten.
            foreach (var rpc in peers.Where(r => !live.Contains(r)).ToArray()) { rpc.Unregister(RpcName); peers.Remove(rpc); }
            foreach (var pair in answered.Where(p => p.Value <= Time.unscaledTime).Select(p => p.Key).ToArray())
                answered.Remove(pair);
        }
        private void Send()
        {
            // nextAsk is set before the connection check, so a missing or disconnected server is
            // tried again in two seconds rather than every frame.
            nextAsk = Time.unscaledTime + 2f;
            var rpc = world.GetServerPeer()?.m_rpc;
            if (rpc == null || !rpc.IsConnected()) return;
            rpc.Invoke(RpcName, Request());
        }
        internal static ZPackage Request()
        {
            // The request holds only the version int, four bytes. Answer rejects any request of
            // another size.
            var package = new ZPackage();
            package.Write(Version);
            return package;
        }
        private void Receive(ZRpc sender, ZPackage packet)
        {
            // A packet is dropped if the session has changed, if it came from a connection not in
            // peers, or if it is null.
            if (!world || world != ZNet.instance || !peers.Contains(sender) || packet == null) return;
            if (world.IsServer()) Answer(sender, packet);
            else if (world.GetServerPeer()?.m_rpc == sender)
            {
                // A reply that fails validation yields null and is ignored. In that case the
                // client stays in asking mode and keeps resending until the timeout.
                var rows = ReadReply(packet, out var total, out var needs);
                if (rows != null) Accept(rows, total, needs);
            }
        }
        private void Answer(ZRpc sender, ZPackage request)
        {
            var peer = world.GetPeer(sender);
            // The request must come from a ready peer, be exactly four bytes and carry this
            // build's Version.
            if (peer == null || !peer.IsReady() || request.Size() != 4) return;
            request.SetPos(0);
            if (request.ReadInt() != Version) return;
            // If this peer was answered less than a second ago, the request is dropped without a
            // reply, and the client's own resend covers it later.
            if (answered.TryGetValue(peer.m_uid, out var at) && at > Time.unscaledTime) return;
            answered[peer.m_uid] = Time.unscaledTime + 1f;
            // The rows are ordered around the peer's reference position, which is where that
            // player is, not where the server is.
            var rows = All();
            if (sender.IsConnected())
                sender.Invoke(RpcName, Reply(Nearest(rows, peer.GetRefPos()), rows.Count, rows.Count(r => r.NeedsYou)));
        }
        private void Accept(List<Row> rows, int total, int needs)
        {
            // Copies the list so the published Rows never share storage with the list passed in.
            Rows = new List<Row>(rows);
            Total = total;
            Needs = needs;
            Known = true;
            asking = false;
            Unanswered = false;
        }
        internal static List<Row> Nearest(List<Row> rows, Vector3 viewer) =>
            rows.OrderBy(r => (r.Position - viewer).sqrMagnitude).Take(MaxRows).ToList();
        private List<Row> All()
        {
            var now = Time.unscaledTime;
            // Within five seconds of the last build, the same list is returned, so many requests
            // arriving close together cost one scan.
            if (all != null && now < builtAt + RowSeconds) return all;
            if (now >= discoveredAt + DiscoverySeconds) { Discover(); discoveredAt = now; }
            var rows = new List<Row>();
            foreach (var identity in discovered)
            {
                // A ZDO may have been removed since the last discovery, so a missing or invalid id
                // is skipped rather than treated as an error.
                var candidate = ZDOMan.instance?.GetZDO(identity);
                if (candidate == null || !candidate.IsValid()) continue;
                // A post that throws while being described is left out and logged, so one damaged
                // record does not empty the whole list.
                try { var row = Describe(candidate); if (row != null) rows.Add(row); } catch (Exception error) { Warn(error); }
            }
            // Serpents come from the serpent travel list, not from the key scan, and do not go
            // through Describe.
            foreach (var candidate in Serpents.SerpentTravel.Known)
            {
                if (candidate == null || !candidate.IsValid()) continue;
                try
                {
                    var state = Serpents.SerpentRecord.Read(candidate);
                    if (state != null) rows.Add(Finish(Serpent(candidate, state)));
                }
                catch (Exception error) { Warn(error); }
            }
            all = rows;
            builtAt = now;
            return rows;
        }
        private void Discover()
        {
            // Gathers every ZDO that has any of these string keys. A ZDO with several keys appears
            // more than once, which the Distinct step removes.
            discovered.Clear();
            foreach (var key in new[] { "fenvelor.identity.v1", "fenvelor.mining.post.v1", "fenvelor.hauler.post.v1",
                "fenvelor.fishing.post.v1", "fenvelor.upkeep.post.v1", "fenvelor.builder.post.v1",
                "fenvelor.forage.post.v1", "fenvelor.guard.post.v1", "fenvelor.general.record.v1" })
                discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, key.GetStableHashCode()));
            var unique = discovered.Distinct().ToList();
            discovered.Clear();
            discovered.AddRange(unique);
        }
        private Row Describe(ZDO z)
        {
            int prefab = z.GetPrefab();
            // These defaults apply to all branches. The Runekeeper branch overwrites Position,
            // Creator and WorkOn from its own record.
            var row = new Row { Position = z.GetPosition(), Creator = z.GetLong(ZDOVars.s_creator), WorkOn = !Farming.PostWork.Disabled(z) };
            WorkerAttention.Need need;
            List<string> activities;
            if (prefab == FarmHash || prefab == CropHash || prefab == TreeHash)
            {
                var kind = prefab == FarmHash ? LecternCatalog.Kind.Herdwarden
                    : prefab == CropHash ? LecternCatalog.Kind.Seedsower : LecternCatalog.Kind.Grovetender;
                row.Kind = (int)kind;
                row.Living = Farming.FarmRoster.Living(z);
                row.Capacity = Farming.FarmRoster.Capacity(z);
                var farmers = FarmStates(z);
                bool planting = kind != LecternCatalog.Kind.Herdwarden;
                activities = farmers.Select(s => planting ? Planting.PlantWork.Activity(s) : HerdActivity(s)).ToList();
                // The need is chosen in order. With nobody living it is Nobody. For a herd post
                // whose storage cannot be read or has no chests, it is NoChest. If work is on, it
                // is the first reason or plant status that WorkerAttention.First picks. Otherwise
                // there is no need.
                need = row.Living == 0 ? WorkerAttention.Nobody(kind)
                    : !planting && (!Farming.FarmStorageState.TryRead(z.GetByteArray("fenvelor.storage.v1", null),
                        out var storage) || storage.Chests.Count <= 0) ? WorkerAttention.NoChest
                    : row.WorkOn ? WorkerAttention.First(farmers.Select(s => s.Reason)
                        .Concat(planting ? farmers.Select(Planting.PlantWork.Status) : Enumerable.Empty<string>())) : null;
            }
            else if (prefab == MiningHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Orebringer;
                // The slot posts share one pattern: read each slot, drop unreadable ones and count
                // the living. When work is off, only the statuses of dead slots are considered for
                // a need.
                var slots = Mining.MiningRecord.Slots(z).Select(Mining.MiningRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Mining.MiningAttachment.WorkerSlots(z);
                activities = living.Select(s => Mining.MiningPanel.Activity(s, row.WorkOn)).ToList();
                // A setup gap comes before slot statuses. If WorkerAttention.For has no entry for
                // the gap, the gap's own step text becomes the need.
                var setup = Mining.MiningPost.SetupGap(z);
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Orebringer)
                    : setup == null ? WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status))
                    : WorkerAttention.For(setup) ?? new WorkerAttention.Need(Step(setup), "Stand near the shrine and open it.");
            }
            else if (prefab == HaulerHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Haulwright;
                // Haulers, like upkeep and builder posts, have no setup gap check. Their need
                // comes only from staffing and slot status.
                var slots = Hauling.HaulerRecord.Slots(z).Select(Hauling.HaulerRecord.Read).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Hauling.HaulerAttachment.WorkerSlots(z);
                activities = living.Select(s => Hauling.HaulerPanel.Activity(s, row.WorkOn)).ToList();
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Haulwright)
                    : WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status));
            }
            else if (prefab == FishingHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Netcaster;
                var slots = Fishing.FishingRecord.Slots(z).Select(Fishing.FishingRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Fishing.FishingAttachment.WorkerSlots(z);
                activities = living.Select(s => Fishing.FishingPanel.Activity(s, row.WorkOn)).ToList();
                var setup = Fishing.FishingPost.SetupGap(z);
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Netcaster)
                    : setup == null ? WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status))
                    : WorkerAttention.For(setup) ?? new WorkerAttention.Need(Step(setup), "Stand near the shrine and open it.");
            }
            else if (prefab == UpkeepHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Hallmender;
                var slots = Upkeep.UpkeepRecord.Slots(z).Select(Upkeep.UpkeepRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Upkeep.UpkeepAttachment.WorkerSlots(z);
                activities = living.Select(s => Upkeep.UpkeepPanel.Activity(s, row.WorkOn)).ToList();
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Hallmender)
                    : WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status));
            }
            else if (prefab == ForageHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Wildbringer;
                var slots = Foraging.ForageRecord.Slots(z).Select(Foraging.ForageRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Foraging.ForageAttachment.WorkerSlots(z);
                activities = living.Select(s => Foraging.ForagePanel.Activity(s, row.WorkOn)).ToList();
                var setup = Foraging.ForagePost.SetupGap(z);
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Wildbringer)
                    : setup == null ? WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status))
                    : WorkerAttention.For(setup) ?? new WorkerAttention.Need(Step(setup), "Stand near the shrine and open it.");
            }
            else if (prefab == GuardHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Hearthguard;
                var slots = Guarding.GuardRecord.Slots(z).Select(Guarding.GuardRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Guarding.GuardAttachment.WorkerSlots(z);
                activities = living.Select(s => Guarding.GuardPanel.Activity(s, row.WorkOn, "")).ToList();
                var setup = Guarding.GuardPost.SetupGap(z);
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Hearthguard)
                    : setup == null ? WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status))
                    : WorkerAttention.For(setup) ?? new WorkerAttention.Need(Step(setup), "Stand near the shrine and open it.");
            }
            else if (prefab == BuilderHash)
            {
                row.Kind = (int)LecternCatalog.Kind.Stonelayer;
                var slots = Building.BuilderRecord.Slots(z).Select(Building.BuilderRecord.Peek).Where(s => s != null).ToList();
                var living = slots.Where(s => s.Living).ToList();
                row.Living = living.Count;
                row.Capacity = Building.BuilderAttachment.WorkerSlots(z);
                activities = living.Select(s => Building.BuilderPanel.Activity(s, row.WorkOn)).ToList();
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Stonelayer)
                    : WorkerAttention.First(slots.Where(s => row.WorkOn || !s.Living).Select(s => s.Status));
            }
            else if (prefab == GeneralHash)
            {
                var read = General.GeneralRecord.Read(z);
                // A general record is listed only when it can be read, has no leader and has a
                // home. Its position comes from the home, not from the ZDO.
                if (read == null || read.Leader != Guid.Empty || read.Home == null) return null;
                row.Kind = (int)LecternCatalog.Kind.Runekeeper;
                row.Position = read.Home.Position;
                row.Creator = read.Home.Player;
                row.Station = read.Home.Prefab;
                row.WorkOn = read.Enabled;
                // Capacity is 2 when the upgrade flag with suffix 2 is set, and 1 otherwise.
                row.Capacity = z.GetBool("fenvelor.worker.upgrade.active." + 2, false) ? 2 : 1;
                // When CollectPrefab returns 0, Living is the number of alive records among the
                // ZDOs it gathered within 2 m. Otherwise Living is 1 or 0 from this record alone.
                if (Farming.FarmCensus.CollectPrefab(read.Home.Position, 2f, GeneralHash, found) == 0)
                    row.Living = found.Select(General.GeneralRecord.Read).Count(r => r != null && r.Alive);
                else
                    row.Living = read.Alive ? 1 : 0;
                activities = new List<string> { General.GeneralSpirit.Activity(read) };
                // With nobody alive the need is Nobody. If no task has a station, it is NoTasks.
                // If the record is enabled, it is the first of its own status and the statuses of
                // tasks with a station. Otherwise there is no need.
                need = row.Living == 0 ? WorkerAttention.Nobody(LecternCatalog.Kind.Runekeeper)
                    : read.Tasks.All(task => task.Station == null) ? WorkerAttention.NoTasks
                    : read.Enabled
                        ? WorkerAttention.First(new[] { read.Status }.Concat(read.Tasks.Where(task => task.Station != null).Select(task => task.Status))) : null;
            }
            else return null;
            // Every branch that describes a post ends here, so each row is judged and then clipped
            // and clamped in the same way.
            return Finish(Judge(row, need, activities));
        }
        private static List<Farming.FarmHarvestState> FarmStates(ZDO post)
        {
            var states = new List<Farming.FarmHarvestState>();
            if (!Farming.FarmRoster.Read(post, out var roster)) return states;
            // A slot adds no state when it has no worker or its health is 0 or less, with health
            // treated as 60 when absent. A slot whose recovery record cannot be read adds nothing
            // either.
            for (int i = 0; i < roster.Slots.Length; i++)
            {
                var worker = Farming.FarmRoster.Worker(post, roster, i);
                if (worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f) continue;
                var state = Farming.FarmRecoveryRecord.Read(Farming.FarmRecoveryRecord.Find(post.GetPosition(), roster.Slots[i].Request));
                if (state != null) states.Add(state);
            }
            return states;
        }
        internal static string HerdActivity(Farming.FarmHarvestState s) =>
            s.Phase switch
            {
                Farming.FarmHarvestState.Step.Casting or Farming.FarmHarvestState.Step.Approaching => "Harvesting",
                Farming.FarmHarvestState.Step.Carrying or Farming.FarmHarvestState.Step.Depositing => "Going to a chest",
                Farming.FarmHarvestState.Step.Returning => "Returning",
                Farming.FarmHarvestState.Step.Exchanging => "Handing over items",
                Farming.FarmHarvestState.Step.Rolling or Farming.FarmHarvestState.Step.Recovering
                    or Farming.FarmHarvestState.Step.Dropping => "Recovering items", _ => "Idle" };
        /// <summary>Turns a station's default need into that station's own state.</summary>
        internal static Row Judge(Row row, WorkerAttention.Need need, List<string> activities)
        {
            // A need always wins, with State 2. Otherwise, when work is off, the row is idle. When
            // work is on, the row is idle only if WorkerAttention.Idle accepts every activity, and
            // an empty list counts as all idle.
            if (need != null) { row.State = 2; row.Status = need.Short; row.Do = need.Do; return row; }
            row.Do = "";
            if (!row.WorkOn) { row.State = 1; row.Status = "Idle (work off)"; return row; }
            row.State = activities.All(WorkerAttention.Idle) ? 1 : 0;
            // The status is the most common activity that is not idle. For example, for
            // Harvesting, Idle and Harvesting it is Harvesting.
            row.Status = row.State == 1 ? "Idle" : Most(activities.Where(a => !WorkerAttention.Idle(a)));
            return row;
        }
        private static Row Serpent(ZDO z, Serpents.SerpentState s)
        {
            var row = new Row
            {
                Kind = (int)LecternCatalog.Kind.Serpent, Position = z.GetPosition(), Living = s.Dead ? 0 : 1,
                Capacity = 1, WorkOn = true,
                Name = Serpents.SerpentFleet.Label(Serpents.SerpentRecord.CustomName(z), s.Identity),
            };
            var travel = Serpents.SerpentFleet.Describe(z, s);
            // A serpent counts as working only when it is alive and in cargo mode. A working
            // serpent with no route needs the player.
            bool working = !s.Dead && s.TravelMode == Serpents.SerpentState.Mode.Cargo;
            WorkerAttention.Need need = !working ? null : s.Route == null ? WorkerAttention.NoRoute
                : WorkerAttention.For(Serpents.SerpentRecord.Status(z));
            Judge(row, need, new List<string> { working ? "Working" : "Idle" });
            // When nothing is needed, the status shows where the serpent is, taken from its travel
            // description, in place of Judge's activity label.
            if (need == null) row.Status = Serpents.SerpentFleet.Where(travel);
            return row;
        }
        private static Row Finish(Row row)
        {
            // The biome is read from the world generator at the row's position. Without a
            // generator it is None, which still passes ReadReply's checks.
            row.Biome = WorldGenerator.instance != null
                ? (int)WorldGenerator.instance.GetBiome(row.Position.x, row.Position.z, .02f) : (int)Heightmap.Biome.None;
            // These clamps are what keep locally built rows within ReadReply's limits.
            row.Living = Mathf.Clamp(row.Living, 0, MaxSpirits);
            row.Capacity = Mathf.Clamp(row.Capacity, 0, MaxSpirits);
            row.Status = Clip(row.Status, MaxStatus);
            row.Name = Clip(row.Name, MaxName);
            row.Do = Clip(row.Do, MaxDo);
            return row;
        }
        internal static string Step(string gap)
        {
            // Keeps the text before the first colon. For example, "Place chest: near the shrine"
            // becomes "Place chest". If there is no colon, or the colon is the first character,
            // the text is returned whole.
            int position = gap.IndexOf(':');
            return position > 0 ? gap.Substring(0, position) : gap;
        }
        internal static string Most(IEnumerable<string> activities) =>
            activities.GroupBy(a => a).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key).FirstOrDefault() ?? "Work on";
        internal static string Clip(string text, int max) =>
            string.IsNullOrEmpty(text) || text.Length <= max ? (text ?? "") : text.Substring(0, max - 1).TrimEnd() + "…";
        private void Warn(Exception error)
        {
            // Logs at most one warning a minute, however many posts fail during a scan.
            if (Time.unscaledTime - warnedAt < 60f) return;
            warnedAt = Time.unscaledTime;
            Jotunn.Logger.LogWarning("Fenvelor lectern: a worker could not be listed: " + error);
        }
        /// <summary>
        /// The order of the writes is the format: four header ints, then one block of fields per
        /// row. ReadReply reads them in exactly this order, and Clip keeps every string within its
        /// limit.
        /// </summary>
        internal static ZPackage Reply(List<Row> rows, int total, int needs)
        {
            var package = new ZPackage();
            package.Write(Version); package.Write(total); package.Write(needs); package.Write(rows.Count);
            foreach (var row in rows)
            {
                package.Write(row.Kind); package.Write(row.Position); package.Write(row.Biome);
                package.Write(row.Living); package.Write(row.Capacity); package.Write(row.WorkOn);
                package.Write(row.Creator); package.Write(row.Station); package.Write(row.State);
                package.Write(Clip(row.Status, MaxStatus)); package.Write(Clip(row.Name, MaxName)); package.Write(Clip(row.Do, MaxDo));
            }
            return package;
        }
        internal static List<Row> ReadReply(ZPackage reply, out int total, out int needs)
        {
            total = needs = 0;
            // Sixteen bytes is the four header ints, so a shorter package cannot be a reply. Read
            // errors of the listed kinds reject the reply, and other exceptions still propagate.
            if (reply == null || reply.Size() < 16 || reply.Size() > MaxReply) return null;
            try
            {
                reply.SetPos(0);
                if (reply.ReadInt() != Version) return null;
                total = reply.ReadInt(); needs = reply.ReadInt();
                int count = reply.ReadInt();
                // The header must agree with itself. A count of 97 is rejected because it is over
                // MaxRows. A total of 5 with a count of 10 is rejected, and so is a needs value
                // larger than the total.
                if (count < 0 || count > MaxRows || total < count || total > MaxTotal || needs < 0 || needs > total)
                    return null;
                var rows = new List<Row>(count);
                for (int i = 0; i < count; i++)
                {
                    var row = new Row { Kind = reply.ReadInt(), Position = reply.ReadVector3(), Biome = reply.ReadInt(),
                        Living = reply.ReadInt(), Capacity = reply.ReadInt(), WorkOn = reply.ReadBool(),
                        Creator = reply.ReadLong(), Station = reply.ReadInt(), State = reply.ReadInt(),
                        Status = reply.ReadString(), Name = reply.ReadString(), Do = reply.ReadString() };
                    // Any single bad field rejects the whole reply, so Accept never sees a partly
                    // valid list.
                    if (row.Kind < 0 || row.Kind >= LecternCatalog.Kinds || !Finite(row.Position)
                        || row.Living < 0 || row.Living > MaxSpirits || row.Capacity < 0 || row.Capacity > MaxSpirits
                        || row.State < 0 || row.State > 2 || row.Status == null || row.Status.Length > MaxStatus
                        || row.Name == null || row.Name.Length > MaxName || row.Do == null || row.Do.Length > MaxDo)
                        return null;
                    rows.Add(row);
                }
                // Leftover bytes after the last row also reject the reply, so the package must
                // match the written format exactly.
                return reply.GetPos() == reply.Size() ? rows : null;
            }
            catch (Exception error) when (error is System.IO.IOException or System.IO.InvalidDataException
                or ArgumentException or OverflowException or FormatException or System.IO.EndOfStreamException)
            { return null; }
        }
        /// <summary>
        /// Rejects NaN and infinite coordinates, which would break the squared-distance sort and
        /// any use of the position.
        /// </summary>
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y)
            && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        private void ResetWorld()
        {
            // Does nothing while the session is unchanged. On a change it forgets the connections,
            // rate limits, cached rows and any request in progress, and Connect runs again on the
            // next Update.
            if (world == ZNet.instance) return;
            foreach (var peer in peers) peer.Unregister(RpcName);
            peers.Clear();
            answered.Clear();
            world = ZNet.instance;
            all = null;
            discovered.Clear();
            discoveredAt = float.NegativeInfinity;
            Rows = new List<Row>();
            Total = Needs = 0;
            Known = asking = Unanswered = false;
            nextConnections = 0f;
        }
    }
}
