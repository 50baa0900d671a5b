/*
 * Finds which farm covers a position and snapshots the records that vouch for that result. Inspect
 * collects records within 40 units and reads each farm post's settings and identity.
 * FarmMembership.Select then picks a farm, and Inspect recollects around that post at its radius
 * plus 40 and counts the animals. TryWitnesses stores each relevant record's id and data revision,
 * and HaveWitnesses later confirms that none has vanished or gone back in revision.
 * FarmBreedingGate lets only one request per farm proceed while the population stays below 100.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmBreedingArea
    {
        /// <summary>
        /// Upper bound on witnesses per snapshot; a larger area fails TryWitnesses outright.
        /// </summary>
        internal const int MaxWitnesses = 512;
        internal static bool IsAdult(ZDO zdo) { return zdo != null && zdo.IsValid() && (zdo.GetPrefab() == PrefabHashes.Boar || zdo.GetPrefab() == PrefabHashes.Wolf || zdo.GetPrefab() == PrefabHashes.Lox || zdo.GetPrefab() == PrefabHashes.Deer || zdo.GetPrefab() == PrefabHashes.Hen || zdo.GetPrefab() == PrefabHashes.Asksvin || zdo.GetPrefab() == PrefabHashes.Moose); }
        internal static bool IsBaby(ZDO zdo) { return zdo != null && zdo.IsValid() && (zdo.GetPrefab() == PrefabHashes.Piglet || zdo.GetPrefab() == PrefabHashes.Cub || zdo.GetPrefab() == PrefabHashes.Calf || zdo.GetPrefab() == PrefabHashes.Fawn || zdo.GetPrefab() == PrefabHashes.Chick || zdo.GetPrefab() == PrefabHashes.Hatchling || zdo.GetPrefab() == PrefabHashes.MooseCalf); }
        /// <summary>
        /// Relevant records are adult or baby animals of the listed kinds, plus farm posts.
        /// </summary>
        internal static bool IsRelevant(ZDO zdo) { return IsAdult(zdo) || IsBaby(zdo) || zdo != null && zdo.IsValid() && zdo.GetPrefab() == PrefabHashes.FarmPost; }

        internal sealed class Area
        {
            internal ZDO Post; internal Guid Identity; internal FarmSettings Settings; internal FarmCounts Counts;
            internal List<ZDO> Records;
        }

        internal struct Witness { internal ZDOID Id; internal uint Revision; }

        internal static bool Inspect(Vector3 position, out Area area, bool liveCounts = false)
        {
            area = null;
            List<ZDO> records;
            // Fails without a scene, with unverified prefabs, or when the census is not ready.
            if (!ZNetScene.instance || !FarmCensus.VerifyPrefabs() || FarmCensus.CollectAnimals(position, 40f, out records) != FarmCensus.State.Ready) return false;
            var configured = new List<FarmMembership.Farm>();
            var posts = new Dictionary<Guid, ZDO>();
            foreach (var zdo in records)
            {
                // 1600 is 40 squared, matching the 40-unit collection radius.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != PrefabHashes.FarmPost || (zdo.GetPosition() - position).sqrMagnitude > 1600f) continue;
                FarmSettings settings;
                Guid id;
                // A malformed post, a duplicate identity or more than 128 posts fails the whole
                // inspection rather than skipping that post.
                if (!FarmSettings.TryDeserialize(zdo.GetByteArray("fenvelor.settings", null), out settings) || !Guid.TryParseExact(zdo.GetString("fenvelor.identity.v1", ""), "N", out id) || id == Guid.Empty || posts.ContainsKey(id) || configured.Count >= 128) return false;
                posts.Add(id, zdo);
                configured.Add(new FarmMembership.Farm { Identity = id, Position = FarmCensus.Point(zdo.GetPosition()), Radius = settings.Radius });
            }
            Guid selected = FarmMembership.Select(FarmCensus.Point(position), configured);
            // No farm covers the position: the area carries only the nearby records and a null
            // Post.
            if (selected == Guid.Empty) { area = new Area { Records = records }; return true; }
            var post = posts[selected];
            FarmSettings selectedSettings;
            List<ZDO> core;
            // The extra 40 units gather records near the farm edge as well as inside it.
            if (!FarmSettings.TryDeserialize(post.GetByteArray("fenvelor.settings", null), out selectedSettings) || FarmCensus.CollectAnimals(post.GetPosition(), selectedSettings.Radius + 40f, out core) != FarmCensus.State.Ready) return false;
            var count = liveCounts ? FarmCensus.CountLiveRecords(post, selectedSettings, core) : FarmCensus.CountRecords(post, selectedSettings, core);
            if (count.Status != FarmCensus.State.Ready) return false;
            area = new Area { Post = post, Identity = selected, Settings = selectedSettings, Counts = count.Counts, Records = core };
            return true;
        }

        internal static bool TryWitnesses(Area area, out Witness[] witnesses)
        {
            var result = new List<Witness>();
            var seen = new HashSet<ZDOID>();
            foreach (var zdo in area.Records)
                if (IsRelevant(zdo) && seen.Add(zdo.m_uid) && (area.Post != null || zdo.GetPrefab() == PrefabHashes.FarmPost))
                {
                    // Exceeding the cap returns false with a null array.
                    if (result.Count >= MaxWitnesses) { witnesses = null; return false; }
                    result.Add(new Witness { Id = zdo.m_uid, Revision = zdo.DataRevision });
                }
            witnesses = result.ToArray();
            return true;
        }

        internal static bool HaveWitnesses(Witness[] witnesses)
        {
            if (ZDOMan.instance == null) return false;
            foreach (var witness in witnesses)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(witness.Id);
                // IsRelevant also covers a record that no longer exists. A higher revision is
                // accepted; only a lower one fails.
                if (!IsRelevant(zdo) || zdo.DataRevision < witness.Revision) return false;
            }
            return true;
        }
    }

    internal sealed class FarmBreedingGate
    {
        private readonly System.Collections.Generic.Dictionary<Guid, Guid> active = new System.Collections.Generic.Dictionary<Guid, Guid>();
        /// <summary>
        /// Populations 0 to 99 pass; -1 and 100 are rejected.
        /// </summary>
        internal static bool BelowCeiling(int population) { return population >= 0 && population < 100; }
        internal bool TryEnter(Guid farm, Guid request, int population)
        {
            // Empty ids are refused, and a farm already held by any request refuses a second one.
            if (farm == Guid.Empty || request == Guid.Empty || !BelowCeiling(population) || active.ContainsKey(farm)) return false;
            active.Add(farm, request);
            return true;
        }
        /// <summary>
        /// Only the request that entered releases the farm; a Leave carrying another request id
        /// leaves it held.
        /// </summary>
        internal void Leave(Guid farm, Guid request) { Guid current; if (active.TryGetValue(farm, out current) && current == request) active.Remove(farm); }
        internal void Clear() { active.Clear(); }
    }
}
