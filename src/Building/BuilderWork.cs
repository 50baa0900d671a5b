using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Upkeep;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Building;

// WHY: The working state machine. Builder work turns into decisions here: which plan to build, where to fetch from,
// when to bring materials home and how to settle a delivery. A scan never takes more than 24 plans, and a plan that
// cannot be worked is released and left to another Stonelayer rather than retried in place.
internal static class BuilderWork
{
    internal const string DropKey = "fenvelor.builder.drop.v1";
    internal const string PlacedKey = "fenvelor.builder.placed.v1";
    internal const string BuiltAtKey = "rb_builder_built_at";
    /// <summary>
    /// Compared with squared distances: 2.25 is 1.5 units to a plan spot, 16 is 4 units to a chest.
    /// </summary>
    internal const float ArriveSqr = 2.25f;
    internal const float ChestArriveSqr = 16f;
    internal const float BuildSeconds = 3f;
    /// <summary>
    /// Same ticks as BuildTicks, ten million per second: 2 seconds, and 5 seconds for
    /// LongRetryTicks.
    /// </summary>
    internal static readonly long RetryTicks = 20000000L;
    internal static readonly long LongRetryTicks = 50000000L;
    internal const float HoldMargin = 20f;
    internal const int Considered = 24;
    internal const string NoPlans = "No plans to build";
    internal const string NoChest = "Link a chest with the command wand";
    internal const string NeedStart = "Plans need materials: ";
    internal const string NeedEnd = " — put some in a linked chest";
    internal const string FlightBlocked = "Flight path blocked";
    internal const string CargoRetained = "No chest linked — materials retained";
    internal const string Under = "Waiting for the pieces under the plans";
    internal const string Unsupported = "Plans with nothing holding them up";
    internal const string StationStart = "Plans need a ";
    internal const string Warded = "A ward blocks the plans";
    internal const string Barred = "Plans where building isn't allowed";
    internal const string Others = "Other Stonelayers have the rest";
    internal static long Now => BuilderNetwork.Now;

    // WHY: Speed divides the time to build — the upgrade has to change the outcome or the station table lies.
    internal static long BuildTicks(ZDO post) => (long)(BuildSeconds / BuilderAttachment.Speed(post) * 1e7f);

    internal static string Need(IEnumerable<BuilderNeeds.Need> needs) => NeedStart + BuilderNeeds.Describe(needs) + NeedEnd;

    /// <summary>
    /// Null becomes an empty string. Longer names are cut to 64 characters.
    /// </summary>
    internal static string Short(string name) => name?.Length > 64 ? name.Substring(0, 64) : name ?? "";

    // WHY: Only a vacant slot or a corpse accepts a fresh contract, and never with something to return.
    internal static bool CanSummon(BuilderState? s)
    {
        // A null state never accepts a summon.
        return s is { Phase: BuilderState.Step.Dead or BuilderState.Step.Vacant } &&
               FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held) && !s.Pending;
    }

    // WHY: Flight time for the distance plus a margin, with a floor — far enough to get there, short enough to give
    //      up and come home when something sits between.
    internal static long FlightBudget(Vector3 from, Vector3 to) =>
        (long)(Mathf.Max(30f, Vector3.Distance(from, to) / 2f + HoldMargin) * 1e7f);

    // WHY: Stay inside the satchel.
    internal static int FreeSlots(List<ItemDrop.ItemData> cargo) => Math.Max(0, 10 - cargo.Count);

    // WHY: Work that is off holds an idle working Builder still. A Builder with work in hand keeps it.
    internal static bool Rests(BuilderState s, bool workOff) =>
        workOff && s.Living && !s.CurrentAction;

    internal static bool FlightToLetGo(BuilderState s) => s.Phase == BuilderState.Step.Travel && s.Current != null;

    // WHY: A changed radius can leave a job outside the shrine's reach; the margin keeps the edge from flickering.
    internal static bool OutsideRadius(BuilderState.Job? job, ZDO? post) =>
        job != null && post != null &&
        !BuilderPost.Inside(post.GetPosition(), job.Center, BuilderPost.Radius(post) + HoldMargin);

    internal static void Execute(ZDO record, BuilderNetwork.Command c)
    {
        // WHY: Shrine edits never touch the worker's record.
        if (BuilderNetwork.IsPostAction(c.Action)) { BuilderOutputs.Edit(record, c); return; }
        var s = BuilderRecord.Read(record);
        if (s == null) return;
        // WHY: A live spirit matching this Stonelayer's identity is enough to repair the lost shrine-side link.
        ZDOID worker = record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // The link is restored only for a spirit of the builder prefab whose stored worker id
        // equals this record's Worker.
        if (worker == ZDOID.None && c.Worker != ZDOID.None && ZDOMan.instance.GetZDO(c.Worker) is { } living &&
            living.GetPrefab() == "Fenvelor_BuilderSpirit".GetStableHashCode() && living.GetString("fenvelor.builder.worker.v1", "") == s.Worker.ToString("N"))
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, living.m_uid);
        // WHY: Disabled work stops a flight and holds an idle Stonelayer at the shrine.
        if (c.Action == BuilderNetwork.Action.Work && !c.Gone && !s.Pending &&
            Rests(s, PostWork.Disabled(BuilderRecord.Post(s))))
        {
            if (FlightToLetGo(s))
                Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
            return;
        }
        if (c.Action == BuilderNetwork.Action.Summon) { Summon(record, s, c); return; }
        if (c.Action == BuilderNetwork.Action.Open || c.Action == BuilderNetwork.Action.Close ||
            c.Action == BuilderNetwork.Action.Take || c.Action == BuilderNetwork.Action.Put)
        { BuilderInventory.Execute(record, s, c); return; }
        // Only Work and Retire reach the work steps; every other action ends here.
        if (c.Action != BuilderNetwork.Action.Work && c.Action != BuilderNetwork.Action.Retire) return;
        // Unfinished transactions resume before anything else, including a gone worker, so a
        // recorded spend, delivery or fetch is settled rather than lost.
        if (s.Phase == BuilderState.Step.Placing) { Place(record, s); return; }
        if (s.Phase == BuilderState.Step.Deliver && s.PendingChest != null) { BuilderDelivery.Settle(record, s, c); return; }
        if (s.FetchPending) { BuilderSupply.Take(record, s, c); return; }
        if (s.Phase == BuilderState.Step.Exchange) { BuilderInventory.Settle(record, s, false); return; }
        if (s.Phase == BuilderState.Step.Recover || s.Phase == BuilderState.Step.Dropping) { RecoverDrop(record, s); return; }

        // WHY: A corpse or despawn ends the life — let the plan go back to the pool at once rather than waiting the
        //      full claim expiry.
        if (c.Gone)
        {
            Let(s);
            s.Current = null;
            s.DeliverLink = null;
            var view = FarmRecoveryRecord.Instance<BuilderSpirit>(BuilderRecord.Worker(record, s));
            // WHY: Only destroy what we own; the carried goods are recovered at the last place the spirit stood.
            if ((bool)view && view.View.IsOwner())
            {
                // The position is taken and the record saved before the spirit is destroyed, so
                // recovery drops where it last stood.
                s.LastPosition = view.transform.position;
                s.Phase = BuilderState.Step.Recover;
                s.Status = "Recovering items";
                BuilderRecord.Save(record, s);
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            // WHY: Not in this scene. A worker that is missing or dead has its carried goods recovered; a living one
            //      is left as it is, to try again next tick.
            var carried = BuilderRecord.Worker(record, s);
            // A missing health value is read as 60, the health a summoned spirit is given, so a
            // worker with no stored health counts as living.
            if (carried != null && carried.GetFloat(ZDOVars.s_health, 60f) > 0f) return;
            s.Phase = BuilderState.Step.Recover;
            s.Status = "Recovering items";
            BuilderRecord.Save(record, s);
            return;
        }

        var post = BuilderRecord.Post(s);
        var workerZdo = BuilderRecord.Worker(record, s);
        // Nothing runs without a living state, a shrine and a worker record.
        if (!s.Living || post == null || workerZdo == null) return;
        s.LastPosition = workerZdo.GetPosition();
        // WHY: While someone has the worker's inventory open, no work moves.
        if (FarmWorkerInventory.IsOpen(record, Now)) return;
        if (s.Phase == BuilderState.Step.Fetch && s.Current is { Kind: BuilderState.Task.Fetch }) { BuilderSupply.Take(record, s, c); return; }
        // WHY: A job left outside a changed radius is dropped and the Stonelayer comes back.
        if ((s.Phase == BuilderState.Step.Travel || s.Phase == BuilderState.Step.Build) && OutsideRadius(s.Current, post)) { Wait(record, s, "Outside the new work radius — coming back", 0L); return; }
        switch (s.Phase)
        {
            case BuilderState.Step.Idle: Idle(record, s, post); break;
            case BuilderState.Step.Search: Search(record, s, post, workerZdo); break;
            case BuilderState.Step.Travel: Travel(record, s, workerZdo); break;
            case BuilderState.Step.Build: Build(record, s); break;
            case BuilderState.Step.Deliver: Deliver(record, s, post, workerZdo, c); break;
            // Any other phase reaching here has its work reset.
            default: s.ResetWork(); BuilderRecord.Save(record, s); break;
        }
    }

    // WHY: Give the plan back the moment we stop walking to it, so the next runner is not blocked by the claim.
    private static void Let(BuilderState s)
    {
        if (s.Current != null) BuilderScan.Release(s.Current.Target, s.Worker);
    }

    internal static void Wait(ZDO record, BuilderState s, string status, long delay, bool hold = false)
    {
        Let(s);
        s.Current = null;
        s.DeliverLink = null;
        s.Phase = BuilderState.Step.Idle;
        s.Status = status;
        s.RetryAt = Now + delay;
        // With hold, TravelUntil is set to the same moment as RetryAt; otherwise it is cleared.
        s.TravelUntil = hold ? Now + delay : 0L;
        BuilderRecord.Save(record, s);
    }

    internal static void Done(ZDO record, BuilderState s, string status)
    {
        Let(s);
        s.Current = null;
        // RetryAt is cleared and the phase goes straight to Search, so the next plan is sought on
        // the next tick without passing through Idle.
        s.RetryAt = 0L;
        s.Phase = BuilderState.Step.Search;
        s.Status = status;
        BuilderRecord.Save(record, s);
    }

    // WHY: An unchanged status is not saved again. The text is bounded so the packed record keeps its size.
    internal static void Status(ZDO record, BuilderState s, string status)
    {
        if (s.Status == status) return;
        // Longer text is cut to 256 characters.
        s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
        BuilderRecord.Save(record, s);
    }

    private static void Idle(ZDO record, BuilderState s, ZDO post)
    {
        if (Now < s.RetryAt) return;
        // WHY: Stand at the shrine and say why.
        if (PostWork.Disabled(post)) { Wait(record, s, "Work disabled - idle at shrine", RetryTicks); return; }
        s.Phase = BuilderState.Step.Search;
        s.Status = "Looking for plans";
        BuilderRecord.Save(record, s);
    }

    // WHY: The decision point, on whichever machine owns the record, so no choice depends on who is looking.
    private static void Search(ZDO record, BuilderState s, ZDO post, ZDO workerZdo)
    {
        var cargo = FarmCargo.Unpack(s.Cargo);
        var from = workerZdo.GetPosition();
        var area = BuilderScan.Of(post);
        // Only plans not claimed by another worker, not marked unreachable and still present are
        // kept. They are nearest first from the worker, at most Considered of them.
        var ready = BuilderScan.Order(area.Ready.Where(p => !BuilderScan.Claimed(p.Target, s.Worker) && !BuilderScan.CantReach(p.Target) && BuilderScan.StillThere(p)), from).Take(Considered).ToList();
        if (ready.Count == 0) { Nothing(record, s, post, area, cargo); return; }

        // WHY: A plan that can be built now comes first — no point fetching materials for one further away.
        var buildable = ready.FirstOrDefault(p => BuilderNeeds.Missing(p.Needs, cargo).Count == 0);
        if (buildable != null) { Go(record, s, post, buildable, from); return; }

        var chest = BuilderOutputs.Of(post);
        if (chest == null || chest.Chests.Count == 0) { Wait(record, s, NoChest, LongRetryTicks); return; }
        // WHY: Totals across the linked chests decide whether a plan's needs are covered.
        var stock = BuilderSupply.Stock(post, out var awaited);
        var wants = new Dictionary<string, int>();
        bool blocked = false;
        foreach (var plan in ready)
        {
            var missing = BuilderNeeds.Missing(plan.Needs, cargo);
            var stocked = missing.Where(n => !stock.TryGetValue(n.Item, out var h) || h.Count < n.Amount).ToList();
            if (stocked.Count > 0)
            {
                foreach (var n in stocked)
                {
                    // Each item keeps the largest shortfall of any single plan, not the sum. Plans
                    // short 3 and 5 of one item report 5.
                    wants[n.Item] = Math.Max(wants.TryGetValue(n.Item, out var w) ? w : 0, n.Amount - (stock.TryGetValue(n.Item, out var h) ? h.Count : 0));
                }
                continue;
            }
            // Every missing item is covered by stock at this point, so the lookup has its key. A
            // null holder for every item counts as a chest in use.
            var holder = missing.Select(n => stock[n.Item].First).FirstOrDefault(l => l != null);
            if (holder == null) blocked = true;
            // WHY: On a full satchel the materials have to come home before anything new can be fetched.
            else if (FreeSlots(cargo) == 0 && missing.Any(n => BuilderNeeds.Held(cargo, n.Item) == 0)) { BeginDeliver(record, s, post); return; }
            else { Fetch(record, s, post, plan, holder, missing, ready, cargo, from); return; }
        }
        // Shortages are named first, then a chest in use, then a chest still loading. Ordinal
        // sorting keeps the message text the same on every machine.
        Wait(record, s, wants.Count > 0 ? Need(wants.OrderBy(l => l.Key, StringComparer.Ordinal).Select(l => new BuilderNeeds.Need { Item = l.Key, Amount = l.Value })) : blocked ? "Waiting for a linked chest (in use)" : awaited ? "Waiting for a linked chest to load" : NoPlans, LongRetryTicks);
    }

    // WHY: A plan with no landing spot counts against that plan and is not retried in place.
    private static void Go(ZDO record, BuilderState s, ZDO post, BuilderScan.Plan plan, Vector3 from)
    {
        if (!UpkeepFlight.Spot(plan.Thing.Model ? plan.Thing.Model : plan.Thing.gameObject, from, out var spot))
        {
            BuilderScan.Unreachable(plan.Target);
            Wait(record, s, FlightBlocked, RetryTicks, true);
            return;
        }
        BuilderScan.Claim(plan.Target, s.Worker);
        var job = new BuilderState.Job { Operation = Guid.NewGuid(), Kind = BuilderState.Task.Build, Target = plan.Target, Center = plan.At, Rotation = plan.Thing.transform.rotation, Piece = plan.Piece, Name = plan.Name, Spot = spot };
        s.Current = job;
        s.Phase = BuilderState.Step.Travel;
        // WHY: More than the straight line — a path winds, and a Stonelayer that arrives is never charged for it.
        s.TravelUntil = Now + FlightBudget(from, spot);
        s.Status = "Going to build a " + plan.Name;
        BuilderRecord.Save(record, s);
    }

    private static void Fetch(ZDO record, BuilderState s, ZDO post, BuilderScan.Plan plan, FarmStorageState.Link chest, List<BuilderNeeds.Need> missing, List<BuilderScan.Plan> ready, List<ItemDrop.ItemData> cargo, Vector3 from)
    {
        // WHY: One trip to the chest also gathers what the next few ready plans need, less what is already carried.
        var gather = new Dictionary<string, int>();
        // Besides this plan, at most the next 12 ready plans add to the gather list.
        foreach (var candidate in ready.Where(p => p != plan).Take(12))
            foreach (var n in candidate.Needs)
                gather[n.Item] = (gather.TryGetValue(n.Item, out var w) ? w : 0) + n.Amount;
        // Carried stock beyond this plan's own needs is deducted from the extra gathering.
        // Carrying 10 of an item the plan needs 4 of, with others wanting 8, asks for 8 − (10 − 4)
        // = 2 more.
        var wants = gather
            .Select(a => new BuilderNeeds.Need { Item = a.Key, Amount = a.Value - Math.Max(0, BuilderNeeds.Held(cargo, a.Key) - plan.Needs.Where(n => n.Item == a.Key).Sum(n => n.Amount)) })
            .Where(n => n.Amount > 0);
        var origin = FarmStorage.Resolve(chest);
        if (!UpkeepFlight.Spot(origin ? origin.gameObject : null, from, out var spot))
        {
            BuilderScan.Unreachable(chest.Hint);
            Wait(record, s, FlightBlocked, RetryTicks, true);
            return;
        }
        BuilderScan.Claim(plan.Target, s.Worker);
        var job = new BuilderState.Job { Operation = Guid.NewGuid(), Kind = BuilderState.Task.Fetch, Target = plan.Target, Piece = plan.Piece, Name = plan.Name, Chest = chest, Center = chest.Position, Spot = spot, Want = BuilderSupply.PackWant(BuilderSupply.Merge(missing, wants)) };
        s.Current = job;
        s.Phase = BuilderState.Step.Travel;
        s.TravelUntil = Now + FlightBudget(from, spot);
        s.Status = "Fetching materials from " + HaulerUI.ChestName(chest);
        BuilderRecord.Save(record, s);
    }

    private static void Nothing(ZDO record, BuilderState s, ZDO post, BuilderScan.Area area, List<ItemDrop.ItemData> cargo)
    {
        // WHY: Materials no remaining plan uses go home, but only when there is a chest to take them.
        int chests = BuilderOutputs.Of(post)?.Chests.Count ?? 0;
        if (cargo.Count > 0 && chests > 0 && !area.Ready.Any(p => p.Needs.Any(n => BuilderNeeds.Held(cargo, n.Item) > 0)))
        {
            BeginDeliver(record, s, post);
            return;
        }
        string reason = area.Total == 0 ? NoPlans
            : area.Ready.Count > 0 ? (area.Ready.Any(p => BuilderScan.CantReach(p.Target)) ? FlightBlocked : Others)
            : area.Stations.Count > 0 ? StationStart + string.Join(" or ", area.Stations) + " in range"
            : area.Under > 0 ? Under
            : area.Unsupported > 0 ? Unsupported
            : area.Warded > 0 ? Warded
            : area.Barred > 0 ? Barred
            : NoPlans;
        Wait(record, s, reason, LongRetryTicks);
    }

    // WHY: Only a loaded plan that still has its model is accepted as a build in progress.
    internal static BuildPlan? Plan(BuilderState.Job? job)
    {
        var zdo = job == null ? null : ZDOMan.instance.GetZDO(job.Target);
        var plan = zdo == null ? null : FarmRecoveryRecord.Instance<BuildPlan>(zdo);
        return plan && plan.Model ? plan : null;
    }

    private static void Travel(ZDO record, BuilderState s, ZDO workerZdo)
    {
        var job = s.Current;
        if (job.Kind == BuilderState.Task.Build && !Plan(job)) { Done(record, s, "That plan is gone or not loaded here"); return; }
        // Arrival is looser at a chest (4 units) than at a plan spot (1.5 units).
        if ((workerZdo.GetPosition() - job.Spot).sqrMagnitude <= (job.Kind == BuilderState.Task.Fetch ? ChestArriveSqr : ArriveSqr))
        {
            if (job.Kind == BuilderState.Task.Fetch)
            {
                s.Phase = BuilderState.Step.Fetch;
                s.Status = "Taking materials from " + HaulerUI.ChestName(job.Chest);
            }
            else
            {
                s.Phase = BuilderState.Step.Build;
                job.WorkUntil = Now + BuildTicks(BuilderRecord.Post(s));
                s.Status = "Building a " + job.Name;
            }
            BuilderRecord.Save(record, s);
            return;
        }
        // WHY: Out of flight time — whatever it was flying to is marked unreachable for a while.
        if (Now >= s.TravelUntil)
        {
            BuilderScan.Unreachable(job.Kind == BuilderState.Task.Fetch ? job.Chest.Hint : job.Target);
            Wait(record, s, FlightBlocked, RetryTicks, true);
        }
    }

    private static void Build(ZDO record, BuilderState s)
    {
        var job = s.Current;
        if (Now < job.WorkUntil) return;
        var plan = Plan(job);
        if (!plan) { Done(record, s, "That plan is gone or not loaded here"); return; }
        // On a machine that does not own the plan, the step waits with its state unchanged.
        if (!plan.View.IsOwner()) return;
        if (PlanSupport.Needs(plan.Template) && !PlanSupport.Stands(plan.Template, PlanSupport.Measure(plan.transform, plan.Colliders, plan.Template, false, plan)))
        { Done(record, s, "Waiting for the pieces under it"); return; }
        string station = BuilderNeeds.MissingStation(plan.Piece, plan.transform.position);
        if (station != null) { Done(record, s, "Needs a " + station + " in range"); return; }
        if (plan.Creator != 0L && !FarmSettingsNetwork.HasAccess(plan.transform.position, plan.Creator)) { Done(record, s, Warded); return; }
        if (Location.IsInsideNoBuildLocation(plan.transform.position)) { Done(record, s, Barred); return; }
        // When the cargo cannot cover the piece, the plan is let go and the search runs again.
        if (!BuilderNeeds.Spend(FarmCargo.Unpack(s.Cargo), BuilderNeeds.Of(plan.Piece), out var left))
        { Done(record, s, "Short of materials — fetching more"); return; }
        // WHY: The spend is recorded before the piece is placed, so a repeated placing step finds the piece by its operation.
        s.Operation = Guid.NewGuid();
        s.CargoAfter = FarmCargo.Pack(left);
        job.Center = plan.transform.position;
        job.Rotation = plan.transform.rotation;
        job.Piece = plan.PieceHash;
        s.Phase = BuilderState.Step.Placing;
        s.Status = "Building a " + job.Name;
        BuilderRecord.Save(record, s);
        Place(record, s);
    }

    private static void Place(ZDO record, BuilderState s)
    {
        var job = s.Current;
        var plan = Plan(job);
        var found = new List<ZDO>();
        // A non-default census result leaves the record in Placing without other changes, so the
        // same step runs again on a later tick.
        if (FarmCensus.CollectPrefab(job.Center, 2f, job.Piece, found) != default)
        {
            Status(record, s, "Building — waiting for the area to load");
            return;
        }
        // The piece stamped with this operation decides the outcome. Finding it means an earlier
        // run already placed it, so nothing is placed again.
        ZDO placed = FarmStorage.FindInRecords(found, PlacedKey, s.Operation, job.Piece);
        if (placed == null)
        {
            // The plan is gone and no stamped piece exists. The transaction is dropped and Cargo
            // keeps its old value, so nothing is spent.
            if (!plan)
            {
                s.ClearTransaction();
                Done(record, s, "That plan is gone");
                return;
            }
            if (!plan.View.IsOwner()) return;
            var piece = BuilderPlace.Piece(plan, s.Operation);
            if (!piece)
            {
                s.ClearTransaction();
                BuilderScan.Unreachable(job.Target);
                Done(record, s, "The game refused that piece");
                return;
            }
            placed = piece.GetComponent<ZNetView>().GetZDO();
        }
        if (plan)
        {
            if (!plan.View.IsOwner())
            {
                Status(record, s, "Building — waiting for the plan's owner");
                return;
            }
            ZNetScene.instance.Destroy(plan.gameObject);
        }
        // Cargo takes the post-spend value only once a placed piece exists and the plan object has
        // been handled.
        s.Cargo = s.CargoAfter;
        s.Built++;
        s.LastTarget = placed.m_uid;
        s.ClearTransaction();
        Done(record, s, "Built a " + job.Name);
    }

    internal static void BeginDeliver(ZDO record, BuilderState s, ZDO post)
    {
        var outputs = BuilderOutputs.Of(post);
        if (outputs == null || outputs.Chests.Count == 0) { Wait(record, s, CargoRetained, LongRetryTicks); return; }
        bool wasFull = VaultHint.Means(s.Status, "Storage full");
        string? reason = null;
        int full = 0;
        int unset = 0;
        var filters = new List<HaulerFilter>();
        foreach (var link in outputs.Candidates(s.LastChest, wasFull))
        {
            var problem = BuilderOutputs.Validate(post, link, out var container);
            if (problem != null)
            {
                // The first problem met is the one reported; later chests do not overwrite it.
                reason ??= problem;
                continue;
            }
            container.Load();
            var zdo = container.GetComponent<ZNetView>().GetZDO();
            if (!BuilderDelivery.Plan(s, zdo, container.GetInventory(), out _, out _))
            {
                full++;
                if (VaultHint.Unset(container)) unset++;
                reason ??= "Storage full";
                filters.Add(WorkerChestFilter.Read(zdo));
            }
            else if (!UpkeepFlight.Spot(container.gameObject, s.LastPosition, out s.DeliverSpot))
            {
                reason ??= FlightBlocked;
            }
            else
            {
                s.DeliverLink = link;
                s.Phase = BuilderState.Step.Deliver;
                s.RetryAt = 0L;
                s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
                s.Status = "Returning materials to " + HaulerUI.ChestName(link, container);
                BuilderRecord.Save(record, s);
                return;
            }
        }
        // WHY: When every chest's filter turns the cargo away, say which items are refused rather than "full".
        var refused = filters.Count == outputs.Chests.Count && unset == 0 ? MiningWork.Refused(FarmCargo.Unpack(s.Cargo), filters) : null;
        if (refused != null) { Wait(record, s, refused, LongRetryTicks); return; }
        // No problem, or only full chests, gives the storage-full explanation with its unset and
        // full counts.
        Wait(record, s, reason == null || reason == "Storage full" ? VaultHint.Explain("Storage full", unset, full) : reason, LongRetryTicks);
    }

    private static void Deliver(ZDO record, BuilderState s, ZDO post, ZDO workerZdo, BuilderNetwork.Command c)
    {
        var link = s.DeliverLink;
        // Without a delivery link there is nothing to fly to, so the Stonelayer drops back to Idle
        // with no wait.
        if (link == null)
        {
            s.Phase = BuilderState.Step.Idle;
            s.RetryAt = 0L;
            BuilderRecord.Save(record, s);
            return;
        }
        var problem = BuilderOutputs.Validate(post, link, out var chest);
        if (problem != null) { Wait(record, s, problem + " — materials retained", RetryTicks); return; }
        if ((workerZdo.GetPosition() - chest.transform.position).sqrMagnitude > ChestArriveSqr)
        {
            if (Now >= s.TravelUntil) Wait(record, s, "Flight path blocked — materials retained", RetryTicks);
            return;
        }
        if (!chest.IsOwner()) return;
        chest.Load();
        var zdo = chest.GetComponent<ZNetView>().GetZDO();
        if (!BuilderDelivery.Plan(s, zdo, chest.GetInventory(), out var after, out var left))
        {
            // The chest that turned the cargo away is remembered and handed to the candidate
            // choice. The zero delay lets a new delivery be planned on the next tick.
            s.LastChest = link.Chest;
            Wait(record, s, VaultHint.Explain("Storage full", VaultHint.Unset(zdo) ? 1 : 0, 1), 0L);
            return;
        }
        // WHY: The chest is reserved and both sides of the transfer are recorded before anything moves.
        var operation = Guid.NewGuid();
        // Both inventory snapshots and the packed leftover are taken before the chest is reserved.
        // A failed reservation changes only the status and retries on a later tick.
        byte[] before = FarmCargo.InventoryBytes(chest.GetInventory());
        byte[] afterBytes = FarmCargo.InventoryBytes(after);
        byte[] cargoAfter = FarmCargo.Pack(left);
        if (!WorkerResources.TryAcquire(zdo, s.Worker, operation, c.Until, true))
        {
            Status(record, s, "Chest busy — waiting");
            return;
        }
        s.Operation = operation;
        s.PendingChest = link;
        s.Before = before;
        s.After = afterBytes;
        s.CargoAfter = cargoAfter;
        s.FilterRevision = WorkerChestFilter.Read(zdo)?.Revision ?? 0L;
        s.Status = "Transfer pending";
        BuilderRecord.Save(record, s);
        BuilderDelivery.Settle(record, s, c);
    }

    // WHY: The asking character must be alive, owned by the asking peer, be the named player and have access at the shrine.
    private static bool Access(BuilderState s, BuilderNetwork.Command c, out Player player)
    {
        player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        return player && !player.IsDead() && player.GetOwner() == c.Peer && player.GetPlayerID() == c.Player &&
               FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
    }

    // WHY: The summoner's own machine spawns the spirit and spends the stone; a failure before the record is saved
    //      puts the record back and removes the spawned spirit.
    private static void Summon(ZDO record, BuilderState s, BuilderNetwork.Command c)
    {
        // The summon runs only on the summoner's own machine, for the local player, with a shrine
        // present and within 6 units of the anchor (36 = 6²).
        if (!CanSummon(s) || !Access(s, c, out var player) || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() ||
            BuilderRecord.Post(s) == null || (s.Anchor - player.transform.position).sqrMagnitude > 36f)
            return;
        var post = BuilderRecord.Post(s);
        if (BuilderRecord.Living(post) >= BuilderAttachment.WorkerSlots(post))
        {
            c.Feedback = "This shrine has no free Stonelayer slot. Your summoning stone was not used.";
            return;
        }
        var offering = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_BuilderOffering" && i.m_stack > 0);
        if (offering == null)
        {
            c.Feedback = "You need a Stonelayer summoning stone in your inventory.";
            return;
        }
        var prefab = ZNetScene.instance.GetPrefab("Fenvelor_BuilderSpirit");
        if (!prefab) return;
        GameObject? spawned = null;
        bool saved = false;
        byte[] before = s.Serialize();
        try
        {
            // Spirits stand 0.9 apart by slot: slot 0 at −1.35, slot 3 at +1.35, lifted 1.5 and
            // set 0.8 forward of the anchor.
            spawned = UnityEngine.Object.Instantiate(prefab, s.Anchor + new Vector3((s.Slot - 1.5f) * 0.9f, 1.5f, 0.8f), Quaternion.identity);
            var view = spawned.GetComponent<ZNetView>();
            var character = spawned.GetComponent<Character>();
            if (!view || !view.IsValid() || !view.IsOwner() || !character || record.GetOwner() != ZNet.GetUID())
                throw new InvalidOperationException("Stonelayer spawn authority unavailable");
            s.Worker = c.Request;
            s.ClearTransaction();
            s.ResetWork();
            s.LastPosition = spawned.transform.position;
            long latest = BuilderRecord.Slots(post).Select(z => BuilderRecord.Peek(z)).Where(other => other != null)
                .Select(other => other.SummonedAt).DefaultIfEmpty(0L).Max();
            // The new spirit's SummonedAt is later than every other slot's, even when Now is
            // behind. The cap stops the increment from passing DateTime.MaxValue.Ticks.
            s.SummonedAt = Math.Max(Now, latest < DateTime.MaxValue.Ticks ? latest + 1L : latest);
            var zdo = view.GetZDO();
            zdo.Set("fenvelor.builder.worker.v1", s.Worker.ToString("N"));
            zdo.Set("fenvelor.builder.slot.v1", s.SlotIdentity.ToString("N"));
            zdo.Set("fenvelor.builder.anchor.v1", s.Anchor);
            zdo.Set("fenvelor.builder.index.v1", s.Slot);
            character.SetTamed(true);
            character.SetMaxHealth(60f);
            character.SetHealth(60f);
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, zdo.m_uid);
            BuilderRecord.Save(record, s);
            saved = true;
            // The stone is taken only after the record is saved. If removing it fails, saved is
            // reset so the catch rolls the record back and removes the spirit.
            if (!player.GetInventory().RemoveItem(offering, 1))
            {
                saved = false;
                throw new InvalidOperationException("Offering unavailable at payment");
            }
            c.Feedback = "Stonelayer " + (s.Slot + 1) + " summoned. One summoning stone used. Link chests with the command wand and put building materials in them.";
        }
        catch
        {
            if (!saved)
            {
                record.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                var restored = BuilderState.Read(before);
                // The state from before the summon is written back under the revision number the
                // record has now.
                restored.Revision = s.Revision;
                BuilderRecord.Save(record, restored);
                // Only a spirit owned by this machine is destroyed. Either way the exception is
                // rethrown to the caller.
                if (spawned && spawned.GetComponent<ZNetView>().IsOwner())
                    ZNetScene.instance.Destroy(spawned);
            }
            throw;
        }
    }

    // WHY: Carried items are dropped one stack at a time. The record names the drop it is about to make, so a repeat
    //      finds the drop by its stamp instead of dropping the same stack twice.
    private static void RecoverDrop(ZDO record, BuilderState s)
    {
        Let(s);
        s.Current = null;
        s.DeliverLink = null;
        if (s.Phase == BuilderState.Step.Dropping)
        {
            var pending = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // If no connected object carries this operation's stamp, the outcome cannot be
            // confirmed. The record stays in Dropping rather than dropping the stack again.
            if (pending == null || pending.GetString(DropKey, "") != s.Operation.ToString("N"))
            {
                Status(record, s, "Recovery drop outcome unresolved; journal retained");
                return;
            }
            FinishDrop(record, s);
            return;
        }
        var items = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
        if (items.Count == 0)
        {
            s.Phase = BuilderState.Step.Dead;
            s.Status = "Vacant — offer to replace";
            BuilderRecord.Save(record, s);
            return;
        }
        // Held is folded into Cargo so one list drives every drop. CargoAfter is that list minus
        // its first stack, so each pass drops one stack.
        s.Cargo = FarmCargo.Pack(items);
        s.Held = Array.Empty<byte>();
        s.CargoAfter = FarmCargo.Pack(items.Skip(1).ToList());
        s.Operation = Guid.NewGuid();
        s.Phase = BuilderState.Step.Dropping;
        s.Status = "Recovering items";
        // The Spawned connection is cleared before the drop and later pointed at the dropped item.
        // A repeat in Dropping then reads it to learn whether the drop happened.
        record.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
        BuilderRecord.Save(record, s);
        var dropped = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack, s.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
        // Throwing here leaves the saved Dropping phase with no connection, so later passes report
        // the drop as unresolved.
        if (!dropped || !dropped.GetComponent<ZNetView>().IsOwner())
            throw new InvalidOperationException("Recovery drop outcome unavailable");
        var zdo = dropped.GetComponent<ZNetView>().GetZDO();
        zdo.Set(DropKey, s.Operation.ToString("N"));
        record.SetConnection(ZDOExtraData.ConnectionType.Spawned, zdo.m_uid);
        FinishDrop(record, s);
    }

    private static void FinishDrop(ZDO record, BuilderState s)
    {
        s.Cargo = s.CargoAfter;
        s.ClearTransaction();
        // Each pass removes one stack. Any stacks left send the record back to Recover for the
        // next one, and an empty cargo ends in Dead.
        s.Phase = FarmCargo.Empty(s.Cargo) ? BuilderState.Step.Dead : BuilderState.Step.Recover;
        s.Status = s.Phase == BuilderState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
        BuilderRecord.Save(record, s);
    }
}
