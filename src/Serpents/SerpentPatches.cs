/*
 * Hooks serpent behaviour into the game with Harmony patches on character creation, monster AI,
 * hover text, player controls, riding checks, swimming and the camera. Start installs all of the
 * patches and Stop detaches every loaded serpent body before removing them. While the local player
 * rides a SerpentMount, the camera may use the boat zoom distance, jump becomes a mount jump, and
 * a held farm wand fires WandUsed instead of attacking. Monster AI is replaced only for marked
 * serpents whose body reports it handled the update.
 */
using System;
using System.Linq;
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Serpents
{
    internal static class SerpentPatches
    {
        private static Harmony harmony;
        /// <summary>
        /// Frame of the last wand use, so WandUsed fires at most once per frame.
        /// </summary>
        private static int wandFrame = -1;
        /// <summary>
        /// The camera's own max distance, saved by ZoomStart and restored by ZoomEnd in the same
        /// UpdateCamera call.
        /// </summary>
        private static float savedMaxDistance;
        private static bool zoomSwapped;

        internal static void Start()
        {
            harmony = new Harmony("com.calnotro.fenvelor.serpentbody");
            harmony.Patch(AccessTools.Method(typeof(Character), "Awake"),
                postfix: new HarmonyMethod(typeof(SerpentPatches), nameof(Awake)));
            harmony.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI"),
                prefix: new HarmonyMethod(typeof(SerpentPatches), nameof(Movement)));
            harmony.Patch(AccessTools.Method(typeof(Character), "GetHoverText"),
                postfix: new HarmonyMethod(typeof(SerpentPatches), nameof(Hover)));
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                prefix: new HarmonyMethod(typeof(SerpentPatches), nameof(Controls)));
            harmony.Patch(AccessTools.Method(typeof(Player), "IsRiding"),
                postfix: new HarmonyMethod(typeof(SerpentPatches), nameof(Riding)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(SerpentPatches), nameof(Follow)));
            harmony.Patch(AccessTools.Method(typeof(Character), "UpdateSwimming"),
                postfix: new HarmonyMethod(typeof(SerpentPatches), nameof(AfterSwim)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
                prefix: new HarmonyMethod(typeof(SerpentPatches), nameof(ZoomStart)),
                postfix: new HarmonyMethod(typeof(SerpentPatches), nameof(ZoomEnd)));
        }

        internal static bool RidingSerpent(Player player) =>
            player && player.GetDoodadController() is SerpentMount mount && mount.IsValid();

        private static void ZoomStart(GameCamera __instance)
        {
            // Reset each call so ZoomEnd restores only what this call changed.
            zoomSwapped = false;
            // The zoom is only widened while riding a serpent and when the boat limit is larger.
            if (!RidingSerpent(Player.m_localPlayer) || __instance.m_maxDistanceBoat <= __instance.m_maxDistance)
                return;
            savedMaxDistance = __instance.m_maxDistance;
            __instance.m_maxDistance = __instance.m_maxDistanceBoat;
            zoomSwapped = true;
        }

        private static void ZoomEnd(GameCamera __instance)
        {
            if (!zoomSwapped) return;
            __instance.m_maxDistance = savedMaxDistance;
            zoomSwapped = false;
        }

        private static void Follow()
        {
            // Runs before the camera's LateUpdate, so the camera follows smoothed body and seat
            // positions.
            SerpentBody.SmoothAll();
            SerpentMount.FollowSeat();
        }

        private static void AfterSwim(Character __instance, float dt)
        {
            var body = __instance && __instance.TryGetComponent(out SerpentBody b) ? b : null;
            if (body && body.enabled) body.AfterSwim(dt);
        }

        internal static void Stop()
        {
            // Iterates over a copy, so the loop does not depend on Loaded staying the same while
            // bodies detach.
            foreach (var body in SerpentBody.Loaded.ToArray())
                if (body) body.DetachLocal();
            // A failure to unpatch is logged, and harmony is still cleared.
            try { harmony?.UnpatchSelf(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Serpent patches: " + e.Message); }
            harmony = null;
        }

        private static void Awake(Character __instance) => SerpentBody.Ensure(__instance);

        /// <summary>
        /// Returning false skips the original UpdateAI and sets its result to true; unmarked
        /// creatures, or a body that did not handle the update, fall back to the normal AI.
        /// </summary>
        private static bool Movement(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!__instance.m_nview || !SerpentBody.Marked(__instance.m_nview.GetZDO()))
                return true;
            var body = SerpentBody.Ensure(__instance.m_character);
            if (!body || !body.UpdateMovement(dt)) return true;
            __result = true;
            return false;
        }

        private static void Hover(Character __instance, ref string __result)
        {
            var body = SerpentBody.Ensure(__instance);
            if (body) __result = body.GetHoverText();
        }

        private static void Riding(Player __instance, ref bool __result)
        {
            // Only ever switches the result to true, so other riding states are left as they are.
            if (__instance.GetDoodadController() is SerpentMount mount && mount.IsValid())
                __result = true;
        }

        private static void Controls(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump)
        {
            // Only the local player's input is changed, and only while on a serpent mount.
            if (__instance != Player.m_localPlayer ||
                __instance.GetDoodadController() is not SerpentMount mount) return;
            if (jump)
            {
                jump = false;
                mount.RequestJump();
            }
            // Without a farm wand in the right hand, attack inputs pass through unchanged.
            if (!FarmCommandWand.IsWand(__instance.GetRightItem())) return;
            if (attack && wandFrame != Time.frameCount)
            {
                wandFrame = Time.frameCount;
                SerpentBody.WandUsed?.Invoke(mount.Body);
            }
            // All attack inputs are cleared so the wand never swings while mounted.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }
    }
}
