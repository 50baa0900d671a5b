/*
 * Turns the native deer prefab into a tameable, breeding animal once vanilla prefabs exist, and
 * decides on every AI tick whether each deer flees. Start hooks Register to the prefab event and
 * patches MonsterAI.UpdateAI with the BeforeUpdate prefix. Register clones a fawn and gathers the
 * foods, then Configure swaps the deer's Character and AnimalAI for boar-derived Humanoid and
 * MonsterAI and adds Tameable and Procreation. Ready gates the prefix, and Stop undoes the hook
 * and patch and clears Ready.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Fenvelor.Farming
{
    // Makes the native deer tameable: foods, breeding fawns that grow up, and calm inside a living Herdwarden's area.
    internal static class DeerRegistration
    {
        internal const string DeerName = "Deer";
        internal const string FawnName = "Fenvelor_Fawn";
        internal const float FawnScale = 0.55f;
        internal const float FawnHealth = 5f;
        internal const float PanicSeconds = 6f;
        internal static readonly string[] Foods = { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "Dandelion" };
        /// <summary>
        /// Compared in BeforeUpdate against the ZDO prefab hash, because the patched UpdateAI runs
        /// for every MonsterAI, not only deer.
        /// </summary>
        internal static readonly int DeerHash = "Deer".GetStableHashCode();
        /// <summary>
        /// Set only after Register succeeds or finds the deer already tameable; until then
        /// BeforeUpdate does nothing.
        /// </summary>
        internal static bool Ready;

        private static Harmony patches;
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            patches = new Harmony("com.calnotro.fenvelor.deer");
            patches.Patch(AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)), prefix: new HarmonyMethod(typeof(DeerRegistration), nameof(BeforeUpdate)));
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            patches?.UnpatchSelf();
            patches = null;
            Ready = false;
        }

        private static void Register()
        {
            // Unsubscribes before doing any work, so a later firing of the event cannot run the
            // conversion a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                var deer = PrefabManager.Instance.GetPrefab(DeerName);
                var boar = PrefabManager.Instance.GetPrefab("Boar");
                if (!deer || !boar) throw new InvalidOperationException("Native deer or boar prefab missing");
                // A deer that already has Tameable is treated as converted, so no second fawn
                // prefab is cloned.
                if (deer.GetComponent<Tameable>()) { Ready = true; return; }

                // The fawn is cloned before Configure runs, so it keeps the deer's flee-only
                // Character and AnimalAI and gets no Humanoid, Tameable or Procreation.
                var fawn = PrefabManager.Instance.CreateClonedPrefab(FawnName, deer);
                ConfigureFawn(fawn, deer);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(fawn, false));

                var foods = Foods.Select(name =>
                {
                    var food = PrefabManager.Instance.GetPrefab(name);
                    return food ? food.GetComponent<ItemDrop>() : null;
                }).ToArray();
                // Select keeps the order of Foods, so index i lines up both arrays; if only
                // Cloudberry is absent, the message names only Cloudberry.
                if (foods.Any(f => !f)) throw new InvalidOperationException("Deer food prefab missing: " + string.Join(", ", Foods.Where((n, i) => !foods[i])));
                Configure(deer, boar, fawn, foods);
                Ready = true;
                Jotunn.Logger.LogInfo($"Fenvelor deer registered: tameable with berries, mushrooms and dandelion, breeding fawns that grow up in {deer.GetComponent<Procreation>().m_pregnancyDuration} s of pregnancy and {fawn.GetComponent<Growup>().m_growTime} s of growth; calm inside a living Herdwarden's area.");
            }
            catch (Exception error) { Jotunn.Logger.LogError("Deer registration failed: " + error); }
        }

        internal static void Configure(GameObject deer, GameObject boar, GameObject fawn, ItemDrop[] foods)
        {
            var character = deer.GetComponent<Character>();
            var ai = deer.GetComponent<AnimalAI>();
            // Any exception here, including this one, is caught and logged by Register, and Ready
            // stays false.
            if (!character || !ai || deer.GetComponent<Humanoid>()) throw new InvalidOperationException("Deer prefab is not the vanilla flee-only deer");
            var humanoid = deer.AddComponent<Humanoid>();
            // Copy sets only fields declared on Humanoid itself, so the boar supplies those, the
            // equipment lists are emptied, and the Character-level fields come from the deer's own
            // Character below.
            Copy(boar.GetComponent<Humanoid>(), humanoid, typeof(Humanoid));
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            humanoid.m_unarmedWeapon = null;
            Copy(character, humanoid, typeof(Character));
            var monster = deer.AddComponent<MonsterAI>();
            // Base AI settings come from the deer's AnimalAI, and only the fields declared on
            // MonsterAI come from the boar.
            Copy(ai, monster, typeof(BaseAI));
            Copy(boar.GetComponent<MonsterAI>(), monster, typeof(MonsterAI));
            monster.m_consumeItems = foods.Where(f => f).ToList();
            monster.m_fleeIfNotAlerted = true;
            monster.m_fleeIfHurtWhenTargetCantBeReached = true;
            // These override boar values so the deer never hunts players or attacks player
            // objects.
            monster.m_fleeIfLowHealth = 0;
            monster.m_alertRange = 0;
            monster.m_enableHuntPlayer = false;
            monster.m_attackPlayerObjects = false;
            var tameable = deer.AddComponent<Tameable>();
            Copy(boar.GetComponent<Tameable>(), tameable, typeof(Tameable));
            tameable.m_commandable = false;
            tameable.m_startsTamed = false;
            tameable.m_saddleItem = null;
            tameable.m_randomStartingName = new List<string>();
            var breeding = deer.AddComponent<Procreation>();
            Copy(boar.GetComponent<Procreation>(), breeding, typeof(Procreation));
            breeding.m_offspring = fawn;
            breeding.m_maxCreatures = 5;
            breeding.m_minOffspringLevel = 0;
            // The old components are destroyed only after their fields have been copied; passing
            // true lets DestroyImmediate act on a prefab asset.
            UnityEngine.Object.DestroyImmediate(ai, true);
            UnityEngine.Object.DestroyImmediate(character, true);
        }

        internal static void ConfigureFawn(GameObject fawn, GameObject deer)
        {
            fawn.transform.localScale = Vector3.one * FawnScale;
            var character = fawn.GetComponent<Character>();
            character.m_name = "Fawn";
            character.m_health = FawnHealth;
            var drops = fawn.GetComponent<CharacterDrop>();
            // Without a CharacterDrop component, a killed fawn drops nothing.
            if (drops) UnityEngine.Object.DestroyImmediate(drops, true);
            var growup = fawn.AddComponent<Growup>();
            growup.m_growTime = 3000f;
            growup.m_inheritTame = true;
            // A grown fawn becomes the converted deer, and m_inheritTame passes on its tamed
            // state.
            growup.m_grownPrefab = deer;
            growup.m_altGrownPrefabs = new List<Growup.GrownEntry>();
        }

        private static void Copy(Component source, Component target, Type declaring)
        {
            // Because the flags are DeclaredOnly, inherited fields need their own call with the
            // base type. An absent source component makes GetValue throw, which Register then
            // logs.
            foreach (var field in declaring.GetFields(Declared)) field.SetValue(target, field.GetValue(source));
        }

        // A tamed deer never flees; a wild one flees while panicked or outside a living Herdwarden's area.
        internal static bool Flee(bool tamed, bool calmArea, bool panic)
        {
            // Tamed gives false. Wild, in a calm area and not panicking gives false. Wild and
            // outside any area gives true.
            return !tamed && (panic || !calmArea);
        }

        private static void BeforeUpdate(MonsterAI __instance)
        {
            var nview = __instance.m_nview;
            // Only the owner of the network object changes the flee flag.
            if (!Ready || !__instance.m_character || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (nview.GetZDO().GetPrefab() != DeerHash) return; // the flag is on the shared class, so isolate deer
            // Adds the per-deer panic holder lazily, the first time a deer is updated.
            var behaviour = __instance.GetComponent<DeerBehaviour>() ?? __instance.gameObject.AddComponent<DeerBehaviour>();
            if (__instance.IsAlerted())
            {
                // Alerted at Time.time 100, the deer panics until 106. Clearing the alert makes it
                // flee through m_fleeIfNotAlerted instead.
                behaviour.PanicUntil = Time.time + PanicSeconds;
                __instance.SetAlerted(false);
            }
            // Recomputed on every tick, so taming, leaving the area or the panic running out takes
            // effect on the next update.
            __instance.m_fleeIfNotAlerted = Flee(__instance.m_character.IsTamed(), FarmAnimalTiming.InLivingFarm(__instance.transform.position), Time.time < behaviour.PanicUntil);
        }
    }

    internal sealed class DeerBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Starts at 0, so a new deer is not panicking.
        /// </summary>
        internal float PanicUntil;
    }
}
