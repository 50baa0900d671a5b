/*
 * Draws in-world guides and adjusts centre HUD messages. BoundaryRing owns line renderers for a
 * ring that follows the ground, with vertical ticks; Draw resamples the ring and Resize sets line
 * widths from camera distance. CenterMessageWrap patches MessageHud.ShowMessage with Harmony: a
 * prefix widens and wraps the centre text, and postfixes, Notice.Shown first, may lengthen the
 * newest centre cross-fade entry. ChestPickCue is a self-destroying component that, while its
 * selection callback holds, rescans nearby accessible containers once per second and outlines
 * their meshes through a camera command buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class BoundaryRing
{
    /// <summary>
    /// support is the wider, faint band behind stroke; points is reused across Draw calls while the
    /// sample count stays the same.
    /// </summary>
    private readonly LineRenderer stroke, support; private readonly LineRenderer[] ticks; private Vector3[] points;
    internal BoundaryRing(Transform parent, Material material, string name, Color color)
    {
        support = Line(parent, material, name + " support", new Color(.65f, 1f, .8f, .16f), true);
        stroke = Line(parent, material, name, color, true);
        // 24 ticks are spaced evenly around the ring, one every 15 degrees.
        ticks = new LineRenderer[24];
        for (int i = 0; i < ticks.Length; i++) ticks[i] = Line(parent, material, name + " tick", color, false);
    }
    /// <summary>
    /// About one sample per 0.45 units of circumference, e.g. radius 10 gives ceil(139.6) = 140;
    /// radius 5 gives 70, raised to 128; the 768 cap is reached near radius 55.
    /// </summary>
    internal static int Samples(float radius) { return Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * radius / .45f), 128, 768); }
    /// <summary>
    /// Width grows 0.004 per unit of distance, e.g. 20 units gives 0.30; it reaches the 0.48 cap at
    /// 65 units.
    /// </summary>
    internal static float Width(float distance) { return Mathf.Clamp(.22f + distance * .004f, .22f, .48f); }
    /// <summary>
    /// Loop closes the ring back to its first point; ticks pass false because each is an open
    /// two-point segment. Positions are in world space.
    /// </summary>
    internal static LineRenderer Line(Transform parent, Material material, string name, Color color, bool loop)
    {
        GameObject go = new(name); go.transform.SetParent(parent, false);
        LineRenderer line = go.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.startColor = color; line.endColor = color;
        line.useWorldSpace = true; line.loop = loop; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false; line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return line;
    }
    internal void Draw(Vector3 center, float radius, bool sphere)
    {
        // A radius of zero or less hides every renderer and returns before any sampling.
        bool show = radius > 0f; stroke.enabled = support.enabled = show; foreach (LineRenderer tick in ticks) tick.enabled = show; if (!show) return;
        // Reallocates only when the sample count changes, so a steady radius reuses the array.
        int count = Samples(radius); if (points == null || points.Length != count) points = new Vector3[count];
        for (int i = 0; i < count; i++) points[i] = GroundPoint(center, radius, i * 2f * Mathf.PI / count, sphere);
        stroke.positionCount = support.positionCount = count; stroke.SetPositions(points); support.SetPositions(points);
        for (int i = 0; i < ticks.Length; i++)
        {
            Vector3 point = GroundPoint(center, radius, i * 2f * Mathf.PI / ticks.Length, sphere);
            ticks[i].positionCount = 2; ticks[i].SetPosition(0, point); ticks[i].SetPosition(1, point + Vector3.up * .65f);
        }
        // Resize is also callable alone to rewiden the lines without resampling.
        Resize(center, radius);
    }
    internal void Resize(Vector3 center, float radius)
    {
        Camera camera = Utils.GetMainCamera();
        // Approximates distance to the ring's near edge as the camera's distance to the centre
        // minus the radius, e.g. 30 and 10 give 20. Without a camera the minimum width 0.22 is
        // used.
        float width = Width(camera ? Mathf.Abs(Vector3.Distance(camera.transform.position, center) - radius) : 0f);
        // support is drawn 2.4 times and ticks 0.7 times the stroke width.
        stroke.widthMultiplier = width; support.widthMultiplier = width * 2.4f;
        foreach (LineRenderer tick in ticks) tick.widthMultiplier = width * .7f;
    }
    /// <summary>
    /// In flat mode the ring point lies at the full radius horizontally. In sphere mode the
    /// horizontal distance is found where the ground meets the sphere of that radius.
    /// </summary>
    internal static Vector3 GroundPoint(Vector3 center, float radius, float angle, bool sphere)
    {
        Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        float extent = radius;
        if (sphere && ZoneSystem.instance)
        {   // Sample the slope at the sphere radius, keeping the ring on its true horizontal extent.
            float lower = 0f, upper = radius;
            // Ten halvings narrow the interval to radius / 1024.
            for (int i = 0; i < 10; i++)
            {
                float testRadius = (lower + upper) * .5f; Vector3 point = center + direction * testRadius;
                // If ground height is unavailable, the search falls back to the flat radius.
                if (!ZoneSystem.instance.GetGroundHeight(point, out float groundY)) { lower = upper = radius; break; }
                float rise = groundY - center.y;
                // E.g. radius 10, test distance 8 and ground 6 above the centre: 64 + 36 = 100,
                // which is within 100, so lower becomes 8.
                if (testRadius * testRadius + rise * rise <= radius * radius) lower = testRadius; else upper = testRadius;
            }
            extent = (lower + upper) * .5f;
        }
        Vector3 edge = center + direction * extent;
        // The point is then placed on the ground and lifted 0.18 so the line is not hidden in
        // terrain.
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(edge, out float height)) edge.y = height;
        return edge + Vector3.up * .18f;
    }
}

internal static class CenterMessageWrap
{
    /// <summary>
    /// MaxWidth caps the centre text width, WidthShare is the share of the parent width, and
    /// LingerSeconds is written into the cross-fade entry's time.
    /// </summary>
    internal const float MaxWidth = 1000f, WidthShare = .8f, LingerSeconds = 8f;
    private static HarmonyLib.Harmony harmony;
    internal static void Start()
    {
        // Both patches are applied inside one try, so a failure in either calls Stop and removes
        // whatever was already applied.
        try { harmony = new HarmonyLib.Harmony("com.calnotro.fenvelor.message.wrap"); harmony.Patch(HarmonyLib.AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage)), prefix: new HarmonyLib.HarmonyMethod(typeof(CenterMessageWrap), nameof(Fit)), postfix: new HarmonyLib.HarmonyMethod(typeof(CenterMessageWrap), nameof(Linger)));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage)), postfix: new HarmonyLib.HarmonyMethod(typeof(Notice), nameof(Notice.Shown)) { priority = HarmonyLib.Priority.First }); }
        catch (Exception e) { Stop(); Jotunn.Logger.LogError("Fenvelor centre message wrapping disabled: patch failed. " + e); }
    }
    internal static void Stop() { harmony?.UnpatchSelf(); harmony = null; }
    /// <summary>
    /// E.g. a 1920-wide parent gives 1536, capped to 1000; a 1000-wide parent gives 800.
    /// </summary>
    internal static float Width(float screen) { return Mathf.Min(MaxWidth, screen * WidthShare); }
    private static void Fit(MessageHud __instance, MessageHud.MessageType type)
    {
        if (type != MessageHud.MessageType.Center) return;
        // Width is taken from the text's parent rect, so the text is left as is when the text or
        // either rect is missing.
        TMPro.TMP_Text text = __instance.m_messageCenterText; if (!text || !(text.transform is RectTransform rect) || !(rect.parent is RectTransform screen)) return;
        text.textWrappingMode = TMPro.TextWrappingModes.Normal; rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width(screen.rect.width));
    }
    /// <summary>
    /// Postfix: runs only while FarmCommandWand.Saying is true, or when Notice (which runs first)
    /// found that this message closed the mod's windows. Only the newest cross-fade entry is
    /// changed, and only when it targets the centre text with alpha 0. The entry is a struct, so it
    /// is written back into the buffer.
    /// </summary>
    private static void Linger(MessageHud __instance, MessageHud.MessageType type)
    {
        if (type != MessageHud.MessageType.Center || !(FarmCommandWand.Saying || Notice.Lingering) || __instance._crossFadeTextBuffer is not { Count: > 0 } buffer) return;
        MessageHud.CrossFadeText cue = buffer[buffer.Count - 1];
        if (cue.text != __instance.m_messageCenterText || cue.alpha != 0f) return;
        cue.time = LingerSeconds; buffer[buffer.Count - 1] = cue;
    }
}

internal sealed class ChestPickCue : MonoBehaviour
{
    private readonly List<Renderer> renderers = new();
    private Func<bool> selecting;
    private Func<Predicate<ZDO>> candidates;
    private Vector3 center; private float reach; private Material mask, outline;
    private Camera camera; private UnityEngine.Rendering.CommandBuffer buffer; private float next;
    /// <summary>
    /// Returns null when headless or when either shader asset is missing, so callers must accept no
    /// cue. Each cue gets its own materials, tinted with the given colour at alpha 0.9.
    /// </summary>
    internal static ChestPickCue Show(string name, Color color, Vector3 center, float reach, Func<bool> selecting, Func<Predicate<ZDO>> candidates)
    {   // A headless server neither shows this client cue nor carries its client-only outline material.
        if (Jotunn.Managers.GUIManager.IsHeadless()) return null;
        Shader mask = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"), outline = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
        if (!mask || !outline) return null;
        ChestPickCue cue = new GameObject(name).AddComponent<ChestPickCue>();
        (cue.center, cue.reach, cue.selecting, cue.candidates) = (center, reach, selecting, candidates);
        cue.mask = new Material(mask); cue.outline = new Material(outline); cue.outline.SetColor("_Color", new Color(color.r, color.g, color.b, .9f));
        return cue;
    }
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        // Ends the cue when the player is missing or dead or selection has stopped; OnDestroy then
        // releases the buffer and materials.
        if (!player || player.IsDead() || !selecting()) { Destroy(gameObject); return; }
        Camera active = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        // When the active camera changes, the buffer is removed from the old camera and a new one
        // is attached to the new camera.
        if (camera != active) { Detach(); camera = active; if (camera) { buffer = new UnityEngine.Rendering.CommandBuffer { name = "Chest pick outlines" }; camera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer); } }
        if (Time.unscaledTime >= next)
        {
            // Rescans once per unscaled second; renderers is kept between scans so outlines are
            // still drawn every frame.
            next = Time.unscaledTime + 1f; renderers.Clear();
            // A null predicate, or a census that is not Ready, leaves the list empty.
            if (candidates() is Predicate<ZDO> accept && FarmCensus.Collect(center, reach, out List<ZDO> zdos) == FarmCensus.State.Ready) foreach (ZDO zdo in zdos)
            {
                // The limit counts renderers, not containers, so the last container added can take
                // the count past 256.
                if (renderers.Count >= 256) break;
                // A container is outlined only if it passes the predicate, is eligible, and grants
                // the player both container access and area access at its position.
                if (zdo != null && accept(zdo) && FarmRecoveryRecord.Instance<ZNetView>(zdo) is ZNetView view && view && view.GetComponent<Container>() is Container container && FarmStorage.Eligible(container) && container.CheckAccess(player.GetPlayerID()) && FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())) renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
            }
        }
        if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
    }
    /// <summary>
    /// Can be called more than once; every path leaves camera and buffer null.
    /// </summary>
    private void Detach() { if (camera && buffer != null) camera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer); buffer?.Release(); buffer = null; camera = null; }
    /// <summary>
    /// Destroys the material copies made in Show.
    /// </summary>
    private void OnDestroy() { Detach(); if (mask) Destroy(mask); if (outline) Destroy(outline); }
}
