/*
 * Coordinates summoning farm worker spirits at a post between server and clients, using one
 * versioned RPC that carries a fixed-layout message. A summoning starts with Submit on the
 * requesting client and goes to Accept on the server. Next comes Handoff on whichever peer owns
 * the post ZDO, then AcceptResult and Reply on the server, and finally ReplyLocal and
 * CompleteLocal on the requester, which spawns the spirit and takes the offering. The post owner
 * reserves the slot and passes post ownership to the requester, so the requester can write the
 * final slot state. A half-second Tick keeps the RPC registered on ready peers and expires pending
 * handoffs and the local request; every two seconds it also cycles through a few posts for split
 * repair and a few owned spirits for keep-or-retire checks. The shared state is the server's
 * pending records and the single local request, and Clear drops both whenever the network instance
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming {
    // One tiny packet per request/handoff/reply. The server changes only the
    // exact slot tuple that was read, after verifying the live owner and saved
    // player, so a stale client proposal cannot replace another spirit's slot.
    internal sealed class FarmSpiritNetwork : MonoBehaviour {
        /// <summary>
        /// The version is part of the name, so every peer must register the same string; the
        /// payload also carries 3 as its first int.
        /// </summary>
        private const string RpcName = "Fenvelor.Spirit.v3";
        /// <summary>
        /// RPCs this instance has registered the handler on; Tick keeps this equal to the ready
        /// peers, so Receive can ignore senders that are not registered.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Server side: for each sender, the earliest unscaled time at which another request from
        /// it will be accepted.
        /// </summary>
        private readonly Dictionary<ZRpc, float> nextRequest = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Server-side handoffs awaiting a result, keyed by request GUID; each lives 10 s and
        /// Accept allows at most 128.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        private ZNet network;
        /// <summary>
        /// The single in-flight summoning on this client; granted becomes true once a Ready reply
        /// arrives, and localExpires ends the request 12 s after submission.
        /// </summary>
        private Message local;
        private bool granted;
        private float localExpires;
        /// <summary>
        /// Cursors persist between ticks so each pass resumes where the last one stopped.
        /// </summary>
        private int spiritCursor;
        private int postCursor;
        /// <summary>
        /// Check calls answered in the current tick; Tick resets it and Check stops answering past
        /// 32.
        /// </summary>
        private int checks;
        private float nextSpiritCheck;
        /// <summary>
        /// Words used in player messages; Submit resets the first two and takes the worker word
        /// from the post.
        /// </summary>
        private string itemWord = "summoning stone", postWord = "shrine", workerWord = "Herdwarden";

        internal static FarmSpiritNetwork Instance { get; private set; }

        /// <summary>
        /// Publishes the singleton and starts Tick at once, then repeats it every 0.5 s.
        /// </summary>
        private void Awake() {
            Instance = this;
            InvokeRepeating(nameof(Tick), 0f, 0.5f);
        }

        private void Tick() {
            FarmAttachment.ObserveWorld();
            // A new or vanished ZNet means the old RPC objects and requests belong to a finished
            // session, so everything is cleared first.
            if (network != ZNet.instance) {
                Clear();
                network = ZNet.instance;
            }
            if (!network) return;
            checks = 0;
            var ready = new HashSet<ZRpc>();
            // The handler is registered once per RPC, on the first tick its peer reports ready.
            foreach (ZNetPeer peer in network.GetPeers()) {
                if (!peer.IsReady()) continue;
                ready.Add(peer.m_rpc);
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // Iterates over a copy because entries are removed; peers that dropped or are no
            // longer ready lose the handler and their rate limit.
            foreach (ZRpc rpc in new List<ZRpc>(connections)) {
                if (ready.Contains(rpc)) continue;
                rpc.Unregister(RpcName);
                connections.Remove(rpc);
                nextRequest.Remove(rpc);
            }
            // Once a pending record expires, AcceptResult ignores any late HandoffResult for it.
            foreach (KeyValuePair<Guid, Pending> item in new List<KeyValuePair<Guid, Pending>>(pending)) {
                if (Time.unscaledTime >= item.Value.Expires) pending.Remove(item.Key);
            }
            // A granted request is retried here each tick, because CompleteLocal returns early
            // without clearing it until post ownership and the reserved slot have reached this
            // client.
            if (local != null) {
                if (Time.unscaledTime >= localExpires) {
                    local = null;
                    Say("The summoning didn't finish. Your " + itemWord + " was not used. Stand near the " + postWord + " and try again.");
                } else if (granted) CompleteLocal();
            }
            // Everything below runs at most once every 2 s.
            if (Time.unscaledTime < nextSpiritCheck) return;
            nextSpiritCheck = Time.unscaledTime + 2f;
            if (network.IsServer()) {
                // Server only: visits up to four loaded posts per pass and wraps the cursor, so
                // with 6 posts one pass covers 0 to 3 and the next covers 4, 5, 0, 1.
                for (int count = 0; count < Mathf.Min(4, FarmPost.Loaded.Count); count++) {
                    postCursor %= FarmPost.Loaded.Count;
                    FarmPost farmPost = FarmPost.Loaded[postCursor++];
                    ZNetView postView = farmPost ? farmPost.GetComponent<ZNetView>() : null;
                    if (postView && postView.IsValid() && !postView.m_ghost) {
                        global::Fenvelor.Planting.PlantPostSplit.Ensure(postView.GetZDO());
                    }
                }
            }
            // Each owned spirit asks the server whether it should stay; a host answers directly,
            // and a client sends the question and gets a CheckResult back.
            int checksThisTick = Mathf.Min(4, FarmSpirit.Loaded.Count);
            for (int count = 0; count < checksThisTick && FarmSpirit.Loaded.Count > 0; count++) {
                spiritCursor %= FarmSpirit.Loaded.Count;
                FarmSpirit spirit = FarmSpirit.Loaded[spiritCursor++];
                if (!spirit || !spirit.View || !spirit.View.IsValid() || !spirit.View.IsOwner()) continue;
                var check = new Message { Kind = Kind.Check, Target = spirit.View.GetZDO().m_uid };
                if (network.IsServer()) Check(null, check);
                else Send(network.GetServerPeer()?.m_rpc, check);
            }
        }

        /// <summary>
        /// Entry point for the local player. Returns false only when the caller is not the local
        /// player or an argument is missing, and true whenever a message was shown, refusals
        /// included.
        /// </summary>
        internal bool Submit(FarmPost post, Player player, ItemDrop.ItemData offering) {
            if (player != Player.m_localPlayer || !player || !post) return false;
            if (local != null) {
                Say("Already summoning. Keep the " + itemWord + " and stay near the " + postWord + ".");
                return true;
            }
            itemWord = "summoning stone";
            postWord = "shrine";
            workerWord = post.WorkerName;
            // Refreshes connections so the server peer's RPC is registered before anything is
            // sent.
            Tick();
            if (!network || !WorkerContext.Ready(post) || !player.GetInventory().ContainsItem(offering)) {
                Say("Can't summon right now. Your " + itemWord + " was not used. Try again in a moment.");
                return true;
            }
            // A fresh GUID identifies this attempt from start to finish; the server fills in the
            // identity fields and the slot.
            var request = new Message {
                Kind = Kind.Request,
                Request = Guid.NewGuid(),
                Target = post.Id,
            };
            local = request;
            granted = false;
            localExpires = Time.unscaledTime + 12f;
            Say("Summoning... Stay within 6 m of the " + postWord + " and keep the " + itemWord + " in your inventory.");
            // A host accepts its own request directly; a failed send drops the local request at
            // once instead of waiting out the 12 s.
            if (network.IsServer()) Accept(null, request);
            else if (!Send(network.GetServerPeer()?.m_rpc, request)) {
                local = null;
                Say("Can't reach the server. Your " + itemWord + " was not used.");
            }
            return true;
        }

        /// <summary>
        /// Drops packets from unregistered RPCs or with a bad layout. The server handles requests,
        /// handoff results and checks, while a client acts only on packets from the server peer's
        /// RPC.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage package) {
            if (!network || !connections.Contains(sender) || !TryRead(package, out Message message)) return;
            if (network.IsServer()) {
                if (message.Kind == Kind.Request) Accept(sender, message);
                else if (message.Kind == Kind.HandoffResult) AcceptResult(sender, message);
                else if (message.Kind == Kind.Check) Check(sender, message);
            } else if (network.GetServerPeer()?.m_rpc == sender) {
                // A client that owns the post runs the handoff and returns the result to the
                // server.
                if (message.Kind == Kind.Handoff) Send(sender, Handoff(message));
                else if (message.Kind == Kind.Reply) ReplyLocal(message);
                else if (message.Kind == Kind.CheckResult) CheckLocal(message);
                else if (message.Kind == Kind.RepairPlantSplitOwner) RepairPlantSplitOwner(message);
            }
        }

        /// <summary>
        /// Server side. Peer, player and character are taken from the connection, or from the
        /// host's own player, and overwrite the packet's values, so a requester can only ask on its
        /// own behalf.
        /// </summary>
        private void Accept(ZRpc sender, Message request) {
            if (sender != null) {
                ZNetPeer peer = network.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return;
                // A second request within 0.5 s of the last accepted one is dropped without a
                // reply.
                if (nextRequest.TryGetValue(sender, out float earliest) && Time.unscaledTime < earliest) return;
                nextRequest[sender] = Time.unscaledTime + 0.5f;
                request.Peer = peer.m_uid;
                request.Player = PeerIdentity.Player(peer);
                request.Character = peer.m_characterID;
            } else {
                Player localPlayer = Player.m_localPlayer;
                if (!localPlayer) return;
                request.Peer = ZNet.GetUID();
                request.Player = localPlayer.GetPlayerID();
                request.Character = localPlayer.GetZDOID();
            }

            ZDO postZdo = ZDOMan.instance?.GetZDO(request.Target);
            ZDO characterZdo = ZDOMan.instance?.GetZDO(request.Character);
            // Checks on server data: a request GUID, a post ZDO, a character owned by the
            // requesting peer whose saved player id matches, that character within 8 m (64 is the
            // squared distance), a slot from FarmRoster.Available and a readable slot state. Slot
            // is assigned inside this condition.
            if (request.Request == Guid.Empty || postZdo == null || !WorkerContext.IsPost(postZdo)
                || characterZdo == null || characterZdo.GetOwner() != request.Peer
                || request.Player == 0L || characterZdo.GetLong(ZDOVars.s_playerID, 0L) != request.Player
                || (characterZdo.GetPosition() - postZdo.GetPosition()).sqrMagnitude > 64f
                || (request.Slot = FarmRoster.Available(postZdo, request.Request, Now())) < 0
                || !ReadSlot(postZdo, out FarmSpiritState state, request.Slot)) {
                Reply(sender, request, Outcome.Unavailable);
                return;
            }
            // A retry of a request that already summoned answers Already, so it cannot summon
            // twice.
            if (state.Status == FarmSpiritState.Stage.Summoned && state.Request == request.Request) {
                Reply(sender, request, Outcome.Already);
                return;
            }
            if (Planting.PlantPostSplit.Pending(postZdo) || !state.CanReserve(request.Request, request.Player, Now())) {
                Reply(sender, request, Outcome.Busy);
                return;
            }
            // A duplicate of an in-flight request gets no reply; the first copy will be answered.
            if (pending.ContainsKey(request.Request)) return;
            // Only one handoff per post can be pending at a time.
            foreach (Pending other in pending.Values) {
                if (other.Command.Target == request.Target) {
                    Reply(sender, request, Outcome.Busy);
                    return;
                }
            }
            if (pending.Count >= 128) {
                Reply(sender, request, Outcome.Unavailable);
                return;
            }
            // The owner of the post ZDO runs the handoff. A null executor means this server owns
            // the post; otherwise the owner must be a registered connection.
            long owner = postZdo.GetOwner();
            ZRpc executor = owner == ZNet.GetUID() ? null : network.GetPeer(owner)?.m_rpc;
            if (owner == 0L || (owner != ZNet.GetUID() && (executor == null || !connections.Contains(executor)))) {
                Reply(sender, request, Outcome.Unavailable);
                return;
            }

            // Records the slot's current request and stage, so the executor writes only if the
            // slot is unchanged, plus a reservation deadline 15 s ahead in network time.
            request.Expected = state.Request;
            request.ExpectedStage = state.Status;
            request.Until = Now() + TimeSpan.FromSeconds(15).Ticks;
            request.Kind = Kind.Handoff;
            pending.Add(request.Request, new Pending {
                Command = request,
                Requester = sender,
                Executor = executor,
                Expires = Time.unscaledTime + 10f,
            });
            // On the host the handoff runs locally and its result is fed back with a null sender,
            // matching the null Executor stored in pending.
            if (executor == null) AcceptResult(null, Handoff(request));
            else Send(executor, request);
        }

        /// <summary>
        /// Runs on the post owner. The result starts as Unavailable, any failed check returns
        /// early, and it becomes Ready only after the reservation is written.
        /// </summary>
        private Message Handoff(Message command) {
            command.Kind = Kind.HandoffResult;
            command.Outcome = Outcome.Unavailable;
            GameObject targetObject = ZNetScene.instance?.FindInstance(command.Target);
            FarmPost post = targetObject ? targetObject.GetComponent<FarmPost>() : null;
            GameObject characterObject = ZNetScene.instance?.FindInstance(command.Character);
            Player player = characterObject ? characterObject.GetComponent<Player>() : null;
            // Both the post and the player must be live instances here; the player must be alive
            // and owned by the requesting peer.
            if (!post || !post.IsOwner || !player || player.IsDead() || player.GetOwner() != command.Peer
                || player.GetPlayerID() != command.Player || !WorkerContext.Ready(post)) return command;
            // The stricter 6 m limit (36 squared) and the ward access check answer Denied rather
            // than Unavailable.
            if ((post.transform.position - player.transform.position).sqrMagnitude > 36f
                || !FarmSettingsNetwork.HasAccess(post.transform.position, command.Player)) {
                command.Outcome = Outcome.Denied;
                return command;
            }
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // Compare-and-set guard: the slot must still hold exactly the expected request and
            // stage and be reservable, the deadline must be in the future but no more than 20 s
            // ahead, and the roster must still choose the same slot.
            if (post.ReadSettings() == null || Planting.PlantPostSplit.Pending(zdo)
                || !Guid.TryParseExact(zdo.GetString("fenvelor.identity.v1", ""), "N", out Guid identity)
                || identity == Guid.Empty || !ReadSlot(zdo, out FarmSpiritState current, command.Slot)
                || current.Request != command.Expected || current.Status != command.ExpectedStage
                || !current.CanReserve(command.Request, command.Player, Now()) || command.Until <= Now()
                || command.Until > Now() + TimeSpan.FromSeconds(20).Ticks || FarmRoster.Available(zdo, command.Request, Now()) != command.Slot) {
                return command;
            }
            // When no slot is occupied, WorkerAssignmentReset.Clear must succeed before reserving;
            // otherwise the answer is Busy.
            if (!FarmRoster.AnyOccupied(zdo) && !WorkerAssignmentReset.Clear(zdo)) {
                command.Outcome = Outcome.Busy;
                return command;
            }
            // Reserves the slot for this request and player without linking a worker yet.
            WriteSlot(zdo, command.Slot, new FarmSpiritState {
                Status = FarmSpiritState.Stage.Reserved,
                Request = command.Request,
                Player = command.Player,
                Until = command.Until,
            }, ZDOID.None);
            // Sends the post ZDO to the requester and makes it the owner, so the requester's
            // CompleteLocal passes its IsOwner check and can write the final state.
            if (command.Peer != ZNet.GetUID()) {
                ZDOMan.instance.ForceSendZDO(command.Peer, zdo.m_uid);
                zdo.SetOwner(command.Peer);
            }
            command.Outcome = Outcome.Ready;
            return command;
        }

        /// <summary>
        /// Accepts a result only from the executor recorded for this request and only for the same
        /// post, then forwards the outcome to the original requester.
        /// </summary>
        private void AcceptResult(ZRpc sender, Message message) {
            if (!pending.TryGetValue(message.Request, out Pending record) || record.Executor != sender || record.Command.Target != message.Target) return;
            pending.Remove(message.Request);
            Reply(record.Requester, record.Command, message.Outcome);
        }

        /// <summary>
        /// A null target means the requester is this host.
        /// </summary>
        private void Reply(ZRpc target, Message command, Outcome outcome) {
            command.Kind = Kind.Reply;
            command.Outcome = outcome;
            if (target == null) {
                ReplyLocal(command);
                return;
            }
            Send(target, command);
        }

        /// <summary>
        /// Replies for any request other than the current one are ignored, such as replies arriving
        /// after the request expired.
        /// </summary>
        private void ReplyLocal(Message reply) {
            if (local == null || reply.Request != local.Request || reply.Target != local.Target) return;
            if (reply.Outcome == Outcome.Ready) {
                local.Slot = reply.Slot;
                granted = true;
                CompleteLocal();
            } else {
                local = null;
                Say(reply.Outcome == Outcome.Busy
                    ? "This " + postWord + " can't take another " + workerWord + " yet. Your " + itemWord + " was not used."
                    : reply.Outcome == Outcome.Already
                        ? "That summoning already finished. No extra " + itemWord + " was used."
                        : reply.Outcome == Outcome.Denied
                            ? "Can't summon: stand within 6 m of the " + postWord + ", outside any ward that blocks you. Your " + itemWord + " was not used."
                            : "The " + postWord + " isn't ready yet. Your " + itemWord + " was not used. Try again in a moment.");
            }
        }

        /// <summary>
        /// Runs on the requester after Ready. Early returns that leave local set are retried by
        /// Tick until the 12 s expiry; failures that should not be retried clear local and tell the
        /// player why.
        /// </summary>
        private void CompleteLocal() {
            Player player = Player.m_localPlayer;
            GameObject targetObject = ZNetScene.instance?.FindInstance(local.Target);
            FarmPost post = targetObject ? targetObject.GetComponent<FarmPost>() : null;
            if (!player || !post || !post.IsOwner) return;
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // The reservation must still be completable by this player and this request.
            if (!ReadSlot(zdo, out FarmSpiritState state, local.Slot)
                || !state.CanComplete(local.Request, player.GetPlayerID(), Now())) return;
            if (player.IsDead() || player.GetOwner() != ZNet.GetUID() || post.ReadSettings() == null
                || (player.transform.position - post.transform.position).sqrMagnitude > 36f
                || !FarmSettingsNetwork.HasAccess(post.transform.position, player.GetPlayerID())) {
                local = null;
                Say("Summoning stopped: you moved more than 6 m away or lost access. Your " + itemWord + " was not used.");
                return;
            }

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData offering = null;
            // Uses the first non-empty stack whose drop prefab name matches the post's offering
            // prefab.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                if (item.m_stack > 0 && item.m_dropPrefab
                    && item.m_dropPrefab.name == WorkerContext.OfferingPrefab(post)) {
                    offering = item;
                    break;
                }
            }
            if (offering == null) {
                local = null;
                Say(post.IsPlanting
                    ? "You need a " + post.WorkerName + " summoning stone in your inventory. No " + post.WorkerName + " summoned."
                    : "You need a Herdwarden summoning stone in your inventory. No Herdwarden summoned.");
                return;
            }
            if (!FarmRoster.CapacityAllows(zdo, local.Slot)) {
                local = null;
                Say("This " + postWord + " has no room for another " + workerWord + ". Your " + itemWord + " was not used.");
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(WorkerContext.SpiritPrefab(post));
            string identity = zdo.GetString("fenvelor.identity.v1", "");
            // A missing prefab or post identity returns without clearing local, so Tick retries.
            if (!prefab || !Guid.TryParseExact(identity, "N", out Guid postGuid) || postGuid == Guid.Empty) return;
            // Copies the request and slot, then clears local before spawning, so a later failure
            // is not retried by Tick.
            Guid operation = local.Request;
            int slot = local.Slot;
            local = null;

            GameObject instance = null;
            bool spiritExists = false, paid = false;
            try {
                instance = UnityEngine.Object.Instantiate(prefab,
                    post.transform.position + post.transform.right * (slot == 0 ? 1.1f : -1.1f) + Vector3.up * 1.2f,
                    post.transform.rotation);
                var view = instance.GetComponent<ZNetView>();
                var spirit = instance.GetComponent<Character>();
                if (!view || !view.IsValid() || !view.IsOwner() || !spirit || !post.IsOwner) {
                    throw new InvalidOperationException("Spawn did not acquire a valid owned character and post.");
                }
                ZDO spiritZdo = view.GetZDO();
                // Check later reads the farm identity, the request GUID stored as a token and the
                // anchor position to find this spirit's post.
                spiritZdo.Set("fenvelor.spirit.farm", identity);
                spiritZdo.Set("fenvelor.spirit.token", operation.ToString("N"));
                spiritZdo.Set("fenvelor.spirit.anchor", post.transform.position);
                spirit.SetTamed(true);
                spirit.SetMaxHealth(60f);
                spirit.SetHealth(60f);
                // Writes Summoned with the spirit's link before the offering is removed.
                WriteSlot(zdo, slot, new FarmSpiritState {
                    Status = FarmSpiritState.Stage.Summoned,
                    Request = operation,
                    Player = player.GetPlayerID(),
                }, spiritZdo.m_uid);
                // Persist the final worker before consuming the offering.
                spiritExists = true;
                // paid is set before RemoveItem, so the catch treats an exception thrown during
                // removal as paid; a false return resets it and leads to rollback.
                paid = true;
                if (!inventory.RemoveItem(offering, 1)) {
                    paid = false;
                    throw new InvalidOperationException("Offering was unavailable at payment.");
                }
                Say(post.IsPlanting
                    ? (post.GetComponent<Planting.PlantingPost>().IsTree ? "Grovetender summoned."
                    : !zdo.GetBool("fenvelor.crop.companion.granted.v1", false) ? "Seedsower summoned; its companion is joining."
                    : "Seedsower summoned.") + " One summoning stone used. Next, click the " + post.WorkerName + " with the command wand to link its chests."
                    : "Herdwarden summoned" + (FarmCompanions.Joining(zdo) ? "; its companion is joining" : "") + ". One summoning stone used. Next, click the Herdwarden with the command wand to link its chests.");
                Jotunn.Logger.LogInfo("Fenvelor spirit summoned for " + identity + "; operation=" + operation);
            } catch (Exception error) {
                // Before payment, the slot is restored to the reserved state read earlier (only if
                // it was already overwritten) and the spawned object is destroyed, through
                // ZNetScene when this client owns its view.
                if (!paid) {
                    if (post && post.IsOwner && spiritExists) WriteSlot(zdo, slot, state, ZDOID.None);
                    if (instance) {
                        ZNetView view = instance.GetComponent<ZNetView>();
                        if (view && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(instance);
                        else UnityEngine.Object.Destroy(instance);
                    }
                    Say("Summoning failed. Your " + itemWord + " was not used. Try again; if it keeps failing, check the game log.");
                } else {
                    // After payment nothing is rolled back; the player is only told to check.
                    Say("The " + workerWord + " was summoned, but taking the " + itemWord + " went wrong. Check your inventory and the " + postWord + " before summoning again.");
                }
                Jotunn.Logger.LogError("Fenvelor summon error: " + error);
            }
        }

        /// <summary>
        /// Server side: a spirit's owner asks whether the spirit may stay. Only the peer owning the
        /// spirit ZDO may ask, and at most 32 checks are answered per tick across all senders.
        /// </summary>
        private void Check(ZRpc sender, Message message) {
            if (++checks > 32) return;
            long senderId = 0L;
            if (sender != null) {
                ZNetPeer peer = network.GetPeer(sender);
                senderId = peer == null ? 0L : peer.m_uid;
            } else senderId = ZNet.GetUID();
            ZDO spiritZdo = ZDOMan.instance?.GetZDO(message.Target);
            if (senderId == 0L || spiritZdo == null || spiritZdo.GetOwner() != senderId || !WorkerContext.IsSpirit(spiritZdo)) return;
            string farmId = spiritZdo.GetString("fenvelor.spirit.farm", "");
            if (!Guid.TryParseExact(farmId, "N", out Guid farmGuid) || farmGuid == Guid.Empty
                || !Guid.TryParseExact(spiritZdo.GetString("fenvelor.spirit.token", ""), "N", out message.Request)) return;
            // Looks for a post with the same identity within 2 m of the stored anchor; a missing
            // anchor defaults to NaN. Unless the census reports Ready, no answer is sent and the
            // spirit is checked again on a later pass.
            if (FarmCensus.Collect(spiritZdo.GetVec3("fenvelor.spirit.anchor", new Vector3(float.NaN, 0f, 0f)),
                    2f, out List<ZDO> collected) != FarmCensus.State.Ready) {
                return;
            }
            bool found = false;
            ZDO post = null;
            foreach (ZDO candidate in collected) {
                if (candidate == null || !candidate.IsValid() || !WorkerContext.IsPost(candidate)
                    || candidate.GetString("fenvelor.identity.v1", "") != farmId) continue;
                found = true;
                post = candidate;
                break;
            }
            // A post with a pending split is repaired first, and tree spirits get no answer until
            // it settles.
            if (found && Planting.PlantPostSplit.Pending(post)) {
                Planting.PlantPostSplit.Ensure(post);
                if (Planting.PlantTwins.IsTree(spiritZdo)) return;
            }
            if (found && WorkerContext.IsPlanting(spiritZdo)) found = WorkerContext.Linked(post, spiritZdo);
            message.Kind = Kind.CheckResult;
            // Keep only when a matching post was found, the spirit is linked to it and RetireExtra
            // returns false; every other case is Retire.
            message.Outcome = found && WorkerContext.Linked(post, spiritZdo)
                && !FarmRoster.RetireExtra(post, spiritZdo) ? Outcome.Keep : Outcome.Retire;
            if (sender == null) CheckLocal(message);
            else Send(sender, message);
        }

        /// <summary>
        /// Keep needs no action; Retire is applied to the local instance, passing the token.
        /// </summary>
        private void CheckLocal(Message message) {
            if (message.Outcome != Outcome.Retire) return;
            GameObject obj = ZNetScene.instance?.FindInstance(message.Target);
            FarmSpirit spirit = obj ? obj.GetComponent<FarmSpirit>() : null;
            if (spirit) spirit.Retire(message.Request.ToString("N"));
        }

        /// <summary>
        /// The default slot 0 is what RepairPlantSplit reads.
        /// </summary>
        internal static bool ReadSlot(ZDO post, out FarmSpiritState state, int slot = 0) {
            return FarmRoster.ReadSlot(post, slot, out state);
        }

        private static void WriteSlot(ZDO post, int slot, FarmSpiritState state, ZDOID worker) {
            FarmRoster.Write(post, slot, state, worker);
        }

        /// <summary>
        /// Server side: if MayHandoff allows it for slot 0's request, asks the owner of target to
        /// give target's ZDO to the server. Character carries the post id here, and the request
        /// expires in 5 s.
        /// </summary>
        internal void RepairPlantSplit(ZDO post, ZDO target) {
            if (!network || !network.IsServer() || post == null || target == null
                || !ReadSlot(post, out FarmSpiritState state) || !Planting.PlantPostSplit.MayHandoff(post, target, state.Request)) return;
            var message = new Message {
                Kind = Kind.RepairPlantSplitOwner,
                Target = target.m_uid,
                Character = post.m_uid,
                Expected = state.Request,
                Peer = ZNet.GetUID(),
                Until = Now() + TimeSpan.FromSeconds(5).Ticks,
            };
            if (target.GetOwner() == ZNet.GetUID()) RepairPlantSplitOwner(message);
            else Send(network.GetPeer(target.GetOwner())?.m_rpc, message);
        }

        /// <summary>
        /// Accepted only when Peer is the server's uid and the deadline is in the future but at
        /// most 6 s ahead. It is acted on only by target's current owner, which rechecks MayHandoff
        /// before transferring.
        /// </summary>
        private void RepairPlantSplitOwner(Message message) {
            if (!network || message.Peer == 0L || message.Until <= Now()
                || message.Until > Now() + TimeSpan.FromSeconds(6).Ticks
                || (network.IsServer() ? ZNet.GetUID() : network.GetServerPeer()?.m_uid) != message.Peer) return;
            ZDO post = ZDOMan.instance.GetZDO(message.Character);
            ZDO target = ZDOMan.instance.GetZDO(message.Target);
            if (target == null || target.GetOwner() != ZNet.GetUID()
                || !Planting.PlantPostSplit.MayHandoff(post, target, message.Expected)) return;
            ZDOMan.instance.ForceSendZDO(message.Peer, target.m_uid);
            target.SetOwner(message.Peer);
        }

        /// <summary>
        /// A link is vacant when it is None, or when its ZDO is absent locally and recorded as
        /// dead.
        /// </summary>
        private static bool LinkVacant(ZDOID link) {
            return link == ZDOID.None || ZDOMan.instance.GetZDO(link) == null
                && ZDOMan.instance.m_deadZDOs.ContainsKey(link);
        }

        /// <summary>
        /// Network game time in ticks, the clock used by deadlines inside messages; local expiries
        /// use Unity's unscaled time instead.
        /// </summary>
        private static long Now() {
            return ZNet.instance.GetTime().Ticks;
        }

        private static void Say(string text) {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Returns false when there is no connected RPC, which Submit treats as unreachable.
        /// </summary>
        private static bool Send(ZRpc rpc, Message message) {
            if (rpc == null || !rpc.IsConnected()) return false;
            rpc.Invoke(RpcName, CreatePackage(message));
            return true;
        }

        /// <summary>
        /// Field order must match TryRead exactly.
        /// </summary>
        private static ZPackage CreatePackage(Message message) {
            var package = new ZPackage();
            package.Write(3);
            package.Write((int)message.Kind);
            package.Write(message.Request.ToByteArray());
            package.Write(message.Target);
            package.Write(message.Peer);
            package.Write(message.Player);
            package.Write(message.Character);
            package.Write(message.Expected.ToByteArray());
            package.Write((int)message.ExpectedStage);
            package.Write(message.Until);
            package.Write((int)message.Outcome);
            package.Write(message.Slot);
            return package;
        }

        private static bool TryRead(ZPackage package, out Message message) {
            message = null;
            // Fixed size: the fields add up to 108 bytes with 4-byte ints, 8-byte longs, GUIDs
            // written as a 4-byte length plus 16 bytes, and 12-byte ZDOIDs.
            if (package == null || package.Size() != 108) return false;
            try {
                package.SetPos(0);
                if (package.ReadInt() != 3) return false;
                var parsed = new Message { Kind = (Kind)package.ReadInt() };
                // Kind must be one of the seven values. The array length is peeked as 16 and
                // rewound so ReadByteArray reads it itself.
                if ((int)parsed.Kind < 0 || (int)parsed.Kind > 6 || package.ReadInt() != 16) return false;
                package.SetPos(package.GetPos() - 4);
                parsed.Request = new Guid(package.ReadByteArray());
                parsed.Target = package.ReadZDOID();
                parsed.Peer = package.ReadLong();
                parsed.Player = package.ReadLong();
                parsed.Character = package.ReadZDOID();
                if (package.ReadInt() != 16) return false;
                package.SetPos(package.GetPos() - 4);
                parsed.Expected = new Guid(package.ReadByteArray());
                parsed.ExpectedStage = (FarmSpiritState.Stage)package.ReadInt();
                parsed.Until = package.ReadLong();
                parsed.Outcome = (Outcome)package.ReadInt();
                parsed.Slot = package.ReadInt();
                // Slot is limited to 0 to 3, stage to 0 to 2, outcome to the seven Outcome values
                // and the deadline to a valid DateTime tick, and the whole buffer must be
                // consumed.
                if (parsed.Slot is < 0 or > 3) return false;
                if ((int)parsed.ExpectedStage < 0 || (int)parsed.ExpectedStage > 2
                    || (int)parsed.Outcome < (int)Outcome.Ready || (int)parsed.Outcome > (int)Outcome.Retire
                    || parsed.Until < 0L || parsed.Until > DateTime.MaxValue.Ticks
                    || package.GetPos() != package.Size()) return false;
                message = parsed;
                return true;
            } catch (Exception error) when (error is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException) { return false; }
        }

        /// <summary>
        /// Unregisters every handler and drops all server and local request state.
        /// </summary>
        private void Clear() {
            foreach (ZRpc rpc in connections) rpc.Unregister(RpcName);
            connections.Clear();
            nextRequest.Clear();
            pending.Clear();
            local = null;
        }

        /// <summary>
        /// Stops Tick and clears the singleton only if it still points to this instance.
        /// </summary>
        private void OnDestroy() {
            CancelInvoke();
            Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// One shape serves every kind, and fields a kind does not use travel as defaults. In
        /// repair messages Character holds the post id.
        /// </summary>
        private sealed class Message {
            internal Kind Kind;
            internal Guid Request, Expected;
            internal ZDOID Target, Character;
            internal long Peer, Player, Until;
            internal FarmSpiritState.Stage ExpectedStage;
            internal Outcome Outcome;
            internal int Slot;
        }

        /// <summary>
        /// Server bookkeeping for one handoff: where to send the reply, which peer must answer, and
        /// when to give up.
        /// </summary>
        private sealed class Pending {
            internal Message Command;
            internal ZRpc Requester, Executor;
            internal float Expires;
        }

        /// <summary>
        /// Enum order is part of the wire format, checked by range in TryRead.
        /// </summary>
        private enum Kind { Request, Handoff, HandoffResult, Reply, Check, CheckResult, RepairPlantSplitOwner }
        private enum Outcome { Ready, Already, Busy, Unavailable, Denied, Keep, Retire }
    }
}
