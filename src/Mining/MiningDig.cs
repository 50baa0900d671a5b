/*
 * Instantiates a prefab at a point with TerrainModifier's trigger-on-placed setting turned on, and
 * switches it off again even if instantiation throws.
 */
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class MiningDig
    {
        internal static GameObject Place(GameObject prefab, Vector3 point)
        {
            TerrainModifier.SetTriggerOnPlaced(true);
            try
            {
                return Object.Instantiate(prefab, point, Quaternion.identity);
            }
            finally
            {
                TerrainModifier.SetTriggerOnPlaced(false);
            }
        }
    }
}
