/*
 * Coordinates forage shrines (posts) and their Wildbringer worker records through a single custom
 * RPC, with the server deciding every step. Clients pulse objects and send player requests to the
 * server. The server validates each one and builds a Command naming the executor peer, whose owned
 * object should run the step. If the record's owner is already the executor, the server sends
 * Execute. Otherwise it first sends Handoff so the current owner transfers the record, and the
 * executor runs the step once it owns the record. Results return to the server, which matches them
 * against its pending table and forwards any feedback text to the requesting peer.
 */
namespace Fenvelor.Foraging;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Farming;
using Hauling;
using UnityEngine;

internal sealed class ForageNetwork : MonoBehaviour
{
    /// <summary>
    /// Name under which Receive is registered on every ready peer connection; Pack and Read also
    /// carry their own format number inside the payload.
    /// </summary>
    private const string RpcName = "Fenvelor.Forage.v1";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    internal static ForageNetwork Instance;
    /// <summary>
    /// Raised on the requesting client with the request guid and feedback text, either directly in
    /// Feedback when the requester is local or when a Feedback packet arrives from the server.
    /// </summary>
    internal event Action<Guid, string> Completed;

    /// <summary>
    /// Sent over the wire as an int, and Read accepts only Idle through Renewal, so a value
    /// appended after Renewal is rejected unless that range check changes too.
    /// </summary>
    internal enum Action
    {
        Idle,
        Summon,
        Link,
        Remove,
        Radius,
        Open,
        Close,
        Take,
        Put,
        Retire,
        FitKey,
        ReturnKey,
        Renew,
        Renewal
    }

    /// <summary>
    /// Pulse and Request go from client to server, Handoff and Execute go from server to a record
    /// owner, HandoffResult and Result come back to the server, and Feedback goes from server to
    /// the requesting peer.
    /// </summary>
    private enum Kind { Pulse, Request, Handoff, HandoffResult, Execute, Result, Feedback }

    /// <summary>
    /// Network time in ticks, which every Command.Until deadline is compared against; the 8000 ms
    /// deadlines used below are 8000 × 10,000 = 80,000,000 ticks.
    /// </summary>
    internal static long Now => ZNet.instance.GetTime().Ticks;
    /// <summary>
    /// Post actions address a shrine rather than a worker record, so they are checked against the
    /// post's settings revision and need the player near the shrine.
    /// </summary>
    internal static bool IsPostAction(Action action)
    {
        return action is Action.Link or Action.Remove or Action.Radius
            or Action.FitKey or Action.ReturnKey or Action.Renew;
    }

    /// <summary>
    /// These run where the player's character is owned, because Target is set to that character.
    /// </summary>
    private static bool IsExchange(Action action)
    {
        return action is Action.FitKey or Action.ReturnKey or Action.Renew;
    }
    /// <summary>
    /// Decides which revision Valid compares and whether a thrown error marks worker state; Renewal
    /// counts as a post operation here but is never accepted from players.
    /// </summary>
    private static bool OnPost(Action action) { return IsPostAction(action) || action == Action.Renewal; }

    /// <summary>
    /// One shape serves every Kind; Pack and Read serialize all fields in one fixed order.
    /// </summary>
    internal sealed class Command
    {
        internal Guid Request, Session, WorkerToken;
        internal ZDOID Subject, Record, Target, Worker, Character;
        internal Action Action;
        internal long Executor, Revision, SettingsRevision, Peer, Player, Until;
        internal bool Source, Gone;
        internal int Index;
        /// <summary>
        /// Read rejects an Amount of zero or below, so this default keeps a command valid when no
        /// amount is set.
        /// </summary>
        internal int Amount = int.MaxValue;
        internal int X, Y;
        internal byte[] Data = Array.Empty<byte>();
        internal string Feedback = "";
    }

    /// <summary>
    /// Peer is the peer whose reply is awaited, and Handoff says whether that reply must be a
    /// HandoffResult or a Result.
    /// </summary>
    private sealed class Pending { internal Command Command; internal long Peer; internal bool Handoff; }
    /// <summary>
    /// Connections that have Receive registered; packets from any other connection are dropped.
    /// </summary>
    private readonly HashSet<ZRpc> connections = new();
    /// <summary>
    /// Server-side in-flight commands keyed by request guid, capped at 128 and removed after their
    /// Until deadline or on a final Result.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending = new();
    /// <summary>
    /// On an executor, Execute commands whose record is not yet owned locally; Tick runs each one
    /// once ownership arrives, or drops it after its deadline.
    /// </summary>
    private readonly Dictionary<Guid, Command> waiting = new();
    /// <summary>
    /// Unscaled time before which a subject may not be pulsed again; Tick prunes entries 30 seconds
    /// after they lapse.
    /// </summary>
    private readonly Dictionary<ZDOID, float> nextPulse = new();
    /// <summary>
    /// Per-peer request throttle, set 0.08 seconds ahead on each accepted request.
    /// </summary>
    private readonly Dictionary<long, float> nextUser = new();
    private ZNet network;
    /// <summary>
    /// requests counts pulses and player requests handled since the last Tick; AcceptPulse and
    /// AcceptRequest share its limit of 48.
    /// </summary>
    private int recordCursor, postCursor, requests;
    /// <summary>
    /// Earliest unscaled time for the next global search for a disconnected worker.
    /// </summary>
    private float nextOrphanLookup = 0F;

    /// <summary>
    /// The first Tick runs after 0.15 seconds, then every 0.2 seconds.
    /// </summary>
    private void Awake() { Instance = this; InvokeRepeating(nameof(Tick), 0.15F, 0.2F); }
    private void Tick()
    {
        // A new or missing ZNet instance means a different session, so all registrations and
        // in-flight state from the old one are dropped.
        if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
        if (!network || !ZNetScene.instance || ZDOMan.instance == null) return;
        if (!ForageRegistration.Ready) return;

        requests = 0;
        var live = new HashSet<ZRpc>();
        // HashSet.Add returns true only the first time, so each connection is registered once.
        foreach (ZNetPeer peer in network.GetPeers().Where(p => p.IsReady()))
        {
            live.Add(peer.m_rpc);
            if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }

        // Connections that are gone or no longer ready are unregistered; ToArray lets the set be
        // changed inside the loop.
        foreach (ZRpc rpc in connections.Where(r => !live.Contains(r)).ToArray())
        {
            rpc.Unregister(RpcName);
            connections.Remove(rpc);
        }

        // Expired commands are dropped without feedback to the requester.
        foreach (Guid request in pending.Where(p => p.Value.Command.Until < Now).Select(p => p.Key).ToArray())
            pending.Remove(request);
        // A queued command runs as soon as this client owns its record, for example right after a
        // Handoff transfer reaches it.
        foreach (var command in waiting.ToArray())
        {
            if (command.Value.Until < Now)
                waiting.Remove(command.Key);
            else if (ZDOMan.instance.GetZDO(command.Value.Record)?.GetOwner() is long owner
                && owner == ZNet.GetUID())
            {
                waiting.Remove(command.Key);
                Execute(command.Value);
            }
        }

        // Round-robin at most 3 posts and 8 records per tick. The cursor is taken modulo the
        // current count each time, so a list that shrinks between ticks cannot index out of range.
        for (int i = 0; i < Math.Min(3, ForagePost.Loaded.Count); i++)
        {
            postCursor %= ForagePost.Loaded.Count;
            ForagePost post = ForagePost.Loaded[postCursor++];
            // Only the owner pulses a post, while records are pulsed by any client that has them
            // loaded, because AcceptPulse can accept record pulses from a nearby non-owner.
            if (post && post.View && post.View.IsValid() && post.View.IsOwner())
                Pulse(post.View.GetZDO().m_uid);
        }

        for (int i = 0; i < Math.Min(8, ForageRecord.Loaded.Count); i++)
        {
            recordCursor %= ForageRecord.Loaded.Count;
            ForageRecord record = ForageRecord.Loaded[recordCursor++];
            if (record && record.View && record.View.IsValid()) Pulse(record.View.GetZDO().m_uid);
        }

        // Keeps the throttle table limited to subjects pulsed in roughly the last half minute.
        foreach (var stale in nextPulse.Where(p => p.Value + 30F < Time.unscaledTime)
            .Select(p => p.Key).ToArray()) nextPulse.Remove(stale);
    }

    /// <summary>
    /// Server-only entry point for other code to prompt a record at once; it still obeys the pulse
    /// throttle.
    /// </summary>
    internal void PulseRecord(ZDOID record)
    {
        if (network && network == ZNet.instance && network.IsServer() && ZDOMan.instance != null
            && ForageRegistration.Ready) Pulse(record);
    }

    /// <summary>
    /// A null sender stands for the local server when this runs on the server itself.
    /// </summary>
    private void Pulse(ZDOID subject)
    {
        if (nextPulse.TryGetValue(subject, out float until) && Time.unscaledTime < until) return;
        ZDO zdo = ZDOMan.instance.GetZDO(subject);
        // Posts are pulsed every 3 seconds and records every 0.25 seconds. The throttle is set
        // before the server decides anything, so even a rejected pulse waits out its interval.
        nextPulse[subject] = Time.unscaledTime
            + (zdo?.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")
                ? 3F : .25F);
        var command = new Command { Subject = subject };
        // On a client the pulse carries only Subject; the server works out everything else.
        if (network.IsServer()) AcceptPulse(null, command);
        else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, command);
    }

    /// <summary>
    /// Returns true once the request has been handled locally or a send was tried. It does not
    /// report acceptance: the outcome arrives through Completed and the feedback message.
    /// </summary>
    internal bool Request(Command c)
    {
        if (!ZNet.instance || !Player.m_localPlayer) return false;
        // Runs Tick first so a new session's connections are registered before sending.
        if (network != ZNet.instance) Tick();
        // Read rejects non-pulse packets with an empty guid, so every request gets one here.
        if (c.Request == Guid.Empty) c.Request = Guid.NewGuid();
        if (network.IsServer()) AcceptRequest(null, c);
        else Send(network.GetServerPeer()?.m_rpc, Kind.Request, c);
        return true;
    }

    /// <summary>
    /// The server handles Pulse, Request and both result kinds. A client acts only on packets from
    /// its server peer, and any other kind is ignored.
    /// </summary>
    private void Receive(ZRpc sender, ZPackage p)
    {
        if (!network || network != ZNet.instance || !connections.Contains(sender)
            || !Read(p, out Kind kind, out Command command)) return;
        if (network.IsServer())
        {
            if (kind == Kind.Pulse) AcceptPulse(sender, command);
            else if (kind == Kind.Request) AcceptRequest(sender, command);
            else if (kind is Kind.Result or Kind.HandoffResult) AcceptResult(sender, kind, command);
        }
        else if (network.GetServerPeer()?.m_rpc == sender)
        {
            if (kind == Kind.Handoff) Handoff(command);
            else if (kind == Kind.Execute && waiting.Count < 128) waiting[command.Request] = command;
            else if (kind == Kind.Feedback)
            {
                Completed?.Invoke(command.Request, command.Feedback);
                ForageSelection.Feedback(command);
                if (command.Feedback.Length > 0 && !ForagePanel.Quiet(command.Request)) Say(command.Feedback);
            }
        }
    }

    /// <summary>
    /// Chooses the next step for a forage record and sends it to the peer that should run it; a
    /// pulse for a post only makes sure its slots exist.
    /// </summary>
    private void AcceptPulse(ZRpc sender, Command request)
    {
        // Pulses share the per-tick budget and the pending cap with player requests.
        if (++requests > 48 || pending.Count >= 128) return;
        // A sender with no known peer yields 0, which ends the pulse below.
        long peer = sender != null ? network.GetPeer(sender)?.m_uid ?? 0 : ZNet.GetUID();
        ZDO zdo = ZDOMan.instance.GetZDO(request.Subject);
        if (peer == 0 || zdo == null) return;
        // A non-owner may pulse only a forage record, and only while that peer owns its own
        // character within 40 units of the record. Posts and foreign records are accepted from the
        // owner alone.
        if (zdo.GetOwner() != peer)
        {
            ZNetPeer player = sender == null ? null : network.GetPeer(sender);
            ZDO actor = player == null ? null : ZDOMan.instance.GetZDO(player.m_characterID);
            if (sender == null || zdo.GetPrefab()
                != StringExtensionMethods.GetStableHashCode("Fenvelor_ForageRecord")
                || actor == null || actor.GetOwner() != peer
                || (actor.GetPosition() - zdo.GetPosition()).sqrMagnitude > 40F * 40F) return;
        }

        if (zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost"))
        { ForageRecord.EnsureSlots(zdo); return; }
        ForageState state = ForageRecord.Peek(zdo);
        // A slot that was never summoned, or whose Wildbringer died, has nothing to run.
        if (state == null || state.Phase == ForageState.Step.Vacant
            || state.Phase == ForageState.Step.Dead
            || Busy(zdo.m_uid)) return;

        // Worker is the linked creature ZDO, and anchor is the shrine ZDO the record belongs to,
        // either of which may be missing.
        ZDO worker = ForageRecord.Worker(zdo, state);
        ZDO anchor = ForageRecord.Post(state);
        // A missing health value counts as 60, so only an explicit value of 0 or below means dead.
        bool gone = worker != null && worker.GetFloat(ZDOVars.s_health, 60F) <= 0F
            || ForageRecord.ProvenDestroyed(zdo.GetConnectionZDOID(
                ZDOExtraData.ConnectionType.Target));
        if (!gone && worker != null && anchor != null
            && ForageAttachment.Retiring(anchor, state)) gone = true;
        // A living worker with no link may have lost its connection. The global lookup runs at
        // most once per second, and this record is held off for 5 seconds, so the search stays
        // rare.
        if (!gone && state.Living && worker == null
            && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == ZDOID.None)
        {
            if (Time.unscaledTime < nextOrphanLookup) return;
            nextOrphanLookup = Time.unscaledTime + 1F;
            nextPulse[zdo.m_uid] = Time.unscaledTime + 5F;
            // If no lookup result is available yet, the record waits; a completed lookup that
            // found nothing marks the worker gone.
            if (!ForageRecord.FindDisconnectedWorker(state.Worker, out worker)) return;
            gone = worker == null;
        }
        // With no shrine loaded, a census within 2 units of the anchor spot that completes without
        // a post carrying this record's post id means the shrine is gone. A census that is not
        // ready yet leaves gone unchanged.
        if (anchor == null && FarmCensus.Collect(state.Anchor, 2F, out List<ZDO> shrines) == FarmCensus.State.Ready
            && !shrines.Any(z => z != null
                && z.GetPrefab() == StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")
                && z.GetString("fenvelor.forage.post.v1", "") == state.Post.ToString("N"))) gone = true;
        // A resting worker needs no command unless ForageWork says it should fly off to be
        // released.
        bool rest = !gone && !state.Pending && ForageWork.Rests(state, PostWork.Disabled(anchor));
        bool rite = rest && ForageWork.FlightToLetGo(state);
        if (rest && !rite) return;
        // Never ask the worker to put back an open player's items. Keep the
        // stack in place and retry only after that inventory closes.
        if (!state.Pending && FarmWorkerInventory.IsOpen(zdo, Now) && !gone) return;
        // An idle record that is not gone waits until its RetryAt time.
        if (!gone && !state.Pending && state.Phase == ForageState.Step.Idle && Now < state.RetryAt) return;

        // Idle leaves the choice of step to ForageWork on the executor. A worker travelling to a
        // non-chest target inside the radius is left alone until it arrives or TravelUntil passes.
        var command = new Command
        {
            Request = Guid.NewGuid(), Record = zdo.m_uid, Revision = state.Revision,
            Action = Action.Idle, Until = Now + 8000L * TimeSpan.TicksPerMillisecond,
            Worker = worker?.m_uid ?? ZDOID.None, WorkerToken = state.Worker, Gone = gone
        };
        // The judge is the ZDO whose owner should run the step, such as a chest or exchange
        // player. The record is handed to that owner so both objects are local to one client.
        ZDO judge = null;
        // Retiring a worker that is still alive runs on that worker's owner.
        if (gone && !state.Pending && worker != null && worker.GetFloat(ZDOVars.s_health, 60F) > 0F)
        { judge = worker; command.Action = Action.Retire; }
        else if (state.Phase == ForageState.Step.Exchange)
        {
            // The exchange player's character is found among peers, or is the server's own local
            // player; if neither is present, the record waits.
            ZNetPeer player = PeerIdentity.Find(network.GetPeers(), state.ExchangePlayer);
            Player p = Player.m_localPlayer;
            ZDOID id = player != null ? player.m_characterID
                : p && p.GetPlayerID() == state.ExchangePlayer ? p.GetZDOID() : ZDOID.None;
            judge = ZDOMan.instance.GetZDO(id);
            if (judge == null) return;
        }
        else if (state.Current != null && state.Phase == ForageState.Step.Pick)
        {
            // The picked bush, item, sack or dungeon chest judges the step, since only its owner
            // may take from it or settle a pick already under way.
            judge = ZDOMan.instance.GetZDO(state.Current.Target);
        }
        else if (!gone && !rite && state.Phase == ForageState.Step.Travel
            && state.Current != null && worker != null
            && state.Current.Kind != ForageState.Task.Chest
            && !ForageWork.OutsideRadius(state.Current, anchor)
            && (worker.GetPosition() - state.Current.Spot).sqrMagnitude
            > ForageWork.ArriveSqr && Now < state.TravelUntil) return;
        else if (state.Phase == ForageState.Step.Deliver)
        {
            // A chest still waiting to be resolved takes precedence over the stored delivery link.
            global::Fenvelor.Farming.FarmStorageState.Link link =
                state.PendingChest ?? state.DeliverLink;
            // The chest is found within 2 units of the link position by its storage identity and
            // prefab.
            judge = link == null ? null : FarmStorage.Find(link.Position, 2F,
                "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
            // An unresolved pending chest means no command this time; a later pulse tries again.
            if (state.PendingChest != null && judge == null) return;
            // Delivery waits while the worker is still farther than ChestArriveSqr from the chest,
            // until TravelUntil passes.
            if (!gone && state.PendingChest == null && judge != null && worker != null
                && (judge.GetPosition() - worker.GetPosition()).sqrMagnitude > ForageWork.ChestArriveSqr
                && Now < state.TravelUntil) return;
        }
        command.Target = judge?.m_uid ?? ZDOID.None;
        // With no judge, the record's current owner runs the step.
        command.Executor = judge?.GetOwner() ?? zdo.GetOwner();
        BeginCommand(command);
    }

    /// <summary>
    /// Linear scan of pending commands; it allows one in-flight command per record or post.
    /// </summary>
    private bool Busy(ZDOID record)
    {
        return pending.Values.Any(p => p.Command.Record == record);
    }

    /// <summary>
    /// Server-only request to survey a post; it is refused while the post is busy or the pending
    /// table is full.
    /// </summary>
    internal void Renewal(ZDO post)
    {
        if (!network || network != ZNet.instance || !network.IsServer() || post == null
            || Busy(post.m_uid) || pending.Count >= 128) return;
        // The survey of emptied places always runs on the server, which the shrine is handed to.
        BeginCommand(new Command
        {
            Request = Guid.NewGuid(), Subject = post.m_uid, Record = post.m_uid,
            Action = Action.Renewal, Revision = ForagePost.SettingsRevision(post),
            Until = Now + 8000L * TimeSpan.TicksPerMillisecond, Target = ZDOID.None,
            Executor = ZNet.GetUID()
        });
    }

    /// <summary>
    /// Link checks the chest in Target, and Remove checks the output chest at Index, each within 8
    /// units; every other action returns false.
    /// </summary>
    private static bool AtChest(ZDO post, Command c, ZDO actor)
    {
        if (c.Action == Action.Link)
            return ZDOMan.instance.GetZDO(c.Target) is ZDO chest
                && (actor.GetPosition() - chest.GetPosition()).sqrMagnitude
                    <= 8F * 8F;
        ForageOutputs outputs = c.Action == Action.Remove
            ? ForageOutputs.Of(post) : null;
        // An Index outside the post's chest list fails the check instead of throwing.
        return outputs != null && c.Index >= 0 && c.Index < outputs.Chests.Count
            && (actor.GetPosition() - outputs.Chests[c.Index].Position).sqrMagnitude
                <= 8F * 8F;
    }

    /// <summary>
    /// Identity fields in the packet are overwritten from the connection, so Peer, Player and
    /// Character always describe the actual sender.
    /// </summary>
    private void AcceptRequest(ZRpc sender, Command c)
    {
        // A Link request starts with empty Data; Data is set only by RetrySelection or copied from
        // the executor's result.
        if (c.Action == Action.Link) c.Data = Array.Empty<byte>();
        // Idle, Retire and Renewal are only made by the server itself and are never accepted as
        // player requests.
        if (++requests > 48 || pending.Count >= 128 || c.Request == Guid.Empty
            || c.Action == Action.Idle || c.Action == Action.Retire || c.Action == Action.Renewal) return;
        // A null sender means the server's own local player made the request.
        ZNetPeer peer = sender == null ? null : network.GetPeer(sender);
        Player local = sender == null ? Player.m_localPlayer : null;
        if (sender != null && (peer == null || !peer.IsReady())) return;
        c.Peer = peer?.m_uid ?? (local ? ZNet.GetUID() : 0);
        c.Player = peer != null ? PeerIdentity.Player(peer) : local ? local.GetPlayerID() : 0;
        c.Character = peer?.m_characterID ?? (local ? local.GetZDOID() : ZDOID.None);
        ZDO actor = ZDOMan.instance.GetZDO(c.Character);
        // The character must be owned by the sending peer and carry the same player id.
        if (c.Peer == 0 || c.Player == 0 || actor == null || actor.GetOwner() != c.Peer
            || actor.GetLong(ZDOVars.s_playerID, 0) != c.Player) return;
        // A second request within 0.08 seconds is refused. Take and Put get a message, and for
        // other actions RetrySelection answers only Link.
        if (nextUser.TryGetValue(c.Peer, out float ready) && ready > Time.unscaledTime)
        {
            if (c.Action == Action.Take || c.Action == Action.Put)
                Feedback(c, "The Wildbringer's inventory is still loading. Try again in a moment.");
            else RetrySelection(c);
            return;
        }
        nextUser[c.Peer] = Time.unscaledTime + .08F;

        ZDO subject = ZDOMan.instance.GetZDO(c.Subject);
        ZDO anchor;
        // Summoning needs the player within 6 units of a post and a free slot record that is not
        // busy.
        if (c.Action == Action.Summon)
        {
            if (subject == null
                || subject.GetPrefab()
                    != StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")
                || (actor.GetPosition() - subject.GetPosition()).sqrMagnitude
                    > 6F * 6F)
                return;
            ForageRecord.EnsureSlots(subject);
            ZDO free = ForageRecord.Slots(subject).FirstOrDefault(r => r != null
                && !Busy(r.m_uid)
                && ForageWork.CanSummon(ForageRecord.Peek(r)));
            // Living workers plus summons still pending are counted against the slot limit: with 3
            // slots, 2 living and 1 pending summon, 3 >= 3 and the request is refused.
            if (free == null
                || ForageRecord.Living(subject)
                    + pending.Values.Count(p => p.Command.Action == Action.Summon
                        && p.Command.Subject == subject.m_uid)
                    >= ForageAttachment.WorkerSlots(subject))
            { Feedback(c, "This shrine has no free Wildbringer slot right now. Your summoning stone was not used."); return; }
            // The free slot record becomes the anchor, and the summon runs where the player's
            // character is owned.
            anchor = free;
            c.Target = c.Character;
        }
        else if (IsPostAction(c.Action))
        {
            // Post actions need the player within 8 units of the shrine. Link and Remove also
            // pass when the player stands within 8 units of the chest concerned.
            if (subject == null
                || subject.GetPrefab()
                    != StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")
                || (actor.GetPosition() - subject.GetPosition()).sqrMagnitude > 8F * 8F
                    && !AtChest(subject, c, actor))
            {
                Feedback(c, "Stand closer to the Wildbringer shrine and try again.");
                return;
            }
            anchor = subject;
            // The client sends the settings revision it last saw, so a change by someone else in
            // the meantime refuses the action.
            if (ForagePost.SettingsRevision(anchor) != c.Revision)
            {
                // A link request can be refused while its chest is still
                // becoming visible. Keep the same player action in flight
                // instead of silently discarding it or asking for a new one.
                if (c.Action == Action.Link) { RetrySelection(c); return; }
                Feedback(c, "Someone else just changed this shrine. Open it again and retry.");
                return;
            }
            // For Link, Target keeps the chest sent by the client, so the chest's owner becomes
            // the executor.
            if (c.Action == Action.Link)
            {
                ZDO chest = ZDOMan.instance.GetZDO(c.Target);
                if (chest == null || (actor.GetPosition() - chest.GetPosition()).sqrMagnitude
                    > 8F * 8F)
                {
                    Feedback(c, "The chest wasn't linked. Stand near it and click it again.");
                    return;
                }
            }
            // Key exchanges and the rune offering run where the player's character is owned.
            else c.Target = IsExchange(c.Action) ? c.Character : ZDOID.None;
        }
        else
        {
            // Worker actions name a record; the client's worker token must match the current
            // worker, which must be alive and within 8 units of the player.
            anchor = subject;
            ForageState state = ForageRecord.Read(anchor);
            if (state == null || state.Worker != c.WorkerToken || !state.Living) return;
            ZDO worker = ForageRecord.Worker(anchor, state);
            if (worker == null || worker.GetFloat(ZDOVars.s_health, 60F) <= 0F) return;
            c.Worker = worker.m_uid;
            if ((actor.GetPosition() - worker.GetPosition()).sqrMagnitude
                > 8F * 8F) return;
            // While items are being moved, only Open and Close are still let through.
            if (state.Pending && c.Action != Action.Close && c.Action != Action.Open)
            { Feedback(c, "The Wildbringer is still moving items. Try again in a moment."); return; }
            // Take and Put need the record revision unchanged and an active inventory lease held
            // by this session, peer, player and character.
            if (c.Action == Action.Take || c.Action == Action.Put)
            {
                FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(anchor);
                if (state.Revision != c.Revision || lease == null || !lease.Active(Now)
                    || !lease.Matches(c.Session, c.Peer, c.Player, c.Character))
                { Feedback(c, "The inventory changed. Pick the stack again."); return; }
                // These run on the player's client so the player's inventory is local to the step.
                c.Target = c.Character;
            }
            else c.Target = ZDOID.None;
        }

        // Link requests blocked by a busy anchor are kept in flight through RetrySelection instead
        // of failing.
        if (anchor == null || Busy(anchor.m_uid))
        {
            if (c.Action == Action.Link) RetrySelection(c);
            else Feedback(c, "The shrine or Wildbringer is busy finishing something. Try again in a moment.");
            return;
        }
        c.Record = anchor.m_uid;
        // Post actions keep the revision already compared above, and worker actions take the
        // record's current revision.
        if (!IsPostAction(c.Action))
            c.Revision = ForageRecord.Read(anchor).Revision;
        // A Target that cannot be found gives executor 0, and BeginCommand then drops the command.
        c.Executor = c.Target != ZDOID.None
            ? ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ?? 0
            : anchor.GetOwner();
        c.Until = Now + 8000L * TimeSpan.TicksPerMillisecond;
        BeginCommand(c);
    }

    /// <summary>
    /// Registers the command as pending and sends it to the record's current owner.
    /// </summary>
    private void BeginCommand(Command c)
    {
        // A command with no executor or no record is dropped without feedback.
        if (c.Executor == 0) return;
        ZDO record = ZDOMan.instance.GetZDO(c.Record);
        if (record == null) return;
        var p = new Pending { Command = c };
        pending[c.Request] = p;
        // Execute goes out directly if the record owner is the executor; otherwise Handoff goes to
        // the owner, who transfers the record first.
        Dispatch(p, record.GetOwner() == c.Executor ? Kind.Execute : Kind.Handoff,
            record.GetOwner());
    }

    /// <summary>
    /// Records who must answer and in which phase, then delivers locally or over RPC.
    /// </summary>
    private void Dispatch(Pending p, Kind kind, long peer)
    {
        p.Peer = peer; p.Handoff = kind == Kind.Handoff;
        if (peer == ZNet.GetUID())
        {
            // Locally, Execute waits in the queue for record ownership, except when the queue is
            // full, in which case Execute runs at once and replies.
            if (kind == Kind.Handoff) Handoff(p.Command);
            else if (ZDOMan.instance.GetZDO(p.Command.Record)?.GetOwner() == ZNet.GetUID() || waiting.Count >= 128) Execute(p.Command);
            else waiting[p.Command.Request] = p.Command;
        }
        else if (!Send(network.GetPeer(peer)?.m_rpc, kind, p.Command)) pending.Remove(p.Command.Request);
    }

    /// <summary>
    /// A record whose state cannot be read compares null with the revision, which fails the check.
    /// </summary>
    private bool Valid(Command c, out ZDO record)
    {
        record = ZDOMan.instance?.GetZDO(c.Record);
        // A command runs only on the record's current owner, before its deadline, and against the
        // same revision it was issued for. Post actions and Renewal compare the post settings
        // revision, and other actions compare the record state revision.
        return network && network == ZNet.instance && c.Until > Now && record != null
            && record.GetOwner() == ZNet.GetUID()
            && (OnPost(c.Action)
                ? ForagePost.SettingsRevision(record) : ForageRecord.Read(record)?.Revision)
                == c.Revision;
    }

    /// <summary>
    /// Moves the record to the executor only if the command is still valid here and the executor
    /// owns the target.
    /// </summary>
    private void Handoff(Command c)
    {
        if (Valid(c, out ZDO record) && c.Executor != 0
            && (c.Target == ZDOID.None
                || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor))
        {
            // The record is sent to the executor before ownership changes, so the new owner holds
            // current data.
            ZDOMan.instance.ForceSendZDO(c.Executor, record.m_uid);
            record.SetOwner(c.Executor);
        }
        // HandoffResult is sent even when nothing moved; the server then dispatches Execute, and
        // the executor's own Valid check decides whether anything runs.
        Reply(Kind.HandoffResult, c);
    }

    /// <summary>
    /// Runs the step only when this client is the executor, owns the record and owns or has no
    /// target.
    /// </summary>
    private void Execute(Command c)
    {
        if (c.Executor == ZNet.GetUID() && Valid(c, out ZDO record)
            && (c.Target == ZDOID.None
                || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor))
        {
            // Errors from the step are caught so the Result reply still goes out.
            try { ForageWork.Execute(record, c); }
            catch (Exception e)
            {
                // Record state is marked as interrupted only for worker actions. Post actions and
                // Renewal have no worker state to mark.
                if (!OnPost(c.Action))
                {
                    ForageState state = ForageRecord.Read(record);
                    if (state != null && record.GetOwner() == ZNet.GetUID())
                    { state.Status = "Operation interrupted — recovery evidence retained"; ForageRecord.Save(record, state); }
                }
                c.Feedback = "Something went wrong, but your items are kept. Details are in the game log.";
                Jotunn.Logger.LogError("Fenvelor forage " + c.Action + ": " + e);
            }
        }
        else if (c.Action == Action.Take || c.Action == Action.Put)
            // A same-frame owner handoff or worker reassignment is a normal
            // refresh race, not a storage fault.
            c.Feedback = "That didn't go through. Pick the stack again.";
        // Every command gets a Result, even when skipped, so the server can clear its pending
        // entry.
        Reply(Kind.Result, c);
    }

    /// <summary>
    /// On the server the reply is handled directly with a null sender for the local peer.
    /// </summary>
    private void Reply(Kind kind, Command c)
    {
        if (network.IsServer()) AcceptResult(null, kind, c);
        else Send(network.GetServerPeer()?.m_rpc, kind, c);
    }

    /// <summary>
    /// A reply is accepted only from the awaited peer and only if record, executor, revision and
    /// action all match the pending command.
    /// </summary>
    private void AcceptResult(ZRpc sender, Kind kind, Command c)
    {
        long peer = sender != null ? network.GetPeer(sender)?.m_uid ?? 0 : ZNet.GetUID();
        if (!pending.TryGetValue(c.Request, out Pending p) || p.Peer != peer
            || p.Command.Record != c.Record || p.Command.Executor != c.Executor
            || p.Command.Revision != c.Revision || p.Command.Action != c.Action) return;
        // A handoff reply moves the command to its execute phase; Dispatch then expects a Result
        // from the executor.
        if (p.Handoff && kind == Kind.HandoffResult) Dispatch(p, Kind.Execute, p.Command.Executor);
        else if (!p.Handoff && kind == Kind.Result)
        {
            pending.Remove(c.Request);
            // A Link result carries Data back to the requester, and a Link result with empty
            // feedback is reported as not linked.
            if (c.Action == Action.Link)
            {
                p.Command.Data = c.Data;
                if (c.Feedback.Length == 0)
                    c.Feedback = "The chest wasn't linked. Make sure you're close enough and have access, then click it again.";
            }
            // Other actions with empty feedback end silently.
            if (c.Feedback.Length > 0)
            {
                p.Command.Feedback = c.Feedback;
                Feedback(p.Command, c.Feedback);
            }
        }
    }

    /// <summary>
    /// Feedback goes to the peer recorded in the command, shown locally when that is this client.
    /// </summary>
    private void Feedback(Command c, string text)
    {
        c.Feedback = text;
        // Feedback for the local requester is delivered here without a network round trip.
        if (c.Peer == ZNet.GetUID()) { Completed?.Invoke(c.Request, text); ForageSelection.Feedback(c); if (text.Length > 0 && !ForagePanel.Quiet(c.Request)) Say(text); }
        else Send(network.GetPeer(c.Peer)?.m_rpc, Kind.Feedback, c);
    }

    /// <summary>
    /// Only Link requests are kept in flight; every other action gets no answer from this call.
    /// </summary>
    private void RetrySelection(Command c)
    {
        if (c.Action != Action.Link) return;
        // Data is set to a single byte of 2 and sent to the requester with the loading message.
        c.Data = new byte[] { 2 };
        Feedback(c, "The shrine is still loading. Your chest will be linked in a moment.");
    }
    /// <summary>
    /// Shows the text in the center of the local player's screen, if one exists.
    /// </summary>
    internal static void Say(string text)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// Returns false when there is no connected RPC, which lets Dispatch drop the pending entry.
    /// </summary>
    private static bool Send(ZRpc rpc, Kind kind, Command c)
    {
        if (rpc == null || !rpc.IsConnected()) return false;
        rpc.Invoke(RpcName, Pack(kind, c));
        return true;
    }

    /// <summary>
    /// The field order here must match Read exactly.
    /// </summary>
    private static ZPackage Pack(Kind kind, Command c)
    {
        ZPackage p = new();
        // The leading 1 is the format number that Read requires.
        p.Write(1); p.Write((int)kind); HaulerState.WriteGuid(p, c.Request); HaulerState.WriteGuid(p, c.Session); HaulerState.WriteGuid(p, c.WorkerToken);
        p.Write(c.Subject); p.Write(c.Record); p.Write(c.Target); p.Write(c.Worker); p.Write(c.Character);
        p.Write((int)c.Action); p.Write(c.Executor); p.Write(c.Revision); p.Write(c.SettingsRevision);
        p.Write(c.Peer); p.Write(c.Player); p.Write(c.Until);
        p.Write(c.Source); p.Write(c.Gone); p.Write(c.Index); p.Write(c.Amount); p.Write(c.X); p.Write(c.Y);
        p.Write(c.Data); p.Write(c.Feedback);
        return p;
    }

    /// <summary>
    /// Parses into a fresh Command and returns it only after every field passes its range checks.
    /// </summary>
    private static bool Read(ZPackage p, out Kind kind, out Command c)
    {
        kind = Kind.Pulse;
        c = null;
        // Packages outside this byte range are rejected before any parsing.
        if (p == null || p.Size() < 180 || p.Size() > 530000) return false;
        try
        {
            p.SetPos(0);
            if (p.ReadInt() != 1) return false;
            kind = (Kind)p.ReadInt();
            var value = new Command
            {
                Request = HaulerState.ReadGuid(p), Session = HaulerState.ReadGuid(p), WorkerToken = HaulerState.ReadGuid(p),
                Subject = p.ReadZDOID(), Record = p.ReadZDOID(), Target = p.ReadZDOID(),
                Worker = p.ReadZDOID(), Character = p.ReadZDOID(), Action = (Action)p.ReadInt(),
                Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(),
                Peer = p.ReadLong(), Player = p.ReadLong(), Until = p.ReadLong(),
                Source = p.ReadBool(), Gone = p.ReadBool(), Index = p.ReadInt(), Amount = p.ReadInt(),
                X = p.ReadInt(), Y = p.ReadInt(), Data = FarmCargo.ReadBytes(p), Feedback = p.ReadString()
            };
            // A package with bytes left over after the last field is rejected.
            if (p.GetPos() != p.Size()) return false;
            // Kind and Action travel as ints, so values outside Pulse..Feedback or Idle..Renewal are
            // rejected. X and Y address a 128x128 grid, and Index allows -1 as "none" up to 14.
            if (kind < Kind.Pulse || kind > Kind.Feedback || value.Action < Action.Idle || value.Action > Action.Renewal
                || value.Revision < 0 || value.SettingsRevision < 0
                || value.Index < -1 || value.Index > 14 || value.Amount <= 0
                || value.X < 0 || value.X > 127 || value.Y < 0 || value.Y > 127
                || value.Until < 0 || value.Until > DateTime.MaxValue.Ticks
                || value.Feedback.Length > 256 || value.Data.Length > 524288
                || (kind != Kind.Pulse && value.Request == Guid.Empty)) return false;
            // On any failed check c stays null and false is returned.
            c = value;
            return true;
        }
        catch (Exception error) when (error is IOException
            || error is InvalidDataException || error is ArgumentException
            || error is OverflowException) { return false; }
    }

    /// <summary>
    /// Resets all session state, including ForageRecord's own cached data.
    /// </summary>
    private void Clear()
    {
        foreach (ZRpc rpc in connections) rpc.Unregister(RpcName);
        connections.Clear(); pending.Clear(); waiting.Clear(); nextPulse.Clear(); nextUser.Clear();
        // ForageRecord.Forget is called along with clearing the local tables, so its data is reset
        // with this component's state.
        ForageRecord.Forget();
    }
    /// <summary>
    /// Stops the repeating Tick before clearing so no tick runs against released state.
    /// </summary>
    private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
}
