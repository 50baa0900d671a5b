/*
 * Describes each piece's artwork as a BlenderPiece (label, embedded resource, model and icon
 * paths, child name and glowing materials) and keeps a static catalog of them. Helpers build
 * entries for food stages and plants, or pick a worker upgrade by role. Install takes a game
 * prefab that already has WearNTear and Piece components, strips its own renderers, meshes, LOD
 * groups and colliders, and puts an instance of the artwork in their place. It then points every
 * wear state and the break fragments at that one instance, sets the build icon, and adds motion
 * components to children whose names start with "Fragment " or "Spin ".
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// Immutable description of one artwork. Model and Icon are built by plain concatenation under
/// Root, so path "miningpostv002/miningpostv002" gives
/// "assets/fenvelor/blender/miningpostv002/miningpostv002.prefab" and
/// ".../miningpostv002/miningpostv002icon.png", with no separator before "icon.png".
/// </summary>
internal sealed class BlenderPiece
{
    private const string Root = "assets/fenvelor/blender/";
    /// <summary>
    /// Resource names the embedded art bundle passed to EmbeddedArt.Asset, and Visual becomes the
    /// name of the artwork child created under the prefab.
    /// </summary>
    internal readonly string Label, Resource, Model, Icon, Visual;
    /// <summary>
    /// Pairs of material name and emission colour. Install matches each name exactly against the
    /// artwork's shared materials, and an empty array leaves every material as it is.
    /// </summary>
    internal readonly (string material, Color glow)[] Lit;
    internal BlenderPiece(string label, string resource, string path, string visual, params (string material, Color glow)[] lit)
    { Label = label; Resource = resource; Model = Root + path + ".prefab"; Icon = Root + path + "icon.png"; Visual = visual; Lit = lit; }
}

/// <summary>
/// Static catalog of the artworks. Several pieces share one resource bundle and differ only by
/// path, such as the three hauler upgrades in Fenvelor.Art.HaulerRunesV005.
/// </summary>
internal static class BlenderPieceVisual
{
    /// <summary>
    /// Emission colours used in Lit lists. RuneGlow lights the spectral ward inlay, and the two
    /// crystal colours light the crystals of the mining lodge and the mining beacon.
    /// </summary>
    internal static readonly Color RuneGlow = new(1.694f, 0.576f, 0.0407f, 1f);
    internal static readonly Color CrystalGlow = new(1.694f, 0.4913f, 0.0305f, 1f);
    internal static readonly Color CrystalShadeGlow = new(0.638f, 0.185f, 0.0115f, 1f);
    /// <summary>
    /// Shared by the mining lodge and the mining beacon, so both light the same two crystal
    /// materials.
    /// </summary>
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
    /// <summary>
    /// The summoning stones and the field, renewal and lightning runes name their artwork child
    /// "attach", as do the entries made by StarFood.
    /// </summary>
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
    /// <summary>
    /// Upgrade groups indexed by kind 0 to 2; WorkerUpgrade reads GeneralUpgrades by that index.
    /// </summary>
    internal static readonly BlenderPiece[] DeepholdUpgrades = { SilverdeepStone, TarflamePillar, SvelgrFrame };
    internal static readonly BlenderPiece[] FarmUpgrades = { FarmHarvestRune, FarmWindChime, FarmCompanionRune };
    internal static readonly BlenderPiece[] HaulerUpgrades = { HaulerCargoRune, HaulerWindChime, HaulerCompanionRune };
    internal static readonly BlenderPiece[] GeneralUpgrades = { GeneralActionRune, GeneralWindChime, GeneralCompanionRune };
    /// <summary>
    /// Holds 22 of the pieces declared above, ending with FeedingTrough. The command wand, tree
    /// harvest rune, spectral ward, summoning stones, field, renewal and lightning runes, serpent
    /// cache, Deephold group, reeve's board and skald's lectern are not in it.
    /// </summary>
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
        // For food 4 with prefab "Fenvelor_Pup", this gives label "Pup", resource
        // "Fenvelor.Art.WolfFoods" and path "wolffoodsv001/pupv001".
        return new BlenderPiece(stage, "Fenvelor.Art." + family + "Foods", family.ToLowerInvariant() + "foodsv001/" + stage.ToLowerInvariant() + "v001", "attach");
    }
    /// <summary>
    /// The label joins family and slot with a space, but the path joins them without one. Family
    /// "Barley" with slot "Sprout" gives label "Barley Sprout", resource
    /// "Fenvelor.Art.BarleyPlants" and path "barleyplantsv001/barleysproutv001".
    /// </summary>
    internal static BlenderPiece Plant(string family, string slot, string visual)
    { return new(family + " " + slot, "Fenvelor.Art." + family + "Plants", family.ToLowerInvariant() + "plantsv001/" + (family + slot).ToLowerInvariant() + "v001", visual); }
    /// <summary>
    /// Role 1 picks the crop runes, and role 0 indexes GeneralUpgrades, so kind must be 0 to 2 or
    /// it throws. Every other role picks the tree runes. For crop and tree, kind 0 is the growth
    /// rune and any other kind is the companion rune.
    /// </summary>
    internal static BlenderPiece WorkerUpgrade(int role, int kind)
    { return role switch { 1 => kind == 0 ? CropGrowthRune : CropCompanionRune, 0 => GeneralUpgrades[kind], _ => kind == 0 ? TreeGrowthRune : TreeCompanionRune }; }

    /// <summary>
    /// Throws InvalidOperationException before touching the prefab when the artwork has no renderer
    /// or no box collider (inactive children counted), or when the prefab lacks WearNTear or Piece.
    /// Otherwise the prefab is changed in place.
    /// </summary>
    internal static void Install(GameObject prefab, BlenderPiece piece)
    {
        GameObject source = EmbeddedArt.Asset<GameObject>(piece.Resource, piece.Model);
        Sprite icon = EmbeddedArt.Asset<Sprite>(piece.Resource, piece.Icon);
        if (source.GetComponentsInChildren<Renderer>(true).Length == 0 || source.GetComponentsInChildren<BoxCollider>(true).Length == 0)
            throw new InvalidOperationException(piece.Label + " artwork is incomplete.");
        WearNTear worn = prefab.GetComponent<WearNTear>(); Piece buildHammer = prefab.GetComponent<Piece>();
        if (!worn || !buildHammer) throw new InvalidOperationException(piece.Label + " base lacks piece/damage components.");
        // Every LOD group, renderer, mesh filter and collider on the prefab and its children,
        // inactive ones included, is destroyed before the artwork is added, so the new instance's
        // components survive. The artwork's colliders therefore become the piece's only colliders.
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
        foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mesh);
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        // Instantiated as a child with worldPositionStays false, so the artwork keeps its authored
        // local offset from the prefab root.
        GameObject visual = UnityEngine.Object.Instantiate(source, prefab.transform, false); visual.name = piece.Visual;
        // Every part is moved onto the prefab's layer, because instantiated parts would otherwise
        // keep the layers the artwork was saved with.
        foreach (Transform part in visual.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = prefab.layer;
        // Emission is set on sharedMaterials, which are the material assets themselves. The colour
        // therefore applies to every object using those materials, not only to this prefab.
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) foreach (Material material in renderer.sharedMaterials)
            foreach (var (name, glow) in piece.Lit) if (material && material.name == name) material.SetColor("_EmissionColor", glow);
        // All three wear states show the same object, so damage never swaps the model. The wet and
        // snow variants are cleared.
        worn.m_new = worn.m_worn = worn.m_broken = visual;
        worn.m_wet = worn.m_snow = worn.m_snowWorn = worn.m_snowBroken = null;
        // The artwork root becomes the only fragment root used when the piece breaks.
        worn.m_fragmentRoots = new[] { visual };
        buildHammer.m_icon = icon;
        // Only direct children of the artwork are checked. One FarmShrineMotion goes on the
        // artwork root if any child's name starts with "Fragment ", and the break keeps it to one.
        foreach (Transform child in visual.transform)
            if (child.name.StartsWith("Fragment ", System.StringComparison.Ordinal)) { visual.AddComponent<FarmShrineMotion>(); break; }
        // Each direct child whose name starts with "Spin " gets its own SpinMotion; deeper
        // descendants are not examined.
        foreach (Transform child in visual.transform) if (child.name.StartsWith("Spin ", System.StringComparison.Ordinal))
            child.gameObject.AddComponent<SpinMotion>();
        Jotunn.Logger.LogInfo("Fenvelor " + piece.Label + " model installed.");
    }
}
