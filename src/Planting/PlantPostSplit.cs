/*
 * On the server, moves an existing tree worker off a shared planting post onto its own tree post.
 * Pending reports whether a post still awaits this split. Ensure collects the post's slot, farm
 * identity, settings and a census of objects within 80 m. It then finds the single recovery record
 * and at most one tree tied to the worker token, spawns the tree post once if none exists, and
 * calls Commit. Commit rewrites settings, storage, slot and anchors and marks both posts done. Any
 * ZDO not owned locally stops the run until a later call. PlantReserves separately counts seed and
 * food stock to choose crops, report shortages and split cargo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class PlantPostSplit
    {
        internal const string Key = "fenvelor.plant.independent.v1";
        const string IssuedKey = "fenvelor.plant.split.issued.v1";

        /// <summary>
        /// A planting post is pending until Key is true, because a missing flag reads false. A tree
        /// post is pending only while Key is explicitly false, because a missing flag reads true,
        /// and Ensure writes false on a tree post it spawns. Any other prefab, or null, is never
        /// pending.
        /// </summary>
        internal static bool Pending(ZDO post) => post != null &&
            (post.GetPrefab() == "Fenvelor_PlantingPost".GetStableHashCode()
                ? !post.GetBool(Key)
                : Farming.WorkerContext.IsTreePost(post) && !post.GetBool(Key, true));
        internal static bool LegacyTree(Farming.FarmHarvestState state, ZDO post) =>
            state != null && state.TreeWorker && Pending(post);

        // Finish exactly this transition: old shared post to new shared post + visible tree.
        internal static void Ensure(ZDO post)
        {
            // Any failed precondition returns without writing anything, so the split is simply
            // retried on a later call.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Pending(post) ||
                Farming.WorkerContext.IsTreePost(post) ||
                !PlantingRegistration.Ready ||
                !Farming.FarmSpiritNetwork.ReadSlot(post, out var slot) ||
                !Farming.FarmStorage.Identity(post, "fenvelor.identity.v1", out var farm) ||
                !PlantingSettings.TryDeserialize(post.GetByteArray("fenvelor.planting.settings.v1"), out var settings) ||
                Farming.FarmCensus.Collect(post.GetPosition(), 80f, out var present) != Farming.FarmCensus.State.Ready) return;
            // Posts must be unique.
            if (present.Where(r => r != null && r.IsValid() && Farming.WorkerContext.IsPost(r) &&
                    r.GetString("fenvelor.identity.v1") == farm.ToString("N")).Distinct().Count() != 1) return;
            // The post must be locally owned before any flag is written to it.
            if (!Own(post, post)) return;

            // Only an Empty slot is marked finished here. Any other unsummoned status returns and
            // stays pending.
            if (slot.Status != Farming.FarmSpiritState.Stage.Summoned)
            {
                // Before summon, a legacy branch has no worker.
                if (slot.Status == Farming.FarmSpiritState.Stage.Empty) post.Set(Key, true);
                return;
            }

            // The token is derived from the slot request and ties together the recovery record,
            // the visible tree and the tree post of one worker.
            var token = PlantTwins.TreeToken(slot.Request);
            var records = present.Where(r => r != null && r.IsValid() &&
                r.GetPrefab() == "Fenvelor_RecoveryRecord".GetStableHashCode() &&
                r.GetString("fenvelor.harvest.worker.v1") == token.ToString("N")).Distinct().ToArray();
            var trees = present.Where(r => r != null && r.IsValid() && PlantTwins.IsTree(r) &&
                r.GetString("fenvelor.spirit.token") == token.ToString("N")).Distinct().ToArray();
            // Finding more than one match for either the record or the tree is treated as
            // ambiguous, and nothing changes.
            if (records.Length > 1 || trees.Length > 1) return;
            // With no record and no tree there is nothing to move, so the post is marked done. A
            // tree without a record leaves the post pending.
            if (records.Length == 0)
            {
                // No journal inside the box; a visible tree alone is not proof enough.
                if (trees.Length == 0) post.Set(Key, true);
                return;
            }
            var scratch = records[0];
            var progress = Farming.FarmRecoveryRecord.Read(scratch);
            // The journal must belong to this worker and this slot request and have queued work.
            // Its farm may be either the old farm or the token, since Commit sets state.Farm to
            // the token. A journal whose revision is long.MaxValue is refused.
            if (!ValidJournal(post, scratch, progress, slot, farm, token) || progress.Revision == long.MaxValue) return;
            var tree = trees.FirstOrDefault();
            // A present tree must pair with this slot request and name the old farm or the token.
            // Without a tree, the record must be flagged ready and its target proven gone.
            if (tree != null)
            {
                if (tree.GetString("fenvelor.twins.pair.v1") != slot.Request.ToString("N") ||
                    !Farming.FarmStorage.Identity(tree, "fenvelor.spirit.farm", out var old) ||
                    (old != farm && old != token)) return;
            }
            else if (!scratch.GetBool("fenvelor.twins.ready.v1") ||
                !PlantTwins.ProvenGone(scratch.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target))) return;
            var candidates = present.Where(r => r != null && r.IsValid() &&
                Farming.WorkerContext.IsTreePost(r) && r.GetString("fenvelor.identity.v1") == token.ToString("N")).Distinct().ToArray();
            // A tree post is matched by its identity being the token. More than one match stops
            // the split.
            if (candidates.Length > 1) return;
            var treePost = candidates.FirstOrDefault();
            // Own asks FarmSpiritNetwork for a repair on any ZDO not owned here and returns false,
            // so the split waits for a later call.
            if (!Own(post, scratch) || (tree != null && !Own(post, tree)) ||
                (treePost != null && !Own(post, treePost))) return;
            if (treePost == null)
            {
                // IssuedKey is set before Instantiate, so a later call never spawns a second tree
                // post. If the checks below fail, later calls return at this line.
                if (post.GetBool(IssuedKey)) return;
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Fenvelor_TreePost") : null;
                if (!prefab) return;
                post.Set(IssuedKey, true);
                // The post's rotation is applied to Vector3.right, so the new tree post stands 1.5
                // m to the post's right. That is inside the 2 m handoff range, since 1.5² = 2.25 ≤
                // 4.
                var pos = post.GetPosition() + post.GetRotation() * Vector3.right * 1.5f;
                var go = UnityEngine.Object.Instantiate(prefab, pos, post.GetRotation());
                var nv = go.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid() || !nv.IsOwner()) return;
                treePost = nv.GetZDO();
                treePost.Set("fenvelor.identity.v1", token.ToString("N"));
                // An explicit false makes the new tree post Pending until Commit sets Key true.
                treePost.Set(Key, false);
            }
            Commit(post, treePost, scratch, tree, progress, slot, settings);
        }

        static bool Own(ZDO post, ZDO target)
        {
            if (target.GetOwner() == ZNet.GetUID()) return true;
            Farming.FarmSpiritNetwork.Instance?.RepairPlantSplit(post, target);
            return false;
        }

        /// <summary>
        /// Shared by Ensure and MayHandoff, so both accept the same journals.
        /// </summary>
        static bool ValidJournal(ZDO post, ZDO record, Farming.FarmHarvestState state, Farming.FarmSpiritState slot,
            Guid farm, Guid token) =>
            state != null && state.TreeWorker && state.Worker == token && (state.Farm == farm || state.Farm == token) &&
            record.GetString("fenvelor.twins.pair.v1") == slot.Request.ToString("N") && PlantWork.Peek(state) != null;

        /// <summary>
        /// Decides whether a target belongs to this pending split with the expected request. The
        /// post itself qualifies with no summoned worker. The other targets need a summoned slot
        /// and are matched through the token: a recovery record with a valid journal, a paired
        /// tree, or a tree post within 2 m (squared distance ≤ 4).
        /// </summary>
        internal static bool MayHandoff(ZDO post, ZDO target, Guid expected)
        {
            if (!Pending(post) || target == null ||
                !Farming.FarmSpiritNetwork.ReadSlot(post, out var slot) || slot.Request != expected ||
                !Farming.FarmStorage.Identity(post, "fenvelor.identity.v1", out var farm)) return false;
            if (target == post) return true; // There is no worker to drive.
            if (slot.Status != Farming.FarmSpiritState.Stage.Summoned) return false;
            var token = PlantTwins.TreeToken(slot.Request);
            if (target.GetPrefab() == "Fenvelor_RecoveryRecord".GetStableHashCode())
                return target.GetString("fenvelor.harvest.worker.v1") == token.ToString("N") &&
                       ValidJournal(post, target, Farming.FarmRecoveryRecord.Read(target), slot, farm, token);
            if (PlantTwins.IsTree(target))
                return target.GetString("fenvelor.spirit.token") == token.ToString("N") &&
                       target.GetString("fenvelor.twins.pair.v1") == slot.Request.ToString("N") &&
                       (target.GetString("fenvelor.spirit.farm") == farm.ToString("N") ||
                        target.GetString("fenvelor.spirit.farm") == token.ToString("N"));
            if (Farming.WorkerContext.IsTreePost(target) && target.GetString("fenvelor.identity.v1") == token.ToString("N"))
                return (target.GetPosition() - post.GetPosition()).sqrMagnitude <= 4f;
            return false;
        }

        /// <summary>
        /// Ownership of every touched ZDO is checked again, since Commit is internal and may be
        /// called directly.
        /// </summary>
        internal static void Commit(ZDO post, ZDO home, ZDO record, ZDO worker,
            Farming.FarmHarvestState state, Farming.FarmSpiritState slot, PlantingSettings settings)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || post.GetOwner() != ZNet.GetUID() ||
                home.GetOwner() != ZNet.GetUID() || record.GetOwner() != ZNet.GetUID() ||
                (worker != null && worker.GetOwner() != ZNet.GetUID())) return;
            var token = PlantTwins.TreeToken(slot.Request);
            // The tree post receives the settings for its own role and copies of both tree storage
            // arrays when they exist. It also receives the post work revision and a summoned slot
            // whose request is the token, with the same player as before.
            home.Set("fenvelor.planting.settings.v1", settings.ForRole(true).Serialize());
            foreach (var storage in new[] { "fenvelor.storage.tree.source.v1", "fenvelor.storage.tree.v1" })
            {
                var data = post.GetByteArray(storage);
                if (data != null) home.Set(storage, data);
            }
            home.Set("fenvelor.post.work.v1", Farming.PostWork.Revision(post));
            home.Set("fenvelor.spirit.v1", new Farming.FarmSpiritState
            {
                Status = Farming.FarmSpiritState.Stage.Summoned,
                Request = token,
                Player = slot.Player
            }.Serialize());
            // The target connection points at the worker, or is None when there is no tree.
            home.SetConnection(ZDOExtraData.ConnectionType.Target, worker != null ? worker.m_uid : ZDOID.None);
            // Moving the journal and the worker onto the token and the tree post's position is
            // what separates them from the shared post.
            state.Farm = token;
            state.Anchor = home.GetPosition();
            Farming.FarmRecoveryRecord.Save(record, state);
            record.SetPosition(home.GetPosition());
            if (worker != null)
            {
                worker.Set("fenvelor.spirit.farm", token.ToString("N"));
                worker.Set("fenvelor.spirit.anchor", home.GetPosition());
            }
            // Key is written last, so both posts stop being pending only after every other write.
            home.Set(Key, true); post.Set(Key, true);
            Jotunn.Logger.LogInfo("Fenvelor separated existing tree worker into its own post; worker=" + token.ToString());
        }
    }

    internal static class PlantReserves
    {
        /// <summary>
        /// Sums stack sizes of items whose drop prefab name matches exactly. Items without a drop
        /// prefab are skipped.
        /// </summary>
        internal static int Count(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items, string name) =>
            items.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
        internal static int Count(System.Collections.Generic.IEnumerable<PlantState.Site> sites, string family) =>
            sites.Count(s => s.Family == family);
        /// <summary>
        /// Seeds still to come from growing seed producers that output the given input. A negative
        /// base output counts as 0.
        /// </summary>
        internal static int FutureSeeds(System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing, string input) =>
            growing.Where(e => e.IsSeedProducer && e.OutputName == input).Sum(e => Math.Max(0, e.BaseOutputAmount));

        /// <summary>
        /// Returns null when the family is closed, has no food row, or neither entry can be planted
        /// from the source.
        /// </summary>
        internal static PlantCatalog.Entry Choose(string family, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source,
            int sites, System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing)
        {
            if (!PlantMix.Open(family)) return null;
            var mix = PlantCatalog.Entries.Where(e => e.Family == family).ToArray();
            var food = mix.FirstOrDefault(e => !e.IsSeedProducer);
            if (food == null) return null; // Fail closed if a catalog variant lacks its food row.
            PlantCatalog.Entry seed = mix.FirstOrDefault(e => e.IsSeedProducer);
            bool Done(PlantCatalog.Entry e) =>
                e != null && Count(source, e.InputName) >= e.InputCount;
            if (seed != null && Done(seed))
            {
                var have = Count(source, food.InputName) + FutureSeeds(growing, food.InputName);
                // The seed producer wins when food stock plus future seeds is below the threshold,
                // or when food cannot be planted. For example, with 2 sites and InputCount 1 the
                // threshold is max(1, 3) + 1 = 4, so 3 food and no growing seeds chooses the seed.
                // Checked arithmetic throws on overflow.
                if (have < Math.Max(food.InputCount, checked((sites + 1) * food.InputCount)) + food.InputCount || !Done(food)) return seed;
            }
            return Done(food) ? food : Done(seed) ? seed : null;
        }

        // Current shortages only.
        internal static System.Collections.Generic.Dictionary<string, int> Requirements(
            System.Collections.Generic.IEnumerable<PlantState.Site> sites,
            System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing,
            System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // Keeps the larger of two amounts for the same name rather than adding them.
            void Need(string name, int amount) { if (amount > 0) result[name] = Math.Max(result.TryGetValue(name, out var e) ? e : 0, amount); }
            foreach (var family in sites.GroupBy(s => s.Family))
            {
                var food = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family.Key && !e.IsSeedProducer);
                if (food == null || food.IsPersistent) continue;
                // Demand is one InputCount per site. Persistent food is handled by Replacements
                // instead.
                var demand = checked(family.Count() * food.InputCount);
                var deficit = Math.Max(0, demand - Count(source, food.InputName));
                // Tree families only need their own food input.
                if (food.IsTree) { Need(food.InputName, deficit); continue; }
                if (!food.IsTree && !food.IsPersistent)
                {
                    Need(food.InputName, deficit);
                    var seed = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family.Key && e.IsSeedProducer);
                    if (seed != null && seed.InputName != food.InputName && seed.BaseOutputAmount > 0)
                    {
                        // The remaining deficit is rounded up into planting actions. For example,
                        // a deficit of 5 with 1 future seed and base output 3 gives (4 + 2) / 3 =
                        // 2 actions. That is 2 × InputCount seed items, less those already held.
                        var actions = (Math.Max(0, deficit - FutureSeeds(growing, food.InputName)) +
                            seed.BaseOutputAmount - 1) / seed.BaseOutputAmount;
                        var batches = actions * seed.InputCount;
                        Need(seed.InputName, Math.Max(0, batches - Count(source, seed.InputName)));
                    }
                }
            }
            return result;
        }

        internal static bool NeedsEarlyHarvest(string family, System.Collections.Generic.IEnumerable<PlantState.Site> sites,
            System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing,
            System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source, PlantCatalog.Entry ready)
        {
            var food = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family && !e.IsSeedProducer);
            if (food == null || food.IsTree || food.IsPersistent) return false;
            // Demand counts at least one site, so a family with no sites still asks for one
            // InputCount.
            var demand = Math.Max(1, Count(sites, family)) * food.InputCount;
            // True only while food stock is short. The ready plant must then produce seeds, output
            // the food input or drop it as an extra drop, or be the seed rule's input while
            // projected food is still below demand. Projected food is stock plus future seeds plus
            // whole seed batches times base output.
            return Count(source, food.InputName) < demand && (ready.IsSeedProducer || ready.OutputName == food.InputName ||
                ready.GrownPrefabs.Any(prefab => prefab && prefab.GetComponent<Pickable>()?.m_extraDrops?.m_drops
                    .Any(d => d.m_item && d.m_item.name == food.InputName) == true) ||
                // A truly missing seed source is harvested even if no leftover food exists yet.
                PlantCatalog.Entries.FirstOrDefault(e => e.Family == family && e.IsSeedProducer) is { } seedRule &&
                seedRule.InputName == ready.OutputName &&
                Count(source, food.InputName) + FutureSeeds(growing, food.InputName) +
                Count(source, seedRule.InputName) / seedRule.InputCount * seedRule.BaseOutputAmount < demand);
        }

        /// <summary>
        /// Covers persistent families at vacant sites. Entries in needs are raised to the deficit
        /// and never lowered.
        /// </summary>
        internal static void Replacements(System.Collections.Generic.Dictionary<string, int> needs,
            System.Collections.Generic.IEnumerable<PlantState.Site> vacant,
            System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source)
        {
            foreach (var family in vacant.GroupBy(s => s.Family))
            {
                var food = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family.Key && e.IsPersistent);
                if (food == null) continue;
                var deficit = Math.Max(0, checked(family.Count() * food.InputCount) - Count(source, food.InputName));
                if (deficit > 0)
                    needs[food.InputName] = Math.Max(deficit, needs.TryGetValue(food.InputName, out var current) ? current : 0);
            }
        }

        // Spawn only the reported amounts and build leftovers in the same pass.
        internal static System.Collections.Generic.List<ItemDrop.ItemData> Split(
            System.Collections.Generic.IList<ItemDrop.ItemData> cargo,
            System.Collections.Generic.Dictionary<string, int> needs,
            out System.Collections.Generic.List<ItemDrop.ItemData> surplus)
        {
            // Each cargo stack is split into a wanted part and a remainder, and stack totals are
            // kept. For example, needs {X: 5} with cargo stacks X 3 then X 4 gives result stacks 3
            // and 2 and a surplus of 2. Names not in needs go entirely to surplus.
            surplus = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var result = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Never mutate the reported amount.
            var remaining = new System.Collections.Generic.Dictionary<string, int>(needs, StringComparer.Ordinal);
            foreach (var item in cargo)
            {
                var wanted = Math.Min(item.m_stack, remaining.TryGetValue(item.m_dropPrefab.name, out var w) ? w : 0);
                if (wanted > 0)
                {
                    var clone = item.Clone(); clone.m_stack = wanted; result.Add(clone);
                    // Decrementing the copy spreads one need across several stacks without
                    // changing the caller's dictionary.
                    remaining[item.m_dropPrefab.name] -= wanted;
                }
                if (wanted < item.m_stack) { var extra = item.Clone(); extra.m_stack -= wanted; surplus.Add(extra); }
            }
            return result;
        }
    }
}
