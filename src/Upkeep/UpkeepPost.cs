/*
 * A placed shrine component that registers itself in Loaded while alive and, from 0.1 s after
 * Awake and then every second, lets the owning client stamp its ZDO with an identity string,
 * refresh attachments and ensure worker slots. The radius and settings revision live on the ZDO,
 * and static helpers read and bump them for the panel and other code. Interacting opens the upkeep
 * panel, a wand hands off to chest selection, and the offering item sends a summon command. Hover
 * text is rebuilt at most every 0.25 s.
 */
using System;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Upkeep
{
    internal sealed class UpkeepPost : MonoBehaviour, Interactable, Hoverable
    {
        internal const string IdentityKey = "fenvelor.upkeep.post.v1", RadiusKey = "rb_upkeep_radius", SettingsRevisionKey = "rb_upkeep_settings_rev";
        /// <summary>
        /// The default equals the maximum, so an unset post works across the full 50 m.
        /// </summary>
        internal const float DefaultRadius = 50f, MaxRadius = 50f, MinRadius = 10f, HoverSeconds = 0.25f;
        internal const string Name = "Hallmender shrine";
        /// <summary>
        /// Every shrine between Awake and OnDestroy.
        /// </summary>
        internal static readonly System.Collections.Generic.List<UpkeepPost> Loaded = new System.Collections.Generic.List<UpkeepPost>();
        internal ZNetView View;
        private string hoverText;
        private float hoverAt;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Keeps repeating for the component's lifetime; OnDestroy cancels it.
            InvokeRepeating(nameof(Initialize), 0.1f, 1f);
        }

        private void Initialize()
        {
            // Runs on every client before the owner check.
            UpkeepAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            var zdo = View.GetZDO();
            // Written once, by the owner only, when the key is missing or empty.
            if (string.IsNullOrEmpty(zdo.GetString(IdentityKey, ""))) zdo.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            UpkeepAttachment.RefreshPost(zdo);
            UpkeepRecord.EnsureSlots(zdo);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        /// <summary>
        /// A null ZDO or unset key gives 50; a stored 70 gives 50, 3 gives 10, and NaN gives 50.
        /// </summary>
        internal static float Radius(ZDO post) => ClampRadius(post?.GetFloat(RadiusKey, DefaultRadius) ?? DefaultRadius);

        internal static float ClampRadius(float value) => float.IsNaN(value) || float.IsInfinity(value) ? DefaultRadius
            : Mathf.Clamp(value, MinRadius, MaxRadius);

        /// <summary>
        /// Horizontal containment: whether a point lies within the radius around the anchor,
        /// ignoring height.
        /// </summary>
        internal static bool Inside(Vector3 anchor, Vector3 point, float radius)
        {
            // Accepts radii up to 70, above the 50 that Radius can return; below 10, NaN or an
            // invalid point gives false. Anchor (0,0,0), point (30,5,40) and radius 50 give 2500
            // <= 2500, so inside.
            if (!FarmCensus.Point(anchor).IsValid || !FarmCensus.Point(point).IsValid || float.IsNaN(radius) || radius < MinRadius || radius > MaxRadius + 20f) return false;
            var dx = point.x - anchor.x;
            var dz = point.z - anchor.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        internal static float Flat(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct, so zeroing y changes only these copies.
            a.y = b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// A missing key reads 0 and a null ZDO reads -1.
        /// </summary>
        internal static long SettingsRevision(ZDO post) => post?.GetLong(SettingsRevisionKey, 0L) ?? -1L;

        internal static void Bump(ZDO post)
        {
            var current = SettingsRevision(post);
            // Stops at long.MaxValue instead of wrapping to a negative value.
            post.Set(SettingsRevisionKey, current < long.MaxValue ? current + 1 : current);
        }

        // The hover text is kept for a quarter second rather than rebuilt on every call.

        public string GetHoverName() => Name;
        public float GetHoverOffset() => 1.2f;

        public string GetHoverText()
        {
            if (!View || !View.IsValid()) return Name;
            if (hoverText is not null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;
            var z = View.GetZDO();
            var outputs = UpkeepOutputs.Of(z);
            var living = UpkeepRecord.Living(z);
            var slots = UpkeepAttachment.WorkerSlots(z);
            // The summon hint appears only while living workers are fewer than the slots.
            return hoverText = Localization.instance.Localize(Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Configure")
                + "\nHallmenders: " + living + "/" + slots
                + "\nChests: " + (outputs is not null ? outputs.Chests.Count : 0) + "/" + 6
                + (living < slots ? "\nUse a Hallmender summoning stone here to summon a Hallmender" : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and other humanoids do nothing.
            if (hold || user != Player.m_localPlayer) return false;
            UpkeepPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || item is null || !item.m_dropPrefab) return false;
            if (FarmCommandWand.IsWand(item))
                return UpkeepSelection.Use(View && View.IsValid() ? View.GetZDO() : null, null, user, item);
            if (item.m_dropPrefab.name != "Fenvelor_UpkeepOffering") return false;
            // The result reports whether the request was sent; no Revision is set for a summon.
            return UpkeepNetwork.Instance && UpkeepNetwork.Instance.Request(new UpkeepNetwork.Command { Action = UpkeepNetwork.Action.Summon, Subject = View.GetZDO().m_uid });
        }
    }
}
