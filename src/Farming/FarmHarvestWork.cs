/*
 * Runs the harvesting worker's job as a saved state machine. Execute takes one network command,
 * checks that nothing blocks the job, then hands it to the handler for its action. Each handler
 * first checks the post, the worker, the chest link and the target, then moves state.Phase forward
 * and saves the state into the record ZDO. Select picks an egg or animal, Reserve stamps it and
 * walks the worker to it, and Capture turns it into cargo. Deposit and SettleDeposit move the
 * cargo into linked chests, while Recover, Drop and Release drop leftover items one at a time. The
 * state is saved before each change to the world, so a later Settle, Drop or Release command can
 * finish an interrupted step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmHarvestWork
    {
        /// <summary>
        /// Each item dropped by Drop or Release gets this key, set to the current operation GUID. A
        /// later command can then search nearby ZDOs for that value to prove the drop really
        /// happened before clearing it from the state.
        /// </summary>
        internal const string DropKey = "fenvelor.recovery.drop.v1";
        /// <summary>
        /// StorageCapacity returns this when the chest that failed is the last in link order. Route
        /// clears it when the link revision changes, so newly linked chests get tried again.
        /// </summary>
        internal const string AllStorageFull = "Storage full";
        /// <summary>
        /// StorageCapacity returns this while chests later in link order may still have room.
        /// </summary>
        internal const string StorageFull = "Storage full — checking the next chest in order";
        /// <summary>
        /// Stores the reason and saves only when the serialized state differs from the bytes
        /// already in the record, so repeated pauses with the same reason write nothing. Handlers
        /// also call it with an empty reason just to save progress, such as approach timing.
        /// </summary>
        internal static void Pause(ZDO record, FarmHarvestState state, string reason)
        {
            state.Reason = reason;
            if (FarmCargo.Equal(record.GetByteArray("fenvelor.harvest.record.v1"), state.Serialize())) return;
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Fills in all five outputs from the command's post and worker ZDO ids and returns false
        /// if any check fails. The checks are: the post is enabled, the settings revision matches
        /// the command, the worker is alive, the worker's token and the post's identity match the
        /// state's GUIDs, and the two are linked. While Carrying, the worker may stand outside the
        /// farm radius, because chests can be out there.
        /// </summary>
        private static bool Context(FarmHarvestNetwork.Command command, FarmHarvestState state,
            out FarmPost post, out FarmSpirit worker, out FarmSettings settings,
            out FarmStorageState link, out Container chest)
        {
            post = FarmRecoveryRecord.Instance<FarmPost>(ZDOMan.instance.GetZDO(command.Post));
            worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            settings = post ? post.ReadSettings() : null;
            chest = null;
            link = null;
            if (!post || !PostWork.Enabled(post.GetComponent<ZNetView>().GetZDO()) || !worker || settings == null ||
                settings.Revision != command.SettingsRevision || !worker.View || !worker.View.IsValid() ||
                worker.GetComponent<Character>().IsDead() || worker.GetComponent<Character>().GetHealth() <= 0f ||
                worker.View.GetZDO().GetString("fenvelor.spirit.token", "") != state.Worker.ToString("N") ||
                post.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1", "") != state.Farm.ToString("N") ||
                !WorkerContext.Linked(post.GetComponent<ZNetView>().GetZDO(), worker.View.GetZDO()) ||
                (state.Phase != FarmHarvestState.Step.Carrying &&
                    !FarmStorage.Inside(post.transform.position, worker.transform.position, settings.Radius)))
                return false;
            // The link table must be the revision the command was built against, and Validate must
            // return null, meaning no error, for the state's current chest.
            if (!FarmStorageState.ReadWork(post.GetComponent<ZNetView>().GetZDO(), state, out link) ||
                link.Revision != command.LinkRevision ||
                FarmStorage.Validate(post, link.Get(state.Chest), out chest) != null)
                return false;
            // Only reached once every check has passed. Drop and Release later use this saved
            // position as the place to drop items.
            state.LastPosition = worker.transform.position;
            return true;
        }

        /// <summary>
        /// The command must carry witnesses, and the area scanned around the post must belong to
        /// this farm's identity with the same settings revision as the command. Otherwise, counts
        /// and records could belong to a stale or different farm.
        /// </summary>
        private static bool Area(FarmHarvestNetwork.Command command, FarmHarvestState state,
            FarmPost post, out FarmBreedingArea.Area area)
        {
            area = null;
            return FarmBreedingArea.HaveWitnesses(command.Witnesses) &&
                FarmBreedingArea.Inspect(post.transform.position, out area, true) &&
                area.Post != null && area.Identity == state.Farm &&
                area.Settings.Revision == command.SettingsRevision;
        }

        /// <summary>
        /// Builds the list of farm posts found in the area's records, with identity, radius and
        /// position. FarmMembership.Select uses this list to give each point to exactly one farm.
        /// Posts whose identity or settings can't be read are left out, so they claim nothing.
        /// </summary>
        private static List<FarmMembership.Farm> Membership(FarmBreedingArea.Area area)
        {
            var farms = new List<FarmMembership.Farm>();
            foreach (ZDO zdo in area.Records.Where(z => z != null && z.IsValid() && z.GetPrefab() == PrefabHashes.FarmPost))
            {
                if (!FarmStorage.Identity(zdo, "fenvelor.identity.v1", out var id) ||
                    !FarmSettings.TryDeserialize(zdo.GetByteArray("fenvelor.settings"), out var settings))
                    continue;
                farms.Add(new FarmMembership.Farm { Identity = id, Radius = settings.Radius, Position = FarmCensus.Point(zdo.GetPosition()) });
            }
            return farms;
        }

        /// <summary>
        /// Returns live, tamed, adult animals in this area that are not protectively named and not
        /// already stamped as captured, and whose position Select gives to this farm. held collects
        /// one GateBit per species whose progression gate is closed, so GatePause can explain an
        /// empty result.
        /// </summary>
        private static List<Character> Eligible(FarmBreedingArea.Area area, out int held)
        {
            var farms = Membership(area);
            held = 0;
            List<Character> result = new List<Character>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in area.Records)
            {
                // seen.Add fails for a ZDO id already handled, so an animal listed twice in the
                // records is considered only once.
                if (!FarmBreedingArea.IsAdult(zdo) || !seen.Add(zdo.m_uid) || ProtectiveName(zdo)) continue;
                Character animal = FarmRecoveryRecord.Instance<Character>(zdo);
                if (!animal || animal.IsDead() || animal.GetHealth() <= 0f || !animal.IsTamed() ||
                    !string.IsNullOrEmpty(zdo.GetString("fenvelor.harvest.captured.v1", "")))
                    continue;
                // When this client owns the animal, its live transform is used; otherwise the
                // synced ZDO position is used, since a remote animal's local transform may lag.
                FarmMembership.Point point = FarmCensus.Point(animal.GetOwner() == ZNet.GetUID() ? animal.transform.position : zdo.GetPosition());
                if (FarmMembership.Select(point, farms) != area.Identity) continue;
                var gate = global::Fenvelor.Progression.WorkGates.Animal(zdo.GetPrefab());
                // The animal is skipped, but its species bit is recorded so the reason can name
                // the gated species.
                if (!global::Fenvelor.Progression.WorkGates.Open(gate)) { held |= GateBit(zdo.GetPrefab()); continue; }
                result.Add(animal);
            }
            return result;
        }
        /// <summary>
        /// Index i here matches bit 1 &lt;&lt; i in GateBit and GatePause: Boar 1, Deer 2, Wolf 4,
        /// Lox 8, Hen 16, Asksvin 32, Moose 64. GateNames must stay in the same order.
        /// </summary>
        private static readonly int[] GateOrder = {
            StringExtensionMethods.GetStableHashCode("Boar"),
            DeerRegistration.DeerHash,
            StringExtensionMethods.GetStableHashCode("Wolf"),
            StringExtensionMethods.GetStableHashCode("Lox"),
            PrefabHashes.Hen, PrefabHashes.Asksvin, PrefabHashes.Moose
        };
        private static readonly string[] GateNames =
            { "Boars", "Deer", "Wolves", "Lox", "Hens", "Asksvin", "Moose" };
        /// <summary>
        /// Maps a prefab hash to its single species bit, or 0 if it is not listed. A wolf is index
        /// 2, so it returns 4.
        /// </summary>
        private static int GateBit(int prefab)
        {
            for (int i = 0; i < GateOrder.Length; i++)
                if (GateOrder[i] == prefab) return 1 << i;
            return 0;
        }
        /// <summary>
        /// Returns null when the prefab has no gate or the gate is open, a waiting message while
        /// progression is unknown, and otherwise the plural name joined to the gate's reason.
        /// </summary>
        internal static string HeldBack(int prefab, string plural)
        {
            var gate = global::Fenvelor.Progression.WorkGates.Animal(prefab);
            if (!gate.HasValue) return null;
            var state = global::Fenvelor.Progression.WorkGates.Check(gate.Value);
            if (state == global::Fenvelor.Progression.GateState.Waiting)
                return "Waiting for the world's progression state";
            if (state == global::Fenvelor.Progression.GateState.Open) return null;
            return plural + " held back — " +
                global::Fenvelor.Progression.WorkGates.Reason(gate.Value, state);
        }
        /// <summary>
        /// Gives a gate message only when every wanted species is held back. For example, if Boars
        /// and Hens are wanted, wanted is 17. With held 17, the mask leaves 0 and the Boars message
        /// is returned, since the lowest bit comes first. With held 1, the mask leaves 16, so the
        /// result is null and the caller uses the generic reason.
        /// </summary>
        private static string GatePause(FarmHarvestState state, int held)
        {
            int wanted = (state.Boars ? 1 : 0) | (state.Deer ? 2 : 0) | (state.Wolves ? 4 : 0) |
                (state.Loxen ? 8 : 0) | (state.Hens ? 16 : 0) | (state.Asksvin ? 32 : 0) | (state.Moose ? 64 : 0);
            if (wanted == 0 || (wanted & ~held) != 0) return null;
            for (int i = 0; i < GateOrder.Length; i++)
                if ((wanted & (1 << i)) != 0)
                    return HeldBack(GateOrder[i], GateNames[i]);
            return null;
        }
        /// <summary>
        /// Last tie-breaker when ordering animals: the stamped harvest GUID if there is one,
        /// otherwise the ZDO id text. This keeps the choice the same across calls when level and
        /// distance are equal.
        /// </summary>
        private static string StableIdentity(Character animal)
        {
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            return zdo.GetString("fenvelor.harvest.animal.v1", null) ?? zdo.m_uid.ToString();
        }

        /// <summary>
        /// Farm-wide blocks are checked first. Then, for actions that FarmWorkerInventory marks as
        /// blocking, an open worker inventory at the current network tick stops the command with no
        /// state change.
        /// </summary>
        internal static void Execute(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (PostWork.BlocksFarm(ZDOMan.instance.GetZDO(command.Post), command.Action, state))
                return;
            if (FarmWorkerInventory.BlocksWork(command.Action) &&
                FarmWorkerInventory.IsOpen(record, ZNet.instance.GetTime().Ticks))
                return;
            switch (command.Action)
            {
                case FarmHarvestNetwork.Action.Select: Select(record, state, command); break;
                case FarmHarvestNetwork.Action.Reserve: Reserve(record, state, command); break;
                case FarmHarvestNetwork.Action.Capture: Capture(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleCapture: SettleCapture(record, state, command); break;
                case FarmHarvestNetwork.Action.Deposit: Deposit(record, state, command); break;
                case FarmHarvestNetwork.Action.Track: Track(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleDeposit: SettleDeposit(record, state, command); break;
                // Uses the post and worker stored in the state rather than the command's. The
                // return ends in Idle only when the worker still belongs to this post, is alive,
                // and is within 0.5 m of Home (squared 0.25). Otherwise the command does nothing.
                case FarmHarvestNetwork.Action.Return:
                    var post = FarmRecoveryRecord.Instance<FarmPost>(FarmRecoveryRecord.Post(state));
                    var worker = FarmRecoveryRecord.Instance<FarmSpirit>(FarmRecoveryRecord.Worker(state));
                    var settings = post ? post.ReadSettings() : null;
                    if (post && worker && settings != null && FarmStorage.PostFor(worker) == post && !worker.GetComponent<Character>().IsDead() &&
                        (worker.transform.position - Home(post, settings)).sqrMagnitude < .25f)
                    {
                        // ClearTransaction drops any leftover operation data, so the next Select
                        // starts clean.
                        state.Phase = FarmHarvestState.Step.Idle; state.Reason = ""; state.ClearTransaction();
                        FarmRecoveryRecord.Save(record, state);
                    }
                    break;
                case FarmHarvestNetwork.Action.Recover: Recover(record, state); break;
                case FarmHarvestNetwork.Action.Drop: Drop(record, state); break;
                case FarmHarvestNetwork.Action.Pause: Pause(record, state, command.Reason); break;
                case FarmHarvestNetwork.Action.InventoryOpen:
                case FarmHarvestNetwork.Action.InventoryClose:
                case FarmHarvestNetwork.Action.InventoryTake:
                case FarmHarvestNetwork.Action.InventoryPut: FarmWorkerInventory.Execute(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleExchange: FarmWorkerInventory.RecoverExchange(record, state); break;
                // Only valid while Carrying. The cargo is packed again to fit the worker
                // inventory, and any overflow goes into Release, which moves the phase to
                // Releasing so Drop commands will put it on the ground.
                case FarmHarvestNetwork.Action.FitInventory:
                    if (state.Phase != FarmHarvestState.Step.Carrying) break;
                    state.Cargo = FarmWorkerInventory.FitForState(state, out state.Release);
                    if (!FarmCargo.Empty(state.Release)) state.Phase = FarmHarvestState.Step.Releasing;
                    state.ClearTransaction(); state.ResetRoute(); state.Reason = "";
                    FarmRecoveryRecord.Save(record, state);
                    break;
            }
        }
        /// <summary>
        /// Resting spot 1.1 m to the post's right and 1.2 m up, clamped to lie within the farm
        /// radius.
        /// </summary>
        internal static Vector3 Home(FarmPost post, FarmSettings settings) =>
            FarmSpiritTravel.Clamp(post.transform.position + post.transform.right * 1.1f + Vector3.up * 1.2f,
                post.transform.position, settings.Radius);

        /// <summary>
        /// Starts from Idle, or from Carrying when HarvestMore says the worker may add another
        /// target before delivering.
        /// </summary>
        private static void Select(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Idle &&
                (state.Phase != FarmHarvestState.Step.Carrying || !state.HarvestMore)) return;
            // Route must succeed first, because it writes the priority chest into the state that
            // Context then checks.
            if (!Route(command, state)) return;
            if (!Context(command, state, out var post, out var worker, out var settings, out var links, out var chest))
            { Pause(record, state, "Shrine or chests unavailable — come closer and check the links"); return; }
            // The chest must be owned locally; loading it while nobody has it open refreshes its
            // inventory for the CanStore check below.
            if (!chest.IsOwner()) { Pause(record, state, "Storage in use — close the chest"); return; }
            if (!chest.IsInUse()) chest.Load();
            if (!Area(command, state, post, out var area))
            { Pause(record, state, "Livestock synchronizing — stay near the farm"); return; }
            int held;
            List<Character> eligible = Eligible(area, out held);
            FarmCounts counts = area.Counts;
            // Claims lists the targets currently held by this post's workers. A neighbouring post
            // whose claims can't be read pauses the job, because its targets can't be excluded
            // yet.
            if (!FarmHarvestAllowance.Claims(post.GetComponent<ZNetView>().GetZDO(), out var mine))
            { Pause(record, state, "Waiting for the other Herdwarden"); return; }
            List<FarmHarvestState> others = new List<FarmHarvestState>();
            foreach (ZDO other in area.Records.Where(z => z != null && z.IsValid() && z.GetPrefab() == PrefabHashes.FarmPost &&
                z.m_uid != post.GetComponent<ZNetView>().GetZDO().m_uid))
            {
                if (!FarmHarvestAllowance.Claims(other, out var farmClaims))
                { Pause(record, state, "Neighboring worker targets synchronizing"); return; }
                others.AddRange(farmClaims);
            }
            // Animal ZDOs targeted by any other worker, resolved through Animal. Entries missing
            // or with zero health (health defaults to 1 when unset) are dropped.
            ZDO[] reserved = mine.Concat(others).Where(s => s.Worker != state.Worker).Select(Animal).Where(z => z != null && z.IsValid() && z.GetFloat(ZDOVars.s_health, 1f) > 0f).ToArray();
            // taken is built before the farm filter, so an animal claimed by any worker is never
            // chosen here. reserved is then narrowed to this farm and deduplicated, and only
            // counts toward each species' keep allowance.
            HashSet<ZDOID> taken = new HashSet<ZDOID>(reserved.Select(z => z.m_uid));
            var farms = Membership(area);
            reserved = reserved.Where(z => FarmMembership.Select(FarmCensus.Point(z.GetPosition()), farms) == area.Identity)
                .GroupBy(z => z.m_uid).Select(g => g.First()).ToArray();
            // Takes out claimed animals and any species whose keep allowance is already used up by
            // other workers' reservations.
            eligible.RemoveAll(a => taken.Contains(a.GetZDOID()) || !MayChooseSpecies(a.GetComponent<ZNetView>().GetZDO().GetPrefab(), counts, settings, reserved));
            // A new settings revision resets every species flag, so the flags are rebuilt from the
            // new settings alone.
            if (state.SettingsRevision != settings.Revision) state.Boars = state.Wolves = state.Loxen = state.Deer = state.Hens = state.Asksvin = state.Moose = false;
            // Each species flag is recomputed by Latch from: its previous value or the shared flag
            // in the command, the adult count, whether the start threshold can be reached within
            // the room below the ceiling, the named adults, and the keep number. Lox uses LoxRoom
            // instead of Room.
            state.Boars = FarmHarvestRules.Latch(state.Boars || command.SharedBoars, counts.BoarAdults,
                FarmHarvestRules.Reachable(settings.BoarStart, counts.BoarAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.BoarNamedAdults, settings.BoarKeep);
            state.Wolves = FarmHarvestRules.Latch(state.Wolves || command.SharedWolves, counts.WolfAdults,
                FarmHarvestRules.Reachable(settings.WolfStart, counts.WolfAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.WolfNamedAdults, settings.WolfKeep);
            state.Loxen = FarmHarvestRules.Latch(state.Loxen || command.SharedLox, counts.LoxAdults, FarmHarvestRules.Reachable(settings.LoxStart, counts.LoxAdults, FarmHarvestRules.LoxRoom(counts, settings.Ceiling)), counts.LoxNamedAdults, settings.LoxKeep);
            state.Deer = FarmHarvestRules.Latch(state.Deer || command.SharedDeer, counts.DeerAdults,
                FarmHarvestRules.Reachable(settings.DeerStart, counts.DeerAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.DeerNamedAdults, settings.DeerKeep);
            // Room is worked out once here and shared by hens, asksvin and moose.
            int poultryRoom = FarmHarvestRules.Room(counts, settings.Ceiling);
            state.Hens = FarmHarvestRules.Latch(state.Hens || command.SharedHens, counts.HenAdults,
                FarmHarvestRules.Reachable(settings.HenStart, counts.HenAdults, poultryRoom), counts.HenNamedAdults, settings.HenKeep);
            state.Asksvin = FarmHarvestRules.Latch(state.Asksvin || command.SharedAsksvin, counts.AsksvinAdults,
                FarmHarvestRules.Reachable(settings.AsksvinStart, counts.AsksvinAdults, poultryRoom), counts.AsksvinNamedAdults, settings.AsksvinKeep);
            state.Moose = FarmHarvestRules.Latch(state.Moose || command.SharedMoose, counts.MooseAdults,
                FarmHarvestRules.Reachable(settings.MooseStart, counts.MooseAdults, poultryRoom), counts.MooseNamedAdults, settings.MooseKeep);
            // Eggs come before animals: if one is worth collecting, the animal choice below is
            // skipped entirely.
            ItemDrop egg = ChooseEgg(area, settings, worker.transform.position, taken);
            if (egg) { SelectEgg(record, state, egg, settings, links); return; }
            // ChooseSpecies chooses among boars, wolves and deer using the alternation flags,
            // returning 1, 2 or 4 as mapped below. Lox (3), then hens (5), asksvin (6) and moose
            // (7) are tried only when it returns 0.
            var chosen = FarmHarvestRules.ChooseSpecies(state.Boars, state.Wolves, state.Deer,
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == StringExtensionMethods.GetStableHashCode("Boar")),
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == StringExtensionMethods.GetStableHashCode("Wolf")),
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == DeerRegistration.DeerHash),
                state.WolfNext, state.DeerNext);
            if (chosen == 0 && state.Loxen && eligible.Any(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == StringExtensionMethods.GetStableHashCode("Lox")))
                chosen = 3;
            if (chosen == 0)
                chosen = state.Hens && eligible.Any(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == PrefabHashes.Hen) ? 5
                    : state.Asksvin && eligible.Any(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == PrefabHashes.Asksvin) ? 6
                    : state.Moose && eligible.Any(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == PrefabHashes.Moose) ? 7 : 0;
            // Nothing to harvest. With cargo on hand, the worker goes to deliver. If some species
            // is still wanted, the reason explains the wait. Otherwise, a worker more than 3 m
            // from the post (squared 9) is sent back.
            if (chosen == 0)
            {
                state.Reason = ""; state.HarvestMore = false;
                if (!FarmCargo.Empty(state.Cargo))
                { state.Phase = FarmHarvestState.Step.Carrying; state.Reason = ""; }
                else if (state.Boars || state.Wolves || state.Loxen || state.Deer || state.Hens || state.Asksvin || state.Moose)
                    state.Reason = GatePause(state, held) ?? "Eligible adults unavailable — stay near the farm";
                else if ((FarmSpiritTravel.Position(worker.GetComponent<Character>()) - post.transform.position).sqrMagnitude > 9f)
                    state.Phase = FarmHarvestState.Step.Returning;
                FarmRecoveryRecord.Save(record, state);
                return;
            }
            // Turns the species code into its prefab hash; any code not listed, here 3, means Lox.
            int chosenPrefab = chosen == 1 ? PrefabHashes.Boar : chosen == 2 ? PrefabHashes.Wolf : chosen == 4 ? PrefabHashes.Deer
                : chosen == 5 ? PrefabHashes.Hen : chosen == 6 ? PrefabHashes.Asksvin : chosen == 7 ? PrefabHashes.Moose : PrefabHashes.Lox;
            // Picks the lowest-level animal of that species first, then the nearest, then the
            // smallest stable identity.
            Character animal = eligible.Where(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == chosenPrefab)
                .OrderBy(a => a.GetLevel()).ThenBy(a => (a.transform.position - worker.transform.position).sqrMagnitude)
                .ThenBy(StableIdentity, StringComparer.Ordinal).First();
            if (FarmStarFood.Pending(animal.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Animal feeding pending - its player must use the same food to reconcile"); return; }
            CharacterDrop animalDrops = animal.GetComponent<CharacterDrop>();
            // Cargo is built from ItemDrop data, so any loot entry without an ItemDrop prefab
            // stops harvesting instead of losing items.
            if (!animalDrops || animalDrops.m_drops.Any(d => !d.m_prefab || !d.m_prefab.GetComponent<ItemDrop>()))
            { Pause(record, state, "Unsupported animal loot — harvest disabled; see log"); return; }
            // Checks whether the largest possible loot fits in the worker inventory. If it doesn't
            // and cargo is already held, the worker delivers first. If cargo is empty, the chest
            // must be free, not being settled by another worker, and have room per CanStore.
            bool cargoFits = AnimalCargoFits(state.Cargo, animalDrops);
            if (!FarmCargo.Empty(state.Cargo) && !cargoFits)
            {
                state.HarvestMore = false; state.Phase = FarmHarvestState.Step.Carrying;
                state.Reason = ""; FarmRecoveryRecord.Save(record, state); return;
            }
            if (!cargoFits && chest.IsInUse()) { Pause(record, state, "Storage in use — close the chest"); return; }
            if (!cargoFits && WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            string capacity = cargoFits ? "" : StorageCapacity(state, links, CanStore(chest, animalDrops));
            if (capacity.Length != 0) { Pause(record, state, capacity); return; }
            state.Reason = "";
            // Commits the choice. A new Operation GUID marks this harvest, and its captured stamp
            // and later settlement are matched against it.
            state.Target = animal.GetZDOID();
            state.TargetPrefab = animal.GetComponent<ZNetView>().GetZDO().GetPrefab();
            state.SettingsRevision = settings.Revision;
            state.LinkRevision = links.Revision;
            state.Operation = Guid.NewGuid();
            state.Phase = FarmHarvestState.Step.Selecting;
            // Ties the job to the player linked to the current chest and to the farm radius;
            // ValidateAnimal later reads this back through AnimalPolicy.
            WorkerJobBoundary.BindAnimal(record, state, links.Get(state.Chest).Player, settings.Radius);
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// A species may be chosen only when its gate is open and MaySelect allows another one,
        /// given adults, keep count, named adults and how many are already reserved. Any prefab not
        /// matched above is counted against the wolf figures.
        /// </summary>
        private static bool MayChooseSpecies(int prefab, FarmCounts counts, FarmSettings settings, ZDO[] reserved)
        {
            var gate = global::Fenvelor.Progression.WorkGates.Animal(prefab);
            if (!global::Fenvelor.Progression.WorkGates.Open(gate)) return false;
            int used = reserved.Count(z => z.GetPrefab() == prefab);
            if (prefab == StringExtensionMethods.GetStableHashCode("Boar")) return FarmHarvestAllowance.MaySelect(counts.BoarAdults, settings.BoarKeep, counts.BoarNamedAdults, used);
            if (prefab == StringExtensionMethods.GetStableHashCode("Lox")) return FarmHarvestAllowance.MaySelect(counts.LoxAdults, settings.LoxKeep, counts.LoxNamedAdults, used);
            if (prefab == DeerRegistration.DeerHash) return FarmHarvestAllowance.MaySelect(counts.DeerAdults, settings.DeerKeep, counts.DeerNamedAdults, used);
            if (prefab == PrefabHashes.Hen) return FarmHarvestAllowance.MaySelect(counts.HenAdults, settings.HenKeep, counts.HenNamedAdults, used);
            if (prefab == PrefabHashes.Asksvin) return FarmHarvestAllowance.MaySelect(counts.AsksvinAdults, settings.AsksvinKeep, counts.AsksvinNamedAdults, used);
            if (prefab == PrefabHashes.Moose) return FarmHarvestAllowance.MaySelect(counts.MooseAdults, settings.MooseKeep, counts.MooseNamedAdults, used);
            return FarmHarvestAllowance.MaySelect(counts.WolfAdults, settings.WolfKeep, counts.WolfNamedAdults, used);
        }

        /// <summary>
        /// Returns the nearest egg, by squared distance from the worker, that is unclaimed, whose
        /// laying species' gate is open, that belongs to this farm, and that FarmEggs.Leave does
        /// not say to keep. The membership list is built only once a possible egg turns up.
        /// </summary>
        private static ItemDrop ChooseEgg(FarmBreedingArea.Area area, FarmSettings settings, Vector3 from, HashSet<ZDOID> taken)
        {
            List<FarmMembership.Farm> farms = null;
            ItemDrop best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (ZDO zdo in area.Records)
            {
                if (!FarmEggs.IsEgg(zdo) || taken.Contains(zdo.m_uid) ||
                    !global::Fenvelor.Progression.WorkGates.Open(global::Fenvelor.Progression.WorkGates.Animal(FarmEggs.Layer(zdo.GetPrefab())))) continue;
                if (farms == null) farms = Membership(area);
                if (FarmMembership.Select(FarmCensus.Point(zdo.GetPosition()), farms) != area.Identity) continue;
                ItemDrop egg = FarmRecoveryRecord.Instance<ItemDrop>(zdo);
                if (!egg || !FarmEggs.Flock(zdo.GetPrefab(), area.Counts, settings, out var adults, out var young, out var laid, out var cap) ||
                    FarmEggs.Leave(adults, young, laid, FarmEggs.Warm(zdo), cap, FarmEggs.CanHatch(egg))) continue;
                float distance = (egg.transform.position - from).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = egg; }
            }
            return best;
        }
        /// <summary>
        /// Loads the egg's saved item data and returns a clone, or null when the stack is empty or
        /// has no drop prefab. Equipped state and grid position are reset so the copy packs into
        /// cargo like a fresh item.
        /// </summary>
        internal static ItemDrop.ItemData EggItem(ItemDrop egg)
        {
            if (!egg) return null;
            egg.Load();
            ItemDrop.ItemData item = egg.m_itemData?.Clone();
            if (item == null || item.m_stack <= 0 || !item.m_dropPrefab) return null;
            item.m_equipped = false; item.m_gridPos = new Vector2i(0, 0);
            return item;
        }
        /// <summary>
        /// A dry run: adds the item to the unpacked cargo, fits the result to the worker inventory,
        /// and reports success only when nothing overflows into a release list.
        /// </summary>
        internal static bool ItemFits(byte[] cargo, ItemDrop.ItemData item)
        {
            List<ItemDrop.ItemData> items = FarmCargo.Unpack(cargo); items.Add(item);
            FarmWorkerInventory.Fit(FarmCargo.Pack(items), out byte[] release);
            return FarmCargo.Empty(release);
        }
        /// <summary>
        /// If the egg can't fit, harvesting stops: Idle with empty cargo, otherwise Carrying to
        /// deliver what is held.
        /// </summary>
        private static void SelectEgg(ZDO record, FarmHarvestState state, ItemDrop egg, FarmSettings settings, FarmStorageState link)
        {
            ItemDrop.ItemData item = EggItem(egg);
            if (item == null || !ItemFits(state.Cargo, item))
            {
                state.HarvestMore = false; state.Phase = FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
                state.Reason = ""; FarmRecoveryRecord.Save(record, state); return;
            }
            ZDO zdo = egg.GetComponent<ZNetView>().GetZDO();
            state.Reason = ""; state.Target = zdo.m_uid; state.TargetPrefab = zdo.GetPrefab();
            state.SettingsRevision = settings.Revision; state.LinkRevision = link.Revision; state.Operation = Guid.NewGuid();
            state.Phase = FarmHarvestState.Step.Selecting;
            WorkerJobBoundary.BindAnimal(record, state, link.Get(state.Chest).Player, settings.Radius);
            FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// The egg must still be owned locally with the expected prefab. The worker must be alive,
        /// linked, and carry matching tokens. The egg must lie inside the radius from AnimalPolicy,
        /// with access in that zone at both the post and the egg. The final result also needs the
        /// layer species' gate to be open.
        /// </summary>
        private static bool ValidateEgg(ZDO record, FarmHarvestNetwork.Command command, FarmHarvestState state, out ItemDrop egg)
        {
            ZDO zdo = Animal(state);
            egg = FarmRecoveryRecord.Instance<ItemDrop>(zdo);
            ZNetView view = egg ? egg.GetComponent<ZNetView>() : null;
            ZDO postZdo = ZDOMan.instance.GetZDO(command.Post);
            FarmSpirit worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            if (!egg || !view || !view.IsValid() || !view.IsOwner() || zdo.GetPrefab() != state.TargetPrefab ||
                !worker || !worker.View || !worker.View.IsValid() || worker.GetComponent<Character>().IsDead() || worker.GetComponent<Character>().GetHealth() <= 0 ||
                !WorkerContext.Linked(postZdo, worker.View.GetZDO()) ||
                postZdo.GetString("fenvelor.identity.v1", "") != state.Farm.ToString("N") ||
                worker.View.GetZDO().GetString("fenvelor.spirit.token", "") != state.Worker.ToString("N") ||
                !WorkerJobBoundary.AnimalPolicy(record, state, postZdo, out long accessZone, out float farmRadius) ||
                !FarmStorage.Inside(postZdo.GetPosition(), egg.transform.position, farmRadius) || !FarmSettingsNetwork.HasAccess(postZdo.GetPosition(), accessZone) || !FarmSettingsNetwork.HasAccess(egg.transform.position, accessZone))
                return false;
            state.LastPosition = worker.transform.position;
            return global::Fenvelor.Progression.WorkGates.Open(global::Fenvelor.Progression.WorkGates.Animal(FarmEggs.Layer(zdo.GetPrefab())));
        }
        private static bool AtEgg(FarmHarvestNetwork.Command command, ItemDrop egg)
        {
            Character worker = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance.GetZDO(command.Worker));
            return worker && FarmSpiritTravel.InHarvestRange(FarmSpiritTravel.Position(worker), egg.transform.position);
        }
        /// <summary>
        /// While Approaching, it only advances the approach timer and saves it. From Selecting, it
        /// stamps a lasting harvest GUID on the egg if none exists and copies it into state.Animal,
        /// so Animal can find the egg even if its ZDO id changes.
        /// </summary>
        private static void ReserveEgg(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (!ValidateEgg(record, command, state, out ItemDrop egg)) { CancelSelection(record, state); return; }
            if (state.Phase == FarmHarvestState.Step.Approaching)
            { state.AdvanceApproach(AtEgg(command, egg), ZNet.instance.GetTime().Ticks, false); Pause(record, state, ""); return; }
            ZDO zdo = egg.GetComponent<ZNetView>().GetZDO();
            if (zdo.GetString("fenvelor.harvest.animal.v1", null) == null) zdo.Set("fenvelor.harvest.animal.v1", Guid.NewGuid().ToString("N"));
            if (!FarmStorage.Identity(zdo, "fenvelor.harvest.animal.v1", out state.Animal)) { Pause(record, state, "Egg identity unavailable — saved data retained"); return; }
            state.Phase = FarmHarvestState.Step.Approaching; state.Until = 0; state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// AdvanceApproach must report the approach done before collecting. Captured is saved with
        /// the new cargo before the egg is destroyed, so if destroying fails, SettleCapture can
        /// finish later.
        /// </summary>
        private static void CaptureEgg(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (!ValidateEgg(record, command, state, out ItemDrop egg)) { CancelSelection(record, state); return; }
            if (!state.AdvanceApproach(AtEgg(command, egg), ZNet.instance.GetTime().Ticks, false))
            { Pause(record, state, ""); return; }
            ItemDrop.ItemData item = EggItem(egg);
            if (item == null || !ItemFits(state.Cargo, item)) { state.HarvestMore = false; CancelSelection(record, state); return; }
            state.Before = state.Cargo; List<ItemDrop.ItemData> items = FarmCargo.Unpack(state.Cargo); items.Add(item);
            state.Cargo = FarmWorkerInventory.Fit(FarmCargo.Pack(items), out state.Release); state.Phase = FarmHarvestState.Step.Captured;
            state.Reason = ""; FarmRecoveryRecord.Save(record, state);
            FinishEgg(record, state, egg);
        }
        /// <summary>
        /// Throws rather than destroy an egg this client no longer owns; the saved Captured state
        /// stays for SettleEgg. Next phase: Releasing if there is overflow, else Idle with empty
        /// cargo, else Carrying.
        /// </summary>
        private static void FinishEgg(ZDO record, FarmHarvestState state, ItemDrop egg)
        {
            ZNetView view = egg.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Egg ownership changed during collection");
            ZNetScene.instance.Destroy(egg.gameObject);
            state.HarvestMore = true;
            state.Phase = FarmCargo.Empty(state.Release) ? FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying : FarmHarvestState.Step.Releasing;
            state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// If the egg is gone and the command says the target was abandoned, collection is treated
        /// as done. Otherwise it waits until this client owns the egg, then finishes.
        /// </summary>
        private static void SettleEgg(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            ZDO animal = Animal(state);
            ItemDrop egg = FarmRecoveryRecord.Instance<ItemDrop>(animal);
            if (animal == null && command.AbandonedTarget)
            {
                state.HarvestMore = true;
                state.Phase = FarmCargo.Empty(state.Release) ? FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying : FarmHarvestState.Step.Releasing;
                state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; FarmRecoveryRecord.Save(record, state); return;
            }
            ZNetView view = egg ? egg.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            FinishEgg(record, state, egg);
        }
        /// <summary>
        /// True when at least one loot item that passes the chest filter could enter the chest,
        /// either in an empty slot or on a matching stack with room. World level and cheated flag
        /// are set before building the stack identity, so it compares the same fields stored items
        /// carry. A missing filter means nothing can be stored.
        /// </summary>
        private static bool CanStore(Container chest, CharacterDrop drops)
        {
            Inventory inventory = chest.GetInventory();
            var filter = WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO());
            if (filter == null) return false;
            foreach (var drop in drops.m_drops)
            {
                var item = drop.m_prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = drop.m_prefab;
                if (!filter.Accepts(item)) continue;
                if (inventory.FindEmptySlot(false).x >= 0) return true;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_cheated = drops.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated, false);
                var identity = FarmCargo.StackIdentity(item);
                if (inventory.GetAllItems().Any(i => i.m_stack < i.m_shared.m_maxStackSize && FarmCargo.Equal(FarmCargo.StackIdentity(i), identity)))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Estimates the most loot an animal could give, for each drop with chance above 0. It
        /// takes the larger of min and max and scales by the resource rate (at least 1) unless the
        /// type is unscaled. Level multiplies by 2^(level-1), and one-per-player means the player
        /// count or 100 without a network. Each drop is capped at 100. For example, max 2, rate
        /// 1.5, level 2 gives 2×1.5×2 = 6.
        /// </summary>
        internal static bool AnimalCargoFits(byte[] cargo, CharacterDrop drops)
        {
            var list = new List<KeyValuePair<GameObject, int>>();
            int level = drops.GetComponent<Character>().GetLevel();
            foreach (var drop in drops.m_drops)
            {
                if (drop.m_chance <= 0) continue;
                float amount = Math.Max(drop.m_amountMin, drop.m_amountMax);
                var data = drop.m_prefab.GetComponent<ItemDrop>().m_itemData;
                if (!drop.m_dontScale && (!Game.instance || !Game.instance.m_nonScaledDropTypes.Contains(data.m_shared.m_itemType)))
                    amount *= Mathf.Max(1f, Game.m_resourceRate);
                if (drop.m_levelMultiplier) amount *= Mathf.Max(1f, Mathf.Pow(2f, level - 1));
                if (drop.m_onePerPlayer) amount = ZNet.instance ? ZNet.instance.GetNrOfPlayers() : 100;
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Mathf.Min(100, Mathf.CeilToInt(amount))));
            }
            var items = FarmCargo.Unpack(cargo);
            items.AddRange(FarmCargo.FromDrops(list, drops.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated, false)));
            FarmWorkerInventory.Fit(FarmCargo.Pack(items), out byte[] release);
            return FarmCargo.Empty(release);
        }
        /// <summary>
        /// Finds the target's ZDO. With no harvest GUID stamped yet, the ZDO id is used directly.
        /// Otherwise the direct ZDO counts only if prefab and GUID both match; if not, a 40 m
        /// search around Anchor looks for that GUID and prefab.
        /// </summary>
        internal static ZDO Animal(FarmHarvestState state)
        {
            ZDO direct = ZDOMan.instance?.GetZDO(state.Target);
            if (state.Animal == Guid.Empty) return direct;
            if (direct != null && direct.GetPrefab() == state.TargetPrefab &&
                direct.GetString("fenvelor.harvest.animal.v1", "") == state.Animal.ToString("N")) return direct;
            return FarmStorage.Find(state.Anchor, 40f,
                "fenvelor.harvest.animal.v1", state.Animal, state.TargetPrefab);
        }
        /// <summary>
        /// Requires a locally owned live animal and a live linked worker with matching tokens. The
        /// animal must be inside the policy radius with access in its zone, have loot, and have no
        /// pending food. The result also needs the prefab to match and MayHarvest to allow it, plus
        /// an open gate.
        /// </summary>
        private static bool ValidateAnimal(ZDO record, FarmHarvestNetwork.Command command, FarmHarvestState state, out Character animal)
        {
            animal = FarmRecoveryRecord.Instance<Character>(Animal(state));
            ZDO post = ZDOMan.instance.GetZDO(command.Post);
            FarmSpirit worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            if (!animal || animal.GetOwner() != ZNet.GetUID() || animal.IsDead() || animal.GetHealth() <= 0 ||
                !worker || !worker.View || !worker.View.IsValid() || worker.GetComponent<Character>().IsDead() || worker.GetComponent<Character>().GetHealth() <= 0 ||
                !WorkerContext.Linked(post, worker.View.GetZDO()) ||
                post.GetString("fenvelor.identity.v1", "") != state.Farm.ToString("N") ||
                worker.View.GetZDO().GetString("fenvelor.spirit.token", "") != state.Worker.ToString("N") ||
                !WorkerJobBoundary.AnimalPolicy(record, state, post, out long zone, out float radius) ||
                !FarmStorage.Inside(post.GetPosition(), animal.transform.position, radius) || !FarmSettingsNetwork.HasAccess(post.GetPosition(), zone) || !FarmSettingsNetwork.HasAccess(animal.transform.position, zone))
                return false;
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            if (!animal.GetComponent<CharacterDrop>() || FarmStarFood.Pending(zdo)) return false;
            state.LastPosition = worker.transform.position;
            return zdo.GetPrefab() == state.TargetPrefab &&
                FarmHarvestRules.MayHarvest(FarmBreedingArea.IsAdult(zdo), animal.IsTamed(), ProtectiveName(zdo)) &&
                global::Fenvelor.Progression.WorkGates.Open(global::Fenvelor.Progression.WorkGates.Animal(zdo.GetPrefab()));
        }
        /// <summary>
        /// Prefabs with no adult kind are checked with the wolf-adult label.
        /// </summary>
        private static bool ProtectiveName(ZDO animal)
        {
            var kind = FarmMembership.AdultKind(animal.GetPrefab());
            if (kind == FarmMembership.AnimalKind.None) kind = FarmMembership.AnimalKind.WolfAdult;
            return FarmMembership.HasProtectiveName(kind, animal.GetString(ZDOVars.s_tamedName, ""), FarmCensus.SpeciesLabel(kind));
        }
        private static bool AtAnimal(FarmHarvestNetwork.Command command, Character animal)
        {
            Character worker = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance.GetZDO(command.Worker));
            return worker && FarmSpiritTravel.InHarvestRange(FarmSpiritTravel.Position(worker), FarmSpiritTravel.Position(animal));
        }
        /// <summary>
        /// Drops the current target and returns to Idle with empty cargo or Carrying otherwise,
        /// clearing the operation and route.
        /// </summary>
        private static void CancelSelection(ZDO record, FarmHarvestState state)
        {
            state.Phase = FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
            state.Reason = ""; state.ClearTransaction(); state.ResetRoute(); FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// Handles Selecting and Approaching. The animal path mirrors ReserveEgg: approach progress
        /// while Approaching, GUID stamping while Selecting. An invalid target cancels the
        /// selection.
        /// </summary>
        private static void Reserve(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Selecting && state.Phase != FarmHarvestState.Step.Approaching) return;
            if (FarmEggs.IsEgg(state.TargetPrefab)) { ReserveEgg(record, state, command); return; }
            if (!ValidateAnimal(record, command, state, out Character animal))
            {
                CancelSelection(record, state);
                return;
            }
            if (state.Phase == FarmHarvestState.Step.Approaching)
            {
                state.AdvanceApproach(AtAnimal(command, animal), ZNet.instance.GetTime().Ticks, false);
                Pause(record, state, ""); return;
            }
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            if (zdo.GetString("fenvelor.harvest.animal.v1", null) == null)
                zdo.Set("fenvelor.harvest.animal.v1", Guid.NewGuid().ToString("N"));
            if (!FarmStorage.Identity(zdo, "fenvelor.harvest.animal.v1", out state.Animal))
            {
                Pause(record, state, "Animal identity unavailable — saved data retained");
                return;
            }
            state.Phase = FarmHarvestState.Step.Approaching;
            state.Until = 0; state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }
        internal static readonly HashSet<Container> Mutating = new HashSet<Container>();
        /// <summary>
        /// Runs only in Casting once the tick passes Until, and waits until the harvest patches
        /// report Ready. Drops must be enabled and not already marked captured.
        /// </summary>
        private static void Capture(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Casting || ZNet.instance.GetTime().Ticks < state.Until) return;
            if (FarmEggs.IsEgg(state.TargetPrefab)) { CaptureEgg(record, state, command); return; }
            if (!FarmHarvestPatches.Ready) return;
            if (!ValidateAnimal(record, command, state, out Character animal))
            {
                CancelSelection(record, state);
                return;
            }
            if (!state.AdvanceApproach(AtAnimal(command, animal), ZNet.instance.GetTime().Ticks, false))
            { Pause(record, state, ""); return; }
            CharacterDrop drops = animal.GetComponent<CharacterDrop>();
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            if (!drops || !drops.m_dropsEnabled || FarmHarvestPatches.Captured(drops))
            { CancelSelection(record, state); return; }
            if (!FarmCargo.Empty(state.Cargo) && !AnimalCargoFits(state.Cargo, drops))
            {
                state.HarvestMore = false;
                CancelSelection(record, state);
                return;
            }
            // Before and Rolling are saved before drops are generated, so an interruption leaves
            // the pre-capture cargo on record.
            state.Before = state.Cargo;
            state.Phase = FarmHarvestState.Step.Rolling; state.Reason = "";
            FarmRecoveryRecord.Save(record, state);
            var dropList = drops.GenerateDropList();
            // Adds the generated loot to the earlier cargo, then fits it. Overflow goes to
            // Release, and Captured is saved before the animal is killed.
            state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Before).Concat(FarmCargo.FromDrops(dropList, zdo.GetBool(ZDOVars.s_cheated, false))).ToList());
            state.Cargo = FarmWorkerInventory.Fit(state.Cargo, out state.Release);
            state.Phase = FarmHarvestState.Step.Captured;
            FarmRecoveryRecord.Save(record, state);
            FinishDeath(record, state, animal);
        }
        /// <summary>
        /// Throws if ownership moved, leaving Captured for SettleCapture. The captured stamp
        /// carries the operation GUID, so Eligible skips this animal. A body already dead with zero
        /// health and no death animation is destroyed; otherwise health is set to 0 and death is
        /// checked.
        /// </summary>
        private static void FinishDeath(ZDO record, FarmHarvestState state, Character animal)
        {
            if (animal.GetOwner() != ZNet.GetUID()) throw new InvalidOperationException("Animal ownership changed during capture");
            animal.GetComponent<ZNetView>().GetZDO().Set("fenvelor.harvest.captured.v1", state.Operation.ToString("N"));
            if (animal.IsDead() && animal.GetHealth() <= 0 && !animal.m_deathAnimation)
                ZNetScene.instance.Destroy(animal.gameObject);
            else { animal.SetHealth(0); animal.CheckDeath(); }
            NextSpecies(state);
            state.HarvestMore = true;
            state.Phase = FarmCargo.Empty(state.Release) ? FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying : FarmHarvestState.Step.Releasing;
            state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// Keeps the alternation flags for ChooseSpecies. Boar sets WolfNext true and wolf sets it
        /// false; other species leave it. DeerNext is false right after a deer and true after
        /// anything else. Eggs change neither flag.
        /// </summary>
        private static void NextSpecies(FarmHarvestState state)
        {
            if (FarmEggs.IsEgg(state.TargetPrefab)) return;
            if (state.TargetPrefab == StringExtensionMethods.GetStableHashCode("Boar") ||
                state.TargetPrefab == StringExtensionMethods.GetStableHashCode("Wolf"))
                state.WolfNext = state.TargetPrefab == StringExtensionMethods.GetStableHashCode("Boar");
            state.DeerNext = !(state.TargetPrefab == DeerRegistration.DeerHash);
        }

        /// <summary>
        /// Finishes or undoes an interrupted capture. An abandoned, vanished target counts as done.
        /// A still-living animal that fails validation has its captured stamp cleared and cargo
        /// rolled back to Before with an empty Release. A living animal out of range makes the
        /// worker walk back first.
        /// </summary>
        private static void SettleCapture(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Captured) return;
            if (FarmEggs.IsEgg(state.TargetPrefab)) { SettleEgg(record, state, command); return; }
            ZDO target = Animal(state);
            Character animal = FarmRecoveryRecord.Instance<Character>(target);
            if (target == null && command.AbandonedTarget)
            {
                NextSpecies(state); state.HarvestMore = true;
                state.Phase = FarmCargo.Empty(state.Release) ? FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying : FarmHarvestState.Step.Releasing;
                state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; FarmRecoveryRecord.Save(record, state);
                return;
            }
            // Without local ownership nothing changes; a later command retries.
            if (!animal || animal.GetOwner() != ZNet.GetUID()) return;
            if (animal.GetHealth() > 0 && !ValidateAnimal(record, command, state, out _))
            {
                animal.GetComponent<ZNetView>().GetZDO().Set("fenvelor.harvest.captured.v1", "");
                state.Cargo = state.Before; state.Release = Array.Empty<byte>();
                CancelSelection(record, state); return;
            }
            if (animal.GetHealth() > 0 && !AtAnimal(command, animal))
            { Pause(record, state, "Approaching animal to settle harvest"); return; }
            FinishDeath(record, state, animal);
        }
        /// <summary>
        /// The worker must be within 2 m of the priority chest (squared 4); farther away, the call
        /// returns quietly while the worker walks. The chest lock is held under a new operation
        /// until command.Until.
        /// </summary>
        private static void Deposit(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Carrying || !Route(command, state)) return;
            if (!Context(command, state, out var post, out var worker, out var settings,
                out var links, out var chest))
            { Pause(record, state, "Priority storage unavailable — check it or unlink it; cargo retained"); return; }
            if (!chest.IsOwner() || chest.IsInUse()) { Pause(record, state, "Storage in use — close the chest"); return; }
            if ((worker.transform.position - chest.transform.position).sqrMagnitude > 4f) return;
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            Guid operation = Guid.NewGuid();
            if (!WorkerResources.TryAcquire(zdo, state.Worker, operation, command.Until))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            bool pending = false;
            try
            {
                chest.Load();
                Inventory inventory = chest.GetInventory();
                // The deposit is worked out on a copy, so the chest is not changed until
                // SettleDeposit commits.
                Inventory candidate = FarmCargo.CopyInventory(inventory);
                var remainder = global::Fenvelor.Planting.CropTeam.FilteredDeposit(zdo, candidate, state, out var moved);
                // If nothing moved, the job pauses with the capacity message, and the finally
                // block releases the lock.
                string firstFull = StorageCapacity(state, links, moved.Count != 0); if (firstFull.Length != 0) { Pause(record, state, firstFull); return; }
                state.Before = FarmCargo.InventoryBytes(inventory); state.After = FarmCargo.InventoryBytes(candidate);
                state.Remaining = FarmCargo.Pack(remainder);
                state.Moved = FarmCargo.Pack(moved);
                state.Operation = operation; state.Phase = FarmHarvestState.Step.Depositing;
                // pending keeps the lock held past finally, because SettleDeposit's commit needs
                // it.
                state.Reason = ""; pending = true;
                FarmRecoveryRecord.Save(record, state);
                SettleDeposit(record, state, command);
            }
            finally { if (!pending) WorkerResources.Release(zdo, state.Worker, operation); }
        }
        /// <summary>
        /// One receipt key per worker, so workers sharing a chest don't overwrite each other's
        /// receipts.
        /// </summary>
        private static string ReceiptKey(FarmHarvestState state) => "fenvelor.deposit." + state.Worker.ToString("N");
        /// <summary>
        /// Format version 1 followed by the operation GUID and the remaining and moved cargo.
        /// </summary>
        internal static byte[] Receipt(FarmHarvestState state)
        {
            ZPackage package = new ZPackage();
            package.Write(1); package.Write(state.Operation.ToByteArray());
            package.Write(state.Remaining); package.Write(state.Moved);
            return package.GetArray();
        }
        /// <summary>
        /// Finds the chest by its storage identity within 2 m of the saved position. The commit
        /// check works out the deposit again on a fresh copy and must get exactly the saved After
        /// inventory, remainder and moved items, with the worker still within 2 m. If the commit
        /// fails, retire sends the worker back to Carrying with cargo kept; otherwise the job
        /// pauses.
        /// </summary>
        private static void SettleDeposit(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Depositing) return;
            ZDO zdo = FarmStorage.Find(state.ChestPosition, 2f,
                "fenvelor.storage.identity.v1", state.Chest, state.ChestPrefab);
            Container chest = FarmRecoveryRecord.Instance<Container>(zdo);
            if (!chest || !chest.IsOwner())
            { Pause(record, state, "Pending deposit needs its original chest — recovery data retained"); return; }
            if (!WorkerContainerTransaction.Commit(chest, state.Worker, state.Operation, command.Until,
                state.Before, state.After, ReceiptKey(state), Receipt(state),
                () =>
                {
                    if (!global::Fenvelor.Planting.TreeFlow.MayDeposit(state, state.Moved) ||
                        !WorkerChestFilter.Allows(zdo, FarmCargo.Unpack(state.Moved)))
                        return false;
                    if (!Context(command, state, out _, out var worker, out _, out var links, out var same) ||
                        same != chest || links.Get(state.Chest) == null ||
                        (worker.transform.position - chest.transform.position).sqrMagnitude > 4f)
                        return false;
                    Inventory copy = FarmCargo.CopyInventory(chest.GetInventory());
                    var settledRemainder = global::Fenvelor.Planting.CropTeam.FilteredDeposit(zdo, copy, state, out var settledMoved);
                    return FarmCargo.Equal(FarmCargo.InventoryBytes(copy), state.After) &&
                        FarmCargo.Equal(FarmCargo.Pack(settledRemainder), state.Remaining) &&
                        FarmCargo.Equal(FarmCargo.Pack(settledMoved), state.Moved);
                },
                out bool retire, out string reason))
            {
                if (retire)
                {
                    state.Phase = FarmHarvestState.Step.Carrying; state.ClearTransaction(); state.Reason = "";
                    FarmRecoveryRecord.Save(record, state);
                }
                else Pause(record, state, reason);
                return;
            }
            state.CompleteDelivery();
            FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// The command's target chest must be this post's current priority link, with the same
        /// prefab and link revision. On success, the chest identity, position and prefab are
        /// written into the state for Context.
        /// </summary>
        private static bool Route(FarmHarvestNetwork.Command command, FarmHarvestState state)
        {
            ZDO post = ZDOMan.instance.GetZDO(command.Post), chest = ZDOMan.instance.GetZDO(command.Target);
            if (post == null || chest == null || !FarmStorage.Identity(chest, "fenvelor.storage.identity.v1", out var id) ||
                !FarmStorageState.ReadWork(post, state, out var work) || work.Revision != command.LinkRevision) return false;
            var link = work.Get(id);
            if (link == null || link.Prefab != chest.GetPrefab() || work.Priority(state) != link) return false;
            // A new link revision clears the all-full reason, so newly linked or emptied chests
            // are tried again.
            if (state.LinkRevision != work.Revision && state.Reason == AllStorageFull) state.Reason = "";
            state.Chest = link.Chest; state.ChestPosition = link.Position; state.ChestPrefab = link.Prefab; state.LinkRevision = work.Revision;
            return true;
        }
        /// <summary>
        /// A dry run while Carrying that moves nothing. It works out the deposit on a copy and
        /// saves the capacity reason: empty when items would move, otherwise a full message.
        /// </summary>
        private static void Track(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Carrying || !Route(command, state)) return;
            if (!Context(command, state, out var post, out var worker, out var settings, out var links, out var chest))
            { Pause(record, state, "Priority storage unavailable — check it or unlink it; cargo retained"); return; }
            if (!chest.IsOwner() || chest.IsInUse())
            { Pause(record, state, "Storage in use — close the chest; delivery keeps link order"); return; }
            if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            chest.Load();
            global::Fenvelor.Planting.CropTeam.FilteredDeposit(chest.GetComponent<ZNetView>().GetZDO(), FarmCargo.CopyInventory(chest.GetInventory()), state, out var moved);
            Pause(record, state, StorageCapacity(state, links, moved.Count != 0));
        }
        /// <summary>
        /// Empty when storage is available. Otherwise it gives StorageFull when there are no
        /// chests, the revision is stale, or the current chest isn't the last and the all-full
        /// reason isn't set yet. With links A, B: failing at A gives StorageFull, and failing at B
        /// gives AllStorageFull.
        /// </summary>
        internal static string StorageCapacity(FarmHarvestState state, FarmStorageState links, bool available)
        {
            if (available) return "";
            return links.Chests.Count == 0 || state.LinkRevision != links.Revision ||
                (state.Reason != AllStorageFull && state.Chest != links.Chests[links.Chests.Count - 1].Chest) ? StorageFull : AllStorageFull;
        }

        /// <summary>
        /// Ignored while a transaction is in flight. Animal workers, with no planting and no tree
        /// work, discard Held; other workers merge Held into cargo. Empty cargo ends in Dead,
        /// otherwise Recovering for Drop.
        /// </summary>
        private static void Recover(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.Rolling || state.Phase == FarmHarvestState.Step.Captured ||
                state.Phase == FarmHarvestState.Step.Depositing || state.Phase == FarmHarvestState.Step.Dropping ||
                state.Phase == FarmHarvestState.Step.Exchanging) return;
            if (state.Planting.Length == 0 && !state.TreeWorker) PrepareAnimalRecovery(state);
            else CollectHeldForRecovery(state);
            state.Phase = FarmCargo.Unpack(state.Cargo).Count == 0 ? FarmHarvestState.Step.Dead : FarmHarvestState.Step.Recovering;
            state.ClearTransaction(); state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }
        internal static void CollectHeldForRecovery(FarmHarvestState state)
        {
            state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(FarmCargo.Unpack(state.Held)).ToList()); state.Held = Array.Empty<byte>();
        }
        internal static void PrepareAnimalRecovery(FarmHarvestState state)
        {
            state.Held = Array.Empty<byte>();
        }
        /// <summary>
        /// Drops recovery cargo one item per command. Releasing and ReleasePending go to Release.
        /// In Dropping, an earlier drop was saved but not completed. Nearby ZDOs within 10 m are
        /// searched for the stamped item, waiting while the census isn't ready.
        /// </summary>
        private static void Drop(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.Releasing || state.Phase == FarmHarvestState.Step.ReleasePending)
            { Release(record, state); return; }
            if (state.Phase == FarmHarvestState.Step.Dropping)
            {
                if (FarmCensus.Collect(state.LastPosition, 10f, out var spawned) != FarmCensus.State.Ready) return;
                if (!spawned.Any(z => z != null && z.IsValid() && z.GetString(DropKey, "") == state.Operation.ToString("N")))
                { Pause(record, state, "Cargo drop outcome unresolved — recovery record retained"); return; }
                CompleteDrop(record, state); return;
            }
            if (state.Phase != FarmHarvestState.Step.Recovering) return;
            var items = FarmCargo.Unpack(state.Cargo);
            if (items.Count == 0)
            { state.Phase = FarmHarvestState.Step.Dead; FarmRecoveryRecord.Save(record, state); return; }
            // Dropping is saved with the split cargo before the item spawns, so an interruption is
            // resolved by the search above.
            state.Operation = Guid.NewGuid();
            state.Remaining = FarmCargo.Pack(items.Skip(1).ToList());
            state.Moved = FarmCargo.Pack(new[] { items[0] });
            state.Phase = FarmHarvestState.Step.Dropping;
            FarmRecoveryRecord.Save(record, state);
            // The item is dropped 0.2 m above the worker's last recorded position.
            ItemDrop drop = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack, state.LastPosition + Vector3.up * .2f, Quaternion.identity);
            if (!drop || !drop.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Recovery drop outcome unavailable");
            drop.GetComponent<ZNetView>().GetZDO().Set(DropKey, state.Operation.ToString("N"));
            CompleteDrop(record, state);
        }
        /// <summary>
        /// Keeps only the items not yet dropped; Dead when none are left, otherwise Recovering for
        /// the next Drop.
        /// </summary>
        private static void CompleteDrop(ZDO record, FarmHarvestState state)
        {
            state.Cargo = state.Remaining; state.ClearTransaction(); state.Reason = "";
            state.Phase = FarmCargo.Unpack(state.Cargo).Count == 0 ? FarmHarvestState.Step.Dead : FarmHarvestState.Step.Recovering;
            FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// Same two-step drop as Drop but for the overflow in Release. ReleasePending confirms a
        /// saved drop by its stamp; otherwise the first item is saved as pending, dropped and
        /// stamped.
        /// </summary>
        private static void Release(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.ReleasePending)
            {
                if (FarmCensus.Collect(state.LastPosition, 10f, out var spawned) != FarmCensus.State.Ready) return;
                if (!spawned.Any(z => z != null && z.IsValid() && z.GetString(DropKey, "") == state.Operation.ToString("N")))
                { Pause(record, state, "Released item outcome unresolved — recovery data retained"); return; }
            }
            else
            {
                var items = FarmCargo.Unpack(state.Release);
                if (items.Count == 0) return;
                state.Operation = Guid.NewGuid(); state.Remaining = FarmCargo.Pack(items.Skip(1).ToList());
                state.Moved = FarmCargo.Pack(new[] { items[0] }); state.Phase = FarmHarvestState.Step.ReleasePending;
                FarmRecoveryRecord.Save(record, state);
                ItemDrop drop = ItemDrop.DropItem(items[0].Clone(), items[0].m_stack, state.LastPosition + Vector3.up * .2f, Quaternion.identity);
                if (!drop || !drop.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Released item outcome unavailable");
                drop.GetComponent<ZNetView>().GetZDO().Set(DropKey, state.Operation.ToString("N"));
            }
            CompleteRelease(state); FarmRecoveryRecord.Save(record, state);
        }
        /// <summary>
        /// Throws unless a release is pending. Release becomes the items left; then Releasing if
        /// any remain, else Idle with empty cargo, else Carrying.
        /// </summary>
        internal static void CompleteRelease(FarmHarvestState state)
        {
            if (state.Phase != FarmHarvestState.Step.ReleasePending) throw new InvalidOperationException("No release to settle");
            state.Release = state.Remaining; state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; state.Phase = FarmCargo.Empty(state.Release) ? FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying : FarmHarvestState.Step.Releasing;
        }
    }
}
