/*
 * Runs one mining worker's persisted state machine, one command at a time. Execute first routes
 * renewals, post edits, summons and inventory commands, and settles any pending transaction. Only
 * then does it advance the worker through Idle, Search, Travel, Dig, Extract, Gather and Deliver.
 * Each step reads the MiningState from the record ZDO, changes it and writes it back with Save.
 * Wait is the common way back to Idle with a retry time. Deposit sections are claimed with an
 * expiry of Now plus ReservationTicks and released whenever a job ends, is skipped or is handed
 * over. When the worker's body is lost, RecoverDrop spills the cargo one item per pass under a
 * small journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;
using static Fenvelor.Mining.MiningRecord;
namespace Fenvelor.Mining
{
    /// <summary>
    /// Static step functions shared by every worker; the only per-process state is the lingerLooks
    /// cadence table and the cached ceiling mask, and everything else lives in the MiningState that
    /// each step saves.
    /// </summary>
    internal static class MiningWork
    {
        /// <summary>
        /// Key stamped on a recovery drop's ZDO with the current operation guid; RecoverDrop
        /// compares it against s.Operation to tell whether a drop really came from the journal
        /// entry it is resuming.
        /// </summary>
        internal const string DropKey = "fenvelor.mining.drop.v1";
        /// <summary>
        /// Base step lengths in seconds, turned into ticks below; extraction is further divided by
        /// the shrine speed in Paced.
        /// </summary>
        internal const float ExtractSeconds = 1f;
        internal const float GatherSeconds = 1f;
        /// <summary>
        /// All deadlines in MiningState (RetryAt, TravelUntil, ExtractUntil, HitAt, claim expiries)
        /// are compared against this tick clock, not against Unity time.
        /// </summary>
        internal static long Now => MiningNetwork.Now;
        /// <summary>
        /// One second is TimeSpan.TicksPerSecond, or 10,000,000 ticks, so ExtractTicks is
        /// 10,000,000 before pacing.
        /// </summary>
        internal static readonly long ExtractTicks =
            (long)(ExtractSeconds * TimeSpan.TicksPerSecond);

        /// <summary>
        /// Expiry given with every section claim. Hold and Excavate claim again on each step they
        /// run, which pushes the expiry a further 120 s out while the worker is still on the job.
        /// </summary>
        internal static readonly long ReservationTicks =
            120 * TimeSpan.TicksPerSecond;

        // How long after a plausible strike we keep waiting for an echo before
        // handing the section to someone else.
        internal static readonly long ConfirmTicks =
            3 * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Window after a strike during which new drops are still collected before Complete runs.
        /// </summary>
        internal static readonly long GatherTicks =
            (long)(GatherSeconds * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Delay of 0.35 s (3,500,000 ticks) between a cut entering the Digging stage and its first
        /// operation being queued.
        /// </summary>
        internal static readonly long CastTicks =
            (long)(0.35f * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Default pause before an Idle worker tries again after a recoverable problem.
        /// </summary>
        internal static readonly long RetryTicks =
            (long)(2f * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Ten minutes; the skip length Skip uses when its caller passes no ticks of its own.
        /// </summary>
        internal static readonly long SkipTicks =
            (long)(600d * TimeSpan.TicksPerSecond);

        // How long a worker waits inside a still-sealed dungeon for the player to
        // open a way through before trying another finding.
        internal static readonly long VisitWaitTicks =
            (long)(90d * TimeSpan.TicksPerSecond);

        /// <summary>
        /// Skip length used by Arrive when a visited deposit never loads or yields no job.
        /// </summary>
        internal static readonly long VisitSkipTicks =
            (long)(120d * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Status shown when Travel finds that MiningTargets.TakenOver hands the job to another
        /// worker.
        /// </summary>
        internal const string TakenOverStatus = "A nearer Orebringer took this job — searching again";
        /// <summary>
        /// Total time a worker stays at a wait job before giving up on that deposit.
        /// </summary>
        internal static readonly long LingerTicks =
            (long)(15f * TimeSpan.TicksPerSecond);
        /// <summary>
        /// How long the deposit's index 20002 stays skipped once a linger times out.
        /// </summary>
        internal static readonly long LingerSkipTicks =
            (long)(120d * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Next unscaled time at which each worker may rescan while lingering. It lives only in
        /// this process, is never saved, and is cleared wholesale once it holds 256 entries.
        /// </summary>
        static readonly Dictionary<Guid, float> lingerLooks =
            new Dictionary<Guid, float>();
        /// <summary>
        /// ChestHover also sets the forward offset of the summon spawn grid in Summon.
        /// </summary>
        internal const float HoverHeight = 1.2f, HoverOutset = 1.5f, ChestHover = 0.8f;
        /// <summary>
        /// Distances are compared squared, so a value of 4 means the worker must be within 2 m of
        /// its hover point.
        /// </summary>
        internal const float ArriveSqr = 2f * 2f;
        /// <summary>
        /// 6.25 means within 2.5 m of the chest before a delivery is attempted.
        /// </summary>
        internal const float ChestArriveSqr = 2.5f * 2.5f;
        /// <summary>
        /// Once the cargo has fewer free slots than this, Idle, Search, GatherLoose and Complete
        /// send the worker to deliver instead of mining on.
        /// </summary>
        internal const int MinFreeSlots = 1;
        /// <summary>
        /// Longer retry used when every linked chest's filter refuses the cargo, since only a
        /// change of links or filters can help.
        /// </summary>
        internal static readonly long RefusedRetryTicks =
            (long)(10 * TimeSpan.TicksPerSecond);
        /// <summary>
        /// Prefix of the message that Refused builds for items no chest filter accepts.
        /// </summary>
        internal const string NoChestTakes = "No chest takes ";
        internal const float LingerLookSeconds = 1f;
        /// <summary>
        /// Height above the deposit top for the interior hover, before the ceiling check pulls it
        /// down.
        /// </summary>
        internal const float InteriorHover = 0.9f;
        /// <summary>
        /// Zero means not yet computed; CeilingMask fills it on first use.
        /// </summary>
        static int ceilingMask;
        /// <summary>
        /// Slack in metres added to the post radius by OutsideRadius and by Search's brief-hold
        /// test; also the minimum flight budget in seconds.
        /// </summary>
        internal const float HoldMargin = 20f;
        /// <summary>
        /// Point the worker flies to for a job. Inside a dungeon it is the stand pose when one is
        /// set, or a spot just under the ceiling; in the open it is a spot 1.5 m outward from the
        /// section, lifted clear of the deposit and the ground.
        /// </summary>
        internal static Vector3 Hover(MiningState.Job job, int slot)
        {
            // Horizontal direction from the deposit origin to the section centre; y is zeroed so
            // the outward push never changes height.
            Vector3 outward = new Vector3(
                job.Center.x - job.DepositPosition.x,
                0f,
                job.Center.z - job.DepositPosition.z);
            float top = Mathf.Max(job.Center.y, job.BoundsMax.y);
            if (MiningDungeon.Interior(job.Center))
            {
                if (job.Stand != Vector3.zero) return job.Stand;
                // Outward shift of 1 m only when the section sits more than 0.5 m (0.25 squared)
                // from the deposit origin horizontally; otherwise the point stays over the centre.
                Vector3 point = job.Center + (outward.sqrMagnitude > .25f
                    ? outward.normalized * 1f : Vector3.zero);
                point.y = top + InteriorHover;
                // Casts up from the deposit top for 1.4 m. When a ceiling is hit, the hover drops
                // to half a metre below it, but never lower than 0.3 m above the top. Example:
                // ceiling 1.0 m above the top gives top + 0.5.
                if (Physics.Raycast(new Vector3(point.x, top, point.z),
                        Vector3.up, out RaycastHit hit, InteriorHover + .5f, CeilingMask,
                        QueryTriggerInteraction.Ignore))
                {
                    point.y = top + Mathf.Max(.3f, hit.distance - .5f);
                }
                return point;
            }
            // Open-air case: 1.5 m outward along the same horizontal direction.
            Vector3 hover = job.Center
                + (outward.sqrMagnitude > 0.25f
                    ? outward.normalized * HoverOutset : Vector3.zero);
            // Clear the tallest part of the deposit and lift above its surroundings.
            hover.y = Mathf.Max(job.Center.y, job.BoundsMax.y) + HoverHeight;
            // Where the zone system knows the ground height here, the point is raised to at least
            // 1.2 m above the terrain.
            if (ZoneSystem.instance
                && ZoneSystem.instance.GetGroundHeight(hover, out float outside))
                hover = AboveGround(hover, outside);
            // MiningClearance.Work makes the final adjustment of the open-air point; the interior
            // branch returns before this.
            return MiningClearance.Work(hover);
        }
        /// <summary>
        /// Layer mask for the interior ceiling raycast, built once and cached in ceilingMask.
        /// </summary>
        static int CeilingMask => ceilingMask == 0
            ? ceilingMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece")
            : ceilingMask;

        /// <summary>
        /// Only ever raises a point. Example: y 10 over ground 9.5 becomes max(10, 10.7) = 10.7,
        /// while y 12 stays at 12.
        /// </summary>
        internal static Vector3 AboveGround(Vector3 point, float ground)
        {
            point.y = Mathf.Max(point.y, ground + HoverHeight);
            return point;
        }

        // Inside the crypt the destination is the relayed opening pose and the
        // worker must arrive close to it; in the open the hover target is looser.
        internal static float ArrivalSqr(MiningState.Job job)
        {
            // 0.25 means within 0.5 m inside, against 2 m outside.
            return MiningDungeon.Interior(job.Center) ? .25f : ArriveSqr;
        }

        /// <summary>
        /// Summoning is allowed only for a slot that is Vacant or Dead, holds nothing in Cargo or
        /// Held, and has no pending transaction; &amp;&amp; binds tighter than ||, so a null state
        /// or any other phase refuses.
        /// </summary>
        internal static bool CanSummon(MiningState s)
        {
            if (s == null || s.Phase != MiningState.Step.Vacant
                && s.Phase != MiningState.Step.Dead) return false;
            if (!FarmCargo.Empty(s.Cargo) || !FarmCargo.Empty(s.Held)) return false;
            return !s.Pending;
        }

        /// <summary>
        /// Budget in ticks for a flight: seconds = max(20, distance / 4 + 10), plus 60 when either
        /// end is inside a dungeon and another 60 when the ends lie in different crypts. Example:
        /// 200 m in the open gives 60 s, and 20 m gives 15, raised to 20.
        /// </summary>
        internal static long FlightBudget(Vector3 from, Vector3 to)
        {
            float seconds = Mathf.Max(HoldMargin, MiningDungeon.Distance(from, to) / 4f + 10f);
            if (MiningDungeon.Interior(from) || MiningDungeon.Interior(to)) seconds += 60f;
            if (MiningDungeon.OtherCrypt(from, to)) seconds += 60f;
            return (long)(seconds * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Entry point for every worker command. The order of checks matters: renewals and post
        /// edits run without reading the worker state, and pending transactions are settled before
        /// any new work is planned.
        /// </summary>
        internal static void Execute(ZDO record, MiningNetwork.Command c)
        {
            // Renewals go straight to MiningRenewal, before the state is read.
            if (c.Action == MiningNetwork.Action.Renew)
            {
                MiningRenewal.Execute(record, c);
                return;
            }
            // Post-level actions (tool, rune, key, output edits) act on the shrine rather than on
            // the worker.
            if (MiningNetwork.IsPostAction(c.Action))
            {
                if (c.Action == MiningNetwork.Action.FitTool
                    || c.Action == MiningNetwork.Action.ReturnTool)
                {
                    MiningToolExchange.Execute(record, c);
                    return;
                }
                if (c.Action == MiningNetwork.Action.UseRune)
                {
                    MiningRenewal.Use(record, c);
                    return;
                }
                if (c.Action == MiningNetwork.Action.FitKey || c.Action == MiningNetwork.Action.ReturnKey)
                {
                    c.Feedback = DungeonKey.Exchange(record, c.Action == MiningNetwork.Action.FitKey,
                        ZDOMan.instance.GetZDO(c.Character), c.Player, c.Data, () => MiningPost.Bump(record));
                    return;
                }
                MiningOutputs.Edit(record, c);
                return;
            }
            // A record whose state cannot be read is ignored for worker commands.
            MiningState s = Read(record);
            if (s == null) return;
            // Relinks a body that the record has lost track of: the command's worker ZDO is
            // adopted only if it is the spirit prefab and its stored worker id equals this state's
            // Worker in "N" form, the same stamp Summon writes.
            if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None
                && c.Worker != ZDOID.None)
            {
                ZDO body = ZDOMan.instance.GetZDO(c.Worker);
                if (body is not null && body.GetPrefab()
                        == "Fenvelor_MiningSpirit".GetStableHashCode()
                    && body.GetString("fenvelor.mining.worker.v1") == s.Worker.ToString("N"))
                    record.SetConnection(
                        ZDOExtraData.ConnectionType.Spawned, body.m_uid);
            }
            // While work is switched off, an empty-handed living worker rests. Only one flying to
            // a job releases its claim and goes idle; in any other phase the command does nothing.
            if (c.Action == MiningNetwork.Action.Work
                && !c.Gone && !s.Pending
                && Rests(s, PostWork.Disabled(Post(s))))
            {
                if (FlightToLetGo(s))
                {
                    Release(ZDOMan.instance.GetZDO(s.Current.Deposit), s, s.Current);
                    Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
                }
                return;
            }
            if (c.Action == MiningNetwork.Action.Summon)
            {
                Summon(record, s, c);
                return;
            }
            // Chest-window commands on the worker's own inventory go to MiningInventory with the
            // loaded state.
            if (c.Action == MiningNetwork.Action.Open || c.Action == MiningNetwork.Action.Close
                || c.Action == MiningNetwork.Action.Take || c.Action == MiningNetwork.Action.Put)
            {
                MiningInventory.Execute(record, s, c);
                return;
            }
            // Only Work and Retire go on to drive the state machine.
            if (c.Action != MiningNetwork.Action.Work && c.Action != MiningNetwork.Action.Retire)
                return;
            // Open transactions are finished before anything else, in this order: chest delivery,
            // chest take, pit charge, inventory exchange, then recovery of a lost body's items.
            if (s.Phase == MiningState.Step.Deliver && s.PendingChest is not null)
            {
                MiningDelivery.Settle(record, s, c);
                return;
            }
            if (MiningChests.Pending(s))
            {
                MiningChests.Take(record, s, c);
                return;
            }
            if (MiningPit.ChargePending(s))
            {
                MiningPit.TakeCharge(record, s, c);
                return;
            }
            if (s.Phase == MiningState.Step.Exchange)
            {
                MiningInventory.Settle(record, s, false);
                return;
            }
            if (s.Phase == MiningState.Step.Recover || s.Phase == MiningState.Step.Dropping)
            {
                RecoverDrop(record, s);
                return;
            }
            // The body has gone. Its job and delivery link are dropped without releasing the
            // claim, which then runs out on its own expiry.
            if (c.Gone)
            {
                s.Current = null;
                s.DeliverLink = null;
                s.ReplanAfterAction = false;
                MiningSpirit vanished =
                    FarmRecoveryRecord.Instance<MiningSpirit>(Worker(record, s));
                // If this client still owns the spirit object, its position becomes the drop point
                // for recovery and the object is destroyed here.
                if (vanished && vanished.View.IsOwner())
                {
                    s.LastPosition = vanished.transform.position;
                    s.Phase = MiningState.Step.Recover;
                    s.Status = "Recovering items";
                    Save(record, s);
                    ZNetScene.instance.Destroy(vanished.gameObject);
                    return;
                }
                // Otherwise recovery starts only if the worker ZDO is missing or at zero health;
                // 60 is the default when no health is stored, matching the health set in Summon.
                if (Worker(record, s) is not { } returned || returned.GetFloat(
                        ZDOVars.s_health, 60f) <= 0f)
                {
                    s.Phase = MiningState.Step.Recover;
                    s.Status = "Recovering items";
                    Save(record, s);
                }
                return;
            }
            ZDO post = Post(s), worker = Worker(record, s);
            // Nothing moves without a living worker, its post and its body ZDO.
            if (!s.Living || post is null || worker is null) return;
            // LastPosition is later used for the delivery flight budget and as the recovery drop
            // point.
            s.LastPosition = worker.GetPosition();
            // The worker holds still while its inventory window is open.
            if (FarmWorkerInventory.IsOpen(record, Now)) return;
            s.Prune(Now);
            // Chest and pit sections in Dig or Gather are handled by their own modules rather than
            // by the generic dig path.
            if (s.Current is not null && MiningChests.Is(s.Current.Section)
                && (s.Phase == MiningState.Step.Dig || s.Phase == MiningState.Step.Gather))
            {
                MiningChests.Take(record, s, c);
                return;
            }
            if (s.Current is not null && MiningPit.IsCharge(s.Current.Section)
                && (s.Phase == MiningState.Step.Dig || s.Phase == MiningState.Step.Gather))
            {
                MiningPit.TakeCharge(record, s, c);
                return;
            }
            // With work off and ore on board, the worker delivers. An Idle worker still waiting
            // out RetryAt is left alone, so a failed delivery is not retried every tick.
            if (!s.CurrentAction && PostWork.Disabled(post) && !FarmCargo.Empty(s.Cargo))
            {
                if (s.Phase == MiningState.Step.Idle && Now < s.RetryAt) return;
                if (s.Current is not null) Release(
                    ZDOMan.instance.GetZDO(s.Current.Deposit), s, s.Current);
                s.Current = null;
                BeginDeliver(record, s, post);
                return;
            }
            // A changed radius (or a post refitted with none) must not leave a
            // worker hovering on a job outside the work area it was sent to do.
            if ((s.Phase == MiningState.Step.Travel
                    || s.Phase == MiningState.Step.Dig) && OutsideRadius(s.Current, post))
            {
                Release(ZDOMan.instance.GetZDO(s.Current.Deposit), s, s.Current);
                Wait(record, s, "Outside the new work radius — coming back", 0L);
                return;
            }
            // Each phase handler moves at most one step and saves before it returns.
            switch (s.Phase)
            {
                case MiningState.Step.Idle: Idle(record, s, post); break;
                case MiningState.Step.Search: Search(record, s, post, worker); break;
                case MiningState.Step.Travel: Travel(record, s, post, worker); break;
                case MiningState.Step.Dig: Dig(record, s, post, worker); break;
                case MiningState.Step.Extract: Extract(record, s, worker); break;
                case MiningState.Step.Gather: Gather(record, s, worker); break;
                case MiningState.Step.Deliver: Deliver(record, s, post, worker, c); break;
                default:
                    // Unknown phase (e.g. a state serialised by a newer version):
                    // reset the work rather than acting on it.
                    s.ResetWork();
                    Save(record, s);
                    break;
            }
        }

        // The idol's speed shortens a timed step: two minutes become 80 s at 1.5x.
        internal static long Paced(long ticks, ZDO post) => (long)(ticks / MiningAttachment.Speed(post));

        /// <summary>
        /// True when work is off and the worker is alive, mid-action on nothing and empty, so it
        /// can simply wait at the shrine.
        /// </summary>
        internal static bool Rests(MiningState s, bool workOff)
        {
            return workOff && s.Living && !s.CurrentAction && FarmCargo.Empty(s.Cargo);
        }

        /// <summary>
        /// Only a worker still flying to a job has a claim worth letting go when work is switched
        /// off.
        /// </summary>
        internal static bool FlightToLetGo(MiningState s)
        {
            return s.Phase == MiningState.Step.Travel && s.Current is not null;
        }

        /// <summary>
        /// Transient failures let the worker hover in place instead of heading home, except while
        /// it is only waiting for a deposit to load.
        /// </summary>
        internal static bool Holds(string reason, bool transient)
        {
            return transient && reason != "Waiting for a deposit to load";
        }

        /// <summary>
        /// A null job or post never counts as outside. Example: a 30 m radius allows deposits up to
        /// 50 m from the post.
        /// </summary>
        internal static bool OutsideRadius(MiningState.Job job, ZDO post)
        {
            return job is not null && post is not null && !MiningTargets.InRange(
                post.GetPosition(), job.DepositPosition,
                MiningPost.Radius(post) + HoldMargin);
        }

        /// <summary>
        /// Drops the current job and delivery link and returns to Idle until Now + delay. Callers
        /// that hold a claim call Release first. With hold, TravelUntil is also set to the retry
        /// time; otherwise it is cleared to 0.
        /// </summary>
        internal static void Wait(ZDO record, MiningState s, string status, long delay, bool hold = false)
        {
            s.Current = null;
            s.DeliverLink = null;
            s.Phase = MiningState.Step.Idle;
            s.Status = status;
            s.RetryAt = Now + delay;
            s.TravelUntil = hold ? Now + delay : 0L;
            Save(record, s);
        }

        /// <summary>
        /// Gate between jobs: deliver if needed, report a setup gap or disabled work, otherwise
        /// start searching.
        /// </summary>
        static void Idle(ZDO record, MiningState s, ZDO post)
        {
            if (Now < s.RetryAt) return;
            s.ReplanAfterAction = false;
            string setup = MiningPost.SetupGap(post);
            bool releaseForTouch = PostWork.Disabled(post);
            // Cargo goes to a chest first if the post is incomplete, work is off, or fewer than
            // MinFreeSlots slots are free.
            if (!FarmCargo.Empty(s.Cargo))
            {
                if (setup is not null || releaseForTouch
                    || MiningGather.FreeSlots(s.Cargo) < MinFreeSlots) { BeginDeliver(record, s, post); return; }
            }
            if (setup is not null)
            {
                Wait(record, s, setup, RetryTicks);
                return;
            }
            if (releaseForTouch)
            {
                Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
                return;
            }
            s.Phase = MiningState.Step.Search;
            s.Status = "Searching for ore";
            Save(record, s);
        }

        /// <summary>
        /// Chooses the next job: loose drops first, then a deposit from MiningTargets, then the
        /// shrine's own pit. With nothing found, the worker either holds briefly near home or
        /// delivers and waits.
        /// </summary>
        static void Search(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            if (!FarmCargo.Empty(s.Cargo) && MiningGather.FreeSlots(s.Cargo) < MinFreeSlots)
            { BeginDeliver(record, s, post); return; }
            ItemDrop.ItemData tool = MiningPost.ReadTool(post);
            if (tool is null)
            {
                Wait(record, s, MiningPost.SetupGap(post) ?? "Fit a pickaxe", RetryTicks);
                return;
            }
            float radius = MiningPost.Radius(post);
            string reason = null;
            // A loose fetch is planned only when loose drops are recorded and at least one cargo
            // slot is free.
            MiningState.Job job = s.Loose.Count > 0 && MiningGather.FreeSlots(s.Cargo) > 0
                ? MiningGather.LooseJob(s, post.GetPosition(), radius) : null;
            bool transient = false;
            if (job is null)
            {
                // MiningRenewal.Note is called whenever a target search ran, whether or not it
                // found a job.
                job = MiningTargets.Select(post, s, workerZdo.GetPosition(),
                    tool, radius, Now, out reason, out transient);
                MiningRenewal.Note(record);
            }
            // With nothing left to mine, a worker goes inside the shrine's mine, if it has one.
            if (job is null) { job = MiningPit.Job(post, s, tool, out string pit); reason = pit ?? reason; }
            if (job is null)
            {
                // Hold briefly only for a transient reason and only while the worker is within
                // radius + 20 m of its anchor; otherwise any cargo is delivered first.
                bool briefHold = Holds(reason, transient)
                    && MiningDungeon.Distance(s.Anchor, workerZdo.GetPosition())
                        <= radius + HoldMargin;
                if (!briefHold && !FarmCargo.Empty(s.Cargo))
                { BeginDeliver(record, s, post); return; }
                Wait(record, s, reason, RetryTicks, briefHold);
                return;
            }
            Begin(record, s, post, workerZdo, job, tool, radius);
        }

        /// <summary>
        /// Turns a chosen job into the current one. It stamps a fresh operation id, a snapshot of
        /// the tool (name, tier, world level, settings revision) and the pickaxe owner, so later
        /// strikes use the tool as it was at the start. It then claims the section and starts the
        /// flight.
        /// </summary>
        internal static void Begin(ZDO record, MiningState s, ZDO post, ZDO workerZdo,
            MiningState.Job job, ItemDrop.ItemData tool, float radius)
        {
            job.Operation = Guid.NewGuid();
            job.ToolName = tool.m_shared.m_name;
            job.ToolTier = tool.m_shared.m_toolTier;
            job.ToolWorldLevel = (byte)Mathf.Clamp(tool.m_worldLevel, 0, 255);
            job.ToolRevision = MiningPost.SettingsRevision(post);
            job.Player = post.GetLong("rb_mining_tool_player");
            job.Radius = radius;
            job.Stage = MiningState.Stage.Candidate;
            // Without a recorded pickaxe owner the job is abandoned; Wait clears it, so the fields
            // stamped above are discarded with it.
            if (job.Player == 0L) { Wait(record, s, "Pickaxe owner unknown — refit the pickaxe", RetryTicks); return; }
            // Loose fetches, visits and waits never touch the claim table.
            ZDO resource = MiningExcavation.IsLoose(job.Section)
                || MiningExcavation.IsVisit(job.Section)
                || MiningExcavation.IsWait(job.Section) || MiningPit.Shared(job.Section)
                ? null : ZDOMan.instance.GetZDO(job.Deposit);
            // A job carried over from another worker first frees that worker's claim on the
            // section (TakenFrom), then claims it for this one.
            if (resource is not null && resource.GetOwner() == ZNet.GetUID()
                && job.TakenFrom != Guid.Empty)
                MiningReservation.Release(resource, job.Section, job.TakenFrom);
            // Claims are only attempted while this client owns the deposit; otherwise the flight
            // starts unclaimed and Hold claims on arrival.
            if (resource is not null && resource.GetOwner() == ZNet.GetUID()
                && !MiningReservation.TryClaim(resource, job.Section, s.Worker,
                    Now + ReservationTicks))
            { Wait(record, s, "Taken by another Orebringer — searching again", 0L); return; }
            MiningDungeon.Blocked(workerZdo, false);
            s.Current = job;
            s.Phase = MiningState.Step.Travel;
            // Budget is measured from the worker's current position to the hover point of the new
            // job.
            s.TravelUntil = Now + FlightBudget(workerZdo.GetPosition(), Hover(job, s.Slot));
            s.Status = MiningExcavation.IsLoose(job.Section) ? "Fetching loose ore"
                : MiningExcavation.IsWait(job.Section) ? WaitStatus(job)
                : MiningExcavation.IsPlan(job.Section) ? "Flying to uncover " + job.DepositName
                : MiningExcavation.IsCut(job.Section) ? "Flying to excavate around " + job.DepositName
                : "Flying to " + job.DepositName;
            Save(record, s);
        }

        /// <summary>
        /// True once a route has been blocked for 30 s or more. Example: blocked at 100 s and now
        /// 131 s gives true; a value of 0 means not blocked.
        /// </summary>
        internal static bool RetryRoute(long blocked, long now)
        {
            return blocked > 0L && now - blocked >= (long)(30 * TimeSpan.TicksPerSecond);
        }

        static void Travel(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            // Checked first so a worker that has been superseded drops its claim before any other
            // test.
            if (MiningTargets.TakenOver(post, s, workerZdo.GetPosition()))
            {
                Release(ZDOMan.instance.GetZDO(job.Deposit), s, job);
                Wait(record, s, TakenOverStatus, 0L);
                return;
            }
            // A route blocked for 30 s releases the job, invalidates the cached crypt view of that
            // deposit and waits in place.
            if (RetryRoute(workerZdo.GetLong("fenvelor.mining.blocked.since"), Now))
            {
                Release(ZDOMan.instance.GetZDO(job.Deposit), s, job);
                MiningCrypt.Invalidate(job.Deposit);
                Wait(record, s, "Finding an open approach to " + job.DepositName,
                    RetryTicks, true);
                return;
            }
            if (MiningVein.OnDivingVein(job))
            {
                // Its pose distance can be short while the reachable part is diving
                // away; no amount of flying on it makes the mineable part arrive.
                Release(ZDOMan.instance.GetZDO(job.Deposit), s, job);
                Wait(record, s, MiningVein.Sinking(job.DepositName) + " — searching elsewhere",
                    0L);
                return;
            }
            // On arrival the job moves to Dig with the Claimed stage; if the flight budget runs
            // out first, the section is skipped for the default ten minutes.
            if ((workerZdo.GetPosition() - Hover(job, s.Slot)).sqrMagnitude <= ArrivalSqr(job))
            {
                s.Phase = MiningState.Step.Dig;
                job.Stage = MiningState.Stage.Claimed;
                s.Status = "Arrived at " + job.DepositName;
                Save(record, s);
            }
            else if (Now >= s.TravelUntil)
            {
                Skip(record, s, ZDOMan.instance.GetZDO(job.Deposit),
                    (MiningDungeon.Problem(workerZdo.m_uid) ?? "Flight path blocked")
                    + " — section skipped");
            }
        }

        /// <summary>
        /// Final positioning before a strike. In the open the worker only has to be in place at its
        /// hover point. In a dungeon it needs an open stand facing a visible or through section,
        /// and it is sent back to Travel when it is not on that stand.
        /// </summary>
        static bool ReadyToMine(ZDO record, MiningState s, ZDO worker)
        {
            MiningState.Job job = s.Current;
            if (!MiningDungeon.Interior(job.Center))
            {
                if (MiningClearance.InPlace(s.Worker, worker.GetPosition(), Hover(job, s.Slot)))
                    return true;
                Status(record, s, "Moving above " + job.DepositName);
                return false;
            }
            List<MiningTargets.Section> sections = new List<MiningTargets.Section>();
            // If the deposit, its instance, its sections or the zone entrance cannot be read, it
            // returns false without changing state, so the same phase retries on the next command.
            if (!Resolve(job, out ZDO deposit, out GameObject target, out _)
                || !target
                || !MiningTargets.Sections(target, job.Kind, deposit, sections)
                || !MiningDungeon.Entrance(ZoneSystem.GetZone(job.Center), out MiningDungeon.Gateway entrance))
                return false;
            MiningTargets.Section section = sections.Find(x => x.Index == job.Section);
            MiningCrypt.Pile look = MiningCrypt.Look(deposit, sections, entrance.LandInside);
            // A section with no open front is released and the worker waits in place.
            if (!look.Open.TryGetValue(job.Section, out MiningCrypt.Stand route))
            {
                Release(deposit, s, job);
                Wait(record, s, "Waiting for an open front of " + job.DepositName,
                    RetryTicks, true);
                return false;
            }
            // Stand sits 1 m above the route point; Hover now returns it, so the next Travel
            // steers there.
            job.Stand = route.Point + Vector3.up * 1f;
            // Off the stand by more than 0.5 m: back to Travel with a fresh budget.
            if ((worker.GetPosition() - job.Stand).sqrMagnitude > ArrivalSqr(job))
            {
                s.Phase = MiningState.Step.Travel;
                s.TravelUntil = Now + FlightBudget(worker.GetPosition(), job.Stand);
                s.Status = "Moving in front of " + job.DepositName;
                Save(record, s);
                return false;
            }
            // A missing stand or section, or a stand that is not a through route and cannot see
            // the section, drops the cached crypt view so a new front can be found.
            if (job.Stand == Vector3.zero || section is null
                || !route.Through
                    && !MiningCrypt.Sees(worker.GetPosition(), section, sections))
            {
                Release(deposit, s, job);
                MiningCrypt.Invalidate(job.Deposit);
                Wait(record, s, "Finding the front of " + job.DepositName,
                    RetryTicks, true);
                return false;
            }
            // Reports facing until the spirit's forward vector is aligned with the deposit centre.
            if (!MiningSpirit.Aligned(worker.GetRotation() * Vector3.forward,
                    job.Center - worker.GetPosition()))
            {
                Status(record, s, "Facing " + job.DepositName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marks the current section as skipped until Now + ticks (ten minutes when none are
        /// given), releases its claim and waits in place.
        /// </summary>
        internal static void Skip(ZDO record, MiningState s, ZDO deposit, string reason, long ticks = 0L)
        {
            MiningState.Job job = s.Current;
            if (job is not null)
            {
                s.Skip(job.Deposit, job.Section,
                    Now + (ticks > 0L ? ticks : SkipTicks));
                Release(deposit, s, job);
            }
            Wait(record, s, reason, RetryTicks, true);
        }

        /// <summary>
        /// Does nothing for a null or invalid deposit, a null job, or a deposit no longer known to
        /// ZDOMan, so it can be called on any exit path.
        /// </summary>
        static void Release(ZDO deposit, MiningState s, MiningState.Job job)
        {
            if (deposit is null || job is null || !deposit.IsValid()
                || ZDOMan.instance?.GetZDO(deposit.m_uid) is null) return;
            MiningReservation.Release(deposit, job.Section, s.Worker);
        }

        /// <summary>
        /// Looks up the deposit, its scene instance and the section. A deposit whose prefab no
        /// longer matches the job counts as gone. The instance is found only where the scene
        /// exists, and the section only for ordinary section indexes. The result reports whether
        /// the deposit ZDO exists.
        /// </summary>
        static bool Resolve(MiningState.Job job, out ZDO deposit, out GameObject target,
            out MiningTargets.Section section)
        {
            deposit = ZDOMan.instance?.GetZDO(job.Deposit);
            if (deposit is not null && (!deposit.IsValid()
                || deposit.GetPrefab() != job.DepositPrefab)) deposit = null;
            target = deposit is not null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(deposit.m_uid) : null;
            section = target && MiningExcavation.IsSection(job.Section)
                ? MiningTargets.SectionAt(target, job.Kind, deposit, job.Section) : null;
            return deposit is not null;
        }

        // Re-resolves the reserved deposit and section after travel, releasing the
        // claim and going back to searching when either has gone since. Returns false
        // when work cannot continue this step.
        static bool Hold(ZDO record, MiningState s, out ZDO deposit,
            out GameObject target, out MiningTargets.Section section)
        {
            MiningState.Job job = s.Current;
            if (!Resolve(job, out deposit, out target, out section))
            { Wait(record, s, "Deposit gone — searching again", 0L); return false; }
            // Another client owns the deposit; wait for it to come back.
            if (deposit.GetOwner() != ZNet.GetUID()) return false;
            // The deposit is owned here but not loaded, or the section cannot be found: retry
            // later without releasing.
            if (!target || section is null)
            { Wait(record, s, "Deposit not loaded here — retrying", RetryTicks); return false; }
            if (!section.Alive)
            {
                Release(deposit, s, job);
                Wait(record, s, "Section already mined — searching again", 0L);
                return false;
            }
            // Claiming again on every pass also extends the claim's expiry while the worker digs.
            if (!MiningReservation.TryClaim(deposit, job.Section, s.Worker,
                    Now + ReservationTicks))
            { Wait(record, s, "Section taken by another Orebringer", 0L); return false; }
            // Inside a dungeon the zone must still report open (with warded passed as false), or
            // the worker leaves.
            if (MiningDungeon.Interior(job.Center))
            {
                MiningDungeon.Report report = MiningDungeon.Inspect(
                    ZoneSystem.GetZone(job.Center));
                bool warded = false;
                if (!report.Open(warded))
                {
                    Release(deposit, s, job);
                    Wait(record, s, "Dungeon no longer open (" + report.Blocker(warded) + ") — leaving",
                        RetryTicks);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Dispatches on the kind of section, in order: visit, wait, loose, excavation, pit, and
        /// then an ordinary deposit section that is struck.
        /// </summary>
        static void Dig(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            if (MiningExcavation.IsVisit(job.Section))
            { Arrive(record, s, post, workerZdo); return; }
            if (MiningExcavation.IsWait(job.Section))
            { Linger(record, s, post, workerZdo); return; }
            // Loose fetches skip straight to Gather with a one-second window.
            if (MiningExcavation.IsLoose(job.Section))
            {
                s.Phase = MiningState.Step.Gather;
                job.GatherUntil = Now + GatherTicks;
                s.Status = "Collecting loose ore";
                Save(record, s);
                return;
            }
            if (MiningExcavation.IsExcavation(job.Section))
            { Excavate(record, s, post, workerZdo); return; }
            if (MiningPit.Is(job.Section))
            { MiningPit.Work(record, s, post, workerZdo); return; }
            if (!Hold(record, s, out ZDO deposit, out GameObject target, out MiningTargets.Section section))
                return;
            if (!ReadyToMine(record, s, workerZdo))
                return;
            // Checked after Hold and ReadyToMine, so it runs only once the deposit is resolved and
            // owned here.
            if (MiningVein.Is(deposit) && MiningVein.Diving(deposit))
            {
                // The deposit began moving while it loaded; its pose centred on the
                // reachable bit no longer holds, so the hover point is where the rock
                // is not.
                Release(deposit, s, job);
                Wait(record, s, MiningVein.Sinking(job.DepositName) + " — searching elsewhere", 0L);
                return;
            }
            // Refresh the targeting data against the geometry the client has just
            // loaded, so the extraction lands on the discovered surface rather than
            // the authored estimate.
            job.Center = section.Bounds.center;
            job.BoundsMin = section.Bounds.min;
            job.BoundsMax = section.Bounds.max;
            // Only destructibles in the open are redirected to their opening.
            if (job.Kind == MiningState.Kind.Destructible && !MiningDungeon.Interior(job.Center))
                AtOpening(job, section);
            job.Stage = MiningState.Stage.Ready;
            // Extraction time divided by shrine speed; at 1.5x the 1 s becomes about 0.67 s.
            job.ExtractUntil = Now + Paced(ExtractTicks, post);
            s.Phase = MiningState.Step.Extract;
            s.Status = "Extracting " + job.DepositName;
            Save(record, s);
        }

        /// <summary>
        /// Collapses the job's centre and bounds onto the single opening point when there is one;
        /// otherwise the section bounds stay.
        /// </summary>
        internal static void AtOpening(MiningState.Job job, MiningTargets.Section section)
        {
            Vector3? fix = MiningExcavation.Opening(section);
            if (fix is not null)
                job.Center = job.BoundsMin = job.BoundsMax = fix.Value;
        }

        /// <summary>
        /// Handles a visit job: wait for the deposit to load and be ready, for up to 90 s timed
        /// through ExtractUntil, then pick a real job on it or skip the deposit.
        /// </summary>
        static void Arrive(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            ZDO deposit = ZDOMan.instance?.GetZDO(job.Deposit);
            if (deposit is null || !deposit.IsValid() || deposit.GetPrefab() != job.DepositPrefab)
            { Wait(record, s, "Deposit gone — searching again", 0L); return; }
            // Somebody else's client answers for it now.
            long owner = deposit.GetOwner();
            // An ownerless deposit falls through with no target and is treated as still loading.
            if (owner != 0L && owner != ZNet.GetUID()) return;
            GameObject target = owner == 0L ? null
                : ZNetScene.instance != null ? ZNetScene.instance.FindInstance(deposit.m_uid) : null;
            string pending = null;
            if (!target || !MiningActivity.SiteReady(deposit, job.DepositName, out pending))
            {
                // ExtractUntil of 0 marks the first look and starts the 90 s timer.
                bool started = job.ExtractUntil == 0L;
                if (started) job.ExtractUntil = Now + VisitWaitTicks;
                else if (Now >= job.ExtractUntil)
                {
                    Skip(record, s, deposit, job.DepositName + " did not load — trying another deposit", VisitSkipTicks);
                    return;
                }
                string wait = pending ?? "Waiting for " + job.DepositName + " to load";
                // Saves only on the first look or a change of message, so an unchanged wait writes
                // nothing.
                if (started || s.Status != wait)
                {
                    s.Status = wait;
                    Save(record, s);
                }
                return;
            }
            ItemDrop.ItemData tool = MiningPost.ReadTool(post);
            if (tool is null)
            { Wait(record, s, MiningPost.SetupGap(post) ?? "Fit a pickaxe", RetryTicks); return; }
            float radius = MiningPost.Radius(post);
            // Recorded before selecting, and the visited deposit is passed to Select as its extra
            // argument.
            s.LastDeposit = job.Deposit;
            MiningState.Job next = MiningTargets.Select(post, s, workerZdo.GetPosition(),
                tool, radius, Now, out string reason, out _, job.Deposit);
            if (next is null)
            {
                Skip(record, s, deposit, reason + " — trying another deposit", VisitSkipTicks);
                return;
            }
            Begin(record, s, post, workerZdo, next, tool, radius);
        }
        internal static string WaitStatus(MiningState.Job job)
        {
            return "Waiting for the way through " + job.DepositName + " to open";
        }

        /// <summary>
        /// Handles a wait job. The worker stays up to 15 s, rescans at most once a second, starts
        /// any job found that is not another wait, and finally skips index 20002 of the deposit for
        /// 120 s.
        /// </summary>
        static void Linger(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            ZDO deposit = ZDOMan.instance?.GetZDO(job.Deposit);
            if (deposit is null || !deposit.IsValid()
                || deposit.GetPrefab() != job.DepositPrefab)
            { Wait(record, s, job.DepositName + " mined — searching again", 0L); return; }
            long owner = deposit.GetOwner();
            if (owner != 0L && owner != ZNet.GetUID()) return;
            if (PostWork.Disabled(post))
            { Wait(record, s, "Work disabled - idle at shrine", RetryTicks); return; }
            // The first pass only starts the timer and sets the status.
            if (job.ExtractUntil == 0L)
            {
                job.ExtractUntil = Now + LingerTicks;
                s.Status = WaitStatus(job);
                Save(record, s);
                return;
            }
            // Several workers can share this pose. Evaluate the expensive rescan for
            // each at its own short cadence.
            if (lingerLooks.TryGetValue(s.Worker, out float nextLook)
                && Time.unscaledTime < nextLook) return;
            // Clearing the whole table keeps it bounded; a cleared worker simply rescans at once.
            if (lingerLooks.Count >= 256) lingerLooks.Clear();
            lingerLooks[s.Worker] = Time.unscaledTime + LingerLookSeconds;
            ItemDrop.ItemData tool = MiningPost.ReadTool(post);
            if (tool is null)
            { Wait(record, s, MiningPost.SetupGap(post) ?? "Fit a pickaxe", RetryTicks); return; }
            float radius = MiningPost.Radius(post);
            MiningState.Job next = MiningTargets.Select(post, s, workerZdo.GetPosition(),
                tool, radius, Now, out string reason, out _, job.Deposit);
            if (next is not null && !MiningExcavation.IsWait(next.Section))
            {
                Begin(record, s, post, workerZdo, next, tool, radius);
                return;
            }
            // No usable job yet: keep waiting until the window ends.
            if (Now < job.ExtractUntil) return;
            s.Skip(job.Deposit, 20002, Now + LingerSkipTicks);
            Wait(record, s, "No way through " + job.DepositName + " yet — searching elsewhere", 0L);
        }

        /// <summary>
        /// Two modes. A plan section computes the next layer of cuts when none is pending and sends
        /// the worker to the nearest free cut. A cut section, with index 10000 + task, runs that
        /// cut's next operation after the cast delay.
        /// </summary>
        static void Excavate(ZDO record, MiningState s, ZDO post, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            if (!Resolve(job, out ZDO deposit, out GameObject target, out _))
            { Wait(record, s, "Deposit gone — searching again", 0L); return; }
            if (deposit.GetOwner() != ZNet.GetUID()) return;
            if (!target)
            { Wait(record, s, "Deposit not loaded here — retrying", RetryTicks); return; }
            if (!MiningActivity.SiteReady(deposit, job.DepositName, out string pending))
            { Status(record, s, pending); return; }
            // A deposit without a saved plan starts from an empty one carrying its prefab.
            MiningExcavation.Plan loaded = MiningExcavation.Of(deposit) ?? new MiningExcavation.Plan { Prefab = deposit.GetPrefab() };
            MiningExcavation.Plan plan = loaded;
            s.LastDeposit = job.Deposit;
            if (MiningExcavation.IsPlan(job.Section))
            {
                // Planning is serialised by claiming the plan section itself.
                if (!MiningReservation.TryClaim(deposit, job.Section, s.Worker,
                        Now + ReservationTicks))
                { Wait(record, s, "Another Orebringer is planning here", 0L); return; }
                // A new layer is computed only when the saved plan has no pending tasks.
                if (!plan.Pending)
                {
                    List<MiningTargets.Section> next = new List<MiningTargets.Section>();
                    if (!MiningTargets.Sections(target, job.Kind, deposit, next))
                    { Skip(record, s, deposit, "Deposit layout unreadable — skipped"); return; }
                    MiningExcavation.Ground site = MiningExcavation.World(target,
                        job.Player);
                    // The footprint is enabled for every kind except destructibles.
                    site.Footprint = !(job.Kind
                        == MiningState.Kind.Destructible);
                    bool extend, invalid;
                    extend = job.Kind == MiningState.Kind.Destructible
                        ? MiningExcavation.UncoverLayer(plan, next, site, out invalid)
                        : MiningExcavation.NextLayer(plan, next, site, out invalid);
                    if (invalid)
                    {
                        Release(deposit, s, job);
                        Wait(record, s, "Terrain around " + job.DepositName + " not loaded — retrying", RetryTicks);
                        return;
                    }
                    // A destructible with nothing more to uncover but live sections still
                    // unreleased cannot be dug down to; its seal key is set and the worker leaves
                    // it.
                    bool dug = !extend && job.Kind == MiningState.Kind.Destructible
                        && next.Any(x => x.Alive && !plan.Released.Contains(x.Index));
                    if (dug) deposit.Set(MiningExcavation.SealKey(deposit), true);
                    MiningExcavation.Save(deposit, plan);
                    // No further layer means the plan is finished; the worker returns to Search at
                    // once because RetryAt is 0.
                    if (!extend)
                    {
                        Release(deposit, s, job);
                        s.Current = null;
                        s.RetryAt = 0L;
                        s.Phase = MiningState.Step.Search;
                        s.Status = dug ? "Can't dig down to " + job.DepositName + " — left alone"
                            : job.DepositName + " uncovered";
                        Save(record, s);
                        return;
                    }
                }
                // The plan claim is released before a cut is picked, so other workers can plan or
                // take cuts.
                Release(deposit, s, job);
                List<MiningReservation.Entry> reserved = MiningReservation.Read(deposit);
                // Picks the nearest task t whose claim index 10000 + t is free for this worker and
                // not skipped. Example: task 3 is claimed as section 10003.
                int free = MiningExcavation.NearestTask(plan, workerZdo.GetPosition(),
                    t => MiningReservation.Free(reserved, 10000 + t,
                        s.Worker, Now) && !s.IsSkipped(job.Deposit, 10000 + t, Now));
                // A negative index means no cut is free.
                if (free < 0)
                {
                    // Every remaining cut has a live claim. Wait for one to execute or
                    // lapse, then reassess the layer with the new world state.
                    Wait(record, s, "Waiting for the excavation around " + job.DepositName,
                        RetryTicks);
                    return;
                }
                // The claim made here may fail; the cut branch claims again on arrival and sends
                // the worker searching if it cannot.
                MiningExcavation.Retarget(job, plan, free);
                MiningReservation.TryClaim(deposit, job.Section, s.Worker,
                    Now + ReservationTicks);
                s.Phase = MiningState.Step.Travel;
                s.TravelUntil = Now + FlightBudget(workerZdo.GetPosition(), Hover(job, s.Slot));
                s.Status = "Excavating layer " + plan.Layers + " around " + job.DepositName
                    + " (" + plan.RemainingTasks + " cuts left)";
                Save(record, s);
                return;
            }
            // Recovers the task number from the section index, e.g. 10003 gives cut 3.
            int cut = job.Section - 10000;
            if (!plan.TaskPending(cut))
            {
                Release(deposit, s, job);
                Wait(record, s, "Cut already made — searching again", 0L);
                return;
            }
            if (!MiningReservation.TryClaim(deposit, job.Section, s.Worker,
                    Now + ReservationTicks))
            {
                // Another worker replanned the layer and owns this instruction now.
                Wait(record, s, "Cut taken by another Orebringer", 0L);
                return;
            }
            // The first pass only enters Digging and stamps DigAt, so the 0.35 s cast delay counts
            // from here.
            if (job.Stage != MiningState.Stage.Digging)
            {
                job.Stage = MiningState.Stage.Digging;
                job.DigAt = Now;
                s.Status = "Excavating layer " + plan.Layers + " around " + job.DepositName;
                Save(record, s);
                return;
            }
            if (Now < job.DigAt + CastTicks) return;
            if (!MiningClearance.InPlace(s.Worker, workerZdo.GetPosition(), Hover(job, s.Slot)))
            {
                Status(record, s, "Moving above the dig at " + job.DepositName);
                return;
            }
            // Takes the next pending operation of this cut.
            MiningExcavation.Op op = plan.NextOp(cut);
            // A cut whose far edge is outside the woken reach is blocked; otherwise the gate
            // decides. A cut that is allowed but cannot be queued is retried on the next tick.
            string blocked = MiningActivity.Unseen(MiningExcavation.Farthest(op,
                deposit.GetPosition()), MiningActivity.WokenReach(deposit))
                ? "Too much is built further out to dig here while away"
                : MiningExcavation.Gate(op, plan.Level, job.Player);
            // A cut counts as done once queued or blocked, so a blocked cut never stalls the
            // layer.
            if (blocked == null && !MiningExcavation.Queue(deposit, op, plan.Level, out string wait))
            { if (wait != null) Status(record, s, wait); return; }
            // A blocked operation is marked Blocked rather than queued, so it counts as handled.
            if (blocked != null) op.State = MiningExcavation.CutState.Blocked;
            // Done and layer are read after the operation, so queuing or blocking the last
            // operation closes the cut, and possibly the whole layer, in the same step.
            bool done = !plan.TaskPending(cut);
            bool layer = !plan.Pending;
            if (layer) MiningExcavation.CompleteLayer(plan);
            MiningExcavation.Save(deposit, plan);
            // The cut has more operations: stay in this phase and run the next one on the
            // following step.
            if (!done)
            {
                if (blocked != null) Status(record, s,
                    blocked + " — cut skipped");
                return;
            }
            Release(deposit, s, job);
            s.Current = null;
            s.RetryAt = 0L;
            s.Phase = MiningState.Step.Search;
            s.Status = (blocked != null ? blocked + " — cut skipped; " : "") +
                (layer ? "Layer " + plan.Layers + " around " + job.DepositName + " open"
                    : "Excavating around " + job.DepositName + ": "
                        + plan.RemainingTasks + " cuts left");
            // With work off, the replan flag is raised when the cut finishes.
            if (PostWork.Disabled(post)) s.ReplanAfterAction = true;
            Save(record, s);
        }

        /// <summary>
        /// Strikes the section once ExtractUntil has passed. Drops that spawn are collected at
        /// once, and the worker then either completes (section dead) or moves to Gather to catch
        /// later drops.
        /// </summary>
        static void Extract(ZDO record, MiningState s, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            if (!Hold(record, s, out ZDO deposit, out GameObject target, out MiningTargets.Section targetSection))
                return;
            if (!ReadyToMine(record, s, workerZdo))
                return;
            if (Now < job.ExtractUntil)
            {
                Status(record, s, "Extracting " + job.DepositName);
                return;
            }
            Character character = FarmRecoveryRecord.Instance<Character>(workerZdo);
            // A MineRock strike needs the spirit's Character instance. The worker waits up to 3 s
            // past ExtractUntil for it, then skips the section.
            if (job.Kind == MiningState.Kind.MineRock && !character)
            {
                if (Now < job.ExtractUntil + ConfirmTicks)
                {
                    Status(record, s, "Waiting for the Orebringer's body at " + job.DepositName);
                    return;
                }
                Skip(record, s, deposit, "Orebringer body not loaded here — section skipped");
                return;
            }
            // MiningStrike.Admit is given the frame count and can defer the strike to a later
            // step.
            if (!MiningStrike.Admit(Time.frameCount)) return;
            MiningGather.Snapshot(job.Center, job.Snapshot);
            // The state is saved as Struck, with HitAt set and Found reset, before the strike
            // itself runs.
            job.HitAt = Now;
            job.Stage = MiningState.Stage.Struck;
            job.Found = 0;
            Save(record, s);
            HitData hit = MiningStrike.Build(targetSection, character,
                workerZdo.GetPosition(), job.ToolTier, job.ToolWorldLevel,
                MiningStrike.SectionDamage(target, job.Kind));
            List<ItemDrop> spawned = new List<ItemDrop>();
            MiningStrike.Strike(target, job.Kind, hit, spawned);
            // For sections reached through a crypt opening, the spawned drops are brought to the
            // worker before collection.
            if (MiningCrypt.Through(job.Deposit, job.Section))
                MiningGather.Bring(spawned, workerZdo.GetPosition());
            job.Found += MiningGather.CollectSpawned(record, s, spawned, true);
            // A section dead straight after the strike completes without waiting through the
            // gather window.
            if (MiningStrike.SectionDead(deposit, target, job.Kind, job.Section,
                    MiningStrike.FullHealth(target, job.Kind)))
            {
                Complete(record, s, deposit, job);
                return;
            }
            s.Phase = MiningState.Step.Gather;
            job.Stage = MiningState.Stage.Collecting;
            job.GatherUntil = Now + GatherTicks;
            s.Status = "Collecting ore from " + job.DepositName;
            Save(record, s);
        }

        /// <summary>
        /// Waits for the struck section to die, striking once more if it is still alive 3 s after
        /// the hit. It keeps collecting new drops until GatherUntil and then completes.
        /// </summary>
        static void Gather(ZDO record, MiningState s, ZDO workerZdo)
        {
            MiningState.Job job = s.Current;
            if (MiningExcavation.IsLoose(job.Section))
            { GatherLoose(record, s); return; }
            // The result is not checked; the deposit may be null here and is passed on as it is.
            Resolve(job, out ZDO deposit, out GameObject target, out _);
            if (deposit is not null && deposit.GetOwner() != ZNet.GetUID()) return;
            if (!MiningStrike.SectionDead(deposit, target, job.Kind, job.Section,
                    target ? MiningStrike.FullHealth(target, job.Kind) : 0f))
            {
                if (Now < job.HitAt + ConfirmTicks) return;
                MiningTargets.Section remaining = target ? MiningTargets.SectionAt(
                    target, job.Kind, deposit, job.Section) : null;
                // A section still standing after the confirm window gets one restrike.
                if (remaining is not null && remaining.Alive)
                {
                    // Striking again would loop forever on a deposit that
                    // genuinely refuses this worker.
                    if (job.Found < 0)
                    {
                        Skip(record, s, deposit, "Deposit refused the strike — check the pickaxe tier");
                        return;
                    }
                    if (!ReadyToMine(record, s, workerZdo))
                        return;
                    if (!MiningStrike.Admit(Time.frameCount)) return;
                    Character character = FarmRecoveryRecord.Instance<Character>(workerZdo);
                    HitData hit = MiningStrike.Build(remaining, character,
                        workerZdo.GetPosition(), job.ToolTier, job.ToolWorldLevel,
                        MiningStrike.SectionDamage(target, job.Kind));
                    job.HitAt = Now;
                    // Found is set to -1 and saved before striking, so the marker holds unless
                    // pickups arrive.
                    job.Found = -1;
                    job.GatherUntil = Now + GatherTicks;
                    Save(record, s);
                    List<ItemDrop> strikePickups = new List<ItemDrop>();
                    MiningStrike.Strike(target, job.Kind, hit, strikePickups);
                    if (MiningCrypt.Through(job.Deposit, job.Section))
                        MiningGather.Bring(strikePickups, workerZdo.GetPosition());
                    if (strikePickups.Count > 0)
                    {
                        job.Found = MiningGather.CollectSpawned(record, s, strikePickups, true);
                        Save(record, s);
                    }
                    return;
                }
            }
            // Clears the restrike marker before counting drops normally.
            if (job.Found < 0) job.Found = 0;
            bool owned = MiningGather.ResumePickups(record, s);
            foreach (MiningGather.Candidate drop in MiningGather.NewDrops(job))
            {
                // Drops already being picked up are not collected twice.
                if (job.Pickups.Any(p => p.Drop == drop.Id)) continue;
                if (MiningGather.Collect(record, s, drop)) job.Found++;
            }
            if (Now < job.GatherUntil) return;
            // When ResumePickups reports that it does not own the pickups, they are abandoned
            // before completion.
            if (!owned) MiningGather.Abandon(s);
            Complete(record, s, deposit, job);
        }

        /// <summary>
        /// Fetches loose drops in a single step, sweeps an 8 m area around the job centre for loose
        /// names, and then searches again or delivers depending on free slots.
        /// </summary>
        static void GatherLoose(ZDO record, MiningState s)
        {
            bool owned = MiningGather.ResumePickups(record, s);
            int moved = MiningGather.CollectSpawned(record, s,
                MiningGather.LooseHere(s), false);
            if (!owned) MiningGather.Abandon(s);
            MiningGather.Sweep(s, s.Current.Center, 8f, MiningGather.LooseNames);
            s.Current = null;
            s.RetryAt = 0L;
            s.Phase = MiningGather.FreeSlots(s.Cargo) >= MinFreeSlots
                ? MiningState.Step.Search : MiningState.Step.Deliver;
            s.Status = "Collected " + moved + " loose drops"
                + (s.Loose.Count > 0 ? "; " + s.Loose.Count + " still waiting" : "");
            Save(record, s);
        }

        /// <summary>
        /// Closes a mined section: releases the claim, refreshes the crypt data for interior jobs,
        /// rescans after destructibles, sweeps drops within 14 m of the deposit and picks the next
        /// phase by free cargo slots.
        /// </summary>
        static void Complete(ZDO record, MiningState s, ZDO deposit, MiningState.Job job)
        {
            Release(deposit, s, job);
            if (MiningDungeon.Interior(job.Center))
            {
                MiningCrypt.Refresh(job.Center);
                MiningCrypt.Invalidate(job.Deposit);
            }
            if (job.Kind == MiningState.Kind.Destructible) MiningTargets.Rescan(MiningRecord.Post(s));
            s.LastDeposit = job.Deposit;
            if (job.Kind == MiningState.Kind.Destructible
                && MiningDungeon.Interior(job.Center))
            {
                // For an interior destructible, a successor deposit found at the same position
                // becomes LastDeposit.
                ZDOID successor = MiningCrypt.Successor(job.DepositPosition);
                if (successor != ZDOID.None) s.LastDeposit = successor;
            }
            MiningGather.Sweep(s, job.DepositPosition, 14f, job.Drops);
            string summary = job.Found > 0
                ? "Extracted " + job.DepositName + ": " + job.Found + " drops"
                : "Section extracted; no drops";
            if (s.Loose.Count > 0) summary += "; " + s.Loose.Count
                + " drops wait for the next trip";
            s.Current = null;
            s.RetryAt = 0L;
            s.Phase = MiningGather.FreeSlots(s.Cargo) >= MinFreeSlots
                ? MiningState.Step.Search : MiningState.Step.Deliver;
            s.Status = summary;
            if (PostWork.Disabled(Post(s))) s.ReplanAfterAction = true;
            Save(record, s);
        }

        /// <summary>
        /// Picks a linked chest that can take the cargo and starts a Deliver flight to it.
        /// Candidates are asked starting from LastChest, and unset is true when the last status
        /// meant storage full. Full chests are counted, and so are those VaultHint.Unset marks.
        /// </summary>
        internal static void BeginDeliver(ZDO record, MiningState s, ZDO post)
        {
            MiningOutputs outputs = MiningOutputs.Of(post);
            if (outputs is null || outputs.Chests.Count == 0)
            {
                Wait(record, s, "No output chest linked — cargo retained", RetryTicks);
                return;
            }
            bool unset = VaultHint.Means(s.Status, "Storage full");
            string reason = null;
            int full = 0;
            int stamped = 0;
            List<HaulerFilter> filters = new List<HaulerFilter>();
            foreach (FarmStorageState.Link link in outputs.Candidates(s.LastChest, unset))
            {
                string invalid = MiningOutputs.Validate(post, link, out Container chest);
                // The first validation failure is kept as the reason, unless a storage-full result
                // came earlier.
                if (invalid is not null) { reason ??= invalid; continue; }
                chest.Load();
                ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
                if (!MiningDelivery.Plan(s, zdo, chest.GetInventory(), out _, out _))
                {
                    full++;
                    if (VaultHint.Unset(chest)) stamped++;
                    reason ??= "Storage full";
                    filters.Add(WorkerChestFilter.Read(zdo));
                    continue;
                }
                s.DeliverLink = link;
                s.Phase = MiningState.Step.Deliver;
                s.RetryAt = 0L;
                // The flight budget is measured from LastPosition, the worker position recorded in
                // Execute.
                s.TravelUntil = Now + FlightBudget(s.LastPosition, link.Position);
                s.Status = "Delivering to "
                    + HaulerUI.ChestName(link, chest);
                Save(record, s);
                return;
            }
            // The filter check runs only when as many chests were refused for space as are linked
            // and VaultHint.Unset marked none of them.
            string refused = filters.Count == outputs.Chests.Count && stamped == 0
                ? MiningWork.Refused(
                    FarmCargo.Unpack(s.Cargo), filters)
                : null;
            if (refused is not null)
            {
                Wait(record, s, refused, RefusedRetryTicks);
                return;
            }
            // With no reason, or only storage full, the message comes from VaultHint.Explain with
            // the stamped and full counts; otherwise the first validation failure is shown.
            Wait(record, s, reason == null || reason == "Storage full"
                ? VaultHint.Explain("Storage full", stamped, full) : reason, RetryTicks);
        }

        /// <summary>
        /// Names the cargo items that have a drop prefab but that no chest filter accepts. Names
        /// are localised when possible and duplicates removed, and at most three are shown.
        /// Example: items A, B, A that no filter takes give "No chest takes A, B — link one that
        /// does". It returns null when every item is accepted.
        /// </summary>
        internal static string Refused(List<ItemDrop.ItemData> cargo, List<HaulerFilter> filters)
        {
            List<string> unheld = cargo.Where(i => i?.m_dropPrefab
                && !filters.Any(f => f?.Accepts(i) == true))
                .Select(i => Localization.instance != null
                    ? Localization.instance.Localize(i.m_shared.m_name)
                    : i.m_dropPrefab.name)
                .Distinct().ToList();
            return unheld.Count == 0 ? null
                : NoChestTakes + string.Join(", ", unheld.Take(3)) + " — link one that does";
        }

        static void Deliver(ZDO record, MiningState s, ZDO post, ZDO workerZdo, MiningNetwork.Command c)
        {
            FarmStorageState.Link link = s.DeliverLink;
            // With no link the worker goes straight back to Idle, and Idle's delivery check runs
            // again at once.
            if (link is null)
            {
                s.Phase = MiningState.Step.Idle;
                s.RetryAt = 0L;
                Save(record, s);
                return;
            }
            string invalid = MiningOutputs.Validate(post, link, out Container chest);
            if (invalid is not null)
            {
                Wait(record, s, invalid + " — cargo retained", RetryTicks);
                return;
            }
            // Farther than 2.5 m from the chest: keep flying until the budget runs out.
            if ((workerZdo.GetPosition() - chest.transform.position).sqrMagnitude
                    > ChestArriveSqr)
            {
                if (Now >= s.TravelUntil)
                    Wait(record, s, "Flight path blocked — cargo retained", RetryTicks);
                return;
            }
            // Only the client that owns the chest performs the transfer.
            if (!chest.IsOwner()) return;
            chest.Load();
            ZDO chestZdo = chest.GetComponent<ZNetView>().GetZDO();
            // When the cargo no longer fits, LastChest is remembered so the next BeginDeliver call
            // is aware of this chest.
            if (!MiningDelivery.Plan(s, chestZdo, chest.GetInventory(), out Inventory after, out List<ItemDrop.ItemData> cargoAfter))
            {
                s.LastChest = link.Chest;
                Wait(record, s, VaultHint.Explain("Storage full",
                    VaultHint.Unset(chestZdo) ? 1 : 0, 1), 0L);
                return;
            }
            Guid operation = Guid.NewGuid();
            // Capture both expected states before mutating the ZDO; another worker must
            // not see an entry while this save is being constructed.
            byte[] before = FarmCargo.InventoryBytes(chest.GetInventory());
            byte[] afterBytes = FarmCargo.InventoryBytes(after);
            byte[] cargoBytes = FarmCargo.Pack(cargoAfter);
            // The chest is locked for this worker and operation until c.Until; a busy chest only
            // updates the status.
            if (!WorkerResources.TryAcquire(chestZdo, s.Worker, operation,
                    c.Until, true))
            { Status(record, s, "Chest busy — waiting"); return; }
            // The journal (operation, chest, expected inventories before and after, remaining
            // cargo, filter revision) is saved before Settle so the pending transfer is on record.
            s.Operation = operation;
            s.PendingChest = link;
            s.Before = before;
            s.After = afterBytes;
            s.CargoAfter = cargoBytes;
            s.FilterRevision = WorkerChestFilter.Read(chestZdo)?.Revision ?? 0L;
            s.Status = "Transfer pending";
            Save(record, s);
            MiningDelivery.Settle(record, s, c);
        }

        /// <summary>
        /// Saves only when the text changes, and cuts it to 256 characters.
        /// </summary>
        internal static void Status(ZDO record, MiningState s, string status)
        {
            if (s.Status == status) return;
            s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
            Save(record, s);
        }

        /// <summary>
        /// The command's character must be a live player owned by the sending peer, with the same
        /// player id, and with settings access at the worker's anchor.
        /// </summary>
        static bool Access(MiningState s, MiningNetwork.Command c, out Player player)
        {
            player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            return player && !player.IsDead() && player.GetOwner() == c.Peer
                && player.GetPlayerID() == c.Player && FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
        }

        /// <summary>
        /// Creates the spirit for a vacant slot and charges one offering. State and body are set up
        /// first, and the offering is removed last; any failure before payment rolls the record
        /// back.
        /// </summary>
        static void Summon(ZDO record, MiningState s, MiningNetwork.Command c)
        {
            // Only the local player may summon, on the client that owns both the player and the
            // record, within 6 m of the anchor (36 squared).
            if (!CanSummon(s) || !Access(s, c, out Player player) || player != Player.m_localPlayer
                || player.GetOwner() != ZNet.GetUID() || Post(s) == null
                || (s.Anchor - player.transform.position).sqrMagnitude > 36f) return;
            ZDO schedule = Post(s);
            // Checks the slots already living against the shrine's slot count before any offering
            // is looked up.
            if (Living(schedule) >= MiningAttachment.WorkerSlots(schedule))
            {
                c.Feedback = "This shrine has no free Orebringer slot. Your summoning stone was not used.";
                return;
            }
            // Summoning is the payment event, so an ingredient whose stack is not
            // consumed cannot create a free spirit.
            ItemDrop.ItemData offering = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab
                    && i.m_dropPrefab.name == "Fenvelor_MiningOffering" && i.m_stack > 0);
            if (offering == null)
            {
                c.Feedback = "You need an Orebringer summoning stone in your inventory.";
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Fenvelor_MiningSpirit");
            if (!prefab) return;
            GameObject body = null;
            bool consumed = false;
            // Serialised state kept for rolling back a failed summon.
            byte[] committed = s.Serialize();
            try
            {
                // Spawn grid of eight columns, 0.7 m apart: x = (slot % 8 - 3.5) * 0.7 and z = 0.8
                // + (slot / 8) * 0.7, at 1.5 m up. Example: slot 9 gives x = -1.75 and z = 1.5.
                body = UnityEngine.Object.Instantiate(prefab, s.Anchor
                    + new Vector3((s.Slot % 8 - 3.5f) * 0.7f, MiningWork.HoverOutset,
                        MiningWork.ChestHover + s.Slot / 8 * 0.7f), Quaternion.identity);
                ZNetView view = body.GetComponent<ZNetView>();
                Character character = body.GetComponent<Character>();
                // Client prediction must never leave an unpersisted body or consume
                // a concurrently submitted offering for an impossible summon.
                if (!view || !view.IsValid() || !view.IsOwner() || !character || record.GetOwner() != ZNet.GetUID())
                    throw new InvalidOperationException("Miner spawn authority unavailable");
                s.Worker = c.Request;
                s.ClearTransaction();
                s.ResetWork();
                s.Skipped.Clear();
                s.LastPosition = body.transform.position;
                // SummonedAt is set to at least one tick after the latest summon among the
                // shrine's slots, unless that value is already at DateTime.MaxValue ticks.
                // Example: latest 500 and Now 400 give 501.
                long lastSummon = Slots(schedule).Select(Peek)
                    .Where(other => other != null).Select(other => other.SummonedAt).DefaultIfEmpty(0L).Max();
                s.SummonedAt = Math.Max(Now,
                    lastSummon < DateTime.MaxValue.Ticks ? lastSummon + 1L : lastSummon);
                ZDO z = view.GetZDO();
                // These stamps are what the relink check in Execute compares against.
                z.Set("fenvelor.mining.worker.v1", s.Worker.ToString("N"));
                z.Set("fenvelor.mining.slot.v1", s.SlotIdentity.ToString("N"));
                z.Set("fenvelor.mining.anchor.v1", s.Anchor);
                z.Set("fenvelor.mining.index.v1", s.Slot);
                character.SetTamed(true);
                character.SetMaxHealth(60f);
                character.SetHealth(60f);
                record.SetConnection(
                    ZDOExtraData.ConnectionType.Spawned, z.m_uid);
                Save(record, s);
                // Last, after every operation that can throw, so a failed spawn is
                // never debited.
                consumed = true;
                if (!player.GetInventory().RemoveItem(offering, 1))
                { consumed = false; throw new InvalidOperationException("Offering unavailable at payment"); }
                c.Feedback = "Orebringer "
                    + (s.Slot + 1) + " summoned. One summoning stone used. "
                    + "Next, give the shrine a pickaxe and link its output chests.";
            }
            catch
            {
                // Before payment, a failure unlinks the body, restores the committed state
                // (keeping the current revision) and destroys any owned body. The exception is
                // rethrown in both cases.
                if (!consumed)
                {
                    record.SetConnection(
                        ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                    MiningState aborted = MiningState.Read(committed);
                    aborted.Revision = s.Revision;
                    Save(record, aborted);
                    if (body && body.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(body);
                }
                throw;
            }
        }

        /// <summary>
        /// Empties a lost worker's cargo into the world one item per pass, as a small journal: save
        /// the intent, drop the item, stamp it, then commit.
        /// </summary>
        static void RecoverDrop(ZDO record, MiningState s)
        {
            s.Current = null;
            s.DeliverLink = null;
            s.ReplanAfterAction = false;
            // Resuming a Dropping journal: it is committed only when the linked drop carries this
            // operation's DropKey; otherwise the journal stays as it is.
            if (s.Phase == MiningState.Step.Dropping)
            {
                ZDO drop = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(
                    ZDOExtraData.ConnectionType.Spawned));
                if (drop == null || drop.GetString(DropKey) != s.Operation.ToString("N"))
                {
                    Status(record, s, "Recovery drop outcome unresolved; journal retained");
                    return;
                }
                FinishDrop(record, s);
                return;
            }
            // Cargo and Held are merged; nothing left means the slot becomes Dead and can be
            // refilled.
            List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo)
                .Concat(FarmCargo.Unpack(s.Held)).ToList();
            if (cargo.Count == 0)
            { s.Phase = MiningState.Step.Dead; s.Status = "Vacant — offer to replace"; Save(record, s); return; }
            // Intent is saved before spawning. Example: three items give Cargo with all three,
            // CargoAfter with the last two, and a new operation id.
            s.Cargo = FarmCargo.Pack(cargo);
            s.Held = Array.Empty<byte>();
            s.CargoAfter = FarmCargo.Pack(cargo.Skip(1).ToList());
            s.Operation = Guid.NewGuid();
            s.Phase = MiningState.Step.Dropping;
            s.Status = "Recovering items";
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
            Save(record, s);
            // The first item drops with its full stack 0.2 m above the last known position.
            ItemDrop itemDrop = ItemDrop.DropItem(cargo[0].Clone(), cargo[0].m_stack,
                s.LastPosition + Vector3.up * .2f, Quaternion.identity);
            // A failed or foreign drop throws while the saved journal stays in Dropping.
            if (!itemDrop || !itemDrop.GetComponent<ZNetView>().IsOwner())
                throw new InvalidOperationException("Recovery drop outcome unavailable");
            ZDO dropped = itemDrop.GetComponent<ZNetView>().GetZDO();
            dropped.Set(DropKey, s.Operation.ToString("N"));
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, dropped.m_uid);
            FinishDrop(record, s);
        }

        /// <summary>
        /// Commits CargoAfter as the cargo. Execute keeps calling RecoverDrop while items remain,
        /// and the slot becomes Dead once they are gone.
        /// </summary>
        static void FinishDrop(ZDO record, MiningState s)
        {
            s.Cargo = s.CargoAfter;
            s.ClearTransaction();
            // Every remaining item must be separately delivered and confirmed.
            s.Phase = FarmCargo.Empty(s.Cargo) ? MiningState.Step.Dead : MiningState.Step.Recover;
            s.Status = s.Phase == MiningState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
            Save(record, s);
        }
    }
}
