/*
 * Stamps item drops from creatures a Hearthguard kills with that guard's loot tag, then turns the
 * stamped drops into pickup jobs for guards. Harmony patches pass the tag through static fields:
 * the death prefix reads the killer's tag, the ragdoll save writes it to the corpse's ZDO, the
 * ragdoll spawn reads it back, and the DropItems finalizer stamps every drop created during that
 * call. Next picks the nearest stamped drop in reach and leases it, and Pending and Holds cache a
 * scan that keeps an idle guard at its Post. Collect packs the drop into the job, saves, destroys
 * the drop and merges it into cargo, and Resume finishes a pickup left at the Captured stage.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>Drops from creatures killed by a Hearthguard are stamped with its loot tag while the
/// creature dies, so only the guard's own Post sends it out to collect them.</summary>
internal static class GuardLoot
{
    /// <summary>
    /// Drops and ragdolls carry the killer's tag under the first key and the dead creature's prefab
    /// hash under the second, which Next copies into the job's Creature.
    /// </summary>
    internal const string LootKey = "fenvelor.guard.loot.v1";
    internal const string CreatureKey = "fenvelor.guard.loot.creature.v1";
    /// <summary>How far beyond the Post's own radius a drop counts.</summary>
    internal const float Reach = 60f;

    /// <summary>
    /// Set between a successful Start and Stop; Stop uses it to remove every patch installed under
    /// this Harmony id.
    /// </summary>
    private static Harmony patches;
    /// <summary>
    /// Holds the current loot tag while a patched death, ragdoll spawn or drop call is running, and
    /// contextCreature holds the matching prefab hash.
    /// </summary>
    private static string context;
    private static int contextCreature;
    /// <summary>
    /// The ItemDrop.s_instances count taken when DropItems begins, or -1 when that call should
    /// stamp nothing.
    /// </summary>
    private static int before = -1;

    internal static void Start()
    {
        // Calling Stop first means a second Start does not patch twice, and it drops stale
        // ragdolls, timestamps and cached scans.
        Stop();
        try
        {
            patches = new Harmony("com.calnotro.fenvelor.guard.loot");
            // Death sets the killer's loot tag and the creature's prefab for the drops that follow.
            patches.Patch(
                AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
                prefix: new HarmonyMethod(typeof(GuardLoot), nameof(DeathBegins)),
                finalizer: new HarmonyMethod(typeof(GuardLoot), nameof(DeathEnds)));
            // Ragdolls carry the tag until they spawn their loot.
            patches.Patch(AccessTools.Method(typeof(Ragdoll), nameof(Ragdoll.Awake)),
                postfix: new HarmonyMethod(typeof(GuardLoot), nameof(RagdollAwakes)));
            // RagdollSaves writes only while context is set, so a ragdoll is tagged only while a
            // patched OnDeath is in progress.
            patches.Patch(AccessTools.Method(typeof(Ragdoll), nameof(Ragdoll.SaveLootList)),
                prefix: new HarmonyMethod(typeof(GuardLoot), nameof(RagdollSaves)));
            // When the corpse later spawns its loot, the tag is read back from its ZDO so the
            // DropItems patch can stamp those drops, and the finalizer clears it again.
            patches.Patch(
                AccessTools.Method(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot)),
                prefix: new HarmonyMethod(typeof(GuardLoot), nameof(RagdollSpawns)),
                finalizer: new HarmonyMethod(typeof(GuardLoot), nameof(RagdollSpawned)));
            // Every drop created while a tag is set gets stamped.
            patches.Patch(
                AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.DropItems)),
                prefix: new HarmonyMethod(typeof(GuardLoot), nameof(DropsBegin)),
                finalizer: new HarmonyMethod(typeof(GuardLoot), nameof(DropsEnd)));
        }
        catch (System.Exception ex)
        {
            // A failed patch also removes any that succeeded, so the patches are kept as a whole
            // set or none at all.
            Stop();
            Jotunn.Logger.LogError("Fenvelor Hearthguard loot patches disabled: " + ex);
        }
    }

    internal static void Stop()
    {
        patches?.UnpatchSelf();
        patches = null;
        context = null;
        before = -1;
        ragdolls.Clear();
        ragdollSeen.Clear();
        pending.Clear();
    }

    /// <summary>
    /// Ragdolls seen awakening; Scan removes destroyed or invalid ones from this list.
    /// </summary>
    private static readonly List<Ragdoll> ragdolls = new();
    // When each stamped ragdoll was first seen.
    private static readonly Dictionary<ZDOID, float> ragdollSeen = new();
    // Drops already leased to a guard, until its lease expires.
    private static readonly Dictionary<ZDOID, (System.Guid worker, float expires)> claims = new();

    private static void RagdollAwakes(Ragdoll __instance)
    {
        if (__instance) ragdolls.Add(__instance);
    }

    /// <summary>The loot tag of the guard that landed the last hit, or null.</summary>
    internal static string Owner(Character dying)
    {
        // Players are never attributed to a guard, and a last hit with no attacker, or from an
        // attacker without a GuardSpirit, gives null.
        var killer = dying && !dying.IsPlayer() ? dying.m_lastHit?.GetAttacker() : null;
        var spirit = killer ? killer.GetComponent<GuardSpirit>() : null;
        return spirit ? spirit.LootTag : null;
    }

    private static void DeathBegins(Character __instance)
    {
        // Cleared first, so a non-owner or an invalid view leaves no tag behind from an earlier
        // death; only the ZDO owner stamps.
        context = null;
        var view = __instance ? __instance.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        context = Owner(__instance);
        contextCreature = view.GetZDO().GetPrefab();
    }

    private static System.Exception DeathEnds(System.Exception __exception)
    {
        // Finalizers run even when OnDeath throws, so the tag cannot carry over into unrelated
        // drops; returning the exception lets it propagate unchanged.
        context = null;
        return __exception;
    }

    private static void RagdollSaves(Ragdoll __instance)
    {
        if (context == null) return;
        var view = __instance ? __instance.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        view.GetZDO().Set(LootKey, context);
        view.GetZDO().Set(CreatureKey, contextCreature);
    }

    private static void RagdollSpawns(Ragdoll __instance)
    {
        var view = __instance ? __instance.GetComponent<ZNetView>() : null;
        var tag = view && view.IsValid() ? view.GetZDO().GetString(LootKey, "") : "";
        // An untagged ragdoll leaves context as it was.
        if (tag.Length == 0) return;
        context = tag;
        contextCreature = view.GetZDO().GetInt(CreatureKey, 0);
    }

    private static System.Exception RagdollSpawned(System.Exception __exception)
    {
        context = null;
        return __exception;
    }

    private static void DropsBegin()
    {
        // The finalizer stamps indices from this count onward. With 40 instances before the call
        // and 43 after, it stamps indices 40, 41 and 42.
        before = context == null ? -1 : ItemDrop.s_instances.Count;
    }

    private static System.Exception DropsEnd(System.Exception __exception)
    {
        if (before >= 0 && context != null)
        {
            for (var i = before; i < ItemDrop.s_instances.Count; i++)
            {
                var drop = ItemDrop.s_instances[i];
                var view = drop ? drop.GetComponent<ZNetView>() : null;
                // Drops this client does not own are skipped, so only their owner writes to their
                // ZDO.
                if (!view || !view.IsValid() || !view.IsOwner()) continue;
                view.GetZDO().Set(LootKey, context);
                view.GetZDO().Set(CreatureKey, contextCreature);
            }
        }
        // Reset even when nothing was stamped, so a later DropItems without a tag stamps nothing.
        before = -1;
        return __exception;
    }

    /// <summary>
    /// A drop counts as claimed only while another worker holds an unexpired lease on it; a
    /// worker's own lease never blocks it.
    /// </summary>
    internal static bool Claimed(ZDOID drop, System.Guid worker)
        => claims.TryGetValue(drop, out var lease) && lease.Item1 != worker && lease.Item2 > Time.unscaledTime;

    internal static void Claim(ZDOID drop, System.Guid worker)
    {
        // Above 512 entries the whole table is cleared. Each Claim sets or refreshes a 30 second
        // lease in unscaled time.
        if (claims.Count > 512) claims.Clear();
        claims[drop] = (worker, Time.unscaledTime + 30f);
    }

    internal static void Release(ZDOID drop, System.Guid worker)
    {
        // Only the lease holder can release a drop, so a call from another worker leaves the lease
        // in place.
        if (claims.TryGetValue(drop, out var lease) && lease.Item1 == worker) claims.Remove(drop);
    }

    /// <summary>Loot on the mined floor sits below its cleared entrance, so the flat test
    /// alone would miss it.</summary>
    internal static bool InReach(Vector3 at, Vector3 anchor, float reach)
        => MiningDungeon.Interior(at)
            ? FromDungeon(at, anchor, reach)
            : Utils.DistanceXZ(at, anchor) <= reach;

    /// <summary>
    /// Lazily yields drops tagged for this Post that no other worker has leased and that lie within
    /// reach of the guard's anchor.
    /// </summary>
    private static IEnumerable<(ItemDrop drop, ZDO zdo, Vector3 at)> Drops(string identity, GuardState s, float reach)
    {
        foreach (var drop in ItemDrop.s_instances)
        {
            var stamped = drop ? drop.GetComponent<ZNetView>() : null;
            if (!stamped || !stamped.IsValid()
                || stamped.GetZDO().GetString(LootKey, "") != identity
                || Claimed(stamped.GetZDO().m_uid, s.Worker)) continue;
            var at = drop.transform.position;
            if (InReach(at, s.Anchor, reach)) yield return (drop, stamped.GetZDO(), at);
        }
    }

    internal static GuardState.Job Next(ZDO post, GuardState s, Vector3 from)
    {
        var identity = post?.GetString("fenvelor.guard.post.v1", "") ?? "";
        // A Post with no identity string has no drops tagged for it, so there is no job.
        if (identity.Length == 0) return null;
        // The Post's own radius, not the default.
        var reach = GuardPost.Radius(post) + Reach;
        ItemDrop chosenDrop = null;
        ZDO chosenZdo = null;
        // Compares squared distances; the strict comparison keeps the first of several equally
        // near drops.
        var dist = float.MaxValue;
        foreach (var item in Drops(identity, s, reach))
        {
            var d = (item.at - from).sqrMagnitude;
            if (d >= dist) continue;
            chosenDrop = item.drop; chosenZdo = item.zdo; dist = d;
        }
        if (chosenZdo == null) return null;
        // Lease it at once: state ticks are coarse, and two guards must not claim one drop.
        Claim(chosenZdo.m_uid, s.Worker);
        // Spot is one unit above the drop, and Name falls back to "loot" when the item has no
        // shared name.
        return new GuardState.Job
        {
            Target = chosenZdo.m_uid,
            Center = chosenDrop.transform.position,
            Spot = chosenDrop.transform.position + Vector3.up,
            Creature = chosenZdo.GetInt(CreatureKey, 0),
            Name = Localization.instance.Localize(chosenDrop.m_itemData?.m_shared?.m_name ?? "loot"),
        };
    }

    // Last scan result per guard, reused for PendingSeconds.
    private static readonly Dictionary<System.Guid, (float at, bool value)> pending = new();

    /// <summary>Whether a stamped drop or a fresh stamped ragdoll is within the Post's reach.
    /// The scan walks every ragdoll and item, so its result is kept for a short while.</summary>
    internal static bool Pending(ZDO post, GuardState s)
    {
        var identity = post?.GetString("fenvelor.guard.post.v1", "") ?? "";
        if (identity.Length == 0 || s is null) return false;
        var now = Time.unscaledTime;
        // The cached answer for this worker is reused for PendingSeconds; a scan at 10.0 answers
        // every call until 10.5.
        if (pending.TryGetValue(s.Worker, out var stored) && now - stored.at < PendingSeconds)
            return stored.value;
        // Above 256 cached workers the cache is cleared instead of trimmed.
        if (pending.Count > 256) pending.Clear();
        var found = Scan(identity, s, GuardPost.Radius(post) + Reach, now);
        pending[s.Worker] = (now, found);
        return found;
    }

    private static bool Scan(string identity, GuardState s, float reach, float now)
    {
        // A stamped drop in reach settles the answer at once; otherwise a tagged ragdoll counts
        // only for a limited time, which covers the gap before its loot appears.
        if (Drops(identity, s, reach).Any()) return true;
        // Walking backward lets RemoveAt drop dead entries without skipping any.
        for (var i = ragdolls.Count - 1; i >= 0; i--)
        {
            var ragdoll = ragdolls[i];
            var view = ragdoll ? ragdoll.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) { ragdolls.RemoveAt(i); continue; }
            var zdo = view.GetZDO();
            if (zdo.GetString(LootKey, "") != identity) continue;
            if (!ragdollSeen.TryGetValue(zdo.m_uid, out var seen))
            {
                if (ragdollSeen.Count > 256) ragdollSeen.Clear();
                ragdollSeen[zdo.m_uid] = seen = now;
            }
            // The clock starts when a scan first notices the ragdoll. If it was first seen at 100,
            // it still counts at 120 but no longer at 120.1.
            if (now - seen <= RagdollWait && InReach(ragdoll.transform.position, s.Anchor, reach)) return true;
        }
        return false;
    }

    /// <summary>A resting guard stays at its Post only while loot it could take is there.</summary>
    internal static bool Holds(GuardState s, ZDO homePost)
        => s is not null && s.Home && s.Phase == GuardState.Step.Idle
            && homePost is not null && !global::Fenvelor.Farming.PostWork.Disabled(homePost)
            && Pending(homePost, s);
    // A corpse forms a little after the kill.
    internal const float RagdollWait = 20f;
    // How long a scan result is reused.
    internal const float PendingSeconds = 0.5f;
    internal const string WaitingForDrops = "Waiting for the drops";

    /// <summary>Loot inside a cleared mining dungeon counts when its entrance is within reach.</summary>
    internal static bool FromDungeon(Vector3 at, Vector3 anchor, float reach)
    {
        // Gives false when the loot is outside a dungeon or the anchor is itself inside one;
        // otherwise the entrance found for the loot's zone must be located, cleared and within
        // flat reach of the anchor.
        if (!MiningDungeon.Interior(at) || MiningDungeon.Interior(anchor)) return false;
        var report = MiningDungeon.Inspect(ZoneSystem.GetZone(at));
        return report.Located && report.Cleared && Utils.DistanceXZ(report.Anchor, anchor) <= reach;
    }

    internal static bool Fits(byte[] cargo, ItemDrop.ItemData item)
    {
        var held = FarmCargo.Unpack(cargo);
        // Holding more than ten stacks means no room. Otherwise the item is tried against a
        // ten-slot bag built from the cargo and fits only if nothing is left over.
        if (held.Count > 10) return false;
        var leftover = FarmCargo.Transfer(HaulerWork.Bag(held, 10), new List<ItemDrop.ItemData> { item }, out _);
        return leftover.Count == 0;
    }

    private static void Merge(GuardState s)
    {
        var job = s.Current;
        if (job == null || job.Stage != GuardState.Stage.Captured) return;
        var pack = FarmCargo.Unpack(s.Cargo);
        // The bag is at least ten slots and never smaller than the cargo, so items already held
        // keep a place; a taken item that does not fit is appended as overflow.
        var bag = HaulerWork.Bag(pack, System.Math.Max(10, pack.Count));
        var taken = FarmCargo.Unpack(job.Item);
        var over = FarmCargo.Transfer(bag, taken, out _);
        var kept = bag.GetAllItems().ToList();
        kept.AddRange(over);
        s.Cargo = FarmCargo.Pack(kept);
        s.Collected++;
        s.Prove(job.Creature);
        // After merging, the lease is released, the job is cleared, the guard returns to Idle and
        // RetryAt is reset to zero.
        Release(job.Target, s.Worker);
        s.Current = null;
        s.Phase = GuardState.Step.Idle;
        s.Status = "Picked up " + job.Name;
        s.RetryAt = 0L;
    }

    internal static bool Collect(ZDO record, GuardState s)
    {
        var job = s.Current;
        if (job == null) return false;
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(job.Target) : null;
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        var view = drop ? drop.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return false;
        // Only the owner destroys the drop; if claiming ownership does not take effect at once,
        // this call gives up and returns false.
        if (!view.IsOwner()) { view.ClaimOwnership(); if (!view.IsOwner()) return false; }
        drop.Load();
        // A clone is packed, so the job keeps the item's data after the drop is destroyed.
        var item = drop.m_itemData?.Clone();
        if (item == null || item.m_stack <= 0 || !item.m_dropPrefab) return false;
        if (!Fits(s.Cargo, item))
        {
            // A full pack ends the job, and the call returns true because it has been handled.
            GuardWork.Done(record, s, "No room left in its pack");
            return true;
        }
        item.m_equipped = false;
        item.m_gridPos = new Vector2i(0, 0);
        job.Item = FarmCargo.Pack(new ItemDrop.ItemData[] { item });
        job.Operation = System.Guid.NewGuid();
        job.Stage = GuardState.Stage.Captured;
        // Saved before the drop is destroyed, so an interrupted pickup can be resumed.
        GuardRecord.Save(record, s);
        ZNetScene.instance.Destroy(drop.gameObject);
        Merge(s);
        // Saved again after Merge, so the record holds the merged cargo and the cleared job.
        GuardRecord.Save(record, s);
        return true;
    }

    internal static void Resume(ZDO post, GuardState s)
    {
        var job = s.Current;
        if (job == null || job.Stage != GuardState.Stage.Captured) return;
        // A missing ZDO means the drop was already destroyed, so the captured item is merged
        // straight away.
        if (ZDOMan.instance?.GetZDO(job.Target) == null) { Merge(s); GuardRecord.Save(post, s); return; }
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(job.Target) : null;
        var view = go ? go.GetComponent<ZNetView>() : null;
        // The ZDO exists but no instance is loaded here, so the job stays Captured and a later
        // call retries.
        if (!view || !view.IsValid()) { GuardWork.Status(post, s, "Pickup pending — waiting for the drop to load"); return; }
        if (!view.IsOwner()) { view.ClaimOwnership(); if (!view.IsOwner()) return; }
        ZNetScene.instance.Destroy(go);
        Merge(s);
        GuardRecord.Save(post, s);
    }
}
