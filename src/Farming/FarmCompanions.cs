/*
 * Adds a second spirit worker to a farm post when the roster has room for two and only the first
 * worker is alive. Ensure runs only for the post's owner and picks a token for slot 1. It then
 * looks near the post for a spirit that already has that token and the farm identity, and adopts
 * it if there is exactly one. If there is none and the slot is vacant, it reserves the slot,
 * spawns a spirit, tags it and records it as summoned. GrantedKey stops further attempts until
 * capacity drops below two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Planting;
using UnityEngine;

namespace Fenvelor.Farming;
internal static class FarmCompanions {
    internal const string GrantedKey = "fenvelor.farm.companion.granted.v1";
    /// <summary>
    /// Applies TreeToken twice to the first worker's request, so the same first request always
    /// gives the same companion token and a later call can find a spirit spawned earlier.
    /// </summary>
    internal static Guid Token(Guid first) {
        return PlantTwins.TreeToken(PlantTwins.TreeToken(first));
    }
    /// <summary>
    /// True only for a post that is not planting, has capacity exactly two, has no grant recorded
    /// and has exactly one living worker.
    /// </summary>
    internal static bool Joining(ZDO post) {
        return post != null && !WorkerContext.IsPlanting(post) &&
               FarmRoster.Capacity(post) == 2 && !post.GetBool(GrantedKey) &&
               FarmRoster.Living(post) == 1;
    }
    internal static void Ensure(FarmPost component) {
        if (!component || component.IsPlanting || !component.IsOwner ||
            !ZNet.instance || !ZNetScene.instance) return;
        ZDO post = component.GetComponent<ZNetView>().GetZDO();
        if (!FarmRoster.Read(post, out FarmRoster.Record r) ||
            !FarmStorage.Identity(post, "fenvelor.identity.v1", out Guid farm)) return;
        // Dropping below two clears the grant, so a later return to two runs the whole process
        // again.
        if (FarmRoster.Capacity(post) < 2) {
            if (post.GetBool(GrantedKey)) post.Set(GrantedKey, false);
            return;
        }
        if (post.GetBool(GrantedKey)) return;
        ZDO first = FarmRoster.Worker(post, r, 0);
        // A missing or dead first worker, or an incomplete census within 40 units, defers the
        // attempt; the duplicate search below needs the full list.
        if (first == null || first.GetFloat(ZDOVars.s_health, 60f) <= 0 ||
            FarmCensus.Collect(post.GetPosition(), 40f,
                out List<ZDO> id) != FarmCensus.Status.Complete) return;
        FarmSpiritState state = r.Slots[1];
        ZDO joined = FarmRoster.Worker(post, r, 1);
        if (joined != null && joined.GetFloat(ZDOVars.s_health, 60f) > 0) {
            post.Set(GrantedKey, true);
            return;
        }
        // A reserved slot reuses its saved request, an empty slot derives the token from slot 0 so
        // retries agree, and any other stage gets a fresh Guid.
        bool retry = state.Status == FarmSpiritState.Stage.Reserved;
        Guid token = retry ? state.Request :
            state.Status == FarmSpiritState.Stage.None ? Token(r.Slots[0].Request) :
            Guid.NewGuid();
        const string prefabName = "Fenvelor_Spirit";
        ZDO[] ids = id.Where(z => z != null && z.IsValid() &&
            z.GetPrefab() == prefabName.GetStableHashCode() &&
            z.GetString("fenvelor.spirit.token") == token.ToString("N") &&
            z.GetString("fenvelor.spirit.farm") == farm.ToString("N"))
            .ToArray();
        // Two or more matching spirits are ambiguous, so nothing is written.
        if (ids.Length > 1) return;
        FarmSpiritState named = new() {
            Request = token, Player = r.Slots[0].Player,
            Status = FarmSpiritState.Stage.Summoned
        };
        if (ids.Length == 1) {
            FarmRoster.Write(post, 1, named, ids[0].m_uid);
            post.Set(GrantedKey, true);
            return;
        }
        // A reservation with no matching spirit stays as it is; this path spawns only for a
        // vacant, unreserved slot.
        if (retry || !FarmRoster.Vacant(post, r, 1)) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (!prefab) return;
        // The reservation is saved before Instantiate, with Until at DateTime.MaxValue, so a
        // failure after this point leaves slot 1 reserved under this token and later calls only
        // adopt.
        FarmRoster.Write(post, 1, new FarmSpiritState {
            Request = token, Player = named.Player,
            Status = FarmSpiritState.Stage.Reserved,
            Until = DateTime.MaxValue.Ticks
        }, ZDOID.None);
        try {
            Vector3 place = component.transform.position -
                            component.transform.right * 1.1f + Vector3.up * 1.2f;
            GameObject live = UnityEngine.Object.Instantiate(prefab, place,
                component.transform.rotation);
            ZNetView view = live.GetComponent<ZNetView>();
            Character body = live.GetComponent<Character>();
            if (!view || !view.IsValid() || !view.IsOwner() || !body)
                throw new InvalidOperationException(
                    "Companion creation outcome unavailable");
            ZDO made = view.GetZDO();
            made.Set("fenvelor.spirit.farm", farm.ToString("N"));
            made.Set("fenvelor.spirit.token", token.ToString("N"));
            made.Set("fenvelor.spirit.anchor", post.GetPosition());
            body.SetTamed(true);
            body.SetMaxHealth(60f);
            body.SetHealth(60f);
            FarmRoster.Write(post, 1, named, made.m_uid);
            post.Set(GrantedKey, true);
            Jotunn.Logger.LogInfo(
                "Fenvelor farm companion joined " + farm + "; token=" + token);
        } catch (Exception e) {
            Jotunn.Logger.LogError(
                "Farm companion creation paused; saved reservation retained: " + e);
        }
    }
}
