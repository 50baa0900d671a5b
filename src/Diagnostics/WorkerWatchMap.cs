/*
 * Draws the server's latest watch report onto the local minimap as pins. Each watched spot gets a
 * labelled marker, and a tinted ring sized to its radius when the spot is found; each reported
 * worker gets a dot. Report parses bytes from WorkerWatchReport, stores the entries in static
 * state and schedules a refresh. Update reconciles the pins against those entries every quarter
 * second and glides the dots every frame. A report older than three seconds counts as empty, so
 * every pin is removed. Sprites are drawn in code once per kind and shape and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Diagnostics;

/// <summary>Host-authoritative map overlay.</summary>
internal sealed class WorkerWatchMap : MonoBehaviour
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Minimap's private pin-refresh flag, set through reflection whenever pins are added, moved or
    /// removed; if the field is not found, the null-conditional calls skip it.
    /// </summary>
    private static readonly FieldInfo PinsDirty = typeof(Minimap).GetField("m_pinUpdateRequired", Any);
    private static List<WorkerWatchReport.Entry> reported = new();
    private static float reportedAt = float.NegativeInfinity;
    /// <summary>
    /// Anchors of found Mining entries in the current report, used by Shows.
    /// </summary>
    private static readonly HashSet<ZDOID> mining = new();
    internal const float ReportSeconds = 3f;
    private static WorkerWatchMap instance;
    private Minimap owner;
    private float next;
    private static bool Fresh => Time.unscaledTime - reportedAt <= ReportSeconds;

    /// <summary>
    /// Pins for one watched spot, together with the position, radius and text they were last built
    /// from, so Refresh can tell what changed.
    /// </summary>
    private sealed class Area
    {
        internal Minimap.PinData Ring, Marker;
        internal Vector3 RingAt, MarkerAt;
        internal float Radius;
        internal string Label;
    }
    private sealed class Dot
    {
        internal Minimap.PinData Pin;
        internal global::Fenvelor.Hauling.MapGlide Glide;
    }

    /// <summary>
    /// Pins currently on the map, diffed on each refresh against the keys seen in the report.
    /// </summary>
    private readonly Dictionary<string, Area> areas = new();
    private readonly Dictionary<ZDOID, Dot> dots = new();
    private readonly Dictionary<int, Sprite> sprites = new();
    private readonly List<Texture2D> textures = new();

    /// <summary>
    /// True only while the report is fresh and lists post as a found Mining anchor; ZDOID.None
    /// never matches.
    /// </summary>
    internal static bool Shows(ZDOID post) => post != ZDOID.None && Fresh && mining.Contains(post);
    /// <summary>
    /// Zeroing next makes the following Update refresh at once instead of waiting for the
    /// quarter-second tick.
    /// </summary>
    internal static void Changed() { if (instance) instance.next = 0f; }
    /// <summary>
    /// A report that Read rejects returns early, so the previous entries and their timestamp stay
    /// in effect until they age out.
    /// </summary>
    internal static void Report(byte[] bytes)
    {
        var entries = WorkerWatchReport.Read(bytes);
        if (entries == null) return;
        reported = entries; reportedAt = Time.unscaledTime;
        mining.Clear();
        foreach (WorkerWatchReport.Entry entry in entries) if (entry.Found && entry.Kind == WorkerWatch.Kind.Mining) mining.Add(entry.Anchor);
        Changed();
    }

    private void Awake() => instance = this;
    private static Color Tint(WorkerWatch.Kind kind) => kind switch
    {
        WorkerWatch.Kind.Farm => global::Fenvelor.Farming.WorkerSelectionVisual.Tint(false, false, false),
        WorkerWatch.Kind.Crop => global::Fenvelor.Planting.PlantTwinVisual.Color(false),
        WorkerWatch.Kind.Tree => global::Fenvelor.Planting.PlantTwinVisual.Color(true),
        WorkerWatch.Kind.Mining => global::Fenvelor.Mining.MiningSpiritVisual.Tint,
        WorkerWatch.Kind.Hauler => global::Fenvelor.Hauling.HaulerMap.Tint,
        WorkerWatch.Kind.General => global::Fenvelor.General.GeneralSelection.Color,
        WorkerWatch.Kind.Fishing => global::Fenvelor.Fishing.FishingRegistration.Tint,
        WorkerWatch.Kind.Upkeep => global::Fenvelor.Upkeep.UpkeepRegistration.Tint,
        WorkerWatch.Kind.Builder => global::Fenvelor.Building.BuilderRegistration.Tint,
        WorkerWatch.Kind.Forage => global::Fenvelor.Foraging.ForageRegistration.Tint,
        WorkerWatch.Kind.Guard => global::Fenvelor.Guarding.GuardRegistration.Tint,
        _ => new Color(.35f, .55f, 1f),
    };

    private void Update()
    {
        Minimap map = Minimap.instance;
        Player player = Player.m_localPlayer;
        // Any missing prerequisite drops every pin, so a dead or absent player sees an empty
        // overlay.
        if (!map || !player || player.IsDead() || GUIManager.IsHeadless() || ZDOMan.instance == null) { Clear(); return; }
        // When the Minimap instance changes, pins are removed from the previous owner before the
        // new map is adopted.
        if (owner != map) { Clear(); owner = map; }
        if (Time.unscaledTime >= next) { next = Time.unscaledTime + .25f; Refresh(map, player); }
        bool moved = false;
        float now = Time.unscaledTime;
        // Glide interpolation runs every frame between the quarter-second refreshes; only a real
        // position change marks the map dirty.
        foreach (Dot dot in dots.Values) { Vector3 at = dot.Glide.At(now); if (at != dot.Pin.m_pos) { dot.Pin.m_pos = at; moved = true; } }
        if (moved) PinsDirty?.SetValue(map, true);
    }

    private void Refresh(Minimap map, Player player)
    {
        WorkerWatch.Mirror(player);
        // A stale report becomes an empty list, which the removal loops below turn into deleting
        // every area and dot.
        var entries = Fresh ? reported : new List<WorkerWatchReport.Entry>();
        bool dirty = false;
        var liveAreas = new HashSet<string>();
        var liveDots = new HashSet<ZDOID>();
        foreach (WorkerWatchReport.Entry entry in entries)
        {
            // Areas are keyed by kind plus reported position; a second entry with the same key in
            // one report is skipped.
            string key = WorkerWatch.Format(new[] { WorkerWatch.At(entry.Kind, entry.At) });
            if (!liveAreas.Add(key)) continue;
            if (!areas.TryGetValue(key, out Area area)) areas[key] = area = new Area();
            if (entry.Found && entry.Radius > 0f)
            {
                // Radius starts at -1 so the check on the next line fails once and sets position
                // and world size for the new ring.
                if (area.Ring == null) { area.Ring = map.AddPin(entry.At, Minimap.PinType.None, "", false, false); area.Ring.m_icon = Sprite(entry.Kind, Shape.Ring); area.Radius = -1f; dirty = true; }
                // m_worldSize is the diameter, so a radius of 20 gives a ring 40 world units
                // across.
                if (area.RingAt != entry.At || !Mathf.Approximately(area.Radius, entry.Radius)) { area.Ring.m_pos = area.RingAt = entry.At; area.Radius = entry.Radius; area.Ring.m_worldSize = entry.Radius * 2f; dirty = true; }
            }
            else if (area.Ring != null) { map.RemovePin(area.Ring); area.Ring = null; dirty = true; }
            // Upper-cases the first character of the kind name for the marker text.
            string name = WorkerWatch.Name(entry.Kind); name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            string text = name + (entry.Found ? ": " + entry.Label : ": not found (removed?)");
            // A changed label or position removes the marker and adds a new pin carrying the new
            // text.
            if (area.Marker == null || area.Label != text || area.MarkerAt != entry.At)
            {
                if (area.Marker != null) map.RemovePin(area.Marker);
                area.Marker = map.AddPin(entry.At, Minimap.PinType.None, text, false, false);
                area.Marker.m_icon = Sprite(entry.Kind, Shape.Marker);
                area.Label = text; area.MarkerAt = entry.At; dirty = true;
            }
            // Calling liveDots.Add inside the filter lets each worker ZDOID claim one dot across
            // the whole report; a worker listed under two entries keeps the first entry's pin and
            // tint.
            foreach (var dot in entry.Dots.Where(d => liveDots.Add(d.Key)))
            {
                if (!dots.TryGetValue(dot.Key, out Dot pinned))
                {
                    // A new dot starts at its reported position, with its glide seeded there at
                    // the current time.
                    pinned = new Dot { Pin = map.AddPin(dot.Value, Minimap.PinType.None, "", false, false), Glide = new(dot.Value, Time.unscaledTime) };
                    pinned.Pin.m_icon = Sprite(entry.Kind, Shape.Dot); dots[dot.Key] = pinned; dirty = true;
                }
                // Passes the glide the newly reported target along with the pin's current drawn
                // position, so movement continues from where the dot is shown.
                pinned.Glide.Read(dot.Value, pinned.Pin.m_pos, Time.unscaledTime);
            }
        }
        // Keys are copied with ToList first because the dictionary cannot change while it is being
        // enumerated.
        foreach (string gone in areas.Keys.Where(k => !liveAreas.Contains(k)).ToList())
        {
            Remove(map, areas[gone]); areas.Remove(gone); dirty = true;
        }
        foreach (ZDOID gone in dots.Keys.Where(k => !liveDots.Contains(k)).ToList()) { map.RemovePin(dots[gone].Pin); dots.Remove(gone); dirty = true; }
        // Keep the overlay's sprite on pins whose icon element was rebuilt.
        foreach (Minimap.PinData pin in Pins()) if (pin.m_iconElement && pin.m_iconElement.sprite != pin.m_icon) pin.m_iconElement.sprite = pin.m_icon;
        if (dirty) PinsDirty?.SetValue(map, true);
    }

    /// <summary>
    /// Every pin the overlay owns: existing rings and markers, plus each dot's pin.
    /// </summary>
    private IEnumerable<Minimap.PinData> Pins()
        => areas.Values.SelectMany(a => new[] { a.Ring, a.Marker }).Where(p => p != null).Concat(dots.Values.Select(d => d.Pin));
    private static void Remove(Minimap map, Area area) { if (area.Ring != null) map.RemovePin(area.Ring); if (area.Marker != null) map.RemovePin(area.Marker); }
    private void Clear()
    {
        // ToList snapshots the pins before they are removed from owner, the map they were added
        // to.
        if (owner) foreach (var pin in Pins().ToList()) owner.RemovePin(pin);
        areas.Clear(); dots.Clear(); owner = null;
    }

    private enum Shape { Ring, Dot, Marker }
    private Sprite Sprite(WorkerWatch.Kind kind, Shape shape)
    {
        // Shape has three values, so kind*3+shape gives each kind and shape its own slot; for
        // example, kind 2 with Marker (2) maps to 8.
        int key = (int)kind * 3 + (int)shape;
        // A cached sprite that Unity has destroyed fails the truth test and is rebuilt.
        if (sprites.TryGetValue(key, out Sprite sprite) && sprite) return sprite;
        Color tint = Tint(kind);
        Color glass = new(.10f, .08f, .06f);
        int size = shape == Shape.Ring ? 256 : 64;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { name = "Fenvelor watch " + kind + " " + shape, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            // u and v map pixel centres onto -1..1; with size 64, pixel 0 lands at -0.984 and
            // pixel 63 at 0.984.
            float u = (x + .5f) / size * 2f - 1f, v = (y + .5f) / size * 2f - 1f;
            Color value;
            // Ring alpha peaks at 0.95 on radius 0.965, fades to zero 0.03 to either side, and the
            // interior gets a faint 0.07 fill.
            if (shape == Shape.Ring) { float r = Mathf.Sqrt(u*u+v*v); float edge = Mathf.Clamp01(1 - Mathf.Abs(r-.965f)/.03f); float fill = r < .965f ? .07f : 0; value = new(tint.r,tint.g,tint.b,Mathf.Max(edge*.95f,fill)); }
            else { float r = shape == Shape.Dot ? Mathf.Sqrt(u*u+v*v) : Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)); float line = shape == Shape.Dot ? Mathf.Clamp01((.30f - r)/.05f) : Mathf.Clamp01((.14f - Mathf.Abs(r-.45f))/.05f); float frame = shape == Shape.Dot ? Mathf.Clamp01((.40f - r)/.05f) : Mathf.Clamp01((.23f - Mathf.Abs(r-.45f))/.05f); value = new(Mathf.Lerp(glass.r,tint.r,line), Mathf.Lerp(glass.g,tint.g,line), Mathf.Lerp(glass.b,tint.b,line), Mathf.Max(line, frame*.9f)); }
            pixels[y*size+x]=value;
        }
        // Apply with makeNoLongerReadable set uploads the pixels and frees the CPU copy; the
        // texture is tracked so OnDestroy can destroy it.
        texture.SetPixels32(pixels); texture.Apply(false, true); textures.Add(texture);
        return sprites[key] = UnityEngine.Sprite.Create(texture, new Rect(0,0,size,size), new Vector2(.5f,.5f), 100f);
    }
    /// <summary>
    /// Removes the pins first, clears the static instance only if it still points here, then
    /// destroys the generated sprites and textures.
    /// </summary>
    private void OnDestroy() { Clear(); if (instance == this) instance = null; foreach (var s in sprites.Values) if (s) Destroy(s); foreach (var t in textures) if (t) Destroy(t); }
}
