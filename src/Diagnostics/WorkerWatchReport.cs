/*
 * On the server, once per second, reads each ready player's watched spots from their character's
 * ZDO, resolves each spot into an Entry and sends that player a packed byte report. The host's own
 * report goes straight to WorkerWatchMap; other players receive theirs over a per-peer RPC.
 * Resolved entries are cached per spot key and shared across players. Labels are kept up to five
 * seconds, and failures are logged at most once a minute per spot. Pack and Read define the wire
 * layout, and WorkerWatchMap passes every incoming report through Read, which rejects malformed or
 * out-of-bounds data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Diagnostics;

/// <summary>Host-side report of each player's watched spots. Rebuilt every second and sent
/// to that player; labels are reused for 5s.</summary>
internal sealed class WorkerWatchReport : MonoBehaviour
{
    private const string RpcName = "Fenvelor.Watch.v1";
    private const int Version = 1;
    /// <summary>
    /// MaxDots caps the dots per entry both when resolving and when reading; MaxBytes bounds the
    /// payload Read accepts.
    /// </summary>
    internal const int MaxDots = 12;
    internal const int MaxLabel = 160;
    internal const int MaxBytes = 16 * 1024;
    internal const float MaxRadius = 1000f;
    internal const float ReportSeconds = 1f;

    /// How long a resolved label is reused before it is rebuilt.
    internal const float CountSeconds = 5f;

    /// <summary>
    /// RPC endpoints with the handler registered; Send delivers only to these.
    /// </summary>
    private readonly HashSet<ZRpc> peers = new();
    /// <summary>
    /// Keyed by the single-spot string from WorkerWatch.Format, so players watching the same spot
    /// share one resolution.
    /// </summary>
    private readonly Dictionary<string, Cached> cache = new();
    private ZNet world;
    private float nextConnections;
    private float nextReport;

    /// <summary>One watched spot's latest server observation.</summary>
    internal sealed class Entry
    {
        internal WorkerWatch.Kind Kind;
        internal Vector3 At;
        internal bool Found;
        internal ZDOID Anchor = ZDOID.None;
        internal float Radius;
        internal string Label = "";
        internal readonly List<KeyValuePair<ZDOID, Vector3>> Dots = new();
    }

    private sealed class Cached
    {
        internal Entry Entry;
        internal float Until;
        /// <summary>
        /// Until limits reuse of the whole entry, LabelUntil limits reuse of its label, and
        /// WarnedUntil throttles warnings.
        /// </summary>
        internal float LabelUntil, WarnedUntil;
    }

    private void OnDestroy()
    {
        foreach (ZRpc peer in peers) peer.Unregister(RpcName);
        peers.Clear();
    }

    private void Update()
    {
        // A new or vanished ZNet invalidates registrations and cached results; resetting
        // nextReport makes the next server tick report immediately.
        if (world != ZNet.instance) { peers.Clear(); cache.Clear(); world = ZNet.instance; nextReport = 0f; }
        if (!world || ZDOMan.instance == null) return;
        // Connections are tracked on clients as well, so a client registers the handler on its
        // server peer and can receive reports.
        if (Time.unscaledTime >= nextConnections) { nextConnections = Time.unscaledTime + .25f; Connect(); }
        if (!world.IsServer() || Time.unscaledTime < nextReport) return;
        nextReport = Time.unscaledTime + ReportSeconds;
        Report();
    }

    private void Connect()
    {
        HashSet<ZRpc> live = new();
        foreach (ZNetPeer p in world.GetPeers())
        {
            if (!p.IsReady()) continue;
            live.Add(p.m_rpc);
            // HashSet.Add returns true only for a new rpc, so the handler is registered once per
            // connection.
            if (peers.Add(p.m_rpc)) p.m_rpc.Register<ZPackage>(RpcName, Receive);
        }
        // Rpcs of peers that left or are no longer ready are unregistered and dropped; ToArray
        // lets the set change during the loop.
        foreach (ZRpc dead in peers.Where(r => !live.Contains(r)).ToArray()) { dead.Unregister(RpcName); peers.Remove(dead); }
    }

    private void Report()
    {
        var players = new List<(long uid, ZDOID id)>();
        // The host's own player is listed under the local uid, which Send recognises and delivers
        // without the network.
        if (Player.m_localPlayer) players.Add((ZNet.GetUID(), Player.m_localPlayer.GetZDOID()));
        foreach (ZNetPeer p in world.GetPeers()) if (p.IsReady() && p.m_characterID != ZDOID.None) players.Add((p.m_uid, p.m_characterID));
        var used = new HashSet<string>();
        foreach (var who in players)
        {
            // A missing ZDO or absent value yields an empty string.
            string text = ZDOMan.instance.GetZDO(who.id)?.GetString("fenvelor.watch.v2", "") ?? "";
            var spots = WorkerWatch.Parse(text);
            // Players with no spots are sent nothing, so their previous report is not renewed.
            if (spots.Count == 0) continue;
            var entries = new List<Entry>();
            foreach (WorkerWatch.Spot spot in spots) { string key = WorkerWatch.Format(new[] { spot }); used.Add(key); entries.Add(Resolve(key, spot)); }
            Send(who.uid, Pack(entries));
        }
        // Cache entries for spots that no player watched this round are dropped.
        foreach (string dead in cache.Keys.Where(k => !used.Contains(k)).ToList()) cache.Remove(dead);
    }

    private Entry Resolve(string key, WorkerWatch.Spot spot)
    {
        float now = Time.unscaledTime;
        if (!cache.TryGetValue(key, out Cached cached)) cache[key] = cached = new Cached();
        // Cached entries live for 0.9 × ReportSeconds: one resolved at t=10.0 is reused until 10.9
        // and rebuilt at the 11.0 report, while lookups by other players in the same round reuse
        // it.
        if (cached.Entry != null && now < cached.Until) return cached.Entry;
        // Defaults to not found at the watched position with an empty label, which is what is sent
        // when no anchor exists.
        var entry = new Entry { Kind = spot.Kind, At = spot.At };
        try
        {
            ZDO anchor = WorkerWatchRoles.Anchor(spot);
            if (anchor != null)
            {
                entry.Found = true;
                entry.Anchor = anchor.m_uid;
                // A found entry reports the anchor's current position instead of the stored one.
                entry.At = anchor.GetPosition();
                float raw = WorkerWatchRoles.Radius(spot.Kind, anchor);
                // NaN becomes 0 and other values are clamped to 0..MaxRadius, matching the bounds
                // Read enforces.
                entry.Radius = float.IsNaN(raw) ? 0f : Mathf.Clamp(raw, 0f, MaxRadius);
                WorkerWatchRoles.Dots(spot.Kind, anchor, entry.Dots);
                if (entry.Dots.Count > MaxDots) entry.Dots.RemoveRange(MaxDots, entry.Dots.Count - MaxDots);
                // The label is reused only if the previous entry was found on the same anchor
                // within its five-second window; otherwise it is rebuilt and the window restarts.
                if (cached.Entry is { Found: true } previous && previous.Anchor == entry.Anchor && now < cached.LabelUntil) entry.Label = previous.Label;
                else
                {
                    entry.Label = WorkerWatchRoles.Clip(WorkerWatchRoles.Label(spot.Kind, anchor));
                    cached.LabelUntil = now + CountSeconds;
                }
            }
        }
        catch (Exception ex)
        {
            // A spot that cannot be read must not block the rest of the report.
            entry.Label = "Report failed (" + ex.GetType().Name + ")";
            // Warnings for a spot are limited to one per 60 seconds; the failed entry is still
            // cached and sent with its error label.
            if (now >= cached.WarnedUntil) { cached.WarnedUntil = now + 60f; Jotunn.Logger.LogWarning("Fenvelor watch: the " + WorkerWatch.Name(spot.Kind) + " at " + key + " could not be read: " + ex); }
        }
        cached.Entry = entry;
        cached.Until = now + ReportSeconds * .9f;
        return entry;
    }

    private void Send(long peer, byte[] data)
    {
        // The host's own report bypasses the network.
        if (peer == ZNet.GetUID()) { WorkerWatchMap.Report(data); return; }
        ZRpc rpc = world.GetPeer(peer)?.m_rpc;
        // Only peers registered by Connect that are still connected are sent to; others are
        // skipped silently.
        if (rpc == null || !peers.Contains(rpc) || !rpc.IsConnected()) return;
        // The report travels as a byte array so the receiver checks its version itself.
        ZPackage envelope = new(); envelope.Write(data); rpc.Invoke(RpcName, envelope);
    }

    private void Receive(ZRpc sender, ZPackage p)
    {
        // Accepted only on a client, from its current server peer; anything from another sender or
        // an outdated ZNet is ignored.
        if (!world || world != ZNet.instance || world.IsServer() || world.GetServerPeer()?.m_rpc != sender || p == null) return;
        try { WorkerWatchMap.Report(p.ReadByteArray()); }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or System.IO.InvalidDataException) { /* keep last valid */ }
    }

    internal static byte[] Pack(IList<Entry> entries)
    {
        ZPackage p = new();
        // Layout is version and entry count, then per entry: kind, position, anchor, found flag,
        // radius, label, dot count and each dot's id and position. Read consumes the fields in
        // this same order.
        p.Write(Version);
        p.Write(entries.Count);
        foreach (Entry e in entries)
        {
            p.Write((int)e.Kind); p.Write(e.At); p.Write(e.Anchor); p.Write(e.Found); p.Write(e.Radius); p.Write(e.Label ?? "");
            p.Write(e.Dots.Count);
            foreach (var dot in e.Dots) { p.Write(dot.Key); p.Write(dot.Value); }
        }
        return p.GetArray();
    }

    // A null result keeps the last valid report. Every field the overlay trusts is bounded here.
    internal static List<Entry> Read(byte[] bytes)
    {
        // Eight bytes is the minimum for the version and count ints.
        if (bytes == null || bytes.Length < 8 || bytes.Length > MaxBytes) return null;
        try
        {
            ZPackage p = new(bytes);
            if (p.ReadInt() != Version) return null;
            int count = p.ReadInt();
            // At most eight entries are accepted; a larger count rejects the whole report.
            if (count < 0 || count > 8) return null;
            var entries = new List<Entry>();
            for (int i = 0; i < count; i++)
            {
                int kind = p.ReadInt();
                var entry = new Entry { At = p.ReadVector3(), Anchor = p.ReadZDOID(), Found = p.ReadBool(), Radius = p.ReadSingle(), Label = p.ReadString() };
                // Kinds past the last one (Guard) are rejected; a new kind needs this bound raised as well.
                if (kind < 0 || kind > (int)WorkerWatch.Kind.Guard || !Farming.FarmCensus.Point(entry.At).IsValid
                    || float.IsNaN(entry.Radius) || entry.Radius < 0f || entry.Radius > MaxRadius || entry.Label == null || entry.Label.Length > MaxLabel) return null;
                entry.Kind = (WorkerWatch.Kind)kind;
                int dots = p.ReadInt();
                if (dots < 0 || dots > MaxDots) return null;
                for (int d = 0; d < dots; d++)
                {
                    ZDOID id = p.ReadZDOID(); Vector3 at = p.ReadVector3();
                    // Each dot needs a real id and a position that FarmCensus.Point accepts.
                    if (id == ZDOID.None || !Farming.FarmCensus.Point(at).IsValid) return null;
                    entry.Dots.Add(new KeyValuePair<ZDOID, Vector3>(id, at));
                }
                entries.Add(entry);
            }
            // Leftover bytes after the last entry reject the report.
            return p.GetPos() == p.Size() ? entries : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or System.IO.InvalidDataException) { return null; }
    }
}
