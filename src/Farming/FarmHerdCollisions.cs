/*
 * Turns off physics collisions between young creatures and neighboring tamed farm animals while
 * both stay in a farm, and turns them back on once they part or leave. A manager object is created
 * at the first registration. Its Update visits entries round-robin, sliced so each is seen about
 * once per Period and never more than MaxPerFrame per frame. Pairs are keyed without order in one
 * shared set, so a pair of two young creatures is linked once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class FarmHerdCollisions : MonoBehaviour
{
    internal const float LinkRange = 4f;
    /// <summary>
    /// Extra distance beyond the link range before a pair is released, so pairs at the edge don't
    /// toggle.
    /// </summary>
    internal const float Hysteresis = 2f;
    internal const float Period = 1.5f;
    internal const int MaxPerFrame = 64;
    private static HarmonyLib.Harmony patches;
    private static FarmHerdCollisions manager;

    internal static void Start()
    {
        patches = new HarmonyLib.Harmony("com.calnotro.fenvelor.farm.herd.collisions");
        patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Start)),
            postfix: new HarmonyMethod(typeof(FarmHerdCollisions), nameof(Started)));
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)),
            postfix: new HarmonyMethod(typeof(FarmHerdCollisions), nameof(Started)));
    }

    internal static void Stop()
    {
        patches?.UnpatchSelf();
        patches = null;
        if (manager)
        {
            manager.ReleaseAll();
            Destroy(manager.gameObject);
        }

        manager = null;
    }

    internal static bool Registers(ZDO zdo) { return FarmBreedingArea.IsBaby(zdo); }

    internal static bool Solid(bool trigger, bool enabled, int layer, int layers)
    {
        return !trigger && enabled && (layers & (1 << layer)) != 0;
    }

    /// <summary>
    /// Puts the smaller id in the high half and the larger id's bits in the low half, so (5, 9) and
    /// (9, 5) both give 5 &lt;&lt; 32 | 9. The uint cast keeps a negative id from filling the high
    /// half.
    /// </summary>
    internal static long Key(int a, int b)
    {
        return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    /// <summary>
    /// For example, reach 1.5 gives 4 + 1.5 + 2 = 7.5. A negative reach counts as 0.
    /// </summary>
    internal static float ReleaseDistance(float reach) { return LinkRange + Math.Max(0f, reach) + Hysteresis; }

    internal static bool Keeps(float sqrDistance, float release) { return sqrDistance <= release * release; }

    // <para>MaxPerFrame with a large count is bounded work, not a completed 1.5-second cycle.</para>
    internal static int Slice(int count, float dt, float carry, out float rest)
    {
        // Due steps grow by count × dt / Period plus the carried fraction. For example, with count
        // 30 and dt 0.02 each frame adds 0.4: 0.5 from a carry of 0.1, then 0.9, then 1.3, which
        // yields one step and carries 0.3. An empty list resets the carry.
        float due = count * Math.Max(0f, dt) / Period + Math.Max(0f, carry);
        int integer = (int)due;
        rest = count > 0 ? due - integer : 0f;
        return Math.Min(integer, Math.Min(count, MaxPerFrame));
    }

    private static void Started(Character __instance)
    {
        ZNetView view = __instance.m_nview;
        if (!view || !view.IsValid() || !Registers(view.GetZDO())) return;
        // The manager is created on the first young creature that registers.
        if (!manager) manager = new GameObject("Fenvelor herd collisions").AddComponent<FarmHerdCollisions>();
        manager.Add(__instance);
    }

    private void Awake()
    {
        bodyLayers = LayerMask.GetMask("character", "character_net", "character_noenv");
    }

    private void OnDestroy()
    {
        if (manager == this) manager = null;
    }

    /// <summary>
    /// The instance id is registered once. The solid colliders are copied once here. Inserting at
    /// the cursor makes the newcomer the next entry visited.
    /// </summary>
    private void Add(Character animal)
    {
        if (!registered.Add(animal.GetInstanceID())) return;
        Solids(animal, scratch);
        young.Insert(Math.Min(cursor, young.Count), new Young
        {
            Animal = animal, Id = animal.GetInstanceID(), Solids = scratch.ToArray(),
        });
    }

    private void Update()
    {
        int steps = Slice(young.Count, Time.deltaTime, carry, out carry);
        for (int step = 0; step < steps && young.Count > 0; step++)
        {
            // The cursor wraps at the end of the list. A removed entry does not advance it,
            // because the next entry slides into its slot.
            if (cursor >= young.Count) cursor = 0;
            if (Pass(young[cursor])) cursor++;
            else young.RemoveAt(cursor);
        }
    }

    private static bool Farm(Character animal)
    {
        ZNetView view = animal.m_nview;
        return view && view.IsValid() && animal.IsTamed() && FarmAnimalTiming.Supported(view.GetZDO())
            && FarmAnimalTiming.InFarm(animal.transform.position);
    }

    /// <summary>
    /// A destroyed body is forgotten and removed. A body outside a farm drops its links but keeps
    /// its entry. Links are checked from the end because Undo swaps the last link into the removed
    /// slot.
    /// </summary>
    private bool Pass(Young entry)
    {
        Character body = entry.Animal;
        if (!body) { Forget(entry); return false; }
        if (!Farm(body)) { Release(entry); return true; }
        Vector3 at = body.transform.position;
        for (int i = entry.Links.Count - 1; i >= 0; i--)
        {
            Character other = entry.Links[i].Other;
            if (other && Keeps((other.transform.position - at).sqrMagnitude, entry.Links[i].Release)
                && Farm(other))
                continue;
            Undo(entry, i);
        }

        // Hits are capped by the 128-slot buffer. Each new farm neighbor has collisions ignored
        // against this entry's saved colliders. The neighbor's reach is its farthest collider
        // extent from its center, which sets the release distance.
        int count = Physics.OverlapSphereNonAlloc(at, LinkRange, hits, bodyLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Rigidbody attached = hits[i].attachedRigidbody;
            Character other = attached
                ? attached.GetComponent<Character>() : null;
            if (other == null) continue;
            int id = other.GetInstanceID();
            long key = Key(entry.Id, id);
            if (id == entry.Id || keys.Contains(key) || !Farm(other)) continue;
            Solids(other, scratch);
            Vector3 center = other.transform.position;
            float reach = 0f;
            foreach (Collider c in scratch)
            {
                Bounds bounds = c.bounds;
                reach = Math.Max(reach, (bounds.center - center).magnitude + bounds.extents.magnitude);
            }

            Ignore(entry.Solids, scratch, true);
            keys.Add(key);
            entry.Links.Add(new Link { Other = other, Key = key, Release = ReleaseDistance(reach) });
        }

        return true;
    }

    /// <summary>
    /// Restores collisions if the other body still exists. It then frees the pair key and
    /// swap-removes the link, so link order is not kept.
    /// </summary>
    private void Undo(Young entry, int index)
    {
        Link link = entry.Links[index];
        if (link.Other)
        {
            Solids(link.Other, scratch);
            Ignore(entry.Solids, scratch, false);
        }

        keys.Remove(link.Key);
        int last = entry.Links.Count - 1;
        entry.Links[index] = entry.Links[last];
        entry.Links.RemoveAt(last);
    }

    private void Release(Young entry)
    {
        for (int i = entry.Links.Count - 1; i >= 0; i--)
            Undo(entry, i);
    }

    /// <summary>
    /// Drops all pair keys and the id so the creature could register again. The caller removes the
    /// entry from the list.
    /// </summary>
    private void Forget(Young entry)
    {
        foreach (Link link in entry.Links) keys.Remove(link.Key);
        entry.Links.Clear();
        registered.Remove(entry.Id);
    }

    private void ReleaseAll()
    {
        foreach (Young entry in young)
            if (entry.Animal) Release(entry);
            else Forget(entry);
        young.Clear();
        registered.Clear();
        keys.Clear();
        cursor = 0;
    }

    /// <summary>
    /// Collects the body's child colliders and keeps only the enabled, non-trigger ones on
    /// character layers.
    /// </summary>
    private void Solids(Character animal, List<Collider> into)
    {
        animal.GetComponentsInChildren(into);
        for (int i = into.Count - 1; i >= 0; i--)
        {
            Collider c = into[i];
            if (!Solid(c.isTrigger, c.enabled, c.gameObject.layer, bodyLayers)) into.RemoveAt(i);
        }
    }

    /// <summary>
    /// Skips destroyed, disabled or inactive colliders on either side.
    /// </summary>
    private static void Ignore(Collider[] own, List<Collider> theirs, bool ignore)
    {
        foreach (Collider a in own)
            if (Usable(a))
                foreach (Collider b in theirs)
                    if (Usable(b))
                        Physics.IgnoreCollision(a, b, ignore);
    }

    private static bool Usable(Collider c) { return c && c.enabled && c.gameObject.activeInHierarchy; }

    private sealed class Young
    {
        internal Character Animal;
        internal int Id;
        internal Collider[] Solids;
        internal readonly List<Link> Links = new();
    }

    private struct Link
    {
        internal Character Other;
        internal long Key;
        internal float Release;
    }

    private readonly List<Young> young = new();
    private readonly HashSet<int> registered = new();
    /// <summary>
    /// Pair keys shared by all entries, so a pair already linked from one side is not linked again
    /// from the other.
    /// </summary>
    private readonly HashSet<long> keys = new();
    private readonly Collider[] hits = new Collider[128];
    private readonly List<Collider> scratch = new();
    private int cursor;
    private int bodyLayers;
    /// <summary>
    /// Fraction of a step carried between frames by Slice.
    /// </summary>
    private float carry;
}
