/*
 * Stores a capped list of remembered tar-pit and dungeon sites on the shrine's ZDO as one byte
 * array, with the objects that stood at each site and a count of paid runes, and later turns that
 * record back into world objects. Execute is the single entry point. A Renew command goes to Pay,
 * which checks the offering player, raises Paid and takes the rune. A Renewal command runs on the
 * server: it calls Survey, spends Paid on due sites through Renew, and writes the result only when
 * its bytes changed. Survey, Emptied and Renew find objects by scanning ZDOMan's per-sector lists,
 * and a spot matches an object with the same prefab hash within 0.5 m.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using Fenvelor.Farming;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Foraging
{
    /// <summary>
    /// The Wildbringer renewal: answers "what happens to the things I can cut, mine and loot
    /// once they're gone".
    ///
    /// ## Protocol
    ///
    /// - `Renewal` (run by the shrine's owner on the server) surveys the finite forage around
    ///   the shrine. It remembers the tar pits and cleared dungeons that held it. A place is due
    ///   once none of its remembered spots stands any more. A dungeon also needs all of its wild
    ///   chests looted. Each paid rune then brings back one due place, the longest-waiting first.
    ///
    /// - `Renew` (run by the shrine's owner) takes a Rune of Renewal from the offering player.
    ///   It only does so while more places are due than are already paid for.
    ///
    /// Renewing a place recreates its missing spots without running their `Awake`. For a
    /// dungeon it also refills the wild chests that this peer can own.
    /// </summary>
    internal static class ForageRenewal
    {
        /// <summary>
        /// The whole serialized Memory lives under this key on the shrine's ZDO, and Execute and
        /// Pay always overwrite it in full.
        /// </summary>
        internal const string Key = "fenvelor.forage.renewal.v1";
        internal const string TarPrefix = "TarPit";
        /// <summary>
        /// Survey and Add stop growing a record at these caps, and Read uses the same bounds. A
        /// stored count outside 0..16 sites or 0..48 spots makes the whole record read as empty.
        /// </summary>
        internal const int MaxSites = 16;
        internal const int MaxSpots = 48;
        /// <summary>
        /// Read throws away any record whose first int differs from this value, so any change to
        /// the Serialize layout needs a new schema number.
        /// </summary>
        internal const int Schema = 1;
        /// <summary>
        /// Horizontal distance in metres around a tar pit's location proxy within which finite
        /// items are counted as belonging to that pit.
        /// </summary>
        internal const float TarReach = 40f;
        internal const float SpotReach = 0.5f;
        internal const float SurveySeconds = 60f;

        internal enum Kind { Tar, Dungeon }

        /// <summary>
        /// One remembered object: its prefab hash, position and rotation. That is enough for Renew
        /// to recreate its ZDO and for Standing to find it again.
        /// </summary>
        internal sealed class Spot
        {
            internal int Prefab;
            internal Vector3 At;
            internal Quaternion Turn;
        }

        /// <summary>
        /// Anchor is the proxy position the site was found at, and Zone is derived from it. Renewed
        /// holds the ForageNetwork.Now of the last renewal, or 0 if never renewed, so never-renewed
        /// sites sort first. Due is recomputed by every survey and then stored.
        /// </summary>
        internal sealed class Site
        {
            internal Kind Kind;
            internal Vector3 Anchor;
            internal Vector2s Zone { get { return ZoneSystem.GetZone(Anchor); } }
            internal readonly List<Spot> Spots = new List<Spot>();
            internal long Renewed;
            internal bool Due;
        }

        internal sealed class Memory
        {
            internal readonly List<Site> Sites = new List<Site>();
            internal int Paid;
            /// <summary>
            /// Pay compares this count with Paid so that it never accepts more runes than there are
            /// due sites.
            /// </summary>
            internal int Due { get { return Sites.Count(s => s.Due); } }

            /// <summary>
            /// The write order here must match Read exactly: schema, paid, site count, then for
            /// each site its kind, anchor, renewed, due and spot count, followed by its spots.
            /// </summary>
            internal byte[] Serialize()
            {
                var p = new ZPackage();
                p.Write(Schema);
                p.Write(Paid);
                p.Write(Sites.Count);
                foreach (var s in Sites)
                {
                    p.Write((int)s.Kind);
                    p.Write(s.Anchor);
                    p.Write(s.Renewed);
                    p.Write(s.Due);
                    p.Write(s.Spots.Count);
                    foreach (var w in s.Spots)
                    {
                        p.Write(w.Prefab);
                        p.Write(w.At);
                        p.Write(w.Turn);
                    }
                }
                return p.GetArray();
            }

            /// <summary>
            /// Null or empty bytes and a wrong schema give an empty Memory, and Paid is clamped
            /// into 0..99. An out-of-range count, or one of the caught read and format exceptions,
            /// discards the whole record rather than keeping part of it.
            /// </summary>
            internal static Memory Read(byte[] bytes)
            {
                var m = new Memory();
                if (bytes == null || bytes.Length == 0) return m;
                try
                {
                    var p = new ZPackage(bytes);
                    if (p.ReadInt() != Schema) return m;
                    m.Paid = Mathf.Clamp(p.ReadInt(), 0, 99);
                    int n = p.ReadInt();
                    if (n < 0 || n > MaxSites) return new Memory();
                    for (int i = 0; i < n; i++)
                    {
                        var s = new Site { Kind = (Kind)p.ReadInt(), Anchor = p.ReadVector3(), Renewed = p.ReadLong(), Due = p.ReadBool() };
                        int c = p.ReadInt();
                        if (c < 0 || c > MaxSpots) return new Memory();
                        for (int j = 0; j < c; j++)
                            s.Spots.Add(new Spot { Prefab = p.ReadInt(), At = p.ReadVector3(), Turn = p.ReadQuaternion() });
                        m.Sites.Add(s);
                    }
                    return m;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException)
                {
                    return new Memory();
                }
            }
        }

        /// <summary>
        /// A null post reads as an empty Memory, because Read treats null bytes that way.
        /// </summary>
        internal static Memory Of(ZDO post)
        {
            return Memory.Read(post == null ? null : post.GetByteArray(Key));
        }

        // === Renewal and offerings ==================================================

        internal static void Execute(ZDO post, ForageNetwork.Command c)
        {
            // Nothing happens unless the local peer owns the shrine ZDO and its prefab hash is the
            // forage post. Renew then runs on that owner, while Renewal also needs the owner to be
            // the server.
            if (post == null || post.GetOwner() != ZNet.GetUID() || post.GetPrefab() != StringExtensionMethods.GetStableHashCode("Fenvelor_ForagePost")) return;
            if (c.Action == ForageNetwork.Action.Renew) { Pay(post, c); return; }
            if (c.Action != ForageNetwork.Action.Renewal || !ZNet.instance.IsServer()) return;

            // The raw stored bytes are kept so that a survey which changes nothing causes no
            // write, no Bump and no rescan.
            byte[] before = post.GetByteArray(Key) ?? Array.Empty<byte>();
            var old = Of(post);
            var surveyed = Survey(post, old);
            // Each paid rune brings back one due site, the longest-waiting first.
            int paid = 0;
            // Example: with Paid 2 and three due sites whose Renewed values are 0, 500 and 300,
            // the sites at 0 and then 300 are renewed and Paid ends at 0. With fewer due sites
            // than Paid, the break leaves the rest of Paid stored for later surveys.
            while (surveyed.Paid > 0)
            {
                var site = surveyed.Sites.Where(s => s.Due).OrderBy(s => s.Renewed).FirstOrDefault();
                if (site == null) break;
                Renew(site);
                site.Renewed = ForageNetwork.Now;
                site.Due = false;
                surveyed.Paid--;
                paid++;
            }
            byte[] next = surveyed.Serialize();
            if (FarmCargo.Equal(before, next)) return;
            post.Set(Key, next);
            ForagePost.Bump(post);
            if (paid > 0)
            {
                // A rescan is only needed when Renew actually recreated objects.
                ForageScan.Rescan(post);
                Jotunn.Logger.LogInfo("Fenvelor forage: shrine " + post.GetPosition().ToString("0") + " renewed " + paid + (paid == 1 ? " site." : " sites."));
            }
        }

        private static void Pay(ZDO post, ForageNetwork.Command c)
        {
            // The character ZDO must resolve to the local player, who must be alive, carry the
            // command's player id, stand within 8 m of the post (64 is 8 squared) and have access
            // there. Any failed check returns without feedback.
            var who = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
            if (!who || who != Player.m_localPlayer || who.IsDead() || who.GetPlayerID() != c.Player ||
                (who.transform.position - post.GetPosition()).sqrMagnitude > 64f ||
                !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player)) return;
            var m = Of(post);
            // Example: with 2 due and 2 paid, every due site is already covered, so the rune is
            // refused.
            if (m.Due <= m.Paid) { c.Feedback = "No tar pit or dungeon the Wildbringers emptied is waiting to be renewed. Your rune was not used."; return; }
            var held = who.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_RenewalRune" && i.m_stack > 0);
            if (held == null) { c.Feedback = "You need a Rune of Renewal in your inventory."; return; }
            // Paid is raised and stored before the item is removed. If RemoveItem fails, the
            // decrement and second write put the earlier count back.
            m.Paid++;
            post.Set(Key, m.Serialize());
            ForagePost.Bump(post);
            if (!who.GetInventory().RemoveItem(held, 1))
            {
                m.Paid--;
                post.Set(Key, m.Serialize());
                c.Feedback = "The rune couldn't be taken. Nothing was used.";
                return;
            }
            c.Feedback = "Rune of Renewal used. The emptied place comes back within a minute.";
        }

        // === Survey =================================================================

        internal static Memory Survey(ZDO post, Memory old)
        {
            // Builds a new Memory from the old one plus the current world. The old one comes back
            // unchanged if a manager or the catalog is missing, or if the scan passes the object
            // limit.
            var zdos = ZDOMan.instance;
            var catalog = ForageScan.Catalog();
            var scene = ZNetScene.instance;
            if (zdos == null || zdos.m_objectsBySector == null || catalog == null || !scene || !ZoneSystem.instance) return old;

            var origin = post.GetPosition();
            float radius = ForagePost.Radius(post);
            bool vault = ForageAttachment.Dungeons(post);
            int proxy = MiningTargets.ProxyPrefab;
            var chests = MiningChests.Prefabs();
            var skipped = ForageItems.Skipped(post);
            var tarPits = new List<Vector3>();
            var vaults = new Dictionary<Vector2s, Vector3>();
            var items = new List<ZDO>();

            // One pass over the zones around the shrine, reading real ZDOs only. The survey gives
            // up and keeps the old memory if the neighbourhood holds more than a million objects.
            var low = ZoneSystem.GetZone(origin - new Vector3(radius, 0f, radius));
            var high = ZoneSystem.GetZone(origin + new Vector3(radius, 0f, radius));
            int seen = 0;
            // Several zones can give the same sector index, so each sector list is read and
            // counted only once.
            var visited = new HashSet<uint>();
            float r2 = radius * radius;
            for (int x = low.x; x <= high.x; x++)
            for (int y = low.y; y <= high.y; y++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                if (sector == 0 || sector >= zdos.m_objectsBySector.Length || !visited.Add(sector)) continue;
                var objects = zdos.m_objectsBySector[sector];
                if (objects == null) continue;
                if ((seen += objects.Count) > 1000000) return old;
                foreach (var z in objects)
                {
                    if (z == null || !z.IsValid()) continue;
                    var at = z.GetPosition();
                    int prefab = z.GetPrefab();
                    bool interior = MiningDungeon.Interior(at);
                    // A proxy counts when it lies outside any dungeon interior and within the post
                    // radius, measured flat on the XZ plane. Only proxies whose location prefab
                    // name starts with TarPrefix become tar pits. When dungeons are enabled, every
                    // such proxy is recorded by its sector, and the last one seen there gives the
                    // anchor. Proxies are never taken as items.
                    if (prefab == proxy && !interior && Flat(origin, at) <= r2)
                    {
                        var location = ZoneSystem.instance.GetLocation(z.GetInt(ZDOVars.s_location));
                        if (location != null && location.m_prefabName != null && location.m_prefabName.StartsWith(TarPrefix, StringComparison.Ordinal)) tarPits.Add(at);
                        if (vault) vaults[z.GetSector()] = at;
                        continue;
                    }

                    ForageScan.Entry entry;
                    // Items are finite catalog entries that are ready at the current time and
                    // wanted, given the post's skipped list.
                    if (!catalog.TryGetValue(prefab, out entry) || !entry.Finite || !ForageScan.Ready(z, entry, ForageNetwork.Now) || !ForageItems.Wants(z, entry, skipped)) continue;
                    items.Add(z);
                }
            }

            var next = new Memory { Paid = old.Paid };
            // The old Site instances are reused, so Add and the Due pass below also change the
            // sites held by old.
            next.Sites.AddRange(old.Sites);

            foreach (var pit in tarPits)
            {
                // A pit matches an existing tar site within 1 m. A new site is only made when
                // items lie near the pit and the cap allows it, but an existing site still takes
                // any new spots.
                var site = next.Sites.FirstOrDefault(s => s.Kind == Kind.Tar && (s.Anchor - pit).sqrMagnitude < 1f);
                var here = items.Where(z => !MiningDungeon.Interior(z.GetPosition()) && Utils.DistanceXZ(z.GetPosition(), pit) <= TarReach).ToList();
                if (site == null)
                {
                    if (here.Count == 0 || next.Sites.Count >= MaxSites) continue;
                    site = new Site { Kind = Kind.Tar, Anchor = pit };
                    next.Sites.Add(site);
                }
                Add(site, here);
            }

            foreach (var pair in vaults)
            {
                if (!MiningDungeon.Inspect(pair.Key).Cleared) continue;
                var here = items.Where(z => MiningDungeon.Interior(z.GetPosition()) && z.GetSector() == pair.Key).ToList();
                var site = next.Sites.FirstOrDefault(s => s.Kind == Kind.Dungeon && s.Zone == pair.Key);
                if (site == null)
                {
                    // A cleared dungeon with no items still gets a site if at least one wild chest
                    // is unlooted. With no items and every chest looted, or no chests at all, it
                    // is skipped.
                    if (here.Count == 0)
                    {
                        if (WildChests(pair.Key, chests).All(c => Looted(c, skipped))) continue;
                    }
                    if (next.Sites.Count >= MaxSites) continue;
                    site = new Site { Kind = Kind.Dungeon, Anchor = pair.Value };
                    next.Sites.Add(site);
                }
                Add(site, here);
            }

            // Due is recomputed for every site, including remembered ones whose proxy was not
            // found in this pass.
            foreach (var site in next.Sites) site.Due = Emptied(site, chests, skipped);
            return next;
        }

        /// <summary>
        /// Appends each ZDO not already remembered until the site holds 48 spots. Already
        /// remembered means the same prefab within 0.5 m, since 0.25 is 0.5 squared.
        /// </summary>
        private static void Add(Site site, List<ZDO> here)
        {
            foreach (var z in here)
            {
                if (site.Spots.Count >= MaxSpots) return;
                var at = z.GetPosition();
                if (site.Spots.Any(s => s.Prefab == z.GetPrefab() && (s.At - at).sqrMagnitude <= 0.25f)) continue;
                site.Spots.Add(new Spot { Prefab = z.GetPrefab(), At = at, Turn = z.GetRotation() });
            }
        }

        /// <summary>
        /// Examples: a tar site with three spots, none standing, is due, while a tar site with no
        /// spots is not. A dungeon with no spots and no wild chests is not due. A dungeon with no
        /// standing spots and all its chests looted is due.
        /// </summary>
        internal static bool Emptied(Site site, HashSet<int> chests, HashSet<string> skipped = null)
        {
            if (site.Spots.Any(s => Standing(s) != null)) return false;
            if (site.Kind != Kind.Dungeon) return site.Spots.Count > 0;
            return WildChests(site.Zone, chests).All(c => Looted(c, skipped)) && (site.Spots.Count > 0 || WildChests(site.Zone, chests).Count > 0);
        }

        /// <summary>
        /// Only the sector of the spot's own zone is searched, and the first valid matching ZDO
        /// found is returned.
        /// </summary>
        private static ZDO Standing(Spot spot)
        {
            var zdos = ZDOMan.instance;
            var zone = ZoneSystem.GetZone(spot.At);
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (zdos == null || zdos.m_objectsBySector == null || sector == 0 || sector >= zdos.m_objectsBySector.Length || zdos.m_objectsBySector[sector] == null) return null;
            foreach (var z in zdos.m_objectsBySector[sector])
                if (z != null && z.IsValid() && z.GetPrefab() == spot.Prefab && (z.GetPosition() - spot.At).sqrMagnitude <= 0.25f) return z;
            return null;
        }

        /// <summary>
        /// Returns ZDOs in the zone's sector whose prefab is in the chest set and which
        /// MiningChests.Wild accepts. The list is empty when the set or the manager is missing.
        /// </summary>
        private static List<ZDO> WildChests(Vector2s zone, HashSet<int> chests)
        {
            var placed = new List<ZDO>();
            var zdos = ZDOMan.instance;
            if (chests == null || zdos == null || zdos.m_objectsBySector == null) return placed;
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            if (sector == 0 || sector >= zdos.m_objectsBySector.Length || zdos.m_objectsBySector[sector] == null) return placed;
            foreach (var z in zdos.m_objectsBySector[sector])
                if (z != null && z.IsValid() && chests.Contains(z.GetPrefab()) && MiningChests.Wild(z)) placed.Add(z);
            return placed;
        }

        private static bool Looted(ZDO chest, HashSet<string> skipped)
        {
            // A chest counts as looted when its flag is set, or when it wants nothing under the
            // skipped list while ChestItems returns a value.
            return chest.GetBool("fenvelor.forage.looted.v1") || (!ForageItems.ChestWants(chest, skipped) && ForageItems.ChestItems(chest) != null);
        }

        /// <summary>Bring a paid site back: put back what is missing, then refill its wild chests.</summary>
        internal static void Renew(Site site)
        {
            var scene = ZNetScene.instance;
            foreach (var spot in site.Spots)
            {
                // Spots that still stand are left alone, so renewing a site twice does not
                // duplicate objects.
                if (Standing(spot) != null) continue;
                var prefab = scene.GetPrefab(spot.Prefab);
                var view = prefab ? prefab.GetComponent<ZNetView>() : null;
                if (!view) continue;
                // Only a ZDO is created here, with the persistence, type and distance flags copied
                // from the prefab's ZNetView. Prefabs without a ZNetView are skipped.
                var z = ZDOMan.instance.CreateNewZDO(spot.At, spot.Prefab);
                z.Persistent = view.m_persistent;
                z.Type = view.m_type;
                z.Distant = view.m_distant;
                z.SetPrefab(spot.Prefab);
                z.SetRotation(spot.Turn);
            }
            if (site.Kind != Kind.Dungeon) return;
            foreach (var chest in WildChests(site.Zone, MiningChests.Prefabs()))
            {
                var view = FarmRecoveryRecord.Instance<ZNetView>(chest);
                var fed = view ? view.GetComponent<Container>() : null;
                // Ownership is claimed through the view when the chest is loaded, and set on the
                // ZDO otherwise. Chests that are still not owned afterwards are left untouched.
                if (chest.GetOwner() != ZNet.GetUID())
                {
                    if (view && view.IsValid()) view.ClaimOwnership();
                    else chest.SetOwner(ZNet.GetUID());
                }
                if (chest.GetOwner() != ZNet.GetUID()) continue;
                // Clearing the flag lets Looted count the chest as unlooted again, so the next
                // survey will not mark the site due at once.
                chest.Set("fenvelor.forage.looted.v1", false);
                // A loaded container gets its default items added and saved right away and is
                // marked as filled. Otherwise the marker is cleared so the items are recorded as
                // not yet added.
                if (fed && view.IsValid()) { fed.AddDefaultItems(); fed.Save(); chest.Set(ZDOVars.s_addedDefaultItems, true); }
                else chest.Set(ZDOVars.s_addedDefaultItems, false);
            }
        }

        /// <summary>
        /// Returns the squared horizontal distance, ignoring Y, so callers compare it with a
        /// squared radius.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Example: with 2 due and 1 paid this returns " · 2 emptied places a Rune of Renewal can
        /// bring back (1 paid)". It returns an empty string when there are no sites or none are
        /// due.
        /// </summary>
        internal static string Line(ZDO post)
        {
            var m = Of(post);
            int due = m.Due;
            if (m.Sites.Count == 0) return "";
            if (due == 0) return "";
            return " · " + due + (due == 1 ? " emptied place" : " emptied places") +
                " a Rune of Renewal can bring back" + (m.Paid > 0 ? " (" + m.Paid + " paid)" : "");
        }
    }
}
