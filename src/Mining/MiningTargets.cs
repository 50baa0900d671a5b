/*
 * Decides which world prefabs count as mineable ore deposits, then finds, counts and hands them
 * out as jobs to workers bound to a post. Classify builds a per-scene table of eligible prefab
 * hashes. Scan walks the world's per-sector ZDO lists inside the post's radius and keeps eligible
 * deposits and wild chests; underground ones are kept only when a location proxy in range shares
 * their zone. Discover and Count hold those scans and board surveys per post Guid for a
 * radius-dependent time, and Sections reads per-section colliders and health through reflection
 * behind its own per-ZDO cache. Select and CryptJob rank the results against sibling workers'
 * states and return one Job or a reason, and Forget drops every static cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using global::Fenvelor.Diagnostics;
using global::Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class MiningTargets
    {
        /// <summary>
        /// Ceiling on the ZDOs counted across all visited sectors in one scan. A sector's whole
        /// count is added before its objects are looked at, so Scan and Count give up with "Area
        /// too dense to scan" as soon as the running sum passes this.
        /// </summary>
        internal const int MaxScanned = 1000000;

        /// <summary>
        /// Item prefab names that make a drop table ore-bearing. Ordinal comparison, so a name must
        /// match exactly, case included.
        /// </summary>
        internal static readonly HashSet<string> OreItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "CopperOre", "TinOre", "SilverOre", "Obsidian", "IronScrap", "BlackMetalScrap",
            "FlametalOreNew", "IronOre", "GoldOre",
        };

        /// <summary>
        /// Private members of MineRock5, its nested HitArea type and MineRock, found by reflection
        /// once. Each is null when the game type lacks it; the ?. on HitAreaType keeps the two
        /// HitArea fields null instead of throwing when the nested type is missing.
        /// </summary>
        private static readonly FieldInfo Rock5Areas = typeof(MineRock5)
            .GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type HitAreaType = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic);
        private static readonly FieldInfo HitAreaCollider = HitAreaType?.GetField("m_collider",
            BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo HitAreaHealth = HitAreaType?.GetField("m_health",
            BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo RockAreas = typeof(MineRock)
            .GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags Shown = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Reports whether Read can get sections for MineRock5 and MineRock deposits; Read returns
        /// false for those kinds when any of these four members is missing.
        /// </summary>
        internal static bool NativeLayoutKnown
        {
            get
            {
                return Rock5Areas != null && HitAreaCollider != null && HitAreaHealth != null && RockAreas != null;
            }
        }

        /// <summary>
        /// True when any drop entry has an item whose name is in OreItems. A null table, a null
        /// drop list or entries without an item all count as no ore.
        /// </summary>
        internal static bool TableHasOre(DropTable table)
        {
            return table?.m_drops != null
                && table.m_drops.Any(d => d.m_item && OreItems.Contains(d.m_item.name));
        }

        // The pickaxe does damage and nothing else does anything
        internal static bool PickaxeOnly(HitData.DamageModifiers m)
        {
            // Only Immune and Ignore count as stopping a damage type. A Resistant or Weak blunt
            // modifier is not Shielded, so such a rock fails here even when its pickaxe modifier
            // is Normal.
            return !Shielded(m.m_pickaxe)
                && Shielded(m.m_blunt) && Shielded(m.m_slash) && Shielded(m.m_pierce) && Shielded(m.m_chop)
                && Shielded(m.m_fire) && Shielded(m.m_frost) && Shielded(m.m_lightning)
                && Shielded(m.m_poison) && Shielded(m.m_spirit);
        }

        /// <summary>
        /// Shared test for PickaxeOnly: only these two modifier values block a damage type.
        /// </summary>
        private static bool Shielded(HitData.DamageModifier m)
        {
            return m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore;
        }

        /// <summary>
        /// Exclusions by component come first, so a prefab carrying Piece, Container, Character or
        /// a spawner is None even if it also has a rock component. The kinds are then tried in
        /// order MineRock5, MineRock, Destructible, and the first component present decides alone:
        /// a prefab with MineRock5 is never judged on its Destructible.
        /// </summary>
        internal static MiningState.Kind Classify(GameObject prefab)
        {
            if (!prefab) return MiningState.Kind.None;

            // Never touch player-built, stored or living things.
            if (prefab.GetComponent<Piece>() || prefab.GetComponent<WearNTear>()
                || prefab.GetComponent<Container>() || prefab.GetComponent<Character>())
                return MiningState.Kind.None;

            // Spawners are left alone.
            if (prefab.GetComponent<SpawnArea>() || prefab.GetComponent<CreatureSpawner>())
                return MiningState.Kind.None;

            MineRock5 rock5 = prefab.GetComponent<MineRock5>();
            if (rock5)
            {
                // Drops and damages are the rule, not a name
                if (!TableHasOre(rock5.m_dropItems) || !PickaxeOnly(rock5.m_damageModifiers))
                    return MiningState.Kind.None;
                return MiningState.Kind.MineRock5;
            }

            MineRock rock = prefab.GetComponent<MineRock>();
            if (rock)
            {
                if (!TableHasOre(rock.m_dropItems) || !PickaxeOnly(rock.m_damageModifiers))
                    return MiningState.Kind.None;
                return MiningState.Kind.MineRock;
            }

            // A Destructible must itself take only pickaxe damage. Its ore may come from its own
            // DropOnDestroyed or from the MineRock5 it spawns; the spawned rock's damage modifiers
            // are not checked here.
            Destructible destructible = prefab.GetComponent<Destructible>();
            if (!destructible || !PickaxeOnly(destructible.m_damages))
                return MiningState.Kind.None;

            // Ore either drops directly or from the rock it breaks into.
            DropOnDestroyed yield = prefab.GetComponent<DropOnDestroyed>();
            MineRock5 spawned = destructible.m_spawnWhenDestroyed
                ? destructible.m_spawnWhenDestroyed.GetComponent<MineRock5>()
                : null;
            bool fromYield = yield && TableHasOre(yield.m_dropWhenDestroyed);
            bool fromSpawn = spawned && TableHasOre(spawned.m_dropItems);
            if (!fromYield && !fromSpawn)
                return MiningState.Kind.None;
            return MiningState.Kind.Destructible;
        }

        /// <summary>
        /// Appends distinct item names in table order. The 16-entry cap and the duplicate check
        /// apply to the whole list, so names from an earlier call into the same list count toward
        /// both.
        /// </summary>
        private static void Names(DropTable table, List<string> into)
        {
            if (table?.m_drops == null) return;
            foreach (var d in table.m_drops)
            {
                if (!d.m_item || into.Count >= 16 || into.Contains(d.m_item.name)) continue;
                into.Add(d.m_item.name);
            }
        }

        /// <summary>
        /// Clears the list first, so kind None or a missing component leaves it empty. A
        /// Destructible lists its own drops before those of the rock it spawns, both sharing the
        /// 16-name cap.
        /// </summary>
        internal static void DropNames(GameObject target, MiningState.Kind kind, List<string> into)
        {
            into.Clear();
            if (kind == MiningState.Kind.MineRock5)
            {
                Names(target.GetComponent<MineRock5>()?.m_dropItems, into);
                return;
            }
            if (kind == MiningState.Kind.MineRock)
            {
                Names(target.GetComponent<MineRock>()?.m_dropItems, into);
                return;
            }
            if (kind == MiningState.Kind.Destructible)
            {
                Names(target.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, into);
                GameObject spawn = target.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
                Names(spawn ? spawn.GetComponent<MineRock5>()?.m_dropItems : null, into);
            }
        }

        /// <summary>
        /// Any kind other than the two rock kinds, None included, takes the Destructible path.
        /// There the higher of the Destructible's own tier and its spawned rock's tier wins: own 0
        /// and spawned rock 2 gives 2. A missing component gives 0.
        /// </summary>
        internal static int MinToolTier(GameObject target, MiningState.Kind kind)
        {
            if (kind == MiningState.Kind.MineRock5)
                return target.GetComponent<MineRock5>()?.m_minToolTier ?? 0;

            if (kind == MiningState.Kind.MineRock)
                return target.GetComponent<MineRock>()?.m_minToolTier ?? 0;

            Destructible d = target.GetComponent<Destructible>();
            if (!d) return 0;
            MineRock5 spawned =
                d.m_spawnWhenDestroyed ? d.m_spawnWhenDestroyed.GetComponent<MineRock5>() : null;
            return Math.Max(d.m_minToolTier, spawned ? spawned.m_minToolTier : 0);
        }

        /// <summary>
        /// Lookup order: the rock's m_name for the two rock kinds; for a Destructible, its spawned
        /// rock's m_name and then its HoverText. A found name is localized when Localization
        /// exists. A name still empty or still starting with "$" is replaced by a label built from
        /// the drops. FromDrops never returns null or empty, so the 64-character cut is always
        /// safe.
        /// </summary>
        internal static string Name(GameObject target, MiningState.Kind kind)
        {
            string name = kind == MiningState.Kind.MineRock ? target.GetComponent<MineRock>()?.m_name
                      : kind == MiningState.Kind.MineRock5 ? target.GetComponent<MineRock5>()?.m_name : null;

            if (string.IsNullOrEmpty(name) && kind == MiningState.Kind.Destructible)
            {
                GameObject spawn = target.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
                name = spawn ? spawn.GetComponent<MineRock5>()?.m_name : null;
                if (string.IsNullOrEmpty(name))
                    name = target.GetComponent<HoverText>()?.m_text;
            }
            if (!string.IsNullOrEmpty(name) && Localization.m_instance != null)
                name = Localization.m_instance.Localize(name);
            if (string.IsNullOrEmpty(name) || name.StartsWith("$"))
                name = FromDrops(target, kind);
            return name.Length <= 64 ? name : name.Substring(0, 64);
        }

        /// <summary>
        /// Walks MiningOreFilter.Ores in its own order and takes the first ore whose item is among
        /// this deposit's drops. IronScrap gets its own label; other ores lose every " ore" in
        /// their label and gain " deposit", so a label "Copper ore" yields "Copper deposit". No
        /// match gives "Ore deposit".
        /// </summary>
        private static string FromDrops(GameObject target, MiningState.Kind kind)
        {
            List<string> drops = new List<string>();
            DropNames(target, kind, drops);
            // The first listed ore the deposit drops names it.
            MiningOreFilter.Ore ore = MiningOreFilter.Ores.FirstOrDefault(o => drops.Contains(o.Item));
            if (ore != null)
                return ore.Item == "IronScrap" ? "Muddy scrap pile" : ore.Label.Replace(" ore", "") + " deposit";
            return "Ore deposit";
        }

        // Keyed by prefab name hash.  Held while the scene is.
        private static Dictionary<int, MiningState.Kind> eligible;
        /// <summary>
        /// The ZNetScene the table was built from. A different ZNetScene.instance makes Eligible
        /// rebuild.
        /// </summary>
        private static ZNetScene eligibleScene;

        /// <summary>
        /// Returns null while there is no scene or prefab list. Otherwise it reuses the table for
        /// the same scene, or classifies every prefab again. Prefabs whose names hash alike
        /// overwrite each other, the later one winning. MiningVein.Use is called only on a rebuild,
        /// never on a cached return.
        /// </summary>
        internal static Dictionary<int, MiningState.Kind> Eligible()
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene || scene.m_prefabs == null) return null;
            if (eligible != null && eligibleScene == scene) return eligible;

            var built = new Dictionary<int, MiningState.Kind>();
            var dungeonDeposits = new HashSet<int>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (!prefab) continue;
                MiningState.Kind kind = Classify(prefab);
                if (kind == MiningState.Kind.None) continue;
                // Hashing the name is what lets Scan, Count and Select look up a ZDO's GetPrefab()
                // value in this table.
                int hash = prefab.name.GetStableHashCode();
                built[hash] = kind;
                if (MiningVein.IsPrefab(prefab)) dungeonDeposits.Add(hash);
            }
            MiningVein.Use(dungeonDeposits);
            eligible = built;
            eligibleScene = scene;
            return built;
        }

        /// <summary>
        /// Clears the eligibility table, the scan, survey and layout caches, and the dungeon and
        /// crypt state. The next Eligible call rebuilds the table and calls MiningVein.Use again.
        /// </summary>
        internal static void Forget()
        {
            eligible = null;
            eligibleScene = null;
            caches.Clear();
            surveys.Clear();
            layouts.Clear();
            MiningDungeon.Forget();
            MiningCrypt.Forget();
        }

        /// <summary>
        /// An entrance in range whose dungeon holds ore, by zone and position. Count gathers at
        /// most MaxCrypts of them into Survey.Crypts.
        /// </summary>
        internal sealed class Crypt
        {
            internal Vector2s Zone;
            internal Vector3 At;
        }

        // What a post's board shows about the deposits in its range.
        internal sealed class Survey
        {
            /// <summary>
            /// Every eligible, unsealed, unfinished surface deposit in range. Skipped, gated and
            /// locked deposits are counted here as well as in their own fields.
            /// </summary>
            internal int Deposits;
            internal int Locked;
            /// <summary>
            /// Lowered with Math.Min to the smallest tier any locked deposit needs. It stays at
            /// int.MaxValue when nothing is locked.
            /// </summary>
            internal int LockedTier = int.MaxValue;
            internal int Dungeons;
            internal int DungeonsCleared;
            internal bool ToolKnown;
            internal bool Warded;
            internal string Problem;
            internal string DungeonNote;
            /// <summary>
            /// Filled only when this instance is the server; it stays 0 on clients.
            /// </summary>
            internal int Unbuilt;
            internal int Gated;
            /// <summary>
            /// Holds the first gate reason only; later gated deposits just raise Gated.
            /// </summary>
            internal string GatedReason;
            internal string DungeonsGated;
            internal int Skipped;
            internal readonly List<Crypt> Crypts = new List<Crypt>();
        }

        /// <summary>
        /// One post's scan result. It is reused while Time.unscaledTime is before Until and the
        /// radius asked for equals Radius exactly.
        /// </summary>
        private sealed class Cache
        {
            internal float Until;
            internal float Radius;
            internal string Problem;
            internal readonly List<ZDO> Deposits = new List<ZDO>();
            internal readonly List<ZDO> Chests = new List<ZDO>();
        }

        private sealed class SurveyCache
        {
            internal float Until;
            internal float Radius;
            internal Survey Survey;
        }

        /// <summary>
        /// Cached sections of one ZDO. It is valid only for the same GameObject instance, the same
        /// ZDO DataRevision and before Until.
        /// </summary>
        private sealed class Layout
        {
            internal GameObject Target;
            internal uint Revision;
            internal float Until;
            internal bool Readable;
            internal readonly List<Section> Sections = new List<Section>();
        }

        /// <summary>
        /// Both dictionaries are keyed by post Guid. cacheManager is the ZDOMan their contents came
        /// from, and a different ZDOMan.instance clears them.
        /// </summary>
        private static readonly Dictionary<Guid, Cache> caches = new Dictionary<Guid, Cache>();
        private static readonly Dictionary<Guid, SurveyCache> surveys = new Dictionary<Guid, SurveyCache>();
        private static ZDOMan cacheManager;
        internal const float ScanSeconds = 5f;
        /// <summary>
        /// Layout cache keyed by ZDO id. Once MaxLayouts entries are held, the whole dictionary is
        /// cleared; no single entry is evicted.
        /// </summary>
        private static readonly Dictionary<ZDOID, Layout> layouts =
            new Dictionary<ZDOID, Layout>();
        private static ZDOMan layoutManager;
        internal const float LayoutSeconds = 5f;
        internal const int MaxLayouts = 256;
        /// <summary>
        /// Metres by which a worker must be closer to a strike point to take it from a moving
        /// sibling. If the sibling is 30 m away, this worker must be under 20 m.
        /// </summary>
        internal const float TakeOverMargin = 10f;
        /// <summary>
        /// Height of the box a Visit job reaches above the deposit's position.
        /// </summary>
        internal const float VisitHeight = 4f;
        internal const int MaxCrypts = 32;
        internal const string UnloadedReason = "Waiting for a deposit to load";

        /// <summary>
        /// Returns the cached deposits when the entry is unexpired and was made for the same
        /// radius. Otherwise it clears all 64 entries if full, stores the new entry before
        /// scanning, and sets the deadline from the time before the scan. A failure message is
        /// cached too and repeats until expiry. The returned list is the cached one, so callers
        /// share it.
        /// </summary>
        internal static List<ZDO> Discover(Guid post, Vector3 anchor, float radius, out string problem)
        {
            if (cacheManager != ZDOMan.instance) { caches.Clear(); cacheManager = ZDOMan.instance; }
            Cache value;
            if (caches.TryGetValue(post, out value) && Time.unscaledTime < value.Until
                && value.Radius == radius)
            {
                problem = value.Problem;
                return value.Deposits;
            }
            if (caches.Count >= 64) caches.Clear();
            value = new Cache { Until = Time.unscaledTime + CacheSeconds(radius), Radius = radius };
            caches[post] = value;
            value.Problem = Scan(anchor, radius, value.Deposits, value.Chests);
            problem = value.Problem;
            return value.Deposits;
        }

        // Underground points are measured from their dungeon's anchor when it is known.
        internal static bool InRange(Vector3 anchor, Vector3 point, float radius)
        {
            if (!MiningDungeon.Interior(point))
                return (point - anchor).sqrMagnitude <= radius * radius;
            MiningDungeon.Report report = MiningDungeon.Inspect(ZoneSystem.GetZone(point));
            if (!report.Located)
                return Utils.DistanceXZ(point, anchor) <= radius;
            return (report.Anchor - anchor).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Chests from the post's last Discover scan, whether or not that scan has expired. It
        /// returns a fresh empty list when the post has never been scanned.
        /// </summary>
        internal static List<ZDO> Chests(Guid post)
        {
            Cache value;
            if (!caches.TryGetValue(post, out value)) return new List<ZDO>();
            return value.Chests;
        }

        // Wider radii cover more sectors, so their scans are held longer.
        internal static float CacheSeconds(float radius)
        {
            int sectors = 2 * Mathf.CeilToInt(Mathf.Max(0f, radius) / 64f) + 1;
            return ScanSeconds * Mathf.Max(1f, sectors * sectors / 25f);
        }

        /// <summary>
        /// One hittable part of a deposit. Index is its position in the component's hit-area list,
        /// or 0 for a Destructible. Alive means its health is above zero.
        /// </summary>
        internal sealed class Section
        {
            internal int Index;
            internal Collider Collider;
            internal Bounds Bounds;
            internal bool Alive;
        }

        /// <summary>
        /// Shared buffer for SectionAt. It is cleared on every call, so a Section it handed out
        /// stays valid but the list does not.
        /// </summary>
        private static readonly List<Section> scratch = new List<Section>();

        /// <summary>
        /// Null when the layout can't be read or the index falls outside the section list.
        /// </summary>
        internal static Section SectionAt(GameObject target, MiningState.Kind kind, ZDO zdo, int index)
        {
            return Sections(target, kind, zdo, scratch) && index >= 0 && index < scratch.Count
                ? scratch[index] : null;
        }

        // Drops the cached scan and survey of one post.
        internal static void Rescan(ZDO post)
        {
            Guid id;
            if (post != null && FarmStorage.Identity(post, "fenvelor.mining.post.v1", out id))
            { caches.Remove(id); surveys.Remove(id); }
        }

        /// <summary>
        /// Returns null on success or a message on failure; both lists are cleared first either
        /// way. It walks every zone in the square around the anchor. Surface deposits must lie
        /// inside the sphere of the radius. Proxies outside dungeons mark their zone as entered.
        /// Wild chests and interior deposits are held back and admitted only when their zone was
        /// marked. Interior deposits are never distance-checked themselves.
        /// </summary>
        internal static string Scan(Vector3 anchor, float radius, List<ZDO> into,
            List<ZDO> chests = null)
        {
            into.Clear();
            chests?.Clear();
            HashSet<int> chestPrefabs = chests != null ? MiningChests.Prefabs() : null;
            List<ZDO> chestCandidates = new List<ZDO>();
            ZDOMan manager = ZDOMan.instance;
            var known = Eligible();
            // NaN is rejected explicitly because both radius <= 0 and radius > 1000 are false for
            // NaN. Valid radii are above 0 and at most 1000.
            if (manager?.m_objectsBySector == null || known == null
                || !FarmCensus.Point(anchor).IsValid
                || float.IsNaN(radius) || radius <= 0f || radius > 1000f)
                return "World database unavailable";

            Vector2s low = ZoneSystem.GetZone(anchor - new Vector3(radius, 0f, radius));
            Vector2s high = ZoneSystem.GetZone(anchor + new Vector3(radius, 0f, radius));
            float range = radius * radius;
            int scannedBudget = 0;
            var seenSectors = new HashSet<uint>();
            int proxyPrefab = ProxyPrefab;
            var crossed = new HashSet<Vector2s>();
            var underground = new List<ZDO>();
            for (int x = low.x; x <= high.x; x++)
            for (int y = low.y; y <= high.y; y++)
            {
                // Index 0 and indices past the array are skipped. seenSectors stops a sector from
                // being read twice when two zones map to the same index.
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                if (sector == 0 || (ulong)sector >= (ulong)manager.m_objectsBySector.Length
                    || !seenSectors.Add(sector))
                    continue;
                List<ZDO> objects = manager.m_objectsBySector[(int)sector];
                if (objects == null) continue;
                scannedBudget += objects.Count;
                if (scannedBudget > MaxScanned)
                    return "Area too dense to scan";

                foreach (ZDO item in objects)
                {
                    if (item == null) continue;
                    Vector3 position = item.GetPosition();
                    int prefab = item.GetPrefab();

                    if (prefab == proxyPrefab)
                    {
                        // The overworld mouth, not a marker inside the dungeon.
                        if (MiningDungeon.Interior(position)) continue;
                        if ((position - anchor).sqrMagnitude > range) continue;
                        crossed.Add(item.GetSector());
                        continue;
                    }
                    // The chest test comes before the eligibility lookup, so a prefab that is both
                    // a chest and an eligible deposit is treated only as a chest. Chests are not
                    // distance-checked.
                    if (chestPrefabs != null && chestPrefabs.Contains(prefab))
                    { if (MiningChests.Wild(item)) chestCandidates.Add(item); continue; }

                    if (!known.ContainsKey(prefab)) continue;
                    if (MiningDungeon.Interior(position)) { underground.Add(item); continue; }
                    if ((position - anchor).sqrMagnitude > range) continue;

                    into.Add(item);
                }
            }
            // Underground deposits and chests count only where an entrance in range leads to their zone.
            foreach (ZDO item in underground)
                if (crossed.Contains(item.GetSector())) into.Add(item);
            if (chests != null) foreach (ZDO item in chestCandidates)
                if (crossed.Contains(item.GetSector())) chests.Add(item);
            return null;
        }

        /// <summary>
        /// Hash of the zone system's location-proxy prefab name, or of "LocationProxy" when there
        /// is no zone system or prefab. It is recomputed on each read.
        /// </summary>
        internal static int ProxyPrefab
        {
            get
            {
                GameObject proxy = ZoneSystem.instance ? ZoneSystem.instance.m_locationProxyPrefab : null;
                return (proxy ? proxy.name : "LocationProxy").GetStableHashCode();
            }
        }

        /// <summary>
        /// Unity reports empty bounds for a disabled collider or one on an inactive object. Such
        /// colliders get a half-metre cube at their transform, so they still have a usable centre
        /// and height.
        /// </summary>
        private static Bounds BoundsOf(Collider collider)
        {
            return collider.enabled && collider.gameObject.activeInHierarchy
                ? collider.bounds : new Bounds(collider.transform.position, Vector3.one * 0.5f);
        }

        // Held per ZDO while its instance and data revision stay the same.
        internal static bool Sections(GameObject target, MiningState.Kind kind, ZDO zdo, List<Section> into)
        {
            // A null ZDO skips the cache entirely. The cache is cleared when ZDOMan.instance
            // changes. On a hit or miss, into receives the cached Section objects themselves, so
            // changing one changes the cache. An unreadable result is cached too and keeps
            // returning false until it expires.
            into.Clear();
            if (!target) return false;
            if (zdo == null) return Read(target, kind, zdo, into);
            if (layoutManager != ZDOMan.instance) { layouts.Clear(); layoutManager = ZDOMan.instance; }
            float now = Time.unscaledTime;
            Layout cached;
            if (layouts.TryGetValue(zdo.m_uid, out cached) && cached.Target == target
                && cached.Revision == zdo.DataRevision && now < cached.Until)
            { into.AddRange(cached.Sections); return cached.Readable; }
            if (layouts.Count >= MaxLayouts) layouts.Clear();
            cached = new Layout { Target = target, Revision = zdo.DataRevision,
                Until = now + LayoutSeconds };
            cached.Readable = Read(target, kind, zdo, cached.Sections);
            layouts[zdo.m_uid] = cached;
            into.AddRange(cached.Sections);
            return cached.Readable;
        }

        /// <summary>
        /// Rebuilds the section list of one deposit from its live components. Any missing collider
        /// makes the whole read return false, leaving the sections added so far in the list.
        /// </summary>
        private static bool Read(GameObject target, MiningState.Kind kind, ZDO zdo, List<Section> into)
        {
            into.Clear();
            if (!target) return false;

            if (kind == MiningState.Kind.MineRock5)
            {
                MineRock5 rock = target.GetComponent<MineRock5>();
                if (!rock) return false;
                var areas = Rock5Areas?.GetValue(rock) as IList;
                if (areas == null || HitAreaCollider == null || HitAreaHealth == null) return false;
                float[] decoded;
                // Saved health comes from the ZDO's health string. It is used only when it decodes
                // to exactly one value per hit area: five saved values for a six-area rock fall
                // back to the component's own health for every area.
                float[] saved = MiningStrike.DecodeHealth(zdo?.GetString(ZDOVars.s_health, ""), out decoded)
                    && decoded.Length == areas.Count ? decoded : null;

                for (int i = 0; i < areas.Count; i++)
                {
                    Collider collider = HitAreaCollider.GetValue(areas[i]) as Collider;
                    if (!collider) return false;
                    float health = saved != null ? saved[i] : (float)HitAreaHealth.GetValue(areas[i]);
                    into.Add(new Section { Index = i, Collider = collider,
                        Bounds = BoundsOf(collider), Alive = health > 0f });
                }
                return true;
            }

            if (kind == MiningState.Kind.MineRock)
            {
                MineRock rock = target.GetComponent<MineRock>();
                if (!rock) return false;
                Collider[] areas = RockAreas?.GetValue(rock) as Collider[];
                if (areas == null) return false;
                // A MineRock keeps one ZDO float per area, named "Health0", "Health1" and so on. A
                // missing value or a missing ZDO counts as full health.
                float full = MiningStrike.FullHealth(target, kind);
                for (int i = 0; i < areas.Length; i++)
                {
                    if (!areas[i]) return false;
                    float x = zdo?.GetFloat("Health" + i, full) ?? full;
                    into.Add(new Section { Index = i, Collider = areas[i],
                        Bounds = BoundsOf(areas[i]), Alive = x > 0f });
                }
                return true;
            }

            // A Destructible is one section: its first non-trigger collider, inactive children
            // included, with health from the ZDO's health value or full health.
            if (kind != MiningState.Kind.Destructible || !target.GetComponent<Destructible>()) return false;
            {
                Collider collider = target.GetComponentsInChildren<Collider>(true)
                    .FirstOrDefault(c => !c.isTrigger);
                if (!collider) return false;
                float full = MiningStrike.FullHealth(target, kind);
                into.Add(new Section { Index = 0, Collider = collider, Bounds = BoundsOf(collider),
                    Alive = (zdo?.GetFloat(ZDOVars.s_health, full) ?? full) > 0f });
                return true;
            }
        }

        /// <summary>
        /// Counts, per deposit, the living siblings heading to it. A sibling with an open non-loose
        /// job counts toward that job's deposit, otherwise toward its LastDeposit. Two siblings on
        /// A and one whose last deposit was B give {A: 2, B: 1}.
        /// </summary>
        internal static Dictionary<ZDOID, int> Loads(ZDO post, MiningState s)
        {
            var load = new Dictionary<ZDOID, int>();
            foreach (var (_, other) in Siblings(post, s))
            {
                // The deposit being approached is the open section's when there is one
                ZDOID target = other.Current != null && !MiningExcavation.IsLoose(other.Current.Section)
                    ? other.Current.Deposit : other.LastDeposit;
                if (target == ZDOID.None) continue;
                load[target] = load.TryGetValue(target, out int c) ? c + 1 : 1;
            }
            return load;
        }

        /// <summary>
        /// Collects the (deposit, section) pairs that siblings hold with open, non-loose jobs. When
        /// a movable dictionary is passed, a pair whose holder is Movable and whose worker ZDO is
        /// found, and which this worker is at least TakeOverMargin closer to, goes into movable
        /// under that sibling's worker id instead of into taken.
        /// </summary>
        internal static HashSet<(ZDOID, int)> Taken(ZDO post, MiningState s,
            Vector3 workerPos = default, Dictionary<(ZDOID, int), Guid> movable = null)
        {
            var taken = new HashSet<(ZDOID, int)>();
            foreach (var (sibling, other) in Siblings(post, s))
            {
                if (other.Current == null || MiningExcavation.IsLoose(other.Current.Section)) continue;
                var key = (other.Current.Deposit, other.Current.Section);
                ZDO passerby = movable != null && Movable(other) ? MiningRecord.Worker(sibling, other) : null;
                if (passerby != null && TakesOver(other.Current.Center, workerPos, passerby.GetPosition()))
                    movable[key] = other.Worker;
                else taken.Add(key);
            }
            return taken;
        }

        // Only travel toward an open section above ground can be taken over;
        // work already under way, chests and dungeon work stay with their worker.
        internal static bool Movable(MiningState other)
        {
            return other.Phase == MiningState.Step.Travel && other.Current?.Stage == MiningState.Stage.Candidate
                && (MiningExcavation.IsSection(other.Current.Section) || MiningExcavation.IsExcavation(other.Current.Section))
                && !MiningChests.Is(other.Current.Section) && !MiningDungeon.Interior(other.Current.Center);
        }

        // Measured from the strike point itself, not from where work would begin.
        internal static bool TakesOver(Vector3 task, Vector3 mine, Vector3 theirs)
        {
            // Example: task 30 m from theirs. Mine at 19 m gives 29 < 30, true; mine at 20 m gives
            // 30, not less, false.
            return (mine - task).magnitude + TakeOverMargin < (theirs - task).magnitude;
        }

        /// <summary>
        /// True when a living sibling on the same deposit and section is strictly closer to the
        /// strike centre, or equally close with a lower Worker id, so exactly one of two tied
        /// workers yields. It compares squared distances with no margin, unlike TakesOver.
        /// </summary>
        internal static bool TakenOver(ZDO post, MiningState s, Vector3 workerPos)
        {
            MiningState.Job mine = s.Current;
            if (mine == null) return false;
            // Judged against the strike point, not the worker: two running at the same
            // pair would otherwise each look closest once they have drawn level.
            float mineRange = (workerPos - mine.Center).sqrMagnitude;
            foreach (var (sibling, other) in Siblings(post, s))
            {
                if (other.Current == null) continue;
                if (other.Current.Deposit != mine.Deposit || other.Current.Section != mine.Section) continue;
                ZDO theirs = MiningRecord.Worker(sibling, other);
                if (theirs == null) continue;
                float theirRange = (theirs.GetPosition() - mine.Center).sqrMagnitude;
                // Equal range goes to the lower worker id.
                if (theirRange < mineRange || (theirRange == mineRange
                        && other.Worker.CompareTo(s.Worker) < 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields each other slot's state, skipping empty slots, this worker's own state and
        /// states that are not Living. Each enumeration reads the slots afresh.
        /// </summary>
        private static IEnumerable<(ZDO, MiningState)> Siblings(ZDO post, MiningState s)
        {
            foreach (ZDO sibling in MiningRecord.Slots(post))
            {
                MiningState other = MiningRecord.Peek(sibling);
                if (other == null || other.Worker == s.Worker || !other.Living) continue;
                yield return (sibling, other);
            }
        }

        // Counts for the board, independent of any worker.
        internal static Survey Count(ZDO post)
        {
            // Returns a fresh problem survey, not cached, when the post has no identity. Otherwise
            // the survey entry is stored before any checks, so a "World database unavailable" or
            // "Area too dense" survey is returned until it expires.
            Guid id;
            if (post == null || !FarmStorage.Identity(post, "fenvelor.mining.post.v1", out id))
                return new Survey { Problem = "Shrine unavailable" };
            if (cacheManager != ZDOMan.instance) { caches.Clear(); surveys.Clear(); cacheManager = ZDOMan.instance; }

            Vector3 anchor = post.GetPosition();
            float radius = MiningPost.Radius(post);
            float range = radius * radius;
            SurveyCache cached;
            if (surveys.TryGetValue(id, out cached)
                && Time.unscaledTime < cached.Until && cached.Radius == radius)
                return cached.Survey;
            if (surveys.Count >= 64) surveys.Clear();
            var counted = new Survey();
            surveys[id] = new SurveyCache { Until = Time.unscaledTime + CacheSeconds(radius),
                Radius = radius, Survey = counted };

            ZDOMan manager = ZDOMan.instance;
            var known = Eligible();
            if (manager?.m_objectsBySector == null || known == null || !ZNetScene.instance
                || !FarmCensus.Point(anchor).IsValid)
            { counted.Problem = "World database unavailable"; return counted; }

            ItemDrop.ItemData tool = MiningPost.ReadTool(post);
            counted.ToolKnown = tool != null;
            counted.Warded = false;
            HashSet<string> skipped = MiningOreFilter.Skipped(post);
            // Passed to MiningStrike.ToolAllowed together with the tool and world levels.
            bool finalized = ZoneSystem.instance
                && ZoneSystem.instance.GetGlobalKey((GlobalKeys)29);
            // Never on a client: there it would see only the loaded part of the world.
            if (ZNet.instance && ZNet.instance.IsServer() && ZoneSystem.instance)
            {
                ZoneSystem zones = ZoneSystem.instance;
                counted.Unbuilt = MiningGround.Unbuilt(anchor, radius,
                    zone => zones.IsZoneGenerated(zone));
            }

            int proxyPrefab = ProxyPrefab;
            var dungeonZones = new HashSet<Vector2s>();
            var crossed = new HashSet<Vector2s>();
            Vector2s low = ZoneSystem.GetZone(anchor - new Vector3(radius, 0f, radius));
            Vector2s high = ZoneSystem.GetZone(anchor + new Vector3(radius, 0f, radius));
            int scannedBudget = 0;
            var seenSectors = new HashSet<uint>();
            for (int x = low.x; x <= high.x; x++)
            for (int y = low.y; y <= high.y; y++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                if (sector == 0 || (ulong)sector >= (ulong)manager.m_objectsBySector.Length
                    || !seenSectors.Add(sector))
                    continue;
                List<ZDO> objects = manager.m_objectsBySector[(int)sector];
                if (objects == null) continue;
                scannedBudget += objects.Count;
                if (scannedBudget > MaxScanned)
                { counted.Problem = "Area too dense to scan"; return counted; }
                foreach (ZDO item in objects)
                {
                    if (item == null || !item.IsValid()) continue;
                    int prefab = item.GetPrefab();
                    Vector3 position = item.GetPosition();

                    if (prefab == proxyPrefab)
                    {
                        // Proxies at height 3000 or above are skipped, so only entrances at or
                        // below that height mark a zone as entered. Count uses this height test
                        // where Scan uses MiningDungeon.Interior.
                        if (position.y >= 3000f) continue;
                        if ((position - anchor).sqrMagnitude > range) continue;
                        crossed.Add(item.GetSector());
                        // Crypts stops growing at MaxCrypts, but later entrances still mark their
                        // zones in crossed.
                        if (MiningDungeon.HoldsOre(item) && counted.Crypts.Count < MaxCrypts)
                            counted.Crypts.Add(new Crypt { Zone = item.GetSector(), At = position });
                        continue;
                    }

                    MiningState.Kind kind;
                    if (!known.TryGetValue(prefab, out kind)) continue;
                    // Filters run in order: sealed Destructibles, finished veins, deposits above
                    // 3000 (recorded only as dungeon zones), then distance. Only what passes all
                    // four reaches Deposits.
                    if (kind == MiningState.Kind.Destructible && item.GetBool(MiningExcavation.SealKey(item), false)) continue;
                    if (MiningVein.Finished(item)) continue;
                    if (position.y > 3000f) { dungeonZones.Add(item.GetSector()); continue; }
                    if ((position - anchor).sqrMagnitude > range) continue;

                    counted.Deposits++;
                    if (!MiningOreFilter.Allows(skipped, prefab)) { counted.Skipped++; continue; }
                    string reason;
                    bool transient;
                    // The second argument is true only until a reason has been captured, so only
                    // the first gated deposit is asked for one.
                    if (!MiningGate.Open(prefab, counted.GatedReason == null, out reason, out transient))
                    { counted.Gated++; counted.GatedReason = counted.GatedReason ?? reason; continue; }
                    // Without a known tool, lock state can't be judged, so Locked and LockedTier
                    // stay untouched.
                    if (tool == null) continue;
                    GameObject target = ZNetScene.instance.GetPrefab(prefab);
                    int needed = target ? MinToolTier(target, kind) : 0;
                    if (MiningStrike.ToolAllowed(needed, tool.m_shared.m_toolTier,
                            tool.m_worldLevel, Game.m_worldLevel, finalized)) continue;
                    counted.Locked++;
                    counted.LockedTier = Math.Min(counted.LockedTier, needed);
                }
            }
            // Each dungeon zone is counted once, and only when an entrance in range opened into
            // it. Only the first gate blocker and the first dungeon note are kept.
            foreach (Vector2s zone in dungeonZones)
            {
                if (!crossed.Contains(zone)) continue;
                counted.Dungeons++;
                string blocker;
                if (counted.DungeonsGated == null
                    && !MiningGate.Open(MiningGate.Crypt, counted.DungeonsGated == null, out blocker, out _))
                    counted.DungeonsGated = blocker;
                MiningDungeon.Report report = MiningDungeon.Inspect(zone);
                if (report.Open(counted.Warded)) counted.DungeonsCleared++;
                else counted.DungeonNote = counted.DungeonNote ?? report.Blocker(counted.Warded);
            }
            return counted;
        }

        // Unloaded deposits in range that the given tool could mine, nearest first.
        internal static List<ZDO> Candidates(ZDO post, ItemDrop.ItemData tool, int count)
        {
            var found = new List<ZDO>();
            Guid id;
            if (post == null || tool == null || count <= 0 || !ZNetScene.instance
                || !FarmStorage.Identity(post, "fenvelor.mining.post.v1", out id))
                return found;
            Vector3 anchor = post.GetPosition();
            List<ZDO> all = Discover(id, anchor, MiningPost.Radius(post), out string problem);
            var known = Eligible();
            if (problem != null || known == null) return found;
            bool finalized = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey((GlobalKeys)29);
            bool warded = false;
            HashSet<string> skipped = MiningOreFilter.Skipped(post);
            foreach (var zdo in all.Where(z => z != null && z.IsValid()).OrderBy(z => MiningDungeon.Distance(z.GetPosition(), anchor)))
            {
                if (ZNetScene.instance.HaveInstance(zdo)) continue;
                if (!known.TryGetValue(zdo.GetPrefab(), out var kind)) continue;
                if (kind == MiningState.Kind.Destructible && zdo.GetBool(MiningExcavation.SealKey(zdo), false)) continue;
                if (MiningVein.Finished(zdo)) continue;
                if (!MiningGate.Open(zdo.GetPrefab(), false, out _, out _)) continue;
                if (!MiningOreFilter.Allows(skipped, zdo.GetPrefab())) continue;
                if (MiningDungeon.Interior(zdo.GetPosition())
                    && !MiningDungeon.Inspect(ZoneSystem.GetZone(zdo.GetPosition())).Open(warded))
                    continue;
                GameObject target = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (!target || !MiningStrike.ToolAllowed(
                        MinToolTier(target, kind), tool.m_shared.m_toolTier,
                        tool.m_worldLevel, Game.m_worldLevel, finalized)) continue;
                found.Add(zdo);
                if (found.Count >= count) break;
            }
            return found;
        }

        internal static MiningState.Job Select(ZDO post, MiningState s, Vector3 workerPos,
            ItemDrop.ItemData tool, float radius, long now, out string reason, out bool transient,
            ZDOID only = default)
        {
            using RuntimePerformance.Sample sample = new RuntimePerformance.Sample(RuntimePerformance.Loop.MiningSearch);
            // Default reason, kept when nothing below sets a better one; the search timing sample
            // is disposed when the method returns.
            reason = "No eligible deposit within " + radius.ToString("0") + " m";
            transient = false;
            // Cleared at the start of every search, before any early return.
            MiningRenewal.Clear();
            Guid key;
            if (post == null || tool == null
                || !FarmStorage.Identity(post, "fenvelor.mining.post.v1", out key))
            { reason = "Shrine unavailable"; return null; }
            List<ZDO> found = Discover(key, post.GetPosition(), radius, out string scanProblem);
            if (scanProblem != null) { reason = scanProblem; return null; }
            var known = Eligible();
            if (known == null) { reason = "Prefab table unavailable"; return null; }
            bool finalized = ZoneSystem.instance
                && ZoneSystem.instance.GetGlobalKey((GlobalKeys)29);

            int bestNeeded = int.MaxValue;
            string tierName = null;
            string waiting = null;
            string problem = null;
            bool unloaded = false;
            string gated = null;
            bool gatePending = false;
            HashSet<string> skipped = MiningOreFilter.Skipped(post);
            bool onlyFiltered = false;
            var movable = new Dictionary<(ZDOID, int), Guid>();
            var fixes = new List<Section>();
            Dictionary<ZDOID, int> load = Loads(post, s);
            // Taken also fills movable, so sections a moving sibling could give up stay selectable
            // through the free check below.
            HashSet<(ZDOID, int)> taken = Taken(post, s, workerPos, movable);
            ZNetScene scene = ZNetScene.instance;
            bool wardWarm = false;
            // A single target inside a crypt widens to every deposit of that crypt's zone.
            ZDO old = only == ZDOID.None ? null : ZDOMan.instance?.GetZDO(only);
            bool onlyCrypt = old != null && MiningDungeon.Interior(old.GetPosition());
            var onlyZone = onlyCrypt ? ZoneSystem.GetZone(old.GetPosition()) : default(Vector2s);
            bool insideCrypt = MiningDungeon.Interior(workerPos);
            Vector2s workerZone = ZoneSystem.GetZone(workerPos);

            // The deposit in hand (or the crypt the worker stands in) first, then the
            // least crowded, then loaded ones, then the nearest.
            var ordered = found.Where(z => z != null && z.IsValid()
                && (only == ZDOID.None || z.m_uid == only || (onlyCrypt
                    && MiningDungeon.Interior(z.GetPosition())
                    && ZoneSystem.GetZone(z.GetPosition()) == onlyZone)))
                .OrderBy(z => z.m_uid != s.LastDeposit
                    && !(insideCrypt && MiningDungeon.Interior(z.GetPosition())
                        && ZoneSystem.GetZone(z.GetPosition()) == workerZone) ? 1 : 0)
                .ThenBy(z => load.TryGetValue(z.m_uid, out int c) ? c : 0)
                .ThenBy(z => scene && scene.HaveInstance(z) ? 0 : 1)
                .ThenBy(z => {
                    float d = MiningDungeon.Distance(z.GetPosition(),
                        workerPos);
                    return d * d;
                }).ToList();
            var sectorSeen = new HashSet<Vector2s>();
            foreach (ZDO zdo in ordered)
            {
                MiningState.Kind kind;
                if (!known.TryGetValue(zdo.GetPrefab(), out kind)) continue;
                string fault;
                bool pending;
                // Only the first gate fault is asked for. Any pending gate makes the final answer
                // transient.
                if (!MiningGate.Open(zdo.GetPrefab(), gated == null, out fault, out pending)) { gated = gated ?? fault; gatePending |= pending; continue; }
                if (!MiningOreFilter.Allows(skipped, zdo.GetPrefab())) { onlyFiltered = true; continue; }
                if (kind == MiningState.Kind.Destructible && zdo.GetBool(MiningExcavation.SealKey(zdo), false))
                {
                    GameObject buried = scene ? scene.GetPrefab(zdo.GetPrefab()) : null;
                    problem = problem ?? "Can't dig down to " + (buried ? Name(buried, kind) : "a buried deposit") + " — left alone";
                    continue;
                }
                bool vein = MiningVein.Is(zdo);
                if (vein && MiningVein.Finished(zdo))
                {
                    if (MiningVein.Diving(zdo))
                    {
                        GameObject sinking = scene ? scene.GetPrefab(zdo.GetPrefab()) : null;
                        problem = problem ?? MiningVein.Sinking(sinking ? Name(sinking, kind) : null);
                    }
                    continue;
                }
                // A crypt zone is handled once, by CryptJob over the whole ordered list; the
                // zone's later deposits are skipped through sectorSeen. A closed dungeon records
                // only the first problem, and a missing entrance counts as unloaded.
                if (MiningDungeon.Interior(zdo.GetPosition()))
                {
                    Vector2s place = ZoneSystem.GetZone(zdo.GetPosition());
                    if (!sectorSeen.Add(place)) continue;
                    MiningDungeon.Report report = MiningDungeon.Inspect(place);
                    if (!report.Open(wardWarm))
                    { problem = problem ?? (wardWarm
                            ? "Dungeon not open: " : "Dungeon not cleared: ")
                            + report.Blocker(wardWarm); continue; }
                    MiningDungeon.Gateway gateway;
                    if (!MiningDungeon.Entrance(place, out gateway))
                    { unloaded = true; continue; }
                    MiningState.Job result = CryptJob(place, gateway.LandInside, ordered, Chests(key), s, tool, finalized,
                        workerPos, now, taken, load, skipped, ref bestNeeded, ref tierName, ref waiting,
                        ref problem, ref unloaded);
                    if (result == null) continue;
                    return result;
                }
                GameObject target = scene ? scene.FindInstance(zdo.m_uid) : null;
                if (!target)
                {
                    unloaded = true;
                    // An unloaded deposit the tool can mine is visited so that it loads.
                    if (only != ZDOID.None || !scene || s.IsSkipped(zdo.m_uid, 20001, now)) continue;
                    GameObject visited = scene.GetPrefab(zdo.GetPrefab());
                    if (!visited) continue;
                    int tierRequired = MinToolTier(visited, kind);
                    if (!MiningStrike.ToolAllowed(tierRequired, tool.m_shared.m_toolTier,
                            tool.m_worldLevel, Game.m_worldLevel, finalized))
                    { if (tierRequired < bestNeeded) { bestNeeded = tierRequired; tierName = Name(visited, kind); } continue; }
                    return Visit(zdo, visited, kind);
                }
                int needed = MinToolTier(target, kind);
                if (!MiningStrike.ToolAllowed(needed, tool.m_shared.m_toolTier, tool.m_worldLevel,
                        Game.m_worldLevel, finalized))
                { if (needed < bestNeeded) { bestNeeded = needed; tierName = Name(target, kind); } continue; }
                // An unreadable layout is passed over silently.
                if (!Sections(target, kind, zdo, fixes)) continue;
                // A dug-out vein is sealed by its owner and left alone.
                if (vein && MiningVein.MinedOut(fixes,
                        new Func<Vector3, float>(MiningExcavation.Surface)))
                { if (zdo.GetOwner() == ZNet.GetUID()) zdo.Set(MiningExcavation.SealKey(zdo), true); continue; }
                if (!fixes.Any(x => x.Alive)) continue;

                List<MiningReservation.Entry> reserved = MiningReservation.Read(zdo);
                ZDOID deposit = zdo.m_uid;
                // A section is free when its reservation allows this worker, with a movable
                // sibling treated as its owner, when no sibling holds it and when this worker
                // hasn't recently skipped it.
                Func<int, bool> free = section =>
                {
                    Guid passerby;
                    Guid owner = movable.TryGetValue((deposit, section), out passerby)
                        ? passerby : Guid.Empty;
                    return MiningReservation.Free(reserved, section, s.Worker, now, owner)
                        && !taken.Contains((deposit, section))
                        && !s.IsSkipped(deposit, section, now);
                };
                var basis = new MiningState.Job { Deposit = deposit,
                    DepositPrefab = zdo.GetPrefab(),
                    DepositPosition = zdo.GetPosition(),
                    DepositName = Name(target, kind), Kind = kind };
                // Records which sibling, if any, the chosen section is taken from; Guid.Empty
                // otherwise.
                Func<MiningState.Job, MiningState.Job> stage = job =>
                {
                    Guid owner;
                    job.TakenFrom = movable.TryGetValue((deposit, job.Section), out owner)
                        ? owner : Guid.Empty;
                    return job;
                };
                DropNames(target, kind, basis.Drops);

                // A pending excavation hands out its nearest free task first.
                MiningExcavation.Plan plan = MiningExcavation.Of(zdo);
                if (plan != null && plan.Pending)
                {
                    // Excavation tasks are tested as sections offset by 10000, so task 3 is
                    // checked as 10003.
                    int freeTask = MiningExcavation.NearestTask(plan, workerPos,
                        t => free(10000 + t));
                    if (freeTask >= 0)
                    { MiningExcavation.Retarget(basis, plan, freeTask); return stage(basis); }
                }

                bool closedWork = false;
                Section pick = null;
                float bestHeight = float.MinValue;
                float bestRange = float.MaxValue;
                foreach (var area in fixes)
                {
                    if (!area.Alive) continue;
                    float surface = MiningExcavation.Surface(area.Bounds.center);
                    // A vein section must be Reachable from the surface. A Destructible's section
                    // must be released by the plan. Rock sections count when released or when
                    // Workable under what covers them. A failed rule marks closedWork rather than
                    // being ignored.
                    if (vein)
                    {
                        if (!MiningVein.Reachable(area.Bounds, surface)) continue;
                    }
                    else if (kind == MiningState.Kind.Destructible
                            ? plan == null || !plan.Released.Contains(area.Index)
                            : (plan == null || !plan.Released.Contains(area.Index))
                                && !MiningExcavation.Workable(plan, area,
                                    MiningExcavation.Covering(area.Bounds)))
                    { closedWork = true; continue; }
                    if (!free(area.Index)) continue;

                    // The top of the section first, then the nearest.  Heights are
                    // bucketed to half metres so small differences do not decide.
                    float height = Mathf.Floor(area.Bounds.max.y * 2f);
                    float range = (area.Bounds.center - workerPos).sqrMagnitude;
                    if (height > bestHeight || (height == bestHeight && range < bestRange))
                    { pick = area; bestHeight = height; bestRange = range; }
                }

                // Closed work with no excavation under way is struck from the top of the whole pile.
                if (closedWork && !(plan != null && plan.Pending) && free(19999))
                {
                    // The whole pile, as section 19999, is struck from its top centre only when no
                    // section was picked or no layered plan exists; otherwise the pick below is
                    // used.
                    if (pick == null || plan == null || plan.Layers == 0)
                    {
                        Bounds fallback = MiningExcavation.Footprint(fixes);
                        basis.Section = 19999; basis.Center = new Vector3(
                            fallback.center.x, fallback.max.y, fallback.center.z);
                        basis.BoundsMin = fallback.min; basis.BoundsMax = fallback.max;
                        return stage(basis);
                    }
                }
                if (pick != null)
                {
                    basis.Section = pick.Index; basis.Center = pick.Bounds.center;
                    basis.BoundsMin = pick.Bounds.min; basis.BoundsMax = pick.Bounds.max;
                    if (kind == MiningState.Kind.Destructible)
                        MiningWork.AtOpening(basis, pick);
                    return stage(basis);
                }

                // Only the first deposit's waiting message is kept.
                if (closedWork || (plan != null && plan.Pending))
                    waiting = waiting ?? "Waiting for the excavation around " + basis.DepositName;
                else
                    waiting = waiting ?? "Every section of " + basis.DepositName + " is taken";
            }

            // Crypt chests are looked at once no deposit has given work.
            if (only == ZDOID.None || onlyCrypt)
            {
                // Each chest zone is tried once. sectorSeen skips zones already handed to CryptJob
                // above. An unticked IronScrap ends the chest search and marks the result as
                // filtered.
                foreach (Vector2s at in Chests(key).Where(z => z != null && z.IsValid())
                    .Select(z => ZoneSystem.GetZone(z.GetPosition())).Distinct().ToList())
                {
                    if (skipped.Contains("IronScrap")) { onlyFiltered = true; break; }
                    if (onlyCrypt && at != onlyZone) continue;
                    MiningDungeon.Gateway gate;
                    if (!sectorSeen.Add(at) || !MiningDungeon.Inspect(at).Open(wardWarm)
                        || !MiningDungeon.Entrance(at, out gate)) continue;
                    string chestFault;
                    bool chestPending;
                    if (!MiningGate.Open(MiningGate.Crypt, gated == null, out chestFault, out chestPending))
                    { gated = gated ?? chestFault; gatePending |= chestPending; continue; }
                    MiningState.Job loot = ChestJob(at, gate.LandInside, Chests(key), s, now, taken);
                    if (loot != null) return loot;
                }
            }

            // Transient only when no tier lock was found and something may change by waiting. The
            // reasons then take precedence in this order: tier, waiting, unloaded, problem, gate,
            // filter.
            transient = tierName == null && (waiting != null || unloaded || gatePending);
            if (tierName != null) reason = "Needs a tier " + bestNeeded + " pickaxe for "
                + tierName;
            else if (waiting != null) reason = waiting;
            else if (unloaded) reason = UnloadedReason;
            else if (problem != null) reason = problem;
            else if (gated != null) reason = gatePending
                ? "Waiting for the world's progression state"
                : "Held back — " + gated;
            else if (onlyFiltered) reason = "Nothing to mine: every ore in range is unticked on the shrine's Ores tab";
            return null;
        }

        // Work inside one crypt zone: a free open side of a pile, the pile in hand struck
        // from where the worker stands, or a chest.  Otherwise says why it waits or ends.
        private static MiningState.Job CryptJob(Vector2s zone, Vector3 landing, List<ZDO> deposits,
            List<ZDO> chests, MiningState s, ItemDrop.ItemData tool, bool locked, Vector3 workerPos,
            long now, HashSet<(ZDOID, int)> taken, Dictionary<ZDOID, int> load,
            HashSet<string> skipped, ref int tierNeeded, ref string tierName, ref string waiting,
            ref string finished, ref bool unloaded)
        {
            // Two passes. The first reads each loaded, allowed deposit of the zone into a pile
            // view and notes loading, unloaded or mined-out ones. The second, ordered by
            // CryptOrder, picks a free open section, highest then nearest. Messages go into the
            // caller's ref slots, first value kept, and the zone summary is written on each return
            // of null.
            ZNetScene scene = ZNetScene.instance;
            var known = Eligible();
            bool loading = false;
            bool notLoaded = false;
            int minedOut = 0;
            var piles = new List<(ZDO, GameObject, MiningState.Kind, List<Section>, MiningCrypt.Pile)>();
            (ZDO, GameObject, MiningState.Kind, List<Section>, MiningCrypt.Pile) holding = default;
            var readout = new List<KeyValuePair<string, MiningCrypt.Pile>>();
            foreach (ZDO zdo in deposits)
            {
                if (!MiningDungeon.Interior(zdo.GetPosition())
                    || ZoneSystem.GetZone(zdo.GetPosition()) != zone) continue;
                MiningState.Kind kind;
                if (!known.TryGetValue(zdo.GetPrefab(), out kind)) continue;
                string fault;
                bool pending;
                if (!MiningGate.Open(zdo.GetPrefab(), false, out fault, out pending) || !MiningOreFilter.Allows(skipped, zdo.GetPrefab())) continue;
                GameObject target = scene ? scene.FindInstance(zdo.m_uid) : null;
                if (!target) { notLoaded = true; continue; }
                int needed = MinToolTier(target, kind);
                if (!MiningStrike.ToolAllowed(needed, tool.m_shared.m_toolTier,
                        tool.m_worldLevel, Game.m_worldLevel, locked))
                {
                    if (needed < tierNeeded) { tierNeeded = needed; tierName = Name(target, kind); }
                    continue;
                }
                var fixes = new List<Section>();
                if (!Sections(target, kind, zdo, fixes)) continue;
                if (!fixes.Any(x => x.Alive)) continue;
                // Read against the landing point. Piles not Ready count as still loading, and only
                // piles with a Stand can be worked from an open side.
                MiningCrypt.Pile pile = MiningCrypt.Look(zdo, fixes, landing);
                // Checked again after Look: a pile with no living section at this point is counted
                // as mined out rather than listed.
                if (!fixes.Any(x => x.Alive)) { minedOut++; continue; }
                readout.Add(new KeyValuePair<string, MiningCrypt.Pile>(Name(target, kind), pile));
                if (zdo.m_uid == s.LastDeposit) holding = (zdo, target, kind, fixes, pile);
                if (!pile.Ready) { loading = true; continue; }
                if (pile.Stand != null) piles.Add((zdo, target, kind, fixes, pile));
            }

            // The pile in hand, struck from where the worker stands.
            bool living = holding.Item1 != null && !holding.Item5.OutOfReach
                && !s.IsSkipped(holding.Item1.m_uid, 20002, now);
            // Strikes the pile's whole footprint as section 20002 from the worker's current
            // position.
            MiningState.Job Rescue((ZDO, GameObject, MiningState.Kind, List<Section>, MiningCrypt.Pile) entry)
            {
                var job = new MiningState.Job
                { Deposit = entry.Item1.m_uid, DepositPrefab = entry.Item1.GetPrefab(),
                  DepositPosition = entry.Item1.GetPosition(),
                  DepositName = Name(entry.Item2, entry.Item3), Kind = entry.Item3 };
                DropNames(entry.Item2, entry.Item3, job.Drops);
                Bounds footprint = entry.Item5.Footprint;
                job.Section = 20002;
                job.Center = footprint.center;
                job.BoundsMin = footprint.min; job.BoundsMax = footprint.max;
                job.Stand = workerPos;
                return job;
            }
            // A ready held pile with no open side to stand at is struck from where the worker is.
            if (living && holding.Item5.Ready && holding.Item5.Stand == null) return Rescue(holding);
            // A chest comes before other piles, but not before the pile in hand.
            if (!living || !piles.Any(p => p.Item1.m_uid == s.LastDeposit))
            {
                if (MiningGate.Open(MiningGate.Crypt, false, out _, out _)
                    && !skipped.Contains("IronScrap"))
                {
                    MiningState.Job chest = ChestJob(zone, landing, chests, s, now, taken);
                    if (chest != null) return chest;
                }
            }
            var order = CryptOrder(piles.Count,
                i => piles[i].Item1.m_uid == s.LastDeposit,
                i => load.TryGetValue(piles[i].Item1.m_uid, out int c) ? c : 0,
                i => piles[i].Item5.Depth);
            foreach (int i in order)
            {
                var (zdo, target, kind, fixes, pile) = piles[i];
                ZDOID deposit = zdo.m_uid;
                List<MiningReservation.Entry> reserved = MiningReservation.Read(zdo);
                Section pick = null;
                MiningCrypt.Stand line = null;
                float bestHeight = float.MinValue;
                float bestRange = float.MaxValue;
                bool elsewhere = false;
                foreach (var area in fixes)
                {
                    // Pile.Open lists, per section index, the place to strike it from. Sections
                    // with no entry are not open.
                    if (!area.Alive || !pile.Open.TryGetValue(area.Index, out MiningCrypt.Stand stride)) continue;
                    if (!MiningReservation.Free(reserved, area.Index, s.Worker, now)
                        || taken.Contains((deposit, area.Index)) || s.IsSkipped(deposit, area.Index, now))
                    { elsewhere = true; continue; }
                    float height = Mathf.Floor(area.Bounds.max.y * 2f);
                    float range = (area.Bounds.center - workerPos).sqrMagnitude;
                    if (height > bestHeight || (height == bestHeight && range < bestRange))
                    { pick = area; line = stride; bestHeight = height; bestRange = range; }
                }

                string carrying = Name(target, kind);
                MiningState.Job basis = new MiningState.Job { Deposit = deposit,
                    DepositPrefab = zdo.GetPrefab(),
                    DepositPosition = zdo.GetPosition(),
                    DepositName = carrying,
                    Kind = kind };
                DropNames(target, kind, basis.Drops);
                if (pick != null)
                {
                    basis.Section = pick.Index;
                    basis.Center = pick.Bounds.center;
                    basis.BoundsMin = pick.Bounds.min;
                    basis.BoundsMax = pick.Bounds.max;
                    // Standing point one metre above the chosen stride point.
                    basis.Stand = line.Point + Vector3.up;
                    return basis;
                }
                // When the held pile has no free open side, the worker strikes it from where it
                // stands instead of waiting.
                if (living && deposit == s.LastDeposit) return Rescue(piles[i]);
                if (!pile.OutOfReach) waiting = waiting
                    ?? (elsewhere ? "Every open side of " + carrying + " is taken"
                        : "No way through to " + carrying + " yet");
            }

            // When nothing set a waiting message, the end state is chosen: still loading, unloaded
            // deposits, everything mined out, or the verdict of CryptEnd. A finished crypt is
            // reported to MiningRenewal.
            if (loading) waiting = waiting ?? "Finding the way inside the crypt";
            else if (waiting == null && notLoaded) unloaded = true;
            else if (waiting == null && readout.Count == 0 && minedOut > 0)
            { finished = finished ?? "Crypt mined out"; MiningRenewal.Ended(zone); }
            else if (waiting == null && readout.Count > 0)
            {
                string end = CryptEnd(readout.Select(p => (p.Key, p.Value.Walked, p.Value.OutOfReach)).ToList(), out bool done);
                if (done)
                {
                    finished = finished ?? end;
                    MiningRenewal.Ended(zone);
                }
                else waiting = end;
            }
            MiningCrypt.Summary(zone, landing, readout);
            return null;
        }

        // The loaded chest with something in it that is nearest the landing.
        private static MiningState.Job ChestJob(Vector2s zone, Vector3 landing, List<ZDO> chests,
            MiningState s, long now, HashSet<(ZDOID, int)> taken)
        {
            // Picks the chest with the smallest stand depth from the landing. Ties keep the first
            // one found, and empty or unloaded chests are passed over. 20003 is the section number
            // chest work is reserved and skipped under.
            MiningState.Job best = null; float bestDepth = float.MaxValue;
            foreach (ZDO chest in chests)
            {
                if (chest == null || !chest.IsValid()) continue;
                if (ZoneSystem.GetZone(chest.GetPosition()) != zone) continue;
                if (s.IsSkipped(chest.m_uid, 20003, now) || taken.Contains((chest.m_uid, 20003))) continue;
                if (!MiningReservation.Free(MiningReservation.Read(chest), 20003, s.Worker, now)) continue;
                Collider area;
                Container box = MiningChests.Loaded(chest.m_uid, chest.GetPrefab(), out area);
                if (!box || MiningChests.Held(box.GetInventory()) == 0) continue;
                MiningCrypt.Stand point = MiningCrypt.ChestStand(chest.m_uid, area, landing);
                if (point == null || point.Depth >= bestDepth) continue;
                best = MiningChests.Job(chest, area.bounds, point);
                bestDepth = point.Depth;
            }
            return best;
        }

        // Pure, so the end of a crypt can be judged without loading one: it is
        // finished once every pile left is out of reach.
        internal static string CryptEnd(IList<(string Name, float Walked, bool OutOfReach)> looked,
            out bool finished)
        {
            // Example: [(A, 12, false), (B, 5, false), (C, 3, true)] returns "No way through to B
            // yet" with finished false. One pile that is out of reach returns the "1 pile" message
            // with finished true. An empty list returns null, not finished.
            finished = false;
            if (looked.Count == 0) return null;
            var reachable = looked.Where(p => !p.OutOfReach).ToList();
            if (reachable.Count > 0)
            {
                var near = reachable.OrderBy(p => p.Walked).First();
                return "No way through to " + near.Name + " yet";
            }
            finished = true;
            return "Crypt mined out: what is left of " + looked.Count + (looked.Count == 1 ? " pile" : " piles")
                + " is out of reach";
        }

        // The pile this worker holds first, then the least crowded, then the shallowest.
        internal static List<int> CryptOrder(int count, Func<int, bool> own,
            Func<int, int> siblings, Func<int, float> depth)
        {
            // Example: no own pile, sibling loads [1, 0, 0] and depths [2, 5, 1] give order 2, 1,
            // 0. If index 0 is the worker's own pile, the order is 0, 2, 1.
            return Enumerable.Range(0, count).OrderBy(i => own(i) ? 0 : 1)
                .ThenBy(siblings).ThenBy(depth).ToList();
        }

        internal static MiningState.Job Visit(ZDO deposit, GameObject prefab,
            MiningState.Kind kind)
        {
            // Gives the worker a 2-by-2 metre box rising VisitHeight above the deposit's position,
            // as section 20001, so walking there makes the deposit load.
            Vector3 p = deposit.GetPosition();
            var job = new MiningState.Job { Deposit = deposit.m_uid,
                DepositPrefab = deposit.GetPrefab(),
                DepositPosition = p, DepositName = Name(prefab, kind), Kind = kind,
                Section = 20001, Center = p,
                BoundsMin = p - new Vector3(1f, 0f, 1f),
                BoundsMax = p + new Vector3(1f, VisitHeight, 1f) };
            DropNames(prefab, kind, job.Drops); return job;
        }

    }
}
