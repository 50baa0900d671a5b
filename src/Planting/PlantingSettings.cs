/*
 * Holds the radius and crop-ratio settings of a planting shrine as a value with readonly fields
 * and a fixed binary form, and relays edits to those settings across the network. PlantingSettings
 * checks ranges and serializes to a 68-byte version 3 payload; 36-byte version 1 and 2 payloads
 * still load. Its TryApply makes a revision-checked update that also recognizes a repeated
 * request. PlantingSettingsNetwork routes every edit through the server. The server checks the
 * sender and the post, then has the peer owning the post apply and write the settings, or does
 * this itself when it owns the post. The Result goes back through the server to the requester's
 * Completed event. PlantingVisual recolors spirit and shrine models green.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal sealed class PlantingSettings
    {
        internal const string Key = "fenvelor.planting.settings.v1";
        /// <summary>
        /// Size of a version 3 payload: 4 version + 8 revision + 4 radius + 4 inner radius + 16
        /// request id = 36 bytes, plus 4 families × 2 ints × 4 bytes = 32, giving 68.
        /// </summary>
        internal const int PayloadLength = 68;
        /// <summary>
        /// Index order for FoodParts and SeedParts; both arrays must have exactly one entry per
        /// name here to pass IsValid.
        /// </summary>
        internal static readonly string[] RatioFamilies = { "Carrot", "Turnip", "Onion", "Kale" };
        /// <summary>
        /// Grows by one on each accepted edit; TryApply compares it with a draft's revision to
        /// detect a concurrent edit.
        /// </summary>
        internal readonly long Revision;
        internal readonly float Radius;
        /// <summary>
        /// Between 0 and Radius. Per TreeStatus, a value equal to Radius means trees are off and 0
        /// means crops are off.
        /// </summary>
        internal readonly float InnerRadius;
        /// <summary>
        /// Id of the edit that produced this value. A draft sent for saving must leave it empty;
        /// TryApply stamps it so a repeat of the same id can be recognized.
        /// </summary>
        internal readonly Guid LastRequest;
        /// <summary>
        /// Per-family weights from 0 to 100, with food plus seed above zero for each family. The
        /// constructor copies the arrays, so a caller's array is not shared with the instance.
        /// </summary>
        internal readonly int[] FoodParts;
        internal readonly int[] SeedParts;

        /// <summary>
        /// This short form gives each family default parts of 2 food to 1 seed.
        /// </summary>
        internal PlantingSettings(long revision, float radius, float innerRadius, Guid lastRequest = default)
            : this(revision, radius, innerRadius, new[] { 2, 2, 2, 2 }, new[] { 1, 1, 1, 1 }, lastRequest)
        {
        }

        internal PlantingSettings(long revision, float radius, float innerRadius,
            int[] foodParts, int[] seedParts, Guid lastRequest)
        {
            Revision = revision;
            Radius = radius;
            InnerRadius = innerRadius;
            LastRequest = lastRequest;
            FoodParts = foodParts == null ? null : System.Linq.Enumerable.ToArray(foodParts);
            SeedParts = seedParts == null ? null : System.Linq.Enumerable.ToArray(seedParts);
        }

        /// <summary>
        /// Revision 0, 20 m outer radius, crops inside 8 m, no request id.
        /// </summary>
        internal static PlantingSettings Defaults() => new(0, 20f, 8f, default);

        /// <summary>
        /// Copy for one role. Tree sets InnerRadius to 0, leaving no crop ring; crop sets it to
        /// Radius, so the whole area is crops. Revision, parts and request id carry over.
        /// </summary>
        internal PlantingSettings ForRole(bool tree)
            => new(Revision, Radius, tree ? 0f : Radius, FoodParts, SeedParts, LastRequest);

        /// <summary>
        /// Example: radius 20 and inner 8 give "Crops inside 8 m; trees out to 20 m". Inner 0
        /// reports crops disabled, and inner equal to radius reports trees disabled.
        /// </summary>
        internal string TreeStatus
        {
            get
            {
                if (InnerRadius != Radius)
                {
                    return InnerRadius != 0f
                        ? "Crops inside " + InnerRadius.ToString("0.##", CultureInfo.InvariantCulture) +
                          " m; trees out to " + Radius.ToString("0.##", CultureInfo.InvariantCulture) + " m"
                        : "Crops disabled - increase Inner crop radius in Configure";
                }
                return "Trees disabled - reduce Inner crop radius in Configure";
            }
        }

        internal bool IsValid()
        {
            // Radius must be finite and within 5..40, and inner radius finite and within
            // 0..Radius. A null or wrongly sized part array fails through the null-conditional
            // Length comparison before the per-family check runs. Each family needs both parts
            // within 0..100, not both zero.
            return Revision >= 0 && !float.IsNaN(Radius) && !float.IsInfinity(Radius)
                && !float.IsNaN(InnerRadius) && !float.IsInfinity(InnerRadius)
                && Radius >= 5f && Radius <= 40f && InnerRadius >= 0f && InnerRadius <= Radius
                && FoodParts?.Length == RatioFamilies.Length && SeedParts?.Length == RatioFamilies.Length
                && System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, RatioFamilies.Length),
                    i => FoodParts[i] >= 0 && FoodParts[i] <= 100 && SeedParts[i] >= 0 && SeedParts[i] <= 100 &&
                        (FoodParts[i] + SeedParts[i]) > 0);
        }

        internal bool SameValues(PlantingSettings other)
        {
            // Compares only the editable values and ignores revision and request id. This is how a
            // saved result is matched against the draft it came from.
            return other != null && Radius == other.Radius && InnerRadius == other.InnerRadius
                && System.Linq.Enumerable.SequenceEqual(FoodParts, other.FoodParts)
                && System.Linq.Enumerable.SequenceEqual(SeedParts, other.SeedParts);
        }

        internal byte[] Serialize()
        {
            // Refuses to write invalid settings, so each payload produced here passes the checks
            // in TryDeserialize.
            if (!IsValid())
            {
                throw new InvalidOperationException("Invalid planting settings");
            }
            using MemoryStream raw = new();
            using BinaryWriter writer = new(raw);
            // Layout, little-endian through BinaryWriter: int version 3, long revision, two
            // floats, 16 guid bytes, then food and seed interleaved per family.
            writer.Write(3);
            writer.Write(Revision);
            writer.Write(Radius);
            writer.Write(InnerRadius);
            writer.Write(LastRequest.ToByteArray());
            for (int i = 0; i < RatioFamilies.Length; ++i)
            {
                writer.Write(FoodParts[i]);
                writer.Write(SeedParts[i]);
            }
            return raw.ToArray();
        }

        internal static bool TryDeserialize(byte[] bytes, out PlantingSettings settings)
        {
            settings = null;
            // Only the two known lengths are accepted before any read: 36 bytes for versions 1 and
            // 2, 68 for version 3.
            if (bytes == null || bytes.Length is not (36 or PayloadLength))
            {
                return false;
            }
            using MemoryStream raw = new(bytes, false);
            using BinaryReader reader = new(raw);
            int version = reader.ReadInt32();
            // The version must also agree with the length. A 36-byte buffer claiming version 3 is
            // rejected, and so is a 68-byte one claiming version 1 or 2.
            if (version is < 1 or > 3 || bytes.Length != (version == 3 ? PayloadLength : 36))
            {
                return false;
            }
            long revision = reader.ReadInt64();
            float radius = reader.ReadSingle();
            float innerRadius = reader.ReadSingle();
            Guid request = new(reader.ReadBytes(16));
            // Built with default parts. Versions 1 and 2 keep them; version 3 overwrites them from
            // the stream in the interleaved order Serialize uses.
            PlantingSettings value = new(revision, radius, innerRadius, request);
            if (version == 3)
            {
                for (int i = 0; i < RatioFamilies.Length; ++i)
                {
                    value.FoodParts[i] = reader.ReadInt32();
                    value.SeedParts[i] = reader.ReadInt32();
                }
            }
            // Range checks run after decoding, so a well-formed but out-of-range payload still
            // yields false and a null result.
            if (!value.IsValid())
            {
                return false;
            }
            settings = value;
            return true;
        }

        internal static bool TryParse(long revision, string radius, string innerRadius, out PlantingSettings settings)
        {
            settings = null;
            // AllowDecimalPoint alone rejects signs, exponents, group separators and surrounding
            // whitespace. "12.5" parses, but "-3" or " 12" fails.
            if (!float.TryParse(radius, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float value) ||
                !float.TryParse(innerRadius, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float inner))
            {
                return false;
            }
            // Parsed text gets default parts and no request id, so the result can be used directly
            // as a draft.
            PlantingSettings candidate = new(revision, value, inner);
            if (!candidate.IsValid())
            {
                return false;
            }
            settings = candidate;
            return true;
        }

        /// <summary>
        /// The draft carries the revision it was edited from. Example: current revision 4 and draft
        /// revision 4 with request R give updated revision 5 stamped R, and true. If R arrives
        /// again, current now has LastRequest R and revision 5 = 4 + 1 with the same values, so the
        /// call returns true with updated left as current. A draft of revision 3 against current 4
        /// returns false.
        /// </summary>
        internal static bool TryApply(PlantingSettings current, PlantingSettings draft, Guid request,
            out PlantingSettings updated)
        {
            updated = current;
            // The draft must not carry a request id of its own; only this method stamps one. On
            // any false return, updated stays equal to current.
            if (current == null || draft == null || !current.IsValid() || !draft.IsValid() ||
                request == Guid.Empty || draft.LastRequest != Guid.Empty)
            {
                return false;
            }
            if (current.LastRequest == request)
            {
                // Same request already applied: success only if current is exactly what that draft
                // produced, so a retried message reports Saved without a second increment.
                return draft.Revision != long.MaxValue && current.Revision == draft.Revision + 1 && current.SameValues(draft);
            }
            // Revisions must match exactly. Refusing long.MaxValue keeps the increment below from
            // overflowing.
            if (current.Revision == long.MaxValue || current.Revision != draft.Revision)
            {
                return false;
            }
            updated = new PlantingSettings(current.Revision + 1, draft.Radius, draft.InnerRadius,
                draft.FoodParts, draft.SeedParts, request);
            return true;
        }
    }

    /// <summary>
    /// Awake publishes the instance as Instance, and OnDestroy clears it only if it still points to
    /// this object.
    /// </summary>
    internal sealed class PlantingSettingsNetwork : MonoBehaviour
    {
        /// <summary>
        /// Saved means written. Conflict means the revision check failed and carries the post's
        /// current settings. Unavailable covers failed post, player, owner, capacity or write
        /// checks. Denied means too far away or no access. Overlap means PostSpacing rejected the
        /// radius.
        /// </summary>
        internal enum Outcome { Saved, Conflict, Unavailable, Denied, Overlap }
        /// <summary>
        /// Request goes from requester to server, Execute from server to post owner, and Result
        /// back along the same path. TryRead accepts only the int values 0..2.
        /// </summary>
        private enum Kind { Request, Execute, Result }
        /// <summary>
        /// Server-side record of a forwarded command. Requester or Executor is null when that side
        /// is the server itself, and Expires is an unscaled time 10 s after forwarding.
        /// </summary>
        private sealed class Pending
        {
            internal Message Command;
            internal ZRpc Requester;
            internal ZRpc Executor;
            internal float Expires;
        }
        /// <summary>
        /// AcceptRequest fills Peer, Player and Character on the server from the requesting
        /// connection, overwriting whatever the client sent.
        /// </summary>
        private sealed class Message
        {
            internal Kind Kind;
            internal Guid Request;
            internal ZDOID Post;
            internal long Peer;
            internal long Player;
            internal ZDOID Character;
            internal Outcome Outcome;
            internal PlantingSettings Settings;
        }
        /// <summary>
        /// Registered on each ready peer's ZRpc; every package also begins with the int 3.
        /// </summary>
        private const string RpcName = "Fenvelor.PlantingSettings.v3";
        private ZNet network;
        private readonly HashSet<ZRpc> connections = new();
        /// <summary>
        /// Earliest unscaled time each connection may send another request. An earlier request is
        /// dropped without a reply.
        /// </summary>
        private readonly Dictionary<ZRpc, float> nextRequest = new();
        /// <summary>
        /// Commands in flight keyed by request id, at most 128.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new();
        internal static PlantingSettingsNetwork Instance { get; private set; }
        /// <summary>
        /// Raised on the requesting machine with the request id, the post, the outcome and the
        /// settings that outcome refers to.
        /// </summary>
        internal event Action<Guid, ZDOID, Outcome, PlantingSettings> Completed;

        private void Awake()
        {
            Instance = this;
            // Polls every 0.5 s to follow peers joining and leaving and to expire pending
            // commands.
            InvokeRepeating(nameof(RefreshConnections), 0f, 0.5f);
        }

        private void RefreshConnections()
        {
            // A different ZNet instance means a new session, so handlers and state from the old
            // one are dropped first.
            if (network != ZNet.instance)
            {
                ClearConnections();
                network = ZNet.instance;
            }
            if (!network)
            {
                return;
            }
            HashSet<ZRpc> ready = new();
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (!peer.IsReady())
                {
                    continue;
                }
                _ = ready.Add(peer.m_rpc);
                // Registers only on first sight, so each connection holds a single handler.
                if (connections.Add(peer.m_rpc))
                {
                    peer.m_rpc.Register<ZPackage>(RpcName, Receive);
                }
            }
            // Iterates a copy because entries are removed from connections inside the loop.
            foreach (ZRpc connection in new List<ZRpc>(connections))
            {
                if (ready.Contains(connection))
                {
                    continue;
                }
                connection.Unregister(RpcName);
                _ = connections.Remove(connection);
                _ = nextRequest.Remove(connection);
            }
            foreach (KeyValuePair<Guid, Pending> entry in new List<KeyValuePair<Guid, Pending>>(pending))
            {
                // An expired command is removed without a reply; its requester never receives a
                // result for it.
                if (Time.unscaledTime >= entry.Value.Expires)
                {
                    _ = pending.Remove(entry.Key);
                }
            }
        }

        /// <summary>
        /// True only means the request reached the server or was processed on this host; the
        /// outcome arrives through Completed. The settings are the draft: LastRequest empty,
        /// revision equal to the one being edited.
        /// </summary>
        internal bool Submit(ZDOID post, Guid request, PlantingSettings settings)
        {
            // Refreshing first lets a server peer that has just become ready be used at once.
            RefreshConnections();
            if (!network || !Player.m_localPlayer)
            {
                return false;
            }
            Message message = new()
            {
                Kind = Kind.Request,
                Request = request,
                Post = post,
                Settings = settings
            };
            if (network.IsServer())
            {
                // On a host the server path runs in process with a null sender, which turns the
                // reply into a local Completed call.
                AcceptRequest(null, message);
                return true;
            }
            ZNetPeer server = network.GetServerPeer();
            // Fails when there is no server peer or its connection has not yet been registered for
            // this RPC.
            if (server == null || !connections.Contains(server.m_rpc))
            {
                return false;
            }
            Send(server.m_rpc, message);
            return true;
        }

        private void Receive(ZRpc sender, ZPackage package)
        {
            // Packages from unregistered connections, or that fail TryRead, are ignored. The
            // server handles only Request and Result; a client handles only Execute and Result,
            // and only from its server peer.
            if (!network || !connections.Contains(sender) || !TryRead(package, out Message message))
            {
                return;
            }
            if (network.IsServer())
            {
                if (message.Kind == Kind.Request)
                {
                    AcceptRequest(sender, message);
                }
                else if (message.Kind == Kind.Result)
                {
                    AcceptResult(sender, message);
                }
            }
            else if (network.GetServerPeer()?.m_rpc == sender)
            {
                if (message.Kind == Kind.Execute)
                {
                    // Execute always produces a Result, failures included, so the server can
                    // settle the pending entry.
                    Send(sender, Execute(message));
                }
                else if (message.Kind == Kind.Result)
                {
                    Completed?.Invoke(message.Request, message.Post, message.Outcome, message.Settings);
                }
            }
        }

        /// <summary>
        /// The rate limit, peer identity and draft checks drop a request silently, and so does an
        /// id that is already pending. Later checks answer with Unavailable or Overlap.
        /// </summary>
        private void AcceptRequest(ZRpc sender, Message message)
        {
            if (sender != null)
            {
                ZNetPeer peer = network.GetPeer(sender);
                if (peer == null || !peer.IsReady())
                {
                    return;
                }
                if (nextRequest.TryGetValue(sender, out float allowed) && Time.unscaledTime < allowed)
                {
                    return;
                }
                // The window is set before the remaining checks, so a request rejected later still
                // counts against the 0.25 s limit.
                nextRequest[sender] = Time.unscaledTime + 0.25f;
                message.Peer = peer.m_uid;
                message.Player = Farming.PeerIdentity.Player(peer);
                message.Character = peer.m_characterID;
            }
            else
            {
                Player local = Player.m_localPlayer;
                if (!local)
                {
                    return;
                }
                // On the host, identity comes from the local player instead of a connection.
                message.Peer = ZNet.GetUID();
                message.Player = local.GetPlayerID();
                message.Character = local.GetZDOID();
            }
            if (message.Request == Guid.Empty || message.Settings == null ||
                !message.Settings.IsValid() || message.Settings.LastRequest != Guid.Empty)
            {
                return;
            }
            ZDO post = ZDOMan.instance?.GetZDO(message.Post);
            ZDO self = ZDOMan.instance?.GetZDO(message.Character);
            // The post must pass the WorkerContext post and planting checks. The requester's
            // character ZDO must be owned by the requesting peer and carry the same nonzero player
            // id.
            if (!Farming.WorkerContext.IsPost(post) || !Farming.WorkerContext.IsPlanting(post) ||
                self == null || self.GetOwner() != message.Peer || message.Player == 0 ||
                self.GetLong(ZDOVars.s_playerID) != message.Player)
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            if (Farming.PostSpacing.Blocked(post, message.Settings.Radius))
            {
                Reply(sender, Result(message, Outcome.Overlap, message.Settings));
                return;
            }
            // A repeated id is ignored while its first copy is in flight; the first copy's reply
            // is the only one sent.
            if (pending.ContainsKey(message.Request))
            {
                return;
            }
            // Only one command per post may be in flight, so two edits to the same post cannot
            // interleave.
            foreach (Pending item in pending.Values)
            {
                if (item.Command.Post == message.Post)
                {
                    Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                    return;
                }
            }
            if (pending.Count >= 128)
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            long owner = post.GetOwner();
            // The executor is the peer owning the post's ZDO, or null when the server owns it. An
            // owner of 0, or one without a registered connection, cannot execute.
            ZRpc executor = owner == ZNet.GetUID() ? null : network.GetPeer(owner)?.m_rpc;
            if (owner == 0 || (owner != ZNet.GetUID() && (executor == null || !connections.Contains(executor))))
            {
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            // The stored message itself switches kind, so Pending.Command is the Execute that goes
            // out.
            message.Kind = Kind.Execute;
            pending.Add(message.Request, new Pending
            {
                Command = message,
                Requester = sender,
                Executor = executor,
                Expires = Time.unscaledTime + 10f
            });
            if (executor == null)
            {
                // The server owns the post: it executes and accepts the result at once, with a
                // null sender matching the null Executor.
                AcceptResult(null, Execute(message));
                return;
            }
            Send(executor, message);
        }

        /// <summary>
        /// Runs on the post owner and rechecks the live objects. The post must be owned here, and
        /// the player must be alive, owned by the requesting peer and have the same id. 36 is 6
        /// squared, so the player must stand within 6 m of the post.
        /// </summary>
        private Message Execute(Message command)
        {
            GameObject postObject = ZNetScene.instance?.FindInstance(command.Post);
            GameObject characterObject = ZNetScene.instance?.FindInstance(command.Character);
            PlantingPost post = postObject ? postObject.GetComponent<PlantingPost>() : null;
            Player self = characterObject ? characterObject.GetComponent<Player>() : null;
            if (!post || !post.IsOwner || !self || self.IsDead() ||
                self.GetOwner() != command.Peer || self.GetPlayerID() != command.Player)
            {
                return Result(command, Outcome.Unavailable, command.Settings);
            }
            if ((self.transform.position - post.transform.position).sqrMagnitude > 36f ||
                !Farming.FarmSettingsNetwork.HasAccess(post.transform.position, command.Player))
            {
                return Result(command, Outcome.Denied, command.Settings);
            }
            PlantingSettings current = post.ReadSettings();
            if (current == null)
            {
                return Result(command, Outcome.Unavailable, command.Settings);
            }
            if (!PlantingSettings.TryApply(current, command.Settings, command.Request, out PlantingSettings updated))
            {
                // Conflict returns the post's current settings, so the requester sees the values
                // its draft lost to.
                return Result(command, Outcome.Conflict, current);
            }
            // A failed write reports Unavailable with the unchanged settings.
            return !post.TryWriteSettings(updated) ? Result(command, Outcome.Unavailable, current)
                : Result(command, Outcome.Saved, updated);
        }

        private void AcceptResult(ZRpc sender, Message message)
        {
            // Only the executor recorded for this request may answer, and only for the same post.
            if (!pending.TryGetValue(message.Request, out Pending job) ||
                job.Executor != sender || job.Command.Post != message.Post)
            {
                return;
            }
            // A Saved result must show exactly one revision step, this request id and the draft's
            // values. Otherwise it is ignored, and the entry stays until it expires.
            if (message.Outcome == Outcome.Saved &&
                (job.Command.Settings.Revision == long.MaxValue ||
                    message.Settings.Revision != job.Command.Settings.Revision + 1 ||
                    message.Settings.LastRequest != message.Request ||
                    !message.Settings.SameValues(job.Command.Settings)))
            {
                return;
            }
            _ = pending.Remove(message.Request);
            Reply(job.Requester, message);
        }

        private void Reply(ZRpc target, Message result)
        {
            // A null target means the requester is this host; a requester that has disconnected
            // gets nothing.
            if (target == null)
            {
                Completed?.Invoke(result.Request, result.Post, result.Outcome, result.Settings);
            }
            else if (connections.Contains(target))
            {
                Send(target, result);
            }
        }

        private static Message Result(Message request, Outcome outcome, PlantingSettings settings)
        {
            return new Message
            {
                Kind = Kind.Result,
                Request = request.Request,
                Post = request.Post,
                Outcome = outcome,
                Settings = settings
            };
        }

        private static void Send(ZRpc target, Message message)
        {
            // Skipped silently when the connection has already closed.
            if (target.IsConnected())
            {
                target.Invoke(RpcName, CreatePackage(message));
            }
        }

        private static ZPackage CreatePackage(Message message)
        {
            // Byte arrays are written with ZPackage's length prefix, which TryRead checks: 16 for
            // the request id and PayloadLength for the settings. Serialize throws if the message's
            // settings are invalid.
            ZPackage package = new();
            package.Write(3);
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
            // Oversized packages are refused before anything is read.
            if (package == null || package.Size() > 256)
            {
                return false;
            }
            try
            {
                package.SetPos(0);
                if (package.ReadInt() != 3)
                {
                    return false;
                }
                int kind = package.ReadInt();
                // The int after the kind is the length prefix of the request id array.
                if (kind < 0 || kind > 2 || package.ReadInt() != 16)
                {
                    return false;
                }
                Message value = new Message
                {
                    Kind = (Kind)kind,
                    Request = new Guid(package.ReadByteArray(16)),
                    Post = package.ReadZDOID(),
                    Peer = package.ReadLong(),
                    Player = package.ReadLong(),
                    Character = package.ReadZDOID()
                };
                int outcome = package.ReadInt();
                // The settings length prefix must equal the version 3 size, so 36-byte payloads
                // are not accepted over the network.
                if (outcome is < 0 or > 4 || package.ReadInt() != PlantingSettings.PayloadLength)
                {
                    return false;
                }
                value.Outcome = (Outcome)outcome;
                if (!PlantingSettings.TryDeserialize(package.ReadByteArray(PlantingSettings.PayloadLength), out value.Settings) ||
                    package.GetPos() != package.Size())
                {
                    return false;
                }
                message = value;
                return true;
            }
            catch (EndOfStreamException)
            {
                // Truncated data ends here as false instead of leaving the RPC handler as an
                // exception.
                return false;
            }
            catch (ArgumentException)
            {
                // Argument errors raised while decoding also end as false.
                return false;
            }
        }

        /// <summary>
        /// Also drops every pending command, so requesters of in-flight edits receive no reply.
        /// </summary>
        private void ClearConnections()
        {
            foreach (ZRpc connection in connections)
            {
                connection.Unregister(RpcName);
            }
            connections.Clear();
            nextRequest.Clear();
            pending.Clear();
        }

        private void OnDestroy()
        {
            // Stops the polling started in Awake before state is cleared.
            CancelInvoke();
            ClearConnections();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    /// <summary>
    /// Recolors a prefab's model child in place; both methods throw when the expected child is
    /// absent.
    /// </summary>
    internal static class PlantingVisual
    {
        internal static void Spirit(GameObject prefab)
        {
            Transform visualTransform = prefab.transform.Find("FarmSpiritVisual");
            if (!visualTransform)
            {
                throw new InvalidOperationException("Accepted spirit model missing");
            }
            // Each distinct source material is cloned once, and the clone is reused on every
            // renderer sharing it.
            Dictionary<Material, Material> palette = new();
            foreach (Renderer renderer in visualTransform.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    Material source = materials[i];
                    if (!source)
                    {
                        continue;
                    }
                    if (!palette.TryGetValue(source, out Material mapped))
                    {
                        mapped = new Material(source) { name = "Plant_" + source.name };
                        palette.Add(source, mapped);
                        // Materials with an _Opacity property get the green body tint, and the one
                        // named SpiritEyes gets a green glow. Any other material is cloned with
                        // only its name changed.
                        if (source.HasProperty("_Opacity"))
                        {
                            mapped.SetColor("_Color", new Color(0.74f, 1f, 0.6f, 1f));
                            mapped.SetColor("_EmissionColor", new Color(0.035f, 0.12f, 0.04f, 1f));
                            mapped.SetColor("_RimColor", new Color(0.16f, 0.85f, 0.18f, 1f));
                            mapped.SetColor("_TailColor", new Color(0.18f, 1.2f, 0.22f, 1f));
                        }
                        else if (source.name == "SpiritEyes")
                        {
                            mapped.SetColor("_Color", new Color(0.03f, 0.1f, 0.035f, 1f));
                            mapped.SetColor("_EmissionColor", new Color(0.9f, 5.5f, 1.1f, 1f));
                        }
                    }
                    materials[i] = mapped;
                }
                // The whole array is written back because sharedMaterials returns a copy.
                renderer.sharedMaterials = materials;
            }
            // Lights are searched across the whole prefab, not just the visual child.
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.3f, 1f, 0.35f);
            }
        }

        internal static void Post(GameObject prefab)
        {
            Transform visual = prefab.transform.Find("FarmPostVisual");
            if (!visual)
            {
                throw new InvalidOperationException("Accepted post model missing");
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                Material source = renderer.sharedMaterial;
                // Only renderers with a visible emission, meaning a channel above 0.01, are
                // recolored, and the old emission alpha is kept.
                if (!source || !source.HasProperty("_EmissionColor"))
                {
                    continue;
                }
                Color emission = source.GetColor("_EmissionColor");
                if (emission.maxColorComponent <= 0.01f)
                {
                    continue;
                }
                // Unlike Spirit, each renderer gets its own clone even when renderers share a
                // material.
                Material mapped = new(source) { name = "Plant_" + source.name };
                mapped.SetColor("_EmissionColor", new Color(0.15f, 0.7f, 0.2f, emission.a));
                if (mapped.HasProperty("_Color"))
                {
                    mapped.SetColor("_Color", new Color(0.65f, 1f, 0.45f, 1f));
                }
                renderer.sharedMaterial = mapped;
            }
            // Requires a Piece component on the prefab; the icon is loaded under the name
            // PlantingPostIcon.
            prefab.GetComponent<Piece>().m_icon = Farming.FarmPostVisual.LoadIcon("PlantingPostIcon");
        }
    }
}
