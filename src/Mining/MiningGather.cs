/*
 * Finds item drops near a mining job, loads them into a worker's five-slot cargo, and keeps drops
 * it could not take in a "loose" list capped at 64 ids. Nearby and Sweep query the item physics
 * layer through shared collider buffers. Filter narrows candidates to drops that were not in the
 * pre-hit snapshot, match the job's drop names and spawned no earlier than one second before the
 * hit. Collect and CollectSpawned record a Pickup and save before destroying a drop, then Merge
 * folds the item into cargo and they save again. ResumePickups finishes recorded pickups after an
 * interruption, and Abandon turns unfinished ones into loose ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Hauling;

namespace Fenvelor.Mining {
    internal static class MiningGather {
        /// <summary>
        /// Used both as the physics query radius in Nearby and as the distance limit NewDrops
        /// passes to Filter.
        /// </summary>
        internal const float Radius = 4f;
        internal const int MaxNearby = 128;
        internal const float SweepRadius = 14f;
        internal const float LooseSweepRadius = 8f;

        /// <summary>
        /// Shared by every call, so results must be read before the next query; each slot is nulled
        /// once read so the buffer holds no stale collider references.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[MaxNearby];
        /// <summary>
        /// OverlapSphereNonAlloc stops at the buffer length, so Sweep sees at most 256 colliders
        /// per call.
        /// </summary>
        private static readonly Collider[] wide = new Collider[256];
        /// <summary>
        /// -1 marks the layer mask as not yet resolved; it is looked up once on first use.
        /// </summary>
        private static int itemMask = -1;

        internal static readonly HashSet<string> LooseNames = new HashSet<string>(MiningTargets.OreItems.Concat(new[] { "Stone" }), StringComparer.Ordinal);

        private static int ItemMask {
            get {
                if (itemMask < 0) {
                    itemMask = LayerMask.GetMask("item");
                }
                return itemMask;
            }
        }

        internal sealed class Candidate {
            internal ItemDrop Drop;
            internal ZDOID Id;
            internal long SpawnTime;
            internal float DistanceSqr;
            internal string Prefab = "";
        }

        /// <summary>
        /// Returns one candidate per networked object, because a drop with several colliders is
        /// deduplicated by its ZDO id. The order follows the physics query, not distance, and
        /// SpawnTime is 0 when the ZDO has no spawn time.
        /// </summary>
        internal static List<Candidate> Nearby(Vector3 center) {
            List<Candidate> result = new List<Candidate>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            int count = Physics.OverlapSphereNonAlloc(center, Radius, buffer, ItemMask);
            for (int i = 0; i < count; i++) {
                ItemDrop drop = buffer[i] ? buffer[i].GetComponentInParent<ItemDrop>() : null;
                buffer[i] = null;
                ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
                if (view && view.IsValid() && seen.Add(view.GetZDO().m_uid)) {
                    result.Add(new Candidate {
                        Drop = drop,
                        Id = view.GetZDO().m_uid,
                        Prefab = Utils.GetPrefabName(drop.gameObject),
                        SpawnTime = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L),
                        DistanceSqr = (drop.transform.position - center).sqrMagnitude
                    });
                }
            }
            return result;
        }

        internal static void Bring(List<ItemDrop> drops, Vector3 to) {
            for (int i = 0; i < drops.Count; i++) {
                ItemDrop drop = drops[i];
                ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
                // Only the owner moves a drop; drops owned elsewhere are left where they are.
                if (!view || !view.IsValid() || !view.IsOwner()) { continue; }
                // Lays drops out in a 3x3 grid 0.2 apart, half a unit below the target: i=0 gives
                // (-0.2, -0.5, -0.2), i=4 gives (0, -0.5, 0), and i=9 wraps back to the same spot
                // as i=0.
                Vector3 position = to + new Vector3((i % 3 - 1) * 0.2f, -0.5f, (i / 3 % 3 - 1) * 0.2f);
                drop.transform.position = position;
                // The Rigidbody and the ZDO are updated along with the transform so physics and
                // the networked position agree with the move.
                Rigidbody body = drop.GetComponent<Rigidbody>();
                if (body) {
                    body.position = position;
                    body.velocity = Vector3.zero;
                }
                view.GetZDO().SetPosition(position);
            }
        }

        /// <summary>
        /// Keeps at most 64 ids in Nearby's order, so on crowded ground some drops that were
        /// already there can be missing from the snapshot.
        /// </summary>
        internal static void Snapshot(Vector3 center, List<ZDOID> into) {
            into.Clear();
            foreach (Candidate candidate in Nearby(center)) {
                if (into.Count >= 64) { return; }
                into.Add(candidate.Id);
            }
        }

        /// <summary>
        /// SpawnTime and hitAt are compared in ticks with one second of slack: with a hit at tick
        /// T, a drop spawned at T minus half a second passes and one spawned two seconds earlier
        /// fails. Distances are compared squared, and results come back nearest first.
        /// </summary>
        internal static List<Candidate> Filter(IEnumerable<Candidate> candidates, ISet<ZDOID> snapshot, ISet<string> table, long hitAt, float radius) {
            return candidates
                .Where(c => c != null && c.Id != ZDOID.None && !snapshot.Contains(c.Id) && table.Contains(c.Prefab)
                    && c.SpawnTime >= hitAt - TimeSpan.TicksPerSecond && c.DistanceSqr <= radius * radius)
                .OrderBy(c => c.DistanceSqr)
                .ToList();
        }

        internal static List<Candidate> NewDrops(MiningState.Job job) {
            return Filter(Nearby(job.Center), new HashSet<ZDOID>(job.Snapshot), new HashSet<string>(job.Drops, StringComparer.Ordinal), job.HitAt, Radius);
        }

        /// <summary>
        /// Refuses cargo already over five stacks; otherwise it succeeds only if the whole item
        /// moves into a five-slot bag built from the unpacked cargo with nothing left over.
        /// </summary>
        internal static bool Fits(byte[] cargo, ItemDrop.ItemData item) {
            List<ItemDrop.ItemData> items = FarmCargo.Unpack(cargo);
            if (items.Count > 5) { return false; }
            List<ItemDrop.ItemData> moved;
            return FarmCargo.Transfer(HaulerWork.Bag(items, 5), new List<ItemDrop.ItemData> { item }, out moved).Count == 0;
        }

        /// <summary>
        /// The Destroyed flag makes this run once per pickup. The bag holds at least as many slots
        /// as the cargo already has, and any leftover is appended, so no item is dropped even past
        /// five stacks. Callers save the record afterwards.
        /// </summary>
        private static void Merge(MiningState s, MiningState.Pickup pickup) {
            if (pickup.Destroyed) { return; }
            List<ItemDrop.ItemData> items = FarmCargo.Unpack(s.Cargo);
            Inventory bag = HaulerWork.Bag(items, Math.Max(5, items.Count));
            List<ItemDrop.ItemData> moved;
            List<ItemDrop.ItemData> leftover = FarmCargo.Transfer(bag, FarmCargo.Unpack(pickup.Item), out moved);
            List<ItemDrop.ItemData> merged = bag.GetAllItems().ToList();
            merged.AddRange(leftover);
            s.Cargo = FarmCargo.Pack(merged);
            pickup.Destroyed = true;
        }

        /// <summary>
        /// The pickup is saved before the drop is destroyed. If the process stops between Destroy
        /// and Merge, ResumePickups finds the drop's ZDO gone and merges the saved item. A job
        /// holds at most 32 pickups.
        /// </summary>
        internal static bool Collect(ZDO record, MiningState s, Candidate candidate) {
            MiningState.Job job = s.Current;
            ItemDrop drop = candidate != null ? candidate.Drop : null;
            if (job == null || !drop || job.Pickups.Count >= 32) { return false; }
            ZNetView view = drop.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) { return false; }
            // Ownership is claimed first; if it is still not ours, the drop is left alone.
            if (!view.IsOwner()) {
                view.ClaimOwnership();
                if (!view.IsOwner()) { return false; }
            }
            // Load runs before cloning so the copy reflects the drop's current item data.
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData?.Clone();
            if (item == null || item.m_stack <= 0 || !item.m_dropPrefab || !Fits(s.Cargo, item)) { return false; }
            // Equip state and grid position are reset so the stored item is not tied to a former
            // slot.
            item.m_equipped = false;
            item.m_gridPos = new Vector2i(0, 0);
            MiningState.Pickup pickup = new MiningState.Pickup {
                Drop = view.GetZDO().m_uid,
                Item = FarmCargo.Pack(new[] { item })
            };
            job.Pickups.Add(pickup);
            MiningRecord.Save(record, s);
            ZNetScene.instance.Destroy(drop.gameObject);
            Merge(s, pickup);
            MiningRecord.Save(record, s);
            return true;
        }

        /// <summary>
        /// Each unfinished pickup is handled in one of three ways. If its ZDO is gone, the drop was
        /// already destroyed and only the merge remains. If the drop is not instantiated here or
        /// ownership cannot be taken, it blocks. Otherwise it is destroyed and merged. Returns
        /// false while any pickup is blocked, and saves only when something changed.
        /// </summary>
        internal static bool ResumePickups(ZDO record, MiningState s) {
            MiningState.Job job = s.Current;
            if (job == null) { return true; }
            bool changed = false;
            bool blocked = false;
            foreach (MiningState.Pickup pickup in job.Pickups) {
                if (pickup.Destroyed) { continue; }
                if (ZDOMan.instance?.GetZDO(pickup.Drop) == null) {
                    Merge(s, pickup);
                    changed = true;
                    continue;
                }
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(pickup.Drop) : null;
                ZNetView view = instance ? instance.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid()) {
                    blocked = true;
                    continue;
                }
                if (!view.IsOwner()) {
                    view.ClaimOwnership();
                    if (!view.IsOwner()) {
                        blocked = true;
                        continue;
                    }
                }
                ZNetScene.instance.Destroy(instance);
                Merge(s, pickup);
                changed = true;
            }
            if (changed) { MiningRecord.Save(record, s); }
            return !blocked;
        }

        /// <summary>
        /// Unfinished pickups become loose ids, subject to the 64 cap, and are removed from the
        /// job. Merged pickups stay, and the return value counts only the removed ones.
        /// </summary>
        internal static int Abandon(MiningState s) {
            MiningState.Job job = s.Current;
            if (job == null) { return 0; }
            foreach (MiningState.Pickup pickup in job.Pickups) {
                if (!pickup.Destroyed) { AddLoose(s, pickup.Drop); }
            }
            return job.Pickups.RemoveAll(p => !p.Destroyed);
        }

        /// <summary>
        /// Returns how many ids were newly added; a drop already listed, or one arriving after the
        /// list fills, adds nothing.
        /// </summary>
        internal static int Sweep(MiningState s, Vector3 center, float radius, ICollection<string> names) {
            if (names == null || names.Count == 0 || s.Loose.Count >= 64) { return 0; }
            int added = 0;
            int count = Physics.OverlapSphereNonAlloc(center, radius, wide, ItemMask);
            for (int i = 0; i < count; i++) {
                ItemDrop drop = wide[i] ? wide[i].GetComponentInParent<ItemDrop>() : null;
                wide[i] = null;
                ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid() || !names.Contains(Utils.GetPrefabName(drop.gameObject))) { continue; }
                int before = s.Loose.Count;
                AddLoose(s, view.GetZDO().m_uid);
                if (s.Loose.Count > before) { added++; }
            }
            return added;
        }

        /// <summary>
        /// Three cargo stacks leave 2 free slots; seven clamp to 0.
        /// </summary>
        internal static int FreeSlots(byte[] cargo) {
            return Math.Max(0, 5 - FarmCargo.Unpack(cargo).Count);
        }

        /// <summary>
        /// Ignores ZDOID.None, duplicates and additions once 64 ids are held.
        /// </summary>
        internal static void AddLoose(MiningState s, ZDOID id) {
            if (id != ZDOID.None && !s.Loose.Contains(id) && s.Loose.Count < 64) {
                s.Loose.Add(id);
            }
        }

        /// <summary>
        /// Works in batches that stop when the job reaches 32 pickups. For each batch the code
        /// reserves space in a working cargo list, saves the pickups, destroys the drops, merges
        /// them, drops finished pickups and saves again. Drops that cannot be owned or do not fit
        /// become loose.
        /// </summary>
        internal static int CollectSpawned(ZDO record, MiningState s, IList<ItemDrop> drops, bool fresh) {
            MiningState.Job job = s.Current;
            if (job == null || drops == null) { return 0; }
            job.Pickups.RemoveAll(p => p.Destroyed);
            List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo);
            int collected = 0;
            int index = 0;
            while (index < drops.Count) {
                List<KeyValuePair<ItemDrop, MiningState.Pickup>> batch = new List<KeyValuePair<ItemDrop, MiningState.Pickup>>();
                for (; index < drops.Count && job.Pickups.Count < 32; index++) {
                    ItemDrop drop = drops[index];
                    ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
                    if (!view || !view.IsValid()) { continue; }
                    ZDOID id = view.GetZDO().m_uid;
                    if (!view.IsOwner()) {
                        view.ClaimOwnership();
                        if (!view.IsOwner()) {
                            AddLoose(s, id);
                            continue;
                        }
                    }
                    // Fresh drops are read as they are; others reload their item data first.
                    if (!fresh) { drop.Load(); }
                    ItemDrop.ItemData item = drop.m_itemData?.Clone();
                    if (item == null || item.m_stack <= 0 || !item.m_dropPrefab) { continue; }
                    item.m_equipped = false;
                    item.m_gridPos = new Vector2i(0, 0);
                    Inventory bag = HaulerWork.Bag(cargo, 5);
                    List<ItemDrop.ItemData> moved;
                    // The working cargo list is replaced only on success, so later drops in the
                    // same batch see the space earlier ones took.
                    if (cargo.Count > 5 || FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { item.Clone() }, out moved).Count != 0) {
                        AddLoose(s, id);
                        continue;
                    }
                    cargo = bag.GetAllItems().ToList();
                    // A drop taken as a pickup is no longer loose.
                    s.Loose.Remove(id);
                    MiningState.Pickup pickup = new MiningState.Pickup {
                        Drop = id,
                        Item = FarmCargo.Pack(new[] { item })
                    };
                    job.Pickups.Add(pickup);
                    batch.Add(new KeyValuePair<ItemDrop, MiningState.Pickup>(drop, pickup));
                }
                // An empty batch means the pickup cap was already reached or every remaining drop
                // was skipped; any valid drops left are marked loose and the loop ends, so it
                // cannot spin.
                if (batch.Count == 0) {
                    for (; index < drops.Count; index++) {
                        ZNetView view = drops[index] ? drops[index].GetComponent<ZNetView>() : null;
                        if (view && view.IsValid()) { AddLoose(s, view.GetZDO().m_uid); }
                    }
                    break;
                }
                MiningRecord.Save(record, s);
                foreach (KeyValuePair<ItemDrop, MiningState.Pickup> entry in batch) {
                    if (entry.Key) { ZNetScene.instance.Destroy(entry.Key.gameObject); }
                }
                foreach (KeyValuePair<ItemDrop, MiningState.Pickup> entry in batch) {
                    Merge(s, entry.Value);
                }
                job.Pickups.RemoveAll(p => p.Destroyed);
                collected += batch.Count;
                MiningRecord.Save(record, s);
            }
            return collected;
        }

        /// <summary>
        /// Ids whose ZDO no longer exists are pruned. Ids that still exist but have no local
        /// instance are kept, though they are not returned.
        /// </summary>
        internal static List<ItemDrop> LooseHere(MiningState s) {
            List<ItemDrop> result = new List<ItemDrop>();
            foreach (ZDOID id in s.Loose.ToList()) {
                if (ZDOMan.instance?.GetZDO(id) == null) {
                    s.Loose.Remove(id);
                    continue;
                }
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                ItemDrop drop = instance ? instance.GetComponent<ItemDrop>() : null;
                if (drop) { result.Add(drop); }
            }
            return result;
        }

        /// <summary>
        /// Picks the nearest loose drop and wraps it in a single-point job, or returns null when
        /// none qualifies. With radius 20, drops farther than 35 from the anchor are skipped unless
        /// Interior is true for their position.
        /// </summary>
        internal static MiningState.Job LooseJob(MiningState s, Vector3 anchor, float radius) {
            ItemDrop best = null;
            float bestSqr = float.MaxValue;
            foreach (ItemDrop drop in LooseHere(s)) {
                float distance = MiningDungeon.Distance(drop.transform.position, anchor);
                float distanceSqr = distance * distance;
                if (distance > radius + 15f && !MiningDungeon.Interior(drop.transform.position)) { continue; }
                if (distanceSqr < bestSqr) {
                    best = drop;
                    bestSqr = distanceSqr;
                }
            }
            ZNetView view = best ? best.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) { return null; }
            Vector3 position = best.transform.position;
            return new MiningState.Job {
                Deposit = view.GetZDO().m_uid,
                DepositPrefab = view.GetZDO().GetPrefab(),
                DepositPosition = position,
                DepositName = "loose ore",
                Kind = MiningState.Kind.MineRock5,
                Section = 30000,
                Center = position,
                BoundsMin = position,
                BoundsMax = position
            };
        }
    }
}
