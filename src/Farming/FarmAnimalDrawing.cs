using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Farming
{
    // A tamed animal inside a farm and far from the camera stops casting shadows, and a boar's fangs are hidden.
    // An unridden farm lox's Animator culls its transform updates. All of it undoes the moment any of those
    // stop being true.
    internal sealed class FarmAnimalDrawer : MonoBehaviour
    {
        private void Update()
        {
            FarmAnimalDrawing.Step();
        }
    }

    internal static class FarmAnimalDrawing
    {
        private sealed class Entry
        {
            internal Character Animal;
            internal ZNetView View;
            internal Tameable Tame;
            internal bool Boar, Lox, Far, Distant, Culled;
            internal Renderer[] Renderers;
            internal ShadowCastingMode[] Shadows;
            internal bool[] Fangs, Hidden;
            internal AnimatorCullingMode Culling;
        }

        internal const float HideDistance = 27f, ShowDistance = 23f;
        /// <summary>
        /// Each animal is checked about twice a second, whatever the size of the herd.
        /// </summary>
        internal const float PassSeconds = 0.5f; // one rotating slice checks the whole herd within this
        private static readonly List<Entry> entries = new List<Entry>();
        private static int cursor;
        private static double credit;
        private static FarmAnimalDrawer drawer;
        private static Harmony patches;

        internal static void Start()
        {
            patches = new Harmony("com.calnotro.fenvelor.farm.drawing");
            // Both Start methods are patched; a Humanoid's Start would not otherwise reach the
            // Character postfix.
            patches.Patch(AccessTools.Method(typeof(Character), "Start"), postfix: new HarmonyMethod(typeof(FarmAnimalDrawing), "Started"));
            patches.Patch(AccessTools.Method(typeof(Humanoid), "Start"), postfix: new HarmonyMethod(typeof(FarmAnimalDrawing), "Started"));
        }

        internal static void Stop()
        {
            patches?.UnpatchSelf();
            patches = null;
            foreach (var entry in entries)
            {
                if (!entry.Animal) continue;
                // Undo before forgetting, or a mod disable leaves meadows shadowless until the animal reloads.
                if (entry.Distant) Near(entry);
                if (entry.Culled) Cull(entry, false);
            }
            entries.Clear();
            cursor = 0;
            credit = 0;
            if (drawer) UnityEngine.Object.Destroy(drawer.gameObject);
            drawer = null;
        }

        // 23->27 m is the hysteresis band; without it a whole pasture at the edge would re-enable its renderers
        // the instant the player took one step toward it.
        internal static bool Far(bool wasFar, float sqrDistance)
        {
            // Once far, an animal stays far until it is within 23 m. It only goes far beyond 27 m.
            return sqrDistance > (wasFar ? ShowDistance * ShowDistance : HideDistance * HideDistance);
        }

        internal static bool Distant(bool farmAnimal, bool far)
        {
            return farmAnimal && far;
        }

        internal static bool CullLox(bool lox, bool farmAnimal, bool ridden)
        {
            return lox && farmAnimal && !ridden;
        }

        internal static bool Fang(string name)
        {
            return name != null && name.StartsWith("Fangs ", StringComparison.Ordinal);
        }

        // A renderer whose shadows something else turned back on keeps its own setting; one still off gets
        // the captured value.
        internal static ShadowCastingMode Restored(ShadowCastingMode current, ShadowCastingMode original)
        {
            return current != ShadowCastingMode.Off ? current : original;
        }

        // Fractional credit spreads one full pass over PassSeconds, so the cost per frame stays flat however
        // large the herd grows; the carry is capped at one pass.
        internal static int Slice(int count, float deltaTime, ref double carried)
        {
            if (count <= 0)
            {
                carried = 0;
                return 0;
            }
            // Worked example: 100 animals at a 0.016 s frame gives 3.2 credits, so 3 are checked
            // and 0.2 is carried over. The cap stops a long frame from checking the same animal
            // twice.
            carried = Math.Min(carried + (double)count * deltaTime / PassSeconds, count);
            var whole = (int)carried;
            carried -= whole;
            return whole;
        }

        private static void Started(Character __instance)
        {
            // Drawing changes have no use on a dedicated server, which has no camera.
            if (!ZNet.instance || ZNet.instance.IsDedicated()) return;
            var view = __instance.m_nview;
            if (!view || !view.IsValid() || !FarmAnimalTiming.Supported(view.GetZDO())) return;
            var species = view.GetZDO().GetPrefab();
            bool lox = species == PrefabHashes.Lox;
            entries.Add(new Entry
            {
                Animal = __instance,
                View = view,
                Boar = species == PrefabHashes.Boar,
                Lox = lox,
                Tame = lox ? __instance.GetComponent<Tameable>() : null
            });
            if (!drawer)
            {
                var host = new GameObject("Fenvelor farm animal drawing");
                UnityEngine.Object.DontDestroyOnLoad(host);
                drawer = host.AddComponent<FarmAnimalDrawer>();
            }
        }

        // Visual only: authority and gameplay are never touched. Unscaled time keeps the checks going while
        // the game is paused.
        internal static void Step()
        {
            if (entries.Count == 0) return;
            var camera = Utils.GetMainCamera();
            var eye = camera ? camera.transform.position : Vector3.zero;
            var credits = Slice(entries.Count, Time.unscaledDeltaTime, ref credit);
            while (credits-- > 0 && entries.Count > 0)
            {
                // Wraps round, and also catches a cursor left past the end after a removal.
                if (cursor >= entries.Count) cursor = 0;
                var entry = entries[cursor];
                if (!entry.Animal)
                {
                    // Unordered removal, and no cursor step: the swapped-in tail is still unvisited.
                    entries[cursor] = entries[entries.Count - 1];
                    entries.RemoveAt(entries.Count - 1);
                    continue;
                }
                // With no camera, an animal is kept but its state is left unchanged.
                if (camera) Check(entry, eye);
                cursor++;
            }
        }

        private static void Check(Entry entry, Vector3 eye)
        {
            var animal = entry.Animal;
            var position = animal.transform.position;
            // An invalid view counts as not a farm animal, so everything changed on it is put
            // back.
            bool farmAnimal = entry.View.IsValid() && animal.IsTamed() && FarmAnimalTiming.InFarm(position);
            entry.Far = Far(entry.Far, (position - eye).sqrMagnitude);

            bool distant = Distant(farmAnimal, entry.Far);
            if (distant != entry.Distant)
            {
                if (distant) Away(entry);
                else Near(entry);
            }

            if (!entry.Lox) return;
            bool cull = CullLox(true, farmAnimal, entry.Tame && entry.Tame.HaveRider());
            if (cull != entry.Culled) Cull(entry, cull);
        }

        private static void Away(Entry entry)
        {
            // Renderers are captured once, the first time the animal goes distant, and reused
            // after that.
            if (entry.Renderers == null)
            {
                var renderers = entry.Animal.GetComponentsInChildren<Renderer>(true);
                var count = renderers.Length;
                entry.Renderers = renderers;
                entry.Shadows = new ShadowCastingMode[count];
                entry.Fangs = new bool[count];
                entry.Hidden = new bool[count];
                // A boar's fangs are child renderers whose names start with "Fangs ".
                if (entry.Boar) for (var i = 0; i < count; i++) entry.Fangs[i] = renderers[i] && Fang(renderers[i].name);
            }
            for (var i = 0; i < entry.Renderers.Length; i++)
            {
                var renderer = entry.Renderers[i];
                if (!renderer) continue; // a renderer destroyed since it was captured
                var current = renderer.shadowCastingMode;
                // The shadow mode is taken again on each Away, so Near puts back what was there
                // just before.
                entry.Shadows[i] = current;
                if (current != ShadowCastingMode.Off) renderer.shadowCastingMode = ShadowCastingMode.Off;
                // Only fangs that this code turned off are marked Hidden, so Near never turns on a
                // renderer that was already hidden.
                if (entry.Fangs[i] && renderer.enabled)
                {
                    renderer.enabled = false;
                    entry.Hidden[i] = true;
                }
            }
            entry.Distant = true;
        }

        private static void Near(Entry entry)
        {
            // Near is reached only after Away, so the arrays have always been captured by then.
            for (var i = 0; i < entry.Renderers.Length; i++)
            {
                var renderer = entry.Renderers[i];
                if (!renderer) { entry.Hidden[i] = false; continue; }
                var current = renderer.shadowCastingMode;
                var restored = Restored(current, entry.Shadows[i]);
                if (restored != current) renderer.shadowCastingMode = restored;
                if (entry.Hidden[i])
                {
                    entry.Hidden[i] = false;
                    if (!renderer.enabled) renderer.enabled = true;
                }
            }
            entry.Distant = false;
        }

        private static void Cull(Entry entry, bool cull)
        {
            var animator = entry.Animal.m_animator;
            if (animator)
            {
                if (cull)
                {
                    entry.Culling = animator.cullingMode;
                    animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                }
                else if (animator.cullingMode == AnimatorCullingMode.CullUpdateTransforms)
                {
                    animator.cullingMode = entry.Culling;
                }
            }
            entry.Culled = cull;
        }
    }
}
