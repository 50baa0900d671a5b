/*
 * Boosts natural serpent spawning while players carry the lightning rune. Each local player polls
 * its own inventory every two seconds and publishes a carrier flag in its own ZDO. A Harmony
 * prefix on SpawnSystem.UpdateSpawnList reads that flag from the spawn system's temporary player
 * list and raises serpent chance and shortens the interval for that one call. A finalizer then
 * puts the saved values back.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Serpents
{
    // Local, owner-published carrier state. Native spawning remains
    // host-authoritative and never inspects a reward runestone.
    internal sealed class SerpentLure : MonoBehaviour
    {
        internal const string CarrierKey = "rb_serpent_lure";
        internal const float Chance = 15f;
        internal const float Interval = 480f;
        private static Harmony harmony;
        private float next;

        internal static bool IsSerpent(string prefabName) { return prefabName == "Serpent"; }

        /// <summary>
        /// Never weakens a spawner: chance 5 with interval 1000 becomes 15 and 480, while chance 20
        /// with interval 300 stays unchanged.
        /// </summary>
        internal static void Boost(float chance, float interval, out float boostedChance, out float boostedInterval)
        {
            boostedChance = Math.Max(chance, Chance);
            boostedInterval = Math.Min(interval, Interval);
        }

        internal static void StartPatches()
        {
            // Guards against patching twice; StopPatches nulls the field so a later start patches
            // again.
            if (harmony != null) return;
            harmony = new Harmony("com.calnotro.fenvelor.serpentlure");
            harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"),
                prefix: new HarmonyMethod(typeof(SerpentLure), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(SerpentLure), nameof(Finalizer)));
        }

        internal static void StopPatches() { harmony?.UnpatchSelf(); harmony = null; }

        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            Player player = Player.m_localPlayer;
            ZNetView view = player ? player.m_nview : null;
            // Only the owning client writes the flag, so each player's ZDO is set by that player
            // alone.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            bool carrying = player.GetInventory().GetAllItems().Any(item =>
                item?.m_dropPrefab != null && item.m_dropPrefab.name == "FenvelorLightningRune");
            ZDO zdo = view.GetZDO();
            // Writing only on change avoids a ZDO update on every two-second poll.
            if (zdo.GetBool(CarrierKey) != carrying) zdo.Set(CarrierKey, carrying);
        }

        private static bool AnyCarrier(List<Player> players)
        {
            for (int i = 0; i < players.Count; i++)
            {
                ZNetView view = players[i] ? players[i].m_nview : null;
                if (view && view.IsValid() && view.GetZDO().GetBool(CarrierKey)) return true;
            }
            return false;
        }

        private static bool Prefix(List<SpawnSystem.SpawnData> spawners, out List<Tuple<SpawnSystem.SpawnData, float, float>> __state)
        {
            __state = null;
            // Returning true always lets the original method run; __state stays null when nothing
            // was boosted, which makes the finalizer a no-op.
            if (spawners == null || !AnyCarrier(SpawnSystem.m_tempNearPlayers)) return true;
            foreach (var data in spawners)
            {
                if (data == null || !data.m_prefab || !IsSerpent(data.m_prefab.name)) continue;
                if (__state == null) __state = new List<Tuple<SpawnSystem.SpawnData, float, float>>();
                // The original chance and interval are saved before Boost overwrites the same
                // fields through its out parameters.
                __state.Add(Tuple.Create(data, data.m_spawnChance, data.m_spawnInterval));
                Boost(data.m_spawnChance, data.m_spawnInterval, out data.m_spawnChance, out data.m_spawnInterval);
            }
            return true;
        }

        /// <summary>
        /// As a Harmony finalizer this runs even when UpdateSpawnList throws, so boosted values do
        /// not outlive the call.
        /// </summary>
        private static void Finalizer(List<Tuple<SpawnSystem.SpawnData, float, float>> __state)
        {
            if (__state == null) return;
            foreach (var row in __state) { row.Item1.m_spawnChance = row.Item2; row.Item1.m_spawnInterval = row.Item3; }
        }
    }
}
