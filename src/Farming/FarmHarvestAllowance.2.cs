/*
 * Keeps a hidden, persistent network object per farm beside a post and uses it as a server-side
 * gate for harvest turns. The object stores which worker holds the current grant, the shepherd, a
 * revision and deadline, and latched per-species allowances. FindOrCreate spawns or finds the
 * object on the server, and Handoff gives a client-owned one to the server. Enter checks the
 * stored grant and writes a new one, but only while the server owns the object. Claims,
 * CanTakeTurn, Active and MaySelect judge worker records and counts for that decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmHarvestAllowance
    {
        internal const string Prefab = "Fenvelor_FarmHarvestAllowance";
        /// <summary>
        /// Holds the farm Guid in "N" form (32 hex digits, no dashes), which is the form every
        /// comparison below uses.
        /// </summary>
        private const string FarmKey = "fenvelor.farm.allowance.identity.v1";
        /// <summary>
        /// Packed grant: version 1, holder Guid, shepherd Guid, revision, deadline ticks, target
        /// ZDOID; Enter both reads and writes this layout, so the two must stay in step.
        /// </summary>
        private const string Key = "fenvelor.farm.allowance.v1";

        internal static void Register()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Prefab, "wood_pole");
            // Loops on childCount because DestroyImmediate removes each child at once, so the next
            // child moves to index 0.
            while (prefab.transform.childCount > 0)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(0).gameObject);
            // Strips every component except Transform and ZNetView, leaving an object with no mesh
            // or collider.
            foreach (var component in prefab.GetComponents<Component>())
                if (!(component is Transform) && !(component is ZNetView))
                    UnityEngine.Object.DestroyImmediate(component);
            // Persistent so the object is saved with the world and outlives unloading.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
        }

        /// <summary>One invisible allowance per farm near the post.</summary>
        internal static ZDO FindOrCreate(ZDO post, Guid farm)
        {
            // Only the server may create the object; clients get null.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return null;
            var found = new List<ZDO>();
            // Searches within 2 units of the post; an incomplete census returns null instead of
            // risking a second copy.
            if (FarmCensus.CollectPrefab(post.GetPosition(), 2f,
                    Prefab.GetStableHashCode(), found) != FarmCensus.CollectStatus.Complete)
                return null;
            var mine = found.Where(z => z != null && z.IsValid() && z.GetString(FarmKey, "") == farm.ToString("N")).ToArray();
            // Two or more matches for one farm are ambiguous, so none is picked.
            if (mine.Length > 1) return null;
            if (mine.Length == 1) return mine[0];
            var allowance = ZDOMan.instance.CreateNewZDO(post.GetPosition(), Prefab.GetStableHashCode());
            allowance.SetPrefab(Prefab.GetStableHashCode());
            allowance.Persistent = true;
            allowance.Set(FarmKey, farm.ToString("N"));
            return allowance;
        }

        internal static void Handoff(ZDOID id, long server, Guid farm)
        {
            var z = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            // Acts only on this prefab, owned by the local peer, tagged with the same farm, and
            // only for a nonzero server id.
            if (z == null || z.GetPrefab() != Prefab.GetStableHashCode() || z.GetOwner() != ZNet.GetUID()
                || z.GetString(FarmKey, "") != farm.ToString("N") || server == 0L) return;
            // Sends the object to the server peer before giving it ownership.
            ZDOMan.instance.ForceSendZDO(server, id);
            z.SetOwner(server);
        }

        internal static bool Enter(ZDO allowance, ZDO post, ZDO record,
            FarmHarvestState state, FarmHarvestNetwork.Command command)
        {
            // Only the owning server may change the grant.
            if (allowance == null || allowance.GetOwner() != ZNet.GetUID() || !ZNet.instance.IsServer()) return false;
            var previous = Guid.Empty;
            var shepherd = Guid.Empty;
            long previousRevision = 0;
            long previousTime = 0;
            var stored = allowance.GetByteArray(Key, null);
            if (stored != null)
            {
                try
                {
                    var package = new ZPackage(stored);
                    // A version other than 1 or trailing bytes reject the call; the stored grant
                    // stays unchanged.
                    if (package.ReadInt() != 1) return false;
                    previous = FarmHarvestState.ReadGuid(package);
                    shepherd = FarmHarvestState.ReadGuid(package);
                    previousRevision = package.ReadLong();
                    previousTime = package.ReadLong();
                    package.ReadZDOID();
                    if (package.GetPos() != package.Size()) return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            // A prior holder is released only if its record exists and has moved past the stored
            // point. Example: stored revision 4 with deadline T. Record revision 5 releases it.
            // Revision 4 releases it only once the current ticks exceed T. Revision 3 refuses.
            if (previous != Guid.Empty)
            {
                var old = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(post.GetPosition(), previous));
                if (old == null || old.Revision < previousRevision
                    || (old.Revision == previousRevision && ZNet.instance.GetTime().Ticks <= previousTime))
                    return false;
                previous = Guid.Empty;
            }
            // A shepherd starting again yields when a live worker in either of the first two slots
            // has a request whose inventory is not open and whose record could take a turn.
            if (command.Action == FarmHarvestNetwork.Action.Start && shepherd == state.Worker
                && FarmRoster.Read(post, out FarmRoster.Record roster))
                for (int s = 0; s < 2; s++)
                {
                    var mind = roster.Slots[s];
                    var other = FarmRoster.Worker(post, roster, s);
                    // A missing health value reads as 60, so only a stored value of zero or below
                    // counts as dead.
                    if (other == null || other.GetFloat(ZDOVars.s_health, 60f) <= 0f
                        || mind.Request == Guid.Empty || mind.Request == state.Worker) continue;
                    var take = FarmRecoveryRecord.Find(post.GetPosition(), mind.Request);
                    if (!FarmWorkerInventory.IsOpen(take, ZNet.instance.GetTime().Ticks)
                        && CanTakeTurn(FarmRecoveryRecord.Read(take))) return false;
                }
            if (command.Action == FarmHarvestNetwork.Action.Start)
            {
                // Start refuses without writing if the settings cannot be read or the census is
                // not Ok.
                if (!FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings", null), out FarmSettings settings)) return false;
                var census = FarmCensus.Scan(post);
                if (census.Status != FarmCensus.ScanStatus.Ok) return false;
                // Latched counts are reused while the settings revision is unchanged.
                bool same = allowance.GetLong("settings", -1L) == settings.Revision;
                // A new settings revision passes false as the previous latch for all four species.
                // Lox uses LoxRoom instead of Room.
                command.SharedBoars = FarmHarvestRules.Latch(same && allowance.GetBool("boars", false),
                    census.Counts.BoarAdults, FarmHarvestRules.Reachable(settings.BoarStart, census.Counts.BoarAdults,
                        FarmHarvestRules.Room(census.Counts, settings.Ceiling)), census.Counts.BoarNamedAdults, settings.BoarKeep);
                command.SharedWolves = FarmHarvestRules.Latch(same && allowance.GetBool("wolves", false),
                    census.Counts.WolfAdults, FarmHarvestRules.Reachable(settings.WolfStart, census.Counts.WolfAdults,
                        FarmHarvestRules.Room(census.Counts, settings.Ceiling)), census.Counts.WolfNamedAdults, settings.WolfKeep);
                allowance.Set("boars", command.SharedBoars);
                allowance.Set("wolves", command.SharedWolves);
                command.SharedLox = FarmHarvestRules.Latch(same && allowance.GetBool("lox", false),
                    census.Counts.LoxAdults,
                    FarmHarvestRules.Reachable(settings.LoxStart, census.Counts.LoxAdults,
                        FarmHarvestRules.LoxRoom(census.Counts, settings.Ceiling)), census.Counts.LoxNamedAdults,
                    settings.LoxKeep);
                allowance.Set("lox", command.SharedLox);
                command.SharedDeer = FarmHarvestRules.Latch(same && allowance.GetBool("deer", false),
                    census.Counts.DeerAdults,
                    FarmHarvestRules.Reachable(settings.DeerStart, census.Counts.DeerAdults,
                        FarmHarvestRules.Room(census.Counts, settings.Ceiling)), census.Counts.DeerNamedAdults,
                    settings.DeerKeep);
                allowance.Set("deer", command.SharedDeer);
                allowance.Set("settings", settings.Revision);
                // Start makes the requesting worker the shepherd written below.
                shepherd = state.Worker;
            }
            // Only Start and Capture set the worker as holder; any other action writes an empty
            // Guid, which clears the holder.
            bool capture = command.Action == FarmHarvestNetwork.Action.Start ||
                           command.Action == FarmHarvestNetwork.Action.Capture;
            var p = new ZPackage(); p.Write(1); p.Write((capture ? state.Worker : Guid.Empty).ToByteArray()); p.Write(shepherd.ToByteArray());
            p.Write(state.Revision); p.Write(command.Until);
            // A target is recorded only for Capture.
            p.Write(command.Action == FarmHarvestNetwork.Action.Capture ? state.Target : ZDOID.None);
            allowance.Set(Key, p.GetArray());
            return true;
        }

        internal static bool Active(FarmHarvestState.Step phase)
        {
            // Ready and Carrying are not active phases, so Claims leaves those records out.
            return phase == FarmHarvestState.Step.Selecting || phase == FarmHarvestState.Step.Approaching
                || phase == FarmHarvestState.Step.Casting || phase == FarmHarvestState.Step.Rolling
                || phase == FarmHarvestState.Step.Captured;
        }

        internal static bool CanTakeTurn(FarmHarvestState state)
        {
            // The && binds tighter than ||, so Carrying qualifies only with HarvestMore, while
            // Ready qualifies on its own.
            return state != null && !FarmSpiritTravel.StorageIdle(state) && string.IsNullOrEmpty(state.Reason) &&
                (state.Phase == FarmHarvestState.Step.Ready ||
                 state.Phase == FarmHarvestState.Step.Carrying && state.HarvestMore);
        }

        /// <summary>Every marked worker's record; a live worker must have one.</summary>
        internal static bool Claims(ZDO post, out FarmHarvestState[] claims)
        {
            claims = null;
            if (!FarmRoster.Read(post, out FarmRoster.Record roster)) return false;
            var actives = new List<FarmHarvestState>();
            for (int s = 0; s < roster.Slots.Length; s++)
            {
                var worker = FarmRoster.Worker(post, roster, s);
                var request = roster.Slots[s].Request;
                // Dead workers, missing workers and slots without a request are skipped.
                if (worker == null || worker.GetFloat(ZDOVars.s_health, 60f) <= 0f || request == Guid.Empty) continue;
                var claim = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(post.GetPosition(), request));
                // A live requester with no readable record fails the whole call.
                if (claim == null) return false;
                if (Active(claim.Phase)) actives.Add(claim);
            }
            // May be empty while still returning true.
            claims = actives.ToArray();
            return true;
        }

        internal static bool MaySelect(int adults, int keep, int named, int reserved)
        {
            // Example: adults 5, keep 2, named 3, reserved 1 gives 4 > 3, so true; reserved 2
            // gives 3 > 3, so false.
            return adults - reserved > Math.Max(keep, named);
        }
    }
}
