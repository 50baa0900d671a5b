/*
 * Carries farm-post census counts between clients and the server over one custom RPC and keeps the
 * latest answer for each post for display. Each time Counts is called, it sends a numbered request
 * if that post's 2-second interval has passed. The server handles it in AcceptRequest, which
 * checks a per-peer rate limit, that the requester owns its character, that the player is within
 * 10 units of the post, and a global scan budget, then sends back a snapshot. AcceptResponse
 * stores the snapshot only if it answers that post's newest request. On a host, requests skip the
 * network and go straight from AcceptRequest to AcceptResponse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming {
internal sealed class FarmCensusNetwork : MonoBehaviour {
  private const string RpcName = "Fenvelor.Census.v1";
  /// <summary>
  /// Peers whose RPC has the handler registered; Receive ignores packages from any other sender.
  /// </summary>
  private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
  /// <summary>
  /// Server side: the earliest time each peer's next request is answered, set 1.5 seconds after the
  /// last accepted one.
  /// </summary>
  private readonly Dictionary<ZRpc, float> nextRequest = new Dictionary<ZRpc, float>();
  /// <summary>
  /// Client cache keyed by post id, capped at 32 entries and pruned once an entry has not been read
  /// for 10 seconds.
  /// </summary>
  private readonly Dictionary<ZDOID, Display> displays = new Dictionary<ZDOID, Display>();
  private ZNet network;
  /// <summary>
  /// Request numbers start at 1 because of the pre-increment, which matches TryRead rejecting
  /// values of zero or below.
  /// </summary>
  private long sequence;

  /// <summary>
  /// Together these limit real scans to 4 per half-second window across all requesters.
  /// </summary>
  private float windowStart;
  private int scansInWindow;

  internal static FarmCensusNetwork Instance { get; private set; }

  private sealed class Message {
    internal bool Response;
    internal long Request;
    internal ZDOID Post;
    /// <summary>
    /// Requests carry this placeholder, and TryRead accepts a non-Ok status with revision -1 only
    /// if the counts total zero.
    /// </summary>
    internal FarmCensus.Snapshot Snapshot = new FarmCensus.Snapshot {
      SettingsRevision = -1, Status = FarmCensus.State.Unavailable
    };
  }

  private sealed class Display {
    internal long Request;
    internal float NextRequest;
    internal float ReceivedAt;
    internal float LastUsed;
    internal FarmCensus.Snapshot Snapshot;
  }

  private void Awake() {
    Instance = this;
    InvokeRepeating("RefreshConnections", 0f, 0.5f);
  }

  private void RefreshConnections() {
    // When a new ZNet replaces the old one, every registration and cache entry belongs to the old
    // session, so everything is dropped first.
    if (network != ZNet.instance) {
      Clear();
      network = ZNet.instance;
    }

    if (!network)
      return;

    var current = new HashSet<ZRpc>();
    foreach (var peer in network.GetPeers()) {
      if (peer.IsReady()) {
        current.Add(peer.m_rpc);
        if (connections.Add(peer.m_rpc))
          peer.m_rpc.Register<ZPackage>(RpcName, Receive);
      }
    }

    // Iterates a copy because entries are removed inside the loop.
    foreach (var rpc in new List<ZRpc>(connections)) {
      if (!current.Contains(rpc)) {
        rpc.Unregister(RpcName);
        connections.Remove(rpc);
        nextRequest.Remove(rpc);
        // Any disconnect clears the whole display cache, not just that peer's entries.
        displays.Clear();
      }
    }

    foreach (var pair in new List<KeyValuePair<ZDOID, Display>>(displays)) {
      if (Time.unscaledTime - pair.Value.LastUsed > 10f)
        displays.Remove(pair.Key);
    }
  }

  internal string Describe(FarmPost post, FarmSettings settings) {
    string note;
    var counts = Counts(post, settings, out note);
    // With counts, the note goes on a following line. Without counts, only the note is returned.
    return counts != null ? counts.Describe() + (note == null ? "" : "\n" + note) : note;
  }

  /// <summary>
  /// Returns the cached counts only when they are fresh, Ok and from the current settings revision.
  /// Otherwise it returns null and sets note to the reason. Each call may also send a new request.
  /// </summary>
  internal FarmCounts Counts(FarmPost post, FarmSettings settings, out string note) {
    note = null;
    if (!network || network != ZNet.instance || settings == null || !Player.m_localPlayer) {
      note = "Counts unavailable: waiting for connection";
      return null;
    }

    Display display;
    if (!displays.TryGetValue(post.Id, out display)) {
      // When full, the whole cache is discarded instead of evicting a single entry.
      if (displays.Count >= 32)
        displays.Clear();
      display = new Display();
      displays.Add(post.Id, display);
    }

    var now = Time.unscaledTime;
    display.LastUsed = now;
    if (now >= display.NextRequest) {
      // For example, a call at t=10 sends request 1 and sets NextRequest to 12, so calls from 10
      // to just under 12 only read the cache.
      display.NextRequest = now + 2f;
      display.Request = ++sequence;
      var request = new Message {
        Request = display.Request,
        Post = post.Id
      };
      // The host answers itself synchronously, with a null sender.
      if (network.IsServer()) {
        AcceptRequest(null, request);
      }
      else {
        var peer = network.GetServerPeer();
        if (peer != null && connections.Contains(peer.m_rpc))
          Send(peer.m_rpc, request);
      }
    }

    var snapshot = display.Snapshot;
    // A snapshot older than 6 seconds counts as missing, so roughly two unanswered requests in a
    // row make the counts stale.
    if (snapshot == null || now - display.ReceivedAt > 6f) {
      note = "Counts unavailable: waiting for server";
      return null;
    }

    if (snapshot.Status != FarmCensus.State.Ok) {
      note = "Counts unavailable\n" + FarmCensus.Explain(snapshot.Status);
      return null;
    }

    if (snapshot.SettingsRevision != settings.Revision) {
      note = "Counts updating for saved settings";
      return null;
    }

    // A missing breeding override takes precedence over the farm-full notice.
    note = !FarmBreedingPatches.Enabled
      ? "Breeding override unavailable (see log)"
      : snapshot.Counts.Total >= settings.Ceiling
      ? "Breeding paused — farm full (" + settings.Ceiling + "); culling down to Keep alive"
      : null;
    return snapshot.Counts;
  }

  private void Receive(ZRpc sender, ZPackage package) {
    Message message;
    if (!network || network != ZNet.instance || !connections.Contains(sender) || !TryRead(package, out message))
      return;

    if (network.IsServer()) {
      if (!message.Response)
        AcceptRequest(sender, message);
    }
    else if (message.Response && network.GetServerPeer()?.m_rpc == sender) {
      AcceptResponse(message);
    }
  }

  /// <summary>
  /// A null sender means the local host is asking, which skips the peer checks and the rate limit.
  /// </summary>
  private void AcceptRequest(ZRpc sender, Message message) {
    ZDO player;
    if (sender != null) {
      var peer = network.GetPeer(sender);
      if (peer == null || !peer.IsReady())
        return;
      float next;
      // A request that arrives early gets no reply at all, and the client's cached snapshot then
      // ages until it goes stale.
      if (nextRequest.TryGetValue(sender, out next) && Time.unscaledTime < next)
        return;
      nextRequest[sender] = Time.unscaledTime + 1.5f;
      player = ZDOMan.instance?.GetZDO(peer.m_characterID);
      // The character object must exist and be owned by the requesting peer, so a peer cannot ask
      // on behalf of another player's position.
      if (player == null || player.GetOwner() != peer.m_uid || PeerIdentity.Player(peer) == 0)
        return;
    }
    else {
      if (!Player.m_localPlayer)
        return;
      player = ZDOMan.instance?.GetZDO(Player.m_localPlayer.GetZDOID());
    }

    var zdo = ZDOMan.instance?.GetZDO(message.Post);
    message.Response = true;
    message.Snapshot = new FarmCensus.Snapshot {
      Status = FarmCensus.State.Unavailable, SettingsRevision = -1
    };

    // 100 is the squared distance, so a player farther than 10 units away, or a wrong or missing
    // post, is Denied.
    if (player == null || zdo == null || !zdo.IsValid() || zdo.GetPrefab() != "Fenvelor_FarmPost".GetStableHashCode() ||
        !FarmCensus.Point(player.GetPosition()).IsValid || !FarmCensus.Point(zdo.GetPosition()).IsValid ||
        (player.GetPosition() - zdo.GetPosition()).sqrMagnitude > 100f) {
      message.Snapshot.Status = FarmCensus.State.Denied;
    }
    else {
      if (Time.unscaledTime - windowStart >= 0.5f) {
        windowStart = Time.unscaledTime;
        scansInWindow = 0;
      }

      // For example, a fifth valid request within the same half second gets ScanLimit instead of a
      // scan.
      message.Snapshot = scansInWindow++ < 4
        ? FarmCensus.Scan(zdo)
        : new FarmCensus.Snapshot {
          Status = FarmCensus.State.ScanLimit, SettingsRevision = -1
        };
    }

    if (sender == null) {
      AcceptResponse(message);
      return;
    }

    Send(sender, message);
  }

  private void AcceptResponse(Message message) {
    Display display;
    // Responses to superseded requests, or to posts no longer cached, are discarded.
    if (!displays.TryGetValue(message.Post, out display) || display.Request != message.Request)
      return;

    display.Snapshot = message.Snapshot;
    display.ReceivedAt = Time.unscaledTime;
  }

  private static void Send(ZRpc rpc, Message message) {
    if (rpc.IsConnected())
      rpc.Invoke(RpcName, Write(message));
  }

  /// <summary>
  /// Layout: version 3, response flag, request number, post id, settings revision, status, then
  /// twelve counts. TryRead must read the same fields in the same order.
  /// </summary>
  private static ZPackage Write(Message message) {
    var package = new ZPackage();
    package.Write(3);
    package.Write(message.Response ? 1 : 0);
    package.Write(message.Request);
    package.Write(message.Post);
    package.Write(message.Snapshot.SettingsRevision);
    package.Write((int)message.Snapshot.Status);
    var counts = message.Snapshot.Counts;
    package.Write(counts.BoarAdults);
    package.Write(counts.BoarBabies);
    package.Write(counts.BoarProtected);
    package.Write(counts.WolfAdults);
    package.Write(counts.WolfBabies);
    package.Write(counts.WolfProtected);
    package.Write(counts.LoxAdults);
    package.Write(counts.LoxBabies);
    package.Write(counts.LoxProtected);
    package.Write(counts.DeerAdults);
    package.Write(counts.DeerBabies);
    package.Write(counts.DeerProtected);
    return package;
  }

  private static bool TryRead(ZPackage p, out Message message) {
    message = null;
    // Oversized packages are rejected before any parsing.
    if (p == null || p.Size() > 160)
      return false;
    try {
      p.SetPos(0);
      if (p.ReadInt() != 3)
        return false;
      var response = p.ReadInt();
      if (response < 0 || response > 1)
        return false;
      var result = new Message {
        Response = response == 1,
        Request = p.ReadLong(),
        Post = p.ReadZDOID()
      };
      result.Snapshot.SettingsRevision = p.ReadLong();
      var status = p.ReadInt();
      // Status must lie in 0 to 6 to be cast to State.
      if (result.Request <= 0 || result.Snapshot.SettingsRevision < -1 || status < 0 ||
          status > 6)
        return false;
      result.Snapshot.Status = (FarmCensus.State)status;
      var counts = result.Snapshot.Counts;
      counts.BoarAdults = p.ReadInt();
      counts.BoarBabies = p.ReadInt();
      counts.BoarProtected = p.ReadInt();
      counts.WolfAdults = p.ReadInt();
      counts.WolfBabies = p.ReadInt();
      counts.WolfProtected = p.ReadInt();
      counts.LoxAdults = p.ReadInt();
      counts.LoxBabies = p.ReadInt();
      counts.LoxProtected = p.ReadInt();
      counts.DeerAdults = p.ReadInt();
      counts.DeerBabies = p.ReadInt();
      counts.DeerProtected = p.ReadInt();
      // The package must be consumed exactly. Ok requires a real revision, and any other status
      // must carry no counts.
      if (!counts.IsValid(20000) || p.GetPos() != p.Size() ||
          (result.Snapshot.Status == FarmCensus.State.Ok && result.Snapshot.SettingsRevision < 0) ||
          (result.Snapshot.Status != FarmCensus.State.Ok && counts.Total != 0))
        return false;
      message = result;
      return true;
    }
    catch (System.IO.EndOfStreamException) {
      return false;
    }
    catch (ArgumentException) {
      return false;
    }
  }

  private void Clear() {
    foreach (var rpc in connections)
      rpc.Unregister(RpcName);
    connections.Clear();
    nextRequest.Clear();
    displays.Clear();
    scansInWindow = 0;
    windowStart = Time.unscaledTime;
  }

  private void OnDestroy() {
    // Polling stops before clearing so RefreshConnections cannot register handlers again
    // afterwards.
    CancelInvoke();
    Clear();
    if (Instance == this)
      Instance = null;
  }
}
}
