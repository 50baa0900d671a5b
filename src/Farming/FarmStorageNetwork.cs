/*
 * Edits the chest lists stored on a farm post's ZDO through a request protocol that the server
 * brokers. A client builds one Message and sends it to the server, which stamps it with the
 * sender's peer and player, validates it and stores it in a pending table. A link goes first to
 * the chest's owner to identify the chest and then to the post's owner to commit it; removals and
 * moves go straight to the post owner. Each hop sends the same fixed-size package, and each reply
 * is checked field by field against the stored request before the outcome reaches the requester. A
 * half-second Tick keeps RPC registrations matched to ready peers, expires stale work and notes
 * destroyed chests so the post owner can prune dead links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming;

using global::Fenvelor.Planting;

/// <summary>
/// Links, unlinks and reorders farm chests. Requests go through the server,
/// which forwards them to the owners of the chest and the post for checking
/// and committing.
/// </summary>
internal sealed class FarmStorageNetwork : MonoBehaviour {
    /// <summary>
    /// The RPC name and the Protocol value written at the head of every package must match on both
    /// ends, or Read rejects the package.
    /// </summary>
    private const string RpcName = "Fenvelor.Storage.v6";
    private const string StorageIdentityKey = "fenvelor.storage.identity.v1";
    private const string FarmIdentityKey = "fenvelor.identity.v1";
    private const string StorageStateKey = "fenvelor.storage.v1";
    private const string SpiritStateKey = "fenvelor.spirit.v1";
    private const string SpiritTokenKey = "fenvelor.spirit.token";
    private const string SpiritFarmKey = "fenvelor.spirit.farm";
    private const string RecoveryRecordPrefab = "Fenvelor_RecoveryRecord";
    private const int Protocol = 6;
    /// <summary>
    /// Exact byte size of a serialized Message: two ints (8), three length-prefixed 16-byte Guids
    /// (60), three ZDOIDs (36), four longs (32), the outcome int (4), three bools (3), the worker
    /// ZDOID (12), the token Guid (20), the order int (4) and the replace Guid (20), for 199 in
    /// all.
    /// </summary>
    private const int Length = 199;

    /// <summary>
    /// One request as it travels between client, server and executor; the same object is stamped,
    /// dispatched and echoed back, so every field except Kind, Outcome, Identity and Revision must
    /// come back unchanged.
    /// </summary>
    private sealed class Message {
        internal Kind Kind;
        internal Guid Request;
        internal Guid Farm;
        internal Guid Identity;
        internal Guid WorkerToken;
        internal ZDOID Post;
        internal ZDOID Chest;
        internal ZDOID Character;
        internal ZDOID Worker;
        internal long Peer;
        internal long Player;
        internal long Expected;
        internal long Revision;
        internal Outcome Outcome;
        internal bool Remove;
        internal bool Source;
        internal bool Tree;
        internal Guid Replace;
        /// <summary>
        /// -1 means a plain link or unlink; 0 to 2 is the slot to insert at, which Read enforces
        /// and which fits the three-chest capacity of a non-source route.
        /// </summary>
        internal int Order = -1;
    }

    /// <summary>
    /// Server-side record of an in-flight request: who asked (null for the host itself), which
    /// connection must answer (null when the server executes it), and when it is dropped.
    /// </summary>
    private sealed class Pending {
        internal Message Command;
        internal ZRpc Requester;
        internal ZRpc Executor;
        internal float Expires;
    }

    /// <summary>
    /// Request goes client to server, Identify goes to the chest owner, who answers Identified,
    /// Commit goes to the post owner, and Result carries the final outcome back.
    /// </summary>
    private enum Kind {
        Request, Identify, Identified, Commit, Result
    }
    internal enum Outcome {
        Saved,
        Unavailable,
        Conflict,
        InvalidChest,
        OutsideRadius,
        Denied,
        TooFar,
        Removed,
        Full,
        RoleConflict,
        TransferPending,
        MissingSource
    }
    /// <summary>
    /// RPC connections on which this handler is registered; Receive ignores packages from any
    /// connection not in this set.
    /// </summary>
    private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
    /// <summary>
    /// Earliest time each connection may send another request, giving a 0.5-second rate limit per
    /// sender in Accept.
    /// </summary>
    private readonly Dictionary<ZRpc, float> nextRequest = new Dictionary<ZRpc, float>();
    /// <summary>
    /// Server-side in-flight work keyed by request id, at most 128 entries, each expiring after 10
    /// seconds.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
    /// <summary>
    /// Storage identities of chests whose ZDOs were reported destroyed since the world instance was
    /// last seen; pruning uses this as proof that a chest is gone.
    /// </summary>
    private readonly HashSet<Guid> destroyedChests = new HashSet<Guid>();
    internal static FarmStorageNetwork Instance { get; private set; }
    private ZNet network;
    private ZDOMan world;
    /// <summary>
    /// The last request this client sent. It is kept after an Unavailable reply, so clicking the
    /// same chest again resends the same request id and the executor can recognise a change it
    /// already applied.
    /// </summary>
    private Message local;
    private float localExpires;
    /// <summary>
    /// True while a local request awaits its reply; new Submit, Remove and Move calls are refused
    /// until it clears or times out after 12 seconds.
    /// </summary>
    private bool waiting;

    private void Awake() {
        Instance = this;
        // Tick runs immediately and then every half second; the public entry points also call it,
        // so registrations are current before sending.
        InvokeRepeating(nameof(Tick), 0.0f, 0.5f);
    }

    private void Tick() {
        // A new or vanished ZNet means a new session, so every registration, pending item and
        // local request from the old one is discarded.
        if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
        // Moves the destroyed-ZDO subscription to the current ZDOMan, and forgets old destroyed
        // identities, which belong to the previous world.
        if (world != ZDOMan.instance) {
            if (world != null) world.m_onZDODestroyed -= ChestDestroyed;
            world = ZDOMan.instance;
            destroyedChests.Clear();
            if (world != null) world.m_onZDODestroyed += ChestDestroyed;
        }
        if (!network) return;
        // Only ready peers get the handler; HashSet.Add returns false for connections already
        // registered, so each connection is registered once.
        var active = new HashSet<ZRpc>();
        foreach (var peer in network.GetPeers()) {
            if (!peer.IsReady()) continue;
            active.Add(peer.m_rpc);
            if (!connections.Add(peer.m_rpc)) continue;
            peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }
        // Iterates over a copy because connections is modified inside the loop; peers that are no
        // longer ready or present lose their registration and rate-limit entry.
        foreach (var rpc in new List<ZRpc>(connections)) {
            if (active.Contains(rpc)) continue;
            rpc.Unregister(RpcName);
            connections.Remove(rpc);
            nextRequest.Remove(rpc);
        }
        // Expired work is dropped without a reply; the requester's own 12-second timeout, longer
        // than the server's 10, tells the player instead.
        foreach (var item in new List<KeyValuePair<Guid, Pending>>(pending)) {
            if (Time.unscaledTime >= item.Value.Expires) pending.Remove(item.Key);
        }
        // The message says the link may have saved anyway, because the commit may have succeeded
        // even though the reply was lost.
        if (waiting && Time.unscaledTime >= localExpires) {
            waiting = false;
            FarmCommandWand.Say("The chest link wasn't confirmed. It may have saved anyway; click the same chest again to check.");
        }
    }
    /// <summary>
    /// Only chests carrying a storage identity are recorded; other destroyed ZDOs are ignored.
    /// </summary>
    private void ChestDestroyed(ZDO chest) {
        if (FarmStorage.Identity(chest, StorageIdentityKey, out var identity))
            destroyedChests.Add(identity);
    }
    /// <summary>
    /// Every post prunes its main role (the tree role on tree posts); crop posts also prune their
    /// source role.
    /// </summary>
    internal void PruneDestroyedLinks(ZDO post) {
        var tree = WorkerContext.IsTreePost(post);
        PruneDestroyedRole(post, false, tree);
        if (WorkerContext.IsCropPost(post)) PruneDestroyedRole(post, true);
    }
    /// <summary>
    /// Removes links to chests that are confirmed gone, and refreshes each surviving link's ZDOID
    /// hint. It runs only on the post's owner and saves at most once.
    /// </summary>
    private void PruneDestroyedRole(ZDO post, bool source, bool tree = false) {
        if (world == null || post == null || post.GetOwner() != ZNet.GetUID()
            || !ReadRoles(post, source, tree, out var current, out _)) return;
        var changed = false;
        foreach (var link in current.Chests.ToArray()) {
            // Any link whose surroundings aren't fully loaded is skipped, so an unloaded area
            // never counts as a missing chest.
            if (FarmCensus.Collect(link.Position, 2.0f, out var found) != FarmCensus.State.Ready) continue;
            ZDO[] exact = found.Where(z =>
                z != null && z.IsValid() && z.GetPrefab() == link.Prefab &&
                    z.GetString(StorageIdentityKey, "") == link.Chest.ToString("N")).ToArray();
            // A chest with the same prefab and identity within 2 m of the stored position proves
            // the link is alive; the hint is rewritten only when exactly one match exists.
            if (exact.Length != 0) {
                if (exact.Length == 1 && link.Hint != exact[0].m_uid) {
                    link.Hint = exact[0].m_uid; changed = true;
                }
                continue;
            }
            var unloaded = world.m_deadZDOs;
            // With no match nearby, the link is removed only if a destroy notification named this
            // identity or the hinted ZDOID is among the world's dead ZDOs.
            if (!ConfirmedDestroyed(false, destroyedChests.Contains(link.Chest), unloaded.ContainsKey(link.Hint)))
                continue;
            if (WorkerContext.IsPlanting(post) && !PlantStorage.CanUnlink(post, link.Chest, tree)) continue;
            // Recovery records near the post are collected as journals; on planting posts only
            // those of the same tree or crop kind count, while unreadable ones are kept and block
            // pruning.
            if (FarmCensus.Collect(post.GetPosition(), 2.0f, out var records) != FarmCensus.State.Ready) continue;
            var journals = records
                .Where(z => z != null && z.IsValid()
                    && z.GetPrefab() == RecoveryRecordPrefab.GetStableHashCode())
                .Select(z => new { Record = z, State = FarmRecoveryRecord.Read(z) })
                .Where(j => j.State == null || !WorkerContext.IsPlanting(post)
                    || PlantTwins.IsTree(j.State) == tree)
                .ToArray();
            var farm = post.GetString(FarmIdentityKey, "");
            // Pruning stops while a journal is unreadable, while a journal of this farm is
            // depositing into this very chest, or while a journal of this farm is owned by another
            // peer.
            if (journals.Any(j => BlocksAutomaticUnlink(j.State, farm, link.Chest)
                || j.State.Farm.ToString("N") == farm && j.Record.GetOwner() != ZNet.GetUID())) continue;
            if (!ReadSpirit(post, tree, out var spirit))
                continue;
            // A summoned spirit must have a journal of this farm naming it as the worker before a
            // link is pruned; without a readable spirit state nothing is pruned.
            if (spirit.Status == FarmSpiritState.Stage.Summoned && !journals.Any(
                j => j.State.Farm.ToString("N") == farm && j.State.Worker == spirit.Request))
                continue;
            // Each removal is applied at the current revision with a fresh request id, so
            // successive removals chain their revisions within one pass.
            if (!FarmStorageState.TryApply(
                    current, current.Revision, Guid.NewGuid(), link.Chest, link.Hint,
                    link.Position, link.Player, link.Prefab, true, out var next)) continue;
            current = next;
            changed = true;
        }
        if (!changed) return;
        post.Set(StorageKey(
            post, source, tree), current.Serialize());
    }

    /// <summary>
    /// A chest counts as destroyed only when it isn't present and there is either a destroy
    /// notification or a dead-ZDO record. For example, present=false with a notification gives
    /// true; present=true gives false whatever the other two are.
    /// </summary>
    internal static bool ConfirmedDestroyed(bool present, bool nativeNotification, bool tombstone)
        => !present && (nativeNotification || tombstone);
    /// <summary>
    /// Harvest posts keep the spirit state in a byte array on the post; planting posts keep one
    /// state per tree or crop twin.
    /// </summary>
    private static bool ReadSpirit(ZDO post, bool tree, out FarmSpiritState spirit) {
        if (!WorkerContext.IsPlanting(post))
            return FarmSpiritState.TryRead(post.GetByteArray(SpiritStateKey), out spirit);
        spirit = PlantTwins.ReadState(post, tree);
        return spirit != null;
    }
    /// <summary>
    /// A null journal always blocks. Otherwise only a journal of the same farm, in its Depositing
    /// phase, targeting this chest blocks.
    /// </summary>
    internal static bool BlocksAutomaticUnlink(FarmHarvestState journal, string farm, Guid chest)
        => journal == null || journal.Farm.ToString("N") == farm
            && journal.Phase == FarmHarvestState.Step.Depositing
            && journal.Chest == chest;

    /// <summary>
    /// A worker is this post's spirit only if its token is non-empty and stored on the worker, its
    /// tree flag matches, its stored farm matches the post's farm identity, and its health is above
    /// zero (60 when unset).
    /// </summary>
    internal static bool WorkerIdentity(
            ZDO post, ZDO worker, Guid token, bool tree)
        => token != Guid.Empty && WorkerContext.Matches(post, worker)
            && PlantTwins.IsTree(worker) == tree
            && worker.GetString(SpiritTokenKey, "") == token.ToString("N")
            && FarmStorage.Identity(post, FarmIdentityKey, out var farm)
            && worker.GetString(SpiritFarmKey, "") == farm.ToString("N")
            && worker.GetFloat(ZDOVars.s_health, 60.0f) > 0.0f;

    internal static bool WorkerMatches(
            ZDO post, ZDO worker, Guid token, bool tree)
        => WorkerIdentity(post, worker, token, tree) && WorkerContext.Linked(post, worker);
    /// <summary>
    /// A planting post must match the requested tree flag. A removal that names no worker and no
    /// token (the post's own list edit) needs no worker; every other request needs a live, linked
    /// worker.
    /// </summary>
    private static bool SelectionValid(ZDO post, Message message) {
        if (WorkerContext.IsPlanting(post) && WorkerContext.IsTreePost(post) != message.Tree) return false;
        // Removals made from the post's list carry neither field, so this path lets them through
        // without a worker.
        if (message.Remove && message.Worker == ZDOID.None && message.WorkerToken == Guid.Empty) return true;
        return message.Worker != ZDOID.None &&
            WorkerMatches(post, ZDOMan.instance?.GetZDO(message.Worker), message.WorkerToken, message.Tree);
    }
    /// <summary>
    /// Link or unlink request made by the local player through a worker. It toggles: a chest
    /// already in the role's list is removed unless an order or replace is given.
    /// </summary>
    internal void Submit(
            FarmSpirit worker, Container chest, bool source = false,
            bool automatic = false, int order = -1, Guid replace = default) {
        Tick();
        var post = FarmStorage.PostFor(worker);
        if (!worker || !worker.View || !worker.View.IsValid() || !post
            || !FarmStorage.Identity(worker.View.GetZDO(), SpiritTokenKey, out var workerToken)) return;
        var tree = PlantTwins.IsTree(worker.View.GetZDO());
        if (!WorkerMatches(post.GetComponent<ZNetView>().GetZDO(), worker.View.GetZDO(), workerToken, tree)) return;
        // Source and tree roles exist only on planting posts.
        if (!network || !Player.m_localPlayer || !post ||
            ((source || tree) && !post.IsPlanting) || !FarmStorage.Eligible(chest)) return;
        if (waiting) { FarmCommandWand.Say("Still linking the last chest. Stay near it."); return; }
        var view = chest.GetComponent<ZNetView>();
        var farmZdo = post.GetComponent<ZNetView>().GetZDO();
        // Tree posts have a single role, so source is forced off. For automatic crop requests,
        // PlantStorage.SelectSource picks the role from both current lists and the chest's
        // identity.
        if (tree) source = false;
        else if (post.IsPlanting && automatic) {
            if (!PlantStorage.ReadRole(farmZdo, true, false, out var sourceRole)
                    || !PlantStorage.ReadRole(farmZdo, false, false, out var destinationRole)) return;
            FarmStorage.Identity(view.GetZDO(), StorageIdentityKey, out var requested);
            source = PlantStorage.SelectSource(sourceRole, destinationRole, requested);
        }
        if (!view.IsValid() || !FarmStorage.Identity(
                farmZdo, FarmIdentityKey, out var farm)
                || !ReadRoles(farmZdo, source, tree, out var current, out _)) {
            FarmCommandWand.Say("This shrine's chest list can't be read right now. Nothing was changed.");
            return;
        }
        // An identical repeat (same post, chest, farm, role, worker, token, order and replace)
        // keeps the previous Message and its request id, so a retry after a lost reply can be
        // recognised as already applied.
        if (local == null || local.Post != post.Id || local.Chest != view.GetZDO().m_uid || local.Farm != farm
                || local.Source != source || local.Tree != tree
                || local.Worker != worker.View.GetZDO().m_uid || local.WorkerToken != workerToken
                || local.Order != order || local.Replace != replace) {
            FarmStorage.Identity(view.GetZDO(), StorageIdentityKey, out var chestIdentity);
            // With no order or replace, a chest already in the list is unlinked; only removals
            // carry the identity, since a link learns it from the chest owner.
            var remove = replace == Guid.Empty && order < 0 && current.Get(chestIdentity) != null;
            local = new Message {
                Request = Guid.NewGuid(), Post = post.Id, Chest = view.GetZDO().m_uid, Farm = farm,
                Expected = current.Revision,
                Remove = remove,
                Source = source, Tree = tree,
                Identity = remove ? chestIdentity : Guid.Empty,
                Worker = worker.View.GetZDO().m_uid, WorkerToken = workerToken,
                Order = order, Replace = replace
            };
        }
        SendLocal();
    }
    /// <summary>
    /// Unlinks by identity from the post's own list, without a worker and without the chest being
    /// loaded; a repeat of the same removal reuses the pending request id.
    /// </summary>
    internal void Remove(FarmPost post, Guid identity, bool source = false, bool tree = false) {
        Tick();
        if (waiting || !network || !Player.m_localPlayer || !post ||
            ((source || tree) && !post.IsPlanting)
            || !FarmStorage.Identity(post.GetComponent<ZNetView>().GetZDO(), FarmIdentityKey, out var farm)
            || !ReadRoles(post.GetComponent<ZNetView>().GetZDO(), source, tree, out var current, out _)) return;
        if (local == null || local.Post != post.Id || !local.Remove || local.Identity != identity
                || local.Source != source || local.Tree != tree
                || local.Worker != ZDOID.None || local.WorkerToken != Guid.Empty
                || local.Order != -1 || local.Replace != Guid.Empty)
            local = new Message {
                Request = Guid.NewGuid(), Post = post.Id, Farm = farm,
                Expected = current.Revision, Remove = true, Source = source, Tree = tree, Identity = identity
            };
        SendLocal();
    }
    /// <summary>
    /// Reorders a harvest post's list by sending a removal with an order, which EditRoute turns
    /// into take-out-and-reinsert. Planting posts are refused, and each call gets a new request id.
    /// </summary>
    internal void Move(FarmPost post, Guid identity, int order) {
        Tick();
        if (waiting || !network || !Player.m_localPlayer || !post || post.IsPlanting
                || order is < 0 or > 2 || !FarmStorage.Identity(
                post.GetComponent<ZNetView>().GetZDO(), FarmIdentityKey, out var farm)
                || !FarmStorageState.TryRead(post.GetComponent<ZNetView>().GetZDO().GetByteArray(
                    StorageStateKey), out var current)) return;
        local = new Message {
            Request = Guid.NewGuid(), Post = post.Id, Farm = farm,
            Expected = current.Revision, Remove = true, Identity = identity, Order = order
        };
        SendLocal();
    }
    /// <summary>
    /// Marks the request as waiting with a 12-second client timeout, then either handles it
    /// directly on a hosting server or forwards it to the server peer.
    /// </summary>
    private void SendLocal() {
        local.Kind = Kind.Request;
        // Accept requires an empty identity on link requests, so a stale identity is cleared here.
        if (!local.Remove) local.Identity = Guid.Empty;
        waiting = true;
        localExpires = Time.unscaledTime + 12.0f;
        FarmCommandWand.Say(local.Remove ? "Unlinking the chest..." : "Linking the chest... Stay near it.");
        // The package round-trip gives the server a separate copy, so stamping and mutation during
        // handling never touch local, which ReplyLocal later matches against.
        Read(Package(local), out var message);
        // On the host the requester is passed as null, and Reply then routes the outcome to
        // ReplyLocal.
        if (network.IsServer()) { Accept(null, message); return; }
        var rpc = network.GetServerPeer()?.m_rpc;
        if (!Send(rpc, message)) {
            waiting = false;
            FarmCommandWand.Say("Can't reach the server. Click the same chest again to retry.");
        }
    }
    /// <summary>
    /// Servers accept only Request, Identified and Result packages; clients act only on packages
    /// from their server peer, executing Identify or Commit and answering, or finishing their own
    /// request on Result.
    /// </summary>
    private void Receive(ZRpc sender, ZPackage package) {
        if (!network || !connections.Contains(sender) || !Read(package, out var message)) return;
        if (network.IsServer()) {
            if (message.Kind == Kind.Request) Accept(sender, message);
            else if (message.Kind == Kind.Identified || message.Kind == Kind.Result)
                AcceptResult(sender, message);
            return;
        }
        if (network.GetServerPeer()?.m_rpc != sender) return;
        if (message.Kind == Kind.Identify || message.Kind == Kind.Commit)
            Send(sender, Execute(message));
        else if (message.Kind == Kind.Result) ReplyLocal(message);
    }
    /// <summary>
    /// Entry point on the server. It overwrites the peer, player and character fields with values
    /// from the connection (or the host's own player), validates, and queues at most one request
    /// per post.
    /// </summary>
    private void Accept(ZRpc sender, Message message) {
        if (sender != null) {
            var peer = network.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return;
            // Requests from the same connection within 0.5 seconds of the last one are dropped
            // without a reply.
            if (nextRequest.TryGetValue(sender, out var next) && Time.unscaledTime < next)
                return;
            nextRequest[sender] = Time.unscaledTime + 0.5f;
            message.Peer = peer.m_uid; message.Player = PeerIdentity.Player(peer);
            message.Character = peer.m_characterID;
        } else {
            var player = Player.m_localPlayer;
            if (!player) return;
            message.Peer = ZNet.GetUID(); message.Player = player.GetPlayerID();
            message.Character = player.GetZDOID();
        }
        // A removal must name the identity being removed; a link must leave it empty for the chest
        // owner to fill.
        if (message.Request == Guid.Empty || message.Farm == Guid.Empty
                || (message.Remove ? message.Identity == Guid.Empty : message.Identity != Guid.Empty)) return;
        var postZdo = ZDOMan.instance?.GetZDO(message.Post);
        var playerZdo = ZDOMan.instance?.GetZDO(message.Character);
        var chestZdo = ZDOMan.instance?.GetZDO(message.Chest);
        // Cheap checks against the server's copies of the ZDOs: the post really is a post of that
        // farm, the worker selection is valid, and the character ZDO is owned by the sending peer
        // and belongs to the stamped player.
        if (postZdo == null || (!message.Remove && chestZdo == null) || !WorkerContext.IsPost(postZdo)
                || ((message.Source || message.Tree) && !WorkerContext.IsPlanting(postZdo))
                || !FarmStorage.Identity(postZdo, FarmIdentityKey, out var actualFarm) || actualFarm != message.Farm
                || !SelectionValid(postZdo, message)
                || playerZdo == null || playerZdo.GetOwner() != message.Peer || message.Player == 0L
                || playerZdo.GetLong(ZDOVars.s_playerID, 0L) != message.Player) {
            Reply(sender, Finish(message, Outcome.Unavailable)); return;
        }
        // Harvest posts whose farm has a harvest transfer in progress cannot be edited now.
        if (!WorkerContext.IsPlanting(postZdo) && FarmHarvestNetwork.Instance
                && FarmHarvestNetwork.Instance.BusyAtFarm(postZdo.m_uid)) {
            Reply(sender, Finish(message, Outcome.TransferPending));
            return;
        }
        // A repeated request id already in flight is ignored; a different request for a post
        // already being edited is refused as Unavailable.
        if (pending.ContainsKey(message.Request)) return;
        foreach (var active in pending.Values)
            if (active.Command.Post == message.Post) {
                Reply(sender, Finish(message, Outcome.Unavailable)); return;
            }
        if (pending.Count >= 128) { Reply(sender, Finish(message, Outcome.Unavailable)); return; }
        var work = new Pending {
            Command = message, Requester = sender, Expires = Time.unscaledTime + 10.0f
        };
        pending.Add(message.Request, work);
        // Removals and moves go straight to the post owner for commit; links first go to the chest
        // owner, who assigns or reads the chest's identity.
        Dispatch(work, message.Remove ? Kind.Commit : Kind.Identify,
            message.Remove ? postZdo.GetOwner() : chestZdo.GetOwner());
    }
    /// <summary>
    /// Sends work to the peer owning the target ZDO, or executes it in place when the server owns
    /// it. An owner of 0 or one without a registered connection ends the request as Unavailable.
    /// </summary>
    private void Dispatch(Pending work, Kind kind, long owner) {
        ZRpc rpc = owner == ZNet.GetUID() ? null : network.GetPeer(owner)?.m_rpc;
        if (owner == 0L || owner != ZNet.GetUID() && (rpc == null || !connections.Contains(rpc))) {
            pending.Remove(work.Command.Request);
            Reply(work.Requester, Finish(work.Command, Outcome.Unavailable));
            return;
        }
        // The executor is recorded so AcceptResult accepts the answer only from that connection
        // (null for in-place execution).
        work.Executor = rpc;
        work.Command.Kind = kind;
        Read(Package(work.Command), out var dispatch);
        if (rpc == null) AcceptResult(null, Execute(dispatch));
        else Send(rpc, dispatch);
    }
    /// <summary>
    /// Runs on the owner of the post (Commit) or chest (Identify) against live scene objects. It
    /// returns the same message with Kind flipped to the reply kind and Outcome defaulting to
    /// Unavailable.
    /// </summary>
    private Message Execute(Message message) {
        bool identify = message.Kind == Kind.Identify;
        var postObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(message.Post) : null;
        var chestObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(message.Chest) : null;
        var playerObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(message.Character) : null;
        var post = postObject ? postObject.GetComponent<FarmPost>() : null;
        var chest = chestObject ? chestObject.GetComponent<Container>() : null;
        var player = playerObject ? playerObject.GetComponent<Player>() : null;
        message.Kind = identify ? Kind.Identified : Kind.Result;
        message.Outcome = Outcome.Unavailable;
        // The requesting player must be loaded here, alive, owned by the requesting peer and of
        // the same player id.
        if (!post || !player || player.IsDead() || player.GetOwner() != message.Peer
                || player.GetPlayerID() != message.Player) return message;
        var postView = post.GetComponent<ZNetView>();
        if (!postView || !postView.IsValid() || postView.m_ghost
                || !WorkerContext.IsPost(postView.GetZDO())
                || ((message.Source || message.Tree) && !post.IsPlanting)
                || !FarmStorage.Identity(
                    postView.GetZDO(), FarmIdentityKey, out var actualFarm) || actualFarm != message.Farm
                || !SelectionValid(postView.GetZDO(), message) || (!identify && !post.IsOwner)) return message;
        // Harvest posts refuse commits while a recovery journal of this farm is mid-transfer.
        if (!post.IsPlanting && !identify && !CanEditFarm(postView.GetZDO()))
            { message.Outcome = Outcome.TransferPending; return message; }
        if (message.Remove) {
            // 36 is 6 m squared. A removal is allowed near the post or near the loaded chest with
            // the removed identity.
            bool atPost = (player.transform.position - post.transform.position).sqrMagnitude <= 36.0f;
            bool atChest = chest && chest.GetComponent<ZNetView>() &&
                chest.GetComponent<ZNetView>().IsValid() &&
                FarmStorage.Identity(chest.GetComponent<ZNetView>().GetZDO(), StorageIdentityKey, out var selected) &&
                selected == message.Identity &&
                (player.transform.position - chest.transform.position).sqrMagnitude <= 36.0f;
            if (!atPost && !atChest) { message.Outcome = Outcome.TooFar; return message; }
            if (!FarmSettingsNetwork.HasAccess(post.transform.position, message.Player)) {
                message.Outcome = Outcome.Denied; return message;
            }
            if (!ReadRoles(postView.GetZDO(), message.Source, message.Tree, out var post0, out var otherRole))
                return message;
            // A planting removal may need PlantStorage.CanUnlink, unless the list's last request
            // is this one, in which case it is a retry of a removal already done.
            if (post.IsPlanting && post0.LastRequest != message.Request
                    && !PlantStorage.CanUnlink(postView.GetZDO(), message.Identity, message.Tree))
            { message.Outcome = Outcome.TransferPending; return message; }
            if (!ApplyRole(post, message, post0, otherRole,
                    ZDOID.None, Vector3.zero, 0, out var removed)) {
                message.Outcome = Outcome.Conflict; return message;
            }
            // State is written only when ApplyRole produced a new object; a recognised retry
            // returns the same instance and needs no write.
            if (!ReferenceEquals(post0, removed))
            postView.GetZDO().Set(StorageKey(
                postView.GetZDO(),
                message.Source, message.Tree), removed.Serialize());
            message.Revision = removed.Revision;
            message.Outcome = Outcome.Removed; return message;
        }
        if (!FarmStorage.Eligible(chest)) { message.Outcome = Outcome.InvalidChest; return message; }
        var view = chest.GetComponent<ZNetView>();
        // Identify needs the chest's owner, who alone can stamp a new storage identity on it.
        if (!view.IsValid() || view.m_ghost || (identify && !view.IsOwner())) return message;
        if ((player.transform.position - chest.transform.position).sqrMagnitude > 36.0f) {
            message.Outcome = Outcome.TooFar; return message;
        }
        var settings = post.ReadSettings();
        if (settings == null) return message;
        if (!FarmStorage.Inside(post.transform.position, chest.transform.position, settings.Radius))
            { message.Outcome = Outcome.OutsideRadius; return message; }
        if (!chest.CheckAccess(message.Player)
                || !FarmSettingsNetwork.HasAccess(post.transform.position, message.Player)
                || !FarmSettingsNetwork.HasAccess(chest.transform.position, message.Player))
            { message.Outcome = Outcome.Denied; return message; }
        var zdo = view.GetZDO();
        if (identify) {
            // A chest gets a fresh random identity the first time it is linked; later links reuse
            // it, so list entries survive the chest's ZDOID changing.
            if (zdo.GetString(StorageIdentityKey, null) == null) zdo.Set(StorageIdentityKey, Guid.NewGuid().ToString("N"));
            if (!FarmStorage.Identity(zdo, StorageIdentityKey, out message.Identity)) return message;
        } else {
            // At commit, the chest's stored identity must still match the one the chest owner
            // reported.
            if (!FarmStorage.Identity(zdo, StorageIdentityKey, out var identity)
                    || identity != message.Identity
                    || !ReadRoles(postView.GetZDO(), message.Source, message.Tree, out var old, out var other)) return message;
            // Replacing a planting chest needs CanUnlink for the replaced one, unless this request
            // already went through.
            if (post.IsPlanting && message.Replace != Guid.Empty
                    && old.LastRequest != message.Request
                    && !PlantStorage.CanUnlink(postView.GetZDO(), message.Replace, message.Tree))
                { message.Outcome = Outcome.TransferPending; return message; }
            if (!ApplyRole(post, message, old, other,
                    message.Chest, chest.transform.position, zdo.GetPrefab(), out var next)) {
                // Failure is explained from the states before the change: on a crop post a chest
                // in the other role gives RoleConflict. If the revision is current and the chest
                // isn't listed, a full list (1 source, 3 otherwise) gives Full. A crop destination
                // request with no order and an empty source list gives MissingSource. Anything
                // else is Conflict.
                bool pending = post.IsPlanting && !message.Tree;
                bool idempotent = old.Revision == message.Expected && old.Get(identity) == null;
                message.Outcome = pending
                    && other.Get(identity) != null ? Outcome.RoleConflict :
                    idempotent && old.Chests.Count >= RouteCapacity(message) ? Outcome.Full :
                    pending && idempotent && !message.Source && message.Order < 0
                    && other.Chests.Count == 0 ? Outcome.MissingSource : Outcome.Conflict;
                return message;
            }
            if (!post.IsOwner) return message;
            if (!ReferenceEquals(old, next)) postView.GetZDO().Set(StorageKey(
                postView.GetZDO(),
                message.Source, message.Tree), next.Serialize());
            message.Revision = next.Revision;
        }
        message.Outcome = Outcome.Saved; return message;
    }
    /// <summary>
    /// False while the area isn't fully loaded, while any recovery record with evidence can't be
    /// read, or while a journal of this farm is depositing, exchanging, rolling or captured.
    /// </summary>
    private static bool CanEditFarm(ZDO post) {
        if (FarmCensus.Collect(post.GetPosition(), 2.0f, out var records) != FarmCensus.State.Ready)
            return false;
        var farm = post.GetString(FarmIdentityKey, "");
        foreach (var record in records) {
            if (record == null || !record.IsValid() || record.GetPrefab() != RecoveryRecordPrefab.GetStableHashCode()
                || !PlantWorld.HasRecoveryEvidence(record)) continue;
            var journal = FarmRecoveryRecord.Read(record);
            if (journal == null) return false;
            if (journal.Farm.ToString("N") != farm) continue;
            if (journal.Phase == FarmHarvestState.Step.Depositing
                || journal.Phase == FarmHarvestState.Step.Exchanging
                || journal.Phase == FarmHarvestState.Step.Rolling
                || journal.Phase == FarmHarvestState.Step.Captured) return false;
        }
        return true;
    }

    /// <summary>
    /// Crop posts read both source and destination states and set other to the opposite one. The
    /// non-short-circuit &amp; ensures both reads always run and assign their outputs; other posts
    /// have a single state and an empty other.
    /// </summary>
    private static bool ReadRoles(
            ZDO post, bool source, bool tree, out FarmStorageState current,
            out FarmStorageState other) {
        other = new FarmStorageState();
        if (WorkerContext.IsCropPost(post))
            return PlantStorage.ReadRole(post, !source, false, out other)
                & PlantStorage.ReadRole(post, source, false, out current);
        if (!WorkerContext.IsPlanting(post))
            return FarmStorageState.TryRead(post.GetByteArray(StorageStateKey), out current);
        return PlantStorage.Read(post, tree, out current);
    }
    /// <summary>
    /// Harvest posts store one list; planting posts store one per tree or per crop role.
    /// </summary>
    private static string StorageKey(ZDO post, bool source, bool tree) {
        if (!WorkerContext.IsPlanting(post)) return StorageStateKey;
        return tree ? PlantStorage.Key(true)
            : PlantStorage.CropKey(source);
    }
    /// <summary>
    /// A source route holds one chest, any other route holds three, matching the 0 to 2 range of
    /// Order.
    /// </summary>
    private static int RouteCapacity(Message message)
        => message.Source ? 1 : 3;

    /// <summary>
    /// Ordered or replacing edits go to EditRoute; on crop posts such an edit is refused if adding
    /// a chest that already sits in the other role. Plain edits go to FarmStorageState.TryApply on
    /// non-crop posts, and to ApplyCropRole on crop posts.
    /// </summary>
    private static bool ApplyRole(FarmPost post, Message message, FarmStorageState current,
            FarmStorageState other, ZDOID hint, Vector3 position, int prefab,
            out FarmStorageState updated) {
        updated = current;
        bool pending = post.IsPlanting && !message.Tree;
        if (message.Order >= 0 || message.Replace != Guid.Empty)
            return (!pending || message.Remove || other.Get(message.Identity) == null)
                && EditRoute(current, message, hint, position, prefab, out updated);
        if (!pending)
            return FarmStorageState.TryApply(current, message.Expected, message.Request,
                message.Identity, hint, position, message.Player, prefab, message.Remove, out updated);
        return ApplyCropRole(current, other, message, hint, position, prefab, out updated);
    }
    /// <summary>
    /// Refuses the edit if the other role's last request is this one, if a chest to add is already
    /// in the other role, if a new source would exceed one chest (unless this request set the
    /// current list), or if a destination is added before any source exists.
    /// </summary>
    private static bool ApplyCropRole(FarmStorageState current, FarmStorageState other,
            Message message, ZDOID hint, Vector3 position, int prefab,
            out FarmStorageState updated) {
        updated = current;
        if (other.LastRequest == message.Request ||
            !message.Remove && other.Get(message.Identity) != null ||
            (!message.Remove && message.Source
                && current.Chests.Count >= 1
                && current.LastRequest != message.Request)
            || (!message.Remove && !message.Source
                && other.Chests.Count == 0)) return false;
        return FarmStorageState.TryApply(current, message.Expected, message.Request,
            message.Identity, hint, position, message.Player, prefab,
            message.Remove, out updated);
    }
    /// <summary>
    /// Inserts, replaces or moves a link at a given slot and returns a new state with revision +1.
    /// For example, [A,B,C] at revision 4 with Move B to order 0: B is taken out giving [A,C], then
    /// inserted at 0 giving [B,A,C] at revision 5.
    /// </summary>
    private static bool EditRoute(FarmStorageState current, Message m,
            ZDOID hint, Vector3 position, int prefab, out FarmStorageState updated) {
        updated = current;
        int capacity = RouteCapacity(m);
        // If the list's last request is this one, the edit already happened: it counts as success
        // only if the revision is exactly one past the expected one, the recorded chest, player
        // and remove flag match, the chest sits at the clamped slot and any replaced chest is
        // gone.
        if (current.LastRequest == m.Request)
            return current.Revision == m.Expected + 1L && current.LastChest == m.Identity &&
                current.LastPlayer == m.Player && current.LastRemove == m.Remove &&
                m.Order >= 0 &&
                current.Chests.Count > Math.Min(m.Order, current.Chests.Count - 1) &&
                current.Chests[Math.Min(m.Order, current.Chests.Count - 1)].Chest == m.Identity &&
                (m.Replace == Guid.Empty || current.Get(m.Replace) == null);
        // Otherwise the list must be exactly at the expected revision, below long.MaxValue so the
        // increment cannot overflow, and the slot must be within capacity.
        if (current.Revision != m.Expected || current.Revision == long.MaxValue ||
            m.Order < 0 || m.Order >= capacity) return false;
        // Working on a deserialized copy leaves current untouched, so a failed edit changes
        // nothing and callers can use ReferenceEquals to tell whether to write.
        if (!FarmStorageState.TryRead(current.Serialize(), out var next)) return false;
        FarmStorageState.Link link;
        if (m.Remove) {
            link = next.Get(m.Identity);
            // For a move, the slot must be an existing position; with 3 chests, orders 0 to 2 are
            // valid.
            if (link == null || m.Order >= next.Chests.Count) return false;
            next.Chests.Remove(link);
        } else {
            if (next.Get(m.Identity) != null) return false;
            if (m.Replace != Guid.Empty) {
                var replaced = next.Get(m.Replace);
                if (replaced == null) return false;
                next.Chests.Remove(replaced);
            }
            if (next.Chests.Count >= capacity) return false;
            link = new FarmStorageState.Link {
                Chest = m.Identity, Hint = hint, Position = position, Player = m.Player,
                Prefab = prefab
            };
        }
        // The slot is clamped to the list length, so order 2 in a one-chest list appends at index
        // 1.
        next.Chests.Insert(Math.Min(m.Order, next.Chests.Count), link);
        next.Revision++; next.LastRequest = m.Request; next.LastChest = m.Identity;
        next.LastPlayer = m.Player; next.LastRemove = m.Remove;
        updated = next;
        return true;
    }
    /// <summary>
    /// Server side. It accepts a reply only from the recorded executor and only if every echoed
    /// field still matches the stored command, so a changed or stray reply is ignored and the
    /// request simply expires.
    /// </summary>
    private void AcceptResult(ZRpc sender, Message result) {
        if (!pending.TryGetValue(result.Request, out var work) || work.Executor != sender ||
            result.Post != work.Command.Post || result.Chest != work.Command.Chest ||
            result.Farm != work.Command.Farm || result.Expected != work.Command.Expected ||
            result.Player != work.Command.Player ||
            result.Peer != work.Command.Peer || result.Character != work.Command.Character ||
            result.Remove != work.Command.Remove || result.Source != work.Command.Source
            || result.Tree != work.Command.Tree
            || result.Worker != work.Command.Worker
            || result.WorkerToken != work.Command.WorkerToken
            || result.Order != work.Command.Order
            || result.Replace != work.Command.Replace) return;
        // A Saved identification with an identity moves the request on to a Commit at the post's
        // owner, and any other Identified outcome is passed back as final. A Saved or Removed
        // commit must echo the identity and show a revision exactly one past the expected one.
        if (work.Command.Kind == Kind.Identify) {
            if (result.Kind != Kind.Identified) return;
            if (result.Outcome == Outcome.Saved) {
                if (result.Identity == Guid.Empty) return;
                work.Command.Identity = result.Identity;
                // An unknown post owner becomes 0, which Dispatch turns into Unavailable.
                Dispatch(work, Kind.Commit, ZDOMan.instance?.GetZDO(result.Post)?.GetOwner() ?? 0L);
                return;
            }
        } else if (work.Command.Kind != Kind.Commit || result.Kind != Kind.Result ||
                   ((result.Outcome == Outcome.Saved || result.Outcome == Outcome.Removed) &&
                    (result.Identity != work.Command.Identity ||
                     result.Expected == long.MaxValue || result.Revision != result.Expected + 1L)))
            return;
        pending.Remove(result.Request); result.Kind = Kind.Result; Reply(work.Requester, result);
    }
    /// <summary>
    /// Turns the message itself into the reply, keeping every field the requester matches on.
    /// </summary>
    private static Message Finish(Message m, Outcome outcome) {
        m.Kind = Kind.Result; m.Outcome = outcome; return m;
    }
    private void Reply(ZRpc rpc, Message message) {
        if (rpc == null) { ReplyLocal(message); return; }
        Send(rpc, message);
    }
    /// <summary>
    /// Ignores replies that don't match the current local request. An Unavailable outcome keeps
    /// local so a retry reuses the same request id; any other outcome ends it.
    /// </summary>
    private void ReplyLocal(Message message) {
        if (local == null || local.Request != message.Request || local.Post != message.Post ||
                local.Chest != message.Chest || local.Source != message.Source
                || local.Tree != message.Tree
                || local.Worker != message.Worker || local.WorkerToken != message.WorkerToken) return;
        waiting = false;
        if (message.Outcome != Outcome.Unavailable) local = null;
        FarmCommandWand.Assigned(
            message.Outcome, message.Source,
            message.Tree, message.Worker, message.WorkerToken);
    }
    /// <summary>
    /// False when there is no connection or it has dropped, which lets SendLocal tell the player
    /// the server is unreachable.
    /// </summary>
    private static bool Send(ZRpc rpc, Message message) {
        if (rpc == null || !rpc.IsConnected()) return false;
        rpc.Invoke(RpcName, Package(message)); return true;
    }
    /// <summary>
    /// The field order here must match Read exactly; each Guid goes out as a length-prefixed
    /// 16-byte array.
    /// </summary>
    private static ZPackage Package(Message m) {
        var package = new ZPackage();
        package.Write(Protocol); package.Write((int)m.Kind);
        package.Write(m.Request.ToByteArray()); package.Write(m.Farm.ToByteArray()); package.Write(m.Identity.ToByteArray());
        package.Write(m.Post); package.Write(m.Chest); package.Write(m.Character);
        package.Write(m.Peer); package.Write(m.Player);
        package.Write(m.Expected); package.Write(m.Revision); package.Write((int)m.Outcome); package.Write(m.Remove);
        package.Write(m.Source);
        package.Write(m.Tree);
        package.Write(m.Worker);
        package.Write(m.WorkerToken.ToByteArray());
        package.Write(m.Order);
        package.Write(m.Replace.ToByteArray());
        return package;
    }
    private static bool Read(ZPackage p, out Message message) {
        // Any package that isn't exactly Length bytes is refused before parsing.
        message = null; if (p == null || p.Size() != Length) return false;
        try {
            p.SetPos(0); if (p.ReadInt() != Protocol) return false;
            var item = new Message {
                Kind = (Kind)p.ReadInt()
            };
            var ids = new Guid[3];
            for (int i = 0; i < ids.Length; i++) {
                if (p.ReadInt() != 16) return false;
                ids[i] = new Guid(p.ReadByteArray(16));
            }
            item.Request = ids[0];
            item.Farm = ids[1];
            item.Identity = ids[2];
            item.Post = p.ReadZDOID(); item.Chest = p.ReadZDOID(); item.Character = p.ReadZDOID();
            item.Peer = p.ReadLong(); item.Player = p.ReadLong();
            item.Expected = p.ReadLong(); item.Revision = p.ReadLong();
            item.Outcome = (Outcome)p.ReadInt();
            // Bools must be exactly 0 or 1, and Order must be -1 to 2.
            var remove = p.ReadByte();
            if (remove > 1) return false;
            item.Remove = remove == 1;
            var source = p.ReadByte();
            if (source > 1) return false;
            item.Source = source == 1;
            var tree = p.ReadByte();
            if (tree > 1) return false;
            item.Tree = tree == 1;
            item.Worker = p.ReadZDOID();
            if (p.ReadInt() != 16) return false;
            item.WorkerToken = new Guid(p.ReadByteArray(16));
            item.Order = p.ReadInt();
            if (item.Order is < -1 or > 2) return false;
            if (p.ReadInt() != 16) return false;
            item.Replace = new Guid(p.ReadByteArray(16));
            // Enum values outside their declared ranges, negative revisions and trailing bytes all
            // reject the package.
            if ((int)item.Kind is < 0 or > (int)Kind.Result ||
                (int)item.Outcome is < 0 or > (int)Outcome.MissingSource ||
                item.Expected < 0 || item.Revision < 0 || p.GetPos() != p.Size()) return false;
            message = item; return true;
        } catch (Exception exception) when (exception is IOException || exception is ArgumentException) {
            return false;
        }
    }
    /// <summary>
    /// Drops all session state, including the local request and the wand's waiting state.
    /// </summary>
    private void Clear() {
        foreach (var rpc in connections) rpc.Unregister(RpcName);
        connections.Clear(); nextRequest.Clear(); pending.Clear();
        local = null; waiting = false; FarmCommandWand.Clear();
    }
    /// <summary>
    /// Stops Tick, detaches the destroyed-ZDO handler and clears Instance only if it still points
    /// here.
    /// </summary>
    private void OnDestroy() {
        CancelInvoke();
        Clear();
        if (world != null) world.m_onZDODestroyed -= ChestDestroyed;
        world = null; destroyedChests.Clear();
        if (Instance == this) Instance = null;
    }
}
