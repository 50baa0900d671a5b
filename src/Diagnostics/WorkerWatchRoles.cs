/*
 * Maps each worker role to the networked anchor object that stands for it. It turns that anchor
 * into what a worker-watch display needs: a working radius, the live workers' positions and a
 * short status label. Anchor finds the object for a spot by hashing the role's prefab name,
 * collecting objects of that prefab around the point and keeping those within a metre on the
 * ground plane. Radius, Dots and Label then read that anchor through each role's own record and
 * settings types. Areas works the other way, walking the loaded posts, rings, records and depots
 * to list every spot and radius to watch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Fenvelor.Away;
using Fenvelor.Building;
using Fenvelor.Farming;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.General;
using Fenvelor.Guarding;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Serpents;
using Fenvelor.Upkeep;
using UnityEngine;

namespace Fenvelor.Diagnostics;

/// <summary>One anchor per role, and where it stands. The role decides the prefab hashed.</summary>
internal static class WorkerWatchRoles
{
    /// <summary>
    /// The same name always yields the same hash, so each role maps to one fixed prefab id. Any
    /// kind not listed here, which Areas uses for Serpent, falls to the serpent depot.
    /// </summary>
    static int AnchorPrefab(WorkerWatch.Kind kind) => kind switch
    {
        WorkerWatch.Kind.Farm => "Fenvelor_FarmPost".GetStableHashCode(),
        WorkerWatch.Kind.Crop => "Fenvelor_PlantingPost".GetStableHashCode(),
        WorkerWatch.Kind.Tree => "Fenvelor_TreePost".GetStableHashCode(),
        WorkerWatch.Kind.Mining => "Fenvelor_MiningPost".GetStableHashCode(),
        WorkerWatch.Kind.Hauler => "Fenvelor_HaulerPost".GetStableHashCode(),
        WorkerWatch.Kind.General => "Fenvelor_GeneralRecord".GetStableHashCode(),
        WorkerWatch.Kind.Fishing => "Fenvelor_FishingPost".GetStableHashCode(),
        WorkerWatch.Kind.Upkeep => "Fenvelor_UpkeepPost".GetStableHashCode(),
        WorkerWatch.Kind.Builder => "Fenvelor_BuilderPost".GetStableHashCode(),
        WorkerWatch.Kind.Forage => "Fenvelor_ForagePost".GetStableHashCode(),
        WorkerWatch.Kind.Guard => "Fenvelor_GuardPost".GetStableHashCode(),
        _ => "Fenvelor_SerpentDepot".GetStableHashCode(),
    };

    /// <summary>
    /// Drops the height so that distances are measured on the ground plane only, and a post on a
    /// slope still matches a spot taken above or below it.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

    /// <summary>The anchors standing here, within a metre on the ground plane, nearest first.</summary>
    static bool Near(ZDO z, Vector3 at) => z is not null && z.IsValid() && (Flat(z.GetPosition() - at).sqrMagnitude <= 1);
    /// <summary>
    /// sqrMagnitude &lt;= 1 in Near keeps objects at most 1 m away horizontally, and the sort puts
    /// the closest first.
    /// </summary>
    static List<ZDO> Standing(WorkerWatch.Kind kind, Vector3 at)
    {
        var found = new List<ZDO>();
        // Any census state other than Ready gives an empty list, so callers see nothing standing
        // here rather than a partial result.
        if (FarmCensus.CollectPrefab(at, 2, AnchorPrefab(kind), found) != FarmCensus.State.Ready) return new List<ZDO>();
        return found.Where(z => Near(z, at)).OrderBy(z => Flat(z.GetPosition() - at).sqrMagnitude).ToList();
    }

    /// <summary>
    /// Returns null when nothing of the role's prefab stands at the spot, and otherwise the nearest
    /// match.
    /// </summary>
    internal static ZDO Anchor(WorkerWatch.Spot spot)
    {
        List<ZDO> standing = Standing(spot.Kind, spot.At);
        // A General spot may hold more than one record; the one without a leader comes first.
        if (spot.Kind is WorkerWatch.Kind.General)
            return standing.OrderBy(z => GeneralRecord.Read(z)?.Leader is Guid g && g == Guid.Empty ? 0 : 1).FirstOrDefault();
        // OrderBy is stable, so among General records with the same key the nearest-first order
        // from Standing still decides.
        return standing.FirstOrDefault();
    }

    /// <summary>
    /// Farm and planting posts read their radius from serialized settings on the anchor and give 0
    /// when the bytes are missing or fail to deserialize; Crop and Tree share one settings key.
    /// Hauler, General and serpent anchors use a fixed 30, and the other roles ask their post type.
    /// </summary>
    internal static float Radius(WorkerWatch.Kind kind, ZDO anchor) => kind switch
    {
        WorkerWatch.Kind.Farm => FarmSettings.TryDeserialize(anchor.GetByteArray("fenvelor.settings", null), out FarmSettings f) ? f.Radius : 0,
        WorkerWatch.Kind.Crop or WorkerWatch.Kind.Tree => PlantingSettings.TryDeserialize(anchor.GetByteArray("fenvelor.planting.settings.v1", null), out PlantingSettings p) ? p.Radius : 0,
        WorkerWatch.Kind.Mining => MiningPost.Radius(anchor),
        WorkerWatch.Kind.Hauler => 30,
        WorkerWatch.Kind.General => 30,
        WorkerWatch.Kind.Fishing => FishingPost.Radius(anchor),
        WorkerWatch.Kind.Upkeep => UpkeepPost.Radius(anchor),
        WorkerWatch.Kind.Builder => BuilderPost.Radius(anchor),
        WorkerWatch.Kind.Forage => ForagePost.Radius(anchor),
        WorkerWatch.Kind.Guard => GuardPost.Radius(anchor),
        _ => 30,
    };

    /// <summary>
    /// Appends one (object id, position) pair for each living worker of the anchor to the caller's
    /// list and never clears it, so several anchors can fill one list. The position is read at the
    /// moment of the call.
    /// </summary>
    internal static void Dots(WorkerWatch.Kind kind, ZDO anchor, List<KeyValuePair<ZDOID, Vector3>> dots)
    {
        switch (kind)
        {
            case WorkerWatch.Kind.Farm or WorkerWatch.Kind.Crop or WorkerWatch.Kind.Tree:
                // With no roster record on the anchor, a farm adds no dots.
                if (!FarmRoster.Read(anchor, out FarmRoster.Record r)) break;
                for (int slot = 0; slot < r.Slots.Length; slot++)
                {
                    ZDO w = FarmRoster.Worker(anchor, r, slot);
                    // Empty slots are skipped, and a worker with no health value counts as alive
                    // because the default is 60.
                    if (w is { } && w.GetFloat(ZDOVars.s_health, 60) > 0) arc(w);
                }
                break;
            case WorkerWatch.Kind.Mining:
                foreach (ZDO p in MiningRecord.Slots(anchor))
                {
                    MiningState s = MiningRecord.Peek(p);
                    if (s is not null && s.Living) arc(MiningRecord.Worker(p, s));
                }
                break;
            case WorkerWatch.Kind.Hauler:
                foreach (ZDO q in HaulerRecord.Slots(anchor))
                {
                    HaulerState h = HaulerRecord.Read(q);
                    if (h is not null && h.Living) arc(HaulerRecord.Worker(q, h));
                }
                break;
            case WorkerWatch.Kind.General:
                // Generals reads every General record within a metre of this anchor's position,
                // not only the anchor itself; records not Alive add no dot.
                foreach (GeneralState s in Generals(anchor)) if (s.Alive) arc(GeneralRecord.Worker(s));
                break;
            case WorkerWatch.Kind.Fishing:
                foreach (ZDO q in FishingRecord.Slots(anchor))
                {
                    FishingState s = FishingRecord.Peek(q);
                    if (s is not null && s.Living) arc(FishingRecord.Worker(q, s));
                }
                break;
            case WorkerWatch.Kind.Upkeep:
                foreach (ZDO q in UpkeepRecord.Slots(anchor))
                {
                    UpkeepState s = UpkeepRecord.Peek(q);
                    if (s is not null && s.Living) arc(UpkeepRecord.Worker(q, s));
                }
                break;
            case WorkerWatch.Kind.Forage:
                foreach (ZDO q in ForageRecord.Slots(anchor))
                {
                    ForageState s = ForageRecord.Peek(q);
                    if (s is not null && s.Living) arc(ForageRecord.Worker(q, s));
                }
                break;
            case WorkerWatch.Kind.Guard:
                foreach (ZDO q in GuardRecord.Slots(anchor))
                {
                    GuardState s = GuardRecord.Peek(q);
                    if (s is not null && s.Living) arc(GuardRecord.Worker(q, s));
                }
                break;
            case WorkerWatch.Kind.Builder:
                foreach (ZDO q in BuilderRecord.Slots(anchor))
                {
                    BuilderState s = BuilderRecord.Peek(q);
                    if (s is not null && s.Living) arc(BuilderRecord.Worker(q, s));
                }
                break;
            default:
                // Only routes with an end within 30 m of this depot are walked, and a dead serpent
                // adds no dot.
                foreach (var pair in Serpents(anchor)) if (!pair.Value.Dead) arc(pair.Key);
                break;
        }

        // Invalid objects are dropped, and the linear check on ids keeps a worker reached twice
        // from appearing twice.
        void arc(ZDO worker)
        {
            if (worker is not null && worker.IsValid() && dots.All(d => d.Key != worker.m_uid))
                dots.Add(new(worker.m_uid, worker.GetPosition()));
        }
    }

    internal static string Label(WorkerWatch.Kind kind, ZDO anchor)
    {
        string counts = Counts(kind, anchor);
        // Farms, plantings and Generals lead with the place they work, when there is one.
        if (kind is not (WorkerWatch.Kind.Farm or WorkerWatch.Kind.Crop or WorkerWatch.Kind.Tree or WorkerWatch.Kind.General))
            return counts;
        // When Describe returns null, only the counts are shown; otherwise the result reads like
        // "place · Boar 3".
        string place = Away.AwayWork.Describe(anchor);
        return place is null ? counts : $"{place} · {counts}";
    }

    static string Counts(WorkerWatch.Kind kind, ZDO anchor)
    {
        switch (kind)
        {
            case WorkerWatch.Kind.Farm:
                FarmCensus.Snapshot snap = FarmCensus.Scan(anchor);
                // A census that is not Ready gives its explanation in place of counts.
                return snap.Status is not FarmCensus.State.Ready
                    ? $"Counts unavailable: {FarmCensus.Explain(snap.Status)}"
                    : FarmLabel(snap.Counts);
            case WorkerWatch.Kind.Crop:
                return PlantCounts(anchor, false);
            case WorkerWatch.Kind.Tree:
                return PlantCounts(anchor, true);
            case WorkerWatch.Kind.Mining:
                MiningTargets.Survey s = MiningTargets.Count(anchor);
                return MiningLabel(s.Deposits, s.Unbuilt, s.Gated, s.Problem);
            case WorkerWatch.Kind.Hauler:
                // One entry per living hauler, so the label numbers them by their order in this
                // list rather than by slot.
                var loads = new List<int>();
                foreach (ZDO q in HaulerRecord.Slots(anchor))
                {
                    HaulerState h = HaulerRecord.Read(q);
                    if (h is not null && h.Living) loads.Add(Items(h.Cargo));
                }
                return HaulerLabel(loads);
            case WorkerWatch.Kind.General:
                // The leaderless spirit is shown as Spirit 1 and any other as Spirit 2; records
                // that are not Alive still appear, as "not summoned".
                return Join(Generals(anchor).OrderBy(g => g.Leader == Guid.Empty ? 0 : 1)
                    .Select(g => $"Spirit {(g.Leader == Guid.Empty ? 1 : 2)}: {(g.Alive ? GeneralSpirit.Status(g) : "not summoned")}")
                    .ToList(), "No General");
            case WorkerWatch.Kind.Fishing:
                // Slot is zero-based, so slot 0 is shown as Netcaster 1; unreadable or dead slots
                // are left out.
                return Join(FishingRecord.Slots(anchor).Select(FishingRecord.Peek).Where(f => f is not null && f.Living)
                    .Select(f => $"Netcaster {f.Slot + 1}: {f.Status} ({f.Caught} caught)").ToList(), "No Netcasters");
            case WorkerWatch.Kind.Upkeep:
                return Join(UpkeepRecord.Slots(anchor).Select(UpkeepRecord.Peek).Where(u => u is not null && u.Living)
                    .Select(u => $"Hallmender {u.Slot + 1}: {u.Status} ({u.Repaired} repaired, {u.Fueled} fuel)").ToList(), "No Hallmenders");
            case WorkerWatch.Kind.Forage:
                return Join(ForageRecord.Slots(anchor).Select(ForageRecord.Peek).Where(f => f is not null && f.Living)
                    .Select(f => $"Wildbringer {f.Slot + 1}: {f.Status} ({f.Picked} picked, {f.Looted} from chests)").ToList(), "No Wildbringers");
            case WorkerWatch.Kind.Guard:
                // The follow note is added only when FollowPlayer is nonzero.
                return Join(GuardRecord.Slots(anchor).Select(GuardRecord.Peek).Where(g => g is not null && g.Living)
                    .Select(g => $"Hearthguard {g.Slot + 1}: {g.Phase} {g.Status} ({g.Collected} items, {g.Kills} tallied kills" +
                        (g.FollowPlayer == 0 ? "" : $", follows {g.FollowName}") + ")").ToList(), "No Hearthguards");
            case WorkerWatch.Kind.Builder:
                return Join(BuilderRecord.Slots(anchor).Select(BuilderRecord.Peek).Where(b => b is not null && b.Living)
                    .Select(b => $"Stonelayer {b.Slot + 1}: {b.Status} ({b.Built} built)").ToList(), "No Stonelayers");
            default:
                // Sorting by the identity's 32-digit "N" form with ordinal comparison gives the
                // same order each time, whatever order SerpentTravel.Known holds.
                return Join(Serpents(anchor).OrderBy(p => p.Value.Identity.ToString("N"), StringComparer.Ordinal)
                    .Select(p => $"{SerpentFleet.Label(SerpentRecord.CustomName(p.Key), p.Value.Identity)}: " +
                        (p.Value.Dead ? "recovering cargo" : SerpentRecord.Status(p.Key))).ToList(), "No serpents on a route from here");
        }
    }

    /// <summary>
    /// Unreadable records are dropped, so a spot whose records all fail to read shows "No General".
    /// </summary>
    static List<GeneralState> Generals(ZDO anchor) =>
        Standing(WorkerWatch.Kind.General, anchor.GetPosition()).Select(GeneralRecord.Read).Where(s => s is not null).ToList();

    /// <summary>The routes this post sails. A route belongs to the depot at one end of it.</summary>
    static List<KeyValuePair<ZDO, SerpentState>> Serpents(ZDO depot)
    {
        Vector3 at = depot.GetPosition();
        // The 30 m reach is squared so it can be compared with sqrMagnitude without a square root.
        float r2 = 30f * 30f;
        var routes = new List<KeyValuePair<ZDO, SerpentState>>();
        foreach (ZDO z in SerpentTravel.Known)
        {
            if (z is null || !z.IsValid()) continue;
            SerpentState s = SerpentRecord.Read(z);
            // A route is kept when either end is within reach; with end A 25 m away (625 <= 900),
            // it counts even if end B is far off.
            if (s?.Route is not { } route || (Flat(route.A.Anchor - at).sqrMagnitude > r2 && Flat(route.B.Anchor - at).sqrMagnitude > r2)) continue;
            routes.Add(new(z, s));
        }
        return routes;
    }

    /// <summary>
    /// Counts seedlings and grown plants of one kind inside the post's radius and area; trees give
    /// sapling and tree totals, crops also give how many are ready.
    /// </summary>
    static string PlantCounts(ZDO post, bool tree)
    {
        if (!PlantWorld.ReadContext(post, out PlantWorld.Area area)) return "Counts unavailable";
        int seedlings = 0, grown = 0, ready = 0;
        float r2 = area.Settings.Radius * area.Settings.Radius;
        Vector3 at = post.GetPosition();
        foreach (ZDO z in area.Records)
        {
            if (z is null || !z.IsValid() || Flat(z.GetPosition() - at).sqrMagnitude > r2) continue;
            // A prefab found in neither the seedling nor the mature table is not a plant and is
            // skipped.
            bool seedling = PlantCatalog.TrySeedling(z.GetPrefab(), out PlantCatalog.Entry byStage);
            if (!seedling && !PlantCatalog.TryMature(z.GetPrefab(), out byStage)) continue;
            // The entry must match the tree flag, and the area must own the position, so crops are
            // not counted for a tree post and the reverse.
            if (byStage is null || byStage.IsTree != tree || !area.Owns(z.GetPosition(), tree)) continue;
            if (seedling) seedlings++;
            else { grown++; if (!tree && !z.GetBool(ZDOVars.s_picked, false)) ready++; }
        }
        return PlantLabel(tree, seedlings, grown, ready);
    }

    static int Items(byte[] cargo)
    {
        // Each item counts its stack but at least 1, so a stack of 0 still adds 1, while null
        // entries add nothing. The four listed decode errors fall back to SerpentFleet.Count, and
        // any other exception propagates.
        try { return FarmCargo.Unpack(cargo).Sum(i => i is null ? 0 : Math.Max(1, i.m_stack)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException)
        { return SerpentFleet.Count(cargo); }
    }

    internal static string FarmLabel(FarmCounts c)
    {
        var parts = new List<string>();
        // Species with no adults and no young are left out; for example, Hen with 2 adults, 1
        // chick and 2 eggs gives "Hen 2 (+3 young)".
        void Species(string name, int adults, int young)
        {
            if (adults + young > 0) parts.Add(name + " " + adults + (young > 0 ? " (+" + young + " young)" : ""));
        }

        Species("Boar", c.BoarAdults, c.BoarBabies);
        Species("Deer", c.DeerAdults, c.DeerBabies);
        Species("Wolf", c.WolfAdults, c.WolfBabies);
        Species("Lox", c.LoxAdults, c.LoxBabies);
        // Eggs are counted as young for hens and asksvin only.
        Species("Hen", c.HenAdults, c.HenBabies + c.HenEggs);
        Species("Asksvin", c.AsksvinAdults, c.AsksvinBabies + c.AsksvinEggs);
        Species("Moose", c.MooseAdults, c.MooseBabies);
        return Join(parts, "No animals");
    }

    /// <summary>
    /// For example, a tree post with 1 growing and 3 grown gives "1 sapling · 3 trees", and a crop
    /// post with 2, 5 and 4 gives "7 planted: 2 growing, 5 grown (4 ready)".
    /// </summary>
    internal static string PlantLabel(bool tree, int growing, int grown, int ready) => tree
        ? growing + grown == 0 ? "No trees planted" : $"{Plural(growing, "sapling")} · {Plural(grown, "tree")}"
        : growing + grown == 0 ? "No crops planted" : $"{growing + grown} planted: {growing} growing, {grown} grown ({ready} ready)";

    /// <summary>
    /// A non-empty problem replaces the counts entirely, and the held-back part appears only when
    /// gated is above 0.
    /// </summary>
    internal static string MiningLabel(int deposits, int unbuilt, int gated, string problem) =>
        string.IsNullOrEmpty(problem)
            ? $"{Plural(deposits, "deposit")} left · {Plural(unbuilt, "unbuilt zone")}" + (gated > 0 ? $" · {gated} held back" : "")
            : problem;

    /// <summary>
    /// Haulers are numbered by position in the list, and a load of 0 or less reads "empty".
    /// </summary>
    internal static string HaulerLabel(List<int> items) =>
        Join(items.Select((n, i) => $"Haulwright {i + 1}: {(n <= 0 ? "empty" : Plural(n, "item"))}").ToList(), "No Haulwrights");

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 items".
    /// </summary>
    static string Plural(int n, string word) => n + " " + word + (n == 1 ? "" : "s");

    internal static string Join(List<string> parts, string none) =>
        Clip(parts.Count == 0 ? none : string.Join(" · ", parts));

    /// <summary>
    /// Null becomes an empty string. A longer text keeps 159 characters plus the ellipsis, so a
    /// 200-character label comes out at 160.
    /// </summary>
    internal static string Clip(string text)
    {
        text ??= "";
        return text.Length <= 160 ? text : text[..159] + "…";
    }

    /// <summary>Every loaded post and ring in the world, with the radius it works.</summary>
    internal static List<WorkerWatch.Area> Areas()
    {
        var areas = new List<WorkerWatch.Area>();

        foreach (FarmPost post in FarmPost.Loaded)
        {
            // The bool test on a Unity object also rejects one that has been destroyed, and a post
            // without a valid network view is skipped.
            if (!post || post.GetComponent<ZNetView>() is not { } view || !view.IsValid()) continue;
            ZDO z = view.GetZDO();
            // The tree check comes before the crop check, and a post that is neither counts as an
            // animal farm.
            WorkerWatch.Kind k = WorkerContext.IsTreePost(z) ? WorkerWatch.Kind.Tree
                : WorkerContext.IsCropPost(z) ? WorkerWatch.Kind.Crop : WorkerWatch.Kind.Farm;
            Area(k, z.GetPosition(), Radius(k, z));
        }
        // Mining areas come from the known map rings with their own radius, not from loaded posts.
        foreach (var e in MiningMapRing.Known()) Area(WorkerWatch.Kind.Mining, e.At, e.Radius);
        foreach (HaulerPost p in HaulerPost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Hauler, p.View.GetZDO().GetPosition(), 30);
        foreach (GeneralRecord n in GeneralRecord.Loaded)
        {
            // Records without a Home are skipped, and the area is placed at the home position
            // rather than at the record's own.
            GeneralState s = n ? n.State() : null;
            if (s?.Home is { } h) Area(WorkerWatch.Kind.General, h.Position, 30);
        }
        foreach (FishingPost p in FishingPost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Fishing, p.View.GetZDO().GetPosition(), FishingPost.Radius(p.View.GetZDO()));
        foreach (UpkeepPost p in UpkeepPost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Upkeep, p.View.GetZDO().GetPosition(), UpkeepPost.Radius(p.View.GetZDO()));
        foreach (BuilderPost p in BuilderPost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Builder, p.View.GetZDO().GetPosition(), BuilderPost.Radius(p.View.GetZDO()));
        foreach (ForagePost p in ForagePost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Forage, p.View.GetZDO().GetPosition(), ForagePost.Radius(p.View.GetZDO()));
        foreach (GuardPost p in GuardPost.Loaded)
            if (p && p.View && p.View.IsValid()) Area(WorkerWatch.Kind.Guard, p.View.GetZDO().GetPosition(), GuardPost.Radius(p.View.GetZDO()));
        // Depots are found by a scene search in no set order, each with the fixed 30 m reach.
        foreach (SerpentDepot depot in UnityEngine.Object.FindObjectsByType<SerpentDepot>(FindObjectsSortMode.None))
            if (depot && depot.View && depot.View.IsValid()) Area(WorkerWatch.Kind.Serpent, depot.View.GetZDO().GetPosition(), 30);

        // Each area's spot is built by WorkerWatch.At from the kind and position, and areas are
        // appended in the order the roles are walked above.
        void Area(WorkerWatch.Kind k, Vector3 at, float radius) => areas.Add(new() { Spot = WorkerWatch.At(k, at), Radius = radius });
        return areas;
    }
}
