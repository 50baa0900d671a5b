// Stand-in for the game's own types (global namespace), as src/ uses them: characters and AI. Not the game: plain state, no simulation.
// Every Character registers itself in Awake and leaves in OnDestroy; health, level and tamed state live in the ZDO when there is one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Hoverable { string GetHoverText(); string GetHoverName(); }
public partial interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
public partial interface IDestructible { DestructibleType GetDestructibleType(); void Damage(HitData hit); }
// What the player controls while attached (a seat, a helm): it takes the player's input and releases the player when asked.
public partial interface IDoodadController
{
    bool IsValid();
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
}
// The blank ship controls nothing of its own.
public partial class Ship
{
    bool IDoodadController.IsValid() => this;
    void IDoodadController.OnUseStop(Player player) { }
    void IDoodadController.ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    Component IDoodadController.GetControlledComponent() => this;
    Vector3 IDoodadController.GetPosition() => transform.position;
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, PlayerHit, EnemyHit }
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Add(DamageTypes other, int multiplier = 1) { m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; }
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_radius;
    public bool m_dodgeable, m_blockable, m_ranged;
    public int m_itemWorldLevel;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None; }
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.s_characters.FirstOrDefault(c => c && c.GetZDOID() == m_attacker);
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride }
}

public partial class SEMan
{
    public Character m_character;
    public SEMan(Character character, ZNetView nview) { m_character = character; }
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) { if (statusEffect != null) m_statusEffects.Add(statusEffect); return statusEffect; }
    /// <summary>
    /// This always returns null and adds nothing, where the game looks the effect up by its name
    /// hash.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) => null;
}

public partial class StatusEffect : ScriptableObject { }

public partial class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void SetTrigger(string name) { m_values[name] = true; }
}

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_flying, m_boss, m_aiSkipTarget, m_tolerateFire, m_tolerateSmoke, m_deathAnimation;
    public float m_health = 10f;
    public Transform m_eye, m_head;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public Collider m_collider;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public HitData m_lastHit;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(), m_deathEffects = new EffectList();
    public Vector3 m_moveDir, m_lookDir, m_pushForce;
    public float m_swimDepth = 2f, m_swimSpeed = 2f, m_swimTimer, m_radius = 0.5f, m_noiseRange;
    public GroundTiltType m_groundTilt;
    public int m_level = 1;
    private static readonly int s_levelKey = "level".GetStableHashCode();
    protected float m_localHealth = float.NaN;
    protected bool m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (!m_eye) m_eye = transform;
        if (!m_head) m_head = transform;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() => s_characters;
    /// <summary>
    /// These always report false here, while the game treats a point as inside an interior by its
    /// height.
    /// </summary>
    public static bool InInterior(Vector3 position) => false;
    public static bool InInterior(Transform me) => false;
    public bool InInterior() => false;
    protected virtual void SetupMaxHealth() { SetMaxHealth(m_health * m_level); SetHealth(m_health * m_level); }
    private ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public ZDOID GetZDOID() => Zdo != null ? Zdo.m_uid : ZDOID.None;
    public long GetOwner() => Zdo != null ? Zdo.GetOwner() : 0L;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => m_dead || (Zdo != null && Zdo.GetBool(ZDOVars.s_dead, false));
    public float GetHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : (float.IsNaN(m_localHealth) ? GetMaxHealth() : m_localHealth);
    public void SetHealth(float health) { health = Mathf.Min(health, GetMaxHealth()); if (Zdo != null) Zdo.Set(ZDOVars.s_health, health); else m_localHealth = health; }
    public float GetMaxHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_maxHealth, m_health) : m_maxHealthLocal > 0f ? m_maxHealthLocal : m_health;
    private float m_maxHealthLocal;
    public void SetMaxHealth(float health) { if (Zdo != null) Zdo.Set(ZDOVars.s_maxHealth, health); else m_maxHealthLocal = health; if (GetHealth() > health) SetHealth(health); }
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed, false);
    public void SetTamed(bool tamed) { if (Zdo != null && Zdo.GetBool(ZDOVars.s_tamed, false) != tamed) RPC_SetTamed(0L, tamed); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed) { if (Zdo != null) Zdo.Set(ZDOVars.s_tamed, tamed); }
    public int GetLevel() => m_level;
    public void SetLevel(int level) { if (level < 1) return; m_level = level; if (Zdo != null) Zdo.Set(s_levelKey, level); SetupMaxHealth(); }
    /// <summary>
    /// This is a fixed one unit above the pivot, whereas the game takes the collider's centre.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public float GetRadius() => m_radius;
    public float GetNoiseRange() => m_noiseRange;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    /// <summary>
    /// This is fixed far below any position, so nothing here is ever under water. The game tracks
    /// the actual liquid level.
    /// </summary>
    public float GetLiquidLevel() => -10000f;
    /// <summary>
    /// This and IsSwimming are always false here, while the game tracks ground contact and
    /// swimming.
    /// </summary>
    public bool IsOnGround() => false;
    public bool IsSwimming() => false;
    public virtual bool InAttack() => false;
    public GameObject GetVisual() => transform.Find("Visual") ? transform.Find("Visual").gameObject : null;
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; transform.rotation = rot; return true; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { m_lookDir = dir; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead() || hit == null) return;
        m_lastHit = hit;
        ApplyDamage(hit, true, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        // The raw damage is summed with no resistances, blocking or armour, which the game applies
        // first. For example, 5 blunt plus 3 fire takes 8 health.
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (this is Player player) player.OnDamaged(hit);
        CheckDeath();
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public void CheckDeath() { if (!IsDead() && GetHealth() <= 0f) OnDeath(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        if (Zdo != null) Zdo.Set(ZDOVars.s_dead, true);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    [Serializable] public partial class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [Serializable] public partial class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public override void Awake() { base.Awake(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { base.Start(); }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsBlocking() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { }
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    /// <summary>
    /// Any item goes into the right hand, where the game picks the slot from the item's type, such
    /// as armour or shield.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_rightItem != null && m_rightItem != item) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems() { UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = m_utilityItem = m_trinketItem = m_ammoItem = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        // Used on what the player looks at: the hovered object's Interactable takes it first.
        GameObject hover = !fromInventoryGui && this is Player player ? player.GetHoverObject() : null;
        Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        // There is no eating or other use by item type. Anything the hovered object does not take
        // is just equipped or unequipped.
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        // The items only leave the inventory, while the game also spawns them in the world.
        return inventory.RemoveItem(item, amount);
    }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showIconOnly = false) { }
}

public partial class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits, NoSnow, SnowTooDeep }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public readonly List<KeyValuePair<MessageHud.MessageType, string>> m_messages = new List<KeyValuePair<MessageHud.MessageType, string>>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>(), m_knownBiome = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public bool m_noPlacementCost, m_autoRun, m_attached, m_teleporting, m_inCutscene;
    public float m_maxPlaceDistance = 5f, m_placeRotationDegrees = 22.5f, m_lastToolUseTime, m_placePressedTime = -1000f, m_removePressedTime = -1000f, m_queuedAttackTimer, m_queuedSecondAttackTimer;
    public int m_placeRotation, m_interactMask;
    public GameObject m_placementGhost, m_hovering;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public PieceTable m_buildPieces;
    public Transform m_attachPoint, m_attachPointCamera;
    public Collider[] m_attachColliders;
    public Vector3 m_detachOffset;
    public IDoodadController m_doodadController;
    private long m_playerID;
    private string m_playerName = "";

    public override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; }
    public override void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; base.OnDestroy(); }
    public void SetLocalPlayer() { m_localPlayer = this; }
    public static List<Player> GetAllPlayers() => s_players;
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) { foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p); }
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; if (m_nview && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); } }
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showIconOnly = false)
    {
        m_messages.Add(new KeyValuePair<MessageHud.MessageType, string>(type, msg));
        if (MessageHud.instance && m_localPlayer == this) MessageHud.instance.ShowMessage(type, msg, amount, icon, showIconOnly);
    }
    public GameObject GetHoverObject() => m_hovering;
    /// <summary>
    /// This is always true, where the game refuses input while menus or text entry are open.
    /// </summary>
    public bool TakeInput() => true;
    public bool IsAttached() => m_attached;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRiding() => false;
    /// <summary>
    /// The player moves at once and m_teleporting stays false, while the game keeps the player
    /// teleporting over several frames.
    /// </summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { m_teleporting = false; return base.TeleportTo(pos, rot, distantTeleport); }
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset; m_attachPointCamera = cameraPos;
        m_attachColliders = colliderRoot ? colliderRoot.GetComponentsInChildren<Collider>() : null;
    }
    public void AttachStop() { if (!m_attached) return; if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset); m_attached = false; m_attachPoint = null; m_attachPointCamera = null; m_attachColliders = null; }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }
    // The controller, while still valid, releases the player (its OnUseStop); then the player controls nothing.
    public void StopDoodadControl() { if (m_doodadController != null && m_doodadController.IsValid()) m_doodadController.OnUseStop(this); m_doodadController = null; }
    public void FaceLookDirection() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false) { m_moveDir = movedir; m_autoRun = autoRun; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item) { if (item != null && item.m_shared != null) m_knownMaterial.Add(item.m_shared.m_name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome) { if (biome != null) m_knownBiome.Add(biome.Biome.ToString()); }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_item && recipe.m_enabled && (m_noPlacementCost || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))) available.Add(recipe);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (!piece) return false;
        if (mode == RequirementMode.IsKnown) return m_noPlacementCost || m_knownRecipes.Contains(piece.m_name);
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem && req.m_amount > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!recipe) return false;
        if (discover) return m_noPlacementCost || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name);
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount * amount) return false;
        return true;
    }
    public PieceTable GetBuildTool() => m_buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; UpdateAvailablePiecesList(); }
    public void UpdateAvailablePiecesList() { if (m_buildPieces) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost); }
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p) { if (m_buildPieces) m_buildPieces.SetSelected(p); SetupPlacementGhost(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost) { UnityEngine.Object.Destroy(m_placementGhost); m_placementGhost = null; }
        Piece piece = GetSelectedPiece();
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = piece.gameObject.name;
    }
    public void SetPlacementGhostValid(bool valid) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone) { m_placementStatus = m_placementGhost ? PlacementStatus.Valid : PlacementStatus.Invalid; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt) { }
    // The local player's frame reads the build tool's input, as the game's player does.
    public void Update() { if (m_localPlayer == this) UpdatePlacement(true, Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (!piece || m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        PlacePiece(piece, m_placementGhost ? m_placementGhost.transform.position : transform.position, m_placementGhost ? m_placementGhost.transform.rotation : transform.rotation, true);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject made = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = made.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) foreach (Piece.Requirement req in piece.m_resources) if (req.m_resItem && req.m_amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        if (!piece || !piece.m_canBeRemoved) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove(); else if (ZNetScene.instance) ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_randomMoveInterval = 5f, m_timeSinceHurt = 99999f, m_lastFlee = -99999f;
    public bool m_reachedRandomMoveTarget = true, m_huntPlayer, m_alerted, m_despawnInDay, m_eventCreature;
    public Vector3 m_randomMoveTarget, m_patrolPoint;
    public Character m_character;
    public ZNetView m_nview;
    public Animator m_animator;
    public Tameable m_tamable;
    public static readonly List<BaseAI> s_instances = new List<BaseAI>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponentInChildren<Animator>();
        m_tamable = GetComponent<Tameable>();
        InvokeRepeating(nameof(DoIdleSound), 5f, 5f);
    }
    public virtual void OnDestroy() { s_instances.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) { m_timeSinceHurt += dt; return m_nview && m_nview.IsValid() && m_nview.IsOwner(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoIdleSound() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null; float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < m_viewRange && d < bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = Side(a), fb = Side(b);
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        return true;
    }
    private static Character.Faction Side(Character c) => c.IsTamed() || c.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : c.GetFaction();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TimeSpan GetTimeSinceSpawned()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return TimeSpan.Zero;
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        if (spawned == 0L) { spawned = ZNet.instance.GetTime().Ticks; m_nview.GetZDO().Set(ZDOVars.s_spawnTime, spawned); }
        return ZNet.instance.GetTime() - new DateTime(spawned);
    }
    public bool HaveRider() => m_tamable && m_tamable.HaveRider();
    public bool HuntPlayer() => m_huntPlayer;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public void SetEventCreature(bool eventCreature) { m_eventCreature = eventCreature; }
    public void SetPatrolPoint() { m_patrolPoint = transform.position; }
    public void ResetRandomMovement() { m_reachedRandomMoveTarget = true; }
    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
    /// <summary>
    /// No path is ever found, and MoveTo below only stops once in range without moving anything,
    /// where the game pathfinds on its navmesh.
    /// </summary>
    public bool HavePath(Vector3 target) => false;
    public bool MoveTo(float dt, Vector3 point, float dist, bool run) { if (Vector3.Distance(point, transform.position) < Mathf.Max(dist, 0.5f)) { StopMoving(); return true; } return false; }
    public void MoveTowards(Vector3 dir, bool run) { if (m_character) m_character.SetMoveDir(dir.normalized); }
    public void LookAt(Vector3 point) { if (m_character) m_character.SetLookDir(point - transform.position); }
    public void LookTowards(Vector3 dir) { if (m_character) m_character.SetLookDir(dir); }
    public bool IsSleeping() => false;
}

public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public ItemDrop m_consumeTarget;
    public GameObject m_follow;
    public float m_alertRange = 9999f, m_consumeRange = 2f, m_randomMoveUpdateTimer;
    public bool m_fleeIfNotAlerted, m_fleeIfHurtWhenTargetCantBeReached = true, m_enableHuntPlayer, m_attackPlayerObjects = true;
    public float m_fleeIfLowHealth;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid && UpdateConsumeItem(humanoid, dt)) return true;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt) => false;
    public bool CanConsume(ItemDrop.ItemData item) => item != null && m_consumeItems.Any(i => i && i.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
}

public partial class AnimalAI : BaseAI
{
    public Character m_target;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public partial class StaticTarget : MonoBehaviour { }

public partial class RandomFlyingBird : MonoBehaviour { }
public partial class Fish : MonoBehaviour { }

public partial class PlayerController : MonoBehaviour { public static bool HasInputDelay; }

public partial class Tameable : MonoBehaviour, Interactable
{
    public float m_tamingTime = 1800f, m_fedDuration = 30f;
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public EffectList m_petEffect = new EffectList(), m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList();
    public bool m_rider, m_commandable, m_startsTamed;
    public ItemDrop m_saddleItem;
    public List<string> m_randomStartingName = new List<string>();
    private static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); m_monsterAI = GetComponent<MonsterAI>(); }
    public bool IsTamed() => m_character && m_character.IsTamed();
    public bool HaveRider() => m_rider;
    public bool IsHungry()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        float left = m_nview.GetZDO().GetFloat(s_tameTimeLeft, m_tamingTime) - time;
        m_nview.GetZDO().Set(s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f && m_character) m_character.SetTamed(true);
    }
    /// <summary>
    /// Petting, commanding and feeding all do nothing here, while the game's tameable handles them.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f, m_totalCheckRange = 10f, m_pregnancyDuration = 10f, m_spawnOffset = 2f;
    public int m_maxCreatures = 4, m_minOffspringLevel;
    public GameObject m_offspring;
    public EffectList m_birthEffects = new EffectList(), m_loveEffects = new EffectList();
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Character m_character;
    public Tameable m_tameable;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_baseAI = GetComponent<BaseAI>(); m_character = GetComponent<Character>(); m_tameable = GetComponent<Tameable>();
        InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        if (IsPregnant())
        {
            if (IsDue()) { ResetPregnancy(); if (m_offspring) UnityEngine.Object.Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.identity); }
            return;
        }
        // No partner or love count is needed here: any tamed, unpregnant animal below
        // m_maxCreatures nearby becomes pregnant. The game requires a partner in range and several
        // successful checks.
        if (!ReadyForProcreation()) return;
        string prefab = Utils.GetPrefabName(gameObject);
        int count = Character.GetAllCharacters().Count(c => c && Vector3.Distance(c.transform.position, transform.position) < m_totalCheckRange && (Utils.GetPrefabName(c.gameObject) == prefab || m_offspring && Utils.GetPrefabName(c.gameObject) == m_offspring.name));
        if (count >= m_maxCreatures) return;
        MakePregnant();
    }
    public bool ReadyForProcreation() => m_character && !m_character.IsDead() && m_character.IsTamed() && !IsPregnant();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePregnant() { m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks); }
    public void ResetPregnancy() { m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L); }
    public bool IsPregnant() => m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDue()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        return start != 0L && (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > m_pregnancyDuration;
    }
}

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    [Serializable] public partial class GrownEntry { public GameObject m_prefab; public float m_weight = 1f; }
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    public GameObject m_grownPrefab;
    public BaseAI m_baseAI;
    public ZNetView m_nview;
    public void Start() { m_baseAI = GetComponent<BaseAI>(); m_nview = GetComponent<ZNetView>(); InvokeRepeating(nameof(GrowUpdate), UnityEngine.Random.Range(10f, 15f), 10f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_baseAI) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        Character own = GetComponent<Character>();
        // m_altGrownPrefabs is ignored here, whereas the game picks among those prefabs by weight.
        Character grown = m_grownPrefab ? UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>() : null;
        if (own && grown) { if (m_inheritTame) grown.SetTamed(own.IsTamed()); grown.SetLevel(own.GetLevel()); }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class EggGrow : MonoBehaviour
{
    public ItemDrop m_item;
    public bool CanGrow() => m_item && m_item.m_itemData != null && m_item.m_itemData.m_stack <= 1;
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
}

public partial class EggHatch : MonoBehaviour
{
    public GameObject m_spawnPrefab;
    public Vector3 m_spawnOffset = new Vector3(0f, 0.5f, 0f);
    public void Hatch()
    {
        if (m_spawnPrefab) UnityEngine.Object.Instantiate(m_spawnPrefab, transform.TransformPoint(m_spawnOffset), Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public EffectList m_removeEffect = new EffectList();
    private static readonly int s_drops = "drops".GetStableHashCode();
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLootList(CharacterDrop characterDrop)
    {
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++) { zdo.Set(("drop_hash" + i).GetStableHashCode(), drops[i].Key.name.GetStableHashCode()); zdo.Set(("drop_amount" + i).GetStableHashCode(), drops[i].Value); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot(Vector3 center)
    {
        if (!m_nview || !m_nview.IsValid() || !ZNetScene.instance) return;
        ZDO zdo = m_nview.GetZDO();
        var drops = new List<KeyValuePair<GameObject, int>>();
        int count = zdo.GetInt(s_drops, 0);
        for (int i = 0; i < count; i++) { GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt(("drop_hash" + i).GetStableHashCode(), 0)); if (prefab) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt(("drop_amount" + i).GetStableHashCode(), 0))); }
        CharacterDrop.DropItems(drops, center, 0.5f);
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable] public partial class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer, m_levelMultiplier = true, m_levelMultiplierNotAmount, m_dontScale; }
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;
    public void Start() { m_character = GetComponent<Character>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), (m_character ? m_character.GetCenterPoint() : transform.position) + transform.TransformVector(Vector3.zero), 0.5f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? Mathf.Max(1, m_character.GetLevel()) : 1;
        // m_onePerPlayer, m_levelMultiplierNotAmount and m_dontScale have no effect here. With
        // m_levelMultiplier, a level 3 creature rolling 1 to 2 drops 3 or 6.
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
            for (int i = 0; i < drop.Value; i++) UnityEngine.Object.Instantiate(drop.Key, centerPos, Quaternion.identity);
    }
}

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public EffectList m_startEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_triggerEffect = new EffectList(), m_burstEffect = new EffectList();
    public float m_attackEitr, m_damageMultiplier = 1f, m_projectileVel = 10f, m_reloadEitrDrain, m_reloadTime = 2f;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public bool m_perBurstResourceUsage, m_requiresReload;
}

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public partial class AgentSettings { public AgentType m_agentType; public UnityEngine.AI.NavMeshBuildSettings m_build; public bool m_canSwim = true; public int m_areaMask = -1; public AgentSettings(AgentType type) { m_agentType = type; } }
    public partial class NavMeshTile { public Vector3Int m_tile; public Vector3 m_center; public float m_pokeTime = -1000f, m_buildTime = -1000f; public UnityEngine.AI.NavMeshData m_data; public UnityEngine.AI.NavMeshDataInstance m_instance; }
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public static Pathfinding instance;
    public LayerMask m_layers;
    public float m_tileSize = 64f;
    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    public void Awake() { instance = this; }
    public AgentSettings AddAgent(AgentType type, AgentSettings copy = null) { var settings = new AgentSettings(type); m_agentSettings[type] = settings; return settings; }
    /// <summary>
    /// Pathfinding always fails here and no tiles exist or get built, while the game searches and
    /// builds its navmesh.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false) => false;
    public NavMeshTile GetNavTile(Vector3 point, AgentType agent) => null;
    public AgentSettings GetSettings(AgentType agent) => m_agentSettings.TryGetValue(agent, out AgentSettings settings) ? settings : AddAgent(agent);
    public Vector3Int GetTile(Vector3 point, AgentType agent) => new Vector3Int(Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize), Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize), (int)agent);
    public bool IsBuilding() => false;
    public void PokeArea(Vector3 point, AgentType agentType) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildTile(NavMeshTile tile) { }
}

public partial class Leviathan : MonoBehaviour
{
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Leave() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_dead, true); }
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 1f;
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;
    public bool m_destroyed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) { if (!m_destroyed && m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed || hit.m_toolTier < m_minToolTier) return;
        // The modifiers in m_damages are not applied, while the game reduces the hit by them
        // before subtracting.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        CreateDestructionEffects(transform.position, hit != null ? hit.m_dir : Vector3.zero, hit);
        m_destroyed = true;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
    public void CreateDestructionEffects(Vector3 hitPoint, Vector3 hitDir, HitData hit)
    {
        if (m_spawnWhenDestroyed) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
    }
}

public partial class Ship : MonoBehaviour, IDoodadController { }
public partial class Vagon : MonoBehaviour { }
public partial class Teleport : MonoBehaviour { public Teleport m_targetPoint; }
public partial class Door : MonoBehaviour { public ItemDrop m_keyItem; public bool m_canNotBeClosed; }
public partial class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
    public string m_name = "Shield generator";
    public int m_maxFuel = 10;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public float m_maxShieldRadius = 30f;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }
    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public static bool IsInsideShield(Vector3 point) => m_instances.Any(s => s && s.GetFuel() > 0f && Vector3.Distance(s.transform.position, point) < s.m_maxShieldRadius);
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public partial class EffectArea : MonoBehaviour { }
