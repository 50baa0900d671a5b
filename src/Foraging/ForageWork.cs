/*
 * Drives one forage worker through a per-tick state machine stored in its record: Idle, Search,
 * Travel, Pick, Deliver, and the Recover/Dropping path after the body is lost. Execute receives
 * every command, sends shrine, key, renewal, summon and inventory actions to their handlers, and
 * settles any half-finished transaction before new work starts. Each phase method reads
 * ForageState, may claim or release a scan target, and saves the record itself, so the next tick
 * resumes from the saved phase. Timing compares Now against RetryAt, TravelUntil and WorkUntil in
 * ticks of 10,000,000 per second, the same scale PickTicks and FlightBudget use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Vault;
using UnityEngine;
using static ItemDrop;

namespace Fenvelor.Foraging;

// The worker's duty, run on the owner of its record: search the shrine's radius for something to pick,
// fly there, pick it, and bring the cargo to a linked chest.
internal static class ForageWork
{
    /// <summary>
    /// 2 seconds at the 10,000,000-ticks-per-second scale used below; LongRetryTicks is 10 seconds.
    /// </summary>
    internal static readonly long RetryTicks = 20_000_000L;
    internal static readonly long LongRetryTicks = 100_000_000L;
    internal const string DropKey = "fenvelor.forage.drop.v1";
    /// <summary>
    /// Squared distances: 2.25 means arrival within 1.5 m of a pick spot, and ChestArriveSqr 16
    /// means within 4 m of a chest.
    /// </summary>
    internal const float ArriveSqr = 2.25f;
    internal const float ChestArriveSqr = 16f;
    internal const float ChestHover = 1.5f;
    internal const float PickSeconds = 2f;
    internal const float HoldMargin = 20f;
    internal const float Hover = 1f, Reach = 4f;
    internal const string NothingLeft = "Nothing to pick in range right now";
    internal const string NoChest = "Link a chest with the command wand";
    internal const string CargoRetained = "No chest linked — items retained";
    internal const string FlightBlocked = "Flight path blocked";
    internal const string AllRefused = "The linked chests' filters take nothing it finds";

    internal static long Now => ForageNetwork.Now;
    /// <summary>
    /// Pick time is PickSeconds divided by the shrine's speed, in ticks. For example, speed 2 gives
    /// 1 second, which is 10,000,000 ticks.
    /// </summary>
    internal static long PickTicks(ZDO post) => (long)(PickSeconds / ForageAttachment.Speed(post) * 10_000_000);
    internal static bool Near(Vector3 at, Vector3 spot) => (at - spot).sqrMagnitude <= ChestArriveSqr;

    /// <summary>
    /// A slot can be refilled only when it is vacant or dead, carries and holds nothing, and has no
    /// pending transaction.
    /// </summary>
    internal static bool CanSummon(ForageState s) =>
        s != null &&
        (s.Phase == ForageState.Step.Vacant || s.Phase == ForageState.Step.Dead) &&
        FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held) && !s.Pending;

    /// <summary>
    /// Seconds allowed for a flight: half the distance plus HoldMargin, with a floor of 30, plus 90
    /// if either end is inside a dungeon. For example, 100 m gives 70 s, 10 m gives 30 s, and 100 m
    /// into a dungeon gives 160 s.
    /// </summary>
    internal static long FlightBudget(Vector3 from, Vector3 to) =>
        (long)((Mathf.Max(30f, MiningDungeon.Distance(from, to) / 2f + HoldMargin) +
            (MiningDungeon.Interior(from) || MiningDungeon.Interior(to) ? 90f : 0f)) * 10_000_000);

    /// <summary>
    /// Cargo holds at most 10 stacks. With 12 stacks this returns 0 rather than a negative count.
    /// </summary>
    internal static int FreeSlots(List<ItemData> cargo) => Math.Max(0, 10 - cargo.Count);
    internal static bool Rests(ForageState s, bool workOff) => workOff && s.Living && !s.CurrentAction;
    internal static bool FlightToLetGo(ForageState s) => s.Phase == ForageState.Step.Travel && s.Current != null;
    /// <summary>
    /// Measured from the shrine to the job's centre against the radius plus HoldMargin, so a target
    /// up to 20 m past a shrunken radius is still kept. A null job or post never counts as outside.
    /// </summary>
    internal static bool OutsideRadius(ForageState.Job job, ZDO post) =>
        job != null && post != null && !MiningTargets.InRange(post.GetPosition(), job.Center, ForagePost.Radius(post) + HoldMargin);

    internal static void Execute(ZDO record, ForageNetwork.Command c)
    {
        // The dispatch order matters: renewal, key and shrine-edit actions run before the worker
        // state is read, so they work even when the record has no readable state.
        if (c.Action == ForageNetwork.Action.Renew || c.Action == ForageNetwork.Action.Renewal)
        {
            ForageRenewal.Execute(record, c);
            return;
        }
        if (c.Action == ForageNetwork.Action.FitKey || c.Action == ForageNetwork.Action.ReturnKey)
        {
            // Feedback is filled by the exchange. Bump runs as its callback and is not called here
            // directly.
            c.Feedback = DungeonKey.Exchange(record, c.Action == ForageNetwork.Action.FitKey,
                ZDOMan.instance.GetZDO(c.Character), c.Player, c.Data,
                () => ForagePost.Bump(record));
            return;
        }
        if (ForageNetwork.IsPostAction(c.Action))
        {
            ForageOutputs.Edit(record, c);
            return;
        }
        var s = ForageRecord.Read(record);
        if (s == null) return;
        // A record that lost its link to the live worker is reconnected when the reported body matches it exactly.
        if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == ZDOID.None && c.Worker != ZDOID.None)
        {
            // Reconnection requires three matches: the body exists, has the spirit prefab hash,
            // and its stored worker id equals this record's Worker in "N" format.
            var orphan = ZDOMan.instance.GetZDO(c.Worker);
            if (orphan != null && orphan.GetPrefab() ==
                "Fenvelor_ForageSpirit".GetStableHashCode() &&
                orphan.GetString("fenvelor.forage.worker.v1", "") == s.Worker.ToString("N"))
                record.SetConnection(ZDOExtraData.ConnectionType.Target, orphan.m_uid);
        }
        // The short-circuit applies only to a plain Idle tick for a living worker that is not
        // mid-action while work is switched off. Gone, pending or busy states fall through to the
        // settling steps below.
        if (c.Action == ForageNetwork.Action.Idle && !c.Gone && !s.Pending && Rests(s, PostWork.Disabled(ForageRecord.Post(s))))
        {
            // A flight in progress releases its claim; anything else just waits.
            if (FlightToLetGo(s)) Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
            return;
        }
        if (c.Action == ForageNetwork.Action.Summon) { Summon(record, s, c); return; }
        if (c.Action == ForageNetwork.Action.Open || c.Action == ForageNetwork.Action.Close ||
            c.Action == ForageNetwork.Action.Take || c.Action == ForageNetwork.Action.Put)
        { ForageInventory.Execute(record, s, c); return; }
        // Past this point only Idle and Retire remain, and both take the same path.
        if (c.Action != ForageNetwork.Action.Idle && c.Action != ForageNetwork.Action.Retire) return;
        // Pending transactions are settled before any new work.
        if (s.Phase == ForageState.Step.Deliver && s.PendingChest != null)
        { ForageDelivery.Settle(record, s, c); return; }
        // A pick that started its transaction is finished before the phase switch, whatever the
        // phase now says.
        if (s.PickPending) { ForagePick.Run(record, s, c); return; }
        if (s.Phase == ForageState.Step.Exchange) { ForageInventory.Settle(record, s, false); return; }
        // Recover starts a drop and Dropping confirms one. Both run ahead of the Gone check, so
        // recovery continues even after the body is gone.
        if (s.Phase == ForageState.Step.Recover || s.Phase == ForageState.Step.Dropping)
        { RecoverDrop(record, s); return; }
        if (c.Gone)
        {
            // The worker is gone: let go, and recover its cargo where it was last seen.
            Let(s); s.Current = null; s.DeliverLink = null;
            // If the body is still loaded and owned here, its exact position becomes the drop
            // point and the body is destroyed by this machine.
            var spirit = FarmRecoveryRecord.Instance<ForageSpirit>(ForageRecord.Worker(record, s));
            if (spirit && spirit.View.IsOwner())
            {
                s.LastPosition = spirit.transform.position; s.Phase = ForageState.Step.Recover; s.Status = "Recovering items";
                ForageRecord.Save(record, s);
                ZNetScene.instance.Destroy(spirit.gameObject);
                return;
            }
            var lost = ForageRecord.Worker(record, s);
            // A worker record whose health reads 0 or less counts as dead, and a missing health
            // value counts as 60, which is alive. In that alive case nothing changes yet.
            if (lost == null || lost.GetFloat(ZDOVars.s_health, 60f) <= 0f)
            { s.Phase = ForageState.Step.Recover; s.Status = "Recovering items"; ForageRecord.Save(record, s); }
            return;
        }
        var post = ForageRecord.Post(s);
        var workerZdo = ForageRecord.Worker(record, s);
        if (!s.Living || post == null || workerZdo == null) return;
        // LastPosition is refreshed every working tick. Delivery flight budgets and recovery drops
        // use it.
        s.LastPosition = workerZdo.GetPosition();
        // Work waits while the owner has the worker's inventory open. A job outside the work radius comes back.
        if (FarmWorkerInventory.IsOpen(record, Now)) return;
        // Only Travel and Pick are checked here, so a worker already delivering finishes its trip
        // even after the radius shrinks.
        if ((s.Phase == ForageState.Step.Travel || s.Phase == ForageState.Step.Pick) && OutsideRadius(s.Current, post))
        { Wait(record, s, "Outside the new work radius — coming back", 0); return; }
        switch (s.Phase)
        {
            case ForageState.Step.Idle: Idle(record, s, post); break;
            case ForageState.Step.Search: Search(record, s, post, workerZdo); break;
            case ForageState.Step.Travel: Travel(record, s, post, workerZdo); break;
            case ForageState.Step.Pick: ForagePick.Run(record, s, c); break;
            case ForageState.Step.Deliver: Deliver(record, s, post, workerZdo, c); break;
            // Any other phase reaching the switch is treated as corrupt work and reset.
            default: s.ResetWork(); ForageRecord.Save(record, s); break;
        }
    }

    // Let go under THIS worker's identity, whatever we believed.
    internal static void Let(ForageState s)
    { if (s.Current != null) ForageScan.Release(s.Current.Target, s.Worker); }

    // Give way, say why, and wait.
    internal static void Wait(ZDO record, ForageState s, string status, long delay, bool hold = false)
    {
        // Waiting always drops the current job and delivery link, so a later Idle tick starts
        // again from Search.
        Let(s); s.Current = null; s.DeliverLink = null;
        s.Phase = ForageState.Step.Idle; s.Status = status;
        s.RetryAt = Now + delay;
        // With hold set, TravelUntil is pushed to the same time as RetryAt. Travel timeouts pass
        // hold=true.
        s.TravelUntil = hold ? Now + delay : 0;
        ForageRecord.Save(record, s);
    }

    /// <summary>
    /// Ends a job without a pause: RetryAt is cleared and the phase goes straight back to Search,
    /// while cargo is kept.
    /// </summary>
    internal static void Done(ZDO record, ForageState s, string status)
    {
        Let(s); s.Current = null; s.RetryAt = 0;
        s.Phase = ForageState.Step.Search; s.Status = status;
        ForageRecord.Save(record, s);
    }

    // ------------------------------------------------------------------------ search

    private static void Idle(ZDO record, ForageState s, ZDO post)
    {
        // Until RetryAt passes, an Idle worker does nothing and does not save.
        if (Now < s.RetryAt) return;
        if (PostWork.Disabled(post))
        {
            Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
            return;
        }
        s.Phase = ForageState.Step.Search; s.Status = "Looking for things to pick";
        ForageRecord.Save(record, s);
    }

    // What the linked chests take, read off their filters.
    // Null: no chest, or one of them takes everything.
    internal static HashSet<string> Taken(ZDO post)
    {
        // Each linked chest is resolved through its storage identity near the link position,
        // within 2 m.
        var span = ForageOutputs.Of(post);
        if (span == null || span.Chests.Count == 0) return null;
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in span.Chests)
        {
            var record = FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
            if (record == null) return null;
            var filter = WorkerChestFilter.Read(record);
            // One chest without a select-only filter means every item is accepted, so the whole
            // set collapses to null. For example, A selects {x} and B selects {y} gives {x, y},
            // but if B has no filter the result is null.
            if (filter == null || !filter.SelectedOnly) return null;
            taken.UnionWith(filter.Items);
        }
        return taken;
    }

    internal static bool Wanted(HashSet<string> taken, ForageScan.Entry entry)
        => taken == null || entry.Item.Length == 0 || taken.Contains(entry.Item);

    private static void Search(ZDO record, ForageState s, ZDO post, ZDO workerZdo)
    {
        var cargo = FarmCargo.Unpack(s.Cargo);
        var at = workerZdo.GetPosition();
        // Never begin a new pick without room for it.
        if (FreeSlots(cargo) < 1) { BeginDeliver(record, s, post); return; }
        var span = ForageOutputs.Of(post);
        if (span == null || span.Chests.Count == 0)
        {
            // Cargo is retained until a legal destination exists.
            Wait(record, s, cargo.Count > 0 ? ForageWork.CargoRetained : ForageWork.NoChest, LongRetryTicks);
            return;
        }
        var area = ForageScan.Of(post);
        var taken = Taken(post);
        var skipped = ForageItems.Skipped(post);
        var now = Now;
        bool refused = false;
        ForageScan.Target pick = null;
        var best = float.PositiveInfinity;
        foreach (var t in area.Targets)
        {
            // Targets ForageScan reports as claimed against this worker, or as unreachable, are
            // skipped before any other check.
            if (ForageScan.Claimed(t.Id, s.Worker) || ForageScan.CantReach(t.Id)) continue;
            // Something no linked chest would take is not picked at all.
            if (!Wanted(taken, t.Entry)) { refused = true; continue; }
            var d = MiningDungeon.Distance(at, t.At);
            // The distance test comes before the record lookup, so readiness is only checked for
            // targets nearer than the best so far. With strict less-than, a tie keeps the first
            // target found.
            if (d >= best) continue;
            var node = ZDOMan.instance.GetZDO(t.Id);
            if (!ForageScan.Ready(node, t.Entry, now) || !ForageItems.Wants(node, t.Entry, skipped)) continue;
            pick = t; best = d;
        }
        if (pick == null)
        {
            // Anything already carried goes home.
            if (cargo.Count > 0) { BeginDeliver(record, s, post); return; }
            // Everything refused by the chest filters reads differently from an empty range.
            Wait(record, s,
                 (area.Problem ??
                  (refused && area.Targets.All(t => !Wanted(taken, t.Entry)) ? ForageWork.AllRefused :
                   area.Targets.Count == 0 && area.Skipped > 0 ? "Nothing to pick: everything in range is unticked on the Items tab" :
                   ForageWork.NothingLeft)),
                 LongRetryTicks);
            return;
        }
        var job = new ForageState.Job
        {
            Kind = pick.Entry.Kind, Target = pick.Id, Prefab = pick.Prefab,
            Center = pick.At,
            Spot = pick.At + Vector3.up * Hover,
            Name = pick.Entry.Name
        };
        // The target is claimed under this worker's id before the job is saved, and Let releases
        // it on every later exit through Wait or Done.
        ForageScan.Claim(pick.Id, s.Worker);
        s.Current = job; s.Phase = ForageState.Step.Travel;
        s.TravelUntil = Now + FlightBudget(at, job.Spot);
        s.RetryAt = 0;
        s.Status = job.Kind == ForageState.Task.Chest ? "Going to a dungeon chest"
                 : job.Kind == ForageState.Task.Sack ? "Going to break a guck sack"
                 : "Going to pick " + job.Name;
        ForageRecord.Save(record, s);
    }

    private static void Travel(ZDO record, ForageState s, ZDO post, ZDO workerZdo)
    {
        var job = s.Current;
        var target = ZDOMan.instance.GetZDO(job.Target);
        if (target == null)
        { Done(record, s, "That one is gone"); return; }
        // Dungeon chests have no scan entry. They count as done through their looted flag, and
        // everything else counts as done once it is no longer ready.
        var entry = job.Kind == ForageState.Task.Chest ? null : ForageScan.Of(job.Prefab);
        var done = job.Kind == ForageState.Task.Chest
            ? target.GetBool("fenvelor.forage.looted.v1", false)
            : !ForageScan.Ready(target, entry, Now);
        if (done)
        { Done(record, s, "Someone took the " + job.Name + " first"); return; }
        var at = workerZdo.GetPosition();
        // A loaded dungeon chest is approached from its interior standing spot.
        if (job.Kind == ForageState.Task.Chest &&
            MiningChests.Loaded(job.Target, job.Prefab, out var chest) &&
            MiningDungeon.Entrance(ZoneSystem.GetZone(job.Center), out var gate))
        {
            // A loaded chest counts as reached when the worker is near the chest and within 3 m of
            // the spot, a looser test than the usual 1.5 m.
            if (MiningChests.Near(at, chest) && (at - job.Spot).sqrMagnitude <= 9f) { Arrive(record, s, post); return; }
            MiningCrypt.Stand stand;
            // The stand point is computed inside a navigation Pass opened with true, and the pass
            // is disposed right after.
            using (new MiningCryptNavigation.Pass(true))
                stand = MiningCrypt.ChestStand(job.Target, chest, gate.LandInside);
            var standAt = stand == null ? job.Spot : stand.Point + Vector3.up * Hover;
            // Latch the stand as the new spot.
            if ((standAt - job.Spot).sqrMagnitude > 0.04f)
            { job.Spot = standAt; ForageRecord.Save(record, s); return; }
        }
        if ((at - job.Spot).sqrMagnitude <= ArriveSqr) { Arrive(record, s, post); return; }
        if (Now >= s.TravelUntil)
        {
            // The target is marked unreachable with the value 300, so later searches skip it while
            // that mark lasts.
            ForageScan.Unreachable(job.Target, 300f);
            Wait(record, s, ForageWork.FlightBlocked, RetryTicks, true);
        }
    }

    private static void Arrive(ZDO record, ForageState s, ZDO post)
    {
        var job = s.Current;
        s.Phase = ForageState.Step.Pick;
        // WorkUntil is set from the shrine's speed at arrival. ForagePick.Run handles the Pick
        // phase.
        job.WorkUntil = Now + PickTicks(post);
        s.Status = job.Kind == ForageState.Task.Chest ? "Opening the dungeon chest"
                 : job.Kind == ForageState.Task.Sack ? "Breaking a guck sack"
                 : "Picking " + job.Name;
        ForageRecord.Save(record, s);
    }

    // ----------------------------------------------------------------------- deliver

    internal static void BeginDeliver(ZDO record, ForageState s, ZDO post)
    {
        var span = ForageOutputs.Of(post);
        if (span == null || span.Chests.Count == 0)
        { Wait(record, s, ForageWork.CargoRetained, LongRetryTicks); return; }
        // Resuming from a "Storage full" wait, the candidates start past the chest it stopped on.
        var waiting = VaultHint.Means(s.Status, "Storage full");
        string refusal = null;
        int total = 0, dormant = 0;
        var filters = new List<HaulerFilter>();
        foreach (var link in span.Candidates(s.LastChest, waiting))
        {
            string problem = ForageOutputs.Validate(post, link, out var chest);
            // A chest that is not loaded but still has a storage record is chosen anyway. The
            // worker flies to the recorded position, and Deliver repeats the check there.
            if (problem == "Not loaded / missing" &&
                FarmStorage.Find(link.Position, 2f,
                    "fenvelor.storage.identity.v1", link.Chest, link.Prefab) != null)
            {
                s.DeliverLink = link;
                s.DeliverSpot = link.Position + Vector3.up * ChestHover;
                s.Phase = ForageState.Step.Deliver;
                s.RetryAt = 0;
                s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
                s.Status = "Bringing items to " + HaulerUI.ChestName(link);
                ForageRecord.Save(record, s);
                return;
            }
            // Only the first problem is kept for the final message. Later chests are still tried.
            if (problem != null) { refusal ??= problem; continue; }
            chest.Load();
            var chestRecord = chest.GetComponent<ZNetView>().GetZDO();
            if (!ForageDelivery.Plan(s, chestRecord, chest.GetInventory(),
                    out _, out _))
            {
                // Counts chests too full for the cargo, how many of them VaultHint reports as
                // unset, and their filters, which feed the final explanation.
                total++; if (VaultHint.Unset(chest)) dormant++;
                refusal ??= "Storage full";
                filters.Add(WorkerChestFilter.Read(chestRecord));
                continue;
            }
            s.DeliverLink = link;
            s.DeliverSpot = chest.transform.position + Vector3.up * ChestHover;
            s.Phase = ForageState.Step.Deliver;
            s.RetryAt = 0;
            s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
            s.Status = "Bringing items to " + HaulerUI.ChestName(link, chest);
            ForageRecord.Save(record, s);
            return;
        }
        // A filter-based explanation is tried only when every linked chest was reached and refused
        // and none was unset. Otherwise a plain Storage full or the first problem is shown.
        var barred = filters.Count == span.Chests.Count && dormant == 0
            ? MiningWork.Refused(FarmCargo.Unpack(s.Cargo), filters) : null;
        if (barred != null) { Wait(record, s, barred, LongRetryTicks); return; }
        Wait(record, s, refusal == null || refusal == "Storage full"
            ? VaultHint.Explain("Storage full", dormant, total) : refusal, LongRetryTicks);
    }

    private static void Deliver(ZDO record, ForageState s, ZDO post, ZDO workerZdo, ForageNetwork.Command c)
    {
        var link = s.DeliverLink;
        // A Deliver phase without a link drops back to Idle with no delay.
        if (link == null) { s.Phase = ForageState.Step.Idle; s.RetryAt = 0; ForageRecord.Save(record, s); return; }
        string problem = ForageOutputs.Validate(post, link, out var chest);
        if (problem == "Not loaded / missing" &&
            FarmStorage.Find(link.Position, 2f,
                "fenvelor.storage.identity.v1", link.Chest, link.Prefab) != null)
        {
            // Hard bound: the chest simply never loaded.
            if (Now >= s.TravelUntil) Wait(record, s, "The chest didn't load — items retained", RetryTicks);
            return;
        }
        if (problem != null) { Wait(record, s, problem + " — items retained", RetryTicks); return; }
        // Arrival uses distance to the chest.
        var reachSqr = (workerZdo.GetPosition() - chest.transform.position).sqrMagnitude;
        // Arrival is measured to the chest itself, 4 m, not to the hover spot.
        if (reachSqr > ChestArriveSqr)
        {
            var spot = chest.transform.position + Vector3.up * ChestHover;
            // If the chest has moved more than 0.5 m, the flight target is updated and saved
            // before the timeout is checked.
            if ((spot - s.DeliverSpot).sqrMagnitude > 0.25f)
            { s.DeliverSpot = spot; ForageRecord.Save(record, s); return; }
            if (Now >= s.TravelUntil) Wait(record, s, ForageWork.FlightBlocked + " — items retained", RetryTicks);
            return;
        }
        // The transfer is planned only on the machine that owns the chest. Other machines return
        // and try again on a later tick.
        if (!chest.IsOwner()) return;
        chest.Load();
        var chestRecord = chest.GetComponent<ZNetView>().GetZDO();
        if (!ForageDelivery.Plan(s, chestRecord, chest.GetInventory(),
                out var projected, out var remaining))
        {
            // Recording LastChest and waiting with no delay sets up the chain Idle, Search,
            // BeginDeliver, which sees the Storage full status and resumes past this chest.
            s.LastChest = link.Chest;
            Wait(record, s, VaultHint.Explain("Storage full",
                VaultHint.Unset(chestRecord) ? 1 : 0, 1), 0);
            return;
        }
        // The transfer is journalled as the chest inventory before and after, plus the cargo that
        // will remain, under a fresh operation id.
        var operation = Guid.NewGuid();
        var before = FarmCargo.InventoryBytes(chest.GetInventory());
        var after = FarmCargo.InventoryBytes(projected);
        var cargoAfter = FarmCargo.Pack(remaining);
        // If the chest's lock can't be taken until c.Until, only the status changes and the
        // Deliver phase stays.
        if (!WorkerResources.TryAcquire(chestRecord, s.Worker, operation, c.Until, true))
        { Status(record, s, "Chest busy — waiting"); return; }
        s.Operation = operation;
        s.PendingChest = link; s.Before = before; s.After = after; s.CargoAfter = cargoAfter;
        s.FilterRevision = WorkerChestFilter.Read(chestRecord)?.Revision ?? 0;
        s.Status = "Transfer pending";
        // The journal is saved before Settle runs. If settling is interrupted, the next tick finds
        // PendingChest in Deliver and Execute routes it back to Settle.
        ForageRecord.Save(record, s);
        ForageDelivery.Settle(record, s, c);
    }

    // Save only when the text actually changes.
    internal static void Status(ZDO record, ForageState s, string status)
    {
        if (s.Status == status) return;
        // Text is capped at 256 characters. The equality test above compares the uncapped text.
        s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
        ForageRecord.Save(record, s);
    }

    // --------------------------------------------------------------------- summon

    private static bool Access(ForageState s, ForageNetwork.Command c, out Player player)
    {
        player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // The command must come from a living player owned by the sending peer, whose id matches
        // the command, and who has access at the slot's anchor.
        return player && !player.IsDead() && player.GetOwner() == c.Peer &&
            player.GetPlayerID() == c.Player && FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
    }

    // The body is spawned before the offering is paid, so a failed spawn consumes nothing.
    private static void Summon(ZDO record, ForageState s, ForageNetwork.Command c)
    {
        // Summoning runs only for the local player on their own machine, standing within 6 m of
        // the anchor (36 squared).
        if (!CanSummon(s) || !Access(s, c, out var player) ||
            player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() ||
            ForageRecord.Post(s) == null || (s.Anchor - player.transform.position).sqrMagnitude > 36f) return;
        var post = ForageRecord.Post(s);
        if (ForageRecord.Living(post) >= ForageAttachment.WorkerSlots(post))
        {
            c.Feedback = "This shrine has no free Wildbringer slot. Your summoning stone was not used.";
            return;
        }
        var stone = player.GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab &&
                i.m_dropPrefab.name == "Fenvelor_ForageOffering" && i.m_stack > 0);
        if (stone == null)
        { c.Feedback = "You need a Wildbringer summoning stone in your inventory."; return; }
        var prefab = ZNetScene.instance.GetPrefab("Fenvelor_ForageSpirit");
        if (!prefab) return;
        GameObject body = null;
        bool inventoryChanged = false;
        var before = s.Serialize();
        try
        {
            // Bodies are spread by slot along x. ChestHover (1.5) is reused as the offset: slot 0
            // goes to -1.35, slot 1 to -0.45, slot 2 to 0.45, slot 3 to 1.35, then 1.5 up and 0.8
            // along z. Slot 4 repeats slot 0's position.
            body = UnityEngine.Object.Instantiate(prefab, s.Anchor + new Vector3(((s.Slot % 4) - ForageWork.ChestHover) * 0.9f,
                ForageWork.ChestHover, 0.8f), Quaternion.identity);
            var view = body.GetComponent<ZNetView>();
            var creature = body.GetComponent<Character>();
            // The body must be valid and owned here, and so must the record. Otherwise the
            // exception sends control to the rollback below before any payment.
            if (!view || !view.IsValid() || !view.IsOwner() || !creature || record.GetOwner() != ZNet.GetUID())
                throw new InvalidOperationException("Wildbringer spawn authority unavailable");
            // The requesting command's id becomes the worker identity, and that identity is
            // written onto the body below.
            s.Worker = c.Request;
            s.ClearTransaction();
            s.ResetWork();
            s.LastPosition = body.transform.position;
            // Newer than every other slot on this shrine.
            var latest = ForageRecord.Slots(post)
                .Select(ForageRecord.Peek).Where(other => other != null)
                .Select(other => other.SummonedAt).DefaultIfEmpty(0).Max();
            // SummonedAt is at least Now and at least one tick past every other slot's value. The
            // +1 is skipped at DateTime.MaxValue.Ticks so it can't overflow.
            s.SummonedAt = Math.Max(Now, latest < DateTime.MaxValue.Ticks ? latest + 1 : latest);
            var zdo = view.GetZDO();
            zdo.Set("fenvelor.forage.worker.v1", s.Worker.ToString("N"));
            zdo.Set("fenvelor.forage.slot.v1", s.SlotIdentity.ToString("N"));
            zdo.Set("fenvelor.forage.anchor.v1", s.Anchor);
            zdo.Set("fenvelor.forage.index.v1", s.Slot);
            creature.SetTamed(true);
            creature.SetMaxHealth(60f);
            creature.SetHealth(60f);
            // Link the live body before the record is saved.
            record.SetConnection(ZDOExtraData.ConnectionType.Target, zdo.m_uid);
            ForageRecord.Save(record, s);
            inventoryChanged = true;
            // From this point a failure leaves the summon in place. If removal fails, the flag is
            // cleared so the catch block rolls back.
            if (!player.GetInventory().RemoveItem(stone, 1))
            {
                inventoryChanged = false;
                throw new InvalidOperationException("Offering unavailable at payment");
            }
            c.Feedback = "Wildbringer " + (s.Slot + 1) + " summoned. One summoning stone used." +
                (ForagePost.SetupGap(post) == null ? "" : " Link a chest with the command wand, then turn Work on.");
        }
        catch
        {
            // Once the stone is paid, the summon stands.
            if (!inventoryChanged)
            {
                // Rollback restores the serialized state from before the attempt and unlinks the
                // body. It carries the current Revision onto the restored copy, then destroys the
                // body only if this machine owns it.
                record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
                var restored = ForageState.Read(before);
                restored.Revision = s.Revision;
                ForageRecord.Save(record, restored);
                if (body && body.GetComponent<ZNetView>().IsOwner())
                    ZNetScene.instance.Destroy(body);
            }
            // The exception is rethrown in both cases, so callers still see the failure.
            throw;
        }
    }

    // Drops recovered cargo one stack at a time. Each drop is journalled under the operation id, so a
    // repeated tick recognises a drop that already happened.
    private static void RecoverDrop(ZDO record, ForageState s)
    {
        Let(s); s.Current = null; s.DeliverLink = null;
        if (s.Phase == ForageState.Step.Dropping)
        {
            // In Dropping, the record's Target connection points at the dropped item. A match
            // between its journal key and the operation id proves the drop already happened.
            var writer = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            if (writer == null || writer.GetString(DropKey, "") != s.Operation.ToString("N"))
            { Status(record, s, "Recovery drop outcome unresolved; journal retained"); return; }
            FinishDrop(record, s); return;
        }
        // Held items are merged into Cargo, so recovery drops both together.
        var items = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
        if (items.Count == 0)
        {
            s.Phase = ForageState.Step.Dead; s.Status = "Vacant — offer to replace";
            ForageRecord.Save(record, s);
            return;
        }
        s.Cargo = FarmCargo.Pack(items); s.Held = Array.Empty<byte>();
        // Each pass drops only the first stack. CargoAfter holds the rest, so three stacks take
        // three passes before the worker becomes Dead.
        s.CargoAfter = FarmCargo.Pack(items.Skip(1).ToList());
        s.Operation = Guid.NewGuid(); s.Phase = ForageState.Step.Dropping; s.Status = "Recovering items";
        // The journal is saved with the connection cleared before the drop. A crash before tagging
        // then leaves an unresolved status instead of a second drop.
        record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
        ForageRecord.Save(record, s);
        var drop = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack,
            s.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
        // A drop not owned here can't be tagged, so the exception leaves the Dropping journal
        // saved for the next pass to check.
        if (!drop || !drop.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Recovery drop outcome unavailable");
        var dropZdo = drop.GetComponent<ZNetView>().GetZDO();
        dropZdo.Set(DropKey, s.Operation.ToString("N"));
        record.SetConnection(ZDOExtraData.ConnectionType.Target, dropZdo.m_uid);
        FinishDrop(record, s);
    }

    private static void FinishDrop(ZDO record, ForageState s)
    { s.Cargo = s.CargoAfter; s.ClearTransaction(); s.Phase = FarmCargo.Empty(s.Cargo) ? ForageState.Step.Dead : ForageState.Step.Recover;
        s.Status = s.Phase == ForageState.Step.Dead ? "Vacant — offer to replace" : "Recovering items"; ForageRecord.Save(record, s); }
}
