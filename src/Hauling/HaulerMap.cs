/*
 * Shows nearby haulers as gliding minimap pins for the local player. Report validates a packed
 * payload and stores it in static fields with a timestamp. The component's Update refreshes every
 * 0.25 s, matching pins to reports by ZDOID: it adds pins for new haulers, removes pins for
 * missing ones, and drops everything once reports are over 3 s old. Every frame each pin is moved
 * along its MapGlide, and the minimap's private pin-update flag is set through reflection. Pack
 * and Read share one format: version 1, a count, then a ZDOID and position per entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling
{
    internal sealed class HaulerMap : MonoBehaviour
    {
        internal static readonly Color Tint = new(1f, 0.45f, 0.2f);
        internal const int MaxDots = 24;
        internal const float Reach = 500f;
        internal const float ReportSeconds = 3f;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// A null field makes the flag writes no-ops rather than errors.
        /// </summary>
        private static readonly FieldInfo PinsDirty = typeof(Minimap).GetField("m_pinUpdateRequired", Any);
        private static HaulerMap instance;
        private static List<Entry> reported = [];
        /// <summary>
        /// Negative infinity makes no report count as fresh until the first Report call.
        /// </summary>
        private static float reportedAt = float.NegativeInfinity;
        private readonly Dictionary<ZDOID, Dot> dots = [];
        private Minimap owner;
        private Sprite sprite;
        private Texture2D texture;
        private float next;
        /// <summary>
        /// Relay is used only by Around for distance; Pack writes just Hauler and At.
        /// </summary>
        internal sealed class Entry { internal ZDOID Hauler; internal Vector3 At, Relay; }
        private sealed class Dot { internal Minimap.PinData Pin; internal MapGlide Glide; }
        internal static int Shown => instance ? instance.dots.Count : 0;
        /// <summary>
        /// Filters on horizontal distance only, nearest first. A relay at (300, 50, 400) from the
        /// origin is exactly 500 away flat and is still kept.
        /// </summary>
        internal static List<Entry> Around(IEnumerable<Entry> entries, Vector3 point, int max) => entries.Where(e => e != null && Flat(e.Relay - point).sqrMagnitude <= Reach * Reach).OrderBy(e => Flat(e.Relay - point).sqrMagnitude).Take(max).ToList();
        private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
        private void Awake() => instance = this;
        private void Update()
        {
            var map = Minimap.instance; var player = Player.m_localPlayer;
            if (!map || !player || player.IsDead() || GUIManager.IsHeadless()) { Clear(); return; }
            // Pins belong to a specific Minimap instance, so a new map discards them all.
            if (owner != map) { Clear(); owner = map; }
            if (Time.unscaledTime >= next) { next = Time.unscaledTime + 0.25f; Refresh(map); }
            var changed = false; var now = Time.unscaledTime;
            foreach (var dot in dots.Values) { var pos = dot.Glide.At(now); if (pos != dot.Pin.m_pos) { dot.Pin.m_pos = pos; changed = true; } }
            if (changed) PinsDirty?.SetValue(map, true);
        }
        private void Refresh(Minimap map)
        {
            // Reports older than ReportSeconds become an empty list, which removes every pin
            // below.
            var reports = Time.unscaledTime - reportedAt <= ReportSeconds ? reported : [];
            var dirty = false; var keep = new HashSet<ZDOID>();
            foreach (var entry in reports)
                if (keep.Add(entry.Hauler))
                {
                    if (!dots.TryGetValue(entry.Hauler, out var dot))
                    {
                        dot = new Dot { Pin = map.AddPin(entry.At, Minimap.PinType.None, "", false, false), Glide = new MapGlide(entry.At, Time.unscaledTime) };
                        dot.Pin.m_icon = DotSprite(); dots[entry.Hauler] = dot; dirty = true;
                    }
                    // The glide restarts from the pin's current position toward the newly reported
                    // point.
                    dot.Glide.Read(entry.At, dot.Pin.m_pos, Time.unscaledTime);
                }
            // The keys are copied first because the dictionary is modified inside the loop.
            foreach (var gone in dots.Keys.Where(k => !keep.Contains(k)).ToList()) { map.RemovePin(dots[gone].Pin); dots.Remove(gone); dirty = true; }
            // Restores the custom sprite when the minimap's icon element shows a different one.
            foreach (var dot in dots.Values) if (dot.Pin.m_iconElement && dot.Pin.m_iconElement.sprite != dot.Pin.m_icon) dot.Pin.m_iconElement.sprite = dot.Pin.m_icon;
            if (dirty) PinsDirty?.SetValue(map, true);
        }
        internal static byte[] Pack(IEnumerable<Entry> entries)
        {
            var package = new ZPackage();
            // Null entries are dropped before the cap, so up to MaxDots real entries are sent.
            var valid = entries.Where(e => e != null).Take(MaxDots).ToList();
            package.Write(1); package.Write(valid.Count);
            foreach (var row in valid) { package.Write(row.Hauler); package.Write(row.At); }
            return package.GetArray();
        }
        internal static List<Entry> Read(byte[] bytes)
        {
            // Size bounds reject empty or oversized payloads before parsing.
            if (bytes == null || bytes.Length < 8 || bytes.Length > 1024) return null;
            try
            {
                var package = new ZPackage(bytes);
                if (package.ReadInt() != 1) return null;
                var count = package.ReadInt(); if (count is < 0 or > MaxDots) return null;
                var result = new List<Entry>();
                for (var i = 0; i < count; i++)
                {
                    var row = new Entry { Hauler = package.ReadZDOID(), At = package.ReadVector3() };
                    // One bad row rejects the whole payload rather than part of it.
                    if (row.Hauler == ZDOID.None || !FarmCensus.Point(row.At).IsValid) return null;
                    result.Add(row);
                }
                // Trailing bytes after the last row also reject the payload.
                return package.GetPos() == package.Size() ? result : null;
            }
            catch (Exception e) when (e is IOException or ArgumentException or InvalidDataException)
            { return null; }
        }
        internal static void Report(byte[] bytes)
        {
            var valid = Read(bytes); if (valid == null) return;
            // A valid report replaces the previous list wholesale.
            reported = valid; reportedAt = Time.unscaledTime;
        }
        private void Clear()
        {
            if (owner) foreach (var dot in dots.Values) owner.RemovePin(dot.Pin);
            dots.Clear(); owner = null;
        }
        private Sprite DotSprite()
        {
            if (sprite) return sprite;
            const int n = 64; var edge = new Color(0.14f, 0.05f, 0.02f);
            texture = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "Fenvelor hauler spirit", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[n * n];
            for (var y = 0; y < n; y++) for (var x = 0; x < n; x++)
            {
                // Maps pixel centres to -1..1; x = 0 gives 0.5 / 64 * 2 - 1, about -0.984.
                var fx = (x + 0.5f) / n * 2f - 1f; var fy = (y + 0.5f) / n * 2f - 1f;
                var r = Mathf.Sqrt(fx * fx + fy * fy);
                // Core is full inside r = 0.25 and fades to zero at 0.30; ring does the same
                // between 0.35 and 0.40.
                var core = Mathf.Clamp01((0.30f - r) / 0.05f);
                var ring = Mathf.Clamp01((0.40f - r) / 0.05f);
                // The result is an opaque tinted dot inside a dark edge ring at 0.9 alpha,
                // transparent beyond r = 0.40.
                pixels[y * n + x] = new Color(Mathf.Lerp(edge.r, Tint.r, core), Mathf.Lerp(edge.g, Tint.g, core), Mathf.Lerp(edge.b, Tint.b, core), Mathf.Max(core, ring * 0.9f));
            }
            // Uploads without mipmaps and frees the CPU copy of the pixels.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // The sprite is cached in a field, so later calls return the same generated sprite.
            return sprite = Sprite.Create(texture, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }
        private void OnDestroy()
        {
            Clear(); if (instance == this) instance = null;
            // Releases the generated sprite and texture along with the pins.
            if (sprite) Destroy(sprite); if (texture) Destroy(texture);
        }
    }
}
