/*
 * Coordinates farm worker jobs across the network. The server decides each job, and the peer that
 * owns the worker's recovery record and its target ZDO runs it. Every 0.2 s, Tick pulses up to
 * four owned worker spirits and four owned recovery records. The server turns each pulse
 * (AcceptPulse) or inventory request (AcceptInventory) into a Command and stores it in pending.
 * Dispatch then sends it straight to the executor, or first to the record owner, who hands
 * ownership over before execution. Execute and Handoff report back through Reply, and AcceptResult
 * matches each reply against pending before advancing or closing the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Diagnostics;
using Fenvelor.Planting;
using UnityEngine;
namespace Fenvelor.Farming
{
    internal sealed class FarmHarvestNetwork : MonoBehaviour
    {
        private const string RpcName = "Fenvelor.Harvest.v7";
        /// <summary>
        /// Message kinds on the single RPC. Pulse and Inventory go from clients to the server.
        /// Handoff, Execute, Allowance and InventoryReply go from the server to clients.
        /// HandoffResult and Result come back to the server.
        /// </summary>
        private enum Kind { Pulse, Handoff, HandoffResult, Execute, Result, Inventory, Allowance, InventoryReply }
        /// <summary>
        /// Server-side record of one dispatched command. Peer is the peer expected to answer, and
        /// Handoff marks that a HandoffResult is awaited before the Execute step is sent.
        /// </summary>
        private sealed class Pending { internal Command Command; internal long Peer; internal bool Handoff; }
        internal enum Action { Select, Reserve, Capture, SettleCapture, Deposit, SettleDeposit, Return, Recover, Drop, Pause, Track, InventoryOpen, InventoryClose, InventoryTake, FitInventory, InventoryPut, SettleExchange, Plant }
        /// <summary>
        /// One wire payload serves every message kind, so most fields are unused for a given kind.
        /// Until is in network-time ticks, and every peer rejects the command once it has passed.
        /// </summary>
        internal sealed class Command { internal Guid Request; internal ZDOID Record, Subject, Post, Worker, Target; internal long Executor, Revision, SettingsRevision, LinkRevision, Until; internal Action Action; internal string Reason = ""; internal bool AbandonedTarget, SharedBoars, SharedWolves, SharedLox, SharedDeer; internal Guid Session; internal ZDOID Character; internal long Peer, Player; internal int Slot, ItemX, ItemY, Quantity; internal byte[] ItemHash = Array.Empty<byte>(); internal FarmBreedingArea.Witness[] Witnesses = Array.Empty<FarmBreedingArea.Witness>(); }
        /// <summary>
        /// RPC endpoints on which the Receive handler is currently registered, kept in step with
        /// the ready peers by Tick.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Server-side in-flight commands keyed by request id. A record, and for selection actions
        /// a post, is never given a second command while one is here, and at most 128 entries are
        /// accepted.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// Client-side Execute commands received before this peer owns the target record. Tick runs
        /// each one once ownership arrives, or drops it after Until.
        /// </summary>
        private readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
        /// <summary>
        /// Earliest unscaled time at which each record may be scheduled again. It throttles pulses,
        /// and entries more than 30 s past due are pruned.
        /// </summary>
        private readonly Dictionary<ZDOID, float> nextPulse = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Census results keyed by farm anchor, reused by every pulse for the same anchor within
        /// one tick and recycled at the start of the next.
        /// </summary>
        private readonly Dictionary<Vector3, List<ZDO>> farmSnapshots = new Dictionary<Vector3, List<ZDO>>();
        /// <summary>
        /// Pool of cleared lists so that snapshot lists are reused across ticks instead of
        /// reallocated.
        /// </summary>
        private readonly Stack<List<ZDO>> spareSnapshots = new Stack<List<ZDO>>();
        /// <summary>
        /// Reusable buffer that EnsureRecord fills with nearby recovery records.
        /// </summary>
        private readonly List<ZDO> journals = new List<ZDO>();
        /// <summary>
        /// True while any in-flight command names the given post.
        /// </summary>
        internal bool BusyAtFarm(ZDOID post) => pending.Values.Any(p => p.Command.Post == post);
        internal static FarmHarvestNetwork Instance { get; private set; }
        internal event Action<Guid, string> InventoryCompleted;
        private ZNet network;
        /// <summary>
        /// requests counts accepted pulses and inventory requests in the current tick, so that at
        /// most 32 are handled per 0.2 s tick.
        /// </summary>
        private int spiritCursor, recordCursor, requests;
        /// <summary>
        /// Starts the 0.2 s Tick loop, with the first call after 0.2 s.
        /// </summary>
        private void Awake() { Instance = this; InvokeRepeating(nameof(Tick), .20f, .20f); }
        /// <summary>
        /// Network time in ticks, the same unit as Command.Until.
        /// </summary>
        private long Now => network.GetTime().Ticks;
        private void Tick()
        {
            using var _lap = new RuntimePerformance.Sample(RuntimePerformance.Loop.FarmAndPlant);
            // A new ZNet instance means a new session, so state tied to the old connections is
            // discarded before adopting it.
            if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
            if (!network || !ZNetScene.instance || ZDOMan.instance == null || !FarmRecoveryRecord.Ready) return;
            // Resetting the per-tick budget and the snapshot cache here limits both to one tick.
            requests = 0; RecycleSnapshots();
            var live = new HashSet<ZRpc>();
            // Registers the handler once per newly ready peer. HashSet.Add returns false for peers
            // that are already known.
            foreach (var peer in network.GetPeers().Where(p => p.IsReady())) { live.Add(peer.m_rpc); if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive); }
            // Peers that are no longer ready lose the handler, so stale endpoints cannot deliver
            // messages.
            foreach (var rpc in connections.Where(r => !live.Contains(r)).ToArray()) { rpc.Unregister(RpcName); connections.Remove(rpc); }
            // Expired server commands are forgotten, which frees their record for the next pulse
            // even if no reply ever arrived.
            foreach (var id in pending.Where(p => p.Value.Command.Until < Now).Select(p => p.Key).ToArray()) pending.Remove(id);
            // Iterates a copy because entries are removed during the loop.
            foreach (var wanted in waiting.ToArray())
            {
                var command = wanted.Value; var found = ZDOMan.instance.GetZDO(command.Record);
                // An expired command is dropped even if its record is present. Otherwise it runs
                // only once this peer owns the record, which a handoff may grant a tick or more
                // later.
                if (command.Until < Now) waiting.Remove(wanted.Key);
                else if (found != null && found.GetOwner() == ZNet.GetUID()) { waiting.Remove(wanted.Key); Execute(command); }
            }
            // Round-robin over loaded spirits, four per tick; the modulo keeps the cursor valid
            // after the list shrinks. Only spirits this peer owns are pulsed, because AcceptPulse
            // rejects subjects not owned by the sender.
            for (var i = 0; i < Math.Min(4, FarmSpirit.Loaded.Count); i++)
            { spiritCursor %= FarmSpirit.Loaded.Count; var worker = FarmSpirit.Loaded[spiritCursor++]; if (worker && worker.View && worker.View.IsValid() && worker.View.IsOwner()) Pulse(worker.View.GetZDO().m_uid); }
            for (var i = 0; i < Math.Min(4, FarmRecoveryRecord.Loaded.Count); i++)
            {
                recordCursor %= FarmRecoveryRecord.Loaded.Count;
                var journal = FarmRecoveryRecord.Loaded[recordCursor++];
                // Recovery records in the Dead phase are skipped, as AcceptPulse would ignore them
                // anyway.
                if (journal && journal.View && journal.View.IsValid() && journal.View.IsOwner() && FarmRecoveryRecord.Read(journal.View.GetZDO())?.Phase != FarmHarvestState.Step.Dead) Pulse(journal.View.GetZDO().m_uid);
            }
            // Keeps nextPulse from growing with records that have not been pulsed for a while.
            foreach (var id in nextPulse.Where(p => p.Value + 30f < Time.unscaledTime).Select(p => p.Key).ToArray()) nextPulse.Remove(id);
        }
        /// <summary>
        /// The server schedules its own pulses directly. A client sends only the subject id, and
        /// the server derives the rest from shared ZDO data.
        /// </summary>
        private void Pulse(ZDOID subject) { if (network.IsServer()) AcceptPulse(null, subject); else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, new Command { Subject = subject }); }
        private void Receive(ZRpc sender, ZPackage package)
        {
            // Drops messages from unregistered endpoints, after a ZNet change, or that fail
            // TryRead's validation.
            if (!network || network != ZNet.instance || !connections.Contains(sender) || !TryRead(package, out var kind, out var command)) return;
            // The server accepts only the request and reply kinds. A client acts only on messages
            // that come from its server peer.
            if (network.IsServer())
            {
                if (kind == Kind.Pulse) AcceptPulse(sender, command.Subject);
                else if (kind == Kind.Inventory) AcceptInventory(sender, command);
                else if (kind is Kind.HandoffResult or Kind.Result) AcceptResult(sender, kind, command);
            }
            else if (network.GetServerPeer()?.m_rpc == sender)
            {
                if (kind == Kind.InventoryReply) InventoryCompleted?.Invoke(command.Request, command.Reason);
                else if (kind == Kind.Allowance) FarmHarvestAllowance.Handoff(command.Record, command.Executor, command.Request);
                else if (kind == Kind.Handoff) Handoff(command);
                else if (kind == Kind.Execute && waiting.Count < 128) waiting[command.Request] = command;
            }
        }
        private static bool InventoryAction(Action action) => action is Action.InventoryOpen or Action.InventoryClose or Action.InventoryTake or Action.InventoryPut;
        /// <summary>
        /// Client entry point for cargo access. It returns false when the worker or session is
        /// invalid or the send fails. On the server, the request is handled in place and the result
        /// arrives later through InventoryCompleted either way.
        /// </summary>
        internal bool Inventory(FarmSpirit worker, Guid session, Action action, int slot, long revision, ItemDrop.ItemData item = null, int quantity = 0, Guid request = default)
        {
            if (!network || !worker || !worker.View || !worker.View.IsValid() || session == Guid.Empty) return false;
            var command = new Command { Request = request == default ? Guid.NewGuid() : request, Subject = worker.View.GetZDO().m_uid, Session = session, Action = action, Slot = slot, Revision = revision, Quantity = quantity };
            // Take and Put identify the stack by grid position plus a signature, so the executor
            // can detect that the stack has changed.
            if (item != null) { command.ItemX = item.m_gridPos.x; command.ItemY = item.m_gridPos.y; command.ItemHash = FarmWorkerInventory.Signature(item); }
            if (network.IsServer()) { AcceptInventory(null, command); return true; }
            return Send(network.GetServerPeer()?.m_rpc, Kind.Inventory, command);
        }
        private void AcceptInventory(ZRpc sender, Command request)
        {
            // The cheap checks come first. The per-tick budget is consumed even by rejected
            // requests, and duplicate request ids are ignored. Slots are limited to 0–10 here and
            // narrowed further by the worker state below.
            if (++requests > 32 || pending.Count >= 128 || pending.ContainsKey(request.Request) || request.Request == Guid.Empty || request.Session == Guid.Empty || !InventoryAction(request.Action) || request.Quantity < 0 || request.Slot < 0 || request.Slot >= 11) return;
            // sender null means the request came from the server's own local player. In that case
            // identity comes from Player.m_localPlayer instead of a peer.
            var request_peer = sender == null ? null : network.GetPeer(sender);
            if (sender != null && (request_peer == null || !request_peer.IsReady())) return;
            var local = sender != null ? null : Player.m_localPlayer;
            var peerUid = request_peer != null ? request_peer.m_uid : local ? ZNet.GetUID() : 0L;
            var playerId = request_peer != null ? PeerIdentity.Player(request_peer) : local ? local.GetPlayerID() : 0L;
            var playerCharacter = request_peer != null ? request_peer.m_characterID : local ? local.GetZDOID() : ZDOID.None;
            var owner = ZDOMan.instance.GetZDO(playerCharacter);
            var spirit = ZDOMan.instance.GetZDO(request.Subject);
            // The requester must own their character ZDO, that ZDO's player id must match, and the
            // spirit must be within 8 units of the character.
            if (peerUid == 0 || playerId == 0 || owner == null || owner.GetOwner() != peerUid || owner.GetLong(ZDOVars.s_playerID) != playerId || spirit == null || !WorkerContext.IsSpirit(spirit) || !FarmStorage.Inside(spirit.GetPosition(), owner.GetPosition(), 8f)) return;
            var journal = EnsureRecord(spirit);
            var state = FarmRecoveryRecord.Read(journal);
            var accessRequest = request.Action is Action.InventoryTake or Action.InventoryPut;
            // The request is refused if another command is in flight for the record, if the slot
            // is beyond 5 plus the worker's work slots (for example, 2 work slots allow slots
            // 0–6), or if a Take or Put was prepared against an older revision.
            if (state == null || pending.Values.Any(p => p.Command.Record == journal.m_uid) || request.Slot >= 5 + FarmWorkerInventory.WorkSlots(state)
                || accessRequest && state.Revision != request.Revision) { InventoryReply(sender, request, "Inventory changed. Select the stack again."); return; }
            var lease = FarmWorkerInventory.ReadLease(journal);
            // Take and Put also need an unexpired lease for this same session, peer, player and
            // character. Open and Close do not.
            if (accessRequest && (lease == null || !lease.Active(Now) || !lease.Matches(request.Session, peerUid, playerId, playerCharacter)))
            { InventoryReply(sender, request, "Access ran out. Open the cargo again."); return; }
            request.Record = journal.m_uid; request.Worker = spirit.m_uid;
            // Take and Put move items to or from the player's character, so they target that
            // character and run on the requester's peer. The other actions run on the current
            // record owner.
            request.Target = accessRequest ? playerCharacter : ZDOID.None;
            request.Revision = state.Revision; request.Executor = accessRequest ? peerUid : journal.GetOwner();
            request.Character = playerCharacter; request.Peer = peerUid; request.Player = playerId;
            // The 5 s lifetime applies both to pending expiry here and to validity checks on the
            // executor.
            request.Until = network.GetTime().AddSeconds(5).Ticks; if (request.Executor == 0) return;
            var work = new Pending { Command = request }; pending.Add(request.Request, work);
            // If the record owner is already the executor, Execute is sent directly. Otherwise the
            // owner first gets a Handoff to pass the record to the executor.
            Dispatch(work, journal.GetOwner() == request.Executor ? Kind.Execute : Kind.Handoff, journal.GetOwner() == request.Executor ? request.Executor : journal.GetOwner());
        }
        private void AcceptPulse(ZRpc sender, ZDOID subjectId)
        {
            using var _lap = new RuntimePerformance.PartSample(RuntimePerformance.Part.Pulse);
            // Shares the per-tick budget and the pending cap with inventory requests.
            if (++requests > 32 || pending.Count >= 128) return;
            var peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            var subject = ZDOMan.instance.GetZDO(subjectId);
            // Only the peer that owns a spirit or record may trigger its scheduling.
            if (peer == 0 || subject == null || subject.GetOwner() != peer) return;
            ZDO record;
            // A spirit pulse is mapped to its recovery record and creates one if needed. A record
            // pulse uses the record itself.
            if (WorkerContext.IsSpirit(subject)) record = EnsureRecord(subject);
            else if (subject.GetPrefab() == PrefabHashes.RecoveryRecord) record = subject;
            else return;
            if (record == null || pending.Values.Any(p => p.Command.Record == record.m_uid)) return;
            if (nextPulse.TryGetValue(record.m_uid, out var retry) && Time.unscaledTime < retry) return;
            var state = FarmRecoveryRecord.Read(record);
            if (state == null || state.Phase == FarmHarvestState.Step.Dead) return;
            // The retry time is set before any early return below, so a record that cannot be
            // scheduled now waits a full interval before it is tried again.
            nextPulse[record.m_uid] = Time.unscaledTime + PulseInterval(state);
            // Phases in which an outcome is half applied and must be settled take priority over
            // new work, as do planting outcomes awaiting settlement.
            var due = state.Phase is FarmHarvestState.Step.Captured or FarmHarvestState.Step.Depositing or FarmHarvestState.Step.Dropping or FarmHarvestState.Step.Recovering
                or FarmHarvestState.Step.Releasing or FarmHarvestState.Step.ReleasePending or FarmHarvestState.Step.Exchanging
                || PlantWork.NeedsSettlement(state);
            // Work that is not due is scheduled only while the worker's cargo is not open, so
            // inventory access is not raced by new jobs.
            if (due || state.Phase == FarmHarvestState.Step.Carrying && FarmWorkerInventory.NeedsFitState(state) || !FarmWorkerInventory.IsOpen(record, Now))
            {
                if (!farmSnapshots.TryGetValue(state.Anchor, out var snapshot))
                {
                    snapshot = spareSnapshots.Count > 0 ? spareSnapshots.Pop() : new List<ZDO>();
                    // An incomplete census abandons the pulse, because later checks (duplicates,
                    // witnesses, storage lookup) need the full set of nearby records. The list
                    // goes back to the pool.
                    if (FarmCensus.Collect(state.Anchor, 80f, snapshot) != FarmCensus.Result.Complete) { snapshot.Clear(); spareSnapshots.Push(snapshot); return; }
                    farmSnapshots[state.Anchor] = snapshot;
                }
                var post = WorkerContext.FindInRecords(snapshot, "fenvelor.identity.v1", state.Farm, true);
                var worker = WorkerContext.FindInRecords(snapshot, "fenvelor.spirit.token", state.Worker, false);
                if (PlantPostSplit.LegacyTree(state, post)) return;
                // When two distinct posts or spirits carry the same identity, the pulse does
                // nothing, rather than risk acting on the wrong one.
                if (Duplicated(snapshot, state.Farm.ToString("N"), state.Worker.ToString("N"))) return;
                // A worker with zero or less health counts as unlinked, which routes it to Recover
                // below.
                var linked = WorkerContext.Linked(post, worker) && worker.GetFloat(ZDOVars.s_health, 60f) > 0f;
                if (WorkerContext.IsPlanting(post) && pending.Values.Any(p => p.Command.Post == post.m_uid)) return;
                // A disabled post pauses a linked worker only at a job boundary. Settlement work
                // that is due still runs.
                if (linked && !due && PostWork.Disabled(post) && !WorkerJobBoundary.Current(state)) return;
                // Ten seconds covers the longer chain of Handoff then Execute.
                var command = new Command { Request = Guid.NewGuid(), Record = record.m_uid, Revision = state.Revision, Until = network.GetTime().AddSeconds(10).Ticks, Post = post?.m_uid ?? ZDOID.None, Worker = worker != null ? worker.m_uid : ZDOID.None };
                // The settings and link revisions carried by the command let the executor see
                // whether the post's configuration changed after scheduling.
                if (WorkerContext.IsPlanting(post) && PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1"), out var plantSettings)) { command.SettingsRevision = plantSettings.Revision; if (FarmStorageState.ReadWork(post, state, out var plantLinks)) command.LinkRevision = plantLinks.Revision; }
                else if (post != null && FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings"), out var settings))
                {
                    command.SettingsRevision = settings.Revision; if (FarmStorageState.TryRead(post.GetByteArray("fenvelor.storage.v1"), out var legacy)) command.LinkRevision = legacy.Revision;
                    // Breeding-area witnesses are required for harvest posts. If they cannot be
                    // gathered, the whole pulse is abandoned.
                    if (!FarmBreedingArea.TryWitnesses(new FarmBreedingArea.Area { Post = post, Records = snapshot }, out command.Witnesses)) return;
                }
                ZDO target = null;
                // Phases are checked in priority order. Unfinished transfers, rolls, captures,
                // deposits and drops are settled before any planting or harvesting is scheduled.
                if (state.Phase == FarmHarvestState.Step.Exchanging)
                {
                    var playerPeer = PeerIdentity.Find(network.GetPeers(), state.InventoryPlayer);
                    // The inventory player is looked up among the peers first. The server's own
                    // local player counts only if its id matches.
                    var playerCharacter = playerPeer != null ? playerPeer.m_characterID : Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == state.InventoryPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
                    target = ZDOMan.instance.GetZDO(playerCharacter);
                    // Settling an exchange needs the player's character loaded, owned and carrying
                    // the matching player id. Otherwise the worker pauses with a reason shown to
                    // players.
                    if (target != null && target.GetOwner() != 0 && target.GetLong(ZDOVars.s_playerID) == state.InventoryPlayer) command.Action = Action.SettleExchange;
                    else { target = null; command.Action = Action.Pause; command.Reason = "Waiting for the player to settle an inventory transfer"; }
                }
                else if (state.Phase == FarmHarvestState.Step.Rolling) { command.Action = Action.Pause; command.Reason = "Loot roll interrupted — no retry; recovery data retained"; }
                else if (state.Phase == FarmHarvestState.Step.Captured)
                {
                    command.Action = Action.SettleCapture; target = FarmHarvestWork.Animal(state);
                    // A missing animal whose ZDO is listed as dead is settled as abandoned. One
                    // that is merely not loaded leaves the outcome open and pauses.
                    command.AbandonedTarget = target == null && ZDOMan.instance.m_deadZDOs.ContainsKey(state.Target);
                    if (target == null && !command.AbandonedTarget) { command.Action = Action.Pause; command.Reason = "Harvest death outcome unresolved — cargo retained"; }
                }
                else if (state.Phase == FarmHarvestState.Step.Depositing)
                {
                    command.Action = Action.SettleDeposit;
                    target = FarmStorage.Find(state.ChestPosition, 2f, "fenvelor.storage.identity.v1", state.Chest, state.ChestPrefab);
                    if (target == null) { command.Action = Action.Pause; command.Reason = "Pending deposit chest missing — outcome unresolved; cargo retained"; }
                }
                else if (state.Phase == FarmHarvestState.Step.Dropping || state.Phase == FarmHarvestState.Step.Recovering || state.Phase == FarmHarvestState.Step.Releasing || state.Phase == FarmHarvestState.Step.ReleasePending) command.Action = Action.Drop;
                else if (!PlantWork.IsWorker(post, state) || !PlantWork.Schedule(record, state, post, worker, !linked, command, out target))
                {
                    if (!linked) command.Action = Action.Recover;
                    else if (state.Phase == FarmHarvestState.Step.Carrying && FarmWorkerInventory.NeedsFitState(state)) command.Action = Action.FitInventory;
                    else if (state.Phase is FarmHarvestState.Step.Selecting or FarmHarvestState.Step.Approaching or FarmHarvestState.Step.Casting)
                    {
                        // A cast still in progress is left alone until state.Until passes, and
                        // then it is scheduled as Capture.
                        if (state.Phase == FarmHarvestState.Step.Casting && Now < state.Until) return;
                        command.Action = state.Phase == FarmHarvestState.Step.Casting ? Action.Capture : Action.Reserve; target = FarmHarvestWork.Animal(state);
                        // Losing the reserved animal falls back to selecting a new one.
                        if (target == null) command.Action = Action.Select;
                    }
                    else if (state.Phase == FarmHarvestState.Step.Returning) command.Action = Action.Return;
                    else
                    {
                        FarmStorageState storage = null;
                        // Carrying and idle workers need at least one linked chest.
                        if (post == null || !FarmStorageState.ReadWork(post, state, out storage) || storage.Chests.Count == 0) { command.Action = Action.Pause; command.Reason = "Destination not assigned"; }
                        else
                        {
                            // The chest is picked by the storage's priority for this state. A
                            // chest with no owner counts as missing, because the command could
                            // have no executor.
                            var link = storage.Priority(state);
                            target = FarmStorage.FindInRecords(snapshot, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
                            if (target != null && target.GetOwner() == 0) target = null;
                            // Idle workers, and workers set to harvest more, select another
                            // animal. Otherwise the cargo is deposited.
                            command.Action = state.Phase == FarmHarvestState.Step.Idle || state.HarvestMore ? Action.Select : Action.Deposit;
                            if (target == null) { command.Action = Action.Pause; command.Reason = "Linked storage missing / not loaded — approach it or edit links at the shrine"; }
                            else if (command.Action == Action.Deposit && state.Phase == FarmHarvestState.Step.Carrying) { if (state.LinkRevision != command.LinkRevision || target.GetString("fenvelor.storage.identity.v1") != state.Chest.ToString("N") || !string.IsNullOrEmpty(state.Reason) || (worker.GetPosition() - target.GetPosition()).sqrMagnitude > 4f) command.Action = Action.Track; }
                        }
                    }
                }
                command.Target = target?.m_uid ?? ZDOID.None;
                // Harvest selection is gated by a per-farm allowance ZDO that the server must own.
                // If another peer owns it, that peer is asked to hand it over, and the pulse
                // retries later.
                if (post != null && !WorkerContext.IsPlanting(post) && (command.Action is Action.Select or Action.Reserve or Action.Capture))
                {
                    var authority = FarmHarvestAllowance.FindOrCreate(post, state.Farm); if (authority == null) return;
                    if (authority.GetOwner() != ZNet.GetUID()) { Send(network.GetPeer(authority.GetOwner())?.m_rpc, Kind.Allowance, new Command { Record = authority.m_uid, Request = state.Farm, Executor = ZNet.GetUID() }); return; }
                    // Only one selection-type command is in flight per post at a time.
                    if (pending.Values.Any(p => p.Command.Post == post.m_uid && (p.Command.Action is Action.Select or Action.Reserve or Action.Capture))) return;
                    // Enter may refuse the command, or clear its target. A cleared target also
                    // drops the target ZDO, so the executor falls back to the record owner.
                    if (!FarmHarvestAllowance.Enter(authority, post, record, state, command)) return; if (command.Target == ZDOID.None) target = null;
                }
                // The target owner executes, because the command changes the target. Example: a
                // chest owned by peer A makes A the executor even when the record is owned by peer
                // B, in which case B first gets a Handoff.
                command.Executor = target?.GetOwner() ?? (command.Executor != 0 ? command.Executor : record.GetOwner());
                // No owner means no peer can run the command, so nothing is recorded.
                if (command.Executor == 0) return;
                var work = new Pending { Command = command }; pending.Add(command.Request, work);
                Dispatch(work, record.GetOwner() == command.Executor ? Kind.Execute : Kind.Handoff, record.GetOwner() == command.Executor ? command.Executor : record.GetOwner());
            }
        }
        /// <summary>
        /// Rescheduling delay in seconds. A planting worker that is busy gets 0.1. Otherwise it
        /// gets 0.2 when searching, when storage is full, or when there is no reason and the worker
        /// is either not idle or has an animal flag set. Example: an idle worker with no flags and
        /// no reason gets 1.
        /// </summary>
        internal static float PulseInterval(FarmHarvestState state) => state.Planting.Length == 0 || !PlantWork.Busy(state) ? PlantWork.Searching(state) || state.Reason == "Storage full — checking the next chest in order" || string.IsNullOrEmpty(state.Reason) && (state.Phase != FarmHarvestState.Step.Idle || state.Boars || state.Wolves || state.Loxen || state.Deer) ? .2f : 1f : .1f;
        /// <summary>
        /// True when two distinct valid ZDOs carry the same post identity, or two carry the same
        /// spirit token. Invalid and null entries are ignored.
        /// </summary>
        internal static bool Duplicated(IList<ZDO> records, string farmIdentity, string workerIdentity)
        {
            ZDO farm = null, worker = null;
            foreach (var record in records)
            {
                if (record == null || !record.IsValid()) continue;
                if (WorkerContext.IsPost(record) && record.GetString("fenvelor.identity.v1") == farmIdentity)
                { if (farm != null && farm.m_uid != record.m_uid) return true; farm = record; }
                else if (WorkerContext.IsSpirit(record) && record.GetString("fenvelor.spirit.token") == workerIdentity)
                { if (worker != null && worker.m_uid != record.m_uid) return true; worker = record; }
            }
            return false;
        }
        /// <summary>
        /// Clears and pools last tick's lists so that each tick starts a fresh census.
        /// </summary>
        private void RecycleSnapshots() { foreach (var snapshot in farmSnapshots.Values) { snapshot.Clear(); spareSnapshots.Push(snapshot); } farmSnapshots.Clear(); }
        private ZDO EnsureRecord(ZDO worker)
        {
            // Both the spirit token and the farm identity must be readable. Without them no record
            // is found or created.
            if (!FarmStorage.Identity(worker, "fenvelor.spirit.token", out var token) || !FarmStorage.Identity(worker, "fenvelor.spirit.farm", out var farm)) return null;
            // A spirit without a stored anchor gets a NaN position here instead of a real one.
            var anchor = worker.GetVec3("fenvelor.spirit.anchor", new Vector3(float.NaN, 0, 0));
            if (FarmCensus.CollectPrefab(anchor, 2f, PrefabHashes.RecoveryRecord, journals) != FarmCensus.Result.Complete) return null;
            var records = journals.Where(z => z != null && z.IsValid() && z.GetString("fenvelor.harvest.worker.v1") == token.ToString("N")).Distinct().ToArray();
            // Exactly one matching record is used. More than one is ambiguous, and null is
            // returned instead of picking one.
            if (records.Length > 0) return records.Length == 1 ? records[0] : null;
            // A new record is created only after a complete census shows that the worker is linked
            // to its post. This stops incomplete data from producing records for unlinked spirits.
            if (FarmCensus.Collect(anchor, 2f, out var all) != FarmCensus.Result.Complete || !WorkerContext.Linked(WorkerContext.FindInRecords(all, "fenvelor.identity.v1", farm, true), worker)) return null;
            var created = ZDOMan.instance.CreateNewZDO(anchor, "Fenvelor_RecoveryRecord".GetStableHashCode());
            // The record is persistent and tagged with the worker token, which is what the lookup
            // above and ValidRecord match on.
            created.SetPrefab("Fenvelor_RecoveryRecord".GetStableHashCode()); created.Persistent = true; created.Set("fenvelor.harvest.worker.v1", token.ToString("N"));
            FarmRecoveryRecord.Save(created, new FarmHarvestState { Farm = farm, Worker = token, Anchor = anchor, LastPosition = worker.GetPosition(), TreeWorker = PlantTwins.IsTree(worker), Planting = WorkerContext.IsPlanting(worker) ? new PlantState().Serialize() : Array.Empty<byte>() });
            return created;
        }
        private void Dispatch(Pending work, Kind kind, long peer)
        {
            // Records who must answer and which reply kind is awaited. AcceptResult rejects
            // replies from any other peer.
            work.Peer = peer; work.Handoff = kind == Kind.Handoff;
            // When the server is the target, the step runs in place, and its reply re-enters
            // AcceptResult synchronously.
            if (peer == ZNet.GetUID()) { if (kind == Kind.Handoff) Handoff(work.Command); else Execute(work.Command); return; }
            var peerRpc = network.GetPeer(peer)?.m_rpc;
            // A send that cannot be delivered frees the request at once instead of waiting for
            // expiry.
            if (peerRpc == null || !connections.Contains(peerRpc) || !Send(peerRpc, kind, work.Command)) pending.Remove(work.Command.Request);
        }
        private bool ValidRecord(Command command, out ZDO record, out FarmHarvestState state)
        {
            // Reading happens before validation, so state may be null when the record is missing.
            record = ZDOMan.instance?.GetZDO(command.Record); state = FarmRecoveryRecord.Read(record);
            // Every step revalidates: unexpired, correct prefab, owned here, and unchanged
            // revision. A command scheduled against an older state is refused, so two peers cannot
            // apply the same step.
            return network && network == ZNet.instance && command.Until >= Now && record != null && record.GetPrefab() == "Fenvelor_RecoveryRecord".GetStableHashCode() && record.GetOwner() == ZNet.GetUID() && state != null && state.Revision == command.Revision && record.GetString("fenvelor.harvest.worker.v1") == state.Worker.ToString("N");
        }
        private void Handoff(Command command)
        { if (ValidRecord(command, out var record, out _) && command.Executor != 0 && (command.Target == ZDOID.None || ZDOMan.instance.GetZDO(command.Target)?.GetOwner() == command.Executor)) { ZDOMan.instance.ForceSendZDO(command.Executor, record.m_uid); record.SetOwner(command.Executor); } Reply(Kind.HandoffResult, command); }
        private void Execute(Command command)
        { if (command.Action is Action.InventoryTake or Action.InventoryPut) command.Reason = "Inventory changed - select the stack again";
            // The executor must be this peer and must also own the target, because the target may
            // have changed owner after scheduling.
            if (ValidRecord(command, out var record, out var state) && command.Executor == ZNet.GetUID() && (command.Target == ZDOID.None || ZDOMan.instance.GetZDO(command.Target)?.GetOwner() == command.Executor))
            {
                try
                {
                    // A post that blocks this action still gets a Result, so the server clears its
                    // pending entry.
                    if (PostWork.BlocksFarm(ZDOMan.instance.GetZDO(command.Post), command.Action, state)) { Reply(Kind.Result, command); return; }
                    // Select during an active hunt cancels the current target. Selecting the next
                    // animal is left to a later pulse.
                    if (command.Action == Action.Select && state.Phase is FarmHarvestState.Step.Selecting or FarmHarvestState.Step.Approaching or FarmHarvestState.Step.Casting)
                    { state.CancelTarget(); FarmRecoveryRecord.Save(record, state); }
                    else if (command.Action == Action.Plant) PlantWork.Execute(record, state, command);
                    else FarmHarvestWork.Execute(record, state, command);
                    if (command.Action is Action.InventoryTake or Action.InventoryPut)
                    { var after = FarmRecoveryRecord.Read(record); command.Reason = after != null && after.Revision > command.Revision ? "" : "Inventory changed - select the stack again"; }
                }
                catch (Exception error)
                {
                    var state2 = FarmRecoveryRecord.Read(record);
                    // The record is paused only if this peer still owns it, keeping the retained
                    // cargo and state for recovery.
                    if (state2 != null && record.GetOwner() == ZNet.GetUID())
                        FarmHarvestWork.Pause(record, state2, "Operation interrupted — recovery data retained; see log");
                    // Backs the record off for 10 s so that a failing step is not retried every
                    // pulse.
                    nextPulse[record.m_uid] = Time.unscaledTime + 10f;
                    Jotunn.Logger.LogError($"Fenvelor harvest operation {command.Action} retained for recovery: {error}");
                }
            }
            // Every Execute ends with a Result, successful or not, so the server can clear the
            // request.
            Reply(Kind.Result, command);
        }
        private void Reply(Kind kind, Command command)
        { if (network.IsServer()) AcceptResult(null, kind, command); else Send(network.GetServerPeer()?.m_rpc, kind, command); }
        private void AcceptResult(ZRpc sender, Kind kind, Command command)
        {
            var peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            // Only the dispatched peer can answer, and the reply must echo the record, revision,
            // executor and action it was given.
            if (!pending.TryGetValue(command.Request, out var work) || peer != work.Peer || command.Record != work.Command.Record || command.Revision != work.Command.Revision || command.Executor != work.Command.Executor || command.Action != work.Command.Action) return;
            // After a successful handoff, Dispatch sets Peer to the executor and clears the
            // Handoff flag, so the following Result is accepted.
            if (work.Handoff && kind == Kind.HandoffResult) Dispatch(work, Kind.Execute, command.Executor);
            else if (!work.Handoff && kind == Kind.Result)
            { pending.Remove(command.Request); if (command.Action is Action.InventoryTake or Action.InventoryPut) InventoryReply(work.Command.Peer == ZNet.GetUID() ? null : network.GetPeer(work.Command.Peer)?.m_rpc, command, command.Reason); }
        }
        /// <summary>
        /// The reason travels inside the command, and an empty reason means success.
        /// </summary>
        private void InventoryReply(ZRpc recipient, Command command, string reason) { command.Reason = reason; if (recipient == null) InventoryCompleted?.Invoke(command.Request, reason); else Send(recipient, Kind.InventoryReply, command); }
        /// <summary>
        /// Returns false only when there is no live connection. Delivery is not confirmed.
        /// </summary>
        private static bool Send(ZRpc rpc, Kind kind, Command command) { if (rpc == null || !rpc.IsConnected()) return false; rpc.Invoke(RpcName, Package(kind, command)); return true; }
        private static ZPackage Package(Kind kind, Command c)
        { var p = new ZPackage(); p.Write(8); p.Write((int)kind); p.Write(c.Request.ToByteArray()); p.Write(c.Record); p.Write(c.Subject); p.Write(c.Post); p.Write(c.Worker); p.Write(c.Target); p.Write(c.Executor); p.Write(c.Revision); p.Write(c.SettingsRevision); p.Write(c.LinkRevision); p.Write(c.Until); p.Write((int)c.Action); p.Write(c.Reason); p.Write(c.AbandonedTarget); p.Write(c.Witnesses.Length); foreach (var w in c.Witnesses) { p.Write(w.Id); p.Write(w.Revision); } p.Write(c.Session.ToByteArray()); p.Write(c.Character); p.Write(c.Peer); p.Write(c.Player); p.Write(c.Slot); p.Write(c.ItemHash); p.Write(c.Quantity); p.Write(c.ItemX); p.Write(c.ItemY); p.Write(c.SharedBoars); p.Write(c.SharedWolves); p.Write(c.SharedLox); p.Write(c.SharedDeer); return p; }
        private static bool TryRead(ZPackage p, out Kind kind, out Command command)
        {
            // The size bounds reject truncated or oversized packages before any parsing.
            kind = Kind.Pulse; command = null; if (p == null || p.Size() < 190 || p.Size() > 9000) return false;
            try { p.SetPos(0); if (p.ReadInt() != 8) return false; kind = (Kind)p.ReadInt(); var read = new Command { Request = FarmHarvestState.ReadGuid(p), Record = p.ReadZDOID(), Subject = p.ReadZDOID(), Post = p.ReadZDOID(), Worker = p.ReadZDOID(), Target = p.ReadZDOID(), Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(), LinkRevision = p.ReadLong(), Until = p.ReadLong(), Action = (Action)p.ReadInt(), Reason = p.ReadString(), AbandonedTarget = p.ReadBool() };
                // The witness count is bounded, and the remaining bytes must cover 16 per witness
                // plus the fixed tail that follows.
                var witnesses = p.ReadInt(); if (witnesses < 0 || witnesses > 512 || p.Size() - p.GetPos() < witnesses * 16 + 64) return false;
                read.Witnesses = new FarmBreedingArea.Witness[witnesses]; for (var i = 0; i < witnesses; i++) read.Witnesses[i] = new FarmBreedingArea.Witness { Id = p.ReadZDOID(), Revision = p.ReadUInt() };
                read.Session = FarmHarvestState.ReadGuid(p); read.Character = p.ReadZDOID(); read.Peer = p.ReadLong(); read.Player = p.ReadLong(); read.Slot = p.ReadInt();
                // The signature length prefix must be 0 or 32. Exactly that many bytes plus 16
                // must remain: three ints (12 bytes) and four flag bytes.
                var signature = p.ReadInt(); if (signature != 0 && signature != 32 || p.Size() - p.GetPos() != signature + 16) return false;
                read.ItemHash = p.ReadByteArray(signature); read.Quantity = p.ReadInt(); if (read.Quantity < 0) return false; read.ItemX = p.ReadInt(); read.ItemY = p.ReadInt();
                // Flags travel as single bytes, and any value other than 0 or 1 rejects the
                // package.
                var boars = p.ReadByte(); var wolves = p.ReadByte(); if (boars > 1 || wolves > 1) return false; read.SharedBoars = boars == 1; read.SharedWolves = wolves == 1;
                var lox = p.ReadByte(); if (lox > 1) return false; read.SharedLox = lox == 1;
                var deer = p.ReadByte(); if (deer > 1) return false; read.SharedDeer = deer == 1;
                // Enum ranges, revisions, reason length, slot and grid bounds are checked. Put
                // must carry a signature. Non-inventory commands need a request id, a record and
                // an executor. Inventory requests need a request id, a subject, a session and an
                // inventory action.
                if (kind < Kind.Pulse || kind > Kind.InventoryReply || read.Action < Action.Select || read.Action > Action.Plant || read.Revision < 0 || read.SettingsRevision < 0 || read.LinkRevision < 0 || read.Until < 0 || read.Until > DateTime.MaxValue.Ticks || read.Reason.Length > 256 || read.Slot < 0 || read.Slot >= 11
                    || read.ItemX < 0 || read.ItemX > 127 || read.ItemY < 0 || read.ItemY > 127 || read.Action == Action.InventoryPut && signature != 32
                    || kind != Kind.Pulse && kind != Kind.Inventory && kind != Kind.InventoryReply && (read.Request == Guid.Empty || read.Record == ZDOID.None || read.Executor == 0) || kind == Kind.Inventory && (read.Request == Guid.Empty || read.Subject == ZDOID.None || read.Session == Guid.Empty || !InventoryAction(read.Action))) return false; command = read; return true; }
            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or OverflowException) { return false; }
        }
        /// <summary>
        /// Pooled spare lists survive. The cached snapshot lists are dropped rather than returned
        /// to the pool.
        /// </summary>
        private void Clear() { foreach (var rpc in connections) rpc.Unregister(RpcName); connections.Clear(); pending.Clear(); waiting.Clear(); nextPulse.Clear(); farmSnapshots.Clear(); }
        /// <summary>
        /// Stops the tick loop and unregisters the handler. The static Instance is cleared only if
        /// it still points at this component.
        /// </summary>
        private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
    }
}
