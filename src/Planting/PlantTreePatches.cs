/*
 * Protects trees, logs and destructibles that a planting job has claimed, and caches wood
 * progression gates per prefab. PlantTreeGate derives a gate from a prefab's drop names and
 * empties its cache whenever ZNetScene.instance changes. PlantTreePatches installs Harmony
 * prefixes on damage, destroy, drop and impact methods that skip the original method for reserved
 * objects. It also installs Awake postfixes that attach suspension to logs, tree prefabs and
 * reserved objects. Ready becomes true only after every patch applies, and any failure undoes all
 * of them.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Planting
{
    internal static class PlantTreeGate
    {
        private static readonly System.Collections.Generic.Dictionary<int, Progression.Gate?> byPrefab =
            new System.Collections.Generic.Dictionary<int, Progression.Gate?>();
        private static ZNetScene scene;
        /// <summary>
        /// Null results are cached too. A hash with no prefab, or a prefab with no gate, is not
        /// looked up again until the scene instance changes.
        /// </summary>
        internal static Progression.Gate? Of(int prefabHash)
        {
            if (scene != ZNetScene.instance) { byPrefab.Clear(); scene = ZNetScene.instance; }
            if (byPrefab.TryGetValue(prefabHash, out Progression.Gate? known)) return known;
            GameObject prefab = scene ? scene.GetPrefab(prefabHash) : null;
            if (prefab)
            {
                var names = new System.Collections.Generic.List<string>();
                PlantTreeWork.DropNames(prefab, names);
                known = Progression.WorkGates.Wood(names);
            }
            byPrefab[prefabHash] = known;
            return known;
        }
        internal static string Name(int prefabHash)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            // Used as the label when there is no scene or the hash has no prefab.
            return prefab ? prefab.name : "Wild tree";
        }
    }

    internal static class PlantTreePatches
    {
        private static Harmony harmony;
        internal static bool Ready { get; private set; }
        internal static void Start()
        {
            try
            {
                harmony = new Harmony("com.calnotro.fenvelor.planttrees");
                // Each of the three component types gets a prefix on RPC_Damage and a postfix on
                // Awake.
                foreach (Type type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(Destructible) })
                {
                    harmony.Patch(AccessTools.Method(type, "RPC_Damage"),
                        prefix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Damage)));
                    harmony.Patch(AccessTools.Method(type, "Awake"),
                        postfix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Awake)));
                }
                harmony.Patch(AccessTools.Method(typeof(TreeLog), "Destroy"),
                    prefix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Damage)));
                harmony.Patch(AccessTools.Method(typeof(Destructible), "Destroy"),
                    prefix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Damage)));
                harmony.Patch(AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed"),
                    prefix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Damage)));
                harmony.Patch(AccessTools.Method(typeof(ImpactEffect), "OnCollisionEnter"),
                    prefix: new HarmonyMethod(typeof(PlantTreePatches), nameof(Damage)));
                // This is only reached after every patch succeeds. If any patch throws, Stop
                // removes the patches already applied and also stops PlantTreeOutline.
                Ready = true;
            }
            catch (Exception e) { Stop(); Jotunn.Logger.LogError("Plant tree adapter disabled: " + e); }
        }
        /// <summary>
        /// True when the object's valid ZDO has a non-empty tree operation or consumed marker. A
        /// null target or an invalid view gives false.
        /// </summary>
        internal static bool Reserved(GameObject target)
        {
            ZNetView view = target ? target.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && (!string.IsNullOrEmpty(view.GetZDO().GetString("fenvelor.tree.operation.v1", "")) ||
                !string.IsNullOrEmpty(view.GetZDO().GetString("fenvelor.tree.consumed.v1", "")));
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original method. Damage, destruction,
        /// destroy drops and collision impacts therefore have no effect on reserved objects.
        /// </summary>
        private static bool Damage(Component __instance) { return !Reserved(__instance.gameObject); }
        private static void Awake(Component __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid() && (__instance is TreeLog || PlantTreeWork.IsTreePrefab(__instance.gameObject)
                || Reserved(__instance.gameObject)))
                PlantTreeSuspension.Attach(__instance.gameObject);
        }
        internal static void Stop()
        {
            // Works even when Start never created the Harmony instance, because of the
            // null-conditional call.
            Ready = false; harmony?.UnpatchSelf(); harmony = null; PlantTreeOutline.Stop();
        }
    }
}
