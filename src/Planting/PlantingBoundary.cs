/*
 * Shows a temporary ring for one planting post's work radius. At most one preview exists at a
 * time, held in the static active. Toggle opens it, or closes it when called again for the same
 * post. Preview keeps it open with no timeout, and Linger limits it to 15 seconds of unscaled
 * time. Update redraws about once a second and resizes every frame. It destroys the holder when
 * the post or the local player is gone or time runs out.
 */
using UnityEngine;

namespace Fenvelor.Planting {
    internal sealed class PlantingBoundary : MonoBehaviour {
        internal static readonly Color OuterColor = new Color(0.08f, 0.48f, 0.16f, 0.95f);
        internal static readonly Color InnerColor = new Color(0.35f, 1f, 0.2f, 0.95f);
        private static PlantingBoundary active;
        private PlantingPost post;
        private Material material;
        private Farming.BoundaryRing outer;
        private float radius, innerRadius, expires, nextGround;
        /// <summary>
        /// Calls Toggle only when no preview exists for this post, because Toggle on the same post
        /// would close it. It redraws only when a radius changes. The inner radius is stored, but
        /// Draw uses only the outer one.
        /// </summary>
        internal static void Preview(PlantingPost target, float outerRadius, float innerRadius) {
            if (!active || active.post != target) Toggle(target, outerRadius, innerRadius);
            if (!active) return;
            active.expires = float.PositiveInfinity;
            if (active.radius == outerRadius && active.innerRadius == innerRadius) return;
            active.radius = outerRadius; active.innerRadius = innerRadius; active.Draw();
        }
        /// <summary>
        /// Any current preview is destroyed first; if it belonged to target, the call just turns it
        /// off. If neither shader is found, nothing is shown. Tree posts use the darker outer
        /// colour and other posts the bright inner one.
        /// </summary>
        internal static void Toggle(PlantingPost target, float outerRadius, float innerRadius) {
            bool same = active && active.post == target;
            if (active) { Destroy(active.gameObject); active = null; }
            if (same || !target) return;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (!shader) return;
            var holder = new GameObject("Fenvelor planting boundaries");
            active = holder.AddComponent<PlantingBoundary>();
            active.post = target; active.radius = outerRadius; active.innerRadius = innerRadius;
            active.expires = Time.unscaledTime + 15f;
            active.material = new Material(shader) { color = Color.white };
            active.outer = new Farming.BoundaryRing(holder.transform, active.material, "Work radius", target.IsTree ? OuterColor : InnerColor);
            active.Draw();
        }
        private void Draw() {
            outer.Draw(post.transform.position, radius, false);
            nextGround = Time.unscaledTime + 1f;
        }
        /// <summary>
        /// Min keeps an earlier existing deadline, while an open-ended preview becomes a 15-second
        /// one.
        /// </summary>
        internal static void Linger(PlantingPost target) {
            if (active && active.post == target) active.expires = Mathf.Min(active.expires, Time.unscaledTime + 15f);
        }
        internal static void Hide(PlantingPost target) {
            if (active && active.post == target) { Destroy(active.gameObject); active = null; }
        }
        private void Update() {
            if (!post || !Player.m_localPlayer || Time.unscaledTime >= expires) { Destroy(gameObject); return; }
            if (Time.unscaledTime >= nextGround) Draw();
            outer.Resize(post.transform.position, radius);
        }
        /// <summary>
        /// Clears the static only if it still points here; the material belongs to this component
        /// and is destroyed with it.
        /// </summary>
        private void OnDestroy() { if (active == this) active = null; if (material) Destroy(material); }
    }
}
