/*
 * Routes serpent commands between players, the server and whichever machine must run them, all
 * over one custom RPC. A client's Request goes to the server. The server rebuilds the caller's
 * identity from the connection, validates the command against the serpent's saved state and wards,
 * and picks an executor: the owner of the target ZDO, or else the serpent's owner. If the
 * serpent's current owner is not the executor, a Handoff first moves ownership there. The Execute
 * then runs on the executor, and a Result returns to the server, which relays the text as Feedback
 * to the requester. Tick, repeated four times a second, expires stale work, runs queued executions
 * once ownership arrives and restarts interrupted tamings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Serpents
{
    /// <summary>
    /// Awake publishes the component in Instance, and OnDestroy clears it only if it is still the
    /// published one. All state below belongs to one session and is dropped by Clear whenever
    /// ZNet.instance changes.
    /// </summary>
    internal sealed class SerpentNetwork : MonoBehaviour
    {
        /// <summary>
        /// Serialized as its integer value, so members must keep their order and new ones go after
        /// Record. Fields accepts only values from Tame to Record, and InventoryAction treats the
        /// contiguous run Open..Put as cargo actions.
        /// </summary>
        internal enum Action
        {
            Tame,
            BeginDraft,
            StartRecording,
            FinishRecording,
            SaveRoute,
            CancelDraft,
            Link,
            Remove,
            Threshold,
            Wait,
            Hold,
            Mode,
            RecoverTame,
            SetDepot,
            ClearDepot,
            ClearRoute,
            Work,
            Open,
            Close,
            Take,
            Put,
            FleetHold,
            Rename,
            Record
        }

        /// <summary>
        /// Message stages, also sent as integers. Request goes client to server; Handoff and
        /// Execute go server to owner or executor; HandoffResult and Result come back to the
        /// server; Feedback goes server to requester. Read rejects values outside
        /// Request..Feedback.
        /// </summary>
        private enum Kind
        {
            Request,
            Handoff,
            HandoffResult,
            Execute,
            Result,
            Feedback
        }

        /// <summary>
        /// Outcome of settling a tame's rune payment. Unresolved means the exchange could not be
        /// settled, and Unpaid means a check-only pass found no payment. Otherwise the coin flip
        /// gives Failed or Captured.
        /// </summary>
        internal enum CapturePayment { Unresolved, Unpaid, Failed, Captured }
        /// <summary>
        /// The one RPC registered on every ready peer connection; all six message kinds share it.
        /// </summary>
        private const string RpcName = "Fenvelor.Serpent.Configuration.v3";
        /// <summary>
        /// ZDO keys recording the last tame cast on a serpent: the coin-flip outcome, the request
        /// id in "N" format and the casting player. Attempted compares the last two to reject a
        /// repeated request.
        /// </summary>
        internal const string CastSuccessKey = "rb_serpent_cast_success";
        internal const string CastRequestKey = "rb_serpent_cast_request";
        internal const string CastPlayerKey = "rb_serpent_cast_player";
        internal static SerpentNetwork Instance;
        /// <summary>
        /// Raised by Tame after each settled cast, on success or failure, with the targeted
        /// creature.
        /// </summary>
        internal static Action<Character> Tamed;
        /// <summary>
        /// Connections that have the handler registered. Tick adds ready peers and unregisters
        /// peers that have gone.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Server-side commands in flight, keyed by request id, until their Result arrives or Until
        /// passes. Busy reads it to refuse overlapping work on one serpent. AcceptRequest and
        /// ScheduleWork stop adding at 128 entries.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// Execute commands received for a serpent this machine does not own yet. Tick runs them
        /// once ownership arrives, or drops them after Until.
        /// </summary>
        private readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
        /// <summary>
        /// Per-peer earliest unscaled time at which the next request is accepted, giving an 80 ms
        /// cooldown.
        /// </summary>
        private readonly Dictionary<long, float> nextUser = new Dictionary<long, float>();
        /// <summary>
        /// Per-serpent earliest time for this client's next automatic RecoverTame request, 8 s
        /// apart.
        /// </summary>
        private readonly Dictionary<ZDOID, float> nextRecovery =
            new Dictionary<ZDOID, float>();
        private ZNet network;
        /// <summary>
        /// Round-robin position in SerpentBody.Loaded for the per-tick record updates.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Requests accepted since the last Tick. AcceptRequest stops at 32 per tick, about 128 per
        /// second at the 0.25 s interval.
        /// </summary>
        private int requests;
        /// <summary>
        /// Unscaled time of the next character scan; scans run two seconds apart.
        /// </summary>
        private float recoveryScan;
        /// <summary>
        /// Scene whose prefabs filled wardRadii; a different ZNetScene makes WardPrefabs rebuild
        /// the cache.
        /// </summary>
        private static ZNetScene wardScene;
        private static readonly Dictionary<int, float> wardRadii =
            new Dictionary<int, float>();

        /// <summary>
        /// Raised on the requesting machine with the request id and the result text, even when the
        /// text is empty.
        /// </summary>
        internal event Action<Guid, string> Completed;

        /// <summary>
        /// Largest Data payload in bytes that Fields accepts, both when sending and when reading.
        /// </summary>
        internal const int MaxData = 80;

        /// <summary>
        /// One message body for every stage, filled in as it travels. The client sets the action
        /// arguments; the server overwrites Peer, Player and Character from the connection and sets
        /// Executor and Until; the executor writes Feedback. Source, Depot, Index, Amount, X, Y and
        /// Data mean different things per action. Depot 0 is A and 1 is B, and Index -1 means none.
        /// </summary>
        internal sealed class Command
        {
            internal Guid Request;
            internal Guid Session;
            internal ZDOID Subject, Target, Character;
            internal Action Action;
            internal long Executor;
            /// <summary>
            /// Cargo and settings revisions the client last saw. A mismatch on the executor voids
            /// the command, so a change never lands on state the user did not see.
            /// </summary>
            internal long Revision, SettingsRevision;
            /// <summary>
            /// Until is a deadline in ZNet time ticks. At 10,000,000 ticks per second, the
            /// 80,000,000 the server adds is 8 seconds.
            /// </summary>
            internal long Peer, Player, Until;
            /// <summary>
            /// Boolean argument whose meaning depends on the action: tame success, source versus
            /// destination chest, wait, or pause versus resume.
            /// </summary>
            internal bool Source;
            internal int Depot, Index = -1, Amount, X, Y;
            internal byte[] Data = Array.Empty<byte>();
            internal string Feedback = "";
        }

        /// <summary>
        /// Server bookkeeping for an in-flight command. Peer is the machine the latest stage went
        /// to, and Handoff marks that an ownership-transfer reply is expected rather than a final
        /// result.
        /// </summary>
        private sealed class Pending
        {
            internal Command Command;
            internal long Peer;
            internal bool Handoff;
        }

        /// <summary>
        /// Snapshot of one ward read from its ZDO, so WardAccess works without the ward object
        /// being loaded.
        /// </summary>
        internal sealed class Ward
        {
            internal bool Enabled;
            internal Vector3 Position;
            internal float Radius;
            internal long Creator;
            internal readonly List<long> Permitted = new List<long>();
        }

        /// <summary>
        /// Network time in DateTime ticks. It dereferences ZNet.instance, so it may only be used
        /// while a ZNet exists.
        /// </summary>
        internal static long Now =>
            ZNet.instance.GetTime().Ticks;

        private void Awake()
        {
            Instance = this;
            // First Tick comes 0.15 s after creation, then one every 0.25 s.
            InvokeRepeating("Tick", 0.15f, 0.25f);
        }

        private void Tick()
        {
            // A new ZNet means a new session, so every connection, queue and cooldown from the old
            // one is dropped before it is used.
            if (network != ZNet.instance)
            {
                Clear();
                network = ZNet.instance;
            }
            if (!network || !ZNetScene.instance || ZDOMan.instance == null)
                return;
            // Resets the per-tick request budget that AcceptRequest checks.
            requests = 0;
            HashSet<ZRpc> live = new HashSet<ZRpc>();
            // HashSet.Add returns true only for a peer seen for the first time, so the handler is
            // registered once per connection.
            foreach (ZNetPeer peer in network.GetPeers()
                .Where(p => p.IsReady()))
            {
                live.Add(peer.m_rpc);
                if (connections.Add(peer.m_rpc))
                    peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // ToArray snapshots the set so entries can be removed while iterating.
            foreach (ZRpc rpc in connections.Where(r => !live.Contains(r)).ToArray())
            {
                rpc.Unregister(RpcName);
                connections.Remove(rpc);
            }
            // Commands whose reply never came back expire here and the requester is told; Feedback
            // stays silent for Work.
            foreach (KeyValuePair<Guid, Pending> stale in pending
                .Where(p => p.Value.Command.Until < Now).ToArray())
            {
                pending.Remove(stale.Key);
                Feedback(stale.Value.Command,
                    "That didn't go through. Try again.");
            }

            // Queued executions wait for the serpent's ownership to reach this machine. Non-Work
            // commands also need the player's character ZDO, because Valid checks the actor
            // through it. Expired entries are dropped without a reply, leaving the server's
            // pending entry to time out.
            foreach (KeyValuePair<Guid, Command> request in waiting.ToArray())
            {
                if (request.Value.Until < Now)
                {
                    waiting.Remove(request.Key);
                    continue;
                }
                long? owner = ZDOMan.instance.GetZDO(request.Value.Subject)?.GetOwner();
                if (owner == ZNet.GetUID() &&
                    (request.Value.Action == Action.Work ||
                     ZDOMan.instance.GetZDO(request.Value.Character) != null))
                {
                    waiting.Remove(request.Key);
                    Execute(request.Value);
                }
            }
            // Advances at most four bodies per tick, so a list of 10 is covered in three ticks. A
            // body whose serpent has a command in flight is skipped this round.
            for (int i = 0; i < Math.Min(4, SerpentBody.Loaded.Count); i++)
            {
                // Wrapped before indexing because the list may have shrunk since the last tick.
                cursor %= SerpentBody.Loaded.Count;
                SerpentBody body = SerpentBody.Loaded[cursor++];
                if (body && body.View && body.View.IsValid() &&
                    !Busy(body.View.GetZDO().m_uid))
                {
                    SerpentRecord.Tick(body, Now);
                }
            }
            // Every two seconds this attaches bodies to marked serpents, watches wild serpents and
            // looks for this player's interrupted tames.
            if (Time.unscaledTime >= recoveryScan)
            {
                recoveryScan = Time.unscaledTime + 2f;
                foreach (Character creature in Character.GetAllCharacters())
                {
                    if (!creature || !creature.m_nview ||
                        !creature.m_nview.IsValid())
                    {
                        continue;
                    }
                    ZDO zdo = creature.m_nview.GetZDO();
                    if (SerpentRecord.Marked(zdo))
                    {
                        SerpentBody.Ensure(creature);
                    }
                    else if (zdo.GetPrefab() ==
                             "Serpent".GetStableHashCode())
                    {
                        SerpentVisual.ObserveWildStrike(creature);
                    }
                    // Only a serpent with a pending tame transaction can be recovered, and only on
                    // a machine with a local player.
                    if (!Player.m_localPlayer ||
                        zdo.GetPrefab() !=
                        "Serpent".GetStableHashCode() ||
                        !SerpentRecord.HasPendingTame(zdo))
                    {
                        continue;
                    }
                    float until;
                    // Throttles repeat RecoverTame requests for the same serpent to one per 8 s.
                    if (nextRecovery.TryGetValue(
                            zdo.m_uid,
                            out until) &&
                        until > Time.unscaledTime)
                    {
                        continue;
                    }
                    // The pending transaction must name this player, because the server rejects
                    // recovery by anyone else.
                    if (!FarmHarvestState.TryRead(
                            zdo.GetByteArray(
                                "rb_serpent_tame_pending"),
                            out FarmHarvestState pending) ||
                        pending.InventoryPlayer !=
                        Player.m_localPlayer.GetPlayerID())
                    {
                        continue;
                    }
                    nextRecovery[zdo.m_uid] =
                        Time.unscaledTime + 8f;
                    Request(new Command
                    {
                        Subject = zdo.m_uid,
                        Action = Action.RecoverTame
                    });
                }
            }
        }

        /// <summary>
        /// Entry point for local UI. It fills in a request id if none is set, checks field ranges,
        /// then handles the command directly on a server or sends it to the server. False means
        /// nothing was accepted or sent. True does not mean the action succeeded; the outcome
        /// arrives later through Completed and a center message.
        /// </summary>
        internal bool Request(Command c)
        {
            if (!ZNet.instance || !Player.m_localPlayer || c == null)
                return false;
            // Ticks first so the connection set and network reference belong to the current
            // session.
            if (network != ZNet.instance) Tick();
            if (c.Request == Guid.Empty) c.Request = Guid.NewGuid();
            if (!Fields(c)) return false;
            if (network.IsServer()) AcceptRequest(null, c);
            else return Send(network.GetServerPeer()?.m_rpc, Kind.Request, c);
            return true;
        }

        /// <summary>
        /// Drops messages from unknown connections or stale sessions, and anything Read rejects.
        /// The server accepts only Request, Result and HandoffResult. A client accepts only what
        /// its server peer sends, so handoffs and executions can reach a client only from the
        /// server.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage p)
        {
            if (!network || network != ZNet.instance ||
                !connections.Contains(sender) ||
                !Read(p, out Kind kind, out Command c))
            {
                return;
            }
            if (network.IsServer())
            {
                if (kind == Kind.Request) AcceptRequest(sender, c);
                else if (kind == Kind.Result ||
                         kind == Kind.HandoffResult)
                {
                    AcceptResult(sender, kind, c);
                }
            }
            else if (network.GetServerPeer()?.m_rpc == sender)
            {
                // Execute messages are queued rather than run here, and Tick runs them once
                // ownership is local. The queue is capped at 128 and further ones are dropped.
                if (kind == Kind.Handoff) Handoff(c);
                else if (kind == Kind.Execute &&
                         waiting.Count < 128) waiting[c.Request] = c;
                else if (kind == Kind.Feedback) Notify(c);
            }
        }

        /// <summary>
        /// True while the server has a command in flight for that serpent. Always false on clients,
        /// which never fill pending.
        /// </summary>
        private bool Busy(ZDOID id)
        {
            return pending.Values.Any(p => p.Command.Subject == id);
        }

        internal static bool IsBusy(ZDOID id)
        {
            return Instance && Instance.Busy(id);
        }

        /// <summary>
        /// Open, Close, Take and Put form the contiguous range Open..Put in the Action enum.
        /// </summary>
        internal static bool InventoryAction(Action action)
        {
            return action >= Action.Open && action <= Action.Put;
        }

        /// <summary>
        /// Server-only scheduling of one automatic freight step for a serpent. Serpents already in
        /// flight are skipped, and nothing is scheduled at 128 pending commands.
        /// </summary>
        internal void ScheduleWork(ZDO z)
        {
            if (!network || !network.IsServer() || z == null ||
                Busy(z.m_uid) || pending.Count >= 128)
            {
                return;
            }
            SerpentTravel.Watch(z);
            SerpentState state = SerpentRecord.Read(z);
            // No step runs while the cargo inventory is open, unless a transfer is pending or
            // recovery has blocked the serpent.
            if (state == null ||
                (!state.Pending &&
                 FarmWorkerInventory.IsOpen(z, Now) &&
                 !SerpentRecovery.Blocked(z)))
            {
                return;
            }
            ZDO target = SerpentFreight.Target(state);
            // A dead serpent with nothing pending is settled by the server. Otherwise the step
            // runs where the freight target lives, falling back to the serpent's owner.
            long executor = state.Dead && !state.Pending
                ? ZNet.GetUID()
                : target?.GetOwner() ?? z.GetOwner();
            // A zero owner means no machine has the object loaded to run it on.
            if (executor == 0L || z.GetOwner() == 0L) return;
            Command c = new Command
            {
                Request = Guid.NewGuid(),
                Action = Action.Work,
                Subject = z.m_uid,
                Target = target != null ? target.m_uid : ZDOID.None,
                Executor = executor,
                Revision = state.Revision,
                SettingsRevision = state.SettingsRevision,
                Until = Now + 80000000L
            };
            Pending p = new Pending { Command = c };
            pending[c.Request] = p;
            // When the serpent's owner is already the executor the step runs straight away;
            // otherwise the owner first hands ownership over.
            Dispatch(p, z.GetOwner() == executor ? Kind.Execute :
                     Kind.Handoff, z.GetOwner());
        }

        /// <summary>
        /// Server-side validation of a player request. Identity comes from the connection, or from
        /// the local player when sender is null, and never from the packet. Rejections the player
        /// should see go back as Feedback; silent returns cover malformed or mismatched input.
        /// </summary>
        private void AcceptRequest(ZRpc sender, Command c)
        {
            // Work is internal only. Requests also stop at 32 per tick, at 128 pending, or without
            // an id.
            if (c.Action == Action.Work ||
                ++requests > 32 || pending.Count >= 128 ||
                c.Request == Guid.Empty)
            {
                return;
            }
            ZNetPeer peer = sender == null ? null : network.GetPeer(sender);
            Player local = sender == null ?
                Player.m_localPlayer : null;
            if (sender != null && (peer == null || !peer.IsReady())) return;
            c.Peer = peer != null ? peer.m_uid :
                local ? ZNet.GetUID() : 0L;
            c.Player = peer != null ?
                PeerIdentity.Player(peer) :
                local ? local.GetPlayerID() : 0L;
            c.Character = peer != null ? peer.m_characterID :
                local ? local.GetZDOID() : ZDOID.None;
            // The character must be a living Player ZDO owned by the sending peer and carrying the
            // matching player id.
            if (!Actor(c, out ZDO actor)) return;
            // The 80 ms per-peer cooldown rejects the request with a message rather than queueing
            // it.
            if (nextUser.TryGetValue(c.Peer, out float next) &&
                next > Time.unscaledTime)
            {
                Feedback(c,
                    "The serpent is still loading. Try again in a moment.");
                return;
            }
            nextUser[c.Peer] =
                Time.unscaledTime + 0.08f;
            ZDO z;
            // Taming ignores any subject the client chose and targets the nearest eligible serpent
            // to the player's character.
            if (c.Action == Action.Tame)
            {
                z = Nearest(actor.GetPosition());
                if (z == null)
                {
                    Feedback(c, "No wild serpent under 10% health " +
                             "within 50 m. Your rune was not used.");
                    return;
                }
                // A request id already recorded on the serpent by the same player means this exact
                // cast has already run.
                if (Attempted(z, c.Player, c.Request))
                {
                    Feedback(c,
                        "That taming try already finished. Use another rune to try again.");
                    return;
                }
                c.Subject = z.m_uid;
                // Target is the player's character, so the executor becomes the player's own
                // machine, which holds the inventory that pays the rune.
                c.Target = c.Character;
                c.SettingsRevision = 0L;
                // The 50% outcome is rolled here on the server and carried in Source, so the
                // client cannot choose it.
                c.Source = UnityEngine.Random.value < 0.5f;
            }
            else
            {
                z = ZDOMan.instance.GetZDO(c.Subject);
                if (z == null || z.GetPrefab() != "Serpent".GetStableHashCode())
                    return;
                // Recovery is allowed only for the player whose inventory the pending transaction
                // names.
                if (c.Action == Action.RecoverTame)
                {
                    if (!FarmHarvestState.TryRead(
                            z.GetByteArray("rb_serpent_tame_pending"),
                            out FarmHarvestState pending) ||
                        pending.InventoryPlayer != c.Player)
                    {
                        return;
                    }
                    c.Target = c.Character;
                    c.SettingsRevision = 0L;
                }
                else
                {
                    // Optimistic concurrency: the client's settings revision must match the stored
                    // one, otherwise the player is told to reopen.
                    SerpentState expected = SerpentRecord.Read(z);
                    if (expected == null ||
                        expected.SettingsRevision != c.SettingsRevision)
                    {
                        Feedback(c,
                            "Someone else just changed this serpent. Open it again.");
                        return;
                    }
                    if (InventoryAction(c.Action))
                    {
                        // Cargo actions need an open session and a living, unblocked serpent
                        // within 15 m (225 = 15²). Take and Put also need the cargo revision the
                        // client saw.
                        if (c.Session == Guid.Empty || !Living(z) ||
                            SerpentRecovery.Blocked(z) ||
                            (actor.GetPosition() - z.GetPosition()).sqrMagnitude >
                                225f ||
                            ((c.Action == Action.Take || c.Action == Action.Put) &&
                             expected.Revision != c.Revision))
                        {
                            Feedback(c,
                                "The cargo changed. Stay close and pick the stack again.");
                            return;
                        }
                        // Cargo actions run on the player's own machine, as taming does.
                        c.Target = c.Character;
                    }
                    else
                    {
                        if (!ValidateEdit(c, z, expected, actor, out string reason))
                        {
                            Feedback(c, reason);
                            return;
                        }
                        // Finishing a recording must not duplicate a depot pair another serpent
                        // already runs.
                        if (c.Action == Action.FinishRecording &&
                            RouteTaken(z, expected, c.Player) is string taken)
                        {
                            Feedback(c, taken);
                            return;
                        }
                        if (c.Action == Action.FleetHold &&
                            FleetWards(expected.Route, c.Player) is string blocked)
                        {
                            Feedback(c, blocked);
                            return;
                        }
                        // Depot setting edits also need ward access at that depot's anchor.
                        SerpentRoute.Depot edited =
                            EditedDepot(expected, c.Action, c.Depot);
                        if (edited != null &&
                            StoredWards(
                                new[] { edited.Anchor }, c.Player,
                                "That depot could not be checked for wards."
                            ) is string blockedEdit)
                        {
                            Feedback(c, blockedEdit);
                            return;
                        }
                        // Only Link and chest Remove keep the client-supplied chest as Target,
                        // which makes the chest's owner the executor. Every other edit runs on the
                        // serpent's owner.
                        if (!ChestGesture(c)) c.Target = ZDOID.None;
                    }
                }
            }
            // Ward check at the serpent's own position, applied to every action.
            if (!FarmSettingsNetwork.HasAccess(z.GetPosition(), c.Player))
            {
                Feedback(c, "This serpent is protected by a ward.");
                return;
            }
            if (Busy(z.m_uid))
            {
                Feedback(c,
                    "The serpent is busy finishing something. Try again in a moment.");
                return;
            }
            if (c.Action == Action.Mode)
                SerpentTravel.Watch(z);
            // Claims an unowned serpent for the server when it is outside any player area, so the
            // command has an executor.
            if (z.GetOwner() == 0L &&
                !SerpentActivity.PlayerArea(z.GetPosition()))
            {
                z.SetOwner(ZNet.GetUID());
            }
            // The executor is Target's owner when a target is set, else the serpent's owner. Zero
            // means neither is loaded anywhere.
            c.Executor = c.Target != ZDOID.None
                ? ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ?? 0L
                : z.GetOwner();
            c.Until = Now + 80000000L;
            if (c.Executor == 0L)
            {
                Feedback(c, "That's too far away to load. Move closer and try again.");
                return;
            }
            // Sends the player's character ZDO ahead so the executor's actor check can find it;
            // Tick also waits for it.
            if (c.Executor != ZNet.GetUID())
                ZDOMan.instance.ForceSendZDO(c.Executor, c.Character);
            Pending p = new Pending { Command = c };
            pending[c.Request] = p;
            Dispatch(p, z.GetOwner() == c.Executor ?
                     Kind.Execute : Kind.Handoff, z.GetOwner());
        }

        /// <summary>
        /// Confirms the command's actor from its ZDO: a living Player prefab owned by Peer whose
        /// stored player id equals Player. A zero peer or player id fails.
        /// </summary>
        private static bool Actor(Command c, out ZDO actor)
        {
            actor = ZDOMan.instance?.GetZDO(c.Character);
            return c.Peer != 0L && c.Player != 0L && actor != null &&
                   actor.GetPrefab() == "Player".GetStableHashCode() &&
                   actor.GetOwner() == c.Peer &&
                   actor.GetLong(ZDOVars.s_playerID, 0L) == c.Player &&
                   Living(actor);
        }

        /// <summary>
        /// Returns the nearest eligible wild serpent within 50 m, or null when there is none or the
        /// area census is not ready. Equal distances go to the smaller ZDOID string, so the server
        /// and the executor pick the same serpent.
        /// </summary>
        internal static ZDO Nearest(Vector3 position)
        {
            List<ZDO> candidates = new List<ZDO>();
            if (FarmCensus.CollectPrefab(position, 50f,
                    "Serpent".GetStableHashCode(), candidates) != FarmCensus.State.Ready)
            {
                return null;
            }
            ZDO best = null;
            // Squared 50 m, the search radius.
            float bestDistance = 2500f;
            foreach (ZDO z in candidates)
            {
                if (!Eligible(z)) continue;
                float d = (z.GetPosition() - position).sqrMagnitude;
                // Because best starts null, a serpent at exactly 50 m still qualifies. Example:
                // distances² of 900 and 400 pick the second; two at 400 pick the smaller id
                // string.
                if (d < bestDistance ||
                    (d == bestDistance && (best == null ||
                     string.CompareOrdinal(
                         z.m_uid.ToString(),
                         best.m_uid.ToString()) < 0)))
                {
                    best = z;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Wild-serpent test for taming. The ZDO must be the right prefab, alive and under 10%
        /// health. It must also not be tamed, recorded or mid-tame, and it must carry no stored
        /// state bytes.
        /// </summary>
        internal static bool Eligible(ZDO z)
        {
            return z != null &&
                   z.GetPrefab() == "Serpent".GetStableHashCode() &&
                   Living(z) && CaptureHealth(z) &&
                   !z.GetBool(ZDOVars.s_tamed) &&
                   !SerpentRecord.Marked(z) &&
                   !SerpentRecord.HasPendingTame(z) &&
                   (z.GetByteArray("fenvelor.serpent.state.v1")?
                        .Length ?? 0) == 0;
        }

        /// <summary>
        /// True when both values are finite and positive and health is below a tenth of maximum,
        /// computed in double. Example: a maximum of 600 accepts 59 (590 &lt; 600) and rejects 60.
        /// </summary>
        internal static bool CaptureHealth(float health, float maximum)
        {
            return FarmMembership.Finite(health) &&
                   FarmMembership.Finite(maximum) &&
                   maximum > 0f && health > 0f &&
                   health * 10d < maximum;
        }

        /// <summary>
        /// Prefers the live creature. For an unloaded one it reads the ZDO: maximum defaults to the
        /// prefab's base health and health defaults to maximum, so an undamaged serpent fails. With
        /// neither source, NaN makes the test fail.
        /// </summary>
        private static bool CaptureHealth(ZDO z)
        {
            Character creature =
                FarmRecoveryRecord.Instance<Character>(z);
            if (creature)
                return CaptureHealth(
                    creature.GetHealth(), creature.GetMaxHealth());
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(z.GetPrefab())
                : null;
            Character template = prefab
                ? prefab.GetComponent<Character>() : null;
            float maximum = z.GetFloat(
                ZDOVars.s_maxHealth,
                template ? template.m_health : float.NaN);
            return CaptureHealth(z.GetFloat(
                ZDOVars.s_health, maximum), maximum);
        }

        /// <summary>
        /// Alive unless flagged dead. Uses the same live-then-ZDO fallback as CaptureHealth, with
        /// NaN counting as dead.
        /// </summary>
        internal static bool Living(ZDO z)
        {
            if (z == null || z.GetBool(ZDOVars.s_dead)) return false;
            Character creature =
                FarmRecoveryRecord.Instance<Character>(z);
            if (creature)
                return !creature.IsDead() && creature.GetHealth() > 0f;
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(z.GetPrefab())
                : null;
            Character template = prefab
                ? prefab.GetComponent<Character>() : null;
            float maximum = z.GetFloat(
                ZDOVars.s_maxHealth,
                template ? template.m_health : float.NaN);
            float health = z.GetFloat(ZDOVars.s_health, maximum);
            return FarmMembership.Finite(health) && health > 0f;
        }

        /// <summary>
        /// Shared by AcceptRequest on the server and Edit on the executor, so both apply the same
        /// rules to the state each one reads. Returns false with a user-facing reason.
        /// </summary>
        private static bool ValidateEdit(
            Command c, ZDO z, SerpentState state, ZDO actor, out string reason)
        {
            reason = "";
            if (!Living(z) || SerpentRecord.HasPendingTame(z) ||
                state.Pending || SerpentRecovery.Blocked(z))
            {
                reason = "The serpent is busy or not loaded. Try again in a moment.";
                return false;
            }
            if (!FarmSettingsNetwork.HasAccess(z.GetPosition(), c.Player))
            {
                reason = "This serpent is protected by a ward.";
                return false;
            }
            // Renaming only needs the player within 15 m; it skips the route and draft rules
            // below.
            if (c.Action == Action.Rename)
            {
                if ((actor.GetPosition() - z.GetPosition()).sqrMagnitude > 225f)
                {
                    reason = "Move closer to the serpent.";
                    return false;
                }
                return true;
            }
            // In cargo mode, only mode switches, depot settings and fleet pauses may change
            // anything.
            if (state.TravelMode == SerpentState.Mode.Cargo &&
                c.Action != Action.Mode && !DepotAction(c.Action) &&
                c.Action != Action.FleetHold)
            {
                reason = "Switch the serpent to ride mode (empty hold) to change its route.";
                return false;
            }
            if (c.Action == Action.FleetHold)
            {
                if (state.Route == null) { reason = "This serpent has no saved route."; return false; }
                if (state.Draft != null) { reason = "Finish or cancel the route draft first."; return false; }
                // Pausing checks the depot the serpent stops at next. Resuming checks every paused
                // depot on the route.
                SerpentRoute.Depot parked = FleetStop(state) == 0 ? state.Route.A : state.Route.B;
                if (c.Source
                        ? !FarmSettingsNetwork.HasAccess(parked.Anchor, c.Player)
                        : new[] { state.Route.A, state.Route.B }.Any(
                            d => d.Hold && !FarmSettingsNetwork.HasAccess(d.Anchor, c.Player)))
                {
                    reason = "That depot is protected by a ward."; return false;
                }
                return true;
            }
            // Depot settings edit the saved route; everything else edits the draft being recorded.
            SerpentRoute editable = DepotAction(c.Action)
                ? state.Route : state.Draft;
            if (ChestGesture(c))
            {
                ZDO chest = ZDOMan.instance.GetZDO(c.Target);
                // Chest gestures need the player within 8 m (64 = 8²) of the chest.
                if (chest == null || (actor.GetPosition() -
                        chest.GetPosition()).sqrMagnitude > 64f)
                {
                    reason = "Stay within 8 m of the chest while linking it.";
                    return false;
                }
            }
            else if (DepotAction(c.Action))
            {
                // Depot settings need the player within 50 m of that depot's anchor. Other edits
                // need the player within 15 m of the serpent.
                if (editable != null &&
                    (actor.GetPosition() - (c.Depot == 0 ?
                        editable.A : editable.B).Anchor).sqrMagnitude >
                        2500f)
                {
                    reason = "Move closer to the depot.";
                    return false;
                }
            }
            else if ((actor.GetPosition() - z.GetPosition()).sqrMagnitude >
                     225f)
            {
                reason = "Move closer to the serpent.";
                return false;
            }
            // While someone records a draft, only that player may edit it, though the serpent's
            // tamer may still cancel it or clear the route.
            if (state.Draft != null && state.Draft.Editor != c.Player &&
                !DepotAction(c.Action) &&
                !((c.Action == Action.CancelDraft ||
                   c.Action == Action.ClearRoute) &&
                  state.OwnerPlayer == c.Player))
            {
                reason =
                    "Another player is recording a route for this serpent. Its tamer can cancel it.";
                return false;
            }
            if (c.Action != Action.Record && c.Action != Action.Mode &&
                c.Action != Action.CancelDraft &&
                c.Action != Action.ClearRoute && editable == null)
            {
                reason = DepotAction(c.Action)
                    ? "This serpent has no route to this depot yet."
                    : "Press Record route first.";
                return false;
            }
            // Removing by chest checks that the entry at Index still names this chest's identity
            // and prefab and lies within 30 m of the depot.
            if (c.Action == Action.Remove && c.Target != ZDOID.None)
            {
                SerpentRoute.Depot depot = c.Depot == 0 ?
                    editable.A : editable.B;
                List<FarmStorageState.Link> list = c.Source ?
                    depot.Sources : depot.Destinations;
                ZDO chest = ZDOMan.instance.GetZDO(c.Target);
                if (c.Index < 0 || c.Index >= list.Count ||
                    !FarmStorage.Identity(chest,
                        "fenvelor.storage.identity.v1",
                        out Guid chestIdentity) ||
                    chestIdentity != list[c.Index].Chest ||
                    chest.GetPrefab() != list[c.Index].Prefab ||
                    (chest.GetPosition() - depot.Anchor).sqrMagnitude >
                        900f)
                {
                    reason =
                        "That chest's link changed. Click the chest again.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a message when another living, non-dead serpent already runs between the draft's
        /// first depot and the depot nearest this serpent. Returns null when that pair is free or
        /// cannot be formed.
        /// </summary>
        private static string RouteTaken(ZDO z, SerpentState state, long player)
        {
            SerpentRoute draft = state.Draft;
            if (draft?.A.Structure == null) return null;
            ZDO nearest = SerpentDepot.Nearest(
                z.GetPosition(), 30f, draft.A.Structure.Chest, player);
            SerpentRoute candidate = new SerpentRoute
            {
                A = draft.A,
                B = new SerpentRoute.Depot
                {
                    Structure = nearest == null ?
                        null : SerpentDepot.Link(nearest, player)
                }
            };
            if (candidate.B.Structure == null) return null;
            foreach (ZDO serpent in SerpentTravel.Known)
            {
                if (serpent == null || serpent.m_uid == z.m_uid ||
                    !serpent.IsValid() || !Living(serpent)) continue;
                SerpentState other = SerpentRecord.Read(serpent);
                if (other != null && !other.Dead &&
                    SerpentRoute.SamePair(candidate, other.Route))
                {
                    return SerpentFleet.Label(
                               SerpentRecord.CustomName(serpent),
                               other.Identity) +
                           " already runs between these two depots. One serpent per route; either depot can still join others.";
                }
            }
            return null;
        }

        /// <summary>
        /// Index, 0 or 1, of the depot the serpent stops at next, derived from its freight phase
        /// and current depot.
        /// </summary>
        private static int FleetStop(SerpentState s)
        {
            return SerpentFleet.NextStop(
                (int)s.Phase, s.Depot, s.Phase == SerpentState.FreightStep.Transfer &&
                s.TransferLoading);
        }

        /// <summary>
        /// A point is open when no enabled ward covers it, or when at least one covering ward lists
        /// the player as creator or permitted. Example: with two overlapping wards and the player
        /// permitted on one, access is allowed; permitted on neither, it is denied.
        /// </summary>
        internal static bool WardAccess(
            IEnumerable<Ward> wards, Vector3 point, long player)
        {
            bool covered = false;
            foreach (Ward w in wards)
            {
                if (!w.Enabled ||
                    SerpentRoute.Distance(w.Position, point) >= w.Radius)
                {
                    continue;
                }
                covered = true;
                if (w.Creator == player || w.Permitted.Contains(player))
                    return true;
            }
            return !covered;
        }

        /// <summary>
        /// Maps each scene prefab that has a PrivateArea to its radius, keyed by stable name hash.
        /// The map is rebuilt only when the ZNetScene instance changes.
        /// </summary>
        private static Dictionary<int, float> WardPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == wardScene) return wardRadii;
            wardRadii.Clear();
            wardScene = scene;
            if (scene && scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    PrivateArea area =
                        prefab ? prefab.GetComponent<PrivateArea>() : null;
                    if (area)
                        wardRadii[prefab.name.GetStableHashCode()] =
                            area.m_radius;
                }
            }
            return wardRadii;
        }

        /// <summary>
        /// Ward check for both depots of a saved route.
        /// </summary>
        private static string FleetWards(SerpentRoute route, long player)
        {
            return StoredWards(new[] { route.A.Anchor, route.B.Anchor },
                player, "That route's depot could not be checked for wards. Pause or resume it from the depot.");
        }

        /// <summary>
        /// Returns the saved-route depot that a depot action edits (0 gives A, anything else B).
        /// Returns null for other actions or when there is no saved route.
        /// </summary>
        internal static SerpentRoute.Depot EditedDepot(
            SerpentState state, Action action, int depot)
        {
            SerpentRoute route = DepotAction(action) ? state.Route : null;
            return route == null ? null : depot == 0 ? route.A : route.B;
        }

        /// <summary>
        /// Reads wards from ZDOs around each anchor, so depots with no loaded objects can still be
        /// checked. Returns null when access is allowed, the unreadable text when a census is not
        /// ready, or a ward message otherwise.
        /// </summary>
        private static string StoredWards(
            IEnumerable<Vector3> anchors, long player, string unreadable)
        {
            List<ZDO> found = new List<ZDO>();
            foreach (Vector3 anchor in anchors)
            {
                List<Ward> wards = new List<Ward>();
                foreach (KeyValuePair<int, float> p in WardPrefabs())
                {
                    // The search radius is capped at 80 m, while coverage still uses the ward's
                    // full radius.
                    if (FarmCensus.CollectPrefab(
                            anchor,
                            Math.Min(p.Value, 80f),
                            p.Key,
                            found) != FarmCensus.State.Ready)
                    {
                        return unreadable;
                    }
                    foreach (ZDO zdo in found)
                    {
                        Ward w = new Ward
                        {
                            Enabled = zdo.GetBool(ZDOVars.s_enabled),
                            Position = zdo.GetPosition(),
                            Radius = p.Value,
                            Creator = zdo.GetLong(ZDOVars.s_creator)
                        };
                        // Permitted players are stored under pu_id0, pu_id1 and so on; at most 256
                        // are read and zero ids are skipped.
                        int entries = Math.Min(
                            zdo.GetInt(ZDOVars.s_permitted), 256);
                        for (int i = 0; i < entries; i++)
                        {
                            long id = zdo.GetLong("pu_id" + i);
                            if (id != 0) w.Permitted.Add(id);
                        }
                        wards.Add(w);
                    }
                }
                if (!WardAccess(wards, anchor, player))
                    return "That route's depot is protected by a ward.";
            }
            return null;
        }

        /// <summary>
        /// Link, and Remove with a chest target: the two actions that run where the chest is owned.
        /// </summary>
        private static bool ChestGesture(Command c)
        {
            return c.Action == Action.Link ||
                   (c.Action == Action.Remove &&
                    c.Target != ZDOID.None);
        }

        /// <summary>
        /// Actions that change a depot on the saved route rather than the draft.
        /// </summary>
        internal static bool DepotAction(Action action)
        {
            return action == Action.Link || action == Action.Remove ||
                   action == Action.Threshold || action == Action.Wait ||
                   action == Action.Hold;
        }

        /// <summary>
        /// Applies a route or settings edit on the executor. It re-reads state and re-runs
        /// ValidateEdit, because things may have changed since the server checked. Any early return
        /// leaves the state untouched, with c.Feedback as the reply. On success the settings
        /// revision is bumped, the record saved and the status text set.
        /// </summary>
        private static void Edit(ZDO z, Command c)
        {
            SerpentState state = SerpentRecord.Read(z);
            if (state == null ||
                !Actor(c, out ZDO actor) ||
                !ValidateEdit(c, z, state, actor, out c.Feedback))
            {
                return;
            }
            Character creature =
                FarmRecoveryRecord.Instance<Character>(z);
            SerpentBody body = creature
                ? SerpentBody.Ensure(creature)
                : null;
            // Route and fleet-pause edits work on an unloaded serpent; other edits need its live
            // body.
            bool needsActive = !DepotAction(c.Action) &&
                               c.Action != Action.FleetHold;
            if (needsActive && (!body || creature.IsDead()))
            {
                c.Feedback = "Move closer so the serpent is active.";
                return;
            }
            bool changed = false;
            bool editsRoute =
                DepotAction(c.Action) || c.Action == Action.FleetHold;
            // Route edits work on a clone that replaces the saved route only after Complete
            // accepts it. Draft edits change state.Draft in place.
            SerpentRoute route = editsRoute
                ? state.Route.Clone() : state.Draft;
            switch (c.Action)
            {
                case Action.Record:
                    if (route != null && route.Recording)
                    {
                        c.Feedback =
                            "Already recording. Drive to another depot, then press Finish route here.";
                        return;
                    }
                    if (state.HasCargo)
                    {
                        c.Feedback =
                            "Empty the hold before recording a route.";
                        return;
                    }
                    if (body.HasRiders && body.DriverPlayer != c.Player)
                    {
                        c.Feedback =
                            "Only the driver can record a route.";
                        return;
                    }
                    Vector3 start =
                        creature.transform.position;
                    // The serpent must be at a water position with a depot within 30 m.
                    ZDO firstDepot =
                        SerpentDepot.WaterPosition(start)
                            ? SerpentDepot.Nearest(
                                start, 30f,
                                Guid.Empty, c.Player)
                            : null;
                    if (firstDepot == null)
                    {
                        c.Feedback =
                            "Bring the serpent within 30 m of a serpent depot, then press Record route.";
                        return;
                    }
                    SerpentRoute draft = SerpentRoute.Start(
                        start, c.Player, Now);
                    if (!draft.SetDepot(
                            0,
                            SerpentDepot.Link(
                                firstDepot, c.Player),
                            start,
                            Now,
                            out c.Feedback))
                    {
                        return;
                    }
                    if (!draft.BeginRecording(
                            start, Now, out c.Feedback))
                    {
                        return;
                    }
                    state.Draft = draft;
                    changed = true;
                    c.Feedback =
                        "Recording. Drive to another serpent depot, then press Finish route here.";
                    break;
                case Action.FinishRecording:
                    if (route == null || !route.Recording)
                    {
                        c.Feedback = "Press Record route first.";
                        return;
                    }
                    if (body.HasRiders && body.DriverPlayer != c.Player)
                    {
                        c.Feedback =
                            "Only the driver can finish the route.";
                        return;
                    }
                    Vector3 end =
                        creature.transform.position;
                    // The same water and 30 m rule applies to the closing depot; the first depot's
                    // chest is passed to the search.
                    ZDO secondDepot =
                        SerpentDepot.WaterPosition(end)
                            ? SerpentDepot.Nearest(
                                end, 30f,
                                route.A.Structure.Chest, c.Player)
                            : null;
                    if (secondDepot == null)
                    {
                        c.Feedback =
                            "Bring the serpent within 30 m of another serpent depot, then press Finish route here.";
                        return;
                    }
                    if (!route.SetDepot(
                            1,
                            SerpentDepot.Link(
                                secondDepot, c.Player),
                            end,
                            Now,
                            out c.Feedback))
                    {
                        return;
                    }
                    route.Keep(state.Route);
                    if (!state.SaveDraft(out c.Feedback)) return;
                    changed = true;
                    c.Feedback =
                        "Route saved (" + state.Route.Length.ToString("N0") +
                        " m). Add pick-up and drop-off chests on each depot.";
                    break;
                case Action.ClearRoute:
                    if (state.HasCargo || state.Pending)
                    {
                        c.Feedback =
                            "Empty the hold before removing the route.";
                        return;
                    }
                    // Clearing drops both the saved route and any draft, and their chest links
                    // with them.
                    state.Route = null;
                    state.Draft = null;
                    changed = true;
                    c.Feedback =
                        "Route removed, with its chests.";
                    break;
                case Action.CancelDraft:
                    state.CancelDraft();
                    changed = true;
                    c.Feedback = state.Route == null
                        ? "Recording cancelled."
                        : "Recording cancelled. The old route stays.";
                    break;
                case Action.Link:
                    ZDO chest =
                        ZDOMan.instance.GetZDO(c.Target);
                    Container container =
                        FarmRecoveryRecord.Instance<Container>(chest);
                    // The chest must be owned on this machine, which is why Link runs on the
                    // chest's owner.
                    if (chest == null ||
                        chest.GetOwner() != ZNet.GetUID() ||
                        !FarmStorage.Eligible(container) ||
                        !container.CheckAccess(c.Player) ||
                        !FarmSettingsNetwork.HasAccess(
                            container.transform.position,
                            c.Player))
                    {
                        c.Feedback = "Pick a chest you built and can open.";
                        return;
                    }
                    // A chest without a stored identity gets a new one in "N" format so links can
                    // find it by identity. Hint keeps the ZDOID as well.
                    if (!FarmStorage.Identity(
                            chest,
                            "fenvelor.storage.identity.v1",
                            out Guid chestId))
                    {
                        chestId = Guid.NewGuid();
                        chest.Set(
                            "fenvelor.storage.identity.v1",
                            chestId.ToString("N"));
                    }
                    // Assign reports whether anything changed and writes its own failure text into
                    // Feedback.
                    changed = route.Assign(
                        c.Depot,
                        new FarmStorageState.Link
                        {
                            Chest = chestId,
                            Hint = chest.m_uid,
                            Player = c.Player,
                            Position = container.transform.position,
                            Prefab = chest.GetPrefab()
                        },
                        c.Source,
                        c.Index,
                        out c.Feedback);
                    if (changed) c.Feedback = "Chest linked.";
                    break;
                case Action.Remove:
                    if (c.Target != ZDOID.None)
                    {
                        ZDO removedChest =
                            ZDOMan.instance.GetZDO(c.Target);
                        Container removed =
                            FarmRecoveryRecord
                                .Instance<Container>(removedChest);
                        if (removedChest == null ||
                            removedChest.GetOwner() !=
                                ZNet.GetUID() ||
                            !FarmStorage.Eligible(removed) ||
                            !removed.CheckAccess(c.Player) ||
                            !FarmSettingsNetwork.HasAccess(
                                removed.transform.position,
                                c.Player))
                        {
                            c.Feedback =
                                "This chest is not accessible.";
                            return;
                        }
                    }
                    changed = route.Remove(
                        c.Depot,
                        c.Source,
                        c.Index);
                    c.Feedback = changed
                        ? "Chest unlinked."
                        : "That chest list changed.";
                    break;
                case Action.Threshold:
                    SerpentRoute.Depot thresholdDepot = c.Depot == 0 ?
                        route.A : route.B;
                    thresholdDepot.FullThreshold = c.Amount;
                    changed = true;
                    c.Feedback = "Fill threshold updated.";
                    break;
                case Action.Wait:
                    SerpentRoute.Depot waitDepot = c.Depot == 0 ?
                        route.A : route.B;
                    waitDepot.Wait = c.Source;
                    // Switching wait mode also resets the fill threshold to 1.
                    waitDepot.FullThreshold = 1;
                    changed = true;
                    c.Feedback = c.Source
                        ? "The serpent now leaves when a pick-up chest is full."
                        : "The serpent now leaves right away.";
                    break;
                case Action.Hold:
                    SerpentRoute.Depot holdDepot = c.Depot == 0 ?
                        route.A : route.B;
                    string side = c.Depot == 0 ? "A" : "B";
                    // Pausing a paused depot, or resuming a running one, returns with a message
                    // and no revision bump.
                    if (holdDepot.Hold == c.Source)
                    {
                        c.Feedback = c.Source
                            ? "Work is already paused at depot " + side + "."
                            : "Work at depot " + side + " is not paused.";
                        return;
                    }
                    holdDepot.Hold = c.Source;
                    changed = true;
                    c.Feedback = c.Source
                        ? "Work paused at depot " + side + ". The serpent finishes its current trip, unloads here and holds."
                        : "Work resumed at depot " + side + ".";
                    break;
                case Action.FleetHold:
                    int stop = FleetStop(state);
                    SerpentRoute.Depot parked = stop == 0 ? route.A : route.B;
                    string who = SerpentFleet.Label(
                        SerpentRecord.CustomName(z), state.Identity);
                    string where = SerpentDepot.Label(
                        parked, stop == 0 ? "A" : "B");
                    // Pause applies only to the next stop; resume clears both depots.
                    if (c.Source ? parked.Hold : !route.A.Hold && !route.B.Hold)
                    {
                        c.Feedback = who + (c.Source
                            ? " already stops at " + where + "."
                            : " is already working.");
                        return;
                    }
                    if (c.Source) parked.Hold = true;
                    else route.A.Hold = route.B.Hold = false;
                    changed = true;
                    c.Feedback = who + (c.Source
                        ? " stops at " + where + " after this trip."
                        : " is back at work.");
                    break;
                case Action.Rename:
                    // Name bytes are decoded as UTF-8 and cleaned; an empty result clears the
                    // custom name.
                    string renamed = SerpentFleet.CleanName(
                        System.Text.Encoding.UTF8.GetString(c.Data));
                    string current = SerpentRecord.CustomName(z);
                    if (renamed == current)
                    {
                        c.Feedback = renamed.Length == 0
                            ? "This serpent has no name."
                            : "Already named " + renamed + ".";
                        return;
                    }
                    // Rename writes the name key directly and returns before the revision bump and
                    // status update.
                    z.Set("rb_serpent_name", renamed);
                    c.Feedback = renamed.Length == 0
                        ? "Name cleared: " +
                          SerpentFleet.Name(state.Identity) + " again."
                        : "Renamed to " + renamed + ".";
                    return;
                case Action.Mode:
                    if (body.HasRiders || state.Pending ||
                        FarmWorkerInventory.IsOpen(z, Now))
                    {
                        c.Feedback =
                            "Dismount and close the cargo inventory before changing modes.";
                        return;
                    }
                    // Amount 0 is ride mode and 1 is cargo mode; any other value returns silently.
                    if (c.Amount < 0 || c.Amount > 1) return;
                    if (c.Amount == 0 && state.HasCargo)
                    {
                        c.Feedback =
                            "Empty the hold before switching to ride mode.";
                        return;
                    }
                    // Entering cargo mode must succeed in starting freight from the current
                    // position.
                    if (c.Amount == 1 &&
                        !SerpentFreight.Start(
                            state, creature.transform.position,
                            Now, out c.Feedback))
                    {
                        return;
                    }
                    if (c.Amount == 0)
                        state.Phase = SerpentState.FreightStep.Idle;
                    z.Set("rb_serpent_route_blocked", false);
                    state.TravelMode = (SerpentState.Mode)c.Amount;
                    changed = true;
                    // A pause on the starting depot is lifted so the serpent begins working.
                    if (c.Amount == 1 &&
                        SerpentFreight.Current(state).Hold)
                        SerpentFreight.Current(state).Hold = false;
                    c.Feedback = state.TravelMode ==
                                       SerpentState.Mode.Passenger
                        ? "Ride mode. Ready to ride."
                        : "Carrying cargo. It starts at " +
                          SerpentDepot.Label(
                              SerpentFreight.Current(state),
                              state.Depot == 0 ? "A" : "B") + ".";
                    break;
                default:
                    return;
            }
            // A handler that leaves changed false persists nothing.
            if (!changed) return;
            if (editsRoute)
            {
                // An edited route that no longer validates is discarded, and the saved route
                // stays.
                if (!route.Complete(out string reason))
                {
                    c.Feedback =
                        "That change didn't fit the route. Open the depot again and retry.";
                    return;
                }
                state.Route = route;
            }
            // Overflow guard, since the revision only ever increases.
            if (state.SettingsRevision == long.MaxValue)
                throw new InvalidDataException(
                    "Serpent settings revision exhausted");
            state.SettingsRevision++;
            // Stores the live position with the state whenever the body is loaded.
            if (creature) state.Position =
                creature.transform.position;
            SerpentRecord.Save(z, state);
            SerpentRecord.SetStatus(z, c.Feedback);
        }

        /// <summary>
        /// Builds the inventory transaction for spending one rune. Before is the current inventory;
        /// After is a copy with that rune's stack reduced by one, and the slot removed at zero;
        /// Moved is a single rune. The request id doubles as farm, worker and operation id. Returns
        /// null for a missing rune, an empty stack or zero ids.
        /// </summary>
        internal static FarmHarvestState PrepareTame(
            Inventory inventory,
            ItemDrop.ItemData rune,
            long player,
            Guid request,
            Vector3 position)
        {
            if (inventory == null || rune == null ||
                !inventory.GetAllItems().Contains(rune) ||
                rune.m_stack < 1 || player == 0L ||
                request == Guid.Empty)
            {
                return null;
            }
            List<ItemDrop.ItemData> replacement =
                FarmCargo.CopyInventory(inventory).GetAllItems();
            // The position in the original list indexes the copy, so the copy must list items in
            // the same order.
            int index = inventory.GetAllItems().IndexOf(rune);
            ItemDrop.ItemData moved = rune.Clone();
            moved.m_stack = 1;
            replacement[index].m_stack--;
            if (replacement[index].m_stack == 0)
                replacement.RemoveAt(index);
            Guid session = request;
            return new FarmHarvestState
            {
                Farm = session,
                Worker = session,
                Operation = request,
                InventoryPlayer = player,
                Anchor = position,
                LastPosition = position,
                Phase = FarmHarvestState.Step.Exchanging,
                Before = FarmCargo.Pack(inventory.GetAllItems()),
                After = FarmCargo.Pack(replacement),
                Moved = FarmCargo.Pack(new[] { moved })
            };
        }

        /// <summary>
        /// True when the same player's same request id is already recorded on the serpent.
        /// </summary>
        internal static bool Attempted(ZDO z, long player, Guid request)
        {
            return request != Guid.Empty &&
                   z.GetLong(CastPlayerKey) == player &&
                   z.GetString(CastRequestKey) ==
                       request.ToString("N");
        }

        /// <summary>
        /// True when the player's receipts show this request id as already paid.
        /// </summary>
        internal static bool PaidAttempt(
            Guid request,
            IDictionary<string, string> receipts)
        {
            return request != Guid.Empty &&
                   receipts.TryGetValue(
                       FarmWorkerInventory.ReceiptKey(new FarmHarvestState
                       { Worker = request }),
                       out string paid) &&
                   paid == request.ToString("N");
        }

        /// <summary>
        /// Settles the rune exchange in the player's inventory. wasPaid is read before settling:
        /// either a matching receipt exists or the inventory already equals After. With apply false
        /// this only checks, and a settled but unpaid exchange reports Unpaid. Otherwise the
        /// captured flag picks Captured or Failed.
        /// </summary>
        internal static CapturePayment ResolveCapturePayment(
            FarmHarvestState tx, Inventory inventory,
            IDictionary<string, string> receipts, bool apply,
            bool captured)
        {
            bool wasPaid =
                receipts.TryGetValue(
                    FarmWorkerInventory.ReceiptKey(tx),
                    out string receipt) &&
                receipt == tx.Operation.ToString("N") ||
                FarmCargo.Equal(FarmCargo.Pack(
                    inventory.GetAllItems()), tx.After);
            if (!FarmWorkerInventory.SettleExchange(
                    tx, inventory, receipts, apply))
            {
                return CapturePayment.Unresolved;
            }
            if (!apply && !wasPaid) return CapturePayment.Unpaid;
            return captured
                ? CapturePayment.Captured
                : CapturePayment.Failed;
        }

        /// <summary>
        /// Runs on the requesting player's own machine, which must also own the serpent. The cast
        /// keys and pending transaction are written before taming, so RecoverTame can finish an
        /// interrupted cast. The rune is then paid, and the tame is either completed or the pending
        /// marker cleared.
        /// </summary>
        private static void Tame(ZDO z, Command c)
        {
            Player p = Player.m_localPlayer;
            Character animal =
                FarmRecoveryRecord.Instance<Character>(z);
            // Returns silently unless this is the requester's machine, the player is alive and
            // this machine owns the live serpent.
            if (!p || p.GetPlayerID() != c.Player ||
                p.GetZDOID() != c.Character ||
                p.GetOwner() != c.Peer ||
                c.Peer != ZNet.GetUID() || p.IsDead() ||
                !animal || !animal.m_nview.IsOwner())
            {
                return;
            }
            if (!FarmSettingsNetwork.HasAccess(
                    z.GetPosition(), c.Player))
            {
                c.Feedback =
                    "This serpent is protected by a ward.";
                return;
            }
            if (c.Action == Action.RecoverTame)
            {
                if (!FarmHarvestState.TryRead(
                        z.GetByteArray(
                            "rb_serpent_tame_pending"),
                        out FarmHarvestState pending) ||
                    pending.InventoryPlayer != c.Player)
                {
                    c.Feedback = "";
                    return;
                }
                // A missing success key defaults to success.
                bool recoveredSuccess = z.GetBool(CastSuccessKey, true);
                Guid recoveredIdentity = pending.Worker;
                Vector3 recoveredAnchor = pending.Anchor;
                // Recovery never applies the exchange; it only reads whether the rune was already
                // taken.
                CapturePayment payment = ResolveCapturePayment(
                    pending, p.GetInventory(),
                    p.m_customData, false, recoveredSuccess);
                if (payment == CapturePayment.Unresolved)
                {
                    c.Feedback =
                        "The earlier taming try hasn't finished. Use the lightning rune again to finish it.";
                    return;
                }
                if (payment == CapturePayment.Captured)
                {
                    CompleteTame(z, animal, c.Player,
                        recoveredIdentity, recoveredAnchor);
                }
                else
                {
                    // A failed or unpaid recovery undoes the native tame unless the serpent is
                    // already marked.
                    if (!SerpentRecord.Marked(z))
                        animal.SetTamed(false);
                    z.Set("rb_serpent_tame_pending", Array.Empty<byte>());
                }
                c.Feedback = payment == CapturePayment.Captured
                    ? "Serpent tamed (finished from an earlier try). No extra rune was used." :
                    payment == CapturePayment.Failed
                    ? "The earlier taming try failed. It used one rune, nothing more."
                    : "The interrupted taming was cancelled. No rune was used.";
                return;
            }
            if (Attempted(z, c.Player, c.Request) ||
                PaidAttempt(c.Request, p.m_customData))
            {
                c.Feedback =
                    "That taming try already finished. Use another rune to try again.";
                return;
            }
            if (!FarmCommandWand.IsWand(p.GetRightItem()))
            {
                c.Feedback = "Equip the command wand first.";
                return;
            }
            // Re-checks eligibility, because health or position may have changed since the server
            // picked this serpent.
            if (animal.IsDead() || !Eligible(z) ||
                Nearest(p.transform.position)?.m_uid != z.m_uid)
            {
                c.Feedback =
                    "The nearest weakened serpent changed. No rune was used; try again.";
                return;
            }
            Inventory inventory = p.GetInventory();
            ItemDrop.ItemData rune = inventory.GetItemAt(c.X, c.Y);
            // The item at slot X,Y must still be the lightning rune whose signature the client
            // sent in Data.
            if (rune?.m_dropPrefab == null ||
                rune.m_dropPrefab.name != "FenvelorLightningRune" ||
                !FarmCargo.Equal(FarmWorkerInventory.Signature(rune),
                    c.Data))
            {
                c.Feedback =
                    "The lightning rune moved or changed. Use it again.";
                return;
            }
            FarmHarvestState transaction = PrepareTame(inventory, rune,
                c.Player, c.Request, animal.transform.position);
            if (transaction == null) return;
            Guid identity = transaction.Worker;
            Vector3 anchor = transaction.Anchor;
            // Cast keys and the pending transaction are written before any change, so an
            // interruption leaves enough behind for RecoverTame.
            z.Set(CastSuccessKey, c.Source);
            z.Set(CastPlayerKey, c.Player);
            z.Set(CastRequestKey, c.Request.ToString("N"));
            z.Set("rb_serpent_tame_pending",
                transaction.Serialize());
            if (c.Source) animal.SetTamed(true);
            // If native taming refused, nothing has been paid yet, so the pending marker is
            // cleared.
            if (c.Source && !animal.IsTamed())
            {
                z.Set("rb_serpent_tame_pending", Array.Empty<byte>());
                c.Feedback =
                    "The taming didn't finish. No rune was used.";
                return;
            }
            // Unresolved after applying is thrown. Execute catches it, logs it and replies with
            // the kept-items message, and the pending transaction stays for recovery.
            if (ResolveCapturePayment(transaction, inventory,
                p.m_customData, true, c.Source) ==
                    CapturePayment.Unresolved)
            {
                throw new InvalidDataException(
                    "Taming payment requires recovery");
            }
            if (c.Source)
                CompleteTame(z, animal, c.Player, identity, anchor);
            else z.Set("rb_serpent_tame_pending", Array.Empty<byte>());
            Tamed?.Invoke(animal);
            c.Feedback = c.Source
                ? "Serpent tamed! One lightning rune used."
                : "Taming failed (it's a 50% chance). One lightning rune used.";
        }

        /// <summary>
        /// Finishes a tame: sets the native tame and throws if it does not stick, then creates a
        /// state only when none exists. It also marks the serpent tamed, clears the pending
        /// transaction, sets passenger status and heals the body if one attaches.
        /// </summary>
        private static void CompleteTame(
            ZDO z, Character animal, long player,
            Guid identity, Vector3 anchor)
        {
            animal.SetTamed(true);
            if (!animal.IsTamed())
                throw new InvalidOperationException(
                    "Native taming did not settle");
            SerpentState state = SerpentRecord.Read(z) ?? new SerpentState
            {
                Identity = identity,
                Body = z.m_uid,
                OwnerPlayer = player,
                TamedPosition = anchor,
                Position = animal.transform.position
            };
            SerpentRecord.Save(z, state);
            z.Set("rb_serpent_tamed", true);
            z.Set("rb_serpent_tame_pending", Array.Empty<byte>());
            SerpentRecord.SetStatus(z, "Passenger mode");
            SerpentBody body = SerpentBody.Ensure(animal);
            if (body) body.HealNow();
        }

        /// <summary>
        /// Sends one stage of a pending command to a peer, recording where it went so AcceptResult
        /// can match the reply.
        /// </summary>
        private void Dispatch(Pending p, Kind kind, long peer)
        {
            p.Peer = peer;
            p.Handoff = kind == Kind.Handoff;
            // Before a remote Work execution, pushes the route's depot structures and every linked
            // chest ZDO to that peer so freight can find them.
            if (kind == Kind.Execute &&
                p.Command.Action == Action.Work && peer != ZNet.GetUID())
            {
                SerpentState state =
                    SerpentRecord.Read(
                        ZDOMan.instance.GetZDO(
                            p.Command.Subject));
                if (state?.Route != null)
                {
                    foreach (SerpentRoute.Depot depot in new[]
                    {
                        state.Route.A,
                        state.Route.B
                    })
                    {
                        ZDO structure = SerpentDepot.Resolve(
                            depot.Structure);
                        if (structure != null)
                        {
                            ZDOMan.instance.ForceSendZDO(
                                peer, structure.m_uid);
                        }
                        foreach (FarmStorageState.Link item
                                 in depot.Sources.Concat(
                                     depot.Destinations))
                        {
                            ZDO chest = FarmStorage.Find(
                                item.Position, 2f,
                                "fenvelor.storage.identity.v1",
                                item.Chest,
                                item.Prefab);
                            if (chest != null)
                            {
                                ZDOMan.instance.ForceSendZDO(
                                    peer, chest.m_uid);
                            }
                        }
                    }
                }
            }
            // A stage for this machine: handoffs run now, and executions run now when the serpent
            // is owned here, otherwise they queue for Tick. With the queue full, Execute runs
            // anyway and fails Valid unless ownership is local.
            if (peer == ZNet.GetUID())
            {
                if (kind == Kind.Handoff) Handoff(p.Command);
                else if (ZDOMan.instance.GetZDO(p.Command.Subject)?.GetOwner() == ZNet.GetUID() || waiting.Count >= 128) Execute(p.Command);
                else waiting[p.Command.Request] = p.Command;
                return;
            }
            // When the peer cannot be reached, the pending entry is dropped and the requester
            // told.
            if (!Send(network.GetPeer(peer)?.m_rpc, kind, p.Command))
            {
                pending.Remove(p.Command.Request);
                Feedback(p.Command,
                    "The serpent isn't loaded. Move closer and try again.");
            }
        }

        /// <summary>
        /// Executor-side checks: live session, deadline not passed, serpent owned here, and a valid
        /// actor for player actions. Edits need the matching settings revision, and Work, Take and
        /// Put need the matching cargo revision. Tame and RecoverTame skip the settings check; the
        /// server set theirs to 0.
        /// </summary>
        private bool Valid(Command c, out ZDO z)
        {
            z = ZDOMan.instance?.GetZDO(c.Subject);
            if (!network || network != ZNet.instance || c.Until <= Now ||
                z == null || z.GetOwner() != ZNet.GetUID() ||
                z.GetPrefab() != "Serpent".GetStableHashCode() ||
                (c.Action != Action.Work && !Actor(c, out _)) ||
                (c.Action != Action.Tame &&
                 c.Action != Action.RecoverTame &&
                 c.Action != Action.Work &&
                 SerpentRecord.Read(z)?.SettingsRevision !=
                     c.SettingsRevision) ||
                ((c.Action == Action.Work || c.Action == Action.Take ||
                  c.Action == Action.Put) &&
                 SerpentRecord.Read(z)?.Revision != c.Revision))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the serpent's current owner. It transfers ownership to the executor if the
        /// command is still valid and the executor owns any target. It always replies so the server
        /// moves on to Execute; if no transfer happened, the executor's Valid check fails.
        /// </summary>
        private void Handoff(Command c)
        {
            if (Valid(c, out ZDO z) && c.Executor != 0 &&
                (c.Target == ZDOID.None ||
                 ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ==
                     c.Executor))
            {
                ZDOMan.instance.ForceSendZDO(c.Executor, z.m_uid);
                z.SetOwner(c.Executor);
            }
            Reply(Kind.HandoffResult, c);
        }

        private void Execute(Command c)
        {
            // Default reply text, kept when validation fails or an action returns without setting
            // its own.
            c.Feedback = "That didn't go through. Try again.";
            if (c.Executor == ZNet.GetUID() && Valid(c, out ZDO z) &&
                (c.Target == ZDOID.None ||
                 ZDOMan.instance.GetZDO(c.Target)?.GetOwner() ==
                     c.Executor))
            {
                try
                {
                    if (c.Action == Action.Tame ||
                        c.Action == Action.RecoverTame)
                    {
                        Tame(z, c);
                    }
                    else if (c.Action == Action.Work)
                    {
                        // Work replies with empty text, and Feedback suppresses Work anyway.
                        c.Feedback = "";
                        SerpentFreight.Execute(
                            z,
                            SerpentRecord.Read(z),
                            c.Until,
                            SerpentRecovery.Blocked(z));
                        SerpentState settled =
                            SerpentRecord.Read(z);
                        // A dead serpent with nothing pending is finished by recovery, only on the
                        // server.
                        if (settled != null && settled.Dead &&
                            !settled.Pending &&
                            network.IsServer())
                        {
                            SerpentRecovery.Finish(
                                z, settled);
                        }
                    }
                    else if (InventoryAction(c.Action))
                        SerpentFreight.Manual(
                            z, SerpentRecord.Read(z), c);
                    else Edit(z, c);
                }
                catch (Exception exception)
                {
                    c.Feedback =
                        "Something went wrong, but your items are kept. Details are in the game log.";
                    Jotunn.Logger.LogError(
                        "Fenvelor serpent " + c.Action + ": " +
                        exception);
                }
            }
            // Replies whether or not anything ran, so the server can clear its pending entry.
            Reply(Kind.Result, c);
        }

        private void Reply(Kind kind, Command c)
        {
            if (network.IsServer()) AcceptResult(null, kind, c);
            else Send(network.GetServerPeer()?.m_rpc, kind, c);
        }

        /// <summary>
        /// Accepts a reply only from the peer the last stage went to, and only with the same
        /// subject, executor, action and settings revision. Anything else is ignored.
        /// </summary>
        private void AcceptResult(ZRpc sender, Kind kind, Command c)
        {
            long peer = sender == null ?
                ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0;
            if (!pending.TryGetValue(c.Request, out Pending p) ||
                p.Peer != peer ||
                p.Command.Subject != c.Subject ||
                p.Command.Executor != c.Executor ||
                p.Command.Action != c.Action ||
                p.Command.SettingsRevision != c.SettingsRevision)
            {
                return;
            }
            // A handoff reply advances to execution on the executor; a result completes the
            // command.
            if (p.Handoff && kind == Kind.HandoffResult)
                Dispatch(p, Kind.Execute, p.Command.Executor);
            else if (!p.Handoff && kind == Kind.Result)
            {
                pending.Remove(c.Request);
                // Fleet pauses make the fleet view rebuild.
                if (c.Action == Action.FleetHold &&
                    SerpentFleet.Instance)
                    SerpentFleet.Instance.Invalidate();
                // Sends the executor's text to the original requester stored in p.Command.
                Feedback(p.Command, c.Feedback);
            }
        }

        /// <summary>
        /// Work commands never produce player messages.
        /// </summary>
        private void Feedback(Command c, string text)
        {
            if (c.Action == Action.Work) return;
            c.Feedback = text;
            if (c.Peer == ZNet.GetUID()) Notify(c);
            else Send(network.GetPeer(c.Peer)?.m_rpc,
                      Kind.Feedback, c);
        }

        /// <summary>
        /// Empty text still raises Completed but shows no message.
        /// </summary>
        private void Notify(Command c)
        {
            Completed?.Invoke(c.Request, c.Feedback);
            if (c.Feedback.Length > 0 && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    c.Feedback, 0, null, false);
        }

        /// <summary>
        /// Returns false for a missing or disconnected connection; true does not confirm delivery.
        /// </summary>
        private static bool Send(ZRpc rpc, Kind kind, Command c)
        {
            if (rpc == null || !rpc.IsConnected()) return false;
            rpc.Invoke(RpcName, Pack(kind, c));
            return true;
        }

        /// <summary>
        /// Wire layout: version 2, the kind, then every Command field. Read must consume them in
        /// exactly this order.
        /// </summary>
        private static ZPackage Pack(Kind kind, Command c)
        {
            ZPackage p = new ZPackage();
            p.Write(2);
            p.Write((int)kind);
            HaulerState.WriteGuid(p, c.Request);
            HaulerState.WriteGuid(p, c.Session);
            p.Write(c.Subject);
            p.Write(c.Target);
            p.Write(c.Character);
            p.Write((int)c.Action);
            p.Write(c.Executor);
            p.Write(c.Revision);
            p.Write(c.SettingsRevision);
            p.Write(c.Peer);
            p.Write(c.Player);
            p.Write(c.Until);
            p.Write(c.Source);
            p.Write(c.Depot);
            p.Write(c.Index);
            p.Write(c.Amount);
            p.Write(c.X);
            p.Write(c.Y);
            p.Write(c.Data);
            p.Write(c.Feedback);
            return p;
        }

        private static bool Read(ZPackage p, out Kind kind, out Command c)
        {
            kind = Kind.Request;
            c = null;
            // Size bounds reject truncated or oversized packets before any parsing.
            if (p == null || p.Size() < 120 || p.Size() > 2048)
                return false;
            try
            {
                p.SetPos(0);
                if (p.ReadInt() != 2) return false;
                kind = (Kind)p.ReadInt();
                Command m = new Command
                {
                    Request = HaulerState.ReadGuid(p),
                    Session = HaulerState.ReadGuid(p),
                    Subject = p.ReadZDOID(),
                    Target = p.ReadZDOID(),
                    Character = p.ReadZDOID(),
                    Action = (Action)p.ReadInt(),
                    Executor = p.ReadLong(),
                    Revision = p.ReadLong(),
                    SettingsRevision = p.ReadLong(),
                    Peer = p.ReadLong(),
                    Player = p.ReadLong(),
                    Until = p.ReadLong(),
                    Source = p.ReadBool(),
                    Depot = p.ReadInt(),
                    Index = p.ReadInt(),
                    Amount = p.ReadInt(),
                    X = p.ReadInt(),
                    Y = p.ReadInt(),
                    Data = FarmCargo.ReadBytes(p),
                    Feedback = p.ReadString()
                };
                // Trailing bytes, an unknown kind or out-of-range fields reject the whole message.
                if (p.GetPos() != p.Size() ||
                    kind < Kind.Request || kind > Kind.Feedback ||
                    !Fields(m)) return false;
                c = m;
                return true;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is InvalidDataException ||
                exception is ArgumentException ||
                exception is OverflowException)
            {
                // Only these parse errors count as a malformed packet; other exceptions propagate.
                return false;
            }
        }

        /// <summary>
        /// Range checks shared by sending and receiving. The action must be in Tame..Record, the
        /// request non-empty and the revisions non-negative. Depot is 0 or 1, and Index runs from
        /// -1 to below 50 for cargo actions or 5 otherwise. Amount is at most 5 except for cargo
        /// actions. Slots are 0–127, Until fits a DateTime, Feedback is up to 256 chars and Data up
        /// to MaxData bytes.
        /// </summary>
        private static bool Fields(Command m)
        {
            return m.Action >= Action.Tame && m.Action <= Action.Record &&
                   m.Request != Guid.Empty &&
                   m.Revision >= 0 &&
                   m.SettingsRevision >= 0 && m.Depot >= 0 &&
                   m.Depot <= 1 && m.Index >= -1 &&
                   m.Index < (InventoryAction(m.Action) ? 50 : 5) &&
                   m.Amount >= 0 &&
                   (InventoryAction(m.Action) || m.Amount <= 5) &&
                   m.X >= 0 && m.X <= 127 && m.Y >= 0 && m.Y <= 127 &&
                   m.Until >= 0 && m.Until <= DateTime.MaxValue.Ticks &&
                   m.Feedback != null && m.Feedback.Length <= 256 &&
                   m.Data != null && m.Data.Length <= MaxData;
        }

        /// <summary>
        /// Forgets everything tied to the current session, including the registered handlers.
        /// </summary>
        private void Clear()
        {
            foreach (ZRpc rpc in connections)
                rpc.Unregister(RpcName);
            connections.Clear();
            pending.Clear();
            waiting.Clear();
            nextUser.Clear();
            nextRecovery.Clear();
            SerpentVisual.ClearWildStrikes();
            cursor = 0;
        }

        /// <summary>
        /// Stops Tick before clearing so it cannot register handlers again.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke();
            Clear();
            if (Instance == this) Instance = null;
        }
    }
}
