/*
 * Runs on the server and drives every forage post: it finds post objects, then ticks them
 * round-robin each frame until a 1.5 ms stopwatch budget runs out. A tick refreshes the post's
 * worker records, takes ownership of them, steps worker bodies that no client is simulating,
 * forwards records to peers that own workers, and leases "sites" (targets and chests) through
 * SerpentActivity so they stay awake. Sites not touched for 3 seconds are settled and removed. All
 * cached state is reset when the ZNet or ZNetScene instance changes, and the `known` set keeps
 * discovery and Notice from adding a post twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Fenvelor.Foraging
{
    /// <summary>One host authority for all Wildbringers: discovery, renewal, movement and site waking.</summary>
    internal sealed class ForageActivity : MonoBehaviour
    {
        /// <summary>
        /// Workers within this distance of a site's subject are added to that site's guard list in
        /// Lease.
        /// </summary>
        internal const float BodyReach = 30f;
        /// <summary>
        /// A travelling worker's target is woken only once the worker is within this distance of
        /// the target's center.
        /// </summary>
        internal const float WakeReach = 40f;
        /// <summary>
        /// Both the cached record-ID list of a post and a site's object scan are refreshed after
        /// this many seconds.
        /// </summary>
        internal const float ProtectionSeconds = 10f;
        internal const float ForwardSeconds = 3f;
        internal const float DiscoverySeconds = 60f;
        internal const float DiagnosisSeconds = 60f;
        /// <summary>
        /// Upper bound on the dungeon objects Scan collects for one site.
        /// </summary>
        internal const int MaxSiteObjects = 768;
        internal const double BudgetMs = 1.5d;

        internal static ForageActivity Instance;

        /// <summary>
        /// Posts visited round-robin by `cursor`; dead entries are removed during the Update loop.
        /// </summary>
        private readonly List<ZDO> posts = new List<ZDO>();
        /// <summary>
        /// IDs from the last full query, consumed 16 at a time by Discover through
        /// `discoveryCursor`.
        /// </summary>
        private readonly List<ZDOID> discovered = new List<ZDOID>();
        private readonly HashSet<ZDOID> known = new HashSet<ZDOID>();
        private readonly Dictionary<ZDOID, Track> tracks = new Dictionary<ZDOID, Track>();
        private readonly Dictionary<Guid, Site> sites = new Dictionary<Guid, Site>();
        /// <summary>
        /// Time each unspawned worker was last stepped; the first sighting only stores the time, so
        /// elapsed is always measured from a real step.
        /// </summary>
        private readonly Dictionary<ZDOID, float> moved = new Dictionary<ZDOID, float>();
        private readonly Stopwatch budget = new Stopwatch();
        private ZNet world;
        private ZNetScene scene;
        private int cursor;
        private int discoveryCursor;
        /// <summary>
        /// Site rescans still allowed in the current frame; Update resets it to 2.
        /// </summary>
        private int scans;
        private float nextScan;
        private float nextDiagnosis;

        private void Awake() { Instance = this; }
        private void OnDestroy() { Clear(); if (ReferenceEquals(Instance, this)) Instance = null; }
        private void Clear()
        {
            // Each site lease is settled before the maps are emptied, so SerpentActivity is not
            // left holding keys this object has forgotten.
            foreach (Site site in sites.Values) if (global::Fenvelor.Serpents.SerpentActivity.Instance != null) global::Fenvelor.Serpents.SerpentActivity.Instance.Settle(site.Key);
            posts.Clear(); discovered.Clear(); known.Clear(); tracks.Clear(); sites.Clear(); moved.Clear(); cursor = discoveryCursor = 0; nextScan = nextDiagnosis = 0f;
        }

        /// <summary>
        /// Deterministic key: SHA-256 of the prefixed post and subject text, cut to its first 16 of
        /// 32 bytes, so the same post and subject always map back to the same Site entry.
        /// </summary>
        internal static Guid SiteKey(Guid post, ZDOID subject)
        {
            using (SHA256 hash = SHA256.Create()) return new Guid(hash.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.ForageSite.v1:" + post.ToString("N") + ":" + subject.UserID + ":" + subject.ID)).Take(16).ToArray());
        }

        private void Update()
        {
            // A different ZNet or scene means a new session, so ZDO references from the old one
            // are discarded.
            if (world != ZNet.instance || scene != ZNetScene.instance) { Clear(); world = ZNet.instance; scene = ZNetScene.instance; }
            if (world == null || !world.IsServer() || ZDOMan.instance == null || scene == null || ZoneSystem.instance == null || !ForageRegistration.Ready || global::Fenvelor.Serpents.SerpentActivity.Instance == null || ForageNetwork.Instance == null) return;
            // Discovery runs before ticking so newly found posts can be ticked in the same frame.
            budget.Restart(); float now = Time.unscaledTime; scans = 2; Discover(now);
            if (now >= nextDiagnosis) { nextDiagnosis = now + DiagnosisSeconds; using (global::Fenvelor.Diagnostics.RuntimePerformance.Sample performance = new global::Fenvelor.Diagnostics.RuntimePerformance.Sample(global::Fenvelor.Diagnostics.RuntimePerformance.Loop.Reports)) Diagnose(); }
            for (int checked_ = 0; checked_ < posts.Count && budget.Elapsed.TotalMilliseconds < BudgetMs; checked_++)
            {
                // The cursor wraps, so a frame cut short by the budget resumes with the next post;
                // with 5 posts and cursor 5, it returns to 0.
                cursor %= posts.Count; ZDO post = posts[cursor++];
                // A stale post is dropped; `--cursor` revisits the index the next element shifts
                // into, `checked_--` keeps the removal from counting as a tick, and removing it
                // from `known` lets it be found again.
                if (post == null || !post.IsValid() || ZDOMan.instance.GetZDO(post.m_uid) != post || post.GetPrefab() != "Fenvelor_ForagePost".GetStableHashCode()) { if (post != null) { known.Remove(post.m_uid); tracks.Remove(post.m_uid); } posts.RemoveAt(--cursor); checked_--; continue; }
                Tick(post, now);
            }
            // Catches sites whose post stopped ticking, such as removed posts or ones skipped
            // because of the budget.
            foreach (Site stale in sites.Values.Where(s => now - s.Touched > 3f).ToArray()) Drop(stale);
        }

        private void Discover(float now)
        {
            // Discovery works at most every 0.1 s.
            if (now < nextScan) return; nextScan = now + 0.1f;
            if (discoveryCursor < discovered.Count)
            {
                // Reads 16 IDs per step; 100 discovered IDs take 7 steps, about 0.7 s.
                for (int read = 0; read < 16 && discoveryCursor < discovered.Count; read++)
                {
                    ZDO post = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
                    if (post != null && post.IsValid() && post.GetPrefab() == "Fenvelor_ForagePost".GetStableHashCode() && known.Add(post.m_uid)) posts.Add(post);
                }
                // After the batch is used up, the next full query waits 60 s.
                if (discoveryCursor >= discovered.Count) nextScan = now + 60f;
                return;
            }
            discovered.Clear(); discoveryCursor = 0;
            // Full query for every ZDO carrying a string under the post's identity key hash.
            discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.forage.post.v1".GetStableHashCode()));
            if (discovered.Count == 0) nextScan = now + 60f;
        }

        /// <summary>
        /// Registers a post at once instead of waiting for the next discovery pass; only on the
        /// server.
        /// </summary>
        internal void Notice(ZDO post)
        {
            if (post == null || !post.IsValid() || post.GetPrefab() != "Fenvelor_ForagePost".GetStableHashCode() || world == null || !world.IsServer()) return;
            if (known.Add(post.m_uid)) posts.Add(post);
        }

        /// <summary>
        /// Logs only posts that have living workers while the post or any living worker body is
        /// outside a player area.
        /// </summary>
        private void Diagnose()
        {
            foreach (ZDO post in posts)
            {
                if (post == null || !post.IsValid())
                    continue;

                List<string> living = new List<string>();
                bool roving = !global::Fenvelor.Serpents.SerpentActivity.PlayerArea(post.GetPosition());
                foreach (ZDO record in ForageRecord.Slots(post))
                {
                    ForageState state = ForageRecord.Peek(record);
                    if (record == null || state == null || !state.Living)
                        continue;

                    ZDO body = ForageRecord.Worker(record, state);
                    if (body != null && !global::Fenvelor.Serpents.SerpentActivity.PlayerArea(body.GetPosition()))
                        roving = true;
                    // Slot is stored zero-based and shown one-based.
                    living.Add("Wildbringer " + (state.Slot + 1) + " " + state.Phase + " \"" + state.Status + "\"" + (body == null ? "; no body" : "") + "; picked " + state.Picked + ", looted " + state.Looted);
                }
                if (roving && living.Count > 0)
                {
                    global::Jotunn.Logger.LogInfo("Fenvelor forage away: shrine " + post.GetPosition().ToString("0") + ", radius " + ForagePost.Radius(post).ToString("0") + " m, " + sites.Count + " sites woken");
                    foreach (string plan in living)
                        global::Jotunn.Logger.LogInfo("Fenvelor forage away:   " + plan);
                }
            }
        }

        private void Tick(ZDO post, float now)
        {
            if (!tracks.TryGetValue(post.m_uid, out Track track)) tracks[post.m_uid] = track = new Track();
            // NextTick advances only after identity resolves, so a post without an identity is
            // retried on every visit.
            Guid identity; if (now < track.NextTick || !global::Fenvelor.Farming.FarmStorage.Identity(post, "fenvelor.forage.post.v1", out identity)) return; track.NextTick = now + 0.1f;
            // RecordsAt starts at negative infinity, so the first tick always builds the cached ID
            // list.
            if (track.Records == null || now - track.RecordsAt > ProtectionSeconds) { track.Records = ForageRecord.Slots(post).Where(r => r != null).Select(r => r.m_uid).ToArray(); track.RecordsAt = now; }
            List<Entry> entries = new List<Entry>();
            foreach (ZDOID id in track.Records)
            {
                ZDO record = ZDOMan.instance.GetZDO(id); ForageState state = ForageRecord.Peek(record);
                if (record != null && state != null && state.Phase != ForageState.Step.Vacant && state.Phase != ForageState.Step.Dead) entries.Add(new Entry { Record = record, State = state, Worker = ForageRecord.Worker(record, state) });
            }
            foreach (Entry entry in entries)
            {
                // Pulses only records the server actually owns after trying to claim them.
                Claim(entry.Record); if (entry.Record.GetOwner() == ZNet.GetUID()) ForageNetwork.Instance.PulseRecord(entry.Record.m_uid);
                // Every entry with a body in this tick shares one forwarding decision; the
                // timestamp is moved after the loop.
                if (entry.Worker != null) { Move(post, entry, now); if (now - track.Forwarded >= ForwardSeconds) Forward(post, entry); }
            }
            if (now - track.Forwarded >= ForwardSeconds) track.Forwarded = now;
            Sites(post, identity, entries, now);
            // `&&` binds first: renewal runs every 60 s, or, while Paid > 0, 5 s after the last
            // one; a renewal at t=100 sets 160, and a paid post renews again at 105.
            if (now >= track.NextRenewal || ForageRenewal.Of(post).Paid > 0 && now >= track.NextRenewal - 60f + 5f)
            {
                track.NextRenewal = now + 60f;
                ForageNetwork.Instance.Renewal(post);
            }
        }

        /// <summary>
        /// Takes ownership only on the server, only when not already owner, and only outside player
        /// areas, where clients simulate the object; ForceSendZDO pushes the ownership change out.
        /// </summary>
        internal static void Claim(ZDO z)
        {
            if (z == null || ZNet.instance == null || !ZNet.instance.IsServer() || z.GetOwner() == ZNet.GetUID() || global::Fenvelor.Serpents.SerpentActivity.PlayerArea(z.GetPosition())) return;
            z.SetOwner(ZNet.GetUID()); ZDOMan.instance.ForceSendZDO(z.m_uid);
        }

        /// <summary>
        /// Steps only bodies outside player areas, owned by the server and not instantiated in its
        /// scene; steps are at least 0.1 s apart and scaled by the real elapsed time.
        /// </summary>
        private void Move(ZDO post, Entry entry, float now)
        {
            ZDO z = entry.Worker;
            if (global::Fenvelor.Serpents.SerpentActivity.PlayerArea(z.GetPosition())) { moved.Remove(z.m_uid); return; }
            Claim(z); if (z.GetOwner() != ZNet.GetUID()) return;
            if (scene.HaveInstance(z)) { moved.Remove(z.m_uid); return; }
            if (!moved.TryGetValue(z.m_uid, out float last)) { moved[z.m_uid] = now; return; }
            float elapsed = now - last; if (elapsed < 0.1f) return; moved[z.m_uid] = now;
            ForageState state = entry.State;
            bool settling = global::Fenvelor.Farming.IdleGrace.Settling(z.m_uid, ForageSpirit.OnJob(state));
            // With no goal, the body stays put and its blocked flag is cleared.
            if (!ForageSpirit.Goal(state, post, ZNet.instance.GetTimeSeconds(), global::Fenvelor.Farming.FarmWorkerInventory.IsOpen(entry.Record, ForageNetwork.Now), settling, out Vector3 target, out bool flying, out float reach))
            { global::Fenvelor.Mining.MiningDungeon.Blocked(z, false); return; }
            // A failed route marks the body blocked.
            Vector3 origin = z.GetPosition(); if (!ForageSpirit.Next(z.m_uid, origin, target, out Vector3 route, out bool direct)) { global::Fenvelor.Mining.MiningDungeon.Blocked(z, true); return; }
            // A direct route teleports the body onto the route point, but only if that point is a
            // valid census point.
            if (direct)
            { if (global::Fenvelor.Farming.FarmCensus.Point(route).IsValid) { global::Fenvelor.Mining.MiningDungeon.Blocked(z, false); z.SetPosition(route); } return; }
            Vector3 next = ForageSpirit.Lift(ForageSpirit.Step(origin, ForageSpirit.Lift(route), state.Anchor, reach, flying, ForageAttachment.Speed(post), elapsed));
            // Inside a dungeon, a step whose path is not clear marks the body blocked and asks for
            // a new path.
            if (global::Fenvelor.Mining.MiningDungeon.Interior(origin) && !ForageSpirit.Clear(origin, next)) { global::Fenvelor.Mining.MiningDungeon.Blocked(z, true); global::Fenvelor.Mining.MiningDungeon.Repath(z.m_uid); return; }
            // An invalid point leaves the body and its blocked flag unchanged.
            if (!global::Fenvelor.Farming.FarmCensus.Point(next).IsValid) return;
            global::Fenvelor.Mining.MiningDungeon.Blocked(z, false);
            // Facing ignores height; near-zero vectors are skipped so LookRotation is never given
            // a zero direction.
            Vector3 facing = target - origin; facing.y = 0f; if (facing.sqrMagnitude > 0.0001f) z.SetRotation(Quaternion.LookRotation(facing, Vector3.up));
            z.SetPosition(next);
        }

        /// <summary>
        /// If another peer owns the worker but the record lies outside that peer's active area, the
        /// record and post are force-sent so the owner still receives them.
        /// </summary>
        private void Forward(ZDO post, Entry entry)
        {
            long owner = entry.Worker.GetOwner(); if (owner == 0 || owner == ZNet.GetUID()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(owner); if (peer == null || !peer.IsReady() || ZNetScene.InActiveArea(entry.Record.GetPosition(), peer.GetRefPos())) return;
            ZDOMan.instance.ForceSendZDO(owner, entry.Record.m_uid); ZDOMan.instance.ForceSendZDO(owner, post.m_uid);
        }

        /// <summary>
        /// Builds the set of subjects this post needs awake, leases each, then drops this post's
        /// sites that are no longer wanted.
        /// </summary>
        private void Sites(ZDO post, Guid identity, List<Entry> entries, float now)
        {
            HashSet<ZDOID> wanted = new HashSet<ZDOID>();
            foreach (Entry entry in entries)
            {
                ForageState state = entry.State; if (!state.Living || entry.Worker == null) continue;
                // `&&` binds first: a target is wanted while picking, or while travelling within
                // WakeReach of it.
                if (state.Current != null && (state.Phase == ForageState.Step.Pick || state.Phase == ForageState.Step.Travel && global::Fenvelor.Mining.MiningDungeon.Distance(entry.Worker.GetPosition(), state.Current.Center) <= WakeReach)) wanted.Add(state.Current.Target);
                // A pending chest takes precedence over the delivery link.
                global::Fenvelor.Farming.FarmStorageState.Link link = state.PendingChest ?? state.DeliverLink; if (link == null) continue;
                if (state.Phase == ForageState.Step.Deliver || state.PendingChest != null) { ZDO chest = global::Fenvelor.Farming.FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab); if (chest != null) wanted.Add(chest.m_uid); }
            }
            foreach (ZDOID id in wanted) Lease(post, identity, entries, id, now);
            foreach (Site stale in sites.Values.Where(x => x.Post == identity && !wanted.Contains(x.Subject)).ToArray()) Drop(stale);
        }

        /// <summary>
        /// A missing subject, or one inside a player area, ends its site.
        /// </summary>
        private void Lease(ZDO post, Guid identity, List<Entry> entries, ZDOID id, float now)
        {
            ZDO subject = ZDOMan.instance.GetZDO(id); Guid key = SiteKey(identity, id); sites.TryGetValue(key, out Site site);
            if (subject == null || !subject.IsValid() || global::Fenvelor.Serpents.SerpentActivity.PlayerArea(subject.GetPosition())) { if (site != null) Drop(site); return; }
            if (site == null) sites[key] = site = new Site { Key = key, Post = identity, Subject = id };
            // A rescan needs a spare frame scan; a site that was never scanned and gets none waits
            // a frame without acquiring, while a scanned one reuses its older object list.
            site.Touched = now; if (now - site.Scanned > ProtectionSeconds) { if (scans > 0) { scans--; Scan(site, subject); } else if (float.IsNegativeInfinity(site.Scanned)) return; }
            Claim(subject); Vector3 center = subject.GetPosition(); List<ZDO> guard = new List<ZDO> { subject }; guard.AddRange(site.Objects);
            // Adds workers within BodyReach that target this subject or carry any delivery link.
            foreach (Entry entry in entries) if (entry.Worker != null && global::Fenvelor.Mining.MiningDungeon.Distance(entry.Worker.GetPosition(), center) <= BodyReach && (entry.State.Current?.Target == id || entry.State.DeliverLink != null || entry.State.PendingChest != null)) guard.Add(entry.Worker);
            global::Fenvelor.Serpents.SerpentActivity.Instance.Acquire(key, id, center, guard, false, site.Sectors, false);
        }

        private void Drop(Site site)
        {
            if (global::Fenvelor.Serpents.SerpentActivity.Instance != null) global::Fenvelor.Serpents.SerpentActivity.Instance.Settle(site.Key);
            sites.Remove(site.Key);
        }

        /// <summary>
        /// Every site covers the subject's zone; only dungeon interiors also gather the proxy and
        /// interior objects.
        /// </summary>
        private void Scan(Site site, ZDO subject)
        {
            site.Objects.Clear(); site.Sectors.Clear(); site.Scanned = Time.unscaledTime;
            Vector3 center = subject.GetPosition(); site.Sectors.Add(ZoneSystem.GetZone(center)); if (!global::Fenvelor.Mining.MiningDungeon.Interior(center)) return;
            Vector2s owner = ZoneSystem.GetZone(center); global::Fenvelor.Mining.MiningDungeon.Report report = global::Fenvelor.Mining.MiningDungeon.Inspect(owner);
            HashSet<ZDOID> seen = new HashSet<ZDOID> { subject.m_uid };
            ZDO proxy = ZDOMan.instance.GetZDO(report.Proxy); if (proxy != null && seen.Add(proxy.m_uid)) site.Objects.Add(proxy);
            Dictionary<int, global::Fenvelor.Mining.MiningState.Kind> rock = global::Fenvelor.Mining.MiningTargets.Eligible();
            uint sector = ZoneSystem.SectorToIndex(owner.x, owner.y).Sector;
            // A sector index of 0 or past the array leaves only the zone and any proxy.
            if (ZDOMan.instance == null || ZDOMan.instance.m_objectsBySector == null || sector == 0 || sector >= ZDOMan.instance.m_objectsBySector.Length) return;
            List<ZDO> box = ZDOMan.instance.m_objectsBySector[(int)sector]; if (box == null) return;
            foreach (ZDO z in box)
            {
                // Once MaxSiteObjects are collected, remaining objects are skipped.
                if (z == null || !z.IsValid() || !global::Fenvelor.Mining.MiningDungeon.Interior(z.GetPosition()) || site.Objects.Count >= MaxSiteObjects || seen.Contains(z.m_uid)) continue;
                // Keeps dungeon parts, doors and eligible rock prefabs.
                global::Fenvelor.Mining.MiningActivity.Wake wake = global::Fenvelor.Mining.MiningActivity.Classify(scene.GetPrefab(z.GetPrefab()), rock); if (wake != global::Fenvelor.Mining.MiningActivity.Wake.Dungeon && wake != global::Fenvelor.Mining.MiningActivity.Wake.Door && (rock == null || !rock.ContainsKey(z.GetPrefab()))) continue;
                seen.Add(z.m_uid); site.Objects.Add(z);
            }
        }

        /// <summary>
        /// Touched drives the 3-second expiry; Scanned at negative infinity means never scanned.
        /// </summary>
        private sealed class Site
        {
            internal Guid Key, Post;
            internal ZDOID Subject;
            internal readonly List<ZDO> Objects = new List<ZDO>();
            internal readonly HashSet<Vector2s> Sectors = new HashSet<Vector2s>();
            internal float Touched;
            internal float Scanned = float.NegativeInfinity;
        }

        /// <summary>
        /// Per-post timers and the cached record IDs refreshed every ProtectionSeconds.
        /// </summary>
        private sealed class Track
        {
            internal ZDOID[] Records;
            internal float RecordsAt = float.NegativeInfinity;
            internal float NextTick;
            internal float Forwarded;
            internal float NextRenewal;
        }

        /// <summary>
        /// One tick's snapshot of a record, its parsed state and its worker body, which may be
        /// null.
        /// </summary>
        private sealed class Entry
        {
            internal ZDO Record, Worker;
            internal ForageState State;
        }

        /// <summary>
        /// Number of sites currently leased.
        /// </summary>
        internal int ActiveSites => sites.Count;
    }
}
