/*
 * Keeps one persistent record per guard slot of a shrine, each holding serialized guard state.
 * Records are found near the shrine by tokens derived from the shrine's identity and the slot
 * index. Slots caches the records found per shrine and rescans once the cache is ten seconds old
 * or holds a record that is no longer valid. Peek caches parsed state per record until its data
 * revision changes, and both caches start over when the world's ZDOMan changes. The server fills
 * missing allowed slots in EnsureSlots and writes through Save, which demands ownership and bumps
 * the state revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // One persistent record per guard slot, found beside its post by a slot token.
    internal sealed class GuardRecord : MonoBehaviour
    {
        /// <summary>
        /// Each record stores its slot token under this key as 32 hex digits. Find and
        /// FindInRecords match on it.
        /// </summary>
        internal const string IdentityKey = "fenvelor.guard.slot.v1";
        internal const float SlotCacheSeconds = 10f;
        /// <summary>
        /// Size caps. Reaching either count clears that whole cache instead of removing single
        /// entries.
        /// </summary>
        internal const int MaxCachedPosts = 64;
        internal const int MaxCachedStates = 256;
        const string StateKey = "fenvelor.guard.state.v1";
        const string WorkerKey = "fenvelor.guard.worker.v1";
        /// <summary>
        /// Length of the token and record arrays. Slots and EnsureSlots look at no more than this
        /// many slots.
        /// </summary>
        const int SlotCount = 8;

        internal ZNetView View;
        /// <summary>
        /// The ZDOMan the caches were filled from, compared by reference in Observe.
        /// </summary>
        static ZDOMan observed;
        internal static readonly List<GuardRecord> Loaded = new List<GuardRecord>();
        static readonly Dictionary<ZDOID, Parsed> parsed = new Dictionary<ZDOID, Parsed>();
        static readonly Dictionary<ZDOID, SlotCache> slotCaches = new Dictionary<ZDOID, SlotCache>();
        /// <summary>
        /// Shared scratch list for census results, emptied at the end of each Cached call.
        /// </summary>
        static readonly List<ZDO> buffer = new List<ZDO>();

        sealed class Parsed
        {
            internal uint Revision;
            internal GuardState State;
        }

        sealed class SlotCache
        {
            internal Guid Identity;
            internal float At;
            internal Guid[] Tokens;
            internal ZDO[] Records;
        }

        void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        void OnDestroy()
        {
            Loaded.Remove(this);
        }

        static int Prefab { get { return "Fenvelor_GuardRecord".GetStableHashCode(); } }

        internal static GuardState Read(ZDO record)
        {
            // Parses without caching. A ZDO of any other prefab gives null.
            if (record == null || record.GetPrefab() != Prefab) return null;
            return GuardState.Read(record.GetByteArray(StateKey));
        }

        // A parsed state is reused while the record's data revision is unchanged.
        internal static GuardState Peek(ZDO record)
        {
            if (record == null || record.GetPrefab() != Prefab) return null;
            Observe();
            Parsed cached;
            if (parsed.TryGetValue(record.m_uid, out cached) && cached.Revision == record.DataRevision) return cached.State;
            // Clearing at 256 before the add keeps the table at no more than 256 entries.
            if (parsed.Count >= MaxCachedStates) parsed.Clear();
            GuardState state = Read(record);
            // Whatever Read returns is cached, null included, until the record's revision changes.
            parsed[record.m_uid] = new Parsed { Revision = record.DataRevision, State = state };
            return state;
        }

        // Only the owner of the record may write it.
        internal static void Save(ZDO record, GuardState state)
        {
            // Throws instead of writing when this peer is not the owner or the revision cannot
            // grow. The revision is raised before serializing, so the stored bytes carry the new
            // number, and the caller's state object is changed too.
            if (record == null || record.GetOwner() != ZNet.GetUID() || state.Revision == long.MaxValue)
                throw new InvalidOperationException("Guard record authority changed");
            state.Revision++;
            record.Set(StateKey, state.Serialize());
        }

        internal static ZDO Find(Vector3 anchor, Guid slot)
        {
            // The search radius is 2 around the anchor, and records are created at the post's
            // position.
            return FarmStorage.Find(anchor, 2f, IdentityKey, slot, Prefab);
        }

        internal static ZDO Post(GuardState s)
        {
            return FarmStorage.Find(s.Anchor, 2f, GuardPost.IdentityKey, s.Post, "Fenvelor_GuardPost".GetStableHashCode());
        }

        internal static ZDO Worker(ZDO record, GuardState s)
        {
            // The record points to its worker through a Target connection. The link counts only if
            // the target is a guard spirit whose worker token equals the state's Worker; otherwise
            // null.
            ZDO worker = record == null ? null
                : ZDOMan.instance?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            if (worker == null || worker.GetPrefab() != "Fenvelor_GuardSpirit".GetStableHashCode()
                || worker.GetString(WorkerKey, "") != s.Worker.ToString("N"))
                return null;
            return worker;
        }

        internal static ZDO For(GuardSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid()) return null;
            ZDO zdo = spirit.View.GetZDO();
            Guid slot;
            if (!FarmStorage.Identity(zdo, IdentityKey, out slot)) return null;
            // The spirit carries its slot token and its post's anchor. A missing anchor reads as
            // the origin.
            return Find(zdo.GetVec3("fenvelor.guard.anchor.v1", Vector3.zero), slot);
        }

        // Caches belong to one world; a new ZDOMan starts them over.
        static void Observe()
        {
            if (observed != ZDOMan.instance)
            {
                Forget();
                observed = ZDOMan.instance;
            }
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

        static bool Fresh(SlotCache cache)
        {
            // Empty slots do not affect freshness. A cached record that is invalid, or is not the
            // object ZDOMan holds for its id, makes the cache stale.
            foreach (ZDO record in cache.Records)
            {
                if (record == null) continue;
                if (!record.IsValid() || ZDOMan.instance?.GetZDO(record.m_uid) != record) return false;
            }
            return true;
        }

        static SlotCache Cached(ZDO post, Guid identity)
        {
            Observe();
            SlotCache cache;
            if (slotCaches.TryGetValue(post.m_uid, out cache) && cache.Identity == identity
                && Time.unscaledTime - cache.At < SlotCacheSeconds && Fresh(cache))
                return cache;
            // Tokens are derived only for a new post or a changed identity. Otherwise the arrays
            // are reused and only the records are filled again.
            if (cache == null || cache.Identity != identity)
            {
                if (slotCaches.Count >= MaxCachedPosts) slotCaches.Clear();
                cache = new SlotCache { Identity = identity, Tokens = new Guid[SlotCount], Records = new ZDO[SlotCount] };
                for (int i = 0; i < SlotCount; i++)
                    cache.Tokens[i] = GuardState.SlotToken(identity, i);
                slotCaches[post.m_uid] = cache;
            }
            Array.Clear(cache.Records, 0, cache.Records.Length);
            // An incomplete census leaves the slots unknown rather than empty.
            cache.At = FarmCensus.CollectPrefab(post.GetPosition(), 2f, Prefab, buffer) == 0
                ? Time.unscaledTime : float.NegativeInfinity;
            if (cache.At > float.NegativeInfinity)
            {
                for (int i = 0; i < SlotCount; i++)
                    cache.Records[i] = FarmStorage.FindInRecords(buffer, IdentityKey, cache.Tokens[i], Prefab);
            }
            buffer.Clear();
            return cache;
        }

        internal static IEnumerable<ZDO> Slots(ZDO post)
        {
            Guid identity;
            if (post == null || !FarmStorage.Identity(post, GuardPost.IdentityKey, out identity)) yield break;
            SlotCache cache = Cached(post, identity);
            int allowed = GuardAttachment.WorkerSlots(post);
            for (int i = 0; i < SlotCount; i++)
            {
                // Allowed slots are yielded even when empty, as null. Slots past the allowance
                // appear only when a record exists there: with 3 allowed and a record in slot 5,
                // the yield is slots 0, 1, 2 and 5.
                if (i < allowed || cache.Records[i] != null)
                    yield return cache.Records[i];
            }
        }

        internal static int Living(ZDO post)
        {
            // Empty slots yield null, and Peek of null is null, so they count as not living.
            return Slots(post).Count(r => Peek(r)?.Living ?? false);
        }

        internal static bool ProvenDestroyed(ZDOID id)
        {
            // Destroyed only when ZDOMan lists the id among dead ZDOs. An id it does not know is
            // not proof.
            return id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
        }

        // Server only. Two workers with the same token leave nothing found and report failure.
        internal static bool FindDisconnectedWorker(Guid token, out ZDO found)
        {
            found = null;
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
            string text = token.ToString("N");
            // Scans every ZDO that holds a string under the worker key hash, then matches prefab
            // and token text.
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, WorkerKey.GetStableHashCode()))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == "Fenvelor_GuardSpirit".GetStableHashCode()
                    && zdo.GetString(WorkerKey, "") == text)
                {
                    if (found != null)
                    {
                        found = null;
                        return false;
                    }
                    found = zdo;
                }
            }
            // True with found null when nothing matches, and true with the match when exactly one
            // matches.
            return true;
        }

        // The server creates a record for every allowed slot that has none.
        internal static void EnsureSlots(ZDO post)
        {
            Guid identity;
            if (!ZNet.instance || !ZNet.instance.IsServer() || !FarmStorage.Identity(post, GuardPost.IdentityKey, out identity)) return;
            SlotCache cache = Cached(post, identity);
            // With an unknown census nothing is created, so a record the census missed is not
            // duplicated.
            if (cache.At == float.NegativeInfinity) return;
            int allowed = GuardAttachment.WorkerSlots(post);
            bool created = false;
            // Only allowed slots are filled. Records in slots past the allowance are left as they
            // are.
            for (int i = 0; i < allowed; i++)
            {
                if (cache.Records[i] != null) continue;
                ZDO record = ZDOMan.instance.CreateNewZDO(post.GetPosition(), Prefab);
                record.SetPrefab(Prefab);
                record.Persistent = true;
                record.Set(IdentityKey, cache.Tokens[i].ToString("N"));
                // The new state starts with its anchor, last position and delivery spot at the
                // post. Save raises its revision from the initial value.
                Save(record, new GuardState
                {
                    Post = identity, SlotIdentity = cache.Tokens[i], Slot = i, Anchor = post.GetPosition(),
                    LastPosition = post.GetPosition(), DeliverSpot = post.GetPosition()
                });
                created = true;
            }
            // Drops this post's slot cache so the next lookup rescans and sees the new records.
            if (created) Forget(post);
            GuardActivity.Instance?.Notice(post);
        }
    }
}
