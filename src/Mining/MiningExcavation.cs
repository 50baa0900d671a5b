/*
 * Plans and lands the terrain lowering that digs buried rock sections of a mining deposit out of
 * the ground, one horizontal layer at a time. A Plan is stored as bytes on the deposit's ZDO and
 * holds the layer count, the dig level, the released and current-band section indices, and a list
 * of square cuts grouped into tasks. UncoverLayer or NextLayer rebuild that plan: they slice the
 * rock into bands, turn a band into a grid of cells to clear, and cover the grid with square
 * stamps from Cover. Queue hands cuts to a static queue that limits digging to a few world zones.
 * Land later places the matching TerrainOp prefab, marks ops Done, closes the layer when nothing
 * is left and saves the plan. Register must build the prefabs before Queue or Land act, and all
 * queue state resets whenever ZDOMan.instance changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Mining;

internal static class MiningExcavation
{
    /// <summary>
    /// Lifecycle of one cut. Queued exists only in memory while a cut waits in the static queue:
    /// Serialize writes it as Pending and Read rejects any value above Blocked. A reloaded plan
    /// therefore sees its queued cuts as Pending until Mark flags them again.
    /// </summary>
    internal enum CutState : byte
    {
        Pending,
        Done,
        Blocked,
        Queued
    }

    /// <summary>
    /// One square cut centred on the integer world cell (X, Z), spanning X-Radius to X+Radius and
    /// Z-Radius to Z+Radius. Task is the group number that Group assigns, and jobs are retargeted
    /// one task at a time.
    /// </summary>
    internal sealed class Op
    {
        internal int X;
        internal int Z;
        internal byte Radius;
        internal byte Task;
        internal CutState State;
    }

    /// <summary>
    /// Excavation state for one deposit. Layers counts the bands already planned, and Level is the
    /// height the cuts dig down to, NaN while no layer is open. Released holds section indices that
    /// need no more digging, and Band holds the sections of the open layer, which CompleteLayer
    /// moves into Released.
    /// </summary>
    internal sealed class Plan
    {
        internal int Prefab;
        internal int Layers;
        internal float Level = float.NaN;
        internal readonly HashSet<int> Released = new HashSet<int>();
        internal readonly HashSet<int> Band = new HashSet<int>();
        internal readonly List<Op> Ops = new List<Op>();

        /// <summary>
        /// True while any cut still waits, whether only planned or already queued; Land uses it to
        /// decide when a layer is finished.
        /// </summary>
        internal bool Pending => Ops.Any(o => o.State == CutState.Pending || o.State == CutState.Queued);

        internal bool TaskPending(int task) => Ops.Any(o => o.Task == task && o.State == CutState.Pending);

        /// <summary>
        /// Counts the distinct task numbers that still have a Pending cut; cuts that are already
        /// Queued are not counted.
        /// </summary>
        internal int RemainingTasks => Ops.Where(o => o.State == CutState.Pending).Select(o => o.Task).Distinct().Count();

        /// <summary>
        /// Returns null when the task has no Pending cut left.
        /// </summary>
        internal Op NextOp(int task) => Ops.FirstOrDefault(o => o.Task == task && o.State == CutState.Pending);

        /// <summary>
        /// Layout, in order: schema, prefab hash, layer count, level, two bit sets, op count, then
        /// 11 bytes per op (two ints and three bytes). Throws instead of storing a plan that Read
        /// would reject, such as more than MaxOps cuts or cuts with a non-finite level.
        /// </summary>
        internal byte[]? Serialize()
        {
            if (Ops.Count > MaxOps || Ops.Count > 0 && !Finite(Level))
                throw new InvalidDataException("Excavation plan invalid");
            ZPackage p = new ZPackage();
            p.Write(Schema);
            p.Write(Prefab);
            p.Write(Layers);
            p.Write(Level);
            WriteBits(p, Released);
            WriteBits(p, Band);
            p.Write(Ops.Count);
            foreach (Op o in Ops)
            {
                p.Write(o.X);
                p.Write(o.Z);
                p.Write(o.Radius);
                p.Write(o.Task);
                // Queued is written as Pending because the queue is held only in memory; Of and
                // Mark restore Queued for cuts that are still waiting.
                p.Write((byte)(o.State == CutState.Queued ? CutState.Pending : o.State));
            }
            return p.GetArray();
        }

        /// <summary>
        /// Returns null for anything malformed instead of throwing. The length bounds follow the
        /// layout. An empty plan is 16 header bytes, two empty bit arrays with 4 length bytes each
        /// and a 4-byte count, 28 in all. The largest plan adds 128 bytes to each bit array and 192
        /// ops of 11 bytes: 28 + 256 + 2112 = 2396.
        /// </summary>
        internal static Plan? Read(byte[]? bytes)
        {
            if (bytes == null || bytes.Length < 28 || bytes.Length > 2396) return null;
            try
            {
                ZPackage p = new ZPackage(bytes);
                if (p.ReadInt() != Schema) return null;
                Plan plan = new Plan { Prefab = p.ReadInt(), Layers = p.ReadInt(), Level = p.ReadSingle() };
                if (plan.Prefab == 0 || plan.Layers < 0 || !ReadBits(p, plan.Released) || !ReadBits(p, plan.Band)) return null;
                int count = p.ReadInt();
                if (count < 0 || count > MaxOps || count > 0 && !Finite(plan.Level)) return null;
                for (int i = 0; i < count; i++)
                {
                    Op o = new Op { X = p.ReadInt(), Z = p.ReadInt(), Radius = p.ReadByte(), Task = p.ReadByte(), State = (CutState)p.ReadByte() };
                    // Any coordinate beyond a million, a radius with no registered prefab, a task
                    // number at or past MaxTasks, or the in-memory Queued state rejects the whole
                    // plan.
                    if (Math.Abs(o.X) > 1000000 || Math.Abs(o.Z) > 1000000 || o.Radius > MaxRadius || o.Task >= MaxTasks || (byte)o.State > (byte)CutState.Blocked) return null;
                    plan.Ops.Add(o);
                }
                // Trailing bytes mean the data does not match this layout, so the plan is
                // rejected.
                if (p.GetPos() != p.Size()) return null;
                return plan;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException) { return null; }
        }
    }

    /// <summary>
    /// Packs section indices into a bitmap, using bit i%8 of byte i/8, sized by the largest index.
    /// For {0, 9} that gives two bytes, 0x01 and 0x02. An empty set writes a zero-length array.
    /// </summary>
    private static void WriteBits(ZPackage p, HashSet<int> set)
    {
        byte[] bits = new byte[set.Count == 0 ? 0 : set.Max() / 8 + 1];
        foreach (int i in set)
            bits[i / 8] |= (byte)(1 << i % 8);
        p.Write(bits);
    }

    /// <summary>
    /// Rebuilds the set from a bitmap. The 128-byte cap allows indices 0 to 1023, the same range as
    /// MaxSections. Returns false on a missing or oversized array so Read rejects the plan.
    /// </summary>
    private static bool ReadBits(ZPackage p, HashSet<int> into)
    {
        byte[] bits = p.ReadByteArray();
        if (bits is null || bits.Length > 128) return false;
        for (int i = 0; i < bits.Length * 8; i++)
            if ((bits[i / 8] & (1 << i % 8)) != 0)
                into.Add(i);
        return true;
    }

    /// <summary>
    /// Treats NaN, infinities and magnitudes of a million or more as unusable, the same bound Read
    /// applies to cut coordinates.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Mathf.Abs(value) < 1000000f;

    /// <summary>
    /// Job section numbers share one int space. Values 0 to 9999 are rock sections, CutBase to
    /// CutBase+255 are cut tasks (see Retarget), and fixed values mark the plan, loose, visit and
    /// wait jobs.
    /// </summary>
    internal static bool IsCut(int section) => section >= CutBase && section < CutBase + MaxCuts;

    internal static bool IsPlan(int section) => section == PlanSection;

    internal static bool IsLoose(int section) => section == LooseSection;

    internal static bool IsVisit(int section) => section == VisitSection;

    internal static bool IsWait(int section) => section == WaitSection;

    internal static bool IsExcavation(int section) => IsCut(section) || IsPlan(section);

    internal static bool IsSection(int section) => section >= 0 && section < CutBase;

    /// <summary>
    /// Mud piles outside dungeon interiors count as swamp piles. They keep their plan and sealed
    /// flags under separate keys, and Protection lets trees around them be ignored.
    /// </summary>
    internal static bool SwampPile(int prefab, Vector3 position) =>
        !MiningDungeon.Interior(position) && (
            prefab == "mudpile".GetStableHashCode() || prefab == "mudpile_beacon".GetStableHashCode() ||
            prefab == "mudpile_frac".GetStableHashCode() || prefab == "mudpile_old".GetStableHashCode() ||
            prefab == "mudpile2".GetStableHashCode() || prefab == "mudpile2_frac".GetStableHashCode());

    internal static string PlanKey(ZDO deposit) => SwampPile(deposit.GetPrefab(), deposit.GetPosition()) ? SwampKey : Key;

    internal static string SealKey(ZDO deposit) => SwampPile(deposit.GetPrefab(), deposit.GetPosition()) ? SwampSealedKey : SealedKey;

    /// <summary>
    /// Loads the plan saved on the deposit and discards it if it was written for a different
    /// prefab. Any of its cuts still in the queue are re-marked Queued, so NextOp does not hand
    /// them out again.
    /// </summary>
    internal static Plan? Of(ZDO deposit)
    {
        Plan? plan = deposit == null ? null : Plan.Read(deposit.GetByteArray(PlanKey(deposit)));
        if (plan == null || plan.Prefab != deposit.GetPrefab()) return null;
        Mark(deposit.m_uid, plan);
        return plan;
    }

    /// <summary>
    /// Writes only when a network session exists and this peer owns a valid deposit ZDO; Serialize
    /// may still throw for a plan over MaxOps.
    /// </summary>
    internal static bool Save(ZDO deposit, Plan plan)
    {
        if (deposit == null || plan == null || !ZNet.instance || deposit.GetOwner() != ZNet.GetUID() || !deposit.IsValid()) return false;
        deposit.Set(PlanKey(deposit), plan.Serialize());
        return true;
    }

    /// <summary>
    /// A section counts as buried once the ground stands more than Exposed (0.25) above its lowest
    /// point; NaN ground never counts as buried.
    /// </summary>
    internal static bool Buried(Bounds b, float ground) =>
        !float.IsNaN(ground) && ground > b.min.y + Exposed;

    /// <summary>
    /// Stricter than Buried: the ground must be above the top of the box.
    /// </summary>
    internal static bool Hidden(Bounds b, float ground) => !float.IsNaN(ground) && ground > b.max.y;

    /// <summary>
    /// A section is reached once any Done cut's square contains its rounded centre. For a cut at
    /// (10, 4) with radius 2, a centre at (11.6, 5.2) rounds to (12, 5) and lies inside.
    /// </summary>
    internal static bool Reached(Plan plan, Bounds b)
    {
        int x = Mathf.RoundToInt(b.center.x);
        int z = Mathf.RoundToInt(b.center.z);
        return plan.Ops.Any(o => o.State == CutState.Done && Math.Abs(o.X - x) <= o.Radius && Math.Abs(o.Z - z) <= o.Radius);
    }

    /// <summary>
    /// Samples the collider's upper surface with roughly one ray per 2 m, at least 1 and at most 8
    /// per axis. A 5 m wide box gets ceil(2.5) = 3 rays across, each cast down from 1 m above the
    /// box at the centre of its strip. A disabled or inactive collider yields no points.
    /// </summary>
    internal static List<Vector3> RockTops(Collider? collider, Bounds b)
    {
        List<Vector3> tops = new List<Vector3>();
        if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) return tops;
        int xs = Mathf.Clamp(Mathf.CeilToInt(b.size.x / 2f), 1, 8);
        int zs = Mathf.Clamp(Mathf.CeilToInt(b.size.z / 2f), 1, 8);
        for (int x = 0; x < xs; x++)
            for (int z = 0; z < zs; z++)
            {
                Vector3 start = new Vector3(b.min.x + (x + .5f) * b.size.x / xs, b.max.y + 1f, b.min.z + (z + .5f) * b.size.z / zs);
                if (collider.Raycast(new Ray(start, Vector3.down), out RaycastHit hit, b.size.y + 2f))
                    tops.Add(hit.point);
            }
        return tops;
    }

    /// <summary>
    /// A section shows when any sampled top is more than Tolerance above the ground under it, and
    /// NaN ground at a sample never counts. Without samples it falls back to the box centre and
    /// shows unless known ground there is above the top of the box.
    /// </summary>
    internal static bool Shows(IList<Vector3> tops, Bounds b, Func<float, float, float> height)
    {
        if (tops == null || tops.Count == 0) return !Hidden(b, height(b.center.x, b.center.z));
        foreach (Vector3 top in tops)
        {
            float ground = height(top.x, top.z);
            if (!float.IsNaN(ground) && ground < top.y - Tolerance) return true;
        }
        return false;
    }

    internal static bool Shows(MiningTargets.Section s) => Shows(RockTops(s.Collider, s.Bounds), s.Bounds, (x, z) => Surface(new Vector3(x, 0f, z)));

    /// <summary>
    /// Picks the highest sampled top that sticks out of the ground. Returns null when every top is
    /// covered or the ground under it is unknown.
    /// </summary>
    internal static Vector3? Opening(IList<Vector3> tops, Func<float, float, float> height)
    {
        Vector3? opening = null;
        foreach (Vector3 top in tops)
        {
            float ground = height(top.x, top.z);
            if (!float.IsNaN(ground) && ground < top.y - Tolerance && (!opening.HasValue || top.y > opening.Value.y)) opening = top;
        }
        return opening;
    }

    internal static Vector3? Opening(MiningTargets.Section s) => Opening(RockTops(s.Collider, s.Bounds), (x, z) => Surface(new Vector3(x, 0f, z)));

    /// <summary>
    /// Splits the rock into 1 m columns. A ray down at every whole-metre point of the footprint
    /// finds a top, and a ray up from below the box finds the underside, or NaN when it misses.
    /// Sampling stops at MaxColumns points, which bounds the work on a huge collider.
    /// </summary>
    internal static List<Bounds> Columns(Collider? collider, Bounds b)
    {
        List<Bounds> columns = new List<Bounds>();
        if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) return columns;
        List<Vector3> tops = new List<Vector3>();
        List<float> bottoms = new List<float>();
        for (int x = Mathf.FloorToInt(b.min.x); x <= Mathf.CeilToInt(b.max.x) && tops.Count < MaxColumns; x++)
            for (int z = Mathf.FloorToInt(b.min.z); z <= Mathf.CeilToInt(b.max.z) && tops.Count < MaxColumns; z++)
            {
                if (!collider.Raycast(new Ray(new Vector3(x, b.max.y + 1f, z), Vector3.down), out RaycastHit down, b.size.y + 2f)) continue;
                tops.Add(down.point);
                bottoms.Add(collider.Raycast(new Ray(new Vector3(x, b.min.y - 1f, z), Vector3.up), out RaycastHit up, b.size.y + 2f) ? up.point.y : float.NaN);
            }
        return Columns(tops, bottoms, b);
    }

    /// <summary>
    /// Builds a 1 × h × 1 box per column. A missing underside uses the thinnest known thickness,
    /// the lowest top minus the box bottom. With tops at 5 and 7 over a box bottom of 2, that
    /// thickness is 3, so the column topped at 7 reaches down to 4. Heights never drop below 0.1.
    /// </summary>
    internal static List<Bounds> Columns(IList<Vector3> tops, IList<float> bottoms, Bounds b)
    {
        List<Bounds> columns = new List<Bounds>();
        if (tops.Count == 0) return columns;
        float fallback = Mathf.Max(tops.Min(t => t.y) - b.min.y, .1f);
        for (int i = 0; i < tops.Count; i++)
        {
            float top = tops[i].y;
            float bottom = float.IsNaN(bottoms[i]) ? Mathf.Max(b.min.y, top - fallback) : Mathf.Min(bottoms[i], top);
            columns.Add(new Bounds(new Vector3(tops[i].x, (top + bottom) * .5f, tops[i].z), new Vector3(1f, Mathf.Max(top - bottom, .1f), 1f)));
        }
        return columns;
    }

    /// <summary>
    /// Slices columns into horizontal bands from the top down, by their bottoms. A new band starts
    /// when a column sits more than 1 m below the first column of the current band. Bottoms of 5,
    /// 4.5, 4.0 and 3.8 give the bands {5, 4.5, 4.0} and {3.8}.
    /// </summary>
    internal static List<List<Bounds>> Bands(IEnumerable<Bounds> columns)
    {
        List<List<Bounds>> bands = new List<List<Bounds>>();
        foreach (Bounds column in columns.OrderByDescending(c => c.min.y))
        {
            if (bands.Count == 0 || bands[bands.Count - 1][0].min.y - column.min.y > 1f) bands.Add(new List<Bounds>());
            bands[bands.Count - 1].Add(column);
        }
        return bands;
    }

    /// <summary>
    /// Replans from scratch for the first live, unreleased section whose index is below
    /// MaxSections. It uses that section's collider columns, or its whole box as one column when no
    /// ray hits. Missing inputs set unloaded. Only one section is handled per call.
    /// </summary>
    internal static bool UncoverLayer(Plan plan, IList<MiningTargets.Section> sections, Ground ground, out bool unloaded)
    {
        unloaded = false;
        plan.Ops.Clear();
        plan.Band.Clear();
        plan.Level = float.NaN;
        if (sections == null || ground == null || ground.Height == null)
        {
            unloaded = true;
            return false;
        }
        foreach (MiningTargets.Section section in sections)
        {
            if (!section.Alive || plan.Released.Contains(section.Index) || section.Index < 0 || section.Index >= MaxSections) continue;
            List<Bounds> columns = Columns(section.Collider, section.Bounds);
            if (columns.Count == 0) columns.Add(section.Bounds);
            return Uncover(plan, section.Index, columns, section.Bounds, ground, out unloaded);
        }
        return false;
    }

    internal static bool Uncover(Plan plan, int index, IList<Bounds> columns, Bounds box, Ground ground, out bool unloaded)
    {
        unloaded = false;
        List<List<Bounds>> bands = Bands(columns);
        // Starts at index Layers, the first band not yet planned. Each band's target level is its
        // lowest column bottom.
        for (int band = Math.Max(0, plan.Layers); band < bands.Count; band++)
        {
            float level = bands[band].Min(c => c.min.y);
            List<Op> ops = Cuts(bands[band], level, ground, out bool skipped);
            // Unknown ground stops the walk with unloaded set, and Layers stays at the band that
            // could not be checked.
            if (skipped)
            {
                unloaded = true;
                return false;
            }
            // Layers advances even past bands that need no cut, so those bands are not checked
            // again.
            plan.Layers = band + 1;
            if (ops.Count == 0) continue;
            plan.Level = level;
            plan.Ops.AddRange(ops);
            return true;
        }
        // Once the bands run out, the section is released only if some column top now sticks out
        // of the ground, and Layers resets for the next section.
        if (Shows(columns.Select(c => new Vector3(c.center.x, c.max.y, c.center.z)).ToList(), box, ground.Height))
        {
            plan.Released.Add(index);
            plan.Layers = 0;
        }
        return false;
    }

    /// <summary>
    /// A section can be mined once it is released or is not buried at the given ground height; a
    /// null plan only allows the second test.
    /// </summary>
    internal static bool Workable(Plan plan, MiningTargets.Section s, float ground) =>
        s != null && s.Alive && (plan != null && plan.Released.Contains(s.Index) || !Buried(s.Bounds, ground));

    /// <summary>
    /// Heightmap height at the point's x and z, or NaN where no heightmap answers.
    /// </summary>
    internal static float Surface(Vector3 point) =>
        Heightmap.GetHeight(new Vector3(point.x, 0f, point.z), out float height) ? height : float.NaN;

    /// <summary>
    /// Highest ground over the box footprint. A single unknown sample makes the whole result NaN,
    /// so callers treat the area as not loaded.
    /// </summary>
    internal static float Covering(Bounds b, Func<float, float, float> height)
    {
        float covering = float.MinValue;
        foreach (float x in FootprintSamples(b.min.x, b.max.x))
            foreach (float z in FootprintSamples(b.min.z, b.max.z))
            {
                float ground = height(x, z);
                if (float.IsNaN(ground)) return float.NaN;
                covering = Mathf.Max(covering, ground);
            }
        return covering;
    }

    internal static float Covering(Bounds b) => Covering(b, (x, z) => Surface(new Vector3(x, 0f, z)));

    /// <summary>
    /// Edges and middle first, then up to MaxFootprintSamples whole-metre points. For min 2.4 and
    /// max 5.1 this yields 2.4, 3.75, 5.1, 3, 4 and 5. Overlaps do no harm because Covering keeps a
    /// maximum.
    /// </summary>
    private static IEnumerable<float> FootprintSamples(float min, float max)
    {
        yield return min;
        yield return (min + max) * .5f;
        yield return max;
        int first = Mathf.CeilToInt(min);
        for (int last = Mathf.FloorToInt(max), x = first, n = 0; x <= last && n < MaxFootprintSamples; x++, n++)
            yield return x;
    }

    /// <summary>
    /// Merged box of all live sections, or a zero box at the origin when none are live.
    /// </summary>
    internal static Bounds Footprint(IEnumerable<MiningTargets.Section> sections)
    {
        Bounds? merged = null;
        foreach (MiningTargets.Section section in sections)
        {
            if (!section.Alive) continue;
            Bounds b = section.Bounds;
            if (merged == null) merged = b;
            else
            {
                Bounds m = merged.Value;
                m.Encapsulate(b);
                merged = m;
            }
        }
        return merged ?? default;
    }

    /// <summary>
    /// Box-based planner. Each attempt finds the live, unreleased sections still buried and keeps
    /// as the band those whose centres lie within Step (2.5 m) of the highest one. It then plans
    /// cuts down to Exposed below the band's lowest bottom. A band needing no cut is released and
    /// the next attempt tries what is left, at most MaxTasks times. Unknown ground anywhere aborts
    /// with unloaded set.
    /// </summary>
    internal static bool NextLayer(Plan plan, IList<MiningTargets.Section> sections, Ground ground, out bool unloaded)
    {
        unloaded = false;
        plan.Ops.Clear();
        plan.Band.Clear();
        plan.Level = float.NaN;
        if (sections == null || ground == null || ground.Height == null)
        {
            unloaded = true;
            return false;
        }
        for (int attempt = 0; attempt < MaxTasks; attempt++)
        {
            List<MiningTargets.Section> buried = new List<MiningTargets.Section>();
            foreach (MiningTargets.Section section in sections)
            {
                if (!section.Alive || plan.Released.Contains(section.Index) || section.Index < 0 || section.Index >= MaxSections) continue;
                // Ground.Footprint chooses between the highest ground over the whole box and a
                // single sample at its centre.
                float covering = ground.Footprint ? Covering(section.Bounds, ground.Height) : ground.Height(section.Bounds.center.x, section.Bounds.center.z);
                if (float.IsNaN(covering))
                {
                    unloaded = true;
                    return false;
                }
                if (Buried(section.Bounds, covering)) buried.Add(section);
            }
            if (buried.Count == 0) return false;
            // With buried centres at 10, 8.2 and 6, top is 9.75. The band keeps centres whose
            // value minus 0.25 is at least 7.25, which are 10 and 8.2.
            float top = buried.Max(s => s.Bounds.center.y) - Exposed;
            List<MiningTargets.Section> band = buried.Where(s => s.Bounds.center.y - Exposed >= top - Step).ToList();
            float level = band.Min(s => s.Bounds.min.y) - Exposed;
            List<Op> ops = Cuts(band.Select(s => s.Bounds).ToList(), level, ground, out unloaded);
            if (unloaded) return false;
            if (ops.Count == 0)
            {
                foreach (MiningTargets.Section s in band)
                    plan.Released.Add(s.Index);
                continue;
            }
            plan.Layers++;
            plan.Level = level;
            plan.Ops.AddRange(ops);
            foreach (MiningTargets.Section s in band)
                plan.Band.Add(s.Index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Closes the open layer: its band sections become released, and the plan is left with no cuts
    /// and no level, ready for the next NextLayer call.
    /// </summary>
    internal static void CompleteLayer(Plan plan)
    {
        foreach (int section in plan.Band)
            plan.Released.Add(section);
        plan.Band.Clear();
        plan.Ops.Clear();
        plan.Level = float.NaN;
    }

    /// <summary>
    /// Turns a band of boxes into square cuts down to level. The footprints, widened by Low and
    /// High, are rasterised onto a 1 m grid, gaps are closed, and shielded cells are dropped. What
    /// remains splits into need (cells cuts may span) and allowed (cells whose ground is still
    /// above level and not at the depth limit). Unknown height returns an empty list with unloaded
    /// set.
    /// </summary>
    internal static List<Op> Cuts(IList<Bounds> band, float level, Ground ground, out bool unloaded)
    {
        unloaded = false;
        List<Op> ops = new List<Op>();
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        float top = float.MinValue;
        foreach (Bounds b in band)
        {
            minX = Math.Min(minX, Low(b.min.x));
            maxX = Math.Max(maxX, High(b.max.x));
            minZ = Math.Min(minZ, Low(b.min.z));
            maxZ = Math.Max(maxZ, High(b.max.z));
            top = Mathf.Max(top, b.max.y);
        }
        if (band.Count == 0 || maxX < minX || maxZ < minZ) return ops;
        // Extents over MaxSpan (96 m) are trimmed from the high side, so only the low corner of a
        // very large band is planned.
        if (maxX - minX > MaxSpan || maxZ - minZ > MaxSpan)
        {
            maxX = Math.Min(maxX, minX + MaxSpan);
            maxZ = Math.Min(maxZ, minZ + MaxSpan);
        }
        // The grid origin is two cells before the minimum. w = span + 5 gives two border cells on
        // each side plus the inclusive end, which leaves Close room to dilate.
        int ox = minX - 2, oz = minZ - 2, w = maxX - minX + 5, d = maxZ - minZ + 5;
        bool[,] raw = new bool[w, d];
        foreach (Bounds b in band)
            for (int x = Math.Max(minX, Low(b.min.x)); x <= Math.Min(maxX, High(b.max.x)); x++)
                for (int z = Math.Max(minZ, Low(b.min.z)); z <= Math.Min(maxZ, High(b.max.z)); z++)
                    raw[x - ox, z - oz] = true;
        bool[,] rim = Close(raw, w, d);
        // The shield is built once for this box, level and top; when it is null nothing is
        // protected.
        Func<int, int, bool>? shield = ground.Protection?.Invoke(new RectInt(ox, oz, w, d), level, top);
        bool[,] need = new bool[w, d];
        bool[,] allowed = new bool[w, d];
        bool any = false;
        for (int i = 0; i < w; i++)
            for (int j = 0; j < d; j++)
            {
                if (!rim[i, j]) continue;
                if (shield != null && shield(ox + i, oz + j)) continue;
                need[i, j] = true;
                float height = ground.Height(ox + i, oz + j);
                if (float.IsNaN(height))
                {
                    unloaded = true;
                    return ops;
                }
                if (height > level + Tolerance && (ground.AtMaxDepth == null || !ground.AtMaxDepth(ox + i, oz + j)))
                {
                    allowed[i, j] = true;
                    any = true;
                }
            }
        if (!any) return ops;
        // need is passed as the grid stamps may span and allowed as the cells they must cover.
        // Cuts therefore stay on unshielded cells and cover those still above level, up to MaxOps.
        // Cover's vector carries centre x, centre z and radius.
        foreach (Vector3Int center in Cover(need, allowed, w, d))
            ops.Add(new Op { X = ox + center.x, Z = oz + center.y, Radius = (byte)center.z });
        Group(ops);
        return ops;
    }

    /// <summary>
    /// Lowest grid cell for a box edge, always at least MinMargin (0.3) outside it. A min of 10.0
    /// gives min(ceil 9.4, floor 9.7) = 9; a min of 10.5 gives min(10, 10) = 10.
    /// </summary>
    internal static int Low(float min) => Math.Min(Mathf.CeilToInt(min - Strip), Mathf.FloorToInt(min - MinMargin));

    /// <summary>
    /// Mirror of Low: a max of 12.0 gives max(floor 12.6, ceil 12.3) = 13.
    /// </summary>
    internal static int High(float max) => Math.Max(Mathf.FloorToInt(max + Strip), Mathf.CeilToInt(max + MinMargin));

    /// <summary>
    /// Morphological closing on the 3×3 neighbourhood. gap is the dilation of raw, and a cell joins
    /// the result if it was raw or its whole neighbourhood lies in gap. This fills holes and gaps
    /// up to two cells wide between footprints and keeps every raw cell.
    /// </summary>
    internal static bool[,] Close(bool[,] raw, int w, int d)
    {
        bool[,] gap = new bool[w, d];
        bool[,] rim = new bool[w, d];
        for (int x = 0; x < w; x++)
            for (int z = 0; z < d; z++)
                gap[x, z] = Any(raw, w, d, x, z, true);
        for (int x = 0; x < w; x++)
            for (int z = 0; z < d; z++)
                rim[x, z] = raw[x, z] || (gap[x, z] && Any(gap, w, d, x, z, false));
        return rim;
    }

    /// <summary>
    /// With any true, reports whether some cell of the 3×3 block is set; with any false, whether
    /// all nine are. Cells off the grid count as unset.
    /// </summary>
    private static bool Any(bool[,] grid, int w, int d, int i, int j, bool any)
    {
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                int x = i + dx, z = j + dz;
                bool set = x >= 0 && z >= 0 && x < w && z < d && grid[x, z];
                if (any && set) return true;
                if (!any && !set) return false;
            }
        return !any;
    }

    /// <summary>
    /// Greedy square covering. Each cell of the first grid gets the largest radius up to MaxRadius
    /// whose whole square lies in that grid, or -1 outside it. Scanning in order, each
    /// still-uncovered cell of the second grid then picks the centre within MaxRadius whose square
    /// reaches it and covers the most uncovered target cells, preferring the smaller radius on
    /// ties. Stops at MaxOps stamps.
    /// </summary>
    internal static List<Vector3Int> Cover(bool[,] allowed, bool[,] need, int w, int d)
    {
        int[,] radius = new int[w, d];
        for (int x = 0; x < w; x++)
            for (int z = 0; z < d; z++)
            {
                if (!allowed[x, z]) radius[x, z] = -1;
                else
                {
                    int r = 0;
                    while (r < MaxRadius && Ring(allowed, w, d, x, z, r + 1)) r++;
                    radius[x, z] = r;
                }
            }
        bool[,] covered = new bool[w, d];
        List<Vector3Int> stamps = new List<Vector3Int>();
        for (int x = 0; x < w && stamps.Count < MaxOps; x++)
            for (int z = 0; z < d && stamps.Count < MaxOps; z++)
            {
                if (!need[x, z] || covered[x, z]) continue;
                // If no centre qualifies, the cell gets a radius-0 stamp on itself. Calls from
                // Cuts never reach this, because their target cells also lie in the first grid.
                int bestX = x, bestZ = z, bestRadius = 0, bestScore = -1;
                for (int cx = Math.Max(0, x - MaxRadius); cx <= Math.Min(w - 1, x + MaxRadius); cx++)
                    for (int cz = Math.Max(0, z - MaxRadius); cz <= Math.Min(d - 1, z + MaxRadius); cz++)
                    {
                        int r = radius[cx, cz];
                        // A radius of -1 always fails this test, so centres outside the first grid
                        // are skipped.
                        if (r < Math.Max(Math.Abs(cx - x), Math.Abs(cz - z))) continue;
                        int score = 0;
                        for (int tx = cx - r; tx <= cx + r; tx++)
                            for (int tz = cz - r; tz <= cz + r; tz++)
                                if (need[tx, tz] && !covered[tx, tz]) score++;
                        if (score > bestScore || score == bestScore && r < bestRadius)
                        {
                            bestScore = score;
                            bestX = cx;
                            bestZ = cz;
                            bestRadius = r;
                        }
                    }
                for (int tx = bestX - bestRadius; tx <= bestX + bestRadius; tx++)
                    for (int tz = bestZ - bestRadius; tz <= bestZ + bestRadius; tz++)
                        covered[tx, tz] = true;
                stamps.Add(new Vector3Int(bestX, bestZ, bestRadius));
            }
        return stamps;
    }

    /// <summary>
    /// True when the square outline at distance r around (x, z) lies on the grid and is entirely
    /// allowed.
    /// </summary>
    private static bool Ring(bool[,] allowed, int w, int d, int x, int z, int r)
    {
        if (x - r < 0 || z - r < 0 || x + r >= w || z + r >= d) return false;
        for (int i = -r; i <= r; i++)
            if (!allowed[x + i, z - r] || !allowed[x + i, z + r] || !allowed[x - r, z + i] || !allowed[x + r, z + i]) return false;
        return true;
    }

    /// <summary>
    /// Assigns task numbers. Cuts are sorted by 6 m tile and then by position, and a new task
    /// starts when the tile changes or a task already holds OpsPerTask (6) cuts. Seven cuts in one
    /// tile become task 0 (six cuts) and task 1 (one). From task 63 on, every later cut joins it,
    /// keeping Task below MaxTasks as Read requires.
    /// </summary>
    internal static void Group(List<Op> ops)
    {
        List<Op> ordered = ops.OrderBy(o => Mathf.FloorToInt(o.X / TaskSpan)).ThenBy(o => Mathf.FloorToInt(o.Z / TaskSpan)).ThenBy(o => o.X).ThenBy(o => o.Z).ToList();
        int task = 0, count = 0;
        long zone = long.MinValue;
        foreach (Op op in ordered)
        {
            // Packs the tile's x into the high 32 bits and z into the low ones, giving each tile
            // its own key.
            long current = ((long)Mathf.FloorToInt(op.X / TaskSpan) << 32) ^ (uint)Mathf.FloorToInt(op.Z / TaskSpan);
            if (count > 0 && (current != zone || count >= OpsPerTask))
            {
                if (task < MaxTasks - 1)
                {
                    task++;
                    count = 0;
                }
            }
            zone = current;
            op.Task = (byte)task;
            count++;
        }
    }

    /// <summary>
    /// Mean position of all cuts in the task regardless of state, at the plan's level; zero when
    /// the task has no cuts.
    /// </summary>
    internal static Vector3 TaskCenter(Plan plan, int task)
    {
        List<Op> ops = plan.Ops.Where(o => o.Task == task).ToList();
        return ops.Count == 0 ? Vector3.zero : new Vector3((float)ops.Average(o => o.X), plan.Level, (float)ops.Average(o => o.Z));
    }

    /// <summary>
    /// Chooses the task with Pending cuts whose centre is closest in x and z, skipping tasks that
    /// free rejects, or returns -1 if none remain. Squared distance is enough for the comparison.
    /// </summary>
    internal static int NearestTask(Plan plan, Vector3 from, Func<int, bool>? free)
    {
        int best = -1;
        float distance = float.MaxValue;
        if (plan == null) return best;
        foreach (int task in plan.Ops.Where(o => o.State == CutState.Pending).Select(o => o.Task).Distinct())
        {
            if (free != null && !free(task)) continue;
            Vector3 c = TaskCenter(plan, task);
            float current = (c.x - from.x) * (c.x - from.x) + (c.z - from.z) * (c.z - from.z);
            if (current < distance)
            {
                best = task;
                distance = current;
            }
        }
        return best;
    }

    /// <summary>
    /// Points a job at a cut task. Its section becomes CutBase + task, which IsCut recognises, its
    /// centre and bounds collapse to the task centre, and it returns to the Candidate stage with no
    /// dig time.
    /// </summary>
    internal static void Retarget(MiningState.Job job, Plan plan, int task)
    {
        job.Section = CutBase + task;
        job.Center = job.BoundsMin = job.BoundsMax = TaskCenter(plan, task);
        job.Stage = MiningState.Stage.Candidate;
        job.DigAt = 0L;
    }

    /// <summary>
    /// Terrain access for planning, as delegates. Height returns NaN where the ground is unknown,
    /// Protection builds a shield test for a box, level and top, and Footprint selects footprint
    /// sampling in NextLayer.
    /// </summary>
    internal sealed class Ground
    {
        internal Func<float, float, float>? Height;
        internal Func<int, int, bool>? AtMaxDepth;
        internal Func<RectInt, float, float, Func<int, int, bool>>? Protection;
        internal bool Footprint;
    }

    /// <summary>
    /// Live terrain for a target: heights and the depth limit come from heightmaps, and shielding
    /// from Protection. When the woken reach is finite, any cell that MiningActivity.Unseen rejects
    /// for its distance from the target is shielded too. Unexplored then gives ungenerated ground
    /// generator heights and always shields it. Footprint stays false.
    /// </summary>
    internal static Ground World(GameObject? target, long player)
    {
        ZNetView? view = target ? target.GetComponent<ZNetView>() : null;
        ZDO? zdo = view && view.IsValid() ? view.GetZDO() : null;
        float reach = MiningActivity.WokenReach(zdo);
        Vector3 center = target ? target.transform.position : Vector3.zero;
        return Unexplored(new Ground
        {
            Height = (x, z) => Heightmap.GetHeight(new Vector3(x, 0f, z), out float h) ? h : float.NaN,
            AtMaxDepth = (x, z) => Heightmap.AtMaxLevelDepth(new Vector3(x, 0f, z)),
            Protection = (BOX, LEVEL, TOP) =>
            {
                Func<int, int, bool> shield = Protection(target, BOX, LEVEL, TOP, player);
                return float.IsPositiveInfinity(reach)
                    ? shield
                    : (x, z) => MiningActivity.Unseen(new Vector2(x - center.x, z - center.z).magnitude, reach) || shield(x, z);
            }
        }, (x, z) => SerpentActivity.Ungenerated(new Vector3(x, 0f, z)),
           (x, z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : float.NaN);
    }

    /// <summary>
    /// Overlays another Ground. Where ungenerated reports true, heights come from generatedHeight
    /// and the cell is always shielded; elsewhere the inner ground answers, and its Height must be
    /// set.
    /// </summary>
    internal static Ground Unexplored(Ground ground, Func<float, float, bool> ungenerated, Func<float, float, float> generatedHeight) =>
        new Ground
        {
            Height = (x, z) => ungenerated(x, z) ? generatedHeight(x, z) : ground.Height!(x, z),
            AtMaxDepth = ground.AtMaxDepth,
            Footprint = ground.Footprint,
            Protection = (BOX, LEVEL, TOP) =>
            {
                Func<int, int, bool>? shield = ground.Protection?.Invoke(BOX, LEVEL, TOP);
                return (x, z) => ungenerated(x, z) || shield != null && shield(x, z);
            }
        };

    /// <summary>
    /// Distance from the centre to the far corner of the cut's square in x and z. A radius-2 cut at
    /// (10, 0) seen from the origin gives sqrt(12² + 2²) ≈ 12.17.
    /// </summary>
    internal static float Farthest(Op op, Vector3 center) =>
        new Vector2(Mathf.Abs(op.X - center.x) + op.Radius, Mathf.Abs(op.Z - center.z) + op.Radius).magnitude;

    /// <summary>
    /// Reasons rank ward first, then no-build, then a nearby structure; null means the cut may go
    /// ahead.
    /// </summary>
    internal static string? GateReason(bool wardOk, bool noBuild, bool structure)
    {
        if (!wardOk) return "Ward blocks excavation here";
        if (noBuild) return "No-build area";
        return structure ? "Building beside the cut" : null;
    }

    /// <summary>
    /// Layer mask computed on first use and cached; a value of zero means it has not been computed
    /// yet.
    /// </summary>
    private static int SolidMask => solidMask != 0 ? solidMask : (solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle"));

    /// <summary>
    /// Overlap buffer shared by Protection and Gate. Entries are nulled as they are read, so the
    /// buffer holds no colliders between queries. Overlaps beyond 2048 are not seen.
    /// </summary>
    private static readonly Collider[] nearby = new Collider[2048];

    /// <summary>
    /// Builds the shield for a cut grid. One overlap query gathers colliders from 8 m below level
    /// to 20 m above top, extending StructureMargin + 1 past the sides. Each collider that Margin
    /// keeps becomes a rectangle widened by its margin. The returned test is true inside any
    /// rectangle, or where the player lacks ward access or the point lies in a no-build location.
    /// </summary>
    private static Func<int, int, bool>? Protection(GameObject? target, RectInt box, float level, float top, long player)
    {
        List<Rect> rects = new List<Rect>();
        Vector3 boxCenter = new Vector3(box.x + box.width * .5f, (level + top) * .5f + 6f, box.y + box.height * .5f);
        Vector3 half = new Vector3(box.width * .5f + StructureMargin + 1f, (top - level) * .5f + 14f, box.height * .5f + StructureMargin + 1f);
        int count = Physics.OverlapBoxNonAlloc(boxCenter, half, nearby, Quaternion.identity, SolidMask, QueryTriggerInteraction.Collide);
        Dictionary<int, MiningState.Kind> eligible = MiningTargets.Eligible();
        ZNetView? targetView = target ? target.GetComponent<ZNetView>() : null;
        bool ignoreTrees = targetView && targetView.IsValid() && SwampPile(targetView.GetZDO().GetPrefab(), target!.transform.position);
        for (int i = 0; i < count; i++)
        {
            Collider collider = nearby[i];
            nearby[i] = null;
            // The target's own colliders never shield its cuts.
            if (!collider || target && collider.transform.IsChildOf(target.transform)) continue;
            Bounds b = collider.bounds;
            float margin = Margin(collider, b, eligible, ignoreTrees);
            if (margin < 0f) continue;
            rects.Add(Rect.MinMaxRect(b.min.x - margin, b.min.z - margin, b.max.x + margin, b.max.z + margin));
        }
        Dictionary<long, bool> blocked = new Dictionary<long, bool>();
        return (x, z) =>
        {
            foreach (Rect rect in rects)
                if (x >= rect.xMin && x <= rect.xMax && z >= rect.yMin && z <= rect.yMax) return true;
            // Ward and no-build results are cached per cell for the lifetime of this shield, keyed
            // by x in the high 32 bits and z in the low ones.
            long key = ((long)x << 32) ^ (uint)z;
            if (!blocked.TryGetValue(key, out bool ward))
            {
                Vector3 p = new Vector3(x, level, z);
                blocked[key] = ward = !FarmSettingsNetwork.HasAccess(p, player) || Location.IsInsideNoBuildLocation(p);
            }
            return ward;
        };
    }

    /// <summary>
    /// Returns the shielding margin for a collider, or -1 to ignore it. Building pieces get
    /// StructureMargin. Ignored: trees by swamp piles, other mining targets, characters, items,
    /// ships, falling static physics, loose rigidbodies and small props up to 0.8 m wide and 1.5 m
    /// tall. Anything else gets 0.5 m. A piece is shielded even if it also matches a later rule.
    /// </summary>
    private static float Margin(Collider collider, Bounds b, Dictionary<int, MiningState.Kind>? eligible, bool ignoreTrees)
    {
        if (collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<WearNTear>()) return StructureMargin;
        if (ignoreTrees && Tree(collider)) return -1f;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        if (view && view.IsValid() && eligible != null && eligible.ContainsKey(view.GetZDO().GetPrefab())) return -1f;
        if (collider.GetComponentInParent<Character>() || collider.GetComponentInParent<ItemDrop>() || collider.GetComponentInParent<Ship>()) return -1f;
        StaticPhysics physics = collider.GetComponentInParent<StaticPhysics>();
        if (physics && physics.m_fall) return -1f;
        Rigidbody body = collider.attachedRigidbody;
        if (body && !body.isKinematic) return -1f;
        if (b.size.x <= .8f && b.size.z <= .8f && b.size.y <= StructureMargin) return -1f;
        return .5f;
    }

    /// <summary>
    /// Counts a collider as a tree if a TreeBase or TreeLog sits above it, or if any ancestor's
    /// name starts with SwampTree.
    /// </summary>
    private static bool Tree(Collider collider)
    {
        if (collider.GetComponentInParent<TreeBase>() || collider.GetComponentInParent<TreeLog>()) return true;
        for (Transform current = collider.transform; current; current = current.parent)
            if (current.name.StartsWith("SwampTree", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Checks whether one cut may be placed. Ward access and no-build are tested at the centre and
    /// at eight points on the corners and edge midpoints of its square. Only if both pass are
    /// pieces searched, in a box StructureMargin wider than the cut, from 4 m below to 28 m above
    /// level.
    /// </summary>
    internal static string? Gate(Op op, float level, long player)
    {
        bool wardOk = true, noBuild = false;
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                Vector3 p = new Vector3(op.X + dx * op.Radius, level, op.Z + dz * op.Radius);
                wardOk &= FarmSettingsNetwork.HasAccess(p, player);
                noBuild |= Location.IsInsideNoBuildLocation(p);
            }
        bool structure = false;
        if (wardOk && !noBuild)
        {
            float half = op.Radius + StructureMargin;
            int count = Physics.OverlapBoxNonAlloc(new Vector3(op.X, level + 12f, op.Z), new Vector3(half, 16f, half), nearby, Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = nearby[i];
                nearby[i] = null;
                if (!structure && collider && (collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<WearNTear>())) structure = true;
            }
        }
        return GateReason(wardOk, noBuild, structure);
    }

    /// <summary>
    /// Keys for data stored on deposit ZDOs; swamp piles use their own pair.
    /// </summary>
    internal const string Key = "fenvelor.mining.excavation.v2";
    internal const string CutPrefix = "Fenvelor_MiningCut";
    internal const string SealedKey = "fenvelor.mining.sealed.v3";
    internal const string SwampKey = "fenvelor.mining.excavation.swamp.v1";
    internal const string SwampSealedKey = "fenvelor.mining.sealed.swamp.v3";
    internal const int CutBase = 10000;
    internal const int MaxCuts = 256;
    internal const int MaxTasks = 64;
    internal const int PlanSection = 19999;
    internal const int LooseSection = 30000;
    internal const int VisitSection = 20001;
    internal const int WaitSection = 20002;
    /// <summary>
    /// Bounds both Cover's stamps and the registered prefabs, one per radius from 0 to 10.
    /// </summary>
    internal const int MaxRadius = 10;
    /// <summary>
    /// Caps the cuts per plan; Read's 2396-byte limit is derived from it.
    /// </summary>
    internal const int MaxOps = 192;
    internal const int MaxSections = 1024;
    internal const int OpsPerTask = 6;
    internal const int MaxSpan = 96;
    internal const int Schema = 3;
    internal const float Strip = .6f;
    internal const float Step = 2.5f;
    internal const float Exposed = .25f;
    internal const float Tolerance = .05f;
    internal const float TaskSpan = 6f;
    internal const float StructureMargin = 1.5f;
    internal const float PropMargin = .5f;
    internal const float CastSeconds = .35f;
    internal const int MaxRockSamples = 8;
    internal const float UncoverStep = 1f;
    internal const int MaxColumns = 1024;
    internal const int MaxFootprintSamples = 6;
    internal const float MinMargin = .3f;

    private static int solidMask;
    private static GameObject? container;
    /// <summary>
    /// Cut prefabs indexed by radius, kept under one container; null until Register runs.
    /// </summary>
    private static GameObject[]? cutPrefabs;

    /// <summary>
    /// True only when every prefab still exists, since a destroyed Unity object compares false.
    /// </summary>
    internal static bool Ready => cutPrefabs != null && cutPrefabs.All(p => p);

    internal static string CutName(int radius) => CutPrefix + radius;

    /// <summary>
    /// Builds one square cut prefab per radius from 0 to MaxRadius, based on the template, after
    /// removing any earlier set. It then installs them in ObjectDB. The container is inactive, so
    /// the TerrainOp components under it do not wake, and it survives scene loads. Paint radius
    /// grows with the footprint: radius 2 paints 2 × 1.45 + 0.6 = 3.5.
    /// </summary>
    internal static void Register(TerrainOp template)
    {
        Unregister();
        container = new GameObject("Fenvelor terrain cuts");
        container.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(container);
        cutPrefabs = new GameObject[MaxRadius + 1];
        for (int radius = 0; radius <= MaxRadius; radius++)
        {
            int footprint = radius;
            cutPrefabs[radius] = Create(CutName(radius), template, s =>
            {
                s.m_raise = true;
                s.m_square = true;
                s.m_raiseRadius = footprint;
                s.m_raiseDelta = -1f;
                s.m_raisePower = 0f;
                s.m_paintCleared = true;
                s.m_paintHeightCheck = true;
                s.m_paintRadius = footprint * 1.45f + Strip;
            });
        }
        Install(ObjectDB.instance);
    }

    /// <summary>
    /// Removes the cut hashes from ObjectDB and destroys the prefabs. Ready then turns false, so
    /// Queue and Land do nothing until Register runs again.
    /// </summary>
    internal static void Unregister()
    {
        if (ObjectDB.instance)
            for (int radius = 0; radius <= MaxRadius; radius++)
                ObjectDB.instance.m_terrainOpsByHash.Remove(CutName(radius).GetStableHashCode());
        if (container) UnityEngine.Object.Destroy(container);
        container = null;
        cutPrefabs = null;
    }

    /// <summary>
    /// Maps each cut name's stable hash to its TerrainOp in the ObjectDB lookup, replacing existing
    /// entries. Does nothing without a database or before Register.
    /// </summary>
    internal static void Install(ObjectDB? db)
    {
        if (!db || !Ready) return;
        for (int radius = 0; radius <= MaxRadius; radius++)
            db.m_terrainOpsByHash[CutName(radius).GetStableHashCode()] = cutPrefabs![radius].GetComponent<TerrainOp>();
    }

    /// <summary>
    /// Copies every public settings field from the template, or starts from dirt paint without one.
    /// It then forces levelling, smoothing, rotation and the level offset off before configure
    /// applies the cut shape. The template's placement effect is reused, and nothing is spawned on
    /// placement.
    /// </summary>
    private static GameObject Create(string name, TerrainOp? template, Action<TerrainOp.Settings> configure)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(container!.transform, false);
        TerrainOp op = prefab.AddComponent<TerrainOp>();
        TerrainOp.Settings settings = new TerrainOp.Settings();
        if (template && template.m_settings != null)
        {
            foreach (FieldInfo field in typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(settings, field.GetValue(template.m_settings));
        }
        else settings.m_paintType = TerrainModifier.PaintType.Dirt;
        settings.m_level = false;
        settings.m_smooth = false;
        settings.m_rotation = false;
        settings.m_levelOffset = 0f;
        configure(settings);
        op.m_settings = settings;
        if (template) op.m_onPlacedEffect = template.m_onPlacedEffect;
        op.m_spawnOnPlaced = null;
        return prefab;
    }

    /// <summary>
    /// Takes the terrain op a pickaxe leaves when it hits the ground, trying the antler, bronze and
    /// iron pickaxes in turn; null if none carries one.
    /// </summary>
    internal static TerrainOp? Template()
    {
        foreach (string tool in new[] { "PickaxeAntler", "PickaxeBronze", "PickaxeIron" })
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(tool);
            GameObject? hit = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_spawnOnHitTerrain : null;
            TerrainOp? op = hit ? hit.GetComponent<TerrainOp>() : null;
            if (op) return op;
        }
        return null;
    }

    /// <summary>
    /// Static state for landing cuts; Observe drops it when a different ZDOMan appears.
    /// </summary>
    private static ZDOMan? observed;
    private static float nextBatch;
    private static readonly List<Cut> queue = new List<Cut>();
    /// <summary>
    /// Zones currently allowed to dig, each with the time it was last used.
    /// </summary>
    private static readonly Dictionary<Vector2s, float> digZones = new Dictionary<Vector2s, float>();

    internal static int QueuedCuts => queue.Count;

    internal const float BatchSeconds = 2f;
    internal const float CutFrameGap = .15f;
    internal const float DigIdleSeconds = 8f;
    internal const int DigZones = 2;
    internal const int MaxLandings = 32;
    internal const string TurnReason = "Waiting its turn to dig";
    internal static int DigZonesInUse => digZones.Count;
    internal static string Summary => "cuts queued " + queue.Count + ", digging zones " + digZones.Count + " of " + DigZones;

    internal const float CompilerWaitSeconds = 20f;
    private static readonly List<Heightmap> heightmaps = new List<Heightmap>();
    /// <summary>
    /// When each cut point first found its terrain edits not yet created, keyed by rounded x and z.
    /// </summary>
    private static readonly Dictionary<long, float> compilerWaits = new Dictionary<long, float>();
    /// <summary>
    /// Earliest time each zone may land its next batch.
    /// </summary>
    private static readonly Dictionary<Vector2s, float> zoneReady = new Dictionary<Vector2s, float>();

    /// <summary>
    /// Compares ZDOMan.instance by reference. On a new instance, the queued cuts and zone timers
    /// from the old one are discarded.
    /// </summary>
    private static void Observe()
    {
        if (ReferenceEquals(observed, ZDOMan.instance)) return;
        queue.Clear();
        digZones.Clear();
        zoneReady.Clear();
        nextBatch = 0f;
        observed = ZDOMan.instance;
    }

    // A zone that produced nothing for a while may host someone else. Cuts in a different zone then have to wait
    // rather than pile their serialized ground edits into the same regeneration.
    internal static bool DigSlot(Vector2s zone, float now)
    {
        // Zones idle for more than DigIdleSeconds (8) and with no cuts still queued are dropped
        // first.
        foreach (KeyValuePair<Vector2s, float> digging in digZones.ToArray())
            if (now - digging.Value > DigIdleSeconds && !queue.Any(c => c.Zone == digging.Key))
                digZones.Remove(digging.Key);
        // A zone already digging is always admitted and its time refreshed; a new zone needs one
        // of the DigZones (2) slots to be free.
        if (digZones.ContainsKey(zone) || digZones.Count < DigZones)
        {
            digZones[zone] = now;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A zone may land cuts once the global CutFrameGap has passed and its own BatchSeconds pause
    /// after its last batch is over.
    /// </summary>
    internal static bool BatchOpen(Vector2s zone, float now) => now >= nextBatch && (!zoneReady.TryGetValue(zone, out float until) || now >= until);

    /// <summary>
    /// After a batch at t = 10, any zone may land again at 10.15 and this zone at 12. The per-zone
    /// table is cleared once it holds MaxCuts entries, which keeps it bounded.
    /// </summary>
    internal static void Landed(Vector2s zone, float now)
    {
        if (zoneReady.Count >= MaxCuts) zoneReady.Clear();
        nextBatch = now + CutFrameGap;
        zoneReady[zone] = now + BatchSeconds;
        digZones[zone] = now;
    }

    /// <summary>
    /// Copies an op's identity and level, so Land can find the op again in a freshly read plan.
    /// </summary>
    private sealed class Cut
    {
        internal ZDOID Deposit;
        internal int X;
        internal int Z;
        internal byte Radius;
        internal byte Task;
        internal float Level;
        internal float QueuedAt;
        internal Vector2s Zone;
    }

    /// <summary>
    /// Adds a cut to the landing queue and flags the op Queued in memory. Returns false without a
    /// wait reason for invalid input or before Register, and with TurnReason when its zone gets no
    /// dig slot. The zone is taken 1 m above level, where Land places the cut.
    /// </summary>
    internal static bool Queue(ZDO deposit, Op op, float level, out string? wait)
    {
        wait = null;
        Observe();
        if (!Ready || deposit == null || op == null || op.Radius > MaxRadius || !Finite(level)) return false;
        Vector2s zone = ZoneSystem.GetZone(new Vector3(op.X, level + 1f, op.Z));
        if (!DigSlot(zone, Time.unscaledTime))
        {
            wait = TurnReason;
            return false;
        }
        queue.Add(new Cut { Deposit = deposit.m_uid, X = op.X, Z = op.Z, Radius = op.Radius, Task = op.Task, Level = level, Zone = zone, QueuedAt = Time.unscaledTime });
        op.State = CutState.Queued;
        return true;
    }

    /// <summary>
    /// Applies Queued to the ops of a freshly read plan that match a queued cut of the same
    /// deposit, one Pending op per cut.
    /// </summary>
    private static void Mark(ZDOID deposit, Plan plan)
    {
        if (queue.Count == 0) return;
        foreach (Cut cut in queue)
        {
            if (cut.Deposit != deposit) continue;
            Op? op = plan.Ops.FirstOrDefault(o => o.X == cut.X && o.Z == cut.Z && o.Radius == cut.Radius && o.Task == cut.Task && o.State == CutState.Pending);
            if (op != null) op.State = CutState.Queued;
        }
    }

    /// <summary>
    /// Lands one batch per call. The oldest queued cut whose zone is open picks the zone, then up
    /// to MaxLandings (32) cuts of that zone are placed in queue order. Cuts whose deposit vanished
    /// or whose zone is not loaded are dropped, and cuts held by Hold stay queued. A plan with
    /// nothing Pending or Queued afterwards closes its layer before being saved.
    /// </summary>
    internal static void Land(float now)
    {
        Observe();
        if (queue.Count == 0 || now < nextBatch || ZDOMan.instance == null || !Ready) return;
        using (RuntimePerformance.Sample sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.MiningCut))
        {
            Cut? pick = null;
            foreach (Cut cut in queue)
            {
                if (!BatchOpen(cut.Zone, now)) continue;
                if (pick == null || cut.QueuedAt < pick.QueuedAt) pick = cut;
            }
            if (pick == null) return;
            Vector2s zone = pick.Zone;
            bool loaded = ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(zone);
            Dictionary<ZDOID, Plan> touched = new Dictionary<ZDOID, Plan>();
            Dictionary<ZDOID, ZDO> deposits = new Dictionary<ZDOID, ZDO>();
            int landed = 0;
            for (int i = 0; i < queue.Count && landed < MaxLandings;)
            {
                Cut cut = queue[i];
                if (cut.Zone != zone)
                {
                    i++;
                    continue;
                }
                ZDO? deposit = ZDOMan.instance.GetZDO(cut.Deposit);
                if (deposit == null || !deposit.IsValid() || !loaded)
                {
                    queue.RemoveAt(i);
                    continue;
                }
                Vector3 point = new Vector3(cut.X, cut.Level + 1f, cut.Z);
                GameObject prefab = cutPrefabs![cut.Radius];
                // The cut waits while saved terrain edits around it are not yet created, for up to
                // CompilerWaitSeconds, then goes ahead with a warning.
                if (Hold(point, CompilersReady(point, prefab.GetComponent<TerrainOp>().GetRadius()), now, out bool overdue))
                {
                    i++;
                    continue;
                }
                if (overdue)
                    Jotunn.Logger.LogWarning("Fenvelor mining: the saved ground edits near (" + cut.X + ", " + cut.Z + ") were not created within " + CompilerWaitSeconds + " s; cutting anyway.");
                queue.RemoveAt(i);
                MiningDig.Place(prefab, point);
                landed++;
                if (!touched.TryGetValue(cut.Deposit, out Plan? plan))
                {
                    // The plan is read once per deposit per batch, after this cut left the queue.
                    // Mark therefore re-flags only cuts still waiting, and the op is then matched
                    // in any state.
                    touched[cut.Deposit] = plan = Of(deposit);
                    deposits[cut.Deposit] = deposit;
                }
                Op? op = plan?.Ops.FirstOrDefault(o => o.X == cut.X && o.Z == cut.Z && o.Radius == cut.Radius && o.Task == cut.Task);
                if (op != null) op.State = CutState.Done;
            }
            // A batch that placed nothing does not start the zone pauses or save any plan.
            if (landed == 0) return;
            Landed(zone, now);
            foreach (KeyValuePair<ZDOID, Plan> entry in touched)
                if (entry.Value != null)
                {
                    if (!entry.Value.Pending) CompleteLayer(entry.Value);
                    Save(deposits[entry.Key], entry.Value);
                }
        }
    }

    /// <summary>
    /// Not ready when a heightmap within reach has a compiler prefab and no live TerrainComp at its
    /// position, yet a ZDO of that prefab exists in its zone's sector. Reports ready when ZDOMan
    /// has no sector data.
    /// </summary>
    internal static bool CompilersReady(Vector3 point, float reach)
    {
        ZDOMan? manager = ZDOMan.instance;
        if (manager?.m_objectsBySector == null) return true;
        heightmaps.Clear();
        Heightmap.FindHeightmap(point, reach, heightmaps);
        foreach (Heightmap hmap in heightmaps)
        {
            if (!hmap || !hmap.m_terrainCompilerPrefab) continue;
            if (TerrainComp.FindTerrainCompiler(hmap.transform.position)) continue;
            if (SavedCompiler(manager.m_objectsBySector, ZoneSystem.GetZone(hmap.transform.position), hmap.m_terrainCompilerPrefab.name.GetStableHashCode())) return false;
        }
        return true;
    }

    /// <summary>
    /// Searches the zone's sector list for a valid ZDO of the prefab. Sector 0 and indices outside
    /// the array count as having none.
    /// </summary>
    internal static bool SavedCompiler(List<ZDO>[] bySector, Vector2s zone, int prefab)
    {
        uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
        if (bySector == null || sector == 0 || sector >= bySector.Length || bySector[(int)sector] == null) return false;
        foreach (ZDO zdo in bySector[(int)sector])
            if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == prefab) return true;
        return false;
    }

    /// <summary>
    /// Tracks how long a cut point has waited. A ready point clears its wait. Otherwise the first
    /// call records now and later calls hold until CompilerWaitSeconds have passed, then release
    /// once with overdue set. A wait first seen at t = 100 holds until 120. The table is cleared
    /// when it reaches MaxCuts entries.
    /// </summary>
    internal static bool Hold(Vector3 point, bool ready, float now, out bool overdue)
    {
        overdue = false;
        long key = ((long)Mathf.RoundToInt(point.x) << 32) ^ (uint)Mathf.RoundToInt(point.z);
        if (ready)
        {
            compilerWaits.Remove(key);
            return false;
        }
        if (!compilerWaits.TryGetValue(key, out float started))
        {
            if (compilerWaits.Count >= MaxCuts)
                compilerWaits.Clear();
            compilerWaits[key] = started = now;
        }
        if (now - started < CompilerWaitSeconds) return true;
        compilerWaits.Remove(key);
        overdue = true;
        return false;
    }
}
