using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Vault;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Fenvelor.Upkeep
{
    /// <summary>
    /// The Hallmender's work, run on the host that executes the worker's commands. The worker
    /// floats and does not walk to a target: each command reads the worker's record, decides
    /// the next step from where the worker actually is, and saves the record again.
    /// </summary>
    internal static class UpkeepWork
    {
        internal const string DropKey = "fenvelor.upkeep.drop.v1";

        internal static long Now { get { return UpkeepNetwork.Now; } }

        // Squared distances at which the worker counts as arrived at its spot, or at a chest.
        internal const float ArriveSqr = 1.5625f;
        internal const float ChestArriveSqr = 16f;
        internal const float MendSeconds = 3f;

        // How many of the nearest needs are tested for a standing spot in one search.
        internal const int SpotTests = 24;

        // How long to wait before looking again: briefly after a blocked flight or a
        // disabled post, longer when the last search found nothing to do.
        internal static readonly long RetryTicks = 2 * TimeSpan.TicksPerSecond;
        internal static readonly long LongRetryTicks = 5 * TimeSpan.TicksPerSecond;

        // Ticks of working on one wall: three seconds at the base speed, and
        // longer for a shrine whose speed is lower.
        internal static long MendTicks(ZDO post)
        {
            // A speed of 0.5 gives six seconds.
            return (long)(MendSeconds / UpkeepAttachment.Speed(post) * TimeSpan.TicksPerSecond);
        }

        // The names of the fuel the fires are short of, in ordinal order.
        internal static string NeedFuel(IEnumerable<string> fuels)
        {
            // Sorted ordinally so the same set of fuels always gives the same text. A status
            // compared or saved only on change then stays stable.
            return NeedFuelStart + string.Join(", ",
                fuels.OrderBy(f => f, StringComparer.Ordinal).ToArray()) + " — put some in a linked chest";
        }

        // Status lines that other code compares against.
        internal const string AllMended = "All mended";
        internal const string RainWait = "Waiting for the rain to stop";
        internal const string EnemyWait = "Enemies nearby — waiting to repair";
        internal const string FlightBlocked = "Flight path blocked";
        internal const string NoChestForFires = "Link a chest with the command wand";
        internal const string NeedFuelStart = "Fires need fuel: ";
        internal const string CargoRetained = "No chest linked — fuel retained";

        // A slot can be summoned into only when it carries nothing and has no transfer
        // pending, so a second request while one is in flight does nothing.
        internal static bool CanSummon(UpkeepState s)
        {
            // Dead slots can be resummoned too, but only once nothing they carried is left to
            // recover.
            return s != null && (s.Phase == UpkeepState.Step.Vacant || s.Phase == UpkeepState.Step.Dead) &&
                FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held) && !s.Pending;
        }

        // Slack added to a post's radius before a worker counts as outside it, and
        // to the time a flight is allowed.
        internal const float HoldMargin = 20f;

        // How long a flight may take before its target counts as unreachable: half a
        // second per metre plus the margin, never less than thirty seconds.
        internal static long FlightBudget(Vector3 from, Vector3 to)
        {
            // For example, 40 m gives 20 + 20 = 40 s, while 10 m gives 25 s and is raised to 30 s.
            return (long)(Mathf.Max(30f, Vector3.Distance(from, to) / 2f + HoldMargin) *
                TimeSpan.TicksPerSecond);
        }

        internal static int FreeSlots(List<ItemDrop.ItemData> cargo)
        {
            // Ten stacks at most; this is never negative even when the cargo exceeds that.
            return Math.Max(0, 10 - cargo.Count);
        }

        // How much of one fuel a worker is carrying already.
        internal static int Held(List<ItemDrop.ItemData> cargo, string fuel)
        {
            return cargo.Where(i => (bool)i.m_dropPrefab && i.m_dropPrefab.name == fuel).Sum(i => i.m_stack);
        }

        // A living worker with nothing in hand rests while its post's work is switched off.
        internal static bool Rests(UpkeepState s, bool workOff)
        {
            // A worker in the middle of an action is not stopped by switching work off.
            return workOff && s.Living && !s.CurrentAction;
        }

        // Only a flight in progress is called off at once.
        internal static bool FlightToLetGo(UpkeepState s)
        {
            return s.Phase == UpkeepState.Step.Travel && s.Current != null;
        }

        // Whether a job's target now lies outside the post's radius plus the margin,
        // after the post moved or shrank.
        internal static bool OutsideRadius(UpkeepState.Job job, ZDO post)
        {
            return job != null && post != null &&
                !UpkeepPost.Inside(post.GetPosition(), job.Center, UpkeepPost.Radius(post) + HoldMargin);
        }

        // Runs one command against a worker's record.
        internal static void Execute(ZDO record, UpkeepNetwork.Command c)
        {
            // Post edits act on the record directly and never read a worker state, so they work
            // even when the state is unreadable.
            if (UpkeepNetwork.IsPostAction(c.Action))
            {
                UpkeepOutputs.Edit(record, c);
                return;
            }
            UpkeepState s = UpkeepRecord.Read(record);
            if (s == null) return;
            ZDO post;

            // An operation can be accepted by a worker another host built before this host saw
            // the worker's own creation data.  Once the spirit is here, bind that actual ZDO id
            // rather than keeping a worker id with no associated worker entity.
            if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None &&
                c.Worker != ZDOID.None)
            {
                ZDO candidate = ZDOMan.instance.GetZDO(c.Worker);
                if (candidate != null && candidate.GetPrefab() == "Fenvelor_UpkeepSpirit".GetStableHashCode() &&
                    candidate.GetString("fenvelor.upkeep.worker.v1", "") == s.Worker.ToString("N"))
                    record.SetConnection(ZDOExtraData.ConnectionType.Spawned, candidate.m_uid);
            }

            // While the post's work is switched off a resting worker takes no work; a flight
            // in progress is called off so it idles at the shrine.
            if (c.Action == UpkeepNetwork.Action.StartWork && !c.Gone &&
                !s.Pending && Rests(s, PostWork.Disabled(UpkeepRecord.Post(s))))
            {
                if (FlightToLetGo(s))
                    Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
                return;
            }

            if (c.Action == UpkeepNetwork.Action.Summon)
            {
                Summon(record, s, c);
                return;
            }

            // Chest editing is not work and works from any distance.
            if (c.Action == UpkeepNetwork.Action.Open || c.Action == UpkeepNetwork.Action.Close ||
                c.Action == UpkeepNetwork.Action.Take || c.Action == UpkeepNetwork.Action.Put)
            {
                UpkeepInventory.Execute(record, s, c);
                return;
            }

            // Only StartWork and Retire go on to the work below, and both take the same path.
            if (c.Action != UpkeepNetwork.Action.StartWork && c.Action != UpkeepNetwork.Action.Retire) return;

            // A transfer, fetch, exchange or drop already under way is settled before
            // anything new is decided.
            if (s.Phase == UpkeepState.Step.Deliver && s.PendingChest != null)
            {
                UpkeepDelivery.Settle(record, s, c);
                return;
            }
            if (s.FetchPending)
            {
                UpkeepSupply.Take(record, s, c);
                return;
            }
            if (s.Phase == UpkeepState.Step.Exchange)
            {
                UpkeepInventory.Settle(record, s, false);
                return;
            }
            if (s.Phase == UpkeepState.Step.Recover || s.Phase == UpkeepState.Step.Dropping)
            {
                RecoverDrop(record, s);
                return;
            }

            // A worker that has gone lets go of its job. If its body is still here and held
            // by this host, its position is kept and it is removed; if it is missing or dead,
            // what it carried is recovered where it was last seen.
            if (c.Gone)
            {
                Let(s);
                s.Current = null;
                s.DeliverLink = null;
                UpkeepSpirit w = FarmRecoveryRecord.Instance<UpkeepSpirit>(UpkeepRecord.Worker(record, s));
                if (w && w.View.IsOwner())
                {
                    s.LastPosition = w.transform.position;
                    s.Phase = UpkeepState.Step.Recover;
                    s.Status = "Recovering items";
                    UpkeepRecord.Save(record, s);
                    // Destroyed only after the Recover phase is saved, so the record never refers
                    // to a body it no longer expects.
                    ZNetScene.instance.Destroy(w.gameObject);
                }
                else if (UpkeepRecord.Worker(record, s) == null ||
                    UpkeepRecord.Worker(record, s).GetFloat(ZDOVars.s_health, 60f) <= 0f)
                {
                    s.Phase = UpkeepState.Step.Recover;
                    s.Status = "Recovering items";
                    UpkeepRecord.Save(record, s);
                }
                return;
            }

            post = UpkeepRecord.Post(s);
            ZDO workerZdo = UpkeepRecord.Worker(record, s);
            if (!s.Living || post == null || workerZdo == null)
                return;
            s.LastPosition = workerZdo.GetPosition();

            // Nothing is decided while the worker's inventory is open.
            if (FarmWorkerInventory.IsOpen(record, Now)) return;

            if (s.Phase == UpkeepState.Step.Fetch && s.Current != null &&
                s.Current.Kind == UpkeepState.Task.Fetch)
            {
                UpkeepSupply.Take(record, s, c);
                return;
            }

            // A target can fall outside the radius after the post shrinks or moves.
            if (s.Phase == UpkeepState.Step.Travel || s.Phase == UpkeepState.Step.Mend)
            {
                if (OutsideRadius(s.Current, post))
                {
                    Wait(record, s, "Outside the new work radius — coming back", 0);
                    return;
                }
            }

            switch (s.Phase)
            {
                case UpkeepState.Step.Idle:    Idle(record, s, post); break;
                case UpkeepState.Step.Search:   Search(record, s, post, workerZdo); break;
                case UpkeepState.Step.Travel:   Travel(record, s, post, workerZdo); break;
                case UpkeepState.Step.Mend:     Mend(record, s); break;
                case UpkeepState.Step.Deliver:  Deliver(record, s, post, workerZdo, c); break;
                default:
                    s.ResetWork();
                    UpkeepRecord.Save(record, s);
                    break;
            }
        }

        // Releases the claim on the current job's target.
        private static void Let(UpkeepState s)
        {
            if (s.Current != null) UpkeepScan.Release(s.Current.Target, s.Worker);
        }

        internal static void Wait(ZDO record, UpkeepState s, string status, long delay, bool hold = false)
        {
            Let(s);
            s.Current = null;
            s.DeliverLink = null;
            s.Phase = UpkeepState.Step.Idle;
            s.Status = status;
            s.RetryAt = Now + delay;
            // With hold set, the travel deadline is reused as a hold until the retry time.
            s.TravelUntil = hold ? Now + delay : 0;
            UpkeepRecord.Save(record, s);
        }

        // Fixed and finished, or found gone: either way the next look should not wait.
        internal static void Done(ZDO record, UpkeepState s, string status)
        {
            Let(s);
            s.Current = null;
            // RetryAt is cleared so Idle's wait does not apply to the next search.
            s.RetryAt = 0;
            s.Phase = UpkeepState.Step.Search;
            s.Status = status;
            UpkeepRecord.Save(record, s);
        }

        private static void Idle(ZDO record, UpkeepState s, ZDO post)
        {
            if (Now < s.RetryAt) return;

            if (PostWork.Disabled(post))
            {
                Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
                return;
            }

            s.Phase = UpkeepState.Step.Search;
            s.Status = "Looking for work";
            UpkeepRecord.Save(record, s);
        }

        private static void Search(ZDO record, UpkeepState s, ZDO post, ZDO workerZdo)
        {
            var cargo = FarmCargo.Unpack(s.Cargo);

            // Where it is deciding from.
            Vector3 from = workerZdo.GetPosition();
            UpkeepScan.Area area = UpkeepScan.Of(post);
            List<UpkeepScan.Need> repairs = area.Repairs.Where(
                x => x.Thing && !UpkeepScan.Claimed(x.Target, s.Worker) && !UpkeepScan.CantReach(x.Target)).ToList();
            List<UpkeepScan.Need> fires = area.Fires.Where(
                x => x.Thing && !UpkeepScan.Claimed(x.Target, s.Worker) && !UpkeepScan.CantReach(x.Target)).ToList();

            // A fire is worth going to only if the worker already carries its fuel or a
            // linked chest holds some.
            var chests = new Dictionary<string, FarmStorageState.Link>();
            var lacking = new HashSet<string>();
            bool loading = false;
            var viable = new List<UpkeepScan.Need>();
            foreach (var f in fires)
            {
                if (Held(cargo, f.Fuel) > 0) { viable.Add(f); continue; }
                FarmStorageState.Link l;
                if (!chests.TryGetValue(f.Fuel, out l))
                {
                    bool pending;
                    chests[f.Fuel] = l = UpkeepSupply.Find(post, f.Fuel, out pending);
                    loading |= pending;
                    if (l == null && !pending) lacking.Add(f.Fuel);
                }
                if (l != null) viable.Add(f);
            }

            // Tested in order, nearest first. A fire whose fuel must first be fetched
            // needs no spot beside it yet.
            Vector3 hover = Vector3.zero;
            UpkeepScan.Need n = Reachable(repairs, viable, from, t =>
            {
                if (!UpkeepScan.StillNeeded(t)) return false;
                if (t.Fire && Held(cargo, t.Fuel) == 0) return true;
                if (UpkeepFlight.Spot(t.Thing, from, out hover)) return true;
                UpkeepScan.Unreachable(t.Target);
                return false;
            }, out bool more);
            // The state is not saved, so the worker stays in Search.
            if (more) return; // nothing decided; search again on schedule

            if (n == null)
            {
                Nothing(record, s, post, area, cargo, lacking, loading);
                return;
            }

            var job = new UpkeepState.Job
            {
                Operation = Guid.NewGuid(),
                Kind = n.Fire ? UpkeepState.Task.Refuel : UpkeepState.Task.Repair,
                Center = n.At,
                Target = n.Target,
                Fuel = n.Fuel,
                Name = n.Name
            };

            // A fire with nothing of its own fuel to put in it: go to a chest that has some.
            if (n.Fire && Held(cargo, n.Fuel) == 0)
            {
                // With no free slot, deliver what is carried first.
                if (FreeSlots(cargo) < 1) { BeginDeliver(record, s, post); return; }
                FarmStorageState.Link link = chests[n.Fuel];
                Container chest = FarmStorage.Resolve(link);
                job.Kind = UpkeepState.Task.Fetch;
                job.Chest = link;
                // The job is centred on the chest, so the radius check tests the chest. The claim,
                // however, is on the fire.
                job.Center = link.Position;
                job.Found = UpkeepSupply.Wanted(post, area, n.Fuel, s);
                // The spot is tested against a null object when the chest is not loaded.
                if (!UpkeepFlight.Spot(chest ? chest.gameObject : null, from, out job.Spot))
                {
                    UpkeepScan.Unreachable(link.Hint);
                    Wait(record, s, FlightBlocked, RetryTicks, hold: true);
                    return;
                }
                UpkeepScan.Claim(n.Target, s.Worker);
                s.Current = job;
                s.Phase = UpkeepState.Step.Travel;
                s.TravelUntil = Now + FlightBudget(from, job.Spot);
                s.Status = "Fetching fuel from " + Hauling.HaulerUI.ChestName(link);
                UpkeepRecord.Save(record, s);
                return;
            }

            job.Spot = hover;
            UpkeepScan.Claim(n.Target, s.Worker);
            s.Current = job;
            s.Phase = UpkeepState.Step.Travel;
            s.TravelUntil = Now + FlightBudget(from, job.Spot);
            s.Status = n.Fire ? "Going to a " + n.Name + " that needs fuel" : "Going to repair a " + n.Name;
            UpkeepRecord.Save(record, s);
        }

        // The nearest need that passes the spot test, trying at most SpotTests of them.
        // Failed ones are removed from the lists; more is set when untested ones remain.
        internal static UpkeepScan.Need Reachable(List<UpkeepScan.Need> repairs, List<UpkeepScan.Need> fires, Vector3 from, Func<UpkeepScan.Need, bool> hover, out bool more)
        {
            more = false;
            for (int i = 0; i < SpotTests; i++)
            {
                UpkeepScan.Need n = UpkeepScan.Next(repairs, fires, from);
                if (n == null) return null;
                if (hover(n)) return n;
                repairs.Remove(n);
                fires.Remove(n);
            }
            more = repairs.Count + fires.Count > 0;
            return null;
        }

        // Nothing reachable to do. Cargo no fire can use is delivered; otherwise the
        // status says why the worker is waiting.
        private static void Nothing(ZDO record, UpkeepState s, ZDO post, UpkeepScan.Area area, List<ItemDrop.ItemData> cargo, HashSet<string> missing, bool loading)
        {
            int chests = UpkeepOutputs.Of(post)?.Chests.Count ?? 0;
            if (cargo.Count > 0 && chests > 0 &&
                !area.Fires.Any(f => Held(cargo, f.Fuel) > 0))
            {
                BeginDeliver(record, s, post);
                return;
            }
            // The first matching reason wins. A missing chest outranks missing fuel, and rain is
            // reported only when nothing else applies.
            string status =
                chests == 0 && area.Fires.Count > 0 ? NoChestForFires :
                missing.Count > 0 ? NeedFuel(missing.Select(UpkeepScan.FuelName)) :
                loading ? "Waiting for a linked chest to load" :
                area.Repairs.Concat(area.Fires).Any(n => UpkeepScan.CantReach(n.Target)) ? FlightBlocked :
                area.Threatened > 0 ? EnemyWait :
                area.Rained > 0 ? RainWait :
                AllMended;
            // Only a blocked flight is reported; the other reasons just wait.
            if (status == FlightBlocked) UpkeepScan.ReportBlocked(post, area);
            Wait(record, s, status, LongRetryTicks);
        }

        // The thing the job was about, or nothing if it is no longer here. It may have been
        // destroyed, or moved out of this host's sight, while the worker was coming over.
        private static GameObject Thing(UpkeepState.Job job)
        {
            ZDO z = ZDOMan.instance.GetZDO(job.Target);
            if (z == null) return null;
            if (job.Kind == UpkeepState.Task.Repair)
            {
                WearNTear w = FarmRecoveryRecord.Instance<WearNTear>(z);
                return w ? w.gameObject : null;
            }
            Fireplace f = FarmRecoveryRecord.Instance<Fireplace>(z);
            return f ? f.gameObject : null;
        }

        private static void Travel(ZDO record, UpkeepState s, ZDO post, ZDO workerZdo)
        {
            UpkeepState.Job job = s.Current;
            GameObject thing = job.Kind == UpkeepState.Task.Fetch ? null : Thing(job);
            if (job.Kind != UpkeepState.Task.Fetch && !thing)
            {
                Done(record, s, "That one is gone or not loaded here");
                return;
            }

            // If the target has moved more than three metres, follow it and pick a new spot.
            if (thing)
            {
                Vector3 drifted = thing.transform.position - job.Center;
                // 9 is squared, so three metres. The job is re-centred, and the old spot is kept
                // if no new one is found. The flight budget is not extended.
                if (drifted.sqrMagnitude > 9f)
                {
                    job.Center = thing.transform.position;
                    Vector3 dp;
                    if (UpkeepFlight.Spot(thing, workerZdo.GetPosition(), out dp)) job.Spot = dp;
                    UpkeepRecord.Save(record, s);
                    return;
                }
            }

            // ArriveSqr is 1.25 m squared.
            if ((workerZdo.GetPosition() - job.Spot).sqrMagnitude <= ArriveSqr)
            {
                if (job.Kind == UpkeepState.Task.Fetch)
                {
                    s.Phase = UpkeepState.Step.Fetch;
                    s.Status = "Taking fuel from " + Hauling.HaulerUI.ChestName(job.Chest);
                }
                else
                {
                    s.Phase = UpkeepState.Step.Mend;
                    job.WorkUntil = Now + MendTicks(post);
                    s.Status = job.Kind == UpkeepState.Task.Repair
                        ? "Repairing a " + job.Name
                        : "Adding fuel to a " + job.Name;
                }
                UpkeepRecord.Save(record, s);
                return;
            }

            if (Now >= s.TravelUntil)
            {
                // A fetch marks the chest unreachable, and any other job marks its target.
                UpkeepScan.Unreachable(job.Kind == UpkeepState.Task.Fetch ? job.Chest.Hint : job.Target);
                Wait(record, s, FlightBlocked, RetryTicks, hold: true);
            }
        }

        // Three seconds beside the work, then it is acted on once and the next look is
        // taken at once.
        private static void Mend(ZDO record, UpkeepState s)
        {
            UpkeepState.Job job = s.Current;
            if (Now < job.WorkUntil) return;

            GameObject thing = Thing(job);
            if (!thing)
            {
                Done(record, s, "That one is gone or not loaded here");
                return;
            }

            // A repair goes through the very call the player's repair tool makes, so a wall
            // mended here is saved, networked and rendered by the game's own path.
            if (job.Kind == UpkeepState.Task.Repair)
            {
                if (UpkeepScan.EnemyNear(thing.transform.position))
                {
                    // No repair while enemies are near.
                    Done(record, s, EnemyWait);
                    return;
                }
                WearNTear w = thing.GetComponent<WearNTear>();
                if (w && w.Repair())
                {
                    s.Repaired++;
                    s.LastTarget = job.Target;
                    Done(record, s, "Repaired a " + job.Name);
                    return;
                }
                // A repair the game refuses marks the target unreachable, so the next search
                // passes it over.
                UpkeepScan.Unreachable(job.Target);
                Done(record, s, "Looking for work");
                return;
            }

            Fireplace fireplace = thing.GetComponent<Fireplace>();
            ZNetView z = fireplace ? fireplace.m_nview : null;
            if (!z || !z.IsValid())
            {
                Done(record, s, "That one is gone or not loaded here");
                return;
            }

            // The amount is taken from the cargo against the fire's own current limit,
            // so nothing is destroyed.
            var cargo = FarmCargo.Unpack(s.Cargo);
            // Capacity is at least the cargo's own stack count, so a cargo over ten stacks still
            // fits in the bag.
            Inventory bag = Hauling.HaulerWork.Bag(cargo, Math.Max(10, cargo.Count));
            // The 0.001 absorbs float rounding in the stored fuel. With max 10 and fuel 6.9999,
            // room is 3 rather than 2.
            int room = Mathf.FloorToInt(fireplace.m_maxFuel -
                z.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) + 0.001f);
            int add = Math.Min(Held(cargo, job.Fuel), room);
            // Nothing held, or a full fire: no fuel moves, and the worker looks again at once.
            if (add <= 0) { Done(record, s, "Looking for work"); return; }

            int left = add;
            foreach (ItemDrop.ItemData item in bag.GetAllItems()
                .Where(i => (bool)i.m_dropPrefab && i.m_dropPrefab.name == job.Fuel).ToList())
            {
                int take = Math.Min(left, item.m_stack);
                item.m_stack -= take;
                left -= take;
                if (item.m_stack <= 0) bag.GetAllItems().Remove(item);
                if (left <= 0) break;
            }

            s.Cargo = FarmCargo.Pack(bag.GetAllItems());
            s.Fueled += add;
            s.LastTarget = job.Target;
            string name = job.Name;
            Done(record, s, "Added " + add + " fuel to a " + name);
            // The cargo is reduced and saved by Done before the fire is asked to add fuel, so a
            // failure in between cannot leave the fuel both carried and burned.
            z.InvokeRPC("RPC_AddFuelAmount", (float)add);
        }

        // Every linked chest of the post is offered in turn; the first that accepts the
        // cargo and has a reachable spot is where the worker goes. Otherwise the status
        // says why nothing could be delivered.
        internal static void BeginDeliver(ZDO record, UpkeepState s, ZDO post)
        {
            UpkeepOutputs manifest = UpkeepOutputs.Of(post);
            if (manifest == null || manifest.Chests.Count == 0)
            {
                Wait(record, s, CargoRetained, LongRetryTicks);
                return;
            }

            // A previous "Storage full" refusal is passed on so Candidates can order the chests
            // with that in mind.
            bool refused = VaultHint.Means(s.Status, "Storage full");
            string better = null;
            int full = 0, pinned = 0;
            var disabled = new List<HaulerFilter>();
            foreach (FarmStorageState.Link link in manifest.Candidates(s.LastChest, refused))
            {
                Container chest;
                string not = UpkeepOutputs.Validate(post, link, out chest);
                if (not != null) { better = better ?? not; continue; }
                chest.Load();

                ZDO cZ = chest.GetComponent<ZNetView>().GetZDO();
                if (!UpkeepDelivery.Plan(s, cZ, chest.GetInventory(), out Inventory work, out List<ItemDrop.ItemData> after))
                {
                    full++;
                    if (VaultHint.Unset(chest))
                        pinned++;
                    better = better ?? "Storage full";
                    disabled.Add(WorkerChestFilter.Read(cZ));
                    continue;
                }

                // The spot is sought from the last known position, which Execute updated this
                // command.
                if (!UpkeepFlight.Spot(chest.gameObject, s.LastPosition, out s.DeliverSpot))
                {
                    better = better ?? FlightBlocked;
                    continue;
                }

                s.DeliverLink = link;
                s.Phase = UpkeepState.Step.Deliver;
                s.RetryAt = 0;
                s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
                s.Status = "Returning fuel to " + Hauling.HaulerUI.ChestName(link, chest);
                UpkeepRecord.Save(record, s);
                return;
            }

            // When every chest refused and none is unset, the chests' filters may explain why.
            string disabledWhy = full == manifest.Chests.Count && pinned == 0 ?
                MiningWork.Refused(FarmCargo.Unpack(s.Cargo), disabled) : null;
            if (disabledWhy != null)
            {
                Wait(record, s, disabledWhy, LongRetryTicks);
                return;
            }

            // Other reasons, such as a bad link or a blocked flight, are shown as they are. A
            // full-storage message includes the pinned and full counts.
            Wait(record, s, better == null || better == "Storage full" ?
                VaultHint.Explain("Storage full", pinned, full) : better, LongRetryTicks);
        }

        private static void Deliver(ZDO record, UpkeepState s, ZDO post, ZDO workerZdo, UpkeepNetwork.Command c)
        {
            FarmStorageState.Link link = s.DeliverLink;
            // Without a link there is nothing to deliver to, and the worker goes back to Idle at
            // once.
            if (link == null)
            {
                s.Phase = UpkeepState.Step.Idle;
                s.RetryAt = 0;
                UpkeepRecord.Save(record, s);
                return;
            }

            Container chest;
            string gone = UpkeepOutputs.Validate(post, link, out chest);
            if (gone != null)
            {
                Wait(record, s, gone + " — fuel retained", RetryTicks);
                return;
            }
            // Arrival is measured to the chest itself within 4 m, not to DeliverSpot.
            if ((workerZdo.GetPosition() - chest.transform.position).sqrMagnitude > ChestArriveSqr)
            {
                if (Now >= s.TravelUntil)
                    Wait(record, s, "Flight path blocked — fuel retained", RetryTicks);
                return;
            }

            // Only the chest's owner may change it; otherwise the phase stays Deliver and the next
            // command tries again.
            if (!chest.IsOwner()) return;

            chest.Load();
            ZDO z = chest.GetComponent<ZNetView>().GetZDO();
            if (!UpkeepDelivery.Plan(s, z, chest.GetInventory(), out Inventory work, out List<ItemDrop.ItemData> after))
            {
                // Remembered so the next BeginDeliver knows which chest refused.
                s.LastChest = link.Chest;
                Wait(record, s, VaultHint.Explain("Storage full", VaultHint.Unset(z) ? 1 : 0, 1), 0);
                return;
            }
            var opId = Guid.NewGuid();

            // The chest before and after, and the cargo left over, all under one operation id.
            byte[] beforeBytes = FarmCargo.InventoryBytes(chest.GetInventory());
            byte[] afterBytes = FarmCargo.InventoryBytes(work);
            byte[] leftBytes = FarmCargo.Pack(after);
            // When the chest is busy only the status changes. The phase stays Deliver and the
            // attempt repeats on the next command.
            if (!WorkerResources.TryAcquire(z, s.Worker, opId, c.Until, true)) { Status(record, s, "Chest busy — waiting"); return; }

            // The transfer is journalled on the record before it is settled.
            s.Operation = opId;
            s.PendingChest = link;
            s.Before = beforeBytes;
            s.After = afterBytes;
            s.CargoAfter = leftBytes;
            s.FilterRevision = WorkerChestFilter.Read(z)?.Revision ?? 0;
            s.Status = "Transfer pending";
            UpkeepRecord.Save(record, s);
            UpkeepDelivery.Settle(record, s, c);
        }

        internal static void Status(ZDO record, UpkeepState s, string status)
        {
            if (s.Status == status) return;
            // Status is capped at 256 characters. It is saved only when changed, so repeated
            // identical statuses cost no write.
            s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
            UpkeepRecord.Save(record, s);
        }

        // The requesting player must be alive, owned by the requesting peer, match the
        // command's player id and have access at the shrine's anchor.
        private static bool Access(UpkeepState s, UpkeepNetwork.Command c, out Player player)
        {
            player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            return player && !player.IsDead() && player.GetOwner() == c.Peer &&
                player.GetPlayerID() == c.Player &&
                FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
        }

        // Spawns a worker for a vacant slot and takes one summoning stone from the local
        // player; the record only keeps the new worker once the stone is paid.
        private static void Summon(ZDO record, UpkeepState s, UpkeepNetwork.Command c)
        {
            Player player;
            if (!CanSummon(s) || !Access(s, c, out player) || player != Player.m_localPlayer ||
                player.GetOwner() != ZNet.GetUID() || UpkeepRecord.Post(s) == null ||
                (s.Anchor - player.transform.position).sqrMagnitude > 36f) return;
            ZDO post = UpkeepRecord.Post(s);
            if (UpkeepRecord.Living(post) >= UpkeepAttachment.WorkerSlots(post))
            {
                c.Feedback = "This shrine has no free Hallmender slot. Your summoning stone was not used.";
                return;
            }
            ItemDrop.ItemData stone = player.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_UpkeepOffering" && i.m_stack > 0);
            if (stone == null)
            {
                c.Feedback = "You need a Hallmender summoning stone in your inventory.";
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab("Fenvelor_UpkeepSpirit");
            if (!prefab) return;

            GameObject created = null;
            bool paid = false;
            byte[] before = s.Serialize();
            try
            {
                // Slots are spread along x by 0.9 m, centred on slot 1.5. Slot 0 is at -1.35 m and
                // slot 3 is at +1.35 m, all 1.5 m up and 0.8 m forward of the anchor.
                created = UnityEngine.Object.Instantiate(prefab, s.Anchor + new Vector3(
                    (s.Slot - 1.5f) * 0.9f, 1.5f, 0.8f), Quaternion.identity);
                ZNetView view = created.GetComponent<ZNetView>();
                Character body = created.GetComponent<Character>();
                if (!view || !view.IsValid() || !view.IsOwner() || !body ||
                    record.GetOwner() != ZNet.GetUID())
                    throw new InvalidOperationException("Hallmender spawn authority unavailable");
                // The full creation set is on the ZDO before the second durable write and before payment.
                s.Worker = c.Request;
                s.ClearTransaction();
                s.ResetWork();
                s.LastPosition = created.transform.position;
                long latest = UpkeepRecord.Slots(post)
                    .Select(UpkeepRecord.Peek).Where(other => other != null)
                    .Select(other => other.SummonedAt).DefaultIfEmpty(0L).Max();
                // SummonedAt is strictly later than every other slot's, so summon order is never
                // tied. For example, Now 100 and latest 100 give 101. At DateTime.MaxValue.Ticks
                // the +1 is skipped, so it cannot overflow.
                s.SummonedAt = Math.Max(Now, latest < DateTime.MaxValue.Ticks ? latest + 1 : latest);
                ZDO workerZdo = view.GetZDO();
                workerZdo.Set("fenvelor.upkeep.worker.v1", s.Worker.ToString("N"));
                workerZdo.Set("fenvelor.upkeep.slot.v1", s.SlotIdentity.ToString("N"));
                workerZdo.Set("fenvelor.upkeep.anchor.v1", s.Anchor);
                workerZdo.Set("fenvelor.upkeep.index.v1", s.Slot);
                body.SetTamed(true);
                body.SetMaxHealth(60f);
                body.SetHealth(60f);

                record.SetConnection(ZDOExtraData.ConnectionType.Spawned, workerZdo.m_uid);
                // The record names the new worker and is saved before the stone is taken. A
                // failure after this point rolls back only while paid is false.
                UpkeepRecord.Save(record, s);
                paid = true;
                if (!player.GetInventory().RemoveItem(stone, 1))
                {
                    paid = false;
                    throw new InvalidOperationException("Offering unavailable at payment");
                }
                // The slot is zero-based in the record and shown one-based here.
                c.Feedback = "Hallmender " + (s.Slot + 1) +
                    " summoned. One summoning stone used. To keep fires lit, link chests " +
                    "with the command wand and put fuel in one.";
            }
            catch
            {
                // Unless the stone was taken, the record is restored to what it was and the
                // spawned worker is removed if this host still owns it.
                if (!paid)
                {
                    record.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                    var stored = UpkeepState.Read(before);
                    // The restored state keeps the record's current revision rather than the one
                    // serialized before the attempt.
                    stored.Revision = s.Revision;
                    UpkeepRecord.Save(record, stored);
                    if (created && created.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(created);
                }
                throw;
            }
        }

        // Drops what a lost worker carried onto the ground where it was last seen, one
        // stack per step, journalled so a drop is never made twice.
        private static void RecoverDrop(ZDO record, UpkeepState s)
        {
            Let(s);
            s.Current = null;
            s.DeliverLink = null;
            if (s.Phase == UpkeepState.Step.Dropping)
            {
                // A drop counts as made only if the connected ZDO carries this operation's id.
                // Otherwise the journal is kept and nothing is dropped again. This includes a
                // throw below, which leaves the record in Dropping with no connection.
                ZDO brought = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
                if (brought == null || brought.GetString(DropKey, "") != s.Operation.ToString("N"))
                { Status(record, s, "Recovery drop outcome unresolved; journal retained"); return; }
                FinishDrop(record, s);
                return;
            }
            // Cargo and the held stack are merged into one list so both are recovered. Held is
            // emptied in the same save, so neither can be dropped twice.
            var cargo = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
            if (cargo.Count == 0)
            {
                s.Phase = UpkeepState.Step.Dead;
                s.Status = "Vacant — offer to replace";
                UpkeepRecord.Save(record, s);
                return;
            }
            s.Cargo = FarmCargo.Pack(cargo);
            s.Held = Array.Empty<byte>();
            // One stack per step: CargoAfter is the list without its first stack. With three
            // stacks, three commands are needed before the slot turns Dead.
            s.CargoAfter = FarmCargo.Pack(cargo.Skip(1).ToList());
            s.Operation = Guid.NewGuid();
            s.Phase = UpkeepState.Step.Dropping;
            s.Status = "Recovering items";
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
            UpkeepRecord.Save(record, s);

            // The drop is made only after the journal above is saved, and the dropped stack's ZDO
            // is tagged with the operation id before the record points at it. A retry can then
            // tell a finished drop from one that never happened, so one stack is never dropped
            // twice.
            ItemDrop stack = ItemDrop.DropItem(cargo[0].Clone(), cargo[0].m_stack,
                s.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
            if (!stack || !stack.GetComponent<ZNetView>().IsOwner())
                throw new InvalidOperationException("Recovery drop outcome unavailable");
            ZDO dropped = stack.GetComponent<ZNetView>().GetZDO();
            dropped.Set(DropKey, s.Operation.ToString("N"));
            record.SetConnection(ZDOExtraData.ConnectionType.Spawned, dropped.m_uid);
            FinishDrop(record, s);
        }

        // Commits a drop: the remaining cargo becomes the cargo, and the worker is vacant
        // once nothing is left.
        private static void FinishDrop(ZDO record, UpkeepState s)
        {
            s.Cargo = s.CargoAfter;
            s.ClearTransaction();
            s.Phase = FarmCargo.Empty(s.Cargo) ? UpkeepState.Step.Dead : UpkeepState.Step.Recover;
            s.Status = s.Phase == UpkeepState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
            UpkeepRecord.Save(record, s);
        }
    }
}
