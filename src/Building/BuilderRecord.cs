/*
 * Keeps each worker slot's state in its own persistent ZDO and finds those ZDOs again. Read and
 * Save move a serialized BuilderState in and out of a record, and Save bumps its revision. Peek
 * caches parsed states per record and data revision. Slots and Living use a per-shrine cache of
 * four slot tokens, derived from the shrine's identity, and the records matching them that lie
 * within 2 m of the shrine. EnsureSlots creates missing records on the server. Both caches are
 * emptied when the ZDOMan instance changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Fenvelor.Building
{
/// <summary>Private persistent memory for one raiser slot.</summary>
sealed class BuilderRecord : MonoBehaviour
{
    internal ZNetView View;

    /// <summary>Only live records.</summary>
    internal static readonly List<BuilderRecord> Loaded = new List<BuilderRecord>();
    /// <summary>
    /// Every record component registers itself on wake and leaves Loaded when destroyed, so Loaded
    /// holds only live objects.
    /// </summary>
    void Awake() { View = GetComponent<ZNetView>(); Loaded.Add(this); }
    void OnDestroy() { Loaded.Remove(this); }

    internal const string IdentityKey = "fenvelor.builder.slot.v1";
    internal const float SlotCacheSeconds = 10F;
    // Cache bounds; a full cache is cleared.
    internal const int MaxCachedPosts = 64;
    internal const int MaxCachedStates = 256;
    /// <summary>
    /// A parsed state is paired with the DataRevision it came from, so a changed ZDO is parsed
    /// again.
    /// </summary>
    sealed class Parsed { internal uint Revision; internal BuilderState State; }
    /// <summary>
    /// One shrine's scan: the shrine identity, the time of the scan, one token per slot, and the
    /// record found for each token (null if none).
    /// </summary>
    sealed class SlotCache
    {
        internal Guid Identity;
        internal float At;
        internal Guid[] Tokens;
        internal ZDO[] Records;
    }
    /// <summary>
    /// The ZDOMan the caches belong to; when another instance appears, every cached ZDO is dropped.
    /// </summary>
    static ZDOMan observed;
    static readonly Dictionary<ZDOID, Parsed> parsed = new Dictionary<ZDOID, Parsed>();
    static readonly Dictionary<ZDOID, SlotCache> slotCaches = new Dictionary<ZDOID, SlotCache>();
    static readonly List<ZDO> buffer = new List<ZDO>();

    static int Prefab { get { return "Fenvelor_BuilderRecord".GetStableHashCode(); } }

    internal static BuilderState Read(ZDO record)
    {
        if (record == null || record.GetPrefab() != Prefab)
            return null;
        return BuilderState.Read(record.GetByteArray("fenvelor.builder.state.v1", null));
    }

    // Parsed states are kept per data revision, so an unchanged slot is
    // not deserialized again.
    internal static BuilderState Peek(ZDO record)
    {
        if (record == null || record.GetPrefab() != Prefab)
            return null;
        Observe();
        Parsed exact;
        // Reused only when the ZDO's DataRevision has not moved since the parse. Any write to the
        // record changes it and forces a new read.
        if (parsed.TryGetValue(record.m_uid, out exact) && exact.Revision == record.DataRevision)
            return exact.State;
        // Clearing the whole map at 256 entries keeps memory bounded at the cost of re-parsing.
        if (parsed.Count >= MaxCachedStates)
            parsed.Clear();
        BuilderState state = Read(record);
        parsed[record.m_uid] = new Parsed { Revision = record.DataRevision, State = state };
        return state;
    }

    internal static void Save(ZDO record, BuilderState state)
    {
        // Only the local owner may write. A revision already at long.MaxValue throws rather than
        // wrapping on the increment below.
        if (record == null || record.GetOwner() != ZNet.GetUID() || state.Revision == long.MaxValue)
            throw new InvalidOperationException("Builder record authority changed");
        state.Revision++;
        record.Set("fenvelor.builder.state.v1", state.Serialize());
    }

    /// <summary>Finds the record of one slot near its anchor.</summary>
    internal static ZDO Find(Vector3 anchor, Guid slot)
    {
        return Farming.FarmStorage.Find(anchor, 2F, IdentityKey, slot,
            "Fenvelor_BuilderRecord".GetStableHashCode());
    }

    internal static ZDO Post(BuilderState s)
    {
        return Farming.FarmStorage.Find(s.Anchor, 2F, "fenvelor.builder.post.v1",
            s.Post, "Fenvelor_BuilderPost".GetStableHashCode());
    }

    internal static ZDO Worker(ZDO record, BuilderState s)
    {
        // The body must be the record's Spawned connection, a spirit prefab, and carry this
        // state's worker token. Otherwise null is returned, so a reused or foreign body is not
        // taken for this slot's worker.
        ZDO body = record == null ? null : ZDOMan.instance?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
        if (body == null || body.GetPrefab() != "Fenvelor_BuilderSpirit".GetStableHashCode() ||
            body.GetString("fenvelor.builder.worker.v1", "") != s.Worker.ToString("N")) return null;
        return body;
    }

    internal static ZDO For(BuilderSpirit spirit)
    {
        if (!spirit || !spirit.View || !spirit.View.IsValid())
            return null;
        ZDO body = spirit.View.GetZDO();
        Guid slot;
        // The spirit's body stores its slot identity and anchor, and the record is then looked up
        // near that anchor.
        if (!Farming.FarmStorage.Identity(body, IdentityKey, out slot))
            return null;
        return Find(body.GetVec3("fenvelor.builder.anchor.v1", Vector3.zero), slot);
    }

    static void Observe()
    {
        if (!ReferenceEquals(observed, ZDOMan.instance))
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
        if (post != null)
        {
            slotCaches.Remove(post.m_uid);
        }
    }

    static bool Fresh(SlotCache cache)
    {
        foreach (ZDO record in cache.Records)
        {
            // A cached record counts only while it is valid and is still the very object ZDOMan
            // returns for its id; empty slots pass.
            if (record != null && (!record.IsValid() || !object.ReferenceEquals(ZDOMan.instance?.GetZDO(record.m_uid), record)))
                return false;
        }
        return true;
    }

    static SlotCache Cached(ZDO post, Guid identity)
    {
        Observe();
        SlotCache cache;
        // A cache is reused only for the same shrine identity, within 10 seconds of its scan, and
        // while every record in it is fresh. Otherwise the same cache object is rescanned.
        if (slotCaches.TryGetValue(post.m_uid, out cache) && cache.Identity == identity &&
            Time.unscaledTime - cache.At < SlotCacheSeconds && Fresh(cache))
            return cache;
        if (cache == null || cache.Identity != identity)
        {
            if (slotCaches.Count >= MaxCachedPosts)
                slotCaches.Clear();
            cache = new SlotCache
            {
                Identity = identity,
                Tokens = new Guid[4],
                Records = new ZDO[4]
            };
            for (int slot = 0; slot < cache.Tokens.Length; slot++)
                cache.Tokens[slot] = BuilderState.SlotToken(identity, slot);
            slotCaches[post.m_uid] = cache;
        }
        Array.Clear(cache.Records, 0, cache.Records.Length);
        // The records are filled only when CollectPrefab's result equals its default. Otherwise At
        // becomes negative infinity, all records stay null, and the next call rescans, since
        // unscaledTime minus negative infinity is never under 10.
        cache.At = Farming.FarmCensus.CollectPrefab(post.GetPosition(), 2F,
            Prefab, buffer) == default ? Time.unscaledTime : float.NegativeInfinity;
        if (cache.At > float.NegativeInfinity)
        {
            for (int slot = 0; slot < cache.Tokens.Length; slot++)
                cache.Records[slot] = Farming.FarmStorage.FindInRecords(buffer, IdentityKey, cache.Tokens[slot], Prefab);
        }
        // The scan buffer is shared by every call, so it is emptied before returning.
        buffer.Clear();
        return cache;
    }

    internal static IEnumerable<ZDO> Slots(ZDO post)
    {
        Guid identity;
        if (post == null || !Farming.FarmStorage.Identity(post, "fenvelor.builder.post.v1", out identity))
            yield break;
        SlotCache cache = Cached(post, identity);
        // Slots below the allowed count are yielded even when empty, and higher ones only when a
        // record exists. Example: allowed 2 and records [r0, null, null, r3] yield r0, null and
        // r3.
        int allowed = BuilderAttachment.WorkerSlots(post);
        for (int slot = 0; slot < cache.Tokens.Length; slot++)
            if (slot < allowed || cache.Records[slot] != null)
                yield return cache.Records[slot];
    }

    internal static int Living(ZDO post)
    {
        int n = 0;
        foreach (ZDO r in Slots(post))
        {
            BuilderState s = Peek(r);
            if (s != null && s.Living) n++;
        }
        return n;
    }

    /// <summary>Only a deletion recorded among this instance's dead ZDOs.</summary>
    internal static bool ProvenDestroyed(ZDOID id)
    {
        return id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
    }

    /// <summary>Server-only lookup of a worker body by its token through the
    /// string extra-data index.</summary>
    /// <returns>False for more than one matching body (corrupt/imported state).</returns>
    internal static bool FindDisconnectedWorker(Guid token, out ZDO found)
    {
        found = null;
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            return false;
        string key = token.ToString("N");
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
            "fenvelor.builder.worker.v1".GetStableHashCode()))
        {
            ZDO body = ZDOMan.instance.GetZDO(id);
            if (body == null || !body.IsValid() ||
                body.GetPrefab() != "Fenvelor_BuilderSpirit".GetStableHashCode() ||
                body.GetString("fenvelor.builder.worker.v1", "") != key) continue;
            // A second body with the same token clears found and returns false. No match returns
            // true with found null.
            if (found != null)
            {
                found = null;
                return false;
            }
            found = body;
        }
        return true;
    }

    /// <summary>On the server, creates the missing slot records of a post up
    /// to its allowed slot count, so a slot never has two records.</summary>
    internal static void EnsureSlots(ZDO post)
    {
        Guid identity;
        if (!ZNet.instance || !ZNet.instance.IsServer() || !Farming.FarmStorage.Identity(post, "fenvelor.builder.post.v1", out identity))
            return;
        SlotCache cache = Cached(post, identity);
        // Nothing is created from an incomplete scan, since every slot would look empty and get a
        // second record.
        if (cache.At == float.NegativeInfinity)
            return;
        int allowed = BuilderAttachment.WorkerSlots(post);
        bool created = false;
        for (int slot = 0; slot < allowed; slot++)
        {
            if (cache.Records[slot] != null) continue;
            ZDO rec = ZDOMan.instance.CreateNewZDO(post.GetPosition(), "Fenvelor_BuilderRecord".GetStableHashCode());
            rec.SetPrefab("Fenvelor_BuilderRecord".GetStableHashCode());
            // Persistent, like the placed posts.
            rec.Persistent = true;
            rec.Set(IdentityKey, cache.Tokens[slot].ToString("N"));
            // Save throws unless the new record is owned locally. Each new state starts at the
            // shrine's position.
            Save(rec, new BuilderState { Post = identity, SlotIdentity = cache.Tokens[slot], Slot = slot,
                Anchor = post.GetPosition(), LastPosition = post.GetPosition(),
                DeliverSpot = post.GetPosition() });
            created = true;
        }
        // The next Cached call rescans, so it finds the records just made.
        if (created)
            Forget(post);
    }
}
}
