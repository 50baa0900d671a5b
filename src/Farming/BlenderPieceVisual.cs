/*
 * Catalogs the custom models for building pieces and items, and installs them onto existing game
 * prefabs. Each static BlenderPiece pairs a display label with an embedded resource name, an asset
 * path inside it, a name for the installed visual child and a list of material slots to light. The
 * Plant, StarFood and Sapling helpers build the same kind of entry from naming patterns, and
 * WorkerUpgrade and the upgrade arrays pick entries by index. Install takes a prefab that already
 * carries Piece and WearNTear components, strips its meshes, renderers, LOD groups and colliders,
 * and parents a fresh copy of the loaded model in their place. It then points the damage states
 * and build icon at the new model, tints listed material slots and adds motion components to
 * specially named children.
 */
using System;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Farming
{
	/// <summary>
	/// Holds no state beyond readonly fields, which are all set by static initializers before first
	/// use.
	/// </summary>
	internal static class BlenderPieceVisual
	{
		/// <summary>
		/// Emission tints used by the Lit lists; the red channel is above 1, which Unity's emission
		/// color accepts as an over-bright HDR value.
		/// </summary>
		internal static readonly Color RuneGlow = new Color(1.694f, 0.576f, 0.0407f, 1.0f);
		internal static readonly Color CrystalGlow = new Color (1.694f, 0.4913f, 0.0305f, 1.0f);
		internal static readonly Color CrystalShadeGlow = new Color (0.638f, 0.185f, 0.0115f, 1.0f);
		/// <summary>
		/// Material names and tints shared by the lodge and the beacon; Install compares these
		/// names exactly with each renderer's material names, so a material under any other name
		/// stays untinted.
		/// </summary>
		static readonly (string slot, Color color)[] MiningCrystals = { ("MiningUpgradeCrystal", CrystalGlow), ("MiningUpgradeCrystalShade", CrystalShadeGlow) };
		/// <summary>
		/// Each entry gives a label used in errors and logs, an embedded resource name, an asset
		/// path within it, the name the installed model child receives, and the material slots to
		/// light; an empty array leaves every material as authored.
		/// </summary>
		internal static readonly BlenderPiece MiningPost = new BlenderPiece("Mining post", "Fenvelor.Art.MiningPostV002", "miningpostv002/miningpostv002", "MiningPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece MiningLodge = new BlenderPiece("Mining lodge", "Fenvelor.Art.MiningUpgradesV002", "miningupgradesv002/mininglodgev002", "MiningLodgeVisual", MiningCrystals);
		internal static readonly BlenderPiece MiningBeacon = new BlenderPiece("Mining beacon", "Fenvelor.Art.MiningUpgradesV002", "miningupgradesv002/miningbeaconv002", "MiningBeaconVisual", MiningCrystals);
		internal static readonly BlenderPiece TreePost = new BlenderPiece("Tree post", "Fenvelor.Art.TreeShrineV003", "treepostv003/treepostv003", "FarmPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece TreeGrowthRune = new BlenderPiece("Tree growth rune", "Fenvelor.Art.TreeRunesV002", "treeupgradesv002/treegrowthrunev002", "TreeGrowthRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece TreeCompanionRune = new BlenderPiece("Tree companion rune", "Fenvelor.Art.TreeRunesV002", "treeupgradesv002/treecompanionrunev002", "TreeCompanionRuneVisual", new(string, Color)[0]);
		/// <summary>
		/// Shares the visual child name with TreePost; in Install that name is only assigned to the
		/// new child object.
		/// </summary>
		internal static readonly BlenderPiece CropPost = new BlenderPiece("Crop post", "Fenvelor.Art.CropPostV002", "croppostv002/croppostv002", "FarmPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece CropGrowthRune = new BlenderPiece("Crop growth rune", "Fenvelor.Art.CropRunesV002", "cropupgradesv002/cropgrowthrunev002", "CropGrowthRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece CropCompanionRune = new BlenderPiece("Crop companion rune", "Fenvelor.Art.CropRunesV002", "cropupgradesv002/cropcompanionrunev002", "CropCompanionRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FarmHarvestRune = new BlenderPiece("Taming rune", "Fenvelor.Art.FarmTamingRuneV002", "farmtamingrunev002/farmharvestrunev002", "HarvestRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FarmWindChime = new BlenderPiece("Wind chime", "Fenvelor.Art.FarmWindChimeV004", "farmwindchimev004/farmwindchimev004", "WindChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FarmCompanionRune = new BlenderPiece("Companion rune", "Fenvelor.Art.FarmCompanionRuneV003", "farmcompanionrunev003/farmcompanionrunev003", "CompanionRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece HaulerPost = new BlenderPiece("Hauler post", "Fenvelor.Art.HaulerShrineV005", "haulerpostv005/haulerpostv005", "HaulerPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece HaulerRelay = new BlenderPiece("Hauler relay", "Fenvelor.Art.HaulerRelayV004", "haulerrelayv004/haulerrelayv004", "HaulerRelayVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece HaulerCargoRune = new BlenderPiece("Hauler cargo rune", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulercargorunev005", "HaulerCargoRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece HaulerWindChime = new BlenderPiece("Hauler wind chime", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulerwindchimev005", "HaulerWindChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece HaulerCompanionRune = new BlenderPiece("Hauler companion rune", "Fenvelor.Art.HaulerRunesV005", "haulerupgradesv005/haulercompanionrunev005", "HaulerCompanionRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GeneralActionRune = new BlenderPiece("General action rune", "Fenvelor.Art.GeneralActionRuneV003", "generalactionrunev003/generalactionrunev003", "GeneralActionRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GeneralWindChime = new BlenderPiece("General wind chime", "Fenvelor.Art.GeneralRunesV002", "generalupgradesv002/generalwindchimev002", "GeneralWindChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GeneralCompanionRune = new BlenderPiece("General companion rune", "Fenvelor.Art.GeneralRunesV002", "generalupgradesv002/generalcompanionrunev002", "GeneralCompanionRuneVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece SerpentDepot = new BlenderPiece("Serpent depot", "Fenvelor.Art.SerpentDepotV003", "serpentdepotv003/serpentdepotv003", "SerpentDepotVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FeedingTrough = new BlenderPiece("Feeding trough", "Fenvelor.Art.FeedingTroughV003", "feedingtroughv003/feedingtroughv003", "FeedingTroughVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece CommandWand = new BlenderPiece("Command wand", "Fenvelor.Art.CommandWand", "commandwandv002/commandwandv002", "CommandWandVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FishingJetty = new BlenderPiece("Netcaster jetty", "Fenvelor.Art.FishingJettyV001", "fishingjettyv001/fishingjettyv001", "FishingJettyVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FishingChime = new BlenderPiece("Netcaster chime", "Fenvelor.Art.FishingChimeV001", "fishingchimev001/fishingchimev001", "FishingChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FishingNet = new BlenderPiece("Netcaster net", "Fenvelor.Art.FishingNetV001", "fishingnetv001/fishingnetv001", "FishingNetVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FishingPost = new BlenderPiece("Netcaster shrine", "Fenvelor.Art.FishingPostV001", "fishingpostv001/fishingpostv001", "FishingPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece FishingOffering = new BlenderPiece("Netcaster summoning stone", "Fenvelor.Art.FishingOfferingV001", "fishingofferingv001/fishingofferingv001", "attach", new(string, Color)[0]);
		/// <summary>
		/// Static initializers run in textual order, so arrays like this one must stay below the
		/// pieces they list; moved above them, they would hold nulls.
		/// </summary>
		internal static readonly BlenderPiece[] FishingUpgrades = { FishingJetty, FishingChime, FishingNet };
		internal static readonly BlenderPiece UpkeepPost = new BlenderPiece("Hallmender shrine", "Fenvelor.Art.UpkeepPostV001", "upkeeppostv001/upkeeppostv001", "UpkeepPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece UpkeepChime = new BlenderPiece("Hallmender chime", "Fenvelor.Art.UpkeepChimeV001", "upkeepchimev001/upkeepchimev001", "UpkeepChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece UpkeepOffering = new BlenderPiece("Hallmender summoning stone", "Fenvelor.Art.UpkeepOfferingV001", "upkeepofferingv001/upkeepofferingv001", "attach", new(string, Color)[0]);
		internal static readonly BlenderPiece BuilderPost = new BlenderPiece("Stonelayer shrine", "Fenvelor.Art.BuilderPostV001", "builderpostv001/builderpostv001", "BuilderPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece BuilderChime = new BlenderPiece("Stonelayer chime", "Fenvelor.Art.BuilderChimeV001", "builderchimev001/builderchimev001", "BuilderChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece BuilderOffering = new BlenderPiece("Stonelayer summoning stone", "Fenvelor.Art.BuilderOfferingV001", "builderofferingv001/builderofferingv001", "attach", new(string, Color)[0]);
		internal static readonly BlenderPiece BuilderRod = new BlenderPiece("Measuring rod", "Fenvelor.Art.BuilderToolV001", "buildertoolv001/buildertoolv001", "MeasuringRodVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForagePost = new BlenderPiece("Wildbringer shrine", "Fenvelor.Art.ForagePostV001", "foragepostv001/foragepostv001", "ForagePostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForageCamp = new BlenderPiece("Wildbringer camp", "Fenvelor.Art.ForageCampV001", "foragecampv001/foragecampv001", "ForageCampVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForageCairn = new BlenderPiece("Wildbringer cairn", "Fenvelor.Art.ForageCairnV001", "foragecairnv001/foragecairnv001", "ForageCairnVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForageLantern = new BlenderPiece("Wildbringer lantern", "Fenvelor.Art.ForageLanternV001", "foragelanternv001/foragelanternv001", "ForageLanternVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForageChime = new BlenderPiece("Wildbringer chime", "Fenvelor.Art.ForageChimeV001", "foragechimev001/foragechimev001", "ForageChimeVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece ForageOffering = new BlenderPiece("Wildbringer summoning stone", "Fenvelor.Art.ForageOfferingV001", "forageofferingv001/forageofferingv001", "attach", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardPost = new BlenderPiece("Hearthguard shrine", "Fenvelor.Art.GuardPostV001", "guardpostv001/guardpostv001", "GuardPostVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardSpawner = new BlenderPiece("Hearthguard spawner", "Fenvelor.Art.GuardSpawnerV001", "guardspawnerv001/guardspawnerv001", "GuardSpawnerVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardOffering = new BlenderPiece("Hearthguard summoning stone", "Fenvelor.Art.GuardOfferingV001", "guardofferingv001/guardofferingv001", "attach", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardBrazier = new BlenderPiece("Hearthguard brazier", "Fenvelor.Art.GuardBrazierV001", "guardbrazierv001/guardbrazierv001", "GuardBrazierVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardWatchtower = new BlenderPiece("Hearthguard watchtower", "Fenvelor.Art.GuardWatchtowerV001", "guardwatchtowerv001/guardwatchtowerv001", "GuardWatchtowerVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardHall = new BlenderPiece("Hearthguard hall", "Fenvelor.Art.GuardHallV001", "guardhallv001/guardhallv001", "GuardHallVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece GuardDrum = new BlenderPiece("Hearthguard war drum", "Fenvelor.Art.GuardDrumV001", "guarddrumv001/guarddrumv001", "GuardDrumVisual", new(string, Color)[0]);
		internal static readonly BlenderPiece[] GuardUpgrades = { GuardBrazier, GuardWatchtower, GuardHall, GuardDrum };
				internal static readonly BlenderPiece[] ForageUpgrades = { ForageCamp, ForageCairn, ForageLantern, ForageChime };
		/// <summary>
		/// Lights the material named MiningPitAmberRuneInlay with RuneGlow when installed.
		/// </summary>
		internal static readonly BlenderPiece MiningPit = new BlenderPiece("Orebringer mine", "Fenvelor.Art.MiningPitV001", "miningpitv001/miningpitv001", "MiningPitVisual",
			new[]{("MiningPitAmberRuneInlay", RuneGlow)});
			internal static readonly BlenderPiece TreeHarvestRune = new BlenderPiece("Tree harvest rune", "Fenvelor.Art.TreeHarvestRuneV002", "treeharvestrunev002/treeharvestrunev002", "TreeHarvestRuneVisual", new(string,Color)[0]
				);
		/// <summary>
		/// Same single-slot RuneGlow tint as the mining pit, on its own inlay material name.
		/// </summary>
		internal static readonly BlenderPiece SpectralWard = new BlenderPiece("Spectral ward", "Fenvelor.Art.SpectralWardV003", "spectralwardv003/spectralwardv003", "SpectralWardVisual",
			new[]{("SpectralWard3AmberRuneInlay", RuneGlow)});

		internal static readonly BlenderPiece FarmOffering = new BlenderPiece("Herdwarden summoning stone", "Fenvelor.Art.FarmOfferingV003",
			"farmofferingv003/farmofferingv003", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece CropOffering = new BlenderPiece("Seedsower summoning stone", "Fenvelor.Art.PlantOfferingsV002",
			"plantofferingsv002/cropofferingv002", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece TreeOffering = new BlenderPiece("Grovetender summoning stone", "Fenvelor.Art.PlantOfferingsV002",
			"plantofferingsv002/treeofferingv002", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece HaulerOffering = new BlenderPiece("Haulwright summoning stone", "Fenvelor.Art.WorkerOfferingsV002",
			"workerofferingsv002/haulerofferingv002", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece GeneralOffering = new BlenderPiece("Runekeeper summoning stone", "Fenvelor.Art.WorkerOfferingsV002",
			"workerofferingsv002/generalofferingv002", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece MiningOffering = new BlenderPiece("Orebringer summoning stone", "Fenvelor.Art.WorkerOfferingsV002",
			"workerofferingsv002/miningofferingv002", "attach", new(string,Color)[0]);
			internal static readonly BlenderPiece FieldRune = new BlenderPiece("Field rune", "Fenvelor.Art.FieldRuneV003",
			"fieldrunev003/fieldrunev003", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece RenewalRune = new BlenderPiece("Rune of Renewal", "Fenvelor.Art.RenewalRuneV001",
			"renewalrunev001/renewalrunev001", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece LightningRune = new BlenderPiece("Lightning rune", "Fenvelor.Art.LightningRuneV003",
			"lightningrunev003/lightningrunev003", "attach", new(string,Color)[0]);
		internal static readonly BlenderPiece SerpentCache = new BlenderPiece("Serpent cargo cache", "Fenvelor.Art.SerpentCacheV002",
			"serpentcachev002/serpentcachev002", "Runic floating cargo coffer", new(string,Color)[0]);
		internal static readonly BlenderPiece Deephold = new BlenderPiece("Deephold", "Fenvelor.Art.DeepholdV002",
			"deepholdv002/deepholdv002", "DeepholdVisual", new(string,Color)[0]);
			internal static readonly BlenderPiece Raudglod = new BlenderPiece("Raudglod", "Fenvelor.Art.DeepholdStarsV004",
			"deepholdstarsv004/raudglodv004", "RaudglodVisual", new(string,Color)[0]);
		internal static readonly BlenderPiece Blarisi = new BlenderPiece("Blarisi", "Fenvelor.Art.DeepholdStarsV004",
			"deepholdstarsv004/blarisiv004", "BlarisiVisual", new(string,Color)[0]);
		internal static readonly BlenderPiece SvelgrFrame = new BlenderPiece("Svelgr Frame", "Fenvelor.Art.SvelgrFrameV003R08",
			"svelgrframev003r08/svelgrframev003r08", "SvelgrFrameVisual", new(string,Color)[0]);
		internal static readonly BlenderPiece ReevesBoard = new BlenderPiece("Reeve's board", "Fenvelor.Art.ReevesBoardV001",
			"reevesboardv001/reevesboardv001", "ReevesBoardVisual", new(string,Color)[0]);
		internal static readonly BlenderPiece SkaldLectern = new BlenderPiece("Skald's lectern", "Fenvelor.Art.SkaldLecternV001",
			"skaldlecternv001/skaldlecternv001", "SkaldLecternVisual", new(string,Color)[0]);
		internal static readonly BlenderPiece[] DeepholdUpgrades = { Raudglod, Blarisi, SvelgrFrame };


		/// <summary>
		/// Indexed by StarFood in blocks of three: food values 0 to 2 map to Boar, 3 to 5 to Wolf,
		/// and so on up to 18 to 20 for Moose.
		/// </summary>
		internal static readonly string[] FoodSpecies = { "Boar", "Wolf", "Lox", "Deer", "Hen", "Asksvin", "Moose" };
				/// <summary>
				/// Plant families whose art is at V001; PlantVersion matches these names exactly
				/// and case-sensitively.
				/// </summary>
				internal static readonly string[] PlantsV001 = { "Lingonberry", "Vineberry" };
	/// <summary>
	/// Returns the version suffix used in both the resource name and the asset path: Vineberry
	/// gives V001, while any family not in PlantsV001 gives V002.
	/// </summary>
	internal static string PlantVersion (string family)
		{
			return Array.IndexOf(PlantsV001, family) < 0 ? "V002" : "V001";
		}
		/// <summary>
		/// Builds names from family and slot. For family "Lingonberry" and slot "Stage", the label
		/// is "Lingonberry Stage", the resource is "Fenvelor.Art.LingonberryPlantsV001" and the
		/// path is "lingonberryplantsv001/lingonberrystagev001".
		/// </summary>
		internal static BlenderPiece Plant (string family, string slot, string visual)
		{
			// The version stays uppercase in the resource name and is lowercased in the path; for
			// a family X not in PlantsV001 and slot S, the resource is Fenvelor.Art.XPlantsV002
			// and the path xplantsv002/xsv002.
			string version = PlantVersion(family);
			return new BlenderPiece(family + " " + slot,
				"Fenvelor.Art." + family + "Plants" + version, family.ToLowerInvariant() + "plants" + version.ToLowerInvariant() + "/" + (family + slot).ToLowerInvariant() + version.ToLowerInvariant(), visual, new(string,Color)[0]);
		}
		/// <summary>
		/// Builds a food entry from an index and a prefab name: the index picks the species and art
		/// version, and the prefab name with Fenvelor_ removed becomes the label and the asset
		/// name.
		/// </summary>
		internal static BlenderPiece StarFood (int food, string prefab)
		{
			// Integer division truncates toward zero, so food -1 and -2 also land on Boar, while
			// -3 or below and 21 or above fall outside the array and throw.
			string species = FoodSpecies[food / 3];
			// Replace removes every occurrence of Fenvelor_, not only a leading one.
			string bare = prefab.Replace("Fenvelor_", "");
			// Indices below 12, Boar through Deer, use V002 art; 12 and up, Hen through Moose, use
			// V001.
			string version = food < 12 ? "V002" : "V001";
				// For food 13 and prefab Fenvelor_X: species Hen, label X, resource
				// Fenvelor.Art.HenFoodsV001, path henfoodsv001/xv001.
				return new BlenderPiece(bare, "Fenvelor.Art." + species + "Foods" + version, species.ToLowerInvariant() + "foods" + version.ToLowerInvariant() + "/" + bare.ToLowerInvariant() + version.ToLowerInvariant(), "attach", new(string,Color)[0]);
		}
		/// <summary>
		/// For prefab "Fenvelor_X" and phase "P", the label is "X P", the resource is
		/// "Fenvelor.Art.XV001" and the path is "xv001/xpv001".
		/// </summary>
		internal static BlenderPiece Sapling (string prefab, string phase, string visual)
		{
			// As in StarFood, every Fenvelor_ occurrence is removed; unlike Plant, the version is
			// always V001.
			string bare = prefab.Replace ("Fenvelor_", "");
			return new BlenderPiece (bare + " " + phase, "Fenvelor.Art." + bare + "V001",
				bare.ToLowerInvariant() + "v001/" + (bare + phase).ToLowerInvariant() + "v001",
				visual, new (string, UnityEngine.Color) [0]);
		}
	/// <summary>
	/// Role 0 indexes GeneralUpgrades directly, so kind must be 0 to 2 there; role 1 gives crop
	/// runes and every other role value gives tree runes, with kind 0 meaning the growth rune and
	/// any other kind the companion rune. For example role 2 with kind 1 yields TreeCompanionRune.
	/// </summary>
	internal static BlenderPiece WorkerUpgrade (int role, int kind) {
			if (role == 0) return GeneralUpgrades[kind];
			return role == 1 ? (kind == 0 ? CropGrowthRune : CropCompanionRune)
				: (kind == 0 ? TreeGrowthRune : TreeCompanionRune);
		}

		/// <summary>
		/// Fixed order: harvest rune, wind chime, companion rune.
		/// </summary>
		internal static readonly BlenderPiece[] FarmUpgrades = { FarmHarvestRune, FarmWindChime, FarmCompanionRune };
		internal static readonly BlenderPiece[] HaulerUpgrades = { HaulerCargoRune, HaulerWindChime, HaulerCompanionRune };
		/// <summary>
		/// WorkerUpgrade uses kind as the index for role 0, so 0 is the action rune, 1 the wind
		/// chime and 2 the companion rune.
		/// </summary>
		internal static readonly BlenderPiece[] GeneralUpgrades = { GeneralActionRune, GeneralWindChime, GeneralCompanionRune };
		/// <summary>
		/// Holds 22 pieces: the mining, tree, crop, farm, hauler and general sets plus the serpent
		/// depot and feeding trough.
		/// </summary>
		internal static readonly BlenderPiece[] All = {
			MiningPost, MiningLodge, MiningBeacon, TreePost, TreeGrowthRune, TreeCompanionRune,
			CropPost, CropGrowthRune, CropCompanionRune, FarmHarvestRune, FarmWindChime, FarmCompanionRune,
			HaulerPost, HaulerRelay, HaulerCargoRune, HaulerWindChime, HaulerCompanionRune,
			GeneralActionRune, GeneralWindChime, GeneralCompanionRune, SerpentDepot, FeedingTrough };

		/// <summary>
		/// Replaces the prefab's look with the piece's model while keeping its Piece and WearNTear
		/// components; every check throws before anything is removed, so a failed check leaves the
		/// prefab as it was. A second call on the same prefab strips the earlier model's renderers
		/// and colliders but leaves that child object itself in place.
		/// </summary>
		internal static void Install(GameObject prefab, BlenderPiece piece)
		{
			// Both assets are loaded before any change; the loaded model is a source that is
			// copied below, not parented directly.
			GameObject visual = EmbeddedArt.Asset<GameObject>(piece.Resource, piece.Model);
			Sprite icon = EmbeddedArt.Asset<Sprite>(piece.Resource, piece.Icon);
			// The artwork must contain at least one renderer and one BoxCollider, inactive
			// children included, because the prefab's own renderers and colliders are about to be
			// removed and the model's become its only ones.
			if (visual.GetComponentsInChildren<Renderer>(true).Length == 0 ||
				visual.GetComponentsInChildren<BoxCollider>(true).Length == 0)
				throw new InvalidOperationException(piece.Label + " artwork is incomplete.");
			WearNTear durability = prefab.GetComponent<WearNTear>();
			Piece data = prefab.GetComponent<Piece>();
			// Unity objects test false when missing, so either component being absent stops the
			// install.
			if (!durability || !data) throw new InvalidOperationException(piece.Label + " base lacks piece/damage components.");
			// LOD groups go first since they refer to the renderers removed next. DestroyImmediate
			// removes components at once rather than at frame end, and all stripping must happen
			// before the model is parented, or these loops would also remove the new model's
			// renderers and colliders.
			foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
				UnityEngine.Object.DestroyImmediate(lod);
			foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
				UnityEngine.Object.DestroyImmediate(renderer);
			foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
				UnityEngine.Object.DestroyImmediate(mesh);
			// Every collider type is removed, not only box colliders; the model's colliders
			// replace them.
			foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
				UnityEngine.Object.DestroyImmediate(collider);
			// Passing false keeps the model's local position, rotation and scale as authored,
			// measured from the prefab root.
			GameObject model = UnityEngine.Object.Instantiate(visual, prefab.transform, false);
			model.name = piece.Visual;
			// Copies the prefab's layer onto every object in the model so it collides and is hit
			// by raycasts the way the original mesh was.
			foreach (Transform transform in model.GetComponentsInChildren<Transform>(true))
				transform.gameObject.layer = prefab.layer;
			// Tints through sharedMaterials, which changes the material itself, so every renderer
			// using that material shows the color. Names must match a slot exactly; for the lodge,
			// a material named MiningUpgradeCrystal gets CrystalGlow and one named
			// MiningUpgradeCrystalShade gets CrystalShadeGlow.
			foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
				foreach (Material mat in renderer.sharedMaterials)
					foreach ((string slot, Color color) in piece.Lit)
						if (mat && mat.name == slot) mat.SetColor ("_EmissionColor", color);
			// All three wear states point at the same model, so damage does not swap meshes, and
			// the wet and snow variants are cleared so WearNTear has no other state objects to
			// switch to.
			durability.m_new = model;
			durability.m_worn = model;
			durability.m_broken = model;
			durability.m_wet = null;
			durability.m_snow = null;
			durability.m_snowWorn = null;
			durability.m_snowBroken = null;
			// Break fragments are taken from the new model.
			durability.m_fragmentRoots = new[] { model };
			data.m_icon = icon;
			// Only direct children are scanned; one FarmShrineMotion goes on the model root when
			// any child name begins with "Fragment ", compared case-sensitively, and the break
			// keeps a second one from being added.
			foreach (Transform child in model.transform)
				if (child.name.StartsWith ("Fragment ", StringComparison.Ordinal)) {
					model.AddComponent<FarmShrineMotion>();
					break;
				}
			// Each direct child whose name begins with "Spin " gets its own SpinMotion; deeper
			// descendants are not checked.
			foreach (Transform child in model.transform)
				if (child.name.StartsWith ("Spin ", StringComparison.Ordinal))
					child.gameObject.AddComponent<SpinMotion>();
			// Reached only after every step above has succeeded, so the log line marks a complete
			// install.
			Jotunn.Logger.LogInfo("Fenvelor " + piece.Label + " model installed.");
		}
	}
}
