/*
 * The plugin's entry point. On load it starts each feature's registrations and Harmony patches,
 * wires static delegates that let one feature call into another, and attaches long-lived network,
 * map and panel components to the plugin's own GameObject. On destroy it stops most of those
 * registrations and patches, cancels selections, closes open windows, and nulls the injected
 * delegates. Within Awake, some calls must come before others, for example binding the away-work
 * configuration before its component is added.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor
{
    /// <summary>
    /// Jotunn's compatibility check with EveryoneMustHaveMod and Patch strictness means a peer must
    /// have this mod, and the versions must match down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal class Fenvelor : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its configuration file after it, so
        /// changing it makes this a different plugin with a fresh config.
        /// </summary>
        public const string PluginGUID = "com.calnotro.fenvelor";
        public const string PluginName = "Fenvelor";
        /// <summary>
        /// Because strictness is Patch, any change here stops players from connecting until server
        /// and clients carry the same number.
        /// </summary>
        public const string PluginVersion = "0.8.5";
        /// <summary>
        /// Set when the class is first initialised, before Awake runs, from Jotunn's
        /// LocalizationManager.
        /// </summary>
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        /// <summary>
        /// Runs once when BepInEx loads the plugin. The Start calls register content and patches,
        /// and the AddComponent calls below attach behaviours that live on the plugin's GameObject.
        /// </summary>
        private void Awake()
        {
            Jotunn.Logger.LogInfo("Fenvelor has loaded");
            Farming.FarmPostRegistration.Start();
            Farming.FarmSpiritRegistration.Start();
            Farming.SpiritDamage.Start();
            Farming.FarmUpgradeRegistration.Start();
            Farming.DeerRegistration.Start();
            Farming.FarmTrough.Start();
            Farming.FarmAnimalSounds.Start();
            Farming.CenterMessageWrap.Start();
            Farming.FarmAnimalDrawing.Start();
            Farming.FarmHerdCollisions.Start();
            Farming.FarmHerdCalm.Start();
            Farming.FieldRune.Start();
            Serpents.LightningRune.Start();
            Serpents.SerpentDepot.Start();
            Vault.VaultRegistration.Start();
            Serpents.SerpentCartography.Initialize();
            Serpents.SerpentPatches.Start();
            Serpents.SerpentLure.StartPatches();
            Serpents.SerpentCargoPanel.StartPatches();
            Serpents.SerpentRecovery.Start();
            Planting.PlantingRegistration.Start();
            Planting.BerryRegistration.Start();
            Hauling.HaulerRegistration.Start();
            General.GeneralPatches.Start();
            General.GeneralRegistration.Start();
            Hauling.HaulerInput.Start();
            Planting.PlantHarvestPatches.Start();
            Planting.PlantGrowth.StartPatches();
            Diagnostics.ContainerInputTiming.Start();
            Planting.PlantTreePatches.Start();
            // PlantStorage is handed a callback into PlantWork rather than calling it directly.
            // OnDestroy sets it back to null.
            Planting.PlantStorage.BlocksUnlink = (harvest, id) => Planting.PlantWork.BlocksUnlink(harvest, id);
            Farming.FarmCommandWand.Start();
            Farming.WandBuildMode.Start();
            Guide.LecternRegistration.Start();
            Guide.ReevesBoardRegistration.Start();
            Farming.FarmRecoveryRecord.StartRegistration();
            Farming.FarmHarvestPatches.Start();
            Farming.FarmInventoryPanel.StartPatches();
            Hauling.HaulerCargoPanel.StartPatches();
            General.GeneralCargoPanel.StartPatches();
            Mining.MiningRegistration.Start();
            Mining.RenewalRune.Start();
            Mining.MiningCargoPanel.StartPatches();
            Mining.MiningPatches.Start();
            Vault.VaultPatches.Start();
            // Lets the mining side decide whether a farm post may work. OnDestroy clears it.
            Farming.PostWork.EnableGate = post => Mining.MiningPost.WorkGate(post);
            // Components added here hang off the plugin's GameObject and are not removed
            // individually in OnDestroy.
            gameObject.AddComponent<Mining.MiningNetwork>();
            gameObject.AddComponent<Mining.MiningMapRing>();
            gameObject.AddComponent<Diagnostics.WorkerWatchReport>();
            gameObject.AddComponent<Diagnostics.WorkerWatchMap>();
            gameObject.AddComponent<Hauling.HaulerMap>();
            gameObject.AddComponent<Farming.FarmHarvestNetwork>();
            gameObject.AddComponent<Diagnostics.RuntimePerformance>();
            gameObject.AddComponent<Hauling.HaulerNetwork>();
            gameObject.AddComponent<General.GeneralNetwork>();
            gameObject.AddComponent<Progression.ProgressionNetwork>();
            gameObject.AddComponent<Progression.ContentGate>();
            gameObject.AddComponent<Serpents.SerpentNetwork>();
            gameObject.AddComponent<Serpents.SerpentCatalogue>();
            gameObject.AddComponent<Serpents.SerpentFleet>();
            gameObject.AddComponent<Guide.WorkerDirectory>();
            gameObject.AddComponent<Serpents.SerpentMap>();
            gameObject.AddComponent<Serpents.SerpentActivity>();
            gameObject.AddComponent<Mining.MiningActivity>();
            gameObject.AddComponent<Hauling.HaulerActivity>();
            // Binding the config comes before AddComponent because Unity runs Awake on a newly
            // added component immediately when the object is active.
            Away.AwayWork.Bind(Config);
            gameObject.AddComponent<Away.AwayWork>();
            gameObject.AddComponent<Serpents.SerpentTravel>();
            gameObject.AddComponent<Serpents.SerpentHover>();
            gameObject.AddComponent<Serpents.SerpentLure>();
            // Serpent bodies reach the panel, the wand selection, the boarding check and the
            // taming visual only through these static delegates, which OnDestroy resets to null.
            Serpents.SerpentBody.OpenPanel = Serpents.SerpentPanel.Open;
            Serpents.SerpentBody.WandUsed = Serpents.SerpentSelection.UseMounted;
            // Boarding is allowed only when the record reads as a state that is Settled, carries
            // no cargo, and is neither pending nor dead. If Read returns anything that is not a
            // SerpentState, the pattern fails and boarding is refused.
            Serpents.SerpentBody.CanBoard =
                z => Serpents.SerpentRecord.Read(z) is Serpents.SerpentState s
                     && s.TravelMode == Serpents.SerpentTravelMode.Settled
                     && !s.HasCargo && !s.Pending && !s.Dead;
            Serpents.SerpentNetwork.Tamed = Serpents.SerpentVisual.Strike;
            gameObject.AddComponent<Hauling.HaulerFilterButton>();
            gameObject.AddComponent<Vault.VaultWindow>();
            gameObject.AddComponent<Farming.WorkerSelectionVisual>();
            gameObject.AddComponent<Farming.WandAreaPreview>();
            gameObject.AddComponent<Farming.FarmStorageNetwork>();
            gameObject.AddComponent<Farming.FarmSpiritNetwork>();
            gameObject.AddComponent<Farming.FarmSettingsNetwork>();
            gameObject.AddComponent<Planting.PlantingSettingsNetwork>();
            gameObject.AddComponent<Farming.FarmCensusNetwork>();
            gameObject.AddComponent<Farming.FarmBreedingNetwork>();
            // Breeding patches start after the breeding network component above is attached.
            Farming.FarmBreedingPatches.Start();
            Farming.FarmAnimalTiming.StartPatches();
            Farming.FarmAttachment.StartPatches();
            Hauling.HaulerAttachment.StartPatches();
            Hauling.HaulerRelay.StartPatches();
            Farming.PostSpacing.StartPatches();
            Mining.MiningAttachment.StartPatches();
            Farming.FarmStarFood.StartPatches();
            Farming.FarmBoarVisuals.StartPatches();
            gameObject.AddComponent<Farming.FarmStarFood>();
            Diagnostics.TestFieldTerrain.Start();
            Progression.ProgressionRecord.StartRegistration();
            Progression.ProgressionPatches.Start();
            Progression.ContentGate.StartPatches();
            // A static event subscription; OnDestroy removes it so the event does not keep calling
            // LogMissing after the plugin is gone.
            PieceManager.OnPiecesRegistered += Progression.WorkGates.LogMissing;
            // The dev console takes the plugin's config, so it can bind its own entries in the
            // same file.
            Diagnostics.DevConsole.Start(Config);
        }

        /// <summary>
        /// Undoes what Awake set up: stops registrations and patches, cancels in-progress
        /// selections, closes open windows and nulls the static delegates, so that static state
        /// does not point back into this plugin after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Farming.FarmPostRegistration.Stop();
            Progression.ProgressionRecord.StopRegistration();
            Progression.ProgressionPatches.Stop();
            Progression.ContentGate.StopPatches();
            // Must mirror the += in Awake exactly. A missed removal would leave the handler
            // attached to PieceManager's static event.
            PieceManager.OnPiecesRegistered -= Progression.WorkGates.LogMissing;
            Farming.FarmSpiritRegistration.Stop();
            Farming.SpiritDamage.Stop();
            Farming.FarmUpgradeRegistration.Stop();
            Farming.DeerRegistration.Stop();
            Farming.FarmTrough.Stop();
            Farming.FarmAnimalSounds.Stop();
            Farming.CenterMessageWrap.Stop();
            Farming.FarmAnimalDrawing.Stop();
            Farming.FarmHerdCollisions.Stop();
            Farming.FarmHerdCalm.Stop();
            Farming.FieldRune.Stop();
            Serpents.LightningRune.Stop();
            Serpents.SerpentDepot.Stop();
            Vault.VaultRegistration.Stop();
            Serpents.SerpentCartography.Shutdown();
            Serpents.SerpentPatches.Stop();
            Serpents.SerpentLure.StopPatches();
            Serpents.SerpentCargoPanel.StopPatches();
            Serpents.SerpentRecovery.Stop();
            // Selections and panels are cancelled and closed before the serpent delegates are
            // cleared below.
            Serpents.SerpentSelection.Cancel();
            Serpents.SerpentPanel.Close();
            Serpents.SerpentDepotPanel.Close();
            // Nulling these stops serpent bodies from invoking panel, wand, boarding or taming
            // code through stale references.
            Serpents.SerpentBody.OpenPanel = null;
            Serpents.SerpentBody.WandUsed = null;
            Serpents.SerpentBody.CanBoard = null;
            Serpents.SerpentNetwork.Tamed = null;

            Planting.PlantingRegistration.Stop();
            Planting.BerryRegistration.Stop();
            Hauling.HaulerRegistration.Stop();
            General.GeneralRegistration.Stop();
            General.GeneralPatches.Stop();
            General.GeneralSelection.Cancel();
            Hauling.HaulerInput.Stop();
            Hauling.HaulerSelection.Cancel();
            Planting.PlantHarvestPatches.Stop();
            Planting.PlantGrowth.StopPatches();
            Diagnostics.ContainerInputTiming.Stop();
            Planting.PlantTreePatches.Stop();
            // Resets the unlink callback set in Awake.
            Planting.PlantStorage.BlocksUnlink = null;
            Farming.FarmCommandWand.Stop();
            Farming.WandBuildMode.Stop();
            Guide.LecternRegistration.Stop();
            // Lectern and board windows are closed here after their registrations stop, so no
            // window is left open.
            Guide.LecternWindow.Close();
            Guide.ReevesBoardRegistration.Stop();
            Guide.ReevesBoardWindow.Close();
            Farming.FarmRecoveryRecord.StopRegistration();
            Farming.FarmHarvestPatches.Stop();
            Farming.FarmInventoryPanel.StopPatches();
            Hauling.HaulerCargoPanel.StopPatches();
            General.GeneralCargoPanel.StopPatches();
            Mining.MiningRegistration.Stop();
            Mining.RenewalRune.Stop();
            Mining.MiningCargoPanel.StopPatches();
            Mining.MiningPatches.Stop();
            Vault.VaultPatches.Stop();
            Mining.MiningExcavation.Unregister();
            Mining.MiningSelection.Cancel();
            Mining.MiningPanel.Close();
            // The same delegate that Awake set as Farming.PostWork.EnableGate; the global:: form
            // names the same type.
            global::Fenvelor.Farming.PostWork.EnableGate = null;
            Farming.FarmBreedingPatches.Stop();
            Farming.FarmAnimalTiming.StopPatches();
            Farming.FarmAttachment.StopPatches();
            Hauling.HaulerAttachment.StopPatches();
            Hauling.HaulerRelay.StopPatches();
            Farming.PostSpacing.StopPatches();
            Mining.MiningAttachment.StopPatches();
            Farming.FarmStarFood.StopPatches();
            Farming.FarmBoarVisuals.StopPatches();
            // Stops the dev console started with the config at the end of Awake.
            Diagnostics.DevConsole.Stop();
            Diagnostics.TestFieldTerrain.Stop();
        }
    }
}
