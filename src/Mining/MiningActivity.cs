/*
 * Runs server-side upkeep for mining posts. It finds post objects in the world data, ticks each
 * one in turn under a per-frame time budget, and moves miners that have no loaded object. It also
 * keeps sites acquired around deposits, loose drops, chests and dungeon zones outside player
 * areas. Update drives the loop: Discover and Notice fill the post list, Tick calls Move, Forward
 * and Sites, and Sites hands each wanted subject to Lease, which scans its surroundings through
 * Scan and Census before asking SerpentActivity to acquire them. Sites left untouched for three
 * seconds, or no longer wanted by their post, are dropped and settled. Static helpers expose site
 * state to other code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Jotunn.Managers;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Serpents;

namespace Fenvelor.Mining
{
    internal sealed class MiningActivity : MonoBehaviour
    {
        /// <summary>
        /// Distances in metres used by Scan: wards count within SiteReach plus their own radius,
        /// structures, doors and props within PropReach, and locations within LocationReach.
        /// BodyReach is how close a matching miner must be to a site's subject to be included in
        /// its acquisition.
        /// </summary>
        internal const float SiteReach = 24f;
        internal const float ChestReach = 8f;
        internal const float PropReach = 28f;
        internal const float LocationReach = 64f;
        internal const float BodyReach = 30f;
        internal const float ProtectionSeconds = 10f;
        internal const float ForwardSeconds = 3f;

        /// <summary>
        /// Cap on the objects one site may hold. It also bounds wards and locations together: more
        /// of those than this marks a site Crowded instead of partly filled.
        /// </summary>
        internal const int MaxSiteObjects = 768;
        /// <summary>
        /// CandidateSites is how many candidate deposits are woken while a miner waits, and
        /// ScansPerFrame is how many site scans all posts together may run in one Update.
        /// </summary>
        internal const int CandidateSites = 2;
        internal const int ScansPerFrame = 2;
        /// <summary>
        /// Unseen treats anything closer than this to the edge of a partly filled site as out of
        /// view.
        /// </summary>
        internal const float UnseenMargin = 6f;
        internal const string UnseenReason = "Too much is built further out to dig here while away";
        /// <summary>
        /// CandidateSeconds is both how long a woken candidate stays wanted and how old a site scan
        /// may get before it is redone. BudgetMs caps the per-frame post loop.
        /// </summary>
        internal const float CandidateSeconds = 10f;
        internal const double BudgetMs = 1.5;
        internal const float DiscoverySeconds = 60f;
        internal const float MapSeconds = 1f;
        internal const float DiagnosisSeconds = 60f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static helpers read sites through it.
        /// </summary>
        internal static MiningActivity Instance;
        /// <summary>
        /// Posts ticked round-robin. known mirrors their ids so a post is never listed twice.
        /// </summary>
        private readonly List<ZDO> posts = new List<ZDO>();
        /// <summary>
        /// Ids found by the last full discovery pass. They are consumed in batches from
        /// discoveryCursor.
        /// </summary>
        private readonly List<ZDOID> discovered = new List<ZDOID>();
        private readonly HashSet<ZDOID> known = new HashSet<ZDOID>();
        /// <summary>
        /// Per-post tick timing and cached record ids.
        /// </summary>
        private readonly Dictionary<ZDOID, Track> tracks = new Dictionary<ZDOID, Track>();
        /// <summary>
        /// Active sites keyed by SiteKey(post identity, subject id).
        /// </summary>
        private readonly Dictionary<Guid, Site> sites = new Dictionary<Guid, Site>();
        /// <summary>
        /// Last time each worker was simulated by Move. A missing entry makes the next Move only
        /// record the time.
        /// </summary>
        private readonly Dictionary<ZDOID, float> moved = new Dictionary<ZDOID, float>();
        /// <summary>
        /// wakes and wardRadii cache per-prefab results of Classify and WardRadius.
        /// </summary>
        private readonly Dictionary<int, Wake> wakes = new Dictionary<int, Wake>();
        private readonly Dictionary<int, float> wardRadii = new Dictionary<int, float>();
        /// <summary>
        /// Candidate deposit id to the time its wake expires.
        /// </summary>
        private readonly Dictionary<ZDOID, float> woken = new Dictionary<ZDOID, float>();
        private readonly Stopwatch budget = new Stopwatch();
        /// <summary>
        /// Zones whose SpawnZone call threw. Ground never picks them again until Clear.
        /// </summary>
        private readonly HashSet<Vector2s> unbuildable = new HashSet<Vector2s>();
        /// <summary>
        /// Scans still allowed in the current frame. Update resets it, and Lease spends it.
        /// </summary>
        private int scans;

        private ZNet world;
        private ZNetScene scene;
        private int cursor;
        private int discoveryCursor;
        private float nextScan;
        private float nextMap;
        private float nextDiagnosis;

        internal int ActiveSites { get { return sites.Count; } }

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Clear settles every live site before emptying the tables, so SerpentActivity is not
            // left holding sectors for sites this object has forgotten.
            Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Returns the component to a fresh state. Every cursor and timer is zeroed so discovery,
        /// map reports, diagnosis and ground building all run on the next eligible Update.
        /// </summary>
        private void Clear()
        {
            foreach (Site settled in sites.Values)
            {
                SerpentActivity active = SerpentActivity.Instance;
                if (active != null) active.Settle(settled.Key);
            }
            posts.Clear();
            discovered.Clear();
            known.Clear();
            tracks.Clear();
            sites.Clear();
            moved.Clear();
            wakes.Clear();
            wardRadii.Clear();
            woken.Clear();
            unbuildable.Clear();
            cursor = discoveryCursor = 0;
            nextScan = nextMap = nextDiagnosis = 0;
            nextGround = 0;
        }

        /// <summary>
        /// Derives a stable Guid from the post identity and subject id. It hashes a prefixed text
        /// with SHA-256 and keeps the first 16 bytes, so the same pair always gives the same key
        /// across restarts and different pairs almost never collide.
        /// </summary>
        internal static Guid SiteKey(Guid post, ZDOID subject)
        {
            using (SHA256 sha = SHA256.Create())
                return new Guid(sha.ComputeHash(
                    Encoding.UTF8.GetBytes("Fenvelor.MiningSite.v1:" + post.ToString("N")
                        + ":" + subject.UserID + ":" + subject.ID)).Take(16).ToArray());
        }

        private void Update()
        {
            // A new ZNet or ZNetScene instance means a different world or session, so all cached
            // ZDO references are discarded first.
            if (world != ZNet.instance || scene != ZNetScene.instance) { Clear(); world = ZNet.instance; scene = ZNetScene.instance; }
            // Only the server does this work, and only once every collaborator it calls into
            // exists.
            if (!world || !world.IsServer() || ZDOMan.instance == null || !scene || !ZoneSystem.instance || !MiningRegistration.Ready || !SerpentActivity.Instance || !MiningNetwork.Instance) return;

            using (RuntimePerformance.Sample sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.Mining))
            {
                // The stopwatch is restarted per frame. The post loop below stops as soon as 1.5
                // ms have been spent, so a large world may need several frames to tick every post
                // once.
                budget.Restart();
                float now = Time.unscaledTime;
                scans = ScansPerFrame;
                Discover(now);
                if (now >= nextMap) { nextMap = now + MapSeconds; Report(); }
                if (now >= nextDiagnosis) { nextDiagnosis = now + DiagnosisSeconds; Diagnose(); }
                // visited counts posts actually handled. A removed post decrements both the cursor
                // and visited, so the post that slid into its index is checked next and the loop
                // still tries to visit posts.Count posts at most.
                for (int visited = 0; visited < posts.Count && budget.Elapsed.TotalMilliseconds < BudgetMs; visited++)
                {
                    cursor %= posts.Count;
                    ZDO post = posts[cursor++];
                    // A post is dropped when it is null, invalid, no longer the same object the
                    // ZDO manager holds for its id, or has changed prefab.
                    if (post == null || !post.IsValid() || ZDOMan.instance.GetZDO(post.m_uid) != post
                        || post.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode())
                    {
                        if (post != null) { known.Remove(post.m_uid); tracks.Remove(post.m_uid); }
                        posts.RemoveAt(--cursor);
                        visited--;
                        continue;
                    }
                    Tick(post, now);
                }
                // Sites refreshed by Lease get Touched set to now. Any site not refreshed for
                // three seconds, for example because its post was removed or skipped by the
                // budget, is settled here. ToArray lets Drop change the dictionary while
                // iterating.
                foreach (Site stale in sites.Values.Where(delegate(Site s) { return now - s.Touched > 3f; }).ToArray()) Drop(stale);
                Ground(now);
            }
        }

        /// <summary>
        /// Earliest time Ground may run again. It is normally one second ahead, and a tenth of a
        /// second after a SpawnZone call that did not finish.
        /// </summary>
        private float nextGround;

        /// <summary>
        /// Builds one missing zone per call within the range of a working post. Only enabled posts
        /// with at least one living miner take part. Each post contributes its position and radius,
        /// and zones already generated or recorded as unbuildable answer true to the predicate
        /// passed to Pick. A negative result from Pick ends the pass.
        /// </summary>
        private void Ground(float now)
        {
            if (now < nextGround) return;
            nextGround = now + 1f;
            List<ZDO> source = new List<ZDO>();
            List<Vector3> anchors = new List<Vector3>();
            List<float> reaches = new List<float>();
            foreach (ZDO post in posts)
                if (post != null && post.IsValid() && !PostWork.Disabled(post) && Staffed(post))
                {
                    source.Add(post);
                    anchors.Add(post.GetPosition());
                    reaches.Add(MiningPost.Radius(post));
                }
            Vector2s target;
            if (MiningGround.Pick(anchors, reaches, delegate(Vector2s zone) { return ZoneSystem.instance.IsZoneGenerated(zone) || unbuildable.Contains(zone); },
                out target) < 0) return;
            GameObject built;
            bool added;
            // SpawnZone in Ghost mode is called for the chosen zone. A false result means the zone
            // is not finished yet, so the call is retried a tenth of a second later instead of
            // waiting a full second.
            try { added = ZoneSystem.instance.SpawnZone(target, ZoneSystem.SpawnMode.Ghost, out built); }
            catch (Exception failure)
            {
                // A failed bound would otherwise repeat every second
                // until the post is broken or the world closes.
                unbuildable.Add(target);
                Jotunn.Logger.LogWarning("Fenvelor mining: the game could not build zone " + target.x + "," + target.y
                    + " for a post's range; left alone. " + failure.Message);
                return;
            }
            if (!added) { nextGround = now + .1f; return; }
            // Once the zone exists, every contributing post whose reach covers it rescans its
            // targets, so deposits in the new ground can be found.
            for (int i = 0; i < source.Count; i++)
                if (MiningGround.Reach(anchors[i], target) <= reaches[i]) MiningTargets.Rescan(source[i]);
        }

        /// <summary>
        /// True when any slot record of the post holds a state marked Living. A post whose slots
        /// are all empty or dead does not drive zone building.
        /// </summary>
        private static bool Staffed(ZDO post)
        {
            foreach (ZDO record in MiningRecord.Slots(post))
            {
                MiningState state = MiningRecord.Peek(record);
                if (state != null && state.Living) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs at most every 0.1 s in two modes. While ids from the last pass remain, it checks 16
        /// of them per call and adds valid posts not yet known. When the list is used up, it waits
        /// 60 s and then fetches a fresh list of every ZDO carrying the post's string key. For
        /// example, 40 found ids take three calls spread over about 0.2 s.
        /// </summary>
        private void Discover(float now)
        {
            if (now < nextScan) return;
            nextScan = now + .1f;
            if (discoveryCursor < discovered.Count)
            {
                for (int i = 0; i < 16 && discoveryCursor < discovered.Count; i++)
                {
                    ZDO post = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
                    if (post != null && post.IsValid() && post.GetPrefab() == "Fenvelor_MiningPost".GetStableHashCode() && known.Add(post.m_uid)) posts.Add(post);
                }
                if (discoveryCursor >= discovered.Count) nextScan = now + DiscoverySeconds;
                return;
            }
            discovered.Clear(); discoveryCursor = 0;
            discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.mining.post.v1".GetStableHashCode()));
            // An empty pass also waits the full discovery interval before looking again.
            if (discovered.Count == 0) nextScan = now + DiscoverySeconds;
        }

        /// <summary>
        /// Registers a post at once, without waiting for the next discovery pass. The known set
        /// makes repeated calls harmless.
        /// </summary>
        internal void Notice(ZDO post)
        {
            if (post == null || !post.IsValid() || post.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode() || !world || !world.IsServer()) return;
            if (known.Add(post.m_uid)) posts.Add(post);
        }

        /// <summary>
        /// Once a second, sends each connected player, including the host's own player when one
        /// exists, two messages: a packed ring of posts around them and the spacing data for posts
        /// within PostSpacing.ReportReach. Distances are compared squared to avoid a square root
        /// per post.
        /// </summary>
        private void Report()
        {
            List<(long player, Vector3 position, ZDOID character)> peers = new List<(long, Vector3, ZDOID)>();
            if (Player.m_localPlayer) peers.Add((ZNet.GetUID(), Player.m_localPlayer.transform.position, Player.m_localPlayer.GetZDOID()));
            foreach (ZNetPeer peer in world.GetPeers())
                if (peer.IsReady() && peer.m_characterID != ZDOID.None) peers.Add((peer.m_uid, peer.GetRefPos(), peer.m_characterID));
            float reach = PostSpacing.ReportReach;
            foreach ((long player, Vector3 position, ZDOID character) in peers)
            {
                List<ZDO> ring = MiningMapRing.Around(posts, position, 4);
                if (ring.Count > 0) MiningNetwork.Instance.SendMap(player, MiningMapRing.Pack(ring));
                IEnumerable<ZDO> around = posts.Where(delegate(ZDO post) { return post != null && post.IsValid() && (post.GetPosition() - position).sqrMagnitude <= reach * reach; });
                MiningNetwork.Instance.SendSpacing(player, PostSpacing.Pack(around));
            }
        }

        /// <summary>
        /// Every 60 s, logs one summary per post where the post or any living miner's body lies
        /// outside every player area, followed by one line per living miner. Posts without an
        /// identity, or with no living miners, are skipped.
        /// </summary>
        private void Diagnose()
        {
            foreach (ZDO post in posts)
            {
                Guid identity;
                if (post == null || !post.IsValid() || !FarmStorage.Identity(post, "fenvelor.mining.post.v1", out identity)) continue;
                List<string> lines = new List<string>();
                bool anyAway = !SerpentActivity.PlayerArea(post.GetPosition());
                foreach (ZDO record in MiningRecord.Slots(post))
                {
                    MiningState s = MiningRecord.Peek(record);
                    if (record == null || s == null || !s.Living) continue;
                    ZDO worker = MiningRecord.Worker(record, s);
                    if (worker != null && !SerpentActivity.PlayerArea(worker.GetPosition())) anyAway = true;
                    lines.Add(Describe(s, post, worker, Needed(identity, s)));
                }
                if (!anyAway || lines.Count == 0) continue;
                MiningTargets.Survey survey = MiningTargets.Count(post);
                Jotunn.Logger.LogInfo("Fenvelor mining away: post " + post.GetPosition().ToString("0")
                    + ", radius " + MiningPost.Radius(post).ToString("0") + " m, "
                    + survey.Deposits + " deposits in range, " + survey.Unbuilt + " zones of the range unbuilt; "
                    + sites.Count + " sites woken, " + SerpentActivity.Instance.ActiveSectors + " of "
                    + 32 + " zones in use");
                foreach (string line in lines) Jotunn.Logger.LogInfo("Fenvelor mining away:   " + line);
            }
        }

        /// <summary>
        /// Explains what is holding up a miner's site. With a current job it checks the deposit's
        /// site. While delivering with a pending or remembered chest link, it looks for that chest
        /// within 2 m of the stored position and checks the chest's site. In every other case it
        /// returns null, and Describe prints no site part.
        /// </summary>
        private string Needed(Guid identity, MiningState s)
        {
            if (s.Current != null)
                return SiteBlocker(identity, s.Current.Deposit);
            FarmStorageState.Link waiting = s.PendingChest ?? s.DeliverLink;
            if (s.Phase != MiningState.Step.Deliver || waiting == null) return null;
            ZDO chest = FarmStorage.Find(waiting.Position, 2f, "fenvelor.storage.identity.v1", waiting.Chest, waiting.Prefab);
            return chest == null ? "chest not found" : SiteBlocker(identity, chest.m_uid);
        }

        /// <summary>
        /// Returns the first reason found, in this order: subject gone, subject inside a player's
        /// area, no site woken for it, site crowded, then SerpentActivity's own blocker or "ready".
        /// A partly filled site also reports how far out it was woken.
        /// </summary>
        private string SiteBlocker(Guid identity, ZDOID id)
        {
            ZDO deposit = ZDOMan.instance.GetZDO(id);
            if (deposit == null) return "gone";
            if (SerpentActivity.PlayerArea(deposit.GetPosition())) return "in a player's area";
            Site active;
            if (!sites.TryGetValue(SiteKey(identity, id), out active)) return "not woken";
            if (active.Crowded) return "too many wards and locations around it to dig while away";
            return (SerpentActivity.Instance.Blocker(active.Key) ?? "ready")
                + (float.IsPositiveInfinity(active.Reach) ? "" : "; woken within " + active.Reach.ToString("0") + " m");
        }

        /// <summary>
        /// Builds one log line. The slot is printed one-based, so slot 0 appears as "miner 1". Job
        /// distances are measured flat from the post and from the body. Without a job, the body's
        /// distance to the post is given when both are known.
        /// </summary>
        internal static string Describe(MiningState s, ZDO post, ZDO worker, string site)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder("miner ")
                .Append(s.Slot + 1).Append(' ').Append(s.Phase)
                .Append(" \"").Append(s.Status).Append('"');
            MiningState.Job job = s.Current;
            if (job != null)
            {
                Vector3 at = job.DepositPosition;
                text.Append("; ").Append(job.DepositName).Append(" (").Append(at.x.ToString("0")).Append(", ").Append(at.z.ToString("0")).Append(')');
                if (post != null) text.Append(' ').Append(Flat(post.GetPosition(), at).ToString("0")).Append(" m from the post");
                if (worker != null) text.Append(", miner ").Append(Flat(worker.GetPosition(), at).ToString("0")).Append(" m from it");
            }
            else if (worker != null && post != null)
                text.Append("; ").Append(Flat(worker.GetPosition(), post.GetPosition()).ToString("0")).Append(" m from the post");
            if (worker == null) text.Append("; no body");
            if (site != null) text.Append("; site: ").Append(site);
            if (s.Skipped.Count > 0) text.Append("; ").Append(s.Skipped.Count).Append(" skipped");
            return text.ToString();
        }

        /// <summary>
        /// Horizontal distance. Vector3 is a struct, so clearing y changes only the local copies.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Works on a post at most every 0.1 s, and only when it has a farm-storage identity. Slot
        /// record ids are reread every 10 s and otherwise reused. Each record that is neither
        /// Vacant nor Dead is claimed, pulsed when owned, and its body is moved. Every
        /// ForwardSeconds the record and post are also pushed to the body's owner. The renewal tick
        /// and site leasing follow.
        /// </summary>
        private void Tick(ZDO post, float now)
        {
            Track track;
            if (!tracks.TryGetValue(post.m_uid, out track)) { track = new Track(); tracks[post.m_uid] = track; }
            if (now < track.NextTick || !FarmStorage.Identity(post, "fenvelor.mining.post.v1", out Guid identity)) return;
            track.NextTick = now + .1f;
            // Records is null and RecordsAt is negative infinity on a new Track, so the first tick
            // always loads them.
            if (track.Records == null || now - track.RecordsAt > 10f)
            {
                track.Records = MiningRecord.Slots(post).Where(delegate(ZDO r) { return r != null; }).Select(delegate(ZDO r) { return r.m_uid; }).ToArray();
                track.RecordsAt = now;
            }
            List<Entry> entries = new List<Entry>();
            foreach (ZDOID id in track.Records)
            {
                ZDO z = ZDOMan.instance.GetZDO(id); MiningState state = MiningRecord.Peek(z);
                if (z != null && state != null && state.Phase != MiningState.Step.Vacant && state.Phase != MiningState.Step.Dead)
                    entries.Add(new Entry { Record = z, State = state, Worker = MiningRecord.Worker(z, state) });
            }
            foreach (Entry entry in entries)
            {
                Claim(entry.Record);
                if (entry.Record.GetOwner() == ZNet.GetUID()) MiningNetwork.Instance.PulseRecord(entry.Record.m_uid);
                if (entry.Worker != null)
                {
                    Move(post, entry, now);
                    if (now - track.Forwarded >= ForwardSeconds) Forward(post, entry);
                }
            }
            // The forward timestamp is updated only after the loop, so every entry of this tick
            // sees the same decision about forwarding.
            if (now - track.Forwarded >= ForwardSeconds) track.Forwarded = now;
            MiningRenewal.Tick(post, now);
            Sites(post, identity, entries, now);
        }

        /// <summary>
        /// The server takes ownership of a ZDO outside all player areas and pushes it out at once.
        /// Inside a player area ownership is left as it is.
        /// </summary>
        internal static void Claim(ZDO z)
        {
            if (z == null || !ZNet.instance || !ZNet.instance.IsServer() || z.GetOwner() == ZNet.GetUID() || SerpentActivity.PlayerArea(z.GetPosition())) return;
            z.SetOwner(ZNet.GetUID());
            ZDOMan.instance.ForceSendZDO(z.m_uid);
        }

        /// <summary>
        /// Moves a worker body that the server has no instance of, writing its position straight to
        /// the ZDO. Bodies inside a player area, owned by someone else, or instanced locally are
        /// left alone, and their timing entry is removed. The first call only records the time.
        /// Later calls step at most every 0.1 s using the real elapsed seconds, so uneven tick
        /// rates still give the same speed.
        /// </summary>
        private void Move(ZDO post, Entry e, float now)
        {
            ZDO worker = e.Worker;
            if (SerpentActivity.PlayerArea(worker.GetPosition())) { moved.Remove(worker.m_uid); return; }
            Claim(worker);
            if (worker.GetOwner() != ZNet.GetUID()) return;
            if (scene.HaveInstance(worker)) { moved.Remove(worker.m_uid); return; }
            if (!moved.TryGetValue(worker.m_uid, out float last)) { moved[worker.m_uid] = now; return; }
            float seconds = now - last;
            if (seconds < .1f) return;
            moved[worker.m_uid] = now;
            MiningState state = e.State;
            // Hover offsets apply only while the miner is working a current job. Otherwise a zero
            // vector is passed.
            Vector3 hover = state.Current == null || !state.Working ? Vector3.zero : MiningWork.Hover(state.Current, state.Slot);
            bool settling = IdleGrace.Settling(worker.m_uid, MiningSpirit.OnJob(state));
            // No goal means the miner has nowhere to go this step, so its blocked flag is cleared
            // and it stays put.
            if (!MiningSpirit.Goal(state, post, hover, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(e.Record, MiningNetwork.Now), settling, out Vector3 goal, out bool fly, out float pace))
            { MiningDungeon.Blocked(worker, false); return; }
            Vector3 position = worker.GetPosition();
            Vector3 facing = MiningSpirit.Facing(state, position) - position; facing.y = 0f;
            if (facing.sqrMagnitude > 1e-4f) worker.SetRotation(Quaternion.LookRotation(facing, Vector3.up));
            // Navigation may fail inside dungeons. The worker is then flagged blocked and does not
            // move.
            if (!MiningDungeon.Next(worker.m_uid, position, goal, out Vector3 navigated, out bool reached, MiningSpirit.OwnPile(state))) { MiningDungeon.Blocked(worker, true); return; }
            if (reached)
            {
                // On arrival the body is snapped to the navigated point, but only when that point
                // passes the census check. Otherwise it stays where it is.
                if (FarmCensus.Point(navigated).IsValid) { MiningDungeon.Blocked(worker, false); worker.SetPosition(navigated); }
                return;
            }
            Vector3 next = MiningSpirit.Step(position, navigated, state.Anchor, pace, fly, MiningAttachment.Speed(post), seconds);
            // Keeps the body at least 0.38 m above the ground. For example, a step ending at
            // height 9 over ground at 10 is raised to 10.38, while a flying step at 15 stays at
            // 15.
            if (ZoneSystem.instance.GetGroundHeight(next, out float ground)) next.y = Mathf.Max(next.y, ground + .38f);
            // Inside a dungeon a step that MiningCryptMotion rejects marks the body blocked and
            // asks for a new path instead of moving.
            if (MiningDungeon.Interior(position) && !MiningCryptMotion.Clear(position, next)) { MiningDungeon.Blocked(worker, true); MiningDungeon.Repath(worker.m_uid); return; }
            if (!FarmCensus.Point(next).IsValid) return;
            MiningDungeon.Blocked(worker, false);
            Vector3 aim = MiningSpirit.Facing(state, next) - position; aim.y = 0f;
            if (aim.sqrMagnitude > 1e-4f) worker.SetRotation(Quaternion.LookRotation(aim, Vector3.up));
            worker.SetPosition(next);
        }

        /// <summary>
        /// When another peer owns the worker body and the slot record lies outside that peer's
        /// active area, the record and post are sent to that peer anyway, so its copies stay
        /// current.
        /// </summary>
        private void Forward(ZDO post, Entry e)
        {
            long owner = e.Worker.GetOwner();
            if (owner == 0 || owner == ZNet.GetUID()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (peer == null || !peer.IsReady() || ZNetScene.InActiveArea(e.Record.GetPosition(), peer.GetRefPos())) return;
            ZDOMan.instance.ForceSendZDO(owner, e.Record.m_uid);
            ZDOMan.instance.ForceSendZDO(owner, post.m_uid);
        }

        /// <summary>
        /// Decides which subjects this post needs awake, then leases them and drops its other
        /// sites. Subjects are the deposit of each current job, the nearest loose drop for idle
        /// miners with cargo room, candidate deposits while any miner waits for one, output chests
        /// while anyone hauls, and the dungeon generator of a zone a miner stands in without a job
        /// there. The first kind recorded for a subject wins.
        /// </summary>
        private void Sites(ZDO post, Guid identity, List<Entry> entries, float now)
        {
            using (RuntimePerformance.Sample sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.MiningSites))
            {
            Dictionary<ZDOID, SiteKind> wanted = new Dictionary<ZDOID, SiteKind>();
            bool waiting = false;
            bool hauling = false;
            bool paused = PostWork.Disabled(post);
            foreach (Entry entry in entries)
            {
                MiningState s = entry.State;
                if (s.Current != null && ZDOMan.instance.GetZDO(s.Current.Deposit) != null)
                    wanted[s.Current.Deposit] = MiningExcavation.IsLoose(s.Current.Section) ? SiteKind.Loose : SiteKind.Deposit;
                if (s.Living)
                {
                    if ((s.Phase == MiningState.Step.Idle || s.Phase == MiningState.Step.Search)
                        && s.Status == "Waiting for a deposit to load") waiting = true;
                    if (!FarmCargo.Empty(s.Cargo) || s.Phase == MiningState.Step.Deliver || s.PendingChest != null) hauling = true;
                    if (!paused && s.Current == null && s.Loose.Count > 0
                        && (s.Phase == MiningState.Step.Idle || s.Phase == MiningState.Step.Search)
                        && MiningGather.FreeSlots(s.Cargo) > 0)
                    {
                        List<ZDO> drops = s.Loose.Select(delegate(ZDOID id) { return ZDOMan.instance.GetZDO(id); }).ToList();
                        ZDO drop = LooseToWake(drops,
                            entry.Worker != null ? entry.Worker.GetPosition() : s.LastPosition,
                            post.GetPosition(), MiningPost.Radius(post));
                        if (drop != null && !wanted.ContainsKey(drop.m_uid))
                            wanted[drop.m_uid] = SiteKind.Loose;
                    }
                }
            }
            // While any miner waits, the best candidate deposits are marked woken for
            // CandidateSeconds. The table is emptied outright once it reaches 256 entries, so it
            // cannot grow without limit.
            if (waiting) foreach (ZDO deposit in MiningTargets.Candidates(post, MiningPost.ReadTool(post), CandidateSites))
            {
                if (woken.Count >= 256) woken.Clear();
                woken[deposit.m_uid] = now + CandidateSeconds;
            }
            // Expired or vanished candidates are forgotten. The rest are wanted only when inside a
            // dungeon or within this post's radius, since the woken table is shared by all posts.
            foreach (KeyValuePair<ZDOID, float> warm in woken.ToArray())
                if (now > warm.Value || ZDOMan.instance.GetZDO(warm.Key) == null) woken.Remove(warm.Key);
                else
                {
                    ZDO body = ZDOMan.instance.GetZDO(warm.Key);
                    if (MiningDungeon.Interior(body.GetPosition())
                        || MiningPost.Inside(post.GetPosition(), body.GetPosition(), MiningPost.Radius(post)))
                        if (!wanted.ContainsKey(warm.Key)) wanted[warm.Key] = SiteKind.Deposit;
                }
            if (hauling)
            {
                MiningOutputs outputs = MiningOutputs.Of(post);
                if (outputs != null) foreach (FarmStorageState.Link chest in outputs.Chests)
                {
                    ZDO deposit = FarmStorage.Find(chest.Position, 2f, "fenvelor.storage.identity.v1", chest.Chest, chest.Prefab);
                    if (deposit != null && !wanted.ContainsKey(deposit.m_uid)) wanted[deposit.m_uid] = SiteKind.Chest;
                }
            }
            // A miner standing inside a dungeon zone with no current job in that same zone keeps
            // the zone's generator proxy awake.
            foreach (Entry entry in entries)
                if (entry.Worker != null && entry.State.Living && MiningDungeon.Interior(entry.Worker.GetPosition()))
                {
                    Vector2s zone = ZoneSystem.GetZone(entry.Worker.GetPosition());
                    bool holding = entry.State.Current != null && MiningDungeon.Interior(entry.State.Current.Center)
                        && ZoneSystem.GetZone(entry.State.Current.Center) == zone;
                    if (!holding)
                    {
                        ZDO proxy = MiningRenewal.Generator(zone, out DungeonGenerator _);
                        if (proxy != null && !wanted.ContainsKey(proxy.m_uid)) wanted[proxy.m_uid] = SiteKind.Deposit;
                    }
                }
            foreach (KeyValuePair<ZDOID, SiteKind> item in wanted) Lease(post, identity, entries, item.Key, item.Value, now);
            // Sites this post owns but no longer wants are settled and removed. ToArray is needed
            // because Drop changes the dictionary.
            foreach (Site stale in sites.Values.Where(delegate(Site s) { return s.Post == identity && !wanted.ContainsKey(s.Subject); }).ToArray()) Drop(stale);
            }
        }

        /// <summary>
        /// Picks the valid drop nearest to the miner. Drops more than 15 m beyond the post radius
        /// are ignored unless they lie inside a dungeon. For example, with radius 40 a drop 50 m
        /// from the anchor is kept and one 60 m away is skipped.
        /// </summary>
        internal static ZDO LooseToWake(List<ZDO> drops, Vector3 from, Vector3 anchor, float radius)
        {
            ZDO nearest = null;
            float best = float.MaxValue;
            foreach (ZDO z in drops)
            {
                if (z == null || !z.IsValid()) continue;
                Vector3 position = z.GetPosition();
                if (MiningDungeon.Distance(position, anchor) > radius + 15f && !MiningDungeon.Interior(position)) continue;
                float distance = MiningDungeon.Distance(position, from);
                if (distance < best) { nearest = z; best = distance; }
            }
            return nearest;
        }

        /// <summary>
        /// Creates or refreshes the site for one subject and asks SerpentActivity to acquire it.
        /// The site is dropped when its subject is gone or inside a player area.
        /// </summary>
        private void Lease(ZDO post, Guid identity, List<Entry> entries, ZDOID id, SiteKind kind, float now)
        {
            ZDO subject = ZDOMan.instance.GetZDO(id);
            Guid key = SiteKey(identity, id);
            Site site; sites.TryGetValue(key, out site);
            if (subject == null || !subject.IsValid() || SerpentActivity.PlayerArea(subject.GetPosition()))
            { if (site != null) Drop(site); return; }
            if (site == null) { site = new Site { Key = key, Post = identity, Subject = id, Kind = kind }; sites[key] = site; }
            site.Touched = now;
            // Stale scans are redone only while this frame's scan allowance lasts. A site never
            // scanned waits for a later frame instead of acquiring with no surroundings, while a
            // site with an older scan keeps using its previous objects.
            if (now - site.Scanned > CandidateSeconds)
            {
                if (scans > 0)
                {
                    scans--;
                    Scan(site, subject, post, entries, now);
                }
                else if (float.IsNegativeInfinity(site.Scanned)) return;
            }

            Vector3 center = subject.GetPosition();
            List<ZDO> needed = new List<ZDO> { subject };
            needed.AddRange(site.Objects);
            FarmStorage.Identity(subject, "fenvelor.storage.identity.v1", out Guid chestIdentity);
            // Only miner bodies tied to this subject and within BodyReach of it join the
            // acquisition. For chests the link must name this chest's non-empty identity, and for
            // other kinds the current job must target this id.
            foreach (Entry entry in entries)
            {
                MiningState s = entry.State;
                if (entry.Worker == null) continue;
                bool matches = kind == SiteKind.Chest
                    ? ((s.PendingChest ?? s.DeliverLink) is FarmStorageState.Link link && link.Chest == chestIdentity && chestIdentity != Guid.Empty)
                    : s.Current != null && s.Current.Deposit == id;
                if (!matches) continue;
                if ((entry.Worker.GetPosition() - center).sqrMagnitude > BodyReach * BodyReach) continue;
                needed.Add(entry.Worker);
            }
            SerpentActivity.Instance.Acquire(key, id, center, needed, false, site.Sectors, true);
        }

        private void Drop(Site site)
        {
            SerpentActivity active = SerpentActivity.Instance;
            if (active != null) active.Settle(site.Key);
            sites.Remove(site.Key);
        }

        /// <summary>
        /// Rebuilds the site's object list and sector set from scratch and stamps the scan time.
        /// Dungeon interiors take the zone proxy plus dungeon parts, doors, eligible ores and wild
        /// chests in the same zone. Deposits take wards and locations whole, then the nearest other
        /// objects. Chests take wards covering the chest or the post. Loose drops take nearby drops
        /// of this post's miners.
        /// </summary>
        private void Scan(Site site, ZDO subject, ZDO post, List<Entry> entries, float now)
        {
            site.Objects.Clear();
            site.Sectors.Clear();
            site.Crowded = false;
            site.Reach = float.PositiveInfinity;
            site.Scanned = now;
            Vector3 center = subject.GetPosition();
            HashSet<ZDOID> seen = new HashSet<ZDOID> { subject.m_uid };
            if (MiningDungeon.Interior(center))
            {
                Vector2s zone = ZoneSystem.GetZone(center);
                MiningDungeon.Report report = MiningDungeon.Inspect(zone);
                ZDO proxy = ZDOMan.instance.GetZDO(report.Proxy);
                if (proxy != null && seen.Add(proxy.m_uid)) site.Objects.Add(proxy);
                Dictionary<int, MiningState.Kind> ores = MiningTargets.Eligible();
                HashSet<int> chests = MiningChests.Prefabs();
                // Covering with a reach of 1 may touch neighbouring zones, so objects are also
                // filtered to this exact zone.
                Census(center, 1f, delegate(ZDO z)
                {
                    if (!MiningDungeon.Interior(z.GetPosition()) || z.GetSector() != zone || !seen.Add(z.m_uid)) return;
                    if (site.Objects.Count >= MaxSiteObjects) return;
                    Wake kind = Classify(z.GetPrefab());
                    if (kind == Wake.Dungeon || kind == Wake.Door || (ores != null && ores.ContainsKey(z.GetPrefab()))
                        || (chests != null && chests.Contains(z.GetPrefab()) && MiningChests.Wild(z))) site.Objects.Add(z);
                });
                foreach (Entry entry in entries) foreach (ZDOID id in entry.State.Loose)
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z == null || !seen.Add(id)) continue;
                    if ((z.GetPosition() - center).sqrMagnitude <= 28f * 28f && site.Objects.Count < MaxSiteObjects) site.Objects.Add(z);
                }
                site.Sectors.Add(zone);
                return;
            }
            if (site.Kind == SiteKind.Deposit)
            {
                List<ZDO> shielding = new List<ZDO>();
                List<ZDO> props = new List<ZDO>();
                Census(center, LocationReach, delegate(ZDO z)
                {
                    if (!seen.Add(z.m_uid)) return;
                    float distance = Vector3.Distance(z.GetPosition(), center);
                    Wake kind = Classify(z.GetPrefab());
                    if (kind == Wake.Ward) { if (distance <= SiteReach + WardRadius(z.GetPrefab())) shielding.Add(z); }
                    else if (kind == Wake.Location) { if (distance <= LocationReach) shielding.Add(z); }
                    else if (kind == Wake.Structure || kind == Wake.Door) { if (distance <= PropReach) shielding.Add(z); }
                    else if (kind == Wake.Prop && distance <= PropReach) props.Add(z);
                });
                // Wards and locations are kept in full or not at all. With 800 of them the site is
                // marked Crowded and keeps no objects. With 300, all are kept and up to 468 of the
                // nearest others fill the remaining room.
                List<ZDO> heavy = shielding.Where(delegate(ZDO z) { Wake kind = Classify(z.GetPrefab()); return kind == Wake.Ward || kind == Wake.Location; }).ToList();
                if (heavy.Count > MaxSiteObjects) { site.Crowded = true; return; }
                site.Objects.AddRange(heavy);
                List<ZDO> nearest = shielding.Except(heavy).Concat(props)
                    .OrderBy(delegate(ZDO z) { return Vector3.Distance(z.GetPosition(), center); }).ToList();
                // Reach becomes the distance of the nearest object that did not fit, or stays
                // infinite when everything fit.
                site.Reach = Fill(site.Objects, nearest, MaxSiteObjects, delegate(ZDO z) { return Vector3.Distance(z.GetPosition(), center); });
                foreach (Entry entry in entries) foreach (ZDOID id in entry.State.Loose)
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z == null || !seen.Add(id)) continue;
                    if ((z.GetPosition() - center).sqrMagnitude <= 28f * 28f && site.Objects.Count < MaxSiteObjects) site.Objects.Add(z);
                }
                // A deposit site claims every zone touched by the square SiteReach around its
                // centre, not only the centre's zone.
                site.Sectors.UnionWith(Covering(center, SiteReach));
                return;
            }
            if (site.Kind == SiteKind.Chest)
            {
                UnityEngine.Vector3[] anchors = { center, post.GetPosition() };
                foreach (Vector3 anchor in anchors)
                    Census(anchor, LocationReach, delegate(ZDO z)
                    {
                        // A ward is kept when the anchor lies within its radius plus 1 m.
                        if (Classify(z.GetPrefab()) != Wake.Ward
                            || Vector3.Distance(z.GetPosition(), anchor) > WardRadius(z.GetPrefab()) + 1f
                            || !seen.Add(z.m_uid)) return;
                        site.Objects.Add(z);
                    });
                site.Sectors.Add(ZoneSystem.GetZone(center));
            }
            else
            {
                foreach (Entry entry in entries) foreach (ZDOID id in entry.State.Loose)
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z == null || !seen.Add(id)) continue;
                    if ((z.GetPosition() - center).sqrMagnitude <= LocationReach) site.Objects.Add(z);
                }
                site.Sectors.Add(ZoneSystem.GetZone(center));
            }
        }

        // Adds up to 'room' of the nearest candidates and reports how
        // far out the first one left out lies.
        internal static float Fill<T>(List<T> into, IList<T> nearest, int room, System.Func<T, float> distance)
        {
            // Example: with room 768, into holding 700 and 100 candidates, 68 are added and the
            // 69th candidate's distance is returned. It returns infinity when all candidates fit.
            for (int i = 0; i < nearest.Count; i++)
            {
                if (into.Count >= room) return distance(nearest[i]);
                into.Add(nearest[i]);
            }
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Returns the smallest distance among the deposit's sites at which objects had to be left
        /// out, or infinity when none were left out. It is also infinity when the question does not
        /// apply: no deposit, no instance, not the server, or a deposit inside a player area.
        /// </summary>
        internal static float WokenReach(ZDO deposit)
        {
            if (deposit == null || !Instance || !ZNet.instance || !ZNet.instance.IsServer() || SerpentActivity.PlayerArea(deposit.GetPosition()))
                return float.PositiveInfinity;
            float widest = float.NegativeInfinity;
            foreach (Site site in Instance.sites.Values)
                if (site.Subject == deposit.m_uid) widest = Mathf.Max(widest, site.Reach);
            return float.IsNegativeInfinity(widest) ? float.PositiveInfinity : widest;
        }

        /// <summary>
        /// True when something lies within UnseenMargin of, or beyond, a finite reach. For example,
        /// with reach 40 any distance over 34 counts as unseen, and an infinite reach never does.
        /// </summary>
        internal static bool Unseen(float distance, float reach)
        {
            return !float.IsPositiveInfinity(reach) && distance > reach - UnseenMargin;
        }

        /// <summary>
        /// Yields every zone, inclusive, between the zones of the square's two corners at plus and
        /// minus reach on x and z.
        /// </summary>
        internal static IEnumerable<Vector2s> Covering(Vector3 center, float reach)
        {
            Vector2s min = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
            Vector2s max = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
            for (int x = min.x; x <= max.x; x++) for (int y = min.y; y <= max.y; y++) yield return new Vector2s(x, y);
        }

        /// <summary>
        /// Visits valid objects in the sectors under the square around center. Each sector index is
        /// used once, and index 0 or out-of-range indices are skipped. The running count is added
        /// before a sector is visited, so the sector that pushes it past one million is not visited
        /// and the census stops there.
        /// </summary>
        private static void Census(Vector3 center, float reach, Action<ZDO> visit)
        {
            ZDOMan manager = ZDOMan.instance;
            if (manager == null || manager.m_objectsBySector == null) return;
            int examined = 0;
            HashSet<uint> seen = new HashSet<uint>();
            foreach (Vector2s zone in Covering(center, reach))
            {
                uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
                if (sector == 0 || sector >= manager.m_objectsBySector.Length || !seen.Add(sector)) continue;
                List<ZDO> objects = manager.m_objectsBySector[(int)sector];
                if (objects == null) continue;
                examined += objects.Count;
                if (examined > 1000000) return;
                foreach (ZDO z in objects)
                    if (z != null && z.IsValid()) visit(z);
            }
        }

        /// <summary>
        /// Cached per prefab hash. When the cache reaches 4096 entries it is emptied and refilled
        /// as prefabs are seen again.
        /// </summary>
        private Wake Classify(int prefab)
        {
            if (wakes.TryGetValue(prefab, out Wake kind)) return kind;
            if (wakes.Count >= 4096) wakes.Clear();
            kind = Classify(scene ? scene.GetPrefab(prefab) : null, MiningTargets.Eligible());
            wakes[prefab] = kind;
            return kind;
        }

        /// <summary>
        /// The first matching test wins. A prefab with a PrivateArea is a Ward even if it also has
        /// Piece or WearNTear. Eligible ores, creatures, items, projectiles, ships, ragdolls,
        /// spawners, free rigid bodies and collider-less prefabs count as None. Anything else with
        /// a collider is a Prop.
        /// </summary>
        internal static Wake Classify(GameObject prefab, Dictionary<int, MiningState.Kind> eligible)
        {
            if (!prefab) return Wake.None;
            if (prefab.GetComponent<PrivateArea>()) return Wake.Ward;
            if (prefab.GetComponent<LocationProxy>()) return Wake.Location;
            if (prefab.GetComponent<DungeonGenerator>()) return Wake.Dungeon;
            if (prefab.GetComponent<Door>()) return Wake.Door;
            if (prefab.GetComponent<Piece>() || prefab.GetComponent<WearNTear>()) return Wake.Structure;
            if (eligible != null && eligible.ContainsKey(prefab.name.GetStableHashCode())) return Wake.None;
            if (prefab.GetComponent<Character>() || prefab.GetComponent<ItemDrop>() || prefab.GetComponent<Projectile>()
                || prefab.GetComponent<Ship>() || prefab.GetComponent<Ragdoll>() || prefab.GetComponentInChildren<CreatureSpawner>(true)
                || prefab.GetComponentInChildren<SpawnArea>(true)) return Wake.None;
            Rigidbody body = prefab.GetComponent<Rigidbody>();
            if (body && !body.isKinematic) return Wake.None;
            if (!prefab.GetComponentInChildren<Collider>(true)) return Wake.None;
            return Wake.Prop;
        }

        /// <summary>
        /// Cached per prefab. A prefab without a PrivateArea, or one the scene cannot find, yields
        /// radius 0, so such wards only count at distances within SiteReach.
        /// </summary>
        private float WardRadius(int prefab)
        {
            if (wardRadii.TryGetValue(prefab, out float radius)) return radius;
            PrivateArea area = scene ? scene.GetPrefab(prefab)?.GetComponent<PrivateArea>() : null;
            radius = area ? area.m_radius : 0f;
            wardRadii[prefab] = radius;
            return radius;
        }

        /// <summary>
        /// Tells a miner whether work at this deposit may go on. Returns true with no status
        /// whenever sites do not apply: not the server, no instance, or a deposit inside a player
        /// area. Otherwise it returns false with a status until the deposit has a site that is not
        /// crowded and that SerpentActivity reports ready.
        /// </summary>
        internal static bool SiteReady(ZDO deposit, string name, out string status)
        {
            status = null;
            if (deposit == null || !Instance || !ZNet.instance || !ZNet.instance.IsServer() || SerpentActivity.PlayerArea(deposit.GetPosition())) return true;
            Site site = null;
            foreach (Site s in Instance.sites.Values) if (s.Subject == deposit.m_uid) { site = s; break; }
            if (site == null) { status = "Waking the ground around " + name; return false; }
            if (site.Crowded) { status = "Too much is built around " + name + " to dig while away"; return false; }
            if (!SerpentActivity.Instance || !SerpentActivity.Instance.Ready(site.Key)) { status = "Loading the ground around " + name; return false; }
            return true;
        }

        /// <summary>
        /// One woken area. Key identifies it to SerpentActivity, and Post plus Subject tie it back
        /// to the post and object it serves. Objects and Sectors are what Lease passes on when
        /// acquiring.
        /// </summary>
        internal sealed class Site
        {
            internal Guid Key, Post;
            internal ZDOID Subject; internal SiteKind Kind;
            /// <summary>
            /// Scanned starts at negative infinity so the first Lease always scans. Reach starts
            /// infinite, meaning nothing was left out.
            /// </summary>
            internal float Touched, Scanned = float.NegativeInfinity;
            internal bool Crowded;
            internal float Reach = float.PositiveInfinity;
            internal readonly List<ZDO> Objects = new List<ZDO>();
            internal readonly HashSet<Vector2s> Sectors = new HashSet<Vector2s>();
        }

        /// <summary>
        /// Per-post timing. RecordsAt starts at negative infinity so the first tick loads the slot
        /// records.
        /// </summary>
        private sealed class Track { internal ZDOID[] Records; internal float NextTick, Forwarded, RecordsAt = float.NegativeInfinity; }

        internal enum SiteKind { Deposit, Loose, Chest }
        private sealed class Entry { internal ZDO Record, Worker; internal MiningState State; }

        internal enum Wake { None, Structure, Ward, Location, Prop, Dungeon, Door }
    }
}
