// Stand-in for the game's own types (global namespace), as src/ uses them: pieces, building and stations. Not the game: plain state, no simulation.
// Every Piece registers itself in Awake (Piece.s_allPieces) and leaves in OnDestroy; WearNTear health, Plant and Pickable state live in the ZDO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface IPlaced { void OnPlaced(); }

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_extraAmountOnlyOneIngredient, m_amountPerLevel = 1;
        public bool m_recover = true, m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public bool m_enabled = true, m_canBeRemoved = true, m_canRotate = true, m_allowedInDungeons, m_clipEverything, m_noClipping, m_groundPiece, m_groundOnly, m_cultivatedGroundOnly,
        m_waterPiece, m_noInWater, m_notOnWood, m_notOnTiltingSurface, m_harvest, m_primaryTarget, m_randomTarget, m_targetNonPlayerBuilt = true;
    public ZNetView m_nview;
    public long m_creator;
    public int m_creatorPlatformUserIDIndex;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }
    public void OnDestroy() { s_allPieces.Remove(this); }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces) if (piece && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_creator = uid;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public string FreeBuildKey() => "";
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true, m_canRemovePieces = true, m_canRemoveFeasts = true;
    public Skills.SkillType m_skill;
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Vector2Int[] m_selectedPiece = new Vector2Int[1], m_lastSelectedPiece = new Vector2Int[1];
    public Piece.PieceCategory m_selectedCategory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (!piece || !piece.m_enabled) continue;
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            if (hideUnavailable && !noPlacementCost && player && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            m_availablePieces.Add(piece);
            int index = (int)piece.m_category;
            while (m_availablePiecesByCategory.Count <= index) m_availablePiecesByCategory.Add(new List<Piece>());
            m_availablePiecesByCategory[index].Add(piece);
        }
    }
    public Piece GetSelectedPiece()
    {
        Vector2Int p = m_selectedPiece.Length > 0 ? m_selectedPiece[0] : Vector2Int.zero;
        int category = (int)m_selectedCategory;
        if (category < m_availablePiecesByCategory.Count)
        {
            List<Piece> list = m_availablePiecesByCategory[category];
            int index = p.y * 15 + p.x;
            if (index >= 0 && index < list.Count) return list[index];
        }
        return null;
    }
    public void SetSelected(Vector2Int p) { if (m_selectedPiece.Length > 0) m_selectedPiece[0] = p; }
}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ancient, Leather, ClothHanging, Magic }
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true, m_noSupportWear = true, m_noRoofWear = true, m_forceCorrectCOMCalculation;
    public Vector3 m_comOffset;
    public Action m_onDestroyed;
    public ZNetView m_nview;
    public Piece m_piece;
    public void Awake() { s_allInstances.Add(this); m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); }
    public void OnDestroy() { s_allInstances.Remove(this); }
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    /// <summary>
    /// Always false in this stub, so nothing is ever treated as roofed; the game tests for cover
    /// above the piece.
    /// </summary>
    public bool HaveRoof() => false;
    /// <summary>
    /// Always false in this stub; the game compares the piece's position with the water level.
    /// </summary>
    public bool IsUnderWater() => false;
    public void OnPlaced() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }
    /// <summary>
    /// A fixed 1000 when m_supports is set and 0 otherwise; the game works out support from the
    /// pieces and ground a piece rests on, so nothing here ever loses support or collapses from it.
    /// </summary>
    public float GetSupport() => m_supports ? 1000f : 0f;
    public Vector3 GetCOM() => transform.position + transform.rotation * m_comOffset;
    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
    /// <summary>
    /// Takes off the raw total damage directly, without the material and damage modifiers or the
    /// owner RPC the game uses.
    /// </summary>
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) ApplyDamage(hit.m_damage.GetTotalDamage(), hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData);
        return true;
    }
    public void Remove() { if (m_nview && m_nview.IsValid()) RPC_Remove(0L); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }
    public string m_name = "Plant";
    public float m_growTime = 10f, m_growTimeMax = 2000f, m_growRadius = 1f, m_growRadiusVines, m_attachDistance, m_minScale = 1f, m_maxScale = 1f, m_updateTime;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public GameObject m_healthy, m_unhealthy, m_healthyGrown, m_unhealthyGrown;
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround, m_destroyIfCantGrow, m_tolerateCold, m_tolerateHeat;
    public Status m_status;
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L && ZNet.instance)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), UnityEngine.Random.Range(1f, 2f), 10f);
    }
    public Status GetStatus() => m_status;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double TimeSincePlanted()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return 0.0;
        return (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
    }
    public float GetGrowTime()
    {
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)((m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid.ID : 0U) + 1U));
        float value = UnityEngine.Random.value;
        UnityEngine.Random.state = state;
        return Mathf.Lerp(m_growTime, m_growTimeMax, value);
    }
    /// <summary>
    /// Only reads m_status, which nothing in this stub changes, so a plant grows on time alone; the
    /// game rechecks sun, space, biome and temperature here and can report a plant as unhealthy.
    /// </summary>
    public void SUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime()) Grow();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        return grown;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public int m_amount = 1, m_minAmountScaled = 1;
    public bool m_dontScale, m_tarPreventsPicking, m_picked, m_defaultPicked;
    public float m_respawnTimeMinutes;
    public DropTable m_extraDrops = new DropTable();
    public Func<Pickable, bool> m_spawnCheck;
    public string m_overrideName = "";
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked));
        InvokeRepeating(nameof(UpdateRespawn), UnityEngine.Random.Range(1f, 5f), 60f);
    }
    public bool GetPicked() => m_picked;
    public int GetEnabled => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_enabled, 1) : 1;
    public bool CanBePicked() => !m_picked && GetEnabled != 0;
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(!picked);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn() => m_spawnCheck == null || m_spawnCheck(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f || !ZNet.instance) return;
        if (!ShouldRespawn()) return;
        long pickedTime = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if ((ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || !CanBePicked()) return false;
        RPC_Pick(0L, 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Spawns m_amount + bonus copies of the item prefab and ignores m_extraDrops; the game also
    /// rolls the extra drop table and plays pick effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        for (int i = 0; i < m_amount + bonus; i++) if (m_itemPrefab) UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (ZNet.instance) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        SetPicked(true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : name;
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_stubPrefab, m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }
    /// <summary>
    /// Subtracts the raw total damage, skipping m_damageModifiers, and never drops
    /// m_dropWhenDestroyed; the game applies the modifiers and drops that table when the tree
    /// falls.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_logPrefab) UnityEngine.Object.Instantiate(m_logPrefab, m_logSpawnPoint ? m_logSpawnPoint.position : transform.position, m_logSpawnPoint ? m_logSpawnPoint.rotation : transform.rotation);
        if (m_stubPrefab) UnityEngine.Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public bool m_useSubLogPointRotation;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null)
    {
        if (m_subLogPrefab) foreach (Transform point in m_subLogPoints) UnityEngine.Object.Instantiate(m_subLogPrefab, point.position, m_useSubLogPointRotation ? point.rotation : transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class MineRock : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_areaRoot;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    private Collider[] m_hitAreas = new Collider[0];
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_hitAreas = (m_areaRoot ? m_areaRoot.GetComponentsInChildren<Collider>() : GetComponentsInChildren<Collider>()); }
    /// <summary>
    /// Empty in this stub, so a MineRock takes no damage and drops nothing; the game damages the
    /// struck hit area and drops m_dropItems when it breaks.
    /// </summary>
    public void Damage(HitData hit) { }
}

public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string m_name = "";
    private class HitArea { public Collider m_collider; public float m_health; }
    public float m_health = 2f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    private List<HitArea> m_hitAreas = new List<HitArea>();
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider collider in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
    }
    // The struck part loses the damage its modifiers let through (Immune and Ignore block a type); every part's health is kept
    // in the ZDO as a base64 package (the count, then each health), and a part that reaches 0 drops the table where it was.
    public void Damage(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index < 0 || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) return;
        ZPackage saved = new ZPackage(m_nview.GetZDO().GetString(ZDOVars.s_health, ""));
        if (saved.Size() > 0) { int count = saved.ReadInt(); for (int at = 0; at < count && at < m_hitAreas.Count; at++) m_hitAreas[at].m_health = saved.ReadSingle(); }
        HitArea area = m_hitAreas[index];
        if (area.m_health <= 0f) return;
        HitData.DamageTypes d = hit.m_damage;
        HitData.DamageModifiers m = m_damageModifiers;
        float Let(float damage, HitData.DamageModifier modifier) => modifier == HitData.DamageModifier.Immune || modifier == HitData.DamageModifier.Ignore ? 0f : damage;
        area.m_health -= Let(d.m_blunt, m.m_blunt) + Let(d.m_slash, m.m_slash) + Let(d.m_pierce, m.m_pierce) + Let(d.m_chop, m.m_chop) + Let(d.m_pickaxe, m.m_pickaxe)
            + Let(d.m_fire, m.m_fire) + Let(d.m_frost, m.m_frost) + Let(d.m_lightning, m.m_lightning) + Let(d.m_poison, m.m_poison) + Let(d.m_spirit, m.m_spirit);
        ZPackage health = new ZPackage();
        health.Write(m_hitAreas.Count);
        foreach (HitArea each in m_hitAreas) health.Write(each.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(health.GetArray()));
        if (area.m_health <= 0f) foreach (GameObject drop in m_dropItems.GetDropList()) Instantiate(drop, area.m_collider.bounds.center, Quaternion.identity);
    }
}

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel, m_canRefill = true;
    public ZNetView m_nview;
    public static readonly List<Fireplace> s_fires = new List<Fireplace>();
    public void Awake() { m_nview = GetComponent<ZNetView>(); s_fires.Add(this); if (m_nview && m_nview.IsValid()) m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount); }
    public void OnDestroy() { s_fires.Remove(this); }
    // The owner adds the fuel, up to the fire's limit.
    private void RPC_AddFuelAmount(long sender, float amount) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + amount, 0f, m_maxFuel)); }
    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false in this stub; in the game, interacting with a fireplace adds fuel from the
    /// user's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }
}

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public partial class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint, m_roofCheckPoint;
    public float m_tapDelay = 1.5f;
    public int m_delayedTapItem;
    public EffectList m_spawnEffects = new EffectList();
    public ZNetView m_nview;
    private static readonly int s_content = "Content".GetStableHashCode(), s_startTime = "StartTime".GetStableHashCode();
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetContent() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_content, 0) : 0;
    public double GetFermentationTime()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return -1.0;
        long start = m_nview.GetZDO().GetLong(s_startTime, 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }
    public ItemConversion GetItemConversion(int content) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name.GetStableHashCode() == content);
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Empty in this stub, so nothing comes out of the barrel; the game spawns the converted items
    /// at the output point after the tap delay.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap() { }
}

public partial class Smelter : MonoBehaviour, Hoverable
{
    [Serializable] public partial class ItemConversion { public ItemDrop m_from, m_to; }
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 3;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint, m_roofCheckPoint;
    public bool m_requiresRoof, m_blockedSmoke;
    public Windmill m_windmill;
    public EffectList m_produceEffects = new EffectList();
    public ZNetView m_nview;
    private static readonly int s_queued = "queued".GetStableHashCode(), s_startTime = "StartTime".GetStableHashCode(), s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public int GetProcessedQueueSize() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_spawnAmount, 0) : 0;
    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == itemName);
    public int GetQueueSize() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_queued, 0) : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetDeltaTime()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return 0.0;
        DateTime now = ZNet.instance.GetTime();
        DateTime last = new DateTime(m_nview.GetZDO().GetLong(s_startTime, now.Ticks));
        m_nview.GetZDO().Set(s_startTime, now.Ticks);
        return (now - last).TotalSeconds;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == ore);
        if (conversion != null) UnityEngine.Object.Instantiate(conversion.m_to.gameObject, m_outputPoint ? m_outputPoint.position : transform.position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { NotDone, Done, Burnt }
    [Serializable] public partial class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public bool m_canOvercookItems = true, m_recordCrafter, m_spawnFullDurability, m_requireFire = true, m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public EffectList m_pickEffector = new EffectList();
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool IsFireLit() => Fireplace.s_fires.Any(f => f && f.IsBurning() && m_fireCheckPoints.Any(p => p && Vector3.Distance(p.position, f.transform.position) < m_fireCheckRadius + 1f));
    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) { GetSlot(i, out string item, out _, out _, out _); if (item.Length == 0) return i; }
        return -1;
    }
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        itemName = ""; cookedTime = 0f; status = Status.NotDone; cheated = false;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString(("slot" + slot).GetStableHashCode(), "");
        cookedTime = zdo.GetFloat(("slot" + slot).GetStableHashCode(), 0f);
        status = (Status)zdo.GetInt(("slotstatus" + slot).GetStableHashCode(), 0);
        cheated = zdo.GetBool(("slotCheated" + slot).GetStableHashCode(), false);
    }
    /// <summary>
    /// Empty in this stub, so taking an item off a slot spawns nothing; the game spawns the cooked
    /// or raw item and clears the slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string name, int slot, Vector3 userPoint) { }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_haveFire;
    public Transform m_roofCheckPoint;
    public CraftingStation m_upgrader;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_allStations.Add(this); }
    public void OnDestroy() { m_allStations.Remove(this); }
    public static bool HaveBuildStationInRange(string name, Vector3 point) => m_allStations.Any(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? StationExtension.s_allExtensions.Count(e => e && e.m_craftingStation && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance) : 0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false in this stub; in the game, interacting with a crafting station opens the
    /// crafting menu.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public void Awake() { s_allExtensions.Add(this); }
    public void OnDestroy() { s_allExtensions.Remove(this); }
    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        foreach (StationExtension e in s_allExtensions) if (e && e.m_craftingStation && station && e.m_craftingStation.m_name == station.m_name && Vector3.Distance(e.transform.position, pos) < e.m_maxStationDistance) extensions.Add(e);
    }
}

public partial class Incinerator : MonoBehaviour, Hoverable
{
    [Serializable] public partial class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    [Serializable] public partial class IncineratorConversion { public List<Requirement> m_requirements = new List<Requirement>(); public ItemDrop m_result; public int m_resultAmount = 1, m_priority; public bool m_requireOnlyOneIngredient;
        public void AttemptCraft(Inventory inv, List<ItemDrop> toAdd)
        {
            while (true)
            {
                if (m_requireOnlyOneIngredient)
                {
                    Requirement one = m_requirements.FirstOrDefault(r => r.m_resItem && inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
                    if (one == null) return;
                    inv.RemoveItem(one.m_resItem.m_itemData.m_shared.m_name, one.m_amount);
                }
                else
                {
                    if (m_requirements.Count == 0 || m_requirements.Any(r => !r.m_resItem || inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)) return;
                    foreach (Requirement r in m_requirements) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
                }
                for (int i = 0; i < m_resultAmount; i++) toAdd.Add(m_result);
            }
        }
    }
    public string m_name = "Obliterator";
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
    public float m_effectDelayMin = 1f, m_effectDelayMax = 2f;
    public EffectList m_leverEffects = new EffectList();
    public GameObject m_lightingAOEs;
    public Container m_container;
    public ZNetView m_nview;
    public bool isInUse;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Only waits a random delay between m_effectDelayMin and m_effectDelayMax and then empties the
    /// container; the game also turns the removed items into m_conversions results or
    /// m_defaultResult and puts those back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Incinerate(long uid)
    {
        isInUse = true;
        yield return new WaitForSeconds(UnityEngine.Random.Range(m_effectDelayMin, m_effectDelayMax));
        if (m_container) m_container.GetInventory().RemoveAll();
        isInUse = false;
    }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();
    public Transform m_spawnPoint;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false in this stub, and RPC_Extract below does nothing, so no honey is ever
    /// collected; the game spawns m_honeyItem and resets the hive's stored level.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller) { }
}

public partial class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sap extractor";
    public ItemDrop m_spawnItem;
    public EffectList m_spawnEffect = new EffectList();
    public Transform m_spawnPoint;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false in this stub, and RPC_Extract below does nothing; the game hands out the
    /// collected m_spawnItem.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller) { }
}

public partial class MapTable : MonoBehaviour
{
    public Switch m_readSwitch;
}

public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "", m_hoverText = "";
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    public Func<string> m_onHover;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
}

public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public ZNetView m_nview;
    public Piece m_piece;
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    public void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool HaveLocalAccess() => !Player.m_localPlayer || (m_piece && m_piece.IsCreator()) || IsPermitted(Player.m_localPlayer.GetPlayerID());
    /// <summary>
    /// Always false in this stub, so only the creator gets access; the game checks the player
    /// against the list of permitted players stored in the ZDO.
    /// </summary>
    public bool IsPermitted(long playerID) => false;
    public void Setup(string name) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creatorName, name); }
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas) if (area && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}

public partial class Windmill : MonoBehaviour
{
    public float m_powerOutput;
    public float GetPowerOutput() => m_powerOutput;
}

public partial class ItemStand : MonoBehaviour
{
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach ? attach.gameObject : null;
    }
}
