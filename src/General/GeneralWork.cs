/*
 * Runs one general worker's job cycle on the machine that owns its record. Execute takes each
 * network command and routes inventory and edit actions elsewhere. It settles any pending journal
 * or cargo exchange, then either advances the current step against the focused structure or calls
 * Plan to choose the next slot. Plan picks work through Urgent, DeliveryTarget, PrepareBatch and
 * the station readiness checks, and Travel stores the chosen step, focus and deadline. The step
 * handlers build the next state on a copy and pass it, with the structure's before and after
 * contents, to GeneralTransaction.Begin; Block and DeferSettings park a slot until a retry time
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;
using Hint = Fenvelor.Vault.VaultHint;

namespace Fenvelor.General
{
    /// <summary>
    /// Holds only constants and static methods; all worker state lives in GeneralState and is
    /// persisted through GeneralRecord.Save or a transaction.
    /// </summary>
    internal static class GeneralWork
    {
        /// <summary>
        /// Urgent treats a cooking station as burning when its output urgency is at most this
        /// value, and Plan serves such a station before any other work.
        /// </summary>
        internal const float BurnWindowSeconds = 30f;
        /// <summary>
        /// Plan shows this status on slots whose index is at or beyond the station limit from
        /// WorkerUpgrades.
        /// </summary>
        internal const string PausedStatus = "Paused — needs a Runekeeper chime";

        /// <summary>
        /// True when the worker's ZDO is within 2.5 units of the target, because 6.25 is 2.5
        /// squared and the comparison uses sqrMagnitude. Chest and drop ports measure to the
        /// object's own position, while other ports measure to the work point GeneralStations
        /// derives from the object and the link position. A null link, an unresolved ZDO, a missing
        /// worker or a missing work point gives false.
        /// </summary>
        internal static bool At(GeneralState s, GeneralLink link)
        {
            ZDO worker = GeneralRecord.Worker(s);
            ZDO z = link?.ResolveZdo();
            if (z == null) return false;
            Vector3? target = link.Port == GeneralPort.Chest || link.Port == GeneralPort.Drop
                ? z?.GetPosition()
                : GeneralStations.WorkPoint(link.Resolve(), link.Position);
            return worker != null && z != null && target.HasValue && (worker.GetPosition() - target.Value).sqrMagnitude <= 6.25f;
        }

        /// <summary>
        /// Every check must pass. The link position must lie inside the home area, and the link's
        /// player needs access both at home and at the link position. The live object, when
        /// resolved, must also be inside and accessible, and any Container on it must pass
        /// CheckAccess; an object without a Container skips that last test.
        /// </summary>
        internal static bool Access(GeneralState s, GeneralLink link)
        {
            if (link == null || !s.Inside(link.Position) ||
                !FarmSettingsNetwork.HasAccess(s.Home.Position, link.Player) ||
                !FarmSettingsNetwork.HasAccess(link.Position, link.Player))
                return false;
            // The live ZDO position is checked on top of the stored link position; if the ZDO does
            // not resolve, this step is skipped.
            ZDO z = link.ResolveZdo();
            if (z != null && (!s.Inside(z.GetPosition()) ||
                !FarmSettingsNetwork.HasAccess(z.GetPosition(), link.Player)))
                return false;
            Container chest = link.Resolve()?.GetComponent<Container>();
            return !chest || chest.CheckAccess(link.Player);
        }

        /// <summary>
        /// Saves only when the text actually changes, so repeated ticks reporting the same status
        /// do not rewrite the record.
        /// </summary>
        internal static void Status(ZDO record, GeneralState s, string status)
        {
            if (s.Status == status) return;
            s.Status = status;
            GeneralRecord.Save(record, s);
        }

        /// <summary>
        /// Sends the lever-return animation when a Craft step on an incinerator is abandoned.
        /// Nothing is sent if the step is not Craft, the incinerator reports itself in use, or its
        /// network view is missing or invalid.
        /// </summary>
        internal static void StopActionVisual(GeneralState s)
        {
            if (s.Step != GeneralStep.Craft) return;
            Incinerator incin = s.Task?.Station?.Resolve()?.GetComponent<Incinerator>();
            if (incin && !incin.isInUse && incin.m_nview && incin.m_nview.IsValid())
                incin.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn");
        }

        internal static void Execute(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            // Initialize is handled before the owner and revision checks, so it runs even without
            // a loaded state or record.
            if (c.Action == GeneralNetwork.Action.Initialize)
            {
                GeneralEdits.Initialize(c);
                return;
            }
            // Every other action needs this machine to own the record and the command's revision
            // to equal the state's. A command built against an older revision is dropped without a
            // reply.
            if (s == null || record == null || record.GetOwner() != ZNet.GetUID() ||
                s.Revision != c.Revision) return;
            if (c.Action == GeneralNetwork.Action.Open || c.Action == GeneralNetwork.Action.Close ||
                c.Action == GeneralNetwork.Action.Take || c.Action == GeneralNetwork.Action.Put)
            {
                GeneralInventory.Execute(record, s, c);
                return;
            }
            // Any action other than Work or Retire is an edit.
            if (c.Action != GeneralNetwork.Action.Work && c.Action != GeneralNetwork.Action.Retire)
            {
                GeneralEdits.Execute(record, s, c);
                return;
            }
            // A pending journal, and after it a pending cargo exchange, is settled before anything
            // else and uses up the whole tick. No new work is planned until both are clear.
            if (s.Journal != null)
            {
                GeneralTransaction.Settle(record, s, c);
                return;
            }
            if (s.Exchange.Length > 0)
            {
                GeneralInventory.Settle(record, s, false);
                return;
            }
            ZDO worker = GeneralRecord.Worker(s);
            // LastPosition is refreshed on every Work or Retire tick that gets this far, dead
            // workers included, whenever the worker ZDO resolves.
            if (worker != null) s.LastPosition = worker.GetPosition();
            if (c.Action == GeneralNetwork.Action.Retire)
            {
                // Retire kills the body only when this machine owns the Character; on any other
                // machine the command does nothing here.
                Character body = FarmRecoveryRecord.Instance<Character>(worker);
                if (body && body.IsOwner()) { body.SetHealth(0f); body.CheckDeath(); }
                return;
            }
            // Recovery runs when the command reports the worker gone, or when a dead worker is
            // already in Recover or needs a reset.
            if (c.Gone || (!s.Alive && (s.Step == GeneralStep.Recover || GeneralLifecycle.NeedsReset(s))))
            {
                GeneralLifecycle.Recover(record, s, c);
                return;
            }
            if (!s.Alive) return;
            GeneralJob.ObserveParent(s);
            // While idle, a team sync that reports work consumes the tick before any slot is
            // considered.
            if (s.Step == GeneralStep.Idle && GeneralTeam.Sync(record, s)) return;
            if (GeneralLifecycle.InvalidateMissing(record, s, c)) return;
            if (s.Step == GeneralStep.Configure) { GeneralEdits.ApplyTask(record, s, c); return; }
            // Pending station setting changes are applied only from Idle, so a task in progress is
            // finished first.
            if (s.Step == GeneralStep.Idle && TrySettings(record, s)) return;
            // A disabled worker still finishes an active job. Any tick is skipped while the
            // worker's inventory is open.
            if ((!s.Enabled && !GeneralJob.Active(s)) || FarmWorkerInventory.IsOpen(record, GeneralNetwork.Now)) return;
            // With a focus and a non-idle step, the checks run in a fixed order: the target still
            // belongs to the task, access holds, the structure resolves, the worker has arrived,
            // and this machine owns the structure. Each failure calls Block, except not yet being
            // in reach, which waits until the Until deadline set by Travel or ContinueAt has
            // passed.
            if (s.Focus != null && s.Step != GeneralStep.Idle)
            {
                if (!TargetMatchesTask(s, s.Focus)) { Block(record, s, "Task target changed; replanning"); return; }
                if (!Access(s, s.Focus)) { Block(record, s, "Structure inaccessible or outside home area"); return; }
                ZDO foc = s.Focus.ResolveZdo(); GameObject focObj = s.Focus.Resolve();
                if (foc == null || !focObj) { Block(record, s, "Structure unavailable"); return; }
                if (!At(s, s.Focus))
                { if (GeneralNetwork.Now > s.Until) Block(record, s, "Cannot reach structure"); return; }
                // The structure's ZDO must be owned here and not frozen by another transaction
                // before any handler prepares changes to it.
                if (foc.GetOwner() != ZNet.GetUID() || GeneralTransaction.Frozen(foc))
                { Block(record, s, "Structure busy"); return; }
                if (s.Step == GeneralStep.Source) { Withdraw(record, s, c); return; }
                if (s.Step == GeneralStep.Deliver || s.Step == GeneralStep.ReturnInputs)
                { Deliver(record, s, c); return; }
                if (s.Step == GeneralStep.Collect) { Collect(record, s, c); return; }
                // Station and Craft both go to Process, which moves a native recipe from Station
                // into a timed Craft phase.
                if (s.Step == GeneralStep.Station || s.Step == GeneralStep.Craft) Process(record, s, c);
                return;
            }
            Plan(record, s);
        }

        /// <summary>
        /// Scans the six slots in order. It enters Configure for the first slot whose station has a
        /// pending change or removal, holds no inputs, holds no outputs if it is being removed, and
        /// whose retry time has passed. Returns true after saving so Execute ends the tick.
        /// </summary>
        private static bool TrySettings(ZDO record, GeneralState s)
        {
            for (int i = 0; i < 6; i++)
            {
                GeneralTask task = s.Tasks[i];
                if (task.Station != null && (task.Changing || task.Removing) &&
                    FarmCargo.Empty(task.Inputs) && (!task.Removing || FarmCargo.Empty(task.Outputs)) &&
                    GeneralNetwork.Now >= s.TaskRetryAt[i])
                {
                    s.TaskIndex = i; s.Step = GeneralStep.Configure; s.Focus = task.Station;
                    s.Status = task.Removing ? "Releasing station" : "Applying task settings";
                    s.Until = 0; GeneralRecord.Save(record, s);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a focus still fits the current step. Returns false when either the
        /// target or the current task is null.
        /// </summary>
        internal static bool TargetMatchesTask(GeneralState s, GeneralLink target)
        {
            if (target == null || s.Task == null) return false;
            // For Deliver, any configured destination with the same id and port is accepted, so
            // DeliveryTarget may move the worker between destinations.
            if (s.Step == GeneralStep.Deliver)
                return s.Task.Destinations.Any(d => d.Id == target.Id && d.Port == target.Port);
            // Source and ReturnInputs expect the task's source; every other step falls through to
            // the station.
            GeneralLink expected = s.Step == GeneralStep.Source || s.Step == GeneralStep.ReturnInputs ? s.Task.Source :
                                   s.Step == GeneralStep.Deliver ? s.Task.Destination : s.Task.Station;
            // A drop is matched by the origin tag written on its ZDO, compared with the station id
            // in 32-digit "N" format, rather than by link id.
            if (s.Step == GeneralStep.Collect && target.Port == GeneralPort.Drop)
                return target.ResolveZdo()?.GetString("fenvelor.general.output.origin.v1", "") ==
                       s.Task.Station?.Id.ToString("N");
            return expected != null && target.Id == expected.Id && target.Port == expected.Port;
        }

        /// <summary>
        /// Pushes only this slot's retry time forward and clears the global RetryAt, so Plan can
        /// turn to other slots right away.
        /// </summary>
        internal static void DeferSettings(ZDO record, GeneralState s, string reason)
        {
            s.Task.Status = reason;
            s.TaskRetryAt[s.TaskIndex] = GeneralNetwork.Now + 20000000L;
            s.Idle(reason); s.RetryAt = 0;
            GeneralRecord.Save(record, s);
        }

        /// <summary>
        /// Returns the eligible slot with the lowest output urgency, or -1. Because best starts at
        /// positive infinity and the comparison is strict, a slot with infinite urgency is never
        /// chosen, and on a tie the lower slot index wins. For example, slots with urgency 12 and 5
        /// give the slot with 5.
        /// </summary>
        private static int Urgent(GeneralState s, bool cookingOnly, int onlySlot, int limit)
        {
            float best = float.PositiveInfinity; int bestSlot = -1;
            for (int i = 0; i < limit; i++)
            {
                // A non-negative onlySlot restricts the scan to that one slot, so Plan can ask
                // whether a single slot is urgent.
                if (onlySlot >= 0 && i != onlySlot) continue;
                GeneralTask task = s.Tasks[i]; GameObject obj = task.Station?.Resolve();
                // Skips slots that a team member holds, slots still waiting for a retry,
                // unresolved stations and inaccessible stations.
                if (GeneralTeam.Busy(s, i) || GeneralNetwork.Now < s.TaskRetryAt[i] || !obj || !Access(s, task.Station)) continue;
                if (cookingOnly && !obj.GetComponent<CookingStation>()) continue;
                // Beehives and sap collectors count only when their progression gate reports Open.
                if ((obj.GetComponent<Beehive>() || obj.GetComponent<SapCollector>()) &&
                    GeneralGate.Check(GeneralGate.Station(obj), GeneralRecipes.Get(obj, task.Recipe), out _) != Fenvelor.Progression.GateState.Open) continue;
                // At 10 or more used cargo slots, only a task already carrying outputs may collect
                // more.
                if (s.UsedSlots >= 10 && FarmCargo.Empty(task.Outputs)) continue;
                float due = GeneralStations.OutputUrgency(obj);
                if (cookingOnly && due > BurnWindowSeconds) continue;
                if (!float.IsPositiveInfinity(due))
                {
                    // When the output can be previewed, it must fit into a copy of the state, and
                    // nothing is changed on the live state. When it cannot be previewed, an
                    // incinerator is checked by dry-moving its origin-tagged items.
                    if (GeneralStations.PreviewOutput(obj, task, out GeneralExtraction food))
                    {
                        if (!GeneralInventory.Add(s.Copy(), i, true, food.Items, out _))
                        { task.Status = "Work cargo full"; continue; }
                    }
                    else
                    {
                        Incinerator incin = obj.GetComponent<Incinerator>();
                        if (incin)
                        {
                            // Tagged incinerator items for this station have their tag removed and
                            // are added to a copy; if none of them fit, the slot is marked
                            // cargo-full and skipped.
                            GeneralState preview = s.Copy(); int moved = 0;
                            foreach (ItemDrop.ItemData item in incin.m_container.GetInventory().GetAllItems())
                                if (item.m_customData.TryGetValue("fenvelor.general.output.origin.v1",
                                        out string origin) && origin == task.Station.Id.ToString("N"))
                                { ItemDrop.ItemData dry = item.Clone(); dry.m_customData.Remove("fenvelor.general.output.origin.v1");
                                  GeneralInventory.Add(preview, i, true, new[] { dry }, out var cut); moved += cut.Sum(v => v.m_stack); }
                            if (moved == 0) { task.Status = "Work cargo full"; continue; }
                        }
                    }
                }
                if (due < best) { best = due; bestSlot = i; }
            }
            return bestSlot;
        }

        /// <summary>
        /// Picks the next job and saves it through Travel, or idles with a retry. Burning food goes
        /// first. Then two passes walk the slots starting at Cursor. The first pass only delivers
        /// outputs already carried, so held cargo is cleared before new work begins; the second
        /// pass also considers drops, completed output, returns and new batches.
        /// </summary>
        private static void Plan(ZDO record, GeneralState s)
        {
            int limit = WorkerUpgrades.GeneralStationLimit(s);
            int burning = Urgent(s, true, -1, limit);
            if (burning >= 0)
            {
                // The slot index comes from Urgent with cookingOnly set, so only a cooking station
                // due within BurnWindowSeconds lands here.
                Travel(record, s, burning, GeneralStep.Collect, s.Tasks[burning].Station, "Saving food from burning"); return;
            }
            for (int pass = 0; pass < 2; pass++)
            for (int visit = 0; visit < s.Tasks.Length; visit++)
            {
                // Wraps around from Cursor; for example, with Cursor 4 and six tasks the visit
                // order is 4, 5, 0, 1, 2, 3.
                int i = (s.Cursor + visit) % s.Tasks.Length; GeneralTask task = s.Tasks[i];
                if (task.Station == null || GeneralTeam.Busy(s, i) || GeneralNetwork.Now < s.TaskRetryAt[i]) continue;
                // Carried outputs are handled in both passes. When no destination accepts them,
                // the reason is recorded and the slot takes no other work.
                if (FarmCargo.Unpack(task.Outputs).Count > 0)
                {
                    GeneralLink target = DeliveryTarget(s, task, FarmCargo.Unpack(task.Outputs), out string reason);
                    if (target != null)
                    { Travel(record, s, i, GeneralStep.Deliver, target, "Delivering output"); return; }
                    task.Status = reason;
                    continue;
                }
                // The first pass stops here, so only delivery of carried outputs can be chosen in
                // it.
                if (pass == 0) continue;
                GeneralLink drop = GeneralOutput.Next(s, task);
                if (drop != null && CanCollectDrop(s, i, drop))
                { Travel(record, s, i, GeneralStep.Collect, drop, "Collecting station output"); return; }
                if (Urgent(s, false, i, limit) == i)
                { Travel(record, s, i, GeneralStep.Collect, task.Station, "Collecting completed output"); return; }
                // A slot at or beyond the station limit can only return unused inputs, as can one
                // with pending settings.
                bool outsideStationAllocation = i >= limit;
                if (task.Changing || task.Removing || outsideStationAllocation)
                {
                    // Inputs are returned to the source only if it would take them under its own
                    // filter; made is false, so the chest's stored filter is read.
                    if (!FarmCargo.Empty(task.Inputs) && CanDeliver(s, task.Source, FarmCargo.Unpack(task.Inputs), out _, false))
                    { Travel(record, s, i, GeneralStep.ReturnInputs, task.Source, "Returning unused ingredients"); return; }
                    task.Status = !FarmCargo.Empty(task.Inputs)
                        ? "Return or retrieve unused ingredients"
                        : task.Changing || task.Removing ? "Settings pending" : PausedStatus;
                    continue;
                }
                // A slot that still carries outputs no destination accepted gets no new batch.
                if (!FarmCargo.Empty(task.Outputs)) continue;
                GameObject obj = task.Station.Resolve(); if (!obj) { task.Status = "Station unavailable"; continue; }
                if (!Access(s, task.Station)) { task.Status = "Station inaccessible"; continue; }
                GeneralRecipe fallback = GeneralRecipes.Get(obj, task.Recipe);
                string block = GeneralStations.Readiness(obj, fallback);
                if (block != null) { task.Status = block; continue; }
                // A smelter whose queue is still at least half full is left alone while the worker
                // carries no inputs; see HalfLoadWait.
                if (FarmCargo.Empty(task.Inputs) && HalfLoadWait(obj.GetComponent<Smelter>()))
                { task.Status = "Machine processing"; continue; }
                // Hives, sap collectors and recipes with no input, native craft, destroy-all or
                // all-wood mode only produce output, so there is nothing to load.
                if (fallback.Family == GeneralFamily.Hive || fallback.Family == GeneralFamily.Sap ||
                    (!fallback.Input && !fallback.Native && !fallback.DestroyAll && !fallback.AllWood))
                { task.Status = "Waiting for output"; continue; }
                Incinerator incin = obj.GetComponent<Incinerator>();
                // An incinerator first loads carried destroy-all cargo, then fires if it already
                // holds enough input. Unrelated contents block the slot; any other failure falls
                // through.
                if (incin)
                {
                    if (fallback.DestroyAll && !FarmCargo.Empty(task.Inputs))
                    { Travel(record, s, i, GeneralStep.Station, task.Station, "Loading obliterator"); return; }
                    if (ReadyToObliterate(incin, fallback, out block))
                    { Travel(record, s, i, GeneralStep.Station, task.Station, "Preparing obliteration"); return; }
                    if (block == "Obliteration blocked by unrelated contents")
                    { task.Status = block; continue; }
                }
                // Destroy-all needs a usable source chest that has items, fewer than 10 used cargo
                // slots and a chosen destination before the worker sets out.
                if (fallback.DestroyAll)
                {
                    Container chest = task.Source?.Resolve()?.GetComponent<Container>();
                    if (!chest || !Access(s, task.Source) || chest.IsInUse())
                    { task.Status = "Source unavailable or in use"; continue; }
                    chest.Load();
                    if (chest.GetInventory().GetAllItems().Count == 0)
                    { task.Status = "Waiting for items to destroy"; continue; }
                    if (s.UsedSlots >= 10) { task.Status = "Work cargo full"; continue; }
                    if (task.Destination == null) { task.Status = "Choose a destination"; continue; }
                    Travel(record, s, i, GeneralStep.Source, task.Source, "Collecting items to destroy"); return;
                }
                // Before travel, the planned products must fit into cargo with current inputs
                // cleared, and some destination must accept them. This keeps the worker from
                // fetching ingredients it could not turn into deliverable output.
                if (!PrepareBatch(s, i, true, out var req, out var consumed, out var missing, out block))
                { task.Status = block; continue; }
                List<ItemDrop.ItemData> planned = GeneralRecipes.Product(fallback, task, consumed,
                    obj.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated, false));
                GeneralState check = s.Copy(); check.Tasks[i].Inputs = Array.Empty<byte>();
                if (!GeneralInventory.Add(check, i, true, planned, out _))
                { task.Status = "Work cargo full"; continue; }
                if (DeliveryTarget(s, task, planned, out block) == null)
                { task.Status = block; continue; }
                // Any ingredient still missing sends the worker to the source first; otherwise it
                // goes straight to the station.
                if (missing.Count > 0)
                { Travel(record, s, i, GeneralStep.Source, task.Source, "Collecting required ingredients"); return; }
                Travel(record, s, i, GeneralStep.Station, task.Station, fallback.Native ? "Travelling to craft" : "Loading machine");
                return;
            }
            // When nothing is chosen, the first configured slot whose status differs from "Waiting
            // for output" supplies the idle text, and the whole plan is retried after the same
            // 20000000 offset Block uses.
            s.Idle(s.Tasks.FirstOrDefault(t => t.Station != null && t.Status != "Waiting for output")?.Status ?? "Waiting for output");
            s.RetryAt = GeneralNetwork.Now + 20000000L; GeneralRecord.Save(record, s);
        }

        /// <summary>
        /// True when the free queue space is under half of capacity, rounded up. For example, with
        /// m_maxOre 10 the threshold is 11/2 = 5: a queue of 6 leaves 4 free and waits, while a
        /// queue of 5 leaves 5 free and loads. Machines holding one ore or fewer never wait.
        /// </summary>
        internal static bool HalfLoadWait(Smelter machine) =>
            machine && machine.m_maxOre > 1 &&
            machine.m_maxOre - machine.GetQueueSize() < (machine.m_maxOre + 1) / 2;

        /// <summary>
        /// Commits a new step for a slot and saves it. Cursor moves to the slot after this one, so
        /// the next Plan starts past it and slots take turns. Until is the travel deadline Execute
        /// checks before reporting "Cannot reach structure".
        /// </summary>
        internal static void Travel(ZDO record, GeneralState s, int slot, GeneralStep step,
            GeneralLink target, string status)
        {
            s.TaskIndex = slot; s.Cursor = (slot + 1) % 6; s.Focus = target; s.Step = step;
            s.Status = s.Task.Status = status; s.RetryAt = 0; s.Until = GeneralNetwork.Now + 300000000L;
            GeneralRecord.Save(record, s);
        }

        /// <summary>
        /// Abandons the current step. The slot waits the longer 20000000 offset while the whole
        /// worker retries after 5000000, so other slots can run first. Any incinerator lever that
        /// was started is returned.
        /// </summary>
        private static void Block(ZDO record, GeneralState s, string reason)
        {
            StopActionVisual(s);
            s.TaskRetryAt[s.TaskIndex] = GeneralNetwork.Now + 20000000L;
            s.Task.Status = reason; s.Idle(reason);
            s.RetryAt = GeneralNetwork.Now + 5000000L;
            GeneralRecord.Save(record, s);
        }

        /// <summary>
        /// Works out whether one or two batches of the slot's recipe can be made from the station
        /// tray (native recipes only), carried inputs and, when includeSource is set, a clone of
        /// the source chest. It returns the requirements, the items consumed and the items still
        /// missing, or false with a reason.
        /// </summary>
        private static bool PrepareBatch(GeneralState s, int slot, bool includeSource,
            out List<GeneralRequirement> requirements, out List<ItemDrop.ItemData> consumed,
            out List<GeneralRequirement> missing, out string reason)
        {
            requirements = null; consumed = new List<ItemDrop.ItemData>();
            missing = new List<GeneralRequirement>(); reason = null;
            GeneralTask task = s.Tasks[slot]; GameObject machine = task.Station?.Resolve();
            GeneralRecipe recipe = GeneralRecipes.Get(machine, task.Recipe);
            if (recipe == null) { reason = "Recipe unavailable"; return false; }
            List<ItemDrop.ItemData> tray = recipe.Native ? FarmCargo.Unpack(GeneralRecord.Tray(task.Station.ResolveZdo())) : new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> held = FarmCargo.Unpack(task.Inputs);
            Container chest = includeSource ? task.Source?.Resolve()?.GetComponent<Container>() : null;
            List<ItemDrop.ItemData> available = new List<ItemDrop.ItemData>();
            // Only a chest that is accessible, not open and not prepared by another worker
            // contributes items; otherwise available stays empty and those items count as missing.
            if (chest && Access(s, task.Source) && !chest.IsInUse() &&
                !WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()))
            { chest.Load(); available = chest.GetInventory().GetAllItems().Select(i => i.Clone()).ToList(); }
            Smelter queue = machine.GetComponent<Smelter>();
            // A smelter's free queue space sets the load size, never below 1; every other machine
            // uses 1.
            int load = queue ? Math.Max(1, queue.m_maxOre - queue.GetQueueSize()) : 1;
            // Two batches need upgrade 0 and a native or cooking recipe. A cooking station further
            // limits this to its count of empty slots, never below 1.
            int maxBatches = WorkerUpgrades.GeneralActive(s, 0) && (recipe.Native || recipe.Family == GeneralFamily.Cooking) ? 2 : 1;
            if (machine.GetComponent<CookingStation>() is CookingStation cooker)
                maxBatches = Math.Min(maxBatches, Math.Max(1, Enumerable.Range(0, cooker.m_slots.Length).Count(i =>
                    task.Station.ResolveZdo().GetString("slot" + i) == "")));
            // Tries the largest batch count first and falls back to fewer.
            for (int batches = maxBatches; batches >= 1; batches--)
            {
                if (!GeneralRecipes.PlanIngredients(recipe, task.Ingredient, tray, held, available,
                        out requirements, out consumed, out missing, load, batches)) continue;
                // An extra batch is kept only if its products fit into cargo with inputs cleared
                // and the ingredients to fetch fit as inputs, both tested on copies.
                if (batches > 1)
                {
                    GeneralState outs = s.Copy(); outs.Tasks[slot].Inputs = Array.Empty<byte>();
                    List<ItemDrop.ItemData> output = GeneralRecipes.Product(recipe, task, consumed, false);
                    if (!GeneralInventory.Add(outs, slot, true, output, out _)) continue;
                    List<ItemDrop.ItemData> keep = new List<ItemDrop.ItemData>();
                    List<ItemDrop.ItemData> view = available.Select(i => i.Clone()).ToList();
                    foreach (GeneralRequirement req in missing) GeneralRecipes.Take(view, req, req.Amount, keep);
                    if (!GeneralInventory.Add(s.Copy(), slot, false, keep, out _)) continue;
                }
                return true;
            }
            // When every batch count fails, the reason is chosen in this order: no ingredient
            // alternative, missing source, no access, source open, source prepared elsewhere, and
            // finally plain missing ingredients.
            reason = requirements == null ? "Choose an ingredient alternative" :
                     includeSource && task.Source != null && !chest ? "Source unavailable" :
                     chest && !Access(s, task.Source) ? "Source inaccessible" :
                     chest && chest.IsInUse() ? "Source in use" :
                     chest && WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()) ? "Source busy" :
                     "Missing ingredients";
            return false;
        }

        /// <summary>
        /// Runs at the source chest. It takes the items the step needs into cargo through a chest
        /// transaction and sets the next step to Station.
        /// </summary>
        private static void Withdraw(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            GeneralTask task = s.Task; Container chest = task.Source?.Resolve()?.GetComponent<Container>();
            GameObject machine = task.Station?.Resolve(); GeneralRecipe recipe = GeneralRecipes.Get(machine, task.Recipe);
            if (!chest || chest.IsInUse() || !FarmStorage.Eligible(chest))
            { Block(record, s, "Source unavailable or in use"); return; }
            string blocked = GeneralStations.Readiness(machine, recipe);
            if (blocked != null) { Block(record, s, blocked); return; }
            // Destroy-all moves as much of the chest as fits into cargo, item by item, working on
            // a copy of the chest. The remaining copy becomes the chest's after-state.
            if (recipe.DestroyAll)
            {
                chest.Load(); Inventory source = FarmCargo.CopyInventory(chest.GetInventory());
                GeneralState next = s.Copy();
                foreach (ItemDrop.ItemData item in source.GetAllItems().ToArray())
                {
                    // The out list reports what fit; only that amount leaves the copied stack, and
                    // a stack emptied to 0 is dropped from the copy.
                    GeneralInventory.Add(next, s.TaskIndex, false, new[] { item }, out var moved);
                    item.m_stack -= moved.Sum(i => i.m_stack);
                    if (item.m_stack == 0) source.GetAllItems().Remove(item);
                }
                if (FarmCargo.Empty(next.Task.Inputs)) { Block(record, s, "No items fit in work cargo"); return; }
                ContinueAt(next, GeneralStep.Station, task.Station, "Loading obliterator");
                // The transaction carries the chest's current and planned inventory bytes, and the
                // next state is persisted through it instead of a direct save.
                GeneralTransaction.Begin(record, s, task.Source, next, null, c, true, GeneralTransaction.Type.Chest,
                    FarmCargo.InventoryBytes(chest.GetInventory()), FarmCargo.InventoryBytes(source));
                return;
            }
            // The batch is recomputed at the chest because its contents may differ from when Plan
            // chose this step.
            if (!PrepareBatch(s, s.TaskIndex, true, out var _, out var consumed, out var missing, out blocked))
            { Block(record, s, blocked); return; }
            List<ItemDrop.ItemData> refreshed = GeneralRecipes.Product(recipe, task, consumed, false);
            GeneralState carry = s.Copy(); carry.Task.Inputs = Array.Empty<byte>();
            if (!GeneralInventory.Add(carry, s.TaskIndex, true, refreshed, out _)) { Block(record, s, "Work cargo full"); return; }
            if (DeliveryTarget(s, task, refreshed, out blocked) == null) { Block(record, s, blocked); return; }
            // Missing ingredients are taken from a copy of the chest inventory. If any requirement
            // cannot be met the worker blocks without changing the chest.
            chest.Load(); Inventory inv = FarmCargo.CopyInventory(chest.GetInventory());
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            foreach (GeneralRequirement req in missing)
                if (!GeneralRecipes.Take(inv.GetAllItems(), req, req.Amount, taken)) { Block(record, s, "Missing ingredients"); return; }
            // Nothing to fetch means the held inputs already cover the batch, so the worker idles
            // and the next Plan sends it to the station.
            if (taken.Count == 0) { s.Idle("Idle"); GeneralRecord.Save(record, s); return; }
            GeneralState next2 = s.Copy();
            if (!GeneralInventory.Add(next2, s.TaskIndex, false, taken, out _)) { Block(record, s, "Work cargo full"); return; }
            next2.Step = GeneralStep.Station; next2.Focus = task.Station; next2.Until = GeneralNetwork.Now + 300000000L;
            next2.Status = "Carrying required ingredients";
            GeneralTransaction.Begin(record, s, task.Source, next2, null, c, true, GeneralTransaction.Type.Chest,
                FarmCargo.InventoryBytes(chest.GetInventory()), FarmCargo.InventoryBytes(inv));
        }

        /// <summary>
        /// Runs at the station. It fires a ready incinerator, feeds one compatible carried item
        /// into a non-native machine, or runs a timed native craft that turns tray and carried
        /// items into products.
        /// </summary>
        private static void Process(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            GeneralTask task = s.Task; GameObject machineObj = task.Station.Resolve();
            ZDO station = task.Station.ResolveZdo();
            // The station must still be claimed by this worker and slot, or another worker could
            // be feeding it.
            if (!GeneralRecord.ClaimedBy(station, s, s.TaskIndex)) { Block(record, s, "Station assignment changed"); return; }
            GeneralRecipe recipe = GeneralRecipes.Get(machineObj, task.Recipe);
            string blocked = GeneralStations.Readiness(machineObj, recipe);
            if (blocked != null) { Block(record, s, blocked); return; }
            Incinerator incin = machineObj.GetComponent<Incinerator>();
            // An incinerator fires only when it is ready and either the recipe is not destroy-all
            // or nothing is left to load.
            if (incin && (!recipe.DestroyAll || FarmCargo.Empty(task.Inputs)) &&
                ReadyToObliterate(incin, recipe, out blocked))
            { Obliterate(record, s, c, incin, recipe); return; }
            if (!recipe.Native)
            {
                List<ItemDrop.ItemData> held = FarmCargo.Unpack(task.Inputs);
                if (held.Count == 0) { s.Idle("Idle"); GeneralRecord.Save(record, s); return; }
                // Non-native machines take one item per tick, always the first carried item the
                // recipe accepts.
                ItemDrop.ItemData item = held.FirstOrDefault(i => GeneralRecipes.Accepts(recipe, task.Ingredient, i));
                if (item == null) { Block(record, s, "Retrieve incompatible carried ingredients"); return; }
                if (!GeneralStations.PlanInput(machineObj, GeneralPort.Ingredient, item, out GeneralInput planned, out blocked))
                { Block(record, s, blocked); return; }
                GeneralState next = s.Copy(); item.m_stack -= planned.Amount;
                if (item.m_stack == 0) held.Remove(item);
                next.Task.Inputs = FarmCargo.Pack(held); next.Idle("Machine processing");
                next.Task.Status = "Machine processing";
                // The worker stays at the station while items remain, and always for the
                // incinerator family. Otherwise the next state is the idle state set just above.
                if (held.Count > 0 || recipe.Family == GeneralFamily.Incinerator)
                    ContinueAt(next, GeneralStep.Station, task.Station, "Loading machine");
                CommitInput(record, s, task.Station, next, planned, c); return;
            }
            // Here the first out value of PrepareBatch, the requirements, is stored as missing and
            // is what the loop below consumes; the source chest is not consulted.
            if (!PrepareBatch(s, s.TaskIndex, false, out var missing, out var consumed, out _, out blocked))
            { Block(record, s, blocked); return; }
            List<ItemDrop.ItemData> products = GeneralRecipes.Product(
                recipe, task, consumed, station.GetBool(ZDOVars.s_cheated, false));
            if (DeliveryTarget(s, task, products, out blocked) == null)
            { Block(record, s, blocked); return; }
            // The first tick only enters Craft and sets a wait of 20000000 on Until; the products
            // are made on a later tick once Now reaches Until.
            if (s.Step != GeneralStep.Craft)
            {
                s.Step = GeneralStep.Craft; s.Task.Status = s.Status = "Crafting";
                s.Until = GeneralNetwork.Now + 20000000L; GeneralRecord.Save(record, s); return;
            }
            if (GeneralNetwork.Now < s.Until) return;
            List<ItemDrop.ItemData> tray = FarmCargo.Unpack(GeneralRecord.Tray(station));
            List<ItemDrop.ItemData> held2 = FarmCargo.Unpack(task.Inputs);
            // Each requirement is taken from the tray first, and the rest from carried inputs. For
            // example, needing 3 with 2 on the tray takes 2 from the tray and 1 from cargo. A
            // shortfall in cargo blocks with "Ingredients changed".
            foreach (GeneralRequirement req in missing)
            {
                int fromTray = Math.Min(req.Amount, GeneralRecipes.Count(tray, req));
                GeneralRecipes.Take(tray, req, fromTray, new List<ItemDrop.ItemData>());
                if (!GeneralRecipes.Take(held2, req, req.Amount - fromTray, new List<ItemDrop.ItemData>()))
                { Block(record, s, "Ingredients changed"); return; }
            }
            GeneralState carry = s.Copy(); carry.Task.Inputs = FarmCargo.Pack(held2);
            if (!GeneralInventory.Add(carry, s.TaskIndex, true, products, out _)) { Block(record, s, "Work cargo full"); return; }
            GeneralPatch patch = new GeneralPatch();
            // The reduced tray is written to the station as a field patch inside the same
            // transaction that adds the products to cargo.
            patch.Bytes(station, "fenvelor.general.tray.v1", FarmCargo.Pack(tray));
            ContinueAt(carry, GeneralStep.Deliver, DeliveryTarget(s, task, products, out _) ?? task.Destination,
                "Delivering output");
            GeneralTransaction.Begin(record, s, task.Station, carry, patch, c, true,
                GeneralTransaction.Type.Fields);
        }

        /// <summary>
        /// Returns the first destination that accepts the items, or null together with the reason
        /// from the first destination tried. Destinations are ordered by Need, lowest first, with
        /// ties kept in configured order. For example, a chest (2), a station at 30% fuel (0.3) and
        /// one at 80% (0.8) are tried in the order 0.3, 0.8, then the chest.
        /// </summary>
        internal static GeneralLink DeliveryTarget(GeneralState s, GeneralTask task,
            List<ItemDrop.ItemData> items, out string reason)
        {
            reason = "Choose a destination"; string first = null;
            foreach (GeneralLink d in task.Destinations.Select((d, i) => (d, i))
                .OrderBy(e => Need(e.d)).ThenBy(e => e.i).Select(e => e.d))
            {
                if (CanDeliver(s, d, items, out string why)) { reason = null; return d; }
                first ??= why;
            }
            if (first != null) reason = first;
            return null;
        }

        /// <summary>
        /// Sorting key for destinations: chests return 2, stations without a fuel item or with a
        /// zero maximum return 1, and fuelled stations return their fuel fraction clamped to 0–1.
        /// For example, fuel 3 with max 10 gives 0.3.
        /// </summary>
        internal static float Need(GeneralLink d)
        {
            if (d.Port == GeneralPort.Chest) return 2f;
            int max;
            ZDO z = GeneralStations.FuelItem(d.Resolve(), out max) && max > 0 ? d.ResolveZdo() : null;
            return z == null ? 1f : Mathf.Clamp01(z.GetFloat(ZDOVars.s_fuel, 0f) / max);
        }

        /// <summary>
        /// Dry-runs a delivery without changing anything. A chest deposits into a copy of its
        /// inventory under its filter and succeeds when anything is deposited. A station succeeds
        /// as soon as any one item can be planned as input. made picks the filter: true for
        /// products, false for returned inputs.
        /// </summary>
        internal static bool CanDeliver(GeneralState s, GeneralLink destination,
            List<ItemDrop.ItemData> items, out string reason, bool made = true)
        {
            reason = "Choose a destination";
            if (destination == null) return false;
            if (!Access(s, destination)) { reason = "Destination inaccessible or outside home area"; return false; }
            GameObject obj = destination.Resolve(); ZDO z = destination.ResolveZdo();
            if (!obj || z == null) { reason = "Destination unavailable"; return false; }
            // Destinations frozen by a transaction or prepared by another worker are refused.
            if (GeneralTransaction.Frozen(z) || WorkerResources.Prepared(z))
            { reason = "Destination busy"; return false; }
            if (destination.Port == GeneralPort.Chest)
            {
                Container chest = obj.GetComponent<Container>();
                if (!FarmStorage.Eligible(chest) || chest.IsInUse()) { reason = "Destination in use or unavailable"; return false; }
                chest.Load();
                Fenvelor.Hauling.HaulerFilter rules = Rules(z, chest, items, made);
                WorkerChestFilter.Deposit(rules,
                    FarmCargo.CopyInventory(chest.GetInventory()), items, out var deposited);
                if (deposited.Count == 0)
                {
                    // The empty-deposit reason tells apart a missing filter, an unset vault hint,
                    // a filter that accepts an item but has no room, and one that accepts none of
                    // them.
                    reason = rules == null ? "Destination filter unavailable" :
                        Hint.Unset(z) ? "The Deephold has no item yet. Put one in to choose it." :
                        items.Any(rules.Accepts) ? "Destination full" : "Destination filtered";
                    return false;
                }
                reason = null; return true;
            }
            foreach (ItemDrop.ItemData item in items)
                if (GeneralStations.PlanInput(obj, GeneralPort.Station, item, out _, out reason))
                    return true;
            return false;
        }

        /// <summary>
        /// Products use the vault fill filter built from the chest contents and items; returned
        /// inputs use the chest's stored filter.
        /// </summary>
        private static Fenvelor.Hauling.HaulerFilter Rules(ZDO z, Container chest,
            IEnumerable<ItemDrop.ItemData> items, bool made) =>
            made ? Vault.VaultFill.Filter(z, chest.GetInventory(), items) : WorkerChestFilter.Read(z);

        /// <summary>
        /// Only changes the given state and does not save; callers persist it through a transaction
        /// or GeneralRecord.Save. Until gets the same travel deadline as Travel.
        /// </summary>
        private static void ContinueAt(GeneralState state, GeneralStep step, GeneralLink target, string status)
        {
            state.Step = step; state.Focus = target; state.Status = state.Task.Status = status;
            state.Until = GeneralNetwork.Now + 300000000L; state.RetryAt = 0;
        }

        /// <summary>
        /// Unloads carried outputs, or for ReturnInputs carried inputs, at the focused target. A
        /// chest takes everything its filter accepts in one transaction, while a station takes one
        /// planned item per tick.
        /// </summary>
        private static void Deliver(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            bool inputs = s.Step == GeneralStep.ReturnInputs;
            GeneralLink target = inputs ? s.Task.Source : s.Focus;
            // For ReturnInputs the target is always the task source, and the focus must still be
            // that same object and in reach; otherwise cargo is kept and the slot blocks.
            if (!TargetMatchesTask(s, target) || s.Focus?.Id != target?.Id || !At(s, target))
            { Block(record, s, "Delivery target changed; cargo retained"); return; }
            List<ItemDrop.ItemData> items = FarmCargo.Unpack(inputs ? s.Task.Inputs : s.Task.Outputs);
            if (items.Count == 0) { s.Idle("Idle"); GeneralRecord.Save(record, s); return; }
            if (!CanDeliver(s, target, items, out string reason, !inputs))
            {
                // When the chosen destination refuses outputs, the worker is redirected to another
                // accepting destination and saved without blocking. Returned inputs have no
                // fallback.
                GeneralLink alternate = inputs ? null : DeliveryTarget(s, s.Task, items, out _);
                if (alternate != null && alternate.Id != target.Id)
                { ContinueAt(s, GeneralStep.Deliver, alternate, "Delivering output"); GeneralRecord.Save(record, s); return; }
                Block(record, s, reason); return;
            }
            GeneralState next = s.Copy(); next.Idle("Idle");
            if (target.Port == GeneralPort.Chest)
            {
                Container chest = target.Resolve().GetComponent<Container>(); chest.Load();
                Inventory accepted = FarmCargo.CopyInventory(chest.GetInventory());
                List<ItemDrop.ItemData> kept = WorkerChestFilter.Deposit(Rules(target.ResolveZdo(), chest, items, !inputs), accepted, items, out _);
                if (inputs) next.Task.Inputs = FarmCargo.Pack(kept);
                else next.Task.Outputs = FarmCargo.Pack(kept);
                // Items the chest filter leaves over keep the worker on the same step at the same
                // target for another pass.
                if (kept.Count > 0) ContinueAt(next, s.Step, target, "Finishing delivery");
                GeneralTransaction.Begin(record, s, target, next, null, c, true, GeneralTransaction.Type.Chest,
                    FarmCargo.InventoryBytes(chest.GetInventory()), FarmCargo.InventoryBytes(accepted)); return;
            }
            foreach (ItemDrop.ItemData item in items.ToArray())
                if (GeneralStations.PlanInput(target.Resolve(), GeneralPort.Station, item, out GeneralInput planned, out reason))
                {
                    item.m_stack -= planned.Amount;
                    if (item.m_stack == 0) items.Remove(item);
                    next.Task.Outputs = FarmCargo.Pack(items);
                    if (items.Count > 0) ContinueAt(next, GeneralStep.Deliver, target, "Finishing delivery");
                    CommitInput(record, s, target, next, planned, c);
                    return;
                }
        }

        /// <summary>
        /// Commits a planned station input. A machine backed by a container uses a chest
        /// transaction on its inventory; any other machine applies only the field patch.
        /// </summary>
        private static void CommitInput(ZDO record, GeneralState s, GeneralLink target, GeneralState next,
            GeneralInput input, GeneralNetwork.Command c)
        {
            if (input.ContainerAfter != null)
            {
                Container machine = GeneralStations.InventoryContainer(target.Resolve());
                // The container found for the target must be the one viewed through the target's
                // own ZDO, so the recorded inventory bytes belong to the same object.
                if (!machine || WorkerContainerTransaction.View(machine)?.GetZDO() != target.ResolveZdo())
                { Block(record, s, "Station inventory unavailable; cargo retained"); return; }
                GeneralTransaction.Begin(record, s, target, next, input.Patch, c,
                    true, GeneralTransaction.Type.Chest,
                    FarmCargo.InventoryBytes(machine.GetInventory()), FarmCargo.InventoryBytes(input.ContainerAfter));
                return;
            }
            GeneralTransaction.Begin(record, s, target, next, input.Patch, c, true, GeneralTransaction.Type.Fields);
        }

        /// <summary>
        /// Dry-runs a pickup into a copy of the state and returns true when the Add call's out list
        /// has any entries.
        /// </summary>
        private static bool CanCollectDrop(GeneralState s, int slot, GeneralLink link)
        {
            ItemDrop drop = link.Resolve()?.GetComponent<ItemDrop>();
            if (!drop) return false;
            drop.Load();
            GeneralInventory.Add(s.Copy(), slot, true, new[] { drop.m_itemData }, out List<ItemDrop.ItemData> kept);
            return kept.Count > 0;
        }

        /// <summary>
        /// Takes output either from a dropped item tagged with this station's origin or from the
        /// station itself. Each path hands the updated cargo and the next step to a transaction.
        /// </summary>
        private static void Collect(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            GameObject source = s.Focus.Resolve(); ZDO z = s.Focus.ResolveZdo();
            if (s.Focus.Port == GeneralPort.Drop)
            {
                ItemDrop drop = source.GetComponent<ItemDrop>();
                if (!drop || z.GetString("fenvelor.general.output.origin.v1", "") != s.Task.Station.Id.ToString("N"))
                { Block(record, s, "Output no longer available"); return; }
                // Takes as much of the drop as fits. The drop's item data is patched to the
                // remaining stack, and a fully taken drop lets the worker chain to the next tagged
                // drop before delivering.
                drop.Load(); GeneralState drops = s.Copy();
                GeneralInventory.Add(drops, s.TaskIndex, true, new[] { drop.m_itemData }, out var moved);
                int pulled = moved.Sum(i => i.m_stack);
                // Zero pulled means cargo could not hold any of it, so nothing is patched.
                if (pulled == 0) { Block(record, s, "Work cargo full"); return; }
                ItemDrop.ItemData rest = drop.m_itemData.Clone(); rest.m_stack -= pulled;
                GeneralPatch patch = new GeneralPatch(); patch.Bytes(z, ZDOVars.s_itemData,
                    GeneralOutput.NativeBytes(rest));
                GeneralLink nextDrop = rest.m_stack > 0 ? null :
                    GeneralOutput.Next(drops, drops.Task, z.m_uid);
                if (nextDrop != null && CanCollectDrop(drops, drops.TaskIndex, nextDrop))
                    ContinueAt(drops, GeneralStep.Collect, nextDrop, "Collecting station output");
                else
                    ContinueAt(drops, GeneralStep.Deliver,
                        DeliveryTarget(drops, drops.Task, FarmCargo.Unpack(drops.Task.Outputs),
                            out _) ?? s.Task.Destination, "Delivering output");
                GeneralTransaction.Begin(record, s, s.Focus, drops, patch, c, true,
                    GeneralTransaction.Type.Drop); return;
            }
            if (!GeneralRecord.ClaimedBy(z, s, s.TaskIndex)) { Block(record, s, "Station assignment changed"); return; }
            Incinerator incin = source.GetComponent<Incinerator>();
            if (incin)
            {
                // While the incinerator is still running, the worker just updates its status and
                // waits at the station.
                if (incin.isInUse) { Status(record, s, "Waiting for obliterator output"); return; }
                if (CollectIncinerated(record, s, c, incin)) return;
            }
            // The output must be ready and must fit into cargo before the station is patched with
            // an emission record naming this station.
            if (!GeneralStations.PlanOutput(source, s.Task, out GeneralExtraction extracted))
            { Block(record, s, "No completed output"); return; }
            if (!GeneralInventory.Add(s.Copy(), s.TaskIndex, true, extracted.Items, out _))
            { Block(record, s, "Work cargo full"); return; }
            extracted.Patch.Bytes(z, "fenvelor.general.emission.v1", GeneralEmission.CreateOutput(extracted, s.Task.Station.Id));
            GeneralState next = s.Copy(); next.Idle("Collecting emitted output");
            GeneralTransaction.Begin(record, s, s.Task.Station, next, extracted.Patch, c, true, GeneralTransaction.Type.Fields);
        }

        /// <summary>
        /// True when the incinerator is idle and unopened, holds nothing tagged as earlier output,
        /// and either has any items for destroy-all or holds only the recipe's input prefab with at
        /// least InputAmount in total. Foreign items give a distinct reason so Plan can report them
        /// instead of waiting.
        /// </summary>
        internal static bool ReadyToObliterate(Incinerator incin, GeneralRecipe recipe, out string reason)
        {
            reason = "Missing ingredients";
            if (!incin || recipe == null || (!recipe.Input && !recipe.DestroyAll) || incin.isInUse ||
                !incin.m_container || incin.m_container.IsInUse()) return false;
            incin.m_container.Load();
            List<ItemDrop.ItemData> items = incin.m_container.GetInventory().GetAllItems();
            if (items.Any(i => i.m_customData.ContainsKey("fenvelor.general.output.origin.v1"))) return false;
            if (recipe.DestroyAll) return items.Count > 0;
            if (items.Any(i => !i.m_dropPrefab || i.m_dropPrefab.name != recipe.Input.name))
            { reason = "Obliteration blocked by unrelated contents"; return false; }
            return items.Sum(i => i.m_stack) >= recipe.InputAmount;
        }

        /// <summary>
        /// Fires the incinerator in two ticks. The first enters Craft, pulls the lever and waits a
        /// random effect delay, scaled by 10000000 and added to Now. The second simulates the
        /// result on a copy and commits it as a chest transaction.
        /// </summary>
        private static void Obliterate(ZDO record, GeneralState s, GeneralNetwork.Command c, Incinerator incin, GeneralRecipe recipe)
        {
            if (!ReadyToObliterate(incin, recipe, out string reason)) { Block(record, s, reason); return; }
            if (s.Step != GeneralStep.Craft)
            {
                s.Step = GeneralStep.Craft;
                s.Task.Status = s.Status = recipe.DestroyAll ? "Destroying all loaded items" : "Obliterating selected input";
                s.Until = GeneralNetwork.Now + (long)(UnityEngine.Random.Range(incin.m_effectDelayMin, incin.m_effectDelayMax) * 10000000f);
                GeneralRecord.Save(record, s);
                incin.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLever");
                incin.m_leverEffects.Create(incin.transform.position, incin.transform.rotation);
                return;
            }
            if (GeneralNetwork.Now < s.Until) return;
            Inventory src = incin.m_container.GetInventory(), after = FarmCargo.CopyInventory(src);
            List<ItemDrop> produced = new List<ItemDrop>();
            // Conversions run on the copy in descending priority. Leftover items then turn into
            // default results at the default cost each; for example, 7 leftover items at cost 3
            // give 2 results.
            foreach (Incinerator.IncineratorConversion conversion in incin.m_conversions.OrderByDescending(v => v.m_priority))
                conversion.AttemptCraft(after, produced);
            int defaultAmount = incin.m_defaultResult && incin.m_defaultCost > 0 ? after.NrOfItemsIncludingStacks() / incin.m_defaultCost : 0;
            for (int i = 0; i < defaultAmount; i++) produced.Add(incin.m_defaultResult);
            // The copy is emptied and refilled only with products, each tagged with this station's
            // origin so later collection can find them.
            after.GetAllItems().Clear();
            foreach (IGrouping<ItemDrop, ItemDrop> group in produced.GroupBy(p => p))
            {
                List<ItemDrop.ItemData> output = GeneralRecipes.NewItems(group.Key, group.Count(), src.GetAllItems().Any(i => i.m_cheated));
                foreach (ItemDrop.ItemData data in output) data.m_customData["fenvelor.general.output.origin.v1"] = s.Task.Station.Id.ToString("N");
                if (FarmCargo.Transfer(after, output, out var cutOutput).Count > 0)
                { Block(record, s, "Obliterator output capacity exceeded"); return; }
            }
            // Products, with the tag removed, must have a destination before anything is
            // destroyed; otherwise the slot blocks and the contents stay.
            List<ItemDrop.ItemData> stores = after.GetAllItems().Select(i => { ItemDrop.ItemData d = i.Clone(); d.m_customData.Remove("fenvelor.general.output.origin.v1"); return d; }).ToList();
            if (stores.Count > 0 && DeliveryTarget(s, s.Task, stores, out reason) == null)
            { Block(record, s, reason); return; }
            GeneralState next = s.Copy();
            if (produced.Count > 0) ContinueAt(next, GeneralStep.Collect, s.Task.Station, "Collecting obliterator output");
            else next.Idle("Obliteration complete");
            // The lever return, the in-use flag, the delayed StopAOE and the lightning effect are
            // triggered only when Begin reports success.
            if (GeneralTransaction.Begin(record, s, s.Task.Station, next, null, c, true, GeneralTransaction.Type.Chest,
                FarmCargo.InventoryBytes(src), FarmCargo.InventoryBytes(after)))
            {
                incin.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn");
                incin.isInUse = true;
                incin.Invoke("StopAOE", 4f);
                if (incin.m_lightingAOEs) UnityEngine.Object.Instantiate(incin.m_lightingAOEs, incin.transform.position, incin.transform.rotation);
            }
        }

        /// <summary>
        /// True when the incinerator's container holds any item tagged with this station's origin
        /// id.
        /// </summary>
        internal static bool HasIncinerated(Incinerator incin, Guid station) =>
            incin && incin.m_container &&
            incin.m_container.GetInventory().GetAllItems().Any(i =>
                i.m_customData.TryGetValue("fenvelor.general.output.origin.v1", out string o) &&
                o == station.ToString("N"));

        /// <summary>
        /// Moves this station's tagged incinerator output into cargo with the tag removed, working
        /// on a copy of the container. Returns false when there is nothing to take or the
        /// incinerator is busy, letting Collect fall through to normal output. Returns true once it
        /// has either blocked on full cargo or started a transaction.
        /// </summary>
        private static bool CollectIncinerated(ZDO record, GeneralState s, GeneralNetwork.Command c,
            Incinerator incin)
        {
            if (!HasIncinerated(incin, s.Task.Station.Id) ||
                incin.m_container.IsInUse() || incin.isInUse) return false;
            Inventory before = incin.m_container.GetInventory(), after = FarmCargo.CopyInventory(before);
            GeneralState carry = s.Copy(); int moved = 0;
            foreach (ItemDrop.ItemData item in after.GetAllItems().ToArray())
                if (item.m_customData.TryGetValue("fenvelor.general.output.origin.v1", out string origin) &&
                    origin == s.Task.Station.Id.ToString("N"))
                {
                    ItemDrop.ItemData dry = item.Clone();
                    dry.m_customData.Remove("fenvelor.general.output.origin.v1");
                    // Only the amount the Add call's out list reports is removed from the copied
                    // stack, so items that do not fit stay in the incinerator.
                    GeneralInventory.Add(carry, s.TaskIndex, true, new[] { dry }, out var taken);
                    int pulled = taken.Sum(i => i.m_stack);
                    item.m_stack -= pulled; moved += pulled;
                    if (item.m_stack == 0) after.GetAllItems().Remove(item);
                }
            if (moved == 0) { Block(record, s, "Work cargo full"); return true; }
            ContinueAt(carry, GeneralStep.Deliver,
                DeliveryTarget(carry, carry.Task, FarmCargo.Unpack(carry.Task.Outputs),
                    out _) ?? s.Task.Destination, "Delivering output");
            GeneralTransaction.Begin(record, s, s.Task.Station, carry, null, c, true,
                GeneralTransaction.Type.Chest, FarmCargo.InventoryBytes(before),
                FarmCargo.InventoryBytes(after));
            return true;
        }
    }
}
