/*
 * On graphics APIs other than Direct3D 11 and 12, Start launches a coroutine that regularly finds
 * each loaded material whose shader name has the mod's prefix and switches it to a built-in
 * shader. Move gives each material one of three treatments. The depth shader becomes a fully
 * transparent sprite material. The glow shader becomes a sprite material tinted white, or by its
 * normalized limb color. Any other shader becomes a legacy diffuse material, and its color absorbs
 * the emission if it has no texture. The color helpers are pure functions of their arguments.
 */
using System.Collections;
using System.Linq;
using Jotunn;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Fenvelor's shaders are built for Direct3D only. On other graphics APIs their
    /// materials are moved to plain built-in shaders.
    /// </summary>
    internal static class ShaderFallback
    {
        private const string Ours = "Fenvelor/";
        private const float SweepSeconds = 2f;

        /// <summary>
        /// Evaluated on every read from the current graphics device.
        /// </summary>
        internal static bool Active => Unsupported(SystemInfo.graphicsDeviceType);

        /// <summary>Direct3D 11 and 12 keep the authored shaders; every other API except the
        /// null device gets the plain materials.</summary>
        internal static bool Unsupported(GraphicsDeviceType device)
        {
            switch (device)
            {
                case GraphicsDeviceType.Direct3D11:
                case GraphicsDeviceType.Direct3D12:
                    return false;
                default:
                    // The null device is excluded, so it never starts the sweep.
                    return device != GraphicsDeviceType.Null;
            }
        }

        internal static bool Hidden(string shader) => shader == "Fenvelor/Spirit depth";

        internal static bool Glow(string shader) => shader == "Fenvelor/Void glow";

        /// <summary>Scales the limb color so that its brightest channel becomes 1.</summary>
        internal static Color StarBody(Vector4 limb)
        {
            // Worked example: limb (2, 1, 0.5) gives max 2 and color (1, 0.5, 0.25, 1). The 0.01
            // floor prevents division by zero; all-zero limbs give black.
            float max = Mathf.Max(limb.x, Mathf.Max(limb.y, Mathf.Max(limb.z, 0.01f)));
            return new Color(limb.x / max, limb.y / max, limb.z / max, 1f);
        }

        /// <summary>Textured materials keep their color; untextured ones add their emission
        /// to it.</summary>
        internal static Color PlainColor(Color color, Color emission, bool textured)
            => textured ? color : new Color(
                Mathf.Clamp01(color.r + emission.r),
                Mathf.Clamp01(color.g + emission.g),
                Mathf.Clamp01(color.b + emission.b),
                1f);

        internal static void Start(MonoBehaviour host)
        {
            // Does nothing on supported devices, so no coroutine runs there.
            if (!Active) return;
            // A sweep every two seconds moves any of our materials to the plain shaders.
            Jotunn.Logger.LogWarning($"Fenvelor's shaders are Direct3D only; using plain materials under {SystemInfo.graphicsDeviceType}.");
            host.StartCoroutine(Sweep());
        }

        private static IEnumerator Sweep()
        {
            // Realtime waits are unaffected by Time.timeScale, so the sweep keeps running while
            // the game is paused.
            var wait = new WaitForSecondsRealtime(SweepSeconds);
            var ours = new System.Collections.Generic.Dictionary<Shader, bool>();
            Shader plain = null, clear = null;
            int moved = 0;
            while (true)
            {
                // Retried on each pass until both built-in shaders are found; no material changes
                // until then.
                if (!plain) plain = Shader.Find("Legacy Shaders/Diffuse")
                    ?? Shader.Find("Legacy Shaders/VertexLit");
                if (!clear) clear = Shader.Find("Sprites/Default");
                if (plain && clear)
                {
                    int before = moved;
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                    {
                        Shader shader = material ? material.shader : null;
                        if (!shader) continue;
                        // Caches the prefix test per shader. A moved material now points at a
                        // built-in shader, so later sweeps skip it.
                        if (!ours.TryGetValue(shader, out bool isOurs))
                            ours[shader] = isOurs = shader.name.StartsWith(Ours);
                        if (!isOurs) continue;
                        Move(material, shader.name, plain, clear);
                        moved++;
                    }
                    // moved counts across all sweeps, so a log line appears only on sweeps that
                    // moved something; for example, 3 then 0 gives a single log.
                    if (moved != before)
                        Jotunn.Logger.LogInfo($"Plain materials in use: {moved} (sweep {clock.Elapsed.TotalMilliseconds:0.0} ms).");
                }
                yield return wait;
            }
        }

        private static void Move(Material material, string shader, Shader plain, Shader clear)
        {
            if (Hidden(shader))
            {
                material.shader = clear;
                // A queue of -1 makes the material use the new shader's own queue.
                material.renderQueue = -1;
                material.color = Color.clear;
                return;
            }
            if (Glow(shader))
            {
                // A limb glow (_Limb.y > 0.5) takes its normalized limb color on a white
                // texture; other glows stay white. The render queue is kept.
                var limb = material.HasProperty("_Limb") && material.GetVector("_Limb").y > 0.5f;
                Color color = limb ? StarBody(material.GetVector("_LimbColor")) : Color.white;
                if (limb) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                // Read before the shader swap and written back after it, so the glow keeps its
                // original draw order.
                int queue = material.renderQueue;
                material.shader = clear;
                material.renderQueue = queue;
                material.color = color;
                return;
            }
            var color2 = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            Color emission = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.black;
            // Unity's bool conversion treats a missing or destroyed texture as untextured, so the
            // emission gets added.
            bool textured = material.HasProperty("_MainTex") && (bool)material.GetTexture("_MainTex");
            material.shader = plain;
            material.renderQueue = -1;
            material.color = PlainColor(color2, emission, textured);
        }
    }
}
