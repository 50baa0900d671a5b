/*
 * Shows at most one area marker at a time, keyed by a Guid: a ground ring of radius 30 around a
 * home point plus two vertical circles that together suggest a sphere. The static active field
 * holds the one live instance. Toggle replaces or removes it, Preview pins it open, Linger gives
 * it a 15 second deadline and Hide removes it. While the marker is alive, Update removes it on
 * expiry or when there is no local player, redraws the ground once a second and scales the line
 * widths by camera distance.
 */
using Fenvelor.Farming;
using System;
using UnityEngine;

namespace Fenvelor.General
{
    internal sealed class GeneralBoundary : MonoBehaviour
    {
        /// <summary>
        /// The single marker on screen, or null when there is none; every static method reads and
        /// replaces it.
        /// </summary>
        private static GeneralBoundary active;
        internal static readonly Color Color = GeneralSelection.Color;
        private Guid identity;
        private Vector3 home;
        private Material material;
        private float expires;
        private float nextGround;
        private BoundaryRing ground;
        private readonly LineRenderer[] meridians = new LineRenderer[2];

        internal static bool Shown(Guid identity)
        {
            // Unity's bool conversion makes a destroyed but not yet nulled instance count as
            // absent.
            return active && active.identity == identity;
        }

        internal static void Preview(Guid identity, Vector3 home)
        {
            // The second check is needed because Toggle creates nothing for an empty Guid or when
            // no shader is found.
            if (!Shown(identity)) Toggle(identity, home);
            if (active) active.expires = float.PositiveInfinity;
        }

        internal static void Toggle(Guid identity, Vector3 home)
        {
            // Captured before the old marker is destroyed, so toggling the identity already shown
            // hides it instead of recreating it.
            bool visible = Shown(identity);
            if (active)
            {
                Destroy(active.gameObject);
                active = null;
            }
            if (visible || identity == Guid.Empty) return;
            // Falls back to a second built-in shader; if neither exists no marker is shown.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (!shader) return;
            GameObject root = new GameObject("Fenvelor General home area");
            active = root.AddComponent<GeneralBoundary>();
            active.identity = identity;
            active.home = home;
            // Unscaled time, so pausing or changing the time scale does not shorten or stretch the
            // 15 second life.
            active.expires = Time.unscaledTime + 15f;
            active.material = new Material(shader) { color = Color.white };
            active.ground = new BoundaryRing(root.transform, active.material, "General home boundary", Color);
            // Multiplying by alpha 0.3 makes the two sphere circles fainter than the ground ring.
            for (int i = 0; i < 2; i++)
                active.meridians[i] = BoundaryRing.Line(
                    root.transform, active.material, "General sphere cue",
                    Color * new Color(1f, 1f, 1f, 0.3f), true);
            active.Draw();
        }

        private void Draw()
        {
            ground.Draw(home, 30f, true);
            foreach (LineRenderer line in meridians)
                line.positionCount = BoundaryRing.Samples(30f);
            for (int meridian = 0; meridian < meridians.Length; meridian++)
                for (int point = 0; point < meridians[meridian].positionCount; point++)
                {
                    // Each meridian is a full circle of radius 30 about home: meridian 0 lies in
                    // the X-Y plane and meridian 1 in the Y-Z plane. At a quarter turn, angle π/2,
                    // across is 0 and vertical is 30, giving home+(0,30,0) and home+(0,0,30).
                    float angle = Mathf.PI * 2f * point / meridians[meridian].positionCount;
                    float across = Mathf.Cos(angle) * 30f;
                    float vertical = Mathf.Sin(angle) * 30f;
                    meridians[meridian].SetPosition(point, home + (meridian == 0
                        ? new Vector3(across, vertical, 0f)
                        : new Vector3(0f, across, vertical)));
                }
            // Update calls Draw again once this time passes, so the ground outline is redrawn
            // about once per second.
            nextGround = Time.unscaledTime + 1f;
        }

        internal static void Linger(Guid identity)
        {
            // Min means Linger only ever brings the deadline closer: a pinned preview at infinity
            // drops to 15 seconds, while an earlier deadline is kept.
            if (Shown(identity)) active.expires = Mathf.Min(active.expires, Time.unscaledTime + 15f);
        }

        internal static void Hide(Guid identity)
        {
            if (Shown(identity))
            {
                Destroy(active.gameObject);
                active = null;
            }
        }

        private void Update()
        {
            // Destroying here runs OnDestroy, which clears active.
            if (!Player.m_localPlayer || Time.unscaledTime >= expires)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.unscaledTime >= nextGround) Draw();
            ground.Resize(home, 30f);
            Camera camera = Utils.GetMainCamera();
            // Without a camera the distance is 0, so the width falls back to whatever
            // BoundaryRing.Width gives at zero.
            float distance = camera ? Vector3.Distance(camera.transform.position, home) : 0f;
            foreach (LineRenderer line in meridians)
                line.widthMultiplier = BoundaryRing.Width(distance) * 0.65f;
        }

        private void OnDestroy()
        {
            // Toggle may already have stored a newer marker in active before this deferred destroy
            // runs, so the field is cleared only if it still points here.
            if (active == this) active = null;
            // The material was created in Toggle for this marker alone, so it is destroyed with
            // it.
            if (material) Destroy(material);
        }
    }
}
