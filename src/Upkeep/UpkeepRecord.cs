/*
 * Stores each shrine worker slot as a persistent record object whose byte array holds a serialized
 * UpkeepState, and resolves the objects linked to it: the shrine post, the spawned spirit and the
 * slot's own record. Lookups are spatial, matching an identity string within 2 m. A post's four
 * slot tokens are derived from the post's identity, so the same records are found again whenever
 * the post is scanned. Parsed states and per-post slot scans live in static caches that are
 * emptied whenever ZDOMan.instance changes. On the server, EnsureSlots fills empty allowed slots
 * with new records, and Save needs the local peer to own the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Upkeep
{
    /// <summary>
    /// Attached to the record prefab; each instance adds itself to Loaded on Awake and removes
    /// itself on OnDestroy, so Loaded holds only records currently instantiated.
    /// </summary>
    internal sealed class UpkeepRecord : MonoBehaviour
    {
        internal const string IdentityKey = "fenvelor.upkeep.slot.v1";
        internal const float SlotCacheSeconds = 10f;
        internal const int MaxCachedPosts = 64;
        internal const int MaxCachedStates = 256;
        internal static readonly List<UpkeepRecord> Loaded = new List<UpkeepRecord>();
        /// <summary>
        /// Keyed by object id; an entry is reused only while its stored revision equals the
        /// object's DataRevision.
        /// </summary>
        private static readonly Dictionary<ZDOID, Parsed> parsed = new Dictionary<ZDOID, Parsed>();
        private static readonly Dictionary<ZDOID, SlotCache> slotCaches =
            new Dictionary<ZDOID, SlotCache>();
        /// <summary>
        /// Scratch list shared by every call to Cached, which fills it and clears it before
        /// returning.
        /// </summary>
        private static readonly List<ZDO> buffer = new List<ZDO>();
        internal ZNetView View;
        private static ZDOMan observed;
        private sealed class Parsed { internal uint Revision; internal UpkeepState State; }
        private sealed class SlotCache
        {
            internal Guid Identity;
            internal float At;
            internal Guid[] Tokens;
            internal ZDO[] Records;
        }
        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy() { Loaded.Remove(this); }

        private static int Prefab { get { return UpkeepRegistration.RecordName.GetStableHashCode(); } }

        internal static UpkeepState Read(ZDO record)
        {
            if (record == null || record.GetPrefab() != Prefab) return null;
            return UpkeepState.Read(record.GetByteArray("fenvelor.upkeep.state.v1"));
        }

        /// <summary>
        /// A null state is cached as well. When the cache reaches 256 entries it is cleared as a
        /// whole rather than one entry being evicted.
        /// </summary>
        internal static UpkeepState Peek(ZDO record)
        {
            if (record == null || record.GetPrefab() != Prefab) return null;
            Observe();
            Parsed cached;
            if (parsed.TryGetValue(record.m_uid, out cached) &&
                cached.Revision == record.DataRevision)
                return cached.State;
            if (parsed.Count >= MaxCachedStates) parsed.Clear();
            var state = Read(record);
            parsed[record.m_uid] = new Parsed { Revision = record.DataRevision, State = state };
            return state;
        }
        internal static void Save(ZDO record, UpkeepState state)
        {
            // The revision is raised before serializing, so a state at revision 3 is written as 4,
            // and a state already at long.MaxValue throws instead of wrapping.
            if (record == null || record.GetOwner() != ZNet.GetUID() ||
                state.Revision == long.MaxValue)
                throw new InvalidOperationException("Upkeep record authority changed");
            ++state.Revision;
            record.Set("fenvelor.upkeep.state.v1", state.Serialize());
        }

        internal static ZDO Find(Vector3 anchor, Guid slot)
        {
            return FarmStorage.Find(anchor, 2f,
                IdentityKey, slot, Prefab);
        }

        internal static ZDO Post(UpkeepState s)
        {
            return FarmStorage.Find(s.Anchor, 2f,
                "fenvelor.upkeep.post.v1", s.Post,
                UpkeepRegistration.PostName.GetStableHashCode());
        }

        internal static ZDO Worker(ZDO record, UpkeepState s)
        {
            ZDO worker = record == null || ZDOMan.instance == null
                ? null
                : ZDOMan.instance.GetZDO(
                    record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // The spawned connection alone is not trusted. The linked object must also be a spirit
            // whose worker token matches this state, otherwise null is returned.
            if (worker == null ||
                worker.GetPrefab() != UpkeepRegistration.SpiritName.GetStableHashCode() ||
                worker.GetString("fenvelor.upkeep.worker.v1", "") != s.Worker.ToString("N"))
                return null;
            return worker;
        }

        /// <summary>
        /// A spirit's own object carries its slot token under IdentityKey and the anchor it was
        /// bound to; a missing anchor falls back to the world origin.
        /// </summary>
        internal static ZDO For(UpkeepSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid()) return null;
            ZDO me = spirit.View.GetZDO();
            Guid slot;
            if (!FarmStorage.Identity(me, IdentityKey, out slot)) return null;
            return Find(me.GetVec3("fenvelor.upkeep.anchor.v1", Vector3.zero), slot);
        }

        private static void Observe()
        {
            // Cached ids belong to the previous ZDOMan, so both caches are emptied when the
            // instance changes.
            if (observed != ZDOMan.instance) { Forget(); observed = ZDOMan.instance; }
        }

        internal static void Forget()
        {
            slotCaches.Clear();
            parsed.Clear();
        }

        internal static void Forget(ZDO post)
        {
            if (post != null) slotCaches.Remove(post.m_uid);
        }

        /// <summary>
        /// A cache is stale when any record it holds is invalid or is no longer the object ZDOMan
        /// returns for that id; empty slots never make it stale.
        /// </summary>
        private static bool Fresh(SlotCache cache)
        {
            foreach (var record in cache.Records)
                if (record != null &&
                    (!record.IsValid() ||
                     ZDOMan.instance?.GetZDO(record.m_uid) != record))
                    return false;
            return true;
        }

        private static SlotCache Cached(ZDO post, Guid identity)
        {
            Observe();
            SlotCache cache;
            // Reused only when the post identity matches, the scan is under 10 seconds old in
            // unscaled time, and every cached record is still live.
            if (slotCaches.TryGetValue(post.m_uid, out cache) &&
                cache.Identity == identity &&
                Time.unscaledTime - cache.At < SlotCacheSeconds && Fresh(cache))
                return cache;
            // Tokens depend only on the post identity, so they are rebuilt only when it changes;
            // once 64 posts are cached the whole dictionary is cleared.
            if (cache == null || cache.Identity != identity)
            {
                if (slotCaches.Count >= MaxCachedPosts) slotCaches.Clear();
                cache = new SlotCache {
                    Identity = identity,
                    Tokens = new Guid[4],
                    Records = new ZDO[4],
                };
                for (int i = 0; i < 4; i++)
                    cache.Tokens[i] = UpkeepState.SlotToken(identity, i);
                slotCaches[post.m_uid] = cache;
            }
            Array.Clear(cache.Records, 0, cache.Records.Length);
            // A zero return from CollectPrefab stamps the current time; any other return sets At
            // to negative infinity and leaves every record null, and since now minus negative
            // infinity is never under 10 the next call rescans.
            cache.At = FarmCensus.CollectPrefab(post.GetPosition(),
                2f, Prefab, buffer) == 0
                    ? Time.unscaledTime : float.NegativeInfinity;
            if (cache.At > float.NegativeInfinity)
                for (int i = 0; i < cache.Tokens.Length; i++)
                    cache.Records[i] = FarmStorage.FindInRecords(
                        buffer, IdentityKey, cache.Tokens[i], Prefab);
            buffer.Clear();
            return cache;
        }

        internal static IEnumerable<ZDO> Slots(ZDO post)
        {
            Guid s;
            if (post == null || !FarmStorage.Identity(post, "fenvelor.upkeep.post.v1", out s))
                yield break;
            SlotCache cache = Cached(post, s);
            // Slots below the allowed count are yielded even when empty, higher slots only when a
            // record exists; with two allowed and records [A, null, null, D] this yields A, null,
            // D.
            int allowed = UpkeepAttachment.WorkerSlots(post);
            for (int i = 0; i < 4; i++)
                if (i < allowed || cache.Records[i] != null)
                    yield return cache.Records[i];
        }

        internal static int Living(ZDO post)
        {
            // Empty slots and unreadable states give a null Peek and are not counted.
            return Slots(post).Count(r => Peek(r)?.Living == true);
        }

        internal static bool ProvenDestroyed(ZDOID id)
        {
            return id != ZDOID.None && ZDOMan.instance != null &&
                ZDOMan.instance.m_deadZDOs.ContainsKey(id);
        }

        /// <summary>
        /// True means the search was conclusive: found is the single matching spirit, or null when
        /// there is none. False means it could not run off the server, or more than one spirit
        /// carries the token, and found is then reset to null.
        /// </summary>
        internal static bool FindDisconnectedWorker(Guid token, out ZDO found)
        {
            found = null;
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return false;
            string wanted = token.ToString("N");
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
                "fenvelor.upkeep.worker.v1".GetStableHashCode()))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null || !z.IsValid() ||
                    z.GetPrefab() != UpkeepRegistration.SpiritName.GetStableHashCode() ||
                    z.GetString("fenvelor.upkeep.worker.v1", "") != wanted) continue;
                if (found != null) { found = null; return false; }
                found = z;
            }
            return true;
        }

        internal static void EnsureSlots(ZDO post)
        {
            Guid s;
            if (!ZNet.instance || !ZNet.instance.IsServer() ||
                !FarmStorage.Identity(post, "fenvelor.upkeep.post.v1", out s)) return;
            SlotCache cached = Cached(post, s);
            // After a failed census every slot reads as empty, so creating records here would
            // ignore records that exist but were not scanned.
            if (cached.At == float.NegativeInfinity) return;
            int allowed = UpkeepAttachment.WorkerSlots(post);
            bool created = false;
            // Only slots below the allowed count get records; higher slots are never created here.
            for (int i = 0; i < allowed; i++)
            {
                if (cached.Records[i] != null) continue;
                ZDO record = ZDOMan.instance.CreateNewZDO(post.GetPosition(), Prefab);
                record.SetPrefab(Prefab);
                record.Persistent = true;
                record.Set(IdentityKey, cached.Tokens[i].ToString("N"));
                // Each new record starts with its post, slot token and index, and with the post's
                // position as anchor, last position and delivery spot.
                Save(record, new UpkeepState {
                    Post = s, SlotIdentity = cached.Tokens[i], Slot = i,
                    Anchor = post.GetPosition(), LastPosition = post.GetPosition(),
                    DeliverSpot = post.GetPosition()
                });
                created = true;
            }
            // Dropping the post's cache makes the next lookup rescan and pick up the new records.
            if (created) Forget(post);
        }
    }
}
