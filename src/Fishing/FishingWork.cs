/*
 * Runs one fishing worker as a state machine whose FishingState lives in a ZDO record. Execute
 * reads that state and sends shrine-output and inventory commands to other classes. It then
 * resumes any half-done transaction (delivery settle, bait take, exchange, recovery drop) before
 * it dispatches on the phase to Idle, Search, Travel, Cast or Deliver. Each step changes the state
 * and saves it through FishingRecord.Save, and Wait is the shared exit that returns the worker to
 * Idle with a retry time. Summon spawns the worker and records it, and RecoverDrop empties a lost
 * worker's cargo one journalled stack at a time. Times are in 100 ns ticks from
 * FishingNetwork.Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Fishing;

/// <summary>The Netcaster's job loop. It finds its own work: bait from its cargo or fetched from a
/// linked chest carrying it; flies to the water; casts; and each cast either catches or the bite is
/// missed. "Netted" at a shrine may double a catch. Catches are delivered to the linked chests.</summary>
internal static class FishingWork
{
    /// <summary>
    /// Key set on a recovery drop's ZDO, holding the drop operation's Guid in "N" form, so
    /// RecoverDrop can recognise its own drop after an interruption.
    /// </summary>
    internal const string DropKey = "fenvelor.fishing.drop.v1";
    /// <summary>
    /// Heights above the water spot (1.2 m) and above a chest (0.8 m) that Hover flies to.
    /// </summary>
    internal const float HoverHeight  = 1.2f;
    internal const float ChestHover   = 0.8f;
    internal const float ArriveSqr    = 4f;    // 2 m — close enough to be on the water
    /// <summary>
    /// Squared 2.5 m, measured by Deliver against the chest's own position, not a hover point.
    /// </summary>
    internal const float ChestArriveSqr = 2.5f * 2.5f;
    internal const float CastSeconds  = 40f;   // divided by the worker's speed
    internal const float BiteChance   = 0.75f; // a warm cast bites ~3 times in 4
    /// <summary>
    /// Used twice: as the minimum flight budget in seconds, and as extra metres around the work
    /// radius in OutsideRadius.
    /// </summary>
    internal const float HoldMargin   = 20f;
    /// <summary>
    /// Chance that ChooseSpot returns to the last spot while it still suits a possible fish.
    /// </summary>
    internal const float KeepSpotChance = 0.6f;

    /// <summary>
    /// Status strings; Search pairs NoWater and BaitCargoFull with LongRetryTicks.
    /// </summary>
    internal const string OutOfBait      = "Out of bait — fetching more";
    internal const string NoWater        = "No water deep enough in range — move the shrine nearer the water or widen the radius";
    internal const string BaitCargoFull   = "Cargo full of bait — take some out of the Netcaster";
    internal const string FlightBlocked   = "Flight path blocked — trying another spot";
    internal static readonly long RetryTicks       = 2L * 10_000_000L;    // 2 s
    internal static readonly long LongRetryTicks   = 10L * 10_000_000L;   // 10 s — out of bait / nowhere to fish
    /// <summary>
    /// 15 × 1,000,000 = 15,000,000 ticks; Cast holds the Netcaster this long after a landed catch.
    /// </summary>
    internal static readonly long CaughtTicks      = 15L * 1_000_000L;    // 1.5 s

    internal static long Now => FishingNetwork.Now;
    /// <summary>
    /// Cast length scales inversely with the attachment speed, e.g. speed 2 gives 40 / 2 = 20 s =
    /// 200,000,000 ticks.
    /// </summary>
    internal static long CastTicks(ZDO post) => (long)(CastSeconds / FishingAttachment.Speed(post) * 10_000_000f);

    /// <summary>
    /// Travel measures arrival against this point: 0.8 m above the chest for a fetch that has a
    /// chest, else 1.2 m above the spot.
    /// </summary>
    internal static Vector3 Hover(FishingState.Job job) => job.Kind == FishingState.Task.Fetch && job.Chest != null
        ? job.Chest.Position + Vector3.up * ChestHover
        : job.Spot + Vector3.up * HoverHeight;

    // A fetch's site is its chest.
    internal static Vector3 Site(FishingState.Job job) => job.Kind == FishingState.Task.Fetch && job.Chest != null ? job.Chest.Position : job.Spot;

    /// <summary>Whether a vacant or dead slot with nothing aboard and no pending command can be summoned.</summary>
    internal static bool CanSummon(FishingState s) => s != null && (s.Phase == FishingState.Step.Vacant || s.Phase == FishingState.Step.Dead) &&
        FarmCargo.Empty(s.Cargo) && FarmCargo.Empty(s.Held) && !s.Pending;

    // Aloft there is no walking fallback, so the time box is what arrival rests on.
    internal static long FlightBudget(Vector3 from, Vector3 to) => (long)(Mathf.Max(HoldMargin, Vector3.Distance(from, to) / 4f + 10f) * 10_000_000f);

    /// <summary>
    /// Counts stacks, not items, against a 10-stack cargo (the same 10 that Cast gives
    /// HaulerWork.Bag); 7 stacks leave 3, and 12 would give 0, not -2.
    /// </summary>
    internal static int FreeSlots(System.Collections.Generic.List<ItemDrop.ItemData> cargo) => Math.Max(0, 10 - cargo.Count);
    /// <summary>
    /// True when any stack in the packed cargo counts as fish for FishingDelivery.
    /// </summary>
    internal static bool HasFish(byte[] cargo) => FishingDelivery.Fish(FarmCargo.Unpack(cargo)).Count > 0;
    /// <summary>
    /// Resting needs work off, a living worker, no action under way and no fish aboard; with fish
    /// aboard, Execute goes on and delivers instead.
    /// </summary>
    internal static bool Rests(FishingState s, bool workOff) => workOff && s.Living && !s.CurrentAction && !HasFish(s.Cargo);
    internal static bool FlightToLetGo(FishingState s) => s.Phase == FishingState.Step.Travel && s.Current != null;
    /// <summary>
    /// False when the job or post is null; otherwise true once the job's site lies farther from the
    /// post than its radius plus 20 m.
    /// </summary>
    internal static bool OutsideRadius(FishingState.Job job, ZDO post) => job != null && post != null && !FishingPost.Inside(post.GetPosition(), Site(job), FishingPost.Radius(post) + HoldMargin);

    /// <summary>
    /// The checks run in a set order: post actions, re-linking the target, the rest gate, summon,
    /// inventory commands. Only Idle and Retire get past that. Pending transactions are resumed
    /// before any phase logic so they finish rather than restart.
    /// </summary>
    internal static void Execute(ZDO record, FishingNetwork.Command c)
    {
        // Output configuration acts on the shrine, not on the worker.
        if (FishingNetwork.IsPostAction(c.Action)) { FishingOutputs.Edit(record, c); return; }
        var s = FishingRecord.Read(record);
        if (s == null) return;
        // When the record has lost its Target link, the command's worker is linked back only if it
        // is the spirit prefab and its stored worker id equals s.Worker in "N" form, as written in
        // Summon.
        if (record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) == ZDOID.None && c.Worker != ZDOID.None)
        {
            var spawned = ZDOMan.instance.GetZDO(c.Worker);
            if (spawned != null && spawned.GetPrefab() == "Fenvelor_FishingSpirit".GetStableHashCode() && spawned.GetString("fenvelor.fishing.worker.v1", "") == s.Worker.ToString("N"))
                record.SetConnection(ZDOExtraData.ConnectionType.Target, spawned.m_uid);
        }
        // A resting Netcaster stops here; only a flight still in progress is turned into an Idle
        // wait, and any other phase is left as it is.
        if (c.Action == FishingNetwork.Action.Idle && !c.Gone && !s.Pending && Rests(s, PostWork.Disabled(FishingRecord.Post(s))))
        {
            // With work off, a Netcaster still flying lets its flight go and idles at the shrine.
            if (FlightToLetGo(s)) Wait(record, s, "Work disabled - idle at shrine", RetryTicks);
            return;
        }
        if (c.Action == FishingNetwork.Action.Summon)
        {
            Summon(record, s, c); return;
        }
        if (c.Action == FishingNetwork.Action.Open || c.Action == FishingNetwork.Action.Close ||
            c.Action == FishingNetwork.Action.Take || c.Action == FishingNetwork.Action.Put) { FishingInventory.Execute(record, s, c); return; }

        if (c.Action != FishingNetwork.Action.Idle && c.Action != FishingNetwork.Action.Retire) return;
        // Resume order matters: a delivery with a pending chest, a pending fetch, an exchange,
        // then a recovery drop, each owning the tick it resumes.
        if (s.Phase == FishingState.Step.Deliver && s.PendingChest != null) { FishingDelivery.Settle(record, s, c); return; }
        if (s.FetchPending) { FishingSupply.Take(record, s, c); return; }
        if (s.Phase == FishingState.Step.Exchange) { FishingInventory.Settle(record, s, false); return; }
        if (s.Phase == FishingState.Step.Recover || s.Phase == FishingState.Step.Dropping) { RecoverDrop(record, s); return; }
        // The worker's body is reported gone. The job is cleared in every case, and Recover begins
        // only when the body can be seen as lost.
        if (c.Gone)
        {
            s.Current = null; s.DeliverLink = null; s.ReplanAfterAction = false;
            var spirit = FarmRecoveryRecord.Instance<FishingSpirit>(FishingRecord.Worker(record, s));
            // When this peer owns the live spirit, its last position is kept for the recovery drop
            // and the spirit is destroyed after the state is saved.
            if (spirit && spirit.View.IsOwner())
            {
                s.LastPosition = spirit.transform.position;
                s.Phase = FishingState.Step.Recover; s.Status = "Recovering items";
                FishingRecord.Save(record, s);
                ZNetScene.instance.Destroy(spirit.gameObject); return;
            }
            // An unset health reads as 60, the value Summon gives the spirit, so only a missing
            // ZDO or a health at 0 or below starts recovery here.
            if (FishingRecord.Worker(record, s) == null || FishingRecord.Worker(record, s).GetFloat(ZDOVars.s_health, 60f) <= 0f)
            {
                s.Phase = FishingState.Step.Recover; s.Status = "Recovering items";
                FishingRecord.Save(record, s);
            }
            return;
        }
        var post = FishingRecord.Post(s); var workerZdo = FishingRecord.Worker(record, s);
        if (!s.Living || post == null || workerZdo == null) return;
        // Refreshed on every tick, so BeginDeliver budgets its flight from where the worker really
        // is.
        s.LastPosition = workerZdo.GetPosition();
        // An open worker inventory pauses all work.
        if (FarmWorkerInventory.IsOpen(record, Now)) return;
        if (s.Phase == FishingState.Step.Fetch && s.Current != null && s.Current.Kind == FishingState.Task.Fetch) { FishingSupply.Take(record, s, c); return; }
        if (!s.CurrentAction && PostWork.Disabled(post) && HasFish(s.Cargo))
        {
            // With work off, a catch still aboard is delivered.
            if (s.Phase == FishingState.Step.Idle && Now < s.RetryAt) return;
            s.Current = null; BeginDeliver(record, s, post); return;
        }
        // A flight or cast left outside a shrunk radius is dropped.
        if ((s.Phase == FishingState.Step.Travel || s.Phase == FishingState.Step.Cast) && OutsideRadius(s.Current, post))
        {
            // A delay of 0 lets the next Idle tick go straight back to Search within the new
            // radius.
            Wait(record, s, "Outside the new work radius — coming back", 0); return;
        }
        switch (s.Phase)
        {
            case FishingState.Step.Idle: Idle(record, s, post); break;
            case FishingState.Step.Search: Search(record, s, post, workerZdo); break;
            case FishingState.Step.Travel: Travel(record, s, post, workerZdo); break;
            case FishingState.Step.Cast: Cast(record, s, post); break;
            case FishingState.Step.Deliver: Deliver(record, s, post, workerZdo, c); break;
            // Any phase not listed, including Fetch without a fetch job, resets the work and
            // saves.
            default: s.ResetWork(); FishingRecord.Save(record, s); break;
        }
    }

    /// <summary>
    /// Shared exit for every step: it drops the job and delivery link, so Idle does nothing until
    /// RetryAt, and a delay of 0 retries on the next tick.
    /// </summary>
    internal static void Wait(ZDO record, FishingState s, string status, long delay, bool hold = false)
    {
        s.Current = null; s.DeliverLink = null; s.Phase = FishingState.Step.Idle;
        s.Status = status; s.RetryAt = Now + delay;
        // A hold keeps the Netcaster in place for the delay, as after a catch.
        s.TravelUntil = hold ? Now + delay : 0;
        FishingRecord.Save(record, s);
    }

    private static void Idle(ZDO record, FishingState s, ZDO post)
    {
        // Checks run in order: the retry gate, then the shrine's setup gap, then disabled work.
        if (Now < s.RetryAt) return;
        s.ReplanAfterAction = false;
        string gap = FishingPost.SetupGap(post);
        bool off = PostWork.Disabled(post);
        // Fish aboard are delivered before waiting on a setup gap or on disabled work, so a catch
        // is not left stranded in the cargo.
        if (HasFish(s.Cargo) && (gap != null || off)) { BeginDeliver(record, s, post); return; }
        if (gap != null) { Wait(record, s, gap, RetryTicks); return; }
        if (off) { Wait(record, s, "Work disabled - idle at shrine", RetryTicks); return; }
        s.Phase = FishingState.Step.Search; s.Status = "Looking for a fishing spot";
        FishingRecord.Save(record, s);
    }

    /// <summary>
    /// Checks run in order: room in cargo, water in range, bait already held (a cast job), else a
    /// fetch job from a chest.
    /// </summary>
    private static void Search(ZDO record, FishingState s, ZDO post, ZDO workerZdo)
    {
        var cargo = FarmCargo.Unpack(s.Cargo);
        bool carrying = FishingDelivery.Fish(cargo).Count > 0;
        // At least one free stack slot is needed for a catch; a full cargo delivers fish if it has
        // any, else it waits long.
        if (FreeSlots(cargo) < 1)
        {
            if (carrying) { BeginDeliver(record, s, post); return; }
            Wait(record, s, BaitCargoFull, LongRetryTicks); return;
        }
        var waters = FishingCatalog.Waters(post);
        if (waters.Count == 0)
        {
            if (carrying) { BeginDeliver(record, s, post); return; }
            Wait(record, s, NoWater, LongRetryTicks); return;
        }
        var held = FishingSupply.BaitInCargo(cargo);
        if (held != null)
        {
            var bait = FishingCatalog.BaitOf(held.m_dropPrefab.name);
            var possible = FishingCatalog.Possible(waters, bait);
            // The held bait suits no listed water, so the worker waits long and asks the player to
            // remove it.
            if (possible.Count == 0) { Wait(record, s, FishingCatalog.Nothing(bait) + " — take the bait out of the Netcaster", LongRetryTicks); return; }
            var spot = ChooseSpot(waters, possible, s.LastSpot, () => UnityEngine.Random.value);
            if (spot == null) { Wait(record, s, FishingCatalog.Nothing(bait), LongRetryTicks); return; }
            s.Current = new FishingState.Job { Operation = Guid.NewGuid(), Kind = FishingState.Task.Cast, Spot = spot.Point, Bait = bait.Prefab };
            // FlightBudget is max(20, distance / 4 + 10) seconds: 100 m gives 35 s (350,000,000
            // ticks), while 20 m gives 15 s, raised to 20 s.
            s.Phase = FishingState.Step.Travel; s.TravelUntil = Now + FlightBudget(workerZdo.GetPosition(), Hover(s.Current));
            s.Status = "Flying to a fishing spot"; FishingRecord.Save(record, s); return;
        }
        // Nothing held, so a fetch from a linked chest; any catch aboard is delivered first.
        if (carrying) { BeginDeliver(record, s, post); return; }
        var selection = FishingSupply.Choose(post, waters, out _);
        // Only the "no bait in the linked chests" reason earns the long retry; any other reason
        // retries after 2 s.
        if (selection.Link == null) { Wait(record, s, selection.Reason, selection.Reason == "No bait in the linked chests — put some in" ? LongRetryTicks : RetryTicks); return; }
        s.Current = new FishingState.Job { Operation = Guid.NewGuid(), Kind = FishingState.Task.Fetch,
            Chest = selection.Link, Spot = selection.Link.Position, Bait = selection.Bait.Prefab };
        // The fetch flies to the chest's hover point, and Travel hands over to the Fetch phase on
        // arrival.
        s.Phase = FishingState.Step.Travel; s.TravelUntil = Now + FlightBudget(workerZdo.GetPosition(), Hover(s.Current)); s.Status = "Fetching bait from " + HaulerUI.ChestName(selection.Link);
        FishingRecord.Save(record, s);
    }

    /// <summary>Draws one possible fish and picks a water for it. The last spot is kept by chance
    /// while it suits any possible fish; otherwise a water for the drawn fish, else for any
    /// possible fish. Null when no listed water suits any of them.</summary>
    internal static FishingCatalog.Water ChooseSpot(IList<FishingCatalog.Water> waters, IList<FishingCatalog.Species> possible, Vector3 lastSpot, Func<float> random)
    {
        // Random.value can return 1, so the index is clamped: with 3 fish, r = 0.5 gives 1 and r =
        // 1 gives 3, clamped to 2.
        var draw = possible[Mathf.Clamp((int)(random() * possible.Count), 0, possible.Count - 1)];
        // The last spot counts as listed when a water point lies within 0.1 m of it (squared
        // 0.01).
        var last = waters.FirstOrDefault(w => (w.Point - lastSpot).sqrMagnitude < 0.01f);
        // Because of short-circuit evaluation, the keep-spot roll draws a random value only when
        // the last spot exists and suits a possible fish, which matters for scripted random
        // sequences.
        if (last != null && possible.Any(f => FishingCatalog.Suits(f, last)) && random() < KeepSpotChance) return last;
        // First a water for the drawn fish, else the first possible fish that has any water; null
        // when none has one.
        return FishingCatalog.Spot(waters, draw, random) ?? possible.Select(f => FishingCatalog.Spot(waters, f, random)).FirstOrDefault(w => w != null);
    }

    private static void Travel(ZDO record, FishingState s, ZDO post, ZDO workerZdo)
    {
        var job = s.Current;
        // Arrival is within 2 m of the hover point; a cast starts its timer and marks LastSpot,
        // and a fetch moves to the Fetch phase.
        if ((workerZdo.GetPosition() - Hover(job)).sqrMagnitude <= ArriveSqr)
        {
            if (job.Kind == FishingState.Task.Cast)
            {
                s.Phase = FishingState.Step.Cast; job.CastUntil = Now + CastTicks(post);
                s.LastSpot = job.Spot;
                s.Status = "Fishing with " + FishingCatalog.Name(job.Bait).ToLowerInvariant();
            }
            else { s.Phase = FishingState.Step.Fetch; s.Status = "Taking bait from " + HaulerUI.ChestName(job.Chest); }
            FishingRecord.Save(record, s); return;
        }
        // Past the flight budget the job is dropped as blocked and a new one is searched after 2
        // s.
        if (Now >= s.TravelUntil) Wait(record, s, FlightBlocked, RetryTicks);
    }

    /// <summary>One cast's catch — one or two fish of one roll's quality. Pure of the world and the
    /// clock, so biting rates can be asserted without playing a cast out.</summary>
    internal sealed class Catch
    {
        /// <summary>
        /// The caught species, the one quality rolled for the whole catch, and how many fish were
        /// caught (1 or 2).
        /// </summary>
        internal FishingCatalog.Species Fish;
        internal int Quality;
        internal int Count;
    }

    /// <summary>BiteChance that anything bites, then which fish, its quality, and with netting a
    /// half chance of two.</summary>
    internal static Catch Roll(IList<FishingCatalog.Species> here, bool netted, Func<float> random)
    {
        // A bite needs r ≤ 0.75. After it, one draw picks the fish, FishingCatalog.Quality draws
        // its own values, and only a netted roll draws once more for a second fish (r < 0.5).
        if (here == null || here.Count == 0 || random() > BiteChance) return null;
        // Same clamped pick as ChooseSpot: with 2 fish, r = 0.6 gives index 1.
        var fish = here[Mathf.Clamp((int)(random() * here.Count), 0, here.Count - 1)];
        return new Catch { Fish = fish, Quality = FishingCatalog.Quality(fish, random), Count = netted && random() < 0.5f ? 2 : 1 };
    }

    /// <summary>
    /// Count 1 reads "Caught a Bream…", and count 2 reads "Caught 2 Bream…", with the quality stars
    /// appended.
    /// </summary>
    internal static string CaughtStatus(Catch result) => "Caught " + (result.Count == 1 ? "a " : result.Count + " ") + result.Fish.Name + FishingCatalog.Stars(result.Quality);

    private static void Cast(ZDO record, FishingState s, ZDO post)
    {
        var job = s.Current;
        // Nothing happens until the cast timer set in Travel, or by a missed cast, runs out.
        if (Now < job.CastUntil) return;
        var bag = HaulerWork.Bag(FarmCargo.Unpack(s.Cargo), 10);
        // Only bait matching the job's bait prefab name is used, even if other bait is aboard.
        var bait = bag.GetAllItems().FirstOrDefault(i => FishingCatalog.IsBait(i) && i.m_dropPrefab.name == job.Bait);
        // A delay of 0 returns through Idle to Search, which fetches bait once none is held.
        if (bait == null) { Wait(record, s, OutOfBait, 0); return; }
        var here = FishingCatalog.Waters(post).FirstOrDefault(w => (w.Point - job.Spot).sqrMagnitude < 0.01f);
        // A spot no longer listed is re-measured from the world generator against the water level.
        if (here == null && WorldGenerator.instance != null)
        {
            // The water level falls back to 30 when no ZoneSystem exists; depth is that level
            // minus the ground height, so it is positive under water.
            float level = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            here = new FishingCatalog.Water { Point = job.Spot, Depth = level - WorldGenerator.instance.GetHeight(job.Spot.x, job.Spot.z), Biome = (int)WorldGenerator.instance.GetBiome(job.Spot.x, job.Spot.z, 0.02f, false) };
        }
        var possible = FishingCatalog.At(here, FishingCatalog.BaitOf(job.Bait));
        // No fish bites this bait at this water, so the job is dropped and a new spot is searched
        // at once.
        if (possible.Count == 0) { Wait(record, s, "Nothing bites here — trying another spot", 0); return; }
        var catchResult = Roll(possible, FishingAttachment.Netted(post), () => UnityEngine.Random.value);
        if (catchResult == null)
        {
            // A missed cast keeps the Netcaster on the water and casts again.
            job.CastUntil = Now + CastTicks(post); s.Status = "Nothing bit — casting again"; FishingRecord.Save(record, s); return;
        }
        // The caught species must have an item prefab in ObjectDB; otherwise the worker waits long
        // with the species name.
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(catchResult.Fish.Prefab) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) { Wait(record, s, "The game has no " + catchResult.Fish.Name + " item here", LongRetryTicks); return; }
        var fish = drop.m_itemData.Clone();
        // One stack of the rolled count and quality, with variant 0.
        fish.m_dropPrefab = prefab; fish.m_stack = catchResult.Count; fish.m_quality = catchResult.Quality; fish.m_variant = 0;
        // Only what fits lands.
        FarmCargo.Transfer(bag, new System.Collections.Generic.List<ItemDrop.ItemData> { fish }, out var rejected);
        // The landed count is the stack total of the list Transfer hands back through its out
        // parameter.
        int landed = rejected.Sum(i => i.m_stack);
        // Nothing landed means the cargo is full: no bait is used, and the catch already aboard
        // goes for delivery.
        if (landed == 0) { s.Current = null; BeginDeliver(record, s, post); return; }
        // One bait per cast, however many fish it drew; a cast of nothing eats none.
        bait.m_stack--;
        if (bait.m_stack <= 0) bag.GetAllItems().Remove(bait);
        s.Cargo = FarmCargo.Pack(bag.GetAllItems());
        s.Caught += landed;
        s.LastSpot = job.Spot;
        // Count is overwritten so the status reports what actually landed.
        catchResult.Count = landed;
        // The hold keeps the worker in place for 1.5 s before Idle plans the next search.
        Wait(record, s, CaughtStatus(catchResult), CaughtTicks, hold: true);
    }

    private static void BeginDeliver(ZDO record, FishingState s, ZDO post)
    {
        var outputs = FishingOutputs.Of(post);
        if (outputs == null || outputs.Chests.Count == 0) { Wait(record, s, "No chest linked — catch retained", RetryTicks); return; }
        // While the status already reads as storage full, Candidates is asked in urgent mode.
        bool urgent = VaultHint.Means(s.Status, "Storage full");
        string earliest = null; int full = 0, unset = 0;
        var blocks = new List<HaulerFilter>();
        // The first candidate that validates and whose inventory Plan can fit wins; the flight is
        // budgeted from LastPosition to that chest.
        foreach (var link in outputs.Candidates(s.LastChest, urgent))
        {
            string reason = FishingOutputs.Validate(post, link, out var ce);
            if (reason != null) { earliest = earliest ?? reason; continue; }
            ce.Load(); var chestZdo = ce.GetComponent<ZNetView>().GetZDO();
            // A full chest is counted, along with whether its vault hint is unset, and its filter
            // is kept for the refusal message.
            if (!FishingDelivery.Plan(s, chestZdo, ce.GetInventory(), out _, out _)) { full++; if (VaultHint.Unset(ce)) unset++; earliest = earliest ?? "Storage full"; blocks.Add(WorkerChestFilter.Read(chestZdo)); continue; }
            s.DeliverLink = link; s.Phase = FishingState.Step.Deliver; s.RetryAt = 0; s.TravelUntil = Now + FlightBudget(s.LastPosition, link.Position);
            s.Status = "Delivering to " + HaulerUI.ChestName(link, ce); FishingRecord.Save(record, s); return;
        }
        // Only when the full count equals the number of linked chests and none is unset does
        // MiningWork.Refused explain the rejection through the chests' filters, with a long retry.
        string why = earliest != null && full == outputs.Chests.Count && unset == 0 ? Mining.MiningWork.Refused(FishingDelivery.Fish(FarmCargo.Unpack(s.Cargo)), blocks) : null;
        if (why != null) { Wait(record, s, why, LongRetryTicks); return; }
        Wait(record, s, earliest == null || earliest == "Storage full" ? VaultHint.Explain("Storage full", unset, full) : earliest, RetryTicks);
    }

    private static void Deliver(ZDO record, FishingState s, ZDO post, ZDO workerZdo, FishingNetwork.Command c)
    {
        // Without a delivery link the worker drops straight back to Idle with no delay.
        var link = s.DeliverLink; if (link == null) { s.Phase = FishingState.Step.Idle; s.RetryAt = 0; FishingRecord.Save(record, s); return; }
        string reason = FishingOutputs.Validate(post, link, out var chest);
        if (reason != null) { Wait(record, s, reason + " — catch retained", RetryTicks); return; }
        // Out of reach, it keeps flying until the budget set in BeginDeliver runs out, then keeps
        // the catch and waits.
        if ((workerZdo.GetPosition() - chest.transform.position).sqrMagnitude > ChestArriveSqr)
        {
            if (Now >= s.TravelUntil) Wait(record, s, "Flight path blocked — catch retained", RetryTicks);
            return;
        }
        // Only the peer owning the chest writes to it; other peers return and retry on a later
        // tick.
        if (!chest.IsOwner()) return;
        chest.Load(); var chestZdo = chest.GetComponent<ZNetView>().GetZDO();
        // The chest filled up in flight: it is remembered as LastChest for the next BeginDeliver,
        // and the worker goes Idle with no delay.
        if (!FishingDelivery.Plan(s, chestZdo, chest.GetInventory(), out var planned, out var remaining)) { s.LastChest = link.Chest; Wait(record, s, VaultHint.Explain("Storage full", VaultHint.Unset(chestZdo) ? 1 : 0, 1), 0); return; }
        Guid operation = Guid.NewGuid();
        // Snapshots of the chest before and after, and of the cargo after, are journalled so
        // Settle can resume through Execute's pending-chest branch after an interruption.
        byte[] before = FarmCargo.InventoryBytes(chest.GetInventory()), after = FarmCargo.InventoryBytes(planned);
        byte[] cargoAfter = FarmCargo.Pack(remaining);
        // The chest lock runs until the command's deadline; a busy chest only updates the status,
        // so the phase stays Deliver and is retried.
        if (!WorkerResources.TryAcquire(chestZdo, s.Worker, operation, c.Until, true)) { Status(record, s, "Chest busy — waiting"); return; }
        s.Operation = operation; s.PendingChest = link; s.Before = before; s.After = after; s.CargoAfter = cargoAfter;
        s.FilterRevision = WorkerChestFilter.Read(chestZdo)?.Revision ?? 0;
        s.Status = "Transfer pending"; FishingRecord.Save(record, s);
        FishingDelivery.Settle(record, s, c);
    }

    internal static void Status(ZDO record, FishingState s, string status)
    {
        // Saving is skipped when nothing changes; longer text is cut to 256 characters.
        if (s.Status == status) return;
        s.Status = status.Length > 256 ? status.Substring(0, 256) : status; FishingRecord.Save(record, s);
    }

    private static bool Access(FishingState s, FishingNetwork.Command c, out Player player)
    {
        // The player must exist, be alive, be owned by the commanding peer, match the command's
        // player id, and have access at the anchor.
        player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        return player && !player.IsDead() && player.GetOwner() == c.Peer && player.GetPlayerID() == c.Player && FarmSettingsNetwork.HasAccess(s.Anchor, c.Player);
    }

    /// <summary>Feeds one summoning stone to a shrine's vacant Netcaster slot and spawns it. The stone
    /// is removed only once the spawn and its record are committed; a failed spawn rolls the slot back.</summary>
    private static void Summon(ZDO record, FishingState s, FishingNetwork.Command c)
    {
        // Only the local, locally owned player within 6 m (squared 36) of the anchor can summon,
        // and only into a summonable slot that has a post.
        if (!CanSummon(s) || !Access(s, c, out var player) || (UnityEngine.Object)player != (UnityEngine.Object)Player.m_localPlayer ||
            player.GetOwner() != ZNet.GetUID() || FishingRecord.Post(s) == null || (s.Anchor - player.transform.position).sqrMagnitude > 6f * 6f) return;
        var post = FishingRecord.Post(s);
        if (FishingRecord.Living(post) >= FishingAttachment.WorkerSlots(post))
        { c.Feedback = "This shrine has no free Netcaster slot. Your summoning stone was not used."; return; }
        var offering = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_FishingOffering" && i.m_stack > 0);
        if (offering == null) { c.Feedback = "You need a Netcaster summoning stone in your inventory."; return; }
        var prefab = ZNetScene.instance.GetPrefab("Fenvelor_FishingSpirit");
        if (!prefab) return;
        GameObject ghost = null; bool committed = false;
        // A serialised snapshot that the catch block restores if anything fails before payment.
        byte[] originalState = s.Serialize();
        try
        {
            // The x offset spreads slots 0.9 m apart around the anchor: slot 0 gives −1.35 m and
            // slot 3 gives +1.35 m, 1.5 m up and 0.8 m forward.
            ghost = UnityEngine.Object.Instantiate(prefab, s.Anchor + new Vector3((s.Slot - 1.5f) * 0.9f, 1.5f, 0.8f), Quaternion.identity);
            var view = ghost.GetComponent<ZNetView>(); var character = ghost.GetComponent<Character>();
            // Throwing here sends control to the rollback below.
            if (!view || !view.IsValid() || !view.IsOwner() || !character || record.GetOwner() != ZNet.GetUID()) throw new InvalidOperationException("Netcaster spawn authority unavailable");
            s.Worker = c.Request;
            s.ClearTransaction();
            s.ResetWork(); s.LastPosition = ghost.transform.position;
            // SummonedAt is set later than every other slot's: with the latest at Now + 5, it
            // becomes Now + 6, and Now + 1 is never used.
            long latest = FishingRecord.Slots(post).Select(FishingRecord.Peek).Where(other => other != null).Select(other => other.SummonedAt).DefaultIfEmpty(0).Max();
            s.SummonedAt = Math.Max(Now, latest < DateTime.MaxValue.Ticks ? latest + 1 : latest);
            var gz = view.GetZDO();
            // These keys tie the spirit to its record; Execute compares the worker key when it
            // re-links the target.
            gz.Set("fenvelor.fishing.worker.v1", s.Worker.ToString("N")); gz.Set("fenvelor.fishing.slot.v1", s.SlotIdentity.ToString("N")); gz.Set("fenvelor.fishing.anchor.v1", s.Anchor); gz.Set("fenvelor.fishing.index.v1", s.Slot);
            // The 60 health matches the default Execute reads when it decides whether the body
            // died.
            character.SetTamed(true); character.SetMaxHealth(60f); character.SetHealth(60f);
            record.SetConnection(ZDOExtraData.ConnectionType.Target, gz.m_uid);
            FishingRecord.Save(record, s);
            // The record is committed before the stone is removed; a failed removal clears the
            // flag, so the catch rolls the slot back.
            committed = true;
            if (!player.GetInventory().RemoveItem(offering, 1)) { committed = false; throw new InvalidOperationException("Offering unavailable at payment"); }
            c.Feedback = "Netcaster " + (s.Slot + 1) + " summoned. One summoning stone used. Next, link chests with the command wand and put fishing bait in one.";
        }
        catch
        {
            // Rollback unlinks the target, restores the snapshot and destroys the spawned spirit
            // when this peer owns it; the exception is always rethrown.
            if (!committed)
            {
                record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
                var reservation = FishingState.Read(originalState);
                // The restored state keeps the revision the failed reservation reached.
                reservation.Revision = s.Revision;
                FishingRecord.Save(record, reservation);
                if (ghost && ghost.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(ghost);
            }
            throw;
        }
    }

    /// <summary>Drops a lost Netcaster's cargo one stack at a time where it was last seen. Each drop is
    /// journalled, so an interrupted drop is finished rather than repeated; an empty slot becomes vacant.</summary>
    private static void RecoverDrop(ZDO record, FishingState s)
    {
        // Each call drops at most one stack, so three stacks take three passes through the Recover
        // phase.
        s.Current = null; s.DeliverLink = null; s.ReplanAfterAction = false;
        if (s.Phase == FishingState.Step.Dropping)
        {
            // A drop already made carries this operation's key; anything else stays unresolved.
            var existing = ZDOMan.instance.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            // The dropped item is trusted only when the target link points to a ZDO tagged with
            // this operation; otherwise the journal stays for a later tick.
            if (existing == null || existing.GetString(DropKey, "") != s.Operation.ToString("N"))
            { Status(record, s, "Recovery drop outcome unresolved; journal retained"); return; }
            FinishDrop(record, s); return;
        }

        // Held items join the cargo so that both are dropped.
        var cargo = FarmCargo.Unpack(s.Cargo).Concat(FarmCargo.Unpack(s.Held)).ToList();
        if (cargo.Count == 0) { s.Phase = FishingState.Step.Dead; s.Status = "Vacant — offer to replace"; FishingRecord.Save(record, s); return; }
        s.Cargo = FarmCargo.Pack(cargo); s.Held = Array.Empty<byte>();
        // The journal, holding the cargo minus its first stack and a fresh operation, is saved
        // before the drop, so an interrupted drop is finished and not repeated.
        s.CargoAfter = FarmCargo.Pack(cargo.Skip(1).ToList());
        s.Operation = Guid.NewGuid(); s.Phase = FishingState.Step.Dropping; s.Status = "Recovering items";
        // The old target link is cleared first so a stale link cannot pass the Dropping check.
        record.SetConnection(ZDOExtraData.ConnectionType.Target, ZDOID.None);
        FishingRecord.Save(record, s);
        // The first stack drops 0.2 m above where the worker was last seen.
        var drop = ItemDrop.DropItem(cargo[0].Clone(), cargo[0].m_stack, s.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
        if (!drop || !drop.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Recovery drop outcome unavailable");
        var dropZdo = drop.GetComponent<ZNetView>().GetZDO();
        // Tagging the drop and linking it as the target lets the Dropping branch confirm it later.
        dropZdo.Set(DropKey, s.Operation.ToString("N"));
        record.SetConnection(ZDOExtraData.ConnectionType.Target, dropZdo.m_uid);
        FinishDrop(record, s);
    }

    private static void FinishDrop(ZDO record, FishingState s)
    {
        // The journalled cargo is committed and the transaction cleared; an empty cargo leaves the
        // slot Dead, ready for a new summon.
        s.Cargo = s.CargoAfter; s.ClearTransaction();
        s.Phase = FarmCargo.Empty(s.Cargo) ? FishingState.Step.Dead : FishingState.Step.Recover;
        s.Status = s.Phase == FishingState.Step.Dead ? "Vacant — offer to replace" : "Recovering items";
        FishingRecord.Save(record, s);
    }
}
