using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>The spirit's life. Every branch writes its state back at the end, including failures,
/// which write a reason and a retry time. A missing post or worker means the write is skipped and
/// the next look tries again.</summary>
internal static class GuardWork
{
    /// <summary>Retry while a patrol is blocked (no chest, full bag): every two seconds.</summary>
    internal static readonly long RetryTicks = TimeSpan.TicksPerSecond * 2;

    /// <summary>A held delivery retries every ten seconds.</summary>
    internal static readonly long LongRetryTicks = TimeSpan.TicksPerSecond * 10;

    /// <summary>A patrolling spirit with a blocked chore waits four seconds between looks.</summary>
    internal static readonly long PatrolTicks = TimeSpan.TicksPerSecond * 4;

    /// <summary>
    /// The key stamped on a recovery drop with its operation id.
    /// </summary>
    internal const string DropKey = "fenvelor.guard.drop.v1";

    /// <summary>Arrival tolerance, squared.</summary>
    internal const float ArriveSqr = 2.25f; // 1.5 m

    /// <summary>The delivery chest's doorstep: within 4 m, squared.</summary>
    internal const float ChestArriveSqr = 16f;
    /// <summary>
    /// Height of the delivery spot above a chest.
    /// </summary>
    internal const float ChestHover = 1.5f;

    /// <summary>Slack in seconds added to a leg's flight budget.</summary>
    internal const float HoldMargin = 20f;
    /// <summary>Height the spirit hovers over a drop.</summary>
    internal const float Hover = 1f;

    /// <summary>Hit points of a spirit without fitted arms, and the fallback for any bad value.</summary>
    internal const float Health = 200f;

    /// <summary>Share of its max health a fallen spirit comes back with.</summary>
    internal const float RespawnHealth = .1f;

    /// <summary>Hit points per point of the fitted weapon's damage per attack.</summary>
    internal const float HealthPerDamage = 6.5f;

    /// <summary>Status lines shared by the loop and the mod wiring.</summary>
    internal const string NoChest = "Link a chest with the command wand";

    /// <summary>No chest to deliver to; the cargo stays in the bag.</summary>
    internal const string CargoRetained = "No chest linked — items retained";
    internal const string FlightBlocked = "Flight path blocked";
    internal const string Patrolling = "Patrolling";
    internal const string DownStatus = "Fell in a fight — healing at the shrine";

    /// <summary>Hit points for a weapon's hit and attack interval; a value that is not a number,
    /// infinite or below one falls back to Health.</summary>
    internal static float HealthFor(float hit, float interval)
    {
        // Attack intervals under 1.3 s count as 1.3 s. For example, a hit of 20 at 1 s gives 6.5 ×
        // 20 × 1.3 / 1.3 = 130, and the same hit at 2.6 s gives 65. A hit of zero rounds to 0 and
        // falls back to Health.
        var health = Mathf.Round(HealthPerDamage * hit * 1.3f / Mathf.Max(interval, 1.3f));
        if (!float.IsNaN(health) && !float.IsInfinity(health) && !(health < 1f))
        {
            return health;
        }
        return Health;
    }

    /// <summary>Every damage type of one hit, summed.</summary>
    internal static float HitDamage(HitData.DamageTypes d) =>
        d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;

    /// <summary>Max health scaled for the fitted arms; an unarmed spirit gets Health.</summary>
    internal static float MaxHealth(GuardArms? arms) => arms == null ? Health : HealthFor(HitDamage(arms.Damage), arms.Interval);

    internal static float MaxHealth(ZDO? post) => MaxHealth(post != null ? GuardPost.Arms(post) : null);

    internal static long Now => GuardNetwork.Now;

    /// <summary>
    /// Half a second per metre plus HoldMargin, never under 30 s. For example, 100 m gives 70 s,
    /// while 10 m gives 25 s and is raised to 30 s.
    /// </summary>
    internal static long FlightBudget(Vector3 from, Vector3 to) =>
        (long)(Mathf.Max(30f, Vector3.Distance(from, to) / 2f + HoldMargin) * TimeSpan.TicksPerSecond);

    /// <summary>The door guard for offers: only a vacant, empty-handed slot with nothing pending
    /// may be summoned into.</summary>
    internal static bool CanSummon(GuardState? s) =>
        s != null
        && (s.Phase == GuardState.Step.Vacant || s.Phase == GuardState.Step.Dead)
        && FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held)
        && !s.Pending;

    /// <summary>Free whole item slots in the ten-slot bag.</summary>
    internal static int FreeSlots(List<ItemDrop.ItemData> cargo) => Math.Max(0, 10 - cargo.Count);

    /// <summary>Whether the spirit may rest while work is off.</summary>
    internal static bool Rests(GuardState s, bool workOff) => workOff && s.Living && !s.CurrentAction && s.Phase != GuardState.Step.Down && s.FollowPlayer == 0L;

    /// <summary>Whether the spirit is on a collect or delivery leg with nothing pending.</summary>
    internal static bool FlightToLetGo(GuardState s) =>
        (s.Phase == GuardState.Step.Collect || s.Phase == GuardState.Step.Deliver) && !s.Pending;

    /// <summary>The machine, run by its host.</summary>
    internal static void Execute(ZDO record, GuardNetwork.Command c)
    {
        if (c.Action is GuardNetwork.Action.FitWeapon or GuardNetwork.Action.ReturnWeapon or GuardNetwork.Action.FitAmmo or GuardNetwork.Action.ReturnAmmo)
        {
            GuardWeapon.Execute(record, c);
            return;
        }
        if (c.Action is GuardNetwork.Action.FitKey or GuardNetwork.Action.ReturnKey)
        {
            c.Feedback = Mining.DungeonKey.Exchange(record, c.Action == GuardNetwork.Action.FitKey, ZDOMan.instance.GetZDO(c.Character), c.Player, c.Data, () => GuardPost.Bump(record));
            return;
        }
        if (GuardNetwork.IsPostAction(c.Action))
        {
            GuardOutputs.Edit(record, c);
            return;
        }
        var s = GuardRecord.Read(record);
        if (s == null)
        {
            return;
        }
        // A shrine with no linked worker is relinked only to a spirit of the guard prefab whose
        // stored worker id matches this slot.
        if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) is var connected && connected == ZDOID.None && c.Worker != ZDOID.None)
        {
            var connectedWorker = ZDOMan.instance.GetZDO(c.Worker);

            if (connectedWorker != null && connectedWorker.GetPrefab() == "Fenvelor_GuardSpirit".GetStableHashCode() && connectedWorker.GetString("fenvelor.guard.worker.v1", "") == s.Worker.ToString("N"))
            {
                record.SetConnection(ZDOExtraData.ConnectionType.Target, connectedWorker.m_uid);
            }
        }

        if (c.Action is GuardNetwork.Action.Follow or GuardNetwork.Action.SendHome)
        {
            GuardFollow.Execute(record, s, c);
            return;
        }
        if (c.Action is GuardNetwork.Action.Assign or GuardNetwork.Action.CallHome)
        {
            GuardAssign.Execute(record, s, c);
            return;
        }
        if (c.Action == GuardNetwork.Action.Summon)
        {
            Summon(record, s, c);
            return;
        }
        if (c.Action is GuardNetwork.Action.Open or GuardNetwork.Action.Close or GuardNetwork.Action.Take or GuardNetwork.Action.Put)
        {
            GuardInventory.Execute(record, s, c);
            return;
        }
        if (c.Action is not (GuardNetwork.Action.Work or GuardNetwork.Action.Retire))
        {
            return;
        }
        // Y equal to 1 means follow is active. The idle status is rewritten only when the flag
        // actually changes.
        if (s.FollowPlayer != 0L && s.FollowActive != (c.Y == 1))
        {
            s.FollowActive = c.Y == 1;
            if (s.Phase == GuardState.Step.Idle)
            {
                s.Status = s.FollowActive ? "Following " + s.FollowName : "Waiting at home for " + s.FollowName;
            }
            GuardRecord.Save(record, s);
        }

        // A pending chest reply settles ahead of the control command's routing.
        if (s.Phase == GuardState.Step.Deliver && s.PendingChest != null)
        {
            GuardDelivery.Settle(record, s, c);
            return;
        }

        if (s.CollectPending)
        {
            GuardLoot.Resume(record, s);
            return;
        }
        if (s.Phase == GuardState.Step.Exchange)
        {
            GuardInventory.Settle(record, s, false);
            return;
        }
        if (s.Phase is GuardState.Step.Recover or GuardState.Step.Dropping)
        {
            RecoverDrop(record, s);
            return;
        }

        // Without Source the spirit is respawned. With Source its items are recovered.
        if (c.Gone)
        {
            if (!c.Source)
            {
                Respawn(record, s);
            }
            else
            {
                Let(s);
                s.Current = null;
                s.DeliverLink = null;
                var gone = FarmRecoveryRecord.Instance<GuardSpirit>(GuardRecord.Worker(record, s));

                // Only the owner removes the worker. A worker that is alive but owned elsewhere
                // leaves the record unsaved, so a later command tries again.
                if (gone && gone.View.IsOwner())
                {
                    // The owned worker is removed once, after its belongings are marked for recovery.
                    s.LastPosition = gone.transform.position;
                    s.Phase = GuardState.Step.Recover;
                    s.Status = "Recovering items";
                    GuardRecord.Save(record, s);
                    ZNetScene.instance.Destroy(gone.gameObject);
                }
                else if (GuardRecord.Worker(record, s) is not { } destroyedWorker || destroyedWorker.GetFloat(ZDOVars.s_health, Health) <= 0f)
                {
                    // A missing or dead worker has nothing left to wait for.
                    s.Phase = GuardState.Step.Recover;
                    s.Status = "Recovering items";
                    GuardRecord.Save(record, s);
                }
            }
            return;
        }

        var post = GuardRecord.Post(s);
        var workerZdo = GuardRecord.Worker(record, s);

        // Nothing is saved here, in line with the rule that a missing post or worker skips the
        // write.
        if (!s.Living || post == null || workerZdo == null)
        {
            return;
        }
        s.LastPosition = workerZdo.GetPosition(); // the shrine's memory of the worker, kept current

        // No work while a storage session is open.
        if (FarmWorkerInventory.IsOpen(record, Now))
        {
            return;
        }

        switch (s.Phase)
        {
            case GuardState.Step.Idle:
                Idle(record, s, post, workerZdo);
                break;
            case GuardState.Step.Collect:
                Collect(record, s, workerZdo);
                break;
            case GuardState.Step.Deliver:
                Deliver(record, s, post, workerZdo, c);
                break;
            case GuardState.Step.Down:
                Down(record, s, workerZdo);
                break;
            default:
                // An unknown phase: reset the work.
                s.ResetWork();
                GuardRecord.Save(record, s);
                break;
        }
    }

    /// <summary>Release the transfer a live spirit held. Safe when none is held.</summary>
    internal static void Let(GuardState s)
    {
        if (s.Current != null)
        {
            GuardLoot.Release(s.Current.Target, s.Worker);
        }
    }

    /// <summary>The close call, made with data only: write a reason and a retry time.</summary>
    internal static void Wait(ZDO record, GuardState s, string status, long delay, bool hold = false)
    {
        Let(s);
        s.Current = null;
        s.DeliverLink = null;
        s.Phase = GuardState.Step.Idle;
        s.Status = status;
        s.RetryAt = Now + delay;
        // With hold set, the travel deadline matches the retry time. Otherwise it is cleared.
        s.TravelUntil = hold ? Now + delay : 0;
        GuardRecord.Save(record, s);
    }

    internal static void Done(ZDO record, GuardState s, string status)
    {
        Let(s);
        s.Current = null;
        s.RetryAt = 0;
        s.Phase = GuardState.Step.Idle;
        s.Status = status;
        GuardRecord.Save(record, s);
    }

    /// <summary>Save only when the line actually changes — a loop that says nothing must do
    /// nothing.</summary>
    internal static void Status(ZDO record, GuardState s, string status)
    {
        if (s.Status == status)
        {
            return;
        }
        // The status is capped at 256 characters.
        s.Status = status.Length > 256 ? status.Substring(0, 256) : status;
        GuardRecord.Save(record, s);
    }

    /// <summary>Nothing doing: scan for work, else go home and rest.</summary>
    private static void Idle(ZDO record, GuardState s, ZDO post, ZDO workerZdo)
    {
        // Every branch below saves, so this gate is what keeps an idle spirit from writing on
        // every tick.
        if (Now < s.RetryAt)
        {
            return;
        }
        if (s.Following)
        {
            Wait(record, s, "Following " + s.FollowName, LongRetryTicks);
            return;
        }
        if (s.OnAssignment)
        {
            Wait(record, s, PostWork.Disabled(post) ? "Work disabled - idle at shrine" : GuardAssign.GuardingStatus(s) + GuardClearing.WaitingNote(s), PatrolTicks);
            return;
        }

        if (PostWork.Disabled(post))
        {
            Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
            return;
        }

        if (!GuardSpirit.Calm(workerZdo, Now))
        {
            Wait(record, s, GuardLoot.Pending(post, s) ? "Waiting for the drops" : Patrolling, RetryTicks);
            return;
        }

        var carried = FarmCargo.Unpack(s.Cargo);
        var free = FreeSlots(carried);

        // A full bag skips the search for drops and goes straight to delivery.
        if (free > 0)
        {
            var job = GuardLoot.Next(post, s, workerZdo.GetPosition());

            if (job != null)
            {
                s.Current = job;
                s.Phase = GuardState.Step.Collect;
                s.TravelUntil = Now + FlightBudget(workerZdo.GetPosition(), job.Spot);
                s.RetryAt = 0;
                s.Status = "Picking up " + job.Name;
                GuardRecord.Save(record, s);
                return;
            }

            if (GuardLoot.Pending(post, s))
            {
                Wait(record, s, "Waiting for the drops", RetryTicks);
                return;
            }
        }

        if (carried.Count > 0)
        {
            BeginDeliver(record, s, post);
            return;
        }
        Wait(record, s, Patrolling + GuardClearing.WaitingNote(s), PatrolTicks);
    }

    /// <summary>Flying to a drop. The drop may be gone; the leg is budgeted.</summary>
    private static void Collect(ZDO record, GuardState s, ZDO workerZdo)
    {
        var job = s.Current;
        // The Collect phase is only entered with Current set, so the job is present here.
        var dropZdo = ZDOMan.instance.GetZDO(job!.Target);
        if (dropZdo == null)
        {
            Done(record, s, "Someone else picked it up");
            return;
        }
        if (!GuardSpirit.Calm(workerZdo, Now))
        {
            Done(record, s, Patrolling);
            return;
        }
        var at = dropZdo.GetPosition();

        // A drop that moved more than 1 m re-aims the spirit for the next run. The budget set in
        // Idle still applies.
        if ((at - job.Center).sqrMagnitude > 1f)
        {
            job.Center = at;
            job.Spot = at + Vector3.up * Hover;
            GuardRecord.Save(record, s);
            return;
        }

        // Pick-up reach is about 2.1 m (4.5 squared). A pick-up that fails is tried again until
        // the budget ends.
        if ((workerZdo.GetPosition() - job.Spot).sqrMagnitude <= 4.5f)
        {
            var settled = GuardLoot.Collect(record, s);

            if (!settled && Now >= s.TravelUntil)
            {
                Done(record, s, "Couldn't take that one");
            }
        }
        else if (Now >= s.TravelUntil)
        {
            Done(record, s, FlightBlocked);
        }
    }

    /// <summary>Fell in a fight: heal, then go back to work.</summary>
    private static void Down(ZDO record, GuardState s, ZDO workerZdo)
    {
        var max = workerZdo.GetFloat(ZDOVars.s_maxHealth, Health);
        var health = workerZdo.GetFloat(ZDOVars.s_health, max);

        // Being within half a hit point of max counts as healed. Once DownUntil passes the spirit
        // returns to work even if it is not full.
        if (health < max - .5f && Now < s.DownUntil)
        {
            if (Now >= s.RetryAt)
            {
                // While injured, the record is saved at most once every RetryTicks.
                s.RetryAt = Now + RetryTicks; // sparse while injured
                GuardRecord.Save(record, s);
            }
            return;
        }
        // Only the owner of the worker record tops its health up. Other peers go back to work
        // without writing it.
        if (health < max && workerZdo.GetOwner() == ZNet.GetUID())
        {
            workerZdo.Set(ZDOVars.s_health, max);
        }
        s.Phase = GuardState.Step.Idle;
        s.RetryAt = 0;
        s.Status = s.FollowPlayer != 0 ? "Healed — back to " + s.FollowName : "Healed — back on patrol";
        GuardRecord.Save(record, s);
    }

    /// <summary>Bring a fallen spirit back at its shrine, weakened, to heal there.</summary>
    private static void Respawn(ZDO record, GuardState s)
    {
        var post = GuardRecord.Post(s);
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Fenvelor_GuardSpirit") : null;

        // Nothing is saved on this return, so a later run tries the respawn again.
        if (post == null || !prefab)
        {
            return;
        }

        // A worker that is still healthy stands; the respawn stands down.
        if (GuardRecord.Worker(record, s) is { } live && live.GetFloat(ZDOVars.s_health, Health) > 0f)
        {
            return;
        }

        Let(s);
        s.Current = null;
        s.DeliverLink = null;
        var hover = GuardSpirit.HomeSpot(s.Anchor, s.Slot);
        float capacity = MaxHealth(post);
        ZDO? fresh;
        // When the shrine is not loaded here, a bare persistent record with the same values stands
        // in for the live instance until the area loads.
        if (ZNetScene.instance.HaveInstance(post)) // the shrine is loaded here: spawn a live instance
        {
            var go = UnityEngine.Object.Instantiate(prefab, hover, Quaternion.identity);
            var view = go!.GetComponent<ZNetView>();
            var character = go.GetComponent<Character>();

            // A failed spawn returns before the record is saved, so the slot is left as it was.
            if (!view || !view.IsValid() || !view.IsOwner() || !character)
            {
                if (go)
                {
                    UnityEngine.Object.Destroy(go);
                }
                return;
            }
            fresh = view.GetZDO();
            character.SetTamed(true);
            character.SetMaxHealth(capacity);
            character.SetHealth(capacity * RespawnHealth);
        }
        else
        {
            var hash = "Fenvelor_GuardSpirit".GetStableHashCode();
            fresh = ZDOMan.instance.CreateNewZDO(hover, hash);
            fresh.SetPrefab(hash);
            fresh.Persistent = true;
            fresh.Set(ZDOVars.s_tamed, true);
            fresh.Set(ZDOVars.s_maxHealth, capacity);
            fresh.Set(ZDOVars.s_health, capacity * RespawnHealth);
        }
        // A fresh worker id means the fallen worker's stored id no longer matches, so the relink
        // check in Execute cannot bind the old body.
        s.Worker = Guid.NewGuid();
        fresh.Set("fenvelor.guard.worker.v1", s.Worker.ToString("N"));
        fresh.Set("fenvelor.guard.slot.v1", s.SlotIdentity.ToString("N"));
        fresh.Set("fenvelor.guard.anchor.v1", s.Anchor);
        fresh.Set("fenvelor.guard.index.v1", s.Slot);
        record.SetConnection(ZDOExtraData.ConnectionType.Target, fresh.m_uid);
        s.Phase = GuardState.Step.Down;
        s.Status = DownStatus;
        s.LastPosition = hover;
        s.RetryAt = 0;
        // The spirit comes back at RespawnHealth, a tenth of max, so 0.9 is the share still to
        // heal. With HealRate 2 the wait is 0.9 / 0.02, that is 45 seconds.
        s.DownUntil = Now + (long)(0.9f / (.01f * GuardAttachment.HealRate(post)) * TimeSpan.TicksPerSecond);
        GuardRecord.Save(record, s);

        Jotunn.Logger.LogInfo($"Fenvelor guard: Hearthguard {s.Slot + 1} fell and is back at its shrine {s.Anchor:0}, healing.");
    }

    /// <summary>Pick a chest to fly the load to, in the outputs' preference order. A chest that is
    /// not loaded but still found is flown to and checked on arrival.</summary>
    internal static void BeginDeliver(ZDO record, GuardState s, ZDO post)
    {
        var outputs = GuardOutputs.Of(post);

        if (outputs == null || outputs.Chests.Count == 0)
        {
            // No chest: the cargo stays in the bag until one is linked.
            Wait(record, s, CargoRetained, LongRetryTicks);
            return;
        }

        var waitingOut = global::Fenvelor.Vault.VaultHint.Means(s.Status, "Storage full");
        string? first = null;
        int refused = 0, unset = 0;
        var reasons = new List<Hauling.HaulerFilter>();

        foreach (var entry in outputs.Candidates(s.LastChest, waitingOut))
        {
            var refusal = GuardOutputs.Validate(post, entry, out var target);

            // An unloaded chest cannot be planned against, so it is taken on trust when
            // FarmStorage still finds it and checked again in Deliver.
            if (refusal == "Not loaded / missing")
            {
                var remote = FarmStorage.Find(entry.Position, 2f, "fenvelor.storage.identity.v1", entry.Chest, entry.Prefab);
                if (remote != null)
                {
                    s.DeliverLink = entry;
                    s.DeliverSpot = entry.Position + Vector3.up * ChestHover;
                    s.Phase = GuardState.Step.Deliver;
                    s.RetryAt = 0;
                    s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
                    s.Status = $"Bringing items to {Hauling.HaulerUI.ChestName(entry)}";
                    GuardRecord.Save(record, s);
                    return;
                }
            }

            if (refusal != null)
            {
                first ??= refusal;
                continue;
            }

            target!.Load();
            var view = target.GetComponent<ZNetView>();
            var zdo = view.GetZDO();

            // Whole stack or next chest.
            if (!GuardDelivery.Plan(s, zdo, target!.GetInventory(), out var room, out _))
            {
                refused++;
                unset += global::Fenvelor.Vault.VaultHint.Unset(target) ? 1 : 0;
                first ??= "Storage full";
                reasons.Add(WorkerChestFilter.Read(zdo)!);
                continue;
            }

            s.DeliverLink = entry;
            s.DeliverSpot = target.transform.position + Vector3.up * ChestHover;
            s.Phase = GuardState.Step.Deliver;
            s.RetryAt = 0;
            s.TravelUntil = Now + FlightBudget(s.LastPosition, s.DeliverSpot);
            s.Status = $"Bringing items to {Hauling.HaulerUI.ChestName(entry, target)}";
            GuardRecord.Save(record, s);
            return;
        }

        // The filter explanation is used only when every linked chest refused the load in planning
        // and none of them reported an unset hint.
        var filtered = reasons.Count == outputs.Chests.Count && unset == 0
            ? Mining.MiningWork.Refused(Farming.FarmCargo.Unpack(s.Cargo), reasons)
            : null;
        if (filtered != null)
        {
            Wait(record, s, filtered, LongRetryTicks);
            return;
        }

        // Any refusal other than a full chest is reported as it stands. Otherwise the hint
        // explains the full chests using the refused and unset counts.
        var status = first == null || first == "Storage full" ? global::Fenvelor.Vault.VaultHint.Explain("Storage full", unset, refused) : first;
        Wait(record, s, status, LongRetryTicks);
    }

    /// <summary>Fly the load and begin the delivery transaction. The doorstep is recomputed every
    /// run because the chest may have moved.</summary>
    private static void Deliver(ZDO record, GuardState s, ZDO post, ZDO workerZdo, GuardNetwork.Command c)
    {
        var entry = s.DeliverLink;
        if (entry == null)
        {
            s.Phase = GuardState.Step.Idle; // nothing to target; re-plan on the next tick
            s.RetryAt = 0;
            GuardRecord.Save(record, s);
            return;
        }
        var refusal = GuardOutputs.Validate(post, entry, out var target);
        // A chest that is unloaded but still found keeps the spirit flying until its budget runs
        // out, and is checked again on arrival.
        if (refusal == "Not loaded / missing"
            && FarmStorage.Find(entry.Position, 2f, "fenvelor.storage.identity.v1", entry.Chest, entry.Prefab) != null)
        {
            if (Now >= s.TravelUntil)
            {
                Wait(record, s, "The chest didn't load — items retained", RetryTicks);
            }
            return;
        }
        if (refusal != null)
        {
            Wait(record, s, refusal + " — items retained", RetryTicks);
            return;
        }

        // The doorstep is 4 m from the chest itself, not from the hover spot.
        if ((workerZdo.GetPosition() - target!.transform.position).sqrMagnitude > ChestArriveSqr)
        {
            // The chest may have moved since the last plan.
            var spot = target.transform.position + Vector3.up * ChestHover;

            // Only a shift of more than 0.5 m re-aims the flight. The flight budget is not
            // extended for it.
            if ((spot - s.DeliverSpot).sqrMagnitude > .25f)
            {
                s.DeliverSpot = spot;
                GuardRecord.Save(record, s);
            }
            else if (Now >= s.TravelUntil)
            {
                Wait(record, s, "Flight path blocked — items retained", RetryTicks);
            }
            return;
        }

        // No save happens here, so the next run tries again once the chest is owned here.
        if (!target.IsOwner())
        {
            // Wait until this host owns the chest.
            return;
        }

        target.Load();
        var view = target.GetComponent<ZNetView>();
        var zdo = view.GetZDO();

        if (!GuardDelivery.Plan(s, zdo, target.GetInventory(), out var room, out var remaining))
        {
            s.LastChest = entry.Chest; // don't re-pick the chest that just refused
            // A delay of zero re-plans on the next tick. LastChest keeps the refusing chest from
            // being picked first again.
            Wait(record, s, global::Fenvelor.Vault.VaultHint.Explain("Storage full", global::Fenvelor.Vault.VaultHint.Unset(zdo) ? 1 : 0, 1), 0);
            return;
        }

        // Before and After are full inventory snapshots of the chest, taken so the settlement can
        // check it against what was planned.
        var operation = Guid.NewGuid();
        var expected = FarmCargo.InventoryBytes(target.GetInventory());
        var desired = FarmCargo.InventoryBytes(room);
        var recoveryCargo = FarmCargo.Pack(remaining); // belongings to return if the worker falls
        // Acquire the chest before the transaction is recorded.
        if (!WorkerResources.TryAcquire(zdo, s.Worker, operation, c.Until, true))
        {
            Status(record, s, "Chest busy — waiting");
            return;
        }
        s.Operation = operation;
        s.PendingChest = entry;
        s.Before = expected;
        s.After = desired;
        s.CargoAfter = recoveryCargo;
        s.FilterRevision = WorkerChestFilter.Read(zdo)?.Revision ?? 0;
        s.Status = "Transfer pending";
        // The pending transaction is saved before settling, so an interrupted settle is finished
        // by the PendingChest branch in Execute on a later command.
        GuardRecord.Save(record, s);

        // Finish the handoff now.
        GuardDelivery.Settle(record, s, c);
    }

    // ================================================================== //
    // Summoning and recovery — the rite's host work
    // ================================================================== //

    /// <summary>Whether the command's sender is a living player, owned by the sending peer, with
    /// access to the shrine.</summary>
    private static bool Access(GuardState s, GuardNetwork.Command c, out Player? player)
    {
        player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        // The player must be alive, owned by the sending peer, match the command's player id and
        // have access to the shrine.
        return player && !player!.IsDead() && player.GetOwner() == c.Peer
            && player.GetPlayerID() == c.Player && FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
    }

    private static void Summon(ZDO record, GuardState s, GuardNetwork.Command c)
    {
        // The sender must be the local player, owned by this peer, and within 6 m of the shrine
        // (36 squared).
        if (!CanSummon(s) || !Access(s, c, out var player) || player != Player.m_localPlayer
            || player!.GetOwner() != ZNet.GetUID() || GuardRecord.Post(s) == null || (s.Anchor - player.transform.position).sqrMagnitude > 36f)
        {
            return;
        }
        var post = GuardRecord.Post(s)!;
        if (GuardRecord.Living(post) >= GuardAttachment.WorkerSlots(post))
        {
            c.Feedback = "This shrine has no free Hearthguard slot. Your summoning stone was not used.";
            return;
        }
        var item = player.GetInventory().GetAllItems().FirstOrDefault(
            i => i.m_dropPrefab && i.m_dropPrefab!.name == "Fenvelor_GuardOffering" && i.m_stack > 0);
        if (item == null)
        {
            c.Feedback = "You need a Hearthguard summoning stone in your inventory.";
            return;
        }

        var prefab = ZNetScene.instance.GetPrefab("Fenvelor_GuardSpirit");
        if (!prefab)
        {
            return;
        }
        // Slots spread on x by slot modulo four, at -1.35, -0.45, 0.45 and 1.35 m, each 1.5 m up
        // and 0.8 m out. Slots four and above reuse these spots.
        var hover = s.Anchor + new Vector3((s.Slot % 4 - 1.5f) * .9f, 1.5f, .8f);
        // The snapshot is taken before any field changes, so the catch can put the record back
        // exactly as it was.
        GameObject? instance = null; bool paid = false; byte[] snapshot = s.Serialize();
        try
        {
            instance = UnityEngine.Object.Instantiate(prefab, hover, Quaternion.identity);
            var view = instance.GetComponent<ZNetView>();
            var character = instance.GetComponent<Character>();
            // The spawn must be owned here and the shrine record must be owned by this peer as
            // well. Otherwise the throw rolls everything back.
            if (!view || !view.IsValid() || !view.IsOwner() || !character || record.GetOwner() != ZNet.GetUID())
            {
                // Validation and spawn initialization are in the same execution; failure leaves
                // no committed record or item payment to reconcile.
                throw new InvalidOperationException("Hearthguard spawn authority unavailable");
            }
            s.Worker = c.Request;
            s.ClearTransaction(); s.ResetWork(); s.LastPosition = instance.transform.position;
            s.FollowPlayer = 0; s.FollowName = ""; s.FollowActive = false;
            long previousSummon = GuardRecord.Slots(post).Select(GuardRecord.Peek).Where(other => other != null).Select(other => other!.SummonedAt).DefaultIfEmpty(0).Max();
            // SummonedAt is kept strictly above every sibling's. For example, with Now at 1000 and
            // a sibling at 1000, this one gets 1001. The +1 is skipped at DateTime.MaxValue.Ticks
            // so it cannot overflow.
            s.SummonedAt = Math.Max(Now, previousSummon < DateTime.MaxValue.Ticks ? previousSummon + 1 : previousSummon);
            var zdo = view.GetZDO();
            zdo.Set("fenvelor.guard.worker.v1", s.Worker.ToString("N"));
            zdo.Set("fenvelor.guard.slot.v1", s.SlotIdentity.ToString("N"));
            zdo.Set("fenvelor.guard.anchor.v1", s.Anchor); zdo.Set("fenvelor.guard.index.v1", s.Slot);
            float capacity = MaxHealth(post);
            character.SetTamed(true);
            character.SetMaxHealth(capacity); character.SetHealth(capacity);
            record.SetConnection(ZDOExtraData.ConnectionType.Target, zdo.m_uid);
            GuardRecord.Save(record, s);
            // Once paid is set, a later throw skips the rollback. The worker and record stay,
            // because the stone was spent.
            paid = true;
            if (!player.GetInventory().RemoveItem(item, 1))
            {
                // A failed removal means nothing was paid, so the catch undoes the spawn and the
                // saved record.
                paid = false; throw new InvalidOperationException("Offering unavailable at payment");
            }
            string gap = GuardPost.SetupGap(post);
            c.Feedback = $"Hearthguard {s.Slot + 1} summoned. One summoning stone used."
                + (gap == "Fit a weapon: hold it and use the shrine" ? " Next, hold a weapon and use the shrine to fit it."
                : gap == "Fit arrows for the bow: hold them and use the shrine" || gap == "Fit bolts for the crossbow: hold them and use the shrine" ? " Next, hold arrows or bolts and use the shrine to fit them."
                : gap == NoChest ? " Link a chest with the command wand, then turn Work on." : "");
        }
        catch
        {
            // Rollback happens only when no stone was taken. It unlinks the worker, restores the
            // snapshot under the current revision and destroys the instance if it is owned here.
            if (!paid)
            {
                record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None); // no durable worker now
                var restored = GuardState.Read(snapshot); restored.Revision = s.Revision; GuardRecord.Save(record, restored);
                if (instance && instance!.GetComponent<ZNetView>().IsOwner())
                {
                    ZNetScene.instance.Destroy(instance);
                }
            }
            // The exception is rethrown even after a rollback, so the caller still sees the summon
            // as failed.
            throw;
        }
    }

    /// <summary>Return a lost spirit's belongings one drop at a time; each drop is journaled on the
    /// record before it is made, so a repeat never spawns it twice.</summary>
    private static void RecoverDrop(ZDO record, GuardState s)
    {
        Let(s);
        s.Current = null;
        s.DeliverLink = null;
        if (s.Phase == GuardState.Step.Dropping)
        {
            // In the Dropping phase the record's target link points at the drop made for this
            // operation, not at a worker.
            var dropped = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            if (dropped == null || dropped.GetString(DropKey, "") != s.Operation.ToString("N"))
            {
                Status(record, s, "Recovery drop outcome unresolved; journal retained");
                return;
            }
            FinishDrop(record, s);
            return;
        }

        // Held items join the cargo here, so both are returned through the same one-at-a-time
        // path.
        var items = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
        if (items.Count == 0)
        {
            s.Phase = GuardState.Step.Dead;
            s.Status = "Vacant — offer to replace";
            s.FollowPlayer = 0L;
            s.FollowActive = false;
            GuardRecord.Save(record, s);
            return;
        }

        s.Cargo = FarmCargo.Pack(items);
        s.Held = Array.Empty<byte>();
        // CargoAfter is the bag minus the first item, so each run drops one stack. With three
        // stacks the bag goes 3, 2, 1, 0 across runs, and at zero the slot turns Dead.
        s.CargoAfter = FarmCargo.Pack(items.Skip(1).ToList());
        s.Operation = Guid.NewGuid();
        s.Phase = GuardState.Step.Dropping;
        s.Status = "Recovering items";
        // The target link is cleared and the journal is saved before anything spawns. If the run
        // stops before the link is set again, the Dropping branch finds no stamped drop and holds
        // the journal instead of spawning the item a second time.
        record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
        GuardRecord.Save(record, s);

        // A clone is dropped, while the bag's own copy is replaced by CargoAfter in FinishDrop.
        var drop = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack, s.LastPosition + Vector3.up * .2f, Quaternion.identity);
        if (!drop || !drop.GetComponent<ZNetView>().IsOwner())
        {
            throw new InvalidOperationException("Recovery drop outcome unavailable");
        }
        var dropZdo = drop.GetComponent<ZNetView>().GetZDO();
        // Stamping the drop with this operation's id is what lets a later Dropping run tell this
        // exact drop from whatever else the target link could point at.
        dropZdo.Set(DropKey, s.Operation.ToString("N"));
        record.SetConnection(ZDOExtraData.ConnectionType.Target, dropZdo.m_uid);
        FinishDrop(record, s);
    }

    private static void FinishDrop(ZDO record, GuardState s)
    {
        s.Cargo = s.CargoAfter;
        s.ClearTransaction();
        s.Phase = FarmCargo.Empty(s.Cargo) ? GuardState.Step.Dead : GuardState.Step.Recover;
        s.Status = s.Phase == GuardState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
        GuardRecord.Save(record, s);
    }

    /// <summary>Bag a kill's drops straight into an idle spirit at home, when all of them fit.</summary>
    internal static bool Tally(ZDO record, List<ItemDrop.ItemData> drops)
    {
        var s = GuardRecord.Read(record);
        if (s == null || !s.Home || s.Pending || s.Phase != GuardState.Step.Idle || record.GetOwner() != ZNet.GetUID())
        {
            return false;
        }
        var carried = FarmCargo.Unpack(s.Cargo);
        // At least one slot must be free even when the list is empty. Each drop counts as a whole
        // slot.
        if (FreeSlots(carried) < Math.Max(1, drops.Count))
        {
            return false;
        }
        var bag = Hauling.HaulerWork.Bag(carried, 10);
        // Any leftover rejects the whole kill. The bag is a local copy, so nothing is saved.
        if (FarmCargo.Transfer(bag, drops, out _).Count > 0)
        {
            return false;
        }
        s.Cargo = FarmCargo.Pack(bag.GetAllItems().ToList());
        s.Kills++;
        s.Collected += drops.Count;
        s.RetryAt = 0;
        GuardRecord.Save(record, s);
        return true;
    }
}
