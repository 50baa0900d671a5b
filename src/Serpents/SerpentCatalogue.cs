/*
 * Serves a paged list of tamed serpent route states from the server to a player standing at a
 * cartography table, over one custom RPC. A local Query builds a Request packet. The server, or a
 * host calling itself directly, stores one Job per peer UID. Update then advances one job per
 * tick: it collects candidate ZDO ids, checks each one, and sends each finished route as a Route
 * packet. After every six routes the server waits for the client's Continue acknowledgement.
 * Progress packets keep the client's 20-second timeout alive, and a Done packet carries the final
 * count and a message that Finish passes to the stored callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using static Jotunn.Logger;

namespace Fenvelor.Serpents
{
    internal sealed class SerpentCatalogue : global::UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Registered on every ready peer; server and client must use the same name for packets to
        /// reach Receive.
        /// </summary>
        private const string RpcName = "Fenvelor.Serpent.Catalogue.v1";
        /// <summary>
        /// Page length shared by both sides: the server pauses when Sent % PageSize == 0 and the
        /// client acknowledges when received.Count % PageSize == 0, so both checks fall on the same
        /// route.
        /// </summary>
        private const int PageSize = 6;

        /// <summary>
        /// ZNet instance that the current registrations and jobs belong to; ResetWorld compares it
        /// with ZNet.instance to detect a new world.
        /// </summary>
        private ZNet world;
        private readonly HashSet<ZRpc> peers = new();
        /// <summary>
        /// Keyed by peer UID, so each peer has at most one job; a new accepted request replaces
        /// that peer's previous one.
        /// </summary>
        private readonly Dictionary<long, Job> jobs = new();
        private readonly Dictionary<long, float> cooldown = new();
        /// <summary>
        /// Client-side routes accepted so far; its Count is the sequence number the next Route or
        /// Done packet must carry.
        /// </summary>
        private readonly List<SerpentState> received = new();
        /// <summary>
        /// Packets whose Guid differs from this are ignored by Consume, and Finish resets it to
        /// Guid.Empty.
        /// </summary>
        private Guid localRequest;
        private float localActivity;
        private float nextConnections;
        private float nextWork;
        private Action<List<SerpentState>, string> completed;
        /// <summary>
        /// Round-robin counter used to pick which job Update advances.
        /// </summary>
        private int turn;

        private void Awake()
        {
            SerpentCartography.RequestRoutes = Query;
        }

        /// <summary>
        /// Starts a new request and overwrites any pending callback without invoking it. On a host
        /// the packet goes straight to Accept with a null sender; ReadHeader rewinds to position 0,
        /// so the header just written is re-read there.
        /// </summary>
        private void Query(ZDOID table, Action<List<SerpentState>, string> callback)
        {
            ResetWorld();
            if (world == null || Player.m_localPlayer == null)
            {
                callback(null, "A running world is required.");
                return;
            }

            localRequest = Guid.NewGuid();
            localActivity = Time.unscaledTime;
            completed = callback;
            received.Clear();
            ZPackage packet = Header(Kind.Request, localRequest);
            packet.Write(table);
            if (world.IsServer()) Accept(null, Kind.Request, packet);
            else if (!Send(world.GetServerPeer()?.m_rpc, packet))
                Finish("The server is unavailable.");
        }

        private void Update()
        {
            ResetWorld();
            if (world == null || ZDOMan.instance == null || ZNetScene.instance == null)
                return;

            // Peer registrations are refreshed every 0.25 s: ready peers gain the RPC handler, and
            // peers no longer ready lose it.
            if (Time.unscaledTime >= nextConnections)
            {
                nextConnections = Time.unscaledTime + 0.25f;
                var live = new HashSet<ZRpc>();
                foreach (ZNetPeer peer in world.GetPeers().Where(p => p.IsReady()))
                {
                    live.Add(peer.m_rpc);
                    if (peers.Add(peer.m_rpc))
                        peer.m_rpc.Register<ZPackage>(RpcName, Receive);
                }
                // ToArray copies the stale entries so peers can be modified inside the loop.
                foreach (ZRpc rpc in peers.Where(p => !live.Contains(p)).ToArray())
                {
                    rpc.Unregister(RpcName);
                    peers.Remove(rpc);
                }
            }

            // Client timeout: 20 s without any Route or Progress packet fails the request with
            // what was received so far.
            if (completed != null && Time.unscaledTime - localActivity > 20f)
                Finish("Route information timed out. Refresh to try again.");
            // Only the server does work, one step of one job every 0.03 s; with three jobs, each
            // advances about every 0.09 s.
            if (!world.IsServer() || jobs.Count == 0 || Time.unscaledTime < nextWork)
                return;
            nextWork = Time.unscaledTime + .03f;
            Job job = jobs.Values.ElementAt(turn++ % jobs.Count);
            // Access is rechecked on every step, so walking away from the table or losing ward
            // access ends the job.
            if (!Allowed(job)) { End(job, "Cartography table access changed."); return; }
            // A paused job waits at most 20 s for the client's Continue before ending.
            if (job.Waiting)
            {
                if (Time.unscaledTime - job.LastActivity > 20f)
                    End(job, "No reply from the server. Refresh to try again.");
                return;
            }

            // While the job is active, a Progress packet goes out at most once per second. It
            // carries Sent, so the client accepts it only if its own count agrees.
            if (Time.unscaledTime - job.LastActivity > 1f)
            {
                job.LastActivity = Time.unscaledTime;
                ZPackage progress = Header(Kind.Progress, job.Request);
                progress.Write(job.Sent);
                Deliver(job, progress);
            }

            // The first step only gathers candidate ids; checking starts on the next step.
            if (!job.Collected)
            {
                job.Candidates.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(
                    ZDOExtraData.Type.Int, "rb_serpent_tamed".GetStableHashCode()));
                job.Collected = true;
                return;
            }
            // Past the last candidate the job ends with Summary's text, which is empty when routes
            // were sent.
            if (job.Cursor >= job.Candidates.Count)
            {
                End(job, Summary(job));
                return;
            }

            // One candidate per step. Each rejection increments exactly one counter that End later
            // logs.
            ZDO zdo = ZDOMan.instance.GetZDO(job.Candidates[job.Cursor++]);
            if (zdo == null || !zdo.IsValid() || !SerpentRecord.Marked(zdo) || !SerpentNetwork.Living(zdo))
            { job.Unavailable++; return; }
            if (!FarmSettingsNetwork.HasAccess(zdo.GetPosition(), job.Player))
            { job.Denied++; return; }

            SerpentState state = SerpentRecord.Read(zdo);
            if (state == null)
            { job.Unreadable++; return; }
            // A state whose Identity was already handled is skipped without being counted.
            if (!job.Seen.Add(state.Identity))
                return;
            if (state.Route == null)
            { job.Unfinished++; return; }
            if (!state.Route.Complete(out _))
            { job.Unreadable++; return; }
            // The Draft is cleared before serializing, because Consume rejects any state that
            // still has one.
            state.Draft = null;
            ZPackage packet = Header(Kind.Route, job.Request);
            packet.Write(job.Sent); // sequence
            packet.Write(state.Serialize());
            job.Sent++;
            job.LastActivity = Time.unscaledTime;
            // After the sixth route Sent is 6, so the job waits for a Continue carrying 6.
            job.Waiting = job.Sent % PageSize == 0;
            Deliver(job, packet);
        }

        /// <summary>
        /// Packets are handled only from registered peers of the current world. The server handles
        /// Request and Continue; a client handles Route, Done and Progress only from its server
        /// peer.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage packet)
        {
            if (world == null || world != ZNet.instance || !peers.Contains(sender)
                || !ReadHeader(packet, out Kind kind, out Guid request)) return;
            if (world.IsServer())
            {
                if (kind == Kind.Request || kind == Kind.Continue)
                    Accept(sender, kind, packet);
            }
            else if (world.GetServerPeer()?.m_rpc == sender
                && (kind == Kind.Route || kind == Kind.Done || kind == Kind.Progress)) Consume(packet);
        }

        /// <summary>
        /// A null sender means the local host, whose identity comes from the local player. A remote
        /// sender must map to a ready peer, and any zero identity drops the packet silently.
        /// </summary>
        private void Accept(ZRpc sender, Kind kind, ZPackage packet)
        {
            if (!ReadHeader(packet, out Kind rootKind, out Guid request))
                return;
            ZNetPeer peer = sender == null ? null : world.GetPeer(sender);
            Player local = sender == null ? Player.m_localPlayer : null;
            long uid = peer != null ? peer.m_uid : (local ? ZNet.GetUID() : 0);
            long steam = peer != null ? PeerIdentity.Player(peer) : (local ? local.GetPlayerID() : 0);
            ZDOID actor = peer != null ? peer.m_characterID : (local ? local.GetZDOID() : ZDOID.None);
            if (uid == 0 || steam == 0 || (sender != null && (peer == null || !peer.IsReady())))
                return;

            try
            {
                // Continue unpauses only when it is fully consumed and matches the paused job's
                // request, its Sent count and its access; anything else is ignored.
                if (kind == Kind.Continue)
                {
                    int count = packet.ReadInt();
                    if (packet.GetPos() == packet.Size()
                        && jobs.TryGetValue(uid, out Job paused)
                        && paused.Request == request && count == paused.Sent
                        && paused.Waiting && Allowed(paused))
                    {
                        paused.Waiting = false;
                        paused.LastActivity = Time.unscaledTime;
                    }
                    return;
                }

                ZDOID table = packet.ReadZDOID();
                // Trailing bytes after the table id reject the request without a reply.
                if (packet.GetPos() != packet.Size()) return;
                Job job = new()
                {
                    Request = request, Peer = uid, Player = steam, Actor = actor,
                    Table = table, LastActivity = Time.unscaledTime
                };
                // A refused job is never stored, but End still sends Done so the requester's
                // callback finishes.
                if (!Allowed(job)) { End(job, "Cartography table access denied."); return; }
                // Successive requests from one peer must be 1 s apart; the cooldown is only set
                // for requests that are accepted.
                if (cooldown.TryGetValue(uid, out float next) && next > Time.unscaledTime)
                {
                    End(job, "Wait a moment before refreshing routes."); return;
                }
                // At most 16 distinct peers hold jobs, but a peer that already has one may replace
                // it even when full.
                if (!jobs.ContainsKey(uid) && jobs.Count >= 16)
                {
                    End(job, "The route list is busy. Try again in a moment."); return;
                }
                cooldown[uid] = Time.unscaledTime + 1f;
                jobs[uid] = job;
            }
            catch (Exception e) when (e is IOException or InvalidDataException
                                       or ArgumentException or OverflowException) { }
        }

        /// <summary>
        /// The actor ZDO must be owned by the requesting peer, be a Player with the same player id,
        /// and be living. The table must have a MapTable prefab within 8 m (64 is 8 squared) and
        /// lie where the player has ward access.
        /// </summary>
        private bool Allowed(Job job)
        {
            ZDO actor = ZDOMan.instance?.GetZDO(job.Actor), table = ZDOMan.instance?.GetZDO(job.Table);
            GameObject tablePrefab = table != null && ZNetScene.instance 
                ? ZNetScene.instance.GetPrefab(table.GetPrefab()) : null;
            return actor != null && actor.GetOwner() == job.Peer
                && actor.GetPrefab() == "Player".GetStableHashCode()
                && actor.GetLong(ZDOVars.s_playerID, 0) == job.Player
                && SerpentNetwork.Living(actor) && table != null
                && tablePrefab && tablePrefab.GetComponent<MapTable>()
                && (actor.GetPosition() - table.GetPosition()).sqrMagnitude <= 64f
                && FarmSettingsNetwork.HasAccess(table.GetPosition(), job.Player);
        }

        /// <summary>
        /// If sending to a remote peer fails, the job is dropped without a Done packet; that client
        /// then relies on its own timeout.
        /// </summary>
        private void Deliver(Job job, ZPackage packet)
        {
            if (job.Peer == ZNet.GetUID()) Consume(packet);
            else if (!Send(world.GetPeer(job.Peer)?.m_rpc, packet)) jobs.Remove(job.Peer);
        }

        private void End(Job job, string message)
        {
            // The job is removed only when it is the stored one, so ending a refused new request
            // leaves that peer's running job alone.
            if (jobs.TryGetValue(job.Peer, out Job active) && active.Request == job.Request)
                jobs.Remove(job.Peer);
            LogInfo("Serpent route catalogue: candidates=" + job.Candidates.Count
                + ", saved=" + job.Sent + ", unfinished=" + job.Unfinished
                + ", unreadable=" + job.Unreadable + ", unavailable=" + job.Unavailable
                + ", ward denied=" + job.Denied
                + (string.IsNullOrEmpty(message) ? "." : "; " + message));
            ZPackage packet = Header(Kind.Done, job.Request);
            packet.Write(job.Sent);
            packet.Write(message);
            Deliver(job, packet);
        }

        /// <summary>
        /// Unreadable data takes priority over success. Otherwise the hint depends on whether
        /// unfinished routes were found.
        /// </summary>
        private static string Summary(Job job)
        {
            if (job.Unreadable > 0)
                return "Some serpent route data could not be read. Check the game log before editing those routes.";
            if (job.Sent > 0) return "";
            if (job.Unfinished > 0)
                return "No finished routes yet. Ride the serpent to a second depot and press Finish route here, then Refresh here.";
            return "No serpent routes yet. Ride a serpent to a depot, press Record route, then Finish route here at another depot.";
        }

        /// <summary>
        /// Route packets must carry the next sequence and a positive, bounded length that exactly
        /// fills the rest of the packet; any mismatch fails the whole request.
        /// </summary>
        private void Consume(ZPackage packet)
        {
            if (!ReadHeader(packet, out Kind kind, out Guid request)
                || request != localRequest || completed == null) return;
            try
            {
                int sequence = packet.ReadInt();
                if (kind == Kind.Route)
                {
                    int length = packet.ReadInt();
                    if (sequence != received.Count || length <= 0
                        || length > 84486080
                        || length != packet.Size() - packet.GetPos())
                    { Finish("Some route data didn't arrive. Refresh to try again."); return; }
                    SerpentState state = SerpentState.Read(packet.ReadByteArray(length));
                    if (state?.Route == null || state.Draft != null)
                    { Finish("Some route data couldn't be read. Refresh to try again."); return; }
                    received.Add(state);
                    localActivity = Time.unscaledTime;
                    // Every sixth accepted route sends a Continue with the count. A host calls
                    // Accept directly instead of sending.
                    if (received.Count % PageSize == 0)
                    {
                        ZPackage ack = Header(Kind.Continue, localRequest);
                        ack.Write(received.Count);
                        if (world.IsServer()) Accept(null, Kind.Continue, ack);
                        else Send(world.GetServerPeer()?.m_rpc, ack);
                    }
                }
                else if (kind == Kind.Done)
                {
                    string message = packet.ReadString();
                    // Done must agree on the count, which detects lost routes, and carry a message
                    // of at most 256 characters with nothing after it.
                    if (sequence != received.Count || message.Length > 256
                        || packet.GetPos() != packet.Size())
                    { Finish("Some routes didn't arrive. Refresh to try again."); return; }
                    Finish(message);
                }
                else if (kind == Kind.Progress && sequence == received.Count
                    && packet.GetPos() == packet.Size())
                    localActivity = Time.unscaledTime;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or OverflowException)
            {
                Finish("Some route data couldn't be read. Refresh to try again.");
            }
        }

        /// <summary>
        /// The callback receives its own copy of the list. State is cleared before invoking, so a
        /// callback that calls Query starts a fresh request that is not wiped afterwards.
        /// </summary>
        private void Finish(string message)
        {
            Action<List<SerpentState>, string> done = completed;
            List<SerpentState> result = new(received);
            completed = null;
            localRequest = Guid.Empty;
            received.Clear();
            done?.Invoke(result, message);
        }

        /// <summary>
        /// Layout: version 1, kind as int, then the request Guid. ReadHeader expects exactly this
        /// order.
        /// </summary>
        private static ZPackage Header(Kind kind, Guid request)
        {
            ZPackage packet = new();
            packet.Write(1);
            packet.Write((int)kind);
            HaulerState.WriteGuid(packet, request);
            return packet;
        }
        /// <summary>
        /// Reads from position 0 and leaves the position just after the Guid. Packets below 28
        /// bytes or above the upper bound fail, and any kind except Route is limited to 320 bytes.
        /// </summary>
        private static bool ReadHeader(ZPackage p, out Kind kind, out Guid request)
        {
            kind = Kind.Request;
            request = Guid.Empty;
            if (p == null || p.Size() < 28
                || p.Size() > 84486400) return false;
            try
            {
                p.SetPos(0);
                if (p.ReadInt() != 1) return false;
                kind = (Kind)p.ReadInt();
                request = HaulerState.ReadGuid(p);
                return kind >= Kind.Request && kind <= Kind.Progress
                    && request != Guid.Empty
                    && (kind == Kind.Route
                        || p.Size() <= 320);
            }
            catch (Exception e) when (e is IOException or InvalidDataException
                                       or ArgumentException or OverflowException) { return false; }
        }
        /// <summary>
        /// Returns false only for a missing or disconnected RPC; true does not confirm delivery.
        /// </summary>
        private static bool Send(ZRpc rpc, ZPackage packet)
        {
            if (rpc == null || !rpc.IsConnected()) return false;
            rpc.Invoke(RpcName, new object[] { packet });
            return true;
        }
        /// <summary>
        /// On a world change it drops registrations, jobs and cooldowns and fails any pending
        /// request. Setting nextConnections to 0 makes the next Update register peers at once.
        /// </summary>
        private void ResetWorld()
        {
            if (world == ZNet.instance) return;
            foreach (ZRpc rpc in peers) rpc.Unregister(RpcName);
            peers.Clear(); jobs.Clear(); cooldown.Clear();
            if (completed != null) Finish("The world changed.");
            world = ZNet.instance;
            nextConnections = 0;
        }
        private void OnDestroy()
        {
            foreach (ZRpc rpc in peers) rpc.Unregister(RpcName);
            // The hook is cleared only if it still refers to this instance's Query, since delegate
            // equality compares target and method.
            if (SerpentCartography.RequestRoutes == new Action<ZDOID, Action<List<SerpentState>, string>>(Query))
                SerpentCartography.RequestRoutes = null;
            jobs.Clear(); peers.Clear();
            if (completed != null) Finish("The route catalogue closed.");
        }

        /// <summary>
        /// Values are sent as ints, and ReadHeader accepts only Request through Progress, so
        /// reordering or inserting members changes the wire format.
        /// </summary>
        private enum Kind
        {
            Request, Route, Done, Continue, Progress
        }

        /// <summary>
        /// Server-side progress of one peer's request. Cursor indexes Candidates, and Sent is the
        /// sequence of the next Route packet.
        /// </summary>
        private sealed class Job
        {
            internal Guid Request;
            internal long Peer, Player;
            internal ZDOID Actor, Table;
            internal readonly List<ZDOID> Candidates = new();
            internal readonly HashSet<Guid> Seen = new();
            internal int Cursor, Sent, Unfinished, Unreadable, Unavailable, Denied;
            internal bool Collected, Waiting;
            internal float LastActivity;
        }
    }
}
