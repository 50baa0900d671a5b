/*
 * Speeds up taming, pregnancy and growth for tamed farm animals inside a farm area with living
 * workers by patching the game's own timers. A component is attached to each supported character
 * when it starts. Once a second it works out whether the animal is managed, builds up bonus
 * seconds in memory and now and then flushes them into the animal's ZDO. The patched IsDue and
 * GrowUpdate read the stored bonus plus any unflushed amount, so extra time counts before it is
 * saved. Farm areas come from a static cache of loaded posts that is rebuilt at most once a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class FarmAnimalTiming : MonoBehaviour
{
    /// <summary>
    /// Persisted bonus seconds added to the animal's native spawn age; Age reads it and only Flush
    /// writes it.
    /// </summary>
    internal const string GrowthKey = "fenvelor.farm.growth.v1";
    /// <summary>
    /// Persisted bonus seconds for the current pregnancy; Tick resets it whenever the pregnancy
    /// start changes.
    /// </summary>
    internal const string PregnancyKey = "fenvelor.farm.pregnancy.bonus.v1";
    /// <summary>
    /// Copy of the pregnancy start the bonus belongs to, so a new pregnancy invalidates an old
    /// bonus.
    /// </summary>
    private const string PregnancyStartKey = "fenvelor.farm.pregnancy.start.v1";
    internal const float TamingRune = 3f;
    internal const int BreedingChime = 3;
    internal const float FlushSeconds = 15f;
    private static Harmony patches;
    private Character animal;
    private Procreation breeding;
    private Growup growing;
    private ZNetView view;
    private float previous;
    /// <summary>
    /// Divisor currently applied to the Procreate schedule; it starts at 1, so the first
    /// SetCadence(1) leaves the game's native schedule untouched.
    /// </summary>
    private int cadence = 1;
    /// <summary>
    /// eligible means managed plus an active chime; wasEligible keeps the previous tick's value so
    /// work only builds up across two eligible ticks in a row.
    /// </summary>
    private bool wasEligible, managed, eligible;
    private float nextFarmCheck;
    /// <summary>
    /// Unflushed bonus seconds kept in memory between ZDO writes.
    /// </summary>
    private float pendingGrowth, pendingPregnancy, lastFlush;

    internal static bool Supported(ZDO zdo) => zdo != null && (FarmBreedingArea.IsAdult(zdo) || FarmBreedingArea.IsBaby(zdo));

    internal static void StartPatches()
    {
        patches = new Harmony("com.calnotro.fenvelor.farm.timing");
        patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Start)), postfix: new HarmonyMethod(typeof(FarmAnimalTiming), nameof(CharacterStarted)));
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)), postfix: new HarmonyMethod(typeof(FarmAnimalTiming), nameof(CharacterStarted)));
        // IsDue gets a postfix so the native test runs first; the patch can only turn false into
        // true.
        patches.Patch(AccessTools.Method(typeof(Procreation), nameof(Procreation.IsDue)), postfix: new HarmonyMethod(typeof(FarmAnimalTiming), nameof(Due)));
        patches.Patch(AccessTools.Method(typeof(Growup), nameof(Growup.GrowUpdate)), transpiler: new HarmonyMethod(typeof(FarmAnimalTiming), nameof(GrowthClock)));
        patches.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime)), prefix: new HarmonyMethod(typeof(FarmAnimalTiming), nameof(Taming)));
    }

    internal static void StopPatches() { patches?.UnpatchSelf(); patches = null; }

    /// <summary>
    /// Runs before the native decrement and scales its time argument; for example, a qualifying
    /// adult given 1 second loses 3 seconds of remaining taming time.
    /// </summary>
    private static void Taming(Tameable __instance, ref float __0)
    {
        ZNetView view = __instance.m_nview;
        if (!view || !view.IsValid() || !view.IsOwner() || !FarmBreedingArea.IsAdult(view.GetZDO()))
            return;
        FarmAnimalTiming.Area area = FarmAnimalTiming.Managing(__instance.transform.position);
        if (area != null && area.Living && area.Rune && WorkGates.Open(WorkGates.Animal(view.GetZDO().GetPrefab())))
            __0 *= TamingRune;
    }

    private static void CharacterStarted(Character __instance)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        // The component check stops a second copy being added when both Character.Start and
        // Humanoid.Start run for the same object.
        if (view && view.IsValid() && Supported(view.GetZDO()) && !__instance.GetComponent<FarmAnimalTiming>())
            __instance.gameObject.AddComponent<FarmAnimalTiming>();
    }

    private void Awake()
    {
        animal = GetComponent<Character>(); view = GetComponent<ZNetView>();
        breeding = GetComponent<Procreation>(); growing = GetComponent<Growup>();
        previous = Time.time;
        // The first Tick comes after 1 to 2 seconds, offset by instance id so animals don't all
        // tick in one frame; for example, id 1250 gives 250/1000, so the first tick is at 1.25 s.
        InvokeRepeating(nameof(Tick), 1f + (Mathf.Abs(GetInstanceID() % 1000) / 1000f), 1f);
    }

    /// <summary>
    /// Resetting previous keeps disabled time out of the next delta, clearing wasEligible means the
    /// first tick after re-enabling adds nothing, and zeroing nextFarmCheck forces an area check.
    /// </summary>
    private void OnEnable() { previous = Time.time; wasEligible = false; nextFarmCheck = 0f; }

    /// <summary>
    /// Writes the unflushed bonus before the object goes away; only the owner may write the ZDO.
    /// </summary>
    private void OnDisable()
    {
        if (view && view.IsValid() && view.IsOwner())
            Flush(view.GetZDO());
    }

    /// <summary>
    /// Snapshot of one loaded farm post: its circle, its stable identity, and whether it has living
    /// workers, an active rune (attachment kind 0) and an active chime (kind 1).
    /// </summary>
    private sealed class Area { internal Vector3 Position; internal float Radius; internal Guid Identity; internal bool Living, Rune, Chime; }
    private static readonly List<Area> areas = new();
    private static float nextAreaRefresh;
    private static ZDOMan areaWorld;

    internal static bool InLivingFarm(Vector3 position)
    { Area area = Managing(position); return area != null && area.Living; }

    internal static bool InFarm(Vector3 position) => Managing(position) != null;

    internal static bool FarmCircle(Vector3 position, out Vector3 center, out float radius)
    { Area area = Managing(position); center = area != null ? area.Position : position; radius = area != null ? area.Radius : 0f; return area != null; }

    /// <summary>
    /// Returns the area whose circle holds the position and whose centre is nearest; equal
    /// distances go to the smaller Guid, so every caller picks the same area whatever the list
    /// order.
    /// </summary>
    private static Area Managing(Vector3 position)
    {
        // Rebuilds the cache when the ZDOMan instance has changed or a second of unscaled time has
        // passed.
        if (!ReferenceEquals(areaWorld, ZDOMan.instance) || Time.unscaledTime >= nextAreaRefresh)
        { areaWorld = ZDOMan.instance; nextAreaRefresh = Time.unscaledTime + 1f; areas.Clear();
            foreach (FarmPost post in FarmPost.Loaded)
            { if (!post || post.IsPlanting || areas.Count >= 128) continue; ZNetView view = post.GetComponent<ZNetView>();
              if (!view || !view.IsValid() || view.m_ghost) continue; FarmSettings settings = post.ReadSettings(); Guid id;
              if (settings != null && FarmStorage.Identity(view.GetZDO(), "fenvelor.identity.v1", out id)) areas.Add(new Area { Position = post.transform.position, Radius = settings.Radius, Identity = id, Living = FarmRoster.Living(view.GetZDO()) > 0, Rune = FarmAttachment.Active(view.GetZDO(), 0), Chime = FarmAttachment.Active(view.GetZDO(), 1) });
            }
        }
        Area best = null; float bestDistance = float.PositiveInfinity;
        foreach (Area area in areas)
        { float distance = (position - area.Position).sqrMagnitude; if (distance > area.Radius * area.Radius || distance > bestDistance) continue;
            if (distance != bestDistance || best == null || area.Identity.CompareTo(best.Identity) < 0) { bestDistance = distance; best = area; } }
        return best;
    }

    private void Tick()
    {
        // delta is clamped to zero so a clock that goes backwards can't subtract time.
        float now = Time.time, delta = Mathf.Max(0f, now - previous); previous = now;
        // Losing ownership, dying or being untamed drops the unflushed bonus and restores the
        // native breeding cadence.
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || !animal || animal.IsDead() || !animal.IsTamed())
        { wasEligible = false; pendingGrowth = pendingPregnancy = 0f; SetCadence(1); return; }
        if (now >= nextFarmCheck)
        { nextFarmCheck = now + 1f; Area area = Managing(animal.transform.position); managed = area != null && area.Living && WorkGates.Open(WorkGates.Animal(view.GetZDO().GetPrefab())); eligible = managed && area.Chime; }
        SetCadence(eligible ? BreedingChime : 1);
        ZDO zdo = view.GetZDO();
        // Gives a managed animal a random persistent identifier the first time and keeps any
        // existing one.
        if (managed && zdo.GetString("fenvelor.harvest.animal.v1", null) == null) zdo.Set("fenvelor.harvest.animal.v1", Guid.NewGuid().ToString("N"));
        long start = zdo.GetLong(ZDOVars.s_pregnant);
        // A changed pregnancy start, including 0 after birth, throws away the old bonus, both
        // stored and pending.
        if (start != zdo.GetLong(PregnancyStartKey)) { zdo.Set(PregnancyStartKey, start); zdo.Set(PregnancyKey, 0f); pendingPregnancy = 0f; }
        // Two bonus seconds per real second make time run three times as fast; for example, 10
        // eligible seconds give 10 native plus 20 bonus, 30 in all.
        float work = eligible && wasEligible ? delta * 2f : 0f;
        wasEligible = eligible;
        if (growing) pendingGrowth += work;
        // DateTime ticks are 100 ns, so dividing by 10,000,000 gives seconds since the pregnancy
        // began; each addition is capped at twice that, so a pregnancy 0.4 s old gains at most 0.8
        // s.
        if (breeding && start != 0L) pendingPregnancy += (float)Math.Min(work, Math.Max(0d, (ZNet.instance.GetTime().Ticks - start) / 10_000_000d) * 2d);
        if (ShouldFlush(pendingGrowth + pendingPregnancy, now - lastFlush, eligible)) Flush(zdo);
    }

    /// <summary>
    /// Example: while eligible with 14 s since the last flush nothing is written; at 15 s, or as
    /// soon as the animal becomes ineligible, any positive pending amount is flushed.
    /// </summary>
    internal static bool ShouldFlush(float pending, float sinceFlush, bool eligible) => pending > 0f && (!eligible || sinceFlush >= FlushSeconds);

    private void Flush(ZDO zdo)
    {
        // lastFlush is updated even when nothing is pending.
        lastFlush = Time.time;
        if (pendingGrowth > 0f) zdo.Set(GrowthKey, zdo.GetFloat(GrowthKey, 0f) + pendingGrowth);
        if (pendingPregnancy > 0f) zdo.Set(PregnancyKey, zdo.GetFloat(PregnancyKey, 0f) + pendingPregnancy);
        pendingGrowth = pendingPregnancy = 0f;
    }

    /// <summary>
    /// Restarts the native Procreate loop with its interval divided by divisor; for example,
    /// m_updateInterval 10 with divisor 3 calls it every 3.33 s, with the first call staggered
    /// between 50% and 150% of that by instance id.
    /// </summary>
    private void SetCadence(int divisor)
    {
        // Returning when the divisor is unchanged stops the native timer being reset every second.
        if (!breeding || cadence == divisor) return;
        cadence = divisor; breeding.CancelInvoke(nameof(Procreation.Procreate));
        float interval = Mathf.Max(1f, breeding.m_updateInterval) / divisor;
        breeding.InvokeRepeating(nameof(Procreation.Procreate), interval * (0.5f + (Mathf.Abs(GetInstanceID() % 1000) / 1000f)), interval);
    }

    private static void Due(Procreation __instance, ref bool __result)
    {
        if (__result || !__instance.m_nview || !__instance.m_nview.IsValid() || !Supported(__instance.m_nview.GetZDO()) || !ZNet.instance) return;
        ZDO zdo = __instance.m_nview.GetZDO();
        long start = zdo.GetLong(ZDOVars.s_pregnant);
        // The bonus applies only when the stored start matches the current pregnancy; otherwise
        // the native result stands until Tick resyncs them.
        if (start <= 0 || start != zdo.GetLong(PregnancyStartKey)) return;
        FarmAnimalTiming timing = __instance.GetComponent<FarmAnimalTiming>();
        // Due once real elapsed seconds plus stored and pending bonus reach the pregnancy
        // duration.
        __result = (ZNet.instance.GetTime().Ticks - start) / 10_000_000d + zdo.GetFloat(PregnancyKey, 0f) + (timing ? timing.pendingPregnancy : 0f) >= __instance.m_pregnancyDuration;
    }

    /// <summary>
    /// Called instead of GetTimeSinceSpawned inside GrowUpdate; unsupported objects get the native
    /// value unchanged.
    /// </summary>
    internal static TimeSpan Age(BaseAI ai)
    {
        TimeSpan native = ai.GetTimeSinceSpawned(); ZNetView view = ai.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !Supported(view.GetZDO())) return native;
        FarmAnimalTiming timing = ai.GetComponent<FarmAnimalTiming>();
        // A negative bonus total is clamped to zero.
        return native + TimeSpan.FromSeconds(Math.Max(0f, view.GetZDO().GetFloat(GrowthKey, 0f) + (timing ? timing.pendingGrowth : 0f)));
    }

    /// <summary>
    /// Copies each instruction, then points the GetTimeSinceSpawned call at the static Age; the
    /// BaseAI instance already on the stack becomes Age's argument, and the opcode becomes Call
    /// because Age isn't virtual.
    /// </summary>
    private static IEnumerable<CodeInstruction> GrowthClock(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.Select(c => new CodeInstruction(c)).ToList();
        MethodInfo clock = typeof(BaseAI).GetMethod(nameof(BaseAI.GetTimeSinceSpawned), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        int replaced = 0;
        foreach (CodeInstruction c in code)
            if (Equals(c.operand, clock)) { c.opcode = OpCodes.Call; c.operand = typeof(FarmAnimalTiming).GetMethod(nameof(Age), BindingFlags.Static | BindingFlags.NonPublic); replaced++; }
        // Any count other than exactly one call site throws, so the patch fails instead of
        // changing growth at an unknown spot.
        if (replaced != 1) throw new InvalidOperationException("Native GrowUpdate clock changed; acceleration patch refused");
        return code;
    }
}
