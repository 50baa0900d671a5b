/*
 * Picks which nearby dungeon a guard spirit should clear, tracks which zones loaded spirits are
 * clearing, and supplies the steps of a clear: finding the nearest target, opening unlocked doors,
 * refreshing the navmesh and striking or tripping targets. Current, via Choose and Enterable,
 * chooses a zone per post from the dungeon reports. It caches the result for a short time in picks
 * or homePicks. Next, OpenDoors, KeepFresh, Trip and Strike then act on that zone. Throttling
 * state is kept in static dictionaries keyed by zone or object id, and each dictionary is emptied
 * wholesale once it grows past a fixed cap.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Guarding
{
    internal static class GuardClearing
    {
        internal const string ClearingKey = "fenvelor.guard.clearing.v1";

        /// <summary>
        /// Drops cached picks and navmesh rebuild timing so the next calls start fresh; the asked
        /// and doorsAt throttles are left as they are.
        /// </summary>
        internal static void Forget()
        {
            picks.Clear();
            homePicks.Clear();
            rebuiltAt.Clear();
            rebuildDue.Clear();
        }

        /// <summary>
        /// Sums everything still standing in a report, for example 2 latent + 1 pile + 0 eggs + 0
        /// triggers + 4 creatures gives 7.
        /// </summary>
        internal static int Left(MiningDungeon.Report r) { return r.Latent + r.Piles + r.Eggs + r.Triggers + r.Creatures; }

        /// <summary>
        /// Finds the location behind the zone's proxy object and maps its prefab name prefix to a
        /// readable dungeon name. When the report has no proxy, or the location cannot be resolved,
        /// the prefab is empty and "dungeon" is returned.
        /// </summary>
        internal static string DungeonName(Vector2s zone)
        {
            var report = MiningDungeon.Inspect(zone);
            var proxy = report.Located ? ZDOMan.instance.GetZDO(report.Proxy) : null;
            var location = proxy != null && ZoneSystem.instance
                ? ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location)) : null;
            var prefab = location?.m_prefabName ?? "";
            if (prefab.StartsWith("SunkenCrypt", StringComparison.Ordinal)) return "Sunken crypt";
            if (prefab.StartsWith("Crypt", StringComparison.Ordinal)) return "Burial chambers";
            if (prefab.StartsWith("MountainCave", StringComparison.Ordinal)) return "Frost cave";
            if (prefab.StartsWith("Mistlands_DvergrTownEntrance", StringComparison.Ordinal)) return "Infested mine";
            if (prefab.StartsWith("TrollCave", StringComparison.Ordinal)) return "Troll cave";
            return "dungeon";
        }

        internal static string Label(Vector2s zone)
        {
            var report = MiningDungeon.Inspect(zone);
            // Yields text such as "Frost cave: being cleared, 7 left".
            return DungeonName(zone) + ": being cleared, " + Left(report) + " left";
        }

        /// <summary>
        /// The "x,y" form written under ClearingKey on a spirit's ZDO and parsed back by
        /// Zone(string, out).
        /// </summary>
        internal static string Zone(Vector2s zone) { return zone.x + "," + zone.y; }

        /// <summary>
        /// Reports the first loaded spirit with a parsable clearing zone. With a post, only spirits
        /// whose assigned value equals that post's mark count. With a null post the mark is null,
        /// so any clearing spirit counts.
        /// </summary>
        internal static bool BeingCleared(ZDO post, out Vector2s zone)
        {
            zone = default;
            var mark = post == null ? null : GuardAssign.Mark(post.m_uid);
            foreach (var spirit in GuardSpirit.Loaded)
            {
                // Spirits that are destroyed or whose network view is invalid have no ZDO to read.
                if (!spirit || !spirit.View || !spirit.View.IsValid()) continue;
                var zdo = spirit.View.GetZDO();
                if (mark != null && zdo.GetString("fenvelor.guard.assigned.v1") != mark) continue;
                if (Zone(zdo.GetString(ClearingKey), out zone)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by exact text, so the zone is formatted the same way the spirits store it.
        /// </summary>
        internal static bool BeingCleared(Vector2s zone)
        {
            var text = Zone(zone);
            foreach (var spirit in GuardSpirit.Loaded)
                if (spirit && spirit.View && spirit.View.IsValid() && spirit.View.GetZDO().GetString(ClearingKey) == text) return true;
            return false;
        }

        /// <summary>
        /// Accepts exactly two comma-separated shorts: "3,-4" gives (3,-4). A null or empty string,
        /// "3", "a,b" or "40000,1" all fail and leave the zone at default.
        /// </summary>
        internal static bool Zone(string text, out Vector2s zone)
        {
            zone = default;
            var parts = (text ?? "").Split(',');
            if (parts.Length != 2 || !short.TryParse(parts[0], out var x) || !short.TryParse(parts[1], out var y)) return false;
            zone = new Vector2s(x, y);
            return true;
        }

        // closed gates only count against their keyed post
        static bool Enterable(ZDO post, Vector2s zone, MiningDungeon.Report report)
        {
            // No closed gates means nothing blocks entry.
            if (report.ClosedGates == 0) return true;
            var key = DungeonKey.Name(post);
            // A post with no key can never open a closed gate.
            if (key == null) return false;
            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0), objects, null);
            // Entry is allowed only when the sector holds a gate whose key matches this post's
            // key. The gate must be outside the interior, have state 0 and lie within 24 m
            // (horizontally) of the report's anchor.
            return System.Linq.Enumerable.Any(objects, g =>
                g != null && g.IsValid()
                && !MiningDungeon.Interior(g.GetPosition())
                && g.GetInt(ZDOVars.s_state) == 0
                && DungeonKey.GateKey(g.GetPrefab()) == key
                && Utils.DistanceXZ(g.GetPosition(), report.Anchor) <= 24f);
        }

        /// <summary>
        /// Cached choice per assigned post, used when a guard is on an assignment.
        /// </summary>
        static readonly Dictionary<ZDOID, Pick> picks = new Dictionary<ZDOID, Pick>();
        /// <summary>
        /// Cached choice per home shrine id, used when a guard clears from home.
        /// </summary>
        static readonly Dictionary<Guid, Pick> homePicks = new Dictionary<Guid, Pick>();

        /// <summary>
        /// Only living guards that are not down and not following a player clear dungeons. An
        /// assigned guard clears only when its assignment kind is Clear.
        /// </summary>
        internal static bool Clears(GuardState s)
        {
            return s != null && s.Living && s.Phase != GuardState.Step.Down && s.FollowPlayer == 0
                && (!s.Assigned || GuardAssign.KindOf(s) == GuardAssign.Kind.Clear);
        }

        /// <summary>
        /// Returns whether a zone was found. On failure, waiting may still hold a note about a
        /// gated dungeon. Results are reused for CacheSeconds (2 s of unscaled time) per post, so
        /// guards sharing a post share one choice.
        /// </summary>
        internal static bool Current(GuardState s, out Vector2s zone, out string waiting)
        {
            zone = default;
            waiting = null;
            if (!Clears(s)) return false;
            var now = Time.unscaledTime;
            Pick pick;
            if (s.OnAssignment)
            {
                if (picks.TryGetValue(s.AssignedPost, out pick) && now - pick.At < CacheSeconds)
                {
                    zone = pick.Zone;
                    waiting = pick.Waiting;
                    return pick.Found;
                }
                // The cache is bounded by clearing it whole rather than evicting single entries.
                if (picks.Count > 256) picks.Clear();
                // The pick is stored before Choose runs. A search that finds nothing is therefore
                // cached as not found for the same 2 s.
                pick = new Pick { At = now };
                picks[s.AssignedPost] = pick;
                Choose(pick, GuardAssign.Post(s), s.AssignedAnchor, GuardAssign.Radius(s), s.AssignedName);
            }
            else
            {
                // a shrine keeps clearing near itself
                if (homePicks.TryGetValue(s.Post, out pick) && now - pick.At < CacheSeconds)
                {
                    zone = pick.Zone;
                    waiting = pick.Waiting;
                    return pick.Found;
                }
                if (homePicks.Count > 256) homePicks.Clear();
                pick = new Pick { At = now };
                homePicks[s.Post] = pick;
                var home = GuardRecord.Post(s);
                // Without a home post record, the new pick stays empty and nothing is cleared
                // until the cache expires.
                if (home != null) Choose(pick, home, s.Anchor, GuardPost.Radius(home), "Hearthguard shrine");
            }
            zone = pick.Zone;
            waiting = pick.Waiting;
            return pick.Found;
        }

        /// <summary>
        /// Takes the first entrance, in the order MiningDungeon.Entrances yields them, that is
        /// located, not cleared, not skipped and enterable. It sets Found and Zone on the pick.
        /// </summary>
        static void Choose(Pick pick, ZDO post, Vector3 center, float radius, string name)
        {
            foreach (var zone in MiningDungeon.Entrances(center, radius))
            {
                var report = MiningDungeon.Inspect(zone);
                if (!report.Located || report.Cleared || MiningDungeon.Skipped(zone)) continue;
                // A gated dungeon with nothing left in it is not worth waiting on.
                if (report.ClosedGates > 0 && Left(report) == 0) continue;
                if (!Enterable(post, zone, report))
                {
                    // Only the first blocked dungeon's note is kept. The note is still set when a
                    // later zone is found; WaitingNote hides it in that case.
                    pick.Waiting = pick.Waiting ?? DungeonName(zone) + ": gate closed — put a key in the " + name;
                    continue;
                }
                pick.Found = true;
                pick.Zone = zone;
                return;
            }
        }

        internal static string WaitingNote(GuardState s)
        {
            string waiting;
            Vector2s zone;
            // Gives "" when a zone is chosen or nothing is waiting, otherwise " (note)" ready to
            // append to a status line.
            return Current(s, out zone, out waiting) || waiting == null ? "" : " (" + waiting + ")";
        }

        // a held key is drawn where the assignment comes from
        internal static ZDO KeyPost(GuardState s)
        {
            return s == null ? null : (s.OnAssignment ? GuardAssign.Post(s) : GuardRecord.Post(s));
        }

        // a guard of this post clearing on its own, not on an assignment
        internal static bool BeingClearedFromHome(ZDO post, out Vector2s zone)
        {
            // The post stores its home id as a string, compared with each spirit's Guid formatted
            // with "N" (32 hex digits, no dashes).
            zone = default;
            var home = post?.GetString("fenvelor.guard.post.v1") ?? "";
            if (home.Length == 0) return false;
            foreach (var spirit in GuardSpirit.Loaded)
            {
                if (!spirit || !spirit.View || !spirit.View.IsValid() || spirit.State == null) continue;
                if (spirit.State.Post.ToString("N") != home) continue;
                var zdo = spirit.View.GetZDO();
                // Spirits carrying any assignment value are clearing for that assignment, not from
                // home.
                if (zdo.GetString("fenvelor.guard.assigned.v1") != "") continue;
                if (Zone(zdo.GetString(ClearingKey), out zone)) return true;
            }
            return false;
        }

        /// <summary>
        /// Next only produces Creature, Spawner, Pile and Egg.
        /// </summary>
        internal enum Kind { None, Creature, Spawner, Pile, Egg, Trap }

        /// <summary>
        /// One target inside a dungeon. View stays set while the object lives, and Creature or Pile
        /// is filled according to Kind.
        /// </summary>
        internal sealed class Thing
        {
            internal Kind Kind;
            internal Vector3 At;
            internal ZDOID Id
            {
                // ZDOID.None once the view is gone, so callers can key on it safely.
                get { return View && View.IsValid() ? View.GetZDO().m_uid : ZDOID.None; }
            }
            internal bool Gone
            {
                get
                {
                    // Piles and eggs count as gone only when their view is gone. Creatures are
                    // also gone when destroyed or dead.
                    if (!View || !View.IsValid()) return true;
                    if (Kind == Kind.Creature && (!Creature || Creature.IsDead())) return true;
                    // A spawner that already has a spawned connection is done and is not a target
                    // any more.
                    return Kind == Kind.Spawner && View.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) != ZDOID.None;
                }
            }
            internal Vector3 Where
            {
                // Creatures move, so their live position is used; At holds a creature's position
                // only as of when it was found.
                get { return Kind == Kind.Creature && Creature ? Creature.transform.position : At; }
            }

            // the floor under a creature, looked up again only after a short while
            internal Vector3 Hover
            {
                get
                {
                    // Non-creatures, or a creature already destroyed, hover 1 m above their stored
                    // position.
                    if (Kind != Kind.Creature || !Creature) return At + Vector3.up * 1f;
                    var now = Time.time;
                    // floorAt starts at float.MinValue, so the first read always probes.
                    if (now >= floorAt)
                    {
                        floorAt = now + FloorSeconds;
                        Vector3 hit;
                        // Probes down up to FloorDrop (15 m) from 0.3 m above the creature's
                        // position. Taking the lower of the hit and the creature's own height
                        // keeps the marker from rising onto a ledge above its feet.
                        floor = MiningCryptMotion.FloorUnder(Creature.transform.position + Vector3.up * 0.3f, FloorDrop, out hit)
                            ? Mathf.Min(hit.y, Creature.transform.position.y) : Creature.transform.position.y;
                    }
                    return new Vector3(Creature.transform.position.x, floor + 1f, Creature.transform.position.z);
                }
            }

            float floor;
            float floorAt = float.MinValue;

            /// <summary>
            /// Creatures use their strike reach plus 0.6 m. Piles use 2.6 m, spawners 3.0 m, and
            /// eggs and anything else HatchReach (4 m).
            /// </summary>
            internal float Reach(Character self)
            {
                return Kind == Kind.Creature ? GuardCombat.StrikeReach(Creature) + 0.6f
                    : Kind == Kind.Pile ? 2.6f : Kind == Kind.Spawner ? 3.0f : HatchReach;
            }

            internal string Name
            {
                get
                {
                    // None and Trap both fall through to "a trap".
                    return Kind == Kind.Creature && Creature ? Localization.instance.Localize(Creature.m_name)
                        : Kind == Kind.Spawner ? "a spawner" : Kind == Kind.Pile ? "a body pile" : Kind == Kind.Egg ? "a lurking creature" : "a trap";
                }
            }

            internal ZNetView View;
            internal Character Creature;
            internal IDestructible Pile;
        }

        /// <summary>
        /// A cached zone choice; At is the unscaled time it was made.
        /// </summary>
        sealed class Pick
        {
            internal float At;
            internal bool Found;
            internal Vector2s Zone;
            internal string Waiting;
        }

        internal const float FireReach = 3f;
        internal const float HatchReach = 4f;
        internal const float InsideSpeed = 6f;
        internal const float CacheSeconds = 2f;
        internal const float FloorSeconds = 0.25f;
        internal const float FloorDrop = 15f;
        internal const float KeepOff = 0.8f;
        internal const float SettleSeconds = 3f;
        internal const float DoorSwingSeconds = 2f;
        internal const float FreshSeconds = 300f;
        internal const float RetrySeconds = 25f;
        /// <summary>
        /// Time of the last UseDoor request per door, limiting repeat requests to doors owned by
        /// other clients.
        /// </summary>
        static readonly Dictionary<ZDOID, float> asked = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Time of the last OpenDoors pass per zone.
        /// </summary>
        static readonly Dictionary<Vector2s, float> doorsAt = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Time each zone's navmesh was last poked.
        /// </summary>
        static readonly Dictionary<Vector2s, float> rebuiltAt = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Earliest pending rebuild time per zone.
        /// </summary>
        static readonly Dictionary<Vector2s, float> rebuildDue = new Dictionary<Vector2s, float>();

        /// <summary>
        /// Returns the nearest live target in the zone's sector, measured by squared distance from
        /// `from`. The first candidate wins ties. The skip callback lets a caller exclude ids it
        /// has given up on. Null when the sector index is 0 or out of range, or when nothing
        /// qualifies.
        /// </summary>
        internal static Thing Next(Vector2s zone, Vector3 from, Character self, Func<ZDOID, bool> skip = null)
        {
            var manager = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (manager == null || manager.m_objectsBySector == null || !scene) return null;
            var index = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (index == 0 || index >= manager.m_objectsBySector.Length || manager.m_objectsBySector[index] == null) return null;
            Thing best = null;
            var bestDistance = float.MaxValue;
            foreach (var zdo in manager.m_objectsBySector[index])
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (!MiningDungeon.Interior(zdo.GetPosition())) continue;
                var kind = MiningDungeon.Classify(zdo.GetPrefab());
                if (kind != MiningDungeon.Encounter.Creature && kind != MiningDungeon.Encounter.Spawner
                    && kind != MiningDungeon.Encounter.Pile && kind != MiningDungeon.Encounter.Egg) continue;
                // a spawner that has already spawned, or is dormant, is left alone
                if (kind == MiningDungeon.Encounter.Spawner && (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) != ZDOID.None
                    || MiningDungeon.Dormant(zdo.GetPrefab()))) continue;
                if (skip != null && skip(zdo.m_uid)) continue;
                var view = scene.FindInstance(zdo);
                if (!view || !view.IsValid()) continue;
                var thing = new Thing { View = view };
                if (kind == MiningDungeon.Encounter.Creature)
                {
                    thing.Creature = view.GetComponent<Character>();
                    // Creatures that GuardCombat.Off rejects for this guard are not candidates.
                    if (!thing.Creature || GuardCombat.Off(thing.Creature, self)) continue;
                    thing.Kind = Kind.Creature;
                    thing.At = thing.Creature.transform.position;
                }
                else if (kind == MiningDungeon.Encounter.Spawner) { thing.Kind = Kind.Spawner; thing.At = view.transform.position; }
                else if (kind == MiningDungeon.Encounter.Pile)
                {
                    // The destructible part may sit on the root or on a child object.
                    thing.Pile = view.GetComponent<IDestructible>() ?? view.GetComponentInChildren<IDestructible>();
                    if (thing.Pile == null) continue;
                    thing.Kind = Kind.Pile;
                    thing.At = view.transform.position;
                }
                else { thing.Kind = Kind.Egg; thing.At = view.transform.position; }
                var distance = (thing.At - from).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = thing;
            }
            return best;
        }

        // shut dungeon doors that need no key are opened: directly where this client owns
        // them, otherwise by asking the owner to use them
        internal static int OpenDoors(Vector2s zone)
        {
            var now = Time.unscaledTime;
            float last;
            // At most one pass per zone every SettleSeconds (3 s). The stamp is written before the
            // null checks, so a pass that bails out still counts.
            if (doorsAt.TryGetValue(zone, out last) && now - last < SettleSeconds) return 0;
            if (doorsAt.Count > 64) doorsAt.Clear();
            if (asked.Count > 512) asked.Clear();
            doorsAt[zone] = now;
            var manager = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (manager == null || manager.m_objectsBySector == null || !scene) return 0;
            var index = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (index == 0 || index >= manager.m_objectsBySector.Length || manager.m_objectsBySector[index] == null) return 0;
            var opened = 0;
            foreach (var zdo in manager.m_objectsBySector[index].ToArray())
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (!MiningDungeon.Interior(zdo.GetPosition())) continue;
                if (zdo.GetInt(ZDOVars.s_state) != 0) continue;
                var prefab = scene.GetPrefab(zdo.GetPrefab());
                var door = prefab ? prefab.GetComponent<Door>() : null;
                // Keyed doors are left for the key logic, and doors that cannot be closed need
                // nothing.
                if (!door || door.m_keyItem || door.m_canNotBeClosed) continue;
                // The state is written directly when this client owns the door, or when the door
                // is unowned and this peer is the server, which then takes ownership.
                if (zdo.GetOwner() == ZNet.GetUID() || (zdo.GetOwner() == 0 && ZNet.instance && ZNet.instance.IsServer()))
                {
                    if (zdo.GetOwner() == 0) zdo.SetOwner(ZNet.GetUID());
                    zdo.Set(ZDOVars.s_state, 1);
                    opened++;
                    continue;
                }
                // someone else owns it: ask them, but not too often
                float askedAt;
                // A door owned by another client is asked again at most every 15 s. Asked at t=10,
                // it is skipped until t=25.
                if (asked.TryGetValue(zdo.m_uid, out askedAt) && now - askedAt < FloorDrop) continue;
                asked[zdo.m_uid] = now;
                if (ZRoutedRpc.instance == null) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "UseDoor", true);
                // A request counts as an opening even though the owner's reply is not awaited.
                opened++;
            }
            return opened;
        }

        // the navmesh around a zone is rebuilt shortly after doors open, and again once it is stale
        internal static void KeepFresh(Vector2s zone, int opened)
        {
            var now = Time.unscaledTime;
            if (rebuildDue.Count > 64) rebuildDue.Clear();
            if (rebuiltAt.Count > 64) rebuiltAt.Clear();
            // Opening doors schedules a rebuild DoorSwingSeconds (2 s) later, so the door has time
            // to move. Without openings, a zone never rebuilt, or rebuilt more than 300 s ago, is
            // scheduled 3 s out. Doors opened at t=100 make a call at t=102.5 rebuild and stamp
            // 102.5. The next stale rebuild then comes due at 405.5.
            if (opened > 0) Due(zone, now + DoorSwingSeconds);
            else if (!rebuildDue.ContainsKey(zone))
            {
                float built;
                if (!rebuiltAt.TryGetValue(zone, out built) || now - built > FreshSeconds)
                    Due(zone, now + SettleSeconds);
            }
            float when;
            if (!rebuildDue.TryGetValue(zone, out when) || now < when) return;
            rebuildDue.Remove(zone);
            Rebuild(zone);
            rebuiltAt[zone] = now;
        }

        // rebuilds at once, but no more often than the retry interval
        internal static bool RetryFresh(Vector2s zone)
        {
            var now = Time.unscaledTime;
            float built;
            if (rebuiltAt.TryGetValue(zone, out built) && now - built < RetrySeconds) return false;
            rebuildDue.Remove(zone);
            Rebuild(zone);
            rebuiltAt[zone] = now;
            return true;
        }

        /// <summary>
        /// Keeps the earlier of the existing and new due times, so repeated door openings cannot
        /// push a rebuild back.
        /// </summary>
        static void Due(Vector2s zone, float when)
        {
            float existing;
            if (!rebuildDue.TryGetValue(zone, out existing) || when < existing) rebuildDue[zone] = when;
        }

        // pokes the nav tiles around the zone so the game builds them again
        internal static int Rebuild(Vector2s zone)
        {
            var pathfinding = Pathfinding.instance;
            if (!pathfinding) return 0;
            Pathfinding.AgentType agent;
            // The agent type is read inside a Pass scope that is disposed right after.
            using (var guard = new MiningCryptNavigation.Pass(true)) agent = MiningCryptNavigation.Agent(pathfinding);
            var center = ZoneSystem.GetZonePos(zone);
            const float spacing = 31f;
            var time = Time.time;
            var poked = 0;
            var seen = new HashSet<Vector3Int>();
            // Samples a 3×3 grid spaced 31 m around the zone centre, high above the ground.
            // Neighbouring samples can land in the same tile, so the tile set counts each tile
            // once and the result is between 1 and 9.
            for (var x = -1; x <= 1; x++)
            for (var z = -1; z <= 1; z++)
            {
                var tile = pathfinding.GetNavTile(center + new Vector3(x * spacing, 3000f, z * spacing), agent);
                if (!seen.Add(tile.m_tile)) continue;
                tile.m_pokeTime = time;
                // Setting the build time far in the past, with the poke time set to now, marks the
                // tile as out of date.
                tile.m_buildTime = -1000f;
                poked++;
            }
            return poked;
        }

        // sets off a spawner or hatches an egg, once this client owns it
        internal static bool Trip(Thing thing)
        {
            if (thing == null || !thing.View || !thing.View.IsValid()) return false;
            // Only the owner can trigger these, so ownership is claimed first; if the claim does
            // not take effect at once, the call fails and can be retried.
            if (!thing.View.IsOwner()) thing.View.ClaimOwnership();
            if (!thing.View.IsOwner()) return false;
            if (thing.Kind == Kind.Spawner)
            {
                var spawner = thing.View.GetComponent<CreatureSpawner>();
                // A spawner reports whether it actually spawned; an egg always reports true once
                // Hatch is called.
                return spawner && spawner.Spawn();
            }
            if (thing.Kind == Kind.Egg)
            {
                var hatch = thing.View.GetComponent<EggHatch>();
                if (!hatch) return false;
                hatch.Hatch();
                return true;
            }
            return false;
        }

        // a pile is aimed at just above its base
        internal static Vector3 PileAim(Thing thing) { return thing.At + Vector3.up * 0.5f; }

        internal static void Strike(Character self, Thing thing, GuardArms arms)
        {
            // Only piles take hits here. Gone piles, missing arms or a missing attacker are
            // ignored.
            if (thing?.Pile == null || arms == null || !self || thing.Gone) return;
            var direction = thing.At - self.transform.position;
            var weapon = arms.Weapon;
            var hit = new HitData
            {
                m_damage = arms.Damage,
                m_point = PileAim(thing),
                m_dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.down,
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_skill = weapon.m_shared.m_skillType,
                m_pushForce = arms.Force,
                m_ranged = arms.Ranged
            };
            hit.SetAttacker(self);
            // a failing hit effect must not stop the hit itself
            try { weapon.m_shared.m_hitEffect?.Create(thing.At, Quaternion.LookRotation(-hit.m_dir)); } catch (Exception) { }
            // The damage is applied after the effect whether or not the effect succeeded.
            thing.Pile.Damage(hit);
        }
    }
}
