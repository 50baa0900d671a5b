/*
 * Speeds up the aging of planted crops and the respawn of picked pickables while they sit inside a
 * living planting area, and performs worker harvests of pickables. Harmony postfixes attach a
 * PlantGrowth to each networked plant or respawning pickable. For the ZDO owner, that component
 * ticks once a second and converts real elapsed world time times (area rate − 1) into extra
 * seconds stored in the ZDO. The Plant.TimeSincePlanted and Pickable.ShouldRespawn postfixes then
 * add those stored seconds. PlantHarvest rolls the drops of a pickable that holds a fresh worker
 * lease. It then applies the pick behind a started marker and a completed marker, so repeating the
 * same operation does no further harm.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
namespace Fenvelor.Planting
{
    /// <summary>Wall-clock plant/pickable age without simulating stopped areas.</summary>
    internal sealed class PlantGrowth : MonoBehaviour
    {
        /// <summary>
        /// ZDO float holding the extra seconds earned in the current generation. It is summed by
        /// Tick and read back through SavedBonus.
        /// </summary>
        internal const string BonusKey = "fenvelor.plant.growth.bonus.v1";
        /// <summary>
        /// ZDO long recording which plant or pick timestamp the stored bonus belongs to. When that
        /// timestamp changes, the bonus is reset.
        /// </summary>
        private const string GenerationKey = "fenvelor.plant.growth.generation.v1";
        private static Harmony patches;
        private ZNetView view;
        private Pickable pickable;
        /// <summary>
        /// wasEligible and previousRate carry the previous tick's rate, so each interval is
        /// credited at the lower of its two end rates.
        /// </summary>
        private bool wasEligible;
        private float previousRate;
        /// <summary>
        /// A value of 0 means there is no baseline yet, so the next tick observes zero seconds.
        /// </summary>
        private long previousWorldTime;
        /// <summary>
        /// Shared cache of planting areas. It is rebuilt when the ZDOMan instance changes or one
        /// second after the last rebuild.
        /// </summary>
        private static ZDOMan world;
        private static float nextRefresh;
        /// <summary>
        /// Must run before plants wake, because attaching and the age and respawn bonuses all come
        /// from these postfixes.
        /// </summary>
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.plant.growth");
            patches.Patch(AccessTools.Method(typeof(Plant), "Awake"), postfix: Hook("PlantStarted"));
            patches.Patch(AccessTools.Method(typeof(Pickable), "Awake"), postfix: Hook("PickableStarted"));
            patches.Patch(AccessTools.Method(typeof(Plant), nameof(Plant.TimeSincePlanted)), postfix: Hook("Age"));
            patches.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.ShouldRespawn)),
                postfix: Hook("Respawn"));
            PlantMaturity.AddPatches(patches);
        }
        private static HarmonyMethod Hook(string name)
        { return new HarmonyMethod(typeof(PlantGrowth), name); }
        internal static void StopPatches()
        {
            patches?.UnpatchSelf();
            // Clears the cached areas and resets the refresh timer, so the next CoverageRate call
            // rebuilds from scratch.
            patches = null; areas.Clear(); world = null; nextRefresh = 0f;
        }
        private static void PlantStarted(Plant __instance) { Attach(__instance); }
        private static void PickableStarted(Pickable __instance)
        {
            // Only pickables with a respawn time can gain respawn bonus, so pickables without one
            // get no component.
            if (__instance.m_respawnTimeMinutes > 0f) Attach(__instance);
        }
        private static void Attach(Component component)
        {
            var view = component.GetComponent<ZNetView>();
            // Skips ghost or invalid views. The GetComponent check stops a second PlantGrowth if
            // Awake runs twice on the same object.
            if (view && view.IsValid() && !view.m_ghost &&
                !component.GetComponent<PlantGrowth>()) component.gameObject.AddComponent<PlantGrowth>();
        }
        private void Awake()
        {
            view = GetComponent<ZNetView>(); pickable = GetComponent<Pickable>();
            // The first tick comes one second after Awake, then one every second.
            InvokeRepeating("Tick", 1f, 1f);
        }
        private void OnEnable()
        {
            // Dropping the baseline on re-enable means time spent disabled is never credited.
            // ObservedSeconds returns 0 when the previous time is 0.
            previousWorldTime = 0L; wasEligible = false;
        }
        /// <summary>
        /// Fixed-multiplier variant. It gives 0 unless both ends are eligible and elapsed is
        /// finite. For example, 10 s gives 5 s for a tree and 30 s otherwise.
        /// </summary>
        internal static float Bonus(float elapsed, bool previousEligible, bool eligible, bool tree)
        {
            if (!previousEligible || !eligible || float.IsNaN(elapsed) || float.IsInfinity(elapsed))
                return 0f;
            return Mathf.Max(0f, elapsed) * (tree ? 0.5f : 3f);
        }
        /// <summary>
        /// Growth speed multiplier of a living area: crops 4× (8× when upgraded), trees 1.5× (4×
        /// when upgraded).
        /// </summary>
        internal static float Rate(bool tree, bool upgraded)
        {
            if (!tree) return upgraded ? 8f : 4f;
            return upgraded ? 4f : 1.5f;
        }
        /// <summary>
        /// Extra seconds are elapsed × (min(before, current) − 1). For example, 2 s going from rate
        /// 4 to rate 8 gives 2 × 3 = 6. Any rate at or below 1, or a NaN rate, fails the &gt; 1
        /// tests and yields 0.
        /// </summary>
        internal static float BonusAtRate(float elapsed, float before, float current)
        {
            if (!(before > 1f) || !(current > 1f) || float.IsNaN(elapsed)
                || float.IsInfinity(elapsed)) return 0f;
            return Mathf.Max(0f, elapsed) * (Mathf.Min(before, current) - 1f);
        }
        internal static bool InArea(Vector3 point, Vector3 center, float radius)
        {
            // The Horizontal value is compared against the squared radius, so no square root is
            // taken.
            return PlantWorld.Horizontal(point, center) <= radius * radius;
        }
        private static float CoverageRate(Vector3 position, bool tree)
        {
            // The rebuild is shared by every PlantGrowth, so the post and spirit scan runs at most
            // about once per second rather than once per plant.
            if (!ReferenceEquals(world, ZDOMan.instance) || Time.unscaledTime >= nextRefresh)
            {
                world = ZDOMan.instance; nextRefresh = Time.unscaledTime + 1f; areas.Clear();
                foreach (var post in Fenvelor.Farming.FarmPost.Loaded)
                {
                    // At most 128 areas are kept. Posts beyond that are skipped, not re-sorted.
                    if (!post || !post.IsPlanting || areas.Count >= 128) continue;
                    var view = post.GetComponent<ZNetView>();
                    var settings = post.GetComponent<PlantingPost>().ReadSettings();
                    // A post without a readable identity is left out, because the identity breaks
                    // ties when choosing between overlapping areas.
                    if (!view || !view.IsValid() || view.m_ghost || settings == null ||
                        !Fenvelor.Farming.FarmStorage.Identity(view.GetZDO(), "fenvelor.identity.v1",
                            out var id)) continue;
                    var area = new Area
                    {
                        Center = post.transform.position, Radius = settings.Radius, Identity = id,
                        Tree = Fenvelor.Farming.WorkerContext.IsTreePost(view.GetZDO()),
                        Upgraded = view.GetZDO().GetBool("fenvelor.worker.upgrade.active." + 0.ToString(), false)
                    };
                    // An area counts as living only when work is enabled and at least one linked
                    // spirit stands inside its radius alive with positive health.
                    if (Fenvelor.Farming.PostWork.Enabled(view.GetZDO()))
                        foreach (var spirit in Fenvelor.Farming.FarmSpirit.Loaded)
                        {
                            if (!spirit || !spirit.View || !spirit.View.IsValid() ||
                                !Fenvelor.Farming.WorkerContext.Linked(view.GetZDO(), spirit.View.GetZDO()) ||
                                !InArea(spirit.transform.position, area.Center, area.Radius)) continue;
                            var character = spirit.GetComponent<Character>();
                            if (!character || character.IsDead() || character.GetHealth() <= 0f) continue;
                            area.Living = true; break;
                        }
                    areas.Add(area);
                }
            }
            // Picks the nearest area of the same kind (tree or crop) that contains the position.
            // When two are equally near, the one with the smaller Identity wins, so the choice
            // does not depend on load order.
            Area selected = null; float distance = float.PositiveInfinity;
            foreach (var area in areas)
            {
                float value = PlantWorld.Horizontal(position, area.Center);
                if (area.Tree != tree || value > area.Radius * area.Radius || value > distance) continue;
                if (value == distance && selected != null &&
                    area.Identity.CompareTo(selected.Identity) >= 0) continue;
                selected = area; distance = value;
            }
            // Areas without a living spirit give rate 1, which BonusAtRate turns into no bonus.
            return selected != null && selected.Living
                ? Rate(tree, selected.Upgraded) : 1f;
        }
        private void Tick()
        {
            // Non-owners and unready states drop their baseline, so only the owner writes the
            // bonus and ownership changes start fresh.
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance ||
                !PlantCatalog.Ready)
            { wasEligible = false; previousWorldTime = 0L; return; }
            var now = ZNet.instance.GetTime().Ticks;
            // Measured from the previous tick even when the entry checks below bail out. This
            // keeps time spent ineligible from being credited later.
            var observed = ObservedSeconds(previousWorldTime, now);
            previousWorldTime = now;
            var zdo = view.GetZDO();
            PlantCatalog.Entry entry;
            // Pickables are looked up as mature entries and must be persistent; plants are looked
            // up as seedlings.
            if (!(pickable ? PlantCatalog.TryMature(zdo.GetPrefab(), out entry)
                    : PlantCatalog.TrySeedling(zdo.GetPrefab(), out entry))
                || (pickable && !entry.IsPersistent))
            { wasEligible = false; return; }
            // A pickable's generation is its picked time, a plant's is its plant time. A new pick
            // or replant therefore zeroes the bonus.
            long birth = zdo.GetLong(pickable ? ZDOVars.s_pickedTime : ZDOVars.s_plantTime, 0L);
            if (birth != zdo.GetLong(GenerationKey, 0L))
            {
                zdo.Set(GenerationKey, birth);
                zdo.Set(BonusKey, 0f);
                wasEligible = false;
            }
            // A pickable only accelerates while it is picked (waiting to respawn), and only when
            // its family is open.
            float rate = (!pickable || pickable.m_picked) && PlantMix.Open(entry.Family)
                ? CoverageRate(transform.position, entry.IsTree) : 1f;
            // After an ineligible tick, the previous rate is taken as 1, so an interval that just
            // entered an area earns nothing.
            float gained = BonusAtRate(observed, wasEligible ? previousRate : 1f, rate);
            wasEligible = rate > 1f; previousRate = rate;
            if (gained > 0f) zdo.Set(BonusKey, zdo.GetFloat(BonusKey, 0f) + gained);
        }
        internal static float ObservedSeconds(long before, long now)
        {
            // World time is in 100 ns ticks (10,000,000 per second). For example, a difference of
            // 25,000,000 is 2.5 s. A missing or non-increasing baseline gives 0.
            return before <= 0L || now <= before ? 0f : (float)((now - before) / 10000000.0);
        }
        private static float SavedBonus(ZDO zdo, int clock)
        {
            // The bonus counts only if its generation equals the clock field. If neither key was
            // ever written, the defaults −1 and 0 differ, so the result is 0.
            return zdo == null || zdo.GetLong(GenerationKey, -1L) != zdo.GetLong(clock, 0L)
                ? 0f : Mathf.Max(0f, zdo.GetFloat(BonusKey, 0f));
        }
        private static void Age(Plant __instance, ref double __result)
        {
            var view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid()) __result += SavedBonus(view.GetZDO(), ZDOVars.s_plantTime);
        }
        private static void Respawn(Pickable __instance, ref bool __result)
        {
            var view = __instance.GetComponent<ZNetView>();
            // Only turns a native false into true, and only for picked pickables that have a
            // respawn time.
            if (__result || !view || !view.IsValid() || !ZNet.instance || !__instance.m_picked
                || __instance.m_respawnTimeMinutes <= 0f) return;
            var zdo = view.GetZDO();
            long picked = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            double elapsed = (ZNet.instance.GetTime().Ticks - picked) / 10000000.0;
            double required = __instance.m_respawnTimeMinutes * 60.0;
            // Acts only when the native timer has not yet elapsed but the bonus would push it
            // over. For example, required 300 s, elapsed 200 s and bonus 150 s give 350 > 300, so
            // the check continues.
            if (picked <= 1L || elapsed > required || elapsed + SavedBonus(zdo, ZDOVars.s_pickedTime) <= required) return;
            PlantCatalog.Entry entry;
            // A catalog entry whose family is closed blocks the early respawn. An item with no
            // catalog entry may still respawn early.
            if (PlantCatalog.TryMature(zdo.GetPrefab(), out entry) && !PlantMix.Open(entry.Family)) return;
            // The pickable's own spawn check, if set, still has the final say.
            __result = __instance.m_spawnCheck == null || __instance.m_spawnCheck(__instance);
        }
        private static readonly List<Area> areas = new List<Area>();
        private sealed class Area
        { internal Vector3 Center; internal float Radius; internal System.Guid Identity;
          internal bool Tree; internal bool Living; internal bool Upgraded; }
    }
    internal static class PlantHarvest
    {
        internal const string StartedKey = "fenvelor.plant.pick.started.v1";
        internal const string LastOperationKey = "fenvelor.plant.pick.applied.v1";
        /// <summary>
        /// True only for an active, networked, unpicked, enabled pickable whose item prefab carries
        /// an ItemDrop and which tar does not block.
        /// </summary>
        internal static bool Ready(Pickable pickable)
        {
            if (!pickable || !pickable.gameObject.activeInHierarchy || !pickable.m_nview ||
                !pickable.m_nview.IsValid() || pickable.GetPicked() || pickable.GetEnabled == 0 ||
                !pickable.CanBePicked() || !pickable.m_itemPrefab ||
                !pickable.m_itemPrefab.GetComponent<ItemDrop>()) return false;
            var tar = pickable.m_tarPreventsPicking ? pickable.GetComponent<Floating>() : null;
            return !tar || !tar.IsInTar();
        }
        internal static System.Guid LastOperation(Pickable pickable)
        {
            return LastOperation(pickable && pickable.m_nview ? pickable.m_nview.GetZDO() : null);
        }
        internal static System.Guid LastOperation(ZDO target)
        {
            return ReadOperation(target, LastOperationKey);
        }
        /// <summary>
        /// Operations are stored as 32-digit "N" GUID strings. Missing or malformed values read as
        /// Guid.Empty.
        /// </summary>
        private static System.Guid ReadOperation(ZDO target, string key)
        {
            System.Guid value;
            return target == null || !System.Guid.TryParseExact(target.GetString(key, ""), "N",
                out value) ? System.Guid.Empty : value;
        }
        /// <summary>Roll only for the owner of a fresh, not yet started or applied reservation.</summary>
        internal static byte[] Roll(Pickable pickable)
        {
            // Throws rather than returning empty, so a caller cannot mistake a refused roll for an
            // empty harvest.
            if (!Ready(pickable) || !pickable.m_nview.IsOwner() || !Game.instance || !ZNet.instance)
                throw new System.InvalidOperationException(
                    "Plant harvest is not locally authoritative and ready.");
            var zdo = pickable.m_nview.GetZDO();
            Fenvelor.Farming.WorkerResources.Lease lease;
            // The lease must parse, still be fresh, and carry an operation that has neither
            // started nor been applied.
            if (!Fenvelor.Farming.WorkerResources.TryRead(
                    zdo.GetByteArray("fenvelor.worker.resource.v1"), out lease) ||
                !Fresh(lease, ZNet.instance.GetTime().Ticks) ||
                ReadOperation(zdo, StartedKey) == lease.Operation ||
                LastOperation(zdo) == lease.Operation)
                throw new System.InvalidOperationException(
                    "Plant harvest reservation is expired, malformed or already applied.");
            return Fenvelor.Farming.FarmCargo.Pack(RollItems(pickable, Game.instance.ScaleDrops,
                table => table.GetDropListItems(), Game.m_worldLevel));
        }
        /// <summary>
        /// Scaling and extra rolling are passed in as delegates. Roll supplies the game's drop
        /// scaling and the DropTable's own roll.
        /// </summary>
        internal static List<ItemDrop.ItemData> RollItems(Pickable pickable,
            System.Func<GameObject, int, int> scale, System.Func<DropTable, List<ItemDrop.ItemData>> extraRoll,
            int worldLevel)
        {
            if (!pickable || !pickable.m_itemPrefab || scale == null || extraRoll == null)
                throw new System.IO.InvalidDataException("Native harvest definition is unavailable.");
            var result = new List<ItemDrop.ItemData>();
            // The amount is fixed when m_dontScale is set. Otherwise it is the scaled amount, but
            // never below m_minAmountScaled.
            int count = pickable.m_dontScale ? pickable.m_amount
                : Mathf.Max(pickable.m_minAmountScaled,
                    scale(pickable.m_itemPrefab, pickable.m_amount));
            // Counts outside 0..10000 throw instead of truncating, so a harvest is never
            // half-built.
            if (count < 0 || count > 10000)
                throw new System.IO.InvalidDataException(
                    "Unsupported native primary harvest amount; harvest remains unresolved.");
            // The primary drop is added as single-unit items, one per counted unit.
            for (int i = 0; i < count; i++) result.Add(NativeItem(pickable.m_itemPrefab, 1, worldLevel));
            if (pickable.m_extraDrops != null && !pickable.m_extraDrops.IsEmpty())
            {
                var extras = extraRoll(pickable.m_extraDrops);
                if (extras == null || extras.Count > 10000)
                    throw new System.IO.InvalidDataException(
                        "Unsupported native extra harvest list.");
                foreach (var extra in extras)
                {
                    if (extra == null) throw new System.IO.InvalidDataException(
                        "Native extra harvest item missing.");
                    result.Add(NativeItem(extra.m_dropPrefab, extra.m_stack, worldLevel));
                }
            }
            return result;
        }
        /// <summary>
        /// Copies the prefab's item data and clamps the stack to the max stack size. For example,
        /// 80 requested with a max of 50 gives 50.
        /// </summary>
        internal static ItemDrop.ItemData NativeItem(GameObject prefab, int stack, int worldLevel)
        {
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || drop.m_itemData == null || drop.m_itemData.m_shared == null ||
                drop.m_itemData.m_shared.m_maxStackSize < 1 || stack < 1)
                throw new System.IO.InvalidDataException("Unsupported native harvested item.");
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = System.Math.Min(stack, item.m_shared.m_maxStackSize);
            // World level is stored as a byte, so values above 255 wrap. Items are marked as not
            // cheated.
            item.m_worldLevel = (byte)worldLevel; item.m_cheated = false; return item;
        }
        /// <summary>
        /// A lease is fresh only when it is prepared, names a worker and an operation, and expires
        /// after now.
        /// </summary>
        internal static bool Fresh(Fenvelor.Farming.WorkerResources.Lease lease, long now)
        {
            return lease != null && lease.Prepared && lease.Worker != System.Guid.Empty &&
                   lease.Operation != System.Guid.Empty && lease.Until > now;
        }
        /// <summary>
        /// Returns true immediately when this operation was already applied. A repeated call
        /// therefore reports success without picking twice.
        /// </summary>
        internal static bool Apply(Pickable pickable, System.Guid operation)
        {
            if (operation == System.Guid.Empty || !pickable || !pickable.m_nview ||
                !pickable.m_nview.IsValid() || !pickable.m_nview.IsOwner() || !ZNet.instance)
                return false;
            var view = pickable.m_nview; var zdo = view.GetZDO();
            if (LastOperation(zdo) == operation) return true;
            Fenvelor.Farming.WorkerResources.Lease pending;
            if (!Fenvelor.Farming.WorkerResources.TryRead(
                    zdo.GetByteArray("fenvelor.worker.resource.v1"), out pending) ||
                !Fresh(pending, ZNet.instance.GetTime().Ticks) ||
                pending.Operation != operation) return false;
            // A retry of an operation that already started skips Ready, because the pickable may
            // already be picked.
            bool started = ReadOperation(zdo, StartedKey) == operation;
            if (!started && !Ready(pickable)) return false;
            // The started marker is written before mutating, so a retry after an interruption can
            // tell it owns the in-progress pick.
            if (!started)
                zdo.Set(StartedKey, operation.ToString("N"));
            // Picks locally, then broadcasts RPC_SetPicked so other peers mirror the state.
            if (!pickable.GetPicked())
            {
                pickable.SetPicked(true);
                if (pickable && view && view.IsValid())
                    view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            }
            if (pickable && view && view.IsValid())
            {
                // If the pick did not hold, the applied marker stays unwritten and the call fails,
                // leaving the operation retryable.
                if (!pickable.GetPicked()) return false;
                // Only this second marker, set after native mutation/RPC,
                // means the whole native operation may be reported complete.
                zdo.Set(LastOperationKey, operation.ToString("N"));
            }
            return true;
        }
    }
}
