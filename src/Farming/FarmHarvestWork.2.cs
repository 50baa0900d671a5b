/*
 * Runs a farm worker's harvest job as a persisted state machine. Execute takes a network command
 * and hands it to a handler, which checks the current Step, validates the post, worker, chest or
 * animal, updates the FarmHarvestState and saves it to the record ZDO. A normal cycle is Select,
 * Reserve and Capture, with SettleCapture for interrupted kills, then Track and
 * Deposit/SettleDeposit toward the priority chest that Route picks. Before a side effect such as
 * rolling loot, spawning an item or committing a deposit, the code saves an in-flight phase with
 * an Operation guid, so a later command can settle the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmHarvestWork
    {
        /// <summary>
        /// Tag key written on each item spawned by Drop or Release. It holds the current Operation
        /// guid, so the Dropping and ReleasePending phases can find that item in a later census and
        /// confirm that the spawn happened.
        /// </summary>
        internal const string DropKey = "fenvelor.recovery.drop.v1";
        /// <summary>
        /// Both texts are compared by exact equality with the saved Reason in Route and
        /// StorageCapacity, so editing either one changes which pause is reported for state already
        /// stored. AllStorageFull marks that the last chest in link order is full.
        /// </summary>
        internal const string AllStorageFull = "Storage full";
        internal const string StorageFull = "Storage full — checking the next chest in order";

        /// <summary>
        /// Sets the reason, then saves only when the serialized state differs from the bytes
        /// already stored under the harvest record key, so an unchanged pause writes nothing.
        /// Reserve and Capture also call it with an empty reason, which makes it a plain
        /// save-if-changed after AdvanceApproach.
        /// </summary>
        internal static void Pause(ZDO record, FarmHarvestState state, string reason)
        {
            state.Reason = reason;
            if (FarmCargo.Equal(record.GetByteArray("fenvelor.harvest.record.v1", null), state.Serialize())) return;
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Resolves the post, worker, settings, link table and priority chest for a command. It
        /// returns false if any of them no longer matches: the post is disabled, the settings or
        /// link revision differs from the command's, the worker is invalid or dead, the spirit
        /// token or farm identity differs from the state, the worker is unlinked, or the chest
        /// fails FarmStorage.Validate. Outputs may be partly set on false, so callers use them only
        /// on true.
        /// </summary>
        private static bool Context(FarmHarvestNetwork.Command command, FarmHarvestState state,
            out FarmPost post, out FarmSpirit worker, out FarmSettings settings, out FarmStorageState link, out Container chest)
        {
            post = FarmRecoveryRecord.Instance<FarmPost>(ZDOMan.instance.GetZDO(command.Post));
            worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            settings = post ? post.ReadSettings() : null; chest = null; link = null;
            // While Carrying, the worker's distance from the post is not checked; in every other
            // phase the worker must be inside settings.Radius.
            if (!post || !PostWork.Enabled(post.GetComponent<ZNetView>().GetZDO()) || !worker || settings == null
                || settings.Revision != command.SettingsRevision || !worker.View || !worker.View.IsValid()
                || worker.GetComponent<Character>().IsDead() || worker.GetComponent<Character>().GetHealth() <= 0f
                || worker.View.GetZDO().GetString("fenvelor.spirit.token", "") != state.Worker.ToString("N")
                || post.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1", "") != state.Farm.ToString("N")
                || !WorkerContext.Linked(post.GetComponent<ZNetView>().GetZDO(), worker.View.GetZDO())
                || (state.Phase != FarmHarvestState.Step.Carrying && !FarmStorage.Inside(post.transform.position, worker.transform.position, settings.Radius))) return false;
            if (!FarmStorageState.ReadWork(post.GetComponent<ZNetView>().GetZDO(), state, out link)
                || link.Revision != command.LinkRevision || FarmStorage.Validate(post, link.Get(state.Chest), out chest) != null) return false;
            // Written only after every check passes. Drop and Release later spawn items at this
            // position.
            state.LastPosition = worker.transform.position;
            return true;
        }

        /// <summary>
        /// True only when the command carries witnesses, the breeding area around the post can be
        /// inspected, and the area's post identity and settings revision equal the state's farm and
        /// the command's revision.
        /// </summary>
        private static bool Area(FarmHarvestNetwork.Command command, FarmHarvestState state, FarmPost post, out FarmBreedingArea.Area area)
        { area = null;
            return FarmBreedingArea.HaveWitnesses(command.Witnesses)
                && FarmBreedingArea.Inspect(post.transform.position, out area, true)
                && area.Post != null && area.Identity == state.Farm && area.Settings.Revision == command.SettingsRevision; }

        /// <summary>
        /// Lists every readable farm post in the area with its identity, radius and position, so
        /// FarmMembership.Select can assign an animal to one farm where farms overlap. Posts whose
        /// identity or settings can't be read are left out.
        /// </summary>
        private static List<FarmMembership.Farm> Membership(FarmBreedingArea.Area area)
        {
            List<FarmMembership.Farm> farms = new List<FarmMembership.Farm>();
            foreach (ZDO zdo in area.Records.Where(z => z != null && z.IsValid() && z.GetPrefab() == PrefabHashes.FarmPost))
            {
                Guid identity; FarmSettings settings;
                if (FarmStorage.Identity(zdo, "fenvelor.identity.v1", out identity)
                    && FarmSettings.TryDeserialize(zdo.GetByteArray("fenvelor.settings", null), out settings))
                    farms.Add(new FarmMembership.Farm { Identity = identity, Radius = settings.Radius,
                        Position = FarmCensus.Point(zdo.GetPosition()) });
            }
            return farms;
        }

        /// <summary>
        /// Returns the tamed adults of this farm that may be harvested now. An animal whose species
        /// gate is closed is not returned; instead it adds its GateOrder bit to held. Example: a
        /// closed gate on one wolf and one lox gives held = 4 | 8 = 12.
        /// </summary>
        private static List<Character> Eligible(FarmBreedingArea.Area area, out int held)
        {
            List<FarmMembership.Farm> farms = Membership(area);
            held = 0; List<Character> result = new List<Character>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in area.Records)
            {
                // seen.Add rejects a second record with the same ZDOID, so a duplicate in
                // area.Records is counted once. A protective tame name exempts the animal
                // completely.
                if (!FarmBreedingArea.IsAdult(zdo) || !seen.Add(zdo.m_uid) || ProtectiveName(zdo)) continue;
                var animal = FarmRecoveryRecord.Instance<Character>(zdo);
                // A non-empty captured marker skips an animal that FinishDeath has already taken.
                // The farm test uses the transform when this peer owns the animal and the ZDO
                // position otherwise.
                if (!animal || animal.IsDead() || animal.GetHealth() <= 0f || !animal.IsTamed()
                    || !string.IsNullOrEmpty(zdo.GetString("fenvelor.harvest.captured.v1", ""))
                    || FarmMembership.Select(FarmCensus.Point(animal.GetOwner() == ZNet.GetUID()
                        ? animal.transform.position : zdo.GetPosition()), farms) != area.Identity) continue;
                if (!WorkGates.Open(WorkGates.Animal(zdo.GetPrefab()))) held |= GateBit(zdo.GetPrefab());
                else result.Add(animal);
            }
            return result;
        }

        /// <summary>
        /// Maps a prefab hash to 1 &lt;&lt; its GateOrder index (Boar 1, Deer 2, Wolf 4, Lox 8). An
        /// unknown prefab gives 0 and never marks a species as held.
        /// </summary>
        private static int GateBit(int prefab)
        {
            for (int i = 0; i < GateOrder.Length; i++) if (GateOrder[i] == prefab) return 1 << i;
            return 0;
        }

            /// <summary>
            /// Returns null when the prefab has no gate or its gate is open, and a waiting text
            /// while the gate state is Waiting. Otherwise it returns the plural name with
            /// WorkGates' reason.
            /// </summary>
            internal static string HeldBack(int prefab, string plural)
            {
                Gate? gate = WorkGates.Animal(prefab); if (!gate.HasValue) return null;
                GateState state = WorkGates.Check(gate.Value);
                return state == GateState.Waiting ? "Waiting for the world's progression state"
                    : state == GateState.Open ? null
                    : plural + " held back — " + WorkGates.Reason(gate.Value, state);
            }

        /// <summary>
        /// The index order here fixes the bit values that GateBit and GatePause use, and it must
        /// stay aligned with GateNames.
        /// </summary>
        private static readonly int[] GateOrder = { "Boar".GetStableHashCode(), DeerRegistration.DeerHash, "Wolf".GetStableHashCode(), "Lox".GetStableHashCode() };
        private static readonly string[] GateNames = { "Boars", "Deer", "Wolves", "Lox" };
        /// <summary>
        /// Returns a gate message only when every latched species is held back; if any wanted
        /// species is not held, null lets Select report a plain lack of adults. Example: Boars and
        /// Wolves latched gives wanted = 5. With held = 4, 5 &amp; ~4 = 1, so the result is null.
        /// With held = 5 the result is 0 and the Boars message, the first wanted bit in GateOrder.
        /// </summary>
        private static string GatePause(FarmHarvestState state, int held)
        {
            int wanted = (state.Boars ? 1 : 0) | (state.Deer ? 2 : 0) | (state.Wolves ? 4 : 0) | (state.Loxen ? 8 : 0);
            if (wanted == 0 || (wanted & ~held) != 0) return null;
            for (int i = 0; i < GateOrder.Length; i++)
                if ((wanted & (1 << i)) != 0) return HeldBack(GateOrder[i], GateNames[i]);
            return null;
        }

        /// <summary>
        /// Last tie-break key for choosing a target: the saved harvest animal guid if there is one,
        /// else the ZDOID text. Select compares it ordinally, so the order does not depend on
        /// culture.
        /// </summary>
        private static string StableIdentity(Character animal)
        {
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            return zdo.GetString("fenvelor.harvest.animal.v1", null) ?? zdo.m_uid.ToString();
        }

        internal static readonly HashSet<Container> Mutating = new HashSet<Container>();
        /// <summary>
        /// Entry point for every harvest command. A farm-level block from PostWork drops the
        /// command without changing state, and so does an open worker inventory when the action is
        /// one that inventory blocks. Otherwise the Action selects one handler, and most handlers
        /// recheck the Step and return unchanged when it doesn't match.
        /// </summary>
        internal static void Execute(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (PostWork.BlocksFarm(ZDOMan.instance.GetZDO(command.Post), command.Action, state)) return;
            if (FarmWorkerInventory.BlocksWork(command.Action)
                && FarmWorkerInventory.IsOpen(record, ZNet.instance.GetTime().Ticks)) return;
            switch (command.Action)
            {
                case FarmHarvestNetwork.Action.Select: Select(record, state, command); break;
                case FarmHarvestNetwork.Action.Reserve: Reserve(record, state, command); break;
                case FarmHarvestNetwork.Action.Capture: Capture(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleCapture: SettleCapture(record, state, command); break;
                case FarmHarvestNetwork.Action.Deposit: Deposit(record, state, command); break;
                case FarmHarvestNetwork.Action.Track: Track(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleDeposit: SettleDeposit(record, state, command); break;
                case FarmHarvestNetwork.Action.Return:
                    FarmPost post = FarmRecoveryRecord.Instance<FarmPost>(FarmRecoveryRecord.Post(state));
                    FarmSpirit worker = FarmRecoveryRecord.Instance<FarmSpirit>(FarmRecoveryRecord.Worker(state));
                    FarmSettings settings = post ? post.ReadSettings() : null;
                    // Return completes only when the worker is alive, still belongs to this post,
                    // and is within 0.5 units of Home (squared distance below 0.25). Otherwise the
                    // state is left as it was.
                    if (post && worker && settings != null
                        && FarmStorage.PostFor(worker) == post
                        && !worker.GetComponent<Character>().IsDead()
                        && (worker.transform.position - Home(post, settings)).sqrMagnitude < 0.25f)
                    { state.Phase = FarmHarvestState.Step.Idle; state.Reason = ""; state.ClearTransaction();
                        FarmRecoveryRecord.Save(record, state); }
                    break;
                case FarmHarvestNetwork.Action.Recover: Recover(record, state); break;
                case FarmHarvestNetwork.Action.Drop: Drop(record, state); break;
                case FarmHarvestNetwork.Action.Pause: Pause(record, state, command.Reason); break;
                case FarmHarvestNetwork.Action.InventoryOpen:
                case FarmHarvestNetwork.Action.InventoryClose:
                case FarmHarvestNetwork.Action.InventoryTake:
                case FarmHarvestNetwork.Action.InventoryPut:
                    FarmWorkerInventory.Execute(record, state, command); break;
                case FarmHarvestNetwork.Action.SettleExchange:
                    FarmWorkerInventory.RecoverExchange(record, state); break;
                case FarmHarvestNetwork.Action.FitInventory:
                    // Refits carried cargo to the worker inventory. Whatever no longer fits moves
                    // to Release, and the phase becomes Releasing so Drop can put it on the
                    // ground.
                    if (state.Phase != FarmHarvestState.Step.Carrying) return;
                    state.Cargo = FarmWorkerInventory.FitForState(state, out state.Release);
                    if (!FarmCargo.Empty(state.Release)) state.Phase = FarmHarvestState.Step.Releasing;
                    state.ClearTransaction(); state.ResetRoute(); state.Reason = "";
                    FarmRecoveryRecord.Save(record, state); break;
            }
        }

        /// <summary>
        /// Resting point 1.1 units to the post's right and 1.2 up, pulled back inside the farm
        /// radius by FarmSpiritTravel.Clamp. The Return action measures the worker against this
        /// point.
        /// </summary>
        internal static Vector3 Home(FarmPost post, FarmSettings settings)
        {
            Vector3 raw = post.transform.position + post.transform.right * 1.1f + Vector3.up * 1.2f;
            return FarmSpiritTravel.Clamp(raw, post.transform.position, settings.Radius);
        }

        /// <summary>
        /// Chooses the next animal to harvest, from Idle, or from Carrying while HarvestMore is set
        /// after a capture. The steps run in order: chest routing, context, chest ownership, area
        /// sync, eligible adults, claims on this and neighboring posts, species latches, species
        /// choice, target choice, and loot and storage checks. At the end it binds the target and
        /// enters Selecting. A failed check pauses with a reason and keeps the phase.
        /// </summary>
        private static void Select(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Idle &&
                !(state.Phase == FarmHarvestState.Step.Carrying && state.HarvestMore)) return;
            if (!Route(command, state)) return;
            FarmPost post; FarmSpirit worker; FarmSettings settings; FarmStorageState links; Container chest;
            if (!Context(command, state, out post, out worker, out settings, out links, out chest))
            { Pause(record, state, "Shrine or chests unavailable — come closer and check the links"); return; }
            if (!chest.IsOwner()) { Pause(record, state, "Storage in use — close the chest"); return; }
            // The chest inventory is loaded only while no one has it open; CanStore reads it
            // later.
            if (!chest.IsInUse()) chest.Load();
            FarmBreedingArea.Area area;
            if (!Area(command, state, post, out area)) { Pause(record, state, "Livestock synchronizing — stay near the farm"); return; }
            int held;
            List<Character> eligible = Eligible(area, out held);
            FarmCounts counts = area.Counts;
            FarmHarvestState[] claims;
            // Claims returns every worker state recorded on this post. If those states can't be
            // read yet, selection waits, so targets already claimed are known before choosing.
            if (!FarmHarvestAllowance.Claims(post.GetComponent<ZNetView>().GetZDO(), out claims))
            { Pause(record, state, "Waiting for the other Herdwarden"); return; }
            List<FarmHarvestState> otherClaims = new List<FarmHarvestState>();
            foreach (ZDO other in area.Records.Where(z => z != null && z.IsValid() && z.GetPrefab() == PrefabHashes.FarmPost
                && z.m_uid != post.GetComponent<ZNetView>().GetZDO().m_uid))
            {
                FarmHarvestState[] otherFarm;
                if (!FarmHarvestAllowance.Claims(other, out otherFarm))
                { Pause(record, state, "Neighboring worker targets synchronizing"); return; }
                otherClaims.AddRange(otherFarm);
            }
            // Gathers the animals that any other worker, here or at a neighboring post, targets
            // and that still have health. taken is built from this full set, so none of them can
            // be chosen. The kept array is then narrowed to this farm and deduplicated, and
            // MayChooseSpecies counts it against the species keep.
            ZDO[] reserved = claims.Concat(otherClaims).Where(s => s.Worker != state.Worker).Select(Animal)
                .Where(z => z != null && z.IsValid() && z.GetFloat(ZDOVars.s_health, 1f) > 0f).ToArray();
            HashSet<ZDOID> taken = new HashSet<ZDOID>(reserved.Select(z => z.m_uid));
            List<FarmMembership.Farm> farms = Membership(area);
            reserved = reserved.Where(z => FarmMembership.Select(FarmCensus.Point(z.GetPosition()), farms) == area.Identity)
                .GroupBy(z => z.m_uid).Select(g => g.First()).ToArray();
            eligible.RemoveAll(a => taken.Contains(a.GetZDOID()) || !MayChooseSpecies(
                a.GetComponent<ZNetView>().GetZDO().GetPrefab(), counts, settings, reserved));
            // A settings change clears all four latches, so they are decided again from the new
            // settings.
            if (state.SettingsRevision != settings.Revision) { state.Boars = state.Wolves = state.Loxen = state.Deer = false; }
            // Each latch keeps its own value or the command's shared flag. FarmHarvestRules.Latch
            // then weighs it against the adult count, the start level reachable in the room left
            // under the ceiling, the named adults and the keep setting. Lox use LoxRoom instead of
            // Room.
            state.Boars = FarmHarvestRules.Latch(state.Boars || command.SharedBoars, counts.BoarAdults,
                FarmHarvestRules.Reachable(settings.BoarStart, counts.BoarAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.BoarNamedAdults, settings.BoarKeep);
            state.Wolves = FarmHarvestRules.Latch(state.Wolves || command.SharedWolves, counts.WolfAdults,
                FarmHarvestRules.Reachable(settings.WolfStart, counts.WolfAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.WolfNamedAdults, settings.WolfKeep);
            state.Loxen = FarmHarvestRules.Latch(state.Loxen || command.SharedLox, counts.LoxAdults,
                FarmHarvestRules.Reachable(settings.LoxStart, counts.LoxAdults, FarmHarvestRules.LoxRoom(counts, settings.Ceiling)),
                counts.LoxNamedAdults, settings.LoxKeep);
            state.Deer = FarmHarvestRules.Latch(state.Deer || command.SharedDeer, counts.DeerAdults,
                FarmHarvestRules.Reachable(settings.DeerStart, counts.DeerAdults, FarmHarvestRules.Room(counts, settings.Ceiling)),
                counts.DeerNamedAdults, settings.DeerKeep);
            // ChooseSpecies gives 1, 2 or 4 for boar, wolf or deer, matching the prefab mapping
            // below, or 0 for none. WolfNext and DeerNext carry the rotation that NextSpecies
            // sets.
            int species = FarmHarvestRules.ChooseSpecies(state.Boars, state.Wolves, state.Deer,
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == "Boar".GetStableHashCode()),
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == "Wolf".GetStableHashCode()),
                eligible.Count(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == DeerRegistration.DeerHash),
                state.WolfNext, state.DeerNext);
            // Lox are chosen only when no boar, wolf or deer work is present.
            if (species == 0 && state.Loxen
                && eligible.Any(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() == "Lox".GetStableHashCode())) species = 3;
            // With no species chosen, HarvestMore is cleared so a carrying worker does not come
            // back to Select until another capture. With cargo the worker carries it. If a species
            // is latched but has no candidate, the reason explains why. If nothing is latched and
            // the worker is more than 3 units from the post, it returns home.
            if (species == 0)
            {
                state.Reason = ""; state.HarvestMore = false;
                if (!FarmCargo.Empty(state.Cargo)) state.Phase = FarmHarvestState.Step.Carrying;
                else if (state.Boars || state.Wolves || state.Loxen || state.Deer) state.Reason = GatePause(state, held) ?? "Eligible adults unavailable — stay near the farm";
                else if ((FarmSpiritTravel.Position(worker.GetComponent<Character>()) - post.transform.position).sqrMagnitude > 3f * 3f)
                    state.Phase = FarmHarvestState.Step.Returning;
                FarmRecoveryRecord.Save(record, state); return;
            }
            // Takes the lowest-level animal of the chosen species, then the nearest to the worker,
            // then StableIdentity. Example: two level-1 boars at 4 and 9 units and a level-2 boar
            // at 1 unit give the level-1 boar at 4 units.
            Character animal = eligible
                .Where(a => a.GetComponent<ZNetView>().GetZDO().GetPrefab() ==
                    (species == 1 ? "Boar" : species == 2 ? "Wolf" : species == 4 ? "Deer" : "Lox").GetStableHashCode())
                .OrderBy(a => a.GetLevel()).ThenBy(a => (a.transform.position - worker.transform.position).sqrMagnitude)
                .ThenBy(a => StableIdentity(a), StringComparer.Ordinal).First();
            // Pending star food pauses selection until the animal's player reconciles it;
            // ValidateAnimal applies the same test later.
            if (FarmStarFood.Pending(animal.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Animal feeding pending - its player must use the same food to reconcile"); return; }
            CharacterDrop drops = animal.GetComponent<CharacterDrop>();
            // Every drop needs a prefab with an ItemDrop, because fitting and chest checks read
            // its item data.
            if (!drops || drops.m_drops.Any(d => !d.m_prefab || !d.m_prefab.GetComponent<ItemDrop>()))
            { Pause(record, state, "Unsupported animal loot — harvest disabled; see log"); return; }
            // AnimalCargoFits tests worst-case loot against the worker inventory. If cargo is
            // already held and the loot won't fit, the worker carries first. With empty cargo and
            // overflowing loot, the chest must be free, not prepared by another worker, and able
            // to take some of the loot; when the loot fits, those checks are skipped.
            bool cargoFits = AnimalCargoFits(state.Cargo, drops);
            if (!FarmCargo.Empty(state.Cargo) && !cargoFits)
            {
                state.HarvestMore = false; state.Phase = FarmHarvestState.Step.Carrying; state.Reason = "";
                FarmRecoveryRecord.Save(record, state); return;
            }
            if (!cargoFits && chest.IsInUse()) { Pause(record, state, "Storage in use — close the chest"); return; }
            if (!cargoFits && WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            string storage = cargoFits ? "" : StorageCapacity(state, links, CanStore(chest, drops));
            if (storage.Length != 0)
            { Pause(record, state, storage); return; }
            // Operation is a fresh guid for this harvest, and FinishDeath writes it on the animal
            // as the captured marker. BindAnimal receives the chest link's player and the farm
            // radius.
            state.Reason = ""; state.Target = animal.GetZDOID();
            state.TargetPrefab = animal.GetComponent<ZNetView>().GetZDO().GetPrefab();
            state.SettingsRevision = settings.Revision; state.LinkRevision = links.Revision;
            state.Operation = Guid.NewGuid(); state.Phase = FarmHarvestState.Step.Selecting;
            WorkerJobBoundary.BindAnimal(record, state, links.Get(state.Chest).Player, settings.Radius);
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Returns false while the species gate is closed. Otherwise FarmHarvestAllowance.MaySelect
        /// weighs the species' adults, keep setting and named adults against how many of that
        /// species other workers already reserve. Any prefab other than boar, lox or deer uses the
        /// wolf figures.
        /// </summary>
        private static bool MayChooseSpecies(int prefab, FarmCounts counts, FarmSettings settings, ZDO[] reserved)
        {
            if (!WorkGates.Open(WorkGates.Animal(prefab))) return false;
            int already = reserved.Count(z => z.GetPrefab() == prefab);
            return prefab == "Boar".GetStableHashCode()
                ? FarmHarvestAllowance.MaySelect(counts.BoarAdults, settings.BoarKeep, counts.BoarNamedAdults, already)
                : prefab == "Lox".GetStableHashCode()
                    ? FarmHarvestAllowance.MaySelect(counts.LoxAdults, settings.LoxKeep, counts.LoxNamedAdults, already)
                    : prefab == DeerRegistration.DeerHash
                        ? FarmHarvestAllowance.MaySelect(counts.DeerAdults, settings.DeerKeep, counts.DeerNamedAdults, already)
                        : FarmHarvestAllowance.MaySelect(counts.WolfAdults, settings.WolfKeep, counts.WolfNamedAdults, already);
        }

        /// <summary>
        /// True when the chest's worker filter accepts at least one drop and the chest has an empty
        /// slot or a partial stack with the same stack identity. A missing filter means nothing can
        /// be stored. World level and the cheated flag are set on the clone before StackIdentity is
        /// taken, so it compares like a real drop from this animal.
        /// </summary>
        private static bool CanStore(Container chest, CharacterDrop drops)
        {
            Inventory inventory = chest.GetInventory();
            HaulerFilter filter = WorkerChestFilter.Read(chest.GetComponent<ZNetView>().GetZDO());
            if (filter == null) return false;
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                ItemDrop.ItemData item = drop.m_prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = drop.m_prefab;
                if (!filter.Accepts(item)) continue;
                if (inventory.FindEmptySlot(false).x >= 0) return true;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_cheated = drops.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated);
                byte[] identity = FarmCargo.StackIdentity(item);
                if (inventory.GetAllItems().Any(i => i.m_stack < i.m_shared.m_maxStackSize
                    && FarmCargo.Equal(FarmCargo.StackIdentity(i), identity))) return true;
            }
            return false;
        }

        /// <summary>
        /// Each entry takes the larger of its min and max amount. That is multiplied by the
        /// resource rate unless the drop or its item type is unscaled, and by 2^(level-1) for
        /// level-scaled drops. A one-per-player drop is replaced by the player count, or 100 with
        /// no ZNet. The result is rounded up and capped at 100. Example: max 3 at level 3 with rate
        /// 1 gives 12. The rolled items join the unpacked cargo, and they fit only if Fit leaves no
        /// overflow.
        /// </summary>
        internal static bool AnimalCargoFits(byte[] cargo, CharacterDrop drops)
        {
            // Counts each possible drop at its largest amount.
            var rolled = new List<KeyValuePair<GameObject, int>>(); int level = drops.GetComponent<Character>().GetLevel();
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                // Entries with zero or negative chance are skipped; any positive chance is counted
                // as certain.
                if (drop.m_chance <= 0f) continue;
                float amount = Mathf.Max(drop.m_amountMin, drop.m_amountMax);
                ItemDrop.ItemData item = drop.m_prefab.GetComponent<ItemDrop>().m_itemData;
                if (!drop.m_dontScale && (!Game.instance || !Game.instance.m_nonScaledDropTypes.Contains(item.m_shared.m_itemType)))
                    amount *= Mathf.Max(1f, Game.m_resourceRate);
                if (drop.m_levelMultiplier) amount *= Mathf.Max(1f, Mathf.Pow(2f, level - 1f));
                if (drop.m_onePerPlayer) amount = ZNet.instance ? ZNet.instance.GetNrOfPlayers() : 100;
                rolled.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Mathf.Min(100, Mathf.CeilToInt(amount))));
            }
            List<ItemDrop.ItemData> captured = FarmCargo.Unpack(cargo);
            captured.AddRange(FarmCargo.FromDrops(rolled, drops.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated)));
            byte[] ignored;
            FarmWorkerInventory.Fit(FarmCargo.Pack(captured), out ignored);
            return FarmCargo.Empty(ignored);
        }

        /// <summary>
        /// Resolves the target's ZDO. Until Reserve tags the animal, Animal is empty and the stored
        /// ZDOID is used as it is, possibly null. After tagging, the ZDOID result is accepted only
        /// if its prefab and tag match. Otherwise the tagged animal is searched for within 40 units
        /// of Anchor, so it is still found when the ZDOID no longer points at it.
        /// </summary>
        internal static ZDO Animal(FarmHarvestState state)
        {
            ZDO first = ZDOMan.instance?.GetZDO(state.Target);
            if (state.Animal == Guid.Empty) return first;
            if (first != null && first.GetPrefab() == state.TargetPrefab
                && first.GetString("fenvelor.harvest.animal.v1", "") == state.Animal.ToString("N")) return first;
            return FarmStorage.Find(state.Anchor, 40f, "fenvelor.harvest.animal.v1", state.Animal, state.TargetPrefab);
        }

        /// <summary>
        /// Checks that this peer can still harvest the target. The animal must be alive and locally
        /// owned, and the worker alive and linked, with matching identities. AnimalPolicy supplies
        /// the owner and radius; the animal must be inside that radius, and the owner needs access
        /// at both post and animal. It also requires CharacterDrop, no pending food, the same
        /// prefab, an animal MayHarvest accepts and an open gate. LastPosition is set before the
        /// last test.
        /// </summary>
        private static bool ValidateAnimal(ZDO record, FarmHarvestNetwork.Command command, FarmHarvestState state, out Character animal)
        {
            animal = FarmRecoveryRecord.Instance<Character>(Animal(state));
            ZDO post = ZDOMan.instance.GetZDO(command.Post);
            FarmSpirit worker = FarmRecoveryRecord.Instance<FarmSpirit>(ZDOMan.instance.GetZDO(command.Worker));
            long owner; float radius;
            if (!animal || animal.GetOwner() != ZNet.GetUID() || animal.IsDead() || animal.GetHealth() <= 0f
                || !worker || !worker.View || !worker.View.IsValid() || worker.GetComponent<Character>().IsDead()
                || worker.GetComponent<Character>().GetHealth() <= 0f
                || !WorkerContext.Linked(post, worker.View.GetZDO())
                || post.GetString("fenvelor.identity.v1", "") != state.Farm.ToString("N")
                || worker.View.GetZDO().GetString("fenvelor.spirit.token", "") != state.Worker.ToString("N")
                || !WorkerJobBoundary.AnimalPolicy(record, state, post, out owner, out radius)
                || !FarmStorage.Inside(post.GetPosition(), animal.transform.position, radius)
                || !FarmSettingsNetwork.HasAccess(post.GetPosition(), owner)
                || !FarmSettingsNetwork.HasAccess(animal.transform.position, owner)) return false;
            ZDO animalZdo = animal.GetComponent<ZNetView>().GetZDO();
            if (!animal.GetComponent<CharacterDrop>() || FarmStarFood.Pending(animalZdo)) return false;
            state.LastPosition = worker.transform.position;
            return animalZdo.GetPrefab() == state.TargetPrefab
                && FarmHarvestRules.MayHarvest(FarmBreedingArea.IsAdult(animalZdo),
                    animal.IsTamed(), ProtectiveName(animalZdo)) && WorkGates.Open(WorkGates.Animal(animalZdo.GetPrefab()));
        }

        /// <summary>
        /// Maps the prefab to an AnimalKind, treating any prefab other than boar, lox or deer as a
        /// wolf, then asks FarmMembership whether the tame name protects the animal.
        /// </summary>
        private static bool ProtectiveName(ZDO animal)
        {
            FarmMembership.AnimalKind kind = animal.GetPrefab() == "Boar".GetStableHashCode() ? FarmMembership.AnimalKind.Boar
                : animal.GetPrefab() == "Lox".GetStableHashCode() ? FarmMembership.AnimalKind.Loxen
                : animal.GetPrefab() == DeerRegistration.DeerHash ? FarmMembership.AnimalKind.Deer
                : FarmMembership.AnimalKind.Wolf;
            return FarmMembership.HasProtectiveName(kind, animal.GetString(ZDOVars.s_tamedName, ""),
                FarmCensus.SpeciesLabel(kind));
        }

        /// <summary>
        /// The worker comes from the command's worker ZDO; a missing worker counts as out of range.
        /// </summary>
        private static bool AtAnimal(FarmHarvestNetwork.Command command, Character animal)
        {
            Character worker = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance.GetZDO(command.Worker));
            return worker && FarmSpiritTravel.InHarvestRange(FarmSpiritTravel.Position(worker), FarmSpiritTravel.Position(animal));
        }

        /// <summary>
        /// Drops the current target: Idle without cargo, Carrying with cargo, with transaction and
        /// route data cleared.
        /// </summary>
        private static void CancelSelection(ZDO record, FarmHarvestState state)
        {
            state.Phase = FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
            state.Reason = ""; state.ClearTransaction(); state.ResetRoute(); FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Moves Selecting to Approaching, then drives AdvanceApproach on later commands while
        /// Approaching. A failed ValidateAnimal in either phase cancels the selection.
        /// </summary>
        private static void Reserve(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Selecting && state.Phase != FarmHarvestState.Step.Approaching) return;
            Character animal;
            if (!ValidateAnimal(record, command, state, out animal)) { CancelSelection(record, state); return; }
            if (state.Phase == FarmHarvestState.Step.Approaching)
            {
                state.AdvanceApproach(AtAnimal(command, animal), ZNet.instance.GetTime().Ticks, false);
                Pause(record, state, ""); return;
            }
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            // The tag is added only when missing, so repeated commands reuse the same guid. Animal
            // relies on this tag to find the target again.
            if (zdo.GetString("fenvelor.harvest.animal.v1", null) == null)
                zdo.Set("fenvelor.harvest.animal.v1", Guid.NewGuid().ToString("N"));
            if (!FarmStorage.Identity(zdo, "fenvelor.harvest.animal.v1", out state.Animal))
            { Pause(record, state, "Animal identity unavailable — saved data retained"); return; }
            state.Phase = FarmHarvestState.Step.Approaching; state.Until = 0; state.Reason = "";
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Runs only from Casting, after the Until tick has passed and FarmHarvestPatches reports
        /// ready. The approach must still succeed and the loot must still fit beside held cargo;
        /// otherwise the target is dropped.
        /// </summary>
        private static void Capture(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Casting || ZNet.instance.GetTime().Ticks < state.Until
                || !FarmHarvestPatches.Ready) return;
            Character animal;
            if (!ValidateAnimal(record, command, state, out animal)) { CancelSelection(record, state); return; }
            if (!state.AdvanceApproach(AtAnimal(command, animal), ZNet.instance.GetTime().Ticks, false))
            { Pause(record, state, ""); return; }
            CharacterDrop drops = animal.GetComponent<CharacterDrop>(); ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            if (!drops || !drops.m_dropsEnabled || FarmHarvestPatches.Captured(drops))
            { CancelSelection(record, state); return; }
            if (!FarmCargo.Empty(state.Cargo) && !AnimalCargoFits(state.Cargo, drops))
            {
                state.HarvestMore = false; CancelSelection(record, state); return;
            }
            // Rolling, with Before holding the previous cargo, is saved before GenerateDropList.
            // If execution stops after this point, the record shows an unfinished roll, and
            // Recover leaves it alone.
            state.Before = state.Cargo; state.Phase = FarmHarvestState.Step.Rolling; state.Reason = ""; FarmRecoveryRecord.Save(record, state);
            List<KeyValuePair<GameObject, int>> generated = drops.GenerateDropList();
            state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Before).Concat(
                FarmCargo.FromDrops(generated, zdo.GetBool(ZDOVars.s_cheated))).ToList());
            // Fit splits the combined cargo into what the worker holds and the overflow in
            // Release. Captured is saved with both before the kill is attempted.
            state.Cargo = FarmWorkerInventory.Fit(state.Cargo, out state.Release);
            state.Phase = FarmHarvestState.Step.Captured;
            FarmRecoveryRecord.Save(record, state);
            FinishDeath(record, state, animal);
        }

        /// <summary>
        /// Finishes a capture on the locally owned animal and throws if ownership has changed. The
        /// captured marker with this Operation is written first, which also keeps Eligible from
        /// picking the animal again. An animal already dead with no death animation is destroyed
        /// directly; otherwise health is set to 0 and CheckDeath runs. The next phase is Releasing
        /// when there is overflow, else Carrying or Idle by cargo.
        /// </summary>
        private static void FinishDeath(ZDO record, FarmHarvestState state, Character animal)
        {
            if (animal.GetOwner() != ZNet.GetUID()) throw new InvalidOperationException("Animal ownership changed during capture");
            animal.GetComponent<ZNetView>().GetZDO().Set("fenvelor.harvest.captured.v1", state.Operation.ToString("N"));
            if (animal.IsDead() && animal.GetHealth() <= 0f && !animal.m_deathAnimation)
                ZNetScene.instance.Destroy(animal.gameObject);
            else { animal.SetHealth(0f); animal.CheckDeath(); }
            NextSpecies(state);
            state.HarvestMore = true;
            state.Phase = !FarmCargo.Empty(state.Release) ? FarmHarvestState.Step.Releasing
                : FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
            state.ClearTransaction(); state.ResetRoute(); state.Reason = "";
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// After a boar, WolfNext becomes true, and after a wolf it becomes false; other species
        /// leave it as it is. DeerNext is false right after a deer and true after anything else.
        /// </summary>
        private static void NextSpecies(FarmHarvestState state)
        {
            if (state.TargetPrefab == "Boar".GetStableHashCode() || state.TargetPrefab == "Wolf".GetStableHashCode())
                state.WolfNext = state.TargetPrefab == "Boar".GetStableHashCode();
            state.DeerNext = state.TargetPrefab != DeerRegistration.DeerHash;
        }

        /// <summary>
        /// Settles a Captured record. If the animal record is gone and the command reports the
        /// target abandoned, it finishes without a kill. It does nothing if this peer does not own
        /// the animal. A live animal failing validation has its marker cleared and its cargo
        /// restored from Before with no overflow, which undoes the roll. A live animal out of range
        /// pauses. Otherwise FinishDeath runs, with no revalidation for an animal at zero health.
        /// </summary>
        private static void SettleCapture(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Captured) return;
            ZDO zdo = Animal(state); Character animal = FarmRecoveryRecord.Instance<Character>(zdo);
            if (zdo == null && command.AbandonedTarget)
            {
                NextSpecies(state); state.HarvestMore = true;
                state.Phase = !FarmCargo.Empty(state.Release) ? FarmHarvestState.Step.Releasing
                    : FarmCargo.Empty(state.Cargo) ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
                state.ClearTransaction(); state.ResetRoute(); state.Reason = ""; FarmRecoveryRecord.Save(record, state); return;
            }
            if (!animal || animal.GetOwner() != ZNet.GetUID()) return;
            Character ignored;
            if (animal.GetHealth() > 0f && !ValidateAnimal(record, command, state, out ignored))
            { animal.GetComponent<ZNetView>().GetZDO().Set("fenvelor.harvest.captured.v1", ""); state.Cargo = state.Before;
                state.Release = Array.Empty<byte>(); CancelSelection(record, state); return; }
            if (animal.GetHealth() > 0f && !AtAnimal(command, animal))
            { Pause(record, state, "Approaching animal to settle harvest"); return; }
            FinishDeath(record, state, animal);
        }

        /// <summary>
        /// Starts a deposit at the priority chest. Beyond 2 units the command returns without a
        /// pause. A chest hold is taken under a fresh operation, and finally releases it on any
        /// return or exception before holdAcquired is set. FilteredDeposit runs on a copy of the
        /// chest inventory to split stored items from what stays in cargo.
        /// </summary>
        private static void Deposit(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Carrying || !Route(command, state)) return;
            FarmSpirit worker; FarmStorageState links; Container chest; ZDO czdo; Guid operation;
            FarmPost post; FarmSettings settings;
            if (!Context(command, state, out post, out worker, out settings, out links, out chest)) { Pause(record, state, "Priority storage unavailable — check it or unlink it; cargo retained"); return; }
            if (!chest.IsOwner() || chest.IsInUse()) { Pause(record, state, "Storage in use — close the chest"); return; }
            if ((worker.transform.position - chest.transform.position).sqrMagnitude > 2f * 2f) return;
            czdo = chest.GetComponent<ZNetView>().GetZDO();
            operation = Guid.NewGuid();
            if (!WorkerResources.TryAcquire(czdo, state.Worker, operation, command.Until, false))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            bool holdAcquired = false;
            try {
            chest.Load(); var inventory = chest.GetInventory();
            Inventory candidate = FarmCargo.CopyInventory(inventory);
            List<ItemDrop.ItemData> items, stored;
            items = global::Fenvelor.Planting.CropTeam.FilteredDeposit(czdo, candidate, state, out stored);
            // With nothing storable, a storage-full reason is saved and finally gives the hold
            // back.
            string storage = StorageCapacity(state, links, stored.Count != 0);
            if (storage.Length != 0)
            { Pause(record, state, storage); return; }
            state.Before = FarmCargo.InventoryBytes(inventory); state.After = FarmCargo.InventoryBytes(candidate);
            state.Remaining = FarmCargo.Pack(items); state.Moved = FarmCargo.Pack(stored);
            state.Operation = operation; state.Phase = FarmHarvestState.Step.Depositing; state.Reason = "";
            // From here the hold belongs to the Depositing record and SettleDeposit, so finally
            // must not release it.
            holdAcquired = true;
            FarmRecoveryRecord.Save(record, state); SettleDeposit(record, state, command);
            }
            finally { if (!holdAcquired) WorkerResources.Release(czdo, state.Worker, operation); }
        }

        /// <summary>
        /// One key per worker guid, passed to Commit with the receipt.
        /// </summary>
        private static string ReceiptKey(FarmHarvestState state) { return "fenvelor.deposit." + state.Worker.ToString("N"); }
        /// <summary>
        /// Receipt layout, in this order: version 1, operation guid bytes, remaining cargo bytes,
        /// moved item bytes.
        /// </summary>
        internal static byte[] Receipt(FarmHarvestState state)
        {
            ZPackage package = new ZPackage(); package.Write(1); package.Write(state.Operation.ToByteArray());
            package.Write(state.Remaining); package.Write(state.Moved); return package.GetArray();
        }

        /// <summary>
        /// Commits a Depositing record. The chest is found again by its stored identity and prefab
        /// within 2 units of its saved position. The delegate passed to Commit returns false unless
        /// tree flow and the chest filter still allow the moved items, and the context still
        /// resolves to the same linked chest within 2 units. A copy of the chest inventory must
        /// also equal After, and FilteredDeposit on that copy must yield the saved Remaining and
        /// Moved.
        /// </summary>
        private static void SettleDeposit(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Depositing) return;
            ZDO czdo = FarmStorage.Find(state.ChestPosition, 2f, "fenvelor.storage.identity.v1", state.Chest, state.ChestPrefab);
            Container chest = FarmRecoveryRecord.Instance<Container>(czdo);
            if (!chest || !chest.IsOwner()) { Pause(record, state, "Pending deposit needs its original chest — recovery data retained"); return; }
            bool applied; string failure;
            if (!WorkerContainerTransaction.Commit(chest, state.Worker, state.Operation, command.Until,
                state.Before, state.After, ReceiptKey(state), Receipt(state),
                delegate { if (!global::Fenvelor.Planting.TreeFlow.MayDeposit(state, state.Moved)
                    || !WorkerChestFilter.Allows(czdo, FarmCargo.Unpack(state.Moved))) return false;
                    FarmSpirit worker; FarmStorageState links; Container container; Inventory candidate; List<ItemDrop.ItemData> moved, stored;
                    FarmPost post; FarmSettings settings;
                    return Context(command, state, out post, out worker, out settings, out links, out container) && container == chest && links.Get(state.Chest) != null
                        && (worker.transform.position - chest.transform.position).sqrMagnitude <= 2f * 2f
                        && FarmCargo.Equal(FarmCargo.InventoryBytes(candidate = FarmCargo.CopyInventory(chest.GetInventory())),
                            state.After) && FarmCargo.Equal(FarmCargo.Pack(moved = global::Fenvelor.Planting.CropTeam.FilteredDeposit(czdo, candidate, state, out stored)),
                            state.Remaining) && FarmCargo.Equal(FarmCargo.Pack(stored), state.Moved); }, out applied, out failure))
            {
                // A true result either returns to Carrying when applied, or pauses with Commit's
                // failure text. A false result falls through to CompleteDelivery.
                if (applied) { state.Phase = FarmHarvestState.Step.Carrying; state.ClearTransaction(); state.Reason = ""; FarmRecoveryRecord.Save(record, state); return; }
                Pause(record, state, failure); return;
            }
            state.CompleteDelivery(); FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Accepts the command's target chest only when it is the link that the state's priority
        /// order currently names, with a matching prefab and link revision. The link's chest id,
        /// position and prefab are then copied into the state. A new link revision clears a saved
        /// AllStorageFull, so storage is checked again under the new links.
        /// </summary>
        private static bool Route(FarmHarvestNetwork.Command command, FarmHarvestState state)
        {
            ZDO post = ZDOMan.instance.GetZDO(command.Post), czdo = ZDOMan.instance.GetZDO(command.Target);
            Guid id; FarmStorageState links;
            if (post == null || czdo == null || !FarmStorage.Identity(czdo, "fenvelor.storage.identity.v1", out id)
                || !FarmStorageState.ReadWork(post, state, out links) || links.Revision != command.LinkRevision) return false;
            FarmStorageState.Link first = links.Get(id);
            if (first == null || first.Prefab != czdo.GetPrefab() || links.Priority(state) != first) return false;
            if (state.LinkRevision != links.Revision && state.Reason == FarmHarvestWork.AllStorageFull) state.Reason = "";
            state.Chest = first.Chest; state.ChestPosition = first.Position; state.ChestPrefab = first.Prefab; state.LinkRevision = links.Revision; return true;
        }

        /// <summary>
        /// Checks delivery without moving items. After the same routing and chest checks as
        /// Deposit, it runs FilteredDeposit on a copy and saves the capacity result as the reason,
        /// which is empty when anything would be stored.
        /// </summary>
        private static void Track(ZDO record, FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            if (state.Phase != FarmHarvestState.Step.Carrying || !Route(command, state)) return;
            FarmStorageState links; Container chest; List<ItemDrop.ItemData> ignored;
            FarmPost post; FarmSpirit worker; FarmSettings settings;
            if (!Context(command, state, out post, out worker, out settings, out links, out chest)) { Pause(record, state, "Priority storage unavailable — check it or unlink it; cargo retained"); return; }
            if (!chest.IsOwner() || chest.IsInUse()) { Pause(record, state, "Storage in use — close the chest; delivery keeps link order"); return; }
            // A prepared chest may hold an older operation whose outcome is still unknown.
            if (WorkerResources.Prepared(chest.GetComponent<ZNetView>().GetZDO()))
            { Pause(record, state, "Another worker is settling this chest — waiting in priority order"); return; }
            chest.Load();
            global::Fenvelor.Planting.CropTeam.FilteredDeposit(chest.GetComponent<ZNetView>().GetZDO(),
                FarmCargo.CopyInventory(chest.GetInventory()), state, out ignored);
            Pause(record, state, StorageCapacity(state, links, ignored.Count != 0));
        }

        /// <summary>
        /// With nothing storable, it reports AllStorageFull when the current chest is the last link
        /// or that reason already stands under the same revision, otherwise StorageFull. Example:
        /// with links A, B, C, state.Chest = B gives StorageFull and C gives AllStorageFull, which
        /// then stays until the revision changes.
        /// </summary>
        internal static string StorageCapacity(FarmHarvestState state, FarmStorageState links, bool available)
        {
            if (available) return "";
            bool last = links.Chests.Count != 0 && state.LinkRevision == links.Revision && (state.Reason == FarmHarvestWork.AllStorageFull || state.Chest == links.Chests[links.Chests.Count - 1].Chest);
            return last ? FarmHarvestWork.AllStorageFull : FarmHarvestWork.StorageFull;
        }

        /// <summary>
        /// Turns a job into ground recovery, leaving phases with an unsettled roll, capture,
        /// deposit, drop or exchange alone. Animal workers (no planting data and not a tree worker)
        /// discard Held; others merge Held into Cargo. The phase becomes Recovering with cargo and
        /// Dead without.
        /// </summary>
        private static void Recover(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.Rolling || state.Phase == FarmHarvestState.Step.Captured
                || state.Phase == FarmHarvestState.Step.Depositing || state.Phase == FarmHarvestState.Step.Dropping
                || state.Phase == FarmHarvestState.Step.Exchanging) return;
            if (state.Planting.Length == 0 && !state.TreeWorker) PrepareAnimalRecovery(state);
            else CollectHeldForRecovery(state);
            state.Phase = FarmCargo.Unpack(state.Cargo).Count == 0 ? FarmHarvestState.Step.Dead : FarmHarvestState.Step.Recovering;
            state.ClearTransaction(); state.Reason = ""; FarmRecoveryRecord.Save(record, state);
        }

        internal static void CollectHeldForRecovery(FarmHarvestState state)
        {
            state.Cargo = FarmCargo.Pack(FarmCargo.Unpack(state.Cargo).Concat(FarmCargo.Unpack(state.Held)).ToList());
            state.Held = Array.Empty<byte>();
        }

        internal static void PrepareAnimalRecovery(FarmHarvestState state) { state.Held = Array.Empty<byte>(); }

        /// <summary>
        /// Each Recovering command drops one cargo stack. Operation, Remaining and Moved are saved
        /// in Dropping before DropItem, and then the spawned item is tagged with DropKey. If the
        /// spawn can't be confirmed as locally owned, it throws and Dropping stays saved. A later
        /// Drop runs a complete census within 10 units of LastPosition and finishes only if it
        /// finds the tagged item.
        /// </summary>
        private static void Drop(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.Releasing || state.Phase == FarmHarvestState.Step.ReleasePending)
            { Release(record, state); return; }
            if (state.Phase == FarmHarvestState.Step.Dropping)
            {
                List<ZDO> found;
                if (FarmCensus.Collect(state.LastPosition, 10f, out found) != FarmCensus.Status.Complete) return;
                if (!found.Any(z => z != null && z.IsValid() && z.GetString(DropKey, "") == state.Operation.ToString("N")))
                { Pause(record, state, "Cargo drop outcome unresolved — recovery record retained"); return; }
                CompleteDrop(record, state);
                return;
            }
            if (state.Phase != FarmHarvestState.Step.Recovering) return;
            List<ItemDrop.ItemData> source = FarmCargo.Unpack(state.Cargo);
            if (source.Count == 0) { state.Phase = FarmHarvestState.Step.Dead; FarmRecoveryRecord.Save(record, state); return; }
            state.Operation = Guid.NewGuid();
            state.Remaining = FarmCargo.Pack(source.Skip(1).ToList()); state.Moved = FarmCargo.Pack(source.Take(1).ToList());
            state.Phase = FarmHarvestState.Step.Dropping;
            FarmRecoveryRecord.Save(record, state);
            ItemDrop spawned = ItemDrop.DropItem(source[0].Clone(), source[0].m_stack,
                state.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
            if (!spawned || !spawned.GetComponent<ZNetView>().IsOwner())
                throw new InvalidOperationException("Recovery drop outcome unavailable");
            spawned.GetComponent<ZNetView>().GetZDO().Set(DropKey, state.Operation.ToString("N"));
            CompleteDrop(record, state);
        }

        /// <summary>
        /// Cargo becomes the saved Remaining, which removes the first stack that was dropped; the
        /// phase is Dead once nothing is left.
        /// </summary>
        private static void CompleteDrop(ZDO record, FarmHarvestState state)
        {
            state.Cargo = state.Remaining; state.ClearTransaction(); state.Reason = "";
            state.Phase = FarmCargo.Unpack(state.Cargo).Count == 0 ? FarmHarvestState.Step.Dead : FarmHarvestState.Step.Recovering;
            FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Uses the same one-stack pattern as Drop for the overflow list in Release, with
        /// ReleasePending as the in-flight phase. Releasing with an empty list returns unchanged; a
        /// found or fresh drop leads to CompleteRelease and a save.
        /// </summary>
        private static void Release(ZDO record, FarmHarvestState state)
        {
            if (state.Phase == FarmHarvestState.Step.ReleasePending)
            {
                List<ZDO> found;
                if (FarmCensus.Collect(state.LastPosition, 10f, out found) != FarmCensus.Status.Complete) return;
                if (!found.Any(z => z != null && z.IsValid() && z.GetString(DropKey, "") == state.Operation.ToString("N")))
                { Pause(record, state, "Released item outcome unresolved — recovery data retained"); return; }
            } else {
            List<ItemDrop.ItemData> source = FarmCargo.Unpack(state.Release); if (source.Count == 0) return;
            state.Operation = Guid.NewGuid(); state.Remaining = FarmCargo.Pack(source.Skip(1).ToList());
            state.Moved = FarmCargo.Pack(source.Take(1).ToList()); state.Phase = FarmHarvestState.Step.ReleasePending;
            FarmRecoveryRecord.Save(record, state);
            ItemDrop spawned = ItemDrop.DropItem(source[0].Clone(), source[0].m_stack,
                state.LastPosition + Vector3.up * 0.2f, Quaternion.identity);
            if (!spawned || !spawned.GetComponent<ZNetView>().IsOwner())
                throw new InvalidOperationException("Released item outcome unavailable");
            spawned.GetComponent<ZNetView>().GetZDO().Set(DropKey, state.Operation.ToString("N")); }
            CompleteRelease(state); FarmRecoveryRecord.Save(record, state);
        }

        /// <summary>
        /// Requires ReleasePending. Release becomes the saved Remaining, and the phase goes back to
        /// Releasing while overflow remains, otherwise to Carrying or Idle by cargo.
        /// </summary>
        internal static void CompleteRelease(FarmHarvestState state)
        {
            if (state.Phase != FarmHarvestState.Step.ReleasePending) throw new InvalidOperationException("No release to settle");
            state.Release = state.Remaining; state.ClearTransaction(); state.ResetRoute(); state.Reason = "";
            state.Phase = !FarmCargo.Empty(state.Release) ? FarmHarvestState.Step.Releasing : FarmCargo.Empty(state.Cargo)
                ? FarmHarvestState.Step.Idle : FarmHarvestState.Step.Carrying;
        }
    }
}
