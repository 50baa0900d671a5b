/*
 * Runs on the shrine object. While alive it is listed in Loaded, and on the ZDO owner it writes an
 * identity and a work flag once a second and refreshes attachment and worker slots. Static helpers
 * read and clamp the radius, test horizontal range, measure flat distance, and read or bump a
 * settings revision counter. Using the shrine opens FishingPanel, a command wand goes to
 * FishingSelection, and the summoning stone sends a Summon command. Hover text is rebuilt at most
 * every 0.25 s.
 */
using System;
using System.Collections.Generic;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Fishing
{
    // The shrine. It opens the panel and keeps one row per possible Netcaster.
    internal sealed class FishingPost : MonoBehaviour, Interactable, Hoverable
    {
        internal const string IdentityKey = "fenvelor.fishing.post.v1";
        internal const string RadiusKey = "rb_fishing_radius";
        internal const string SettingsRevisionKey = "rb_fishing_settings_rev";

        internal const float DefaultRadius = 50f;
        internal const float MaxRadius = 100f;
        internal const float MinRadius = 10f;
        internal const float HoverSeconds = 0.25f;
        internal const string Name = "Netcaster shrine";

        internal static readonly List<FishingPost> Loaded = new List<FishingPost>();
        internal ZNetView View;
        private string hoverText;
        private float hoverAt;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // First runs after 0.1 s, then every second until OnDestroy cancels it.
            InvokeRepeating(nameof(Initialize), 0.1f, 1f);
        }

        private void Initialize()
        {
            // Runs on every client, before the ownership check that limits the writes below.
            FishingAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO z = View.GetZDO();
            if (string.IsNullOrEmpty(z.GetString(IdentityKey, "")))
                z.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            // −1 stands for a missing key; 1 is written only then, so a stored value is never
            // replaced.
            if (z.GetLong("fenvelor.post.work.v1", -1L) < 0L)
                z.Set("fenvelor.post.work.v1", 1L);
            FishingAttachment.RefreshPost(z);
            FishingRecord.EnsureSlots(z);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        /// <summary>
        /// A null ZDO gives the default 50; a stored 150 gives 100 and a stored NaN gives 50.
        /// </summary>
        internal static float Radius(ZDO post) =>
            ClampRadius(post?.GetFloat(RadiusKey, DefaultRadius) ?? DefaultRadius);

        internal static float ClampRadius(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? DefaultRadius
                : Mathf.Clamp(value, MinRadius, MaxRadius);
        }

        /// <summary>
        /// Compares horizontal distance only. The upper limit here is 120, not MaxRadius. With
        /// anchor (0,0,0), point (30,5,40) and radius 50: 900 + 1600 = 2500 ≤ 2500, so the point is
        /// inside.
        /// </summary>
        internal static bool Inside(Vector3 anchor, Vector3 point, float radius)
        {
            if (!FarmCensus.Point(anchor).IsValid || !FarmCensus.Point(point).IsValid
                || float.IsNaN(radius) || radius < MinRadius || radius > 120f)
                return false;
            float x = point.x - anchor.x;
            float z = point.z - anchor.z;
            return x * x + z * z <= radius * radius;
        }

        /// <summary>
        /// a and b are value copies, so zeroing y does not touch the caller's vectors.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// A missing key reads as 0 and a null ZDO as −1.
        /// </summary>
        internal static long SettingsRevision(ZDO post) => post?.GetLong(SettingsRevisionKey, 0L) ?? -1L;

        internal static void Bump(ZDO post)
        {
            long value = SettingsRevision(post);
            // Stops at long.MaxValue instead of overflowing.
            post.Set(SettingsRevisionKey, value < long.MaxValue ? value + 1L : value);
        }

        /// <summary>
        /// Null when the shrine has at least one linked chest; otherwise the step still missing.
        /// </summary>
        internal static string SetupGap(ZDO post)
        {
            if (post == null) return "Shrine unavailable";
            var outputs = FishingOutputs.Of(post);
            return outputs == null || outputs.Chests.Count == 0
                ? "Link a chest with the command wand" : null;
        }

        // Null for anything but this shrine's own prefab; otherwise what its setup still lacks.
        internal static string WorkGate(ZDO post)
        {
            if (post == null || post.GetPrefab() != "Fenvelor_FishingPost".GetStableHashCode())
                return null;
            return SetupGap(post);
        }

        public string GetHoverName() => Name;
        public float GetHoverOffset() => 1.2f;

        public string GetHoverText()
        {
            if (!View || !View.IsValid()) return Name;
            // Reuses the last text for 0.25 s, so counting workers and chests is not repeated on
            // every hover frame.
            if (hoverText != null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;
            ZDO z = View.GetZDO();
            var outputs = FishingOutputs.Of(z);
            int living = FishingRecord.Living(z), capacity = FishingAttachment.WorkerSlots(z);
            return hoverText = Localization.instance.Localize(
                    $"{Name}\n[<color=yellow><b>$KEY_Use</b></color>] Configure")
                + $"\nNetcasters: {living}/{capacity}"
                + $"\nChests: {outputs?.Chests.Count ?? 0}/6"
                + (living < capacity
                    ? "\nUse a Netcaster summoning stone here to summon a Netcaster"
                    : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press opens the panel; a held press is ignored.
            if (hold || user != Player.m_localPlayer) return false;
            FishingPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || item == null || !item.m_dropPrefab) return false;
            // Passes a null ZDO to FishingSelection when the view is not valid.
            if (FarmCommandWand.IsWand(item))
                return FishingSelection.Use(View && View.IsValid() ? View.GetZDO() : null,
                    null, user, item);
            // A summoning stone of our own; every other item belongs to its own handler or none.
            if (item.m_dropPrefab.name != "Fenvelor_FishingOffering") return false;
            // Returns false when no network instance exists.
            return FishingNetwork.Instance != null && FishingNetwork.Instance.Request(
                new FishingNetwork.Command
                {
                    Action = FishingNetwork.Action.Summon,
                    Subject = View.GetZDO().m_uid
                });
        }
    }
}
