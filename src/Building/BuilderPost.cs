/*
 * Runs the shrine that Stonelayers work from: it keeps a list of the posts currently loaded,
 * stamps each owned post with an id and refreshes its records every second, and answers hover, use
 * and item-use. Its static helpers read the radius, rebuild flag and settings revision from a
 * post's ZDO, test whether a point lies within range, and bump the revision after a settings
 * change. Using the post opens BuilderPanel, and a summoning stone sends a summon request.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Building
{
    /// <summary>
    /// The builder's post: a shrine whose Stonelayers build the plans inside
    /// its radius, fetching materials from the chests linked to it.
    /// Activating it opens its panel; a Stonelayer summoning stone used on
    /// it summons a Stonelayer.
    /// </summary>
    internal sealed class BuilderPost : MonoBehaviour, Interactable, Hoverable
    {
        internal const string Name = "Stonelayer shrine";
        /// <summary>
        /// ZDO key for an id stamped once on each post by its owner.
        /// </summary>
        internal const string IdentityKey = "fenvelor.builder.post.v1";
        internal const string RadiusKey = "rb_builder_radius";
        internal const string SettingsRevisionKey = "rb_builder_settings_rev";
        /// <summary>Whether the Stonelayers rebuild smashed pieces. On by
        /// default.</summary>
        internal const string RebuildKey = "rb_builder_rebuild";

        /// <summary>
        /// Every post from Awake until OnDestroy; Covering scans it.
        /// </summary>
        internal static readonly List<BuilderPost> Loaded = new List<BuilderPost>();
        /// <summary>The radius a post has until one is chosen in the panel.</summary>
        internal const float DefaultRadius = 50f;
        internal const float MaxRadius = 100f;
        internal const float MinRadius = 10f;
        /// <summary>
        /// How long the hover text is reused before it is rebuilt.
        /// </summary>
        internal const float HoverSeconds = 0.25f;

        internal ZNetView View;
        private string hoverText;
        private float hoverAt;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Runs after 0.1 s and then every second; only the owner of the ZDO writes to it.
            InvokeRepeating(nameof(Initialize), 0.1f, 1f);
        }

        private void Initialize()
        {
            BuilderAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO z = View.GetZDO();
            // A post without an id gets a new GUID written as 32 hex digits.
            if (string.IsNullOrEmpty(z.GetString(IdentityKey, "")))
                z.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            BuilderAttachment.RefreshPost(z);
            BuilderRecord.EnsureSlots(z);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        /// <summary>The post's radius, clamped to the allowed range.</summary>
        internal static float Radius(ZDO post)
        {
            // A missing post or key gives 50; stored values are clamped, so 150 reads as 100 and
            // NaN as 50.
            float r = post == null ? DefaultRadius : post.GetFloat(RadiusKey, DefaultRadius);
            return ClampRadius(r);
        }

        internal static float ClampRadius(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? DefaultRadius
                : Mathf.Clamp(value, MinRadius, MaxRadius);
        }

        internal static bool Rebuilds(ZDO post)
        {
            // Rebuilding counts as on when the key was never set, and off when there is no post.
            return post != null && post.GetBool(RebuildKey, true);
        }

        internal static bool Inside(Vector3 anchor, Vector3 point, float radius)
        {
            FarmMembership.Point a = FarmCensus.Point(anchor), p = FarmCensus.Point(point);
            // Rejects invalid points and radii below 10 or above 120.
            if (!a.IsValid || !p.IsValid || float.IsNaN(radius)
                || radius < MinRadius || radius > 120f) return false;
            // Compares horizontal distance only; for example an anchor at the origin and a point
            // at x 30, z 40 is exactly 50 away, so it is inside a 50 m radius.
            float dx = point.x - anchor.x, dz = point.z - anchor.z;
            return (dx * dx) + (dz * dz) <= radius * radius;
        }

        /// <summary>
        /// True if any loaded, valid post has the point within its radius.
        /// </summary>
        internal static bool Covering(Vector3 point)
        {
            foreach (BuilderPost post in Loaded)
                if (post && post.View && post.View.IsValid()
                    && Inside(post.transform.position, point, Radius(post.View.GetZDO()))) return true;
            return false;
        }

        internal static float Flat(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct passed by value, so zeroing y here does not change the caller's
            // vectors.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Returns -1 for a missing post and 0 for a post never saved.
        /// </summary>
        internal static long SettingsRevision(ZDO post) { return post == null ? -1L : post.GetLong(SettingsRevisionKey, 0L); }

        internal static void Bump(ZDO post)
        {
            long value = SettingsRevision(post);
            // Stops at long.MaxValue instead of wrapping around.
            post.Set(SettingsRevisionKey, value < long.MaxValue ? value + 1L : value);
        }

        /// <summary>Hoverable: the status line over the shrine.</summary>
        public string GetHoverName() { return Name; }
        public float GetHoverOffset() { return 1.2f; }
        public string GetHoverText()
        {
            if (!View || !View.IsValid()) return Name;
            // Rebuilt at most every 0.25 s, because it counts records and scans plans.
            if (hoverText != null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;
            ZDO z = View.GetZDO();
            BuilderOutputs outputs = BuilderOutputs.Of(z);
            int living = BuilderRecord.Living(z);
            int limit = BuilderAttachment.WorkerSlots(z);
            return hoverText = Localization.instance.Localize("Stonelayer shrine\n[<color=yellow><b>$KEY_Use</b></color>] Configure")
                + "\nStonelayers: " + living + "/" + limit
                + "\nChests: " + (outputs != null ? outputs.Chests.Count : 0) + "/" + 6
                + "\nPlans in range: " + BuilderScan.Of(z).Total
                + (living < limit ? "\nUse a Stonelayer summoning stone here to summon a Stonelayer" : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only the local player opens the panel.
            if (hold || user != Player.m_localPlayer) return false;
            BuilderPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || item == null || !item.m_dropPrefab) return false;
            // A farm command wand goes to the chest selection flow for this post.
            if (FarmCommandWand.IsWand(item))
                return BuilderSelection.Use(View && View.IsValid() ? View.GetZDO() : null, null, user, item);
            if (item.m_dropPrefab.name != "Fenvelor_BuilderOffering") return false;
            // A summoning stone only works while the network object exists; the return value is
            // whether the request was sent.
            if (BuilderNetwork.Instance)
                return BuilderNetwork.Instance.Request(new BuilderNetwork.Command
                    { Action = BuilderNetwork.Action.Summon, Subject = View.GetZDO().m_uid });
            return false;
        }
    }
}
