/*
 * Installs Harmony prefixes that block Pickable picking and respawning while WorkerResources
 * reports the object's ZDO as prepared. A prefix/postfix pair around Plant.Grow copies two custom
 * ZDO strings from the growing plant onto the object Grow returns. If any patch fails, Stop
 * removes whatever was applied, Ready stays false and the error is logged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Planting {
    internal static class PlantHarvestPatches {
        private static Harmony harmony;
        internal static bool Ready { get; private set; }
        internal static void Start() {
            try {
                harmony = new Harmony("com.calnotro.fenvelor.plant.harvest");
                harmony.Patch(AccessTools.Method(typeof(Pickable), "RPC_Pick", new[] {
                    typeof(long), typeof(int)
                }), prefix: new HarmonyMethod(
                    typeof(PlantHarvestPatches), "Pick"));
                harmony.Patch(AccessTools.Method(typeof(Pickable), "UpdateRespawn"),
                    prefix: new HarmonyMethod(typeof(PlantHarvestPatches), "Respawn"));
                harmony.Patch(AccessTools.Method(typeof(Plant), "Grow"),
                    prefix: new HarmonyMethod(typeof(PlantHarvestPatches), "BeforeGrow"),
                    postfix: new HarmonyMethod(typeof(PlantHarvestPatches), "AfterGrow"));
                Ready = true;
            } catch (Exception ex) {
                Stop();
                Jotunn.Logger.LogError("Fenvelor plant harvest guards disabled: " + ex);
            }
        }
        /// <summary>
        /// A false return skips the original method, and that happens only for a valid view whose
        /// ZDO is prepared. A missing component or invalid view lets the original run.
        /// </summary>
        internal static bool Pick(Pickable __instance) {
            var view = __instance ? __instance.GetComponent<ZNetView>() : null;
            return !view || !view.IsValid() || !Farming.WorkerResources.Prepared(view.GetZDO());
        }
        internal static bool Respawn(Pickable __instance) { return Pick(__instance); }
        /// <summary>
        /// Captures the values only on the owner. __state stays null when both strings are empty,
        /// so AfterGrow then does nothing.
        /// </summary>
        internal static void BeforeGrow(Plant __instance, out string[] __state) {
            __state = null;
            var view = __instance ? __instance.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            string created = zdo.GetString("fenvelor.plant.created.v1", "");
            string target = zdo.GetString("fenvelor.plant.target.v1", "");
            if (!string.IsNullOrEmpty(created) || !string.IsNullOrEmpty(target))
                __state = new[] { created, target };
        }
        /// <summary>
        /// __result is the object Grow returned. Only non-empty values are written, and only by the
        /// owner of that new object.
        /// </summary>
        internal static void AfterGrow(GameObject __result, string[] __state) {
            if (!__result || __state == null || __state.Length != 2) return;
            var view = __result.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (!string.IsNullOrEmpty(__state[0]))
                zdo.Set("fenvelor.plant.created.v1", __state[0]);
            if (!string.IsNullOrEmpty(__state[1]))
                zdo.Set("fenvelor.plant.target.v1", __state[1]);
        }
        /// <summary>
        /// Can be called more than once; a null harmony is skipped.
        /// </summary>
        internal static void Stop() {
            Ready = false;
            harmony?.UnpatchSelf();
            harmony = null;
        }
    }
}
