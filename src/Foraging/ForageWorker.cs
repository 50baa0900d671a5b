using System;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Mining;
using Fenvelor.Planting;
using UnityEngine;

namespace Fenvelor.Foraging;

/// <summary>Finds what a forage spirit can gather around its shrine: bushes,
/// pickups and guck sacks outside, and with a lantern also the chests and
/// pickables inside dungeons that have been cleared. Readings are cached per
/// shrine, and targets are claimed so two spirits don't go for the same one.</summary>
internal static class ForageScan
{
    /// <summary>Long enough to take the harvest, an outing to the shrine, and stop
    /// another spirit grabbing it first.</summary>
    internal const float ClaimSeconds = 90;
    /// <summary>A target the navmesh won't lead to. Off the board for this long,
    /// then worth one more try.</summary>
    internal const float UnreachableSeconds = 300;
    internal const float LootedSkipSeconds = 600;
    /// <summary>Set on a dungeon chest once it has been looted.</summary>
    internal const string LootedKey = "fenvelor.forage.looted.v1";
    internal const string Guck = "Guck";
    internal const string DragonEgg = "DragonEgg";
    internal const string Scrap = "IronScrap";
    private static Dictionary<int, Entry> catalog;
    private static ZNetScene catalogScene;
    private static ZDOMan observed;

    /// <summary>Forget everything the last world taught us once a new one is
    /// loaded.</summary>
    private static void Observe()
    {
        if (observed != ZDOMan.instance)
        {
            Forget();
            observed = ZDOMan.instance;
        }
    }

    /// <summary>Empty the cached areas, the claims and the unreachable list.</summary>
    internal static void Forget()
    {
        areas.Clear();
        claims.Clear();
        unreachable.Clear();
    }

    /// <summary>Drops this post's cached reading so the next one scans again.</summary>
    internal static void Rescan(ZDO post)
    {
        if (post != null && FarmStorage.Identity(post, "fenvelor.forage.post.v1", out var id)) areas.Remove(id);
    }

    /// <summary>Every prefab the spirit can do something with, by its stable hash,
    /// built once per scene.</summary>
    internal static Dictionary<int, Entry> Catalog()
    {
        var scene = ZNetScene.instance;
        if (!scene || scene.m_prefabs == null) return null;
        if (catalog != null && catalogScene == scene) return catalog;
        var built = new Dictionary<int, Entry>();
        foreach (var prefab in scene.m_prefabs)
        {
            var entry = Classify(prefab);
            if (entry != null) built[prefab.name.GetStableHashCode()] = entry;
        }
        catalog = built;
        catalogScene = scene;
        return catalog;
    }

    internal static Entry Of(int prefab)
    {
        var all = Catalog();
        if (all == null || !all.TryGetValue(prefab, out var entry)) return null;
        return entry;
    }

    internal static readonly string[] Bushes = new[] { "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush" };
    // The last reading of this post's area, held while the same world is showing.
    private static readonly Dictionary<Guid, Area> areas = new();
    // target → (worker, until).
    private static readonly Dictionary<ZDOID, KeyValuePair<Guid, float>> claims = new();
    private static readonly Entry ChestEntry = new() { Kind = ForageState.Task.Chest, Name = "dungeon chest" };
    // A target the navmesh won't lead to → when it may be tried again.
    private static readonly Dictionary<ZDOID, float> unreachable = new();

    /// <summary>One kind of thing the spirit can gather.</summary>
    internal sealed class Entry
    {
        internal ForageState.Task Kind;
        /// <summary>Minutes until Valheim puts one of these back, or 0 when it
        /// doesn't.</summary>
        internal float Respawn;
        /// <summary>Valheim's own default, read off the prefab.</summary>
        internal bool DefaultPicked;
        /// <summary>
        /// Anything that isn't a pickable, or a pickable that doesn't respawn, is gone once taken.
        /// </summary>
        internal bool Finite => Kind != ForageState.Task.Pick || Respawn <= 0;
        internal string Name = "", Item = "";
    }

    /// <summary>One scan's reading of the work area, cached for a while because
    /// scanning walks every ZDO in the nearby sectors.</summary>
    internal sealed class Area
    {
        internal float At;
        internal string Problem;
        internal int Ready, Regrowing, Dungeons, Chests, Skipped;
        internal readonly List<Target> Targets = new();
        /// <summary>Every item found in the area, ready or not.</summary>
        internal readonly HashSet<string> Items = new(StringComparer.Ordinal);
    }

    /// <summary>One bush or chest found in the area.</summary>
    internal sealed class Target
    {
        internal ZDOID Id;
        internal int Prefab;
        internal Vector3 At;
        internal Entry Entry;
        /// <summary>Whether it lies inside a dungeon.</summary>
        internal bool Interior;
    }

    /// <summary>What the spirit can do with this prefab, or null when nothing.</summary>
    internal static Entry Classify(GameObject prefab)
    {
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        // The add-on's own prefabs are never gathered.
        if (prefab.name.StartsWith("Fenvelor", StringComparison.Ordinal)) return null;
        int hash = prefab.name.GetStableHashCode();

        var pick = prefab.GetComponent<Pickable>();
        if (pick != null)
        {
            var drop = pick.m_itemPrefab != null ? pick.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // Crops PlantCatalog knows as mature, the names in Bushes, and dragon eggs get no Pick
            // entry here.
            if (drop == null || Owned(prefab.name, hash) || pick.m_itemPrefab.name == DragonEgg) return null;
            return new() { Kind = ForageState.Task.Pick, Item = pick.m_itemPrefab.name,
                Name = ItemName(drop, pick.m_itemPrefab.name),
                Respawn = pick.m_respawnTimeMinutes, DefaultPicked = pick.m_defaultPicked };
        }

        var loot = prefab.GetComponent<PickableItem>();
        if (loot != null)
        {
            bool single = loot.m_itemPrefab != null;
            // With no single item and no random items there is nothing to pick up. A random pickup
            // keeps Item empty.
            if (!single && (loot.m_randomItemPrefabs == null || loot.m_randomItemPrefabs.Length == 0)) return null;
            return new() { Kind = ForageState.Task.Item, Item = single ? loot.m_itemPrefab.name : "",
                Name = single ? ItemName(loot.m_itemPrefab, loot.m_itemPrefab.name) : "loot" };
        }

        // A guck sack, a destructible whose loot table holds Guck, and the only
        // crop of the lot that pays out as a drop rather than as a pickup.
        var body = prefab.GetComponent<Destructible>();
        var drops = prefab.GetComponent<DropOnDestroyed>();
        if (body != null && drops != null && drops.m_dropWhenDestroyed != null &&
            drops.m_dropWhenDestroyed.m_drops != null &&
            System.Linq.Enumerable.Any(drops.m_dropWhenDestroyed.m_drops, d => d.m_item && d.m_item.name == Guck))
            return new Entry { Kind = ForageState.Task.Sack, Item = Guck, Name = "guck sack" };
        return null;
    }
    internal static bool Owned(string name, int hash) =>
        PlantCatalog.TryMature(hash, out _) || System.Array.IndexOf(Bushes, name) >= 0;

    internal static string ItemName(ItemDrop item, string fallback)
    {
        var key = item?.m_itemData?.m_shared?.m_name;
        if (string.IsNullOrEmpty(key)) return fallback;
        var text = Localization.instance != null ? Localization.instance.Localize(key) : key;
        return !string.IsNullOrEmpty(text) && !text.StartsWith("$", StringComparison.Ordinal) ? text : fallback;
    }

    /// <summary>Whether the spirit can have this one now.</summary>
    internal static bool Ready(ZDO z, Entry e, long now)
    {
        if (z == null || !z.IsValid() || e == null) return false;
        // A ZDO that WorkerResources reports as prepared is never ready.
        if (WorkerResources.Prepared(z)) return false;
        switch (e.Kind)
        {
            case ForageState.Task.Pick:
                // A missing enabled flag counts as enabled.
                if (!z.GetBool(ZDOVars.s_enabled, true)) return false;
                // A missing picked flag falls back to the prefab's own default.
                if (!z.GetBool(ZDOVars.s_picked, e.DefaultPicked)) return true;
                return Regrown(z.GetLong(ZDOVars.s_pickedTime, 0L), e.Respawn, now);
            case ForageState.Task.Chest:
                // A chest stays ready until LootedKey is set on it.
                return !z.GetBool(LootedKey, false);
            default:
                return true;
        }
    }

    /// <summary>Whether the respawn time, in ticks, has passed since it was
    /// picked.</summary>
    internal static bool Regrown(long pickedAt, float respawnMinutes, long now) =>
        respawnMinutes > 0 && pickedAt > 1 && now - pickedAt > (long)(respawnMinutes * 6e8f);

    /// <summary>A pickable that's been taken and will grow back.</summary>
    internal static bool Regrowing(ZDO z, Entry e) =>
        e != null && e.Kind == ForageState.Task.Pick && e.Respawn > 0 && z.GetBool(ZDOVars.s_picked, e.DefaultPicked);

    /// <summary>
    /// A claim never blocks the worker that holds it. An expired claim stops blocking but stays in
    /// the map until it is overwritten or released.
    /// </summary>
    internal static bool Claimed(ZDOID target, Guid worker) =>
        claims.TryGetValue(target, out var c) && c.Key != worker && c.Value > Time.unscaledTime;

    /// <summary>Holds the claim for a wall-clock window, because a bush can be
    /// walked to for a minute and the window has to last the journey.</summary>
    internal static void Claim(ZDOID target, Guid worker)
    {
        // Overwrites whatever claim is there, even another worker's, and restarts the window.
        // ZDOID.None is never stored.
        if (target != ZDOID.None) claims[target] = new(worker, Time.unscaledTime + ClaimSeconds);
    }

    internal static void Release(ZDOID target, Guid worker)
    {
        // Only the holder can drop its claim, so a late release from a worker that lost the target
        // leaves the new holder's claim alone.
        if (claims.TryGetValue(target, out var c) && c.Key == worker) claims.Remove(target);
    }

    internal static void Unreachable(ZDOID target, float seconds = UnreachableSeconds)
    {
        if (target != ZDOID.None) unreachable[target] = Time.unscaledTime + seconds;
    }
    internal static bool CantReach(ZDOID target)
    {
        // Expired entries are removed here, on lookup, rather than on a timer.
        if (!unreachable.TryGetValue(target, out var until)) return false;
        if (until > Time.unscaledTime) return true;
        unreachable.Remove(target);
        return false;
    }

    /// <summary>The post's area, from the cache while it's still fresh.</summary>
    internal static Area Of(ZDO post)
    {
        Observe();
        if (post is null || !FarmStorage.Identity(post, "fenvelor.forage.post.v1", out var id))
            return new() { Problem = "Shrine unavailable" };
        float radius = ForagePost.Radius(post);
        // The reading is reused while it is younger than CacheSeconds for this radius.
        if (areas.TryGetValue(id, out var area) && Time.unscaledTime - area.At < MiningTargets.CacheSeconds(radius)) return area;

        // Keeps the cache bounded.
        if (areas.Count >= 64) areas.Clear();
        // The shrine's dungeon attachment decides whether the scan uses the lantern.
        areas[id] = area = Scan(post.GetPosition(), radius, ForageAttachment.Dungeons(post), ForageNetwork.Now, ForageItems.Skipped(post));
        return area;
    }

    /// <summary>Walks the sectors around the anchor. With a lantern it also
    /// counts what lies inside cleared dungeons whose entrance is in the area.</summary>
    internal static Area Scan(Vector3 anchor, float radius, bool lantern, long now,
        HashSet<string> skipped = null)
    {
        var area = new Area { At = Time.unscaledTime };
        var man = ZDOMan.instance;
        var catalog = Catalog();
        // A NaN or non-positive radius is refused along with a missing database.
        if (man?.m_objectsBySector == null || catalog == null || !FarmCensus.Point(anchor).IsValid ||
            float.IsNaN(radius) || radius <= 0) { area.Problem = "World database unavailable"; return area; }

        // The area is walked as the square of sectors around it.
        var chest = lantern ? MiningChests.Prefabs() : null;
        int proxy = MiningTargets.ProxyPrefab;
        var open = new HashSet<Vector2s>();
        var found = new List<Target>();
        // The corners of the square around the circle: with radius 50 they are the anchor shifted
        // 50 m each way in x and z.
        var a = ZoneSystem.GetZone(anchor - new Vector3(radius, 0, radius));
        var b = ZoneSystem.GetZone(anchor + new Vector3(radius, 0, radius));
        float r2 = radius * radius;
        int walked = 0;
        var sectors = new HashSet<uint>();
        for (int sx = a.x; sx <= b.x; sx++)
            for (int sy = a.y; sy <= b.y; sy++)
            {
                uint sector = ZoneSystem.SectorToIndex(sx, sy).Sector;
                // Sector 0, indices past the end of the table and sectors already walked are
                // skipped, so no ZDO is counted twice.
                if (sector == 0 || sector >= (uint)man.m_objectsBySector.Length || !sectors.Add(sector)) continue;
                var list = man.m_objectsBySector[(int)sector];
                if (list == null) continue;
                walked += list.Count;
                // The cap is on ZDOs walked across all sectors. Past it the scan stops with
                // Problem set, and whatever was already counted stays in the area.
                if (walked > 1000000) { area.Problem = "Area too dense to scan"; return area; }
                foreach (var z in list)
                {
                    if (z == null || !z.IsValid()) continue;
                    var pos = z.GetPosition();
                    int prefab = z.GetPrefab();
                    bool indoors = MiningDungeon.Interior(pos);
                    if (lantern && prefab == proxy)
                    { if (!indoors && Flat(anchor, pos) <= r2) open.Add(z.GetSector()); continue; }
                    Entry entry;
                    // Dungeon chests become targets only with a lantern, only indoors and only
                    // when MiningChests.Wild accepts them. They all share one ChestEntry.
                    if (chest != null && indoors && chest.Contains(prefab) && MiningChests.Wild(z)) entry = ChestEntry;
                    else if (!catalog.TryGetValue(prefab, out entry)) continue;
                    var t = new Target { Id = z.m_uid, Prefab = prefab, At = pos, Entry = entry, Interior = indoors };
                    // Interior targets skip the radius test, since their entrance is what has to
                    // lie inside. They wait for the door check below and are dropped without a
                    // lantern.
                    if (indoors) { if (lantern) found.Add(t); continue; }
                    if (Flat(anchor, pos) > r2) continue;
                    Count(area, z, t, now, skipped);
                }
            }

        // What lies inside a dungeon counts only when its entrance is in the
        // area and the dungeon has been cleared.
        var doors = new Dictionary<Vector2s, bool>();
        foreach (var t in found)
        {
            var zone = ZoneSystem.GetZone(t.At);
            if (!open.Contains(zone)) continue;
            // Each dungeon zone is inspected once per scan, and Dungeons counts only the cleared
            // ones, once each.
            if (!doors.TryGetValue(zone, out bool cleared)) { doors[zone] = cleared = MiningDungeon.Inspect(zone).Cleared; if (cleared) area.Dungeons++; }
            if (!cleared) continue;
            // Re-read by id, and skipped if the ZDO is no longer there.
            var z = man.GetZDO(t.Id);
            if (z != null) Count(area, z, t, now, skipped);
        }
        return area;
    }

    private static void Count(Area area, ZDO z, Target target, long now,
        HashSet<string> skipped)
    {
        // Items are recorded before the readiness test, so Items also lists what is regrowing or
        // skipped.
        if (target.Entry.Kind == ForageState.Task.Chest)
        { var l = ForageItems.ChestItems(z); if (l != null) area.Items.UnionWith(l); }
        else { var s = ForageItems.ItemOf(z, target.Entry); if (s.Length > 0) area.Items.Add(s); }
        if (Ready(z, target.Entry, now))
        {
            // A ready target whose item the shrine skips adds to Skipped, never to Ready or
            // Targets.
            if (!ForageItems.Wants(z, target.Entry, skipped)) { area.Skipped++; return; }
            area.Targets.Add(target);
            area.Ready++;
            if (target.Entry.Kind == ForageState.Task.Chest) area.Chests++;
        }
        else if (Regrowing(z, target.Entry)) area.Regrowing++;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        // Squared and flat, so height is ignored and it compares against r2 without a square root.
        return dx * dx + dz * dz;
    }
}

/// <summary>Picks, with the command wand, the chests a forage shrine sends its
/// harvest to, and outlines the chests nearby that could still be linked.</summary>
internal sealed class ForageSelection : MonoBehaviour
{
    /// <summary>
    /// Only one chest selection exists at a time.
    /// </summary>
    private static ForageSelection active;
    private ForageSpirit spirit;
    private ZDOID postId;
    private int index;
    private float until, next, sentAt;
    private Guid submitting;
    private Material mask, outline, lineMaterial;
    private Camera camera;
    private UnityEngine.Rendering.CommandBuffer buffer;
    private BoundaryRing ring;

    internal static readonly Color Color = ForageRegistration.Tint;

    internal static bool Active => active;
    private ZDO Post => ZDOMan.instance?.GetZDO(postId);
    internal static ForagePost SelectedPost => active ? FarmRecoveryRecord.Instance<ForagePost>(active.Post) : null;
    internal static ForageSpirit SelectedSpirit =>
        active && active.spirit && active.spirit.View && active.spirit.View.IsValid() ? active.spirit : null;

    internal static bool Use(ZDO post, ForageSpirit spirit, Humanoid user, ItemDrop.ItemData item)
    {
        // Anything other than the local player using a wand falls through with false. Once it is
        // the wand, the use is always handled.
        if (!ReferenceEquals(user, Player.m_localPlayer) || !FarmCommandWand.IsWand(item)) return false;
        if (!user.IsItemEquiped(item)) user.EquipItem(item);
        if (post is null || !post.IsValid()) { ForageNetwork.Say("This Wildbringer's shrine is not loaded here. Walk nearer to it."); return true; }
        // Clicking the same shrine with the same spirit in open mode (index below 0) turns the
        // selection off.
        if (active && active.postId == post.m_uid && ReferenceEquals(active.spirit, spirit) && active.index < 0)
        { Cancel(); ForageNetwork.Say("Selection cancelled. A chest you already clicked may still finish linking."); return true; }
        Begin(post, -1, spirit);
        return true;
    }

    internal static void Begin(ZDO post, int index, ForageSpirit spirit = null)
    {
        // Every other wand selection is ended first, so only one selection answers clicks.
        Serpents.SerpentSelection.Cancel();
        Serpents.SerpentMap.ClearSelection();
        General.GeneralSelection.Cancel();
        Hauling.HaulerSelection.Cancel();
        MiningSelection.Cancel();
        Fishing.FishingSelection.Cancel();
        Upkeep.UpkeepSelection.Cancel();
        Building.BuilderSelection.Cancel();
        Guarding.GuardSelection.Cancel();
        Cancel();
        FarmCommandWand.Clear();
        var player = Player.m_localPlayer;
        if (post is null || !post.IsValid() || !player) return;
        var wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
        if (wand is null)
        {
            ForageNetwork.Say("You need a command wand in your inventory to choose chests.");
            var record = FarmRecoveryRecord.Instance<ForagePost>(post);
            // Without a wand the shrine's panel opens instead, when its record is loaded.
            if (record) ForagePanel.OpenPost(record);
            return;
        }
        if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
        { ForageNetwork.Say("A ward you can't use protects this Wildbringer shrine."); return; }
        player.EquipItem(wand);
        WandBuildMode.Exit();
        var holder = new GameObject("Fenvelor forage chest selection");
        active = holder.AddComponent<ForageSelection>();
        active.postId = post.m_uid;
        active.spirit = spirit;
        active.index = index;
        // The selection lapses after 120 seconds. Each click restarts the count.
        active.until = Time.unscaledTime + 120;
        active.mask = new(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
        active.outline = new(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
        active.outline.SetColor(UnityEngine.Shader.PropertyToID("_Color"), new(Color.r, Color.g, Color.b, .9f));
        active.lineMaterial = new(UnityEngine.Shader.Find("Sprites/Default"));
        active.ring = new(holder.transform, active.lineMaterial, "Forage radius boundary", new(Color.r, Color.g, Color.b, .9f));
        active.ring.Draw(post.GetPosition(), ForagePost.Radius(post), false);
        active.Prompt();
    }

    private int Count => ForageOutputs.Of(Post)?.Chests.Count ?? 0;

    private void Prompt()
    {
        // An index of 0 or more means a single slot is being filled; it is shown to the player as
        // index + 1.
        if (index >= 0) { ForageNetwork.Say("Now click the chest for slot " + (index + 1) + " with the wand. Press Escape to cancel."); return; }
        ForageNetwork.Say((spirit ? spirit.Label : "Wildbringer shrine") +
            " selected. Click up to " + 6 + " chests inside the work area for what they pick (" +
            Count + " linked). Click a linked chest again to unlink it. Press Escape when you're done.");
    }

    /// <summary>Resolved through the hovered object's root.</summary>
    internal static bool Chest(Container chest) => Target(chest ? chest.gameObject : null);

    /// <summary>Links or unlinks the clicked chest while a selection is on.</summary>
    internal static bool Target(GameObject target)
    {
        if (!active) return false;
        var root = General.GeneralStations.Root(target);
        var chest = root ? root.GetComponent<Container>() : null;
        var post = active.Post;
        if (post is null) { Cancel(); return true; }
        var z = root ? root.GetComponent<ZNetView>() : null;
        if (z == null || !z.IsValid() || !FarmStorage.Eligible(chest)) { ForageNetwork.Say("Pick a chest you built, inside the work area."); return true; }
        if (active.submitting != Guid.Empty) { ForageNetwork.Say("Still linking the last chest. Wait a moment."); return true; }
        var state = ForageOutputs.Of(post);
        int linked = state != null && FarmStorage.Identity(z.GetZDO(), "fenvelor.storage.identity.v1", out var id)
            ? state.Chests.FindIndex(l => l.Chest == id) : -1;
        if (linked >= 0 && linked == active.index) { ForageNetwork.Say("That chest is already slot " + (linked + 1) + "."); return true; }
        var command = new ForageNetwork.Command { Subject = active.postId, Revision = ForagePost.SettingsRevision(post) };
        // In open mode, clicking a linked chest unlinks it. In slot mode, the same chest taken
        // from another slot goes through as a link at this index.
        if (linked >= 0 && active.index < 0) { command.Action = ForageNetwork.Action.Remove; command.Index = linked; }
        else
        {
            // Only new links must lie inside the radius, so a chest left outside can still be
            // unlinked.
            if (!ForagePost.Inside(post.GetPosition(), root.transform.position, ForagePost.Radius(post)))
            { ForageNetwork.Say("Pick a chest you built, inside the work area."); return true; }
            command.Action = ForageNetwork.Action.Link; command.Target = z.GetZDO().m_uid; command.Index = active.index;
        }
        // Only one request is in flight at a time; Feedback matches its reply by this id.
        active.submitting = command.Request = Guid.NewGuid();
        active.sentAt = Time.unscaledTime;
        active.until = Time.unscaledTime + 120;
        if (!ForageNetwork.Instance || !ForageNetwork.Instance.Request(command))
        { ForageNetwork.Say("No connection. Click the shrine again with the wand to keep linking."); Cancel(); }
        return true;
    }

    internal static void Feedback(ForageNetwork.Command c)
    {
        // Replies to any request but the one in flight are ignored.
        if (!active || active.submitting != c.Request) return;
        active.submitting = Guid.Empty;
        // Forces the outlines to refresh on the next frame.
        active.next = 0;
        // A link counts as held only when the reply carries exactly one byte equal to 1. Slot mode
        // ends after one held link, open mode once six chests are linked.
        bool held = c.Action == ForageNetwork.Action.Link && c.Data.Length == 1 && c.Data[0] == 1;
        if (held && active.index >= 0) Cancel();
        else if (held && active.Count >= 6) Cancel();
    }

    private readonly List<Renderer> renderers = new();

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var post = Post;
        // Losing the shrine, dying, putting the wand away, timing out or pressing Escape all end
        // the selection.
        if (post is null || !post.IsValid() || !player || player.IsDead() ||
            !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape))
        { Cancel(); return; }

        // The last chest got no reply in time.
        if (submitting != Guid.Empty && Time.unscaledTime - sentAt >= 12)
        { ForageNetwork.Say("No reply about the last chest. Open the shrine to see which chests were linked."); Cancel(); return; }

        var current = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        // When the camera changes, the buffer moves to the new camera, so the old camera never
        // keeps drawing silhouettes.
        if (camera != current) { Detach(); camera = current;
            if (camera) { buffer = new() { name = "Forage chest silhouettes" }; camera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer); } }
        float radius = ForagePost.Radius(post);

        if (Time.unscaledTime >= next)
        {
            // Once a second, outline the chests within 40 m of the player that
            // could still be linked.
            next = Time.unscaledTime + 1;
            ring.Draw(post.GetPosition(), radius, false);
            renderers.Clear();
            var state = ForageOutputs.Of(post);
            // In open mode nothing is outlined once six chests are linked. Slot mode can always
            // replace its slot.
            if (state != null && (index >= 0 || state.Chests.Count < 6) &&
                FarmCensus.Collect(player.transform.position, 40f, out var nearby) == FarmCensus.State.Ready)
                foreach (var other in nearby)
                {
                    // At most 256 renderers are gathered, capping the outline work.
                    if (renderers.Count >= 256 || other is null || !ForagePost.Inside(post.GetPosition(), other.GetPosition(), radius)) continue;
                    var view = FarmRecoveryRecord.Instance<ZNetView>(other);
                    if (!view) continue;
                    var chest = view.GetComponent<Container>();
                    if (!FarmStorage.Eligible(chest) || !chest.CheckAccess(player.GetPlayerID()) || !FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())) continue;
                    // Chests linked in other slots aren't outlined. In slot mode the chest already
                    // in that slot still is.
                    if (FarmStorage.Identity(other, "fenvelor.storage.identity.v1", out var other2) &&
                        state.Chests.Where((_, i) => i != index).Any(l => l.Chest == other2)) continue;
                    renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
                }
        }
        // Resized every frame, so the ring follows a radius change between the once-a-second
        // redraws.
        ring.Resize(post.GetPosition(), radius);
        if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
    }

    private void Detach()
    {
        // The buffer is taken off the camera before it is released.
        if (camera && buffer != null) camera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer);
        buffer?.Release(); buffer = null; camera = null;
    }

    internal static void Cancel()
    {
        if (!active) return;
        // Active is cleared before Destroy, so Active reads false at once even though Unity
        // destroys the object later in the frame.
        var selection = active;
        active = null;
        Destroy(selection.gameObject);
    }

    private void OnDestroy()
    {
        Detach();
        if (mask) Destroy(mask);
        if (outline) Destroy(outline);
        if (lineMaterial) Destroy(lineMaterial);
        // Clears active only if it still points here, so destroying an old selection never drops a
        // newer one.
        if (active == this) active = null;
    }
}
