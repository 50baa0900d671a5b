using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Foraging
{
    internal static class ForagePick
    {
        /// <summary>
        /// Past WorkUntil plus this many ticks, a target that still has no loaded instance is given
        /// up on rather than waited for.
        /// </summary>
        internal static readonly long LoadTicks = 200000000L;
        internal const string ReceiptKey = "fenvelor.forage.loot.receipt.v1";

        private static Harmony patches;

        /// <summary>
        /// Chest jobs have their own transaction flow. Any job already past Stage.None resumes in
        /// Settle instead of starting over, so a reservation or roll that was saved earlier is
        /// finished and not repeated.
        /// </summary>
        internal static void Run(ZDO record, ForageState s, ForageNetwork.Command c)
        {
            ForageState.Job j = s.Current;
            if (j.Kind == ForageState.Task.Chest)
            {
                Loot(record, s, c);
                return;
            }

            ZDO target = ZDOMan.instance.GetZDO(j.Target);
            if (j.Stage != ForageState.Stage.None)
            {
                Settle(record, s, c, target);
                return;
            }
            if (ForageNetwork.Now < j.WorkUntil)
            {
                return;
            }
            // A target that vanishes while still at Stage.None has nothing reserved or rolled, so the
            // job simply ends.
            if (target == null)
            {
                ForageWork.Done(record, s, "That one is gone");
                return;
            }
            // The target is not owned here; whoever holds it acts, so we stand down rather than claim.
            if (target.GetOwner() != ZNet.GetUID())
            {
                return;
            }
            ZDO worker = ForageRecord.Worker(record, s);
            if (c.Gone || worker == null)
            {
                return;
            }
            if (!ForageWork.Near(worker.GetPosition(), j.Spot))
            {
                ForageWork.Done(record, s, "Too far from it — looking again");
                return;
            }
            switch (j.Kind)
            {
                case ForageState.Task.Pick:
                    BeginPick(record, s, c, target);
                    break;
                case ForageState.Task.Item:
                    BeginItem(record, s, c, target);
                    break;
                case ForageState.Task.Sack:
                    BeginSack(record, s, c, target);
                    break;
            }
        }

        // The instance has not streamed in yet.
        private static bool Loading(ZDO record, ForageState s, string name)
        {
            // Past any load that could still be honest for this scene, looking it up again is all
            // that is left: a destructible that never comes back (destroyed elsewhere between the
            // scan and now) would otherwise be waited on forever, with the job and the hour with it.
            if (ForageNetwork.Now > s.Current.WorkUntil + LoadTicks)
            {
                ForageScan.Unreachable(s.Current.Target, 300f);
                ForageWork.Done(record, s, "The " + name + " didn't load — trying something else");
                return true;
            }
            ForageWork.Status(record, s, "Waiting for the " + name + " to load");
            return true;
        }

        private static void BeginPick(ZDO record, ForageState s, ForageNetwork.Command c, ZDO target)
        {
            ForageState.Job j = s.Current;
            Pickable p = FarmRecoveryRecord.Instance<Pickable>(target);
            if (p == null)
            {
                Loading(record, s, j.Name);
                return;
            }
            // A picked plant on a respawn timer that has regrown is brought up to date first.
            if (p.GetPicked() && p.m_respawnTimeMinutes > 0f
                && ForageScan.Regrown(target.GetLong(ZDOVars.s_pickedTime, 0L), p.m_respawnTimeMinutes, ForageNetwork.Now))
            {
                p.UpdateRespawn();
            }
            if (!PlantHarvest.Ready(p))
            {
                ForageWork.Done(record, s, "Someone picked the " + j.Name + " first");
                return;
            }
            // If there is no room for the most it can yield, the worker goes to deliver first.
            if (!Room(record, s, () => PlantHarvestCapacity.MaximumPick(p)))
            {
                return;
            }
            // Rolling is saved together with the operation before Roll runs. If the roll is
            // interrupted, Settle sees Rolling and rolls again under the same operation.
            Guid op = Guid.NewGuid();
            if (!WorkerResources.TryAcquire(target, s.Worker, op, c.Until, true))
            {
                ForageWork.Status(record, s, "Someone else is picking the " + j.Name);
                return;
            }
            j.Operation = op;
            j.Stage = ForageState.Stage.Rolling;
            ForageRecord.Save(record, s);

            // Captured is saved only once Moved holds the rolled result, so Settle never applies a
            // job without its yield.
            j.Moved = PlantHarvest.Roll(p);
            j.Stage = ForageState.Stage.Captured;
            ForageRecord.Save(record, s);
            Settle(record, s, c, target);
        }

        private static void BeginItem(ZDO record, ForageState s, ForageNetwork.Command c, ZDO target)
        {
            ForageState.Job j = s.Current;
            PickableItem pi = FarmRecoveryRecord.Instance<PickableItem>(target);
            if (pi == null || pi.m_itemPrefab == null)
            {
                Loading(record, s, j.Name);
                return;
            }
            // The post settings may have changed while it loaded; decided before anything is
            // reserved or rolled.
            if (!ForageItems.Allows(ForageItems.Skipped(ForageRecord.Post(s)), pi.m_itemPrefab.name))
            {
                ForageScan.Rescan(ForageRecord.Post(s));
                ForageWork.Done(record, s, "Left the " + ForageScan.ItemName(pi.m_itemPrefab, j.Name) + ": it's unticked");
                return;
            }
            if (!Room(record, s, () => RollItem(pi)))
            {
                return;
            }
            if (!Reserve(record, s, c, target))
            {
                return;
            }

            // This rolls again instead of reusing the maximum from Room. Room checked the worst
            // case, so any real roll fits.
            j.Moved = FarmCargo.Pack(RollItem(pi));
            j.Stage = ForageState.Stage.Captured;
            ForageRecord.Save(record, s);
            Settle(record, s, c, target);
        }

        private static void BeginSack(ZDO record, ForageState s, ForageNetwork.Command c, ZDO target)
        {
            ForageState.Job j = s.Current;
            Destructible d = FarmRecoveryRecord.Instance<Destructible>(target);
            DropOnDestroyed drops = d == null ? null : d.GetComponent<DropOnDestroyed>();
            if (d == null || drops == null)
            {
                Loading(record, s, j.Name);
                return;
            }
            if (!Room(record, s, () => MaximumTable(drops.m_dropWhenDestroyed)))
            {
                return;
            }
            if (!Reserve(record, s, c, target))
            {
                return;
            }

            j.Moved = FarmCargo.Pack(RollTable(drops.m_dropWhenDestroyed));
            j.Stage = ForageState.Stage.Captured;
            ForageRecord.Save(record, s);
            Settle(record, s, c, target);
        }

        private static bool Reserve(ZDO record, ForageState s, ForageNetwork.Command c, ZDO target)
        {
            ForageState.Job j = s.Current;
            Guid op = Guid.NewGuid();
            if (!WorkerResources.TryAcquire(target, s.Worker, op, c.Until, true))
            {
                ForageWork.Status(record, s, "Someone else is taking the " + j.Name);
                return false;
            }
            j.Operation = op;
            j.Stage = ForageState.Stage.Rolling;
            ForageRecord.Save(record, s);
            return true;
        }

        // Whether the most a thing can yield would fit in the cargo held. A yield that cannot be
        // counted, or that would not fit even in an empty sack, marks the thing unreachable and
        // ends the job; one that only fails for the cargo already carried sends the worker to deliver.
        private static bool Room(ZDO record, ForageState s, Func<List<ItemDrop.ItemData>> maximum)
        {
            byte[] worst;
            try
            {
                // The maximum is packed here so a yield that cannot be counted or encoded fails
                // inside the try. Exceptions of other types still propagate.
                worst = FarmCargo.Pack(maximum());
            }
            catch (Exception e) when (e is InvalidDataException || e is OverflowException || e is ArgumentException)
            {
                ForageScan.Unreachable(s.Current.Target, 300f);
                ForageWork.Done(record, s, "Can't tell what the " + s.Current.Name + " would give; skipped");
                return false;
            }
            // Checking against an empty sack first tells "never fits" (skip the target) apart from
            // "fits once delivered" (go deliver).
            if (!Fits(Array.Empty<byte>(), worst))
            {
                // Not even an empty sack could hold it.
                ForageScan.Unreachable(s.Current.Target, 300f);
                ForageWork.Done(record, s, "Too much to carry from the " + s.Current.Name + "; skipped");
                return false;
            }
            if (Fits(s.Cargo, worst))
            {
                return true;
            }
            // The current job is released and cleared before delivery begins, so the delivery does
            // not carry a stale reservation.
            ForageWork.Let(s);
            s.Current = null;
            ForageWork.BeginDeliver(record, s, ForageRecord.Post(s));
            return false;
        }

        // The cargo with an addition laid over it, stacked together in one sack; whatever does not
        // stack in is kept as well.
        internal static byte[] Stack(byte[] cargo, byte[] addition)
        {
            // Ten slots in one row, the same sack size Fits and PlanLoot use. Items that do not
            // fit are appended after the bag's contents, so Stack never drops anything, and the
            // result can hold more than ten stacks.
            Inventory bag = new Inventory("Forage cargo", null, 10, 1);
            System.Collections.Generic.List<ItemDrop.ItemData> placed;
            System.Collections.Generic.List<ItemDrop.ItemData> left = FarmCargo.Transfer(bag, FarmCargo.Unpack(cargo).Concat(FarmCargo.Unpack(addition)).ToList(), out placed);
            return FarmCargo.Pack(bag.GetAllItems().Concat(left).ToList());
        }

        // Whether nothing was left over when a yield was laid over what the cargo holds — one
        // surviving stack is the proof that the set overflowed the sack.
        internal static bool Fits(byte[] cargo, byte[] addition)
        {
            byte[] after;
            FarmWorkerInventory.FitCargo(
                FarmCargo.Pack(FarmCargo.Unpack(cargo).Concat(FarmCargo.Unpack(addition)).ToList()), 10, out after);
            return FarmCargo.Empty(after);
        }

        // What picking the item yields, one entry per stack of at most the item's maximum stack size.
        internal static List<ItemDrop.ItemData> RollItem(PickableItem item)
        {
            GameObject prefab = item.m_itemPrefab.gameObject;
            int pooled = item.GetStackSize();
            // The floor of 1 keeps the loop below from running forever when the max stack size is
            // 0. Example: a pool of 250 with a max stack of 100 yields 100, 100 and 50.
            int size = Math.Max(1, item.m_itemPrefab.m_itemData.m_shared.m_maxStackSize);
            List<ItemDrop.ItemData> rolled = new List<ItemDrop.ItemData>();
            // A pool of 0 or less still yields one item of 1.
            for (int left = Math.Max(1, pooled); left > 0; left -= size)
            {
                rolled.Add(PlantHarvest.NativeItem(prefab, Math.Min(left, size), Game.m_worldLevel));
            }
            return rolled;
        }

        // One loot roll: one item per entry, quantity from m_stack.
        internal static List<ItemDrop.ItemData> RollTable(DropTable table)
        {
            List<ItemDrop.ItemData> rolled = new List<ItemDrop.ItemData>();
            foreach (GameObject entry in table.GetDropList())
            {
                // Entries that are null, destroyed or lack an ItemDrop are skipped rather than
                // failing the roll.
                ItemDrop drop = entry ? entry.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    rolled.Add(PlantHarvest.NativeItem(entry, Math.Max(1, drop.m_itemData.m_stack), Game.m_worldLevel));
                }
            }
            return rolled;
        }

        // The most a table can pay out: every entry once per possible run (once under m_oneOfEach),
        // each capped at the item's stack size and scaled by the resource rate.
        internal static List<ItemDrop.ItemData> MaximumTable(DropTable table)
        {
            List<ItemDrop.ItemData> groups = new List<ItemDrop.ItemData>();
            // A missing table or drop list gives an empty maximum, which Room treats as always
            // fitting.
            if (table?.m_drops == null)
            {
                return groups;
            }
            // Taking the larger bound covers tables whose min and max are swapped.
            int runs = Math.Max(table.m_dropMin, table.m_dropMax);
            foreach (DropTable.DropData entry in table.m_drops)
            {
                ItemDrop drop = entry.m_item ? entry.m_item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                // A resource rate below 1 counts as 1, so the maximum is never understated.
                // Example: stackMax 3 at a rate of 2 gives 6, capped by a max stack of 50, so 6.
                // At a rate of 0.5 it stays 3.
                int cap = Math.Min(Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize),
                    Mathf.CeilToInt(Math.Max(1, Math.Max(entry.m_stackMax, drop.m_itemData.m_stack)) * Math.Max(1f, Game.m_resourceRate)));
                for (int i = 0; i < (table.m_oneOfEach ? 1 : runs); i++)
                {
                    groups.Add(PlantHarvest.NativeItem(entry.m_item, cap, Game.m_worldLevel));
                }
            }
            return groups;
        }

        // Applies the rolled result to the resource and completes the job. A target that is gone
        // completes from what was already rolled.
        private static void Settle(ZDO record, ForageState s, ForageNetwork.Command c, ZDO target)
        {
            ForageState.Job j = s.Current;
            if (target == null)
            {
                // Once the target is gone, a job still at Rolling has no captured yield and ends
                // empty-handed. A Captured or Applied job keeps what it rolled.
                if (j.Stage == ForageState.Stage.Rolling)
                {
                    ForageWork.Done(record, s, "That one is gone");
                }
                else
                {
                    Complete(record, s, null);
                }
                return;
            }
            // What settles it is the authority's to say, so a holder that stopped being one waits
            // instead of completing against a half-applied state.
            if (target.GetOwner() != ZNet.GetUID())
            {
                ForageWork.Status(record, s, "Finishing the pick");
                return;
            }

            ZNetView view;
            if (j.Kind == ForageState.Task.Pick)
            {
                Pickable p = FarmRecoveryRecord.Instance<Pickable>(target);
                if (p == null)
                {
                    ForageWork.Status(record, s, "Waiting for the " + j.Name + " to load to finish picking");
                    return;
                }
                // The pick already went through under this operation, so it completes without
                // applying a second time.
                if (PlantHarvest.LastOperation(target) == j.Operation)
                {
                    Complete(record, s, target);
                    return;
                }
                // The reservation is taken again for this operation; while another holds it, wait.
                if (!WorkerResources.TryAcquire(target, s.Worker, j.Operation, c.Until, true))
                {
                    ForageWork.Status(record, s, "Finishing the pick");
                    return;
                }
                if (j.Stage == ForageState.Stage.Rolling)
                {
                    j.Moved = PlantHarvest.Roll(p);
                    j.Stage = ForageState.Stage.Captured;
                    ForageRecord.Save(record, s);
                }
                // Applied is saved before the apply call. A job that stops between the two steps
                // comes back here and relies on LastOperation, or a repeated Apply, to avoid a
                // double pick.
                if (j.Stage == ForageState.Stage.Captured)
                {
                    j.Stage = ForageState.Stage.Applied;
                    ForageRecord.Save(record, s);
                }
                // A false result keeps the job at Applied and retries on a later run.
                if (!PlantHarvest.Apply(p, j.Operation))
                {
                    ForageWork.Status(record, s, "The pick is still settling");
                    return;
                }
                // The instance can be gone after the pick, so its record is looked up again.
                Complete(record, s, ZDOMan.instance.GetZDO(j.Target));
                return;
            }

            view = ZNetScene.instance ? ZNetScene.instance.FindInstance(target) : null;
            if (view == null)
            {
                ForageWork.Status(record, s, "Waiting for the " + j.Name + " to load to finish");
                return;
            }
            if (j.Stage == ForageState.Stage.Rolling)
            {
                PickableItem rolledItem = view.GetComponent<PickableItem>();
                DropOnDestroyed drops = view.GetComponent<DropOnDestroyed>();
                // This covers a job saved at Rolling before its roll was captured. A view with
                // neither component captures nothing.
                j.Moved = FarmCargo.Pack(j.Kind == ForageState.Task.Item && rolledItem != null && rolledItem.m_itemPrefab != null
                    ? RollItem(rolledItem)
                    : drops != null ? RollTable(drops.m_dropWhenDestroyed) : new List<ItemDrop.ItemData>());
                j.Stage = ForageState.Stage.Captured;
                ForageRecord.Save(record, s);
            }
            if (j.Stage == ForageState.Stage.Captured)
            {
                j.Stage = ForageState.Stage.Applied;
                ForageRecord.Save(record, s);
            }
            PickableItem pi = view.GetComponent<PickableItem>();
            Destructible dest = view.GetComponent<Destructible>();
            if (pi != null)
            {
                pi.m_pickEffector.Create(view.transform.position, Quaternion.identity);
            }
            else if (dest != null)
            {
                dest.CreateDestructionEffects(view.transform.position, Vector3.zero, null);
            }
            // The item or sack is destroyed only after Applied is saved. Complete gets null, so no
            // Release is made on a record that is being removed.
            ZNetScene.instance.Destroy(view.gameObject);
            Complete(record, s, null);
        }

        private static void Complete(ZDO record, ForageState s, ZDO target)
        {
            ForageState.Job j = s.Current;
            // Cargo is stacked before the reservation is released and the job is closed.
            s.Cargo = Stack(s.Cargo, j.Moved);
            if (target != null)
            {
                WorkerResources.Release(target, s.Worker, j.Operation);
            }
            s.Picked++;
            s.LastTarget = j.Target;
            ForageWork.Done(record, s, "Picked " + (j.Kind == ForageState.Task.Sack ? "a " : "") + j.Name);
        }

        // --- looting ------------------------------------------------------------------

        // Whether the worker takes an item: a real stack with a drop prefab, other than iron scrap.
        internal static bool Takes(ItemDrop.ItemData item)
        {
            // The drop prefab is tested with Unity's bool conversion, so a destroyed prefab counts
            // as missing.
            return item != null && item.m_stack > 0 && item.m_dropPrefab && item.m_dropPrefab.name != "IronScrap";
        }

        // The same, also honouring the post's skipped items.
        internal static bool Takes(ItemDrop.ItemData item, HashSet<string> skipped)
        {
            return Takes(item) && ForageItems.Allows(skipped, item.m_dropPrefab.name);
        }

        // Whether the chest holds anything the worker would take. The condition that clears a
        // chest's looted flag has to be exactly what the worker does.
        internal static bool Rest(Inventory chest, HashSet<string> skipped = null)
        {
            // Calls without skipped decide the looted flag. They count every takeable item whether
            // or not it is ticked.
            return chest != null && chest.GetAllItems().Any(i => Takes(i, skipped));
        }

        // What a looting would give, and the two inventories as that giving would leave them.
        // Nothing taken is the "nothing fits in the cargo" answer.
        internal static int PlanLoot(Inventory chest, List<ItemDrop.ItemData> cargo,
            out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo, HashSet<string> skipped = null)
        {
            // The plan works on copies only. The real chest and cargo are changed by the
            // transaction later.
            afterChest = FarmCargo.CopyInventory(chest);
            afterCargo = cargo.Select(i => i.Clone()).ToList();
            // Cargo already past ten stacks cannot go into the bag, so nothing is planned.
            if (cargo.Count > 10)
            {
                return 0;
            }
            Inventory bag = HaulerWork.Bag(cargo, 10);
            int taken = 0;
            // This iterates over a snapshot, because the loop removes fully moved items from the
            // same list. A partly moved stack stays in the copy with its remainder.
            foreach (ItemDrop.ItemData item in afterChest.GetAllItems().Where(i => Takes(i, skipped)).ToList())
            {
                List<ItemDrop.ItemData> placed;
                List<ItemDrop.ItemData> left = FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { item }, out placed);
                int remaining = left.Sum(l => l.m_stack);
                int moved = item.m_stack - remaining;
                if (moved > 0)
                {
                    taken += moved;
                    if (remaining == 0)
                    {
                        afterChest.GetAllItems().Remove(item);
                    }
                    else
                    {
                        item.m_stack = remaining;
                    }
                }
            }
            if (taken > 0)
            {
                // When nothing is taken, afterCargo stays the unchanged clone.
                afterCargo = bag.GetAllItems().ToList();
            }
            return taken;
        }

        private static void Loot(ZDO record, ForageState s, ForageNetwork.Command c)
        {
            ForageState.Job j = s.Current;
            bool pending = s.Operation != Guid.Empty;
            Collider body;
            Container chest = MiningChests.Loaded(j.Target, j.Prefab, out body);
            if (chest == null)
            {
                // While a transfer is pending, the frozen plan is kept even if the chest unloads,
                // instead of ending the job.
                if (pending)
                {
                    ForageWork.Status(record, s, "Taking from the chest — it isn't loaded here; transfer retained");
                    return;
                }
                if (ZDOMan.instance.GetZDO(j.Target) != null)
                {
                    Loading(record, s, j.Name);
                    return;
                }
                ForageWork.Done(record, s, "The chest is gone");
                return;
            }
            ZNetView view = WorkerContainerTransaction.View(chest);
            if (!view.IsOwner())
            {
                return;
            }
            // A pending transfer is settled before the timer, distance and in-use checks, so it is
            // never abandoned halfway.
            if (pending)
            {
                SettleLoot(record, s, chest, body, c);
                return;
            }
            if (ForageNetwork.Now < j.WorkUntil)
            {
                return;
            }
            ZDO worker = ForageRecord.Worker(record, s);
            if (c.Gone || worker == null)
            {
                return;
            }
            if (!MiningChests.Near(worker.GetPosition(), body))
            {
                ForageScan.Unreachable(j.Target, 300f);
                ForageWork.Done(record, s, "Too far from the dungeon chest — looking again");
                return;
            }
            if (chest.IsInUse())
            {
                ForageWork.Status(record, s, "Waiting for the dungeon chest (in use)");
                return;
            }
            // Only one prepared transfer per chest is allowed. A second plan would be laid over
            // stale contents.
            if (WorkerResources.Prepared(view.GetZDO()))
            {
                ForageWork.Status(record, s, "Waiting for the dungeon chest (another transfer is settling)");
                return;
            }
            chest.Load();

            // Settings move between the scan and now: the post is read fresh.
            HashSet<string> skipped = ForageItems.Skipped(ForageRecord.Post(s));
            Inventory after;
            List<ItemDrop.ItemData> afterCargo;
            int taken = PlanLoot(chest.GetInventory(), FarmCargo.Unpack(s.Cargo), out after, out afterCargo, skipped);
            if (taken == 0)
            {
                if (Rest(chest.GetInventory(), skipped))
                {
                    // Something to take is still there but nothing fits: deliver first.
                    ForageWork.Let(s);
                    s.Current = null;
                    ForageWork.BeginDeliver(record, s, ForageRecord.Post(s));
                    return;
                }
                // Looted only when the chest really has nothing left for anyone.
                bool left = Rest(chest.GetInventory());
                if (!left)
                {
                    view.GetZDO().Set("fenvelor.forage.looted.v1", true);
                }
                ForageWork.Done(record, s, left ? "Left the unticked items in the dungeon chest" : "Nothing left to take in the dungeon chest");
                return;
            }

            // The operation and both before and after images are saved before Commit. A run that
            // resumes then commits exactly this plan.
            s.Operation = Guid.NewGuid();
            s.Before = FarmCargo.InventoryBytes(chest.GetInventory());
            s.After = FarmCargo.InventoryBytes(after);
            s.CargoAfter = FarmCargo.Pack(afterCargo);
            // Tries holds the number of items taken, for SettleLoot's totals.
            j.Tries = taken;
            s.Status = "Taking " + taken + " items from the dungeon chest";
            ForageRecord.Save(record, s);
            SettleLoot(record, s, chest, body, c);
        }

        private static void SettleLoot(ZDO record, ForageState s, Container chest, Collider body, ForageNetwork.Command c)
        {
            ForageState.Job j = s.Current;
            ZDO zdo = WorkerContainerTransaction.View(chest).GetZDO();
            ZPackage payload = new ZPackage();
            HaulerState.WriteGuid(payload, s.Worker);
            HaulerState.WriteGuid(payload, s.Operation);
            bool applied;
            bool conflicted;
            string status;
            // The receipt key is made per slot, so each worker slot keeps its own receipt on the
            // chest.
            applied = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until, s.Before, s.After,
                ReceiptKey + "." + s.SlotIdentity.ToString("N"), payload.GetArray(),
                () =>
                {
                    ZDO now = ForageRecord.Worker(record, s);
                    // The commit goes ahead only while the worker is alive, near the chest, and
                    // the chest still matches the plan.
                    return !c.Gone && now != null && now.GetFloat(ZDOVars.s_health, 60f) > 0f &&
                        MiningChests.Near(now.GetPosition(), body) && StillPlanned(s, chest.GetInventory());
                }, out conflicted, out status);
            // Neither applied nor conflicted: the transaction stays pending and is tried again on
            // a later run.
            if (!applied && !conflicted)
            {
                ForageWork.Status(record, s, status);
                return;
            }

            // On a conflict the cargo is left unchanged, and only the transaction is cleared.
            int taken = j.Tries;
            if (applied)
            {
                s.Cargo = s.CargoAfter;
                s.Looted += taken;
                if (!Rest(chest.GetInventory()))
                {
                    zdo.Set("fenvelor.forage.looted.v1", true);
                }
                else
                {
                    // Items were left behind; the post is scanned again.
                    ForageScan.Rescan(ForageRecord.Post(s));
                }
            }
            s.ClearTransaction();
            j.Tries = 0;
            ForageWork.Done(record, s, applied
                ? "Took " + taken + " items from the dungeon chest"
                : "Items left in the dungeon chest (transfer cancelled before item changes)");
        }

        // Whether what was laid out still describes the loot: re-derived from the frozen before
        // and compared with what is there, the owner's own check before the apply and inside it.
        private static bool StillPlanned(ForageState s, Inventory chest)
        {
            Inventory after;
            List<ItemDrop.ItemData> afterCargo;
            // The plan is rebuilt from the frozen Before at the chest's current size, with the
            // skipped list as the post has it now. It stays valid only if both resulting images
            // match byte for byte.
            int taken = PlanLoot(FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight()),
                FarmCargo.Unpack(s.Cargo), out after, out afterCargo, ForageItems.Skipped(ForageRecord.Post(s)));
            return taken > 0 && FarmCargo.Equal(FarmCargo.InventoryBytes(after), s.After)
                && FarmCargo.Equal(FarmCargo.Pack(afterCargo), s.CargoAfter);
        }

        // Picking an item, or damaging a sack, is refused while a worker's transfer on it is prepared.
        internal static void Start()
        {
            // Stop first, so calling Start again does not stack a second set of patches.
            Stop();
            patches = new Harmony("com.calnotro.fenvelor.forage.pick");
            patches.Patch(AccessTools.Method(typeof(PickableItem), "RPC_Pick"),
                prefix: new HarmonyMethod(typeof(ForagePick), nameof(Guard)));
            patches.Patch(AccessTools.Method(typeof(Destructible), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(ForagePick), nameof(GuardSack)));
        }

        internal static void Stop()
        {
            patches?.UnpatchSelf();
            patches = null;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original RPC. Views that are missing or
        /// invalid are let through.
        /// </summary>
        private static bool Guard(MonoBehaviour __instance)
        {
            ZNetView view = __instance ? __instance.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() || !WorkerResources.Prepared(view.GetZDO());
        }

        private static bool GuardSack(Destructible __instance)
        {
            ZNetView view = __instance ? __instance.GetComponent<ZNetView>() : null;
            // Only destructibles that scan as sacks are guarded. Every other destructible takes
            // damage as usual.
            if (view == null || !view.IsValid() || ForageScan.Of(view.GetZDO().GetPrefab())?.Kind != ForageState.Task.Sack)
            {
                return true;
            }
            return !WorkerResources.Prepared(view.GetZDO());
        }
    }
}
