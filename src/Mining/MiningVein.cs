/*
 * Identifies flametal-vein objects and tracks how they end. A vein prefab needs a Leviathan, a
 * MineRock and ore in its drop table. Known vein prefab hashes sit in a set that Use replaces, and
 * Is checks ZDOs against it. Other helpers read the ZDO's dead flag or a seal flag, or test
 * whether any live section can still be reached.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Mining
{
    internal static class MiningVein
    {
        /// <summary>
        /// Holds prefab hashes and stays empty until Use supplies a set.
        /// </summary>
        static HashSet<int> prefabs = new HashSet<int>();

        internal static bool IsPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<Leviathan>() == null) return false;
            MineRock body = prefab.GetComponent<MineRock>();
            return body != null && MiningTargets.TableHasOre(body.m_dropItems);
        }

        internal static void Use(HashSet<int> veins)
        {
            // A null set becomes an empty one, so Is never looks up in null.
            prefabs = veins ?? new HashSet<int>();
        }

        internal static bool Reachable(UnityEngine.Bounds node, float lava)
        {
            return !MiningExcavation.Hidden(node, lava);
        }

        /// <summary>
        /// Returns true for null input, or when every non-null live section is hidden. For example,
        /// one live, unhidden section among dead ones returns false.
        /// </summary>
        internal static bool MinedOut(System.Collections.Generic.List<MiningTargets.Section> sections, System.Func<UnityEngine.Vector3, float> surface)
        {
            if (sections == null || surface == null) return true;
            UnityEngine.Bounds candidate = default(UnityEngine.Bounds);
            int k = 0;
            while (k < sections.Count)
            {
                MiningTargets.Section s = sections[k];
                if (s == null || !s.Alive) { k++; continue; }
                candidate = s.Bounds;
                // Each section is tested against the surface value at its own bounds centre.
                if (Reachable(candidate, surface.Invoke(candidate.center))) return false;
                k++;
            }
            return true;
        }

        internal static string Sinking(string name)
        {
            // A null or empty name falls back to "The flametal vein".
            return (name == null || name.Length == 0 ? "The flametal vein" : name) + " is sinking";
        }

        internal static bool Is(ZDO zdo)
        {
            if (zdo == null) return false;
            // MiningTargets.Eligible runs before every lookup.
            MiningTargets.Eligible();
            return prefabs.Contains(zdo.GetPrefab());
        }

        internal static bool Diving(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(ZDOVars.s_dead, false);
        }

        internal static bool OnDivingVein(MiningState.Job job)
        {
            ZDO body = job != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(job.Deposit) : null;
            // Besides existing, the deposit ZDO must still have the prefab the job recorded, and
            // it must be a diving vein.
            return body != null && body.GetPrefab() == job.DepositPrefab && Is(body) && Diving(body);
        }

        internal static bool Finished(ZDO zdo)
        {
            if (!Is(zdo)) return false;
            // The seal flag is read under a key derived from this ZDO.
            return Diving(zdo) || zdo.GetBool(MiningExcavation.SealKey(zdo), false);
        }
    }
}
