/*
 * Runs a planting worker's saved job as a step-by-step state machine. The PlantState decoded from
 * FarmHarvestState.Planting records the job kind, the stage and an operation GUID. Schedule picks
 * a target and an executor for a command, and Execute checks that command against the current
 * record and dispatches on stage, then job kind, to planning, chest transfers, planting, picking
 * or tree work. Each step saves its journal (stage, before/after bytes, operation ID) before the
 * irreversible native action. The Settle* methods can then finish an interrupted withdrawal,
 * placement or harvest by matching that operation ID instead of repeating it. Read-only queries go
 * through a per-worker cache of the last parsed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Progression;

namespace Fenvelor.Planting
{
    /// <summary>
    /// Settlement of plant casting. Source withdrawal, crop/tree harvest, and final cargo application use independent operation IDs;
    /// duplicate and stale competing commands cannot perform the same native action twice.
    /// </summary>
    internal static class PlantWork
    {
        /// <summary>
        /// ZDO key that Plant writes on each seedling it spawns, holding the operation GUID in "N"
        /// format; SettlePlacement searches nearby records for this value to learn whether the
        /// spawn already happened.
        /// </summary>
        internal const string PlantedKey = "fenvelor.plant.created.v1";
        /// <summary>
        /// ZDO key holding a per-target identity GUID in "N" format; Target uses it to check a
        /// resolved record and to search by position when the stored ZDOID no longer resolves, and
        /// Pick stamps it on a plant the first time it is harvested.
        /// </summary>
        internal const string TargetKey = "fenvelor.plant.target.v1";
        /// <summary>
        /// Base action duration: ActionSeconds gives trees the full 1.25 s and every other plant
        /// half of it, 0.625 s.
        /// </summary>
        private const float CastSeconds = 1.25f;
        /// <summary>
        /// Shared pause text, used by ReturnReserves and ReturnSeedSurplus when the starter chest
        /// would accept none of the returned items.
        /// </summary>
        internal const string StarterFull = "Starter chest full; make room for planting seeds and reserves";
        /// <summary>
        /// Per-worker cache pairing the exact Planting byte array with the state parsed from it, so
        /// repeated status and scheduling queries in one tick skip deserialisation; the whole map
        /// is dropped once it reaches 256 entries instead of evicting one worker at a time.
        /// </summary>
        private static readonly Dictionary<Guid, KeyValuePair<byte[], PlantState>> peeked = new Dictionary<Guid, KeyValuePair<byte[], PlantState>>();

        /// <summary>
        /// Example: a tree worker casts for 1.25 s, a crop worker for 1.25 / 2 = 0.625 s.
        /// </summary>
        internal static double ActionSeconds(FarmHarvestState state) { return PlantTwins.IsTree(state) ? CastSeconds : CastSeconds / 2d; }
        /// <summary>
        /// Scales the tree action time by the post's upgrade rate; with a rate of 2 a tree step
        /// takes 1.25 / 2 = 0.625 s.
        /// </summary>
        internal static double TreeHarvestSeconds(FarmHarvestState state, ZDO post) { return ActionSeconds(state) / WorkerUpgrades.TreeHarvestRate(post); }
        /// <summary>
        /// Uses the cached parse, so callers that poll this every frame do not deserialise the
        /// state each time.
        /// </summary>
        internal static bool Busy(FarmHarvestState state) { return BusySnapshot(state, Peek(state)); }
        /// <summary>
        /// Takes an already parsed state so callers holding a snapshot can reuse it without a
        /// second Peek.
        /// </summary>
        internal static bool BusySnapshot(FarmHarvestState state, PlantState p)
        {
            // No state or a resting tree worker is never busy; otherwise any job kind or tree job
            // counts, and while the team is not done, pending batches, an open planting trip, a
            // replant, an unfinished family search or an empty Reason also count, so a worker with
            // no recorded reason is treated as busy.
            return p != null && !TreeFlow.RestingSnapshot(state, p)
                && (p.Kind != PlantState.Job.None || p.TreeJob.Length != 0
                    || !p.TeamDone && ((state.TreeWorker && p.TreeBatch) || p.Batches.Count > 0 || p.CropReplant || p.PlantingTrip || p.SearchFamiliesLeft > 0 || string.IsNullOrEmpty(state.Reason)));
        }
        /// <summary>
        /// Returns null when the bytes do not parse, and callers treat that as missing save data
        /// rather than as an empty job.
        /// </summary>
        internal static PlantState Read(FarmHarvestState state)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.StateRead)) {
                PlantState p;
                // A failed parse returns null straight away, so no cached or partial state is ever
                // handed back.
                if (!PlantState.TryRead(state.Planting, out p)) return null;
                // Decodes the tree job once only to validate it: the listed I/O, format, argument
                // and overflow exceptions become a null state here, so later readers such as
                // NeedsSettlement and Tree get a payload that has already decoded once.
                try { if (p.TreeJob.Length != 0) PlantTreeWork.Job.Read(p.TreeJob); }
                catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException || e is ArgumentException || e is OverflowException) { return null; }
                return p;
            }
        }
        /// <summary>
        /// Read-only callers use this cached view; Execute calls Read directly so it always works
        /// on a fresh object.
        /// </summary>
        internal static PlantState Peek(FarmHarvestState state)
        {
            KeyValuePair<byte[], PlantState> entry;
            // Reference equality is checked first as a cheap hit, and only then a byte-wise
            // comparison, so a re-saved but identical payload still reuses the cached state.
            if (peeked.TryGetValue(state.Worker, out entry) && (entry.Key == state.Planting || FarmCargo.Equal(entry.Key, state.Planting))) return entry.Value;
            PlantState parsed = Read(state);
            // Only successful parses are cached, so corrupt bytes are re-parsed on every call and
            // recover as soon as the record is rewritten.
            if (parsed != null) {
                // Clearing everything at 256 entries bounds memory for worlds with many workers;
                // the next Peek for each worker simply re-parses.
                if (peeked.Count >= 256) peeked.Clear();
                peeked[state.Worker] = new KeyValuePair<byte[], PlantState>(state.Planting, parsed);
            }
            return parsed;
        }
        /// <summary>
        /// A post configured for planting counts, and so does any worker that still holds planting
        /// bytes, so a leftover journal keeps the worker on this path.
        /// </summary>
        internal static bool IsWorker(ZDO post, FarmHarvestState state) { return WorkerContext.IsPlanting(post) || state.Planting.Length != 0; }
        /// <summary>
        /// A tree worker matches only tree entries and a crop worker only non-tree entries; a null
        /// entry never matches.
        /// </summary>
        internal static bool RoleEntry(FarmHarvestState state, PlantCatalog.Entry entry) { return entry != null && entry.IsTree == PlantTwins.IsTree(state); }
        internal static IEnumerable<PlantWorld.Target> RoleTargets(FarmHarvestState state, IEnumerable<PlantWorld.Target> targets) { return targets.Where(t => t.Tree == PlantTwins.IsTree(state)); }
        /// <summary>
        /// Keeps a family only if at least one catalog entry of that family fits the worker's role.
        /// </summary>
        internal static string[] RoleFamilies(FarmHarvestState state, IEnumerable<string> families) { return families.Where(f => PlantCatalog.Entries.Any(e => e.Family == f && RoleEntry(state, e))).ToArray(); }
        /// <summary>
        /// Sites pass the role filter when their catalog entry matches the role, and every site
        /// passes while a non-tree worker still holds a tree job.
        /// </summary>
        private static IEnumerable<PlantState.Site> RoleSites(PlantWorld.Area area, PlantState p, FarmHarvestState state) { return PlantWorld.Sites(area, p).Where(s => p.TreeJob.Length != 0 && !PlantTwins.IsTree(state) || RoleEntry(state, PlantCatalog.Find(s.Entry))); }
        /// <summary>
        /// True while an interrupted action still has to be settled; Execute and Schedule then skip
        /// linking checks and the cargo window stays locked.
        /// </summary>
        internal static bool NeedsSettlement(FarmHarvestState state)
        {
            PlantState p = Peek(state);
            // Bytes that cannot be parsed count as pending settlement, while a worker with no
            // planting bytes needs none.
            if (p == null) return state.Planting.Length != 0;
            // The Settling flag forces settlement regardless of the tree job.
            if (p.Settling) return true;
            // Without a tree job and without Settling there is nothing left to settle.
            if (p.TreeJob.Length == 0) return false;
            var job = PlantTreeWork.Job.Read(p.TreeJob);
            // Settlement is pending while tree cargo awaits acknowledgement or the current section
            // has left Waiting.
            return job.CargoReceipt != Guid.Empty || (job.Index < job.Sections.Count && job.Sections[job.Index].Phase != PlantTreeWork.Stage.Waiting);
        }
        /// <summary>
        /// Inventory is available exactly when no settlement is pending, so an unparseable state
        /// also keeps it closed.
        /// </summary>
        internal static bool InventoryAvailable(FarmHarvestState state) { return !NeedsSettlement(state); }
        internal static bool HasActiveJob(FarmHarvestState state)
        {
            // An unparseable state counts as an active job so that nothing treats the worker as
            // idle.
            PlantState p = Peek(state);
            return p == null || p.Kind != PlantState.Job.None || p.TreeJob.Length != 0;
        }
        /// <summary>
        /// Null-safe check of whether the saved job still holds rules captured at job start.
        /// </summary>
        internal static bool CurrentJob(FarmHarvestState state) { return state != null && PlantJobRules.Current(Peek(state)); }
        internal static bool Searching(FarmHarvestState state)
        {
            // A null cached state makes the lifted comparison false, so an unreadable state is
            // never reported as searching.
            return state.Planting.Length != 0 && Peek(state)?.SearchFamiliesLeft > 0;
        }
        internal static bool HasTreeTravel(FarmHarvestState state)
        {
            PlantState p = Peek(state);
            // Tree travel applies both to a tree harvest being approached and to a tree job
            // already running.
            return p != null && (p.Kind == PlantState.Job.Tree || p.TreeJob.Length != 0);
        }
        /// <summary>
        /// Prevents unlinking a chest while a withdrawal or deposit on that chest is journalled but
        /// not settled; an unreadable state blocks every unlink.
        /// </summary>
        internal static bool BlocksUnlink(FarmHarvestState state, Guid chest)
        {
            PlantState p = Peek(state);
            // Other chests stay unlinkable even mid-transfer, because only the journalled chest's
            // contents are in doubt.
            return p == null || (p.Chest == chest && (p.Stage == PlantState.Step.WithdrawPrepared || p.Stage == PlantState.Step.TransferPrepared));
        }
        /// <summary>
        /// Reason text wins; only with an empty reason does the status come from the job state.
        /// </summary>
        internal static string Status(FarmHarvestState state) {
            if (string.IsNullOrEmpty(state.Reason)) {
                PlantState p = Peek(state);
                // Surplus delivery is reported before the generic active-job text because it runs
                // under the same job fields.
                return p != null && p.DeliverSurplus ? "Delivering harvest to destination chests" :
                    HasActiveJob(state) ? "Working on plants" : "Waiting for ready plants or planting inputs";
            }
            return state.Reason;
        }
        internal static string Activity(FarmHarvestState state) {
            // Same priority order as Status, condensed to a short activity label; a non-empty
            // reason with no active job shows as Idle.
            PlantState p = Peek(state);
            return p != null && p.DeliverSurplus ? "Going to a chest" : HasActiveJob(state) ? "Working" : string.IsNullOrEmpty(state.Reason) ? "Waiting for plants" : "Idle";
        }

        /// <summary>
        /// Network time in ticks; every Until deadline in this class is compared in these units.
        /// </summary>
        private static long Now { get { return ZNet.instance.GetTime().Ticks; } }
        /// <summary>
        /// Drops captured job rules once the state no longer holds a current job, then writes the
        /// reason and the serialised state into the recovery record, so every persisted step goes
        /// through this one path.
        /// </summary>
        private static void Save(ZDO record, FarmHarvestState state, PlantState p, string reason = "") { if (!PlantJobRules.Current(p)) PlantJobRules.Clear(record); state.Reason = reason; state.Planting = p.Serialize(); FarmRecoveryRecord.Save(record, state); }
        /// <summary>
        /// While a job holds captured rules, the area is read with the captured settings so the job
        /// keeps the rules it started with; otherwise the post's live settings apply.
        /// </summary>
        private static bool ReadArea(ZDO record, PlantState p, ZDO post, out PlantWorld.Area area)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Area)) {
                PlantingSettings capture = null;
                if (PlantJobRules.Current(p)) PlantJobRules.Read(record, p, out capture);
                return PlantWorld.ReadJobContext(post, capture, out area);
            }
        }
        /// <summary>
        /// A worker with empty cargo goes idle and any cargo makes it carrying; the route is not
        /// touched.
        /// </summary>
        private static void Phase(FarmHarvestState state) { state.Phase = FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying; }
        /// <summary>
        /// Writes only when the reason or the serialised state differs from what is stored, so a
        /// worker paused on the same condition every tick does not rewrite its record. Example:
        /// pausing twice with "Approaching source chest" and no state change saves once.
        /// </summary>
        private static void Pause(ZDO record, FarmHarvestState state, PlantState p, string reason) { if (state.Reason != reason || !FarmCargo.Equal(state.Planting, p.Serialize())) Save(record, state, p, reason); }
        /// <summary>
        /// Resolves the job target by stored ZDOID and accepts it only if the prefab matches and,
        /// when an identity was assigned, the TargetKey value matches too.
        /// </summary>
        private static ZDO Target(PlantState p) {
            ZDO zdo = ZDOMan.instance.GetZDO(p.Target);
            if (zdo != null && zdo.GetPrefab() == p.TargetPrefab && (p.TargetIdentity == Guid.Empty || zdo.GetString(TargetKey, "") == p.TargetIdentity.ToString("N"))) return zdo;
            // Fallback when the ZDOID fails: without an identity there is nothing to search for,
            // otherwise records within 4 units of the saved position are scanned for the identity
            // and prefab.
            return p.TargetIdentity == Guid.Empty ? null : FarmStorage.Find(p.Position, 4f, TargetKey, p.TargetIdentity, p.TargetPrefab);
        }
        /// <summary>
        /// Finds the bound chest by its storage identity within 2 units of the saved position,
        /// using TargetPrefab, which BindSource sets to the chest's prefab.
        /// </summary>
        private static ZDO ChestTarget(PlantState p) { return FarmStorage.Find(p.Position, 2f, "fenvelor.storage.identity.v1", p.Chest, p.TargetPrefab); }
        /// <summary>
        /// Picks the chest a new job would draw from; fails when no state exists, storage cannot be
        /// read or no chests are linked.
        /// </summary>
        private static bool Source(ZDO post, FarmHarvestState state, out FarmStorageState links, out FarmStorageState.Link source)
        {
            source = null; links = null; PlantState p = Peek(state); if (p == null) return false;
            // Tree workers, jobs not settling, unbound jobs and initialised crop teams read role
            // storage; a settling crop job bound to a chest before team setup reads the plain link
            // list so it can still find that chest.
            if (!((PlantTwins.IsTree(state) || !p.Settling || p.Chest == Guid.Empty || p.TeamInitialized)
                    ? PlantStorage.ReadRole(post, true, PlantTwins.IsTree(state), out links) : PlantStorage.Read(post, false, out links))
                || links.Chests.Count == 0) return false;
            // Plant, reserve-return and crop-load jobs prefer the chest they were bound to and
            // fall back to the rotating cursor. Example: cursor 5 with 3 links selects index 5 % 3
            // = 2.
            source = p.Kind == PlantState.Job.Plant || p.Kind == PlantState.Job.ReturnReserve || p.Kind == PlantState.Job.LoadCrop
                    ? (p.Chest == Guid.Empty ? links.Chests[p.StorageCursor % links.Chests.Count] : links.Get(p.Chest) ?? links.Chests[p.StorageCursor % links.Chests.Count])
                    : links.Chests[p.StorageCursor % links.Chests.Count];
            return source != null;
        }
        /// <summary>
        /// Builds the command for one tick. False means no planting command; true with a Reason
        /// makes Execute pause, and a null target makes this peer the executor.
        /// </summary>
        internal static bool Schedule(ZDO record, FarmHarvestState state, ZDO post, ZDO worker, bool gone, FarmHarvestNetwork.Command command, out ZDO target)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Schedule)) {
            target = null;
            // Non-planting workers are left to other work types.
            if (!IsWorker(post, state)) return false;
            PlantState p = Peek(state);
            command.Action = FarmHarvestNetwork.Action.Plant; command.AbandonedTarget = gone;
            // Unreadable save data still produces a local command, so Execute can pause and keep
            // the journal visible.
            if (p == null) { command.Reason = "Planting save data unavailable; journal retained"; command.Executor = ZNet.GetUID(); return true; }
            // An abandoned target with no job and no tree job has nothing to wind down.
            if (gone && p.Kind == PlantState.Job.None && p.TreeJob.Length == 0) return false;
            FarmStorageState links; FarmStorageState.Link source;
            // Checked only for fresh work: a current job or pending settlement must be allowed to
            // finish even if its storage link has since been removed.
            if (!gone && !CurrentJob(state) && !NeedsSettlement(state) && !Source(post, state, out links, out source))
            { command.Reason = PlantTwins.IsTree(state) ? "Link shared storage with the command wand" : "Link a separate starter chest with the command wand"; command.Executor = ZNet.GetUID(); return true; }
            // While surplus delivery is under way and output remains, no planting command is
            // issued.
            if (!gone && p.DeliverSurplus && CropTeam.HasOutput(state) && !p.Settling) return false;
            // Settlement stages are checked before job kinds because the half-finished action
            // decides which record's owner must execute the command.
            if (p.Stage == PlantState.Step.WithdrawPrepared || p.Stage == PlantState.Step.TransferPrepared) target = ChestTarget(p);
            else if (p.Stage == PlantState.Step.PlacePrepared) { target = post; if (target == null) command.Executor = ZNet.GetUID(); }
            else if (p.Stage == PlantState.Step.Rolling || p.Stage == PlantState.Step.Captured || p.Stage == PlantState.Step.Applied) target = Target(p);
            else if (gone) { if (p.TreeJob.Length != 0) target = PlantTreeWork.CurrentTarget(p.TreeJob); command.Executor = target?.GetOwner() ?? ZNet.GetUID(); }
            else if (p.Kind == PlantState.Job.Plant) target = p.Stage == PlantState.Step.ToSource ? ChestTarget(p) : post;
            else if (p.Kind == PlantState.Job.Pick) target = Target(p);
            else if (p.Kind == PlantState.Job.ReturnReserve || p.Kind == PlantState.Job.LoadCrop) target = ChestTarget(p);
            else if (p.TreeJob.Length != 0 && p.Kind == PlantState.Job.Tree) target = PlantTreeWork.CurrentTarget(p.TreeJob);
            else if (p.Kind == PlantState.Job.Tree) target = Target(p);
            else if (!PlantTwins.IsTree(state)) target = post;
            else if (Source(post, state, out links, out source)) target = FarmStorage.Find(source.Position, 2f, "fenvelor.storage.identity.v1", source.Chest, source.Prefab);
            // An owner of 0 means no peer has the record loaded, so nobody could execute against
            // it; the command becomes a local pause instead.
            if (target != null && target.GetOwner() == 0L) { target = null; command.Reason = "Work target is unloaded; approach the shrine and linked chests"; }
            if (target == null) command.Executor = ZNet.GetUID();
            PlantWorld.Area area;
            // Live commands carry breeding-area witnesses and claim the ground nearby; either
            // failure clears the target so the pause runs locally until plans agree.
            if (!gone && ReadArea(record, p, post, out area)) { FarmBreedingArea.Witness[] witnesses; if (!PlantWorld.Witnesses(area, p, record, out witnesses)) { command.Reason = "Nearby planting plans are synchronizing"; target = null; command.Executor = ZNet.GetUID(); } else command.Witnesses = witnesses; if (!PlantWorld.ClaimPosition(state, p, command.Until)) { command.Reason = "Another worker is preparing nearby ground"; target = null; command.Executor = ZNet.GetUID(); } }
            else if (!gone && !p.Settling) { command.Reason = "Planting area is unavailable; stay near the shrine"; }
            return true;
            }
        }
        /// <summary>
        /// Re-verifies at execution time everything the command was scheduled under, and returns
        /// the shrine, the worker and the area when all of it still holds.
        /// </summary>
        private static bool Context(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command, out FarmPost post, out FarmSpirit spirit, out PlantWorld.Area area)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Context)) {
            post = FarmRecoveryRecord.Instance<FarmPost>(ZDOMan.instance.GetZDO(command.Post));
            spirit = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            area = null;
            Guid id, worker;
            // The post must be a live planting post, the worker alive, both identities must match
            // this state, the two must be linked and agree on tree role, witnesses must be present
            // and the area readable; settings must not have changed revision unless a job carries
            // its captured rules, and the post must be in an active area.
            if (!post || !post.IsPlanting || !spirit || !spirit.View || !spirit.View.IsValid() || spirit.GetComponent<Character>().IsDead()
                || spirit.GetComponent<Character>().GetHealth() <= 0f || !FarmStorage.Identity(post.GetComponent<ZNetView>().GetZDO(), "fenvelor.identity.v1", out id)
                || id != state.Farm || !FarmStorage.Identity(spirit.View.GetZDO(), "fenvelor.spirit.token", out worker) || worker != state.Worker
                || !WorkerContext.Linked(post.GetComponent<ZNetView>().GetZDO(), spirit.View.GetZDO()) || PlantTwins.IsTree(state) != PlantTwins.IsTree(spirit.View.GetZDO())
                || !PlantWorld.HaveWitnesses(command.Witnesses) || !ReadArea(record, Peek(state), post.GetComponent<ZNetView>().GetZDO(), out area)
                || ((!CurrentJob(state) && area.Settings.Revision != command.SettingsRevision) || !PlantWorld.Active(post.transform.position)))
                return false;
            // Access is checked against the player saved on the job, or otherwise the player on
            // the current source link.
            long player = Peek(state)?.Player ?? 0L;
            FarmStorageState.Link access;
            if (player == 0L && Source(post.GetComponent<ZNetView>().GetZDO(), state, out _, out access)) player = access.Player;
            // No player known means no access check is made here.
            if (player != 0L && !FarmSettingsNetwork.HasAccess(post.transform.position, player)) return false;
            // Recorded here so the later Nearest calls order targets from the worker's current
            // position.
            state.LastPosition = spirit.transform.position;
            return true;
            }
        }
        /// <summary>
        /// Needs local ownership of the target, an unexpired command and a reservation keyed by
        /// worker and operation until command.Until; the prepared flag is passed through for the
        /// second acquire made just before a native action.
        /// </summary>
        private static bool Authorized(ZDO target, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, bool prepared = false)
        { return target != null && target.GetOwner() == ZNet.GetUID() && Now < command.Until && WorkerResources.TryAcquire(target, state.Worker, p.Operation, command.Until, prepared); }
        /// <summary>
        /// True when the worker stands within 2 units of a point 1.2 units above the given point,
        /// and only while its shrine has readable settings.
        /// </summary>
        private static bool Reach(FarmSpirit spirit, Vector3 point, bool treeWork = false) {
            if (!spirit) return false;
            FarmPost shrine = FarmStorage.PostFor(spirit);
            if (!shrine || shrine.ReadSettings() == null) return false;
            // Example: a worker at point + (0, 1.2, 1.5) has squared distance 2.25, which is
            // within the limit of 4, so it has reached the point.
            var origin = point + Vector3.up * 1.2f; return (spirit.transform.position - origin).sqrMagnitude <= 4f; }
        /// <summary>
        /// Three-phase cast: out of reach saves ToTarget, first arrival saves Casting with a
        /// deadline, and only a later call after the deadline returns true.
        /// </summary>
        private static bool Cast(ZDO record, FarmHarvestState state, PlantState p, FarmSpirit spirit, Vector3 point, double seconds)
        {
            p.Position = point;
            // Leaving reach resets the deadline, so a cast interrupted by movement starts over.
            if (!Reach(spirit, point, p.Kind == PlantState.Job.Tree)) { p.Stage = PlantState.Step.ToTarget; p.Until = 0L; Pause(record, state, p, "Approaching " + (p.Kind == PlantState.Job.Tree ? "tree" : p.Kind == PlantState.Job.Pick ? "ready plant" : "planting ground")); return false; }
            // Example: a crop worker arriving at network time t is given Until = t + 0.625 s and
            // returns false; the next call after that time returns true.
            if (p.Stage != PlantState.Step.Casting) { p.Stage = PlantState.Step.Casting; p.Until = ZNet.instance.GetTime().AddSeconds(seconds).Ticks; Save(record, state, p, "Working"); return false; }
            return Now >= p.Until;
        }
        internal static bool TryTravelTarget(FarmHarvestState state, FarmPost post, out Vector3 target, out string status) { return TravelTargetSnapshot(state, Peek(state), post, out target, out status); }
        /// <summary>
        /// Works out where the worker should walk; false means stand still, and status is preset to
        /// the current reason.
        /// </summary>
        internal static bool TravelTargetSnapshot(FarmHarvestState state, PlantState p, FarmPost post, out Vector3 target, out string status)
        {
            target = Vector3.zero; status = state.Reason;
            // Surplus delivery and jobless states do not travel from here.
            if (p == null || p.DeliverSurplus || (p.Kind == PlantState.Job.None && p.TreeJob.Length == 0)) return false;
            // A running tree job steers to its saved work position unless the worker is returning
            // reserves.
            if (p.TreeJob.Length != 0 && p.Kind != PlantState.Job.ReturnReserve)
            {
                var job = PlantTreeWork.Job.Read(p.TreeJob);
                if (!job.HasWorkPosition) return false;
                // Returns false once the tree job is complete, so the worker stops while
                // completion is settled.
                target = job.WorkPosition + Vector3.up * 1.2f; return !job.Complete;
            }
            // A tree harvest without a job walks to a work position computed beside the live tree
            // instance.
            if (p.Kind == PlantState.Job.Tree) { ZDO tree=Target(p); Vector3 point; if (PlantTreeWork.TryWorkPosition(tree==null||ZNetScene.instance==null?null:ZNetScene.instance.FindInstance(tree.m_uid), post.transform.position, out point)) { target=point+Vector3.up*1.2f; return true; } return false; }
            // A planting job walks to the chest until inputs are withdrawn and to the plant
            // position after that.
            target = (p.Kind == PlantState.Job.Plant && p.Stage != PlantState.Step.ToSource && p.Stage != PlantState.Step.WithdrawPrepared
                ? p.PlantPosition : p.Position) + Vector3.up * 1.2f;
            // Rolling and PlacePrepared hold the worker still while a native harvest or spawn is
            // unresolved.
            return p.Stage != PlantState.Step.Rolling && p.Stage != PlantState.Step.PlacePrepared;
        }

        /// <summary>
        /// Runs one scheduled command against a freshly parsed state and routes it to settlement,
        /// cancellation or the job's own step.
        /// </summary>
        internal static void Execute(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Execute)) {
            // A fresh parse rather than Peek, so the mutations below never touch the cached
            // object.
            PlantState p = Read(state);
            if (p == null) { FarmHarvestWork.Pause(record, state, "Planting save data unavailable; journal retained"); return; }
            // Silently drops commands for records this peer does not own, commands past their
            // deadline and commands issued for an older state revision.
            if (!ZNet.instance || record.GetOwner() != ZNet.GetUID() || Now >= command.Until || command.Revision != state.Revision) return;
            // Lets the job adopt rules from the command's post before any decision uses them.
            PlantJobRules.Adopt(record, p, ZDOMan.instance.GetZDO(command.Post));
            // A disabled post stops new work but still lets a current or settling job finish.
            if (!command.AbandonedTarget && PostWork.Disabled(ZDOMan.instance.GetZDO(command.Post)) && !CurrentJob(state) && !NeedsSettlement(state)) return;
            // Reasons found at scheduling time become pauses here, so they are saved on the owning
            // peer.
            if (!string.IsNullOrEmpty(command.Reason)) { Pause(record, state, p, command.Reason); return; }
            // An open cargo window blocks work unless a settlement must finish first.
            if (FarmWorkerInventory.IsOpen(record, Now) && !NeedsSettlement(state)) { Pause(record, state, p, "Close the cargo window to resume work"); return; }
            FarmPost post; FarmSpirit spirit; PlantWorld.Area area;
            bool currentContext = Context(record, state, command, out post, out spirit, out area) && !command.AbandonedTarget;
            // Authorisation also needs the post enabled, unless a current job with captured rules
            // is running.
            bool authorized = currentContext && (PostWork.Enabled(post.GetComponent<ZNetView>().GetZDO()) || CurrentJob(state));

            // Journalled stages settle even when the context is no longer valid; the authorized
            // flag tells them whether live revalidation may pass.
            if (p.Stage == PlantState.Step.WithdrawPrepared || p.Stage == PlantState.Step.TransferPrepared)
                { SettleTransfer(record, state, p, command, authorized, post, spirit); return; }
            if (p.Stage == PlantState.Step.PlacePrepared) { SettlePlacement(record, state, p, command, authorized, post, area); return; }
            // A saved Rolling stage means the harvest roll started but its result was never
            // captured, so the journal is kept and nothing is retried.
            if (p.Stage == PlantState.Step.Rolling) { Pause(record, state, p, "Plant harvest roll outcome unresolved; journal retained"); return; }
            if (p.Stage == PlantState.Step.Captured || p.Stage == PlantState.Step.Applied) { SettlePick(record, state, p, command, authorized, area); return; }
            bool gone = command.AbandonedTarget;
            // Invalid context pauses; an abandoned target releases a tree job or clears any other
            // job outright.
            if (!currentContext || gone) {
                if (!gone) { Pause(record, state, p, "Shrine or planting area is still loading"); return; }
                if (p.TreeJob.Length != 0) { Tree(record, state, p, command, null, true, null); return; }
                p.ClearJob(); p.DeliverSurplus = false; Phase(state); Save(record, state, p); return;
            }
            // Post disabled while the context is valid: without a current job the command does
            // nothing.
            if (PostWork.Disabled(post.GetComponent<ZNetView>().GetZDO()) && !CurrentJob(state)) return;
            if (!CurrentJob(state) && !NeedsSettlement(state) && !Source(post.GetComponent<ZNetView>().GetZDO(), state, out _, out _))
            { Pause(record, state, p, PlantTwins.IsTree(state) ? "Link shared storage with the command wand" : "Link a separate starter chest with the command wand"); return; }
            // Clears the delivery flag once no output remains and restarts the route.
            if (p.DeliverSurplus && !CropTeam.HasOutput(state)) { p.DeliverSurplus = false; state.ResetRoute(); Phase(state); }
            // A tree worker's reserve return is cancelled unless TreeFlow.TemporaryStorage accepts
            // it.
            if (state.TreeWorker && p.Kind == PlantState.Job.ReturnReserve && !TreeFlow.TemporaryStorage(p)) { Cancel(record, state, p, "Tree seeds will be planted from cargo"); return; }
            if (p.Kind == PlantState.Job.ReturnReserve) { ReturnReserves(record, state, p, command, post, spirit, area); return; }
            if (p.Kind == PlantState.Job.LoadCrop) { LoadCrop(record, state, p, command, post, spirit, area); return; }
            if (p.Kind == PlantState.Job.Plant) { Plant(record, state, p, command, post, spirit, area); return; }
            if (p.Kind == PlantState.Job.Pick) { Pick(record, state, p, command, spirit, area); return; }
            if (p.Kind == PlantState.Job.Tree) { Tree(record, state, p, command, spirit, false, area); return; }
            // No job kind left, so the worker plans its next job.
            Plan(record, state, p, command, post, area);
            }
        }
        /// <summary>
        /// Yields the loaded source chest and its link, or false with a pause reason. A job with
        /// captured settings stays bound to its original chest; otherwise the chest comes from the
        /// current links.
        /// </summary>
        private static bool SourceChest(FarmPost post, FarmHarvestState state, out FarmStorageState links, out FarmStorageState.Link link, out Container chest, out string reason, PlantingSettings jobSettings = null) {
            chest = null; reason = "Link shared storage with the command wand"; PlantState captured = Peek(state);
            // The captured path rebuilds a single link from the saved chest, revision, hint,
            // prefab, position and player, so later link edits cannot redirect an ongoing job.
            if (jobSettings != null && PlantJobRules.Current(captured) && captured.Chest != Guid.Empty) {
                links = new FarmStorageState { Revision = captured.SourceRevision };
                link = new FarmStorageState.Link { Chest = captured.Chest, Hint = captured.Target, Prefab = captured.TargetPrefab, Position = captured.Position, Player = captured.Player };
                links.Chests.Add(link); chest = FarmRecoveryRecord.Instance<Container>(ChestTarget(captured));
                if (!FarmStorage.Eligible(chest)) { reason = "Original source chest unavailable; cargo retained"; return false; }
                // The original chest must still lie within the captured radius and allow the
                // captured player at both the chest and the shrine.
                if (!FarmStorage.Inside(post.transform.position, chest.transform.position, jobSettings.Radius) || !chest.CheckAccess(captured.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, captured.Player) || !FarmSettingsNetwork.HasAccess(post.transform.position, captured.Player)) { reason = "Original source chest is outside its assigned area or access is denied"; return false; }
                // Only the chest owner may load and commit, so other peers wait for ownership to
                // arrive.
                if (!chest.IsOwner()) { reason = "Source chest ownership is synchronizing"; return false; }
                if (chest.IsInUse()) { reason = "Close the source chest to resume"; return false; }
                chest.Load(); reason = ""; return true;
            }
            // A missing post passes a null record into Source.
            if (!Source(post ? post.GetComponent<ZNetView>().GetZDO() : null, state, out links, out link)) return false;
            // A non-null reason from Validate means the linked chest failed validation.
            reason = FarmStorage.Validate(post, link, out chest); if (reason != null) return false;
            if (!chest.IsOwner()) { reason = "Source chest ownership is synchronizing"; return false; }
            if (chest.IsInUse()) { reason = "Close the source chest to resume"; return false; }
            chest.Load(); reason = ""; return true;
        }
        /// <summary>
        /// Copies everything ChestTarget and the captured SourceChest path later need to find the
        /// same chest again.
        /// </summary>
        private static void BindSource(PlantState p, FarmStorageState links, FarmStorageState.Link source) { p.Chest = source.Chest; p.SourceRevision = links.Revision; p.Player = source.Player; p.Target = source.Hint; p.TargetPrefab = source.Prefab; p.Position = source.Position; }
        /// <summary>
        /// Outside settlement, reasons that mark a lost or forbidden source cancel the job, except
        /// that a tree job is dropped with a 10 s rest; every other reason pauses. The choice rests
        /// on the wording of the reason strings.
        /// </summary>
        private static void SourceFailure(ZDO record, FarmHarvestState state, PlantState p, string reason)
        {
            if (!p.Settling && (reason.Contains("unavailable") || reason.Contains("outside") || reason.Contains("denied") || reason.Contains("missing") || reason.StartsWith("Link ", StringComparison.Ordinal)))
            {
                // Clears only the job fields and keeps the seeds in cargo, then sets a 10 s Until
                // before the next attempt.
                if (p.TreeJob.Length != 0) { p.ClearJob(); p.Until = ZNet.instance.GetTime().AddSeconds(10d).Ticks; Phase(state); Save(record, state, p, "Free cargo space to finish harvesting; seeds are kept"); return; }
                Cancel(record, state, p, reason); return;
            }
            Pause(record, state, p, reason);
        }
        /// <summary>
        /// Collects cloned items from every linked chest that validates and is not in use, skipping
        /// the rest; the clones keep later counting and filtering off the chests' own item objects.
        /// </summary>
        private static List<ItemDrop.ItemData> SharedStock(FarmPost post, FarmStorageState links)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.SharedStock))
            {
                var result = new List<ItemDrop.ItemData>();
                foreach (FarmStorageState.Link link in links.Chests) { Container chest; if (FarmStorage.Validate(post, link, out chest) == null && !chest.IsInUse()) { chest.Load(); result.AddRange(chest.GetInventory().GetAllItems().Select(i => i.Clone())); } }
                return result;
            }
        }
        /// <summary>
        /// Returns the first valid, unused linked chest holding at least InputCount of the entry's
        /// input, or null.
        /// </summary>
        private static FarmStorageState.Link Supply(FarmPost post, FarmStorageState links, PlantCatalog.Entry entry)
        {
            foreach (FarmStorageState.Link link in links.Chests)
            {
                Container chest;
                if (FarmStorage.Validate(post, link, out chest) != null || chest.IsInUse()) continue;
                chest.Load();
                // Example: an entry needing 2 inputs skips a chest holding 1 and returns the next
                // chest holding 3.
                if (PlantReserves.Count(chest.GetInventory().GetAllItems(), entry.InputName) >= entry.InputCount) return link;
            }
            return null;
        }
        /// <summary>
        /// Checks run from cheap to expensive; the default reason covers every check before the
        /// placement check, which writes its own reason.
        /// </summary>
        private static bool SiteValid(PlantWorld.Area area, FarmHarvestState state, PlantCatalog.Entry entry, Vector3 position, long player, out string reason)
        {
            reason = "Planting site belongs to another shrine or is unavailable";
            // A player of 0 always fails, so a job without a bound player cannot plant.
            return RoleEntry(state, entry) && area.Owns(position, entry.IsTree) && area.Active(position) && player != 0L
                && FarmSettingsNetwork.HasAccess(position, player)
                && PlantWorld.ClearClaim(area, state, entry, position)
                && PlantPlacement.Check(entry, position, out reason, area.Records);
        }
        /// <summary>
        /// Chooses the next job for a worker with nothing in progress, or parks it with a reason.
        /// </summary>
        private static void Plan(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmPost post, PlantWorld.Area area)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Plan))
            using (var loop = new RuntimePerformance.Sample(RuntimePerformance.Loop.PlantPlan)) {
            // Without progression state, entries and gates cannot be judged, so planning waits
            // unless a tree job is being resumed.
            if (!Unlocks.Ready && p.TreeJob.Length == 0) { Pause(record, state, p, "Waiting for the world's progression state"); return; }
            // Tree and crop workers each have their own planner.
            if (PlantTwins.IsTree(state)) { PlanTrees(record, state, p, post, area); return; }
            if (!PlantTwins.IsTree(state) && p.TreeJob.Length == 0) { PlanCrop(record, state, p, post, area); return; }
            // Past the two role dispatches, this path is taken by a crop worker whose state still
            // holds a tree job.
            FarmStorageState links; FarmStorageState.Link source;
            string chestReason;
            PlantWorld.Target[] ready, trees;
            Container sourceChest;
            if (!SourceChest(post, state, out links, out source, out sourceChest, out chestReason))
            {
                // With several links, a failed chest moves the cursor so the next attempt tries
                // another chest.
                if (links != null && links.Chests.Count > 1) p.AdvanceStorage();
                Pause(record, state, p, chestReason); return;
            }
            // Refreshes targets and discovered sites before any batch or site decision.
            PlantWorld.ReadTargets(area);
            PlantWorld.Discover(area, p);
            List<ItemDrop.ItemData> stock = SharedStock(post, links);
            // Empty cargo ends any planting trip and reserve return.
            if (FarmCargo.Empty(state.Cargo)) { p.PlantingTrip = p.ReturnInputs = false; }
            UpdateBatches(p, RoleTargets(state, area.Targets), out ready, out trees);
            var sites = RoleSites(area, p, state).ToArray();
            // A recovery harvest starts a batch early when nothing of the role is growing and a
            // ready family is either needed for planting or has stock below its input count.
            if (!PlantTwins.IsTree(state) && !p.CropReplant && !p.PlantingTrip && p.Batches.Count == 0 && RecoveryHarvest(ready.Length, RoleTargets(state, area.Targets).Any(t => t.Growing), ready.Any(t => PlantMix.NeedsEarlyHarvest(t.Entry.Family, sites, PlantWorld.Growing(area), stock, t.Entry, area.Settings) || (t.Entry.IsPersistent && PlantReserves.Count(stock, t.Entry.InputName) < t.Entry.InputCount)))) p.Batches.AddRange(ready.Select(t => t.Entry.Family).Distinct());
            PlantTreeWork.Job currentTree;
            // A held tree job resumes if the remaining sections fit in cargo; otherwise the worker
            // waits with empty cargo or first delivers what it carries.
            if (p.TreeJob.Length != 0) { currentTree = PlantTreeWork.Job.Read(p.TreeJob); string treeReason; if (PlantHarvestCapacity.CanRemainingTree(state.Cargo, currentTree, out treeReason)) { ResumeTree(p, currentTree); Save(record, state, p); return; } if (FarmCargo.Empty(state.Cargo)) { Pause(record, state, p, treeReason); return; } DepositHarvest(record, state, p); return; }
            if (!PlantTwins.IsTree(state) && p.Batches.Count > 0 && !p.CropReplant && !p.PlantingTrip)
            {
                var candidates = Nearest(Unclaimed(area, state, ready), state.LastPosition).ToArray();
                PlantWorld.Target pick = candidates.FirstOrDefault(PickFits(state.Cargo));
                if (pick != null) { SelectHarvest(record, state, p, pick, source.Player, false, area.Settings); return; }
                if (candidates.Length == 0) { Pause(record, state, p, "The other Seedsower is finishing the ready harvest"); return; }
                if (!FarmCargo.Empty(state.Cargo)) { DepositHarvest(record, state, p); return; }
                PlantHarvestCapacity.CanPick(state.Cargo, FarmRecoveryRecord.Instance<Pickable>(candidates[0].Record), out chestReason); Pause(record, state, p, chestReason); return;
            }
            if (!FarmCargo.Empty(state.Cargo)) { if (!p.ReturnInputs && TryPlantSite(record, state, p, post, area, links, source, stock, true, true, true)) return; if (!p.ReturnInputs && p.SearchFamiliesLeft > 0) { Pause(record, state, p, "Searching more ground for carried planting supplies"); return; } p.PlantingTrip = p.ReturnInputs = false; DepositHarvest(record, state, p); return; }
            if (TryPlantSite(record, state, p, post, area, links, source, stock, false, true, true)) return;
            if (p.SearchFamiliesLeft > 0) { Pause(record, state, p, "Searching more ground for supplied planting inputs"); return; }
            if (PlantTwins.IsTree(state))
            {
                PlantWorld.Target tree = Nearest(Unclaimed(area, state, trees), state.LastPosition).FirstOrDefault(t => { string unused; return PlantHarvestCapacity.CanTree(state.Cargo, ZNetScene.instance.FindInstance(t.Record.m_uid), out unused); });
                if (tree != null) { SelectHarvest(record, state, p, tree, source.Player, true, area.Settings); return; }
            }
            if (!PlantTwins.IsTree(state) && FinishPlanting(p, ready)) { Save(record, state, p, "Starting the next ready harvest"); return; }
            bool affordable = PlantCatalog.Entries.Any(e => RoleEntry(state, e) && PlantMix.Enabled(e, area.Settings) && PlantReserves.Count(stock, e.InputName) >= e.InputCount);
            bool keeping = PlantMix.FamilyOrder(stock, sites.Where(s => PlantWorld.Occupied(area, s)), PlantTwins.IsTree(state)).Any(f => { PlantCatalog.Entry next = PlantMix.Choose(f, stock, sites.Where(s => PlantWorld.Occupied(area, s)), area.Settings); return next != null && PlantMix.CanExpand(next, stock, sites.Where(s => PlantWorld.Occupied(area, s))); });
            if (links.Chests.Count > 1) p.AdvanceStorage();
            Pause(record, state, p, Idle(affordable ? (keeping ? "No suitable clear ground found; check spacing, soil and the work area"
                : "Keeping next-cycle planting reserves; waiting for crops to mature")
                : ready.Length > 0 && !PlantTwins.IsTree(state) ? "Waiting for five ready crops or a recovery harvest"
                : "Waiting for planting inputs in shared storage or ready plants", area, stock, PlantTwins.IsTree(state)));
            }
        }
        /// <summary>
        /// Holds back stock for the area, then appends the held-back details to the reason.
        /// </summary>
        private static string Idle(string reason, PlantWorld.Area area, IList<ItemDrop.ItemData> stock, bool tree) { PlantWorld.HoldBackStock(area, stock, tree); return PlantWorld.WithHeldBack(reason, area); }
        /// <summary>
        /// True when the family is locked: pauses while progression is unknown and cancels with the
        /// held-back reason once it is known.
        /// </summary>
        private static bool Gated(ZDO record, FarmHarvestState state, PlantState p, string family) { if (PlantMix.Open(family)) return false; if (!Unlocks.Ready) Pause(record, state, p, "Waiting for the world's progression state"); else Cancel(record, state, p, PlantWorld.HeldBackReason(family)); return true; }
        /// <summary>
        /// Trees without a gate are open; a Waiting gate pauses and any other closed state cancels.
        /// </summary>
        private static bool GatedTree(ZDO record, FarmHarvestState state, PlantState p, int prefab) { Gate? gate = PlantTreeGate.Of(prefab); GateState open = gate == null ? GateState.Open : WorkGates.Check(gate.Value); if (open == GateState.Open) return false; if (open == GateState.Waiting) Pause(record, state, p, "Waiting for the world's progression state"); else Cancel(record, state, p, PlantWorld.HeldBackReason(PlantTreeGate.Name(prefab), gate)); return true; }
        /// <summary>
        /// True for an item whose drop prefab is the input of an open tree entry.
        /// </summary>
        private static bool OpenTreeSeed(ItemDrop.ItemData item) { return item.m_dropPrefab && PlantCatalog.FindInput(item.m_dropPrefab.name).Any(e => e.IsTree && PlantMix.Open(e.Family)); }

        /// <summary>
        /// Example: 3 ready, none growing and needed returns true; any growing crop returns false.
        /// </summary>
        internal static bool RecoveryHarvest(int ready, bool growing, bool needed) { return ready > 0 && !growing && needed; }
        /// <summary>
        /// Planner for tree workers: resume a tree job, pick a ready tree, plant carried seeds,
        /// plant seeds from storage, then rest.
        /// </summary>
        private static void PlanTrees(ZDO record, FarmHarvestState state, PlantState p, FarmPost post, PlantWorld.Area area)
        {
            // During a rest the planner does nothing until Until passes.
            if (TreeFlow.Resting(state) && Now < p.Until) return;
            FarmStorageState links; FarmStorageState.Link source; string chestReason; PlantWorld.Target[] ready, open; List<ItemDrop.ItemData> stock, output;
            // Resuming is tried before the source chest is touched, so an unreachable chest cannot
            // block a job whose cargo already fits.
            if (p.TreeJob.Length != 0) { PlantTreeWork.Job job = PlantTreeWork.Job.Read(p.TreeJob); string resumeReason; if (TreeFlow.CanResume(state.Cargo, job, out resumeReason)) { p.TreeBatch = true; p.PlantingTrip = false; ResumeTree(p, job); Save(record, state, p); return; } }
            Container sourceChest;
            if (!SourceChest(post, state, out links, out source, out sourceChest, out chestReason))
            {
                // Rotates to the next link after a failure when there is more than one.
                if (links != null && links.Chests.Count > 1) p.AdvanceStorage();
                Pause(record, state, p, chestReason); return;
            }
            // Planning starts a new decision, so any earlier reserve-return intent is dropped.
            p.ReturnInputs = false;
            PlantTreeWork.Job currentJob;
            string capacityReason;
            // A tree job that cannot resume empties cargo first: deposit output, otherwise store
            // inputs in the source, otherwise rest with the capacity reason.
            if (p.TreeJob.Length != 0)
            {
                p.TreeBatch = true; p.PlantingTrip = false;
                currentJob = PlantTreeWork.Job.Read(p.TreeJob);
                if (TreeFlow.CanResume(state.Cargo, currentJob, out capacityReason)) { ResumeTree(p, currentJob); Save(record, state, p); return; }
                if (CropTeam.HasOutput(state, p)) { DepositHarvest(record, state, p); return; }
                if (!StoreTreeInputs(record, state, p, links, source)) Rest(record, state, p, capacityReason);
                return;
            }
            // Tree planning waits until TreeTeam.Ready reports the team ready.
            if (!TreeTeam.Ready(area)) { Pause(record, state, p, "Waiting for tree workers to join"); return; }
            PlantWorld.ReadTargets(area); PlantWorld.Discover(area, p); ready = RoleTargets(state, area.Targets).Where(t => t.Ready).ToArray();
            // Ready trees not claimed by another worker, nearest first.
            open = Nearest(Unclaimed(area, state, ready), state.LastPosition).ToArray();
            // While TreeFlow.Harvesting allows it, the nearest tree that fits cargo is taken; if
            // none fits, cargo is emptied or the worker rests with the fit reason of the nearest
            // tree.
            if (TreeFlow.Harvesting(p, open.Length))
            {
                PlantWorld.Target tree = open.FirstOrDefault(t => { string treeFit; return PlantHarvestCapacity.CanTree(state.Cargo, ZNetScene.instance.FindInstance(t.Record.m_uid), out treeFit); });
                if (tree != null) { SelectHarvest(record, state, p, tree, source.Player, true, area.Settings); return; }
                if (CropTeam.HasOutput(state, p)) { DepositHarvest(record, state, p); return; }
                if (StoreTreeInputs(record, state, p, links, source)) return;
                string fullReason; PlantHarvestCapacity.CanTree(state.Cargo, ZNetScene.instance.FindInstance(open[0].Record.m_uid), out fullReason); Rest(record, state, p, fullReason); return;
            }
            // Stock from shared storage and seeds already carried feed the planting search.
            stock = SharedStock(post, links); TreeFlow.Output(state.Cargo, out output);
            // Carried seeds are planted first unless the search has already moved on to seeds from
            // storage.
            if (output.Count != 0 && !p.CropSourceSearch)
            {
                if (TryPlantSite(record, state, p, post, area, links, source, stock, true, true, true)) return;
                if (p.SearchFamiliesLeft > 0) { Pause(record, state, p, "Searching more ground for carried tree seeds"); return; }
            }
            // Persisted so later ticks keep searching with storage seeds instead of going back to
            // carried ones.
            p.CropSourceSearch = true;
            List<ItemDrop.ItemData> load, supplies;
            // Builds the supply list for open tree families from storage stock combined with
            // cargo.
            PlantTrip.SuppliesWithCargo(stock, PlantCatalog.Entries.Where(e => e.IsTree && PlantMix.Open(e.Family)).Select(e => e.InputName), state.Cargo, out load, out supplies);
            if (TryPlantSite(record, state, p, post, area, links, source, supplies, false, true, true)) return;
            if (p.SearchFamiliesLeft > 0) { Pause(record, state, p, "Searching more ground for supplied tree seeds"); return; }
            // Both searches are finished, so the flags are reset before the worker delivers or
            // idles.
            p.CropSourceSearch = p.PlantingTrip = false;
            if (CropTeam.HasOutput(state, p)) { DepositHarvest(record, state, p); return; }
            // Ready trees with no batch started open one and save, so the next tick enters the
            // harvesting branch.
            if (open.Length != 0 && !p.TreeBatch) { p.TreeBatch = true; Save(record, state, p, "Starting the next tree harvest"); return; }
            // Seeds still held in cargo or storage decide between the no-ground message and
            // waiting for inputs.
            bool keeping = output.Any(OpenTreeSeed) || stock.Any(OpenTreeSeed);
            if (links.Chests.Count > 1) p.AdvanceStorage();
            Rest(record, state, p, Idle(keeping ? "No suitable tree ground; carrying seeds until space is available" : open.Length != 0 ? "Free cargo space to finish harvesting; seeds are kept" : "Waiting for tree seeds or mature trees", area, stock.Concat(output).ToList(), true));
        }
        /// <summary>
        /// Sets a 10 s cooldown, updates phase and saves; PlanTrees skips ticks until it passes
        /// while TreeFlow.Resting reports rest.
        /// </summary>
        private static void Rest(ZDO record, FarmHarvestState state, PlantState p, string reason) { p.Until = ZNet.instance.GetTime().AddSeconds(10d).Ticks; Phase(state); Save(record, state, p, reason); }
        /// <summary>
        /// Ends the planting trip and reports whether a harvest batch should start now.
        /// </summary>
        internal static bool FinishPlanting(PlantState p, IEnumerable<PlantWorld.Target> targets) { p.CropReplant = p.PlantingTrip = p.ReturnInputs = false; PlantWorld.Target[] ready,_; UpdateBatches(p,targets,out ready,out _); return p.Batches.Count > 0; }
        /// <summary>
        /// False when cargo holds no tree inputs; otherwise starts a reserve return to the source
        /// so harvest cargo space frees up.
        /// </summary>
        private static bool StoreTreeInputs(ZDO record, FarmHarvestState state, PlantState p, FarmStorageState links, FarmStorageState.Link source)
        { List<ItemDrop.ItemData> inputs; TreeFlow.Output(state.Cargo, out inputs); if (inputs.Count==0) return false; p.ReturnInputs=true; p.PlantingTrip=true; p.TreeBatch=true; ReturnCargo(record,state,p,links,source,inputs,"Temporarily storing seeds to finish harvesting"); return true; }
        /// <summary>
        /// Crop-team planner: divides shared supplies between team workers, loads and plants this
        /// worker's batch, harvests ready crops and returns unused supplies.
        /// </summary>
        private static void PlanCrop(ZDO record, FarmHarvestState state, PlantState p, FarmPost post, PlantWorld.Area area)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.PlanCrop))
            {
            // Team state is written to the shrine record, so only its owner plans.
            if (area.Post.GetOwner() != ZNet.GetUID()) { Pause(record, state, p, "Seedsower shrine ownership is synchronizing"); return; }
            FarmStorageState links, destinations;
            FarmStorageState.Link source;
            // Crop work needs one starter link and at least one destination chest.
            if (!Source(area.Post, state, out links, out source) || !PlantStorage.ReadRole(area.Post, false, false, out destinations) || destinations.Chests.Count == 0)
            { Pause(record, state, p, "Link one starter chest and at least one destination"); return; }
            CropTeam.Team team;
            // Planning waits until both workers' states can be read together.
            if (!CropTeam.Read(area, record, state, p, out team)) { Pause(record, state, p, "Both crop workers and their inventories are synchronizing"); return; }
            CropTeam.Initialize(state, p);
            PlantWorld.ReadTargets(area);
            PlantWorld.Discover(area, p);
            var stock = SharedStock(post, links);
            PlantWorld.Target[] readyCrops = area.Targets.Where(t => !t.Tree && t.Ready && t.Entry != null).ToArray();
            var growingFamilies = new HashSet<string>(area.Targets.Where(other => !other.Tree && other.Growing).Select(other => other.Entry?.Family));
            // True when some ready crop's family has nothing growing, so harvesting it cannot wait
            // for the rest of that family.
            bool moreCropReady = readyCrops.Any(t => !growingFamilies.Contains(t.Entry.Family));
            CropTeam.Allocation mine = CropTeam.AllocationFor(team, team.Self);
            // A new Prepare epoch applies this worker's allocation once; AllocationApplied and the
            // epoch check stop a second application.
            if (team.Cycle.Mode == CropTeam.Phase.Prepare && mine != null && !p.AllocationApplied && p.TeamEpoch == team.Cycle.Epoch) { CropTeam.ApplyAllocation(team, team.Self); Pause(record, state, p, "Shared harvest divided; preparing planting supplies"); return; }
            if (readyCrops.Length == 0) p.Batches.Clear();
            if (CropSolo.InBatch(team, team.Self))
            {
                // Compares what this worker still needs for its assigned batch with what it
                // already holds.
                var remainingNeed = CropSolo.RemainingNeed(mine, p.CropTask); var held = CropTeam.Reserve(state, p);
                if (remainingNeed.Any(n => PlantReserves.Count(held, n.Key) < n.Value)
                    && CropTeam.Supplies(team, stock, remainingNeed.Keys, state.Cargo, out _, out _))
                { p.TeamDone = false; p.PlantingTrip = p.CropReplant = true; p.Kind = PlantState.Job.LoadCrop; p.Stage = PlantState.Step.ToSource; p.Operation = Guid.NewGuid(); BindSource(p, links, source); PlantJobRules.Capture(record, p, area.Settings); Pause(record, state, p, "Collecting assigned planting batch"); return; }
                // With enough held, the next valid row site in the batch becomes a planting job.
                PlantState.Site next; if (CropRows.Next(team, area, p, (e, point) => { string siteReason; return SiteValid(area, state, e, point, source.Player, out siteReason); }, out next)) { p.TeamDone = false; SelectPlant(record, state, p, PlantCatalog.Find(next.Entry), next.Position, links, source, true, area.Settings); return; }
            }
            p.PlantingTrip = false;
            // Harvests when 5 or more crops are ready, when a ready family has nothing growing, or
            // when any team member has a batch open. Example: 3 ready of a family that is still
            // growing and no open batches give no harvest.
            bool harvestBatch = readyCrops.Length > 0 && (readyCrops.Length >= 5 || moreCropReady || team.Members.Any(m => m.Plant.Batches.Count > 0));
            // A harvest pick marks the batch as the shared team batch.
            if (harvestBatch) { PlantWorld.Target pick = Nearest(Unclaimed(area, state, readyCrops), state.LastPosition).FirstOrDefault(PickFits(state.Cargo)); if (pick!=null) { p.TeamDone=p.CropReplant=false; p.Batches.Clear(); p.Batches.Add("Crop team"); SelectHarvest(record,state,p,pick,source.Player,false,area.Settings); return; } }
            string[] families = PlantMix.FamilyOrder(team.Supplies(stock,false), team.Occupied(area), false);
            // Refreshes known ground for the families in supply order; classification runs only
            // once no family's ground is unknown.
            bool ground = CropGround.Refresh(area, families);
            if (!CropGround.Unknown(area, families)) CropSolo.ClassifySelf(team, area, stock);
            // Carried output goes to destination chests before any new allocation.
            if (CropTeam.HasOutput(state, p)) { p.TeamDone=false; DepositHarvest(record,state,p); return; }
            List<ItemDrop.ItemData> viableStock = team.Supplies(stock, true);
            // The signature changes when viable stock or settings change; while open crop seeds
            // are present it also changes in each 10 s bucket, so ground is rechecked. Example: at
            // 125 s the suffix is ";ground:12".
            string signature = CropTeam.Signature(viableStock, area.Settings.Revision) + (viableStock.Any(i => PlantCatalog.FindInput(i.m_dropPrefab.name).Any(e => !e.IsTree && PlantMix.Open(e.Family))) ? ";ground:" + (Now / TimeSpan.FromSeconds(10d).Ticks).ToString() : "");
            // A new signature triggers a fresh allocation for this worker.
            if (signature != p.TeamDecision)
            {
                p.TeamDone = false; p.CropReplant = true;
                Container chest; string chestReason; FarmStorageState sourceLinks; FarmStorageState.Link sourceLink;
                // Budgeting reads the starter, so it waits while the starter is unavailable or
                // open.
                if (!SourceChest(post, state, out sourceLinks, out sourceLink, out chest, out chestReason) || chest.IsInUse()) { Pause(record, state, p, string.IsNullOrEmpty(chestReason) ? "Starter chest is in use; waiting to budget planting supplies" : chestReason); return; }
                // A successful allocation publishes the team cycle on the shrine and clears the
                // stored signature so the next tick plans against the new allocation.
                if (CropSolo.AllocateSelf(team, area, stock, (e, point) => { string siteReason; return SiteValid(area, state, e, point, source.Player, out siteReason) ? null : siteReason; }) > 0) { p.TeamDecision=""; area.Post.Set("fenvelor.crop.team.v1", team.Cycle.Serialize()); p.PlantingTrip=true; Save(record,state,p,"Preparing the next planting batch"); return; }
                if (CropGround.Unknown(area, families)) { Pause(record,state,p,"Searching more ground for supplied planting inputs"); return; }
                // The signature is stored only when the ground refresh succeeded, so an incomplete
                // refresh is re-evaluated next tick.
                p.TeamDecision = ground ? signature : "";
            }
            p.CropReplant = p.PlantingTrip = false;
            // No planting work is left for this worker in this cycle.
            p.TeamDone = true;
            PlantWorld.Target harvest = harvestBatch ? Nearest(Unclaimed(area, state, readyCrops), state.LastPosition).FirstOrDefault() : null;
            // Unused supplies go back to the starter unless a harvest batch is blocked by every
            // ready crop being claimed.
            if (!(harvestBatch && harvest == null) && ReturnSeedSurplus(record, state, p, post, links, source)) return;
            string fitReason = null; Pickable fit = harvest == null ? null : FarmRecoveryRecord.Instance<Pickable>(harvest.Record);
            if (fit) PlantHarvestCapacity.CanPick(state.Cargo, fit, out fitReason);
            // Idle explains the team's wait; otherwise the harvest-fit reason or the companion's
            // harvest is reported.
            Pause(record, state, p, !harvestBatch ? Idle(CropScheduler.IdleReason(team, area, stock, readyCrops.Length), area, viableStock, false) : !string.IsNullOrEmpty(fitReason) ? fitReason : "The other Seedsower is finishing the ready harvest");
            }
        }
        /// <summary>
        /// Returns the worker's reserve to the starter; a dry-run deposit into a copy of the
        /// starter inventory checks first whether anything would fit.
        /// </summary>
        private static bool ReturnSeedSurplus(ZDO record, FarmHarvestState state, PlantState p, FarmPost post, FarmStorageState links, FarmStorageState.Link source) {
            List<ItemDrop.ItemData> own = CropTeam.Reserve(state, p); if (own.Count==0) return false;
            Container chest; FarmStorageState starterLinks; FarmStorageState.Link starter; string _;
            if (SourceChest(post,state,out starterLinks,out starter,out chest,out _) && !chest.IsInUse()) {
                // An empty left list means the starter would accept none of the reserve, so the
                // worker pauses instead of walking there.
                List<ItemDrop.ItemData> left; WorkerChestFilter.Deposit(chest.GetComponent<ZNetView>().GetZDO(), FarmCargo.CopyInventory(chest.GetInventory()), own, out left); if (left.Count==0) { Pause(record,state,p,StarterFull); return true; }
            }
            // Runs even when the starter could not be checked; ReturnReserves re-checks the chest
            // when it arrives.
            ReturnCargo(record,state,p,links,source,own,"Storing unused planting supplies in the starter chest"); return true; }
        /// <summary>
        /// Sorted by horizontal distance, with the ZDOID as tie-break so every peer picks targets
        /// in the same order.
        /// </summary>
        internal static IEnumerable<PlantWorld.Target> Nearest(IEnumerable<PlantWorld.Target> targets, Vector3 origin) { return targets.OrderBy(t => PlantWorld.Horizontal(t.Record.GetPosition(), origin)).ThenBy(t => t.Record.m_uid.UserID).ThenBy(t => t.Record.m_uid.ID); }
        private static IEnumerable<PlantWorld.Target> Unclaimed(PlantWorld.Area area, FarmHarvestState state, IEnumerable<PlantWorld.Target> targets) { HashSet<ZDOID> claimed = PlantWorld.ClaimedTargets(area, state); return targets.Where(t => !claimed.Contains(t.Record.m_uid)); }
        /// <summary>
        /// Caches the fit result per prefab for the lifetime of one returned filter, assuming cargo
        /// does not change while it runs; targets without a Pickable never fit.
        /// </summary>
        private static Func<PlantWorld.Target, bool> PickFits(byte[] cargo) { Dictionary<int, bool> kinds = new Dictionary<int, bool>(); return t => { Pickable pickable = FarmRecoveryRecord.Instance<Pickable>(t.Record); if (!pickable) return false; int prefab = t.Record.GetPrefab(); bool fits; if (!kinds.TryGetValue(prefab, out fits)) { string fitReason; kinds[prefab] = fits = PlantHarvestCapacity.CanPick(cargo, pickable, out fitReason); } return fits; }; }
        /// <summary>
        /// Sets the delivery flag and restarts the route; other planning steps stay out of the way
        /// while DeliverSurplus is set and output remains.
        /// </summary>
        private static void DepositHarvest(ZDO record, FarmHarvestState state, PlantState p) { p.DeliverSurplus = true; Phase(state); state.ResetRoute(); Save(record, state, p, PlantTwins.IsTree(state) ? "Delivering carried items to shared storage" : "Delivering kept crops to destination chests"); }
        /// <summary>
        /// Takes the tree job's own operation ID so reservations and receipts match the running
        /// job.
        /// </summary>
        internal static void ResumeTree(PlantState p, PlantTreeWork.Job tree) { p.Operation = tree.Operation; p.Kind = PlantState.Job.Tree; p.Stage = PlantState.Step.TreeActive; }
        /// <summary>
        /// Priority: a current tree job, then ready plants, then planting, then ready trees.
        /// </summary>
        internal static PlantState.Job NextJob(bool currentTree, bool planting, bool readyPlants, bool readyTrees)
        {
            if (currentTree) return PlantState.Job.Tree;
            if (readyPlants) return PlantState.Job.Pick;
            if (planting) return PlantState.Job.Plant;
            return readyTrees ? PlantState.Job.Tree : PlantState.Job.None;
        }
        /// <summary>
        /// Starts a return job to the bound source with a new operation ID; Moved lists the items
        /// to put back.
        /// </summary>
        private static void ReturnCargo(ZDO record, FarmHarvestState state, PlantState p, FarmStorageState links, FarmStorageState.Link source, List<ItemDrop.ItemData> items, string reason) { p.Kind = PlantState.Job.ReturnReserve; p.Stage = PlantState.Step.ToSource; p.Operation = Guid.NewGuid(); BindSource(p, links, source); p.Moved = FarmCargo.Pack(items); Save(record, state, p, reason); }

        /// <summary>
        /// Time-sliced search for a plantable site; with select set, a hit immediately becomes a
        /// planting job. carried means the inputs come from cargo instead of a chest.
        /// </summary>
        private static bool TryPlantSite(ZDO record, FarmHarvestState state, PlantState p, FarmPost post, PlantWorld.Area area, FarmStorageState links, FarmStorageState.Link source, IList<ItemDrop.ItemData> stock, bool carried, bool expand, bool select = true)
        {
            using (var loop = new RuntimePerformance.Sample(RuntimePerformance.Loop.PlantSearch))
            {
            var bag = FarmCargo.Unpack(state.Cargo);
            PlantState.Site[] occupied = RoleSites(area, p, state).Where(s => PlantWorld.Occupied(area, s)).ToArray();
            // Carried searches count cargo together with storage, so family order and
            // affordability see both.
            ItemDrop.ItemData[] available = carried ? stock.Concat(bag).ToArray() : stock.ToArray();
            string[] families = PlantMix.FamilyOrder(available, occupied, PlantTwins.IsTree(state));
            // Search key built from the family order, the settings revision and the affordable
            // entry IDs; any change restarts the search from the worker's position.
            string order = string.Join("|", families) + ";" + area.Settings.Revision + ";" + string.Join("|", PlantCatalog.Entries.Where(e => RoleEntry(state, e) && PlantMix.Enabled(e, area.Settings) && PlantReserves.Count(available, e.InputName) >= e.InputCount).Select(e => e.Id));
            // A finished search, with no families left, also restarts from the beginning.
            if (p.SearchOrder != order || p.SearchFamiliesLeft == 0)
            { p.SearchOrder = order; p.SearchCursor = p.FamilyCursor = p.SearchFamiliesLeft = 0; p.SearchOrigin = state.LastPosition; }
            PlantCatalog.Entry selected = null; FarmStorageState.Link plantingSource = source; Vector3 expansion = Vector3.zero; Vector3[] candidates = Array.Empty<Vector3>();
            long searchStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // The closures store the last evaluated entry, source and snapped point in outer
            // variables, which SelectPlant reads after a hit.
            bool found = SearchSlice(p, families.Length, familyIndex =>
            {
                string family = families[familyIndex]; selected = PlantMix.Choose(family, available, occupied, area.Settings);
                if (!RoleEntry(state, selected)) selected = null;
                // Carried planting needs the full input count in cargo itself, not only in
                // storage.
                if (carried && selected != null && PlantReserves.Count(bag, selected.InputName) < selected.InputCount) selected = null;
                // Supply from storage picks the first chest holding enough input; no such chest
                // leaves the family without candidates.
                plantingSource = selected == null || carried ? source : Supply(post, links, selected);
                var freeSites = RoleSites(area, p, state).Where(s => !PlantWorld.Occupied(area, s)).ToArray();
                var grow = selected != null && PlantMix.CanExpand(selected, available, occupied);
                // Candidates are free sites of this family, or any free site when the entry may
                // expand, plus generated ring positions when expansion is allowed; the list is
                // de-duplicated and sorted by distance from the search origin, then z, then x, for
                // a stable order.
                candidates = selected == null || plantingSource == null ? Array.Empty<Vector3>()
                    : freeSites.Where(s => s.Family == family || grow).Select(s => s.Position).Concat(expand && grow
                    ? PlantPlacement.Candidates(post.transform.position, area.Settings.Radius, area.Settings.InnerRadius, selected) : Enumerable.Empty<Vector3>())
                    .Distinct().OrderBy(point => PlantWorld.Horizontal(point, p.SearchOrigin)).ThenBy(point => point.z).ThenBy(point => point.x).ToArray();
                return candidates.Length;
            }, (familyIndex, candidate) => { string siteReason;
                // Ground snaps the candidate into expansion, and that snapped point is what gets
                // validated and planted.
                return PlantPlacement.Ground(candidates[candidate], out expansion) && SiteValid(area, state, selected, expansion, plantingSource.Player, out siteReason);
            }, () => (System.Diagnostics.Stopwatch.GetTimestamp() - searchStarted) * 1000d / System.Diagnostics.Stopwatch.Frequency >= 2d);
            // SearchSlice returns straight after a valid hit, so the captured variables still hold
            // the winning family's values.
            if (found && select) SelectPlant(record, state, p, selected, expansion, links, plantingSource, carried, area.Settings);
            return found;
            }
        }

        /// <summary>
        /// Rebuilds the crop batch from ready targets and sets TreeBatch when at least one tree is
        /// ready.
        /// </summary>
        internal static void UpdateBatches(PlantState p, IEnumerable<PlantWorld.Target> targets, out PlantWorld.Target[] ready, out PlantWorld.Target[] trees)
        {
            ready = targets.Where(t => t.Ready && !t.Tree && t.Entry != null).ToArray();
            // A batch starts at 5 ready crops, or continues while an open batch still has any
            // ready crop; nothing starts during a replant or planting trip.
            bool start = !p.CropReplant && !p.PlantingTrip && (ready.Length >= 5 || (p.Batches.Count > 0 && ready.Length > 0));
            // An open batch with no ready crops left switches to replanting.
            if (p.Batches.Count > 0 && ready.Length == 0) p.CropReplant = true;
            p.Batches.Clear();
            // Example: 6 ready crops from two families give a batch of those two family names.
            if (start) p.Batches.AddRange(ready.Select(t=>t.Entry.Family).Distinct());
            trees = targets.Where(t => t.Tree && t.Ready).ToArray(); p.TreeBatch = trees.Length >= 1;
        }
        // Resumes from the remembered family and candidate cursor rather than rescanning all candidates.
        internal static bool Search(PlantState p, int families, Func<int,int> candidateCount, Func<int,int,bool> valid) { return SearchSlice(p, families, candidateCount, valid, () => false); }
        /// <summary>
        /// Resumable search over families and their candidates; the cursors and families-left count
        /// live in the state so later calls continue where this one stopped.
        /// </summary>
        internal static bool SearchSlice(PlantState p, int families, Func<int,int> candidateCount, Func<int,int,bool> valid, Func<bool> yield)
        {
            // Zero families finds nothing; the cursor is wrapped and the families-left count is
            // reset when exhausted or when the family count shrank.
            if (families == 0) return false; p.FamilyCursor %= families; if (p.SearchFamiliesLeft == 0 || p.SearchFamiliesLeft > families) p.SearchFamiliesLeft = families;
            // The counter named family actually counts candidates tested, capped at 64 per call
            // across all families.
            for (int family = 0, seen = 0; seen < families && family < 64; seen++)
            {
                // A candidate list that shrank since the last call restarts from its first
                // candidate.
                int index = p.FamilyCursor; int count = candidateCount(index); if (p.SearchCursor >= count) p.SearchCursor = 0;
                while (p.SearchCursor < count && family < 64)
                {
                    // The yield check is skipped for the first candidate, so every call tests at
                    // least one.
                    if (family > 0 && yield()) return false;
                    int candidate = p.SearchCursor++; family++;
                    // A hit keeps FamilyCursor on the winning family and resets the candidate
                    // cursor and family count, so the next search starts fresh.
                    if (valid(index, candidate)) { p.FamilyCursor = index; p.SearchCursor = p.SearchFamiliesLeft = 0; return true; }
                }
                if (p.SearchCursor < count) return false; // Time yield; never treat the remaining candidates as infertile.
                // Moves to the next family and wraps around. Example: with 3 families starting at
                // 1 the order is 1, 2, 0, and after the third family the call returns false with
                // the count back at 0.
                p.FamilyCursor = (index + 1) % families; p.SearchCursor = 0; if (--p.SearchFamiliesLeft == 0) return false;
            }
            return false;
        }
        /// <summary>
        /// Carried inputs skip the chest and go straight to the site; otherwise the job starts at
        /// its source. Either way a new operation ID is drawn, the source is bound and the job's
        /// rules are captured.
        /// </summary>
        private static void SelectPlant(ZDO record, FarmHarvestState state, PlantState p, PlantCatalog.Entry entry, Vector3 position, FarmStorageState links, FarmStorageState.Link source, bool carried, PlantingSettings settings)
        { p.Kind = PlantState.Job.Plant; p.Stage = carried ? PlantState.Step.ToTarget : PlantState.Step.ToSource; p.Operation = Guid.NewGuid(); p.Entry = entry.Id; p.Family = entry.Family; p.PreferredFamily = entry.Family; p.PlantPosition = position; BindSource(p, links, source); p.TargetIdentity = Guid.Empty; p.PlantingTrip = true; p.ReturnInputs = false; p.SearchFamiliesLeft = 0; p.CropSourceSearch = false; if (carried) p.Position = position; PlantJobRules.Capture(record, p, settings); Save(record, state, p, carried ? "Planting from carried supplies" : "Collecting a load of planting supplies"); }
        /// <summary>
        /// Starts a pick or tree job at the target's current position; the identity is cleared so
        /// it is read or stamped during the harvest.
        /// </summary>
        private static void SelectHarvest(ZDO record, FarmHarvestState state, PlantState p, PlantWorld.Target target, long player, bool tree, PlantingSettings settings)
        { p.Kind = tree ? PlantState.Job.Tree : PlantState.Job.Pick; p.Stage = PlantState.Step.ToTarget; p.Operation = Guid.NewGuid(); p.Player = player; p.Entry = target.Entry?.Id ?? ""; p.Family = target.Entry?.Family ?? "Trees"; p.Target = target.Record.m_uid; p.TargetPrefab = target.Record.GetPrefab(); p.Position = p.PlantPosition = target.Record.GetPosition(); p.TargetIdentity = Guid.Empty; PlantJobRules.Capture(record, p, settings); Save(record, state, p, tree ? "Approaching tree" : "Approaching ready plant"); }

        /// <summary>
        /// Splits amount of the named item out of cloned stacks without touching the original;
        /// false when amount is below 1 or the stock is too small.
        /// </summary>
        internal static bool Take(IList<ItemDrop.ItemData> original, string prefab, int amount, out List<ItemDrop.ItemData> remaining, out List<ItemDrop.ItemData> taken)
        {
            remaining = original.Select(i => i.Clone()).ToList(); taken = new List<ItemDrop.ItemData>(); if (amount < 1 || PlantReserves.Count(original, prefab) < amount) return false;
            // Example: stacks of 3 and 4 with amount 5 give taken 3 + 2 and a remaining stack of
            // 2.
            foreach (ItemDrop.ItemData slot in remaining) { if (amount == 0) break; if (!slot.m_dropPrefab || slot.m_dropPrefab.name != prefab) continue; int move = Math.Min(amount, slot.m_stack); ItemDrop.ItemData split = slot.Clone(); split.m_stack = move; taken.Add(split); slot.m_stack -= move; amount -= move; }
            remaining.RemoveAll(i => i.m_stack == 0); return amount == 0;
        }
        /// <summary>
        /// Receipt format version 1: operation ID, chest-after bytes, cargo-after bytes.
        /// </summary>
        private static byte[] Receipt(PlantState p) { var package = new ZPackage(); package.Write(1); package.Write(p.Operation.ToByteArray()); package.Write(p.After); package.Write(p.CargoAfter); return package.GetArray(); }
        /// <summary>
        /// One receipt key per worker, so each transfer overwrites that worker's previous receipt.
        /// </summary>
        private static string ReceiptKey(FarmHarvestState state) { return "fenvelor.plant.transfer." + state.Worker.ToString("N"); }
        /// <summary>
        /// Planting job: collect inputs from the source, then cast at the site and spawn a seedling
        /// tagged with the operation ID.
        /// </summary>
        private static void Plant(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmPost post, FarmSpirit spirit, PlantWorld.Area area)
        {
            // A missing definition pauses instead of cancelling, so the withdrawn inputs stay in
            // the journal.
            PlantCatalog.Entry entry = PlantCatalog.Find(p.Entry); if (entry == null) { Pause(record, state, p, "Plant definition unavailable; inputs retained"); return; }
            if (Gated(record, state, p, entry.Family)) return; PlantWorld.ReadTargets(area);
            CropTeam.Team cropShare = null; string blocked;
            // Crop-team withdrawals need both team states, so the team is read only for a team
            // member's source step.
            if (p.Stage == PlantState.Step.ToSource && !PlantTwins.IsTree(state) && p.TeamInitialized && !CropTeam.Read(area, record, state, p, out cropShare)) { Pause(record, state, p, "Crop team inventories are synchronizing"); return; }
            // The site is rechecked every tick, and a site that stops being valid cancels the job.
            if (!SiteValid(area, state, entry, p.PlantPosition, p.Player, out blocked)) { Cancel(record, state, p, blocked); return; }
            if (p.Stage == PlantState.Step.ToSource)
            {
                FarmStorageState links; FarmStorageState.Link source;
                // Passing area.Settings makes SourceChest use the captured-source path when the
                // job has one.
                if (!SourceChest(post, state, out links, out source, out Container chest, out blocked, area.Settings)) { SourceFailure(record, state, p, blocked); return; }
                // A new link revision or another chest means the plan was made against different
                // storage.
                if (links.Revision != p.SourceRevision || source.Chest != p.Chest) { Cancel(record, state, p, "Source link changed; planning again"); return; }
                if (!Reach(spirit, chest.transform.position)) { Pause(record, state, p, "Approaching source chest"); return; }
                ZDO holderDoc = chest.GetComponent<ZNetView>().GetZDO();
                // The reservation stops two workers from committing against the same chest.
                if (!Authorized(holderDoc, state, p, command)) { Pause(record, state, p, "Source chest is reserved by another worker"); return; }
                PlantWorld.ReadTargets(area);
                Inventory holder = chest.GetInventory();
                List<ItemDrop.ItemData> available = holder.GetAllItems();
                PlantState.Site[] occupied = RoleSites(area, p, state).Where(s => PlantWorld.Occupied(area, s)).ToArray();
                string[] families = PlantMix.FamilyOrder(available, occupied, PlantTwins.IsTree(state));
                var names = new List<string> { entry.InputName };
                // Besides this entry's input, the inputs of the next choice in every family are
                // requested, plus every affordable input, so one trip can cover several plantings.
                for (int i = 0; i < families.Length; i++) { PlantCatalog.Entry next = PlantMix.Choose(families[i], available, occupied, area.Settings); if (RoleEntry(state, next)) names.Add(next.InputName); }
                names.AddRange(PlantCatalog.Entries.Where(e => RoleEntry(state, e) && PlantMix.Enabled(e, area.Settings) && PlantReserves.Count(available, e.InputName) >= e.InputCount).Select(e => e.InputName));
                List<ItemDrop.ItemData> withdrawn, kept;
                // Crop teams split supplies by allocation; tree workers use TreeTeam rules.
                bool ready = cropShare == null ? TreeTeam.Supplies(area, state, available, names, out withdrawn, out kept) : CropTeam.Supplies(cropShare, available, names, state.Cargo, out withdrawn, out kept);
                // Cancels and releases the chest when the input is gone, splitting fails, or the
                // carried share plus the team reserve is below InputCount.
                if (PlantReserves.Count(available, entry.InputName) < entry.InputCount || !ready
                    || PlantReserves.Count(kept, entry.InputName) + (cropShare == null ? 0 : PlantReserves.Count(CropTeam.Reserve(state, p), entry.InputName)) < entry.InputCount)
                { WorkerResources.Release(holderDoc, state.Worker, p.Operation); Cancel(record, state, p, "Planting input is no longer in source"); return; }
                // The chest's after-image is built from the withdrawn list, which holds what
                // remains in the chest; kept holds what moves into cargo.
                Inventory after = FarmCargo.CopyInventory(holder); after.GetAllItems().Clear(); after.GetAllItems().AddRange(withdrawn);
                byte[] carried = FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(kept).ToList());
                // Cargo may hold at most 6 slots; any remainder cancels before anything is moved.
                FarmWorkerInventory.FitCargo(carried, 6, out byte[] releaseRemainder); if (!FarmCargo.Empty(releaseRemainder)) { WorkerResources.Release(holderDoc, state.Worker, p.Operation); Cancel(record, state, p, "Free carried slots for planting inputs"); return; }
                // Saves the before/after images and the WithdrawPrepared stage before the commit,
                // so an interrupted withdrawal can be settled instead of repeated.
                p.Before = FarmCargo.InventoryBytes(holder); p.After = FarmCargo.InventoryBytes(after); p.CargoAfter = carried;
                p.Moved = FarmCargo.Pack(kept); p.Stage = PlantState.Step.WithdrawPrepared; p.Target = holderDoc.m_uid; p.Position = chest.transform.position; Save(record, state, p);
                SettleTransfer(record, state, p, command, true, post, spirit); return;
            }
            List<ItemDrop.ItemData> settledCargo, settledLeft;
            // Dry-run Take confirms cargo still holds the inputs, plus the team reserve for crop
            // teams.
            if (cropShare != null && PlantReserves.Count(CropTeam.Reserve(state, p), entry.InputName) < entry.InputCount || !Take(FarmCargo.Unpack(state.Cargo), entry.InputName, entry.InputCount, out settledCargo, out settledLeft)) { Cancel(record, state, p, "Planting inputs were taken; planning again"); return; }
            if (!Cast(record, state, p, spirit, p.PlantPosition, ActionSeconds(state))) return;
            // The shrine reservation covers the spawn and cargo change.
            ZDO doc = post.GetComponent<ZNetView>().GetZDO(); if (!Authorized(doc, state, p, command)) { Pause(record, state, p, "Shrine is reserved by another operation"); return; }
            // The site and deadline are checked once more after the cast, and the shrine is
            // released on failure.
            if (!SiteValid(area, state, entry, p.PlantPosition, p.Player, out blocked) || Now >= command.Until) { WorkerResources.Release(doc, state.Worker, p.Operation); Cancel(record, state, p, blocked); return; }
            p.CargoAfter = FarmCargo.Pack(settledCargo);
            // PlacePrepared with a fresh identity is saved before the spawn, so SettlePlacement
            // can match the seedling if the spawn happens but completion does not.
            p.TargetIdentity = Guid.NewGuid(); p.Stage = PlantState.Step.PlacePrepared; Save(record, state, p);
            // The second acquire passes prepared; losing it returns to Casting so the cast can be
            // retried.
            if (!Authorized(doc, state, p, command, true)) { p.Stage = PlantState.Step.Casting; Save(record, state, p, "Shrine reservation expired before planting; retrying"); return; }
            GameObject seedling = UnityEngine.Object.Instantiate(entry.SeedlingPrefab, p.PlantPosition, Quaternion.identity);
            ZNetView view = seedling ? seedling.GetComponent<ZNetView>() : null;
            // Leaves the stage at PlacePrepared; a later Execute goes to SettlePlacement, which
            // looks for the tagged seedling.
            if (!view || !view.IsValid() || !view.IsOwner()) { Pause(record, state, p, "Plant creation outcome unresolved; input journal retained"); return; }
            // The seedling is tagged with operation and identity before completion;
            // SettlePlacement relies on both.
            view.GetZDO().Set(PlantedKey, p.Operation.ToString("N")); view.GetZDO().Set(TargetKey, p.TargetIdentity.ToString("N")); CompletePlacement(record, state, p, doc, entry);
        }
        /// <summary>
        /// Applies the journalled cargo, records the planting for the area and the crop team,
        /// releases the shrine reservation and ends the job.
        /// </summary>
        private static void CompletePlacement(ZDO record, FarmHarvestState state, PlantState p, ZDO post, PlantCatalog.Entry entry)
        {
            state.Cargo = p.CargoAfter; PlantWorld.Remember(p, p.PlantPosition, entry); CropTeam.Planted(p, entry);
            WorkerResources.Release(post, state.Worker, p.Operation); p.ClearJob(); Phase(state); Save(record, state, p);
        }
        /// <summary>
        /// Finds out whether an interrupted spawn happened by searching records within 4 units for
        /// the operation tag.
        /// </summary>
        private static void SettlePlacement(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, bool live, FarmPost post, PlantWorld.Area area)
        {
            List<ZDO> records;
            // The census must be complete; a partial view could wrongly show no seedling.
            if (FarmCensus.Collect(p.PlantPosition, 4f, out records) != FarmCensus.State.Ready) { Pause(record, state, p, "Plant creation needs its original area loaded"); return; }
            ZDO[] matches = records.Where(r => r != null && r.IsValid() && r.GetString(PlantedKey, "") == p.Operation.ToString("N")).ToArray();
            PlantCatalog.Entry entry = PlantCatalog.Find(p.Entry);
            // Exactly one tagged record with the journalled identity and a seedling or grown
            // prefab is needed; none or several pause with the journal kept, and nothing is
            // planted again.
            if (entry == null || matches.Length != 1 || matches[0].GetString(TargetKey, "") != p.TargetIdentity.ToString("N") ||
                (matches[0].GetPrefab() != entry.Id.GetStableHashCode()
                && !entry.GrownPrefabs.Any(g => g.name.GetStableHashCode() == matches[0].GetPrefab())))
            { Pause(record, state, p, "Plant creation outcome unresolved; input journal retained"); return; }
            // A missing post passes null for the shrine record when completing.
            CompletePlacement(record, state, p, post ? post.GetComponent<ZNetView>().GetZDO() : null, entry);
        }
        // A persisted operation ID prevents an ambiguous native chest transfer or receipt marker from being reapplied
        // after a timeout, node handoff, or restart.
        private static void SettleTransfer(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, bool live, FarmPost post, FarmSpirit spirit)
        { ZDO target=ChestTarget(p); Container chest=FarmRecoveryRecord.Instance<Container>(target);
            // Set by the commit when the transfer is recognised as stale rather than still
            // pending.
            bool stale;
            string pending;
            // Commits the before/after chest images under the operation ID and writes the receipt;
            // the callback re-checks live conditions just before applying.
            if (!WorkerContainerTransaction.Commit(chest,state.Worker,p.Operation,command.Until,p.Before,p.After,ReceiptKey(state),Receipt(p),
                () => {
                // Destination fit must be revalidated against the chest's latest contents, not the journal's dry-run.
                if (p.Stage == PlantState.Step.TransferPrepared && (!TreeFlow.MayDeposit(state,p.Moved)
                    || !WorkerChestFilter.Allows(target,FarmCargo.Unpack(p.Moved)))) return false;
                FarmStorageState links; FarmStorageState.Link source;
                PlantingSettings accessSettings;
                PlantJobRules.Read(record, p, out accessSettings);
                // Also needs a live context, a reachable chest and the same chest still returned
                // by SourceChest with the job's captured rules.
                return live && post && spirit
                    && Reach(spirit,chest.transform.position)
                    && SourceChest(post,state,out links,out source,out Container nextChest,out _,accessSettings)
                    && source.Chest == p.Chest
                    && nextChest == chest;
            },out stale,out pending)){ if(stale) Cancel(record,state,p,pending); else Pause(record,state,p,pending); return; }
            // Withdrawals and returns update the crop team's bookkeeping differently.
            bool withdrawal = p.Stage == PlantState.Step.WithdrawPrepared;
            if (withdrawal) CropTeam.CompleteLoad(p, FarmCargo.Unpack(p.Moved));
            else CropTeam.Returned(p, FarmCargo.Unpack(p.Moved));
            // Cargo takes its journalled state and the journal fields are cleared, so the transfer
            // cannot be applied twice.
            state.Cargo=p.CargoAfter; p.Before=p.After=p.CargoAfter=p.Moved=Array.Empty<byte>();
            // A planting withdrawal goes on to the site; crop loads and reserve returns end here.
            if (withdrawal && p.Kind!=PlantState.Job.LoadCrop) { p.Stage=PlantState.Step.ToTarget; p.Position=p.PlantPosition; } else p.ClearJob();
            Phase(state); Save(record,state,p); }

        /// <summary>
        /// Withdraws this worker's assigned crop supplies from the starter in one transfer.
        /// </summary>
        private static void LoadCrop(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmPost post, FarmSpirit spirit, PlantWorld.Area area)
        {
            CropTeam.Team team;
            // Leaving the batch, or an unreadable team, means the allocation this trip was based
            // on has changed.
            if (!CropTeam.Read(area, record, state, p, out team) || !CropSolo.InBatch(team, team.Self))
            { Cancel(record, state, p, "Shared supply allocation changed; planning again"); return; }
            FarmStorageState links; FarmStorageState.Link source;
            string chestReason;
            if (!SourceChest(post, state, out links, out source, out Container chest, out chestReason, area.Settings)) { SourceFailure(record, state, p, chestReason); return; }
            if (links.Revision != p.SourceRevision || source.Chest != p.Chest) { Cancel(record, state, p, "Starter link changed; planning again"); return; }
            if (!Reach(spirit, chest.transform.position)) { Pause(record, state, p, "Approaching starter for assigned supplies"); return; }
            ZDO holderDoc = chest.GetComponent<ZNetView>().GetZDO();
            if (!Authorized(holderDoc, state, p, command)) { Pause(record, state, p, "Companion is transferring starter supplies"); return; }
            Inventory holder = chest.GetInventory();
            List<ItemDrop.ItemData> withdrawn, kept;
            // Supplies are split by the allocation's load keys; failure releases the chest and
            // cancels.
            if (!CropTeam.Supplies(team, holder.GetAllItems(), CropTeam.AllocationFor(team, team.Self).Load.Keys, state.Cargo, out withdrawn, out kept)) { WorkerResources.Release(holderDoc, state.Worker, p.Operation); Cancel(record, state, p, "Assigned supplies are no longer available"); return; }
            Inventory after = FarmCargo.CopyInventory(holder); after.GetAllItems().Clear(); after.GetAllItems().AddRange(withdrawn);
            // A temporary 6x1 inventory checks that current cargo plus the load fits in six slots.
            var temp = new Inventory("Crop load", null, 6, 1); List<ItemDrop.ItemData> spill;
            if (FarmCargo.Transfer(temp, FarmCargo.Unpack(state.Cargo).Concat(kept).ToList(), out spill).Count > 0) { WorkerResources.Release(holderDoc, state.Worker, p.Operation); Cancel(record, state, p, "Free carried slots for assigned supplies"); return; }
            // The journal stores chest before/after, the expected output, the packed cargo after
            // the load and the moved items.
            p.Before = FarmCargo.InventoryBytes(holder); p.After = FarmCargo.InventoryBytes(after); p.TransferCarrotOutput = CropTeam.LoadOutput(team, state, p, kept); p.CargoAfter = FarmCargo.Pack(temp.GetAllItems()); p.Moved = FarmCargo.Pack(kept);
            p.Stage = PlantState.Step.WithdrawPrepared; p.Target = holderDoc.m_uid; Save(record, state, p);
            SettleTransfer(record, state, p, command, true, post, spirit);
        }

        /// <summary>
        /// Puts listed reserve items from cargo back into the bound source chest through the same
        /// journalled transfer.
        /// </summary>
        private static void ReturnReserves(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmPost post, FarmSpirit spirit, PlantWorld.Area area)
        {
            FarmStorageState links; FarmStorageState.Link source; string chestReason;
            if (!SourceChest(post, state, out links, out source, out Container chest, out chestReason, area.Settings)) { SourceFailure(record, state, p, chestReason); return; }
            if (source.Chest != p.Chest || links.Revision != p.SourceRevision) { Cancel(record, state, p, "Source link changed; rerouting reserves"); return; }
            if (!Reach(spirit, chest.transform.position)) { Pause(record, state, p, "Approaching source with planting reserves"); return; }
            if (!Authorized(chest.GetComponent<ZNetView>().GetZDO(), state, p, command)) { Pause(record, state, p, "Source chest is reserved by another worker"); return; }
            List<ItemDrop.ItemData> wanted = FarmCargo.Unpack(p.Moved), bag = FarmCargo.Unpack(state.Cargo), spill = new List<ItemDrop.ItemData>();
            var remainingBag = bag.Select(i => i.Clone()).ToList();
            foreach (ItemDrop.ItemData item in wanted)
            { int need = item.m_stack; foreach (ItemDrop.ItemData slot in remainingBag.Where(i => FarmCargo.Equal(FarmCargo.StackIdentity(i), FarmCargo.StackIdentity(item)))) { int move = Math.Min(need, slot.m_stack); if (move > 0) { ItemDrop.ItemData split = slot.Clone(); split.m_stack = move; spill.Add(split); slot.m_stack -= move; need -= move; } } }
            remainingBag.RemoveAll(i => i.m_stack == 0);
            Inventory before = FarmCargo.CopyInventory(chest.GetInventory()); List<ItemDrop.ItemData> left;
            // Deposits into a copy of the chest; left ends up as the items the chest takes and
            // stored as the ones that stay in cargo.
            List<ItemDrop.ItemData> stored = WorkerChestFilter.Deposit(chest.GetComponent<ZNetView>().GetZDO(), before, spill, out left);
            // Nothing accepted: the reservation is released, and the job is cancelled when nothing
            // was moved and otherwise cleared with a full-storage pause.
            if (left.Count == 0) {
                WorkerResources.Release(chest.GetComponent<ZNetView>().GetZDO(), state.Worker, p.Operation);
                if (spill.Count==0) { Cancel(record,state,p,"Reserve items were taken; planning again"); return; }
                p.ClearJob(); Pause(record,state,p,PlantTwins.IsTree(state)?"Storage full; checking the next shared chest for planting reserves":StarterFull); return;
            }
            // Before is the live chest and After is the copy after the deposit, so the commit
            // applies exactly this deposit.
            p.Before = FarmCargo.InventoryBytes(chest.GetInventory()); p.After = FarmCargo.InventoryBytes(before);
            // Cargo after the transfer keeps the untouched stacks plus the stacks the chest would
            // not take.
            p.CargoAfter = FarmCargo.Pack(remainingBag.Concat(stored).ToList()); p.Moved = FarmCargo.Pack(left);
            p.Stage = PlantState.Step.TransferPrepared; Save(record, state, p);
            SettleTransfer(record, state, p, command, true, post, spirit);
        }
        /// <summary>
        /// Ends the job and surplus delivery, fixes the phase and saves with the reason.
        /// </summary>
        private static void Cancel(ZDO record, FarmHarvestState state, PlantState p, string reason) { p.ClearJob(); p.DeliverSurplus = false; Phase(state); Save(record, state, p, reason); }

        /// <summary>
        /// Crop harvest: validate the plant, cast, then roll and apply the harvest under a
        /// journalled operation.
        /// </summary>
        private static void Pick(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmSpirit spirit, PlantWorld.Area area)
        {
            using (var sample = new RuntimePerformance.PartSample(RuntimePerformance.Part.Pick))
            {
            if (PlantTwins.IsTree(state)) { Cancel(record,state,p,"A Grovetender only handles trees"); return; }
            ZDO target = Target(p); Pickable pickable = FarmRecoveryRecord.Instance<Pickable>(target);
            // The plant must still be ready, inside this area's crop ground, in an active area and
            // accessible to the job's player.
            if (!pickable || !PlantHarvest.Ready(pickable) || !area.Owns(pickable.transform.position, false) || !PlantWorld.Active(pickable.transform.position) || !FarmSettingsNetwork.HasAccess(pickable.transform.position, p.Player)
            ) { Cancel(record, state, p, "Selected plant is no longer ready or available"); return; }
            if (Gated(record, state, p, p.Family)) return;
            // Checked before casting, so a full worker does not spend a cast it cannot bank.
            string fitReason; if (!PlantHarvestCapacity.CanPick(state.Cargo, pickable, out fitReason)) { Cancel(record,state,p,fitReason); return; }
            if (!Cast(record, state, p, spirit, pickable.transform.position, ActionSeconds(state))) return;
            if (!Authorized(target, state, p, command)) { Pause(record, state, p, "Plant is reserved by another worker"); return; }
            // A plant without an identity gets a new one stamped, so settlement can find it again
            // after its ZDOID changes.
            if (p.TargetIdentity == Guid.Empty && !FarmStorage.Identity(target, TargetKey, out p.TargetIdentity)) { p.TargetIdentity = Guid.NewGuid(); target.Set(TargetKey, p.TargetIdentity.ToString("N")); }
            // Rolling is saved before the roll; if the outcome is lost, Execute pauses instead of
            // rolling twice.
            p.Stage = PlantState.Step.Rolling; Save(record, state, p);
            if (!Authorized(target, state, p, command, true)) { p.Stage=PlantState.Step.Casting; Save(record,state,p,"Plant reservation expired before harvest; retrying"); return; }
            // The rolled drops are captured into Moved and saved before the harvest is applied to
            // the plant.
            p.Moved = PlantHarvest.Roll(pickable); p.Stage = PlantState.Step.Captured; Save(record, state, p);
            SettlePick(record, state, p, command, true, area);
            }
        }
        /// <summary>
        /// Finishes a captured harvest: applies it once to the plant and adds the drops to cargo.
        /// </summary>
        private static void SettlePick(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, bool live, PlantWorld.Area area)
        {
            ZDO target = Target(p); Pickable pickable = FarmRecoveryRecord.Instance<Pickable>(target);
            if (target == null)
            {
                List<ZDO> records;
                // With the target gone, completion happens only on the server, after the Applied
                // stage, with a ready census that shows no record with the target's ID or
                // identity.
                if (p.Stage != PlantState.Step.Applied || !ZNet.instance.IsServer() || FarmCensus.Collect(p.Position, 4f, out records) != FarmCensus.State.Ready
                    || records.Any(r => r != null && r.IsValid() && (r.m_uid == p.Target || r.GetString(TargetKey, "") == p.TargetIdentity.ToString("N"))))
                { Pause(record,state,p,"Harvest target is unavailable; captured items retained in journal"); return; }
                CompletePick(record,state,p,null); return;
            }
            // A second acquire with prepared set is needed to apply or confirm the harvest.
            if (!pickable || !Authorized(target, state, p, command, true)) { Pause(record, state, p, "Harvest target ownership is synchronizing"); return; }
            // A plant already marked with this operation completes without applying again.
            if (PlantHarvest.LastOperation(target) == p.Operation) { CompletePick(record, state, p, target); return; }
            // Applied is saved before the native call, so a lost target after that can still be
            // settled.
            if (p.Stage == PlantState.Step.Captured) { p.Stage=PlantState.Step.Applied; Save(record,state,p); }
            if (!PlantHarvest.Apply(pickable, p.Operation)) { Pause(record, state, p, "Native harvest is still settling"); return; }
            CompletePick(record, state, p, target);
        }
        private static void CompletePick(ZDO record, FarmHarvestState state, PlantState p, ZDO target)
        {
            // Captured drops are added to cargo before Fit trims overflow.
            state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(FarmCargo.Unpack(p.Moved)).ToList());
            PlantCatalog.Entry entry = PlantCatalog.Find(p.Entry);
            if (entry != null) PlantWorld.Remember(p, p.PlantPosition, entry);
            CropTeam.Harvest(state, p, entry, FarmCargo.Unpack(p.Moved));
            WorkerResources.Release(target, state.Worker, p.Operation);
            // Fit moves overflow into Release and resets the route.
            p.ClearJob(); Fit(state); Save(record, state, p);
        }

        /// <summary>
        /// Cargo that does not fit is split into Release, and the phase becomes Releasing until it
        /// is dropped.
        /// </summary>
        private static void Fit(FarmHarvestState state) { state.Cargo = FarmWorkerInventory.FitForState(state, out state.Release); state.Phase = FarmCargo.Empty(state.Release) ? (FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying) : FarmHarvestState.Step.Releasing; state.ResetRoute(); }

        /// <summary>
        /// Tree harvest: starts a multi-section job after a cast, then banks its cargo receipts,
        /// advances sections and finally takes the replacement seed.
        /// </summary>
        private static void Tree(ZDO record, FarmHarvestState state, PlantState p, FarmHarvestNetwork.Command command, FarmSpirit spirit, bool release, PlantWorld.Area area)
        {
            if (p.TreeJob.Length == 0)
            {
                // Releasing with no job only cancels.
                if (release) { Cancel(record, state, p, ""); return; }
                if (!PlantTwins.IsTree(state)) { Cancel(record, state, p, "A Seedsower only handles crops and bushes"); return; }
                ZDO tree = Target(p);
                GameObject treeInstance = tree == null ? null : ZNetScene.instance.FindInstance(tree.m_uid);
                // The tree must exist, be harvestable and active, lie in this area's tree ground
                // and allow the player.
                if (!treeInstance || !PlantTreeWork.CanHarvest(treeInstance) || !PlantWorld.Active(treeInstance.transform.position) || area == null || !area.Owns(treeInstance.transform.position, true) || !FarmSettingsNetwork.HasAccess(treeInstance.transform.position, p.Player))
                { Cancel(record, state, p, "Tree is no longer available"); return; }
                // Catalogued trees use family gates; uncatalogued ones use the prefab's tree gate.
                if (string.IsNullOrEmpty(p.Entry) ? GatedTree(record,state,p,tree.GetPrefab()) : Gated(record,state,p,p.Family)) return;
                string fitReason;
                if (!PlantHarvestCapacity.CanTree(state.Cargo, treeInstance, out fitReason)) { Cancel(record,state,p,fitReason); return; }
                Vector3 harvestPosition;
                if (!PlantTreeWork.TryWorkPosition(treeInstance, area.Post.GetPosition(), out harvestPosition)) { Pause(record, state, p, "Tree base ground is unavailable; stay near the tree"); return; }
                // The first cast uses the upgraded tree rate.
                if (!Cast(record, state, p, spirit, harvestPosition, TreeHarvestSeconds(state, area.Post))) return;
                if (!Authorized(tree, state, p, command)) { Pause(record, state, p, "Tree is reserved by another worker"); return; }
                // Begin gets a callback that saves every job change right away.
                PlantTreeWork.Job started = PlantTreeWork.Begin(treeInstance, p.Operation, harvestPosition, c => { p.TreeJob = c.Serialize(); Save(record, state, p, c.Reason); });
                // A null job means the tree could not be prepared yet, so the worker pauses.
                if (started == null) { Pause(record, state, p, "Tree preparation is synchronizing"); return; }
                p.Stage = PlantState.Step.TreeActive; p.TreeJob = started.Serialize(); Save(record, state, p);
                return;
            }
            // The job's operation ID is the one used for reservations and receipts.
            PlantTreeWork.Job job = PlantTreeWork.Job.Read(p.TreeJob); p.Operation = job.Operation;
            if (job.CargoReceipt != Guid.Empty)
            {
                // Pending tree cargo that does not fit sends the worker off to unload, keeping the
                // receipt for later.
                if (!release && !FarmCargo.Empty(state.Cargo) && !PlantTrip.Fits(state.Cargo, job.PendingCargo))
                {
                    p.Kind=PlantState.Job.None; Phase(state); Save(record,state,p,"Unloading work inventory before collecting saved tree drops"); return;
                }
                Guid receipt=job.CargoReceipt;
                // AcceptedTreeCargo stops a receipt's cargo from being added twice if
                // acknowledging it is interrupted.
                if (p.AcceptedTreeCargo != receipt) { state.Cargo=FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(FarmCargo.Unpack(job.PendingCargo)).ToList()); p.AcceptedTreeCargo=receipt; }
                // Acknowledges the receipt, saves the job and fits cargo, moving overflow to
                // Release.
                PlantTreeWork.AcknowledgeCargo(job, receipt); p.TreeJob = job.Serialize(); Fit(state);
                p.Kind=PlantState.Job.Tree; p.Stage=PlantState.Step.TreeActive; Save(record,state,p); return;
            }
            if (job.Complete)
            {
                // A released job skips the replacement seed and only clears.
                if (!release)
                {
                    byte[] seedCargo = PlantTreeWork.ReplacementSeed(job, name => ZNetScene.instance.GetPrefab(name));
                    // The seed is collected only if it fits; otherwise the worker unloads first.
                    if (!PlantTrip.Fits(state.Cargo, seedCargo))
                    {
                        p.Kind = PlantState.Job.None; Phase(state); Save(record, state, p, "Unloading before collecting the replacement seed"); return;
                    }
                    state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(FarmCargo.Unpack(seedCargo)).ToList());
                    // Falls back to the first tree entry whose input is the job's replacement
                    // input.
                    PlantCatalog.Entry entry = PlantCatalog.Find(p.Entry) ?? PlantCatalog.Entries.FirstOrDefault(e => e.IsTree && e.InputName == job.ReplacementInput);
                    if (entry != null) PlantWorld.Remember(p, job.Origin, entry);
                }
                p.TreeJob = Array.Empty<byte>();
                // Clears the tree job and its receipt marker before ending the job.
                p.AcceptedTreeCargo = Guid.Empty; p.ClearJob(); Phase(state); Save(record, state, p); return;
            }
            p.Kind = PlantState.Job.Tree; p.Stage = PlantState.Step.TreeActive;
            // Release winds the job down section by section, each needing a prepared reservation.
            if (release) { PlantTreeWork.Release(job, c => { p.TreeJob = c.Serialize(); Save(record, state, p, c.Reason); }, section => Authorized(section, state, p, command, true)); return; }
            if (!PlantTreeWork.PrepareWorkPosition(job, area.Post.GetPosition(), c => { p.TreeJob = c.Serialize(); Save(record, state, p, c.Reason); })) { Pause(record, state, p, "Tree base ground is unavailable; saved tree retained"); return; }
            // A ward on the current section blocks work.
            ZDO currentSection = PlantTreeWork.CurrentTarget(job); if (currentSection != null && !FarmSettingsNetwork.HasAccess(currentSection.GetPosition(), p.Player)) { Pause(record, state, p, "Tree section is protected by a ward; check access"); return; }
            // The worker walks to the saved work position first.
            if (currentSection != null && (!PlantWorld.Active(currentSection.GetPosition()) || !Reach(spirit, job.WorkPosition, true))) { p.Position = job.WorkPosition; Pause(record, state, p, "Approaching the working position beside the tree base"); return; }
            string capacityReason;
            // A new section starts only when the remaining sections fit in cargo; otherwise the
            // worker unloads.
            if (job.Index < job.Sections.Count && job.Sections[job.Index].Phase == PlantTreeWork.Stage.Waiting && !PlantHarvestCapacity.CanRemainingTree(state.Cargo, job, out capacityReason)) { p.Kind=PlantState.Job.None; Phase(state); Save(record,state,p,capacityReason); return; }
            // Until paces the section steps.
            if (Now < p.Until) return;
            p.Until=ZNet.instance.GetTime().AddSeconds(TreeHarvestSeconds(state, area.Post)).Ticks;
            // Each step sets the next deadline, advances the job with saving callbacks and saves
            // the job's reason.
            PlantTreeWork.Advance(job, c => { p.TreeJob = c.Serialize(); Save(record, state, p, c.Reason); }, section => Authorized(section, state, p, command, true)); p.TreeJob = job.Serialize(); Save(record, state, p, job.Reason); }
    }
}
