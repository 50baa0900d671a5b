using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fenvelor.Away;
using Fenvelor.Farming;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>
///     Server-side driver for the guard shrines: finds shrines with guard records, moves each
///     Hearthguard's worker, keeps followers with their player, clears dungeons while nobody is
///     near, leases the serpent's sites for the chests guards deliver to, and tallies the
///     trophies of the spawners bound to a shrine.
/// </summary>
internal sealed class GuardActivity : MonoBehaviour
{
    private sealed class Site
    {
        internal Guid Key;
        internal Guid Post;
        internal ZDOID Subject;
        internal float Touched;
        internal readonly HashSet<Vector2s> Sectors = new();
    }

    /// <summary>How close to a site's subject a worker must be to be carried with it.</summary>
    internal const float BodyReach = 30f;
    /// <summary>How often a shrine's list of records is read again.</summary>
    internal const float ProtectionSeconds = 10f;
    /// <summary>How often records and shrines are forwarded to the holder of a worker.</summary>
    internal const float ForwardSeconds = 3f;
    /// <summary>How often free shrines are looked for.</summary>
    internal const float DiscoverySeconds = 60f;
    /// <summary>How often the guards of shrines with nobody near are logged.</summary>
    internal const float DiagnosisSeconds = 60f;
    /// <summary>Shrines are ticked per frame within this bound; the rest wait for the next frame.</summary>
    internal const double BudgetMs = 1.5;

    internal static GuardActivity Instance;

    private ZNet world;
    private ZNetScene scene;
    private readonly List<ZDO> posts = new();
    private readonly List<ZDOID> discovered = new();
    private readonly HashSet<ZDOID> known = new();
    private readonly Dictionary<ZDOID, Track> tracks = new();
    private readonly Dictionary<Guid, Site> sites = new();
    private readonly Dictionary<ZDOID, float> moved = new();
    private readonly Stopwatch budget = new();

    private int cursor;
    private int discoveryCursor;
    private float nextScan;
    private float nextDiagnosis;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        Clear();
        if (Instance == this) Instance = null;
    }

    /// <summary>Settles every site with the serpent and forgets all guarding state.</summary>
    private void Clear()
    {
        foreach (Site s in sites.Values) SerpentActivity.Instance?.Settle(s.Key);
        posts.Clear();
        discovered.Clear();
        known.Clear();
        tracks.Clear();
        sites.Clear();
        moved.Clear();
        cursor = discoveryCursor = 0;
        nextScan = nextDiagnosis = 0f;
    }

    /// <summary>A shrine-and-subject pair's stable address on the serpent: one site per leased
    ///     object per shrine.</summary>
    internal static Guid SiteKey(Guid post, ZDOID subject)
    {
        using SHA256 s = SHA256.Create();
        // The key is the first 16 bytes of a SHA-256 over the prefixed shrine and subject ids, so
        // it is the same on every run and on every server; changing the prefix or format gives
        // every existing site a new key that no longer matches its serpent lease.
        return new Guid(s.ComputeHash(Encoding.UTF8.GetBytes(
            "Fenvelor.GuardSite.v1:" + post.ToString("N") + ":" + subject.UserID + ":" + subject.ID))
            .Take(16).ToArray());
    }

    private void Update()
    {
        // A new ZNet or ZNetScene means another world, so every cached ZDO, cursor and site
        // belongs to the old one and is settled and forgotten before anything runs.
        if (world != ZNet.instance || scene != ZNetScene.instance)
        {
            Clear();
            world = ZNet.instance;
            scene = ZNetScene.instance;
        }
        if (world == null || !world.IsServer() || ZDOMan.instance == null
            || scene == null || ZoneSystem.instance == null || !GuardRegistration.Ready
            || SerpentActivity.Instance == null || GuardNetwork.Instance == null) return;

        budget.Restart();
        float now = Time.unscaledTime;
        Discover(now);
        if (now >= nextDiagnosis)
        {
            nextDiagnosis = now + DiagnosisSeconds;
            Diagnose();
        }
        // Shrines are visited round-robin from cursor, so a frame cut short by the budget resumes
        // with the next shrine on the following frame rather than starving the tail of the list.
        for (var done = 0; done < posts.Count && budget.Elapsed.TotalMilliseconds < BudgetMs; done++)
        {
            // Taken modulo on every pass because removals below can shrink the list under the
            // cursor: with 5 shrines, cursor 4 and shrine 4 removed, the next pass wraps to 0.
            cursor %= posts.Count;
            ZDO post = posts[cursor++];
            // Dropped when the manager no longer returns this very instance for the id, or the
            // prefab changed, so a stale object is never ticked.
            if (post == null || !post.IsValid() || ZDOMan.instance.GetZDO(post.m_uid) != post
                || post.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode())
            {
                if (post != null) { known.Remove(post.m_uid); tracks.Remove(post.m_uid); }
                // Stepping the cursor back keeps the shrine that slides into the freed index from
                // being skipped, and done-- keeps a removal from counting as a visit.
                posts.RemoveAt(--cursor);
                done--;
                continue;
            }
            Tick(post, now);
        }
        // Sites not leased for 3 seconds belong to shrines that stopped ticking (removed, starved
        // by the budget or without identity); ToArray because Drop edits the dictionary.
        foreach (Site s in sites.Values.Where(s => now - s.Touched > 3f).ToArray()) Drop(s);
    }

    /// <summary>Finds shrines by the guard identity stored on their ZDOs, a batch per frame,
    ///     scanning again once a minute.</summary>
    private void Discover(float now)
    {
        if (now < nextScan) return;
        // Batches are 0.1 s apart: 100 found ids take 7 batches of 16, about 0.7 s, and then
        // scanning waits a full minute.
        nextScan = now + 0.1f;
        if (discoveryCursor < discovered.Count)
        {
            for (var i = 0; i < 16 && discoveryCursor < discovered.Count; i++)
            {
                ZDO post = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
                if (post != null && post.IsValid() && post.GetPrefab() == "Fenvelor_GuardPost".GetStableHashCode()
                    && known.Add(post.m_uid))
                    posts.Add(post);
            }
            // A finished batch run, or a scan that found nothing, waits DiscoverySeconds before
            // the id list is rebuilt.
            if (discoveryCursor >= discovered.Count) nextScan = now + DiscoverySeconds;
            return;
        }
        discovered.Clear();
        discoveryCursor = 0;
        discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
            "fenvelor.guard.post.v1".GetStableHashCode()));
        if (discovered.Count == 0) nextScan = now + DiscoverySeconds;
    }

    /// <summary>A shrine whose record has just been written joins the watch without waiting for
    ///     the next discovery pass.</summary>
    internal void Notice(ZDO post)
    {
        if (post == null || !post.IsValid() || post.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode()
            || world == null || !world.IsServer()) return;
        // known keeps a shrine from being listed twice when discovery and Notice both find it.
        if (known.Add(post.m_uid)) posts.Add(post);
    }

    /// <summary>The Hearthguard records following one player, on whichever shrines this server
    ///     knows of.</summary>
    internal IEnumerable<ZDO> FollowersOf(long player)
    {
        // 0 stands for no player, so no record can match it.
        if (player == 0) yield break;
        // A snapshot, because this enumerator is lazy and posts can change between yields.
        foreach (ZDO post in posts.ToArray())
        {
            if (post == null || !post.IsValid()) continue;
            foreach (ZDO record in GuardRecord.Slots(post))
                if (record != null && GuardRecord.Peek(record)?.FollowPlayer == player) yield return record;
        }
    }

    /// <summary>Logs the living Hearthguards of every shrine with no player near it.</summary>
    private void Diagnose()
    {
        foreach (ZDO post in posts)
        {
            if (post == null || !post.IsValid() || SerpentActivity.PlayerArea(post.GetPosition())) continue;
            List<string> lines = new();
            foreach (ZDO z in GuardRecord.Slots(post))
            {
                GuardState s = GuardRecord.Peek(z);
                if (z == null || s == null || !s.Living) continue;
                lines.Add($"Hearthguard {s.Slot + 1} {s.Phase} \"{s.Status}\"" +
                    (GuardRecord.Worker(z, s) == null ? "; no body" : "") +
                    $"; {s.Kills} tallied kills, {s.Collected} items" +
                    (s.FollowPlayer != 0 ? $"; follows {s.FollowName}{(s.FollowActive ? "" : " (offline)")}" : ""));
            }
            if (lines.Count == 0) continue;
            Jotunn.Logger.LogInfo($"Fenvelor guard away: shrine {post.GetPosition():0}, {GuardSpawner.Bound(post).Count} spawners");
            foreach (var line in lines) Jotunn.Logger.LogInfo("Fenvelor guard away:   " + line);
        }
    }

    /// <summary>One shrine's pass: assigned Hearthguards are called home when their post is gone
    ///     or the shrine is not armed, dungeon gates are opened for clearing ones, and every
    ///     worker follows, clears or moves; then the shrine's sites are leased and its spawners
    ///     tallied.</summary>
    private void Tick(ZDO post, float now)
    {
        // Each shrine keeps its own Track, so throttles and forwarding times are per shrine.
        if (!tracks.TryGetValue(post.m_uid, out Track t)) tracks[post.m_uid] = t = new Track();
        // A shrine whose identity cannot be read returns before NextTick is set, so it is checked
        // again on its next turn.
        if (now < t.NextTick || !FarmStorage.Identity(post, "fenvelor.guard.post.v1", out Guid post_id)) return;
        t.NextTick = now + 0.1f;
        // The slot list is reread at most every ProtectionSeconds; RecordsAt starts at negative
        // infinity so the first tick always reads it.
        if (t.Records == null || now - t.RecordsAt > ProtectionSeconds)
        {
            t.Records = GuardRecord.Slots(post).Where(r => r != null).Select(r => r.m_uid).ToArray();
            t.RecordsAt = now;
        }
        List<Entry> entries = new();
        foreach (ZDOID rid in t.Records)
        {
            ZDO z = ZDOMan.instance.GetZDO(rid);
            GuardState s = GuardRecord.Peek(z);
            if (z != null && s != null && s.Phase != GuardState.Step.Vacant && s.Phase != GuardState.Step.Dead)
                entries.Add(new() { Record = z, State = s, Worker = GuardRecord.Worker(z, s) });
        }
        // Decided once per tick so all of the shrine's Hearthguards are forwarded together, and
        // Forwarded is stamped only after the loop.
        bool forward = now - t.Forwarded >= ForwardSeconds;
        bool armed = GuardPost.Armed(post);
        foreach (Entry e in entries)
        {
            if (e.State.Assigned)
            {
                var home = ZDOMan.instance.GetZDO(e.State.AssignedPost);
                // A missing or proven-destroyed post is checked before arming, so that case always
                // calls home with 1 even when the shrine is also unarmed.
                if (home == null || !home.IsValid() || GuardRecord.ProvenDestroyed(e.State.AssignedPost))
                    GuardNetwork.Instance.CallHome(e.Record, 1);
                else if (!armed) GuardNetwork.Instance.CallHome(e.Record, 2);
                else if (GuardClearing.Current(e.State, out Vector2s clearing, out _)
                         && MiningDungeon.Inspect(clearing).ClosedGates > 0) DungeonKey.Open(home, clearing);
            }
            else if (armed && !PostWork.Disabled(post)
                     && GuardClearing.Current(e.State, out Vector2s clearing, out _)
                     && MiningDungeon.Inspect(clearing).ClosedGates > 0) DungeonKey.Open(post, clearing);
            Claim(e.Record);
            // Pulsed only when the server holds the record; Claim leaves it with a client whose
            // player is in its area.
            if (e.Record.GetOwner() == ZNet.GetUID()) GuardNetwork.Instance.PulseRecord(e.Record.m_uid);
            // A Hearthguard following a present player neither clears nor moves; Clearing
            // returning true skips Move but still forwards.
            if (e.Worker != null && !Follow(post, e, forward))
            {
                if (Clearing(post, e)) { if (forward) Forward(post, e); continue; }
                Move(post, e, now);
                if (forward) Forward(post, e);
            }
        }
        if (forward) t.Forwarded = now;
        Sites(post, post_id, entries, now);
        Tally(post, entries);
    }

    /// <summary>Takes ownership of a ZDO on the server and sends it out, unless a player is in
    ///     its area.</summary>
    internal static void Claim(ZDO z)
    {
        // Ownership is never taken from a client whose player is in the ZDO's area, so that client
        // keeps simulating it.
        if (z == null || ZNet.instance == null || !ZNet.instance.IsServer()
            || z.GetOwner() == ZNet.GetUID()
            || SerpentActivity.PlayerArea(z.GetPosition())) return;
        z.SetOwner(ZNet.GetUID());
        ZDOMan.instance.ForceSendZDO(z.m_uid);
    }

    /// <summary>Keeps a following Hearthguard with its player: a worker more than 60 metres away
    ///     is put beside the player and handed to the player's client, and its record and shrine
    ///     are forwarded with it.</summary>
    /// <returns>True when the Hearthguard follows a player who is present.</returns>
    private bool Follow(ZDO post, Entry e, bool forward)
    {
        GuardState s = e.State;
        if (s.FollowPlayer == 0 || !s.Living || s.Phase == GuardState.Step.Down || s.Pending) return false;
        ZNetPeer peer = PeerIdentity.Find(ZNet.instance.GetPeers(), s.FollowPlayer);
        ZDO charZDO = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID)
            : Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == s.FollowPlayer
                ? ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID()) : null;
        if (charZDO == null) return false;
        // With no peer the follower is the host's local player, and the server stays the holder.
        long holder = peer != null ? peer.m_uid : ZNet.GetUID();
        Vector3 player = charZDO.GetPosition();
        // 60 m, compared squared as 3600, so a worker near its player is left to the player's
        // client.
        if ((e.Worker.GetPosition() - player).sqrMagnitude > 60f * 60f)
        {
            Vector3 dance = player + new Vector3(1.5f, 1.4f, -1.5f);
            // The server takes ownership before setting the position so its write stands, and only
            // then hands the worker to the holder.
            e.Worker.SetOwner(ZNet.GetUID());
            e.Worker.SetPosition(dance);
            if (holder != ZNet.GetUID()) { e.Worker.SetOwner(holder); ZDOMan.instance.ForceSendZDO(holder, e.Worker.m_uid); }
            // A worker just moved is always forwarded with its record and shrine, whatever the
            // shrine's forward timer says.
            forward = true;
        }
        if (forward && holder != ZNet.GetUID())
        {
            ZDOMan.instance.ForceSendZDO(holder, e.Record.m_uid);
            ZDOMan.instance.ForceSendZDO(holder, post.m_uid);
        }
        return true;
    }

    /// <summary>Dungeon clearing while nobody is near: a clearing Hearthguard's worker walks to the
    ///     dungeon's mouth when a player is at the dungeon, and otherwise is attached to the
    ///     dungeon hold and its body made at the entrance.</summary>
    /// <returns>True when the journey is handled here and the ordinary move stands down.</returns>
    private bool Clearing(ZDO post, Entry e)
    {
        GuardState s = e.State;
        ZDO z = e.Worker;
        if (!AwayWork.Enabled || DungeonHold.Instance == null || !GuardClearing.Clears(s)) return false;
        Vector3 at = z.GetPosition();
        if (SerpentActivity.PlayerArea(at)) return false;
        Vector2s anchor;
        // When the shrine gives no current clearing, a worker already inside a dungeon is anchored
        // on its own zone so it stays held there.
        if (PostWork.Disabled(post) || !GuardPost.Armed(post) || !GuardClearing.Current(s, out anchor, out _))
        {
            if (!MiningDungeon.Interior(at)) return false;
            anchor = ZoneSystem.GetZone(at);
        }
        MiningDungeon.Report report = MiningDungeon.Inspect(anchor);
        if (!report.Located) return false;
        if (SerpentActivity.PlayerArea(report.Anchor))
        {
            // A player at the dungeon takes over: the worker walks to the mouth only while it is
            // outside, not instanced, and owned by the server.
            if (scene.HaveInstance(z) || MiningDungeon.Interior(at)) return false;
            Claim(z);
            // Returns true even when the server cannot own the worker, so Move does not step it
            // either.
            if (z.GetOwner() != ZNet.GetUID()) return true;
            Vector3 mouth = report.Anchor + Vector3.up * 1.6f;
            // At most 0.9 m toward the mouth per shrine tick, and shrine ticks are at least 0.1 s
            // apart.
            z.SetPosition(GuardSpirit.Lift(Vector3.MoveTowards(at, mouth, 0.90000004f)));
            return true;
        }
        // A dungeon that cannot be held yet still returns true, so the worker waits instead of
        // walking.
        if (!DungeonHold.Instance.Hold(anchor)) return true;
        DungeonHold.Instance.Attach(anchor, z);
        Claim(z);
        if (z.GetOwner() != ZNet.GetUID() || scene.HaveInstance(z)) return true;
        if (!MiningDungeon.Interior(at) && MiningDungeon.Entrance(anchor, out var entrance))
            z.SetPosition(entrance.Outside + entrance.OutForward * 4f + Vector3.up * 1f);
        // A failed body is logged but the clearing still counts as handled and is reported below.
        try { scene.CreateObject(z); }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning($"Fenvelor guard away: could not make Hearthguard {s.Slot + 1}'s body at the dungeon at {report.Anchor:0}: {ex.Message}");
        }
        Jotunn.Logger.LogInfo($"Fenvelor guard away: Hearthguard {s.Slot + 1} of the shrine at {s.Anchor:0} clears "
            + $"the {GuardClearing.DungeonName(anchor)} at {report.Anchor:0} ({GuardClearing.Left(report)} left) while nobody is near.");
        return true;
    }

    /// <summary>Moves a worker this server owns and does not simulate itself a step toward its
    ///     Hearthguard's goal: one on an assignment that strayed too far is put back at its
    ///     station, steps inside a dungeon follow its path, and a step is only taken onto valid
    ///     ground, the worker turned to face its goal.</summary>
    private void Move(ZDO post, Entry e, float now)
    {
        ZDO z = e.Worker;
        if (SerpentActivity.PlayerArea(z.GetPosition())) { moved.Remove(z.m_uid); return; }
        Claim(z);
        if (z.GetOwner() != ZNet.GetUID()) return;
        // Forgetting the time when a player is near or the worker is instanced makes the next step
        // measure dt afresh instead of jumping across the gap.
        if (scene.HaveInstance(z)) { moved.Remove(z.m_uid); return; }
        // The first sighting only records the time, since there is no dt to step by yet.
        if (!moved.TryGetValue(z.m_uid, out float last)) { moved[z.m_uid] = now; return; }
        var dt = now - last;
        if (dt < 0.1f) return;
        moved[z.m_uid] = now;
        GuardState s = e.State;
        Vector3 pos = z.GetPosition();
        string mark = s.OnAssignment ? GuardAssign.Mark(s.AssignedPost) : "";
        // Written only when it differs, so an unchanged mark does not mark the ZDO changed every
        // step.
        if (z.GetString("fenvelor.guard.assigned.v1", "") != mark) z.Set("fenvelor.guard.assigned.v1", mark);
        // An assigned worker more than 60 m from its station is put back at its home spot instead
        // of walking.
        if (s.OnAssignment && (pos - s.Station).sqrMagnitude > 60f * 60f)
        {
            z.SetPosition(GuardSpirit.Lift(GuardSpirit.HomeSpot(s.Station, s.Slot)));
            return;
        }
        bool settling = IdleGrace.Settling(z.m_uid, GuardSpirit.OnJob(s));
        if (!GuardSpirit.Goal(s, post, pos, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(e.Record, GuardNetwork.Now), settling,
                out Vector3 target, out bool walking, out float pace))
        {
            return;
        }
        if (MiningDungeon.Interior(pos) || MiningDungeon.Interior(target))
        {
            if (!GuardSpirit.NextStep(z.m_uid, pos, target, out Vector3 stepped, out bool blocked)) return;
            if (blocked)
            {
                // A blocked path step is taken only onto valid ground; otherwise the worker stays
                // put.
                if (FarmCensus.Point(stepped).IsValid) z.SetPosition(stepped);
                return;
            }
            target = stepped;
        }
        Vector3 at = GuardSpirit.Lift(GuardSpirit.Step(pos, GuardSpirit.Lift(target), s.Station, pace, walking, dt));
        if (!FarmCensus.Point(at).IsValid) return;
        Vector3 facing = target - pos;
        facing.y = 0f;
        // Skips turning when the goal lies straight up or down, where the flat facing is near
        // zero.
        if (facing.sqrMagnitude > 0.0001f) z.SetRotation(Quaternion.LookRotation(facing, Vector3.up));
        z.SetPosition(at);
    }

    /// <summary>Sends the record and its shrine to the ready peer holding the worker, when the
    ///     record lies outside that peer's active area.</summary>
    private void Forward(ZDO post, Entry e)
    {
        long holder = e.Worker.GetOwner();
        if (holder == 0 || holder == ZNet.GetUID()) return;
        ZNetPeer peer = ZNet.instance.GetPeer(holder);
        // A record inside the peer's active area reaches it anyway, so only records outside it are
        // sent.
        if (peer == null || !peer.IsReady() || ZNetScene.InActiveArea(e.Record.GetPosition(), peer.GetRefPos())) return;
        ZDOMan.instance.ForceSendZDO(holder, e.Record.m_uid);
        ZDOMan.instance.ForceSendZDO(holder, post.m_uid);
    }

    /// <summary>Leases a serpent site for each chest a living Hearthguard is delivering to or has
    ///     pending, and drops this shrine's other sites.</summary>
    private void Sites(ZDO post, Guid post_id, List<Entry> entries, float now)
    {
        HashSet<ZDOID> wanted = new();
        foreach (Entry e in entries)
        {
            GuardState s = e.State;
            if (!s.Living || e.Worker == null) continue;
            // A pending chest takes precedence over the delivery link, and the chest must be found
            // within 2 m of the link's position with its stored identity.
            FarmStorageState.Link link = s.PendingChest ?? s.DeliverLink;
            if (link != null && (s.Phase == GuardState.Step.Deliver || s.PendingChest != null)
                && FarmStorage.Find(link.Position, 2f,
                    "fenvelor.storage.identity.v1", link.Chest, link.Prefab) is { } c)
                wanted.Add(c.m_uid);
        }
        foreach (ZDOID id in wanted) Lease(post_id, entries, id, now);
        // This shrine's sites for chests no longer wanted are dropped; other shrines' sites are
        // untouched.
        foreach (Site s in sites.Values.Where(x => x.Post == post_id && !wanted.Contains(x.Subject)).ToArray()) Drop(s);
    }

    private void Lease(Guid post_id, List<Entry> entries, ZDOID id, float now)
    {
        ZDO subject = ZDOMan.instance.GetZDO(id);
        Guid key = SiteKey(post_id, id);
        sites.TryGetValue(key, out Site s);
        // A chest that is gone or has a player near loses its lease so the player's side handles
        // it.
        if (subject == null || !subject.IsValid() || SerpentActivity.PlayerArea(subject.GetPosition()))
        {
            if (s != null) Drop(s);
            return;
        }
        // A site's sectors are fixed to the chest's zone when the site is first made.
        if (s == null) sites[key] = s = new Site { Key = key, Post = post_id, Subject = id, Sectors = { ZoneSystem.GetZone(subject.GetPosition()) } };
        s.Touched = now;
        Claim(subject);
        Vector3 at = subject.GetPosition();
        List<ZDO> bodies = new() { subject };
        // Delivering workers near the chest are carried with it.
        foreach (Entry e in entries)
            if (e.Worker != null && Vector3.Distance(e.Worker.GetPosition(), at) <= BodyReach
                && (e.State.DeliverLink != null || e.State.PendingChest != null)) bodies.Add(e.Worker);
        SerpentActivity.Instance.Acquire(key, id, at, bodies, false, s.Sectors, false);
    }

    private void Drop(Site site)
    {
        SerpentActivity.Instance?.Settle(site.Key);
        sites.Remove(site.Key);
    }

    /// <summary>The shrine's tally: each bound spawner whose creature a Hearthguard has proven
    ///     yields, when due, its group's rolled trophies at the shrine's level; each roll goes to
    ///     the idle carer at home with the least cargo that takes it.</summary>
    private void Tally(ZDO post, List<Entry> entries)
    {
        if (SerpentActivity.PlayerArea(post.GetPosition()) || PostWork.Disabled(post)
            || GuardPost.SetupGap(post) != null)
            return;
        // Only idle Hearthguards at home, not pending and held by the server, may take trophies.
        List<Entry> carers = entries.Where(e => e.State.Home && e.State.Phase == GuardState.Step.Idle
            && !e.State.Pending && e.Record.GetOwner() == ZNet.GetUID()).ToList();
        if (carers.Count == 0) return;
        // A creature counts as proven when any of the shrine's Hearthguards has proven it.
        HashSet<int> kept = new(entries.SelectMany(e => e.State.Proven));
        long now = GuardNetwork.Now;
        foreach (ZDO spawner in GuardSpawner.Bound(post))
        {
            int creature = GuardSpawner.CreatureHash(spawner);
            if (creature == 0 || !kept.Contains(creature)) continue;
            long due = spawner.GetLong("fenvelor.guard.spawner.tally.v1", 0L);
            // An unset time, or one more than twice the longest interval ahead, is reseeded
            // without a payout, so a bad stored value cannot hold a spawner back indefinitely.
            if (due == 0 || due > now + GuardSpawner.IntervalMaxTicks * 2)
            {
                Claim(spawner);
                if (spawner.GetOwner() == ZNet.GetUID())
                    spawner.Set("fenvelor.guard.spawner.tally.v1", now + GuardSpawner.Interval());
                continue;
            }
            if (now < due) continue;
            Claim(spawner);
            if (spawner.GetOwner() != ZNet.GetUID()) continue;
            // The next due time is set before rolling, so a due spawner pays once per interval
            // even if no carer takes the rolls.
            spawner.Set("fenvelor.guard.spawner.tally.v1", now + GuardSpawner.Interval());
            int group = GuardSpawner.Group();
            for (var g = group; g > 0; g--)
            {
                List<ItemDrop.ItemData> rolled = GuardTrophies.Roll(creature, GuardSpawner.Level(post, group));
                if (rolled.Count == 0) continue;
                // Each roll goes to the first carer, fewest cargo entries first, whose Tally
                // accepts it; a roll nobody accepts is lost.
                foreach (Entry carer in carers.OrderBy(e => FarmCargo.Unpack(e.State.Cargo).Count))
                    if (GuardWork.Tally(carer.Record, rolled)) break;
            }
        }
    }

    internal int ActiveSites => sites.Count;

    private sealed class Track
    {
        internal ZDOID[] Records;
        internal float NextTick;
        internal float Forwarded;
        internal float RecordsAt = float.NegativeInfinity;
    }

    private sealed class Entry
    {
        internal ZDO Record;
        internal ZDO Worker;
        internal GuardState State;
    }
}
