/*
 * Carries farm-post settings changes over one named RPC in three steps. A client's Request goes to
 * the server, which checks the sender and the post's ZDO and forwards an Execute to the peer that
 * owns that ZDO. That owner applies the change and returns a Result through the server to the
 * requester. The server tracks each in-flight command by request Guid, and only the executor it
 * chose can complete it. A half-second timer keeps handler registrations in step with the ready
 * peers. Completed reports results locally, whether the server handled its own request or a client
 * got its reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class FarmSettingsNetwork : MonoBehaviour
    {
        private const string RpcName = "Fenvelor.Settings.v2";

        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Earliest unscaled time at which each connection's next request is processed; the entry
        /// is dropped when the connection leaves.
        /// </summary>
        private readonly Dictionary<ZRpc, float> nextRequest = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Commands forwarded by the server and awaiting a Result, keyed by request Guid: at most
        /// 128, one per post, each expiring ten seconds after it was added.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// When ZNet.instance changes, every registration and table is cleared before the new
        /// instance is tracked.
        /// </summary>
        private ZNet network;

        internal static FarmSettingsNetwork Instance { get; private set; }

        internal event Action<Guid, ZDOID, Outcome, FarmSettings> Completed;

        private enum Kind { Request, Execute, Result }
        internal enum Outcome { Saved, Conflict, Unavailable, Denied, Overlap }

        private sealed class Message
        {
            internal Kind Kind;
            internal Guid Request;
            internal ZDOID Post;
            /// <summary>
            /// AcceptRequest overwrites Peer, Player and Character from the sending connection or
            /// the local player, so the values a client writes here never reach the checks.
            /// </summary>
            internal long Peer;
            internal long Player;
            internal ZDOID Character;
            internal Outcome Outcome;
            internal FarmSettings Settings;
        }

        /// <summary>
        /// A null Requester marks the server's own request, and a null Executor means the server
        /// itself owns the post.
        /// </summary>
        private sealed class Pending
        {
            internal Message Command;
            internal ZRpc Requester;
            internal ZRpc Executor;
            internal float Expires;
        }

        private void Awake()
        {
            Instance = this;
            // Runs at once and then every half second, which also drives pending expiry.
            InvokeRepeating(nameof(RefreshConnections), 0f, 0.5f);
        }

        private void RefreshConnections()
        {
            if (network != ZNet.instance)
            {
                ClearConnections();
                network = ZNet.instance;
            }
            if (!network) return;
            HashSet<ZRpc> current = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (!peer.IsReady()) continue;
                current.Add(peer.m_rpc);
                // HashSet.Add is true only for a newly seen connection, so each one registers the
                // handler once.
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach (ZRpc rpc in new List<ZRpc>(connections))
            {
                if (current.Contains(rpc)) continue;
                rpc.Unregister(RpcName);
                connections.Remove(rpc);
                nextRequest.Remove(rpc);
            }
            foreach (KeyValuePair<Guid, Pending> item in new List<KeyValuePair<Guid, Pending>>(pending))
            {
                // Expired commands are dropped without sending any Result to their requester.
                if (Time.unscaledTime >= item.Value.Expires) pending.Remove(item.Key);
            }
        }

        internal bool Submit(ZDOID post, Guid request, FarmSettings settings)
        {
            // Refreshing first lets a peer that has only just become ready count as connected.
            RefreshConnections();
            if (!network || !Player.m_localPlayer) return false;
            Message message = new Message { Kind = Kind.Request, Request = request, Post = post, Settings = settings };
            if (network.IsServer())
            {
                AcceptRequest(null, message);
                return true;
            }
            ZNetPeer server = network.GetServerPeer();
            // A true result means the request was handed off, not that it was saved.
            if (server == null || !connections.Contains(server.m_rpc)) return false;
            Send(server.m_rpc, message);
            return true;
        }

        private void Receive(ZRpc sender, ZPackage package)
        {
            // Drops packages from unregistered connections and any that fail to parse.
            if (!network || !connections.Contains(sender) || !TryRead(package, out Message message)) return;
            if (network.IsServer())
            {
                if (message.Kind == Kind.Request) AcceptRequest(sender, message);
                else if (message.Kind == Kind.Result) AcceptResult(sender, message);
                return;
            }
            // Clients act only on packages that come from the server connection.
            if (network.GetServerPeer()?.m_rpc != sender) return;
            // The executor's outcome goes back to the server, which validates it in AcceptResult.
            if (message.Kind == Kind.Execute) Send(sender, Execute(message));
            else if (message.Kind == Kind.Result) Completed?.Invoke(message.Request, message.Post, message.Outcome, message.Settings);
        }

        private void AcceptRequest(ZRpc sender, Message message)
        {
            if (sender != null)
            {
                // Rate-limit server work per authenticated connection before ZDO,
                // proximity and access checks.
                ZNetPeer peer = network.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return;
                // Requests from one connection are spaced at least 0.25 s apart: a second request
                // 0.1 s after the first is dropped with no reply.
                if (nextRequest.TryGetValue(sender, out float next) && Time.unscaledTime < next) return;
                nextRequest[sender] = Time.unscaledTime + 0.25f;
                message.Peer = peer.m_uid;
                message.Player = PeerIdentity.Player(peer);
                message.Character = peer.m_characterID;
            }
            else
            {
                Player localPlayer = Player.m_localPlayer;
                if (!localPlayer) return;
                message.Peer = ZNet.GetUID();
                message.Player = localPlayer.GetPlayerID();
                message.Character = localPlayer.GetZDOID();
            }
            // Needs a request id and settings not yet stamped with a LastRequest, because TryApply
            // does that stamping on the executor.
            if (message.Request == Guid.Empty || message.Settings.LastRequest != Guid.Empty) return;
            ZDO post = ZDOMan.instance?.GetZDO(message.Post);
            ZDO character = ZDOMan.instance?.GetZDO(message.Character);
            // The post must be a farm post, the character's ZDO must be owned by the requesting
            // peer, and its stored player id must match.
            if (post == null || post.GetPrefab() != "Fenvelor_FarmPost".GetStableHashCode() ||
                character == null || character.GetOwner() != message.Peer || message.Player == 0L ||
                character.GetLong(ZDOVars.s_playerID, 0L) != message.Player)
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            if (PostSpacing.Blocked(post, message.Settings.Radius))
            {
                Reply(sender, Result(message, Outcome.Overlap, message.Settings));
                return;
            }
            // A repeated request id is ignored without a reply, so the first submission's result
            // is not duplicated.
            if (pending.ContainsKey(message.Request)) return;
            // Only one command may be in flight per post at a time.
            foreach (Pending existing in pending.Values)
            {
                if (existing.Command.Post != message.Post) continue;
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            if (pending.Count >= 128)
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            long owner = post.GetOwner();
            // Executor stays null when the server owns the post, and the command then runs
            // locally.
            ZRpc executor = owner == ZNet.GetUID() ? null : network.GetPeer(owner)?.m_rpc;
            // An owner of 0 or an owner without a registered connection cannot execute.
            if (owner == 0L || (owner != ZNet.GetUID() && (executor == null || !connections.Contains(executor))))
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            // The same message object becomes the stored command, and its Kind now tells the
            // executor to run it.
            message.Kind = Kind.Execute;
            pending.Add(message.Request, new Pending { Command = message, Requester = sender, Executor = executor, Expires = Time.unscaledTime + 10f });
            if (executor == null) AcceptResult(null, Execute(message));
            else Send(executor, message);
        }

        private Message Execute(Message command)
        {
            // Runs on the post's owner, so both objects must be instantiated in the local scene.
            GameObject postObject = ZNetScene.instance?.FindInstance(command.Post);
            GameObject characterObject = ZNetScene.instance?.FindInstance(command.Character);
            FarmPost post = postObject ? postObject.GetComponent<FarmPost>() : null;
            Player player = characterObject ? characterObject.GetComponent<Player>() : null;
            if (!post || !post.IsOwner || !player || player.IsDead() || player.GetOwner() != command.Peer ||
                player.GetPlayerID() != command.Player)
                return Result(command, Outcome.Unavailable, command.Settings);
            // 36 is the squared distance, so the player must be within 6 units of the post.
            if ((player.transform.position - post.transform.position).sqrMagnitude > 36f ||
                !HasAccess(post.transform.position, command.Player))
                return Result(command, Outcome.Denied, command.Settings);

            FarmSettings current = post.ReadSettings();
            if (current == null) return Result(command, Outcome.Unavailable, command.Settings);
            // A Conflict carries the stored settings back so that the requester sees the current
            // state.
            if (!FarmSettings.TryApply(current, command.Settings, command.Request, out FarmSettings saved))
                return Result(command, Outcome.Conflict, current);
            if (!post.TryWriteSettings(saved)) return Result(command, Outcome.Unavailable, current);
            return Result(command, Outcome.Saved, saved);
        }

        /// <summary>
        /// Grants access if the position lies inside no enabled area, or if the player created or
        /// is permitted in any enclosing area. For example, a player permitted in one of two
        /// overlapping areas gets true.
        /// </summary>
        internal static bool HasAccess(Vector3 position, long player)
        {
            bool enclosed = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (!area || !area.IsEnabled() || !area.IsInside(position, 0f)) continue;
                enclosed = true;
                if (area.m_piece.GetCreator() == player || area.IsPermitted(player)) return true;
            }
            return !enclosed;
        }

        private void AcceptResult(ZRpc sender, Message message)
        {
            // Only the recorded executor may complete a command; a null sender matches the
            // server's own execution.
            if (!pending.TryGetValue(message.Request, out Pending item) || item.Executor != sender || item.Command.Post != message.Post) return;
            // A Saved result must advance the revision by exactly one (5 becomes 6), carry this
            // request id and keep the requested values. Otherwise it is ignored and the command
            // waits until it expires.
            if (message.Outcome == Outcome.Saved && (item.Command.Settings.Revision == long.MaxValue ||
                message.Settings.Revision != item.Command.Settings.Revision + 1L ||
                message.Settings.LastRequest != message.Request ||
                !message.Settings.SameValues(item.Command.Settings))) return;
            // Removing the entry first frees the post for new commands before the reply goes out.
            pending.Remove(message.Request);
            Reply(item.Requester, message);
        }

        private void Reply(ZRpc target, Message result)
        {
            // A null target is the server's own request, so the result is raised locally.
            if (target == null) Completed?.Invoke(result.Request, result.Post, result.Outcome, result.Settings);
            else if (connections.Contains(target)) Send(target, result);
        }

        private static Message Result(Message request, Outcome outcome, FarmSettings settings)
        {
            // Peer, Player and Character are left at their defaults in results.
            return new Message { Kind = Kind.Result, Request = request.Request, Post = request.Post, Outcome = outcome, Settings = settings };
        }

        private static void Send(ZRpc target, Message message)
        {
            // Invoking on a closed connection is skipped.
            if (!target.IsConnected()) return;
            target.Invoke(RpcName, (object)CreatePackage(message));
        }

        private static ZPackage CreatePackage(Message message)
        {
            // A version 1 marker comes first, and the fields follow in the exact order TryRead
            // expects.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write((int)message.Kind);
            package.Write(message.Request.ToByteArray());
            package.Write(message.Post);
            package.Write(message.Peer);
            package.Write(message.Player);
            package.Write(message.Character);
            package.Write((int)message.Outcome);
            package.Write(message.Settings.Serialize());
            return package;
        }

        private static bool TryRead(ZPackage package, out Message message)
        {
            message = null;
            // Packages over 256 bytes are rejected before any parsing.
            if (package == null || package.Size() > 256) return false;
            try
            {
                package.SetPos(0);
                if (package.ReadInt() != 1) return false;
                int kind = package.ReadInt();
                // The length prefix before the Guid bytes must be exactly 16.
                if (kind < 0 || kind > (int)Kind.Result || package.ReadInt() != 16) return false;
                Message parsed = new Message { Kind = (Kind)kind, Request = new Guid(package.ReadByteArray(16)),
                    Post = package.ReadZDOID(), Peer = package.ReadLong(), Player = package.ReadLong(), Character = package.ReadZDOID() };
                int outcome = package.ReadInt();
                // The settings payload must be exactly 68 bytes long.
                if (outcome < 0 || outcome > (int)Outcome.Overlap || package.ReadInt() != 68) return false;
                parsed.Outcome = (Outcome)outcome;
                // Any trailing bytes after the settings make the package invalid.
                if (!FarmSettings.Read(package.ReadByteArray(68), out parsed.Settings, requireValid: false) || package.GetPos() != package.Size()) return false;
                message = parsed;
                return true;
            }
            catch (EndOfStreamException) { return false; } catch (ArgumentException) { return false; }
        }

        private void ClearConnections()
        {
            // Unregistering the handler from each tracked connection keeps later packages from
            // reaching a stale handler.
            foreach (ZRpc connection in connections) connection.Unregister(RpcName);
            connections.Clear();
            nextRequest.Clear();
            pending.Clear();
        }

        private void OnDestroy()
        {
            // Stops the refresh timer so that it cannot re-register connections after teardown.
            CancelInvoke();
            ClearConnections();
            if (Instance == this) Instance = null;
        }
    }
}
