/*
 * Finds and caches, per prefab hash, a tree's progression gate from the names of the items its
 * prefab drops; the cache is dropped whenever ZNetScene.instance changes, and Name falls back to
 * "Wild tree".
 */
using System.Collections.Generic;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Progression;

namespace Fenvelor.Planting;

// Caches the progression gate of a tree prefab, judged by the items it drops.
internal static class PlantTreeGate
{
    private static readonly Dictionary<int, Progression.Gate?> byPrefab = new();
    private static ZNetScene scene;
    internal static Progression.Gate? Of(int prefabHash)
    {
        if (scene != ZNetScene.instance) { byPrefab.Clear(); scene = ZNetScene.instance; }
        if (byPrefab.TryGetValue(prefabHash, out Progression.Gate? g)) return g;
        // An unknown prefab caches a null gate, so later lookups return null without retrying.
        GameObject prefab = scene ? scene.GetPrefab(prefabHash) : null;
        if (prefab) { var names = new List<string>(); PlantTreeWork.DropNames(prefab, names); g = WorkGates.Wood(names); }
        byPrefab[prefabHash] = g;
        return g;
    }
    internal static string Name(int prefabHash)
        => ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabHash) ? ZNetScene.instance.GetPrefab(prefabHash).name : "Wild tree" : "Wild tree";
}
