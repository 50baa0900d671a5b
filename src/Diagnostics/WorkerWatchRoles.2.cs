/*
 * Serves a worker watch view: it finds the record standing on a clicked spot, reads its work
 * radius, gathers live worker positions as dots, and builds a short status label. Each method
 * switches on the watch kind, and any kind not named falls through to serpent-depot handling.
 * Anchor supplies the ZDO that Radius, Dots and Label expect. Areas separately lists every loaded
 * post as a kind, position and radius. Labels pass through Join and Clip, so they stay within 160
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Away;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    internal static class WorkerWatchRoles
    {
        #region Record selection

        /// <summary>
        /// Maps a kind to the prefab hash its anchor record uses. Any kind not listed here gets the
        /// serpent depot hash.
        /// </summary>
        private static int AnchorPrefab(WorkerWatch.Kind kind)
        {
            switch (kind)
            {
                case WorkerWatch.Kind.Farm:
                    return "Fenvelor_FarmPost".GetStableHashCode();
                case WorkerWatch.Kind.Crop:
                    return "Fenvelor_PlantingPost".GetStableHashCode();
                case WorkerWatch.Kind.Tree:
                    return "Fenvelor_TreePost".GetStableHashCode();
                case WorkerWatch.Kind.Mining:
                    return "Fenvelor_MiningPost".GetStableHashCode();
                case WorkerWatch.Kind.Hauler:
                    return "Fenvelor_HaulerPost".GetStableHashCode();
                case WorkerWatch.Kind.General:
                    return "Fenvelor_GeneralRecord".GetStableHashCode();
                default:
                    return "Fenvelor_SerpentDepot".GetStableHashCode();
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>
        /// Accepts only valid objects within 1 unit horizontally, since a squared length ≤ 1 means
        /// a distance ≤ 1.
        /// </summary>
        private static bool Near(ZDO z, Vector3 at)
        {
            return z != null && z.IsValid() && (Flat(z.GetPosition() - at)).sqrMagnitude <= 1f;
        }

        // Only a record standing on the clicked spot counts.
        private static List<ZDO> Standing(WorkerWatch.Kind kind, Vector3 at)
        {
            var found = new List<ZDO>();
            // The search reaches 2 units but Near then keeps only objects within 1. A status other
            // than Valid returns an empty list rather than a partial one.
            if (FarmCensus.CollectPrefab(at, 2f, AnchorPrefab(kind), found) != FarmCensus.Status.Valid)
            {
                return new List<ZDO>();
            }
            return found.Where(z => Near(z, at))
                .OrderBy(z => (Flat(z.GetPosition() - at)).sqrMagnitude).ToList();
        }


        /// <summary>
        /// Returns null when nothing stands at the spot. For General, records that read
        /// successfully with an empty Leader sort ahead. OrderBy is stable, so ties keep the
        /// nearest-first order from Standing.
        /// </summary>
        internal static ZDO Anchor(WorkerWatch.Spot spot)
        {
            var records = Standing(spot.Kind, spot.At);
            if (spot.Kind == WorkerWatch.Kind.General)
            {
                return records.OrderBy(z =>
                {
                    var s = GeneralRecord.Read(z);
                    return s == null || s.Leader != Guid.Empty ? 1 : 0;
                }).FirstOrDefault();
            }
            return records.FirstOrDefault();
        }

        #endregion

        #region Settings and workers

        /// <summary>
        /// Farm and planting radii come from serialized settings, and unreadable settings give 0.
        /// Hauler, General and serpent kinds use a fixed 30. The anchor must be non-null for the
        /// kinds that read it.
        /// </summary>
        internal static float Radius(WorkerWatch.Kind kind, ZDO anchor)
        {
            switch (kind)
            {
                case WorkerWatch.Kind.Farm:
                    FarmSettings farm;
                    return FarmSettings.TryDeserialize(anchor.GetByteArray("fenvelor.settings", null), out farm)
                        ? farm.Radius : 0f;
                case WorkerWatch.Kind.Crop:
                case WorkerWatch.Kind.Tree:
                    PlantingSettings p;
                    return PlantingSettings.TryDeserialize(
                        anchor.GetByteArray("fenvelor.planting.settings.v1", null), out p)
                        ? p.Radius : 0f;
                case WorkerWatch.Kind.Mining:
                    return MiningPost.Radius(anchor);
                case WorkerWatch.Kind.Hauler:
                    return 30f;
                case WorkerWatch.Kind.General:
                    return 30f;
                default:
                    return 30f;
            }
        }

        /// <summary>
        /// Appends to the caller's list and skips any ZDOID already present, so filling one list
        /// from several anchors never duplicates a worker.
        /// </summary>
        internal static void Dots(WorkerWatch.Kind kind, ZDO anchor, List<KeyValuePair<ZDOID, Vector3>> dots)
        {
            void Add(ZDO worker)
            {
                if (worker != null && worker.IsValid() && dots.All(d => d.Key != worker.m_uid))
                {
                    dots.Add(new KeyValuePair<ZDOID, Vector3>(worker.m_uid, worker.GetPosition()));
                }
            }
            switch (kind)
            {
                case WorkerWatch.Kind.Farm:
                case WorkerWatch.Kind.Crop:
                case WorkerWatch.Kind.Tree:
                    FarmRoster.Record record;
                    if (!FarmRoster.Read(anchor, out record))
                    {
                        return;
                    }
                    for (int i = 0; i < record.Slots.Length; i++)
                    {
                        ZDO worker = FarmRoster.Worker(anchor, record, i);
                        // A worker with no stored health reads as 60 and counts as alive; only
                        // health at or below zero is skipped.
                        if (worker != null && worker.GetFloat(ZDOVars.s_health, 60f) > 0f)
                        {
                            Add(worker);
                        }
                    }
                    return;
                case WorkerWatch.Kind.Mining:
                    foreach (ZDO slot in MiningRecord.Slots(anchor))
                    {
                        MiningState s = MiningRecord.Peek(slot);
                        if (s != null && s.Living)
                        {
                            Add(MiningRecord.Worker(slot, s));
                        }
                    }
                    return;
                case WorkerWatch.Kind.Hauler:
                    foreach (ZDO slot in HaulerRecord.Slots(anchor))
                    {
                        HaulerState s = HaulerRecord.Read(slot);
                        if (s != null && s.Living)
                        {
                            Add(HaulerRecord.Worker(slot, s));
                        }
                    }
                    return;
                case WorkerWatch.Kind.General:
                    foreach (GeneralState s in Generals(anchor))
                    {
                        if (s.Alive)
                        {
                            Add(GeneralRecord.Worker(s));
                        }
                    }
                    return;
                default:
                    // For serpents, the slot ZDO itself is the dot, and dead serpents are left
                    // out.
                    foreach (KeyValuePair<ZDO, SerpentState> slot in Serpents(anchor))
                    {
                        if (!slot.Value.Dead)
                        {
                            Add(slot.Key);
                        }
                    }
                    return;
            }
        }
        #endregion

        #region Present counts
        /// <summary>
        /// Only farm, crop, tree and General labels carry the away prefix, and a null description
        /// leaves just the counts. For example: "Away: working · Boar 3".
        /// </summary>
        internal static string Label(WorkerWatch.Kind kind, ZDO anchor)
        {
            var counts = Counts(kind, anchor);
            if (kind != WorkerWatch.Kind.Farm && kind != WorkerWatch.Kind.Crop
                && kind != WorkerWatch.Kind.Tree && kind != WorkerWatch.Kind.General)
            {
                return counts;
            }
            string away = AwayWork.Describe(anchor);
            return away == null ? counts : away + " · " + counts;
        }

        private static string Counts(WorkerWatch.Kind kind, ZDO anchor)
        {
            switch (kind)
            {
                case WorkerWatch.Kind.Farm:
                    FarmCensus.Snapshot farm = FarmCensus.Scan(anchor);
                    return farm.Status != FarmCensus.Status.Valid
                        ? "Counts unavailable: " + FarmCensus.Explain(farm.Status)
                        : FarmLabel(farm.Counts);
                case WorkerWatch.Kind.Crop:
                    return PlantCounts(anchor, false);
                case WorkerWatch.Kind.Tree:
                    return PlantCounts(anchor, true);
                case WorkerWatch.Kind.Mining:
                    MiningTargets.Survey mine = MiningTargets.Count(anchor);
                    return MiningLabel(mine.Deposits, mine.Unbuilt, mine.Gated, mine.Problem);
                case WorkerWatch.Kind.Hauler:
                    var haulers = new List<int>();
                    foreach (ZDO slot in HaulerRecord.Slots(anchor))
                    {
                        HaulerState s = HaulerRecord.Read(slot);
                        if (s != null && s.Living)
                        {
                            haulers.Add(Items(s.Cargo));
                        }
                    }
                    return HaulerLabel(haulers);
                case WorkerWatch.Kind.General:
                    // A state with an empty Leader is numbered Spirit 1 and sorts first; any other
                    // is Spirit 2. Two leaderless states would both show as Spirit 1.
                    return Join(Generals(anchor).OrderBy(s => s.Leader == Guid.Empty ? 1 : 2)
                        .Select(s => "Spirit " + (s.Leader == Guid.Empty ? 1 : 2) + ": "
                            + (s.Alive ? GeneralSpirit.Status(s) : "not summoned")).ToList(),
                        "No General");
                default:
                    // Serpents are ordered ordinally by the "N" string of their identity, which
                    // keeps the list order the same between refreshes.
                    return Join(Serpents(anchor).OrderBy(s => s.Value.Identity.ToString("N"), StringComparer.Ordinal).Select(s =>
                        SerpentFleet.Label(SerpentRecord.CustomName(s.Key), s.Value.Identity) + ": "
                        + (s.Value.Dead ? "recovering cargo" : SerpentRecord.Status(s.Key))).ToList(),
                        "No serpents on a route from here");
            }
        }

        /// <summary>
        /// Collects every General record within 1 unit of the anchor's position and drops those
        /// that fail to read.
        /// </summary>
        private static List<GeneralState> Generals(ZDO anchor)
        {
            return Standing(WorkerWatch.Kind.General, anchor.GetPosition())
                .Select(GeneralRecord.Read).Where(s => s != null).ToList();
        }

        // A serpent belongs to this depot when either end of its route is near it.
        private static List<KeyValuePair<ZDO, SerpentState>> Serpents(ZDO depot)
        {
            Vector3 here = depot.GetPosition();
            // This is a squared distance, so a route end counts as near within 30 units
            // horizontally.
            float near = 900f;
            var found = new List<KeyValuePair<ZDO, SerpentState>>();
            foreach (ZDO slot in SerpentTravel.Known)
            {
                // Invalid slots and unreadable states yield null and are skipped below.
                SerpentState s = slot != null && slot.IsValid() ? SerpentRecord.Read(slot) : null;
                SerpentRoute r = s == null ? null : s.Route;
                if (r == null || (Flat(r.A.Anchor - here).sqrMagnitude > near
                    && Flat(r.B.Anchor - here).sqrMagnitude > near))
                {
                    continue;
                }
                found.Add(new KeyValuePair<ZDO, SerpentState>(slot, s));
            }
            return found;
        }

        /// <summary>
        /// Counts only valid records inside the settings radius that the catalog knows as seedling
        /// or mature, match the requested tree flag, and are owned by the area. Seedlings count as
        /// growing. For crops, grown plants not yet picked count as ready; trees never add to
        /// ready.
        /// </summary>
        private static string PlantCounts(ZDO post, bool tree)
        {
            PlantWorld.Area area;
            if (!PlantWorld.ReadContext(post, out area))
            {
                return "Counts unavailable";
            }
            int seedlings = 0;
            int grown = 0;
            int productive = 0;
            float sqr = area.Settings.Radius * area.Settings.Radius;
            Vector3 origin = post.GetPosition();
            foreach (ZDO z in area.Records)
            {
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                if ((Flat(z.GetPosition() - origin)).sqrMagnitude > sqr)
                {
                    continue;
                }
                PlantCatalog.Entry entry;
                bool young = PlantCatalog.TrySeedling(z.GetPrefab(), out entry);
                if (!young && !PlantCatalog.TryMature(z.GetPrefab(), out entry))
                {
                    continue;
                }
                if (entry == null || entry.IsTree != tree || !area.Owns(z.GetPosition(), tree))
                {
                    continue;
                }
                if (young)
                {
                    seedlings++;
                    continue;
                }
                grown++;
                if (!tree && !z.GetBool(ZDOVars.s_picked, false))
                {
                    productive++;
                }
            }
            return PlantLabel(tree, seedlings, grown, productive);
        }

        /// <summary>
        /// Null items count 0, and stacks below 1 count as 1. If unpacking throws one of the listed
        /// exception types, the count comes from SerpentFleet.Count instead; any other exception
        /// propagates.
        /// </summary>
        private static int Items(byte[] cargo)
        {
            try
            {
                return FarmCargo.Unpack(cargo).Sum(i => i == null ? 0 : Math.Max(1, i.m_stack));
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException
                || ex is ArgumentException || ex is OverflowException)
            {
                return SerpentFleet.Count(cargo);
            }
        }

        /// <summary>
        /// Species with no animals are omitted. For example, 2 adult boars and 1 young gives "Boar
        /// 2 (+1 young)", and all zeros gives "No animals".
        /// </summary>
        internal static string FarmLabel(FarmCounts c)
        {
            var parts = new List<string>();
            void Species(string name, int adults, int young)
            {
                if (adults + young > 0)
                {
                    parts.Add(name + " " + adults + (young > 0 ? " (+" + young + " young)" : ""));
                }
            }
            Species("Boar", c.BoarAdults, c.BoarBabies);
            Species("Deer", c.DeerAdults, c.DeerBabies);
            Species("Wolf", c.WolfAdults, c.WolfBabies);
            Species("Lox", c.LoxAdults, c.LoxBabies);
            return Join(parts, "No animals");
        }

        /// <summary>
        /// For example, trees with 1 growing and 3 grown give "1 sapling · 3 trees". Crops with 2
        /// growing, 3 grown and 1 ready give "5 planted: 2 growing, 3 grown (1 ready)".
        /// </summary>
        internal static string PlantLabel(bool tree, int growing, int grown, int ready)
        {
            if (tree)
            {
                return growing + grown == 0 ? "No trees planted"
                    : Plural(growing, "sapling") + " · " + Plural(grown, "tree");
            }
            return growing + grown == 0 ? "No crops planted"
                : (growing + grown) + " planted: " + growing + " growing, "
                    + grown + " grown (" + ready + " ready)";
        }

        /// <summary>
        /// A non-empty problem replaces the whole label. Otherwise 4 deposits, 1 unbuilt zone and 0
        /// gated gives "4 deposits left · 1 unbuilt zone".
        /// </summary>
        internal static string MiningLabel(int deposits, int unbuilt, int gated, string problem)
        {
            return !string.IsNullOrEmpty(problem) ? problem : Plural(deposits, "deposit") + " left · "
                + Plural(unbuilt, "unbuilt zone") + (gated > 0 ? " · " + gated + " held back" : "");
        }

        /// <summary>
        /// Haulwrights are numbered 1-based by list position, and a count of zero or less reads
        /// "empty".
        /// </summary>
        internal static string HaulerLabel(List<int> items)
        {
            return Join(items.Select((n, i) => "Haulwright " + (i + 1) + ": " + (n <= 0 ? "empty" : Plural(n, "item")))
                .ToList(), "No Haulwrights");
        }

        /// <summary>
        /// Only exactly 1 stays singular, so 0 gives "0 items".
        /// </summary>
        private static string Plural(int n, string word)
        {
            return n + " " + word + (n == 1 ? "" : "s");
        }

        internal static string Join(List<string> parts, string none)
        {
            return Clip(parts.Count == 0 ? none : string.Join(" · ", parts));
        }

        /// <summary>
        /// Null becomes empty. A longer text is cut to 159 characters plus an ellipsis, giving
        /// exactly 160.
        /// </summary>
        internal static string Clip(string text)
        {
            text = text ?? "";
            return text.Length > 160 ? text.Substring(0, 159) + "…" : text;
        }

        /// <summary>
        /// Rebuilt on each call from loaded objects, and destroyed objects are skipped through
        /// their Unity null checks. Mining areas come from ring entries with their own radii, and
        /// serpent depots come from a scene-wide search.
        /// </summary>
        internal static List<WorkerWatch.Area> Areas()
        {
            var areas = new List<WorkerWatch.Area>();
            void Add(WorkerWatch.Kind kind, Vector3 at, float radius)
            {
                areas.Add(new WorkerWatch.Area { Spot = WorkerWatch.At(kind, at), Radius = radius });
            }
            foreach (FarmPost post in FarmPost.Loaded)
            {
                ZNetView view = post ? post.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid())
                {
                    ZDO z = view.GetZDO();
                    // The tree check runs first, so a post matching both tree and crop is treated
                    // as a tree post.
                    WorkerWatch.Kind kind = WorkerContext.IsTreePost(z) ? WorkerWatch.Kind.Tree
                        : (WorkerContext.IsCropPost(z) ? WorkerWatch.Kind.Crop : WorkerWatch.Kind.Farm);
                    Add(kind, z.GetPosition(), Radius(kind, z));
                }
            }
            foreach (MiningMapRing.Entry s in MiningMapRing.Known())
            {
                Add(WorkerWatch.Kind.Mining, s.At, s.Radius);
            }
            foreach (HaulerPost post in HaulerPost.Loaded)
            {
                if (post && post.View && post.View.IsValid())
                {
                    Add(WorkerWatch.Kind.Hauler, post.View.GetZDO().GetPosition(), 30f);
                }
            }
            foreach (GeneralRecord record in GeneralRecord.Loaded)
            {
                GeneralState s = record ? record.State() : null;
                // A General area is centred on its Home position, and records without a Home are
                // left out.
                if (s?.Home != null)
                {
                    Add(WorkerWatch.Kind.General, s.Home.Position, 30f);
                }
            }
            foreach (SerpentDepot depot in UnityEngine.Object.FindObjectsByType<SerpentDepot>(FindObjectsSortMode.None))
            {
                if (depot && depot.View && depot.View.IsValid())
                {
                    Add(WorkerWatch.Kind.Serpent, depot.View.GetZDO().GetPosition(), 30f);
                }
            }
            return areas;
        }
        #endregion
    }
}
