/*
 * Coordinates Runekeeper worker commands over one custom RPC, with the server deciding what runs
 * and where. The server builds Work commands from periodic record pulses and player commands from
 * checked requests, keeps each in a pending table, and sends it to whichever peer currently owns
 * the record ZDO. If that owner is not the chosen executor, it first hands ownership over and
 * answers HandoffResult, after which the server sends Execute to the executor. The executor runs
 * GeneralWork.Execute once it owns the record, then answers Result. Tick drives expiry, queued
 * executions, summons and round-robin pulses, and Clear drops all of this state whenever the ZNet
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.General {
  sealed class GeneralNetwork : MonoBehaviour {
    /// <summary>
    /// The header written by Pack is 2 as well, and Read rejects a package with any other header
    /// value.
    /// </summary>
    const string RpcName = "Fenvelor.General.v2";
    /// <summary>
    /// Read accepts only values 0 to 6, so adding a kind means widening that bound.
    /// </summary>
    enum Kind { Pulse, Request, Handoff, HandoffResult, Execute, Result, Feedback }
    /// <summary>
    /// Read accepts only values 0 to 17. AcceptRequest refuses Work, Initialize and Retire, so
    /// those can only come from server-built commands.
    /// </summary>
    internal enum Action { Work, Initialize, Summon, Configure, LinkStation, LinkSource, LinkDestination, RemoveStation, ClearSource, ClearDestination, Switch, Open, Close, Take, Put, RetrieveTray, Retire, ClearTask }
    /// <summary>
    /// One message body for every kind. Pack and Read move every field in the same fixed order.
    /// Amount defaults to int.MaxValue because Read rejects zero or negative amounts.
    /// </summary>
    internal sealed class Command {
      internal Guid Request, Worker, Session, Station;
      internal ZDOID Subject, Record, Target, Character;
      internal Action Action;
      /// <summary>
      /// Until is an absolute deadline in the same ticks as Now. Commands past it are dropped by
      /// Tick and refused by Valid.
      /// </summary>
      internal long Executor, Revision, SettingsRevision, Peer, Player, Until;
      internal int Slot, Bag, ItemIndex, X, Y, Amount = int.MaxValue;
      internal GeneralPort Port;
      internal bool Enabled, Gone, AtStation;
      internal string Recipe = "", Ingredient = "", Feedback = "";
      internal byte[] Data = Array.Empty<byte>();
    }
    /// <summary>
    /// Peer is the machine the command was last dispatched to. Handoff records whether a
    /// HandoffResult or a Result is expected from it.
    /// </summary>
    sealed class Pending { internal Command Command; internal long Peer; internal bool Handoff; }
    internal static GeneralNetwork Instance;
    /// <summary>
    /// ZNet time in DateTime ticks of 100 ns, or 0 without a network, so Now + 80000000 is eight
    /// seconds ahead.
    /// </summary>
    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;
    internal event System.Action<Guid, string> InventoryCompleted;
    readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
    /// <summary>
    /// Server-side commands in flight, keyed by request id. Busy treats any entry for a record as a
    /// lock on that record.
    /// </summary>
    readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
    /// <summary>
    /// Execute commands that arrived before this machine owned the record. Tick runs them once
    /// ownership lands, or drops them at Until. The table is capped at 128.
    /// </summary>
    readonly Dictionary<Guid, Command> waiting = new Dictionary<Guid, Command>();
    /// <summary>
    /// Initialize commands for new summons, kept until the assigned stone appears so Tick can
    /// follow up with a Summon.
    /// </summary>
    readonly Dictionary<Guid, Command> summons = new Dictionary<Guid, Command>();
    readonly Dictionary<ZDOID, float> nextPulse = new Dictionary<ZDOID, float>();
    readonly Dictionary<long, float> nextUser = new Dictionary<long, float>();
    /// <summary>
    /// Last station id reported in a Result for each record. An empty id means the worker was not
    /// on a station task.
    /// </summary>
    readonly Dictionary<ZDOID, Guid> assignments = new Dictionary<ZDOID, Guid>();
    ZNet network;
    /// <summary>
    /// cursor and watchCursor rotate through the loaded lists across ticks. requests is a per-tick
    /// budget of 48 shared by pulses and requests.
    /// </summary>
    int cursor, watchCursor, requests;
    /// <summary>
    /// Null off the server or before any Result for the record. Otherwise true only when the
    /// recorded station is non-empty and equals the one asked about.
    /// </summary>
    internal bool? AssignmentBusy(ZDOID record, Guid station) {
      if (!network || !network.IsServer() || !assignments.TryGetValue(record, out Guid value)) return null;
      return value != Guid.Empty && value == station;
    }
    /// <summary>
    /// Tick first runs after 0.1 s and then every 0.2 s.
    /// </summary>
    void Awake() { Instance = this; InvokeRepeating(nameof(Tick), 0.1f, 0.2f); }
    void Tick() { using var sample = new Diagnostics.RuntimePerformance.Sample(Diagnostics.RuntimePerformance.Loop.General);
      // A new ZNet instance means a new session, so the old registrations and tables are discarded
      // before use.
      if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
      if (!network || !ZNetScene.instance || ZDOMan.instance == null || !GeneralRegistration.Ready) return;
      requests = 0;
      // Registers the handler once per ready peer's RPC. Connections that are no longer live are
      // unregistered on the next line.
      var live = new HashSet<ZRpc>(); foreach (var peer in network.GetPeers().Where(p => p.IsReady())) { live.Add(peer.m_rpc); if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(RpcName, Receive); }
      foreach (var rpc in connections.Where(r => !live.Contains(r)).ToArray()) { rpc.Unregister(RpcName); connections.Remove(rpc); }
      // Expired pending entries are removed silently, which releases the Busy lock on their
      // records.
      foreach (var id in pending.Where(p => p.Value.Command.Until <= Now).Select(p => p.Key).ToArray()) pending.Remove(id);
      // Runs a queued Execute as soon as this machine owns its record. Execute itself rechecks
      // ownership, revision and deadline.
      foreach (var item in waiting.ToArray()) { if (item.Value.Until <= Now) waiting.Remove(item.Key); else { var owner = ZDOMan.instance.GetZDO(item.Value.Record)?.GetOwner(); if (owner == ZNet.GetUID()) { waiting.Remove(item.Key); Execute(item.Value); } } }
      foreach (var item in summons.ToArray()) {
        var value = item.Value;
        // Eight seconds after the Initialize without an assigned stone, the summon is abandoned
        // and the requester is told.
        if (value.Until <= Now) { summons.Remove(item.Key); Feedback(value, "The summoning didn't confirm. Check the station before trying again."); continue; }
        var stone = GeneralRecord.Assigned(ZDOMan.instance.GetZDO(value.Subject));
        // Keeps waiting while the stone is missing or either record still has a command in flight.
        if (stone == null || Busy(value.Subject) || Busy(stone.m_uid)) continue;
        summons.Remove(item.Key);
        value.Action = Action.Summon;
        value.Record = stone.m_uid;
        value.Revision = GeneralRecord.Read(stone)?.Revision ?? -1L;
        value.Target = value.Character;
        value.Executor = ZDOMan.instance.GetZDO(value.Character)?.GetOwner() ?? 0L;
        // A revision of -1 means the stone record could not be read, and the summon is dropped
        // without starting.
        if (value.Revision >= 0L && !Busy(stone.m_uid)) Begin(value);
      }
      int remaining = Math.Min(12, GeneralStationWatch.Loaded.Count);
      // The index is taken modulo the current count on each pass because the list can shrink
      // between ticks. At most 12 entries are visited per tick.
      for (; remaining > 0 && GeneralStationWatch.Loaded.Count > 0; remaining--) { watchCursor %= GeneralStationWatch.Loaded.Count;
        var stationWatch = GeneralStationWatch.Loaded[watchCursor++];
        try { if (stationWatch) stationWatch.Tick(); } catch (Exception e) { Jotunn.Logger.LogError("General station recovery: " + e); }
      }
      remaining = Math.Min(12, GeneralRecord.Loaded.Count);
      for (; remaining > 0 && GeneralRecord.Loaded.Count > 0; remaining--) { cursor %= GeneralRecord.Loaded.Count;
        var record = GeneralRecord.Loaded[cursor++]; if (!record || !record.View || !record.View.IsValid()) continue;
        // Upgrades are refreshed on every visit, but a record sends at most one pulse every 0.2 s
        // of unscaled time.
        var zdo = record.View.GetZDO(); record.RefreshUpgrades(); if (nextPulse.TryGetValue(zdo.m_uid, out var due) && Time.unscaledTime < due) continue;
        nextPulse[zdo.m_uid] = Time.unscaledTime + 0.2f;
        var command = new Command { Subject = zdo.m_uid };
        // The server judges its own pulses directly. Clients ask the server, which decides whether
        // any work is due.
        if (network.IsServer()) AcceptPulse(null, command); else Send(network.GetServerPeer()?.m_rpc, Kind.Pulse, command);
      }
      // Throttle entries untouched for 30 s are pruned so records that unloaded don't accumulate.
      foreach (var id in nextPulse.Where(p => p.Value + 30f < Time.unscaledTime).Select(p => p.Key).ToArray()) nextPulse.Remove(id);
    }
    /// <summary>
    /// Returns false only without a network or local player. True means the request was sent or
    /// handled, not that it succeeded, and the outcome arrives through Feedback or
    /// InventoryCompleted.
    /// </summary>
    internal bool Request(Command c) { if (!ZNet.instance || !Player.m_localPlayer) return false;
      if (network != ZNet.instance) Tick(); if (c.Request == Guid.Empty) c.Request = Guid.NewGuid();
      if (network.IsServer()) AcceptRequest(null, c); else Send(network.GetServerPeer()?.m_rpc, Kind.Request, c);
      return true;
    }
    /// <summary>
    /// True when the state still belongs to the command's worker and slot 0 to 5 still holds the
    /// station the player saw. Guid.Empty matches an empty slot.
    /// </summary>
    internal static bool Bound(GeneralState s, Command c) => s != null && s.Worker == c.Worker && c.Slot >= 0 && c.Slot < 6 && (s.Tasks[c.Slot].Station?.Id ?? Guid.Empty) == c.Station;
    internal static bool StationControl(Action action) { switch (action) {
      case Action.Configure: case Action.ClearTask: case Action.RemoveStation: case Action.Switch: case Action.ClearSource: case Action.ClearDestination: case Action.RetrieveTray: case Action.Open: case Action.Close: return true;
      default: return false; } }
    /// <summary>
    /// At a station, the target is the bound slot's station for station-control actions. Away from
    /// one, it is the worker, falling back to the living leader's worker when the worker is missing
    /// or over 8 m away. The actor must then be within 8 m (64 squared) and have farm access, so 7
    /// m passes and 9 m fails.
    /// </summary>
    internal static bool NearControl(GeneralState s, Command c, Vector3 actor) {
      var target = c.AtStation && StationControl(c.Action) && Bound(s, c) ? s.Tasks[c.Slot].Station?.ResolveZdo() : !c.AtStation ? GeneralRecord.Worker(s) : null;
      if (!c.AtStation) {
        if (target == null || (target.GetPosition() - actor).sqrMagnitude > 64f) {
          var leader = GeneralRecord.Read(GeneralRecord.Find(s.Leader == Guid.Empty ? GeneralTeam.CompanionId(s.Worker) : s.Leader, s.Home.Position));
          if (leader != null && leader.Alive) target = GeneralRecord.Worker(leader);
        }
      }
      return target != null && (target.GetPosition() - actor).sqrMagnitude <= 64f && FarmSettingsNetwork.HasAccess(target.GetPosition(), c.Player);
    }
    bool Busy(ZDOID id) => pending.Values.Any(p => p.Command.Record == id);
    /// <summary>
    /// Messages are ignored from unregistered connections, from a stale network, or when Read
    /// fails. Clients act only on Handoff, Execute and Feedback sent by the server peer.
    /// </summary>
    void Receive(ZRpc sender, ZPackage p) { if (!network || network != ZNet.instance || !connections.Contains(sender) || !Read(p, out var kind, out var command)) return;
      if (network.IsServer() && kind == Kind.Pulse) AcceptPulse(sender, command);
      else if (network.IsServer() && kind == Kind.Request) AcceptRequest(sender, command);
      else if (network.IsServer() && (kind == Kind.Result || kind == Kind.HandoffResult)) AcceptResult(sender, kind, command);
      else if (!network.IsServer() && network.GetServerPeer()?.m_rpc == sender && kind == Kind.Handoff) Handoff(command);
      else if (!network.IsServer() && network.GetServerPeer()?.m_rpc == sender && kind == Kind.Execute && waiting.Count < 128) waiting[command.Request] = command;
      else if (!network.IsServer() && network.GetServerPeer()?.m_rpc == sender && kind == Kind.Feedback) { InventoryCompleted?.Invoke(command.Request, command.Feedback); Say(command.Feedback); }
    }
    /// <summary>
    /// Decides on the server whether a record needs a Work command now. The record and its leader
    /// must both be free of pending commands.
    /// </summary>
    void AcceptPulse(ZRpc sender, Command request) { if (++requests > 48 || pending.Count >= 128) return;
      var colleague = ZDOMan.instance.GetZDO(request.Subject); var record = GeneralRecord.Read(colleague); if (record == null || Busy(colleague.m_uid)) return;
      var leaderZdo = GeneralRecord.Find(record.Leader == Guid.Empty ? GeneralTeam.CompanionId(record.Worker) : record.Leader, record.Home.Position); if (leaderZdo != null && Busy(leaderZdo.m_uid)) return;
      var peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0L; if (peer == 0L) return;
      // A peer that doesn't own the worker record may still pulse it only if it owns its own
      // character within 50 m (2500 squared) of the home position.
      if (colleague.GetOwner() != peer) { var stationPeer = sender == null ? null : network.GetPeer(sender); var playerZdo = stationPeer == null ? null : ZDOMan.instance.GetZDO(stationPeer.m_characterID); if (playerZdo == null || playerZdo.GetOwner() != peer || (playerZdo.GetPosition() - record.Home.Position).sqrMagnitude > 2500f) return; }
      var zdo = GeneralRecord.Worker(record); var station = record.Home.ResolveZdo();
      // gone marks a living record whose worker died, whose home was destroyed or lost, or whose
      // team is retiring.
      bool gone = record.Alive && (GeneralLifecycle.Dead(record, zdo) || GeneralLifecycle.Destroyed(record.Home) || record.HomeLost || GeneralTeam.Retiring(record));
      // Dead records are pulsed only to finish recovery, dropping, pending work or a reset.
      if (!record.Alive && record.Step != GeneralStep.Recover && record.Step != GeneralStep.Dropping && !record.Pending && !GeneralLifecycle.NeedsReset(record)) return;
      bool repairing = record.Step == GeneralStep.Configure || record.Tasks.Any(t =>
        (t.Changing || t.Removing) && FarmCargo.Empty(t.Inputs) && (!t.Removing || FarmCargo.Empty(t.Outputs)));
      // With && binding tighter than ||, this skips a disabled record with no repair and no active
      // job, and any record whose inventory is open.
      if (!gone && !record.Pending && record.Alive && (!record.Enabled && !repairing && !GeneralJob.Active(record) || FarmWorkerInventory.IsOpen(colleague, Now))) return;
      if (!gone && !record.Pending && record.Step == GeneralStep.Idle && Now < record.RetryAt) return;
      var c = new Command { Request = Guid.NewGuid(), Subject = colleague.m_uid, Record = colleague.m_uid, Revision = record.Revision, Worker = record.Worker, Action = Action.Work, Gone = gone, Until = Now + 80000000L };
      ZDO target = null;
      // Target priority: the journal target, then the exchange player's character, then the worker
      // itself for a Retire, then the focus. The focus is withheld while the worker is still
      // travelling to it before Until.
      if (record.Journal != null) target = record.Journal.Target.ResolveZdo();
      else if (record.Exchange.Length > 0) {
        var player = PeerIdentity.Find(network.GetPeers(), record.ExchangePlayer);
        var local = Player.m_localPlayer;
        var character = player != null ? player.m_characterID : local && local.GetPlayerID() == record.ExchangePlayer ? local.GetZDOID() : ZDOID.None;
        target = ZDOMan.instance.GetZDO(character);
      }
      else if (gone && zdo != null && zdo.GetFloat(ZDOVars.s_health, 60f) > 0f) { target = zdo; c.Action = Action.Retire; }
      else if (!gone && record.Focus != null) { target = record.Focus.ResolveZdo(); if (record.Alive && record.Step != GeneralStep.Configure && target != null && zdo != null && !GeneralWork.At(record, record.Focus) && Now < record.Until) target = null; }
      if (record.Pending && record.Step != GeneralStep.Dropping && target == null) return;
      // The executor is the target's owner. With no target, it is the server for an idle record
      // and otherwise the record's owner.
      c.Target = target?.m_uid ?? ZDOID.None; c.Executor = target?.GetOwner() ?? (record.Step == GeneralStep.Idle ? ZNet.GetUID() : colleague.GetOwner()); Begin(c);
    }
    void AcceptRequest(ZRpc sender, Command c) {
      // Player requests need a request id, and a full pending table or an exhausted tick budget
      // drops them without feedback.
      if (++requests > 48 || pending.Count >= 128 || c.Request == Guid.Empty || c.Action == Action.Work || c.Action == Action.Initialize || c.Action == Action.Retire) return;
      var peer = sender == null ? null : network.GetPeer(sender); var local = sender == null ? Player.m_localPlayer : null;
      if (sender != null ? (peer == null || !peer.IsReady()) : !local) return;
      c.Peer = peer?.m_uid ?? (local ? ZNet.GetUID() : 0L); c.Player = peer != null ? PeerIdentity.Player(peer) : local ? local.GetPlayerID() : 0L; c.Character = peer?.m_characterID ?? (local ? local.GetZDOID() : ZDOID.None);
      // The claimed character must be owned by the sending peer and carry that peer's player id,
      // so a peer cannot act as another player.
      var player = ZDOMan.instance.GetZDO(c.Character); if (c.Peer == 0L || c.Player == 0L || player == null || player.GetOwner() != c.Peer || player.GetLong(ZDOVars.s_playerID, 0L) != c.Player) return;
      // Each peer may start one request per 0.08 s. Faster ones are answered with a wait message.
      if (nextUser.TryGetValue(c.Peer, out var due) && due > Time.unscaledTime) { Feedback(c, "Please wait for the previous action."); return; }
      nextUser[c.Peer] = Time.unscaledTime + 0.08f; c.Until = Now + 80000000L;
      var colleague = ZDOMan.instance.GetZDO(c.Subject);
      if (c.Action == Action.Summon) {
        if (colleague == null || (colleague.GetPosition() - player.GetPosition()).sqrMagnitude > 36f || Busy(colleague.m_uid)) return;
        // With no assigned stone, the station is initialized first on its owner. The command is
        // kept in summons so Tick can send the real Summon afterwards.
        var existing = GeneralRecord.Assigned(colleague); if (existing == null) { c.Record = c.Subject; c.Target = c.Subject; c.Executor = colleague.GetOwner(); c.Action = Action.Initialize; c.Revision = 0L; summons[c.Request] = c; Begin(c); return; }
        if (GeneralRecord.Read(existing)?.Home.ResolveZdo()?.m_uid != colleague.m_uid) { Feedback(c, "This isn't the Runekeeper's home station. To replace a lost Runekeeper, use the summoning stone on its home station."); return; }
        // A replacement summon runs on the player's machine, with the player's character as
        // target.
        c.Record = existing.m_uid; c.Target = c.Character; c.Executor = player.GetOwner(); c.Revision = GeneralRecord.Read(existing)?.Revision ?? -1L;
      }
      else {
        var s = GeneralRecord.Read(colleague); if (s == null || !s.Alive || s.Worker != c.Worker || c.Slot < 0 || c.Slot >= 6) return;
        // Close is allowed even after the slot changed, so a stale panel can still be closed.
        if (c.Action != Action.Close && !Bound(s, c)) { Feedback(c, "Someone else just changed this station. Open it again."); return; }
        var zdo = GeneralRecord.Worker(s); if (zdo == null || (float)zdo.GetFloat(ZDOVars.s_health, 60f) <= 0f) return;
        bool linking = c.Action == Action.LinkStation || c.Action == Action.LinkSource || c.Action == Action.LinkDestination;
        var explicitStation = linking ? ZDOMan.instance.GetZDO(c.Target) : null;
        // Linking needs the clicked station inside the home area and within 6 m (36 squared) of
        // the player. Other actions, except Close, need NearControl.
        if (linking ? explicitStation == null || !s.Inside(explicitStation.GetPosition()) || (explicitStation.GetPosition() - player.GetPosition()).sqrMagnitude > 36f : c.Action != Action.Close && !NearControl(s, c, player.GetPosition())) { Feedback(c, "Stand near the chest or station you clicked, inside the home area."); return; }
        // Open and Close skip the settings-revision check. Only they and Switch may run while the
        // record is pending.
        bool status = c.Action == Action.Open || c.Action == Action.Close; if ((!status && c.SettingsRevision != s.SettingsRevision) || (s.Pending && !status && c.Action != Action.Switch)) { Feedback(c, "The Runekeeper is still loading. Check its settings, then try again."); return; }
        c.Record = colleague.m_uid; c.Revision = s.Revision;
        GeneralNetwork.Action action = c.Action;
        // Inventory, configuration and status actions run on the player's machine. Remove and tray
        // retrieval run on the station's owner. ClearSource, ClearDestination and Switch have no
        // target and run on the record's owner.
        if (action == Action.Take || action == Action.Put || action == Action.Configure || action == Action.ClearTask || status) explicitStation = player;
        else if (action == Action.RemoveStation || action == Action.RetrieveTray) explicitStation = s.Tasks[c.Slot].Station?.ResolveZdo();
        c.Target = explicitStation?.m_uid ?? ZDOID.None; c.Executor = explicitStation?.GetOwner() ?? colleague.GetOwner();
      }
      // Checked last because Summon and the other branches both set Record and Revision above.
      if (c.Revision < 0L || Busy(c.Record)) { Feedback(c, "The Runekeeper is busy finishing something. Try again in a moment."); return; }
      Begin(c);
    }
    /// <summary>
    /// When the record's owner is already the executor, Execute goes straight to it. Otherwise a
    /// Handoff goes to the current owner first. Missing records or executors drop the command.
    /// </summary>
    void Begin(Command c) { var zdo = ZDOMan.instance.GetZDO(c.Record); if (c.Executor == 0L || zdo == null) return; var p = new Pending { Command = c }; pending[c.Request] = p; Dispatch(p, zdo.GetOwner() == c.Executor ? Kind.Execute : Kind.Handoff, zdo.GetOwner()); }
    /// <summary>
    /// A local Execute waits in waiting until the record is owned here, unless the queue is full,
    /// in which case Execute runs and replies Result even if checks fail. A failed remote send
    /// removes the pending entry.
    /// </summary>
    void Dispatch(Pending p, Kind kind, long peer) { p.Peer = peer; p.Handoff = kind == Kind.Handoff; if (peer == ZNet.GetUID()) { if (kind == Kind.Handoff) Handoff(p.Command); else if (ZDOMan.instance.GetZDO(p.Command.Record)?.GetOwner() == ZNet.GetUID() || waiting.Count >= 128) Execute(p.Command); else waiting[p.Command.Request] = p.Command; } else if (!Send(network.GetPeer(peer)?.m_rpc, kind, p.Command)) pending.Remove(p.Command.Request); }
    /// <summary>
    /// Valid needs the same network, an unexpired deadline and local ownership of the record. The
    /// revision must match the server's snapshot, except for Initialize.
    /// </summary>
    bool Valid(Command c, out ZDO record) { record = ZDOMan.instance?.GetZDO(c.Record); return network && network == ZNet.instance && c.Until > Now && record != null && record.GetOwner() == ZNet.GetUID() && (c.Action == Action.Initialize || GeneralRecord.Read(record)?.Revision == c.Revision); }
    /// <summary>
    /// Ownership moves only if the target is already owned by the executor. HandoffResult is sent
    /// either way, and the executor's own checks decide the outcome.
    /// </summary>
    void Handoff(Command c) { if (Valid(c, out var record) && c.Executor != 0L) { if (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor) { ZDOMan.instance.ForceSendZDO(c.Executor, record.m_uid); record.SetOwner(c.Executor); } } Reply(Kind.HandoffResult, c); }
    /// <summary>
    /// On an exception, a status note is written to the record if it is still owned here, and a
    /// generic message goes back to the player.
    /// </summary>
    void Execute(Command c) { if (c.Executor == ZNet.GetUID() && Valid(c, out var record) && (c.Target == ZDOID.None || ZDOMan.instance.GetZDO(c.Target)?.GetOwner() == c.Executor)) { try { GeneralWork.Execute(record, GeneralRecord.Read(record), c); } catch (Exception e) { if (GeneralRecord.Read(record) is GeneralState interrupted && record.GetOwner() == ZNet.GetUID()) GeneralWork.Status(record, interrupted, "Operation interrupted - recovery evidence retained"); c.Feedback = "Something went wrong, but your items are kept. Details are in the game log."; Jotunn.Logger.LogError("Fenvelor general " + c.Action + ": " + e); }
        // Data becomes the 16-byte id of the current task's station, or an empty id when idle,
        // recovering or dead. A refused Execute leaves Data empty so AcceptResult keeps the old
        // assignment.
        var after = GeneralRecord.Read(record); if (after != null) c.Data = (after.Alive && after.Step != GeneralStep.Idle && after.Step != GeneralStep.Recover && after.Step != GeneralStep.Dead ? after.Task?.Station?.Id ?? Guid.Empty : Guid.Empty).ToByteArray(); } else if (c.Action == Action.Take || c.Action == Action.Put) c.Feedback = "That didn't go through. Pick the stack again."; Reply(Kind.Result, c); }
    void Reply(Kind kind, Command c) { if (network.IsServer()) AcceptResult(null, kind, c); else Send(network.GetServerPeer()?.m_rpc, kind, c); }
    /// <summary>
    /// A reply counts only from the peer the command was last sent to, and only if it echoes the
    /// record, executor, revision and action.
    /// </summary>
    void AcceptResult(ZRpc sender, Kind kind, Command c) { long peer = sender == null ? ZNet.GetUID() : network.GetPeer(sender)?.m_uid ?? 0L; if (!pending.TryGetValue(c.Request, out var p) || p.Peer != peer || p.Command.Record != c.Record || p.Command.Executor != c.Executor || p.Command.Revision != c.Revision || p.Command.Action != c.Action) return;
      // A HandoffResult advances a handoff to Execute on the executor. A Result finishes the
      // command and forwards any feedback to the requester.
      if (p.Handoff && kind == Kind.HandoffResult) Dispatch(p, Kind.Execute, p.Command.Executor); else if (!p.Handoff && kind == Kind.Result) { if (c.Data.Length == 16) assignments[c.Record] = new Guid(c.Data); pending.Remove(c.Request); if (c.Feedback.Length > 0) Feedback(p.Command, c.Feedback); } }
    /// <summary>
    /// Feedback is shown locally when the requester is this machine. Otherwise it is sent as a
    /// Feedback message, which that client shows the same way.
    /// </summary>
    void Feedback(Command c, string value) {
      c.Feedback = value;
      if (c.Peer == ZNet.GetUID()) { InventoryCompleted?.Invoke(c.Request, value); Say(value); }
      else Send(network.GetPeer(c.Peer)?.m_rpc, Kind.Feedback, c);
    }
    internal static void Say(string value) {
      if (Player.m_localPlayer && !string.IsNullOrEmpty(value))
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, value);
    }
    /// <summary>
    /// Returns false without sending when the RPC is missing or disconnected.
    /// </summary>
    static bool Send(ZRpc rpc, Kind kind, Command c) { if (rpc == null || !rpc.IsConnected()) return false; rpc.Invoke(RpcName, new object[] { Pack(kind, c) }); return true; }
    static ZPackage Pack(Kind kind, Command c) { var p = new ZPackage();
      // Field order here must match Read exactly; any change needs both methods and the header
      // version updated together.
      p.Write(2); p.Write((int)kind); GeneralState.GuidTo(p, c.Request); GeneralState.GuidTo(p, c.Worker); GeneralState.GuidTo(p, c.Session); p.Write(c.Subject); p.Write(c.Record); p.Write(c.Target); p.Write(c.Character); p.Write((int)c.Action); p.Write(c.Executor); p.Write(c.Revision); p.Write(c.SettingsRevision); p.Write(c.Peer); p.Write(c.Player); p.Write(c.Until); p.Write(c.Slot); p.Write(c.Bag); p.Write(c.ItemIndex); p.Write(c.X); p.Write(c.Y); p.Write(c.Amount); p.Write((int)c.Port); p.Write(c.Enabled); p.Write(c.Gone); p.Write(c.Recipe); p.Write(c.Ingredient); p.Write(c.Feedback); p.Write(c.Data); GeneralState.GuidTo(p, c.Station); p.Write(c.AtStation); return p; }
    /// <summary>
    /// Packages outside 170 to 530000 bytes are refused before parsing, and the package is read
    /// from position 0.
    /// </summary>
    static bool Read(ZPackage p, out Kind kind, out Command command) { command = null; kind = Kind.Pulse; if (p == null || p.Size() < 170 || p.Size() > 530000) return false; try { p.SetPos(0); if (p.ReadInt() != 2) return false; kind = (Kind)p.ReadInt(); var c = new Command { Request = GeneralState.GuidFrom(p), Worker = GeneralState.GuidFrom(p), Session = GeneralState.GuidFrom(p), Subject = p.ReadZDOID(), Record = p.ReadZDOID(), Target = p.ReadZDOID(), Character = p.ReadZDOID(), Action = (Action)p.ReadInt(), Executor = p.ReadLong(), Revision = p.ReadLong(), SettingsRevision = p.ReadLong(), Peer = p.ReadLong(), Player = p.ReadLong(), Until = p.ReadLong(), Slot = p.ReadInt(), Bag = p.ReadInt(), ItemIndex = p.ReadInt(), X = p.ReadInt(), Y = p.ReadInt(), Amount = p.ReadInt(), Port = (GeneralPort)p.ReadInt(), Enabled = p.ReadBool(), Gone = p.ReadBool(), Recipe = p.ReadString(), Ingredient = p.ReadString(), Feedback = p.ReadString(), Data = FarmCargo.ReadBytes(p), Station = GeneralState.GuidFrom(p), AtStation = p.ReadBool() };
      // Trailing bytes, out-of-range enums, slots, grid positions, string lengths or Data sizes
      // reject the whole package. Only Pulse may carry an empty request id.
      if (p.GetPos() != p.Size() || (int)kind < 0 || (int)kind > 6 || (int)c.Action < 0 || (int)c.Action > 17 || c.Revision < 0L || c.SettingsRevision < 0L || c.Slot < 0 || c.Slot >= 6 || c.Bag < 0 || c.Bag > 6 || c.ItemIndex < 0 || c.ItemIndex > 9 || c.X < 0 || c.X > 127 || c.Y < 0 || c.Y > 127 || c.Amount <= 0 || (int)c.Port < 0 || (int)c.Port > 4 || c.Recipe.Length > 512 || c.Ingredient.Length > 256 || c.Feedback.Length > 256 || c.Data.Length > 524288 || c.Until < 0L || c.Until > DateTime.MaxValue.Ticks || kind != Kind.Pulse && c.Request == Guid.Empty) return false; command = c; return true; }
      catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidDataException || e is OverflowException) { return false; } }
    /// <summary>
    /// Also clears GeneralRecipes, so recipe state is reset together with the session.
    /// </summary>
    void Clear() { foreach (var rpc in connections) rpc.Unregister(RpcName); connections.Clear(); pending.Clear(); waiting.Clear(); summons.Clear(); nextPulse.Clear(); nextUser.Clear(); assignments.Clear(); GeneralRecipes.Clear(); }
    /// <summary>
    /// Instance is cleared only if it still points here, so a newer instance stays registered.
    /// </summary>
    void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
  }
}
