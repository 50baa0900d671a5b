using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class BlenderPiece
{
    private const string Root = "assets/fenvelor/blender/";
    internal readonly string Label, Resource, Model, Icon, Visual;
    internal readonly (string material, Color glow)[] Lit;
    internal BlenderPiece(string label, string resource, string path, string visual, params (string material, Color glow)[] lit)
    { Label = label; Resource = resource; Model = Root + path + ".prefab"; Icon = Root + path + "icon.png"; Visual = visual; Lit = lit; }
}

internal static class BlenderPieceVisual
{
    internal static readonly Color RuneGlow = new(1.694f, 0.576f, 0.0407f, 1f);
    internal static readonly Color CrystalGlow = new(1.694f, 0.4913f, 0.0305f, 1f);
    internal static readonly Color CrystalShadeGlow = new(0.638f, 0.185f, 0.0115f, 1f);
    private static readonly (string material, Color glow)[] MiningCrystals =
    {
        ("MiningUpgradeCrystal", CrystalGlow),
        ("MiningUpgradeCrystalShade", CrystalShadeGlow)
    };
    internal static readonly BlenderPiece MiningPost = new("Mining post", "Fenvelor.Art.MiningPostV002", "miningpostv002/miningpostv002", "MiningPostVisual");
    internal static readonly BlenderPiece MiningLodge = new("Mining lodge", "Fenvelor.Art.MiningUpgradesV002", "miningupgradesv002/mininglodgev002", "MiningLodgeVisual", MiningCrystals);
    internal static readonly BlenderPiece MiningBeacon = new("Mining beacon", "Fenvelor.Art.MiningUpgradesV002", "miningupgradesv002/miningbeaconv002", "MiningBeaconVisual", MiningCrystals);
    internal static readonly BlenderPiece TreePost = new("Tree post", "Fenvelor.Art.TreeShrineV003", "treepostv003/treepostv003", "FarmPostVisual");
    internal static readonly BlenderPiece TreeGrowthRune = new("Tree growth rune", "Fenvelor.Art.TreeRunesV002", "treeupgradesv002/treegrowthrunev002", "TreeGrowthRuneVisual");
    internal static readonly BlenderPiece TreeCompanionRune = new("Tree companion rune", "Fenvelor.Art.TreeRunesV002", "treeupgradesv002/treecompanionrunev002", "TreeCompanionRuneVisual");
    internal static readonly BlenderPiece CropPost = new("Crop post", "Fenvelor.Art.CropPostV002", "croppostv002/croppostv002", "FarmPostVisual");
    internal static readonly BlenderPiece CropGrowthRune = new("Crop growth rune", "Fenvelor.Art.CropRunesV002", "cropupgradesv002/cropgrowthrunev002", "CropGrowthRuneVisual");
    internal static readonly BlenderPiece CropCompanionRune = new("Crop companion rune", "Fenvelor.Art.CropRunesV002", "cropupgradesv002/cropcompanionrunev002", "CropCompanionRuneVisual");
    internal static readonly BlenderPiece FarmHarvestRune = new("Taming rune", "Fenvelor.Art.FarmTamingRuneV002", "farmtamingrunev002/farmharvestrunev002", "HarvestRuneVisual");
    internal static readonly BlenderPiece FarmWindChime = new("Wind chime", "Fenvelor.Art.FarmWindChimeV004", "farmwindchimev004/farmwindchimev004", "WindChimeVisual");
    internal static readonly BlenderPiece FarmCompanionRune = new("Companion rune", "Fenvelor.Art.FarmCompanionRuneV003", "farmcompanionrunev003/farmcompanionrunev003", "CompanionRuneVisual");
    internal static readonly BlenderPiece HaulerPost = new("Hauler post", "Fenvelor.Art.HaulerShrineV005", "haulerpostv005/haulerpostv005", "HaulerPostVisual");
    internal static readonly BlenderPiece HaulerRelay = new("Hauler relay", "Fenvelor.Art.HaulerRelayV004", "haulerrelayv004/haulerrelayv004", "HaulerRelayVisual");
    internal static readonly BlenderPiece HaulerCargoRune = new("Hauler cargo rune", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulercargorunev005", "HaulerCargoRuneVisual");
    internal static readonly BlenderPiece HaulerWindChime = new("Hauler wind chime", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulerwindchimev005", "HaulerWindChimeVisual");
    internal static readonly BlenderPiece HaulerCompanionRune = new("Hauler companion rune", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulercompanionrunev005", "HaulerCompanionRuneVisual");
    internal static readonly BlenderPiece GeneralActionRune = new("General action rune", "Fenvelor.Art.GeneralRunesV002", "generalupgradesv002/generalactionrunev002", "GeneralActionRuneVisual");
    internal static readonly BlenderPiece GeneralWindChime = new("General wind chime", "Fenvelor.Art.GeneralRunesV002", "generalupgradesv002/generalwindchimev002", "GeneralWindChimeVisual");
    internal static readonly BlenderPiece GeneralCompanionRune = new("General companion rune", "Fenvelor.Art.GeneralRunesV002", "generalupgradesv002/generalcompanionrunev002", "GeneralCompanionRuneVisual");
    internal static readonly BlenderPiece SerpentDepot = new("Serpent depot", "Fenvelor.Art.SerpentDepotV003", "serpentdepotv003/serpentdepotv003", "SerpentDepotVisual");
    internal static readonly BlenderPiece FeedingTrough = new("Feeding trough", "Fenvelor.Art.FeedingTroughV002", "feedingtroughv002/feedingtroughv002", "FeedingTroughVisual");
    internal static readonly BlenderPiece CommandWand = new("Command wand", "Fenvelor.Art.CommandWand", "commandwandv002/commandwandv002", "CommandWandVisual");
    internal static readonly BlenderPiece TreeHarvestRune = new("Tree harvest rune", "Fenvelor.Art.TreeHarvestRune", "treeharvestrunev001/treeharvestrunev001", "TreeHarvestRuneVisual");
    internal static readonly BlenderPiece SpectralWard = new("Spectral ward", "Fenvelor.Art.SpectralWardV003", "spectralwardv003/spectralwardv003", "SpectralWardVisual",
        ("SpectralWard3AmberRuneInlay", RuneGlow));
    internal static readonly BlenderPiece FarmOffering = new("Herdwarden summoning stone", "Fenvelor.Art.FarmOffering", "farmofferingv002/farmofferingv002", "attach");
    internal static readonly BlenderPiece CropOffering = new("Seedsower summoning stone", "Fenvelor.Art.PlantOfferings", "plantofferingsv001/cropofferingv001", "attach");
    internal static readonly BlenderPiece TreeOffering = new("Grovetender summoning stone", "Fenvelor.Art.PlantOfferings", "plantofferingsv001/treeofferingv001", "attach");
    internal static readonly BlenderPiece HaulerOffering = new("Haulwright summoning stone", "Fenvelor.Art.WorkerOfferings", "workerofferingsv001/haulerofferingv001", "attach");
    internal static readonly BlenderPiece GeneralOffering = new("Runekeeper summoning stone", "Fenvelor.Art.WorkerOfferings", "workerofferingsv001/generalofferingv001", "attach");
    internal static readonly BlenderPiece MiningOffering = new("Orebringer summoning stone", "Fenvelor.Art.WorkerOfferings", "workerofferingsv001/miningofferingv001", "attach");
    internal static readonly BlenderPiece FieldRune = new("Field rune", "Fenvelor.Art.FieldRuneV003", "fieldrunev003/fieldrunev003", "attach");
    internal static readonly BlenderPiece RenewalRune = new("Rune of Renewal", "Fenvelor.Art.RenewalRuneV001", "renewalrunev001/renewalrunev001", "attach");
    internal static readonly BlenderPiece LightningRune = new("Lightning rune", "Fenvelor.Art.LightningRuneV003", "lightningrunev003/lightningrunev003", "attach");
    internal static readonly BlenderPiece SerpentCache = new("Serpent cargo cache", "Fenvelor.Art.SerpentCache", "serpentcachev001/serpentcachev001", "Runic floating cargo coffer");
    internal static readonly BlenderPiece Deephold = new("Deephold", "Fenvelor.Art.DeepholdV002", "deepholdv002/deepholdv002", "DeepholdVisual");
    internal static readonly BlenderPiece SilverdeepStone = new("Silverdeep Stone", "Fenvelor.Art.DeepholdUpgradesV002", "deepholdupgradesv002/silverdeepstonev002", "SilverdeepStoneVisual");
    internal static readonly BlenderPiece TarflamePillar = new("Tarflame Pillar", "Fenvelor.Art.DeepholdUpgradesV002", "deepholdupgradesv002/tarflamepillarv002", "TarflamePillarVisual");
    internal static readonly BlenderPiece SvelgrFrame = new("Svelgr Frame", "Fenvelor.Art.SvelgrFrameV003R08", "svelgrframev003r08/svelgrframev003r08", "SvelgrFrameVisual");
    internal static readonly BlenderPiece ReevesBoard = new("Reeve's board", "Fenvelor.Art.ReevesBoardV001", "reevesboardv001/reevesboardv001", "ReevesBoardVisual");
    internal static readonly BlenderPiece SkaldLectern = new("Skald's lectern", "Fenvelor.Art.SkaldLecternV001", "skaldlecternv001/skaldlecternv001", "SkaldLecternVisual");
    internal static readonly BlenderPiece[] DeepholdUpgrades = { SilverdeepStone, TarflamePillar, SvelgrFrame };
    internal static readonly BlenderPiece[] FarmUpgrades = { FarmHarvestRune, FarmWindChime, FarmCompanionRune };
    internal static readonly BlenderPiece[] HaulerUpgrades = { HaulerCargoRune, HaulerWindChime, HaulerCompanionRune };
    internal static readonly BlenderPiece[] GeneralUpgrades = { GeneralActionRune, GeneralWindChime, GeneralCompanionRune };
    internal static readonly BlenderPiece[] All = { MiningPost, MiningLodge, MiningBeacon,
        TreePost, TreeGrowthRune, TreeCompanionRune, CropPost, CropGrowthRune, CropCompanionRune,
        FarmHarvestRune, FarmWindChime, FarmCompanionRune, HaulerPost, HaulerRelay,
        HaulerCargoRune, HaulerWindChime, HaulerCompanionRune, GeneralActionRune,
        GeneralWindChime, GeneralCompanionRune, SerpentDepot, FeedingTrough };
    internal static BlenderPiece StarFood(int food, string prefab)
    {
        // food / 3 picks the family, so food 0–2 is Boar, 3–5 Wolf, 6–8 Lox and 9–11 Deer; e.g.
        // food 4 gives "Wolf". Any value outside 0–11 throws IndexOutOfRangeException. The stage
        // name is the prefab name without its "Fenvelor_" prefix and also forms the asset path.
        string family = new[] { "Boar", "Wolf", "Lox", "Deer" }[food / 3], stage = prefab.Replace("Fenvelor_", "");
        return new BlenderPiece(stage, "Fenvelor.Art." + family + "Foods", family.ToLowerInvariant() + "foodsv001/" + stage.ToLowerInvariant() + "v001", "attach");
    }
    internal static BlenderPiece Plant(string family, string slot, string visual)
    { return new(family + " " + slot, "Fenvelor.Art." + family + "Plants", family.ToLowerInvariant() + "plantsv001/" + (family + slot).ToLowerInvariant() + "v001", visual); }
    /// <summary>
    /// Role 1 maps to crop runes and role 0 indexes GeneralUpgrades, so kind must be 0–2 there. Any
    /// other role maps to tree runes. For the crop and tree roles, any non-zero kind gives the
    /// companion rune.
    /// </summary>
    internal static BlenderPiece WorkerUpgrade(int role, int kind)
    { return role switch { 1 => kind == 0 ? CropGrowthRune : CropCompanionRune, 0 => GeneralUpgrades[kind], _ => kind == 0 ? TreeGrowthRune : TreeCompanionRune }; }

    /// <summary>
    /// Replaces the base prefab's visuals and colliders with the embedded model and sets the build
    /// icon. Both checks run before anything is destroyed, so incomplete artwork or a base missing
    /// WearNTear or Piece throws and leaves the prefab untouched.
    /// </summary>
    internal static void Install(GameObject prefab, BlenderPiece piece)
    {
        GameObject source = EmbeddedArt.Asset<GameObject>(piece.Resource, piece.Model);
        Sprite icon = EmbeddedArt.Asset<Sprite>(piece.Resource, piece.Icon);
        // The imported model must bring its own renderers and box colliders, because every
        // renderer and collider on the base is removed below.
        if (source.GetComponentsInChildren<Renderer>(true).Length == 0 || source.GetComponentsInChildren<BoxCollider>(true).Length == 0)
            throw new InvalidOperationException(piece.Label + " artwork is incomplete.");
        WearNTear worn = prefab.GetComponent<WearNTear>(); Piece buildHammer = prefab.GetComponent<Piece>();
        if (!worn || !buildHammer) throw new InvalidOperationException(piece.Label + " base lacks piece/damage components.");
        // Stripping must finish before the new model is instantiated. Otherwise these loops would
        // also destroy the new model's renderers and colliders. LOD groups go first so none keeps
        // pointing at destroyed renderers.
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
        foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mesh);
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        GameObject visual = UnityEngine.Object.Instantiate(source, prefab.transform, false); visual.name = piece.Visual;
        // Child layers are copied from the prefab so the new colliders and renderers take part in
        // the same raycasts and culling as the base did.
        foreach (Transform part in visual.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = prefab.layer;
        // This edits sharedMaterials, so the emission colour lands on the loaded material and
        // applies to every instance that uses it. Materials are matched by exact name, and a null
        // slot is skipped.
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) foreach (Material material in renderer.sharedMaterials)
            foreach (var (name, glow) in piece.Lit) if (material && material.name == name) material.SetColor("_EmissionColor", glow);
        // Every damage state points at the same model, so wear never switches to a base state
        // object that no longer exists.
        worn.m_new = worn.m_worn = worn.m_broken = visual;
        // Wet and snow variants are cleared because no matching objects exist on the new model.
        worn.m_wet = worn.m_snow = worn.m_snowWorn = worn.m_snowBroken = null;
        worn.m_fragmentRoots = new[] { visual };
        buildHammer.m_icon = icon;
        // One FarmShrineMotion is added if any direct child is named "Fragment ...". The break
        // stops a second one being added.
        foreach (Transform child in visual.transform)
            if (child.name.StartsWith("Fragment ", System.StringComparison.Ordinal)) { visual.AddComponent<FarmShrineMotion>(); break; }
        // Each direct child named "Spin ..." gets its own SpinMotion. Only first-level children
        // are checked.
        foreach (Transform child in visual.transform) if (child.name.StartsWith("Spin ", System.StringComparison.Ordinal))
            child.gameObject.AddComponent<SpinMotion>();
        Jotunn.Logger.LogInfo("Fenvelor " + piece.Label + " model installed.");
    }
}

internal sealed class BoundaryRing
{
    private readonly LineRenderer stroke, support; private readonly LineRenderer[] ticks; private Vector3[] points;
    internal BoundaryRing(Transform parent, Material material, string name, Color color)
    {
        support = Line(parent, material, name + " support", new Color(.65f, 1f, .8f, .16f), true);
        stroke = Line(parent, material, name, color, true);
        ticks = new LineRenderer[24];
        for (int i = 0; i < ticks.Length; i++) ticks[i] = Line(parent, material, name + " tick", color, false);
    }
    /// <summary>
    /// Aims for about one point every 0.45 m of circumference, clamped to 128–768. Example: radius
    /// 10 gives 2π·10/0.45 ≈ 139.6, which rounds up to 140 points.
    /// </summary>
    internal static int Samples(float radius) { return Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * radius / .45f), 128, 768); }
    /// <summary>
    /// Lines thicken with camera distance so they stay visible. Example: distance 50 gives 0.22 +
    /// 0.2 = 0.42. The 0.48 cap is reached at distance 65.
    /// </summary>
    internal static float Width(float distance) { return Mathf.Clamp(.22f + distance * .004f, .22f, .48f); }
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
        // A radius of zero or less hides the stroke, support and all ticks instead of drawing a
        // degenerate ring.
        bool show = radius > 0f; stroke.enabled = support.enabled = show; foreach (LineRenderer tick in ticks) tick.enabled = show; if (!show) return;
        // The point array is reused while the sample count stays the same, so repeated draws at
        // one radius allocate nothing.
        int count = Samples(radius); if (points == null || points.Length != count) points = new Vector3[count];
        for (int i = 0; i < count; i++) points[i] = GroundPoint(center, radius, i * 2f * Mathf.PI / count, sphere);
        stroke.positionCount = support.positionCount = count; stroke.SetPositions(points); support.SetPositions(points);
        // The 24 ticks are spaced evenly at 15° and rise 0.65 m from the ground point.
        for (int i = 0; i < ticks.Length; i++)
        {
            Vector3 point = GroundPoint(center, radius, i * 2f * Mathf.PI / ticks.Length, sphere);
            ticks[i].positionCount = 2; ticks[i].SetPosition(0, point); ticks[i].SetPosition(1, point + Vector3.up * .65f);
        }
        Resize(center, radius);
    }
    internal void Resize(Vector3 center, float radius)
    {
        Camera camera = Utils.GetMainCamera();
        // The distance used is to the nearest edge of the ring, not its centre. With no camera,
        // the minimum width is used.
        float width = Width(camera ? Mathf.Abs(Vector3.Distance(camera.transform.position, center) - radius) : 0f);
        stroke.widthMultiplier = width; support.widthMultiplier = width * 2.4f;
        foreach (LineRenderer tick in ticks) tick.widthMultiplier = width * .7f;
    }
    /// <summary>
    /// Returns a ring point lifted 0.18 m above the ground so the line does not sink into the
    /// terrain.
    /// </summary>
    internal static Vector3 GroundPoint(Vector3 center, float radius, float angle, bool sphere)
    {
        Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        float extent = radius;
        if (sphere && ZoneSystem.instance)
        {   // Sample the slope at the sphere radius, keeping the ring on its true horizontal extent.
            // Bisects for the horizontal distance where the ground surface meets the sphere. Ten
            // halvings narrow the answer to radius/1024. The test keeps a point inside when
            // horizontal² + rise² ≤ radius².
            float lower = 0f, upper = radius;
            for (int i = 0; i < 10; i++)
            {
                float testRadius = (lower + upper) * .5f; Vector3 point = center + direction * testRadius;
                // If ground height cannot be read, the search stops and the plain radius is used.
                if (!ZoneSystem.instance.GetGroundHeight(point, out float groundY)) { lower = upper = radius; break; }
                float rise = groundY - center.y;
                if (testRadius * testRadius + rise * rise <= radius * radius) lower = testRadius; else upper = testRadius;
            }
            extent = (lower + upper) * .5f;
        }
        Vector3 edge = center + direction * extent;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(edge, out float height)) edge.y = height;
        return edge + Vector3.up * .18f;
    }
}

internal static class CenterMessageWrap
{
    /// <summary>
    /// MaxWidth and WidthShare are in the screen rect's units. LingerSeconds is the time given to a
    /// lingering centre notice.
    /// </summary>
    internal const float MaxWidth = 1000f, WidthShare = .8f, LingerSeconds = 8f;
    private static HarmonyLib.Harmony harmony;
    internal static void Start()
    {
        // A separate Harmony id lets Stop unpatch only this hook. If patching fails, any partial
        // patch is removed and the game keeps its normal notices.
        try { harmony = new HarmonyLib.Harmony("com.calnotro.fenvelor.message.wrap"); harmony.Patch(HarmonyLib.AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage)), prefix: new HarmonyLib.HarmonyMethod(typeof(CenterMessageWrap), nameof(Fit)), postfix: new HarmonyLib.HarmonyMethod(typeof(CenterMessageWrap), nameof(Linger))); }
        catch (Exception e) { Stop(); Jotunn.Logger.LogError("Fenvelor centre message wrapping disabled: patch failed. " + e); }
    }
    internal static void Stop() { harmony?.UnpatchSelf(); harmony = null; }
    /// <summary>
    /// Example: a 1920-wide screen gives min(1000, 1536) = 1000, and a 1000-wide screen gives 800.
    /// </summary>
    internal static float Width(float screen) { return Mathf.Min(MaxWidth, screen * WidthShare); }
    /// <summary>
    /// Prefix: turns on wrapping and widens the centre text before the message is shown. It does
    /// nothing if the text or its RectTransform parent is missing.
    /// </summary>
    private static void Fit(MessageHud __instance, MessageHud.MessageType type)
    {
        if (type != MessageHud.MessageType.Center) return;
        TMPro.TMP_Text text = __instance.m_messageCenterText; if (!text || !(text.transform is RectTransform rect) || !(rect.parent is RectTransform screen)) return;
        text.textWrappingMode = TMPro.TextWrappingModes.Normal; rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width(screen.rect.width));
    }
    /// <summary>
    /// Postfix: runs only while FarmCommandWand.Saying is true. Only the newest cross-fade entry is
    /// changed, and only when it targets the centre text with alpha 0. The entry is a struct, so it
    /// is written back into the buffer.
    /// </summary>
    private static void Linger(MessageHud __instance, MessageHud.MessageType type)
    {
        if (type != MessageHud.MessageType.Center || !FarmCommandWand.Saying || __instance._crossFadeTextBuffer is not { Count: > 0 } buffer) return;
        MessageHud.CrossFadeText cue = buffer[buffer.Count - 1];
        if (cue.text != __instance.m_messageCenterText || cue.alpha != 0f) return;
        cue.time = LingerSeconds; buffer[buffer.Count - 1] = cue;
    }
}

/// <summary>
/// Outlines nearby eligible chests through a camera command buffer while the selecting callback
/// returns true. The object destroys itself once it returns false or the player is gone or dead.
/// </summary>
internal sealed class ChestPickCue : MonoBehaviour
{
    private readonly List<Renderer> renderers = new();
    private Func<bool> selecting;
    private Func<Predicate<ZDO>> candidates;
    private Vector3 center; private float reach; private Material mask, outline;
    private Camera camera; private UnityEngine.Rendering.CommandBuffer buffer; private float next;
    internal static ChestPickCue Show(string name, Color color, Vector3 center, float reach, Func<bool> selecting, Func<Predicate<ZDO>> candidates)
    {   // A headless server neither shows this client cue nor carries its client-only outline material.
        // Returns null on a headless server or when either shader fails to load. Callers must
        // handle a null cue.
        if (Jotunn.Managers.GUIManager.IsHeadless()) return null;
        Shader mask = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"), outline = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
        if (!mask || !outline) return null;
        ChestPickCue cue = new GameObject(name).AddComponent<ChestPickCue>();
        (cue.center, cue.reach, cue.selecting, cue.candidates) = (center, reach, selecting, candidates);
        // Material copies are owned by this cue and destroyed in OnDestroy.
        cue.mask = new Material(mask); cue.outline = new Material(outline); cue.outline.SetColor("_Color", new Color(color.r, color.g, color.b, .9f));
        return cue;
    }
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || !selecting()) { Destroy(gameObject); return; }
        Camera active = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
        // When the active camera changes, the buffer is moved to the new camera so no stale camera
        // keeps drawing outlines.
        if (camera != active) { Detach(); camera = active; if (camera) { buffer = new UnityEngine.Rendering.CommandBuffer { name = "Chest pick outlines" }; camera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer); } }
        if (Time.unscaledTime >= next)
        {
            // Chests are rescanned once per second on unscaled time, so the scan still runs while
            // time is scaled. Between scans, the last renderer list is redrawn every frame.
            next = Time.unscaledTime + 1f; renderers.Clear();
            if (candidates() is Predicate<ZDO> accept && FarmCensus.Collect(center, reach, out List<ZDO> zdos) == FarmCensus.Empty.Ok) foreach (ZDO zdo in zdos)
            {
                // Matching stops once 256 renderers have been gathered. This check runs once per
                // ZDO, so the last object can push the list past 256.
                if (renderers.Count >= 256) break;
                // A chest is outlined only if it passes the predicate, storage eligibility,
                // container access and the settings-network access check at its position.
                if (zdo != null && accept(zdo) && FarmRecoveryRecord.Instance<ZNetView>(zdo) is ZNetView view && view && view.GetComponent<Container>() is Container container && FarmStorage.Eligible(container) && container.CheckAccess(player.GetPlayerID()) && FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())) renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
            }
        }
        if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
    }
    /// <summary>
    /// Removes the buffer from its camera before releasing it, and clears both fields so a later
    /// camera change attaches a fresh buffer.
    /// </summary>
    private void Detach() { if (camera && buffer != null) camera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterEverything, buffer); buffer?.Release(); buffer = null; camera = null; }
    private void OnDestroy() { Detach(); if (mask) Destroy(mask); if (outline) Destroy(outline); }
}
