/*
 * Drives a hungry, unalerted animal that this peer owns toward a feeding trough within 20 m. The
 * trough must hold food the animal accepts and be reachable by path; once the animal is in reach,
 * it asks the trough for food at most once a second. Move is the per-tick entry point and returns
 * whether it took over movement. Every 3 s it rebuilds shared candidate lists and lets
 * FarmTrough.Pick choose, discarding picks with no path. Tame animals inside a farm also claim a
 * Home trough, whose Load counts are fed to Pick. When the Fed RPC arrives, the animal checks the
 * trough's stored meal, records the feeding and schedules Roam.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// Steers a hungry animal owned by this peer to a reachable feeding trough nearby,
/// spreading tame farm animals over the troughs, and lets it wander off after a meal.
/// </summary>
internal sealed class TroughForager : MonoBehaviour
{
    /// <summary>
    /// Every live forager; Awake adds it, OnDestroy removes it, and Count rebuilds trough loads
    /// from this set.
    /// </summary>
    private static readonly HashSet<TroughForager> All = new();
    internal FarmTrough Target, Home;
    /// <summary>
    /// Shared by all foragers, so one Count per second serves all of them.
    /// </summary>
    private static float nextCount;
    private MonsterAI ai;
    private ZNetView view;
    /// <summary>
    /// search is when Move next rebuilds its target, request is when it may next ask the trough,
    /// and roamAt is when Roam fires, with 0 meaning no roam is pending.
    /// </summary>
    private float search, request, roamAt;

    private void Awake()
    {
        ai = GetComponent<MonsterAI>();
        view = GetComponent<ZNetView>();
        All.Add(this);
        // Spreads first searches over 0 to 2 s by instance ID. For example, ID -1234 gives |-234|
        // / 500 = 0.468 s, so animals created together do not all search at once.
        search = Time.time + Mathf.Abs(GetInstanceID() % 1000) / 500f;
        // The RPC is registered only if the view is valid at Awake.
        if (view && view.IsValid()) view.Register<ZDOID>("Fenvelor.TroughFed", Fed);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        // Releases any Home claim so that trough's Load drops by one.
        Assign(null);
    }

    private static void Count()
    {
        if (Time.time < nextCount) return;
        nextCount = Time.time + 1f;
        // Every Load is zeroed and rebuilt from each forager's Home. Foragers this peer no longer
        // owns lose their Home and are not counted.
        foreach (var t in FarmTrough.Loaded) if (t) t.Load = 0;
        foreach (var f in All)
            if (f && f.Home)
            {
                if (!f.view || !f.view.IsValid() || !f.view.IsOwner()) f.Home = null;
                else f.Home.Load++;
            }
    }

    /// <summary>
    /// Moves the claim from the old Home to trough and adjusts both Loads by one. The assignment
    /// inside the if sets Home and tests it, so passing null only releases.
    /// </summary>
    private void Assign(FarmTrough trough)
    {
        if (Home == trough) return;
        if (Home) Home.Load--;
        if (Home = trough) Home.Load++;
    }

    internal bool Move(Humanoid animal, float dt)
    {
        // Returns false, leaving movement to the caller, unless the animal is owned here, not
        // alerted, tamable and hungry.
        if (!ai || !view || !view.IsValid() || !view.IsOwner() || ai.IsAlerted()
            || !ai.m_tamable || !ai.m_tamable.IsHungry()) return false;
        if (Time.time >= search)
        {
            search = Time.time + 3f;
            Target = null;
            // Only tame animals inside a farm take part in load sharing and claim a Home.
            var imported = animal.IsTamed() && FarmAnimalTiming.InFarm(transform.position);
            if (imported) Count();
            candidates.Clear(); eligible.Clear(); distances.Clear(); loads.Clear();
            int home = -1;
            const float range = 20f;
            foreach (var t in FarmTrough.Loaded)
            {
                if (!t) continue;
                var d = t.transform.position - transform.position;
                var square = d.sqrMagnitude;
                // Squared distances avoid a square root. Troughs 20 m or farther away, and troughs
                // with no food FoodFor allows for this animal, are skipped.
                if (square >= range * range || !t.FoodFor(ai, out _)) continue;
                var mine = t == Home;
                if (mine) home = candidates.Count;
                candidates.Add(t); eligible.Add(true); distances.Add(square);
                // The animal's own claim is removed from its Home's load, so a Home with Load 3
                // counts as 2 for it. Max keeps the value at 0 or above.
                loads.Add(Mathf.Max(0, t.Load - (mine ? 1 : 0)));
            }
            int index;
            // The loop ends when Pick returns a negative index. Each pick with no path is marked
            // ineligible before Pick is asked again.
            while ((index = FarmTrough.Pick(eligible, distances, loads, home, imported)) >= 0)
            {
                if (ai.HavePath(candidates[index].Approach(animal)))
                {
                    Target = candidates[index];
                    break;
                }
                eligible[index] = false;
            }
            // Animals that are not tame or not in a farm release any Home claim here.
            Assign(imported ? Target : null);
        }
        if (!Target) return false;
        var destination = Target.Approach(animal);
        // The ask waits until MoveTo reports arrival within FeedingRange and InReach also holds.
        if (ai.MoveTo(dt, destination, FarmTrough.FeedingRange(ai), false) && Target.InReach(animal, ai))
        {
            ai.LookAt(Target.transform.position);
            if (Time.time >= request)
            {
                request = Time.time + 1f;
                Target.Ask(animal);
            }
        }
        // Returns true on the way to the trough too, so the caller leaves movement to this
        // forager.
        return true;
    }

    private void Fed(long sender, ZDOID trough)
    {
        // The meal counts only if the ZDO is a feeding trough owned by the sender, and its stored
        // meal is paid and names this animal.
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance) return;
        var zdo = ZDOMan.instance?.GetZDO(trough);
        var meal = FarmTrough.Meal.Read(zdo?.GetByteArray("fenvelor.trough.meal.v1"));
        if (zdo == null || zdo.GetPrefab() != "Fenvelor_FeedingTrough".GetStableHashCode()
            || zdo.GetOwner() != sender || meal == null || !meal.Paid
            || meal.Animal != view.GetZDO().m_uid || !ai) return;
        var animal = view.GetZDO();
        string operation = meal.Operation.ToString("N");
        // The operation ID stored on the animal stops the same meal from being applied twice if
        // the RPC arrives again.
        if (animal.GetString("fenvelor.trough.meal.v1") == operation) return;
        var prefab = ZNetScene.instance.GetPrefab(meal.Food);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        var food = drop.m_itemData.Clone();
        // The cloned item data gets its drop prefab, so Accepts sees the food with its prefab set.
        food.m_dropPrefab = prefab;
        if (!FarmTrough.Accepts(ai, food)) return;
        // Stores the current network time in ticks under the tame last-feeding key on the animal's
        // ZDO.
        animal.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        animal.Set("fenvelor.trough.meal.v1", operation);
        if (ai.m_animator) ai.m_animator.SetTrigger("consume");
        Target = null;
        // Pauses before searching again and wandering off.
        search = Time.time + 3f;
        roamAt = Time.time + 3f;
    }

    // After a meal, a tame farm animal wanders to the sampled point farthest from the troughs.
    internal void Roam(Humanoid animal)
    {
        // roamAt is cleared before the checks, so a failed check cancels this roam instead of
        // retrying it.
        if (roamAt <= 0f || Time.time < roamAt) return;
        roamAt = 0f;
        if (!ai || !view || !view.IsValid() || !view.IsOwner() || !animal.IsTamed()
            || ai.GetFollowTarget() || !ZoneSystem.instance
            || !FarmAnimalTiming.FarmCircle(transform.position, out var center, out var radius)) return;
        for (int i = 0; i < 8; i++)
        {
            // Eight random points in the farm circle are each scored by their gap to the troughs.
            roamPoints[i] = FarmTrough.RoamPoint(center, radius, Random.value, Random.value);
            roamGaps[i] = FarmTrough.TroughGap(roamPoints[i]);
        }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Up to three of the best-scored points are tried; a tried point's gap is set to -1,
            // so Farthest moves on to the next best.
            int spot = FarmTrough.Farthest(roamGaps);
            if (spot < 0) return;
            var destination = roamPoints[spot];
            roamGaps[spot] = -1f;
            if (ZoneSystem.instance.GetSolidHeight(destination, out float ground, 1000))
            {
                destination.y = ground;
                if (ai.HavePath(destination))
                {
                    ai.m_randomMoveTarget = destination;
                    ai.m_reachedRandomMoveTarget = false;
                    // Hands the point to the AI's random-move fields and resets the timer to
                    // between 1 and 1.5 times m_randomMoveInterval.
                    ai.m_randomMoveUpdateTimer = Random.Range(ai.m_randomMoveInterval, ai.m_randomMoveInterval * 1.5f);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Shared scratch buffers, cleared at the start of each search and reused by every forager
    /// within one Move or Roam call.
    /// </summary>
    private static readonly List<FarmTrough> candidates = new();
    private static readonly List<bool> eligible = new();
    private static readonly List<float> distances = new();
    private static readonly List<int> loads = new();
    private static readonly Vector3[] roamPoints = new Vector3[8];
    private static readonly float[] roamGaps = new float[8];
}
