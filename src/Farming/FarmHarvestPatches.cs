/*
 * Stops captured animals from producing drops and refuses container requests on containers a
 * worker is changing or has prepared. Start installs Harmony prefixes on three drop paths and on
 * up to three container RPCs; a prefix that returns false skips the game's own method. Captured is
 * the shared test: the animal's ZDO holds a non-empty string under CapturedKey. FarmHarvestRules
 * holds the pure arithmetic for thresholds, room and species order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>Suppresses the native drops of captured animals and blocks container requests on
/// containers that the worker is changing or has prepared.</summary>
internal static class FarmHarvestPatches
{
    internal const string AnimalKey = "fenvelor.harvest.animal.v1";
    internal const string CapturedKey = "fenvelor.harvest.captured.v1";
    private static Harmony harmony;
    internal static bool Ready { get; private set; }

    internal static void Start()
    {
        // If any lookup or patch throws, Stop removes the patches already applied, so Ready
        // becomes true only after every step here completes.
        try
        {
            harmony = new Harmony("com.calnotro.fenvelor.harvest");
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
                new HarmonyMethod(typeof(FarmHarvestPatches), nameof(Generate)));
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"),
                new HarmonyMethod(typeof(FarmHarvestPatches), nameof(DeathDrops)));
            harmony.Patch(AccessTools.Method(typeof(Ragdoll), nameof(Ragdoll.SaveLootList)),
                new HarmonyMethod(typeof(FarmHarvestPatches), nameof(RagdollDrops)));
            foreach (string name in new[] { "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack" })
            {
                MethodInfo method = AccessTools.Method(typeof(Container), name);
                if (method != null)
                    harmony.Patch(method, new HarmonyMethod(typeof(FarmHarvestPatches),
                        nameof(ContainerRequest)));
            }
            Ready = true;
        }
        catch (Exception error)
        {
            Stop();
            Jotunn.Logger.LogError("Fenvelor harvest patches disabled: " + error);
        }
    }

    internal static bool Captured(CharacterDrop drop)
    {
        ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
        return view && view.IsValid() &&
               !string.IsNullOrEmpty(view.GetZDO().GetString(CapturedKey, ""));
    }

    private static bool Generate(CharacterDrop __instance,
        ref List<KeyValuePair<GameObject, int>> __result)
    {
        // For captured animals the empty list replaces the result and the original method is
        // skipped.
        if (!Captured(__instance)) return true;
        __result = new List<KeyValuePair<GameObject, int>>();
        return false;
    }

    private static bool DeathDrops(CharacterDrop __instance) => !Captured(__instance);

    private static bool RagdollDrops(CharacterDrop __0) => !Captured(__0);

    private static bool ContainerRequest(Container __instance)
    {
        // Containers in the mutating set are refused first, even without a network view; otherwise
        // a request is refused only when the view is valid and its ZDO is marked prepared.
        if (FarmHarvestWork.Mutating.Contains(__instance)) return false;
        ZNetView view = __instance ? __instance.GetComponent<ZNetView>() : null;
        return !view || !view.IsValid() || !WorkerResources.Prepared(view.GetZDO());
    }

    internal static void Stop()
    {
        Ready = false;
        harmony?.UnpatchSelf();
        harmony = null;
    }
}

internal static class FarmHarvestRules
{
    /// <summary>
    /// Starting needs adults &gt;= start, but once active it continues while adults exceed both
    /// keep and namedAdults. Example with start 6, keep 2, named 1: inactive with 5 adults gives
    /// false and with 6 gives true; active with 3 gives true and with 2 gives false.
    /// </summary>
    internal static bool Latch(bool active, int adults, int start, int namedAdults, int keep = 0)
        => adults > Math.Max(keep, namedAdults) && (active || adults >= start);

    /// <summary>
    /// Negative room counts as zero: start 6, adults 3, room 2 gives 5; room -4 gives 3.
    /// </summary>
    internal static int Reachable(int start, int adults, int room)
        => Math.Min(start, adults + Math.Max(0, room));

    /// <summary>Remaining room under the farm's ceiling.</summary>
    internal static int Room(FarmCounts counts, int ceiling) => ceiling - counts.Total;

    /// <summary>
    /// Example: ceiling 20 and total 10 give room 10; 8 Lox adults, 2 babies and 1 pregnant leave
    /// 4, so the result is 4.
    /// </summary>
    internal static int LoxRoom(FarmCounts counts, int ceiling)
        => Math.Min(Room(counts, ceiling), 15 - counts.LoxAdults - counts.LoxBabies -
                                          counts.LoxPregnant);

    /// <summary>
    /// Returns 2 when wolves are enabled and eligible and either no boar can be taken or wolfNext
    /// is set; otherwise 1 for a takeable boar, else 0.
    /// </summary>
    internal static int Choose(bool boars, bool wolves, int boarEligible, int wolfEligible,
        bool wolfNext)
    {
        bool canB = boars && boarEligible > 0;
        if (wolves && wolfEligible > 0 && (!canB || wolfNext)) return 2;
        return canB ? 1 : 0;
    }

    /// <summary>
    /// Deer give 4 when enabled and eligible and either deerNext is set or Choose returned 0.
    /// </summary>
    internal static int ChooseSpecies(bool boars, bool wolves, bool deer,
        int boarEligible, int wolfEligible, int deerEligible, bool wolfNext, bool deerNext)
    {
        int choice = Choose(boars, wolves, boarEligible, wolfEligible, wolfNext);
        return deer && deerEligible > 0 && (deerNext || choice == 0) ? 4 : choice;
    }

    /// <summary>Only tamed, unnamed adults may be harvested.</summary>
    internal static bool MayHarvest(bool adult, bool tamed, bool named)
        => adult && tamed && !named;

}
