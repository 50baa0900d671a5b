/*
 * Counts, on the server, the farm animals that belong to one farm post, using the network object
 * records around it. Scan first checks that the game singletons and the post's settings are
 * available and that the animal prefabs keep the expected parent and offspring wiring. It then
 * collects records by zone sector out to the farm radius plus 40 and passes them to CountRecords.
 * Counting makes two passes over the same records: the first builds every nearby post with its
 * identity and radius, and the second credits an animal only when FarmMembership.Select assigns it
 * to the target post. Any failure returns a Snapshot with the matching State and empty counts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmCensus
    {
        /// <summary>
        /// MaxRecords caps the records visited across sectors and the size of a list to count;
        /// MaxFarms caps the posts considered in one count.
        /// </summary>
        internal const int MaxRecords = 20000; internal const int MaxFarms = 128;
        /// <summary>
        /// Adult and offspring pairs. VerifyPrefabs reads them two at a time, so order and pairing
        /// matter, and it checks the last pair only when deer registration is ready.
        /// </summary>
        private static readonly string[] AnimalPrefabs = { "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_Calf", "Deer", "Fenvelor_Fawn" };
        /// <summary>
        /// Index-aligned with AnimalPrefabs, so a matching hash maps back to its prefab name.
        /// </summary>
        private static readonly int[] AnimalHashes = Array.ConvertAll(AnimalPrefabs, name => name.GetStableHashCode());
        /// <summary>
        /// A single delegate instance reused by every CollectAnimals call.
        /// </summary>
        private static readonly Func<int, bool> FarmingRecords = FarmingPrefab;
        internal static FarmMembership.Point Point(UnityEngine.Vector3 position) { return new FarmMembership.Point(position.x, position.y, position.z); }
        /// <summary>
        /// Ready is the only success; every other value comes with empty counts, and Explain turns
        /// it into a player message.
        /// </summary>
        internal enum State { Ready, Unavailable, InvalidFarm, ScanLimit, AnimalStateMissing, PrefabsUnavailable, Denied }
        /// <summary>
        /// SettingsRevision stays -1 until the target's settings have been read.
        /// </summary>
        internal sealed class Snapshot { internal State Status; internal FarmCounts Counts = new FarmCounts(); internal long SettingsRevision; }
        internal static Snapshot Scan(ZDO target)
        {
            var result = new Snapshot { Status = State.Unavailable, SettingsRevision = -1 };
            ZDOMan manager = ZDOMan.instance;
            // Counting runs only on the server, with the ZDO manager, zone system and scene
            // loaded; otherwise the result stays Unavailable.
            if (!ZNet.instance || !ZNet.instance.IsServer() || manager == null || !ZoneSystem.instance || !ZNetScene.instance || target == null || !target.IsValid()) return result;
            FarmSettings settings;
            if (!FarmSettings.TryDeserialize(target.GetByteArray("fenvelor.settings", null), out settings)) return Fail(result, State.InvalidFarm);
            result.SettingsRevision = settings.Revision;
            // VerifyPrefabs dereferences ZNetScene.instance, which the check above guarantees is
            // present.
            if (!VerifyPrefabs()) return Fail(result, State.PrefabsUnavailable);
            UnityEngine.Vector3 targetPosition = target.GetPosition(); if (!Point(targetPosition).IsValid) return Fail(result, State.InvalidFarm);
            // Records are gathered out to Radius + 40, the same distance within which
            // CountRecordsCore considers other posts; the animals themselves must lie within
            // Radius.
            List<ZDO> records; State collect = CollectAnimals(targetPosition, settings.Radius + 40f, out records);
            if (collect != State.Ready) return Fail(result, collect);
            return CountRecords(target, settings, records);
        }
        /// <summary>
        /// Gathers records of one prefab from every zone sector touched by the square of half-width
        /// reach around center, where reach must be between 0 and 80. records is cleared first, and
        /// it may still hold entries from earlier sectors when a later sector fails.
        /// </summary>
        internal static State CollectPrefab(UnityEngine.Vector3 center, float reach, int prefab, List<ZDO> records)
        {
            if (records == null) return State.Unavailable; records.Clear();
            ZDOMan manager = ZDOMan.instance;
            if (manager == null || !Point(center).IsValid || !FarmMembership.Finite(reach) || reach < 0 || reach > 80) return State.Unavailable;
            Vector2s lower = ZoneSystem.GetZone(center - new UnityEngine.Vector3(reach, 0, reach)), upper = ZoneSystem.GetZone(center + new UnityEngine.Vector3(reach, 0, reach));
            var sectors = new HashSet<uint>(); int scanned = 0;
            for (int x = lower.x; x <= upper.x; x++) for (int y = lower.y; y <= upper.y; y++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                // Sector 0, or an index past the manager's table, means the area cannot be
                // addressed, and the whole collection fails.
                if (sector == 0 || manager.m_objectsBySector == null || sector >= manager.m_objectsBySector.Length) return State.Unavailable;
                // Adjacent zones can map to the same sector, so each sector is read only once.
                if (!sectors.Add(sector)) continue;
                List<ZDO> zdos = manager.m_objectsBySector[(int)sector];
                if (zdos == null) continue;
                // Every record in a visited sector counts toward MaxRecords, not only those of the
                // wanted prefab.
                scanned += zdos.Count; if (scanned > MaxRecords) return State.ScanLimit;
                foreach (ZDO zdo in zdos) if (zdo != null && zdo.GetPrefab() == prefab) records.Add(zdo);
            }
            return State.Ready;
        }
        /// <summary>
        /// The out overload allocates a fresh list; the other overload clears and reuses the
        /// caller's list.
        /// </summary>
        internal static State Collect(UnityEngine.Vector3 center, float reach, out List<ZDO> records) { return CollectCore(center, reach, null, records = new List<ZDO>()); }
        internal static State Collect(UnityEngine.Vector3 center, float reach, List<ZDO> records) { return CollectCore(center, reach, null, records); }
        internal static State CollectAnimals(UnityEngine.Vector3 center, float reach, out List<ZDO> records) { return CollectCore(center, reach, FarmingRecords, records = new List<ZDO>()); }
        internal static State CollectWhere(UnityEngine.Vector3 center, float reach, Func<int, bool> keep, List<ZDO> records) { return CollectCore(center, reach, keep, records); }
        /// <summary>
        /// Matches the animal prefabs plus the farm post, so both counting passes find what they
        /// need in one collection.
        /// </summary>
        internal static bool FarmingPrefab(int prefab) { return prefab == PrefabHashes.Boar || prefab == PrefabHashes.Piglet || prefab == PrefabHashes.Wolf || prefab == PrefabHashes.Cub || prefab == PrefabHashes.Lox || prefab == PrefabHashes.Calf || prefab == PrefabHashes.Deer || prefab == PrefabHashes.Fawn || prefab == PrefabHashes.FarmPost; }
        /// <summary>
        /// Performs the same sector walk as CollectPrefab, but with reach up to 200 and a prefab
        /// filter. With no filter every record is kept, null entries included, and counting later
        /// skips those. The walk is timed under the census performance part, and each sector's
        /// record count is reported.
        /// </summary>
        private static State CollectCore(UnityEngine.Vector3 center, float reach, Func<int, bool> keep, List<ZDO> records)
        {
            using (global::Fenvelor.Diagnostics.RuntimePerformance.PartSample cost = new global::Fenvelor.Diagnostics.RuntimePerformance.PartSample(global::Fenvelor.Diagnostics.RuntimePerformance.Part.Census)) { records.Clear();
            ZDOMan manager = ZDOMan.instance;
            if (manager == null || !Point(center).IsValid || !FarmMembership.Finite(reach) || reach < 0 || reach > 200) return State.Unavailable;
            Vector2s lower = ZoneSystem.GetZone(center - new UnityEngine.Vector3(reach, 0, reach)), upper = ZoneSystem.GetZone(center + new UnityEngine.Vector3(reach, 0, reach));
            var sectors = new HashSet<uint>(); int scanned = 0;
            for (int x = lower.x; x <= upper.x; x++) for (int y = lower.y; y <= upper.y; y++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                if (sector == 0 || manager.m_objectsBySector == null || sector >= manager.m_objectsBySector.Length) return State.Unavailable;
                if (!sectors.Add(sector)) continue;
                List<ZDO> zdos = manager.m_objectsBySector[(int)sector];
                if (zdos == null) continue;
                scanned += zdos.Count; global::Fenvelor.Diagnostics.RuntimePerformance.CensusRecords(zdos.Count); if (scanned > MaxRecords) return State.ScanLimit;
                if (keep == null) records.AddRange(zdos);
                else foreach (ZDO zdo in zdos) if (zdo != null && keep(zdo.GetPrefab())) records.Add(zdo);
            }
            return State.Ready; }
        }
        internal static Snapshot CountRecords(ZDO target, FarmSettings settings, IList<ZDO> records) { return CountRecordsCore(target, settings, records, false); }

        internal static Snapshot CountLiveRecords(ZDO target, FarmSettings settings, IList<ZDO> records) { return CountRecordsCore(target, settings, records, true); }

        /// <summary>
        /// live controls whether loaded instances are required. When live is true, an animal of a
        /// counted kind within the radius that has no loaded Character fails the whole count. When
        /// live is false, instances are not looked up and stored record values are used.
        /// </summary>
        private static Snapshot CountRecordsCore(ZDO target, FarmSettings settings, IList<ZDO> records, bool live)
        {
            var result = new Snapshot { Status = State.Unavailable, SettingsRevision = settings.Revision };
            if (records.Count > MaxRecords) return Fail(result, State.ScanLimit);
            UnityEngine.Vector3 center = target.GetPosition();
            FarmMembership.Point farmPosition = Point(center); if (!farmPosition.IsValid) return Fail(result, State.InvalidFarm);
            float radius = settings.Radius + 40f;
            var farms = new List<FarmMembership.Farm>();
            var identities = new HashSet<Guid>();
            Guid ownerIdentity = Guid.Empty;
            var seenPosts = new HashSet<ZDOID>();
            foreach (ZDO zdo in records)
            {
                // seenPosts also drops records listed twice; records that are not posts are added
                // to it and then skipped.
                if (zdo == null || !zdo.IsValid() || !seenPosts.Add(zdo.m_uid) || zdo.GetPrefab() != PrefabHashes.FarmPost) continue;
                FarmMembership.Point position = Point(zdo.GetPosition()); if (!position.IsValid) return Fail(result, State.InvalidFarm);
                // Posts farther than Radius + 40 from the target are ignored; every nearer post
                // enters farms, not just the target.
                if (FarmMembership.DistanceSquared(Point(center), position) > radius * (double)radius) continue;
                FarmSettings candidateSettings; Guid guid;
                // A nearby post with unreadable settings, a missing or empty identity in 32-digit
                // N form, or an identity shared with another post makes the whole count invalid.
                if (!FarmSettings.TryDeserialize(zdo.GetByteArray("fenvelor.settings", null), out candidateSettings) || !Guid.TryParseExact(zdo.GetString("fenvelor.identity.v1", ""), "N", out guid) || guid == Guid.Empty || !identities.Add(guid)) return Fail(result, State.InvalidFarm);
                if (farms.Count >= MaxFarms) return Fail(result, State.ScanLimit);
                farms.Add(new FarmMembership.Farm { Identity = guid, Position = position, Radius = candidateSettings.Radius });
                if (zdo.m_uid == target.m_uid) ownerIdentity = guid;
            }
            // The target itself must appear as a valid post among the records.
            if (ownerIdentity == Guid.Empty) return Fail(result, State.InvalidFarm);
            var seenAnimals = new HashSet<ZDOID>();
            string[] labels = new string[9];
            foreach (ZDO zdo in records)
            {
                if (zdo == null || !zdo.IsValid() || !seenAnimals.Add(zdo.m_uid)) continue;
                string prefab = null;
                for (int i = 0; i < AnimalHashes.Length; i++) if (zdo.GetPrefab() == AnimalHashes[i]) { prefab = AnimalPrefabs[i]; break; }
                if (prefab == null) continue;
                GameObject instance = live && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                Character loaded = instance ? instance.GetComponent<Character>() : null;
                // Instance data is used only when this peer owns the character; otherwise the
                // stored record position and tame flag apply.
                bool localLoaded = loaded && loaded.GetOwner() == ZNet.GetUID();
                FarmMembership.Point position = Point(localLoaded ? loaded.transform.position : zdo.GetPosition());
                if (!position.IsValid) return Fail(result, State.AnimalStateMissing);
                // Animals count only within the plain radius, which is tighter than the post
                // search.
                if (FarmMembership.DistanceSquared(Point(center), position) > settings.Radius * (double)settings.Radius) continue;
                FarmMembership.AnimalKind kind = FarmMembership.Classify(prefab, localLoaded ? loaded.IsTamed() : zdo.GetBool(ZDOVars.s_tamed, false));
                if (kind == FarmMembership.AnimalKind.None) continue;
                // In live mode an unloaded animal leaves the snapshot incomplete, so the count
                // fails rather than undercounting.
                if (live && !loaded) return Fail(result, State.AnimalStateMissing);
                if (loaded && loaded.IsDead()) continue;
                float health = loaded ? loaded.GetHealth() : ReadHealth(zdo, prefab);
                if (!FarmMembership.Finite(health)) return Fail(result, State.AnimalStateMissing);
                // Select decides between overlapping farms, so an animal inside this radius still
                // goes uncounted when another post wins it.
                if (health <= 0 || FarmMembership.Select(position, farms) != ownerIdentity) continue;
                // labels caches one localized species name per kind; a null label, returned when
                // no Localization instance exists, is looked up again the next time.
                result.Counts.Add(kind, zdo.GetString(ZDOVars.s_tamedName, ""), labels[(int)kind] ?? (labels[(int)kind] = SpeciesLabel(kind)));
                // Only adult lox with a nonzero pregnancy value add to LoxPregnant.
                if (kind == FarmMembership.AnimalKind.LoxAdult && zdo.GetLong(ZDOVars.s_pregnant, 0) != 0) result.Counts.LoxPregnant++;
            }
            result.Status = State.Ready; return result;
        }
        internal static string SpeciesLabel(FarmMembership.AnimalKind kind)
        {
            // Kinds other than boar, lox and deer fall through to the wolf key; the result is null
            // when there is no Localization instance.
            return Localization.m_instance?.Localize(kind == FarmMembership.AnimalKind.BoarAdult || kind == FarmMembership.AnimalKind.BoarBaby ? "$enemy_boar" : kind == FarmMembership.AnimalKind.LoxAdult || kind == FarmMembership.AnimalKind.LoxBaby ? "$enemy_lox" : kind == FarmMembership.AnimalKind.DeerAdult || kind == FarmMembership.AnimalKind.DeerBaby ? "$enemy_deer" : "$enemy_wolf");
        }
        /// <summary>
        /// Falls back from stored health to stored max health to the prefab's base health. It
        /// returns NaN when none is available, which CountRecordsCore reports as
        /// AnimalStateMissing.
        /// </summary>
        private static float ReadHealth(ZDO zdo, string prefab)
        {
            float value; if (zdo.GetFloat(ZDOVars.s_health, out value)) return value;
            if (zdo.GetFloat(ZDOVars.s_maxHealth, out value)) return value;
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = source ? source.GetComponent<Character>() : null;
            return character ? character.m_health : float.NaN;
        }
        /// <summary>
        /// Counts are replaced so a failed snapshot never carries partial totals.
        /// </summary>
        private static Snapshot Fail(Snapshot result, State state) { result.Status = state; result.Counts = new FarmCounts(); return result; }
        /// <summary>
        /// Each adult must have a Procreation whose offspring is its paired child, and that child
        /// needs a Growup that grows back into the adult and inherits tameness. Any mismatch makes
        /// Scan report PrefabsUnavailable. ZNetScene.instance must be set.
        /// </summary>
        internal static bool VerifyPrefabs()
        {
            int pairs = DeerRegistration.Ready ? AnimalPrefabs.Length : AnimalPrefabs.Length - 2;
            for (int i = 0; i < pairs; i += 2)
            {
                GameObject adult = ZNetScene.instance.GetPrefab(AnimalPrefabs[i]), child = ZNetScene.instance.GetPrefab(AnimalPrefabs[i + 1]);
                if (!adult || !child || !adult.GetComponent<Character>() || !child.GetComponent<Character>()) return false;
                Procreation procreation = adult.GetComponent<Procreation>(); Growup growth = child.GetComponent<Growup>();
                if (!procreation || !growth || procreation.m_offspring != child || growth.m_grownPrefab != adult || !growth.m_inheritTame) return false;
            }
            return true;
        }
        /// <summary>
        /// Ready and Unavailable both fall through to the default waiting message.
        /// </summary>
        internal static string Explain(State state)
        {
            switch (state)
            {
                case State.InvalidFarm: return "Nearby Herdwarden shrines haven't loaded. Walk closer to them.";
                case State.ScanLimit: return "Too many animals here to count.";
                case State.AnimalStateMissing: return "Still loading the animals...";
                case State.PrefabsUnavailable: return "These animals can't be counted (another mod may have changed them).";
                case State.Denied: return "Stay near the shrine to request counts.";
                default: return "Waiting for the server to count the animals.";
            }
        }
    }
}
