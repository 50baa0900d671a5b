/*
 * Coordinates breeding of tamed animals between the client that owns an animal and the server. The
 * owner sends a Request. The server checks the animal's ZDO, its rate limits and the farm area,
 * then returns an Execute command. The owner runs that command through Procreation.Procreate and
 * answers with a Result. The host's own requests follow the same path with a null sender instead
 * of the network. `waiting` holds the owner's outstanding requests, `pending` holds the server's
 * accepted commands and their gate slots, and `executing` marks the command whose Procreate call
 * is in progress so patched checks can consult it. A half-second timer keeps RPC registration in
 * step with ready peers and drops stale entries.
 */
using System;
using System.Collections.Generic;
using Fenvelor.Diagnostics;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class FarmBreedingNetwork : MonoBehaviour
{
    /// <summary>
    /// Outcome travels as an int on the wire, and TryRead accepts only 0 to 5, so adding a member
    /// needs that check widened.
    /// </summary>
    internal enum Outcome { Ran, Pregnant, Ceiling, Unavailable, Busy, Changed }
    private enum Kind { Request, Execute, Result }
    /// <summary>
    /// Registered on every ready peer; Write and TryRead also carry a leading format number of 1.
    /// </summary>
    private const string RpcName = "Fenvelor.Breeding.v1";
    /// <summary>
    /// Links registered for RpcName; Receive ignores packets from any link not in this set.
    /// </summary>
    private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
    /// <summary>
    /// Owner-side requests keyed by request Guid, holding the local Procreation until an Execute or
    /// Result arrives or ten seconds pass.
    /// </summary>
    private readonly Dictionary<Guid, Waiting> waiting = new Dictionary<Guid, Waiting>();
    /// <summary>
    /// Server-side accepted commands keyed by request Guid; each holds a gate slot until Finish
    /// releases it.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
    private readonly FarmBreedingGate gate = new FarmBreedingGate();
    private readonly Dictionary<ZDOID, Outcome> reported = new Dictionary<ZDOID, Outcome>();
    private ZNet network;
    /// <summary>
    /// Command whose Procreate call is running, with its animal; Execute saves and restores both,
    /// so a nested call leaves the outer pair intact.
    /// </summary>
    private Message executing;
    private Procreation executingAnimal;
    /// <summary>
    /// Start of the current half-second rate window and the count of requests made in it.
    /// </summary>
    private float windowStart;
    private int requestsInWindow;

    internal static FarmBreedingNetwork Instance { get; private set; }

    private sealed class Message
    {
        internal Kind Kind;
        internal Guid Request;
        internal ZDOID Animal;
        internal ZDOID Post;
        internal Guid Farm;
        /// <summary>
        /// -1 means no farm revision; TryRead requires exactly -1 when Farm is empty.
        /// </summary>
        internal long Revision = -1;
        internal Outcome Outcome;
        internal FarmBreedingArea.Witness[] Witnesses = new FarmBreedingArea.Witness[0];
    }

    private sealed class Waiting
    {
        internal Procreation Animal;
        internal float Started;
    }

    private sealed class Pending
    {
        internal Message Command;
        internal ZRpc Owner;
        internal long OwnerId;
    }

    private void Awake()
    {
        Instance = this;
        // Runs once immediately, then polls every half second.
        InvokeRepeating(nameof(RefreshConnections), 0f, 0.5f);
    }

    private void RefreshConnections()
    {
        // A new or vanished ZNet instance invalidates every registration and request, so all state
        // is dropped before the new one is adopted.
        if (network != ZNet.instance)
        {
            Clear();
            network = ZNet.instance;
        }
        if (!network) return;
        var live = new HashSet<ZRpc>();
        foreach (var peer in network.GetPeers())
            if (peer.IsReady())
            {
                live.Add(peer.m_rpc);
                // HashSet.Add returns true only the first time, so each link registers the handler
                // once.
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
        foreach (var rpc in new List<ZRpc>(connections))
            if (!live.Contains(rpc))
            {
                rpc.Unregister(RpcName);
                connections.Remove(rpc);
                // On a client, any dropped link clears all waiting requests, because their answers
                // can only come from the server.
                if (!network.IsServer()) waiting.Clear();
            }

        foreach (var item in new List<KeyValuePair<Guid, Waiting>>(waiting))
            if (!item.Value.Animal || Time.unscaledTime - item.Value.Started > 10f) waiting.Remove(item.Key);
        foreach (var item in new List<KeyValuePair<Guid, Pending>>(pending))
        {
            // A pending command is abandoned, freeing its gate slot, when the ZDO is gone,
            // ownership moved away from the requester, or the requesting link (null for the host)
            // dropped.
            var owner = ZDOMan.instance?.GetZDO(item.Value.Command.Animal);
            if (owner == null || owner.GetOwner() != item.Value.OwnerId ||
                (item.Value.Owner != null && (!connections.Contains(item.Value.Owner) || !item.Value.Owner.IsConnected())))
                Finish(item.Key);
        }
    }

    internal bool IsExecuting(Procreation animal) => executing != null && executingAnimal == animal;
    /// <summary>
    /// Only a command bound to a farm (non-empty Farm) lifts the density limit; a command outside
    /// any post keeps it.
    /// </summary>
    internal bool BypassDensity(Procreation animal) => IsExecuting(animal) && executing.Farm != Guid.Empty;

    internal void Request(Procreation animal)
    {
        // Rebinds first so a call made right after a world change uses the current ZNet.
        if (network != ZNet.instance) RefreshConnections();
        if (!network || !animal || !animal.m_nview || !animal.m_nview.IsValid() || !animal.m_nview.IsOwner()) return;
        // Allows at most one outstanding request per animal and 128 overall. Extra calls are
        // dropped silently, and BeforeTick has already skipped Procreate for this tick.
        foreach (var item in waiting.Values)
            if (item.Animal == animal) return;
        if (waiting.Count >= 128) return;
        var request = new Message { Request = Guid.NewGuid(), Animal = animal.m_nview.GetZDO().m_uid };
        waiting.Add(request.Request, new Waiting { Animal = animal, Started = Time.unscaledTime });
        // The host passes a null sender, which later means "execute locally".
        if (network.IsServer()) AcceptRequest(null, request);
        else
        {
            var server = network.GetServerPeer();
            // Without a registered server link the request could never be answered, so it is
            // forgotten at once.
            if (server != null && connections.Contains(server.m_rpc)) Send(server.m_rpc, request);
            else waiting.Remove(request.Request);
        }
    }

    private void Receive(ZRpc sender, ZPackage package)
    {
        // Packets count only for the current ZNet, from registered links, and after full
        // validation by TryRead.
        if (!network || network != ZNet.instance || !connections.Contains(sender) || !TryRead(package, out var message)) return;
        // The server handles only Request and Result; an Execute sent by a client is ignored.
        if (network.IsServer()) { if (message.Kind == Kind.Request) AcceptRequest(sender, message); else if (message.Kind == Kind.Result) AcceptResult(sender, message); return; }
        // Clients act only on packets arriving over the server link.
        if (network.GetServerPeer()?.m_rpc != sender) return;
        // The reply echoes the command as a Result with witnesses emptied, because TryRead rejects
        // witnesses on any kind but Execute.
        if (message.Kind == Kind.Execute) { message.Outcome = Execute(message); message.Kind = Kind.Result; message.Witnesses = new FarmBreedingArea.Witness[0]; Send(sender, message); }
        else if (message.Kind == Kind.Result) { waiting.Remove(message.Request); Report(message); }
    }

    private void AcceptRequest(ZRpc sender, Message request)
    {
        using (new RuntimePerformance.Sample(RuntimePerformance.Loop.Breeding))
        {
        // A null sender is the host itself, whose ZNet UID serves as the requester id.
        var author = sender == null ? null : network.GetPeer(sender);
        if (sender != null && (author == null || !author.IsReady())) return;
        var authorId = sender == null ? ZNet.GetUID() : author.m_uid;
        var animal = ZDOMan.instance?.GetZDO(request.Animal);
        // Per the stored ZDO, the requester must still own the animal, and it must be tamed, adult
        // and not pregnant; otherwise the request is answered as Changed.
        if (!FarmBreedingArea.IsAdult(animal) || animal.GetOwner() != authorId ||
            !animal.GetBool(ZDOVars.s_tamed, false) || animal.GetLong(ZDOVars.s_pregnant, 0L) != 0)
        {
            Reject(sender, request, Outcome.Changed);
            return;
        }
        // A request Guid already in progress is ignored without any reply.
        if (pending.ContainsKey(request.Request)) return;
        // Fixed window that resets after 0.5 s. Because of the post-increment, requests 1 to 16
        // see counts 0 to 15 and pass, while the 17th sees 16 and is refused as Busy.
        if (Time.unscaledTime - windowStart >= 0.5f) { windowStart = Time.unscaledTime; requestsInWindow = 0; }
        if (pending.Count >= 128 || requestsInWindow++ >= 16)
        {
            Reject(sender, request, Outcome.Busy);
            return;
        }
        // Only one command per animal may be in flight, even under different request Guids.
        foreach (var item in pending.Values)
            if (item.Command.Animal == request.Animal)
            {
                Reject(sender, request, Outcome.Busy);
                return;
            }
        // The area supplies the post, farm identity, settings revision, counts and the witness
        // snapshot that the owner must later match in Validate.
        if (!FarmBreedingArea.Inspect(animal.GetPosition(), out var area, false) ||
            !FarmBreedingArea.TryWitnesses(area, out var witnesses))
        {
            Reject(sender, request, Outcome.Unavailable);
            return;
        }
        var command = new Message
        {
            Kind = Kind.Execute, Request = request.Request, Animal = request.Animal,
            Post = area.Post == null ? ZDOID.None : area.Post.m_uid,
            Farm = area.Identity, Revision = area.Settings == null ? -1L : area.Settings.Revision, Witnesses = witnesses
        };
        // Animals outside a farm post skip both the ceiling and the gate.
        if (area.Post != null)
        {
            if (!BelowCeiling(animal, area.Counts))
            {
                Reject(sender, command, Outcome.Ceiling);
                return;
            }
            // The gate receives the farm identity, this request and the farm's current total; a
            // refusal is reported as Busy.
            if (!gate.TryEnter(area.Identity, command.Request, area.Counts.Total))
            {
                Reject(sender, command, Outcome.Busy);
                return;
            }
        }
        // Recorded before execution so that Finish, reached from AcceptResult or the refresh
        // sweep, can release the gate slot.
        pending.Add(command.Request, new Pending { Command = command, Owner = sender, OwnerId = authorId });
        if (sender == null)
        {
            // On the host the command runs immediately, and its result goes through the same
            // AcceptResult checks a remote reply would face.
            command.Outcome = Execute(command);
            command.Kind = Kind.Result;
            AcceptResult(null, command);
        }
        else Send(sender, command);
        }
    }

    private Outcome Execute(Message command)
    {
        // Only a command matching a request this owner made is run; consuming the entry makes a
        // repeated Execute return Changed.
        if (!waiting.TryGetValue(command.Request, out var request))
            return Outcome.Changed;
        waiting.Remove(command.Request);
        var animal = request.Animal;
        // Refuses commands arriving more than five seconds after the request, or aimed at an
        // object whose ZDO id no longer matches.
        if (Time.unscaledTime - request.Started > 5f || !animal || !animal.m_nview || !animal.m_nview.IsValid() ||
            animal.m_nview.GetZDO().m_uid != command.Animal)
            return Outcome.Unavailable;
        var prior = executing;
        var priorAnimal = executingAnimal;
        // Set for the duration of Procreate so the patched density check and the MakePregnant
        // prefix recognise this call.
        executing = command;
        executingAnimal = animal;
        try
        {
            if (!Validate(animal, command)) return Outcome.Unavailable;
            animal.Procreate();
            // Pregnant if the animal survived Procreate and now carries; Ran if Procreate finished
            // without conception.
            return animal && animal.m_nview && animal.m_nview.IsValid() && animal.IsPregnant() ? Outcome.Pregnant : Outcome.Ran;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError("Fenvelor breeding tick failed: " + e);
            return Outcome.Unavailable;
        }
        finally { executing = prior; executingAnimal = priorAnimal; }
    }

    private bool Validate(Procreation animal, Message command)
    {
        // Re-checks live state at run time: ownership, health, taming and pregnancy, plus a
        // connected server link when running on a client.
        if (!network || network != ZNet.instance || !animal.m_nview.IsOwner() || !animal.m_character || animal.m_character.IsDead() ||
            animal.m_character.GetHealth() <= 0 || !animal.m_tameable || !animal.m_tameable.IsTamed() || animal.IsPregnant() ||
            (!network.IsServer() && (network.GetServerPeer() == null || !network.GetServerPeer().m_rpc.IsConnected())))
            return false;
        // The server's witnesses must still hold, and the area is inspected again on the owner's
        // side.
        if (!FarmBreedingArea.HaveWitnesses(command.Witnesses) ||
            !FarmBreedingArea.Inspect(animal.transform.position, out var area, true))
            return false;
        // A command with no farm stays valid only while the animal is still outside any post.
        if (command.Farm == Guid.Empty) return area.Post == null;
        // Any change between request and execution to the post, farm, settings revision or ceiling
        // room cancels a farm command.
        return area.Post != null && area.Post.m_uid == command.Post && area.Identity == command.Farm &&
               area.Settings.Revision == command.Revision && BelowCeiling(animal.m_nview.GetZDO(), area.Counts);
    }

    internal static bool BelowCeiling(ZDO animal, FarmCounts counts)
    {
        // On top of the shared total ceiling, Lox have their own cap. Adults, babies and pregnant
        // Lox together must stay under 15: 10+3+1=14 passes, while 10+4+1=15 fails.
        return FarmBreedingGate.BelowCeiling(counts.Total) &&
               (animal.GetPrefab() != "Lox".GetStableHashCode() || counts.LoxAdults + counts.LoxBabies + counts.LoxPregnant < 15);
    }

    internal bool CanConceive(Procreation animal)
    {
        // Reached from the MakePregnant prefix. Conception is allowed only inside a running
        // command that still validates, with the animal ready and not alerted.
        return IsExecuting(animal) && Validate(animal, executing) && animal.ReadyForProcreation()
            && (!animal.m_baseAI || !animal.m_baseAI.IsAlerted());
    }

    private void AcceptResult(ZRpc sender, Message result)
    {
        // A result counts only if it matches a pending command from the same link (null for the
        // host), for the same animal and farm.
        if (!pending.TryGetValue(result.Request, out var item) || item.Owner != sender ||
            item.Command.Animal != result.Animal || item.Command.Farm != result.Farm)
            return;
        Report(result);
        Finish(result.Request);
    }

    private void Finish(Guid request)
    {
        // Idempotent: a second call for the same request finds nothing and returns.
        if (!pending.TryGetValue(request, out var item)) return;
        gate.Leave(item.Command.Farm, request);
        pending.Remove(request);
    }

    private void Reject(ZRpc recipient, Message request, Outcome outcome)
    {
        var result = new Message
        {
            Kind = Kind.Result, Request = request.Request, Animal = request.Animal, Post = request.Post,
            Farm = request.Farm, Revision = request.Revision, Outcome = outcome
        };
        Report(result);
        // On the host, rejection ends the local waiting entry directly; remote requesters receive
        // the result over their link instead.
        if (recipient == null) waiting.Remove(result.Request);
        else Send(recipient, result);
    }

    private void Report(Message message) { }

    private static void Send(ZRpc rpc, Message message)
    {
        // Messages to a disconnected link are dropped silently.
        if (rpc.IsConnected()) rpc.Invoke(RpcName, Write(message));
    }

    private static ZPackage Write(Message m)
    {
        var p = new ZPackage();
        // Field order is format, kind, request bytes, animal, post, farm bytes, revision, outcome,
        // witness count, then id/revision pairs; TryRead reads it in exactly this order.
        p.Write(1); p.Write((int)m.Kind); p.Write(m.Request.ToByteArray()); p.Write(m.Animal);
        p.Write(m.Post); p.Write(m.Farm.ToByteArray()); p.Write(m.Revision); p.Write((int)m.Outcome);
        p.Write(m.Witnesses.Length);
        foreach (var witness in m.Witnesses) { p.Write(witness.Id); p.Write(witness.Revision); }
        return p;
    }

    private static bool TryRead(ZPackage p, out Message message)
    {
        message = null;
        // Packets over 16384 bytes are refused before any parsing.
        if (p == null || p.Size() > 16384) return false;
        try
        {
            p.SetPos(0);
            if (p.ReadInt() != 1) return false;
            int kind = p.ReadInt(), count;
            // Each Guid byte array must carry a length prefix of exactly 16.
            if (kind < 0 || kind > 2 || p.ReadInt() != 16) return false;
            var m = new Message { Kind = (Kind)kind, Request = new Guid(p.ReadByteArray(16)), Animal = p.ReadZDOID(), Post = p.ReadZDOID() };
            if (m.Request == Guid.Empty || m.Animal == ZDOID.None || p.ReadInt() != 16) return false;
            m.Farm = new Guid(p.ReadByteArray(16)); m.Revision = p.ReadLong();
            int outcome = p.ReadInt(); count = p.ReadInt();
            // The remaining bytes must equal 16 per witness. Farm and post must be both set or
            // both empty. Revision must be -1 without a farm and non-negative with one. Only
            // Execute may carry witnesses, and a Request may name no farm.
            if (outcome < 0 || outcome > 5 || count < 0 || count > 512 ||
                p.Size() - p.GetPos() != count * 16 || m.Revision < -1 || (m.Farm == Guid.Empty) != (m.Post == ZDOID.None) ||
                (m.Farm == Guid.Empty ? m.Revision != -1 : m.Revision < 0) ||
                (m.Kind != Kind.Execute && count != 0) || (m.Kind == Kind.Request && m.Farm != Guid.Empty))
                return false;
            m.Outcome = (Outcome)outcome;
            m.Witnesses = new FarmBreedingArea.Witness[count];
            var ids = new HashSet<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                var witness = new FarmBreedingArea.Witness { Id = p.ReadZDOID(), Revision = p.ReadUInt() };
                // An empty or repeated witness id invalidates the whole packet.
                if (witness.Id == ZDOID.None || !ids.Add(witness.Id)) return false;
                m.Witnesses[i] = witness;
            }
            message = m;
            return true;
        }
        catch (System.IO.EndOfStreamException) { return false; }
        catch (ArgumentException) { return false; }
    }

    private void Clear()
    {
        foreach (var rpc in connections) rpc.Unregister(RpcName);
        connections.Clear(); waiting.Clear(); pending.Clear(); gate.Clear(); reported.Clear();
        executing = null; executingAnimal = null;
    }

    private void OnDestroy()
    {
        // Stops the refresh timer before clearing so handlers are not re-registered afterwards.
        CancelInvoke();
        Clear();
        if (Instance == this) Instance = null;
    }
}
