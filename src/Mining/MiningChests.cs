/*
 * Runs a miner job that takes scrap iron from chests inside the mining dungeon that have no
 * creator recorded. Take drives it: it checks that the chest is loaded, that this peer owns it,
 * and that it is in reach and not busy. Plan then simulates moving every scrap stack into a copy
 * of the worker's five-slot cargo, Prepare stores before and after snapshots with a new operation
 * id in the MiningState, and Settle commits them through WorkerContainerTransaction. Because the
 * prepared state is saved to the record before the commit, a later Take that finds Operation set
 * goes straight to Settle instead of planning again. Done ends each path that finishes the job and
 * picks the next phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace Fenvelor.Mining
{
    internal static class MiningChests
    {
        /// <summary>
        /// Section id that marks a job as a chest job; Is tests for it and Job stamps it on new
        /// jobs.
        /// </summary>
        internal const int Section = 20003;

        internal const string Item = "IronScrap";

        /// <summary>
        /// Prefix of the receipt key; Settle appends a dot and the worker slot's identity as 32 hex
        /// digits without dashes.
        /// </summary>
        internal const string ReceiptKey = "fenvelor.mining.loot.receipt.v1";

        /// <summary>
        /// Reach in metres; Near compares squared distances against its square.
        /// </summary>
        internal const float Reach = 3.25f;

        /// <summary>
        /// Cached prefab hashes together with the scene they were built from; the set is rebuilt
        /// whenever ZNetScene.instance changes.
        /// </summary>
        private static HashSet<int> prefabs;
        private static ZNetScene prefabScene;

        internal static bool Is(int section)
        {
            return section == Section;
        }

        /// <summary>
        /// True while a prepared transfer awaits settling: gather phase, a chest job current, and a
        /// non-empty operation id.
        /// </summary>
        internal static bool Pending(MiningState s)
        {
            return s.Phase == MiningState.Step.Gather && s.Current != null && Is(s.Current.Section)
                   && s.Operation != Guid.Empty;
        }

        internal static bool Scrap(ItemData item)
        {
            return item != null && item.m_stack > 0 && item.m_dropPrefab && item.m_dropPrefab.name == Item;
        }

        internal static int Held(Inventory inventory)
        {
            return inventory != null ? inventory.GetAllItems().Where(Scrap).Sum(i => i.m_stack) : 0;
        }

        /// <summary>
        /// Collects the stable hash of the name of every scene prefab that carries a Container
        /// without a root object override. Returns null while no scene or prefab list exists, so
        /// callers must handle null.
        /// </summary>
        internal static HashSet<int> Prefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return null;
            if (prefabs != null && prefabScene == scene) return prefabs;
            var found = new HashSet<int>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Container container = prefab ? prefab.GetComponent<Container>() : null;
                if (container != null && !container.m_rootObjectOverride)
                    found.Add(prefab.name.GetStableHashCode());
            }
            prefabs = found;
            prefabScene = scene;
            return found;
        }

        /// <summary>
        /// A chest counts as wild when it stands inside the dungeon interior and its creator field
        /// reads zero.
        /// </summary>
        internal static bool Wild(ZDO zdo)
        {
            return zdo != null && MiningDungeon.Interior(zdo.GetPosition())
                   && zdo.GetLong(ZDOVars.s_creator) == 0L;
        }

        /// <summary>
        /// Returns the chest only when its instance is loaded, its view is valid and its ZDO still
        /// has the expected prefab, so an id now pointing at a different object is rejected; body
        /// is non-null exactly when the chest is returned.
        /// </summary>
        internal static Container Loaded(ZDOID id, int prefab, out Collider body)
        {
            body = null;
            GameObject instance = ZNetScene.instance
                ? ZNetScene.instance.FindInstance(id) : null;
            Container chest = instance ? instance.GetComponent<Container>() : null;
            ZNetView view = chest ? WorkerContainerTransaction.View(chest) : null;
            if (view == null || !view.IsValid() || view.GetZDO().GetPrefab() != prefab) return null;

            // The prefab's main gameplay collider (the largest enabled solid
            // one), NOT the composite bounds of every mesh descendant.
            body = instance.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger)
                .OrderByDescending(c => { Vector3 size = c.bounds.size; return size.x * size.y * size.z; })
                .FirstOrDefault();
            // A chest with no enabled solid collider is treated as not loaded, because the reach
            // tests need a body.
            return body ? chest : null;
        }

        /// <summary>
        /// Simulates the transfer on copies, leaving the real chest and cargo untouched. A cargo of
        /// more than five stacks yields zero with unchanged copies. Each scrap stack in the chest
        /// copy is offered to a bag built from the cargo, and Transfer returns the part that did
        /// not fit. Example: a stack of 30 with 10 left over moves 20 and stays in the chest copy
        /// with 10; with nothing left over the stack is removed.
        /// </summary>
        internal static int Plan(Inventory chest, List<ItemData> cargo, out Inventory afterChest, out List<ItemData> afterCargo)
        {
            afterChest = FarmCargo.CopyInventory(chest);
            afterCargo = cargo.Select(i => i.Clone()).ToList();
            if (cargo.Count > 5) return 0;

            Inventory bag = HaulerWork.Bag(cargo, 5);
            int moved = 0;
            foreach (ItemData source in afterChest.GetAllItems().Where(Scrap).ToList())
            {
                List<ItemData> requested = new List<ItemData> { source };
                List<ItemData> changed;
                List<ItemData> leftover = FarmCargo.Transfer(bag, requested, out changed);
                int taken = leftover.Sum(l => l.m_stack);
                int movedPart = source.m_stack - taken;
                if (movedPart > 0)
                {
                    moved += movedPart;
                    if (taken == 0) afterChest.GetAllItems().Remove(source);
                    else source.m_stack = taken;
                }
            }
            // afterCargo becomes the bag's contents only when something moved; otherwise it stays
            // the plain clone of the cargo.
            if (moved > 0)
                afterCargo = bag.GetAllItems().ToList();
            return moved;
        }

        /// <summary>
        /// Describes the chest as a MineRock5-kind job so the common mining flow can reserve,
        /// approach and report it; the stand point is raised one unit.
        /// </summary>
        internal static MiningState.Job Job(ZDO chest, Bounds body, MiningCrypt.Stand stand)
        {
            return new MiningState.Job
            {
                Deposit = chest.m_uid,
                DepositPrefab = chest.GetPrefab(),
                DepositPosition = chest.GetPosition(),
                DepositName = "a crypt chest",
                Kind = MiningState.Kind.MineRock5,
                Section = Section,
                Center = body.center,
                BoundsMin = body.min,
                BoundsMax = body.max,
                Stand = stand.Point + Vector3.up,
                Drops = { Item }
            };
        }

        /// <summary>
        /// Only the peer that owns the chest's view acts; any other peer returns without changing
        /// state.
        /// </summary>
        internal static void Take(ZDO record, MiningState s, MiningNetwork.Command c)
        {
            MiningState.Job job = s.Current;
            bool transaction = s.Operation != Guid.Empty;
            Container chest;
            Collider body;
            chest = Loaded(job.Deposit, job.DepositPrefab, out body);
            // Without a loaded chest, a prepared transfer is kept, an existing ZDO means waiting,
            // and only a missing ZDO ends the job; no reservation is released then because no
            // chest ZDO is passed to Done.
            if (chest == null)
            {
                if (transaction)
                {
                    // Keep the transaction pending until the chest loads
                    // again instead of dropping a prepared transfer.
                    MiningWork.Status(record, s, "Taking scrap iron — chest not loaded here; transfer retained");
                    return;
                }
                // An unloaded chest whose ZDO still exists is not gone.
                if (ZDOMan.instance?.GetZDO(job.Deposit) != null)
                { MiningWork.Status(record, s, "Waiting for " + job.DepositName + " to load"); return; }
                Done(record, s, null, "The chest is gone");
                return;
            }

            ZNetView view = WorkerContainerTransaction.View(chest);
            if (!view.IsOwner()) return;
            if (transaction)
            {
                Settle(record, s, chest, body, c);
                return;
            }

            ZDO worker = MiningRecord.Worker(record, s);
            if (c.Gone || worker == null) return;
            // Being out of reach ends the job and releases the reservation so the next search can
            // choose again.
            if (!Near(worker.GetPosition(), body))
            { Done(record, s, view.GetZDO(), "Too far from " + job.DepositName + " — searching again"); return; }
            if (chest.IsInUse())
            { MiningWork.Status(record, s, "Waiting for " + job.DepositName + " (in use)"); return; }

            // Busy blocks only ANOTHER PREPARED transaction.
            if (WorkerResources.Prepared(view.GetZDO()))
            { MiningWork.Status(record, s, "Waiting for " + job.DepositName + " (another transfer is settling)"); return; }

            chest.Load();
            int moved = Plan(chest.GetInventory(), FarmCargo.Unpack(s.Cargo), out Inventory afterChest, out List<ItemData> afterCargo);
            // When nothing can move, the chest is skipped for SkipTicks, and the message tells a
            // full cargo (scrap still in the chest) apart from an empty chest.
            if (moved == 0)
            {
                s.Skip(job.Deposit, Section, MiningNetwork.Now + SkipTicks);
                Done(record, s, view.GetZDO(),
                    Held(chest.GetInventory()) > 0 ? "No room for more scrap iron" : "No scrap iron left in " + job.DepositName);
                return;
            }
            // The before snapshot is the real chest inventory, the after snapshot is the planned
            // copy.
            Prepare(s, moved, FarmCargo.InventoryBytes(chest.GetInventory()),
                FarmCargo.InventoryBytes(afterChest), FarmCargo.Pack(afterCargo));
            // Saving before the commit persists Operation and the snapshots, so a commit that is
            // refused or interrupted is resumed by the transaction branch on a later Take.
            MiningRecord.Save(record, s);
            Settle(record, s, chest, body, c);
        }

        /// <summary>
        /// Records a prepared transfer: a fresh operation id, the chest bytes before and after, the
        /// packed cargo after, and the moved count in job.Found. Phase stays Gather, which makes
        /// Pending true.
        /// </summary>
        internal static void Prepare(MiningState s, int moved, byte[] before, byte[] after, byte[] cargoAfter)
        {
            MiningState.Job job = s.Current;
            s.Operation = Guid.NewGuid();
            s.Before = before;
            s.After = after;
            s.CargoAfter = cargoAfter;
            job.Found = moved;
            s.Phase = MiningState.Step.Gather;
            s.Status = "Taking " + moved + " scrap iron from " + job.DepositName;
        }

        /// <summary>
        /// Commits the stored snapshots with a receipt holding the worker and operation ids. The
        /// callback re-checks that the command is still live, the worker exists with health above
        /// zero (60 assumed when unset), is within reach, and the plan still holds.
        /// </summary>
        private static void Settle(ZDO record, MiningState s, Container chest, Collider body, MiningNetwork.Command c)
        {
            MiningState.Job job = s.Current;
            ZDO chestZDO = WorkerContainerTransaction.View(chest).GetZDO();
            ZPackage receipt = new ZPackage();
            HaulerState.WriteGuid(receipt, s.Worker);
            HaulerState.WriteGuid(receipt, s.Operation);
            bool applied, gone;
            string reason = null;
            applied = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until,
                s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), receipt.GetArray(),
                () => { ZDO fresh = MiningRecord.Worker(record, s); return !c.Gone && fresh != null && fresh.GetFloat(ZDOVars.s_health, 60f) > 0f && Near(fresh.GetPosition(), body) && StillPlanned(s, chest.GetInventory()); },
                out gone, out reason);
            // Neither applied nor gone: the transaction stays prepared and the reason is shown, so
            // the next Take retries Settle.
            if (!applied && !gone)
            {
                MiningWork.Status(record, s, reason);
                return;
            }

            // Found is read before the transaction is cleared; when the transfer is gone without
            // being applied, the cargo keeps its old contents.
            int found = job.Found;
            if (applied) s.Cargo = s.CargoAfter;
            s.ClearTransaction();
            Done(record, s, chestZDO,
                applied ? "Took " + found + " scrap iron from " + job.DepositName
                    : "Scrap iron left in " + job.DepositName + " (transfer cancelled before item changes)");
        }

        /// <summary>
        /// Replays Plan from the Before snapshot with the current cargo and requires a nonzero move
        /// and byte-identical chest and cargo results. If the cargo changed since Prepare, the
        /// results differ and the commit is refused.
        /// </summary>
        private static bool StillPlanned(MiningState s, Inventory chest)
        {
            Inventory afterChest; List<ItemData> afterCargo;
            return Plan(FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight()), FarmCargo.Unpack(s.Cargo),
                out afterChest, out afterCargo) > 0 &&
                FarmCargo.Equal(FarmCargo.InventoryBytes(afterChest), s.After) &&
                FarmCargo.Equal(FarmCargo.Pack(afterCargo), s.CargoAfter);
        }

        // Within Reach (3.25 m) of the body's bounds.
        internal static bool Near(Vector3 position, Collider body)
        {
            // 10.5625 is 3.25 squared. ClosestPoint returns the position itself when it lies
            // inside the bounds, giving distance zero; a null body is never near.
            return body ? (body.bounds.ClosestPoint(position) - position).sqrMagnitude <= 10.5625f : false;
        }

        /// <summary>
        /// Releases the chest reservation only when a chest ZDO is given, then searches again if at
        /// least one cargo slot is free and otherwise heads to delivery. A disabled post flags a
        /// replan after this action; the record is saved in every case.
        /// </summary>
        private static void Done(ZDO record, MiningState s, ZDO chest, string status)
        {
            if (chest != null && s.Current != null) MiningReservation.Release(chest, s.Current.Section, s.Worker);
            s.Current = null;
            s.RetryAt = 0L;
            s.Phase = MiningGather.FreeSlots(s.Cargo) >= 1 ? MiningState.Step.Search : MiningState.Step.Deliver;
            s.Status = status;
            if (PostWork.Disabled(MiningRecord.Post(s))) s.ReplanAfterAction = true;
            MiningRecord.Save(record, s);
        }

        /// <summary>
        /// 2 × 60 × 10,000,000 = 1,200,000,000; at ten million ticks per second, as with .NET
        /// TimeSpan ticks, this is two minutes.
        /// </summary>
        internal static readonly long SkipTicks = 2 * 60 * 10000000L;
    }
}
