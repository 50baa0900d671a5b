/*
 * Coordinates guard commands across a networked session through one custom RPC, and only the
 * server accepts and tracks commands. Peers pulse loaded guard posts and records. The server turns
 * a pulse into a Work or Retire command when a record needs attention, and turns player requests
 * into other actions after checking identity, distance and revisions. Each accepted command goes
 * into pending and is sent either straight to its executor or first as a Handoff to the record's
 * current owner, which passes ownership to the executor. The executor runs the command and replies
 * with a Result, and the server relays any feedback text to the peer that asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>
/// Singleton component. Awake stores it in Instance and schedules Tick every 0.2 seconds, and
/// OnDestroy undoes both.
/// </summary>
internal sealed class GuardNetwork : MonoBehaviour
{
    /// <summary>
    /// Actions travel as ints, and Read rejects any value outside Work..ReturnAmmo, so a value
    /// declared after ReturnAmmo would be dropped on receipt.
    /// </summary>
    internal enum Action { Work, Summon, Link, Remove, Radius, Open, Close, Take, Put, Retire, FitWeapon, ReturnWeapon, Follow, SendHome, Assign, CallHome, FitKey, ReturnKey,
            FitAmmo, ReturnAmmo }
    /// <summary>
    /// Pulse, Request, Result and HandoffResult are handled only by the server. Handoff, Execute
    /// and Feedback are handled by clients only when they come from the server peer. Read accepts
    /// only Pulse..Feedback.
    /// </summary>
    private enum Kind { Pulse, Request, Handoff, HandoffResult, Execute, Result, Feedback }
    internal static GuardNetwork Instance;
    /// <summary>
    /// Registered on every ready peer's ZRpc in Tick and unregistered when that peer leaves or the
    /// network changes, so both ends must use the same name.
    /// </summary>
    private const string RpcName = "Fenvelor.Guarding.v1";
    private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
    /// <summary>
    /// Server-side commands in flight, keyed by request id. Busy scans these so each record has at
    /// most one command at a time, and the count is capped at 128.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
    /// <summary>
    /// Execute commands held on this peer until it owns the command's record. Tick runs them or
    /// drops them once their Until has passed.
    /// </summary>
    private readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
    /// <summary>
    /// Earliest unscaled time each subject may be pulsed again. Entries are pruned 30 seconds after
    /// that time.
    /// </summary>
    private readonly Dictionary<ZDOID, float> nextPulse = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Per-peer request cooldown. A request arriving sooner than 0.08 seconds after the last
    /// accepted one is answered with a retry or an inventory-loading message.
    /// </summary>
    private readonly Dictionary<long, float> nextUser = new Dictionary<long, float>();
    private ZNet network;
    /// <summary>
    /// The two cursors walk the loaded post and record lists round robin. requests counts pulses
    /// and requests accepted since the last Tick, which resets it, and each tick is capped at 48.
    /// </summary>
    private int recordCursor, postCursor, requests;
    /// <summary>
    /// Shared by all records, so disconnected-worker lookups run at most once per second in total.
    /// </summary>
    private float nextOrphanLookup;
    /// <summary>
    /// Raised on the requesting peer with the request id and its feedback text, from Receive or
    /// from the local Feedback path.
    /// </summary>
    internal event System.Action<Guid, string> Completed;
    /// <summary>
    /// Network time in ticks. Until deadlines are set as Now plus 8 seconds' worth of ticks and
    /// compared against this.
    /// </summary>
    internal static long Now => ZNet.instance.GetTime().Ticks;
    internal static bool IsExchange(Action action) => action is Action.FitWeapon or Action.ReturnWeapon or Action.FitKey or Action.ReturnKey or Action.FitAmmo or Action.ReturnAmmo;
    /// <summary>
    /// Post actions act on the shrine itself, so Valid and AcceptRequest compare them against the
    /// post's settings revision instead of a guard record revision.
    /// </summary>
    internal static bool IsPostAction(Action action) => action is Action.Link or Action.Remove or Action.Radius or Action.FitWeapon or Action.ReturnWeapon or Action.FitKey or Action.ReturnKey or Action.FitAmmo or Action.ReturnAmmo;

    private void Awake()
    {
        Instance = this;
        InvokeRepeating(nameof(Tick), 0.15f, 0.2f);
    }

    private void Tick()
    {
        // A new or vanished ZNet instance means a new session, so all registrations, commands and
        // throttles from the old one are discarded first.
        if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
        if (!network || !ZNetScene.instance || ZDOMan.instance == null || !GuardRegistration.Ready) return;
        // Resets the per-tick budget that AcceptPulse and AcceptRequest share.
        requests = 0;
        HashSet<ZRpc> live = new HashSet<ZRpc>();
        // Adding to connections succeeds only for a new peer, so the handler is registered once
        // per connection.
        foreach (ZNetPeer peer in network.GetPeers().Where(p => p.IsReady()))
        { live.Add(peer.m_rpc); if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive); }
        // Unregisters peers that disconnected or are no longer ready since the last tick.
        foreach (ZRpc rpc in connections.Where(r => !live.Contains(r)).ToArray()) { rpc.Unregister(RpcName); connections.Remove(rpc); }
        // Expired commands are dropped silently. The requester gets no feedback, and the record
        // stops counting as busy.
        foreach (Guid request in pending.Where(p => p.Value.Command.Until < Now).Select(p => p.Key).ToArray()) pending.Remove(request);
        // Copies the entries with ToArray because Execute may add to or remove from the
        // dictionaries while the loop runs.
        foreach (KeyValuePair<Guid, Command> entry in waiting.ToArray())
        {
            if (entry.Value.Until < Now) { waiting.Remove(entry.Key); continue; }
            ZDO record = ZDOMan.instance.GetZDO(entry.Value.Record); long uid = ZNet.GetUID();
            if (record?.GetOwner() == uid) { waiting.Remove(entry.Key); Execute(entry.Value); }
        }
        // At most three posts per tick. With five posts the cursor visits 0,1,2, then 3,4,0, and
        // so on. Only posts this peer owns are pulsed.
        for (int i = 0; i < Math.Min(3, GuardPost.Loaded.Count); ++i)
        {
            postCursor %= GuardPost.Loaded.Count;
            GuardPost post = GuardPost.Loaded[postCursor++]; if (post && post.View && post.View.IsValid() && post.View.IsOwner()) Pulse(post.View.GetZDO().m_uid);
        }
        // Up to eight records per tick, whether owned or not, because the server also accepts
        // pulses from a non-owner standing near a record.
        for (int i = 0; i < Math.Min(8, GuardRecord.Loaded.Count); ++i)
        {
            recordCursor %= GuardRecord.Loaded.Count; GuardRecord record = GuardRecord.Loaded[recordCursor++];
            if (record && record.View && record.View.IsValid()) Pulse(record.View.GetZDO().m_uid);
        }
        // Forgets throttle entries for subjects that have not been pulsed for 30 seconds past
        // their ready time.
        foreach (ZDOID expired in nextPulse.Where(p => p.Value + 30f < Time.unscaledTime).Select(p => p.Key).ToArray()) nextPulse.Remove(expired);
    }

    /// <summary>
    /// Server-only. Issues a SendHome for a record that is following exactly this player and has no
    /// command pending, executed by the record's owner.
    /// </summary>
    internal void SendHome(ZDO record, long player)
    {
        GuardState state = GuardRecord.Peek(record);
        if (!network || network != ZNet.instance || !network.IsServer() || state == null || state.FollowPlayer != player ||
            Busy(record.m_uid) || pending.Count >= 128) return;
        BeginCommand(new Command { Request = Guid.NewGuid(), Action = Action.SendHome, Record = record.m_uid,
            Subject = record.m_uid, Revision = state.Revision, Player = player, Executor = record.GetOwner(),
            Until = Now + TimeSpan.FromSeconds(8).Ticks });
    }
    /// <summary>
    /// Server-only. Sends an assigned, owned, idle record home. The reason travels in Index, so
    /// Read's -1..14 range applies to it.
    /// </summary>
    internal void CallHome(ZDO record, int reason)
    {
        GuardState state = GuardRecord.Peek(record);
        if (!network || network != ZNet.instance || !network.IsServer() || state == null || !state.Assigned || Busy(record.m_uid)
            || pending.Count >= 128 || record.GetOwner() == 0) return;
        BeginCommand(new Command
        {
            Request = Guid.NewGuid(), Action = Action.CallHome, Record = record.m_uid,
            Subject = record.m_uid, Revision = state.Revision, Index = reason,
            Executor = record.GetOwner(), Until = Now + TimeSpan.FromSeconds(8).Ticks
        });
    }

    /// <summary>
    /// True if player is the local player, or if this is the server and a connected peer maps to
    /// that player id. Zero is never online.
    /// </summary>
    internal bool Online(long player) => player != 0 && network && ((Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == player) ||
        (network.IsServer() && PeerIdentity.Find(network.GetPeers(), player) != null));

    internal void PulseRecord(ZDOID record)
    {
        // Lets server code force a pulse for one record. The per-subject throttle in Pulse still
        // applies.
        if (network && network == ZNet.instance && network.IsServer() && ZDOMan.instance != null && GuardRegistration.Ready) Pulse(record);
    }

    private void Pulse(ZDOID subject)
    {
        // A post can be pulsed every 3 seconds and a record every 0.25 seconds. A record pulsed at
        // 10.0 is ignored until 10.25.
        if (nextPulse.TryGetValue(subject, out float ready) && Time.unscaledTime < ready) return;
        ZDO target = ZDOMan.instance.GetZDO(subject); nextPulse[subject] = Time.unscaledTime +
            (target?.GetPrefab() == "Fenvelor_GuardPost".GetStableHashCode() ? 3f : 0.25f);
        Command command = new Command { Subject = subject };
        // The server handles its own pulse directly with a null sender, which AcceptPulse treats
        // as coming from the local peer.
        if (network.IsServer()) AcceptPulse(null, command);
        else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, command);
    }

    /// <summary>
    /// Client entry point for player actions. It returns true once the command is handed to the
    /// server, before the server has accepted it. The outcome arrives later through Completed and
    /// feedback.
    /// </summary>
    internal bool Request(Command command)
    {
        if (!ZNet.instance || !Player.m_localPlayer) return false;
        // Runs Tick at once after a session change so RPC registration and clearing happen before
        // sending.
        if (network != ZNet.instance) Tick();
        if (command.Request == Guid.Empty) command.Request = Guid.NewGuid();
        if (network.IsServer()) AcceptRequest(null, command);
        else Send(network.GetServerPeer()?.m_rpc, Kind.Request, command);
        return true;
    }

    private void Receive(ZRpc sender, ZPackage p)
    {
        // Drops packages from unregistered connections and any package that fails Read's format
        // and range checks.
        if (!network || network != ZNet.instance || !connections.Contains(sender) || !Read(p, out Kind kind, out Command command)) return;
        if (network.IsServer())
        {
            if (kind == Kind.Pulse) AcceptPulse(sender, command);
            else if (kind == Kind.Request) AcceptRequest(sender, command);
            else if (kind is Kind.Result or Kind.HandoffResult) AcceptResult(sender, kind, command);
        }
        else if (network.GetServerPeer()?.m_rpc == sender)
        {
            // Execute commands are queued rather than run, because ownership of the record may
            // still be in transit after the Handoff.
            if (kind == Kind.Handoff) Handoff(command);
            else if (kind == Kind.Execute && waiting.Count < 128) waiting[command.Request] = command;
            else if (kind == Kind.Feedback) { Completed?.Invoke(command.Request, command.Feedback); GuardSelection.Feedback(command); if (command.Feedback.Length > 0 && !GuardPanel.Quiet(command.Request)) Say(command.Feedback); }
        }
    }

    /// <summary>
    /// Server-side. Decides whether a pulsed post or record needs work and, if so, builds the
    /// command and picks who runs it.
    /// </summary>
    private void AcceptPulse(ZRpc sender, Command pulse)
    {
        if (++requests > 48 || pending.Count >= 128) return; long peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
        ZDO target = ZDOMan.instance.GetZDO(pulse.Subject); if (peer == 0 || target == null) return;
        // A non-owner may pulse only a guard record, and only while its own character is owned by
        // it and within 40 m of the record, that is a squared distance of at most 1600.
        if (target.GetOwner() != peer)
        {
            ZNetPeer source = sender == null ? null : network.GetPeer(sender);
            ZDO sourceCharacter = source == null ? null : ZDOMan.instance.GetZDO(source.m_characterID);
            if (sender == null || target.GetPrefab() != "Fenvelor_GuardRecord".GetStableHashCode() || sourceCharacter == null || sourceCharacter.GetOwner() != peer ||
                (sourceCharacter.GetPosition() - target.GetPosition()).sqrMagnitude > 40f * 40f) return;
        }
        // Post pulses only make sure the shrine's record slots exist.
        if (target.GetPrefab() == "Fenvelor_GuardPost".GetStableHashCode()) { GuardRecord.EnsureSlots(target); return; }
        GuardState state = GuardRecord.Peek(target); if (state == null || state.Phase == GuardState.Step.Vacant || state.Phase == GuardState.Step.Dead || Busy(target.m_uid)) return;
        ZDO worker = GuardRecord.Worker(target, state), post = GuardRecord.Post(state);
        // The worker counts as lost if its health is 0 or less (a missing health value is read as
        // 200), or if the record's Target connection is proven destroyed.
        bool damaged = worker != null && worker.GetFloat(ZDOVars.s_health, 200f) <= 0f ||
            GuardRecord.ProvenDestroyed(target.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
        // followStateStale marks a record whose stored FollowActive no longer matches whether its
        // follow player is online, so it is not left resting.
        bool following = Online(state.FollowPlayer); bool followStateStale = state.FollowPlayer != 0 && state.FollowActive != following;
        // A living record with no worker and no Target connection triggers a search for a
        // disconnected worker. The search also delays this record's next pulse to 5 seconds, and
        // finding nothing marks it damaged.
        if (!damaged && state.Living && worker == null && target.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == ZDOID.None)
        {
            if (Time.unscaledTime < nextOrphanLookup) return;
            nextOrphanLookup = Time.unscaledTime + 1f; nextPulse[target.m_uid] = Time.unscaledTime + 5f;
            if (!GuardRecord.FindDisconnectedWorker(state.Worker, out worker)) return; damaged = worker == null;
        }
        // Unassigned means the record's post is not loaded, the census near the anchor is ready,
        // and none of the shrines found carries this record's post id in "N" format.
        bool unassigned = post == null && FarmCensus.Collect(state.Anchor, 2f, out List<ZDO> shrines) == FarmCensus.State.Ready &&
            !shrines.Any(z => z != null && z.GetPrefab() == "Fenvelor_GuardPost".GetStableHashCode() && z.GetString("fenvelor.guard.post.v1", "") == state.Post.ToString("N"));
        if (unassigned) damaged = true;
        // A post retiring this guard is handled like an unassigned record, so a living worker is
        // sent to Retire.
        if (!damaged && worker != null && post != null && GuardAttachment.Retiring(post, state)) damaged = unassigned = true;
        // A resting record needs no command unless GuardWork reports a flight to let go.
        bool resting = !damaged && !followStateStale && !state.Pending && GuardWork.Rests(state, PostWork.Disabled(post));
        bool flightToLetGo = resting && GuardWork.FlightToLetGo(state);
        if (resting && !flightToLetGo) return;
        if (!state.Pending && FarmWorkerInventory.IsOpen(target, Now) && !damaged) return;
        // Idle or Down records wait until RetryAt unless something changed.
        if (!damaged && !followStateStale && !state.Pending && (state.Phase == GuardState.Step.Idle || state.Phase == GuardState.Step.Down) && Now < state.RetryAt) return;
        // Gone carries damaged, Source carries unassigned, and Y is 1 when the follow player is
        // online.
        Command request = new Command { Request = Guid.NewGuid(), Record = target.m_uid, Revision = state.Revision,
            Action = Action.Work, Until = Now + TimeSpan.FromSeconds(8).Ticks, Worker = worker?.m_uid ?? ZDOID.None, WorkerToken = state.Worker, Gone = damaged, Source = unassigned, Y = following ? 1 : 0 };
        ZDO executor = null;
        // A Retire is executed by whoever owns the living worker. A dead worker goes through Work
        // with Gone set instead.
        if (unassigned && !state.Pending && worker != null && worker.GetFloat(ZDOVars.s_health, 200f) > 0f) { executor = worker; request.Action = Action.Retire; }
        else if (state.Phase == GuardState.Step.Exchange)
        {
            ZNetPeer partner = PeerIdentity.Find(network.GetPeers(), state.ExchangePlayer);
            // The exchange partner's character is found through its peer, or is the local player
            // when this server is also that player. With neither, the pulse is dropped.
            Player localPlayer = Player.m_localPlayer; ZDOID partnerId = partner == null ? localPlayer && localPlayer.GetPlayerID() == state.ExchangePlayer ? localPlayer.GetZDOID() : ZDOID.None : partner.m_characterID;
            executor = ZDOMan.instance.GetZDO(partnerId); if (executor == null) return;
        }
        else
        {
            // Skips a Collect step while a calm worker is still more than about 2.1 m (squared
            // 4.5) from its spot and its travel time has not run out.
            if (!damaged && !following && !flightToLetGo && state.Phase == GuardState.Step.Collect && !state.CollectPending &&
                state.Current != null && worker != null && GuardSpirit.Calm(worker, Now) && (worker.GetPosition() - state.Current.Spot).sqrMagnitude > 4.5f &&
                Now < state.TravelUntil) return;
            if (state.Phase == GuardState.Step.Deliver)
            {
                // A pending chest takes priority over the delivery link. If the pending chest
                // cannot be found, the command waits.
                FarmStorageState.Link link = state.PendingChest ?? state.DeliverLink;
                if (link != null) executor = FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
                if (state.PendingChest != null && executor == null) return;
                // A worker more than 4 m from the chest is left to keep travelling until
                // TravelUntil.
                if (!damaged && state.PendingChest == null && executor != null && worker != null &&
                    (executor.GetPosition() - worker.GetPosition()).sqrMagnitude > 4f * 4f && Now < state.TravelUntil) return;
            }
        }
        // With no target ZDO the record's owner executes, otherwise the target's owner does, so
        // the record is handed to that peer first.
        request.Target = executor?.m_uid ?? ZDOID.None; request.Executor = executor?.GetOwner() ?? target.GetOwner();
        BeginCommand(request);
    }

    private bool Busy(ZDOID record) => pending.Values.Any(p => p.Command.Record == record);
    /// <summary>
    /// Lets a Link or Remove proceed away from the shrine when the player is within 8 m of the
    /// chest being linked or removed. Index must be a valid slot in the post's chest list.
    /// </summary>
    private static bool AtChest(ZDO post, Command c, ZDO actor) => c.Action == Action.Link
        ? ZDOMan.instance.GetZDO(c.Target) is { } target && (actor.GetPosition() - target.GetPosition()).sqrMagnitude <= 8 * 8
        : c.Action == Action.Remove && GuardOutputs.Of(post) is { } outputs && c.Index >= 0 && c.Index < outputs.Chests.Count && (actor.GetPosition() - outputs.Chests[c.Index].Position).sqrMagnitude <= 8 * 8;

    /// <summary>
    /// Server-side validation of player requests. Identity fields come from the connection, not the
    /// package, and each action gets its own distance, revision and state checks before
    /// BeginCommand.
    /// </summary>
    private void AcceptRequest(ZRpc sender, Command c)
    {
        // Link data from the client is discarded, so only data the executor returns in its Result
        // reaches the requester.
        if (c.Action == Action.Link) c.Data = Array.Empty<byte>();
        // Work and Retire can only come from pulses, never from player requests.
        if (++requests > 48 || pending.Count >= 128 || c.Request == Guid.Empty || c.Action == Action.Work || c.Action == Action.Retire) return;
        ZNetPeer peer = sender == null ? null : network.GetPeer(sender); Player local = sender == null ? Player.m_localPlayer : null;
        if (sender != null && (peer == null || !peer.IsReady())) return;
        c.Peer = peer?.m_uid ?? (local ? ZNet.GetUID() : 0);
        c.Player = peer != null ? PeerIdentity.Player(peer) : local ? local.GetPlayerID() : 0;
        c.Character = peer?.m_characterID ?? (local ? local.GetZDOID() : ZDOID.None);
        ZDO actor = ZDOMan.instance.GetZDO(c.Character);
        // The sender's character ZDO must be owned by the sending peer and carry its player id,
        // which stops a request from claiming another player.
        if (c.Peer == 0 || c.Player == 0 || actor == null || actor.GetOwner() != c.Peer || actor.GetLong(ZDOVars.s_playerID, 0) != c.Player) return;
        if (nextUser.TryGetValue(c.Peer, out float ready) && ready > Time.unscaledTime)
        {
            if (c.Action == Action.Take || c.Action == Action.Put)
                Feedback(c, "The Hearthguard's inventory is still loading. Try again in a moment.");
            else RetrySelection(c);
            return;
        }
        // Starts the next 0.08 second cooldown only after the request passed the identity checks.
        nextUser[c.Peer] = Time.unscaledTime + 0.08f;
        ZDO subject = ZDOMan.instance.GetZDO(c.Subject); ZDO record;
        if (c.Action == Action.Summon)
        {
            if (subject == null || subject.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode() || (actor.GetPosition() - subject.GetPosition()).sqrMagnitude > 6 * 6) return;
            GuardRecord.EnsureSlots(subject);
            // Picks the first slot that is idle and summonable.
            record = GuardRecord.Slots(subject).FirstOrDefault(r => r != null && !Busy(r.m_uid) && GuardWork.CanSummon(GuardRecord.Peek(r)));
            // Capacity counts living guards plus summons still pending. With 2 slots, 1 living
            // guard and 1 summon in flight, the request is refused.
            if (record == null || GuardRecord.Living(subject) + pending.Values.Count(p => p.Command.Action == Action.Summon && p.Command.Subject == subject.m_uid) >= GuardAttachment.WorkerSlots(subject))
            { Feedback(c, "This shrine has no free Hearthguard slot right now. Your summoning stone was not used."); return; }
            // Summons run on the requesting player's peer, because Target is the player's own
            // character.
            c.Target = c.Character;
        }
        else if (IsPostAction(c.Action))
        {
            // The player must be within 8 m of the shrine, or standing at the chest the action
            // concerns.
            if (subject == null || subject.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode() || (actor.GetPosition() - subject.GetPosition()).sqrMagnitude > 8 * 8 && !AtChest(subject, c, actor))
                { Feedback(c, "Stand closer to the Hearthguard shrine and try again."); return; }
            record = subject;
            // The client's Revision must match the shrine's current settings revision, otherwise
            // the player acted on stale settings.
            if (GuardPost.SettingsRevision(record) != c.Revision)
            {
                if (c.Action == Action.Link) RetrySelection(c);
                else Feedback(c, "Someone else just changed this shrine. Open it again and retry.");
                return;
            }
            // Link also requires the chosen chest within 8 m. Exchanges target the player's
            // character so that player's peer executes them, and other post actions run on the
            // shrine's owner.
            if (c.Action == Action.Link)
            {
                ZDO target = ZDOMan.instance.GetZDO(c.Target);
                if (target == null || (actor.GetPosition() - target.GetPosition()).sqrMagnitude > 8 * 8)
                { Feedback(c, "The chest wasn't linked. Stand near it and click it again."); return; }
            }
            else c.Target = IsExchange(c.Action) ? c.Character : ZDOID.None;
        }
        else if (c.Action == Action.Assign || c.Action == Action.CallHome)
        {
            record = subject; GuardState state = GuardRecord.Read(record);
            if (state == null || record.GetPrefab() != "Fenvelor_GuardRecord".GetStableHashCode() || !state.Living) return;
            // GuardAssign.Accept returns null to accept, or the rejection text to show the player.
            string rejected = GuardAssign.Accept(c, record, state, actor);
            if (rejected != null) { Feedback(c, rejected); return; }
            c.Target = ZDOID.None;
        }
        else if (c.Action == Action.Follow || c.Action == Action.SendHome)
        {
            record = subject; GuardState state = GuardRecord.Read(record);
            if (state == null || record.GetPrefab() != "Fenvelor_GuardRecord".GetStableHashCode() || !state.Living) return;
            if ((actor.GetPosition() - state.Anchor).sqrMagnitude > 8 * 8)
                { Feedback(c, "Stand closer to the Hearthguard shrine and try again."); return; }
            // Starting a follow sends home every other record that FollowersOf returns for this
            // player.
            if (c.Action == Action.Follow && state.FollowPlayer == 0 && GuardActivity.Instance)
                foreach (ZDO other in GuardActivity.Instance.FollowersOf(c.Player)) if (other != record) SendHome(other, c.Player);
            c.Target = ZDOID.None;
        }
        else
        {
            record = subject; GuardState state = GuardRecord.Read(record);
            // Remaining actions act on the live worker. The token must match the record's current
            // worker, so requests aimed at an earlier worker fail.
            if (state == null || state.Worker != c.WorkerToken || !state.Living) return;
            ZDO worker = GuardRecord.Worker(record, state); if (worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0) return;
            c.Worker = worker.m_uid; if ((actor.GetPosition() - worker.GetPosition()).sqrMagnitude > 8 * 8) return;
            // While items are moving, only Open and Close are let through.
            if (state.Pending && c.Action != Action.Close && c.Action != Action.Open)
                { Feedback(c, "The Hearthguard is still moving items. Try again in a moment."); return; }
            if (c.Action == Action.Take || c.Action == Action.Put)
            {
                // Take and Put need an active inventory lease that matches this session, peer,
                // player and character, and the revision the player saw.
                FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
                if (state.Revision != c.Revision || lease == null || !lease.Active(Now) || !lease.Matches(c.Session, c.Peer, c.Player, c.Character)) { Feedback(c, "The inventory changed. Pick the stack again."); return; }
                c.Target = c.Character;
            }
            else c.Target = ZDOID.None;
        }
        // Busy covers commands started from pulses as well as from requests.
        if (record == null || Busy(record.m_uid))
        {
            if (c.Action == Action.Link) RetrySelection(c);
            else Feedback(c, "The shrine or Hearthguard is busy finishing something. Try again in a moment.");
            return;
        }
        // Non-post commands take the record's current revision here, which Valid checks again on
        // the executor.
        c.Record = record.m_uid; if (!IsPostAction(c.Action)) c.Revision = GuardRecord.Read(record).Revision;
        // If the target ZDO is missing, Executor becomes 0 and BeginCommand drops the command.
        c.Executor = c.Target == ZDOID.None ? record.GetOwner() : ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ?? 0; c.Until = Now + TimeSpan.FromSeconds(8).Ticks; BeginCommand(c);
    }

    /// <summary>
    /// Registers the command in pending, then sends Execute when the record's owner is already the
    /// executor, or Handoff to the owner otherwise.
    /// </summary>
    private void BeginCommand(Command c)
    {
        if (c.Executor == 0) return; ZDO record = ZDOMan.instance.GetZDO(c.Record); if (record == null) return;
        pending[c.Request] = new Pending { Command=c }; Dispatch(pending[c.Request], record.GetOwner() == c.Executor ? Kind.Execute : Kind.Handoff, record.GetOwner());
    }
    private void Dispatch(Pending p, Kind kind, long peer)
    {
        p.Peer = peer; p.Handoff = kind == Kind.Handoff;
        // Commands addressed to this peer run here without the RPC.
        if (peer == ZNet.GetUID())
        {
            if (kind == Kind.Handoff) Handoff(p.Command);
            // A record handed over by another peer may not be owned here yet, so Tick runs it once
            // ownership arrives, as it does on clients.
            else if (ZDOMan.instance.GetZDO(p.Command.Record)?.GetOwner() != peer && waiting.Count < 128) waiting[p.Command.Request] = p.Command;
            else Execute(p.Command);
            return;
        }
        // If the peer cannot be reached, the command is forgotten at once instead of waiting out
        // its deadline.
        if (!Send(network.GetPeer(peer)?.m_rpc, kind, p.Command)) pending.Remove(p.Command.Request);
    }
    /// <summary>
    /// Holds on the peer that owns the record, before the deadline, with the stored revision
    /// matching the one the command was accepted against.
    /// </summary>
    private bool Valid(Command c, out ZDO record)
    {
        record = ZDOMan.instance?.GetZDO(c.Record);
        return network && network == ZNet.instance && c.Until > Now && record != null && record.GetOwner() == ZNet.GetUID() &&
            (IsPostAction(c.Action) ? GuardPost.SettingsRevision(record) : GuardRecord.Read(record)?.Revision) == c.Revision;
    }
    /// <summary>
    /// Runs on the record's owner. It passes ownership to the executor, but only while the target,
    /// if any, is owned by the executor. The reply is sent either way, and Execute rechecks
    /// ownership.
    /// </summary>
    private void Handoff(Command c)
    {
        if (Valid(c, out ZDO record) && c.Executor != 0)
        {
            // The ZDO is force-sent before the owner changes so the executor has current data when
            // it becomes owner.
            if (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor)
            { ZDOMan.instance.ForceSendZDO(c.Executor, record.m_uid); record.SetOwner(c.Executor); }
        }
        Reply(Kind.HandoffResult, c);
    }
    /// <summary>
    /// Runs on the executor. A command that fails validation is still answered, so the server
    /// clears it from pending.
    /// </summary>
    private void Execute(Command c)
    {
        if (c.Executor == ZNet.GetUID() && Valid(c, out ZDO record) && (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor))
        {
            try { GuardWork.Execute(record, c); }
            catch (Exception failure)
            {
                // Post actions keep the shrine as it is. Guard records get a status marking the
                // interruption.
                if (!IsPostAction(c.Action))
                {
                    if (GuardRecord.Read(record) is { } state && record.GetOwner() == ZNet.GetUID())
                    { state.Status = "Operation interrupted — recovery evidence retained"; GuardRecord.Save(record, state); }
                }
                c.Feedback = "Something went wrong, but your items are kept. Details are in the game log.";
                Jotunn.Logger.LogError("Fenvelor guard " + c.Action + ": " + failure);
            }
        }
        else if (c.Action == Action.Take || c.Action == Action.Put)
            c.Feedback = "That didn't go through. Pick the stack again.";
        // The Result carries any Feedback and Data set by GuardWork back to the server.
        Reply(Kind.Result, c);
    }
    private void Reply(Kind kind, Command c)
    {
        // The server answers itself directly through AcceptResult.
        if (network.IsServer()) AcceptResult(null, kind, c);
        else Send(network.GetServerPeer()?.m_rpc, kind, c);
    }
    /// <summary>
    /// Matches a reply to its pending command. The reply must come from the peer it was dispatched
    /// to and agree on record, executor, revision and action, otherwise it is ignored.
    /// </summary>
    private void AcceptResult(ZRpc sender, Kind kind, Command c)
    {
        long peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
        if (!pending.TryGetValue(c.Request, out Pending p) || p.Peer != peer || p.Command.Record != c.Record ||
            p.Command.Executor != c.Executor || p.Command.Revision != c.Revision || p.Command.Action != c.Action) return;
        // A finished handoff turns into an Execute sent to the new owner.
        if (p.Handoff && kind == Kind.HandoffResult) { Dispatch(p, Kind.Execute, p.Command.Executor); return; }
        if (!p.Handoff && kind == Kind.Result)
        {
            pending.Remove(c.Request);
            // Link copies the returned data for the requester. An empty reply counts as a failed
            // link.
            if (c.Action == Action.Link)
            {
                p.Command.Data = c.Data;
                if (c.Feedback.Length == 0) c.Feedback = "The chest wasn't linked. Make sure you're close enough and have access, then click it again.";
            }
            // Commands that finish without text send nothing back to the player.
            if (c.Feedback.Length > 0) { p.Command.Feedback = c.Feedback; Feedback(p.Command, c.Feedback); }
        }
    }
    /// <summary>
    /// Shows the text locally when the requester is this peer, otherwise sends it as a Feedback
    /// package.
    /// </summary>
    private void Feedback(Command c, string text)
    {
        c.Feedback = text;
        if (c.Peer == ZNet.GetUID()) { Completed?.Invoke(c.Request, text); GuardSelection.Feedback(c); if (text.Length > 0 && !GuardPanel.Quiet(c.Request)) Say(text); }
        else Send(network.GetPeer(c.Peer)?.m_rpc, Kind.Feedback, c);
    }
    /// <summary>
    /// Only Link requests get this. Data becomes a one-byte array and the player is told linking
    /// will follow.
    /// </summary>
    private void RetrySelection(Command c)
    {
        if (c.Action != Action.Link) return;
        c.Data = new[] { (byte)2 };
        Feedback(c, "The shrine is still loading. Your chest will be linked in a moment.");
    }
    internal static void Say(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
    /// <summary>
    /// Returns false when the connection is null or closed, which Dispatch uses to drop the
    /// command.
    /// </summary>
    private static bool Send(ZRpc rpc, Kind kind, Command c) { if (rpc == null || !rpc.IsConnected()) return false; rpc.Invoke(RpcName, Pack(kind, c)); return true; }
    /// <summary>
    /// Writes format version 1, then the kind and every Command field in a fixed order. Read must
    /// consume the fields in the same order.
    /// </summary>
    private static ZPackage Pack(Kind kind, Command c) { ZPackage p = new ZPackage(); p.Write(1); p.Write((int)kind); HaulerState.WriteGuid(p, c.Request); HaulerState.WriteGuid(p, c.Session); HaulerState.WriteGuid(p, c.WorkerToken);
        p.Write(c.Subject); p.Write(c.Record); p.Write(c.Target); p.Write(c.Worker); p.Write(c.Character); p.Write((int)c.Action); p.Write(c.Executor); p.Write(c.Revision); p.Write(c.SettingsRevision); p.Write(c.Peer);
        p.Write(c.Player); p.Write(c.Until); p.Write(c.Source); p.Write(c.Gone); p.Write(c.Index); p.Write(c.Amount); p.Write(c.X); p.Write(c.Y); p.Write(c.Data); p.Write(c.Feedback); return p; }
    private static bool Read(ZPackage p, out Kind kind, out Command c)
    {
        // Packages smaller than 180 bytes or larger than 530000 bytes are refused before any field
        // is read.
        kind = Kind.Pulse; c = null; if (p == null || p.Size() < 180 || p.Size() > 530000) return false;
        try
        {
            p.SetPos(0); if (p.ReadInt() != 1) return false; kind = (Kind)p.ReadInt();
            Command command = new Command { Request = HaulerState.ReadGuid(p), Session = HaulerState.ReadGuid(p), WorkerToken = HaulerState.ReadGuid(p), Subject = p.ReadZDOID(), Record = p.ReadZDOID(), Target = p.ReadZDOID(), Worker = p.ReadZDOID(),
                Character = p.ReadZDOID(), Action = (Action)p.ReadInt(), Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(), Peer = p.ReadLong(), Player = p.ReadLong(), Until = p.ReadLong(), Source = p.ReadBool(),
                Gone = p.ReadBool(), Index = p.ReadInt(), Amount = p.ReadInt(), X = p.ReadInt(), Y = p.ReadInt(), Data = FarmCargo.ReadBytes(p), Feedback = p.ReadString() };
            // Requires the whole package to be consumed and every field in range. Amount must be
            // positive, which the int.MaxValue default satisfies. Only pulses may lack a request
            // id.
            if (!(p.GetPos() == p.Size() && kind >= Kind.Pulse && kind <= Kind.Feedback && command.Action >= Action.Work && command.Action <= Action.ReturnAmmo && command.Revision >= 0 && command.SettingsRevision >= 0 &&
                command.Index >= -1 && command.Index <= 14 && command.Amount > 0 && command.X >= 0 && command.X <= 127 && command.Y >= 0 && command.Y <= 127 && command.Until >= 0 && command.Until <= DateTime.MaxValue.Ticks && command.Feedback.Length <= 256 && command.Data.Length <= 512 * 1024 && (kind == Kind.Pulse || command.Request != Guid.Empty)))
                return false;
            c = command; return true;
        }
        catch (Exception failure) when (failure is System.IO.IOException || failure is System.IO.InvalidDataException || failure is ArgumentException || failure is OverflowException) { return false; }
    }
    /// <summary>
    /// Also tells GuardRecord to forget its cached state.
    /// </summary>
    private void Clear() { foreach (ZRpc rpc in connections) rpc.Unregister(RpcName); connections.Clear(); pending.Clear(); waiting.Clear(); nextPulse.Clear(); nextUser.Clear(); GuardRecord.Forget(); }
    private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
    /// <summary>
    /// One message shape for every kind. Fields an action does not use keep their defaults so
    /// Read's range checks pass.
    /// </summary>
    internal sealed class Command { internal Guid Request, Session, WorkerToken; internal ZDOID Subject, Record, Target, Worker, Character; internal Action Action;
        internal long Executor, Revision, SettingsRevision, Peer, Player, Until; internal bool Source, Gone; internal int Index, Amount = int.MaxValue, X, Y; internal byte[] Data = Array.Empty<byte>(); internal string Feedback = "";
    }
    /// <summary>
    /// Peer is the peer whose reply is expected next, and Handoff tells whether that reply should
    /// be a HandoffResult or a Result.
    /// </summary>
    private sealed class Pending { internal Command Command; internal long Peer; internal bool Handoff; }
}
