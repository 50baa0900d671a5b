// Stand-in for the game's own types (global namespace), as src/ uses them: the world (zones, terrain, locations, dungeons, spawning, weather, the game). Not the game: an empty plain world, no generation.
// Host plumbing: ZoneSystem, EnvMan, Game, RandEventSystem, DungeonDB and ClutterSystem set their instance in Awake; new WorldGenerator() sets WorldGenerator.instance.
// Zones are 64 m squares, loaded around the reference position (ZNet.GetReferencePosition); ZoneSystem.SectorToIndex numbers them for ZDOMan.m_objectsBySector (0 is outside the indexed world). Global keys are a plain set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public struct SectorIndex { public uint Sector; }
    public class ZoneData { public GameObject m_root; public float m_ttl; }
    public class ZoneLocation { public string m_prefabName = ""; public GameObject m_prefab; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_zoneSize = c_ZoneSize, m_zoneTTL = 4f, m_waterLevel = 30f;
    public int m_activeArea = 2;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    // The zones in the active area around the reference position are loaded (and so generated); a zone left behind unloads after m_zoneTTL seconds.
    private void Start() => Update();
    private void Update()
    {
        Vector2s center = GetZone(ZNet.instance ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        foreach (KeyValuePair<Vector2s, ZoneData> zone in m_zones) zone.Value.m_ttl += Time.deltaTime;
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var zone = new Vector2s(x, y);
                if (m_zones.TryGetValue(zone, out ZoneData data)) data.m_ttl = 0f; else m_zones[zone] = new ZoneData();
                m_generatedZones.Add(zone);
            }
        foreach (Vector2s zone in m_zones.Where(z => z.Value.m_ttl > m_zoneTTL).Select(z => z.Key).ToList()) m_zones.Remove(zone);
        foreach (Vector2s zone in m_poked) if (!m_zones.ContainsKey(zone)) m_zones[zone] = new ZoneData();
        m_poked.Clear();
    }
    public static Vector2s GetZone(Vector3 point) => new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
    public static SectorIndex SectorToIndex(int x, int y)
    {
        int half = ZDOMan.SectorWidth / 2;
        if (x <= -half || x >= half || y <= -half || y >= half) return new SectorIndex();
        return new SectorIndex { Sector = (uint)((y + half) * ZDOMan.SectorWidth + x + half) };
    }
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);
    // A poked zone that is not loaded is made on the next update (the server's zone creation is deferred).
    private readonly HashSet<Vector2s> m_poked = new HashSet<Vector2s>();
    public void PokeLocalZone(Vector2s zone) { if (m_zones.TryGetValue(zone, out ZoneData data)) data.m_ttl = 0f; else m_poked.Add(zone); }
    /// <summary>
    /// Always false with a null root here, so nothing is built, unlike the game, which builds the
    /// zone's terrain and contents and returns true once the zone is done.
    /// </summary>
    public bool SpawnZone(Vector2s zone, SpawnMode mode, out GameObject root) { root = null; return false; }
    public float GetGroundHeight(Vector3 p) { GetGroundHeight(p, out float height); return height; }
    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);
    /// <summary>
    /// The margin is ignored and only the ground counts here, whereas the game's solid height also
    /// takes the tops of solid objects, such as built pieces, that stand above the ground.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);
    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.m_prefabName.GetStableHashCode() == hash);
    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
}

public enum GlobalKeys { PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate, SkillReductionRate, EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost, AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals, DungeonBuild, TeleportAll, Preset, NonServerOption, Count }

public partial class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskCultivated = new Color(1f, 0f, 0f, 1f);
    public int m_width = 32;
    public float m_scale = 1f;
    public List<float> m_heights = new List<float>();
    public TerrainComp m_terrainCompilerPrefab;
    public Biome m_biome;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps) if (map && map.IsPointInside(point)) return map;
        return null;
    }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps) if (map && map.IsPointInside(point, radius)) heightmaps.Add(map);
    }
    // Where no tile was made, the loaded world's ground is the generator's.
    public static Biome FindBiome(Vector3 point) { Heightmap map = FindHeightmap(point); return map ? map.GetBiome(point) : WorldGenerator.instance?.GetBiome(point.x, point.z) ?? Biome.None; }
    public static bool GetHeight(Vector3 point, out float height)
    {
        Heightmap map = FindHeightmap(point);
        if (map && map.GetWorldHeight(point, out height)) return true;
        height = 0f; return false;
    }
    /// <summary>
    /// Always false here, unlike the game, which reports whether the terrain at the point has been
    /// lowered as far as it may go.
    /// </summary>
    public static bool AtMaxLevelDepth(Vector3 point) => false;
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f; Vector3 at = transform.position;
        return point.x + radius >= at.x - half && point.x - radius <= at.x + half && point.z + radius >= at.z - half && point.z - radius <= at.z + half;
    }
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        int n = m_width + 1;
        if (m_heights.Count < n * n) { height = transform.position.y; return true; }
        float half = m_width * m_scale * 0.5f;
        int x = Mathf.Clamp(Mathf.RoundToInt((point.x - transform.position.x + half) / m_scale), 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt((point.z - transform.position.z + half) / m_scale), 0, m_width);
        height = transform.position.y + m_heights[y * n + x];
        return true;
    }
    /// <summary>
    /// The point and water arguments are ignored and the whole tile has one biome here, whereas the
    /// game's tile keeps a biome per corner and picks by the point.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
    // Cultivated where the paint at the vertex nearest the point is the cultivator's (as its terrain compiler held it at the last poke).
    public bool IsCultivated(Vector3 point)
    {
        if (m_paintMask == null) return false;
        float half = m_width * m_scale * 0.5f;
        int x = Mathf.Clamp(Mathf.RoundToInt((point.x - transform.position.x + half) / m_scale), 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt((point.z - transform.position.z + half) / m_scale), 0, m_width);
        return m_paintMask[y * (m_width + 1) + x] == m_paintMaskCultivated;
    }
    private Color[] m_paintMask;
    private List<float> m_groundHeights;
    // Rebuilds the tile: its own ground (the heights it held at its first poke) with its terrain compiler's edits (heights and paint) applied.
    public void Poke(float delay, bool delayed)
    {
        // The delay arguments are ignored and the tile rebuilds at once, whereas the game can
        // defer the rebuild.
        if (m_groundHeights == null) m_groundHeights = new List<float>(m_heights);
        var heights = new List<float>(m_groundHeights);
        m_paintMask = new Color[(m_width + 1) * (m_width + 1)];
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp) comp.ApplyToHeightmap(m_paintMask, heights, comp.m_levelDelta, this);
        m_heights.Clear(); m_heights.AddRange(heights);
    }
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp || !m_terrainCompilerPrefab) return comp;
        return UnityEngine.Object.Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
    }
    public Vector3 VertexMaskToWorld(int x, int y)
    {
        float half = m_width * m_scale * 0.5f;
        return new Vector3(transform.position.x - half + x * m_scale, transform.position.y, transform.position.z - half + y * m_scale);
    }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly int m_seed;
    public WorldGenerator(int seed = 0) { m_seed = seed; instance = this; }
    public int GetSeed() => m_seed;
    // A plain world: Meadows land standing above the water within LandRadius of the origin (as the game keeps its start there), no biome on the flat floor elsewhere.
    public const float LandRadius = 500f, LandHeight = 40f;
    private static bool OnLand(float wx, float wy) => wx * wx + wy * wy <= LandRadius * LandRadius;
    // A tile made there (e.g. by a test) holds its own biome.
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.FindHeightmap(new Vector3(wx, 0f, wy)) is Heightmap map ? map.m_biome : OnLand(wx, wy) ? Heightmap.Biome.Meadows : Heightmap.Biome.None;
    public float GetHeight(float wx, float wy) => OnLand(wx, wy) ? LandHeight : 0f;
    public float GetHeight(float wx, float wy, out Color mask) { mask = new Color(0f, 0f, 0f, 0f); return GetHeight(wx, wy); }
}

public partial class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public bool m_initialized;
    public int m_width = 32, m_operations;
    public float m_size = 32f, m_lastOpRadius;
    public Vector3 m_lastOpPoint;
    public bool[] m_modifiedHeight, m_modifiedPaint;
    public float[] m_levelDelta, m_smoothDelta;
    public Color[] m_paintMask;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_levelDelta = new float[n]; m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n]; m_paintMask = new Color[n];
        m_initialized = true;
    }
    private void OnDestroy() { s_instances.Remove(this); }
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp comp in s_instances)
        {
            float half = comp.m_size * 0.5f; Vector3 at = comp.transform.position;
            if (point.x >= at.x - half && point.x <= at.x + half && point.z >= at.z - half && point.z <= at.z + half) return comp;
        }
        return null;
    }
    /// <summary>
    /// Only reports whether Awake ran, whereas the game's compiler also reloads its edits from its
    /// network object's data when that data has changed.
    /// </summary>
    public bool CheckLoad() => m_initialized;
    /// <summary>
    /// Does nothing here, whereas the game's compiler writes its edits into its network object;
    /// here the edits stay only in this component's arrays.
    /// </summary>
    public void Save(bool poke) { }
    public void ApplyToHeightmap(Color[] paintMask, List<float> heights, float[] levelDelta, Heightmap hm)
    {
        for (int i = 0; i < heights.Count && i < m_levelDelta.Length; i++) if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
        for (int i = 0; i < paintMask.Length && i < m_paintMask.Length; i++) if (m_modifiedPaint[i]) paintMask[i] = m_paintMask[i];
    }
}

public partial class TerrainOp : MonoBehaviour
{
    public class Settings { public bool m_level, m_raise, m_smooth, m_paintCleared = true, m_paintHeightCheck; public float m_levelRadius = 2f, m_levelOffset, m_raiseRadius = 2f, m_raisePower, m_raiseDelta, m_smoothRadius = 2f, m_paintRadius = 2f; public bool m_square = true, m_rotation; public TerrainModifier.PaintType m_paintType; public bool m_paint; }
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float GetRadius() => Math.Max(Math.Max(m_settings.m_level ? m_settings.m_levelRadius : 0f, m_settings.m_raise ? m_settings.m_raiseRadius : 0f), Math.Max(m_settings.m_smooth ? m_settings.m_smoothRadius : 0f, m_settings.m_paint ? m_settings.m_paintRadius : 0f));
}

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
    private static bool m_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool trigger) { m_triggerOnPlaced = trigger; }
}

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location && location.m_noBuild && Utils.DistanceXZ(point, location.transform.position) < location.m_exteriorRadius) return true;
        return false;
    }
    public static Location GetZoneLocation(Vector2s zone)
    {
        foreach (Location location in s_allLocations) if (location && ZoneSystem.GetZone(location.transform.position) == zone) return location;
        return null;
    }
}

public partial class LocationProxy : MonoBehaviour { public GameObject m_instance; }

public partial class DungeonGenerator : MonoBehaviour
{
    public bool m_useCustomInteriorTransform, m_addBaseSeedToRandomSpawn;
    public ZNetView m_nview;
}

public partial class DungeonDB : MonoBehaviour
{
    public class RoomData { public SoftReference<GameObject> m_prefab; public string m_prefabName = ""; public int Hash => m_prefabName.GetStableHashCode(); }
    public static DungeonDB instance;
    public List<RoomData> m_rooms = new List<RoomData>();
    private void Awake() { instance = this; }
    public RoomData GetRoom(int hash) => m_rooms.Find(r => r.Hash == hash);
}

// A reference to an asset loaded on demand; here the asset is always at hand.
public partial struct SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_asset;
    public SoftReference(T asset) { m_asset = asset; }
    public T Asset => m_asset;
    public bool IsValid => m_asset;
    public void Load() { }
    public void Release() { }
}

public partial class Room : MonoBehaviour { }
public partial class RoomConnection : MonoBehaviour { }

public partial class BiomeSector { public Heightmap.Biome Biome; }

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;
    private void Awake() { instance = this; }
    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        m_activeEvent = m_events.Find(e => e.m_name == name);
        if (m_activeEvent != null) m_activeEvent.m_pos = pos;
    }
    public void ResetRandomEvent() { m_activeEvent = null; }
}

public partial class RandomEvent
{
    public string m_name = "", m_startMessage = "";
    public bool m_enabled = true, m_random = true;
    public float m_duration = 60f, m_eventRange = 60f;
    public List<string> m_requiredGlobalKeys = new List<string>(), m_notRequiredGlobalKeys = new List<string>();
    public Vector3 m_pos;
}

public partial class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public string m_name = ""; public bool m_enabled = true; public GameObject m_prefab; public Heightmap.Biome m_biome; public float m_spawnChance = 100f, m_spawnInterval = 4f; public int m_maxSpawned = 1; }
    public static List<Player> m_tempNearPlayers = new List<Player>();
    /// <summary>
    /// The method below spawns nothing here, unlike the game, which spawns creatures from the list
    /// around the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners) { }
}

public partial class SpawnArea : MonoBehaviour { }

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public string m_requiredGlobalKey = "", m_blockingGlobalKey = "";
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Always null with nothing spawned, unlike the game, which spawns its creature prefab and
    /// returns the new creature's view.
    /// </summary>
    public ZNetView Spawn() => null;
}

public partial class RandomSpawn : MonoBehaviour
{
    /// <summary>
    /// These do nothing here, so the object is never switched off, whereas the game's random spawn
    /// enables or disables its object by chance and conditions.
    /// </summary>
    public void Prepare() { }
    public void Randomize(Vector3 pos, Location loc = null, DungeonGenerator dg = null) { }
    public void Reset() { }
}
public partial class RandomObject : MonoBehaviour
{
    public void Randomize(Vector3 pos, Location loc = null, DungeonGenerator dg = null) { }
    public void Reset() { }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    private void Awake() { instance = this; }
    /// <summary>
    /// Always day here, unlike the game, where daylight follows the time of day.
    /// </summary>
    public static bool IsDaylight() => true;
    /// <summary>
    /// Never wet here, unlike the game, which reports wet weather.
    /// </summary>
    public static bool IsWet() => false;
    public bool CheckInteriorBuildingOverride() => false;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_resourceRate = 1f;
    public float m_worldLevelMineHPMultiplier = 1f;
    public List<ItemDrop.ItemData.ItemType> m_nonScaledDropTypes = new List<ItemDrop.ItemData.ItemType>();
    public PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public int ScaleDrops(GameObject drop, int amount) => ScaleDrops(drop, amount, amount);
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax)
    {
        ItemDrop item = drop ? drop.GetComponent<ItemDrop>() : null;
        int amount = UnityEngine.Random.Range(amountMin, amountMax + 1);
        return item ? ScaleDrops(item.m_itemData, amount) : amount;
    }
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => m_nonScaledDropTypes.Contains(item.m_shared.m_itemType) ? amount : (int)Math.Round(amount * m_resourceRate);
    public GameObject CheckDropConversion(HitData hitData, ItemDrop itemDrop, GameObject dropObject, ref int dropCount) => dropObject;
}

public partial class PlayerProfile
{
    public string m_playerName = "Player";
    public long m_playerID = 1L;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public enum LiquidType { Water, Tar, All = 10 }

public partial class Floating : MonoBehaviour
{
    /// <summary>
    /// A flat level at the zone system's water level, or 30 without a zone system, that ignores the
    /// wave factor and the liquid type, unlike the game's level, which rises and falls with the
    /// waves.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    /// <summary>
    /// Always false here, unlike the game, which checks whether the object floats in tar.
    /// </summary>
    public bool IsInTar() => false;
}

public partial class TriggerSpawner : MonoBehaviour { }

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// Does nothing here, whereas the game regenerates the grass within the radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public static partial class Cover
{
    /// <summary>
    /// Always no cover and no roof here, whereas the game casts rays around the point to measure
    /// both.
    /// </summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minCoverDistance = 0.5f) { coverPercentage = 0f; underRoof = false; }
}

public partial class StaticPhysics : MonoBehaviour { public bool m_fall = true; }
