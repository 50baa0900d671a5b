/*
 * Keeps a capped list of serpent status rows and carries it from server to clients over one named
 * RPC. A client calls Ask, which registers the RPC handler on every ready peer and sends a
 * four-byte version request every two seconds until a reply arrives or ten seconds pass, when
 * Unanswered is set. The server answers each peer at most once per second with rows built from
 * known serpents, cached for one second, sorted by identity and cut to forty. Replies are parsed
 * strictly, and any short, oversized or out-of-range content discards the whole reply. ResetWorld
 * clears all per-session state whenever the network instance changes, and static helpers turn a
 * row into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Serpents {
/// <summary>A client sends a four-byte request; the server replies with a bounded
/// snapshot of the serpents it knows.</summary>
internal sealed class SerpentFleet : MonoBehaviour {
    private const string RpcName = "Fenvelor.Serpent.Fleet.v1";
    private const int Version = 2;
    /// <summary>
    /// MaxReply is the largest reply package, in bytes, that ReadReply will try to parse.
    /// </summary>
    private const int MaxStatus = 120, MaxNote = 60, MaxReply = 65536;
    /// <summary>
    /// Read also enforces these limits, so a row that breaks them makes the whole reply invalid.
    /// </summary>
    internal const int MaxRows = 40, MaxName = 20;
    internal static SerpentFleet Instance;

    /// <summary>
    /// One serpent's snapshot, written and read field by field in the order used by Write and Read.
    /// </summary>
    internal sealed class Row {
        internal ZDOID Serpent;
        internal long SettingsRevision;
        internal Guid Identity;
        internal int Mode, Phase, Depot, Cargo;
        internal bool HasRoute, HoldA, HoldB, Dead, TransferLoading;
        internal float RouteLength, Progress;
        internal Vector3 Position;
        internal string Status = "";
        internal string Name = "";
    }

    internal List<Row> Rows { get; private set; } = new List<Row>();
    internal float ReceivedAt { get; private set; }
    internal bool Unanswered { get; private set; }
    /// <summary>
    /// RPC connections that have this component's handler registered; Receive ignores packets from
    /// any other connection.
    /// </summary>
    private readonly HashSet<ZRpc> peers = new HashSet<ZRpc>();
    /// <summary>
    /// Maps a peer uid to the time until which its repeated requests get no answer; Connect removes
    /// expired entries.
    /// </summary>
    private readonly Dictionary<long, float> answered = new Dictionary<long, float>();
    /// <summary>
    /// world is the network instance all other state belongs to; built and builtAt hold the
    /// server's one-second row cache.
    /// </summary>
    private ZNet world; private List<Row> built; private float builtAt;
    private float nextConnections, nextAsk, askedAt;
    private bool asking;

    private void Awake() { Instance = this; }
    private void OnDestroy() {
        foreach (var peer in peers) peer.Unregister(RpcName);
        peers.Clear();
        if (Instance == this) Instance = null;
    }

    private void Update() {
        ResetWorld();
        // Connection upkeep and resends run at most every quarter second.
        if (!world || Time.unscaledTime < nextConnections) return;
        nextConnections = Time.unscaledTime + .25f;
        Connect();
        if (!asking) return;
        // askedAt is set only when a new ask begins, so calling Ask again while waiting does not
        // extend the ten-second window.
        if (Time.unscaledTime - askedAt >= 10f) {
            asking = false; Unanswered = true;
        } else if (Time.unscaledTime >= nextAsk) Send();
    }

    internal void Ask() {
        ResetWorld();
        if (!world) return;
        // The server already holds the data, so it fills Rows directly without any network
        // traffic.
        if (world.IsServer()) { Accept(Build()); return; }
        if (!asking) askedAt = Time.unscaledTime;
        asking = true; Connect(); Send();
    }

    private void Connect() {
        var live = new HashSet<ZRpc>();
        // HashSet.Add returns false for a known connection, so the handler is registered once per
        // connection.
        foreach (var peer in world.GetPeers().Where(p => p.IsReady())) {
            live.Add(peer.m_rpc);
            if (peers.Add(peer.m_rpc))
                peer.m_rpc.Register<ZPackage>(RpcName, (sender, packet) => Receive(sender, packet));
        }
        // ToArray snapshots the stale entries so the set is not modified while it is being
        // enumerated.
        foreach (var rpc in peers.Where(r => !live.Contains(r)).ToArray()) {
            rpc.Unregister(RpcName); peers.Remove(rpc);
        }
        foreach (var id in answered.Where(pair => pair.Value <= Time.unscaledTime).Select(pair => pair.Key).ToArray()) answered.Remove(id);
    }

    private void Send() {
        // The retry time is set before the connection check, so a missing server peer also waits
        // two seconds before the next try.
        nextAsk = Time.unscaledTime + 2f;
        var rpc = world.GetServerPeer()?.m_rpc;
        if (rpc == null || !rpc.IsConnected()) return;
        // The request holds only the version int, which is the four bytes Answer requires.
        var package = new ZPackage(); package.Write(Version);
        rpc.Invoke(RpcName, package);
    }

    private void Receive(ZRpc sender, ZPackage packet) {
        // Drops packets that arrive after the network instance changed or on connections this
        // component did not register.
        if (!world || world != ZNet.instance || !peers.Contains(sender) || packet == null) return;
        if (world.IsServer()) Answer(sender, packet);
        else if (world.GetServerPeer()?.m_rpc == sender) Consume(packet);
    }

    private void Answer(ZRpc sender, ZPackage request) {
        var peer = world.GetPeer(sender);
        if (peer == null || !peer.IsReady() || request.Size() != 4) return;
        request.SetPos(0);
        if (request.ReadInt() != Version) return;
        // A second request from the same peer within one second gets no reply; the client's
        // two-second resend asks again later.
        if (answered.TryGetValue(peer.m_uid, out var expiry) && expiry > Time.unscaledTime) return;
        answered[peer.m_uid] = Time.unscaledTime + 1f;
        if (sender.IsConnected()) sender.Invoke(RpcName, Reply(Build()));
    }

    private void Consume(ZPackage reply) {
        var rows = ReadReply(reply);
        if (rows != null) Accept(rows);
    }

    private void Accept(List<Row> rows) {
        // The list is copied, so the server's cached list is not shared with Rows.
        Rows = new List<Row>(rows); ReceivedAt = Time.unscaledTime; asking = false; Unanswered = false;
    }

    internal static ZPackage Reply(List<Row> rows) {
        var package = new ZPackage(); package.Write(Version);
        package.Write(rows.Count);
        foreach (var row in rows) Write(package, row);
        return package;
    }

    internal static List<Row> ReadReply(ZPackage reply) {
        // Eight bytes is the minimum: the version int plus the row count, as in an empty reply.
        if (reply == null || reply.Size() < 8 || reply.Size() > MaxReply) return null;
        try {
            reply.SetPos(0);
            if (reply.ReadInt() != Version) return null;
            var count = reply.ReadInt();
            if (count < 0 || count > MaxRows) return null;
            var rows = new List<Row>(count);
            for (var i = 0; i < count; i++) rows.Add(Read(reply));
            // Trailing bytes after the last row also reject the reply.
            return reply.GetPos() == reply.Size() ? rows : null;
        } catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException
            || e is OverflowException || e is FormatException) {
            return null;
        }
    }

    /// <summary>Rebuilt at most once per second.</summary>
    private List<Row> Build() {
        // Repeated calls within a second return the same list object.
        if (built != null && Time.unscaledTime < builtAt + 1f) return built;
        var rows = new List<Row>();
        foreach (var z in SerpentTravel.Known) {
            if (z == null || !z.IsValid()) continue;
            var s = SerpentRecord.Read(z);
            if (s != null) rows.Add(Describe(z, s));
        }
        // Sorting by the hex identity keeps the order stable across rebuilds, so cutting to
        // MaxRows keeps the same serpents.
        rows.Sort((a, b) => string.CompareOrdinal(a.Identity.ToString("N"), b.Identity.ToString("N")));
        if (rows.Count > MaxRows) rows.RemoveRange(MaxRows, rows.Count - MaxRows);
        built = rows; builtAt = Time.unscaledTime; return rows;
    }

    internal static Row Describe(ZDO z, SerpentState s) {
        var route = s.Route;
        var status = SerpentRecord.Status(z);
        // Status is cut to MaxStatus so that Read accepts it on the client.
        var row = new Row { Serpent = z.m_uid, SettingsRevision = s.SettingsRevision, Identity = s.Identity, Mode = (int)s.TravelMode,
            Phase = (int)s.Phase, Depot = s.Depot, Cargo = Count(s.Cargo), HasRoute = route != null,
            HoldA = route != null && route.A.Hold, HoldB = route != null && route.B.Hold, Dead = s.Dead,
            TransferLoading = s.TransferLoading, RouteLength = route == null ? 0 : (float)route.Length,
            Status = status.Length <= MaxStatus ? status : status.Substring(0, MaxStatus),
            Position = z.GetPosition(), Name = SerpentRecord.CustomName(z) };
        if (route != null && route.Length > 0) {
            // Example: RouteProgress 30 on a 120 m route gives 0.25, or 0.75 when Reverse is set;
            // the result is clamped to 0..1.
            var fraction = s.RouteProgress / route.Length;
            row.Progress = (float)Math.Max(0, Math.Min(1, s.Reverse ? 1 - fraction : fraction));
        }
        return row;
    }

    /// <summary>
    /// Forces the next Build to read the serpents again instead of returning the cached list.
    /// </summary>
    internal void Invalidate() { built = null; }

    internal static int Count(byte[] cargo) {
        try { return FarmCargo.Unpack(cargo).Count; }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is OverflowException) {
            // If unpacking fails, the int at byte offset 8 is used when the array has at least 12
            // bytes, clamped to 0..50.
            return cargo.Length >= 12 ? Math.Max(0, Math.Min(50, BitConverter.ToInt32(cargo, 8))) : 0;
        }
    }

    /// <summary>
    /// Uses the first four hex digits of the identity.
    /// </summary>
    internal static string Name(Guid identity) { return "Serpent " + identity.ToString("N").Substring(0, 4); }
    internal static string Label(string name, Guid identity) { return string.IsNullOrEmpty(name) ? Name(identity) : name; }

    /// <summary>
    /// Drops angle brackets and turns each run of whitespace or control characters into one space.
    /// Leading runs are dropped because space stays false while the builder is empty, and trailing
    /// runs are dropped because a space is only added before a later character. Example: "  a \t
    /// b&lt;&gt;" becomes "a b".
    /// </summary>
    internal static string CleanName(string text) {
        if (string.IsNullOrEmpty(text)) return "";
        var builder = new StringBuilder();
        var space = false;
        foreach (var c in text) {
            if (c == '<' || c == '>') continue;
            if (char.IsWhiteSpace(c) || char.IsControl(c)) space = builder.Length > 0;
            else {
                if (space) { builder.Append(' '); space = false; }
                builder.Append(c);
            }
        }
        if (builder.Length <= MaxName) return builder.ToString();
        // If the twentieth character is a high surrogate, the cut is made at nineteen so a
        // surrogate pair is not split.
        var length = char.IsHighSurrogate(builder[MaxName - 1]) ? 19 : MaxName;
        return builder.ToString(0, length).TrimEnd();
    }

    internal static int NextStop(int phase, int depot, bool transferLoading) {
        // Phases 4 and 2, and phase 5 while transferLoading is set, point at the other depot;
        // example: depot 0 in phase 4 gives 1.
        return phase == 4 || phase == 2 || (phase == 5 && transferLoading) ? 1 - depot : depot;
    }

    internal static string Where(Row r) {
        if (r.Dead) return "Recovering cargo";
        if (r.Mode != 1) return "Ride mode";
        if (!r.HasRoute) return "No route";
        var from = r.Depot == 0 ? "A" : "B";
        // Example: depot 1 with Progress 0.374 reads "Sailing B → A · 37%".
        if (r.Phase == 4) return "Sailing " + from + " → " + (r.Depot == 0 ? "B" : "A") + " · " + ((int)Math.Round(r.Progress * 100)).ToString() + "%";
        // The hold flag of the depot the serpent is at decides between the paused texts.
        if (r.Depot == 0 ? r.HoldA : r.HoldB) return r.Phase == 3 || (r.Phase == 5 && !r.TransferLoading) ? "Unloading at depot " + from + ", then pauses" : "Paused at depot " + from;
        return (r.Phase == 1 ? "Waiting at depot " : "At depot ") + from;
    }

    internal static string Note(string status) {
        // Statuses starting with these prefixes are hidden because Where already describes the
        // same state.
        if (string.IsNullOrEmpty(status) || status.StartsWith("Work paused at depot ", StringComparison.Ordinal)
            || status.StartsWith("Sailing to depot ", StringComparison.Ordinal)
            || status.StartsWith("Waiting for ", StringComparison.Ordinal)
            || status.StartsWith("Unloading at depot ", StringComparison.Ordinal)) return "";
        // Longer notes keep 59 characters plus an ellipsis, for 60 in all.
        return status.Length > MaxNote ? status.Substring(0, MaxNote - 1).TrimEnd() + "…" : status;
    }

    internal static string Text(Row r, Vector3 viewer) {
        var distance = SerpentRoute.Distance(r.Position, viewer);
        // The 999.5 threshold stops a value like 999.7 from printing as "1000 m"; it prints "1.0
        // km" instead.
        var meters = distance < 999.5 ? distance.ToString("0", CultureInfo.InvariantCulture) + " m"
            : (distance / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        var line = Where(r) + " · hold " + r.Cargo.ToString() + "/" + 50.ToString();
        var note = Note(r.Status);
        // The note is added only if the line does not already contain it, ignoring case.
        if (note.Length > 0 && line.IndexOf(note, StringComparison.OrdinalIgnoreCase) < 0) line += " · " + note;
        return Label(r.Name, r.Identity) + " · " + meters + " · " + (r.HasRoute ? "route " + r.RouteLength.ToString("N0", CultureInfo.InvariantCulture) + " m" : "no route")
            + "\n" + line;
    }

    internal static void Write(ZPackage p, Row r) {
        // Field order here must match Read exactly, or every later field is misread.
        p.Write(r.Serpent); p.Write(r.SettingsRevision); HaulerState.WriteGuid(p, r.Identity); p.Write(r.Mode); p.Write(r.Phase);
        p.Write(r.Depot); p.Write(r.Cargo); p.Write(r.HasRoute); p.Write(r.HoldA); p.Write(r.HoldB);
        p.Write(r.Dead); p.Write(r.TransferLoading); p.Write(r.RouteLength); p.Write(r.Progress); p.Write(r.Status ?? ""); p.Write(r.Position); p.Write(r.Name ?? "");
    }

    internal static Row Read(ZPackage p) {
        Row row;
        try {
            row = new Row { Serpent = p.ReadZDOID(), SettingsRevision = p.ReadLong(), Identity = HaulerState.ReadGuid(p),
                Mode = p.ReadInt(), Phase = p.ReadInt(), Depot = p.ReadInt(), Cargo = p.ReadInt(), HasRoute = p.ReadBool(),
                HoldA = p.ReadBool(), HoldB = p.ReadBool(), Dead = p.ReadBool(), TransferLoading = p.ReadBool(), RouteLength = p.ReadSingle(),
                Progress = p.ReadSingle(), Status = p.ReadString(), Position = p.ReadVector3(), Name = p.ReadString() };
        } catch (Exception e) when (e is IOException || e is ArgumentException || e is OverflowException || e is FormatException) {
            // Parse failures become InvalidDataException, one of the exceptions ReadReply catches
            // and turns into a null reply.
            throw new InvalidDataException("Truncated fleet row", e);
        }
        // Any out-of-range field throws, so a single bad row rejects the whole reply.
        if (row.Serpent == ZDOID.None || row.SettingsRevision < 0 || row.Identity == Guid.Empty || row.Mode < 0 || row.Mode > 1 || row.Phase < 0 || row.Phase > 8 || row.Depot < 0 || row.Depot > 1
            || row.Cargo < 0 || row.Cargo > 50 || !Finite(row.RouteLength) || row.RouteLength < 0 || !Finite(row.Progress) || row.Progress < 0 || row.Progress > 1
            || row.Status == null || row.Status.Length > MaxStatus || !SerpentRoute.Point(row.Position)
            || row.Name == null || row.Name.Length > MaxName) throw new InvalidDataException("Invalid fleet row");
        return row;
    }

    private static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private void ResetWorld() {
        // Runs from both Update and Ask, so state from an earlier network instance never carries
        // over.
        if (world == ZNet.instance) return;
        foreach (var peer in peers) peer.Unregister(RpcName);
        peers.Clear(); answered.Clear(); world = ZNet.instance; built = null;
        // Clearing nextConnections lets the next Update connect at once.
        Rows = new List<Row>(); ReceivedAt = 0; asking = Unanswered = false; nextConnections = 0;
    }
}
}
