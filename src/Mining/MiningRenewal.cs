/*
 * Tracks, per mining post, which mined-out crypts may be renewed with a rune and rebuilds their
 * rock prefabs. A Round of DUE and PAID zone lists is stored on the post under StateKey. Tick
 * judges each post at most every ten seconds and hands MiningNetwork either a new DUE queue
 * (DueStage) or a rebuild request (RebuildStage); Execute applies those stages on the post's
 * owner. Use spends a player's rune and moves the first DUE zone to PAID. Rebuild then respawns
 * missing or struck rocks at spots found by replaying each room's random fates, and stamps the
 * renewal history. Mined-out evidence is written to record ZDOs by Note and read back by EndedNow,
 * and all static caches are reset whenever ZDOMan.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Progression;

namespace Fenvelor.Mining
{
    // Rune of Renewal (GAMEPLAY.md, "Worlds that call players back"): the shrine
    // renews crypts once every open crypt in its range has been mined out, one
    // rune per renewal. A haulwright can feed a standing shrine whole chests of
    // runes; a player's rune does the same by hand. Paying bills the post and
    // rebuilds the standing crypts at its next sweep.
    internal static class MiningRenewal
    {
        /// <summary>
        /// ZDO key holding the packed Round; Read treats a missing value as an empty round, not an
        /// error.
        /// </summary>
        internal const string StateKey = "fenvelor.mining.renewal.v2";
        /// <summary>
        /// ZDO key for the renewal history written by WriteHistory: per zone, the last renewal time
        /// and a count, newest first.
        /// </summary>
        internal const string HistoryKey = "fenvelor.mining.renewed.v1";
        /// <summary>
        /// ZDO key on record ZDOs holding mined-out ends (zone, ore, time); written by Note and
        /// scanned by EndedNow.
        /// </summary>
        internal const string EndsKey = "fenvelor.mining.cryptends.v1";
        // Mined-out crypts are remembered for 30 min of game time so a renewal
        // never depends on what any unloaded room slot happens to read at that instant.
        internal static readonly long EndTicks = 30 * TimeSpan.TicksPerMinute;
        // A pass can read unloaded room slots as intact; presence persists and the round must survive restart.
        // DUE is what the rune rebuilds now; PAID waits for rubble that is still standing.
        internal sealed class Round
        {
            /// <summary>
            /// Zones waiting for a rune, in the order Judge ranked them; Use always pays Due[0]
            /// first.
            /// </summary>
            internal readonly List<Vector2s> Due = new List<Vector2s>();
            /// <summary>
            /// Zones already paid for that Rebuild has not yet rebuilt; while non-empty, Tick asks
            /// for a rebuild instead of judging again.
            /// </summary>
            internal readonly List<Vector2s> Paid = new List<Vector2s>();
            // Version 1: DUE, then PAID.
            internal byte[] Pack()
            {
                // Layout is an int version, then each list as a count followed by x,y int pairs;
                // Read expects exactly this and nothing after it.
                ZPackage package = new ZPackage();
                package.Write(1);
                Write(package, Due);
                Write(package, Paid);
                return package.GetArray();
            }
            // Unreadable is null, never empty: an empty round would erase a standing queue. Unknown versions refuse.
            internal static Round Read(byte[] bytes)
            {
                Round round = new Round();
                // A post that never stored a round reads as an empty, valid round, so a fresh
                // shrine can start queuing.
                if (bytes == null || bytes.Length == 0) return round;
                // Far larger than two lists of MaxZones entries could need (4 + 2×(4 + 32×8) = 524
                // bytes), so anything this big is refused.
                if (bytes.Length > 4096) return null;
                try
                {
                    ZPackage package = new ZPackage(bytes);
                    if (package.ReadInt() != 1) return null;
                    // ReadList fails on a count outside 0..MaxZones, which rejects the whole round
                    // rather than truncating it.
                    if (!ReadList(package, round.Due) || !ReadList(package, round.Paid)) return null;
                    // Trailing bytes after both lists mean the layout is not this version's, so
                    // the round is refused.
                    return package.GetPos() == package.Size() ? round : null;
                }
                catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException
                    || e is ArgumentException || e is OverflowException)
                {
                    return null;
                }
            }
            // One rune pays for one crypt; returns how many it could move.
            internal int Take(int runes)
            {
                // Clamped to 0..Due.Count: with Due [A,B,C], Take(2) pays A and B and returns 2,
                // Take(5) returns 3, and a negative count returns 0.
                int take = Math.Max(0, Math.Min(runes, Due.Count));
                // A zone already in Paid is still removed from Due but not added twice.
                Paid.AddRange(Due.Take(take).Where(z => !Paid.Contains(z)));
                // Due is always consumed from the front, matching the zones just added to Paid.
                Due.RemoveRange(0, take);
                return take;
            }
        }

        /// <summary>
        /// Command indexes passed to MiningNetwork.Renew and matched in Execute: DueStage carries a
        /// packed zone list, RebuildStage carries no data.
        /// </summary>
        internal const int DueStage = 1, RebuildStage = 2;
        /// <summary>
        /// MaxZones bounds every zone list read or written here; MaxHistory bounds the renewal
        /// history.
        /// </summary>
        internal const int MaxZones = 32, MaxHistory = 64;

        /// <summary>
        /// Shared by Round.Pack and PackZones; coordinates are widened to int, so ReadList must
        /// read two ints per zone.
        /// </summary>
        private static void Write(ZPackage p, List<Vector2s> zones)
        {
            p.Write(zones.Count);
            foreach (Vector2s z in zones)
            {
                p.Write((int)z.x);
                p.Write((int)z.y);
            }
        }

        private static bool ReadList(ZPackage p, List<Vector2s> into)
        {
            int count = p.ReadInt();
            // A negative or oversized count marks the data unreadable; callers turn false into a
            // refused round or an empty list.
            if (count < 0 || count > MaxZones) return false;
            for (int i = 0; i < count; i++)
            {
                Vector2s z = new Vector2s(p.ReadInt(), p.ReadInt());
                // Duplicates are silently dropped, so a stored list of A,B,A reads back as A,B and
                // count no longer equals entries kept.
                if (!into.Contains(z)) into.Add(z);
            }
            return true;
        }

        /// <summary>
        /// A null post reads as Read(null), an empty round; only corrupt or unknown data gives
        /// null.
        /// </summary>
        internal static Round State(ZDO post) => Round.Read(post?.GetByteArray(StateKey));
        /// <summary>
        /// Both an unreadable round and an empty queue report zero wanted runes.
        /// </summary>
        internal static int Wanted(ZDO post) => State(post)?.Due.Count ?? 0;

        /// <summary>
        /// Unlike Round.Pack there is no version header: just a count and pairs, the payload of a
        /// DueStage command.
        /// </summary>
        internal static byte[] PackZones(IList<Vector2s> zones)
        {
            ZPackage p = new ZPackage();
            Write(p, zones.ToList());
            return p.GetArray();
        }

        internal static List<Vector2s> ReadZones(byte[] bytes)
        {
            List<Vector2s> zones = new List<Vector2s>();
            // Fewer than four bytes cannot hold even the count; 1024 is well above 4 + 32×8 = 260
            // bytes.
            if (bytes == null || bytes.Length < 4 || bytes.Length > 1024) return zones;
            try
            {
                ZPackage p = new ZPackage(bytes);
                // Partial or over-long payloads give an empty list, never a partial one.
                return ReadList(p, zones) && p.GetPos() == p.Size() ? zones : new List<Vector2s>();
            }
            catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException
                || e is ArgumentException || e is OverflowException)
            {
                return new List<Vector2s>();
            }
        }
        /// <summary>
        /// Drops any mined-out zones noted since the last Note without writing them.
        /// </summary>
        internal static void Clear() => noted.Clear();
        /// <summary>
        /// Notes are deduplicated and capped at MaxZones; extra ends past 32 are ignored until the
        /// next Note flushes the list.
        /// </summary>
        internal static void Ended(Vector2s zone) { if (!noted.Contains(zone) && noted.Count < MaxZones) noted.Add(zone); }

        // Writes the zones noted as mined out onto the record, keeping its recent
        // ends for other zones. Only the record's owner writes; otherwise the notes drop.
        internal static void Note(ZDO record)
        {
            // Notes are cleared even when nothing is written, so a non-owner never carries stale
            // ends into a later call.
            if (noted.Count == 0 || record == null || record.GetOwner() != ZNet.GetUID()) { noted.Clear(); return; }
            long now = MiningNetwork.Now;
            // Existing ends survive only if younger than EndTicks and not for a zone being noted
            // now; a noted zone's older entry is replaced by the fresh one.
            List<End> merged = ReadEnds(record.GetByteArray(EndsKey))
                .Where(e => now - e.At < EndTicks && !noted.Contains(e.Zone)).ToList();
            foreach (Vector2s zone in noted)
                merged.Add(new End { Zone = zone, Ore = MiningDungeon.Inspect(zone).Ore, At = now });
            noted.Clear();
            // Newest first and capped at MaxZones: with A at now−40 min, B at now−5 min and notes
            // [B,C], the record ends up holding C and B at now, while A has expired.
            record.Set(EndsKey, WriteEnds(merged.OrderByDescending(e => e.At).Take(MaxZones).ToList()));
        }

        internal static List<End> ReadEnds(byte[] bytes)
        {
            List<End> ends = new List<End>();
            // Eight bytes is the minimum for the version and count; each entry takes 20 bytes
            // (three ints and a long), so 32 entries need 648.
            if (bytes == null || bytes.Length < 8 || bytes.Length > 4096) return ends;
            try
            {
                ZPackage p = new ZPackage(bytes);
                // An unknown version reads as no ends rather than an error.
                if (p.ReadInt() != 1) return ends;
                int count = p.ReadInt();
                if (count < 0 || count > MaxZones) return new List<End>();
                for (int i = 0; i < count; i++)
                    ends.Add(new End { Zone = new Vector2s(p.ReadInt(), p.ReadInt()), Ore = p.ReadInt(), At = p.ReadLong() });
                // As with the other readers, leftover bytes throw away everything read so far.
                return p.GetPos() == p.Size() ? ends : new List<End>();
            }
            catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException
                || e is ArgumentException || e is OverflowException)
            {
                return new List<End>();
            }
        }

        /// <summary>
        /// Same layout ReadEnds expects: version 1, count, then x, y, ore and time per end.
        /// </summary>
        internal static byte[] WriteEnds(List<End> ends)
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            p.Write(ends.Count);
            foreach (End end in ends)
            {
                p.Write((int)end.Zone.x);
                p.Write((int)end.Zone.y);
                p.Write(end.Ore);
                p.Write(end.At);
            }
            return p.GetArray();
        }

        // A crypt ended *after* its last renewal counts; an end recorded before it
        // does not, since its piles are already standing again.
        internal static bool EndedNow(ZDO post, Vector2s zone, int ore, long now)
        {
            // A zone never renewed gets 0, so any recorded end for it counts.
            long renewed = History(post).FirstOrDefault(r => r.Zone == zone)?.At ?? 0;
            // Ends may be spread across several record slots of the post; one matching end in any
            // slot is enough.
            foreach (ZDO s in MiningRecord.Slots(post))
            {
                if (s == null) continue;
                // Example: renewal at T, end at T−5 min fails the last test, while an end at T+2
                // min counts as long as it is under 30 min old and its ore matches.
                if (ReadEnds(s.GetByteArray(EndsKey)).Any(e =>
                    e.Zone == zone && e.Ore == ore && now - e.At < EndTicks && e.At > renewed)) return true;
            }
            return false;
        }

        // Zones already paid for. Versioned so it can grow without migrations;
        // unreadable history reads as empty and is simply overwritten on next pay.
        internal static List<Renewed> History(ZDO post) => ReadHistory(post?.GetByteArray(HistoryKey));
        /// <summary>
        /// Each entry is 20 bytes (x, y, time, count); 64 entries plus the header need 1288 bytes,
        /// well under the 8192 limit.
        /// </summary>
        internal static List<Renewed> ReadHistory(byte[] bytes)
        {
            List<Renewed> list = new List<Renewed>();
            if (bytes == null || bytes.Length < 8 || bytes.Length > 8192) return list;
            try
            {
                ZPackage p = new ZPackage(bytes);
                if (p.ReadInt() != 1) return list;
                int count = p.ReadInt();
                // A count outside 0..MaxHistory makes the whole history read as empty.
                if (count < 0 || count > MaxHistory) return new List<Renewed>();
                for (int i = 0; i < count; i++)
                    list.Add(new Renewed
                    {
                        Zone = new Vector2s(p.ReadInt(), p.ReadInt()),
                        At = p.ReadLong(),
                        Count = p.ReadInt()
                    });
                return p.GetPos() == p.Size() ? list : new List<Renewed>();
            }
            catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException
                || e is ArgumentException || e is OverflowException)
            {
                return new List<Renewed>();
            }
        }

        /// <summary>
        /// Same layout ReadHistory expects; Rebuild stores its result under HistoryKey.
        /// </summary>
        internal static byte[] WriteHistory(List<Renewed> list)
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            p.Write(list.Count);
            foreach (Renewed r in list)
            {
                p.Write((int)r.Zone.x);
                p.Write((int)r.Zone.y);
                p.Write(r.At);
                p.Write(r.Count);
            }
            return p.GetArray();
        }

        // Newest renewals first, countable for the brag line on the shrine.
        internal static List<Renewed> Stamp(List<Renewed> history, IEnumerable<Vector2s> zones, long now)
        {
            // A new list, but the Renewed objects are the same instances as in history, so their
            // At and Count are updated in place.
            List<Renewed> list = new List<Renewed>(history);
            foreach (Vector2s zone in zones)
            {
                // One entry per zone: an existing zone is updated, a new one appended; a zone
                // listed twice in zones is counted twice.
                Renewed r = list.FirstOrDefault(e => e.Zone == zone);
                if (r == null) list.Add(r = new Renewed { Zone = zone });
                r.At = now;
                // Count saturates at int.MaxValue instead of wrapping to negative.
                r.Count = r.Count < int.MaxValue ? r.Count + 1 : r.Count;
            }
            // The sort is stable, so zones stamped in one call keep their order; older entries
            // past MaxHistory fall off.
            return list.OrderByDescending(r => r.At).Take(MaxHistory).ToList();
        }

        /// <summary>
        /// Result of Judge: Open counts crypts it could enter, Done those of them mined out;
        /// Waiting holds the reason nothing is due, LeftOut the skipped crypts with their blocker,
        /// Finished the done zones, Due the done zones in renewal order, and Stopped marks a
        /// refusal before any crypt was looked at.
        /// </summary>
        internal sealed class Check
        {
            internal int Open, Done;
            internal string Waiting;
            internal readonly List<string> LeftOut = new List<string>();
            internal readonly List<Vector2s> Finished = new List<Vector2s>();
            internal readonly List<Vector2s> Due = new List<Vector2s>();
            internal bool Stopped;
        }

        internal static Check Judge(ZDO post, long now)
        {
            Check r = new Check();
            string blocker = null;
            // The first failing condition wins: missing post, work switched off, crypt gate closed
            // (its own blocker or a default), or the ore filter skipping scrap iron.
            string stop = post == null ? "post unavailable"
                : PostWork.Disabled(post) ? "work is OFF"
                : MiningGate.Open(MiningGate.Crypt, true, out blocker, out bool reported)
                    ? (MiningOreFilter.Skipped(post).Contains("IronScrap") ? "scrap iron is unticked on the Ores tab" : null)
                    : blocker ?? "sunken crypts are not unlocked yet";
            if (stop != null) { r.Waiting = stop; r.Stopped = true; return r; }
            // The survey supplies the crypts in this post's range; a survey problem also stops
            // judging.
            MiningTargets.Survey survey = MiningTargets.Count(post);
            if (survey.Problem != null) { r.Waiting = survey.Problem; r.Stopped = true; return r; }
            // Always false here, so Open and Blocker are asked about crypts as if no ward were
            // present.
            bool warded = false;
            Vector3 anchor = post.GetPosition();
            List<MiningTargets.Crypt> done = new List<MiningTargets.Crypt>();
            foreach (MiningTargets.Crypt crypt in survey.Crypts)
            {
                MiningDungeon.Report report = MiningDungeon.Inspect(crypt.Zone);
                if (!report.Located || !report.Open(warded))
                {
                    // Listed as "x,y (reason)" for Describe, and not counted as open.
                    r.LeftOut.Add($"{crypt.Zone.x},{crypt.Zone.y} ({report.Blocker(warded)})");
                    continue;
                }
                r.Open++;
                // A crypt is done either because it reports no ore or because a recent enough end
                // was recorded after its last renewal.
                if (report.Ore == 0 || EndedNow(post, crypt.Zone, report.Ore, now))
                {
                    r.Done++;
                    done.Add(crypt);
                    r.Finished.Add(crypt.Zone);
                }
            }
            // Due is only filled when Rule returns null, i.e. every open crypt is done; one
            // unfinished crypt holds back all of them.
            r.Waiting = Rule(survey.Crypts.Count, r.Open, r.Done);
            // Least recently renewed first, then nearest.
            if (r.Waiting == null) r.Due.AddRange(Order(done, History(post), anchor));
            return r;
        }

        internal static string Rule(int crypts, int open, int done)
        {
            // Example: crypts 2, open 0 gives "no crypt in range is open…"; crypts 0 gives "no
            // sunken crypt in range".
            if (open == 0) return crypts == 0 ? "no sunken crypt in range" : "no crypt in range is open to the Orebringers yet";
            // Example: open 3, done 1 gives "2 crypts still have ore to mine"; open 2, done 1
            // gives "1 crypt still has ore to mine".
            if (done < open) return $"{open - done} crypt{(open - done == 1 ? " still has" : "s still have")} ore to mine";
            return null;
        }

        // "Least recently renewed" among the finished ones, nearest breaks ties.
        internal static List<Vector2s> Order(List<MiningTargets.Crypt> done, List<Renewed> history, Vector3 anchor)
        {
            // A never-renewed crypt gets 0 and so sorts before any renewed one.
            long At(Vector2s z) => history.FirstOrDefault(r => r.Zone == z)?.At ?? 0;
            // Example: A renewed at time 100, B and C never, B 50 m away and C 20 m: the order is
            // C, B, A.
            return done.OrderBy(c => At(c.Zone)).ThenBy(c => Utils.DistanceXZ(c.At, anchor)).Select(c => c.Zone).ToList();
        }

        // A standing queue keeps only the crypts that are still finished; an empty
        // one takes the newly due crypts. Crypts already paid for never queue again.
        internal static List<Vector2s> NextDue(List<Vector2s> due, List<Vector2s> paid, bool stopped, List<Vector2s> finished, List<Vector2s> opened)
        {
            // A stopped check always empties the queue.
            if (stopped) return new List<Vector2s>();
            // A standing queue keeps its own order and only loses zones no longer finished; it is
            // not extended with newly finished ones. If none remain, the next check takes the
            // ranked list in opened.
            List<Vector2s> waiting = (due.Count > 0 ? due.Where(finished.Contains).ToList() : opened.ToList())
                .Where(z => !paid.Contains(z)).Take(MaxZones).ToList();
            return waiting;
        }

        /// <summary>
        /// Per post, the earliest time Tick may judge it again; cleared wholesale when it reaches
        /// 512 posts.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> next = new Dictionary<ZDOID, float>();

        internal const float CheckSeconds = 10f;
        /// <summary>
        /// Radius for Near; Near compares squared distance against 0.09 = 0.3².
        /// </summary>
        internal const float SpotReach = 0.3f;
        // What the player is told when the shrine has nothing for a rune.
        internal const string NothingDue =
            "Nothing to renew yet. The shrine renews crypts only once every open crypt " +
            "in its range is mined out. Your rune was not used.";

        // Layouts are cached per crypt.
        private static readonly Dictionary<Vector2s, List<Spot>> layouts = new Dictionary<Vector2s, List<Spot>>();
        /// <summary>
        /// Prefab hash to its DungeonGenerator component, with null stored for prefabs that have
        /// none.
        /// </summary>
        private static readonly Dictionary<int, DungeonGenerator> generators = new Dictionary<int, DungeonGenerator>();
        /// <summary>
        /// The ZDOMan seen on the last Tick; a different instance means a new world session, so all
        /// caches are dropped.
        /// </summary>
        private static ZDOMan nextManager;

        // A spot a standing prefab within SpotReach already occupies is not missing.
        internal struct Spot
        {
            internal int Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        // Everything cached belongs to one world session.
        internal static void Forget()
        {
            // The next-check times, layouts, generator lookups and pending notes all refer to one
            // ZDOMan's objects.
            next.Clear();
            layouts.Clear();
            generators.Clear();
            noted.Clear();
        }

        internal static bool IsRune(ItemDrop.ItemData item)
        {
            // Matched by the drop prefab's name; an empty stack does not count.
            return item != null && item.m_dropPrefab && item.m_dropPrefab.name == "Fenvelor_RenewalRune" && item.m_stack > 0;
        }

        // Judges each shrine at most every CheckSeconds and asks its owner to store the due queue or rebuild paid crypts.
        internal static void Tick(ZDO post, float now)
        {
            // Runs before anything else, so a post is never judged against layouts cached from a
            // previous world.
            if (nextManager != ZDOMan.instance) { Forget(); nextManager = ZDOMan.instance; }
            // No network instance means commands cannot be sent, so judging is skipped entirely.
            if (post == null || !MiningNetwork.Instance || (next.TryGetValue(post.m_uid, out float at) && now < at)) return;
            if (next.Count >= 512) next.Clear();
            // Set before reading state, so an unreadable round is only logged once per
            // CheckSeconds per post.
            next[post.m_uid] = now + CheckSeconds;
            Round round = State(post);
            if (round == null)
            {
                Jotunn.Logger.LogWarning($"Fenvelor renewal: post {post.GetPosition().ToString("0")} has an unreadable renewal round; left as it is.");
                return;
            }
            // An unowned post is claimed so that some peer can act on the commands sent below.
            if (post.GetOwner() == 0) MiningActivity.Claim(post);
            // Paid crypts wait for the rebuild; ask for it instead of judging again.
            if (round.Paid.Count > 0) { MiningNetwork.Instance.Renew(post, RebuildStage, System.Array.Empty<byte>()); return; }
            Check check = Judge(post, MiningNetwork.Now);
            List<Vector2s> queue = NextDue(round.Due, round.Paid, check.Stopped, check.Finished, check.Due)
                .Where(z => Spots(z, out string _) != null).ToList();
            // SequenceEqual is order-sensitive, so a reordering alone also sends a new queue; an
            // unchanged queue sends nothing.
            if (!queue.SequenceEqual(round.Due)) MiningNetwork.Instance.Renew(post, DueStage, PackZones(queue));
        }

        // Runs only on the post's owner.
        internal static void Execute(ZDO post, MiningNetwork.Command c)
        {
            // The prefab check confines commands to actual mining posts.
            if (post == null || post.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode() || post.GetOwner() != ZNet.GetUID()) return;
            Round round = State(post);
            if (round == null) return;
            if (c.Index == DueStage)
            {
                // Paid zones are filtered again on the owner, so a proposal built from older state
                // cannot requeue a paid crypt.
                List<Vector2s> proposed = ReadZones(c.Data).Where(z => !round.Paid.Contains(z)).ToList();
                // An identical queue is not rewritten, which avoids a ZDO change on every check.
                if (proposed.SequenceEqual(round.Due)) return;
                round.Due.Clear(); round.Due.AddRange(proposed);
                post.Set(StateKey, round.Pack());
            }
            else if (c.Index == RebuildStage) Rebuild(post, round);
        }

        internal static void Use(ZDO post, MiningNetwork.Command c)
        {
            // The character is resolved from its ZDO, and each check on the next line must hold or
            // the command is silently ignored.
            Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            if (post == null || post.GetOwner() != ZNet.GetUID() || player == null || player != Player.m_localPlayer
                || player.GetOwner() != ZNet.GetUID() || player.IsDead() || player.GetPlayerID() != c.Player) return;
            // 36 is 6² in squared metres; the ward check uses the command's player ID at the
            // shrine position.
            if ((player.transform.position - post.GetPosition()).sqrMagnitude > 36f
                || !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player))
            {
                c.Feedback = "Stand within 6 m of the shrine, and make sure no ward blocks you.";
                return;
            }
            Round round = State(post);
            if (round == null) { c.Feedback = "This shrine's renewal can't be read right now. Your rune was not used."; return; }
            // Refused before any rune is taken when nothing is due.
            if (round.Due.Count == 0)
            {
                c.Feedback = NothingDue;
                return;
            }
            Inventory inventory = player.GetInventory();
            // The first rune found in the inventory is used.
            ItemDrop.ItemData rune = inventory.GetAllItems().FirstOrDefault(IsRune);
            if (rune == null) { c.Feedback = "You have no Rune of Renewal."; return; }
            // Due[0] is the crypt Judge ranked least recently renewed, then nearest.
            Vector2s zone = round.Due[0];
            round.Take(1);
            // The paid state is stored before the rune is removed; if removal fails, the lines
            // below put the zone back at the head of Due and store again, so Due and the inventory
            // stay in step.
            post.Set(StateKey, round.Pack());
            if (!inventory.RemoveItem(rune, 1))
            {
                round.Paid.Remove(zone);
                round.Due.Insert(0, zone);
                post.Set(StateKey, round.Pack());
                c.Feedback = "The rune couldn't be taken. Nothing was used.";
                return;
            }
            // Example: Due [A,B,C] pays A and says "2 more crypts can be renewed now".
            c.Feedback = $"Rune used: crypt {zone.x},{zone.y} gets its scrap piles back in a moment." +
                (round.Due.Count > 0 ? $" {round.Due.Count} more crypt{(round.Due.Count == 1 ? "" : "s")} can be renewed now." : "");
        }

        private static void Rebuild(ZDO post, Round round)
        {
            // Only the server rebuilds; on any other peer the paid zones stay queued for a later
            // RebuildStage.
            if (!ZNet.instance || !ZNet.instance.IsServer() || round.Paid.Count == 0) return;
            List<string> built = new List<string>();
            // Copied before Paid is cleared, because the same zones are stamped into history
            // afterwards.
            List<Vector2s> zones = round.Paid.ToList();
            foreach (Vector2s zone in zones)
            {
                string refusal = Renew(zone, out int created, out int replaced);
                // Each zone logs either Renew's refusal or its created and replaced counts.
                built.Add($"{zone.x},{zone.y}: {refusal ?? $"{created} piles back ({replaced} half-mined replaced)"}");
            }
            // Paid is emptied whether or not each zone's Renew succeeded, and every zone is
            // stamped in history.
            round.Paid.Clear();
            post.Set(StateKey, round.Pack());
            post.Set(HistoryKey, WriteHistory(Stamp(History(post), zones, MiningNetwork.Now)));
            // The post's targets are rescanned and the dungeon and crypt caches dropped so the
            // rebuilt rocks are read fresh.
            MiningTargets.Rescan(post);
            MiningDungeon.Forget(); MiningCrypt.Forget();
            Jotunn.Logger.LogInfo($"Fenvelor renewal: post {post.GetPosition().ToString("0")} renewed crypt " + string.Join("; crypt ", built));
        }

        // Server-authoritative. Uses ZDOMan directly: the crypt's own slots are ordinary
        // world prefabs (the generator's CreateObject does the same); the generator
        // component lives on a separate child object and is never what gets spawned.
        internal static string Renew(Vector2s zone, out int created, out int replaced)
        {
            // Both counts are zero on every refusal path.
            created = replaced = 0;
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || !ZNetScene.instance)
                return "only the server renews crypts";
            // The layout comes from the shared cache, so Tick and Renew agree on which spots
            // exist.
            List<Spot> spots = Spots(zone, out string refusal);
            if (spots == null) return refusal;
            // Only ZDOs in the crypt's sector that lie inside the dungeon and have an eligible
            // prefab are candidates.
            List<ZDO> standing = Standing(zone);
            ZNetScene scene = ZNetScene.instance;
            foreach (Spot spot in spots)
            {
                // Every valid standing ZDO within SpotReach of the spot, whatever its prefab.
                List<ZDO> near = standing.Where(z => z.IsValid() && Near(spot, z.GetPosition())).ToList();
                // The spot is left alone only if an unstruck ZDO of the spot's own prefab stands
                // on it; a struck one of the same kind does not count.
                if (Keeps(spot, near.Where(z => !Struck(z)).Select(z => z.GetPrefab()))) continue;
                GameObject prefab = scene.GetPrefab(spot.Prefab);
                ZNetView reference = prefab ? prefab.GetComponent<ZNetView>() : null;
                // A prefab without a ZNetView is skipped, and then nothing near the spot is
                // removed.
                if (!reference) continue;
                // All nearby ZDOs go, including other prefabs sitting on the spot, and each adds
                // one to replaced.
                foreach (ZDO worn in near) { Remove(worn); replaced++; }
                ZDO piece = ZDOMan.instance.CreateNewZDO(spot.Position, spot.Prefab);
                // Persistence, type and distant flags are copied from the prefab's ZNetView so the
                // new ZDO behaves like a normally spawned one.
                piece.Persistent = reference.m_persistent; piece.Type = reference.m_type;
                piece.Distant = reference.m_distant; piece.SetPrefab(spot.Prefab);
                piece.SetRotation(spot.Rotation);
                // Added to standing so a later spot at the same place sees the new piece and keeps
                // it.
                standing.Add(piece);
                created++;
            }
            return null;
        }

        /// <summary>
        /// 0.09 is SpotReach squared, so the test is a distance of at most 0.3 m.
        /// </summary>
        internal static bool Near(Spot spot, Vector3 position) => (position - spot.Position).sqrMagnitude <= 0.09f;

        // A spot is kept only while an unstruck prefab of its own kind stands on it;
        // a struck one is half-mined and gets replaced.
        internal static bool Keeps(Spot spot, IEnumerable<int> nearPrefabs)
            => nearPrefabs.Contains(spot.Prefab);

        // The struck rock goes by its *recorded* health, not by the spawned slot's live
        // component, so an unloaded rock is judged the same as a loaded one.
        internal static bool Struck(ZDO z)
        {
            // Only a struck MineRock5.
            if (MiningTargets.Eligible() is Dictionary<int, MiningState.Kind> eligible
                && eligible.TryGetValue(z.GetPrefab(), out MiningState.Kind kind) && kind == MiningState.Kind.MineRock5
                && MiningStrike.DecodeHealth(z.GetString(ZDOVars.s_health, ""), out float[] hp))
                return hp.Any(h => h <= 0f);
            // Anything not an eligible MineRock5, or whose health string cannot be decoded, counts
            // as unstruck and keeps its spot.
            return false;
        }

        internal static List<ZDO> Standing(Vector2s zone)
        {
            List<ZDO> standing = new List<ZDO>();
            ZDOMan manager = ZDOMan.instance;
            Dictionary<int, MiningState.Kind> eligible = MiningTargets.Eligible();
            if (manager?.m_objectsBySector == null || eligible == null) return standing;
            // The crypt zone is turned into a sector index into ZDOMan's per-sector object lists.
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            // Sector 0 or an index outside the array is treated as no sector, giving an empty
            // list.
            if (sector == 0 || sector >= (uint)manager.m_objectsBySector.Length || manager.m_objectsBySector[sector] == null) return standing;
            foreach (ZDO z in manager.m_objectsBySector[sector])
                if (z != null && z.IsValid() && MiningDungeon.Interior(z.GetPosition()) && eligible.ContainsKey(z.GetPrefab())) standing.Add(z);
            return standing;
        }

        private static void Remove(ZDO z)
        {
            // A ZDO with a live ZNetView in the scene is destroyed through the scene after taking
            // ownership.
            ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(z);
            if (view && view.IsValid())
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            // An unloaded ZDO has no view, so it is owned locally and destroyed directly in the
            // database.
            z.SetOwner(ZNet.GetUID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // Where the crypt's eligible prefabs stand, read from the crypt's own
        // (already generated) DungeonGenerator slot: its room list plus the rooms'
        // RandomSpawn fate decisions, which CreateObject honours. The result is
        // cached: a crypt's layout never changes, and a renewal is rare.
        internal static List<Spot> Spots(Vector2s zone, out string problem)
        {
            problem = null;
            // Only successful layouts are cached; every failure returns before caching and is
            // tried again on the next call.
            if (layouts.TryGetValue(zone, out List<Spot> cached)) return cached;
            DungeonGenerator template;
            ZDO generatorZdo = Generator(zone, out template);
            if (generatorZdo == null) { problem = "the crypt's generator is not in the world database here"; return null; }
            byte[] roomData = generatorZdo.GetByteArray(ZDOVars.s_roomData);
            // At least four bytes are needed for the room count.
            if (roomData == null || roomData.Length < 4) { problem = "the crypt has no saved rooms"; return null; }
            if (!DungeonDB.instance || WorldGenerator.instance == null) { problem = "the dungeon rooms are not loaded"; return null; }
            Dictionary<int, MiningState.Kind> table = MiningTargets.Eligible();
            if (table == null) { problem = "prefab table unavailable"; return null; }
            List<Spot> spots = new List<Spot>();
            try
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(roomData)))
                {
                    int saved = reader.ReadInt32();
                    // A negative or oversized room count is refused before any room is read.
                    if (saved < 0 || saved > 4096) { problem = "the crypt's room list is unreadable"; return null; }
                    // Computed once from the generator's position and passed to every room.
                    int baseSeed = BaseSeed(generatorZdo.GetPosition());
                    for (int i = 0; i < saved; i++)
                    {
                        // Each saved room is a hash, then a position and rotation read with the
                        // game's own helpers.
                        int roomHash = reader.ReadInt32();
                        Vector3 position = Utils.ReadVector3(reader);
                        Quaternion rotation = Utils.ReadQuaternion(reader);
                        DungeonDB.RoomData room = DungeonDB.instance.GetRoom(roomHash);
                        // One unknown room fails the whole layout, since its spots cannot be
                        // reproduced.
                        if (room == null) { problem = $"the crypt has a room this game does not know ({roomHash})"; return null; }
                        // Spots from all rooms accumulate in one list.
                        Place(room, position, rotation, generatorZdo.GetPosition(), template, baseSeed, table, spots);
                    }
                }
            }
            // A short or corrupt room list lands here. Anything beyond these (an
            // out-of-memory or a Jotunn failure) must propagate rather than be called corrupt.
            catch (Exception e) when (e is System.IO.IOException || e is System.IO.EndOfStreamException
                || e is ArgumentException)
            {
                problem = "the crypt's room list is unreadable";
                return null;
            }
            // Once 128 crypts are cached, all of them are dropped rather than evicting one.
            if (layouts.Count >= 128) layouts.Clear();
            return layouts[zone] = spots;
        }

        // The first ZDO in the crypt's sector whose prefab carries a DungeonGenerator.
        internal static ZDO Generator(Vector2s zone, out DungeonGenerator template)
        {
            template = null;
            ZDOMan manager = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            // Without the database or the scene there is nothing to search.
            if (manager?.m_objectsBySector == null || !scene) return null;
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (sector == 0 || sector >= (uint)manager.m_objectsBySector.Length || manager.m_objectsBySector[sector] == null) return null;
            // The first match in the sector list is taken, so the result depends on that list's
            // order.
            foreach (ZDO z in manager.m_objectsBySector[sector])
            {
                if (z == null || !z.IsValid()) continue;
                int prefab = z.GetPrefab();
                if (!generators.TryGetValue(prefab, out DungeonGenerator found))
                {
                    // Cleared wholesale at 4096 prefab hashes.
                    if (generators.Count >= 4096) generators.Clear();
                    GameObject prefabObject = scene.GetPrefab(prefab);
                    // Cached missing too, so a non-crypt prefab is not looked up again on every sweep.
                    generators[prefab] = found = prefabObject ? prefabObject.GetComponent<DungeonGenerator>() : null;
                }
                // Non-generator prefabs, cached as null, are skipped.
                if (!found) continue;
                template = found;
                return z;
            }
            return null;
        }

        internal static int BaseSeed(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            // Mixes the world seed with the zone coordinates and the truncated position; Place
            // adds it to a room's seed only when the generator sets m_addBaseSeedToRandomSpawn.
            return WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * -7187
                + (int)position.x * -4271 + (int)position.y * 9187 + (int)position.z * -2134;
        }

        // Generator.CreateObject's path with its RNG state saved: the room's
        // RandomSpawn/RandomObject fates are decided on the same seed, then each
        // eligible prefab that is still active is recorded where it would stand.
        private static void Place(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, Vector3 origin,
            DungeonGenerator dg, int baseSeed, Dictionary<int, MiningState.Kind> table, List<Spot> into)
        {
            // The room asset is loaded here and released in the outer finally, even if placing
            // fails.
            roomData.m_prefab.Load();
            try
            {
                GameObject room = roomData.m_prefab.Asset;
                Room component = room.GetComponent<Room>();
                ZNetView[] prefabs = Utils.GetEnabledComponentsInChildren<ZNetView>(room);
                RandomObject[] randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(room);
                RandomSpawn[] randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(room);
                // Spawns are prepared before the RNG is seeded, so Prepare draws nothing from it.
                foreach (RandomSpawn spawn in randomSpawns) spawn.Prepare();
                // With a custom interior transform the seed uses the room position relative to the
                // generator instead of its world position.
                Vector3 seedPosition = dg.m_useCustomInteriorTransform ? pos - origin : pos;
                // Casts truncate toward zero: position (10.7, −3.2, 5.9) gives 10×4271 − 3×9187 +
                // 5×2134 = 25819.
                int seed = (int)seedPosition.x * 4271 + (int)seedPosition.y * 9187 + (int)seedPosition.z * 2134;
                if (dg.m_addBaseSeedToRandomSpawn) seed += baseSeed;
                Vector3 roomCenter = component.transform.position;
                Quaternion inverseRoom = Quaternion.Inverse(component.transform.rotation);
                // The global Unity RNG state is saved so replaying fates here does not disturb any
                // other random sequence.
                UnityEngine.Random.State randomState = UnityEngine.Random.state;
                try
                {
                    UnityEngine.Random.InitState(seed);
                    // Spawns are randomized before objects from one seeded sequence; reversing the
                    // order would decide different fates.
                    foreach (RandomSpawn spawn in randomSpawns)
                        spawn.Randomize(pos + rot * (inverseRoom * (spawn.gameObject.transform.position - roomCenter)), null, dg);
                    foreach (RandomObject randomObject in randomObjects)
                        randomObject.Randomize(pos + rot * (inverseRoom * (randomObject.gameObject.transform.position - roomCenter)), null, dg);
                    foreach (ZNetView prefab in prefabs)
                    {
                        // Children that randomizing turned off are not recorded as spots.
                        if (!prefab.gameObject.activeSelf) continue;
                        int hash = Utils.GetPrefabName(prefab.gameObject).GetStableHashCode();
                        if (!table.ContainsKey(hash)) continue;
                        // Example: a child 2 m along +x from the centre of an unrotated room,
                        // placed at (100,0,50) with 90° about y, gets a spot at (100,0,48).
                        into.Add(new Spot { Prefab = hash, Position = pos + rot * (inverseRoom * (prefab.gameObject.transform.position - roomCenter)), Rotation = rot * (inverseRoom * prefab.gameObject.transform.rotation) });
                    }
                }
                finally
                {
                    // Restoring first means the resets below do not run on the replay's seed.
                    UnityEngine.Random.state = randomState;
                    // Put the room prefab back as it was.
                    foreach (RandomSpawn spawn in randomSpawns) spawn.Reset();
                    foreach (RandomObject randomObject in randomObjects) randomObject.Reset();
                    // Every ZNetView in the asset is reactivated, so the shared room prefab is
                    // left unaltered for the next placement.
                    foreach (ZNetView prefab in prefabs) prefab.gameObject.SetActive(true);
                }
            }
            finally { roomData.m_prefab.Release(); }
        }

        internal static string Describe(ZDO post)
        {
            if (post == null) return "";
            Round round = State(post);
            // Judge runs on each call, so the waiting reason and left-out list are current even
            // when the stored round is older.
            Check check = Judge(post, MiningNetwork.Now);
            // Order of precedence: unreadable round, then a rebuild in progress, then nothing due
            // with Judge's reason, then the number of runes wanted.
            string status = round == null ? "Rune of Renewal: this shrine's renewal can't be read right now."
                : round.Paid.Count > 0 ? $"Rune of Renewal: renewing {round.Paid.Count} crypt{(round.Paid.Count == 1 ? "" : "s")} now."
                : round.Due.Count <= 0
                    ? $"Rune of Renewal: crypts can be renewed once every open crypt in range is mined out" +
                      (check.Waiting != null ? $" ({check.Waiting})." : ".")
                : $"Rune of Renewal: {round.Due.Count} crypt{(round.Due.Count == 1 ? "" : "s")} can be renewed now, " +
                  "one rune each. Use a rune on the shrine, or route a Haulwright from a chest to the shrine.";
            // At most three left-out crypts are named, with "and more" when there are further
            // ones.
            string left = check.LeftOut.Count == 0 ? ""
                : " Left out until the Orebringers can enter: crypt " + string.Join(", ", check.LeftOut.Take(3))
                  + (check.LeftOut.Count > 3 ? " and more" : "") + ".";
            // History is stored newest first, so its first entry is the last renewal.
            Renewed last = History(post).FirstOrDefault();
            string brag = last == null ? "" : $" Last renewal: crypt {last.Zone.x},{last.Zone.y}, {Ago(MiningNetwork.Now - last.At)}.";
            return status + left + brag;
        }

        private static string Ago(long ticks)
        {
            double minutes = Math.Max(0, ticks / (double)TimeSpan.TicksPerMinute);
            // Negative spans read as "just now"; 45 minutes gives "45 min ago" and 300 minutes
            // gives "5 h ago".
            return minutes < 1 ? "just now" : minutes < 120 ? $"{minutes:0} min ago" : $"{minutes / 60:0} h ago";
        }

        // Zones are unique; the newest entry wins a merge.
        internal sealed class End { internal Vector2s Zone; internal int Ore; internal long At; }
        /// <summary>
        /// One entry per renewed zone: At is the last renewal time and Count the number of
        /// renewals, saturating at int.MaxValue.
        /// </summary>
        internal sealed class Renewed { internal Vector2s Zone; internal long At; internal int Count; }

        /// <summary>
        /// Zones reported mined out by Ended since the last Note; capped at MaxZones and shared by
        /// every post until Note writes or drops them.
        /// </summary>
        private static readonly List<Vector2s> noted = new List<Vector2s>();
    }
}
