/*
 * Carries builder commands between peers and the server so that each command runs on the peer that
 * owns its builder record. Clients send pulses and player requests to the server. The server
 * validates them, stores them as pending, and either tells the record owner to execute or first
 * asks it to hand ownership to the peer that owns the command's target. The owner replies with a
 * result, which the server matches to the pending entry before passing any feedback text to the
 * requesting player. A repeating tick keeps RPC registrations in step with ready peers, expires
 * stale commands, runs queued commands once ownership arrives and drives round-robin pulses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Building
{
    // One conversation: any client or the server asks; the record owner answers.
    internal sealed class BuilderNetwork : MonoBehaviour
    {
        /// <summary>
        /// Operations a command can carry. Link, Remove, Radius and Rebuild act on a post and are
        /// checked against its settings revision; the rest are checked against the record's
        /// revision. AcceptRequest refuses Work and Retire, so only the server's pulse handling
        /// creates them.
        /// </summary>
        internal enum Action
        {
            Work,
            Summon,
            Link,
            Remove,
            Radius,
            Open,
            Close,
            Take,
            Put,
            Retire,
            Rebuild
        }

        /// <summary>
        /// Wire message kinds; Read rejects any value outside Pulse through Feedback.
        /// </summary>
        private enum Kind
        {
            /// <summary>
            /// A peer asks the server to evaluate a post or record it has loaded.
            /// </summary>
            Pulse,
            /// <summary>
            /// A player's command sent to the server for validation.
            /// </summary>
            Request,
            /// <summary>
            /// The server asks the record owner to pass ownership to the command's executor.
            /// </summary>
            Handoff,
            /// <summary>
            /// The record owner's reply to a Handoff, sent whether or not ownership moved.
            /// </summary>
            HandoffResult,
            /// <summary>
            /// The server asks a peer to run the command once it owns the record.
            /// </summary>
            Execute,
            Result,
            /// <summary>
            /// The server delivers a command's message text to the player who asked.
            /// </summary>
            Feedback
        }

        /// <summary>
        /// One message payload. The same object travels out as a request and back as a result, so
        /// Pack and Read must keep the field order in step. The server overwrites Peer, Player and
        /// Character from the connection before using them.
        /// </summary>
        internal sealed class Command
        {
            internal Guid Request;
            internal Guid Session;
            internal Guid WorkerToken;
            internal ZDOID Subject, Record, Target, Worker, Character;
            internal Action Action;
            /// <summary>
            /// Executor is the uid of the peer chosen to run the command. Until is an absolute
            /// deadline in Now ticks; after it, pending and waiting entries are dropped and Valid
            /// fails.
            /// </summary>
            internal long Executor, Revision, SettingsRevision, Peer, Player, Until;
            internal bool Source, Gone;
            /// <summary>
            /// Read accepts Index from -1 to 14, a positive Amount, and X and Y from 0 to 127.
            /// </summary>
            internal int Index, Amount = int.MaxValue, X, Y;
            internal byte[] Data = Array.Empty<byte>();
            internal string Feedback = "";
        }

        /// <summary>
        /// Server-side tracking for one dispatched command. Peer is the uid that the last Handoff
        /// or Execute went to, and AcceptResult accepts a reply only from that uid.
        /// </summary>
        private sealed class Pending
        {
            internal Command Command;
            internal long Peer;
            internal bool Handoff;
        }

        /// <summary>
        /// The version suffix is part of the RPC name; Pack also writes a leading format number 1,
        /// which Read checks.
        /// </summary>
        private const string RpcName = "Fenvelor.Builder.v1";
        internal static BuilderNetwork Instance;
        /// <summary>
        /// RPC connections that have Receive registered, synced each tick against the ready peers.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Server-side in-flight commands keyed by request id. The accept paths stop adding at 128
        /// entries, and a record with an entry here counts as busy.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// Execute commands held on this peer until it owns their record; Tick runs them or lets
        /// them expire.
        /// </summary>
        private readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
        /// <summary>
        /// Earliest unscaled time at which each subject may pulse again.
        /// </summary>
        private readonly Dictionary<ZDOID, float> nextPulse = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Earliest unscaled time at which each peer's next request is accepted, so requests are
        /// spaced 0.08 s apart.
        /// </summary>
        private readonly Dictionary<long, float> nextUser = new Dictionary<long, float>();
        private ZNet network;
        /// <summary>
        /// Round-robin positions into the loaded post and record lists, carried across ticks.
        /// </summary>
        private int recordCursor, postCursor;
        /// <summary>
        /// Pulses and requests handled in the current tick; both accept paths stop at 48.
        /// </summary>
        private int requests;
        /// <summary>
        /// Global throttle for the orphaned-worker lookup, which runs at most once per second.
        /// </summary>
        private float nextOrphanLookup;
        /// <summary>
        /// Raised with the request id and text when feedback reaches this peer's player, whether it
        /// was produced locally on the server or received from it.
        /// </summary>
        internal event Action<Guid, string> Completed;

        /// <summary>
        /// Network time in ticks; all command deadlines are compared against it.
        /// </summary>
        internal static long Now => ZNet.instance.GetTime().Ticks;

        internal static bool IsPostAction(Action action) =>
            action == Action.Link || action == Action.Remove
            || action == Action.Radius || action == Action.Rebuild;

        /// <summary>
        /// Registers the singleton and starts the 0.2-second tick, which first runs after 0.15 s.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InvokeRepeating(nameof(Tick), .15f, .2f);
        }

        private void Tick()
        {
            // A different ZNet instance means a new session, so all per-session state is dropped
            // before anything else runs.
            if (!ReferenceEquals(network, ZNet.instance)) { Clear(); network = ZNet.instance; }
            // Nothing runs until the scene, the ZDO manager and builder registration are
            // available.
            if (!network || !ZNetScene.instance || ZDOMan.instance == null || !BuilderRegistration.Ready) return;
            // The 48-per-tick budget shared by AcceptPulse and AcceptRequest resets here.
            requests = 0;
            // Connections of peers that are no longer ready are unregistered. Each newly ready
            // connection is registered once, because HashSet.Add returns false for connections
            // already known.
            var live = new HashSet<ZRpc>(network.GetPeers().Where(p => p.IsReady()).Select(p => p.m_rpc));
            foreach (var r in connections.Where(r => !live.Contains(r)).ToArray())
            { r.Unregister(RpcName); connections.Remove(r); }
            foreach (var r in live)
                if (connections.Add(r)) r.Register<ZPackage>(RpcName, Receive);
            // Pending commands past their deadline are dropped, which also frees their record from
            // Busy.
            foreach (var key in pending.Where(p => p.Value.Command.Until < Now).Select(p => p.Key).ToArray())
                pending.Remove(key);
            // After a handoff, an Execute can arrive before this peer sees itself as the record
            // owner. It waits here until ownership shows up or Until passes.
            foreach (var pair in waiting.ToArray())
            {
                if (pair.Value.Until < Now) { waiting.Remove(pair.Key); continue; }
                var owner = ZDOMan.instance.GetZDO(pair.Value.Record)?.GetOwner();
                if (owner == ZNet.GetUID()) { waiting.Remove(pair.Key); Execute(pair.Value); }
            }
            // Warm renewal asks for work only on a tight cadence. Every hearth is covered,
            // but the per-pulse cap still can't scale with the world.
            for (var i = 0; i < Math.Min(3, BuilderPost.Loaded.Count); i++)
            {
                // The cursor is reduced modulo the current count on every pass because the loaded
                // list can shrink between ticks. With 5 posts and a cursor of 7, it resumes at
                // index 2.
                postCursor %= BuilderPost.Loaded.Count;
                var post = BuilderPost.Loaded[postCursor++];
                // Only the owner pulses a post, and at most 3 posts pulse per tick.
                if (post && post.View && post.View.IsValid() && post.View.IsOwner()) Pulse(post.View.GetZDO().m_uid);
            }
            // Up to 8 records per tick pulse from any peer that has them loaded; the ownership
            // checks in AcceptPulse decide which pulses lead to a command.
            for (var i = 0; i < Math.Min(8, BuilderRecord.Loaded.Count); i++)
            {
                recordCursor %= BuilderRecord.Loaded.Count;
                var record = BuilderRecord.Loaded[recordCursor++];
                if (record && record.View && record.View.IsValid()) Pulse(record.View.GetZDO().m_uid);
            }
            // Throttle entries more than 30 s past their time are purged, so subjects that stopped
            // pulsing don't stay in the map.
            foreach (var key in nextPulse.Where(p => p.Value + 30 < Time.unscaledTime)
                                          .Select(p => p.Key).ToArray()) nextPulse.Remove(key);
        }

        // Dependency changes wake an owned hearth outside the round-robin renewal.
        internal void PulseRecord(ZDOID record)
        {
            // Pulses directly only on the server, and only within the current session.
            if (network && ReferenceEquals(network, ZNet.instance)
                && network.IsServer() && ZDOMan.instance != null && BuilderRegistration.Ready) Pulse(record);
        }

        private void Pulse(ZDOID subject)
        {
            // Posts pulse at most once per 3 s and other subjects once per 0.25 s. The next time
            // is stored before the pulse is sent, so a lost message is not retried sooner.
            if (nextPulse.TryGetValue(subject, out var last) && Time.unscaledTime < last) return;
            var zdo = ZDOMan.instance.GetZDO(subject);
            nextPulse[subject] = Time.unscaledTime
                + (zdo?.GetPrefab() == "Fenvelor_BuilderPost".GetStableHashCode() ? 3 : .25f);
            var command = new Command { Subject = subject };
            // The server handles its own pulse without a network hop; a client forwards it to the
            // server.
            if (network.IsServer()) AcceptPulse(null, command);
            else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, command);
        }

        /// <summary>
        /// Entry point for local player commands. It returns false only when there is no network or
        /// no local player, not when the server later turns the command down.
        /// </summary>
        internal bool Request(Command c)
        {
            if (!ZNet.instance || !Player.m_localPlayer) return false;
            // Refreshes session state first if the network changed since the last tick.
            if (!ReferenceEquals(network, ZNet.instance)) Tick();
            // A request id lets the server match the result and route feedback back to this
            // player.
            if (c.Request == Guid.Empty) c.Request = Guid.NewGuid();
            if (network.IsServer()) AcceptRequest(null, c);
            else Send(network.GetServerPeer()?.m_rpc, Kind.Request, c);
            return true;
        }

        private void Receive(ZRpc sender, ZPackage p)
        {
            // Messages are dropped unless they arrive on a registered connection of the current
            // session and parse within bounds.
            if (!network || !ReferenceEquals(network, ZNet.instance) || !connections.Contains(sender)
                || !Read(p, out var kind, out var c)) return;
            // The server accepts only pulses, requests and results; a client accepts only
            // handoffs, executes and feedback, and only from the server peer.
            if (network.IsServer())
            {
                if (kind == Kind.Pulse) AcceptPulse(sender, c);
                else if (kind == Kind.Request) AcceptRequest(sender, c);
                else if (kind == Kind.Result || kind == Kind.HandoffResult) AcceptResult(sender, kind, c);
            }
            else if (ReferenceEquals(network.GetServerPeer()?.m_rpc, sender))
            {
                // Handoffs run at once. Execute commands are queued, up to 128, so that Tick runs
                // them when this peer owns the record.
                if (kind == Kind.Handoff) Handoff(c);
                else if (kind == Kind.Execute && waiting.Count < 128) waiting[c.Request] = c;
                else if (kind == Kind.Feedback)
                {
                    // Same steps as the local branch of Feedback, applied to feedback received
                    // from the server.
                    Completed?.Invoke(c.Request, c.Feedback);
                    BuilderSelection.Feedback(c);
                    if (c.Feedback.Length > 0 && !BuilderPanel.Quiet(c.Request)) BuilderNetwork.Say(c.Feedback);
                }
            }
        }

        private void AcceptPulse(ZRpc sender, Command request)
        {
            // At most 48 pulses and requests per tick and 128 commands in flight. Extra pulses are
            // dropped without a reply and come back on a later round.
            if (++requests > 48 || pending.Count >= 128) return;
            // A null sender is the server itself.
            long peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            var zdo = ZDOMan.instance.GetZDO(request.Subject);
            if (peer == 0 || zdo == null) return;
            // Normally only the subject's owner may pulse it. A non-owner passes only for a
            // record, and only when that peer owns its own character and the character is within
            // 40 m of the record.
            if (zdo.GetOwner() != peer)
            {
                // Mature logout recovery transfers a missing worker through its durable tether.
                var member = sender == null ? null : network.GetPeer(sender);
                var player = member == null ? null : ZDOMan.instance.GetZDO(member.m_characterID);
                if (sender == null || zdo.GetPrefab() != "Fenvelor_BuilderRecord".GetStableHashCode()
                    || player == null || player.GetOwner() != peer
                    || (player.GetPosition() - zdo.GetPosition()).sqrMagnitude > 40 * 40f) return;
            }
            // A post pulse only makes sure the post's slot records exist.
            if (zdo.GetPrefab() == "Fenvelor_BuilderPost".GetStableHashCode())
            { BuilderRecord.EnsureSlots(zdo); return; }
            var s = BuilderRecord.Peek(zdo);
            // Vacant or dead records, and records that already have a command in flight, produce
            // nothing.
            if (s == null || s.Phase == BuilderState.Step.Vacant || s.Phase == BuilderState.Step.Dead || Busy(zdo.m_uid)) return;
            var worker = BuilderRecord.Worker(zdo, s);
            var post = BuilderRecord.Post(s);
            // The worker counts as gone when its health is at or below zero (60 is used if unset)
            // or when its spawn connection is proven destroyed.
            bool gone = (worker != null && worker.GetFloat(ZDOVars.s_health, 60) <= 0)
                || BuilderRecord.ProvenDestroyed(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // Only the stamped tether may recover; a bounded lookup finds a worker without a local link.
            if (!gone && s.Living && worker == null
                && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None)
            {
                // The search is limited to once per second across all records and backs this
                // record off for 5 s. If the lookup fails, the pulse ends; if it succeeds without
                // a worker, the worker is marked gone.
                if (Time.unscaledTime < nextOrphanLookup) return;
                nextOrphanLookup = Time.unscaledTime + 1;
                nextPulse[zdo.m_uid] = Time.unscaledTime + 5;
                if (!BuilderRecord.FindDisconnectedWorker(s.Worker, out worker)) return;
                gone = worker == null;
            }
            // When the record's post isn't loaded, the worker is gone if a ready census around the
            // anchor finds no builder post whose stored post id matches the record's post.
            if (post == null && Farming.FarmCensus.Collect(s.Anchor, 2, out var shrines) == Farming.FarmCensus.State.Ready
                && !shrines.Any(z => z != null && z.GetPrefab() == "Fenvelor_BuilderPost".GetStableHashCode()
                    && z.GetString("fenvelor.builder.post.v1", "") == s.Post.ToString("N"))) gone = true;
            // Resting is a zero-target unit job. Its terminal evaluation below may still recall;
            // returning here would strand a home too distant to summon to a fresh shrine.
            var resting = !gone && !s.Pending
                && BuilderWork.Rests(s, PostWork.Disabled(post));
            // Server-side flight advancement only; actual execution remains owner-exclusive.
            var letGo = resting && BuilderWork.FlightToLetGo(s);
            // A resting record continues only once its flight has reached the let-go point.
            if (resting && !letGo) return;
            // An open inventory holds back routine work, but not pending transfers or a gone
            // worker.
            if (!s.Pending && FarmWorkerInventory.IsOpen(zdo, Now) && !gone) return;
            // An idle record waits out its retry time unless items are pending or the worker is
            // gone.
            if (!gone && !s.Pending && s.Phase == BuilderState.Step.Idle && Now < s.RetryAt) return;
            // Until lies 80,000,000 ticks ahead, which is eight seconds at DateTime's 100 ns per
            // tick.
            var command = new Command {
                Request = Guid.NewGuid(), Record = zdo.m_uid, Revision = s.Revision,
                Action = Action.Work, Until = Now + 80000000L,
                Worker = worker?.m_uid ?? ZDOID.None, WorkerToken = s.Worker, Gone = gone
            };
            // The target decides where the command runs: on the peer that owns the target, or on
            // the record owner when there is no target.
            ZDO target = null;
            // A gone worker that still has health is retired, with the command running where the
            // worker is owned.
            if (gone && !s.Pending && worker != null && worker.GetFloat(ZDOVars.s_health, 60) > 0)
            { target = worker; command.Action = Action.Retire; }
            else if (s.Phase == BuilderState.Step.Exchange)
            {
                // An exchange targets the trading player's character, found among the peers or as
                // the server's local player. If no character is found, no command is sent.
                var member = Farming.PeerIdentity.Find(network.GetPeers(), s.ExchangePlayer);
                var local = Player.m_localPlayer;
                var actor = member?.m_characterID
                    ?? (local && local.GetPlayerID() == s.ExchangePlayer ? local.GetZDOID() : ZDOID.None);
                target = ZDOMan.instance.GetZDO(actor);
                if (target == null) return;
            }
            else if (!gone && !letGo && s.Phase == BuilderState.Step.Travel && s.Current != null
                && worker != null
                && !BuilderWork.OutsideRadius(s.Current, post))
            {
                // Travel waits until the worker is within 1.5 m of the spot or the travel deadline
                // passes. A spot outside the post's radius skips this branch, and a command goes
                // out at once without a target.
                if ((worker.GetPosition() - s.Current.Spot).sqrMagnitude > 1.5f * 1.5f
                    && Now < s.TravelUntil) return;
            }
            else if (s.Phase == BuilderState.Step.Build || s.Phase == BuilderState.Step.Placing)
            {
                if (s.Current != null)
                {
                    // Building waits for the work timer unless the worker is gone.
                    if (s.Phase == BuilderState.Step.Build && !gone && Now < s.Current.WorkUntil) return;
                    target = ZDOMan.instance.GetZDO(s.Current.Target);
                }
            }
            else if (s.Phase == BuilderState.Step.Fetch && s.Current != null && s.Current.Chest != null)
            {
                var link = s.Current.Chest;
                // Finds storage within 2 m of the linked position, matched by the identity key,
                // chest id and prefab.
                target = Farming.FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1",
                    link.Chest, link.Prefab);
                // If the chest isn't found while a fetch is pending, nothing is sent.
                if (target == null && s.FetchPending) return;
            }
            else if (s.Phase == BuilderState.Step.Deliver)
            {
                // A pending chest takes precedence over the delivery link, and nothing is sent
                // while it can't be found.
                var link = s.PendingChest ?? s.DeliverLink;
                if (link != null)
                    target = Farming.FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1",
                        link.Chest, link.Prefab);
                if (s.PendingChest != null && target == null) return;
                // Delivery waits until the worker is within 4 m of the chest or the travel
                // deadline passes.
                if (!gone && s.PendingChest == null && target != null && worker != null
                    && (target.GetPosition() - worker.GetPosition()).sqrMagnitude > 4 * 4f
                    && Now < s.TravelUntil) return;
            }
            command.Target = target?.m_uid ?? ZDOID.None;
            // Example: a Build whose target piece is owned by peer 42 runs on 42, and BeginCommand
            // first hands the record to 42 if another peer owns it.
            command.Executor = target?.GetOwner() ?? zdo.GetOwner();
            BeginCommand(command);
        }

        /// <summary>
        /// Linear scan of the pending commands, which hold at most 128 entries.
        /// </summary>
        private bool Busy(ZDOID record) => pending.Values.Any(p => p.Command.Record == record);

        /// <summary>
        /// Lets a post action pass when the player is within 8 m of the relevant chest even if far
        /// from the shrine. The chest is the target for Link and the output chest at Index for
        /// Remove; other actions never pass here.
        /// </summary>
        private static bool AtChest(ZDO post, Command c, ZDO actor)
        {
            if (c.Action == Action.Link)
            {
                var target = ZDOMan.instance.GetZDO(c.Target);
                return target != null && (actor.GetPosition() - target.GetPosition()).sqrMagnitude <= 8 * 8f;
            }
            var outputs = c.Action == Action.Remove ? BuilderOutputs.Of(post) : null;
            return outputs != null && c.Index >= 0 && c.Index < outputs.Chests.Count
                && (actor.GetPosition() - outputs.Chests[c.Index].Position).sqrMagnitude <= 8 * 8f;
        }

        private void AcceptRequest(ZRpc sender, Command c)
        {
            // Link data is server-authored only; a client's copy is never replayed.
            if (c.Action == Action.Link) c.Data = Array.Empty<byte>();
            // Work and Retire are reserved for server pulses, and a request without an id could
            // never be matched to its result.
            if (++requests > 48 || pending.Count >= 128 || c.Request == Guid.Empty
                || c.Action == Action.Work || c.Action == Action.Retire) return;
            // Identity comes from the connection, not from the packet. Peer, Player and Character
            // are overwritten, and the character must be owned by that peer and carry that player
            // id.
            var peer = sender == null ? null : network.GetPeer(sender);
            var local = sender == null ? Player.m_localPlayer : null;
            if (sender != null && (peer == null || !peer.IsReady())) return;
            c.Peer = peer?.m_uid ?? (local ? ZNet.GetUID() : 0);
            c.Player = peer != null ? Farming.PeerIdentity.Player(peer) : (local ? local.GetPlayerID() : 0);
            c.Character = peer?.m_characterID ?? (local ? local.GetZDOID() : ZDOID.None);
            var character = ZDOMan.instance.GetZDO(c.Character);
            if (c.Peer == 0 || c.Player == 0 || character == null
                || character.GetOwner() != c.Peer
                || character.GetLong(ZDOVars.s_playerID, 0) != c.Player) return;
            // A request within 0.08 s of the same peer's last one is turned away with feedback. A
            // Link gets the retry marker instead.
            if (nextUser.TryGetValue(c.Peer, out var blockedUntil) && blockedUntil > Time.unscaledTime)
            {
                if (c.Action == Action.Take || c.Action == Action.Put)
                    Feedback(c, "The Stonelayer's inventory is still loading. Try again in a moment.");
                else RetrySelection(c);
                return;
            }
            nextUser[c.Peer] = Time.unscaledTime + .08f;
            var subject = ZDOMan.instance.GetZDO(c.Subject);
            ZDO record;
            if (c.Action == Action.Summon)
            {
                // Summoning is tied to the placed shrine.
                if (subject == null || subject.GetPrefab() != "Fenvelor_BuilderPost".GetStableHashCode()
                    || (character.GetPosition() - subject.GetPosition()).sqrMagnitude > 6 * 6f) return;
                // Slots are ensured first so that a fresh shrine has records to choose from.
                BuilderRecord.EnsureSlots(subject);
                var idle = BuilderRecord.Slots(subject).FirstOrDefault(r =>
                    r != null && !Busy(r.m_uid) && BuilderWork.CanSummon(BuilderRecord.Peek(r)));
                // Booked slots are living workers plus summons still in flight for this shrine.
                // For example, 2 living plus 1 pending against 3 slots is refused even when an
                // idle record exists.
                int booked = BuilderRecord.Living(subject) + pending.Values.Count(
                    p => p.Command.Action == Action.Summon && p.Command.Subject == subject.m_uid);
                if (idle == null || booked >= BuilderAttachment.WorkerSlots(subject))
                {
                    Feedback(c, "This shrine has no free Stonelayer slot right now. Your summoning stone was not used.");
                    return;
                }
                // A summon runs where the player's character is owned.
                c.Target = c.Character;
                record = idle;
            }
            else if (IsPostAction(c.Action))
            {
                if (subject == null || subject.GetPrefab() != "Fenvelor_BuilderPost".GetStableHashCode()
                    || ((character.GetPosition() - subject.GetPosition()).sqrMagnitude > 8 * 8f
                        && !AtChest(subject, c, character)))
                {
                    Feedback(c, "Stand closer to the Stonelayer shrine and try again.");
                    return;
                }
                record = subject;
                // The client must send the settings revision it saw; any other value means another
                // change landed first.
                if (BuilderPost.SettingsRevision(record) != c.Revision)
                {
                    if (c.Action == Action.Link) RetrySelection(c);
                    else Feedback(c, "Someone else just changed this shrine. Open it again and retry.");
                    return;
                }
                if (c.Action == Action.Link)
                {
                    var chest = ZDOMan.instance.GetZDO(c.Target);
                    if (chest == null || (character.GetPosition() - chest.GetPosition()).sqrMagnitude > 8 * 8f)
                    {
                        Feedback(c, "The chest wasn't linked. Stand near it and click it again.");
                        return;
                    }
                }
                else c.Target = ZDOID.None;
            }
            else
            {
                // Record actions require the worker token the client saw, a living worker with
                // health above zero, and the player within 8 m of that worker.
                record = subject;
                var state = BuilderRecord.Read(record);
                if (state == null || state.Worker != c.WorkerToken || !state.Living) return;
                var worker = BuilderRecord.Worker(record, state);
                if (worker == null || worker.GetFloat(ZDOVars.s_health, 60) <= 0) return;
                c.Worker = worker.m_uid;
                if ((character.GetPosition() - worker.GetPosition()).sqrMagnitude > 8 * 8f) return;
                // While items are moving, only Open and Close may go ahead.
                if (state.Pending && c.Action != Action.Close && c.Action != Action.Open)
                {
                    Feedback(c, "The Stonelayer is still moving items. Try again in a moment.");
                    return;
                }
                if (c.Action == Action.Take || c.Action == Action.Put)
                {
                    // Take and Put also need the record revision the client saw and an active
                    // inventory lease that matches this session, peer, player and character. They
                    // run where the character is owned.
                    var lease = FarmWorkerInventory.ReadLease(record);
                    if (state.Revision != c.Revision || lease == null || !lease.Active(Now)
                        || !lease.Matches(c.Session, c.Peer, c.Player, c.Character))
                    {
                        Feedback(c, "The inventory changed. Pick the stack again.");
                        return;
                    }
                    c.Target = c.Character;
                }
                else c.Target = ZDOID.None;
            }
            if (record == null || Busy(record.m_uid))
            {
                if (c.Action == Action.Link) RetrySelection(c);
                else Feedback(c, "The shrine or Stonelayer is busy finishing something. Try again in a moment.");
                return;
            }
            c.Record = record.m_uid;
            // Record actions take the current record revision here, and Valid later requires it to
            // be unchanged when the command runs.
            if (!IsPostAction(c.Action)) c.Revision = BuilderRecord.Read(record).Revision;
            // If the target has no known owner, the executor is 0, and BeginCommand drops the
            // command without feedback.
            c.Executor = c.Target == ZDOID.None ? record.GetOwner()
                : ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ?? 0;
            c.Until = Now + 80000000L;
            BeginCommand(c);
        }

        private void BeginCommand(Command c)
        {
            // Sends Execute to the record owner when it is also the executor; otherwise sends
            // Handoff so that ownership moves first.
            if (c.Executor == 0) return;
            var record = ZDOMan.instance.GetZDO(c.Record);
            if (record == null) return;
            var p = new Pending { Command = c };
            pending[c.Request] = p;
            Dispatch(p, record.GetOwner() == c.Executor ? Kind.Execute : Kind.Handoff, record.GetOwner());
        }

        /// <summary>
        /// If the message can't be sent, the pending entry is removed, so the record is no longer
        /// busy.
        /// </summary>
        private void Dispatch(Pending p, Kind kind, long peer)
        {
            p.Peer = peer;
            p.Handoff = kind == Kind.Handoff;
            // When the destination is this peer, no message is sent. Execute runs immediately if
            // this peer owns the record or the waiting queue holds 128 entries; otherwise it waits
            // for Tick.
            if (peer == ZNet.GetUID())
            {
                if (kind == Kind.Handoff) Handoff(p.Command);
                else if (ZDOMan.instance.GetZDO(p.Command.Record)?.GetOwner() == ZNet.GetUID() || waiting.Count >= 128)
                    Execute(p.Command);
                else waiting[p.Command.Request] = p.Command;
            }
            else if (!Send(network.GetPeer(peer)?.m_rpc, kind, p.Command)) pending.Remove(p.Command.Request);
        }

        /// <summary>
        /// Checks made on the running peer: same session, deadline not passed, record owned here,
        /// and the revision unchanged since the server accepted the command. A record with no
        /// readable state gives a null revision, which never matches.
        /// </summary>
        private bool Valid(Command c, out ZDO record)
        {
            record = ZDOMan.instance?.GetZDO(c.Record);
            if (!network || !ReferenceEquals(network, ZNet.instance) || c.Until <= Now || record == null
                || record.GetOwner() != ZNet.GetUID()) return false;
            long? revision = IsPostAction(c.Action) ? BuilderPost.SettingsRevision(record)
                : BuilderRecord.Read(record)?.Revision;
            return revision == c.Revision;
        }

        private void Handoff(Command c)
        {
            // Ownership moves only if the target, when there is one, is already owned by the
            // executor. The record ZDO is force-sent to the executor before the owner changes.
            if (Valid(c, out var record) && c.Executor != 0
                && (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor))
            {
                ZDOMan.instance.ForceSendZDO(c.Executor, record.m_uid);
                record.SetOwner(c.Executor);
            }
            // A reply goes back even when nothing moved. The server then sends Execute to the
            // executor, which holds it until it owns the record or the deadline passes.
            Reply(Kind.HandoffResult, c);
        }

        private void Execute(Command c)
        {
            // Runs only on the chosen executor, and only while the command is still valid and the
            // target is owned there.
            if (c.Executor == ZNet.GetUID() && Valid(c, out var record)
                && (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor))
            {
                try { BuilderWork.Execute(record, c); }
                catch (Exception e)
                {
                    // Persist the interruption explicitly; recovered work must not look like
                    // ordinary idle renewal.
                    if (!IsPostAction(c.Action))
                    {
                        // Re-read after the failure and saved only while this peer still owns the
                        // record.
                        var interrupted = BuilderRecord.Read(record);
                        if (interrupted != null && record.GetOwner() == ZNet.GetUID())
                        {
                            interrupted.Status = "Operation interrupted — recovery evidence retained";
                            BuilderRecord.Save(record, interrupted);
                        }
                    }
                    c.Feedback = "Something went wrong, but your items are kept. Details are in the game log.";
                    Jotunn.Logger.LogError($"Fenvelor builder {c.Action}: {e}");
                }
            }
            else if (c.Action == Action.Take || c.Action == Action.Put)
                c.Feedback = "That didn't go through. Pick the stack again.";
            // A Result is sent in every case, so the server can clear the pending entry and pass
            // on any feedback.
            Reply(Kind.Result, c);
        }

        private void Reply(Kind kind, Command c)
        {
            if (network.IsServer()) AcceptResult(null, kind, c);
            else Send(network.GetServerPeer()?.m_rpc, kind, c);
        }

        private void AcceptResult(ZRpc sender, Kind kind, Command c)
        {
            long peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            // A reply must come from the peer the last message went to and agree with the stored
            // command on record, executor, revision and action. Anything else is ignored.
            if (!pending.TryGetValue(c.Request, out var p)
                || p.Peer != peer || p.Command.Record != c.Record
                || p.Command.Executor != c.Executor || p.Command.Revision != c.Revision
                || p.Command.Action != c.Action)
                return;
            // After a handoff reply, the same entry is dispatched again as Execute to the
            // executor; Dispatch updates its Peer and clears the Handoff flag.
            if (p.Handoff && kind == Kind.HandoffResult)
            { Dispatch(p, Kind.Execute, p.Command.Executor); return; }
            if (!p.Handoff && kind == Kind.Result)
            {
                pending.Remove(c.Request);
                if (c.Action == Action.Link)
                {
                    // The executor owns the saved answer; the authoritative request remains server-side.
                    p.Command.Data = c.Data;
                    // An empty link reply is reported to the player with an explanation, so a Link
                    // result always produces feedback.
                    if (c.Feedback.Length == 0)
                        c.Feedback = "The chest wasn't linked. Make sure you're close enough and have access, then click it again.";
                }
                // An empty success is a visual refresh cue for a changed inventory; don't replace
                // prior status with an empty toast.
                if (c.Feedback.Length > 0) { p.Command.Feedback = c.Feedback; Feedback(p.Command, c.Feedback); }
            }
        }

        /// <summary>
        /// Feedback for the server's own player is shown here. Otherwise it is sent to the
        /// requesting peer, whose Receive follows the same steps. Say is skipped for empty text or
        /// when the panel marks the request as quiet.
        /// </summary>
        private void Feedback(Command c, string text)
        {
            c.Feedback = text;
            if (c.Peer == ZNet.GetUID())
            {
                Completed?.Invoke(c.Request, text);
                BuilderSelection.Feedback(c);
                if (text.Length > 0 && !BuilderPanel.Quiet(c.Request)) { BuilderNetwork.Say(text); return; }
            }
            else Send(network.GetPeer(c.Peer)?.m_rpc, Kind.Feedback, c);
        }

        private void RetrySelection(Command c)
        {
            // Only Link requests get this; the one-byte Data value travels back to the requester
            // with the feedback.
            if (c.Action != Action.Link) return;
            c.Data = new byte[] { 2 };
            Feedback(c, "The shrine is still loading. Your chest will be linked in a moment.");
        }

        internal static void Say(string text)
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        private static bool Send(ZRpc rpc, Kind kind, Command c)
        {
            // Returns false when there is no connected RPC, so Dispatch can drop the pending
            // entry.
            if (rpc == null || !rpc.IsConnected()) return false;
            rpc.Invoke(RpcName, Pack(kind, c));
            return true;
        }

        private static ZPackage Pack(Kind kind, Command c)
        {
            var p = new ZPackage();
            // Format 1 layout: the version, the kind, then every Command field in a fixed order
            // that Read mirrors exactly. A field added to one must be added to the other at the
            // same position.
            p.Write(1); p.Write((int)kind);
            HaulerState.WriteGuid(p, c.Request); HaulerState.WriteGuid(p, c.Session); HaulerState.WriteGuid(p, c.WorkerToken);
            p.Write(c.Subject); p.Write(c.Record); p.Write(c.Target); p.Write(c.Worker);
            p.Write(c.Character); p.Write((int)c.Action); p.Write(c.Executor); p.Write(c.Revision);
            p.Write(c.SettingsRevision); p.Write(c.Peer); p.Write(c.Player); p.Write(c.Until);
            p.Write(c.Source); p.Write(c.Gone); p.Write(c.Index); p.Write(c.Amount);
            p.Write(c.X); p.Write(c.Y); p.Write(c.Data); p.Write(c.Feedback);
            return p;
        }

        private static bool Read(ZPackage p, out Kind kind, out Command c)
        {
            kind = Kind.Pulse; c = null;
            // Packages outside 180 to 530,000 bytes are rejected before parsing.
            if (p == null || p.Size() < 180 || p.Size() > 530_000) return false;
            try
            {
                p.SetPos(0);
                if (p.ReadInt() != 1) return false;
                kind = (Kind)p.ReadInt();
                var read = new Command {
                    Request = HaulerState.ReadGuid(p), Session = HaulerState.ReadGuid(p), WorkerToken = HaulerState.ReadGuid(p),
                    Subject = p.ReadZDOID(), Record = p.ReadZDOID(), Target = p.ReadZDOID(),
                    Worker = p.ReadZDOID(), Character = p.ReadZDOID(), Action = (Action)p.ReadInt(),
                    Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(),
                    Peer = p.ReadLong(), Player = p.ReadLong(), Until = p.ReadLong(),
                    Source = p.ReadBool(), Gone = p.ReadBool(), Index = p.ReadInt(),
                    Amount = p.ReadInt(), X = p.ReadInt(), Y = p.ReadInt(),
                    Data = Farming.FarmCargo.ReadBytes(p), Feedback = p.ReadString()
                };
                // The package must be read to its exact end, and every enum and numeric field must
                // be in range; only a Pulse may carry an empty request id.
                bool bounded = p.GetPos() == p.Size() && kind >= Kind.Pulse && kind <= Kind.Feedback
                    && read.Action >= Action.Work && read.Action <= Action.Rebuild && read.Revision >= 0
                    && read.SettingsRevision >= 0 && read.Index >= -1 && read.Index <= 14 && read.Amount > 0
                    && read.X >= 0 && read.X <= 127 && read.Y >= 0 && read.Y <= 127
                    && read.Until >= 0 && read.Until <= DateTime.MaxValue.Ticks && read.Data.Length <= 524_288
                    && read.Feedback.Length <= 256 && (kind == Kind.Pulse || read.Request != Guid.Empty);
                if (bounded) c = read;
                return bounded;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException
                || e is ArgumentException || e is OverflowException) { return false; }
        }

        private void Clear()
        {
            // Drops every RPC registration, all in-flight, queued and throttle state, and the
            // builder caches whenever the session changes or the component is destroyed.
            foreach (var rpc in connections) rpc.Unregister(RpcName);
            connections.Clear(); pending.Clear(); waiting.Clear(); nextPulse.Clear(); nextUser.Clear(); BuilderRecord.Forget();
            BuilderScan.Forget(); // Must not outlive the session, hearth, or owning network.
        }

        private void OnDestroy()
        {
            // Stops the tick before clearing, and releases the singleton only if it still refers
            // to this component.
            CancelInvoke(); Clear();
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }
}
