/*
 * Counts the tamed animals and warm eggs that belong to one farm post, and carries those counts
 * between server and clients. FarmCensus runs on the server. It reads the post's settings and
 * gathers ZDOs from the world sectors around it. It then assigns each animal to the nearest
 * competing post through FarmMembership.Select and returns a Snapshot whose Status explains any
 * failure. FarmCensusNetwork lets a client poll for one post's Snapshot over a versioned RPC. The
 * server checks the request, limits how often scans run, and sends the result back; the client
 * stores it per post and ages it out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Fenvelor.Diagnostics;
using UnityEngine;
using static Fenvelor.Farming.FarmMembership;

namespace Fenvelor.Farming;

/// <summary>
/// Every failure path goes through Fail, so a Snapshot whose Status is not Ready always carries
/// zeroed counts.
/// </summary>
internal static class FarmCensus
{
    /// <summary>
    /// Cap on ZDOs visited across all scanned sectors, and on the record list passed to counting.
    /// It is also the per-field bound checked when a census message is read.
    /// </summary>
    internal const int MaxRecords = 20000;
    /// <summary>
    /// A scan that finds more farm posts than this within the boundary reach returns ScanLimit
    /// rather than a partial assignment.
    /// </summary>
    internal const int MaxFarms = 128;
    /// <summary>
    /// Adult and baby prefab names that count as farm animals; AnimalHashes holds their hashes at
    /// the same index, so both arrays must change together.
    /// </summary>
    private static readonly string[] AnimalPrefabs = {
        "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_Calf",
        "Deer", "Fenvelor_Fawn", "Hen", "Chicken", "Asksvin", "Asksvin_hatchling",
        "Moose", "Moose_calf" };
    /// <summary>
    /// Breeding chain for each species, checked by VerifyPrefabs: adult procreates into the baby
    /// directly, or into the egg when one is named, and the baby grows back into the adult.
    /// </summary>
    private static readonly (string Adult, string Baby, string Egg)[] Species = {
        ("Boar", "Boar_piggy", null), ("Wolf", "Wolf_cub", null),
        ("Lox", "Lox_Calf", null), ("Deer", "Fenvelor_Fawn", null),
        ("Hen", "Chicken", "ChickenEgg"),
        ("Asksvin", "Asksvin_hatchling", "AsksvinEgg"), ("Moose", "Moose_calf", null) };
    /// <summary>
    /// Hashed once at type load so the per-ZDO lookup compares ints instead of strings.
    /// </summary>
    private static readonly int[] AnimalHashes = Array.ConvertAll(AnimalPrefabs, name => name.GetStableHashCode());
    /// <summary>
    /// Cached delegate so CollectAnimals does not create a new delegate on each call.
    /// </summary>
    private static readonly Func<int, bool> FarmingRecords = FarmingPrefab;

    internal static Point Point(Vector3 position) => new(position.x, position.y, position.z);

    /// <summary>
    /// Server-only full census of one farm post, starting from its ZDO. Returns Unavailable with
    /// revision -1 when the network, scene or target is not ready; later failures keep the farm's
    /// settings revision so the client can still match it.
    /// </summary>
    internal static Snapshot Scan(ZDO target)
    {
        Snapshot result = new() { Status = State.Unavailable, SettingsRevision = -1 };
        ZDOMan zdos = ZDOMan.instance;
        // A client has no authoritative view of all sectors, so any call off the server returns
        // the default result.
        if (!ZNet.instance || !ZNet.instance.IsServer() || zdos == null || !ZoneSystem.instance || !ZNetScene.instance || target == null || !target.IsValid())
            return result;
        if (!FarmSettings.TryDeserialize(target.GetByteArray("fenvelor.settings"), out FarmSettings settings))
            return Fail(result, State.InvalidFarm);
        result.SettingsRevision = settings.Revision;
        // Counting depends on the breeding wiring of every species; if another component has
        // changed it, the scan stops here rather than report misleading counts.
        if (!VerifyPrefabs()) return Fail(result, State.PrefabsUnavailable);
        Vector3 center = target.GetPosition();
        if (!Point(center).IsValid) return Fail(result, State.InvalidFarm);

        // Gathers 40 units beyond the farm radius so neighbouring posts that could claim animals
        // near the edge are included. For example, radius 30 gathers out to 70; a radius above 160
        // pushes the reach past CollectCore's 200 limit and yields Unavailable.
        State state = CollectAnimals(center, settings.Radius + 40f,
            out List<ZDO> animals);
        if (state != State.Ready) return Fail(result, state);
        return CountRecords(target, settings, animals);
    }

    /// <summary>
    /// Fills records with ZDOs of one prefab hash in the zone box around center. Reach is limited
    /// to 0–80 here, not 200 as in CollectCore.
    /// </summary>
    internal static State CollectPrefab(Vector3 center, float reach, int prefab, List<ZDO> records)
    {
        if (records == null) return State.Unavailable;
        records.Clear();
        ZDOMan zdos = ZDOMan.instance;
        // Finite rejects NaN and infinite reach before it reaches the zone arithmetic.
        if (zdos == null || !Point(center).IsValid || !FarmMembership.Finite(reach) || reach < 0f || reach > 80f)
            return State.Unavailable;
        // The square from center-reach to center+reach on x and z is turned into an inclusive
        // range of zones; height is ignored.
        Vector2s low = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
        Vector2s high = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
        // Guards against counting the same sector twice if two zone coordinates resolve to one
        // index.
        HashSet<uint> seen = new();
        int visited = 0;
        for (int x = low.x; x <= high.x; x++)
        for (int y = low.y; y <= high.y; y++)
        {
            uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
            // An index of 0 or one past the sector table means the zone lies outside the tracked
            // area, and the whole collection is reported as Unavailable rather than silently
            // truncated.
            if (sector == 0 || zdos.m_objectsBySector == null || sector >= (uint)zdos.m_objectsBySector.Length)
                return State.Unavailable;
            if (!seen.Add(sector)) continue;
            List<ZDO> contents = zdos.m_objectsBySector[(int)sector];
            if (contents == null) continue;
            // The limit counts every ZDO in the visited sectors, not only matching ones, so a
            // crowded area can hit ScanLimit even with few matches.
            visited += contents.Count;
            if (visited > MaxRecords) return State.ScanLimit;
            foreach (ZDO zdo in contents)
                if (zdo != null && zdo.GetPrefab() == prefab) records.Add(zdo);
        }
        return State.Ready;
    }

    /// <summary>
    /// The out overloads allocate a fresh list; the others reuse the caller's list, which
    /// CollectCore clears first.
    /// </summary>
    internal static State Collect(Vector3 center, float reach, out List<ZDO> records) =>
        CollectCore(center, reach, null, records = new List<ZDO>());

    internal static State Collect(Vector3 center, float reach, List<ZDO> records) =>
        CollectCore(center, reach, null, records);

    /// <summary>
    /// Keeps only farming prefabs, which include the farm post itself. CountRecords needs the posts
    /// in the same list to find competing farms.
    /// </summary>
    internal static State CollectAnimals(Vector3 center, float reach, out List<ZDO> records) =>
        CollectCore(center, reach, FarmingRecords, records = new List<ZDO>());

    internal static State CollectWhere(Vector3 center, float reach, Func<int, bool> keep,
        List<ZDO> records) => CollectCore(center, reach, keep, records);

    /// <summary>
    /// Membership test by prefab hash: each adult and young form, the farm post, and any egg that
    /// FarmEggs recognises.
    /// </summary>
    internal static bool FarmingPrefab(int prefab) =>
        prefab == PrefabHashes.Boar || prefab == PrefabHashes.Piglet ||
        prefab == PrefabHashes.Wolf || prefab == PrefabHashes.Cub || prefab == PrefabHashes.Lox ||
        prefab == PrefabHashes.Calf || prefab == PrefabHashes.Deer || prefab == PrefabHashes.Fawn ||
        prefab == PrefabHashes.FarmPost || prefab == PrefabHashes.Hen ||
        prefab == PrefabHashes.Chick || prefab == PrefabHashes.Asksvin ||
        prefab == PrefabHashes.Hatchling || prefab == PrefabHashes.Moose ||
        prefab == PrefabHashes.MooseCalf ||
        FarmEggs.IsEgg(prefab);

    /// <summary>
    /// Shared sector walk for the Collect variants, timed under the census performance part. A null
    /// keep copies each sector's list whole, null entries included; otherwise only ZDOs whose
    /// prefab passes keep are added.
    /// </summary>
    private static State CollectCore(Vector3 center, float reach, Func<int, bool> keep,
        List<ZDO> records)
    {
        using RuntimePerformance.PartSample probe = new(RuntimePerformance.Part.Census);
        records.Clear();
        ZDOMan zdos = ZDOMan.instance;
        // Same zone walk as CollectPrefab, but with a 200 unit reach limit and per-sector record
        // counts reported to RuntimePerformance.
        if (zdos == null || !Point(center).IsValid || !FarmMembership.Finite(reach) ||
            reach < 0f || reach > 200f) return State.Unavailable;
        Vector2s low = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
        Vector2s high = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
        HashSet<uint> seen = new();
        int visited = 0;
        for (int x = low.x; x <= high.x; x++)
        for (int y = low.y; y <= high.y; y++)
        {
            uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
            if (sector == 0 || zdos.m_objectsBySector == null || sector >= (uint)zdos.m_objectsBySector.Length)
                return State.Unavailable;
            if (!seen.Add(sector)) continue;
            List<ZDO> contents = zdos.m_objectsBySector[(int)sector];
            if (contents == null) continue;
            visited += contents.Count;
            RuntimePerformance.CensusRecords(contents.Count);
            if (visited > MaxRecords) return State.ScanLimit;
            if (keep == null) records.AddRange(contents);
            else foreach (ZDO zdo in contents)
                if (zdo != null && keep(zdo.GetPrefab())) records.Add(zdo);
        }
        return State.Ready;
    }

    internal static Snapshot CountRecords(ZDO target, FarmSettings settings, IList<ZDO> records) =>
        CountRecordsCore(target, settings, records, false);

    internal static Snapshot CountLiveRecords(ZDO target, FarmSettings settings, IList<ZDO> records) =>
        CountRecordsCore(target, settings, records, true);

    /// <summary>
    /// Two passes over the same records. The first builds the list of farm posts that may claim
    /// animals and locates the target's identity. The second counts eggs and animals that lie
    /// inside the target's radius and that Select assigns to the target. Live mode reads position,
    /// tame state and health from loaded, locally owned characters.
    /// </summary>
    private static Snapshot CountRecordsCore(ZDO target, FarmSettings settings,
        IList<ZDO> records, bool live)
    {
        Snapshot result = new()
            { Status = State.Unavailable, SettingsRevision = settings.Revision };
        // Checked up front because callers can pass lists built outside CollectCore.
        if (records.Count > MaxRecords) return Fail(result, State.ScanLimit);
        Vector3 center = target.GetPosition();
        if (!Point(center).IsValid) return Fail(result, State.InvalidFarm);
        // Posts farther than the target radius plus 40 are ignored as competitors.
        float boundaryReach = settings.Radius + 40f;

        List<Farm> farms = new();
        HashSet<Guid> identities = new();
        Guid targetFarm = Guid.Empty;
        HashSet<ZDOID> identityRecords = new();
        foreach (ZDO zdo in records)
        {
            // identityRecords drops duplicate ZDOs that appear more than once in the list; only
            // farm posts are considered in this pass.
            if (zdo == null || !zdo.IsValid() || !identityRecords.Add(zdo.m_uid) ||
                zdo.GetPrefab() != PrefabHashes.FarmPost) continue;
            Point position = Point(zdo.GetPosition());
            if (!position.IsValid) return Fail(result, State.InvalidFarm);
            // Distance is compared squared in double precision, so radius 30 gives a boundary of
            // 70 and a limit of 4900.
            if (FarmMembership.DistanceSquared(Point(center), position) >
                (double)boundaryReach * boundaryReach) continue;
            if (!FarmSettings.TryDeserialize(zdo.GetByteArray("fenvelor.settings"), out FarmSettings farmSettings))
                return Fail(result, State.InvalidFarm);
            // Each competing post needs its own non-empty identity in 32-hex-digit "N" form. A
            // missing or repeated identity makes ownership ambiguous, so the census fails as
            // InvalidFarm.
            if (!Guid.TryParseExact(zdo.GetString("fenvelor.identity.v1"), "N", out Guid identity) ||
                identity == Guid.Empty || !identities.Add(identity)) return Fail(result, State.InvalidFarm);
            // Checked before adding, so exactly MaxFarms posts are accepted and the next one
            // fails.
            if (farms.Count >= MaxFarms) return Fail(result, State.ScanLimit);
            farms.Add(new Farm { Identity = identity, Position = position, Radius = farmSettings.Radius });
            if (zdo.m_uid == target.m_uid) targetFarm = identity;
        }
        // The target itself must have been in the records with a valid identity; otherwise no
        // animal could ever be assigned to it.
        if (targetFarm == Guid.Empty) return Fail(result, State.InvalidFarm);

        // Cleared so the second pass deduplicates independently of the first.
        identityRecords.Clear();
        // Per-kind cache of localized species labels, indexed by the AnimalKind value, so each
        // label is localized at most once per census.
        string[] labels = new string[15];
        foreach (ZDO zdo in records)
        {
            if (zdo == null || !zdo.IsValid() || !identityRecords.Add(zdo.m_uid)) continue;
            // An egg counts only if it is warm, within the target radius and assigned to the
            // target; eggs never fall through to the animal matching.
            if (FarmEggs.IsEgg(zdo.GetPrefab()))
            {
                Point eggPosition = Point(zdo.GetPosition());
                if (eggPosition.IsValid && FarmEggs.Warm(zdo) &&
                    !(FarmMembership.DistanceSquared(Point(center), eggPosition) >
                        (double)settings.Radius * settings.Radius) &&
                    FarmMembership.Select(eggPosition, farms) == targetFarm)
                {
                    if (zdo.GetPrefab() == PrefabHashes.HenEgg) result.Counts.HenEggs++;
                    else result.Counts.AsksvinEggs++;
                }
                continue;
            }
            string prefab = null;
            // Linear scan over the short hash table; a ZDO whose prefab matches no entry is
            // skipped.
            for (int i = 0; i < AnimalHashes.Length; i++)
                if (zdo.GetPrefab() == AnimalHashes[i]) { prefab = AnimalPrefabs[i]; break; }
            if (prefab == null) continue;

            // Live mode looks up the loaded scene object; otherwise everything is read from the
            // ZDO.
            GameObject instance = live && ZNetScene.instance
                ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
            Character character = instance ? instance.GetComponent<Character>() : null;
            // Component state is used only when this process owns the character; otherwise the ZDO
            // copy is the value read.
            bool ownedLive = character && character.GetOwner() == ZNet.GetUID();
            Point position = Point(ownedLive ? character.transform.position : zdo.GetPosition());
            if (!position.IsValid) return Fail(result, State.AnimalStateMissing);
            if (FarmMembership.DistanceSquared(Point(center), position) >
                (double)settings.Radius * settings.Radius) continue;
            // Classify decides the kind from prefab name and tame state; None covers animals that
            // are not counted, such as untamed ones.
            AnimalKind kind = Classify(prefab, ownedLive ? character.IsTamed() : zdo.GetBool(ZDOVars.s_tamed));
            if (kind == AnimalKind.None) continue;
            // Placed after classification, so in live mode only a countable animal without a
            // loaded character fails the whole census.
            if (live && !character) return Fail(result, State.AnimalStateMissing);
            if (character && character.IsDead()) continue;
            // A loaded character's own health is preferred; a ZDO-only record falls back to
            // ReadHealth, whose NaN result fails the census below.
            float health = character ? character.GetHealth() : ReadHealth(zdo, prefab);
            if (!FarmMembership.Finite(health)) return Fail(result, State.AnimalStateMissing);
            if (health <= 0f) continue;
            // Select arbitrates between overlapping farms, so an animal inside this radius can
            // still belong to a neighbour.
            if (FarmMembership.Select(position, farms) != targetFarm) continue;
            // The tamed name and species label go to FarmCounts.Add together with the kind; the
            // ??= fills the label cache on first use.
            result.Counts.Add(kind, zdo.GetString(ZDOVars.s_tamedName), labels[(int)kind] ??= SpeciesLabel(kind));
            // Any non-zero pregnancy value on an adult lox counts as pregnant.
            if (kind == AnimalKind.LoxAdult && zdo.GetLong(ZDOVars.s_pregnant) != 0)
                result.Counts.LoxPregnant++;
        }
        result.Status = State.Ready;
        return result;
    }

    /// <summary>
    /// Builds the "$enemy_" token from the lower-cased species name; returns null if localization
    /// is not initialised.
    /// </summary>
    internal static string SpeciesLabel(AnimalKind kind) =>
        Localization.m_instance?.Localize("$enemy_" + FarmMembership.Species(kind).ToLowerInvariant());

    /// <summary>
    /// Health for a record without a loaded character: stored health first, then stored maximum
    /// health, then the prefab's default health. NaN means none was found.
    /// </summary>
    private static float ReadHealth(ZDO zdo, string prefab)
    {
        if (zdo.GetFloat(ZDOVars.s_health, out float value)) return value;
        if (zdo.GetFloat(ZDOVars.s_maxHealth, out value)) return value;
        GameObject candidate = ZNetScene.instance
            ? ZNetScene.instance.GetPrefab(prefab) : null;
        Character character = candidate ? candidate.GetComponent<Character>() : null;
        return character ? character.m_health : float.NaN;
    }

    /// <summary>
    /// Replaces counts with an empty set, which TryRead requires of any non-Ready status.
    /// </summary>
    private static Snapshot Fail(Snapshot result, State state)
    {
        result.Status = state;
        result.Counts = new FarmCounts();
        return result;
    }

    /// <summary>
    /// Checks each species' breeding chain against the live prefabs and returns false at the first
    /// break. It reads ZNetScene.instance without a null check, so callers must confirm the scene
    /// exists, as Scan does.
    /// </summary>
    internal static bool VerifyPrefabs()
    {
        foreach ((string adult, string baby, string egg) in Species)
        {
            // Deer entries are skipped until DeerRegistration reports ready.
            if (adult == "Deer" && !DeerRegistration.Ready) continue;
            GameObject adultPrefab = ZNetScene.instance.GetPrefab(adult);
            GameObject babyPrefab = ZNetScene.instance.GetPrefab(baby);
            if (!adultPrefab || !babyPrefab || !adultPrefab.GetComponent<Character>() ||
                !babyPrefab.GetComponent<Character>()) return false;
            Procreation procreation = adultPrefab.GetComponent<Procreation>();
            Growup growup = babyPrefab.GetComponent<Growup>();
            if (!procreation || !growup || growup.m_grownPrefab != adultPrefab) return false;
            // Direct-birth species must produce the baby and pass tame state on growth; egg
            // species must produce an item egg that grows into a tamed baby.
            if (egg == null)
            {
                if (procreation.m_offspring != babyPrefab || !growup.m_inheritTame) return false;
            }
            else
            {
                GameObject eggPrefab = ZNetScene.instance.GetPrefab(egg);
                EggGrow grow = eggPrefab ? eggPrefab.GetComponent<EggGrow>() : null;
                if (!grow || !eggPrefab.GetComponent<ItemDrop>() ||
                    procreation.m_offspring != eggPrefab || grow.m_grownPrefab != babyPrefab ||
                    !grow.m_tamed) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Player-facing text for each failure status; Ready and Unavailable fall to the default
    /// waiting message.
    /// </summary>
    internal static string Explain(State state) => state switch
    {
        State.InvalidFarm => "Nearby Herdwarden shrines haven't loaded. Walk closer to them.",
        State.ScanLimit => "Too many animals here to count.",
        State.AnimalStateMissing => "Still loading the animals...",
        State.PrefabsUnavailable => "These animals can't be counted (another mod may have changed them).",
        State.Denied => "Stay near the shrine to request counts.",
        _ => "Waiting for the server to count the animals."
    };

    /// <summary>
    /// Result of one census as sent over the network: status, counts and the settings revision the
    /// counts were computed against.
    /// </summary>
    internal sealed class Snapshot
    {
        internal State Status;
        internal FarmCounts Counts = new();
        internal long SettingsRevision;
    }

    /// <summary>
    /// Values are sent as ints, and TryRead accepts only 0 to 6, so a new state must also widen
    /// that check.
    /// </summary>
    internal enum State { Ready, Unavailable, InvalidFarm, ScanLimit, AnimalStateMissing,
        PrefabsUnavailable, Denied }
}

/// <summary>
/// Per-process component that registers the census RPC with every ready peer. On a client it polls
/// the server per farm post; on the server it answers requests, including its own local ones,
/// without the network.
/// </summary>
internal sealed class FarmCensusNetwork : MonoBehaviour
{
    internal static FarmCensusNetwork Instance { get; private set; }
    private const string RpcName = "Fenvelor.Census.v1";
    private readonly HashSet<ZRpc> connections = new();
    /// <summary>
    /// Per remote sender, the earliest time its next request is served.
    /// </summary>
    private readonly Dictionary<ZRpc, float> nextRequest = new();
    /// <summary>
    /// Cached request state and latest snapshot per farm post shown locally.
    /// </summary>
    private readonly Dictionary<ZDOID, Display> displays = new();
    private ZNet network;
    /// <summary>
    /// Monotonic request id; responses that do not carry the latest id for a post are discarded.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Start of the current 0.5 second window during which at most four scans run on the server.
    /// </summary>
    private float windowStart;
    private int scansInWindow;

    private sealed class Message
    {
        internal bool Response;
        internal long Request;
        internal ZDOID Post;
        internal FarmCensus.Snapshot Snapshot = new()
            { SettingsRevision = -1, Status = FarmCensus.State.Unavailable };
    }
    private sealed class Display
    {
        internal long Request;
        internal float NextRequest, ReceivedAt, LastUsed;
        internal FarmCensus.Snapshot Snapshot;
    }

    /// <summary>
    /// Connections are refreshed immediately and then every half second of game time via
    /// InvokeRepeating.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        InvokeRepeating(nameof(RefreshConnections), 0f, .5f);
    }

    /// <summary>
    /// Keeps RPC registration in step with ready peers, drops state for peers that left, and prunes
    /// displays unused for more than 10 seconds.
    /// </summary>
    private void RefreshConnections()
    {
        // A new ZNet instance means a new session, so all registrations and cached state from the
        // old one are dropped.
        if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
        if (!network) return;
        HashSet<ZRpc> live = new();
        foreach (ZNetPeer peer in network.GetPeers())
        {
            if (!peer.IsReady()) continue;
            live.Add(peer.m_rpc);
            if (connections.Add(peer.m_rpc))
                peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }
        // Iterates a copy because connections is modified inside the loop; any departure clears
        // every display, not only those served by that peer.
        foreach (ZRpc rpc in new List<ZRpc>(connections))
            if (!live.Contains(rpc))
            { rpc.Unregister(RpcName); connections.Remove(rpc); nextRequest.Remove(rpc); displays.Clear(); }
        foreach (KeyValuePair<ZDOID, Display> item in new List<KeyValuePair<ZDOID, Display>>(displays))
            if (Time.unscaledTime - item.Value.LastUsed > 10f) displays.Remove(item.Key);
    }

    internal string Describe(FarmPost post, FarmSettings settings)
    {
        FarmCounts counts = Counts(post, settings, out string note);
        if (counts != null) return counts.Describe() + (note == null ? "" : "\n" + note);
        return note;
    }

    /// <summary>
    /// Returns the counts to show for a post, or null with an explanatory note. It also issues a
    /// fresh request at most every 2 seconds while the post keeps being queried.
    /// </summary>
    internal FarmCounts Counts(FarmPost post, FarmSettings settings, out string note)
    {
        note = null;
        if (!network || network != ZNet.instance || settings == null || !Player.m_localPlayer)
        {
            note = "Counts unavailable: waiting for connection";
            return null;
        }
        // A full cache is emptied rather than evicted selectively once it reaches 32 posts.
        if (!displays.TryGetValue(post.Id, out Display item))
        {
            if (displays.Count >= 32) displays.Clear();
            item = new Display();
            displays.Add(post.Id, item);
        }
        float now = Time.unscaledTime;
        item.LastUsed = now;
        // For example, queried at t=0, 1 and 2.5, requests go out at 0 and 2.5, each with the next
        // sequence number.
        if (now >= item.NextRequest)
        {
            item.NextRequest = now + 2f;
            item.Request = ++sequence;
            Message message = new() { Request = item.Request, Post = post.Id };
            // On the server the request is answered in-process with a null sender, which
            // AcceptRequest treats as the local player.
            if (network.IsServer()) AcceptRequest(null, message);
            else
            {
                ZNetPeer server = network.GetServerPeer();
                if (server != null && connections.Contains(server.m_rpc)) Send(server.m_rpc, message);
            }
        }
        FarmCensus.Snapshot result = item.Snapshot;
        // A snapshot older than 6 seconds is treated as missing, which tolerates about two lost
        // 2-second polls.
        if (result == null || now - item.ReceivedAt > 6f)
        {
            note = "Counts unavailable: waiting for server";
            return null;
        }
        if (result.Status != FarmCensus.State.Ready)
        {
            note = "Counts unavailable\n" + FarmCensus.Explain(result.Status);
            return null;
        }
        // Counts computed against older saved settings are withheld until a scan with the current
        // revision arrives.
        if (result.SettingsRevision != settings.Revision)
        {
            note = "Counts updating for saved settings";
            return null;
        }
        // A successful result can still carry a note about breeding being disabled, or being
        // paused because the total reached the ceiling.
        note = !FarmBreedingPatches.Enabled ? "Breeding override unavailable (see log)"
            : result.Counts.Total >= settings.Ceiling
                ? "Breeding paused — farm full (" + settings.Ceiling + "); culling down to Keep alive" : null;
        return result.Counts;
    }

    /// <summary>
    /// Ignores packages from sessions or peers not currently registered, and any package TryRead
    /// rejects.
    /// </summary>
    private void Receive(ZRpc sender, ZPackage package)
    {
        if (!network || network != ZNet.instance || !connections.Contains(sender) ||
            !TryRead(package, out Message message)) return;
        // The server acts only on requests; a client acts only on responses coming from its server
        // peer.
        if (network.IsServer()) { if (!message.Response) AcceptRequest(sender, message); }
        else if (message.Response && network.GetServerPeer()?.m_rpc == sender) AcceptResponse(message);
    }

    /// <summary>
    /// Server side of a request. It validates the requester's character, denies requests made more
    /// than 10 units from a farm post ZDO, limits scan rate, and replies to the sender or delivers
    /// locally.
    /// </summary>
    private void AcceptRequest(ZRpc sender, Message message)
    {
        ZDO character;
        if (sender != null)
        {
            ZNetPeer peer = network.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return;
            // A sender's window is renewed before validation, so even a request later denied
            // blocks that sender for 1.5 seconds.
            if (nextRequest.TryGetValue(sender, out float wait) && Time.unscaledTime < wait) return;
            nextRequest[sender] = Time.unscaledTime + 1.5f;
            character = ZDOMan.instance?.GetZDO(peer.m_characterID);
            // The character ZDO must be owned by the requesting peer, so a client cannot request
            // counts from another player's position.
            if (character == null || character.GetOwner() != peer.m_uid ||
                PeerIdentity.Player(peer) == 0) return;
        }
        else
        {
            if (!Player.m_localPlayer) return;
            character = ZDOMan.instance?.GetZDO(Player.m_localPlayer.GetZDOID());
        }
        ZDO farm = ZDOMan.instance?.GetZDO(message.Post);
        message.Response = true;
        message.Snapshot = new FarmCensus.Snapshot { Status = FarmCensus.State.Unavailable,
            SettingsRevision = -1 };
        // 100 is the squared distance, so the requester must stand within 10 units of the post.
        if (character == null || farm == null || !farm.IsValid() ||
            farm.GetPrefab() != "Fenvelor_FarmPost".GetStableHashCode() ||
            !FarmCensus.Point(character.GetPosition()).IsValid ||
            !FarmCensus.Point(farm.GetPosition()).IsValid ||
            (character.GetPosition() - farm.GetPosition()).sqrMagnitude > 100f)
        {
            message.Snapshot.Status = FarmCensus.State.Denied;
        }
        else
        {
            // Global limit shared by all requesters: the fifth and later scans within a window get
            // ScanLimit without scanning.
            if (Time.unscaledTime - windowStart >= .5f) { windowStart = Time.unscaledTime; scansInWindow = 0; }
            message.Snapshot = scansInWindow++ >= 4
                ? new FarmCensus.Snapshot { Status = FarmCensus.State.ScanLimit, SettingsRevision = -1 }
                : FarmCensus.Scan(farm);
        }
        // A local request goes straight to AcceptResponse, skipping serialisation.
        if (sender == null) { AcceptResponse(message); return; }
        Send(sender, message);
    }

    /// <summary>
    /// Stores a response only if it answers the post's most recent request; earlier replies
    /// arriving late are dropped.
    /// </summary>
    private void AcceptResponse(Message message)
    {
        // Also drops responses for posts whose display was pruned or cleared in the meantime.
        if (!displays.TryGetValue(message.Post, out Display item) || item.Request != message.Request) return;
        item.Snapshot = message.Snapshot;
        item.ReceivedAt = Time.unscaledTime;
    }

    private static void Send(ZRpc rpc, Message message)
    { if (rpc.IsConnected()) rpc.Invoke(RpcName, Write(message)); }

    /// <summary>
    /// Field order here must match TryRead exactly; the receiver rejects any package with bytes
    /// left over.
    /// </summary>
    private static ZPackage Write(Message message)
    {
        ZPackage result = new();
        // Protocol version marker; TryRead rejects any other value.
        result.Write(4);
        result.Write(message.Response ? 1 : 0);
        result.Write(message.Request);
        result.Write(message.Post);
        result.Write(message.Snapshot.SettingsRevision);
        result.Write((int)message.Snapshot.Status);
        FarmCounts c = message.Snapshot.Counts;
        result.Write(c.BoarAdults); result.Write(c.BoarBabies); result.Write(c.BoarProtected);
        result.Write(c.WolfAdults); result.Write(c.WolfBabies); result.Write(c.WolfProtected);
        result.Write(c.LoxAdults); result.Write(c.LoxBabies); result.Write(c.LoxProtected);
        result.Write(c.DeerAdults); result.Write(c.DeerBabies); result.Write(c.DeerProtected);
        result.Write(c.HenAdults); result.Write(c.HenBabies); result.Write(c.HenProtected); result.Write(c.HenEggs);
        result.Write(c.AsksvinAdults); result.Write(c.AsksvinBabies); result.Write(c.AsksvinProtected); result.Write(c.AsksvinEggs);
        result.Write(c.MooseAdults); result.Write(c.MooseBabies); result.Write(c.MooseProtected);
        return result;
    }

    /// <summary>
    /// Parses and validates a census message, returning false on any malformed, oversized or
    /// inconsistent package instead of throwing.
    /// </summary>
    private static bool TryRead(ZPackage p, out Message message)
    {
        message = null;
        // Rejects packages over 256 bytes before reading anything.
        if (p == null || p.Size() > 256) return false;
        try
        {
            p.SetPos(0);
            if (p.ReadInt() != 4) return false;
            int kind = p.ReadInt();
            if (kind is < 0 or > 1) return false;
            Message read = new Message
                { Response = kind == 1, Request = p.ReadLong(), Post = p.ReadZDOID() };
            read.Snapshot.SettingsRevision = p.ReadLong();
            int status = p.ReadInt();
            // Request ids start at 1, revision -1 marks a result not tied to settings, and status
            // must be one of the seven State values.
            if (read.Request <= 0 || read.Snapshot.SettingsRevision < -1 || status is < 0 or > 6)
                return false;
            read.Snapshot.Status = (FarmCensus.State)status;
            FarmCounts c = read.Snapshot.Counts;
            c.BoarAdults = p.ReadInt(); c.BoarBabies = p.ReadInt(); c.BoarProtected = p.ReadInt();
            c.WolfAdults = p.ReadInt(); c.WolfBabies = p.ReadInt(); c.WolfProtected = p.ReadInt();
            c.LoxAdults = p.ReadInt(); c.LoxBabies = p.ReadInt(); c.LoxProtected = p.ReadInt();
            c.DeerAdults = p.ReadInt(); c.DeerBabies = p.ReadInt(); c.DeerProtected = p.ReadInt();
            c.HenAdults = p.ReadInt(); c.HenBabies = p.ReadInt(); c.HenProtected = p.ReadInt(); c.HenEggs = p.ReadInt();
            c.AsksvinAdults = p.ReadInt(); c.AsksvinBabies = p.ReadInt(); c.AsksvinProtected = p.ReadInt(); c.AsksvinEggs = p.ReadInt();
            c.MooseAdults = p.ReadInt(); c.MooseBabies = p.ReadInt(); c.MooseProtected = p.ReadInt();
            // Every count must pass IsValid against MaxRecords and the package must be fully
            // consumed. A Ready result needs a real revision; any other status must carry zero
            // counts.
            if (!c.IsValid(FarmCensus.MaxRecords) || p.GetPos() != p.Size() ||
                (read.Snapshot.Status == FarmCensus.State.Ready
                    ? read.Snapshot.SettingsRevision < 0
                    : c.Total != 0))
                return false;
            message = read;
            return true;
        }
        catch (System.IO.EndOfStreamException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Unregisters the RPC from every known connection and resets all per-session state, including
    /// the scan window.
    /// </summary>
    private void Clear()
    {
        foreach (ZRpc rpc in connections) rpc.Unregister(RpcName);
        connections.Clear(); nextRequest.Clear(); displays.Clear(); scansInWindow = 0;
        windowStart = Time.unscaledTime;
    }

    /// <summary>
    /// Stops the repeating refresh before clearing, and resets Instance only if it still points at
    /// this component.
    /// </summary>
    private void OnDestroy()
    {
        CancelInvoke();
        Clear();
        if (Instance == this) Instance = null;
    }
}
