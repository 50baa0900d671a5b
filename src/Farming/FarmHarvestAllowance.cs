/*
 * Keeps one persistent network object per farm. It decides whose turn it is to harvest among the
 * farm's spirit workers and latches which species may be harvested. Register builds a bare prefab.
 * FindOrCreate finds or makes the object beside the post, and Handoff passes a client-owned one to
 * the server. On the server, Enter reads the packed reservation, releases stale owners and may
 * make a repeat selector give way to a ready companion. On Select it also recomputes the species
 * latches, and it writes a new record. Claims and CanTakeTurn read each worker's recovery record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Farming;
internal static class FarmHarvestAllowance {
    internal const string Prefab = "Fenvelor_FarmHarvestAllowance";
    private const string FarmKey = "fenvelor.farm.allowance.identity.v1";
    private const string Key = "fenvelor.farm.allowance.v1";
    /// <summary>
    /// Clones a pole and strips every child and every component except Transform and ZNetView,
    /// leaving a persistent object that only carries ZDO data.
    /// </summary>
    internal static void Register() {
        GameObject value = PrefabManager.Instance.CreateClonedPrefab(Prefab,
            "wood_pole");
        while (value.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(
            value.transform.GetChild(0).gameObject);
        foreach (Component part in value.GetComponents<Component>())
            if (part is not Transform && part is not ZNetView)
                UnityEngine.Object.DestroyImmediate(part);
        value.GetComponent<ZNetView>().m_persistent = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(value, false)); }
    /// <summary>
    /// Runs on the server only and looks within 2 units of the post for objects tagged with this
    /// farm. One match is returned; several, or a census that is not Ready, give null; none creates
    /// a new persistent ZDO at the post.
    /// </summary>
    internal static ZDO FindOrCreate(ZDO post, Guid farm) {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return null;
        List<ZDO> owned = new();
        if (FarmCensus.CollectPrefab(post.GetPosition(), 2f,
                Prefab.GetStableHashCode(), owned) != FarmCensus.State.Ready) return null;
        ZDO[] match = owned.Where(z => z != null && z.IsValid() &&
            z.GetString(FarmKey) == farm.ToString("N")).ToArray();
        if (match.Length > 0) return match.Length == 1 ? match[0] : null;
        ZDO created = ZDOMan.instance.CreateNewZDO(post.GetPosition(),
            Prefab.GetStableHashCode());
        created.SetPrefab(Prefab.GetStableHashCode());
        created.Persistent = true;
        created.Set(FarmKey, farm.ToString("N"));
        return created; }
    /// <summary>
    /// Does nothing unless the local peer owns the object, its prefab and farm tag match, and a
    /// server id is given. The ZDO is force-sent before the owner changes, so the server has its
    /// data.
    /// </summary>
    internal static void Handoff(ZDOID id, long server, Guid farm) {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo == null || zdo.GetPrefab() != Prefab.GetStableHashCode() ||
            zdo.GetOwner() != ZNet.GetUID() || zdo.GetString(FarmKey) != farm.ToString("N") ||
            server == 0) return;
        ZDOMan.instance.ForceSendZDO(server, id);
        zdo.SetOwner(server); }
    internal static bool Enter(ZDO allowance, ZDO post, ZDO record,
        FarmHarvestState state, FarmHarvestNetwork.Command command) {
        if (allowance == null || allowance.GetOwner() != ZNet.GetUID() ||
            !ZNet.instance.IsServer()) return false;
        Guid owner = Guid.Empty;
        Guid holder = Guid.Empty;
        long revision = 0;
        long until = 0;
        // Layout: version int 1, owner Guid, holder Guid, revision long, until ticks, target
        // ZDOID. A wrong version, trailing bytes or a read exception reject the command; a missing
        // array leaves every field empty.
        byte[] value = allowance.GetByteArray(Key);
        if (value != null) try {
            ZPackage package = new(value);
            if (package.ReadInt() != 1) return false;
            owner = FarmHarvestState.ReadGuid(package);
            holder = FarmHarvestState.ReadGuid(package);
            revision = package.ReadLong();
            until = package.ReadLong();
            package.ReadZDOID();
            if (package.GetPos() != package.Size()) return false;
        } catch (Exception) {
            return false;
        }
        // An owner blocks others until its recovery record has a newer revision, or the same
        // revision once Until has passed; a missing record also blocks.
        if (owner != Guid.Empty) {
            FarmHarvestState replacement = FarmRecoveryRecord.Read(
                FarmRecoveryRecord.Find(post.GetPosition(), owner));
            if (replacement == null || replacement.Revision < revision ||
                (replacement.Revision == revision &&
                 ZNet.instance.GetTime().Ticks <= until)) return false;
            owner = Guid.Empty;
        }
        // A worker that selects again gives way if another living companion with its own request
        // is not in its inventory and could take a turn.
        if (command.Action == FarmHarvestNetwork.Action.Select &&
            holder == state.Worker &&
            FarmRoster.Read(post, out FarmRoster.Record roster)) {
            for (int slot = 0; slot < 2; slot++) {
                FarmSpiritState named = roster.Slots[slot];
                ZDO companion = FarmRoster.Worker(post, roster, slot);
                if (companion == null || companion.GetFloat(ZDOVars.s_health, 60f) <= 0 ||
                    named.Request == Guid.Empty || named.Request == state.Worker) continue;
                ZDO owned = FarmRecoveryRecord.Find(post.GetPosition(), named.Request);
                if (!FarmWorkerInventory.IsOpen(owned, ZNet.instance.GetTime().Ticks) &&
                    CanTakeTurn(FarmRecoveryRecord.Read(owned))) return false;
            }
        }
        // Stored flags go to Latch only if the stored settings revision equals the current one;
        // otherwise each species is judged from current counts alone.
        if (command.Action == FarmHarvestNetwork.Action.Select) {
            if (!FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings"),
                    out FarmSettings settings)) return false;
            FarmCensus.Snapshot snapshot = FarmCensus.Scan(post);
            if (snapshot.Status != FarmCensus.State.Ready) return false;
            bool sameLedger = allowance.GetLong("settings", -1) == settings.Revision;
            int room = FarmHarvestRules.Room(snapshot.Counts, settings.Ceiling);
            command.SharedBoars = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("boars"), snapshot.Counts.BoarAdults,
                FarmHarvestRules.Reachable(settings.BoarStart,
                    snapshot.Counts.BoarAdults, room), snapshot.Counts.BoarNamedAdults,
                settings.BoarKeep);
            command.SharedWolves = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("wolves"), snapshot.Counts.WolfAdults,
                FarmHarvestRules.Reachable(settings.WolfStart,
                    snapshot.Counts.WolfAdults, room), snapshot.Counts.WolfNamedAdults,
                settings.WolfKeep);
            allowance.Set("boars", command.SharedBoars);
            allowance.Set("wolves", command.SharedWolves);
            command.SharedLox = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("lox"), snapshot.Counts.LoxAdults,
                FarmHarvestRules.Reachable(settings.LoxStart,
                    snapshot.Counts.LoxAdults,
                    FarmHarvestRules.LoxRoom(snapshot.Counts, settings.Ceiling)),
                snapshot.Counts.LoxNamedAdults, settings.LoxKeep);
            allowance.Set("lox", command.SharedLox);
            command.SharedDeer = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("deer"), snapshot.Counts.DeerAdults,
                FarmHarvestRules.Reachable(settings.DeerStart,
                    snapshot.Counts.DeerAdults, room), snapshot.Counts.DeerNamedAdults,
                settings.DeerKeep);
            allowance.Set("deer", command.SharedDeer);
            int layerRoom = FarmHarvestRules.Room(snapshot.Counts,
                settings.Ceiling);
            command.SharedHens = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("hens"), snapshot.Counts.HenAdults,
                FarmHarvestRules.Reachable(settings.HenStart,
                    snapshot.Counts.HenAdults, layerRoom),
                snapshot.Counts.HenNamedAdults, settings.HenKeep);
            command.SharedAsksvin = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("asksvin"), snapshot.Counts.AsksvinAdults,
                FarmHarvestRules.Reachable(settings.AsksvinStart,
                    snapshot.Counts.AsksvinAdults, layerRoom),
                snapshot.Counts.AsksvinNamedAdults, settings.AsksvinKeep);
            command.SharedMoose = FarmHarvestRules.Latch(sameLedger &&
                allowance.GetBool("moose"), snapshot.Counts.MooseAdults,
                FarmHarvestRules.Reachable(settings.MooseStart,
                    snapshot.Counts.MooseAdults, layerRoom),
                snapshot.Counts.MooseNamedAdults, settings.MooseKeep);
            allowance.Set("hens", command.SharedHens);
            allowance.Set("asksvin", command.SharedAsksvin);
            allowance.Set("moose", command.SharedMoose);
            // Stores the settings revision so the next Select can tell whether these latches still
            // apply.
            allowance.Set("settings", settings.Revision);
            holder = state.Worker; }
        // Only Select and Capture keep the worker as owner; other actions release it but keep the
        // holder, and only Capture stores the target.
        bool reserve = command.Action == FarmHarvestNetwork.Action.Select ||
            command.Action == FarmHarvestNetwork.Action.Capture;
        ZPackage made = new();
        made.Write(1);
        made.Write((reserve ? state.Worker : Guid.Empty).ToByteArray());
        made.Write(holder.ToByteArray());
        made.Write(state.Revision);
        made.Write(command.Until);
        made.Write(command.Action == FarmHarvestNetwork.Action.Capture
            ? state.Target : ZDOID.None);
        allowance.Set(Key, made.GetArray());
        return true; }
    /// <summary>
    /// These are the phases in which a worker holds an active harvest claim.
    /// </summary>
    internal static bool Active(FarmHarvestState.Step phase) { return
        phase is FarmHarvestState.Step.Selecting or
            FarmHarvestState.Step.Approaching or FarmHarvestState.Step.Casting or
            FarmHarvestState.Step.Rolling or FarmHarvestState.Step.Captured; }
    internal static bool CanTakeTurn(FarmHarvestState state) { return state != null &&
        !FarmSpiritTravel.StorageIdle(state) && string.IsNullOrEmpty(state.Reason) &&
        (state.Phase == FarmHarvestState.Step.Idle || (state.Phase ==
            FarmHarvestState.Step.Carrying && state.HarvestMore)); }
    /// <summary>
    /// Collects active claims from living workers that have a request. If any such worker has no
    /// readable recovery record, the call returns false with claims null, so callers never act on a
    /// partial list.
    /// </summary>
    internal static bool Claims(ZDO post, out FarmHarvestState[] claims) {
        claims = null;
        if (!FarmRoster.Read(post, out FarmRoster.Record roster)) return false;
        List<FarmHarvestState> active = new();
        for (int slot = 0; slot < roster.Slots.Length; slot++) {
            ZDO actor = FarmRoster.Worker(post, roster, slot);
            Guid request = roster.Slots[slot].Request;
            if (actor == null || actor.GetFloat(ZDOVars.s_health, 60f) <= 0 ||
                request == Guid.Empty) continue;
            FarmHarvestState owned = FarmRecoveryRecord.Read(
                FarmRecoveryRecord.Find(post.GetPosition(), request));
            if (owned == null) return false;
            if (Active(owned.Phase)) active.Add(owned);
        }
        claims = active.ToArray();
        return true;
    }

    /// <summary>
    /// Example: 6 adults, 1 reserved, keep 3, named 4 gives 5 &gt; 4, so selection is allowed; with
    /// 5 adults, 4 &gt; 4 fails.
    /// </summary>
    internal static bool MaySelect(int adults, int keep, int named, int reserved) {
        return adults - reserved > Math.Max(keep, named);
    }
}
