/*
 * Harmony patches that give adult farm animals an extra, desaturated level look and a third HUD
 * star at level 4. StartPatches installs a prefix on LevelEffects.Start, which runs Setup, and a
 * postfix on EnemyHud.UpdateHuds, which runs Hud; StopPatches removes both. Setup pads the level
 * list to two entries and appends a third built from the second. Hud keeps a per-HUD cache, clones
 * the single-star element into a third star for level-4 characters, and positions it with
 * AlignThird.
 */
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Farming
{
    internal static class FarmBoarVisuals
    {
        private static Harmony patches;
        /// <summary>
        /// Keyed weakly on HUD data, so a cached lookup is dropped once its HUD entry is collected
        /// rather than growing across spawns.
        /// </summary>
        private static readonly ConditionalWeakTable<EnemyHud.HudData, HudLookup> lookups = new ConditionalWeakTable<EnemyHud.HudData, HudLookup>();
        /// <summary>
        /// The Resolved and Searched flags record that a lookup already ran, so a missing ZNetView
        /// or a missing star child is not searched for again every frame.
        /// </summary>
        private sealed class HudLookup { internal bool Resolved; internal bool Searched; internal ZNetView View; internal Transform Third; }

        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.boar.levels");
            // As a prefix, Setup edits m_levelSetups before Start reads it.
            patches.Patch(AccessTools.Method(typeof(LevelEffects), nameof(LevelEffects.Start)), prefix: new HarmonyMethod(typeof(FarmBoarVisuals), nameof(Setup)));
            patches.Patch(AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds)), postfix: new HarmonyMethod(typeof(FarmBoarVisuals), nameof(Hud)));
        }

        internal static void StopPatches()
        {
            patches?.UnpatchSelf();
            patches = null;
        }

        private static void Setup(LevelEffects __instance)
        {
            var character = __instance.GetComponentInParent<Character>(true);
            var view = character ? character.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !FarmBreedingArea.IsAdult(view.GetZDO())) return;
            // Only lists of one or two entries are extended, so every patched list ends with
            // exactly three.
            if (__instance.m_levelSetups.Count > 2 || __instance.m_levelSetups.Count == 0) return;
            while (__instance.m_levelSetups.Count < 2) __instance.m_levelSetups.Add(__instance.m_levelSetups[0]);
            var pair = __instance.m_levelSetups[1];
            __instance.m_levelSetups.Add(new LevelEffects.LevelSetup
            {
                m_scale = pair.m_scale * (view.GetZDO().GetPrefab() == "Lox".GetStableHashCode() ? 1f : 1.1f),
                m_hue = pair.m_hue, m_saturation = -0.65f, m_value = -0.08f,
                m_setEmissiveColor = pair.m_setEmissiveColor, m_emissiveColor = pair.m_emissiveColor, m_enableObject = pair.m_enableObject
            });
        }

        private static void Hud(EnemyHud __instance)
        {
            foreach (var entry in __instance.m_huds)
            {
                Character character = entry.Key;
                EnemyHud.HudData hud = entry.Value;
                if (!character) continue;
                HudLookup lookup = lookups.GetValue(hud, _ => new HudLookup());
                if (!lookup.Resolved)
                {
                    lookup.View = character.GetComponent<ZNetView>();
                    lookup.Resolved = true;
                }
                ZNetView view = lookup.View;
                if (!view || !view.IsValid() || !FarmAnimalTiming.Supported(view.GetZDO()) || !hud.m_level2 || !hud.m_level3) continue;
                if (!lookup.Searched)
                {
                    lookup.Third = hud.m_level2.parent.Find("Fenvelor third star");
                    lookup.Searched = true;
                }
                Transform third = lookup.Third;
                // Level 4 is the level that gets three stars.
                bool matriarch = character.GetLevel() == 4;
                if (matriarch && !third)
                {
                    RectTransform copy = UnityEngine.Object.Instantiate(hud.m_level2, hud.m_level2.parent);
                    copy.name = "Fenvelor third star";
                    lookup.Third = (Transform)copy;
                    third = lookup.Third;
                }
                // Non-level-4 characters have any existing third star hidden.
                if (third) third.gameObject.SetActive(matriarch);
                if (!matriarch) continue;
                AlignThird(hud.m_level2, hud.m_level3, (RectTransform)third);
                // The two-star group plus the cloned star together show three stars.
                hud.m_level2.gameObject.SetActive(false);
                hud.m_level3.gameObject.SetActive(true);
            }
        }

        internal static void AlignThird(RectTransform single, RectTransform pair, RectTransform third)
        {
            // When either star group lacks the expected children, the third star keeps its current
            // position.
            if (pair.childCount < 2 || single.childCount < 1) return;
            Transform first = pair.GetChild(0), second = pair.GetChild(1);
            // Places the star one spacing past the second. With stars at x 0 and 10 the target is
            // 20; the single star's child offset is subtracted in world space so the cloned child
            // lands on 20.
            third.position = second.position + (second.position - first.position) - third.TransformVector(single.GetChild(0).localPosition);
        }
    }
}
