/*
 * Harmony patches make tamed animals standing in a farm think less often and skip enemy searches.
 * A postfix on Start attaches a HerdMember to each supported networked creature that has a BaseAI,
 * and the member registers itself in Members. The UpdateAI prefix banks frame time while the
 * member is in a farm and calm, and runs the AI with the summed time about every quarter second.
 * The FindEnemy prefix returns no enemy for tamed farm animals that don't hunt players, unless a
 * cached per-farm scan finds an enemy near that farm. Stop removes the patches and restores each
 * member's wander interval.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming;

internal static class FarmHerdCalm
{
    internal const float CalmInterval = 0.25f;
    /// <summary>
    /// Seconds since the last hurt during which a member does not count as calm.
    /// </summary>
    internal const float HurtMemory = 20f;
    internal const float FleeMemory = 3f;
    /// <summary>
    /// Horizontal move length below which a body counts as standing still.
    /// </summary>
    internal const float StillMove = 0.01f;
    internal const float WanderFactor = 3f;
    internal const float EnemyReach = 30f;
    /// <summary>
    /// Seconds between enemy scans for one farm watch.
    /// </summary>
    internal const float EnemyRefresh = 1f;
    /// <summary>
    /// Seconds between farm cache rebuilds, and between Refresh calls for each member.
    /// </summary>
    internal const float FarmRefresh = 1f;

    /// <summary>
    /// Harmony id of another patch set. The Think prefix is ordered to run after its prefixes.
    /// </summary>
    internal const string DeerPatches = "com.calnotro.fenvelor.deer";
    private static HarmonyLib.Harmony patches;
    private static float nextFarms;
    /// <summary>
    /// The ZDOMan instance the farm cache was built for. A different instance empties the cache.
    /// </summary>
    private static ZDOMan farmWorld;

    /// <summary>
    /// Start is patched on both Character and Humanoid. Started skips creatures that already have a
    /// HerdMember, so being called twice adds only one.
    /// </summary>
    internal static void Start()
    {
        patches = new HarmonyLib.Harmony("com.calnotro.fenvelor.herd.calm");
        patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Start)),
            postfix: new HarmonyMethod(typeof(FarmHerdCalm), nameof(Started)));
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)),
            postfix: new HarmonyMethod(typeof(FarmHerdCalm), nameof(Started)));
        // Priority and the `after` list place this prefix among other UpdateAI prefixes. Think
        // also yields when an earlier prefix has already skipped the original.
        HarmonyMethod think = new(typeof(FarmHerdCalm), nameof(Think)) { priority = 200, after = new[] { DeerPatches } };
        patches.Patch(AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)), prefix: think);
        patches.Patch(AccessTools.Method(typeof(AnimalAI), nameof(AnimalAI.UpdateAI)), prefix: think);
        patches.Patch(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.FindEnemy)),
            prefix: new HarmonyMethod(typeof(FarmHerdCalm), nameof(Scan)));
    }

    /// <summary>
    /// Members still alive get their native wander interval back before the lists are cleared. The
    /// HerdMember components themselves stay attached.
    /// </summary>
    internal static void Stop()
    {
        patches?.UnpatchSelf();
        patches = null;
        foreach (HerdMember m in Members.Values)
            if (m && m.AI)
                m.AI.m_randomMoveInterval = m.Native;
        Members.Clear();
        farms.Clear();
        farmWorld = null;
    }

    /// <summary>
    /// True only when every activity flag is false and the body is still.
    /// </summary>
    internal static bool Calm(bool alerted, bool target, bool following, bool eating, bool hurt,
        bool attacking, bool fleeing, bool ridden, bool walking, bool still)
    {
        return !alerted && !target && !following && !eating && !hurt && !attacking
            && !fleeing && !ridden && !walking && still;
    }

    /// <summary>
    /// Compares squared x/z length against StillMove squared and ignores y. For example, (0.005, 0,
    /// 0.005) gives 0.00005, which is below 0.0001, so the body is still.
    /// </summary>
    internal static bool Still(Vector3 move)
    {
        return move.x * move.x + move.z * move.z < StillMove * StillMove;
    }

    /// <summary>
    /// Adds dt to pending. While calm and the total is under 0.249, it returns 0 so the update is
    /// skipped. Otherwise it returns the whole total and resets it. For example, calm frames of 0.1
    /// return 0, 0, then 0.3. A non-calm frame releases any banked time at once.
    /// </summary>
    internal static float Step(ref float pending, float dt, bool calm)
    {
        pending += dt;
        if (calm && pending < 0.249f) return 0f;
        float delta = pending;
        pending = 0f;
        return delta;
    }

    /// <summary>
    /// For example, a native interval of 5 becomes 15 inside a farm.
    /// </summary>
    internal static float WanderInterval(float native, bool farm) { return farm ? native * WanderFactor : native; }

    /// <summary>
    /// A character is near when its distance to the farm center is under the radius plus the larger
    /// of the watcher's reach and its own noise range. For example, radius 20, reach 30 and noise
    /// 10 give 50.
    /// </summary>
    internal static bool Within(float distance, float radius, float reach, float noise)
    {
        return distance < radius + Mathf.Max(reach, noise);
    }

    internal static bool SkipScan(bool farmAnimal, bool huntPlayer, bool enemyNear)
    {
        return farmAnimal && !huntPlayer && !enemyNear;
    }

    private static void Started(Character __instance)
    {
        ZNetView view = __instance.m_nview;
        if (!view || !view.IsValid() || !FarmAnimalTiming.Supported(view.GetZDO())) return;
        if (!__instance.GetComponent<BaseAI>() || __instance.GetComponent<HerdMember>()) return;
        __instance.gameObject.AddComponent<HerdMember>();
    }

    /// <summary>
    /// `__0` is UpdateAI's time argument. Only members whose view is valid and owned here are
    /// throttled. Returning false with `__result` true skips the AI for this frame. Otherwise the
    /// banked delta replaces the frame time.
    /// </summary>
    private static bool Think(BaseAI __instance, ref float __0, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal || !Members.TryGetValue(__instance, out HerdMember member) || !member.View.IsValid()
            || !member.View.IsOwner())
            return true;
        if (Time.time >= member.NextFarm) member.Refresh();
        float delta = Step(ref member.Pending, __0, member.Farm && member.Calm());
        if (delta <= 0f) { __result = true; return false; }
        __0 = delta;
        return true;
    }

    /// <summary>
    /// EnemyNear is evaluated only for tamed farm animals that don't hunt players, because the
    /// third argument short-circuits first. A null result with false skips FindEnemy, so no enemy
    /// is found.
    /// </summary>
    private static bool Scan(BaseAI __instance, ref Character __result)
    {
        if (!Members.TryGetValue(__instance, out HerdMember member)) return true;
        bool farmAnimal = member.Farm && member.Body && member.Body.IsTamed();
        bool huntPlayer = farmAnimal && __instance.HuntPlayer();
        if (!SkipScan(farmAnimal, huntPlayer, farmAnimal && !huntPlayer && EnemyNear(member))) return true;
        __result = null;
        return false;
    }

    /// <summary>
    /// The cache is rebuilt at most once per FarmRefresh for the same world. Entries are marked
    /// unseen, and each loaded post either matches its existing entry or adds a new one. Entries
    /// left unseen are swept, so surviving farms keep their watches. Posts being planted, ghosts
    /// and posts without settings are left out.
    /// </summary>
    private static void RefreshFarms()
    {
        if (farmWorld == ZDOMan.instance && Time.time < nextFarms) return;
        if (farmWorld != ZDOMan.instance)
        {
            farms.Clear();
            farmWorld = ZDOMan.instance;
        }

        nextFarms = Time.time + FarmRefresh;
        foreach (Farm entry in farms) entry.Seen = false;
        foreach (FarmPost post in FarmPost.Loaded)
        {
            if (!post || post.IsPlanting) continue;
            ZNetView view = post.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.m_ghost) continue;
            FarmSettings settings = post.ReadSettings();
            if (settings == null) continue;
            Farm entry = null;
            foreach (Farm known in farms)
                if (known.Post == post)
                {
                    entry = known;
                    break;
                }

            if (entry == null) farms.Add(entry = new Farm { Post = post });
            entry.Position = post.transform.position;
            entry.Radius = settings.Radius;
            entry.Seen = true;
        }

        farms.RemoveAll(f => !f.Seen);
    }

    /// <summary>
    /// Picks the nearest cached farm whose radius contains the member, using squared distances.
    /// Outside every farm it returns true, so the normal enemy search runs. Inside, a watch per
    /// group and faction is shared by all matching members of that farm. Its reach only grows to
    /// the largest view range seen, and growth forces an immediate rescan. Scans measure from the
    /// farm center, not from the member.
    /// </summary>
    private static bool EnemyNear(HerdMember member)
    {
        RefreshFarms();
        Vector3 at = member.transform.position;
        Farm farm = null;
        float nearest = float.PositiveInfinity;
        foreach (Farm entry in farms)
        {
            float distance = (at - entry.Position).sqrMagnitude;
            if (distance > entry.Radius * entry.Radius || distance >= nearest) continue;
            nearest = distance;
            farm = entry;
        }

        if (farm == null) return true;
        Character body = member.Body;
        string group = body.GetGroup();
        Character.Faction faction = body.GetFaction();
        Watch watch = null;
        foreach (Watch candidate in farm.Watches)
            if (candidate.Group == group && candidate.Faction == faction)
            {
                watch = candidate;
                break;
            }

        if (watch == null) farm.Watches.Add(watch = new Watch { Group = group, Faction = faction });

        if (member.AI.m_viewRange > watch.Reach)
        {
            watch.Reach = member.AI.m_viewRange;
            watch.Next = 0f;
        }

        if (Time.time >= watch.Next)
        {
            watch.Next = Time.time + EnemyRefresh;
            watch.Enemy = false;
            // Scans all characters for a living, targetable enemy of this body within range of the
            // farm. The first hit sets Enemy and stops the scan.
            foreach (Character candidate in Character.GetAllCharacters())
                if (candidate && !candidate.IsDead() && !candidate.m_aiSkipTarget
                    && Within(Vector3.Distance(candidate.transform.position, farm.Position), farm.Radius,
                        watch.Reach, candidate.GetNoiseRange()) && BaseAI.IsEnemy(body, candidate))
                {
                    watch.Enemy = true;
                    break;
                }
        }

        return watch.Enemy;
    }

    private sealed class Watch
    {
        internal string Group;
        internal Character.Faction Faction;
        internal float Reach = EnemyReach;
        internal float Next;
        internal bool Enemy;
    }

    private sealed class Farm
    {
        internal FarmPost Post;
        internal Vector3 Position;
        internal float Radius;
        internal bool Seen;
        internal readonly List<Watch> Watches = new();
    }

    /// <summary>
    /// Filled by HerdMember.Awake and emptied by OnDestroy. It is keyed by the AI component that
    /// the UpdateAI and FindEnemy patches receive.
    /// </summary>
    internal static readonly Dictionary<BaseAI, HerdMember> Members = new();
    private static readonly List<Farm> farms = new();
}

/// <summary>
/// Per-creature state read by the patches: cached components, the farm flag, banked time and the
/// native wander interval.
/// </summary>
internal sealed class HerdMember : MonoBehaviour
{
    internal BaseAI AI;
    internal MonsterAI Monster;
    internal AnimalAI Young;
    internal Character Body;
    internal ZNetView View;
    internal TroughForager Forager;
    internal bool Farm;
    internal float Pending;
    internal float NextFarm;
    internal float Native;

    private void Awake()
    {
        AI = GetComponent<BaseAI>();
        Monster = AI as MonsterAI;
        Young = AI as AnimalAI;
        Body = GetComponent<Character>();
        View = GetComponent<ZNetView>();
        // A member missing its AI, body or view disables itself and is never registered.
        if (!AI || !Body || !View)
        {
            enabled = false;
            return;
        }

        Native = AI.m_randomMoveInterval;
        // Staggers the first refresh by up to a second using the instance id. For example, id
        // -12345 gives 345, so 0.345 seconds.
        NextFarm = Time.time + Mathf.Abs(GetInstanceID() % 1000) / 1000f;
        FarmHerdCalm.Members[AI] = this;
    }

    private void OnDestroy()
    {
        if (AI != null && FarmHerdCalm.Members.TryGetValue(AI, out HerdMember current) && current == this)
            FarmHerdCalm.Members.Remove(AI);
    }

    /// <summary>
    /// The forager is looked up lazily, and only for MonsterAI. The wander interval is rewritten
    /// only when the farm flag changes.
    /// </summary>
    internal void Refresh()
    {
        NextFarm = Time.time + FarmHerdCalm.FarmRefresh;
        if (!Forager && Monster) Forager = GetComponent<TroughForager>();
        bool farm = !Body.IsDead() && Body.IsTamed() && FarmAnimalTiming.InFarm(transform.position);
        if (farm == Farm) return;
        Farm = farm;
        AI.m_randomMoveInterval = FarmHerdCalm.WanderInterval(Native, farm);
    }

    /// <summary>
    /// Both Calm calls must pass. The second adds the attacking and ridden checks, so every flag
    /// has to be clear and the body still.
    /// </summary>
    internal bool Calm()
    {
        MonsterAI monster = Monster;
        bool alerted = AI.IsAlerted();
        bool target = monster
            ? monster.m_targetCreature || monster.m_targetStatic
            : Young && Young.m_target;
        bool following = monster && monster.m_follow;
        bool eating = monster && (monster.m_consumeTarget || Forager && Forager.Target);
        bool hurt = AI.m_timeSinceHurt < FarmHerdCalm.HurtMemory;
        bool fleeing = Time.time - AI.m_lastFlee < FarmHerdCalm.FleeMemory;
        bool walking = !AI.m_reachedRandomMoveTarget;
        bool still = FarmHerdCalm.Still(Body.m_moveDir);
        return FarmHerdCalm.Calm(
            alerted, target, following, eating, hurt, false, fleeing, false, walking, still)
            && FarmHerdCalm.Calm(
                false, false, false, false, false,
                Body.InAttack(),
                false, AI.HaveRider(), false, true);
    }
}
