/*
 * Implements a cheat console command that previews or, with 'confirm', levels the ground in a
 * horizontal disc around the local player, removes trees, rocks, pickables, spawners and creatures
 * inside it, and rings it with wooden poles. Run checks arguments and position, then Create
 * gathers each heightmap the disc touches, captures its unmodified heights through
 * TestFieldTerrain.Baseline, writes level deltas with Flatten and clears objects. Flatten also
 * records the edited vertices in a bit mask on each terrain tile's ZDO. The Harmony prefix and
 * postfix on TerrainComp.ApplyToHeightmap reapply the flat height to every masked vertex each time
 * terrain is applied. TestFieldTerrain.Start must have succeeded before 'confirm' does anything,
 * and Baseline depends on the static capture fields being set only while it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Developer test field: a flat, cleared ground patch in the middle of Meadows for balancing
    /// and QA.
    /// </summary>
    internal static class TestField
    {
        internal sealed class Command : ConsoleCommand
        {
            public override string Name
            {
                get { return "rbfield"; }
            }

            public override string Help
            {
                get
                {
                    return "Carve a flat cleared Meadows test field. 'rbfield confirm [radius]' levels and clears, "
                        + "'rbfield' previews, 'rbfield mark [radius]' re-places the boundary ring only.";
                }
            }

            /// <summary>
            /// Flagged as a cheat and not as a network command.
            /// </summary>
            public override bool IsCheat
            {
                get { return true; }
            }

            public override bool IsNetwork
            {
                get { return false; }
            }

            /// <summary>
            /// Falls back to the global console when no terminal is passed. Each failure path
            /// reports and returns before touching the world, so only 'confirm' with a ready
            /// terrain adapter changes terrain or objects.
            /// </summary>
            public override void Run(string[] args, Terminal context)
            {
                Terminal terminal = context != null ? context : Console.instance;
                if (!terminal)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(terminal, "rbfield: no local player yet. Load a world first.");
                    return;
                }
                if (!ZNetScene.instance || !ZoneSystem.instance)
                {
                    Report(terminal, "rbfield: world is still loading.");
                    return;
                }

                // With no arguments the mode is the empty string, which selects the preview; the
                // word is trimmed and lowercased, so 'Confirm' also matches.
                string mode = args != null && args.Length > 0
                    ? args[0].Trim().ToLowerInvariant() : "";
                // A second argument replaces the 60 m default. It is parsed with the invariant
                // culture, so '42.5' reads the same in every locale.
                float radius = DefaultRadius;
                if (args != null && args.Length > 1
                    && !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                {
                    Report(terminal, "rbfield: '" + args[1] + "' is not a radius.");
                    return;
                }
                // NaN fails every comparison and would slip past the plain bounds, so it is tested
                // first. For example '5' and '250' are rejected, while '10' and '200' are
                // accepted.
                if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < 10f || radius > 200f)
                {
                    Report(terminal, "rbfield: radius must be between 10 and 200.");
                    return;
                }

                // Starts at the player's height; Create later replaces y with the ground height
                // under this point.
                Vector3 centre = player.transform.position;
                Heightmap.Biome biome = Heightmap.FindBiome(centre);
                string reason;
                // Runs before the mode is dispatched, so the preview and 'mark' also refuse when a
                // no-build area is in reach.
                if (NoBuild(centre, radius, out reason))
                {
                    Report(terminal, "rbfield: " + reason + " Move away and run it again - 'goto 150 0' works.");
                    return;
                }

                // Places only the pole ring; no terrain or objects are changed.
                if (mode == "mark")
                {
                    Report(terminal, "rbfield: " + Mark(centre, radius));
                    return;
                }

                if (mode.Length > 0 && mode != "confirm")
                {
                    Report(terminal, "rbfield: expected no argument, 'confirm' or 'mark', not '" + mode + "'.");
                    return;
                }

                // The preview deletes nothing. Its count comes from Clearable, which sees only
                // objects currently loaded in the scene.
                if (mode != "confirm")
                {
                    int preview = Clearable(centre, radius).Count;
                    Report(terminal, "rbfield: would level and clear a " + Round(radius) + " m disc at "
                        + Describe(centre) + " in " + biome + ", removing " + preview + " loaded objects. "
                        + "This is PERMANENT. Run 'rbfield confirm' to do it.");
                    Warn(terminal, centre, biome);
                    return;
                }

                // Without the patch, pinned vertices would not be reapplied and Baseline could
                // never capture heights, so confirm stops here with nothing changed.
                if (!TestFieldTerrain.Ready)
                {
                    Report(terminal, "rbfield: terrain adapter is unavailable; nothing changed. Check the log.");
                    return;
                }
                Warn(terminal, centre, biome);
                // Create throws on every not-ready condition it meets before editing terrain. The
                // short message goes to the console and the full exception to the log.
                try
                {
                    Report(terminal, "rbfield: " + Create(centre, radius));
                }
                catch (Exception error)
                {
                    Report(terminal, "rbfield: stopped: " + error.Message
                        + " Check the log before retrying.");
                    Jotunn.Logger.LogWarning("rbfield failed: " + error);
                }
            }

            /// <summary>
            /// Advisory only: it never blocks the command. Positions more than 500 m from origin
            /// are flagged; for example (400, 400) is about 566 m away.
            /// </summary>
            private static void Warn(Terminal terminal, Vector3 centre, Heightmap.Biome biome)
            {
                if (biome != Heightmap.Biome.Meadows)
                {
                    Report(terminal, "rbfield: WARNING - this is " + biome + ", not Meadows, and clearing"
                        + " does not change that. Use 'goto 150 0' for guaranteed Meadows.");
                }
                float fromOrigin = new Vector2(centre.x, centre.z).magnitude;
                if (fromOrigin > 500f)
                {
                    Report(terminal, "rbfield: WARNING - " + Round(fromOrigin) + " m from origin. Meadows is"
                        + " only guaranteed within about 500 m of 0,0.");
                }
            }
        }

        /// <summary>Levels the ground and clears the field, returning a one-line result.</summary>
        internal static string Create(Vector3 centre, float radius, Action pay = null)
        {
            // Repeats Run's readiness checks so a direct call gets the same guarantees; a throw
            // here leaves the world unchanged.
            if (!TestFieldTerrain.Ready || !ZNetScene.instance || !ZoneSystem.instance)
            {
                throw new InvalidOperationException("Terrain is not ready");
            }

            string reason;
            if (NoBuild(centre, radius, out reason))
            {
                throw new InvalidOperationException(reason);
            }

            // Throws unless every zone the disc reaches is loaded, so a field is never levelled
            // only partly.
            List<Heightmap> maps = FieldMaps(centre, radius);
            // The whole disc is levelled to the ground height at the centre, read from the
            // heightmap under it.
            Heightmap homeMap = Heightmap.FindHeightmap(centre);
            float target;
            if (!homeMap || !homeMap.GetWorldHeight(centre, out target))
            {
                throw new InvalidOperationException("Centre ground is not ready.");
            }
            // Flatten reads centre.y as the target, so the height must be stored here before that
            // loop.
            centre.y = target;

            List<TerrainComp> comps = new List<TerrainComp>();
            List<float[]> baselines = new List<float[]>();
            foreach (Heightmap map in maps)
            {
                // Each tile's terrain component must be initialized, have a valid network view and
                // be owned by this client before its deltas are written. Ownership is claimed and
                // then checked again, because a claim can fail to take.
                TerrainComp comp = map.GetAndCreateTerrainCompiler();
                if (!comp || !comp.m_initialized || !comp.m_nview || !comp.m_nview.IsValid())
                {
                    throw new InvalidOperationException("A terrain tile is not ready. Wait nearby and retry.");
                }
                if (!comp.m_nview.IsOwner())
                {
                    comp.m_nview.ClaimOwnership();
                }
                if (!comp.m_nview.IsOwner())
                {
                    throw new InvalidOperationException("Could not acquire a terrain tile.");
                }

                comp.CheckLoad();
                comps.Add(comp);
                // Baselines are added in the same order as comps, so comps[i] and baselines[i]
                // belong to the same tile in the loop below.
                baselines.Add(TestFieldTerrain.Baseline(map));
            }

            // Nothing below changes the terrain until the caller's pay step has run, so a failure
            // before it leaves the field untouched.
            if (pay != null)
            {
                pay();
            }

            // Vertices on a shared tile border are counted once for each tile that holds them.
            int changed = 0;
            for (int i = 0; i < maps.Count; i++)
            {
                changed += TestFieldTerrain.Flatten(comps[i], baselines[i], centre, radius);
            }
            // Asks each heightmap to rebuild, which runs the patched ApplyToHeightmap with the new
            // deltas and masks.
            foreach (Heightmap map in maps)
            {
                map.Poke(0, false);
            }
            // Pushes pending transform changes to the physics engine so later physics queries see
            // current positions.
            Physics.SyncTransforms();
            if (ClutterSystem.instance)
            {
                // Grass is reset over radius + 3 m, the same margin FieldMaps uses when choosing
                // tiles.
                ClutterSystem.instance.ResetGrass(centre, radius + 3f);
            }

            // Objects are cleared only after the terrain edit, and the pole ring is placed on
            // every confirm, so its result is appended to the report.
            int cleared = Clear(centre, radius);
            return "Levelled " + changed + " vertices across " + maps.Count + " tiles to height "
                + target.ToString("0.00", CultureInfo.InvariantCulture) + ", removed " + cleared
                + " objects. " + Mark(centre, radius);
        }

        /// <summary>
        /// Tests the centre and 16 rim points 22.5° apart. With a 60 m radius neighbouring probes
        /// are about 23.6 m apart, so the answer reflects those points only. reason stays null when
        /// it returns false.
        /// </summary>
        private static bool NoBuild(Vector3 centre, float radius, out string reason)
        {
            reason = null;
            if (Location.IsInsideNoBuildLocation(centre))
            {
                reason = "this is inside a no-build area (the spawn temple, most likely), so no post"
                    + " could be placed here even once it is flat.";
                return true;
            }
            const int segments = 16;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 edge = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (Location.IsInsideNoBuildLocation(edge))
                {
                    reason = "part of this " + Round(radius) + " m disc reaches into a no-build area"
                        + " (the spawn temple, most likely), so that part of the field could not be built on.";
                    return true;
                }
            }
            return false;
        }

        private static List<Heightmap> FieldMaps(Vector3 centre, float radius)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Zones are chosen with a 3 m margin beyond the disc.
            float reach = radius + 3f;
            float half = zones.m_zoneSize * 0.5f;
            // Distance from the centre to the nearest point of each zone square, so a circle need
            // not reach a zone's far corner to include it.
            Vector2s min = ZoneSystem.GetZone(centre - new Vector3(reach, 0f, reach));
            // The zone indices of the two corners of the reach square bound the loops below.
            Vector2s max = ZoneSystem.GetZone(centre + new Vector3(reach, 0f, reach));
            List<Heightmap> maps = new List<Heightmap>();
            for (int zy = min.y; zy <= max.y; zy++)
            {
                for (int zx = min.x; zx <= max.x; zx++)
                {
                    Vector2s zone = new Vector2s(zx, zy);
                    Vector3 point = ZoneSystem.GetZonePos(zone);
                    // Worked example, with a zone size of 64 (half 32): a zone centred 100 m east
                    // of the centre has dx = 100 − 32 = 68. For radius 60 the reach is 63, so that
                    // zone is skipped.
                    float dx = Mathf.Max(0f, Mathf.Abs(point.x - centre.x) - half);
                    float dz = Mathf.Max(0f, Mathf.Abs(point.z - centre.z) - half);
                    if (dx * dx + dz * dz > reach * reach)
                    {
                        continue;
                    }
                    Heightmap map = Heightmap.FindHeightmap(point);
                    // A heightmap with no heights has not been generated yet, which is treated the
                    // same as an unloaded zone.
                    if (!zones.IsZoneLoaded(zone) || !map || map.m_heights.Count == 0)
                    {
                        throw new InvalidOperationException("The full field is not loaded. Wait nearby or"
                            + " use a smaller radius.");
                    }
                    maps.Add(map);
                }
            }
            return maps;
        }

        /// <summary>Destroys the clearable objects in the disc and returns how many went.</summary>
        private static int Clear(Vector3 centre, float radius)
        {
            // The list is rebuilt here rather than reused from the preview. A destroy that throws
            // is logged and not counted, so the result can be lower than the preview count.
            int cleared = 0;
            foreach (ZNetView view in Clearable(centre, radius))
            {
                if (!view || !view.IsValid())
                {
                    continue;
                }
                // Ownership is claimed before destroying, since the object may belong to another
                // peer.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                try
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                    cleared++;
                }
                catch (Exception error)
                {
                    Jotunn.Logger.LogWarning("rbfield clear failed: " + error.Message);
                }
            }
            return cleared;
        }

        /// <summary>
        /// Scans every ZNetView instance in the scene. Distance is horizontal and uses the radius
        /// itself, without the 3 m margin used for terrain.
        /// </summary>
        private static List<ZNetView> Clearable(Vector3 centre, float radius)
        {
            List<ZNetView> found = new List<ZNetView>();
            float allowed = radius * radius;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (!view || !view.IsValid())
                {
                    continue;
                }
                GameObject go = view.gameObject;
                Vector3 offset = go.transform.position - centre;
                offset.y = 0f;
                // Exclusions are tested before the inclusion list, so an object that matches both
                // is kept: build pieces, players, terrain components and names containing a
                // protected word.
                if (offset.sqrMagnitude > allowed || IsProtected(go.name)
                    || go.GetComponent<Piece>() || go.GetComponent<Player>()
                    || go.GetComponent<TerrainComp>())
                {
                    continue;
                }
                // Only objects carrying one of these component types are cleared; anything else
                // inside the disc stays.
                if (go.GetComponent<TreeBase>() || go.GetComponent<TreeLog>()
                    || go.GetComponent<Destructible>() || go.GetComponent<MineRock>()
                    || go.GetComponent<MineRock5>() || go.GetComponent<Pickable>()
                    || go.GetComponent<SpawnArea>() || go.GetComponent<CreatureSpawner>()
                    || go.GetComponent<Character>())
                {
                    found.Add(view);
                }
            }
            return found;
        }

        private static readonly string[] Protected = { "Player", "_ZoneCtrl", "_TerrainCompiler", "Fenvelor" };
        /// <summary>
        /// Case-insensitive substring match; for example 'Player(Clone)' contains 'Player' and is
        /// protected.
        /// </summary>
        private static bool IsProtected(string name)
        {
            foreach (string part in Protected)
            {
                if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Horizontal position only, in whole metres, for example "150, 0".
        /// </summary>
        private static string Describe(Vector3 point)
        {
            return Round(point.x) + ", " + Round(point.z);
        }

        /// <summary>
        /// Writes to the console when one is given and always to the log.
        /// </summary>
        private static void Report(Terminal context, string message)
        {
            if (context != null)
            {
                context.AddString(message);
            }
            Jotunn.Logger.LogInfo(message);
        }

        // An ordinary game prefab (a standing pole) marks each boundary point, set on the ground
        // where its height is known.
        private static string Mark(Vector3 centre, float radius)
        {
            // Poles placed by earlier runs are left where they are; each call adds a new set of
            // 16.
            GameObject marker = ZNetScene.instance.GetPrefab("wood_pole");
            if (!marker)
            {
                return "boundary skipped: no 'wood_pole' prefab.";
            }
            const int segments = 16;
            int rings = 0;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 at = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                float ground;
                // If the ground height lookup fails, the pole keeps the centre's y.
                if (ZoneSystem.instance.GetGroundHeight(at, out ground))
                {
                    at.y = ground;
                }
                try
                {
                    // Only successful spawns are counted, so the report can show fewer than 16.
                    UnityEngine.Object.Instantiate(marker, at, Quaternion.identity);
                    rings++;
                }
                catch (Exception error)
                {
                    Jotunn.Logger.LogWarning("rbfield marker failed: " + error.Message);
                }
            }
            return "placed " + rings + " boundary markers at " + Round(radius) + " m.";
        }

        private static string Round(float value)
        {
            // Whole metres with the invariant culture; for example 59.6 becomes "60".
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used when no radius argument is given; it must lie within Run's 10 to 200 range.
        /// </summary>
        internal const float DefaultRadius = 60f;

        /// <summary>Number of boundary markers and no-build probes around the rim.</summary>
        private const int Markers = 16;

        /// <summary>The fixed place to stand for guaranteed Meadows ground.</summary>
        internal const string GotoHint = "goto 150 0";
    }

    /// <summary>Harmony patch that keeps the field's pinned vertices at their flattened height
    /// whenever terrain is applied to a heightmap.</summary>
    internal static class TestFieldTerrain
    {
        /// <summary>
        /// True only after Start has installed both patches; Stop sets it back to false.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>ZDO key holding the bit mask of vertices pinned by the test field.</summary>
        internal const string MaskKey = "rb_test_field_vertices_v1";

        /// <summary>
        /// Does nothing if already started. If patching throws, Stop removes anything partly
        /// applied, so Ready stays false and confirm refuses.
        /// </summary>
        internal static void Start()
        {
            if (Ready)
            {
                return;
            }
            try
            {
                harmony = new Harmony("com.example.fenvelor.testfield");
                // Harmony passes the prefix's __state to the postfix of the same call, which
                // carries the pinned heights across the original method.
                harmony.Patch(
                    AccessTools.Method(typeof(TerrainComp), nameof(TerrainComp.ApplyToHeightmap)),
                    prefix: new HarmonyMethod(typeof(TestFieldTerrain), nameof(BeforeApply)),
                    postfix: new HarmonyMethod(typeof(TestFieldTerrain), nameof(AfterApply)));
                Ready = true;
            }
            catch (Exception error)
            {
                Stop();
                Jotunn.Logger.LogError("rbfield terrain adapter disabled: " + error);
            }
        }

        internal static void Stop()
        {
            Ready = false;
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
            harmony = null;
        }

        /// <summary>
        /// Does two jobs. It copies the incoming heights for Baseline when hm is the map being
        /// captured. It also records, for each masked vertex, the height that vertex is pinned to.
        /// </summary>
        private static void BeforeApply(
            TerrainComp __instance,
            List<float> heights,
            Heightmap hm,
            out List<KeyValuePair<int, float>> __state)
        {
            __state = null;
            // A prefix runs before the original method, so the copy is the height list exactly as
            // it was passed in.
            if (capture && capture == hm)
            {
                captured = heights.ToArray();
            }
            if (!__instance.m_initialized || !__instance.m_nview || !__instance.m_nview.IsValid())
            {
                return;
            }
            byte[] mask = __instance.m_nview.GetZDO().GetByteArray(MaskKey);
            // The mask may only ever cover this map's own vertex count; a size mismatch means it
            // does not belong to this map and is ignored entirely.
            if (mask == null || mask.Length != (heights.Count + 7) / 8)
            {
                return;
            }
            // Vertex i is bit i % 8 of byte i / 8; for example vertex 10 is bit 2 of byte 1. A 65
            // × 65 tile has 4225 vertices and needs 529 mask bytes.
            for (int i = 0; i < heights.Count; i++)
            {
                if ((mask[i / 8] & (1 << (i % 8))) != 0)
                {
                    if (__state == null)
                    {
                        __state = new List<KeyValuePair<int, float>>();
                    }
                    // The pinned value is the incoming height plus this component's level and
                    // smooth deltas, taken before the method runs.
                    __state.Add(new KeyValuePair<int, float>(i,
                        heights[i] + __instance.m_levelDelta[i] + __instance.m_smoothDelta[i]));
                }
            }
        }

        /// <summary>
        /// Overwrites the pinned vertices after the method, so nothing done to them during the
        /// apply survives. A null state means no vertex is pinned.
        /// </summary>
        private static void AfterApply(List<float> heights, List<KeyValuePair<int, float>> __state)
        {
            if (__state == null)
            {
                return;
            }
            foreach (KeyValuePair<int, float> pin in __state)
            {
                heights[pin.Key] = pin.Value;
            }
        }

        /// <summary>
        /// Sets the capture target and pokes the map so the patched apply runs and the prefix fills
        /// captured. If that apply has not run by the time Poke returns, captured is still null and
        /// this throws. The finally block clears both fields so applies for other maps capture
        /// nothing.
        /// </summary>
        internal static float[] Baseline(Heightmap map)
        {
            try
            {
                capture = map;
                captured = null;
                map.Poke(0, false);
                if (captured == null || captured.Length != map.m_heights.Count)
                {
                    throw new InvalidOperationException("Terrain baseline is not ready.");
                }
                return captured;
            }
            finally
            {
                capture = null;
                captured = null;
            }
        }

        internal static int Flatten(TerrainComp comp, float[] baseline, Vector3 centre, float radius)
        {
            Heightmap map = comp.m_hmap;
            // Vertices per side are one more than the cell count; for example m_width 64 gives 65
            // × 65 = 4225.
            int width = map.m_width + 1;
            int count = width * width;
            if (!comp.m_initialized || baseline == null || baseline.Length != count)
            {
                throw new InvalidOperationException("Terrain dimensions changed.");
            }

            // Merge with whatever pins are already held; a later run must not lose the vertices
            // an earlier one carved.
            byte[] existing = comp.m_nview.GetZDO().GetByteArray(MaskKey);
            byte[] mask = new byte[(count + 7) / 8];
            if (existing != null && existing.Length == mask.Length)
            {
                Array.Copy(existing, mask, mask.Length);
            }

            // World position of the tile's corner vertex: the tile centre minus half its world
            // size on x and z.
            Vector3 origin = map.transform.position
                - new Vector3(map.m_width * map.m_scale * 0.5f, 0f, map.m_width * map.m_scale * 0.5f);
            // Adds one cell diagonal, so vertices just outside the disc are levelled too. With
            // scale 1 and radius 60 the reach is about 61.41.
            float reach = radius + map.m_scale * Mathf.Sqrt(2f);
            // The target is expressed relative to the tile's own y, the frame the baseline heights
            // use.
            float relative = centre.y - map.transform.position.y;
            int changed = 0;
            for (int row = 0; row < width; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int index = row * width + column;
                    Vector3 point = origin + new Vector3(column * map.m_scale, 0f, row * map.m_scale);
                    float dx = point.x - centre.x;
                    float dz = point.z - centre.z;
                    if (dx * dx + dz * dz > reach * reach)
                    {
                        continue;
                    }
                    // Baseline plus this delta equals the target. For example a baseline of 3.2
                    // and a relative target of 1.0 give a delta of −2.2. The smooth delta is
                    // zeroed so nothing else adds to it.
                    comp.m_levelDelta[index] = relative - baseline[index];
                    comp.m_smoothDelta[index] = 0f;
                    comp.m_modifiedHeight[index] = true;
                    // Sets the vertex's mask bit so BeforeApply pins it from now on.
                    mask[index / 8] |= (byte)(1 << (index % 8));
                    changed++;
                    // Only vertices inside the disc itself are painted as cultivated.
                    Vector3 vertex = map.VertexMaskToWorld(column, row) - centre;
                    if (vertex.x * vertex.x + vertex.z * vertex.z <= radius * radius)
                    {
                        comp.m_modifiedPaint[index] = true;
                        comp.m_paintMask[index] = Heightmap.m_paintMaskCultivated;
                    }
                }
            }
            // Stores the merged mask on the tile's ZDO, records the operation's point and reach,
            // then saves the edited arrays.
            comp.m_nview.GetZDO().Set(MaskKey, mask);
            comp.m_operations++;
            comp.m_lastOpPoint = centre;
            comp.m_lastOpRadius = reach;
            comp.Save(false);
            return changed;
        }

        private static Harmony harmony;
        /// <summary>
        /// Non-null only while Baseline runs; BeforeApply compares each call's map against it.
        /// </summary>
        private static Heightmap capture;
        private static float[] captured;
    }
}
