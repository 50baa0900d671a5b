// Stand-in for the game's own types (global namespace), as src/ uses them: items, inventories, containers, recipes, effects. Not the game: plain state, no rendering or audio.
// Host plumbing: ObjectDB and AudioMan set their instance in Awake; ObjectDB keeps its prefabs in the public lists m_items and m_recipes (GetItemPrefab looks them up by name);
// an item prefab is a GameObject with an ItemDrop whose m_itemData.m_shared says what it is; an ItemDrop that wakes takes its own copy of m_itemData (m_shared stays shared). Inventory.Save writes ItemVersion, the count, then each item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    [Serializable] public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        [Serializable] public partial class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_toolTier;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_attackForce;
            public bool m_autoStack = true, m_useDurability;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public float m_equipDuration = 1f;
            public PieceTable m_buildPieces;
            public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_startEffect = new EffectList();
            public GameObject m_spawnOnHitTerrain;
            public AnimationState m_animationState;
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp, m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public void Save(ZPackage pkg)
        {
            pkg.Write((int)(m_durability * 100f));
            pkg.Write(m_dropPrefab ? Utils.GetPrefabName(m_dropPrefab).GetStableHashCode() : 0);
            pkg.Write(m_stack); pkg.Write(m_gridPos); pkg.Write(m_equipped); pkg.Write(m_quality); pkg.Write(m_variant);
            pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel); pkg.Write(m_pickedUp);
        }
        internal const int ItemVersion = 110;
        internal static (int, ItemData) Read(ZPackage pkg)
        {
            var item = new ItemData { m_durability = pkg.ReadInt() / 100f };
            int prefab = pkg.ReadInt();
            item.m_stack = pkg.ReadInt(); item.m_gridPos = pkg.ReadVector2i(); item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) { string key = pkg.ReadString(); item.m_customData[key] = pkg.ReadString(); }
            item.m_worldLevel = pkg.ReadInt(); item.m_pickedUp = pkg.ReadBool();
            return (prefab, item);
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview && m_nview.IsValid()) Load();
    }
    private void OnDestroy() { s_instances.Remove(this); }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_itemData.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_itemData, pkg.GetArray());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData) : null;
        if (data == null) return;
        ItemData loaded = ItemData.Read(new ZPackage(data)).Item2;
        loaded.m_shared = m_itemData.m_shared; loaded.m_dropPrefab = m_itemData.m_dropPrefab;
        m_itemData = loaded;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool save) { if (save) item.Save(); }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        OnCreateNew(drop, true);
        return drop;
    }
    /// <summary>
    /// In this stub AutoStackItems only checks its early-out conditions and then returns, so no
    /// nearby drop is ever merged into this one, while the game's ItemDrop gathers matching drops
    /// lying close by into this stack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (!m_itemData.m_shared.m_autoStack || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
    }
    /// <summary>
    /// Pickup here depends only on a valid network view: autoPickupDelay is ignored, whereas the
    /// game also holds back pickup of a freshly dropped item for a short time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) => m_nview && m_nview.IsValid();
    public void MakePiece(bool destroyOnPickup = false) { }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    private int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// matchWorldLevel is ignored in this stub, so stacks of every world level with the given name
    /// and quality are counted together.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    private int FreeRoomFor(ItemDrop.ItemData item)
        => GetEmptySlots() * item.m_shared.m_maxStackSize + m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_stack < a.m_shared.m_maxStackSize;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeRoomFor(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1) { ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null; return drop && CanAddItem(drop.m_itemData, stack); }

    public bool AddItem(ItemDrop.ItemData item) => Add(item) != null;
    // Tops up held stacks first, then takes the rest into empty slots; answers the stack that took the last of it, or null.
    private ItemDrop.ItemData Add(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return null;
        ItemDrop.ItemData last = item;
        foreach (ItemDrop.ItemData held in m_inventory.ToList())
        {
            if (item.m_stack <= 0) break;
            if (!Stacks(held, item)) continue;
            int moved = Math.Min(item.m_stack, held.m_shared.m_maxStackSize - held.m_stack);
            held.m_stack += moved; item.m_stack -= moved; last = held;
        }
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData part = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
            part.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            if (part != item) item.m_stack -= part.m_stack; else item.m_stack = part.m_stack;
            part.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(part);
            last = part;
            if (part == item) break;
        }
        Changed();
        return last;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
            ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool cheated = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp; item.m_cheated = cheated;
        return Add(item);
    }
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>
    /// worldLevelBased is ignored here: stacks are taken in list order by name and quality alone,
    /// whatever their world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, Math.Min(amount, item.m_stack), x, y)) return false;
        fromInventory.RemoveItem(item, Math.Min(amount, item.m_stack));
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
            int move = Math.Min(item.m_stack, m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack));
            if (move <= 0) continue;
            ItemDrop.ItemData part = item.Clone(); part.m_stack = move;
            AddItem(part);
            fromInventory.RemoveItem(item, move);
            moved += move;
        }
        return moved;
    }
    public void Changed(bool save = true, bool notify = true) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(ItemDrop.ItemData.ItemVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt(), count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Read(pkg);
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            item.m_dropPrefab = go; item.m_shared = drop.m_itemData.m_shared;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake() { instance = this; UpdateRegisters(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item) return item;
        return m_items.Find(i => i && i.name.GetStableHashCode() == hash);
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + (quality - 1);
}

public partial class StatusEffect : ScriptableObject { }

public partial class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open, m_closed, m_destroyedLootPrefab;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview || !m_nview.IsValid()) return;
        Load();
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }
    private void OnContainerChanged() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save(); }
    public Inventory GetInventory() => m_inventory;
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    /// <summary>
    /// Every player gets access in this stub; the game's Container checks m_privacy and, with
    /// m_checkGuardStone, guard stones before it lets a player open the chest.
    /// </summary>
    public bool CheckAccess(long playerID) => true;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if (CheckAccess(playerID)) m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_inventory.NrOfItems() == 0;
    /// <summary>
    /// The open request is always granted in this stub, even while the chest is in use; the game
    /// refuses when the chest is already open for someone else or access is denied.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID) => m_nview.InvokeRPC(uid, "OpenRespons", true);
    // The opener's own machine shows the chest in its inventory screen.
    private void RPC_OpenRespons(long uid, bool granted) { if (granted && Player.m_localPlayer && InventoryGui.instance) InventoryGui.instance.Show(this); }
    /// <summary>
    /// Both request handlers do nothing here, so no take-all or stack reply is ever sent back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID) { }
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
    public void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        Action changed = m_inventory.m_onChanged;
        m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = changed;
    }
}

public partial class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; public float m_weight = 1f; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public bool IsEmpty() => m_drops.Count == 0;
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    /// <summary>
    /// amount is ignored in this stub: the list is built from one fresh GetDropListItems roll,
    /// holding one prefab entry per unit of each rolled stack, so the size comes from
    /// m_dropMin..m_dropMax and the stack ranges, not from amount.
    /// </summary>
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        foreach (ItemDrop.ItemData item in GetDropListItems()) for (int i = 0; i < item.m_stack; i++) result.Add(item.m_dropPrefab);
        return result;
    }
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var left = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && left.Count > 0; i++)
        {
            float roll = UnityEngine.Random.Range(0f, left.Sum(d => d.m_weight));
            DropData pick = left[left.Count - 1];
            foreach (DropData d in left) { if (roll <= d.m_weight) { pick = d; break; } roll -= d.m_weight; }
            ItemDrop drop = pick.m_item ? pick.m_item.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = pick.m_item;
                item.m_stack = UnityEngine.Random.Range(Math.Max(1, pick.m_stackMin), Math.Max(1, pick.m_stackMax) + 1);
                result.Add(item);
            }
            if (m_oneOfEach) left.Remove(pick);
        }
        return result;
    }
}

public partial class EffectList
{
    /// <summary>
    /// In this stub Create spawns nothing and always returns an empty array, while the game's
    /// EffectList instantiates its effect prefabs at the given position and returns them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnedBy = default)
        => new GameObject[0];
}

public partial class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioSource m_audioSource;
    private float m_volumeModifier = 1f;
    /// <summary>
    /// Play and Stop have empty bodies here, so no sound is ever started or stopped; the volume
    /// modifier is only stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play() { }
    public void Stop() { }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public Vector3 m_listenerPos;
    private void Awake() { instance = this; }
}

public partial class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public int m_spawnCount = 1;
    public float m_aoe;
    public bool m_onlySpawnedProjectilesDealDamage;
    public EffectList m_hitEffects = new EffectList();
}

public partial class SpawnAbility : MonoBehaviour { }

public partial class ImpactEffect : MonoBehaviour
{
    /// <summary>
    /// A collision does nothing in this stub; no impact damage or effects are produced.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter() { }
}

public partial class PickableItem : MonoBehaviour
{
    [Serializable] public struct RandomItem { public ItemDrop m_itemPrefab; public int m_stackMin, m_stackMax; }
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
    public int m_stack = 1;
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.IsValid()) m_nview.Register<int>("Pick", RPC_Pick); }
    public int GetStackSize() => m_stack > 0 ? m_stack : 1;
    /// <summary>
    /// Picking here ignores bonus and spawns no item: the owner only calls the empty effect list
    /// and destroys the object, while the game's PickableItem drops its item stack, plus the bonus,
    /// where it stood.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class LevelEffects : MonoBehaviour
{
    public class LevelSetup { public float m_scale = 1f, m_hue, m_saturation, m_value; public bool m_setEmissiveColor; public Color m_emissiveColor; public GameObject m_enableObject; }
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    /// <summary>
    /// Start has an empty body in this stub, so no entry of m_levelSetups is ever applied.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public partial class FootStep : MonoBehaviour
{
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponentInParent<ZNetView>(); }
    /// <summary>
    /// These footstep handlers have empty bodies here: no step or landing effects play, and nothing
    /// is sent to other machines.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoot(Transform foot) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLand() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Step(long sender, int effectIndex, Vector3 point) { }
}

public partial class AnimationEffect : MonoBehaviour
{
    /// <summary>
    /// Animation events are ignored in this stub; no effect prefab is spawned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Effect(AnimationEvent e) { }
}

public partial class MeleeWeaponTrail : MonoBehaviour { public bool Emit { get; set; } }

public partial class WeaponLoadState : MonoBehaviour { public GameObject m_unloaded, m_loaded; }

public partial class TimedDestruction : MonoBehaviour { }

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        foreach (ItemDrop.ItemData item in m_dropWhenDestroyed.GetDropListItems())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * m_spawnYOffset, Quaternion.identity);
    }
}
