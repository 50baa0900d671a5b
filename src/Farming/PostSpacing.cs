/*
 * Recognises the five shrine kinds by prefab hash and refuses any new shrine or radius increase
 * whose area would overlap another shrine of the same kind. Around finds nearby areas by scanning
 * ZDO sectors near a point. On a client, Known also adds the server's Orebringer report, which
 * Pack, Read and Report carry and which stays usable for five seconds. Refusal, Blocked and
 * Refused turn a found conflict into a yes/no answer or a player message. StartPatches hooks
 * placement so that a refused shrine can't be placed and its preview shows as invalid, with the
 * preview's nearby areas cached between frames.
 */
namespace Fenvelor.Farming;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

// Keeps shrine areas of one kind apart. Ordinary placement checks only the
// candidate point, so these checks refuse a new shrine, or a wider radius,
// whose area would overlap another shrine's.
internal static class PostSpacing {
    /// <summary>
    /// One shrine's circle. Post holds its id, so Conflict and Fit can skip the post being resized.
    /// </summary>
    internal struct Area {
        internal ZDOID Post;
        internal Vector3 At;
        internal float Radius;
    }

    /// <summary>
    /// None covers every prefab that isn't one of the five shrines, and callers return early on it.
    /// </summary>
    internal enum Kind {
        None,
        Farm,
        Crop,
        Tree,
        Mining,
        Hauler
    }

    // How long the server's report of Orebringer shrines stays usable.
    internal const float ReportSeconds = 5f;

    /// <summary>
    /// Owns both placement patches and is null while nothing is patched.
    /// </summary>
    private static Harmony patches;

    // Prefab hashes of the shrine kinds, filled on first use.
    private static int farm;
    private static int crop;
    private static int tree;
    private static int mining;
    private static int hauler;

    /// <summary>
    /// The hashes are computed on the first call, guarded by farm still being 0, so later calls are
    /// only integer compares. An unmatched hash, including 0, gives None.
    /// </summary>
    internal static Kind Of(int prefab) {
        if (farm == 0) {
            farm = StringExtensionMethods.GetStableHashCode("Fenvelor_FarmPost");
            crop = StringExtensionMethods.GetStableHashCode("Fenvelor_PlantingPost");
            tree = StringExtensionMethods.GetStableHashCode("Fenvelor_TreePost");
            mining = StringExtensionMethods.GetStableHashCode("Fenvelor_MiningPost");
            hauler = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost");
        }
        return prefab == farm ? Kind.Farm :
            prefab == crop ? Kind.Crop :
            prefab == tree ? Kind.Tree :
            prefab == mining ? Kind.Mining :
            prefab == hauler ? Kind.Hauler : Kind.None;
    }
    /// <summary>
    /// Any kind not named here, None included, falls through to the hauler's name.
    /// </summary>
    internal static string Name(Kind kind) {
        switch (kind) {
            case Kind.Farm: return "Herdwarden shrine";
            case Kind.Crop: return "Seedsower shrine";
            case Kind.Tree: return "Grovetender shrine";
            case Kind.Mining: return "Orebringer shrine";
        }
        return "Haulwright shrine";
    }

    // Flat ring areas ignore height; the other kinds measure in three dimensions.
    internal static bool Sphere(Kind kind) {
        return kind != Kind.Crop && kind != Kind.Tree;
    }

    // The authored starting size.
    internal static float Starting(Kind kind) {
        switch (kind) {
            case Kind.Farm: return FarmSettings.Defaults().Radius;
            case Kind.Crop:
            case Kind.Tree:
                return global::Fenvelor.Planting.PlantingSettings.Defaults().Radius;
            case Kind.Mining: return 100f;
        }
        return 30f;
    }

    /// <summary>
    /// The radius Around adds to its search box for other areas: 30 for hauler, 1000 for mining and
    /// 40 for every other kind.
    /// </summary>
    internal static float Widest(Kind kind) {
        switch (kind) {
            case Kind.Hauler: return 30f;
            case Kind.Mining: return 1000f;
        }
        return 40f;
    }

    /// <summary>
    /// Farm, crop and tree read the post's stored settings and fall back to Starting when the bytes
    /// are missing or can't be read, so a freshly placed post counts at its starting size. Hauler
    /// and None give 30.
    /// </summary>
    internal static float Radius(Kind kind, ZDO post) {
        switch (kind) {
            case Kind.Farm: {
                FarmSettings settings;
                return FarmSettings.TryDeserialize(
                    post.GetByteArray("fenvelor.settings"), out settings)
                    ? settings.Radius : Starting(kind);
            }
            case Kind.Crop:
            case Kind.Tree: {
                global::Fenvelor.Planting.PlantingSettings settings;
                return global::Fenvelor.Planting.PlantingSettings.TryDeserialize(
                    post.GetByteArray("fenvelor.planting.settings.v1"), out settings)
                    ? settings.Radius : Starting(kind);
            }
            case Kind.Mining:
                return global::Fenvelor.Mining.MiningPost.Radius(post);
        }
        return 30f;
    }

    /// <summary>
    /// Crop and tree drop the height difference. For points (0,0,0) and (3,4,0), the flat gap is 3
    /// m and the spherical gap is 5 m.
    /// </summary>
    internal static float Gap(Kind kind, Vector3 a, Vector3 b) {
        Vector3 difference = b - a;
        if (!Sphere(kind)) difference.y = 0f;
        return difference.magnitude;
    }

    /// <summary>
    /// The comparison is strict, so two areas that only touch (gap equal to ra + rb) do not
    /// overlap.
    /// </summary>
    internal static bool Overlap(Kind kind, Vector3 a, float ra, Vector3 b, float rb) {
        return Gap(kind, a, b) < ra + rb;
    }

    /// <summary>
    /// Returns the first overlapping area in enumeration order and skips the area whose id equals
    /// except. Refusal passes ZDOID.None because a shrine not yet placed has no id.
    /// </summary>
    internal static Area? Conflict(Kind kind, Vector3 at, float radius,
                                   ZDOID except, IEnumerable<Area> others) {
        foreach (Area other in others) {
            if (other.Post != except && Overlap(kind, at, radius, other.At, other.Radius))
                return other;
        }
        return null;
    }

    // The widest circle around one post before it reaches any other area.
    internal static float Fit(Kind kind, Vector3 at, ZDOID except, IEnumerable<Area> others) {
        // With no other areas, best stays at float.MaxValue, which means there is no limit.
        float best = float.MaxValue;
        foreach (Area other in others) {
            if (other.Post == except) continue;
            // For example, another centre 50 m away with a 20 m radius leaves room for 30 m.
            best = Mathf.Min(best, Gap(kind, at, other.At) - other.Radius);
        }
        // A centre already inside another area would give a negative value, which is clamped to 0.
        return Mathf.Max(0f, best);
    }

    // Known nearby posts, including one that has only just been raised. A zone
    // around the prospective area and the widest possible other area is enough:
    // no intersecting area can centre outside that rectangle.
    internal static List<Area> Around(Kind kind, Vector3 at, float radius) {
        var areas = new List<Area>();
        ZDOMan zdos = ZDOMan.instance;
        // The list is empty for None, when there is no ZDO manager, or when FarmCensus.Point
        // rejects the point.
        if (kind == Kind.None || zdos?.m_objectsBySector == null || !FarmCensus.Point(at).IsValid)
            return areas;
        // For a hauler asking about radius 30, reach is 30 + 30 = 60, so zones 60 m out on each
        // axis are scanned.
        float reach = radius + Widest(kind);
        var span = new Vector3(reach, 0f, reach);
        Vector2s low = ZoneSystem.GetZone(at - span);
        Vector2s high = ZoneSystem.GetZone(at + span);
        for (int z = low.x; z <= high.x; z++)
        for (int x = low.y; x <= high.y; x++) {
            uint sector = ZoneSystem.SectorToIndex(z, x).Sector;
            // Sector 0 and indices past the end of the array are skipped.
            if (sector == 0 || sector >= (uint)zdos.m_objectsBySector.Length) continue;
            List<ZDO> objects = zdos.m_objectsBySector[sector];
            if (objects == null) continue;
            foreach (ZDO post in objects) {
                if (post == null || !post.IsValid() || Of(post.GetPrefab()) != kind) continue;
                areas.Add(new Area {
                    Post = post.m_uid,
                    At = post.GetPosition(),
                    Radius = Radius(kind, post)
                });
            }
        }
        return areas;
    }

    // A client adds the server's recent report of Orebringer shrines to the
    // posts it knows nearby.
    internal static List<Area> Known(Kind kind, Vector3 at, float radius) {
        List<Area> areas = Around(kind, at, radius);
        // This applies only on a connected non-server client within ReportSeconds of the last
        // report. Reported posts whose id already appears locally are skipped, so the locally read
        // area wins.
        if (kind == Kind.Mining && ZNet.instance && !ZNet.instance.IsServer()
            && Time.unscaledTime - reportedAt <= ReportSeconds)
            areas.AddRange(reported.Where(r => areas.All(a => a.Post != r.Post)));
        return areas;
    }

    // A client without a recent server report cannot judge Orebringer spacing yet.
    internal static bool Unknown(Kind kind) {
        // This is also true before any report arrives, because reportedAt starts at negative
        // infinity.
        return kind == Kind.Mining && ZNet.instance && !ZNet.instance.IsServer()
            && Time.unscaledTime - reportedAt > ReportSeconds;
    }

    // Null when the new area may proceed.
    internal static string Refusal(Kind kind, Vector3 at, IEnumerable<Area> areas) {
        if (Unknown(kind)) return "Checking for nearby Orebringer shrines. Try again in a moment";
        // A new shrine is always checked at its starting size.
        float newRadius = Starting(kind);
        Area? hit = Conflict(kind, at, newRadius, ZDOID.None, areas);
        if (hit == null) return null;
        // With a new radius of 30, a hit radius of 40 and a 50 m gap, missing is 20, so the player
        // is told to move 20 m. The shown value is never below 1.
        float missing = newRadius + hit.Value.Radius - Gap(kind, at, hit.Value.At);
        return "Too close to another " + Name(kind) + ": their areas can't overlap. " +
               "Move about " + Mathf.Max(1f, Mathf.Ceil(missing)).ToString("0") +
               " m farther away";
    }

    /// <summary>
    /// Keeping or shrinking the radius is never blocked. Only an increase is checked, against areas
    /// gathered with the requested radius, and the post itself is skipped.
    /// </summary>
    internal static bool Blocked(ZDO post, float radius) {
        Kind kind = post == null ? Kind.None : Of(post.GetPrefab());
        float current = Radius(kind, post);
        if (kind == Kind.None || radius <= current) return false;
        return Conflict(kind, post.GetPosition(), radius, post.m_uid,
                        Known(kind, post.GetPosition(), radius)).HasValue;
    }

    internal static string Refused(ZDO post, float radius) {
        Kind kind = post == null ? Kind.None : Of(post.GetPrefab());
        if (kind == Kind.None) return "Radius not changed.";
        float current = Radius(kind, post);
        float fit = Fit(kind, post.GetPosition(), post.m_uid,
                        Known(kind, post.GetPosition(), radius));
        string why = "Radius not changed: " + radius.ToString("0") +
            " m would overlap another " + Name(kind) + "'s area.";
        // A fit below the current radius means this post already overlaps another area.
        return fit < current
            ? why + " This shrine already overlaps one, so you can only make its area smaller."
            : why + " The widest that fits here is " + Mathf.Floor(fit).ToString("0") + " m.";
    }

    internal static float ReportReach {
        get { return 1164f; }
    }

    /// <summary>
    /// The layout is version 1, then the count, then the id, position and radius of each post. It
    /// takes at most 256 valid posts, which matches Read's limit.
    /// </summary>
    internal static byte[] Pack(IEnumerable<ZDO> posts) {
        var package = new ZPackage();
        var list = posts.Where(z => z != null && z.IsValid()).Take(256).ToList();
        package.Write(1);
        package.Write(list.Count);
        foreach (ZDO post in list) {
            package.Write(post.m_uid);
            package.Write(post.GetPosition());
            package.Write(global::Fenvelor.Mining.MiningPost.Radius(post));
        }
        return package.GetArray();
    }
    internal static List<Area> Read(byte[] data) {
        // Fewer than 8 bytes can't hold the version and count ints.
        if (data == null || data.Length < 8) return null;
        try {
            var package = new ZPackage(data);
            if (package.ReadInt() != 1) return null;
            int count = package.ReadInt();
            // A count outside 0..256 rejects the payload before any entry is read.
            if (count < 0 || count > 256) return null;
            var result = new List<Area>();
            for (int i = 0; i < count; i++)
                result.Add(new Area { Post = package.ReadZDOID(), At = package.ReadVector3(),
                                      Radius = package.ReadSingle() });
            // Leftover bytes after the last entry reject the whole payload.
            return package.GetPos() == package.Size() ? result : null;
        }
        catch (Exception error) when (error is System.IO.IOException
            || error is System.IO.EndOfStreamException || error is ArgumentException) { return null; }
    }

    /// <summary>
    /// An unreadable payload leaves the previous report and its time untouched. A readable one
    /// replaces the report and restarts the five-second window.
    /// </summary>
    internal static void Report(byte[] data) {
        var list = Read(data);
        if (list == null) return;
        reported = list;
        reportedAt = Time.unscaledTime;
    }

    internal static void StartPatches() {
        // Unpatching first keeps a repeated start from stacking the patches, and it also clears
        // the report and preview cache.
        StopPatches();
        patches = new Harmony("com.calnotro.fenvelor.post.spacing");
        patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
            prefix: new HarmonyMethod(typeof(PostSpacing), nameof(Place)));
        // After Valheim has validated the preview, mark it invalid when refused.
        patches.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
            postfix: new HarmonyMethod(typeof(PostSpacing), nameof(Ghost)));
    }

    /// <summary>
    /// After this, Unknown holds again for Mining on a client until a new report arrives.
    /// </summary>
    internal static void StopPatches() {
        patches?.UnpatchSelf();
        patches = null;
        reported = new List<Area>();
        reportedAt = float.NegativeInfinity;
        nearbyUntil = 0f;
    }

    /// <summary>
    /// Prefix on TryPlacePiece. Returning false skips the original method, and __result false
    /// reports the placement as failed. Non-shrine pieces and a missing ghost let the original run.
    /// </summary>
    private static bool Place(Player __instance, Piece __0, ref bool __result) {
        Kind kind = __0 ? Of(__0.gameObject.name.GetStableHashCode()) : Kind.None;
        GameObject ghost = __instance.m_placementGhost;
        if (kind == Kind.None || !ghost) return true;
        // The check uses the ghost's position, the point where the shrine would be placed.
        string message = Refusal(kind, ghost.transform.position, Known(kind, ghost.transform.position, Starting(kind)));
        if (message == null) return true;
        __result = false;
        FarmCommandWand.Say(message);
        return false;
    }

    // The preview's nearby areas are cached for a second, or until the cursor moves 8 m.
    private static List<Area> reported = new List<Area>();
    private static float reportedAt = float.NegativeInfinity;
    private static List<Area> nearby = new List<Area>();
    private static Kind nearbyKind = Kind.None;
    private static Vector3 nearbyAt;
    private static float nearbyUntil;

    /// <summary>
    /// It only acts on a preview Valheim already rates valid, so other invalid reasons are left as
    /// they are.
    /// </summary>
    private static void Ghost(Player __instance) {
        GameObject ghost = __instance.m_placementGhost;
        if (!ghost || !ghost.activeSelf
            || __instance.m_placementStatus != Player.PlacementStatus.Valid) return;
        Piece piece = __instance.GetSelectedPiece();
        Kind kind = piece ? Of(piece.gameObject.name.GetStableHashCode()) : Kind.None;
        if (kind == Kind.None) return;
        Vector3 point = ghost.transform.position;
        // The cache is rebuilt when the kind changes, after its one second expires, or once the
        // cursor is more than 8 m away (64 is 8 squared).
        if (kind != nearbyKind || Time.unscaledTime >= nearbyUntil
            || (point - nearbyAt).sqrMagnitude > 64f) {
            // The extra 8 m in the search radius keeps every area that could conflict in the cache
            // while the cursor stays within 8 m of nearbyAt.
            nearby = Known(kind, point, Starting(kind) + 8f);
            nearbyKind = kind;
            nearbyAt = point;
            nearbyUntil = Time.unscaledTime + 1f;
        }
        if (Refusal(kind, point, nearby) == null) return;
        __instance.m_placementStatus = Player.PlacementStatus.Invalid;
        __instance.SetPlacementGhostValid(false);
    }
}
