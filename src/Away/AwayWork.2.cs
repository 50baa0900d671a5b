// Away work: a farm, crop or tree post or a General home with a living spirit keeps working while no player
// is near. The server loads the post's area and its spirits, a few objects per frame, and lets them go again
// when a player comes near, the post loses its living spirit or away work is turned off.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Serpents;

namespace Fenvelor.Away;

internal sealed class AwayWork : MonoBehaviour
{
    internal static AwayWork Instance;

    internal const float DiscoverySeconds = 60f;
    internal const float DecideSeconds = 2f;
    internal const float TouchSeconds = 1f;
    internal const float ScanSeconds = 5f;
    internal const float HoldSeconds = 10f;
    internal const float LivingSeconds = 10f;
    internal const float ReportSeconds = 60f;
    private const float DiscoveryStep = 0.1f;
    private const int DiscoverySlice = 32;

    // Milliseconds per frame spent deciding on posts and loading objects.
    internal const double DecideBudgetMs = 1.0;
    internal const double CreateBudgetMs = 2.0;

    // A cap on the objects one post lists; past it the post is reported once.
    internal const int MaxObjects = 20000;

    internal const string Section = "Away work";
    internal const string SettingName = "KeepFarmsCropsTreesAndGeneralsWorking";
    private static ConfigEntry<bool> setting;
    internal static bool Enabled => setting == null || setting.Value;

    internal static void Bind(ConfigFile config)
    {
        if (config == null) return;
        setting = config.Bind(Section, SettingName, true,
            "Server only. Farm, crop and tree posts and General homes with a living spirit keep working "
            + "while no player is near: the server loads each one's area (its buildings, plants, animals "
            + "and spirits; never wild creatures or spawners) and runs it as if a player stood there. "
            + "There is no limit on how many; turn this off if a server with many bases lags.");
    }

    private sealed class Post
    {
        internal ZDOID Id;
        internal Kind Kind;
        internal Guid Key;
        internal Vector3 Center;
        internal float Radius;
        internal bool Living;
        internal float LivingAt = float.NegativeInfinity;
        internal bool Active;
        internal bool Away;
        internal float CoveredSince = float.NaN;
        internal float TouchedAt = float.NegativeInfinity;
        internal float ScannedAt = float.NegativeInfinity;
        internal float DecideAt;
        internal bool Warned;

        internal readonly List<ZDO> Objects = new();
        internal readonly HashSet<ZDOID> Listed = new();
        internal readonly List<Vector2s> Sectors = new();
        internal readonly List<ZDO> Pending = new();
        internal int Next;
        internal int Present;
    }

    internal enum Kind
    {
        Farm,
        Crop,
        Tree,
        General
    }

    private readonly List<Post> posts = new();
    private readonly Dictionary<ZDOID, Post> byId = new();
    private readonly List<Post> active = new();
    private readonly List<ZDOID> discovered = new();
    private readonly Dictionary<int, AwayRules.Group> groups = new();
    private readonly List<ZDO> found = new();
    private readonly Stopwatch budget = new();
    private Harmony harmony;
    private ZNet world;
    private ZNetScene scene;
    private int decideCursor;
    private int createCursor;
    private int discoveryCursor;
    private float nextDiscovery;
    private float nextReport;
    private float warnedAt = float.NegativeInfinity;
    private HashSet<int> others, workers, livestock;

    internal int ActivePosts => active.Count;

    private void Awake()
    {
        Instance = this;
        harmony = new Harmony("com.calnotro.fenvelor.awaywork");
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "AddInstance"),
            postfix: new HarmonyMethod(typeof(AwayWork), nameof(Adopt)));
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        Clear();
        if (Instance == this) Instance = null;
    }

    private void Clear()
    {
        foreach (Post post in active) SerpentActivity.Instance?.Settle(post.Key);
        posts.Clear();
        byId.Clear();
        active.Clear();
        discovered.Clear();
        groups.Clear();
        decideCursor = createCursor = discoveryCursor = 0;
        nextDiscovery = nextReport = 0f;
    }

    // The lease this work area holds on SerpentActivity: stable for a post from one load to the next.
    internal static Guid LeaseKey(ZDOID post)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return new Guid(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Fenvelor.AwayWork.v1:" + post.UserID + ":" + post.ID)).Take(16).ToArray());
    }

    private void Update()
    {
        // A new world or scene makes every listed post and cached group stale, so all leases are
        // settled and the lists rebuilt from scratch.
        if (world != ZNet.instance || scene != ZNetScene.instance)
        {
            Clear();
            world = ZNet.instance;
            scene = ZNetScene.instance;
        }
        // Everything below runs on the server only, and only once the scene, zone system and
        // SerpentActivity exist; a client returns before any post is touched.
        if (!world || !world.IsServer() || ZDOMan.instance?.m_objectsBySector == null || !scene || !ZoneSystem.instance || !SerpentActivity.Instance) return;
        float now = Time.unscaledTime;

        // Renew each active post's hold on its sectors once a second.
        foreach (Post post in active)
        {
            if (now - post.TouchedAt < TouchSeconds) continue;
            post.TouchedAt = now;
            // Re-acquiring with an empty object list and the post's current sectors keeps the
            // lease from lapsing; Scan sets TouchedAt to negative infinity whenever the sector set
            // changes, so the new set is sent on the next frame.
            SerpentActivity.Instance.Acquire(post.Key, post.Id, post.Center, new ZDO[0], false, post.Sectors, false);
        }
        // A listen host decides only once its local player exists; a dedicated server always
        // decides.
        if (world.IsDedicated() || Player.m_localPlayer)
        {
            Discover(now);
            budget.Restart();
            for (int n = 0; n < posts.Count && budget.Elapsed.TotalMilliseconds < DecideBudgetMs; n++)
            {
                // The cursor wraps here rather than after the increment, because Remove can shrink
                // the list between iterations.
                decideCursor %= posts.Count;
                Post post = posts[decideCursor++];
                if (now < post.DecideAt) continue;
                post.DecideAt = now + DecideSeconds;
                bool keep;
                try { keep = Decide(post, now); }
                catch (Exception e) { keep = true; Warn(post, "could not be checked", e); }
                // Stepping the cursor back makes the post that slid into the removed slot the next
                // one checked.
                if (!keep) { Remove(post); decideCursor--; if (posts.Count == 0) break; }
            }
        }

        // One post is scanned per frame - the first one due.
        Post scanOf = active.FirstOrDefault(post => now - post.ScannedAt >= ScanSeconds);
        if (scanOf != null)
        {
            try { Scan(scanOf, now); }
            catch (Exception e) { scanOf.ScannedAt = now; Warn(scanOf, "could not be scanned", e); }
        }
        Create();
        if (now >= nextReport) { nextReport = now + ReportSeconds; Report(); }
    }

    private void Warn(Post post, string what, Exception e)
    {
        // One warning per ReportSeconds across all posts, so a post that keeps failing cannot
        // flood the log.
        if (Time.unscaledTime - warnedAt < ReportSeconds) return;
        warnedAt = Time.unscaledTime;
        Jotunn.Logger.LogWarning("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " " + what + ": " + e);
    }

    // Farm, crop and tree posts and General records are found by the keys written on them, a slice of the
    // found ids per step; the full search runs again once every id has been checked.
    private void Discover(float now)
    {
        if (now < nextDiscovery) return;
        nextDiscovery = now + DiscoveryStep;
        // While ids are left from the last search they are checked DiscoverySlice at a time, one
        // slice per DiscoveryStep; 32 ids every 0.1 s is about 320 ids a second.
        if (discoveryCursor < discovered.Count)
        {
            for (int n = 0; n < DiscoverySlice && discoveryCursor < discovered.Count; n++)
            {
                ZDO z = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
                // Ids already known or no longer valid are skipped, so a search that runs again
                // adds each post once.
                if (z != null && z.IsValid() && !byId.ContainsKey(z.m_uid) && KindOf(z, out Kind kind))
                {
                    Post post = new() { Id = z.m_uid, Kind = kind, Key = LeaseKey(z.m_uid) };
                    posts.Add(post);
                    byId[post.Id] = post;
                }
            }
            // Once the slice reaches the end, the next full search waits DiscoverySeconds instead
            // of DiscoveryStep.
            if (discoveryCursor >= discovered.Count) nextDiscovery = now + DiscoverySeconds;
            return;
        }
        discovered.Clear();
        discoveryCursor = 0;
        discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.identity.v1".GetStableHashCode()));
        discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.general.record.v1".GetStableHashCode()));
        // With nothing found, waiting DiscoverySeconds avoids running the full search every
        // DiscoveryStep.
        if (discovered.Count == 0) nextDiscovery = now + DiscoverySeconds;
    }

    // What kind of place a found object is, if any of the four kinds Away work knows. A General record
    // counts only while it follows no leader and has a home.
    private static bool KindOf(ZDO z, out Kind kind)
    {
        // Farm is only a placeholder for the out value; the method returns false for anything that
        // is not one of the four prefabs.
        kind = Kind.Farm;
        int prefab = z.GetPrefab();
        if (prefab == "Fenvelor_FarmPost".GetStableHashCode()) return true;
        if (prefab == "Fenvelor_PlantingPost".GetStableHashCode()) { kind = Kind.Crop; return true; }
        if (prefab == "Fenvelor_TreePost".GetStableHashCode()) { kind = Kind.Tree; return true; }
        if (prefab != "Fenvelor_GeneralRecord".GetStableHashCode()) return false;
        kind = Kind.General;
        GeneralState state = GeneralRecord.Read(z);
        return state != null && state.Leader == Guid.Empty && state.Home != null;
    }

    // Everything per post that only needs checking every DecideSeconds: re-measure the area, count the
    // living, and activate or deactivate the post.
    private bool Decide(Post post, float now)
    {
        ZDO z = ZDOMan.instance.GetZDO(post.Id);
        // A post whose ZDO changed kind, for example a General that now follows a leader, is
        // dropped rather than re-typed.
        if (z == null || !z.IsValid() || !KindOf(z, out Kind kind) || kind != post.Kind) return false;
        Measure(post, z);
        // Counting the living can mean a census, so it is refreshed only every LivingSeconds,
        // while the area and away state are refreshed on each decide.
        if (now - post.LivingAt >= LivingSeconds) { post.Living = Living(post, z); post.LivingAt = now; }
        post.Away = AwayRules.Away(post.Center, post.Radius, SerpentActivity.PlayerArea);
        // A post must be enabled, living and away to become or stay active.
        if (Enabled && post.Living && post.Away)
        {
            post.CoveredSince = float.NaN;
            if (!post.Active) Activate(post);
            return true;
        }
        if (!post.Active) return true;
        // Turning the setting off or losing the last spirit deactivates at once; only a player
        // coming near gets the HoldSeconds grace.
        if (!Enabled || !post.Living) { Deactivate(post, !Enabled ? "away work is off" : "it has no living spirit"); return true; }
        // CoveredSince marks when a player first came near; if players leave before HoldSeconds
        // pass, the next away decide resets it to NaN and the post keeps working.
        if (float.IsNaN(post.CoveredSince)) post.CoveredSince = now;
        else if (now - post.CoveredSince >= HoldSeconds) Deactivate(post, "a player is here");
        return true;
    }

    // A post whose ZDO is gone or no longer qualifies: deactivated and forgotten.
    private void Remove(Post post)
    {
        if (post.Active) Deactivate(post, "it is gone");
        posts.Remove(post);
        byId.Remove(post.Id);
    }

    // The centre and radius a post works, read from its ZDO: a post's own settings, a General's home.
    private static void Measure(Post post, ZDO z)
    {
        switch (post.Kind)
        {
            case Kind.Farm:
                post.Center = z.GetPosition();
                post.Radius = FarmSettings.TryDeserialize(z.GetByteArray("fenvelor.settings", null), out FarmSettings farm) ? farm.Radius : FarmSettings.Defaults().Radius;
                break;
            case Kind.Crop:
            case Kind.Tree:
                post.Center = z.GetPosition();
                post.Radius = PlantingSettings.TryDeserialize(z.GetByteArray("fenvelor.planting.settings.v1", null), out PlantingSettings planting) ? planting.Radius : PlantingSettings.Defaults().Radius;
                break;
            default:
                GeneralState state = GeneralRecord.Read(z);
                // A General whose record has no home falls back to the record's own position.
                post.Center = state?.Home != null ? state.Home.Position : z.GetPosition();
                post.Radius = 30f;
                break;
        }
    }

    // Whether a post has a living spirit: a worked post's roster, a General home's living Generals.
    private bool Living(Post post, ZDO z)
    {
        // The roster's count of the living decides a worked post; a General home needs at least
        // one living General within 2 m of the home.
        if (post.Kind != Kind.General) return FarmRoster.Living(z) > 0;
        foreach (GeneralState state in Generals(post.Center)) if (state.Alive) return true;
        return false;
    }

    // The General records standing at a home.
    private List<GeneralState> Generals(Vector3 home)
    {
        List<GeneralState> states = new();
        // Unless the census is ready, no Generals are returned, so the home counts as having no
        // living spirit.
        if (FarmCensus.CollectPrefab(home, 2f, "Fenvelor_GeneralRecord".GetStableHashCode(), found) != GeneralReadiness.Ready) return states;
        foreach (ZDO z in found)
        {
            GeneralState state = GeneralRecord.Read(z);
            if (state != null) states.Add(state);
        }
        return states;
    }

    // Every living spirit that works a post: a worked post's roster workers, a General home's living
    // Generals' workers.
    private List<ZDO> Spirits(Post post)
    {
        List<ZDO> ids = new();
        ZDO z = ZDOMan.instance.GetZDO(post.Id);
        if (z == null) return ids;
        if (post.Kind == Kind.General)
        {
            foreach (GeneralState state in Generals(post.Center))
            {
                if (!state.Alive) continue;
                ZDO worker = GeneralRecord.Worker(state);
                if (worker != null) ids.Add(worker);
            }
            return ids;
        }
        if (!FarmRoster.Read(z, out FarmRoster.Record roster)) return ids;
        for (int slot = 0; slot < roster.Slots.Length; slot++)
        {
            ZDO worker = FarmRoster.Worker(z, roster, slot);
            // A worker with no health value counts as having 60, so only a stored health of zero
            // or below excludes it.
            if (worker != null && worker.IsValid() && worker.GetFloat(ZDOVars.s_health, 60f) > 0f) ids.Add(worker);
        }
        return ids;
    }

    private void Activate(Post post)
    {
        post.Active = true;
        // Negative infinity makes the first renewal and scan run on the next frame rather than
        // after their intervals.
        post.TouchedAt = post.ScannedAt = float.NegativeInfinity;
        active.Add(post);
        Jotunn.Logger.LogInfo("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " is away from every player; loading its " + post.Radius.ToString("0") + " m area on the server.");
    }

    private void Deactivate(Post post, string why)
    {
        post.Active = false;
        post.CoveredSince = float.NaN;
        active.Remove(post);
        // Settling the lease releases the post's sectors before its lists are emptied.
        SerpentActivity.Instance?.Settle(post.Key);
        post.Objects.Clear();
        post.Listed.Clear();
        post.Sectors.Clear();
        post.Pending.Clear();
        post.Next = post.Present = 0;
        Jotunn.Logger.LogInfo("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " stops working away: " + why + ".");
    }

    internal static string Name(Kind kind) => kind switch { Kind.Tree => "tree post", Kind.Crop => "crop post", Kind.Farm => "farm post", _ => "General home" };
    private static string Where(Vector3 at) => "(" + at.x.ToString("0") + ", " + at.z.ToString("0") + ")";

    // Lists the objects inside a post's area and its spirits, updates the sectors it holds, and queues
    // what is not loaded yet.
    private void Scan(Post post, float now)
    {
        post.ScannedAt = now;
        post.Objects.Clear();
        post.Listed.Clear();
        post.Pending.Clear();
        post.Next = 0;
        post.Present = 0;
        // The 10 m margin on the radius lets the covering sectors take in objects that Inside
        // admits at the area's edge.
        List<Vector2s> zones = AwayRules.Covering(post.Center, post.Radius + 10f);
        ZDOMan man = ZDOMan.instance;
        bool capped = false;
        foreach (Vector2s zone in zones)
        {
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            // Sector zero and out-of-range indices are skipped, because they have no slot in
            // m_objectsBySector.
            if (sector == 0 || sector >= (uint)man.m_objectsBySector.Length) continue;
            List<ZDO> list = man.m_objectsBySector[sector];
            if (list == null) continue;
            foreach (ZDO z in list)
            {
                if (z == null || !z.IsValid()) continue;
                AwayRules.Group group = GroupOf(z.GetPrefab());
                if (!AwayRules.Inside(post.Center, post.Radius, group, z.GetPosition())) continue;
                // Reaching the cap stops only the current sector's list; the loop moves to the
                // next sector, where the cap check stops it again.
                if (post.Objects.Count >= MaxObjects) { capped = true; break; }
                if (post.Listed.Add(z.m_uid)) post.Objects.Add(z);
            }
        }

        // The spirits are listed by their own ids and their sectors joined to the hold, wherever they stand.
        foreach (ZDO z in Spirits(post))
        {
            // Spirits are added even past MaxObjects; one already listed by area is not counted
            // twice.
            if (!post.Listed.Add(z.m_uid)) continue;
            post.Objects.Add(z);
            Vector2s zone = z.GetSector();
            if (!zones.Contains(zone)) zones.Add(zone);
        }
        if (zones.Any(zone => !post.Sectors.Contains(zone)) || post.Sectors.Any(zone => !zones.Contains(zone)))
        {
            // Settling is needed only when a held sector is dropped; added sectors are picked up
            // by the renewal forced below.
            if (post.Sectors.Except(zones).Any()) SerpentActivity.Instance.Settle(post.Key);
            post.Sectors.Clear();
            post.Sectors.AddRange(zones);
            post.TouchedAt = float.NegativeInfinity;
        }

        // The server takes every listed object no player is near, counts what is loaded and queues the rest.
        foreach (ZDO z in post.Objects)
        {
            Claim(z);
            if (scene.HaveInstance(z)) post.Present++;
            else post.Pending.Add(z);
        }

        // Pending objects load in the order of their groups.
        post.Pending.Sort((a, b) => GroupOf(a.GetPrefab()).CompareTo(GroupOf(b.GetPrefab())));
        if (capped && !post.Warned)
        {
            post.Warned = true;
            Jotunn.Logger.LogWarning("Fenvelor away work: the " + Name(post.Kind) + " at " + Where(post.Center) + " has more than " + MaxObjects + " objects in its area; only the first " + MaxObjects + " load while away.");
        }
    }

    // The server owns an object unless a player is near it.
    private static void Claim(ZDO z)
    {
        // An object a player stands near keeps its owner, so the server never takes it from that
        // player.
        if (z.GetOwner() == ZNet.GetUID()) return;
        if (SerpentActivity.PlayerArea(z.GetPosition())) return;
        z.SetOwner(ZNet.GetUID());
    }

    // Loads each active group's objects and spirits, a few per frame.
    private void Create()
    {
        if (active.Count == 0) return;
        budget.Restart();
        // The starting post moves on by one each frame, so the budget is not always spent on the
        // same post.
        createCursor %= active.Count;
        for (int n = 0; n < active.Count && budget.Elapsed.TotalMilliseconds < CreateBudgetMs; n++)
        {
            Post post = active[(createCursor + n) % active.Count];
            // A post waits until its SerpentActivity lease is ready.
            if (post.Next >= post.Pending.Count || !SerpentActivity.Instance.Ready(post.Key)) continue;

            // Loading one object can take long, so the budget is checked between objects too.
            while (post.Next < post.Pending.Count && budget.Elapsed.TotalMilliseconds < CreateBudgetMs)
            {
                ZDO z = post.Pending[post.Next++];
                // An object whose zone is not loaded yet is passed over for now; the next Scan
                // queues it again.
                if (z == null || !z.IsValid() || scene.HaveInstance(z) || !ZoneSystem.instance.IsZoneLoaded(z.GetSector())) continue;
                Claim(z);
                try { if (scene.CreateObject(z)) post.Present++; }
                catch (Exception e) { Warn(post, "could not load an object (prefab " + z.GetPrefab() + ")", e); }
            }
        }
        createCursor++;
    }

    // Adds every listed object of an active post whose zone is loaded, so it is kept near.
    internal void Keep(List<ZDO> near)
    {
        var zones = ZoneSystem.instance?.m_zones;
        if (zones == null) return;
        foreach (Post post in active)
        {
            foreach (ZDO z in post.Objects)
            {
                // Only objects in zones present in m_zones are added.
                if (z != null && z.IsValid() && zones.ContainsKey(z.GetSector())) near.Add(z);
            }
        }
    }

    // Every instance the scene adds inside an active post's area joins that post's list.
    private static void Adopt(ZDO zdo)
    {
        AwayWork at = Instance;
        // Only on the server, and only while some post is active, since this runs for every
        // instance the scene adds.
        if (!at || at.active.Count == 0 || zdo == null || !at.world || !at.world.IsServer()) return;
        AwayRules.Group group = at.GroupOf(zdo.GetPrefab());
        if (group == AwayRules.Group.Never) return;
        Vector3 point = zdo.GetPosition();
        foreach (Post post in at.active)
        {
            if (!AwayRules.Inside(post.Center, post.Radius, group, point) || post.Objects.Count >= MaxObjects) continue;
            if (!post.Listed.Add(zdo.m_uid)) continue;
            post.Objects.Add(zdo);
            // Counting the new instance as present without a scan keeps the loaded count close
            // between scans; a later scan recounts it.
            post.Present++;
        }
    }

    // What group a prefab falls in, computed once per hash and cached.
    private AwayRules.Group GroupOf(int prefab)
    {
        if (groups.TryGetValue(prefab, out AwayRules.Group group)) return group;
        // The cache is cleared in full once it reaches 4096 prefabs, which bounds its size.
        if (groups.Count >= 4096) groups.Clear();
        group = AwayRules.Classify(Traits(scene ? scene.GetPrefab(prefab) : null, prefab));
        groups[prefab] = group;
        return group;
    }

    private AwayRules.Traits Traits(GameObject prefab, int hash)
    {
        // A hash with no known prefab is treated as transient.
        if (!prefab) return new() { Transient = true };
        // The name sets are built once, on first use, when the attachment prefab lists can be
        // read.
        if (others == null)
        {
            others = new(new[] { "Fenvelor_MiningPost", "Fenvelor_MiningSpirit", "Fenvelor_MiningRecord", "Fenvelor_HaulerPost", "Fenvelor_HaulerSpirit", "Fenvelor_HaulerRecord", "Fenvelor_HaulerRelay", "Fenvelor_SerpentDepot", "Fenvelor_SerpentCargoCache" }
                .Concat(MiningAttachment.Prefabs).Concat(HaulerAttachment.Prefabs).Select(n => n.GetStableHashCode()));
            workers = new(new[] { "Fenvelor_Spirit", "Fenvelor_PlantSpirit", "Fenvelor_TreeSpirit", "Fenvelor_GeneralSpirit", "Fenvelor_RecoveryRecord", "Fenvelor_GeneralRecord" }
                .Select(n => n.GetStableHashCode()));
            livestock = new(new[] { "Boar", "Wolf", "Lox", "Deer", "Boar_piggy", "Wolf_cub", "Lox_Calf", "Fenvelor_Fawn" }
                .Select(n => n.GetStableHashCode()));
        }
        ZNetView view = prefab.GetComponent<ZNetView>();
        return new()
        {
            Other = others.Contains(hash), Worker = workers.Contains(hash), Livestock = livestock.Contains(hash),
            Spawner = prefab.GetComponentInChildren<CreatureSpawner>(true) || prefab.GetComponentInChildren<SpawnArea>(true) || prefab.GetComponent<SpawnSystem>(),
            Location = prefab.GetComponent<LocationProxy>() || prefab.GetComponent<Location>() || prefab.GetComponent<DungeonGenerator>(),
            Terrain = prefab.GetComponent<TerrainComp>(),
            Transient = !view || !view.m_persistent || prefab.GetComponent<Projectile>() || prefab.GetComponent<Ragdoll>(),
            Vehicle = prefab.GetComponent<Ship>() || prefab.GetComponent<Vagon>(),
            Creature = prefab.GetComponent<Character>() || prefab.GetComponent<RandomFlyingBird>() || prefab.GetComponent<Fish>(),
            Building = prefab.GetComponent<Piece>() || prefab.GetComponent<WearNTear>()
        };
    }

    // Whether a point in a loaded zone is served by an active post whose hold is ready.
    internal static bool Loaded(Vector3 point)
    {
        AwayWork at = Instance;
        if (!at || at.active.Count == 0 || !SerpentActivity.Instance || !ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(point)) return false;
        foreach (Post post in at.active)
        {
            // A point counts only when its zone is loaded and an active post with a ready lease
            // serves it.
            if (AwayRules.Serves(post.Center, post.Radius, post.Active, SerpentActivity.Instance.Ready(post.Key), post.Present, post.Objects.Count, point)) return true;
        }
        return false;
    }

    // The away-work status of a post, or null when the object is no known post.
    internal static string Describe(ZDO anchor)
    {
        AwayWork at = Instance;
        if (!at || anchor == null || !at.byId.TryGetValue(anchor.m_uid, out Post post)) return null;
        // Present can exceed Objects.Count, because Adopt adds to both but Scan recounts, so it is
        // capped for the status shown.
        return AwayRules.Describe(Enabled, post.Living, post.Active, post.Away, Mathf.Min(post.Present, post.Objects.Count), post.Objects.Count);
    }

    private void Report()
    {
        if (active.Count == 0) return;
        string kinds = string.Join(", ", active.GroupBy(p => p.Kind).Select(g => g.Count() + " " + Name(g.Key) + (g.Count() == 1 ? "" : "s")));
        Jotunn.Logger.LogInfo("Fenvelor away work: " + active.Count + " working away (" + kinds + "), "
            + active.Sum(p => Mathf.Min(p.Present, p.Objects.Count)) + " of " + active.Sum(p => p.Objects.Count) + " objects loaded, "
            + SerpentActivity.Instance.FreeSectors + " zones held outside the shared budget.");
    }
}
