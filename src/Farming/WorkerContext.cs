/*
 * Classifies post and spirit ZDOs and prefab hashes into plain, crop and tree kinds. It names the
 * spirit and offering prefabs a post uses and finds a post or spirit by a stored identity. Find
 * collects matching ZDOs near a point into a reused per-thread list, then FindInRecords returns
 * the single ZDO with that identity.
 */
using System;
using System.Collections.Generic;
using Fenvelor.Planting;
using UnityEngine;

namespace Fenvelor.Farming;

internal static class WorkerContext
{
    /// <summary>
    /// A ThreadStatic field gets no per-thread initializer, so Find creates the list lazily.
    /// </summary>
    [ThreadStatic] private static List<ZDO> found;
    internal static bool IsPost(ZDO zdo) => zdo != null && IsPostPrefab(zdo.GetPrefab());
    internal static bool IsSpirit(ZDO zdo) => zdo != null && IsSpiritPrefab(zdo.GetPrefab());
    internal static bool IsPostPrefab(int prefab) => prefab == PrefabHashes.FarmPost || prefab == PrefabHashes.CropPost || prefab == PrefabHashes.TreePost;
    internal static bool IsSpiritPrefab(int prefab) => prefab == PrefabHashes.FarmSpirit || prefab == PrefabHashes.CropSpirit || prefab == PrefabHashes.TreeSpirit;
    internal static bool IsPlanting(ZDO zdo) => zdo != null && (zdo.GetPrefab() == PrefabHashes.CropPost || zdo.GetPrefab() == PrefabHashes.TreePost || zdo.GetPrefab() == PrefabHashes.CropSpirit || zdo.GetPrefab() == PrefabHashes.TreeSpirit);
    internal static bool IsTreePost(ZDO post) => post != null && post.GetPrefab() == PrefabHashes.TreePost;
    internal static bool IsCropPost(ZDO post) => post != null && post.GetPrefab() == PrefabHashes.CropPost;
    /// <summary>
    /// Post and spirit must agree on both planting and tree kind, so a plain post pairs only with a
    /// non-planting, non-tree spirit.
    /// </summary>
    internal static bool Matches(ZDO post, ZDO spirit) => IsPost(post) && IsSpirit(spirit) && IsPlanting(post) == IsPlanting(spirit) && IsTreePost(post) == PlantTwins.IsTree(spirit);
    internal static bool Linked(ZDO post, ZDO spirit) => Matches(post, spirit) && FarmRoster.Linked(post, spirit);
    internal static string SpiritPrefab(FarmPost post) => !post.IsPlanting ? "Fenvelor_Spirit" : post.GetComponent<PlantingPost>().IsTree ? "Fenvelor_TreeSpirit" : "Fenvelor_PlantSpirit";
    internal static string OfferingPrefab(FarmPost post) => !post.IsPlanting ? "Fenvelor_SpiritOffering" : post.GetComponent<PlantingPost>().IsTree ? "Fenvelor_TreeOffering" : "Fenvelor_PlantOffering";
    internal static bool Ready(FarmPost post) => post.IsPlanting ? PlantingRegistration.Ready : FarmSpiritRegistration.Ready;

    internal static ZDO Find(Vector3 center, float radius, string key, Guid identity, bool post)
    {
        // A census that is not Ready yields null instead of a partial search.
        var list = found ??= []; return FarmCensus.CollectWhere(center, radius, post ? PostPrefabs : SpiritPrefabs, list) == FarmCensus.State.Ready ? FindInRecords(list, key, identity, post) : null;
    }

    internal static ZDO FindInRecords(IList<ZDO> records, string key, Guid identity, bool post)
    {
        // An empty identity, a null list or more than 20000 records yields null.
        if (identity == Guid.Empty || records == null || records.Count > 20000) return null; ZDO fallback = null;
        foreach (var zdo in records) if (zdo != null && zdo.IsValid() && (post ? IsPost(zdo) : IsSpirit(zdo)) && FarmStorage.Identity(zdo, key, out var found) && found == identity)
        { if (fallback != null && fallback.m_uid != zdo.m_uid) return null; fallback = zdo; }
        return fallback;
    }

    /// <summary>
    /// Cached delegates avoid allocating a new one on each Find.
    /// </summary>
    private static readonly Func<int, bool> PostPrefabs = IsPostPrefab;
    private static readonly Func<int, bool> SpiritPrefabs = IsSpiritPrefab;
}
