/*
 * Keeps one small persistent record ZDO for each worker slot of a mining post, holding a
 * serialised MiningState that outlives the creature. Records are found by tokens derived from the
 * post identity and the slot index. A per-post cache rescans nearby records once it is ten seconds
 * old or one of its ZDOs has gone stale. Parsed states are cached by ZDO data revision, and both
 * caches are dropped whenever the ZDOMan instance changes. On the server, EnsureSlots creates
 * missing records up to the allowed slot count, and Save may run only on the record's owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    /// <summary>
    /// The Orebringer's persistent part: a small ZDO, findable without the creature being
    /// loaded. Each post owns its own slot tokens, so a second shrine never reuses
    /// another post's spirit.
    /// </summary>
    internal sealed class MiningRecord : MonoBehaviour
    {
        /// <summary>
        /// Live record components, maintained by Awake and OnDestroy.
        /// </summary>
        internal static readonly List<MiningRecord> Loaded = new List<MiningRecord>();
        internal const string IdentityKey = "fenvelor.mining.slot.v1";
        /// <summary>
        /// A slot lookup is reused for at most this many seconds of unscaled time.
        /// </summary>
        internal const float SlotCacheSeconds = 10;
        /// <summary>
        /// Caps on cached posts and parsed states; reaching a cap clears that whole cache instead
        /// of evicting single entries.
        /// </summary>
        internal const int MaxCachedPosts = 64, MaxCachedStates = 256;

        internal ZNetView View;
        void Awake() { View = GetComponent<ZNetView>(); Loaded.Add(this); }
        void OnDestroy() => Loaded.Remove(this);
        private static int Prefab => "Fenvelor_MiningRecord".GetStableHashCode();

        /// <summary>
        /// The ZDOMan the caches were built against; a different instance makes Observe forget
        /// everything.
        /// </summary>
        private static ZDOMan observed;

        /// <summary>
        /// A parsed state together with the ZDO data revision it was read at.
        /// </summary>
        private sealed class Parsed { internal uint Revision; internal MiningState State; }

        /// <summary>
        /// Per-post slot lookup: the post identity it was built for, when the scan succeeded, and
        /// parallel arrays of the 20 slot tokens and the records found for them, with null where
        /// none was found.
        /// </summary>
        private sealed class SlotCache
        {
            internal Guid Identity;
            internal float At;
            internal Guid[] Tokens;
            internal ZDO[] Records;
        }

        private static readonly Dictionary<ZDOID, Parsed> parsed = new Dictionary<ZDOID, Parsed>();
        private static readonly Dictionary<ZDOID, SlotCache> slotCaches = new Dictionary<ZDOID, SlotCache>();
        // Not thread-static: the snapshot assumes the game's main thread. Emptied again
        // after each lookup.
        private static readonly List<ZDO> buffer = new List<ZDO>();

        /// <summary>
        /// Records of any other prefab read as null.
        /// </summary>
        internal static MiningState Read(ZDO record) => record == null || record.GetPrefab() != Prefab ? null : MiningState.Read(record.GetByteArray("fenvelor.mining.state.v1"));

        /// <summary>Polling reads cache by ZDO revision, so an unloaded but unchanged worker is not deserialised every tick.</summary>
        internal static MiningState Peek(ZDO record)
        {
            if (record == null || record.GetPrefab() != Prefab) return null;
            Observe();
            // The cached state is reused only while the ZDO's data revision is unchanged.
            if (parsed.TryGetValue(record.m_uid, out Parsed p) && p.Revision == record.DataRevision) return p.State;
            // Worker ZDO ids disappear over time; the state is tiny and easy to reload.
            if (parsed.Count >= MaxCachedStates) parsed.Clear();
            MiningState state = Read(record);
            parsed[record.m_uid] = new Parsed { Revision = record.DataRevision, State = state };
            return state;
        }

        // Only the record's owner may save it; each save bumps the state's revision.
        internal static void Save(ZDO record, MiningState state)
        {
            // Throws when the record is missing, owned by another peer, or its revision cannot
            // grow any further.
            if (record == null || record.GetOwner() != ZNet.GetUID() || state.Revision == long.MaxValue)
                throw new InvalidOperationException("Mining record authority changed");
            // The revision rises before serialising, so the stored bytes carry the new value: a
            // state at revision 4 is written as 5.
            state.Revision++;
            record.Set("fenvelor.mining.state.v1", state.Serialize());
        }
        internal static ZDO Find(Vector3 anchor, Guid slot) => FarmStorage.Find(anchor, 2, IdentityKey, slot, Prefab);

        internal static ZDO Post(MiningState s) => FarmStorage.Find(s.Anchor, 2, MiningPost.IdentityKey, s.Post, "Fenvelor_MiningPost".GetStableHashCode());

        internal static ZDO Worker(ZDO record, MiningState s)
        {
            // Follows the record's Spawned connection to the worker ZDO.
            ZDO w = record == null ? null : ZDOMan.instance?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // The link counts only when the target is a mining spirit carrying this state's worker
            // id; otherwise the result is null.
            return w != null && w.GetPrefab() == "Fenvelor_MiningSpirit".GetStableHashCode() &&
                w.GetString("fenvelor.mining.worker.v1", "") == s.Worker.ToString("N") ? w : null;
        }

        /// <summary>The component only finds its stored ZDO id; it must not become a persistent lookup for unrelated entities.</summary>
        internal static ZDO For(MiningSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid()) return null;
            ZDO w = spirit.View.GetZDO();
            // The spirit ZDO stores the slot token and the anchor; a missing anchor falls back to
            // the origin.
            return FarmStorage.Identity(w, IdentityKey, out Guid token) ? Find(w.GetVec3("fenvelor.mining.anchor.v1", Vector3.zero), token) : null;
        }

        private static void Observe()
        {
            if (observed != ZDOMan.instance) { Forget(); observed = ZDOMan.instance; }
        }

        internal static void Forget() { slotCaches.Clear(); parsed.Clear(); }
        // Clears only this post's slots.
        internal static void Forget(ZDO post) { if (post != null) slotCaches.Remove(post.m_uid); }

        private static bool Fresh(SlotCache cache)
        {
            foreach (ZDO z in cache.Records)
                if (z != null && (!z.IsValid() || ZDOMan.instance?.GetZDO(z.m_uid) != z)) return false;
            return true;
        }

        private static SlotCache Cached(ZDO post, Guid identity)
        {
            Observe();
            // The cache is reused only for the same post identity, while it is younger than
            // SlotCacheSeconds and every cached record is still fresh.
            if (slotCaches.TryGetValue(post.m_uid, out SlotCache c) && c.Identity == identity && Time.unscaledTime - c.At < SlotCacheSeconds && Fresh(c)) return c;
            if (c == null || c.Identity != identity)
            {
                if (slotCaches.Count >= MaxCachedPosts) slotCaches.Clear();
                c = new SlotCache { Identity = identity, Tokens = new Guid[20], Records = new ZDO[20] };
                // Tokens depend only on the identity and the slot index, so they are built once
                // per identity.
                for (int i = 0; i < 20; i++) c.Tokens[i] = MiningState.SlotToken(identity, i);
                slotCaches[post.m_uid] = c;
            }
            // Records are cleared before the census, so a failed census leaves every slot empty.
            Array.Clear(c.Records, 0, c.Records.Length);
            // A census that is not Ready stamps the cache with negative infinity; it then never
            // counts as fresh, so the next call scans again.
            c.At = FarmCensus.CollectPrefab(post.GetPosition(), 2, Prefab, buffer) == FarmCensus.State.Ready ? Time.unscaledTime : float.NegativeInfinity;
            if (c.At > float.NegativeInfinity)
            {
                for (int i = 0; i < 20; i++) c.Records[i] = FarmStorage.FindInRecords(buffer, IdentityKey, c.Tokens[i], Prefab);
            }
            // The shared buffer is emptied so no ZDO stays referenced between lookups.
            buffer.Clear();
            return c;
        }
        /// <summary>Every allowed slot, plus any further slot that still holds a record.</summary>
        internal static IEnumerable<ZDO> Slots(ZDO post)
        {
            if (post == null || !FarmStorage.Identity(post, MiningPost.IdentityKey, out Guid identity)) yield break;
            var cache = Cached(post, identity);
            int allowed = MiningAttachment.WorkerSlots(post);
            // Example: with 3 allowed slots and a record left in slot 5, this yields slots 0, 1
            // and 2 (null where missing) and then slot 5.
            for (int slot = 0; slot < 20; slot++) if (slot < allowed || cache.Records[slot] != null) yield return cache.Records[slot];
        }

        /// <summary>
        /// Null records and unreadable states count as not living.
        /// </summary>
        internal static int Living(ZDO post) => Slots(post).Count(r => Peek(r)?.Living == true);

        /// <summary>True only for a ZDO id the server recorded as erased.</summary>
        internal static bool ProvenDestroyed(ZDOID id) =>
            id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);

        /// <summary>Finds one exact worker by its token. Duplicates are refused.</summary>
        internal static bool FindDisconnectedWorker(Guid token, out ZDO found)
        {
            found = null;
            // Runs on the server only, and is skipped when more than 100000 objects would have to
            // be scanned.
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance?.m_objectsByID == null || ZDOMan.instance.m_objectsByID.Count > 100000) return false;
            string expected = token.ToString("N");
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != "Fenvelor_MiningSpirit".GetStableHashCode() || z.GetString("fenvelor.mining.worker.v1", "") != expected) continue;
                // A second match clears the result and returns false.
                if (found != null) { found = null; return false; }
                found = z;
            }
            // Returns true with a null result when no worker matched.
            return true;
        }

        /// <summary>Creates this post's missing slots.</summary>
        internal static void EnsureSlots(ZDO post)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !FarmStorage.Identity(post, MiningPost.IdentityKey, out Guid identity)) return;
            var cache = Cached(post, identity);
            // Nothing is created when the census did not complete, since its empty slots are not
            // known to be empty.
            if (cache.At == float.NegativeInfinity) return;
            int allowed = MiningAttachment.WorkerSlots(post);
            bool changed = false;
            for (int slot = 0; slot < allowed; slot++) if (cache.Records[slot] == null)
            {
                ZDO created = ZDOMan.instance.CreateNewZDO(post.GetPosition(), Prefab); created.SetPrefab(Prefab); created.Persistent = true;
                created.Set(IdentityKey, cache.Tokens[slot].ToString("N"));
                // The initial state ties the record to the post identity, its slot token and its
                // index, with both anchor and last position at the post.
                Save(created, new MiningState { Post = identity, SlotIdentity = cache.Tokens[slot], Slot = slot, Anchor = post.GetPosition(), LastPosition = post.GetPosition() });
                changed = true;
            }
            // The cache is dropped so the next lookup rescans and sees the new records.
            if (changed) Forget(post);
            // Activity is notified even when no record was created.
            MiningActivity.Instance?.Notice(post);
        }
    }
}
