/*
 * Coordinates farm-worker commands between the host and clients over one ZPackage RPC. Each frame
 * every machine walks the spirits and recovery journals it owns, within a time budget, and reports
 * them as pulses. The server turns a pulse into a Command from the journal state, the post, nearby
 * storage and animals, and keeps it in pending until a reply arrives or it expires. A command runs
 * only on the machine that owns the journal: if another peer must execute it, the journal's owner
 * first hands ownership over (Handoff, then HandoffResult), and only then does the executor get
 * Execute and answer with Result. Cargo inventory requests take the same route, checked against
 * the requesting player's character ZDO and an access lease, and end with an InventoryReply or the
 * InventoryCompleted event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fenvelor.Diagnostics;
using Fenvelor.Planting;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Fenvelor.Farming
{
    /// <summary>
    /// A single component whose Instance is set in Awake and cleared in OnDestroy. The server holds
    /// the command table, while every machine sends pulses and runs the commands addressed to it.
    /// </summary>
    internal sealed class FarmHarvestNetwork : MonoBehaviour
    {
        /// <summary>
        /// Work a command asks for. TryRead rejects any value outside Select..Plant, so a new
        /// member must go after Plant or the range check must move with it. InventoryOpen,
        /// InventoryClose, InventoryTake and InventoryPut are the only ones InventoryAction accepts
        /// for cargo requests.
        /// </summary>
        internal enum Action { Select, Reserve, Capture, SettleCapture, Deposit, SettleDeposit, Return, Recover, Drop, Pause, Track, InventoryOpen, InventoryClose, InventoryTake, FitInventory, InventoryPut, SettleExchange, Plant }
        /// <summary>
        /// One unit of work as it travels between peers. Package and TryRead serialise every field
        /// in a fixed order, so adding a field means changing both, along with the size checks in
        /// TryRead.
        /// </summary>
        internal sealed class Command
        {
            /// <summary>
            /// Key of the command in pending and waiting, and the id that results and inventory
            /// replies are matched by.
            /// </summary>
            internal Guid Request;
            /// <summary>
            /// Record is the recovery journal ZDO the command acts on; Target, when set, must be
            /// owned by the executor before the command runs.
            /// </summary>
            internal ZDOID Record, Subject, Post, Worker, Target;
            /// <summary>
            /// Executor is the peer uid that runs the command; Revision must still equal the
            /// journal state's revision when it runs; Until is an expiry in network-time ticks (see
            /// Now).
            /// </summary>
            internal long Executor, Revision, SettingsRevision, LinkRevision, Until;
            internal Action Action;
            /// <summary>
            /// Result text; for cargo writes it is the message shown to the player, and empty on
            /// success.
            /// </summary>
            internal string Reason = "";
            internal bool AbandonedTarget, SharedBoars, SharedWolves, SharedLox, SharedDeer, SharedHens, SharedAsksvin, SharedMoose;
            /// <summary>
            /// Either empty or ItemHashLength bytes; TryRead rejects any other length.
            /// </summary>
            internal byte[] ItemHash = Array.Empty<byte>();
            /// <summary>
            /// Filled by FarmBreedingArea.TryWitnesses when a pulse is built; TryRead accepts at
            /// most 512.
            /// </summary>
            internal FarmBreedingArea.Witness[] Witnesses = Array.Empty<FarmBreedingArea.Witness>();
            /// <summary>
            /// Cargo-only fields: the session, the requester's character, peer uid and player id,
            /// and the slot, grid position and quantity.
            /// </summary>
            internal Guid Session; internal ZDOID Character; internal long Peer, Player; internal int Slot, ItemX, ItemY, Quantity;
        }
        /// <summary>
        /// Server bookkeeping for an in-flight command. Peer is the uid the current stage was sent
        /// to, and AcceptResult accepts replies only from it. Handoff is true while the journal
        /// owner has yet to answer the ownership transfer.
        /// </summary>
        private sealed class Pending { internal Command Command; internal long Peer; internal bool Handoff; }
        /// <summary>
        /// Pulse and Inventory go from client to server; Handoff, Execute and Allowance go from
        /// server to a peer; HandoffResult and Result come back to the server; InventoryReply goes
        /// from server to the requesting client. TryRead rejects values past InventoryReply.
        /// </summary>
        private enum Kind { Pulse, Handoff, HandoffResult, Execute, Result, Inventory, Allowance, InventoryReply }
        /// <summary>
        /// Every peer registers one handler under this name; the Kind inside the package selects
        /// the behaviour.
        /// </summary>
        private const string RpcName = "Fenvelor.Harvest.v8";
        /// <summary>
        /// Upper bound on a cargo slot index; AcceptInventory narrows it further to 5 plus the
        /// worker's work slots.
        /// </summary>
        private const int CargoSlots = 15;
        /// <summary>
        /// InventoryPut must carry exactly this many signature bytes.
        /// </summary>
        private const int ItemHashLength = 32;

        /// <summary>
        /// The ZNet this component is bound to; Tick rebinds and clears all state when
        /// ZNet.instance changes.
        /// </summary>
        private ZNet network;
        /// <summary>
        /// RPC connections with the handler registered; Receive ignores senders outside this set.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Commands the server has dispatched and is waiting on; at most 128, each dropped once its
        /// Until passes.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// Execute commands for this machine whose journal is not yet owned here. Tick runs each
        /// one once ownership arrives, or drops it at Until. Capped at 128.
        /// </summary>
        private readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
        /// <summary>
        /// Per journal, the unscaled time before which AcceptPulse ignores further pulses.
        /// </summary>
        private readonly Dictionary<ZDOID, float> nextPulse = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Census lists per farm anchor, built at most once per frame and returned to
        /// spareSnapshots by RecycleSnapshots.
        /// </summary>
        private readonly Dictionary<Vector3, List<ZDO>> farmSnapshots = new Dictionary<Vector3, List<ZDO>>();
        private readonly Stack<List<ZDO>> spareSnapshots = new Stack<List<ZDO>>();
        /// <summary>
        /// Reused buffer for EnsureRecord's journal search.
        /// </summary>
        private readonly List<ZDO> journals = new List<ZDO>();
        /// <summary>
        /// Measures the pulse loop in Update against PulseBudgetMs.
        /// </summary>
        private readonly Stopwatch pulseClock = new Stopwatch();
        /// <summary>
        /// The cursors are round-robin positions in the loaded spirit and journal lists. requests
        /// counts requests handled since the last Tick or Update, with a cap of 32.
        /// </summary>
        private int spiritCursor, recordCursor, requests;
        // Keep every live worker honest, but spread the checks across frames.
        internal const float PulseVisitsPerSecond = 40f;
        /// <summary>
        /// Largest visit backlog carried between frames, so a long stall cannot set off a burst of
        /// pulses.
        /// </summary>
        internal const float MaxCarry = 8f;
        /// <summary>
        /// Milliseconds Update may spend on pulses in one frame.
        /// </summary>
        internal const double PulseBudgetMs = 4;
        /// <summary>
        /// Fractional and cut-off visits owed from the previous frame.
        /// </summary>
        private float visitCarry;
        /// <summary>
        /// True while any dispatched command names the given post.
        /// </summary>
        internal bool BusyAtFarm(ZDOID post) => pending.Values.Any(p => p.Command.Post == post);
        internal static FarmHarvestNetwork Instance { get; private set; }
        internal event Action<Guid, string> InventoryCompleted;
        /// <summary>
        /// Publishes the instance and runs Tick five times a second, the first run after 0.2
        /// seconds.
        /// </summary>
        private void Awake() { Instance = this; InvokeRepeating(nameof(Tick), 0.2f, 0.2f); }

        /// <summary>
        /// Network time in ticks, the clock that Until values are compared against.
        /// </summary>
        private long Now => network.GetTime().Ticks;

        /// <summary>
        /// Housekeeping run every 0.2 seconds: keeps the RPC registration in step with ready peers,
        /// expires pending commands, and runs or drops waiting ones.
        /// </summary>
        private void Tick()
        {
            using var sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.FarmAndPlant);
            // A new or vanished ZNet makes every registration and command meaningless, so
            // everything is cleared before rebinding.
            if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
            // FarmRecoveryRecord.Ready gates all work, because every command reads journals.
            if (!network || !ZNetScene.instance || ZDOMan.instance == null || !FarmRecoveryRecord.Ready) return;
            // This counter is reset here and in Update, which limits AcceptInventory and
            // AcceptPulse to 32 requests between resets.
            requests = 0;
            // Census lists from the previous frame may be stale, so they go back to the pool.
            RecycleSnapshots();
            var live = new HashSet<ZRpc>();
            foreach (var peer in network.GetPeers().Where(p => p.IsReady()))
            {
                live.Add(peer.m_rpc);
                // HashSet.Add is true only for a new connection, so each RPC registers the handler
                // once.
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // Connections of peers that left or are no longer ready lose the handler; ToArray
            // allows the set to change during the loop.
            foreach (var rpc in connections.Where(r => !live.Contains(r)).ToArray()) { rpc.Unregister(RpcName); connections.Remove(rpc); }
            // A command that never got a reply is forgotten after Until, which frees its journal
            // for new pulses.
            foreach (var id in pending.Where(p => p.Value.Command.Until < Now).Select(p => p.Key).ToArray()) pending.Remove(id);
            foreach (var item in waiting.ToArray())
            {
                // A waiting command runs as soon as ownership of its journal reaches this machine;
                // an expired one is dropped without a reply.
                var c = item.Value; var saved = ZDOMan.instance.GetZDO(c.Record);
                if (c.Until < Now) waiting.Remove(item.Key); else if (saved != null && saved.GetOwner() == ZNet.GetUID()) { waiting.Remove(item.Key); Execute(c); }
            }
            // Stale keys are pruned so the schedule does not keep growing over a long session.
            foreach (var id in nextPulse.Where(p => p.Value + 30f < Time.unscaledTime).Select(p => p.Key).ToArray()) nextPulse.Remove(id);
        }

        /// <summary>
        /// Turns elapsed time plus the carried backlog into a whole number of visits, and returns
        /// the fraction in rest. Negative inputs count as zero and carry is capped at MaxCarry.
        /// Example: dt 0.016 and carry 0.5 give 40 × 0.016 + 0.5 = 1.14, so one visit and rest
        /// 0.14.
        /// </summary>
        internal static int Visits(float dt, float carry, out float rest)
        {
            var total = PulseVisitsPerSecond * Math.Max(0, dt) + Math.Min(Math.Max(0, carry), MaxCarry);
            var visits = (int)total;
            rest = total - visits;
            return visits;
        }
        /// <summary>
        /// Backlog for the next frame: the leftover fraction plus the visits the budget cut off,
        /// capped at MaxCarry. Example: rest 0.14 with 2 unvisited gives 2.14; with 20 unvisited it
        /// gives 8.
        /// </summary>
        internal static float CarryBack(float rest, int unvisited)
            => Math.Min(Math.Max(0, rest) + Math.Max(0, unvisited), MaxCarry);

        // Visits left over when the time budget runs out are carried into the
        // next frame, bounded by MaxCarry.
        private void Update()
        {
            // Runs only once Tick has bound the current ZNet, so no pulse goes out before the RPC
            // handler is registered.
            if (!network || network != ZNet.instance || !ZNetScene.instance || ZDOMan.instance == null || !FarmRecoveryRecord.Ready) return;
            using var sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.FarmAndPlant);
            requests = 0;
            RecycleSnapshots();
            // due is this frame's quota; attempted counts every visit, including those that skip
            // an invalid or unowned entry.
            int due = Visits(Time.deltaTime, visitCarry, out float rest), attempted = 0;
            pulseClock.Restart();
            // Stops at the quota or at PulseBudgetMs, whichever comes first; CarryBack turns the
            // shortfall into carry.
            while (attempted < due && pulseClock.Elapsed.TotalMilliseconds < PulseBudgetMs)
            {
                bool hasSpirits = FarmSpirit.Loaded.Count > 0, hasRecords = FarmRecoveryRecord.Loaded.Count > 0;
                // With nothing loaded the quota counts as met, so no backlog builds up.
                if (!hasSpirits && !hasRecords) { attempted = due; break; }
                // Even attempts visit spirits and odd ones visit journals, so both lists share the
                // quota; when one list is empty, the other gets every visit.
                if (hasSpirits && (attempted % 2 == 0 || !hasRecords))
                {
                    // Taking the modulus before each read keeps the cursor valid if the list has
                    // shrunk since the last frame.
                    spiritCursor %= FarmSpirit.Loaded.Count;
                    var s = FarmSpirit.Loaded[spiritCursor++];
                    // Only the owner of a spirit pulses it, so each spirit is reported by one
                    // machine.
                    if (s && s.View && s.View.IsValid() && s.View.IsOwner()) Pulse(s.View.GetZDO().m_uid);
                }
                else
                {
                    recordCursor %= FarmRecoveryRecord.Loaded.Count;
                    var r = FarmRecoveryRecord.Loaded[recordCursor++];
                    // Journals in the Dead phase are not pulsed.
                    if (r && r.View && r.View.IsValid() && r.View.IsOwner() && FarmRecoveryRecord.Read(r.View.GetZDO())?.Phase != FarmHarvestState.Step.Dead) Pulse(r.View.GetZDO().m_uid);
                }
                attempted++;
            }
            visitCarry = CarryBack(rest, due - attempted);
        }

        /// <summary>
        /// Hands the subject to the server's AcceptPulse: directly when this machine is the server,
        /// otherwise as a Pulse message that carries only the subject id.
        /// </summary>
        private void Pulse(ZDOID subject)
        {
            if (network.IsServer()) AcceptPulse(null, subject);
            else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, new Command { Subject = subject });
        }

        /// <summary>
        /// Entry point for every message. Packages from unknown connections, or packages that fail
        /// TryRead, are dropped. The server handles requests and results; a client acts only on
        /// messages from the server peer.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage package)
        {
            if (!network || network != ZNet.instance || !connections.Contains(sender) || !TryRead(package, out Kind kind, out Command command)) return;
            if (network.IsServer())
            {
                if (kind == Kind.Pulse) AcceptPulse(sender, command.Subject);
                else if (kind == Kind.Inventory) AcceptInventory(sender, command);
                else if (kind == Kind.HandoffResult || kind == Kind.Result) AcceptResult(sender, kind, command);
            }
            else if (network.GetServerPeer()?.m_rpc == sender)
            {
                // Execute commands are parked in waiting (up to 128) until Tick finds the journal
                // owned here.
                if (kind == Kind.InventoryReply) InventoryCompleted?.Invoke(command.Request, command.Reason);
                else if (kind == Kind.Allowance) FarmHarvestAllowance.Handoff(command.Record, command.Executor, command.Request);
                else if (kind == Kind.Handoff) Handoff(command);
                else if (kind == Kind.Execute && waiting.Count < 128) waiting[command.Request] = command;
            }
        }
        /// <summary>
        /// The four cargo actions a player may request through Inventory.
        /// </summary>
        private static bool InventoryAction(Action action)
            => action is Action.InventoryOpen or Action.InventoryClose or Action.InventoryTake or Action.InventoryPut;
        /// <summary>
        /// Client-facing request to open, close, take from or put into a worker's cargo. It returns
        /// false when the worker or session is unusable or the message could not be sent. True
        /// means only that the request went out; the outcome arrives through InventoryCompleted.
        /// </summary>
        internal bool Inventory(FarmSpirit worker, Guid session, Action action, int slot, long revision, ItemDrop.ItemData item = null, int quantity = 0, Guid request = default)
        {
            if (!network || !worker || !worker.View || !worker.View.IsValid() || session == Guid.Empty) return false;
            // A request id supplied by the caller is kept, so the caller can match the
            // InventoryCompleted event to it.
            var command = new Command { Request = request == Guid.Empty ? Guid.NewGuid() : request, Subject = worker.View.GetZDO().m_uid, Session = session, Action = action, Slot = slot, Revision = revision, Quantity = quantity };
            // The item travels as its grid position and its FarmWorkerInventory signature.
            if (item != null) { command.ItemX = item.m_gridPos.x; command.ItemY = item.m_gridPos.y; command.ItemHash = FarmWorkerInventory.Signature(item); }
            if (network.IsServer()) { AcceptInventory(null, command); return true; }
            return Send(network.GetServerPeer()?.m_rpc, Kind.Inventory, command);
        }

        /// <summary>
        /// Checks a cargo request on the server, then routes it the same way as a pulse command.
        /// </summary>
        private void AcceptInventory(ZRpc sender, Command request)
        {
            // Cap the bursts a buggy or hostile client could enqueue in one frame.
            if (++requests > 32 || pending.Count >= 128 || pending.ContainsKey(request.Request) || request.Request == Guid.Empty || request.Session == Guid.Empty || !InventoryAction(request.Action) || request.Quantity < 0 || request.Slot < 0 || request.Slot >= CargoSlots) return;
            // The host's own player has no ZNetPeer; every other caller needs a ready peer.
            // Either way, authority is the values the host reads from the character ZDO below.
            var peer = sender == null ? null : network.GetPeer(sender);
            if (sender != null && (peer == null || !peer.IsReady())) return;
            var local = sender == null ? Player.m_localPlayer : null;
            // uid and sessionPlayer come from the server's own view of the connection, never from
            // the packet.
            long uid = peer != null ? peer.m_uid : local ? ZNet.GetUID() : 0, sessionPlayer = peer != null ? PeerIdentity.Player(peer) : local ? local.GetPlayerID() : 0;
            var character = peer != null ? peer.m_characterID : local ? local.GetZDOID() : ZDOID.None;
            var zdo = ZDOMan.instance.GetZDO(character); var subject = ZDOMan.instance.GetZDO(request.Subject);
            // The request is refused unless the character ZDO is owned by the requester and
            // carries the same player id, and the subject is a spirit that passes
            // FarmStorage.Inside against the character with radius 8.
            if (uid == 0 || sessionPlayer == 0 || zdo == null || zdo.GetOwner() != uid || zdo.GetLong(ZDOVars.s_playerID) != sessionPlayer || subject == null || !WorkerContext.IsSpirit(subject) || !FarmStorage.Inside(subject.GetPosition(), zdo.GetPosition(), 8f)) return;
            // The journal is derived from the spirit, so a lost reference cannot fail to find existing state.
            var record = EnsureRecord(subject); var state = FarmRecoveryRecord.Read(record);
            bool writes = request.Action == Action.InventoryTake || request.Action == Action.InventoryPut;
            // A journal with any command in flight refuses even reads. Slots past 5 plus the work
            // slots are out of range, and writes must name the current revision, so a stale view
            // cannot change a stack that has moved.
            if (state == null || pending.Values.Any(p => p.Command.Record == record.m_uid) || request.Slot >= 5 + FarmWorkerInventory.WorkSlots(state) || writes && state.Revision != request.Revision) { InventoryReply(sender, request, "Inventory changed. Select the stack again."); return; }
            var lease = FarmWorkerInventory.ReadLease(record);
            // Writes also need an active lease matching this session, peer, player and character;
            // open and close do not.
            if (writes && (lease == null || !lease.Active(Now) || !lease.Matches(request.Session, uid, sessionPlayer, character))) { InventoryReply(sender, request, "Access ran out. Open the cargo again."); return; }
            request.Record = record.m_uid; request.Worker = subject.m_uid; request.Target = ZDOID.None; request.Revision = state.Revision;
            // A write runs on the requester's machine with the character as Target, so that
            // machine must own the character. A read runs wherever the journal already is.
            request.Executor = writes ? uid : record.GetOwner();
            if (writes) request.Target = character;
            // Cargo commands expire after 5 seconds of network time.
            request.Character = character; request.Peer = uid; request.Player = sessionPlayer; request.Until = network.GetTime().AddSeconds(5).Ticks;
            // A journal with no owner leaves no one to run the command.
            if (request.Executor == 0) return;
            var work = new Pending { Command = request }; pending.Add(request.Request, work);
            // When the executor is not the journal's owner, the owner is first asked to hand the
            // journal over; otherwise the executor gets Execute directly.
            Dispatch(work, record.GetOwner() != request.Executor ? Kind.Handoff : Kind.Execute, record.GetOwner() != request.Executor ? record.GetOwner() : request.Executor);
        }


        /// <summary>
        /// Turns a pulse into at most one command. The sender must own the spirit or journal it
        /// names, and the journal must have no command in flight and be past its nextPulse time.
        /// The action is then chosen from the journal phase and from the post, storage and animals
        /// around the farm anchor.
        /// </summary>
        private void AcceptPulse(ZRpc sender, ZDOID subjectId)
        {
            using var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Pulse);
            if (++requests > 32 || pending.Count >= 128) return;
            // The server's own pulses have no sender and use its own uid.
            long uid = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            var subject = ZDOMan.instance.GetZDO(subjectId);
            if (uid == 0 || subject == null || subject.GetOwner() != uid) return;
            ZDO record;
            if (WorkerContext.IsSpirit(subject)) record = EnsureRecord(subject);
            else if (subject.GetPrefab() == PrefabHashes.RecoveryRecord) record = subject;
            else return;
            // Only one command per journal may be in flight.
            if (record == null || pending.Values.Any(p => p.Command.Record == record.m_uid))
                return;
            if (nextPulse.TryGetValue(record.m_uid, out float due) && Time.unscaledTime < due) return;
            var state = FarmRecoveryRecord.Read(record);
            if (state == null || state.Phase == FarmHarvestState.Step.Dead) return;
            // The next slot is booked before the early returns below, so a refused pulse is still
            // throttled by PulseInterval.
            nextPulse[record.m_uid] = Time.unscaledTime + PulseInterval(state);
            // Settling phases must continue even while the cargo is open or the post is disabled.
            bool excluded = state.Phase is FarmHarvestState.Step.Captured or FarmHarvestState.Step.Depositing or FarmHarvestState.Step.Dropping or FarmHarvestState.Step.Recovering or FarmHarvestState.Step.Releasing or FarmHarvestState.Step.ReleasePending or FarmHarvestState.Step.Exchanging || PlantWork.NeedsSettlement(state);
            // An open cargo pauses ordinary work, except a carried cargo that still needs fitting.
            if (!excluded && (state.Phase != FarmHarvestState.Step.Carrying || !FarmWorkerInventory.NeedsFitState(state)) && FarmWorkerInventory.IsOpen(record, Now)) return;
            // Reuse the area scan while a farm has several due records in one frame.
            if (!farmSnapshots.TryGetValue(state.Anchor, out var records))
            {
                records = spareSnapshots.Count > 0 ? spareSnapshots.Pop() : new List<ZDO>();
                // If the area is not Ready, no command is made this time and the list goes back to
                // the pool.
                if (FarmCensus.Collect(state.Anchor, 80f, records) != FarmCensus.State.Ready) { records.Clear(); spareSnapshots.Push(records); return; }
                farmSnapshots[state.Anchor] = records;
            }
            // The post and the spirit are looked up by identity in the snapshot; either may be
            // null.
            var post = WorkerContext.FindInRecords(records, "fenvelor.identity.v1", state.Farm, true);
            var worker = WorkerContext.FindInRecords(records, "fenvelor.spirit.token", state.Worker, false);
            if (PlantPostSplit.LegacyTree(state, post)) return;
            // A duplicated post or spirit identity is a corrupt world; leave it alone.
            if (Duplicated(records, state.Farm.ToString("N"), state.Worker.ToString("N"))) return;
            // A worker not linked to the post, or with health at or below zero, counts as
            // abandoned; a worker with no stored health reads as 60.
            bool abandoned = !WorkerContext.Linked(post, worker) || worker.GetFloat(ZDOVars.s_health, 60) <= 0;
            // A planting post only ever runs one command at a time.
            if (WorkerContext.IsPlanting(post) && pending.Values.Any(p => p.Command.Post == post.m_uid)) return;
            // An abandoned worker or a settling phase may still move at a disabled post.
            if (!abandoned && !excluded && PostWork.Disabled(post) && !WorkerJobBoundary.Current(state)) return;
            // Pulse commands expire after 10 seconds of network time.
            var command = new Command { Request = Guid.NewGuid(), Record = record.m_uid, Revision = state.Revision,
                Until = network.GetTime().AddSeconds(10).Ticks, Post = post?.m_uid ?? ZDOID.None, Worker = worker?.m_uid ?? ZDOID.None };
            // The command carries the settings and link revisions it was built against. Planting
            // posts use planting settings; other posts use harvest settings.
            if (WorkerContext.IsPlanting(post) && PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1", null), out var planting))
            {
                command.SettingsRevision = planting.Revision;
                if (FarmStorageState.ReadWork(post, state, out var storagePlant)) command.LinkRevision = storagePlant.Revision;
            }
            else if (post != null && FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings", null), out var settings))
            {
                command.SettingsRevision = settings.Revision;
                if (FarmStorageState.TryRead(post.GetByteArray("fenvelor.storage.v1", null), out var storage)) command.LinkRevision = storage.Revision;
                // One decode over the bounded scan; every breeding record still
                // decides its own fate when the receiver feeds it.
                if (!FarmBreedingArea.TryWitnesses(new FarmBreedingArea.Area { Post = post, Records = records }, out command.Witnesses)) return;
            }
            // Exchanging settles against the exchanging player's loaded character or pauses;
            // Rolling always pauses; Captured, Depositing and the dropping, recovering and
            // releasing phases settle; any other phase goes to planting work or the harvest cycle.
            ZDO target = null;
            if (state.Phase == FarmHarvestState.Step.Exchanging)
            {
                // The exchanging player is looked up among the peers, falling back to the host's
                // local player.
                var owner = PeerIdentity.Find(network.GetPeers(), state.InventoryPlayer);
                var character = owner == null ? (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == state.InventoryPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None) : owner.m_characterID;
                var loaded = ZDOMan.instance.GetZDO(character);
                // The character must be loaded, owned and carry the expected player id; only then
                // is the exchange settled against it.
                if (loaded != null && loaded.GetOwner() != 0 && loaded.GetLong(ZDOVars.s_playerID) == state.InventoryPlayer) { command.Action = Action.SettleExchange; target = loaded; }
                else { command.Action = Action.Pause; command.Reason = "Waiting for the player to settle an inventory transfer"; }
            }
            else if (state.Phase == FarmHarvestState.Step.Rolling) { command.Action = Action.Pause; command.Reason = "Loot roll interrupted — no retry; recovery data retained"; }
            else if (state.Phase == FarmHarvestState.Step.Captured) { command.Action = Action.SettleCapture; target = FarmHarvestWork.Animal(state); command.AbandonedTarget = target == null && ZDOMan.instance.m_deadZDOs.ContainsKey(state.Target); if (target == null && !command.AbandonedTarget) { command.Action = Action.Pause; command.Reason = "Harvest death outcome unresolved — cargo retained"; } }
            else if (state.Phase == FarmHarvestState.Step.Depositing) { command.Action = Action.SettleDeposit; target = FarmStorage.Find(state.ChestPosition, 2f, "fenvelor.storage.identity.v1", state.Chest, state.ChestPrefab); if (target == null) { command.Action = Action.Pause; command.Reason = "Pending deposit chest missing — outcome unresolved; cargo retained"; } }
            else if (state.Phase == FarmHarvestState.Step.Dropping || state.Phase == FarmHarvestState.Step.Recovering || state.Phase is FarmHarvestState.Step.Releasing or FarmHarvestState.Step.ReleasePending) command.Action = Action.Drop;
            else if (!PlantWork.IsWorker(post, state) || !PlantWork.Schedule(record, state, post, worker, abandoned, command, out target)) { if (abandoned) command.Action = Action.Recover; else if (state.Phase == FarmHarvestState.Step.Carrying && FarmWorkerInventory.NeedsFitState(state)) command.Action = Action.FitInventory; else if (state.Phase == FarmHarvestState.Step.Selecting || state.Phase == FarmHarvestState.Step.Approaching || state.Phase == FarmHarvestState.Step.Casting) { if (state.Phase == FarmHarvestState.Step.Casting && Now < state.Until) return; command.Action = state.Phase == FarmHarvestState.Step.Casting ? Action.Capture : Action.Reserve; target = FarmHarvestWork.Animal(state); if (target == null) command.Action = Action.Select; }
                else if (state.Phase == FarmHarvestState.Step.Returning) command.Action = Action.Return;
                else
                {
                    // Without any linked chest there is nowhere to work towards.
                    if (post == null || !FarmStorageState.ReadWork(post, state, out var links) || links.Chests.Count == 0) { command.Action = Action.Pause; command.Reason = "Destination not assigned"; }
                    else { var link = links.Priority(state); target = FarmStorage.FindInRecords(records, "fenvelor.storage.identity.v1", link.Chest, link.Prefab); if (target != null && target.GetOwner() == 0) target = null; command.Action = state.Phase == FarmHarvestState.Step.Idle || state.HarvestMore ? Action.Select : Action.Deposit; if (target == null) { command.Action = Action.Pause; command.Reason = "Linked storage missing / not loaded — approach it or edit links at the shrine"; } else if (command.Action == Action.Deposit && state.Phase == FarmHarvestState.Step.Carrying && (state.LinkRevision != command.LinkRevision || target.GetString("fenvelor.storage.identity.v1", "") != state.Chest.ToString("N") || !string.IsNullOrEmpty(state.Reason) || (worker.GetPosition() - target.GetPosition()).sqrMagnitude > 4f)) command.Action = Action.Track; }
                }
            }
            // Target stays None when nothing was found. In the storage branch above, a chest with
            // no owner counts as missing. A carrying worker that would deposit gets Track instead
            // if the link revision changed, the chest identity differs, a reason is set, or the
            // worker is more than 2 away (squared distance above 4).
            command.Target = target?.m_uid ?? ZDOID.None;
            // Gathering actions at a non-planting post consume the farm-level allowance.
            if (post != null && !WorkerContext.IsPlanting(post))
            {
                // Only one gathering command per post may be in flight, and the allowance ZDO must
                // be owned by this machine. Otherwise its owner is asked to hand it over and the
                // pulse ends.
                if (command.Action is Action.Select or Action.Reserve or Action.Capture)
                {
                    var allowance = FarmHarvestAllowance.FindOrCreate(post, state.Farm); if (allowance == null) return;
                    // The farm Guid rides in the Request field and this machine's uid in Executor;
                    // the receiver passes both to FarmHarvestAllowance.Handoff.
                    if (allowance.GetOwner() != ZNet.GetUID()) { Send(network.GetPeer(allowance.GetOwner())?.m_rpc, Kind.Allowance, new Command { Record = allowance.m_uid, Request = state.Farm, Executor = ZNet.GetUID() }); return; }
                    if (pending.Values.Any(p => p.Command.Post == post.m_uid && p.Command.Action is Action.Select or Action.Reserve or Action.Capture)) return;
                    // The allowance may refuse the action or clear its target; a cleared target
                    // also clears the local target, so the executor choice below falls back.
                    if (!FarmHarvestAllowance.Enter(allowance, post, record, state, command)) return;
                    if (command.Target == ZDOID.None) target = null;
                }
            }
            // The command runs where its target is owned. Without a target it runs on a peer
            // already named in Executor, or else on the journal's owner.
            command.Executor = target?.GetOwner() ?? (command.Executor != 0 ? command.Executor : record.GetOwner());
            if (command.Executor == 0) return;
            var work = new Pending { Command = command }; pending.Add(command.Request, work);
            Dispatch(work, record.GetOwner() != command.Executor ? Kind.Handoff : Kind.Execute, record.GetOwner() != command.Executor ? record.GetOwner() : command.Executor);
        }

        // Busy planting polls fastest; searching or a full chest polls quickly;
        // a paused or idle farm polls once a second.
        internal static float PulseInterval(FarmHarvestState state)
            => state.Planting.Length != 0 && PlantWork.Busy(state) ? .1f
                : PlantWork.Searching(state) || state.Reason == "Storage full — checking the next chest in order" ? .2f
                : !string.IsNullOrEmpty(state.Reason) || state.Phase == FarmHarvestState.Step.Idle && !state.Boars && !state.Wolves && !state.Loxen && !state.Deer && !state.Hens && !state.Asksvin && !state.Moose ? 1f : .2f;

        /// <summary>
        /// True when two different valid ZDOs in the scan share the post's identity string or the
        /// spirit's token; the same uid seen twice is not a duplicate.
        /// </summary>
        internal static bool Duplicated(IList<ZDO> records, string farmIdentity, string workerIdentity)
        {
            ZDO post = null, worker = null;
            foreach (var z in records)
            {
                if (z == null || !z.IsValid()) continue;
                if (WorkerContext.IsPost(z) && z.GetString("fenvelor.identity.v1", "") == farmIdentity) { if (post != null && post.m_uid != z.m_uid) return true; post = z; }
                else if (WorkerContext.IsSpirit(z) && z.GetString("fenvelor.spirit.token", "") == workerIdentity) { if (worker != null && worker.m_uid != z.m_uid) return true; worker = z; }
            }
            return false;
        }


        /// <summary>
        /// Returns every per-farm list to the pool and empties the map, so each frame scans each
        /// farm at most once.
        /// </summary>
        private void RecycleSnapshots()
        {
            foreach (var list in farmSnapshots.Values) { list.Clear(); spareSnapshots.Push(list); }
            farmSnapshots.Clear();
        }

        /// <summary>
        /// Finds or creates the journal for a spirit. It returns null when the spirit lacks its
        /// identities or a census is not Ready. Journals near the anchor are matched by token: one
        /// match is returned, several give null. With no match, a new persistent journal is created
        /// at the anchor, but only if the post found there is linked to this spirit.
        /// </summary>
        private ZDO EnsureRecord(ZDO worker)
        {
            if (!FarmStorage.Identity(worker, "fenvelor.spirit.token", out var token) || !FarmStorage.Identity(worker, "fenvelor.spirit.farm", out var farm)) return null;
            // A missing anchor reads as a NaN vector rather than a real position.
            var anchor = worker.GetVec3("fenvelor.spirit.anchor", new Vector3(float.NaN, 0, 0));
            if (FarmCensus.CollectPrefab(anchor, 2, PrefabHashes.RecoveryRecord, journals) != FarmCensus.State.Ready) return null;
            var candidates = journals.Where(z => z != null && z.IsValid() && z.GetString("fenvelor.harvest.worker.v1", "") == token.ToString("N")).Distinct().ToArray();
            // An existing journal for the token wins; more than one is ambiguous.
            if (candidates.Length != 0) return candidates.Length == 1 ? candidates[0] : null;
            if (FarmCensus.Collect(anchor, 2, out var records) != FarmCensus.State.Ready) return null;
            var post = WorkerContext.FindInRecords(records, "fenvelor.identity.v1", farm, true);
            if (!WorkerContext.Linked(post, worker)) return null;
            var zdo = ZDOMan.instance.CreateNewZDO(anchor, "Fenvelor_RecoveryRecord".GetStableHashCode());
            // Persistent keeps the journal in the saved world.
            zdo.SetPrefab("Fenvelor_RecoveryRecord".GetStableHashCode()); zdo.Persistent = true;
            // The token ties the journal to its spirit.
            zdo.Set("fenvelor.harvest.worker.v1", token.ToString("N"));
            // The first state holds the farm, the token, the anchor and the spirit's position; a
            // planting spirit starts with an empty PlantState.
            FarmRecoveryRecord.Save(zdo, new FarmHarvestState
            {
                Farm = farm,
                Worker = token,
                Anchor = anchor,
                LastPosition = worker.GetPosition(),
                TreeWorker = PlantTwins.IsTree(worker),
                Planting = WorkerContext.IsPlanting(worker) ? new PlantState().Serialize() : Array.Empty<byte>()
            });
            return zdo;
        }

        /// <summary>
        /// Sends a command's next stage to peer and records the stage in work. For this machine it
        /// runs inline: a handoff at once, and Execute at once when the journal is owned here, else
        /// parked in waiting. When waiting is full, Execute runs anyway; ValidRecord then fails on
        /// ownership and only a Result is sent.
        /// </summary>
        private void Dispatch(Pending work, Kind kind, long peer)
        {
            work.Peer = peer; work.Handoff = kind == Kind.Handoff;
            // Work addressed to this machine runs without a round trip, once the record is owned here.
            if (peer == ZNet.GetUID())
            {
                if (kind == Kind.Handoff) Handoff(work.Command);
                else if (ZDOMan.instance.GetZDO(work.Command.Record)?.GetOwner() == ZNet.GetUID() || waiting.Count >= 128) Execute(work.Command);
                else waiting[work.Command.Request] = work.Command;
                return;
            }
            var rpc = network.GetPeer(peer)?.m_rpc;
            // If the peer is gone or the send fails, the command is dropped so the journal can be
            // pulsed again.
            if (rpc == null || !connections.Contains(rpc) || !Send(rpc, kind, work.Command)) pending.Remove(work.Command.Request);
        }
        /// <summary>
        /// Loads the journal and checks that it may be acted on here: current network, not expired,
        /// journal prefab, owned by this machine, same revision as the command, and a token
        /// matching the state's worker. record and state are set before any check runs.
        /// </summary>
        private bool ValidRecord(Command command, out ZDO record, out FarmHarvestState state)
        {
            record = ZDOMan.instance?.GetZDO(command.Record); state = FarmRecoveryRecord.Read(record);
            return network && network == ZNet.instance && command.Until >= Now && record != null && record.GetPrefab() == "Fenvelor_RecoveryRecord".GetStableHashCode()
                && record.GetOwner() == ZNet.GetUID() && state != null && state.Revision == command.Revision
                // A journal whose token does not match its state is not served.
                && record.GetString("fenvelor.harvest.worker.v1", "") == state.Worker.ToString("N");
        }

        /// <summary>
        /// Runs on the journal's owner and moves ownership to the executor, pushing the ZDO to it
        /// first, if the target is unset or already owned by the executor. HandoffResult is sent
        /// whether or not ownership moved. ValidRecord on the executor requires ownership, so
        /// without a transfer the Execute waits there until it expires.
        /// </summary>
        private void Handoff(Command command)
        {
            if (ValidRecord(command, out var record, out _) && command.Executor != 0)
            {
                if (command.Target == ZDOID.None || ZDOMan.instance.GetZDO(command.Target)?.GetOwner() == command.Executor)
                {
                    ZDOMan.instance.ForceSendZDO(command.Executor, record.m_uid);
                    record.SetOwner(command.Executor);
                }
            }
            Reply(Kind.HandoffResult, command);
        }

        /// <summary>
        /// Runs a command on its executor, and every path replies Result. Ownership of the journal,
        /// executor and target is checked again here, since it may have changed after dispatch. For
        /// cargo writes the reason starts as the failure message and is cleared only if the journal
        /// revision advanced, so any refusal or exception reports failure.
        /// </summary>
        private void Execute(Command command)
        {
            if (command.Action is Action.InventoryTake or Action.InventoryPut) command.Reason = "Inventory changed - select the stack again";
            if (ValidRecord(command, out var record, out var state) && command.Executor == ZNet.GetUID())
            {
                if (command.Target == ZDOID.None || ZDOMan.instance.GetZDO(command.Target)?.GetOwner() == command.Executor)
                {
                    try
                    {
                        // A post that blocks farm work refuses the command.
                        if (PostWork.BlocksFarm(ZDOMan.instance.GetZDO(command.Post), command.Action, state)) { Reply(Kind.Result, command); return; }
                        // Select while the worker is still selecting, approaching or casting only
                        // drops the current target and saves.
                        if (command.Action == Action.Select && state.Phase is FarmHarvestState.Step.Selecting or FarmHarvestState.Step.Approaching or FarmHarvestState.Step.Casting)
                        { state.CancelTarget(); FarmRecoveryRecord.Save(record, state); }

                        else if (command.Action == Action.Plant) PlantWork.Execute(record, state, command);
                        else FarmHarvestWork.Execute(record, state, command);
                        if (command.Action is Action.InventoryTake or Action.InventoryPut)
                        {
                            var finished = FarmRecoveryRecord.Read(record); command.Reason = finished != null && finished.Revision > command.Revision ? "" : "Inventory changed - select the stack again";
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure leaves the journal paused with its data kept, if it is still
                        // owned here, and holds off its pulses for 10 seconds.
                        var state2 = FarmRecoveryRecord.Read(record);
                        if (state2 != null && record.GetOwner() == ZNet.GetUID()) FarmHarvestWork.Pause(record, state2, "Operation interrupted — recovery data retained; see log");
                        nextPulse[record.m_uid] = Time.unscaledTime + 10; Logger.LogError("Fenvelor harvest operation " + command.Action + " retained for recovery: " + e);
                    }
                }
            }
            Reply(Kind.Result, command);
        }

        /// <summary>
        /// Results always go to the server, and are handled inline when this machine is the server.
        /// </summary>
        private void Reply(Kind kind, Command command)
        {
            if (network.IsServer()) AcceptResult(null, kind, command);
            else Send(network.GetServerPeer()?.m_rpc, kind, command);
        }
        /// <summary>
        /// Accepts a reply only from the peer the current stage was sent to, and only if request,
        /// journal, revision, executor and action all match the pending entry. HandoffResult moves
        /// the command on to Execute on its executor; Result finishes it and, for cargo writes,
        /// answers the requester. Any other combination is ignored and the entry expires.
        /// </summary>
        private void AcceptResult(ZRpc sender, Kind kind, Command command)
        {
            long uid = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            if (!pending.TryGetValue(command.Request, out var work) || uid != work.Peer || command.Record != work.Command.Record || command.Revision != work.Command.Revision || command.Executor != work.Command.Executor || command.Action != work.Command.Action) return;
            if (work.Handoff && kind == Kind.HandoffResult) { Dispatch(work, Kind.Execute, command.Executor); return; }
            // The requester is answered inline when it is this machine, otherwise through its peer
            // connection.
            if (!work.Handoff && kind == Kind.Result) { pending.Remove(command.Request); if (command.Action is Action.InventoryTake or Action.InventoryPut) InventoryReply(work.Command.Peer == ZNet.GetUID() ? null : network.GetPeer(work.Command.Peer)?.m_rpc, command, command.Reason); }
        }

        /// <summary>
        /// A null recipient means a local listener, which gets the event; otherwise the reason goes
        /// out as an InventoryReply.
        /// </summary>
        private void InventoryReply(ZRpc recipient, Command command, string reason)
        {
            command.Reason = reason;
            if (recipient == null) InventoryCompleted?.Invoke(command.Request, reason);
            else Send(recipient, Kind.InventoryReply, command);
        }

        /// <summary>
        /// False when there is no live connection; callers use this to drop the command.
        /// </summary>
        private static bool Send(ZRpc rpc, Kind kind, Command command)
        {
            if (rpc == null || !rpc.IsConnected()) return false;
            rpc.Invoke(RpcName, Package(kind, command));
            return true;
        }

        /// <summary>
        /// Writes the format number 9, then every Command field in the fixed order TryRead mirrors;
        /// the witness array and the item hash are length-prefixed.
        /// </summary>
        private static ZPackage Package(Kind kind, Command c)
        {
            var p = new ZPackage();
            p.Write(9); p.Write((int)kind); p.Write(c.Request.ToByteArray()); p.Write(c.Record); p.Write(c.Subject); p.Write(c.Post);
            p.Write(c.Worker); p.Write(c.Target); p.Write(c.Executor); p.Write(c.Revision); p.Write(c.SettingsRevision); p.Write(c.LinkRevision); p.Write(c.Until);
            p.Write((int)c.Action); p.Write(c.Reason); p.Write(c.AbandonedTarget);
            p.Write(c.Witnesses.Length);
            foreach (var witness in c.Witnesses) { p.Write(witness.Id); p.Write(witness.Revision); }
            p.Write(c.Session.ToByteArray()); p.Write(c.Character); p.Write(c.Peer); p.Write(c.Player); p.Write(c.Slot); p.Write(c.ItemHash); p.Write(c.Quantity); p.Write(c.ItemX); p.Write(c.ItemY);
            p.Write(c.SharedBoars); p.Write(c.SharedWolves); p.Write(c.SharedLox); p.Write(c.SharedDeer); p.Write(c.SharedHens); p.Write(c.SharedAsksvin); p.Write(c.SharedMoose);
            return p;
        }
        private static bool TryRead(ZPackage p, out Kind kind, out Command command)
        {
            kind = Kind.Pulse; command = null;
            // Packages outside 190 to 9000 bytes are rejected before any read.
            if (p == null || p.Size() < 190 || p.Size() > 9000) return false;
            // Only read errors are caught and treated as a failed read; any other exception
            // propagates.
            try
            {
                // A different format number is refused.
                p.SetPos(0); if (p.ReadInt() != 9) return false; kind = (Kind)p.ReadInt();
                var c = new Command { Request = FarmHarvestState.ReadGuid(p), Record = p.ReadZDOID(), Subject = p.ReadZDOID(), Post = p.ReadZDOID(), Worker = p.ReadZDOID(), Target = p.ReadZDOID(), Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(), LinkRevision = p.ReadLong(), Until = p.ReadLong(), Action = (Action)p.ReadInt(), Reason = p.ReadString(), AbandonedTarget = p.ReadBool() };
                int witnesses = p.ReadInt();
                // The witness vector is paid for before any per-element read asks for its bytes.
                if (witnesses < 0 || witnesses > 512 || p.Size() - p.GetPos() < witnesses * 16 + 64) return false;
                c.Witnesses = new FarmBreedingArea.Witness[witnesses];
                for (int i = 0; i < witnesses; i++) c.Witnesses[i] = new FarmBreedingArea.Witness { Id = p.ReadZDOID(), Revision = p.ReadUInt() };
                c.Session = FarmHarvestState.ReadGuid(p); c.Character = p.ReadZDOID(); c.Peer = p.ReadLong(); c.Player = p.ReadLong(); c.Slot = p.ReadInt(); int hash = p.ReadInt();
                // After the hash length, exactly that many bytes plus 19 must remain: Quantity,
                // ItemX and ItemY (4 each) and the seven shared flags (1 each). Extra or missing
                // bytes fail the read.
                if ((hash != 0 && hash != ItemHashLength) || p.Size() - p.GetPos() != hash + 19) return false;
                c.ItemHash = p.ReadByteArray(hash); c.Quantity = p.ReadInt();
                if (c.Quantity < 0) return false;
                c.ItemX = p.ReadInt(); c.ItemY = p.ReadInt();
                // Each shared flag is one byte that must be 0 or 1.
                int boars = p.ReadByte(), wolves = p.ReadByte(); if (boars > 1 || wolves > 1) return false;
                c.SharedBoars = boars == 1; c.SharedWolves = wolves == 1;
                int loxen = p.ReadByte(); if (loxen > 1) return false;
                c.SharedLox = loxen == 1;
                int deer = p.ReadByte(); if (deer > 1) return false;
                c.SharedDeer = deer == 1;
                int hens = p.ReadByte(), asksvin = p.ReadByte(), moose = p.ReadByte();
                if (hens > 1 || asksvin > 1 || moose > 1) return false;
                c.SharedHens = hens == 1; c.SharedAsksvin = asksvin == 1; c.SharedMoose = moose == 1;
                // Final checks: kind and action within their enums, non-negative revisions, Until
                // a valid tick count, a reason of at most 256 characters, slot below CargoSlots,
                // grid position 0 to 127, and a full hash for InventoryPut. Relayed kinds need
                // request, journal and executor; Inventory needs request, subject, session and a
                // cargo action.
                if (kind < Kind.Pulse || kind > Kind.InventoryReply || c.Action < Action.Select || c.Action > Action.Plant || c.Revision < 0 || c.SettingsRevision < 0 || c.LinkRevision < 0 || c.Until < 0 || c.Until > DateTime.MaxValue.Ticks || c.Reason.Length > 256 || c.Slot < 0 || c.Slot >= CargoSlots || c.ItemX < 0 || c.ItemX > 127 || c.ItemY < 0 || c.ItemY > 127 || c.Action == Action.InventoryPut && hash != ItemHashLength || kind != Kind.Pulse && kind != Kind.Inventory && kind != Kind.InventoryReply && (c.Request == Guid.Empty || c.Record == ZDOID.None || c.Executor == 0) || kind == Kind.Inventory && (c.Request == Guid.Empty || c.Subject == ZDOID.None || c.Session == Guid.Empty || !InventoryAction(c.Action)))
                    return false;
                command = c; return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is OverflowException) { return false; }
        }
        /// <summary>
        /// Removes the handler from every known connection and forgets all commands, schedules and
        /// snapshots.
        /// </summary>
        private void Clear()
        {
            foreach (var rpc in connections) rpc.Unregister(RpcName);
            connections.Clear(); pending.Clear(); waiting.Clear(); nextPulse.Clear(); farmSnapshots.Clear();
        }
        /// <summary>
        /// Stops Tick, drops all state, and clears Instance only if it still points here.
        /// </summary>
        private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
    }
}
