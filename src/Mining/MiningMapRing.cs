/*
 * Draws the mining overlay on the minimap: a radius ring for each nearby mining post, a moving dot
 * for each living miner, and a labelled marker for each crypt a post's survey finds. Update runs
 * every frame, rebuilding the post list in Refresh four times a second and easing dots toward
 * their latest positions every frame. Posts come from this client's loaded copies, plus the host's
 * last report while it is fresh. Pack and Read are the host and client ends of that report, and
 * Report stores what Read accepts. Pins live in three dictionaries keyed by post, miner and zone,
 * so each refresh adds, moves or removes only what changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Mining;

internal sealed class MiningMapRing : MonoBehaviour
{
    /// <summary>
    /// A post's pin plus the position and radius last written to it, compared on each refresh so
    /// the pin is only touched when the post moves or resizes.
    /// </summary>
    private sealed class Ring
    {
        internal Minimap.PinData Pin;
        internal Vector3 At;
        internal float Radius;
    }

    /// <summary>
    /// One miner's pin and the glide that eases it from where it is drawn toward the last reported
    /// position.
    /// </summary>
    private sealed class Dot
    {
        internal Minimap.PinData Pin;
        internal MapGlide Glide;
    }

    /// <summary>
    /// Keeps the label the pin was created with, because a changed label is shown by replacing the
    /// pin.
    /// </summary>
    private sealed class CryptPin
    {
        internal Minimap.PinData Pin;
        internal string Label;
    }

    /// <summary>
    /// Caps the nearest posts outlined, and also how many posts Pack writes and Read accepts from
    /// the wire.
    /// </summary>
    internal const int MaxPosts = 4;
    private const int MaxMiners = 20;

    /// <summary>
    /// One post as outlined, with its living miners as id and position pairs, built locally by
    /// Refresh or decoded from the host by Read.
    /// </summary>
    internal sealed class Entry
    {
        internal ZDOID Post;
        internal Vector3 At;
        internal float Radius;
        internal readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ZDOID, Vector3>> Miners = new();
    }

    /// <summary>
    /// How long, in unscaled seconds, a host report counts as fresh for Known and Refresh.
    /// </summary>
    internal const float ReportSeconds = 3f;

    /// <summary>
    /// Used to reach Minimap's non-public m_pinUpdateRequired field below.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Refresh runs at most four times a second, while dots still glide on every frame.
    /// </summary>
    private const float UpdateInterval = 0.25f;

    private const int RingSize = 256;
    /// <summary>
    /// Sprite shapes are measured in normalised space, where 1 is half the sprite's width: the
    /// ring's rim peaks at 0.965 and fades out over 0.03 on each side.
    /// </summary>
    private const float RingFill = 0.965f;
    private const float RingEdge = 0.03f;

    private const int DotSize = 64;
    private const float DotBody = 0.3f;
    private const float DotFill = 0.4f;
    private const float DotRim = 0.05f;

    private const int CryptSize = 64;
    private const float CryptFill = 0.62f;
    private const float CryptBody = 0.16f;
    private const float CryptRim = 0.25f;
    private const float CryptEdge = 0.05f;

    private const float PixelsPerUnit = 100f;

    private static MiningMapRing instance;

    // The post the warden holds: set by Focus and kept only while the wand, the panel's
    // selected post or a mining selection is active. A dedicated host holds none.
    private static ZDOID focus = ZDOID.None;

    /// <summary>
    /// reportedAt starts at negative infinity, so nothing counts as fresh until Report accepts a
    /// report.
    /// </summary>
    private static List<Entry> reported = new();
    private static float reportedAt = float.NegativeInfinity;

    /// <summary>
    /// Unscaled time of the next Refresh; zero forces one on the next frame.
    /// </summary>
    private float next;

    internal static ZDOID Focused => focus;

    internal static void Focus(MiningPost post)
    {
        if (post && post.View && post.View.IsValid())
            Focus(post.View.GetZDO().m_uid);
    }

    internal static void Focus(ZDOID post)
    {
        // None is ignored, so Focus can only set a post: the focus is cleared only by Update and
        // Refresh.
        if (post == ZDOID.None) return;
        focus = post;
        // Refreshing on the next frame makes a newly focused post appear at once, without waiting
        // up to a quarter second.
        if (instance) instance.next = 0f;
    }

    // The nearest few posts whose radius holds the point, counted from the warden's feet
    // rather than from screen centre.
    internal static List<ZDO> Around(IEnumerable<ZDO> posts, Vector3 point, int max)
        => posts.Where(p => p != null && p.IsValid() && Inside(p.GetPosition(), point, MiningPost.Radius(p)))
            .OrderBy(p => Flat(p.GetPosition() - point).sqrMagnitude).Take(max).ToList();

    // Measured flat, ignoring height: a point exactly on the radius is inside.
    internal static bool Inside(Vector3 post, Vector3 point, float radius)
        => Flat(point - post).sqrMagnitude <= radius * radius;

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // Nearest first, by the point's own distance to the post.
    internal static Entry Holding(IEnumerable<Entry> posts, Vector3 point)
        => posts.Where(e => e != null && Inside(e.At, point, e.Radius))
            .OrderBy(e => Flat(e.At - point).sqrMagnitude).FirstOrDefault();

    // The posts as this client knows them already, plus the host's last report while it
    // is fresh, so a client that just logged in outlines what it is looking at before its
    // next report arrives.
    internal static List<Entry> Known()
    {
        // Local posts are always listed first, so where both sources know a post, the local copy
        // is the one kept.
        var known = MiningPost.Loaded.Where(p => p && p.View && p.View.IsValid()).Select(p => p.View.GetZDO())
            .Select(z => new Entry { Post = z.m_uid, At = z.GetPosition(), Radius = MiningPost.Radius(z) })
            .ToList();
        // A report taken at time 10.0 is still used at 13.0 and dropped at 13.1.
        if (Time.unscaledTime - reportedAt <= ReportSeconds)
            known.AddRange(reported.Where(r => known.All(k => k.Post != r.Post)));
        return known;
    }

    /// <summary>
    /// The last instance to wake owns the static; OnDestroy clears it only if it is still this one.
    /// </summary>
    private void Awake() => instance = this;

    /// <summary>
    /// Null if the field is not found; every write below goes through ?. so pins still update but
    /// no redraw is flagged.
    /// </summary>
    private static readonly FieldInfo PinsDirty = typeof(Minimap).GetField("m_pinUpdateRequired", Any);
    private readonly System.Collections.Generic.Dictionary<ZDOID, Ring> rings = new();
    private readonly System.Collections.Generic.Dictionary<ZDOID, Dot> dots = new();
    private readonly System.Collections.Generic.Dictionary<Vector2s, CryptPin> crypts = new();
    private Minimap owner;
    private Sprite ringSprite;
    private Sprite dotSprite;
    private Sprite cryptSprite;
    private readonly System.Collections.Generic.List<Texture2D> textures = new();

    private void Update()
    {
        var map = Minimap.instance;
        var player = Player.m_localPlayer;
        // Any of these drops all pins and the focus, so after a death or a return to menu nothing
        // is left hanging on the map.
        if (!map || !player || player.IsDead() || GUIManager.IsHeadless() || ZDOMan.instance == null)
        {
            focus = ZDOID.None;
            Clear();
            return;
        }

        // Another world through the same client is another map, and custom pins are not
        // cleaned up on load: they would hang off the next world's minimap.
        if (owner != map)
        {
            Clear();
            owner = map;
        }

        // Unscaled time keeps refreshes going while game time is paused or slowed.
        if (Time.unscaledTime >= next)
        {
            next = Time.unscaledTime + UpdateInterval;
            Refresh(map, player);
        }

        // Every frame, not only on refresh: a dot that waits for the next truth visibly
        // jumps. One assignment per pin that moved, not a dirty flag every frame.
        var moved = false;
        var now = Time.unscaledTime;
        foreach (var d in dots.Values)
        {
            // The eased position is compared exactly, so a dot at rest leaves the map untouched.
            var press = d.Glide.At(now);
            if (press != d.Pin.m_pos)
            {
                d.Pin.m_pos = press;
                moved = true;
            }
        }
        if (moved) PinsDirty?.SetValue(map, true);
    }

    private void Refresh(Minimap map, Player player)
    {
        // Only posts whose radius holds the player count here, the four nearest first.
        var posts = Around(MiningPost.Loaded.Where(p => p && p.View && p.View.IsValid()).Select(p => p.View.GetZDO()).ToList(),
            player.transform.position, MaxPosts);

        var focusAt = focus == ZDOID.None ? null : ZDOMan.instance.GetZDO(focus);
        var holding = FarmCommandWand.IsWand(player.GetRightItem()) || MiningPanel.SelectedPost || MiningSelection.Active;
        // The focus drops when its ZDO is gone, invalid, not a mining post, or nothing is held
        // that keeps it; otherwise it is outlined even from outside its radius, making up to five
        // posts.
        if (focusAt == null || !focusAt.IsValid() || focusAt.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode() || !holding)
            focus = ZDOID.None;
        else if (!posts.Contains(focusAt))
            posts.Add(focusAt);

        var entries = new System.Collections.Generic.List<Entry>();
        foreach (var post in posts)
        {
            var entry = new Entry { Post = post.m_uid, At = post.GetPosition(), Radius = MiningPost.Radius(post) };
            // A miner shows only while its slot's memory says it is living and its worker ZDO is
            // valid.
            foreach (var slot in MiningRecord.Slots(post))
            {
                var memory = MiningRecord.Peek(slot);
                if (memory == null || !memory.Living) continue;
                var worker = MiningRecord.Worker(slot, memory);
                if (worker != null && worker.IsValid()) entry.Miners.Add(new(worker.m_uid, worker.GetPosition()));
            }
            entries.Add(entry);
        }

        // A post this client also has loaded must not be hung twice: the host's fresh
        // report only adds what this client's own copy lacks.
        if (Time.unscaledTime - reportedAt <= ReportSeconds)
            Merge(entries, reported, 5);

        // Dropped after the merge, so a host report cannot bring back a post removed here.
        entries.RemoveAll(e => WorkerWatchMap.Shows(e.Post));

        var moved = false;
        var live = new System.Collections.Generic.HashSet<ZDOID>();
        var liveMiners = new System.Collections.Generic.HashSet<ZDOID>();
        foreach (var entry in entries)
        {
            live.Add(entry.Post);
            if (!rings.TryGetValue(entry.Post, out var ring))
            {
                ring = new() { Pin = map.AddPin(entry.At, Minimap.PinType.None, "", false, false) };
                ring.Pin.m_icon = RingSprite();
                rings[entry.Post] = ring;
                // -1 makes the comparison below fail, so a new pin gets its position and size on
                // first sight even at the world origin.
                ring.Radius = -1f;
            }

            if (ring.At != entry.At || !Mathf.Approximately(ring.Radius, entry.Radius))
            {
                ring.Pin.m_pos = ring.At = entry.At;
                ring.Radius = entry.Radius;
                // m_worldSize is the diameter in world units, so a radius of 40 draws a ring 80
                // units across.
                ring.Pin.m_worldSize = entry.Radius * 2f;
                moved = true;
            }

            foreach (var miner in entry.Miners)
            {
                // A miner listed under two posts gets one dot, taken from the first post that
                // lists it.
                if (!liveMiners.Add(miner.Key)) continue;
                if (!dots.TryGetValue(miner.Key, out var dot))
                {
                    dot = new() { Pin = map.AddPin(miner.Value, Minimap.PinType.None, "", false, false), Glide = new(miner.Value, Time.unscaledTime) };
                    dot.Pin.m_icon = DotSprite();
                    dots[miner.Key] = dot;
                    moved = true;
                }
                // Called on new and existing dots alike; the pin's current drawn position goes in
                // so the glide continues from where the dot is shown.
                dot.Glide.Read(miner.Value, dot.Pin.m_pos, Time.unscaledTime);
            }
        }

        // Crypts are scanned for every listed post, the focused one included.
        moved |= RefreshCrypts(map, posts);

        // Keys are copied with ToList before removal, since a dictionary cannot be changed while
        // it is enumerated.
        foreach (var gone in rings.Keys.Where(k => !live.Contains(k)).ToList())
        {
            map.RemovePin(rings[gone].Pin);
            rings.Remove(gone);
            moved = true;
        }

        foreach (var gone in dots.Keys.Where(k => !liveMiners.Contains(k)).ToList())
        {
            map.RemovePin(dots[gone].Pin);
            dots.Remove(gone);
            moved = true;
        }

        // Any pin whose UI image shows a sprite other than its m_icon has that image set to
        // m_icon.
        foreach (var pin in AllPins())
            if (pin.m_iconElement && pin.m_iconElement.sprite != pin.m_icon) pin.m_iconElement.sprite = pin.m_icon;
        if (moved) PinsDirty?.SetValue(map, true);
    }

    private IEnumerable<Minimap.PinData> AllPins()
        => rings.Values.Select(r => r.Pin).Concat(dots.Values.Select(d => d.Pin)).Concat(crypts.Values.Select(c => c.Pin));

    private bool RefreshCrypts(Minimap map, List<ZDO> posts)
    {
        var changed = false;
        var live = new HashSet<Vector2s>();
        foreach (var post in posts)
        {
            var survey = MiningTargets.Count(post);
            // A post whose survey reports a problem or finds no crypts contributes no crypt zones,
            // so its old crypt pins are removed below.
            if (survey.Problem != null || survey.Crypts.Count == 0) continue;

            var working = new HashSet<Vector2s>();

            foreach (var slot in MiningRecord.Slots(post))
            {
                var memory = MiningRecord.Peek(slot);
                // A crypt counts as being worked while a living miner's current target centre lies
                // in its zone and is an interior point.
                if (memory != null && memory.Living && memory.Current != null && MiningDungeon.Interior(memory.Current.Center))
                    working.Add(ZoneSystem.GetZone(memory.Current.Center));
            }

            var renewal = MiningRenewal.State(post);
            var now = MiningNetwork.Now;

            foreach (var crypt in survey.Crypts)
            {
                // Posts whose surveys overlap share a crypt zone; the first post to list it
                // decides its label.
                if (!live.Add(crypt.Zone)) continue;
                var report = MiningDungeon.Inspect(crypt.Zone);
                var label = MiningDungeon.CryptLabel(report, working.Contains(crypt.Zone),
                    MiningRenewal.EndedNow(post, crypt.Zone, report.Ore, now),
                    renewal != null && renewal.Due.Contains(crypt.Zone));
                // An unchanged label keeps the existing pin, so steady crypts cost no pin churn.
                if (crypts.TryGetValue(crypt.Zone, out var held) && held.Label == label) continue;

                // Removed before added, so a relabelled crypt leaves no old pin behind.
                if (held != null) map.RemovePin(held.Pin);
                var pin = new CryptPin { Pin = map.AddPin(crypt.At, Minimap.PinType.None, label, false, false), Label = label };
                pin.Pin.m_icon = CryptSprite();
                crypts[crypt.Zone] = pin;
                changed = true;
            }
        }

        // This also removes crypts whose post has left the list.
        foreach (var gone in crypts.Keys.Where(k => !live.Contains(k)).ToList())
        {
            map.RemovePin(crypts[gone].Pin);
            crypts.Remove(gone);
            changed = true;
        }

        return changed;
    }

    // The host's answer tops the client's own copy up rather than standing in for it:
    // nothing this client already had about a post is erased.
    internal static void Merge(List<Entry> entries, List<Entry> report, int max)
    {
        foreach (var entry in report)
        {
            var held = entries.FirstOrDefault(e => e.Post == entry.Post);
            if (held == null)
            {
                // Posts from the report are added only while the list is under max; an added entry
                // is the report's own object, not a copy.
                if (entries.Count < max) entries.Add(entry);
            }
            else
            {
                foreach (var miner in entry.Miners)
                    if (held.Miners.All(m => m.Key != miner.Key)) held.Miners.Add(miner);
            }
        }
    }

    // The wire form: a version, the post count, and per post its id, position, radius and
    // living miners. At most MaxPosts posts and MaxMiners miners per post are written.
    internal static byte[] Pack(IEnumerable<ZDO> posts)
    {
        var z = new ZPackage();
        // Posts are written in the caller's order, so the caller decides which four go out.
        var entries = posts.Where(p => p != null && p.IsValid()).Take(MaxPosts).ToList();
        z.Write(1);
        z.Write(entries.Count);
        foreach (var post in entries)
        {
            z.Write(post.m_uid);
            z.Write(post.GetPosition());
            z.Write(MiningPost.Radius(post));
            var miners = new List<KeyValuePair<ZDOID, Vector3>>();
            foreach (var slot in MiningRecord.Slots(post))
            {
                var memory = MiningRecord.Peek(slot);
                if (memory == null || !memory.Living) continue;
                var worker = MiningRecord.Worker(slot, memory);
                // Slots are still walked past the cap, but after twenty miners the rest are
                // skipped.
                if (worker != null && worker.IsValid() && miners.Count < MaxMiners) miners.Add(new(worker.m_uid, worker.GetPosition()));
            }
            z.Write(miners.Count);
            foreach (var miner in miners) { z.Write(miner.Key); z.Write(miner.Value); }
        }
        return z.GetArray();
    }

    // Validated at the boundary: a wrong version, a count or radius out of bounds, an
    // invalid point or trailing bytes reject the whole report.
    internal static List<Entry> Read(byte[] bytes)
    {
        // Eight bytes is the least a report can hold: the version and the post count.
        if (bytes == null || bytes.Length < 8 || bytes.Length > 4096) return null;
        try
        {
            var z = new ZPackage(bytes);
            if (z.ReadInt() != 1) return null;
            var count = z.ReadInt();
            if (count < 0 || count > MaxPosts) return null;
            var entries = new List<Entry>();
            for (var n = 0; n < count; n++)
            {
                var entry = new Entry { Post = z.ReadZDOID(), At = z.ReadVector3(), Radius = z.ReadSingle() };
                var miners = z.ReadInt();
                // Radius must lie in 10 to 1000 and the point must pass FarmCensus; any single bad
                // post or miner rejects the whole report rather than being skipped.
                if (entry.Post == ZDOID.None || !FarmCensus.Point(entry.At).IsValid || float.IsNaN(entry.Radius)
                    || entry.Radius < 10f || entry.Radius > 1000f || miners < 0 || miners > MaxMiners) return null;
                for (var i = 0; i < miners; i++)
                {
                    var miner = z.ReadZDOID();
                    var at = z.ReadVector3();
                    if (miner == ZDOID.None || !FarmCensus.Point(at).IsValid) return null;
                    entry.Miners.Add(new(miner, at));
                }
                entries.Add(entry);
            }
            // Bytes left unread after the last post mean the report's shape is wrong, so it is
            // rejected.
            return z.GetPos() == z.Size() ? entries : null;
        }
        catch (System.Exception e) when (e is IOException || e is System.ArgumentException || e is InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// A report that fails Read leaves the previous one and its timestamp untouched, so it ages out
    /// normally.
    /// </summary>
    internal static void Report(byte[] bytes)
    {
        var entries = Read(bytes);
        if (entries == null) return;
        reported = entries;
        reportedAt = Time.unscaledTime;
    }

    private void Clear()
    {
        // Pins are removed from the map they were added to, which after a world change is the old
        // one.
        if (owner)
            foreach (var pin in AllPins()) owner.RemovePin(pin);
        rings.Clear();
        dots.Clear();
        crypts.Clear();
        owner = null;
    }

    // A translucent disc with a brighter rim: faint enough that the pins of things inside
    // it are still legible.
    private Sprite RingSprite() => ringSprite ? ringSprite : ringSprite = Draw("Fenvelor mining radius", RingSize, (dx, dy, color) =>
    {
        var d = Mathf.Sqrt(dx * dx + dy * dy);
        // For example d = 0.98 gives edge 0.5 and alpha 0.475; beyond 0.995 only the 0.07 interior
        // fill or nothing remains, so the sprite's corners are transparent.
        var edge = Mathf.Clamp01(1f - Mathf.Abs(d - RingFill) / RingEdge);
        var within = d < RingFill ? 0.07f : 0f;
        return new Color(color.r, color.g, color.b, Mathf.Max(edge * 0.95f, within));
    });

    // A solid spirit head with a few pixels of dark rim, so it stays legible over dirt,
    // stone, and snow alike.
    private Sprite DotSprite() => dotSprite ? dotSprite : dotSprite = Draw("Fenvelor mining spirit", DotSize, (dx, dy, color) =>
    {
        var d = Mathf.Sqrt(dx * dx + dy * dy);
        // Body is full tint up to d = 0.25 and gone at 0.3; the rim stays opaque to 0.35 and fades
        // by 0.4, leaving a dark band between 0.3 and 0.4.
        var body = Mathf.Clamp01((DotBody - d) / DotRim);
        var rim = Mathf.Clamp01((DotFill - d) / DotRim);
        var dark = new Color(0.12f, 0.08f, 0.02f);
        return new Color(Mathf.Lerp(dark.r, color.r, body), Mathf.Lerp(dark.g, color.g, body), Mathf.Lerp(dark.b, color.b, body), Mathf.Max(body, rim * 0.9f));
    });

    // A diamond outline with a dark rim.
    private Sprite CryptSprite() => cryptSprite ? cryptSprite : cryptSprite = Draw("Fenvelor mining crypt", CryptSize, (dx, dy, color) =>
    {
        var d = Mathf.Abs(dx) + Mathf.Abs(dy);
        // d = |dx| + |dy| draws a diamond; the stroke is full within 0.11 of 0.62 and the dark rim
        // reaches 0.25 out, fading over the last 0.05.
        var stroke = Mathf.Clamp01((CryptBody - Mathf.Abs(d - CryptFill)) / CryptEdge);
        var rim = Mathf.Clamp01((CryptRim - Mathf.Abs(d - CryptFill)) / CryptEdge);
        var dark = new Color(0.12f, 0.08f, 0.02f);
        return new Color(Mathf.Lerp(dark.r, color.r, stroke), Mathf.Lerp(dark.g, color.g, stroke), Mathf.Lerp(dark.b, color.b, stroke), Mathf.Max(stroke, rim * 0.9f));
    });

    private Sprite Draw(string name, int size, System.Func<float, float, Color, Color> shade)
    {
        var color = MiningSpiritVisual.Tint;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // (0, 0) at the middle.
                var dx = (x + 0.5f) / size * 2f - 1f;
                // For size 64, x = 0 gives -0.984 and x = 63 gives 0.984, so pixel centres span
                // the square without touching ±1.
                var dy = (y + 0.5f) / size * 2f - 1f;
                pixels[y * size + x] = shade(dx, dy, color);
            }
        texture.SetPixels32(pixels);
        // No mipmaps, and the CPU-side copy of the pixels is released after upload.
        texture.Apply(false, true);
        // Kept so OnDestroy can destroy each texture; the sprite fields only reach the sprites.
        textures.Add(texture);
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), PixelsPerUnit);
    }

    private void OnDestroy()
    {
        // Pins come off the map before the sprites and textures they draw are destroyed.
        Clear();
        if (instance == this) instance = null;
        if (ringSprite) Destroy(ringSprite);
        if (dotSprite) Destroy(dotSprite);
        if (cryptSprite) Destroy(cryptSprite);
        foreach (var texture in textures)
            if (texture) Destroy(texture);
    }
}
