/*
 * Keeps chosen posts' areas running on the server while no player is near them. Update finds post
 * objects by their stored extra-data keys, decides every couple of seconds whether each is away
 * and has a living spirit, and activates it after a ten-second hold. An active post holds a lease
 * with SerpentActivity keyed by LeaseKey and is rescanned for the objects inside its area, and
 * those objects are claimed and instantiated a few at a time under a per-frame time budget. A
 * Harmony postfix on ZNetScene.AddInstance adds objects that appear later; Keep hands the area's
 * objects to an outside caller, and Loaded and Describe answer queries from other code. Clear
 * drops all state whenever the ZNet or ZNetScene instance changes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Fenvelor.Building;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Foraging;
using Fenvelor.Fishing;
using Fenvelor.Guarding;
using Fenvelor.Upkeep;
using Fenvelor.Planting;
using Fenvelor.Serpents;
using Fenvelor.Diagnostics;

namespace Fenvelor.Away
{
    /// <summary>Keeps jobs going while no player is near: a server-owner setting, on by default. When a post having a living spirit is itself away, the server loads that place's own objects —
    /// its buildings, plants and animals, never wild creatures or spawners — on its own clock,
    /// and returns the area to the game once a player has been near it for a while.</summary>
    internal sealed class AwayWork : MonoBehaviour
    {
        /// <summary>
        /// Timings in seconds of unscaled time: the wait after a finished discovery pass, the gap
        /// between decisions for one post, how often an active post's lease is renewed, and how
        /// often an active post is rescanned.
        /// </summary>
        internal const float DiscoverySeconds = 60f, DecideSeconds = 2f, TouchSeconds = 1f, ScanSeconds = 5f;
        /// <summary>
        /// HoldSeconds is how long a post must stay away, or stay covered by a player, before it
        /// switches; LivingSeconds spaces the costlier living-spirit checks; ReportSeconds spaces
        /// the summary log.
        /// </summary>
        internal const float HoldSeconds = 10f, LivingSeconds = 10f, ReportSeconds = 60f;
        /// <summary>
        /// Milliseconds per frame that the decide loop and the object-creation loop may spend
        /// before yielding to the next frame.
        /// </summary>
        internal const double DecideBudgetMs = 1d, CreateBudgetMs = 2d;
        /// <summary>
        /// Cap on objects listed for one post by the sector sweep in Scan; spirits found afterwards
        /// are added past it.
        /// </summary>
        internal const int MaxObjects = 20000;
        internal const string Section = "Away work", SettingName = "KeepFarmsCropsTreesAndGeneralsWorking";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static Adopt, Loaded and Describe read it.
        /// </summary>
        internal static AwayWork Instance;
        private static ConfigEntry<bool> setting;
        /// <summary>
        /// posts holds every discovered post in decide order, byId indexes the same posts by ZDO
        /// id, and active is the subset currently loaded on the server.
        /// </summary>
        private readonly List<Post> posts = new List<Post>();
        private readonly Dictionary<ZDOID, Post> byId = new Dictionary<ZDOID, Post>();
        private readonly List<Post> active = new List<Post>();
        /// <summary>
        /// Ids gathered by one discovery pass, turned into posts 32 at a time from discoveryCursor.
        /// </summary>
        private readonly List<ZDOID> discovered = new List<ZDOID>();
        /// <summary>
        /// Cache from prefab hash to group, cleared whole once it reaches 4096 entries.
        /// </summary>
        private readonly Dictionary<int, AwayRules.Group> groups = new Dictionary<int, AwayRules.Group>();
        /// <summary>
        /// Reused scratch list filled by FarmCensus in Generals; its contents hold only until the
        /// next call.
        /// </summary>
        private readonly List<ZDO> found = new List<ZDO>();
        private readonly Stopwatch budget = new Stopwatch();
        /// <summary>
        /// Prefab-hash sets built on the first Traits call that has a prefab.
        /// </summary>
        private HashSet<int> others, workers, livestock;
        private Harmony harmony;
        private ZNet world;
        private ZNetScene scene;
        private int decideCursor, createCursor, discoveryCursor;
        private float nextDiscovery, nextReport, warnedAt = float.NegativeInfinity;

        internal enum Kind { Farm, Crop, Tree, General, Builder }

        /// <summary>
        /// Objects and Listed hold the same ZDOs, Listed for duplicate checks; Pending is the
        /// sorted part of Objects still without an instance, walked by Next; Present counts objects
        /// known to have an instance.
        /// </summary>
        private sealed class Post
        {
            internal ZDOID Id;
            internal Kind Kind;
            internal Guid Key;
            internal Vector3 Center;
            /// <summary>
            /// LivingAt starts at negative infinity so the first Decide checks for living spirits
            /// at once.
            /// </summary>
            internal float Radius, LivingAt = float.NegativeInfinity;
            internal bool Living, Active, Away, Warned;
            /// <summary>
            /// NaN means the hold timer is not running; Decide starts it on the first matching
            /// check.
            /// </summary>
            internal float CoveredSince = float.NaN, AwaySince = float.NaN;
            /// <summary>
            /// Negative infinity forces a lease renewal and a scan on the next Update; DecideAt
            /// starts at zero so a new post is decided right away.
            /// </summary>
            internal float TouchedAt = float.NegativeInfinity, ScannedAt = float.NegativeInfinity, DecideAt;
            internal readonly List<ZDO> Objects = new List<ZDO>();
            internal readonly HashSet<ZDOID> Listed = new HashSet<ZDOID>();
            /// <summary>
            /// Sectors last passed to SerpentActivity.Acquire for this post's lease.
            /// </summary>
            internal readonly List<Vector2s> Sectors = new List<Vector2s>();
            internal readonly List<ZDO> Pending = new List<ZDO>();
            internal int Next, Present;
        }

        /// <summary>
        /// Treated as on until Bind has run.
        /// </summary>
        internal static bool Enabled { get { return setting == null || setting.Value; } }

        /// <summary>
        /// Does nothing for a null config, which leaves Enabled true.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            if (config == null) return;
            setting = config.Bind(Section, SettingName, true,
                "Server only. Farm, crop and tree posts and General homes with a living spirit keep working while no player is near: the server loads each one's area (its buildings, " +
                "plants, animals and spirits; never wild creatures or spawners) and runs it as if a player stood there. Hearthguards sent to an Orebringer or Wildbringer shrine also clear its dungeons while away: the server loads the dungeon they clear and runs the real fights there. There is no limit on how many; turn this off if a server with many bases lags.");
        }

        internal int ActivePosts { get { return active.Count; } }

        private void Awake()
        {
            Instance = this;
            // Postfix on ZNetScene.AddInstance so objects instantiated inside an active area after
            // a scan still get listed; OnDestroy removes it with UnpatchSelf.
            harmony = new Harmony("com.calnotro.fenvelor.awaywork");
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "AddInstance"),
                postfix: new HarmonyMethod(typeof(AwayWork), "Adopt"));
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Settles the lease of each active post before dropping every list and resetting cursors
        /// and timers, so discovery restarts on the next server Update.
        /// </summary>
        private void Clear()
        {
            foreach (Post post in active) if (SerpentActivity.Instance != null) SerpentActivity.Instance.Settle(post.Key);
            posts.Clear(); byId.Clear(); active.Clear(); discovered.Clear(); groups.Clear();
            decideCursor = createCursor = discoveryCursor = 0; nextDiscovery = nextReport = 0f;
        }

        /// <summary>
        /// SHA-256 of a fixed prefix plus the user id and id, first 16 bytes taken as a Guid, so
        /// the same post maps to the same lease key every time it is computed.
        /// </summary>
        internal static Guid LeaseKey(ZDOID post)
        {
            using (SHA256 hash = SHA256.Create()) return new Guid(hash.ComputeHash(Encoding.UTF8.GetBytes("Fenvelor.AwayWork.v1:" + post.UserID + ":" + post.ID)).Take(16).ToArray());
        }

        private void Update()
        {
            // A new ZNet or ZNetScene instance means a new session; every post from the old one is
            // dropped.
            if (world != ZNet.instance || scene != ZNetScene.instance) { Clear(); world = ZNet.instance; scene = ZNetScene.instance; }
            if (world == null || !world.IsServer() || ZDOMan.instance == null || ZDOMan.instance.m_objectsBySector == null) return;
            if (scene == null || ZoneSystem.instance == null || SerpentActivity.Instance == null) return;

            float now = Time.unscaledTime;
            // Renews each active post's lease at most once per TouchSeconds, passing the sectors
            // found by its latest scan.
            foreach (Post post in active)
                if (now - post.TouchedAt >= TouchSeconds)
                {
                    post.TouchedAt = now;
                    SerpentActivity.Instance.Acquire(post.Key, post.Id, post.Center, Array.Empty<ZDO>(), false, post.Sectors, false);
                }

            // On a server that is not dedicated, discovery and decisions wait until the local
            // player exists; active posts still renew and load meanwhile.
            if (world.IsDedicated() || Player.m_localPlayer != null)
            {
                Discover(now);
                budget.Restart();
                // Round-robin over posts from decideCursor, visiting each at most once per frame
                // and stopping once DecideBudgetMs is spent; any one post is decided at most every
                // DecideSeconds.
                for (int seen = 0; seen < posts.Count && budget.Elapsed.TotalMilliseconds < DecideBudgetMs; seen++)
                {
                    decideCursor %= posts.Count;
                    Post post = posts[decideCursor++];
                    if (now < post.DecideAt) continue;
                    post.DecideAt = now + DecideSeconds;
                    bool keep;
                    try { keep = Decide(post, now); }
                    catch (Exception error) { keep = true; Warn(post, "could not be checked", error); }
                    if (!keep)
                    {
                        Remove(post);
                        // Remove shifted the later posts down one place, so the cursor steps back
                        // to visit the post that moved into this slot.
                        decideCursor--;
                        if (posts.Count == 0) break;
                    }
                }
            }

            // At most one active post is rescanned per frame: the first in activation order whose
            // last scan is ScanSeconds old. A failing scan still stamps ScannedAt, so it is
            // retried after the usual interval, not every frame.
            Post check = active.FirstOrDefault(p => now - p.ScannedAt >= ScanSeconds);
            if (check != null)
            {
                try { Scan(check, now); }
                catch (Exception error) { check.ScannedAt = now; Warn(check, "could not be scanned", error); }
            }
            Create();
            if (now >= nextReport)
            {
                nextReport = now + ReportSeconds;
                using (RuntimePerformance.Sample measured = new RuntimePerformance.Sample(RuntimePerformance.Loop.Reports))
                    Report();
            }
        }

        /// <summary>
        /// Shared across all posts: at most one warning per 60 seconds, and later ones in that
        /// window are dropped.
        /// </summary>
        private void Warn(Post post, string what, Exception e)
        {
            if (Time.unscaledTime - warnedAt < 60f) return;
            warnedAt = Time.unscaledTime;
            Jotunn.Logger.LogWarning("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " " + what + ": " + e);
        }

        /// <summary>
        /// Runs at most every 0.1 s. During a pass it turns up to 32 gathered ids into posts per
        /// call, skipping ids already known, invalid or of no post kind. When the pass ends, or a
        /// refill finds nothing, the next step waits DiscoverySeconds, and the call after that
        /// takes the else branch and refills the list.
        /// </summary>
        private void Discover(float now)
        {
            if (now < nextDiscovery) return;
            nextDiscovery = now + 0.1f;
            if (discoveryCursor < discovered.Count)
            {
                for (int step = 0; step < 32 && discoveryCursor < discovered.Count; step++)
                {
                    ZDO z = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
                    Kind kind;
                    if (z != null && z.IsValid() && !byId.ContainsKey(z.m_uid) && KindOf(z, out kind))
                    { Post post = new Post { Id = z.m_uid, Kind = kind, Key = LeaseKey(z.m_uid) }; posts.Add(post); byId[post.Id] = post; }
                }
                if (discoveryCursor >= discovered.Count) nextDiscovery = now + DiscoverySeconds;
            }
            else
            {
                discovered.Clear(); discoveryCursor = 0;
                // Candidates are every ZDO carrying any of three string keys; an id may appear
                // more than once, and the byId check drops repeats.
                discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.identity.v1".GetStableHashCode()));
                discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.general.record.v1".GetStableHashCode()));
                discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.builder.post.v1".GetStableHashCode()));
                if (discovered.Count == 0) nextDiscovery = now + DiscoverySeconds;
            }
        }

        /// <summary>
        /// Maps the prefab hash to a kind. A General record counts only when it has no leader and
        /// has a home; for any other prefab kind stays Farm and the result is false.
        /// </summary>
        private static bool KindOf(ZDO z, out Kind kind)
        {
            kind = Kind.Farm;
            int prefab = z.GetPrefab();
            if (prefab == "Fenvelor_FarmPost".GetStableHashCode()) return true;
            if (prefab == "Fenvelor_PlantingPost".GetStableHashCode()) { kind = Kind.Crop; return true; }
            if (prefab == "Fenvelor_TreePost".GetStableHashCode()) { kind = Kind.Tree; return true; }
            if (prefab == "Fenvelor_BuilderPost".GetStableHashCode()) { kind = Kind.Builder; return true; }
            if (prefab != "Fenvelor_GeneralRecord".GetStableHashCode()) return false;
            kind = Kind.General;
            GeneralState state = GeneralRecord.Read(z);
            return state != null && state.Leader == Guid.Empty && state.Home != null;
        }

        /// <summary>
        /// Returns false only when the post's ZDO is gone or no longer qualifies as the same kind,
        /// which makes Update remove it. Otherwise it refreshes place, living and away state and
        /// applies a hold: away first seen at t=100 is checked again at 102, 104 and so on, and
        /// activates at the first check at or after t=110. Being covered by a player deactivates
        /// the same way, while turning the setting off or losing every living spirit deactivates at
        /// once.
        /// </summary>
        private bool Decide(Post post, float now)
        {
            ZDO z = ZDOMan.instance.GetZDO(post.Id);
            Kind kind;
            if (z == null || !z.IsValid() || !KindOf(z, out kind) || kind != post.Kind) return false;
            Measure(post, z);
            if (now - post.LivingAt >= LivingSeconds) { post.Living = Living(post, z); post.LivingAt = now; }
            post.Away = AwayRules.Away(post.Center, post.Radius, SerpentActivity.PlayerArea);
            if (Enabled && post.Living && post.Away)
            {
                post.CoveredSince = float.NaN;
                if (post.Active) return true;
                if (float.IsNaN(post.AwaySince)) post.AwaySince = now;
                else if (now - post.AwaySince >= HoldSeconds) Activate(post);
                return true;
            }
            post.AwaySince = float.NaN;
            if (!post.Active) return true;
            if (!Enabled || !post.Living) { Deactivate(post, !Enabled ? "away work is off" : "it has no living spirit"); return true; }
            if (float.IsNaN(post.CoveredSince)) post.CoveredSince = now;
            else if (now - post.CoveredSince >= HoldSeconds) Deactivate(post, "a player is here");
            return true;
        }

        /// <summary>
        /// Releases the lease of an active post before forgetting it.
        /// </summary>
        private void Remove(Post post)
        {
            if (post.Active) Deactivate(post, "it is gone");
            posts.Remove(post); byId.Remove(post.Id);
        }

        /// <summary>
        /// Recomputes centre and radius on every decision, so moved posts and changed settings take
        /// effect. Farm, crop and tree posts use their stored settings' radius, or the defaults
        /// when the bytes are missing or fail to parse; a General uses its home's position, or the
        /// record's own when no home is read, with a fixed 30 m radius.
        /// </summary>
        private static void Measure(Post post, ZDO z)
        {
            switch (post.Kind)
            {
                case Kind.Farm: { post.Center = z.GetPosition(); FarmSettings settings; post.Radius = FarmSettings.TryDeserialize(z.GetByteArray("fenvelor.settings", null), out settings) ? settings.Radius : FarmSettings.Defaults().Radius; break; }
                case Kind.Crop:
                case Kind.Tree: { post.Center = z.GetPosition(); PlantingSettings settings; post.Radius = PlantingSettings.TryDeserialize(z.GetByteArray("fenvelor.planting.settings.v1", null), out settings) ? settings.Radius : PlantingSettings.Defaults().Radius; break; }
                case Kind.Builder: { post.Center = z.GetPosition(); post.Radius = BuilderPost.Radius(z); break; }
                default: GeneralState state = GeneralRecord.Read(z); post.Center = state != null && state.Home != null ? state.Home.Position : z.GetPosition(); post.Radius = 30f; break;
            }
        }

        /// <summary>
        /// Shrines and farm, crop and tree posts use their own living counts; a General home is
        /// living when any General record within 2 m of the home is alive.
        /// </summary>
        private bool Living(Post post, ZDO z)
        {
            if (post.Kind == Kind.Builder) return BuilderRecord.Living(z) > 0;
            if (post.Kind != Kind.General) return (FarmRoster.Living(z))> 0;
            foreach (GeneralState general in Generals(post.Center)) if (general.Alive) return true;
            return false;
        }

        /// <summary>
        /// Fills the shared found list with General records within 2 m of home; when the census is
        /// not Ready the result is empty, which Living reads as no living spirit.
        /// </summary>
        private List<GeneralState> Generals(Vector3 home)
        {
            List<GeneralState> states = new List<GeneralState>();
            if (FarmCensus.CollectPrefab(home, 2f, "Fenvelor_GeneralRecord".GetStableHashCode(), found) != FarmCensus.State.Ready) return states;
            foreach (ZDO z in found) { GeneralState state = GeneralRecord.Read(z); if (state != null) states.Add(state); }
            return states;
        }

        /// <summary>
        /// Gathers the spirits working for the post so Scan can load them even where they stand
        /// outside the area. Health defaults to 60 when unset, so a spirit with no stored health
        /// counts as alive; only a stored value of zero or less drops it.
        /// </summary>
        private List<ZDO> Spirits(Post post)
        {
            List<ZDO> spirits = new List<ZDO>();
            ZDO z = ZDOMan.instance.GetZDO(post.Id);
            if (z == null) return spirits;
            if (post.Kind == Kind.General)
            {
                foreach (GeneralState general in Generals(post.Center))
                    if (general.Alive) { ZDO spirit = GeneralRecord.Worker(general); if (spirit != null) spirits.Add(spirit); }
            }
            else if (post.Kind == Kind.Builder)
            {
                foreach (ZDO record in BuilderRecord.Slots(z))
                { BuilderState state = BuilderRecord.Peek(record); ZDO spirit = state != null && state.Living ? BuilderRecord.Worker(record, state) : null; if (spirit != null && spirit.GetFloat(ZDOVars.s_health, 60f) > 0f) spirits.Add(spirit); }
            }
            else
            {
                FarmRoster.Record roster;
                if (FarmRoster.Read(z, out roster))
                    for (int slot = 0; slot < roster.Slots.Length; slot++)
                    {
                        ZDO spirit = FarmRoster.Worker(z, roster, slot);
                        if (spirit != null && spirit.IsValid() && spirit.GetFloat(ZDOVars.s_health, 60f) > 0f) spirits.Add(spirit);
                    }
            }
            return spirits;
        }

        /// <summary>
        /// Resetting TouchedAt and ScannedAt makes the next Update renew the lease and scan the
        /// area without waiting.
        /// </summary>
        private void Activate(Post post)
        {
            post.Active = true; post.TouchedAt = post.ScannedAt = float.NegativeInfinity; active.Add(post);
            Jotunn.Logger.LogInfo("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " is away from every player; loading its " + post.Radius.ToString("0") + " m area on the server.");
        }

        /// <summary>
        /// Settles the lease and empties every object list, so the next Activate starts from a
        /// fresh scan.
        /// </summary>
        private void Deactivate(Post post, string why)
        {
            post.Active = false; post.CoveredSince = post.AwaySince = float.NaN; active.Remove(post);
            if (SerpentActivity.Instance != null) SerpentActivity.Instance.Settle(post.Key);
            post.Objects.Clear(); post.Listed.Clear(); post.Sectors.Clear(); post.Pending.Clear();
            post.Next = post.Present = 0;
            Jotunn.Logger.LogInfo("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " stops working away: " + why + ".");
        }

        /// <summary>
        /// Builder posts are named Stonelayer shrines; any kind not matched earlier falls through
        /// to General home.
        /// </summary>
        internal static string Name(Kind kind) { return kind == Kind.Builder ? "Stonelayer shrine" : kind == Kind.Tree ? "tree post" : kind == Kind.Crop ? "crop post" : kind == Kind.Farm ? "farm post" : "General home"; }
        /// <summary>
        /// Prints x and z rounded to whole metres, as a map position.
        /// </summary>
        private static string Where(Vector3 at) { return "(" + at.x.ToString("0") + ", " + at.z.ToString("0") + ")"; }

        /// <summary>
        /// Rebuilds the object list from the server's sector table: every valid ZDO in the sectors
        /// covering radius plus 10 m that AwayRules.Inside accepts for its group, up to MaxObjects,
        /// then each working spirit wherever it stands, whose sector joins the covering set. When
        /// that set differs from the last one, the old lease is settled only if a sector was
        /// dropped, and the next Update renews it with the new set. Every listed object is claimed,
        /// and those without an instance queue in Pending.
        /// </summary>
        private void Scan(Post post, float now)
        {
            post.ScannedAt = now;
            post.Objects.Clear(); post.Listed.Clear(); post.Pending.Clear(); post.Next = 0; post.Present = 0;
            List<Vector2s> covering = AwayRules.Covering(post.Center, post.Radius + 10f);
            ZDOMan zdos = ZDOMan.instance;
            bool full = false;
            foreach (Vector2s cell in covering)
            {
                uint index = ZoneSystem.SectorToIndex((int)cell.x, (int)cell.y).Sector;
                // Indexes of zero or past the end of the sector table are skipped.
                if (index == 0 || index >= (uint)zdos.m_objectsBySector.Length) continue;
                List<ZDO> inSector = zdos.m_objectsBySector[index];
                if (inSector == null) continue;
                foreach (ZDO z in inSector)
                {
                    if (z == null || !z.IsValid()) continue;
                    AwayRules.Group group = GroupOf(z.GetPrefab());
                    if (!AwayRules.Inside(post.Center, post.Radius, group, z.GetPosition())) continue;
                    // Reaching the cap ends this sector's loop; each later sector stops the same
                    // way at its first object inside the area.
                    if (post.Objects.Count >= MaxObjects) { full = true; break; }
                    if (post.Listed.Add(z.m_uid)) post.Objects.Add(z);
                }
            }
            foreach (ZDO spirit in Spirits(post))
                if (post.Listed.Add(spirit.m_uid))
                {
                    post.Objects.Add(spirit);
                    Vector2s sector = spirit.GetSector();
                    if (!covering.Contains(sector)) covering.Add(sector);
                }

            // The sets are compared both ways, so the order of sectors does not matter.
            if (!covering.All(post.Sectors.Contains) || !post.Sectors.All(covering.Contains)) { if (post.Sectors.Except(covering).Any()) SerpentActivity.Instance.Settle(post.Key); post.Sectors.Clear(); post.Sectors.AddRange(covering); post.TouchedAt = float.NegativeInfinity; }
            foreach (ZDO z in post.Objects)
            {
                Claim(z);
                if (scene.HaveInstance(z)) post.Present++; else post.Pending.Add(z);
            }
            // Objects are created in ascending order of their AwayRules.Group value.
            post.Pending.Sort((a, b) => GroupOf(a.GetPrefab()).CompareTo(GroupOf(b.GetPrefab())));
            // Warns once per post; Deactivate does not reset Warned.
            if (full && !post.Warned)
            {
                post.Warned = true;
                Jotunn.Logger.LogWarning("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " has more than " + MaxObjects + " objects in its area; only the first " + MaxObjects + " load while away.");
            }
        }

        /// <summary>
        /// Takes server ownership only when another peer owns the object and no player's area
        /// covers its position, so objects near players keep their owner.
        /// </summary>
        private static void Claim(ZDO z) { if (z.GetOwner() != ZNet.GetUID() && !SerpentActivity.PlayerArea(z.GetPosition())) z.SetOwner(ZNet.GetUID()); }

        /// <summary>
        /// Spends up to CreateBudgetMs per frame instantiating pending objects. Posts are visited
        /// round-robin from createCursor, which moves on by one each frame so each post gets a turn
        /// first, and a post waits while its lease is not Ready. Objects already instantiated,
        /// invalid or in an unloaded zone are passed over and not retried until the next scan
        /// refills Pending.
        /// </summary>
        private void Create()
        {
            if (active.Count == 0) return;
            budget.Restart();
            createCursor %= active.Count;
            for (int seen = 0; seen < active.Count && budget.Elapsed.TotalMilliseconds < CreateBudgetMs; seen++)
            {
                Post post = active[(createCursor + seen) % active.Count];
                if (post.Next >= post.Pending.Count || !SerpentActivity.Instance.Ready(post.Key)) continue;
                while (post.Next < post.Pending.Count && budget.Elapsed.TotalMilliseconds < CreateBudgetMs)
                {
                    ZDO z = post.Pending[post.Next++];
                    if (z == null || !z.IsValid() || scene.HaveInstance(z) || !ZoneSystem.instance.IsZoneLoaded(z.GetSector())) continue;
                    Claim(z);
                    // A failed creation is logged through the throttled Warn and the loop moves on
                    // to the next object.
                    try { if (scene.CreateObject(z)) post.Present++; }
                    catch (Exception e) { Warn(post, "could not load an object (prefab " + z.GetPrefab() + ")", e); }
                }
            }
            createCursor++;
        }

        /// <summary>
        /// Adds to the caller's list each listed object of every active post whose sector is in
        /// ZoneSystem's zone table, after the dungeon hold has added its own.
        /// </summary>
        internal void Keep(List<ZDO> near)
        {
            // A dungeon held for a post's workers is kept on the same request.
            DungeonHold.Instance?.Keep(near);
            Dictionary<Vector2s, ZoneSystem.ZoneData> zones = ZoneSystem.instance != null ? ZoneSystem.instance.m_zones : null;
            if (zones == null) return;
            foreach (Post post in active)
                foreach (ZDO z in post.Objects)
                    if (z != null && z.IsValid() && zones.ContainsKey(z.GetSector())) near.Add(z);
        }

        /// <summary>
        /// Harmony postfix that receives the original's argument by the name zdo. A newly
        /// instantiated object whose group is not Never and that lies inside an active post's area
        /// joins that post's list as already present; with overlapping areas it can join several
        /// posts.
        /// </summary>
        private static void Adopt(ZDO zdo)
        {
            AwayWork work = Instance;
            if (work == null || work.active.Count == 0 || zdo == null || work.world == null || !work.world.IsServer()) return;
            AwayRules.Group group = work.GroupOf(zdo.GetPrefab());
            if (group == AwayRules.Group.Never) return;
            Vector3 at = zdo.GetPosition();
            foreach (Post post in work.active)
                if (AwayRules.Inside(post.Center, post.Radius, group, at) && post.Objects.Count < MaxObjects && post.Listed.Add(zdo.m_uid))
                {
                    post.Objects.Add(zdo);
                    post.Present++;
                }
        }

        /// <summary>
        /// Classifies a prefab once and caches the result; a prefab missing from the scene is
        /// classified as transient.
        /// </summary>
        private AwayRules.Group GroupOf(int prefab)
        {
            AwayRules.Group group;
            if (groups.TryGetValue(prefab, out group)) return group;
            if (groups.Count >= 4096) groups.Clear();
            group = AwayRules.Classify(Traits(scene != null ? scene.GetPrefab(prefab) : null, prefab));
            groups[prefab] = group;
            return group;
        }

        /// <summary>
        /// Builds the traits AwayRules.Classify uses from the prefab's components and from three
        /// name sets: other Fenvelor jobs' prefabs, this job's spirits and records, and animals
        /// counted as livestock. An object is Transient when its view is missing or not persistent,
        /// or when it is a projectile or a ragdoll.
        /// </summary>
        private AwayRules.Traits Traits(GameObject prefab, int hash)
        {
            if (prefab == null) return new AwayRules.Traits { Transient = true };
            if (others == null)
            {
                others = new HashSet<int>(new[]
                {
                    "Fenvelor_MiningPost", "Fenvelor_MiningSpirit", "Fenvelor_MiningRecord", "Fenvelor_HaulerPost",
                    "Fenvelor_HaulerSpirit", "Fenvelor_HaulerRecord", "Fenvelor_HaulerRelay",
                    "Fenvelor_SerpentDepot", "Fenvelor_SerpentCargoCache", "Fenvelor_FishingPost",
                    "Fenvelor_FishingSpirit", "Fenvelor_FishingRecord", "Fenvelor_UpkeepPost", "Fenvelor_UpkeepSpirit", "Fenvelor_UpkeepRecord",
                    "Fenvelor_ForagePost", "Fenvelor_ForageSpirit", "Fenvelor_ForageRecord", "Fenvelor_GuardPost",
                    "Fenvelor_GuardSpirit", "Fenvelor_GuardRecord", "Fenvelor_GuardSpawner"
                }.Concat(MiningAttachment.Prefabs)
                 .Concat(HaulerAttachment.Prefabs)
                 .Concat(FishingAttachment.Prefabs)
                 .Concat(UpkeepAttachment.Prefabs)
                 .Concat(ForageAttachment.Prefabs)
                 .Concat(GuardAttachment.Prefabs)
                 .Select(n => n.GetStableHashCode()));
                workers = new HashSet<int>(new[] { "Fenvelor_Spirit", "Fenvelor_PlantSpirit", "Fenvelor_TreeSpirit", "Fenvelor_GeneralSpirit", "Fenvelor_RecoveryRecord", "Fenvelor_GeneralRecord", "Fenvelor_BuilderSpirit", "Fenvelor_BuilderRecord" }.Select(n => n.GetStableHashCode()));
                livestock = new HashSet<int>(new[] { "Boar", "Wolf", "Lox", "Deer", "Boar_piggy", "Wolf_cub", "Lox_Calf", "Fenvelor_Fawn", "Hen", "Chicken", "Asksvin", "Asksvin_hatchling", "Moose", "Moose_calf" }.Select(n => n.GetStableHashCode()));
            }
            ZNetView view = prefab.GetComponent<ZNetView>();
            return new AwayRules.Traits
            {
                Other = others.Contains(hash),
                Worker = workers.Contains(hash),
                Livestock = livestock.Contains(hash),
                Spawner = prefab.GetComponentInChildren<CreatureSpawner>(true) != null || prefab.GetComponentInChildren<SpawnArea>(true) != null || prefab.GetComponent<SpawnSystem>() != null,
                Location = prefab.GetComponent<LocationProxy>() != null || prefab.GetComponent<Location>() != null || prefab.GetComponent<DungeonGenerator>() != null,
                Terrain = prefab.GetComponent<TerrainComp>() != null,
                Transient = view == null || !view.m_persistent || prefab.GetComponent<Projectile>() != null || prefab.GetComponent<Ragdoll>() != null,
                Vehicle = prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null,
                Creature = prefab.GetComponent<Character>() != null || prefab.GetComponent<RandomFlyingBird>() != null || prefab.GetComponent<Fish>() != null,
                Building = prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null
            };
        }

        /// <summary>
        /// True when the point's zone is loaded and some active post serves it, as AwayRules.Serves
        /// judges from the post's area, lease readiness and how many of its objects are present.
        /// </summary>
        internal static bool Loaded(Vector3 point)
        {
            AwayWork work = Instance;
            if (work == null || work.active.Count == 0 || SerpentActivity.Instance == null || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) return false;
            foreach (Post post in work.active)
                if (AwayRules.Serves(post.Center, post.Radius, post.Active, SerpentActivity.Instance.Ready(post.Key), post.Present, post.Objects.Count, point)) return true;
            return false;
        }

        /// <summary>
        /// Status text for the post anchored on this ZDO, or null when no such post is tracked; the
        /// present count is clamped so it never shows more than the total.
        /// </summary>
        internal static string Describe(ZDO anchor)
        {
            AwayWork work = Instance;
            Post post;
            if (work == null || anchor == null || !work.byId.TryGetValue(anchor.m_uid, out post)) return null;
            return AwayRules.Describe(Enabled, post.Living, post.Active, post.Away, Mathf.Min(post.Present, post.Objects.Count), post.Objects.Count);
        }

        /// <summary>
        /// Logs one summary line; for example, two active farm posts and one General home read "3
        /// working away (2 farm posts, 1 General home)", followed by loaded and total object counts
        /// and the zones SerpentActivity holds outside its shared budget.
        /// </summary>
        private void Report()
        {
            if (active.Count == 0) return;
            Jotunn.Logger.LogInfo("Fenvelor away work: " + active.Count + " working away (" + string.Join(", ", active.GroupBy(p => p.Kind).Select(g => g.Count() + " " + Name(g.Key) + (g.Count() == 1 ? "" : "s")).ToArray()) + "), " +
                active.Sum(p => Mathf.Min(p.Present, p.Objects.Count)) + " of " + active.Sum(p => p.Objects.Count) + " objects loaded, " + SerpentActivity.Instance.FreeSectors + " zones held outside the shared budget.");
        }
    }
}
