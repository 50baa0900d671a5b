/*
 * Draws one farm boundary at a time: a ground ring plus two vertical circles around a farm post.
 * Toggle creates or closes the display. Preview keeps it open with no timeout. Linger then caps
 * the remaining time at 15 seconds, and Hide removes the display at once. Update destroys the
 * display on expiry or when the post or local player is gone. It also redraws once a second and
 * scales line widths with camera distance.
 */
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class FarmBoundary : MonoBehaviour
    {
        /// <summary>
        /// The single visible display; opening another first destroys this one.
        /// </summary>
        private static FarmBoundary active;
        private FarmPost post; private Material material; private float expires, drawnRadius, nextGround; private BoundaryRing ground;
        private readonly LineRenderer[] meridians = new LineRenderer[2];

        internal static void Preview(FarmPost target, float radius)
        {
            // Preview only toggles when no display, or another post's display, is open, so it
            // never closes the current one.
            if (!active || active.post != target) Toggle(target, radius);
            if (!active) return;
            active.expires = float.PositiveInfinity;
            if (active.drawnRadius != radius) { active.drawnRadius = radius; active.Draw(); }
        }

        internal static void Toggle(FarmPost target, float radius)
        {
            // Toggling the post already shown simply closes it.
            bool wasAbove = active && active.post == target;
            if (active) { Destroy(active.gameObject); active = null; }
            if (wasAbove) return;
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (!shader) { Jotunn.Logger.LogWarning("Farm boundary shader unavailable."); return; }
            var display = new GameObject("Fenvelor farm boundary");
            active = display.AddComponent<FarmBoundary>();
            active.post = target;
            active.drawnRadius = radius;
            // Unscaled time, so the 15-second lifetime counts down even while game time is paused
            // or slowed.
            active.expires = Time.unscaledTime + 15f;
            active.material = new Material(shader);
            active.material.color = Color.white;
            display.transform.position = target.transform.position;
            active.ground = new BoundaryRing(display.transform, active.material, "Animal ground boundary", new Color(.3f, 1f, .85f, .95f));
            for (int i = 0; i < 2; i++)
                active.meridians[i] = BoundaryRing.Line(display.transform, active.material, "Animal sphere cue", new Color(.3f, 1f, .85f, .3f), true);
            active.Draw();
        }

        private void Draw()
        {
            ground.Draw(post.transform.position, drawnRadius, true);
            // Sample count depends on the radius.
            foreach (var line in meridians) line.positionCount = BoundaryRing.Samples(drawnRadius);
            for (int axis = 0; axis < meridians.Length; axis++)
                for (int i = 0; i < meridians[axis].positionCount; i++)
                {
                    // Evenly spaced angles; with 4 samples these are 0, 90, 180 and 270 degrees.
                    float angle = Mathf.PI * 2f * i / meridians[axis].positionCount;
                    float x = Mathf.Cos(angle) * drawnRadius, z = Mathf.Sin(angle) * drawnRadius;
                    // Axis 0 traces a circle in the XY plane and axis 1 in the YZ plane, both
                    // centred on the post.
                    meridians[axis].SetPosition(i, post.transform.position + (axis == 0 ? new Vector3(x, z, 0f) : new Vector3(0f, x, z)));
                }
            // Schedules the next full redraw one second later, so the rings follow a moved post.
            nextGround = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Min keeps an earlier expiry instead of extending it.
        /// </summary>
        internal static void Linger(FarmPost target) { if (active && active.post == target) active.expires = Mathf.Min(active.expires, Time.unscaledTime + 15f); }
        internal static void Hide(FarmPost target) { if (active && active.post == target) { Destroy(active.gameObject); active = null; } }

        private void Update()
        {
            if (!post || !Player.m_localPlayer || Time.unscaledTime >= expires) { Destroy(gameObject); return; }
            if (Time.unscaledTime >= nextGround) Draw();
            ground.Resize(post.transform.position, drawnRadius);
            var camera = Utils.GetMainCamera();
            float distance = camera ? Vector3.Distance(camera.transform.position, post.transform.position) : 0f;
            // Meridians are drawn at 65% of the distance-based ring width.
            foreach (var line in meridians) line.widthMultiplier = BoundaryRing.Width(distance) * .65f;
        }

        private void OnDestroy()
        {
            // Destroy is deferred, so an old display replaced by Toggle reaches OnDestroy after
            // the new one is active; the check keeps it from clearing the new one.
            if (active == this) active = null;
            if (material) Destroy(material);
        }
    }
}
