/*
 * Caches, per post and crop family, the ground positions where a crop could be planted, and hands
 * out the nearest uncrowded one during allocation. Refresh scans a precomputed candidate grid in
 * slices limited to 2 ms per call, resuming from a cursor on the next call. It publishes a list
 * only after a full pass, and a published list becomes due for a rescan after 10 seconds. Free
 * layers occupied sites and rejected spots over that cache using one-metre bins. Unknown, Share
 * and Reason read the same cache to report pending scans, split spots between families and choose
 * an idle message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropGround
    {
        internal const string NoGround = "No suitable clear ground; cultivate ground inside the crop area";
        internal const string NoRoom = "No suitable vacant crop plots; waiting for harvest or more cultivated ground";
        /// <summary>
        /// Grid is the ordered list of candidates, Next collects accepted spots during a scan, and
        /// Ready is the last finished list. Count falls back to Next until a first list is
        /// published.
        /// </summary>
        private sealed class Spots
        {
            /// <summary>
            /// Context string; when it no longer matches, the entry is replaced with a fresh one.
            /// </summary>
            internal string Key = "";
            internal Vector3[] Grid;
            internal Vector3[] Ready;
            internal readonly List<Vector3> Next = new List<Vector3>();
            /// <summary>
            /// Spots that failed the caller's check in Nearest. Cleared whenever a scan completes.
            /// </summary>
            internal readonly HashSet<Vector3> Rejected = new HashSet<Vector3>();
            /// <summary>
            /// Index into Grid of the next candidate to test, reset to 0 after a full pass.
            /// </summary>
            internal int Cursor;
            internal int Count => Ready != null ? Ready.Length : Next.Count;
            /// <summary>
            /// Stopwatch timestamp of the last publish, read by Due.
            /// </summary>
            internal long BuiltAt;
        }
        /// <summary>
        /// RefreshSeconds is the age at which a published list is rescanned. BudgetMs caps the time
        /// one Refresh call spends across all families.
        /// </summary>
        private const double RefreshSeconds = 10.0, BudgetMs = 2.0;
        private static readonly Dictionary<string, Spots> spots =
            new Dictionary<string, Spots>(System.StringComparer.Ordinal);

        private static Spots For(PlantWorld.Area area, string family)
        {
            // The context joins the settings revision and the post position, so a settings change
            // or a moved post discards the cached grid and any scan progress.
            string key = area.Post.m_uid + "|" + family,
                context = area.Settings.Revision + ";" + area.Post.GetPosition();
            if (!spots.TryGetValue(key, out Spots set) || set.Key != context)
            {
                // At 256 entries the whole cache is cleared rather than evicting one entry.
                // Entries are then rebuilt on demand.
                if (spots.Count >= 256) spots.Clear();
                spots[key] = set = new Spots { Key = context };
            }
            return set;
        }
        /// <summary>
        /// An entry is due when nothing has been published yet or when its last publish is at least
        /// 10 seconds old. During a rescan the old Ready list stays in use.
        /// </summary>
        private static bool Due(Spots set) => set.Ready == null ||
            (Stopwatch.GetTimestamp() - set.BuiltAt) / (double)Stopwatch.Frequency >= RefreshSeconds;

        internal static bool Refresh(PlantWorld.Area area, IEnumerable<string> families)
        {
            long started = Stopwatch.GetTimestamp();
            // Elapsed ticks are converted to milliseconds. With a frequency of 10,000,000 ticks
            // per second, 20,000 ticks is 2 ms, which exhausts the budget.
            bool Spent() => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= BudgetMs;
            bool complete = true;
            foreach (string family in families)
            {
                Spots set = For(area, family);
                if (!Due(set)) continue;
                // Any due family makes the result false, even if its scan finishes during this
                // call, so true means every family was already fresh on entry.
                complete = false;
                // Once the budget is spent, the remaining due families are skipped but still count
                // as incomplete.
                if (Spent()) continue;
                PlantCatalog.Entry[] given = PlantCatalog.Entries
                    .Where(e => !e.IsTree && e.Family == family).ToArray();
                // A family with no non-tree entries publishes an empty list at once, which Reason
                // reports as having no ground.
                if (given.Length == 0) { set.Ready = new Vector3[0]; set.BuiltAt = Stopwatch.GetTimestamp(); continue; }
                Vector3 center = area.Post.GetPosition();
                // The grid is built once per entry from the family's first entry and sorted by
                // horizontal distance from the post, then by z, then by x, which makes the scan
                // order deterministic. Rescans reuse it.
                set.Grid ??= PlantPlacement.Candidates(center, area.Settings.Radius,
                    area.Settings.InnerRadius, given[0])
                    .OrderBy(v => PlantWorld.Horizontal(v, center)).ThenBy(v => v.z).ThenBy(v => v.x).ToArray();
                // Cultivated ground is required if any entry of the family needs it.
                bool requireFarmland = given.Any(e => e.Rules && e.Rules.m_needCultivatedGround);
                while (set.Cursor < set.Grid.Length && !Spent())
                {
                    // The cursor advances before the tests, so a failed candidate is not retried
                    // in this pass. Candidates with no ground, or outside the area, are dropped.
                    if (!PlantPlacement.Ground(set.Grid[set.Cursor++], out Vector3 spot) ||
                        !area.Owns(spot, false)) continue;
                    if (requireFarmland)
                    {
                        Heightmap ground = Heightmap.FindHeightmap(spot);
                        if (!ground || !ground.IsCultivated(spot)) continue;
                    }
                    set.Next.Add(spot);
                }
                // Only a full pass publishes. Partial results stay in Next.
                if (set.Cursor >= set.Grid.Length)
                {
                    set.Ready = set.Next.ToArray();
                    set.Next.Clear();
                    set.Cursor = 0;
                    // Rejections are cleared so that spots can be offered again from the new list.
                    set.Rejected.Clear();
                    set.BuiltAt = Stopwatch.GetTimestamp();
                }
            }
            return complete;
        }
        /// <summary>
        /// True while any family has never published a list.
        /// </summary>
        internal static bool Unknown(PlantWorld.Area area, IEnumerable<string> families) =>
            families.Any(f => For(area, f).Ready == null);
        /// <summary>
        /// Divides the family's spot count among the families, counting this family once more if it
        /// is not in the list. For example, 30 spots with families {a, b} give 15 for a and 10 for
        /// c.
        /// </summary>
        internal static int Share(PlantWorld.Area area, IList<string> families, string family) =>
            For(area, family).Count / Math.Max(1, families.Count + (families.Contains(family) ? 0 : 1));
        /// <summary>
        /// NoGround applies if any family's published list is empty. Otherwise, including lists not
        /// yet published, the reason is NoRoom.
        /// </summary>
        internal static string Reason(PlantWorld.Area area, IEnumerable<string> families) =>
            families.Any(f => For(area, f).Ready?.Length == 0) ? NoGround : NoRoom;
        // Shared allocation shadow inventory. Entries sit on a one-metre grid; crowding checks
        // only visit the bins within reach of the largest crop footprint.
        internal sealed class Free
        {
            private readonly PlantWorld.Area area;
            /// <summary>
            /// The check returns null to accept a spot. Any other string rejects it.
            /// </summary>
            private readonly Func<PlantCatalog.Entry, Vector3, string> check;
            /// <summary>
            /// How many bins to search each way. A largest footprint of 1.5 gives ceil(3.25) = 4,
            /// so 9 by 9 bins are checked.
            /// </summary>
            private readonly int reach;
            private readonly Dictionary<Vector2Int, List<PlantState.Site>> taken =
                new Dictionary<Vector2Int, List<PlantState.Site>>();
            /// <summary>
            /// Per-family bin index of cached spots. It is built on the first Nearest call for that
            /// family and kept for the life of this instance.
            /// </summary>
            private readonly Dictionary<string, Dictionary<Vector2Int, List<Vector3>>> cells =
                new Dictionary<string, Dictionary<Vector2Int, List<Vector3>>>(System.StringComparer.Ordinal);
            /// <summary>
            /// Spots already found crowded. Take only ever adds sites, so a crowded spot stays
            /// crowded.
            /// </summary>
            private readonly HashSet<Vector3> full = new HashSet<Vector3>();
            internal Free(PlantWorld.Area area, IEnumerable<PlantState.Site> occupied,
                Func<PlantCatalog.Entry, Vector3, string> check)
            {
                this.area = area; this.check = check;
                PlantCatalog.Entry[] given = PlantCatalog.Entries.Where(e => !e.IsTree).ToArray();
                reach = Mathf.CeilToInt((given.Length == 0 ? 1f :
                    given.Max(e => e.Footprint)) * 2f + 0.25f);
                foreach (PlantState.Site site in occupied) Take(site);
            }
            /// <summary>
            /// Floors x and z, so (-0.5, 2.3) falls in bin (-1, 2).
            /// </summary>
            private static Vector2Int Cell(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
            /// <summary>
            /// Sites taken after construction count as crowding in later Nearest calls.
            /// </summary>
            internal void Take(PlantState.Site site)
            {
                Vector2Int key = Cell(site.Position);
                if (!taken.TryGetValue(key, out List<PlantState.Site> rows)) taken[key] = rows = new List<PlantState.Site>();
                rows.Add(site);
            }
            private bool Crowded(PlantCatalog.Entry entry, Vector3 point)
            {
                Vector2Int center = Cell(point);
                for (int x = -reach; x <= reach; x++) for (int y = -reach; y <= reach; y++)
                {
                    if (!taken.TryGetValue(new Vector2Int(center.x + x, center.y + y), out List<PlantState.Site> rows)) continue;
                    foreach (PlantState.Site site in rows)
                    {
                        // An unknown site entry falls back to the candidate's own entry.
                        // Horizontal returns a squared distance (Nearest takes its square root),
                        // so the clearance is squared to match.
                        float distance = PlantCatalog.Clearance(entry, PlantCatalog.Find(site.Entry) ?? entry);
                        if (PlantWorld.Horizontal(site.Position, point) < distance * distance) return true;
                    }
                }
                return false;
            }
            internal Vector3? Nearest(PlantCatalog.Entry entry, Vector3 from)
            {
                Spots set = CropGround.For(area, entry.Family);
                if (!cells.TryGetValue(entry.Family, out Dictionary<Vector2Int, List<Vector3>> index))
                {
                    cells[entry.Family] = index = new Dictionary<Vector2Int, List<Vector3>>();
                    // Uses the published list if there is one, otherwise a snapshot of the scan in
                    // progress.
                    foreach (Vector3 spot in set.Ready ?? set.Next.ToArray())
                    {
                        Vector2Int key = Cell(spot);
                        if (!index.TryGetValue(key, out List<Vector3> rows)) index[key] = rows = new List<Vector3>();
                        rows.Add(spot);
                    }
                }
                if (index.Count == 0) return null;
                Vector2Int start = Cell(from);
                // Ring limit from the distance to the post plus the area radius plus two bins. A
                // point 5 m from a post with radius 20 gives ceil(25) + 2 = 27.
                int maximum = Mathf.CeilToInt(Mathf.Sqrt(PlantWorld.Horizontal(from, area.Post.GetPosition())) +
                    area.Settings.Radius) + 2;
                while (true)
                {
                    Vector3? found = null;
                    float best = float.MaxValue;
                    // Rings grow outward. Every spot in ring r is at least r - 1 away along one
                    // axis, so the search stops once (r - 1)² reaches the best squared distance
                    // found.
                    for (int radius = 0; radius <= maximum && (!found.HasValue || (radius - 1) * (radius - 1) < best); radius++)
                        for (int x = -radius; x <= radius; x++) for (int y = -radius; y <= radius; y++)
                        {
                            // Only the bins on the ring's border are visited; inner rings were
                            // covered by earlier passes.
                            if (Math.Max(Math.Abs(x), Math.Abs(y)) != radius ||
                                !index.TryGetValue(new Vector2Int(start.x + x, start.y + y), out List<Vector3> rows)) continue;
                            foreach (Vector3 spot in rows)
                            {
                                float distance = PlantWorld.Horizontal(spot, from);
                                if (distance >= best || set.Rejected.Contains(spot) || full.Contains(spot)) continue;
                                if (Crowded(entry, spot)) { full.Add(spot); continue; }
                                found = spot; best = distance;
                            }
                        }
                    if (!found.HasValue) return null;
                    // A rejected spot is added to the shared Rejected set, where it stays until
                    // the next publish, and the search starts again. It ends when no candidate is
                    // left.
                    if (check(entry, found.Value) == null) return found;
                    set.Rejected.Add(found.Value);
                }
            }
        }
    }
}
