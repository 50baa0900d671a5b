/*
 * Spawns a prefab at a point with terrain trigger-on-placed switched on, switching it off in
 * finally even if instantiation throws.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Mining;

internal static class MiningDig
{
    internal static GameObject Place(
        GameObject prefab,
        Vector3 point
    )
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
