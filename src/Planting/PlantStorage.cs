/*
 * Reads a farm post's chest links for tree or crop storage from its ZDO byte arrays, and decides
 * whether a chest link may be removed automatically. Tree reads, and crop output reads with no
 * role data, go through Read. Read prefers one shared blob and otherwise merges the source and
 * destination twin blobs with Combine. CanUnlink needs a locally owned post with a farm identity,
 * a complete census within 2 units and readable spirit state. It then refuses while any nearby
 * recovery record is unreadable, or belongs to the same farm and kind and is either remotely owned
 * or blocking the chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class PlantStorage
    {
        /// <summary>
        /// A pluggable check. While it is null, HasPending reports every chest as pending, so any
        /// matching recovery record blocks CanUnlink.
        /// </summary>
        internal static Func<FarmHarvestState, Guid, bool> BlocksUnlink;

        internal static string Key(bool tree) => tree ? "fenvelor.storage.tree.shared.v1" : "fenvelor.storage.crop.shared.v1";
        internal static string CropKey(bool source) => source ? "fenvelor.storage.crop.starter.v1" : "fenvelor.storage.crop.output.v1";
        /// <summary>
        /// Tree storage ignores the source flag and returns the combined view. A crop source always
        /// goes through its role key, even when that key holds no data. Crop output falls back to
        /// Read only when its role key is missing.
        /// </summary>
        internal static bool ReadRole(ZDO post, bool source, bool tree, out FarmStorageState links)
        {
            links = null;
            if (tree) return Read(post, true, out links);
            if (post == null) return false;
            byte[] roleData = post.GetByteArray(CropKey(source));
            return roleData != null || source
                ? FarmStorageState.TryReadRole(roleData, source, out links)
                : Read(post, false, out links);
        }
        internal static bool Read(ZDO post, bool tree, out FarmStorageState links)
        {
            links = null; if (post == null) return false;
            byte[] data = post.GetByteArray(Key(tree));
            if (data != null) return FarmStorageState.TryRead(data, out links);
            if (!FarmStorageState.TryReadRole(post.GetByteArray(FarmStorageState.TwinKey(true, tree)), true, out FarmStorageState source) ||
                !FarmStorageState.TryReadRole(post.GetByteArray(FarmStorageState.TwinKey(false, tree)), false, out FarmStorageState destination)) return false;
            links = Combine(source, destination); return true;
        }
        /// <summary>
        /// Revision metadata comes from the side with the higher revision, and a tie goes to
        /// output. Chests are merged source first and grouped by id, so a chest present on both
        /// sides keeps its source entry. With a positive revision, LastRemove becomes true when
        /// LastChest is not in the merged list.
        /// </summary>
        internal static FarmStorageState Combine(FarmStorageState source, FarmStorageState output)
        {
            FarmStorageState latest = source.Revision > output.Revision ? source : output;
            FarmStorageState combined = new FarmStorageState { Revision = latest.Revision,
                LastRequest = latest.LastRequest, LastChest = latest.LastChest,
                LastPlayer = latest.LastPlayer, LastRemove = latest.LastRemove };
            combined.Chests.AddRange(source.Chests.Concat(output.Chests).GroupBy(c => c.Chest).Select(g => g.First()));
            if (combined.Revision > 0) combined.LastRemove = combined.Get(combined.LastChest) == null;
            return combined;
        }
        /// <summary>
        /// True when the chest is already a source. It is also true when the chest is linked
        /// nowhere and the source list is empty, so the first chest on an empty farm becomes a
        /// source.
        /// </summary>
        internal static bool SelectSource(FarmStorageState source, FarmStorageState destinations, Guid chest)
        {
            return source.Get(chest) != null || destinations.Get(chest) == null && source.Chests.Count == 0;
        }
        internal static bool HasPending(FarmHarvestState state, Guid chest)
        {
            return BlocksUnlink == null || BlocksUnlink(state, chest);
        }
        internal static bool CanUnlink(ZDO post, Guid chest, bool tree = false)
        {
            if (post == null || post.GetOwner() != ZNet.GetUID() ||
                !FarmStorage.Identity(post, "fenvelor.identity.v1", out Guid farm) ||
                FarmCensus.Collect(post.GetPosition(), 2f, out List<ZDO> nearby)
                    != CensusState.Complete) return false;
            FarmSpiritState spirit = PlantTwins.ReadState(post, tree);
            if (spirit == null) return false;
            var journals = nearby.Where(z => z != null && z.IsValid()
                && z.GetPrefab() == "Fenvelor_RecoveryRecord".GetStableHashCode()
                && PlantWorld.HasRecoveryEvidence(z))
                .Select(z => new { Record = z, State = FarmRecoveryRecord.Read(z) }).ToArray();
            if (journals.Any(j => j.State == null || j.State.Farm == farm && PlantTwins.IsTree(j.State) == tree &&
                (j.Record.GetOwner() != ZNet.GetUID() || FarmStorageNetwork.BlocksAutomaticUnlink(
                    j.State, farm.ToString("N"), chest) || HasPending(j.State, chest))))
                return false;
            // An unsummoned spirit allows the unlink. A summoned one allows it only if some
            // same-farm, same-kind record names the spirit's Request as its Worker.
            return spirit.Status != FarmSpiritState.Stage.Summoned ||
                journals.Any(j => j.State.Farm == farm && PlantTwins.IsTree(j.State) == tree &&
                    j.State.Worker == spirit.Request);
        }
    }
}
