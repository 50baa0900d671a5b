/*
 * Runs on the server only, driving fishing posts whose workers and chests lie outside every player
 * area. Update finds posts through a throttled query of ZDO extra data, with Notice adding new
 * ones at once, then visits posts round-robin within a per-frame time budget. Each post tick
 * claims its worker records, moves bodies that have no loaded instance, forwards records to
 * distant owners and leases the chests its workers need. Leases are Site entries keyed by post and
 * chest; they are handed to SerpentActivity together with nearby ward objects and settled when
 * unwanted or untouched for three seconds. All state resets whenever the ZNet or ZNetScene
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Fishing {
  internal sealed class FishingActivity : MonoBehaviour {
    /// <summary>
    /// Search radius in metres around a chest, and around its post, when collecting ward objects
    /// for a site.
    /// </summary>
    internal const float LocationReach = 64f;
    /// <summary>
    /// A worker joins a chest's site only within this many metres of the chest; Lease compares it
    /// squared, against 900.
    /// </summary>
    internal const float BodyReach = 30f;
    /// <summary>
    /// Seconds a site's ward scan stays fresh before Lease rescans it.
    /// </summary>
    internal const float ProtectionSeconds = 10f;
    /// <summary>
    /// Interval in seconds between Forward passes for each post.
    /// </summary>
    internal const float ForwardSeconds = 3f;
    /// <summary>
    /// Pause after a full discovery pass ends, or a query finds nothing, before the extra-data
    /// index is queried again.
    /// </summary>
    internal const float DiscoverySeconds = 60f;
    internal const float DiagnosisSeconds = 60f;
    /// <summary>
    /// The post loop stops once the frame's stopwatch passes this; discovery and diagnosis run
    /// first, so their time counts toward it.
    /// </summary>
    internal const double BudgetMs = 1.5;
    internal static FishingActivity Instance;

    private const string PostKey = "fenvelor.fishing.post.v1";
    private const string StorageIdentityKey = "fenvelor.storage.identity.v1";
    private static readonly int PostPrefab = "Fenvelor_FishingPost".GetStableHashCode();
    private static readonly int PostKeyHash = PostKey.GetStableHashCode();

    /// <summary>
    /// Posts visited round-robin by cursor; known mirrors their ids so each post is listed once.
    /// </summary>
    private readonly List<ZDO> posts = new List<ZDO>();
    /// <summary>
    /// Ids from the last extra-data query, checked 16 per call through discoveryCursor.
    /// </summary>
    private readonly List<ZDOID> discovered = new List<ZDOID>();
    private readonly HashSet<ZDOID> known = new HashSet<ZDOID>();
    private readonly Dictionary<ZDOID, Track> tracks = new Dictionary<ZDOID, Track>();
    private readonly Dictionary<Guid, Site> sites = new Dictionary<Guid, Site>();
    /// <summary>
    /// Last time each unloaded worker body was stepped, so Move can scale its step by the real gap.
    /// </summary>
    private readonly Dictionary<ZDOID, float> moved = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Ward radius per prefab hash, 0 for prefabs without a PrivateArea.
    /// </summary>
    private readonly Dictionary<int, float> wardRadii = new Dictionary<int, float>();
    private readonly Stopwatch budget = new Stopwatch();
    private ZNet world;
    private ZNetScene scene;
    private int cursor;
    private int discoveryCursor;
    /// <summary>
    /// Site scans still allowed this frame; Update sets it to 2 and Lease spends it.
    /// </summary>
    private int scans;
    private float nextScan, nextDiagnosis;

    internal int ActiveSites => sites.Count;

    private void Awake() { Instance = this; }
    private void OnDestroy() {
      Clear();
      if (Instance == this) Instance = null;
    }
    /// <summary>
    /// Settles every lease with SerpentActivity before forgetting the sites, so no acquired area
    /// outlives this state.
    /// </summary>
    private void Clear() {
      foreach (Site site in sites.Values)
        SerpentActivity.Instance?.Settle(site.Key);
      posts.Clear();
      discovered.Clear();
      known.Clear();
      tracks.Clear();
      sites.Clear();
      moved.Clear();
      wardRadii.Clear();
      cursor = discoveryCursor = 0;
      nextScan = nextDiagnosis = 0f;
    }

    /// <summary>
    /// Hashes the post identity and subject id with SHA-256 and keeps the first 16 bytes, so the
    /// same post and chest always map to the same Guid.
    /// </summary>
    internal static Guid SiteKey(Guid post, ZDOID subject) {
      using (SHA256 sha = SHA256.Create()) return new Guid(sha.ComputeHash(Encoding.UTF8.GetBytes(
        "Fenvelor.FishingSite.v1:" + post.ToString("N") + ":" + subject.UserID + ":" + subject.ID))
        .Take(16).ToArray());
    }

    private void Update() {
      // A new world or scene makes every cached ZDO stale, so all state is dropped and the new
      // instances are remembered.
      if (world != ZNet.instance || scene != ZNetScene.instance) {
        Clear(); world = ZNet.instance; scene = ZNetScene.instance;
      }
      // Nothing runs on clients, or before the fishing, serpent and network systems exist.
      if (!world || !world.IsServer() || ZDOMan.instance == null || !scene || !ZoneSystem.instance
          || !FishingRegistration.Ready || !SerpentActivity.Instance || !FishingNetwork.Instance)
        return;
      float now = Time.unscaledTime;
      budget.Restart();
      // At most two site scans per frame; further stale sites wait for later frames.
      scans = 2;
      Discover(now);
      if (now >= nextDiagnosis) {
        nextDiagnosis = now + DiagnosisSeconds;
        using (new RuntimePerformance.Sample(RuntimePerformance.Loop.Reports)) Diagnose();
      }
      for (int i = 0; i < posts.Count && budget.Elapsed.TotalMilliseconds < BudgetMs; i++) {
        // Wraps the cursor because the list can shrink; the loop makes at most posts.Count visits
        // per frame.
        cursor %= posts.Count;
        ZDO post = posts[cursor++];
        // A post is dropped when its ZDO was destroyed, replaced in ZDOMan or changed prefab;
        // removing it from known lets discovery add it again later.
        if (post == null || !post.IsValid() || ZDOMan.instance.GetZDO(post.m_uid) != post
            || post.GetPrefab() != PostPrefab) {
          if (post != null) {
            known.Remove(post.m_uid);
            tracks.Remove(post.m_uid);
          }
          // Steps the cursor and counter back so the element shifted into this slot is visited
          // next.
          posts.RemoveAt(--cursor);
          --i;
          continue;
        }
        Tick(post, now);
      }
      // Sites no tick has leased for over 3 s are settled here, for example when their post was
      // dropped or has no identity.
      foreach (Site site in sites.Values.Where(s => now - s.Touched > 3f).ToArray()) Drop(site);
    }

    /// <summary>
    /// Runs at most every 0.1 s. While ids remain it checks 16 per call, so a list of 40 takes
    /// three calls. When the list is exhausted, or a fresh query returns none, the next query waits
    /// DiscoverySeconds; a non-empty fresh query is processed from the next call.
    /// </summary>
    private void Discover(float now) {
      if (now < nextScan) return;
      nextScan = now + 0.1f;
      if (discoveryCursor < discovered.Count) {
        for (int scan = 0; scan < 16 && discoveryCursor < discovered.Count; scan++) {
          ZDO post = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
          if (post != null && post.IsValid() && post.GetPrefab() == PostPrefab
              && known.Add(post.m_uid)) posts.Add(post);
        }
        if (discoveryCursor >= discovered.Count) nextScan = now + DiscoverySeconds;
        return;
      }
      discovered.Clear();
      discoveryCursor = 0;
      discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
        PostKeyHash));
      if (discovered.Count == 0) nextScan = now + DiscoverySeconds;
    }

    /// <summary>
    /// Registers a post at once instead of waiting for the next discovery pass; known keeps it from
    /// being listed twice.
    /// </summary>
    internal void Notice(ZDO post) {
      if (post == null || !post.IsValid() || post.GetPrefab() != PostPrefab
          || !world || !world.IsServer()) return;
      if (known.Add(post.m_uid)) posts.Add(post);
    }

    /// <summary>
    /// Logs each post that lies outside every player area, or has a living worker body outside one,
    /// with each living worker's slot, phase, status and catch.
    /// </summary>
    private void Diagnose() {
      foreach (ZDO post in posts) {
        if (post == null || !post.IsValid()) continue;
        List<string> lines = new List<string>();
        bool foreign = !SerpentActivity.PlayerArea(post.GetPosition());
        foreach (ZDO z in FishingRecord.Slots(post)) {
          FishingState s = FishingRecord.Peek(z);
          if (z == null || s == null || !s.Living) continue;
          ZDO body = FishingRecord.Worker(z, s);
          if (body != null && !SerpentActivity.PlayerArea(body.GetPosition())) foreign = true;
          lines.Add("Netcaster " + (s.Slot + 1) + " " + s.Phase + " \"" + s.Status + "\""
            + (body == null ? "; no body" : "") + "; caught " + s.Caught);
        }
        if (foreign && lines.Count > 0) {
          Jotunn.Logger.LogInfo("Fenvelor fishing away: shrine "
            + post.GetPosition().ToString("0") + ", radius "
            + FishingPost.Radius(post).ToString("0") + " m, " + sites.Count + " chests woken");
          foreach (string line in lines) Jotunn.Logger.LogInfo("Fenvelor fishing away:   " + line);
        }
      }
    }

    /// <summary>
    /// Runs each post at most every 0.1 s, and only once the post has a storage identity, which
    /// also keys its sites.
    /// </summary>
    private void Tick(ZDO post, float now) {
      Track track;
      if (!tracks.TryGetValue(post.m_uid, out track)) tracks[post.m_uid] = track = new Track();
      if (now < track.NextTick || !FarmStorage.Identity(post, PostKey, out Guid identity)) return;
      track.NextTick = now + 0.1f;
      // The record id list is refreshed every 10 s. Records in Vacant or Dead are skipped each tick.
      if (track.Records == null || now - track.RecordsAt > 10f) {
        track.Records = FishingRecord.Slots(post).Where(r => r != null).Select(r => r.m_uid).ToArray();
        track.RecordsAt = now;
      }
      List<Entry> entries = new List<Entry>();
      foreach (ZDOID id in track.Records) {
        ZDO record = ZDOMan.instance.GetZDO(id);
        FishingState state = FishingRecord.Peek(record);
        if (record != null && state != null && state.Phase != FishingState.Step.Vacant
            && state.Phase != FishingState.Step.Dead) entries.Add(new Entry {
          Record = record, State = state, Worker = FishingRecord.Worker(record, state)
        });
      }
      foreach (Entry e in entries) {
        Claim(e.Record);
        // Only the record's owner sends its pulse, so a record still owned by another peer is not
        // pulsed here.
        if (e.Record.GetOwner() == ZNet.GetUID()) FishingNetwork.Instance.PulseRecord(e.Record.m_uid);
        if (e.Worker == null) continue;
        Move(post, e, now);
        // All entries share the post's Forwarded time, which is advanced once after the loop so
        // every worker is forwarded in the same pass.
        if (now - track.Forwarded >= ForwardSeconds) Forward(post, e);
      }
      if (now - track.Forwarded >= ForwardSeconds) track.Forwarded = now;
      Sites(post, identity, entries, now);
    }

    /// <summary>
    /// Moves ownership to the server only for ZDOs outside every player area, then sends the change
    /// at once.
    /// </summary>
    internal static void Claim(ZDO z) {
      if (z == null || !ZNet.instance || !ZNet.instance.IsServer() || z.GetOwner() == ZNet.GetUID()
          || SerpentActivity.PlayerArea(z.GetPosition())) return;
      z.SetOwner(ZNet.GetUID());
      ZDOMan.instance.ForceSendZDO(z.m_uid);
    }

    /// <summary>
    /// Steps a worker body only while no player area covers it, the server owns it and the scene
    /// has no instance of it. The first sighting only records the time; later calls use the gap,
    /// e.g. last 5.00 s and now 5.12 s gives elapsed 0.12, while a 0.05 s gap is skipped without
    /// updating the time.
    /// </summary>
    private void Move(ZDO post, Entry e, float now) {
      ZDO body = e.Worker;
      if (SerpentActivity.PlayerArea(body.GetPosition())) { moved.Remove(body.m_uid); return; }
      Claim(body);
      if (body.GetOwner() != ZNet.GetUID()) return;
      if (scene.HaveInstance(body)) { moved.Remove(body.m_uid); return; }
      if (!moved.TryGetValue(body.m_uid, out float previous)) {
        moved[body.m_uid] = now;
        return;
      }
      float elapsed = now - previous;
      if (elapsed < 0.1f) return;
      moved[body.m_uid] = now;
      FishingState s = e.State;
      bool grace = IdleGrace.Settling(body.m_uid,
        FishingSpirit.OnJob(s));
      if (!FishingSpirit.Goal(s, post, ZNet.instance.GetTimeSeconds(),
          FarmWorkerInventory.IsOpen(e.Record, FishingNetwork.Now), grace,
          out Vector3 target, out bool careful, out float speed)) return;
      Vector3 current = body.GetPosition();
      Vector3 step = FishingSpirit.Lift(
        FishingSpirit.Step(current, target, s.Anchor, speed, careful, elapsed));
      // A step onto a point FarmCensus rejects is discarded, leaving the body in place.
      if (!FarmCensus.Point(step).IsValid) return;
      // Facing uses only the horizontal direction and is skipped when the target is within about 1
      // cm horizontally, since LookRotation needs a non-zero vector.
      Vector3 direction = target - current;
      direction.y = 0f;
      if (direction.sqrMagnitude > 0.0001f)
        body.SetRotation(Quaternion.LookRotation(direction, Vector3.up));
      body.SetPosition(step);
    }

    /// <summary>
    /// When a client owns the worker and the record lies outside that client's active area, the
    /// record and its post are sent to that client directly.
    /// </summary>
    private void Forward(ZDO post, Entry e) {
      long owner = e.Worker.GetOwner();
      if (owner == 0L || owner == ZNet.GetUID()) return;
      ZNetPeer peer = ZNet.instance.GetPeer(owner);
      if (peer == null || !peer.IsReady() || ZNetScene.InActiveArea(e.Record.GetPosition(), peer.GetRefPos()))
        return;
      ZDOMan.instance.ForceSendZDO(owner, e.Record.m_uid);
      ZDOMan.instance.ForceSendZDO(owner, post.m_uid);
    }

    /// <summary>
    /// Collects the chests this post needs: each living worker's pending, delivery or fetch chest,
    /// plus every output chest when any worker carries fish, is delivering, has a pending chest, or
    /// is idle or searching without supplies on an enabled post. Each chest is leased and the
    /// post's other sites are dropped.
    /// </summary>
    private void Sites(ZDO post, Guid identity, List<Entry> entries, float now) {
      HashSet<ZDOID> wanted = new HashSet<ZDOID>();
      bool seller = false;
      foreach (Entry entry in entries) {
        FishingState s = entry.State;
        if (!s.Living) continue;
        FarmStorageState.Link intent = s.PendingChest ?? s.DeliverLink
          ?? (s.Current != null && s.Current.Kind == FishingState.Task.Fetch ? s.Current.Chest : null);
        if (intent != null) {
          // Chests are matched within 2 m of the stored position by identity and prefab; a chest
          // not found is not leased.
          ZDO z = FarmStorage.Find(intent.Position, 2f, StorageIdentityKey, intent.Chest, intent.Prefab);
          if (z != null) wanted.Add(z.m_uid);
        }
        bool supplies = FishingSupply.Held(FarmCargo.Unpack(s.Cargo)) != 0;
        if (FishingWork.HasFish(s.Cargo) || s.Phase == FishingState.Step.Deliver
            || s.PendingChest != null) seller = true;
        if ((s.Phase == FishingState.Step.Idle || s.Phase == FishingState.Step.Search)
            && !supplies && !PostWork.Disabled(post)) seller = true;
      }
      if (seller) {
        FishingOutputs outputs = FishingOutputs.Of(post);
        if (outputs != null) foreach (var link in outputs.Chests) {
          ZDO z = FarmStorage.Find(link.Position, 2f, StorageIdentityKey, link.Chest, link.Prefab);
          if (z != null) wanted.Add(z.m_uid);
        }
      }
      foreach (ZDOID id in wanted) Lease(post, identity, entries, id, now);
      foreach (Site site in sites.Values.Where(x => x.Post == identity && !wanted.Contains(x.Subject)).ToArray())
        Drop(site);
    }

    /// <summary>
    /// Keeps one site per post and chest; a chest that is gone or inside a player area loses its
    /// site.
    /// </summary>
    private void Lease(ZDO post, Guid identity, List<Entry> entries, ZDOID id, float now) {
      ZDO subject = ZDOMan.instance.GetZDO(id);
      Guid key = SiteKey(identity, id);
      sites.TryGetValue(key, out Site site);
      if (subject == null || !subject.IsValid() || SerpentActivity.PlayerArea(subject.GetPosition())) {
        if (site != null) Drop(site);
        return;
      }
      if (site == null) {
        site = new Site { Key = key, Post = identity, Subject = id };
        sites[key] = site;
      }
      site.Touched = now;
      // Rescans when older than ProtectionSeconds if this frame has scans left; without budget a
      // never-scanned site is not acquired yet, while an older scan stays in use.
      if (now - site.Scanned > ProtectionSeconds) {
        if (scans-- > 0) Scan(site, subject, post, now);
        else if (float.IsNegativeInfinity(site.Scanned)) return;
      }
      Vector3 pivot = subject.GetPosition();
      List<ZDO> members = new List<ZDO> { subject };
      members.AddRange(site.Objects);
      // Workers join only when they head to this chest's identity and are within BodyReach; an
      // unresolved identity (Guid.Empty) admits none.
      FarmStorage.Identity(subject, StorageIdentityKey, out Guid expected);
      foreach (Entry entry in entries) {
        FishingState s = entry.State;
        if (entry.Worker == null) continue;
        FarmStorageState.Link intent = s.PendingChest ?? s.DeliverLink
          ?? (s.Current != null && s.Current.Kind == FishingState.Task.Fetch ? s.Current.Chest : null);
        if (intent != null && intent.Chest == expected && expected != Guid.Empty
            && (entry.Worker.GetPosition() - pivot).sqrMagnitude <= BodyReach * BodyReach)
          members.Add(entry.Worker);
      }
      // Members are the chest, its ward objects and the qualifying workers; the sectors come from
      // the site's last scan.
      SerpentActivity.Instance.Acquire(key, id, pivot, members, false, site.Sectors, false);
    }

    private void Drop(Site site) {
      SerpentActivity.Instance?.Settle(site.Key);
      sites.Remove(site.Key);
    }

    /// <summary>
    /// Rebuilds the ward list from objects within LocationReach of the chest and of the post,
    /// keeping each one whose ward radius plus 1 m reaches that point; seen keeps duplicates out.
    /// Only the chest's zone is stored as a sector.
    /// </summary>
    private void Scan(Site site, ZDO subject, ZDO post, float now) {
      site.Objects.Clear();
      site.Sectors.Clear();
      site.Scanned = now;
      Vector3 pivot = subject.GetPosition();
      HashSet<ZDOID> seen = new HashSet<ZDOID> { subject.m_uid };
      foreach (Vector3 point in new[] { pivot, post.GetPosition() }) {
        Census(point, FishingActivity.LocationReach, z => {
          float ward = WardRadius(z.GetPrefab());
          if (ward <= 0f || Vector3.Distance(z.GetPosition(), point) > ward + 1f
              || !seen.Add(z.m_uid)) return;
          site.Objects.Add(z);
        });
      }
      site.Sectors.Add(ZoneSystem.GetZone(pivot));
    }

    /// <summary>
    /// Visits valid ZDOs in each distinct sector covering the reach, skipping index 0 and indexes
    /// past the array, and stops once more than 1,000,000 objects have been counted.
    /// </summary>
    private static void Census(Vector3 center, float reach, Action<ZDO> visit) {
      var census = ZDOMan.instance?.m_objectsBySector;
      if (census == null) return;
      int visited = 0;
      HashSet<uint> sectors = new HashSet<uint>();
      foreach (var cell in MiningActivity.Covering(center, reach)) {
        uint index = ZoneSystem.SectorToIndex(cell.x, cell.y).Sector;
        if (index == 0 || index >= census.Length || !sectors.Add(index)) continue;
        var objects = census[index];
        if (objects == null) continue;
        visited += objects.Count;
        if (visited > 1000000) return;
        foreach (ZDO z in objects)
          if (z != null && z.IsValid()) visit(z);
      }
    }

    /// <summary>
    /// The cache is emptied at 4096 entries to bound its size.
    /// </summary>
    private float WardRadius(int prefab) {
      if (wardRadii.TryGetValue(prefab, out float cached)) return cached;
      if (wardRadii.Count >= 4096) wardRadii.Clear();
      PrivateArea ward = scene ? scene.GetPrefab(prefab)?.GetComponent<PrivateArea>() : null;
      cached = ward ? ward.m_radius : 0f;
      return wardRadii[prefab] = cached;
    }

    private sealed class Site {
      internal Guid Key;
      internal Guid Post;
      internal ZDOID Subject;
      internal float Touched;
      internal readonly List<ZDO> Objects = new List<ZDO>();
      /// <summary>
      /// Negative infinity marks a site never scanned, so the first Lease always wants a scan.
      /// </summary>
      internal float Scanned = float.NegativeInfinity;
      internal readonly HashSet<Vector2s> Sectors = new HashSet<Vector2s>();
    }
    private sealed class Track {
      internal ZDOID[] Records;
      internal float NextTick, Forwarded;
      /// <summary>
      /// Negative infinity forces a record refresh on the first tick.
      /// </summary>
      internal float RecordsAt = float.NegativeInfinity;
    }
    private sealed class Entry {
      internal ZDO Record, Worker;
      internal FishingState State;
    }
  }
}
