/*
 * Gives each Pathfinding instance two extra navmesh agent types with identical build settings and
 * picks between them by the Passing flag. While a tile for the passing type is built, a Harmony
 * prefix disables the enabled rock pile colliders found in that tile's column, so the mesh is
 * baked without them. A finalizer then re-enables them. Stop removes the patch and re-enables any
 * colliders still hidden.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Fenvelor.Mining
{
    internal static class MiningCryptNavigation
    {
        private static Pathfinding owner;
        private static Pathfinding.AgentType agent;
        private static Pathfinding.AgentType passing;
        /// <summary>
        /// Selects the passing agent in Agent and lets Solid ignore rock piles.
        /// </summary>
        internal static bool Passing;

        private static readonly List<Collider> hidden = new List<Collider>();
        private static Collider[] around = new Collider[4096];
        private static Harmony patches;

        internal static int HiddenLast;
        internal static int HiddenBuilds;

        /// <summary>
        /// Scoped switch for Passing; Dispose puts back the prior value, so nested uses unwind
        /// correctly.
        /// </summary>
        internal struct Pass : IDisposable
        {
            private readonly bool was;
            internal Pass(bool on) { was = Passing; Passing = on; }
            public void Dispose() { Passing = was; }
        }

        /// <summary>
        /// Registers both agent types the first time a given Pathfinding is seen, and again
        /// whenever the instance changes.
        /// </summary>
        internal static Pathfinding.AgentType Agent(Pathfinding pathfinding)
        {
            if (owner != pathfinding)
            {
                owner = pathfinding;
                agent = Add(pathfinding);
                passing = Add(pathfinding);
            }

            return Passing ? passing : agent;
        }

        private static Pathfinding.AgentType Add(Pathfinding pathfinding)
        {
            // The new type's value is the current count of agent settings.
            Pathfinding.AgentType type = (Pathfinding.AgentType) pathfinding.m_agentSettings.Count;
            Pathfinding.AgentSettings settings = pathfinding.AddAgent(type, null);

            settings.m_build.agentHeight = 1.5f;
            settings.m_build.agentRadius = 0.3f;
            settings.m_build.agentClimb = MiningCryptMotion.Climb;
            settings.m_build.agentSlope = 85f;
            settings.m_canSwim = false;

            return type;
        }

        internal static void Start() {
            // Clearing first keeps repeated starts from stacking patches.
            Stop();
            patches = new Harmony("com.calnotro.fenvelor.crypt.passing");
            patches.Patch(
                AccessTools.Method(typeof(Pathfinding), "BuildTile"),
                prefix: new HarmonyMethod(typeof(MiningCryptNavigation), nameof(Leave)),
                finalizer: new HarmonyMethod(typeof(MiningCryptNavigation), nameof(Restore)));
        }

        internal static void Stop() {
            patches?.UnpatchSelf();
            patches = null;
            Restore(null);
        }

        private static void Leave(Pathfinding __instance, Pathfinding.NavMeshTile tile)
        {
            // Back the last build out before cutting this one's.
            Restore();

            // Only builds of the passing type on the tracked instance are altered.
            if (tile == null || owner != __instance ||
                tile.m_tile.z != (int) passing) return;

            float mineral = __instance.m_tileSize;
            // Half a tile on each side and 3000 up and down, so the box covers the tile's whole
            // column.
            Vector3 box = new Vector3(mineral * 0.5f, 3000f, mineral * 0.5f);
            int count = Physics.OverlapBoxNonAlloc(tile.m_center, box, around,
                Quaternion.identity, __instance.m_layers.value, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so it doubles and queries again.
            if (count >= around.Length)
            {
                around = new Collider[around.Length * 2];
                count = Physics.OverlapBoxNonAlloc(tile.m_center, box, around,
                    Quaternion.identity, __instance.m_layers.value, QueryTriggerInteraction.Ignore);
            }

            for (int i = 0; i < count; i++)
                if (around[i] && around[i].enabled && MiningCrypt.IsPile(around[i]))
                {
                    around[i].enabled = false;
                    hidden.Add(around[i]);
                }

            HiddenLast = hidden.Count;
            HiddenBuilds++;
        }

        /// <summary>
        /// As a finalizer it runs even when BuildTile throws, and returning the exception lets it
        /// propagate unchanged.
        /// </summary>
        private static Exception Restore(Exception __exception = null)
        {
            foreach (Collider pile in hidden)
                if (pile) pile.enabled = true;
            hidden.Clear();

            return __exception;
        }
    }
}
