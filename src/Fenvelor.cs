/*
 * Boots the whole mod: on load it installs game patches, registers pieces and items, wires
 * cross-module hooks and attaches long-lived behaviour components, then undoes that work on
 * destroy. Awake is the only place the feature modules are started, so the order of its calls is
 * the order in which they come up. Several modules are joined only through static delegates
 * assigned here (plant unlink blocking, post work gates, serpent boarding and panels), which keeps
 * them from referencing each other directly. OnDestroy stops the patch sets, clears those
 * delegates to null, cancels open selections and closes open windows.
 */
using Fenvelor.Building;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Guarding;
using Fenvelor.Guide;
using Fenvelor.Hauling;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Planting;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;
using Fenvelor.Fishing;
using Fenvelor.Upkeep;
using Fenvelor.Foraging;
using Fenvelor.Away;
using Fenvelor.Progression;
using BepInEx;
using Fenvelor.Vault;

namespace Fenvelor
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn before this plugin. EveryoneMustHaveMod
    /// with Patch strictness makes Jotunn require a matching install on both ends of a connection,
    /// down to the patch number, so 0.9.1 would not accept 0.9.2.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal class FenvelorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is the identity BepInEx and Jotunn use for this plugin, so changing it makes
        /// the game treat the plugin as a different mod.
        /// </summary>
        public const string PluginGUID = "com.calnotro.fenvelor";
        public const string PluginName = "Fenvelor";
        /// <summary>
        /// This value feeds the network version check above, so raising it disconnects peers still
        /// running the older build.
        /// </summary>
        public const string PluginVersion = "0.9.1";

        /// <summary>
        /// A static initializer that runs when the class is first used, so every module shares this
        /// one CustomLocalization from Jotunn's manager.
        /// </summary>
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        /// <summary>
        /// Unity calls Awake once when BepInEx creates the plugin component. Everything below runs
        /// on that single call, before any world is loaded.
        /// </summary>
        private void Awake()
        {
            Jotunn.Logger.LogInfo("Fenvelor has loaded");

            // The only start call that takes the plugin instance, which gives it a MonoBehaviour
            // to work through.
            ShaderFallback.Start(this);
            FarmPostRegistration.Start();
            FarmSpiritRegistration.Start();
            SpiritDamage.Start();
            FarmUpgradeRegistration.Start();
            DeerRegistration.Start();
            FarmTrough.Start();
            FarmAnimalSounds.Start();
            CenterMessageWrap.Start();
            FarmAnimalDrawing.Start();
            FarmHerdCollisions.Start();
            FarmHerdCalm.Start();
            FieldRune.Start();
            LightningRune.Start();
            SerpentDepot.Start();
            VaultRegistration.Start();
            SerpentCartography.Initialize();
            SerpentPatches.Start();

            // Only the serpent lure's patches are installed here. The SerpentLure component itself
            // is added further down, after the travel and hover components.
            SerpentLure.StartPatches();
            SerpentCargoPanel.StartPatches();
            SerpentRecovery.Start();

            PlantingRegistration.Start();
            BerryRegistration.Start();
            HaulerRegistration.Start();
            GeneralPatches.Start();
            GeneralRegistration.Start();

            HaulerInput.Start();

            PlantHarvestPatches.Start();
            PlantGrowth.StartPatches();
            ContainerInputTiming.Start();
            PlantTreePatches.Start();

            // The plant storage layer asks planting work whether a link may be removed, and gets
            // the answer through this delegate. With the delegate unset, that check has nothing to
            // call, and OnDestroy sets it back to null.
            PlantStorage.BlocksUnlink
            = (state, sourceId) => PlantWork.BlocksUnlink(state, sourceId);

            FarmCommandWand.Start();
            WandBuildMode.Start();
            LecternRegistration.Start();
            ChestStations.Start();
            ReevesBoardRegistration.Start();
            FarmRecoveryRecord.StartRegistration();
            FarmHarvestPatches.Start();
            FarmInventoryPanel.StartPatches();
            HaulerCargoPanel.StartPatches();
            GeneralCargoPanel.StartPatches();
            MiningRegistration.Start();
            RenewalRune.Start();
            MiningCargoPanel.StartPatches();
            MiningPatches.Start();
            FishingRegistration.Start();
            FishingCargoPanel.StartPatches();
            UpkeepRegistration.Start();
            UpkeepCargoPanel.StartPatches();
            ForageRegistration.Start();
            ForageCargoPanel.StartPatches();
            ForagePick.Start();
            GuardRegistration.Start();
            GuardCargoPanel.StartPatches();
            GuardLoot.Start();
            GuardFollow.Start();
            GuardAssign.Start();

            MiningCryptNavigation.Start();

            MeasuringRod.Start();
            BuildCamera.Start();
            Blueprints.Start();
            BuilderRebuild.Start();
            BuilderRegistration.Start();
            BuilderCargoPanel.StartPatches();

            VaultPatches.Start();

            // Each post type's WorkGate is tried in turn, and the first result that is not null
            // wins. If MiningPost.WorkGate returns null for a fishing post, the chain falls
            // through to FishingPost.WorkGate. A post that none of the four recognises gets null.
            // Put a new post type into this chain, or its gate is never consulted.
            PostWork.EnableGate
            = (post) => MiningPost.WorkGate(post)
                ?? FishingPost.WorkGate(post)
                ?? ForagePost.WorkGate(post)
                ?? GuardPost.WorkGate(post);

            // These components live on the plugin's own GameObject, so they share its lifetime and
            // get Unity's Update and other callbacks without a scene object of their own.
            gameObject.AddComponent<MiningNetwork>();
            gameObject.AddComponent<FishingNetwork>();
            gameObject.AddComponent<UpkeepNetwork>();
            gameObject.AddComponent<ForageNetwork>();
            gameObject.AddComponent<GuardNetwork>();
            gameObject.AddComponent<BuilderNetwork>();
            gameObject.AddComponent<MiningMapRing>();
            gameObject.AddComponent<WorkerWatchReport>();
            gameObject.AddComponent<WorkerWatchMap>();
            gameObject.AddComponent<DevRaidNetwork>();
            gameObject.AddComponent<HaulerMap>();
            gameObject.AddComponent<FarmHarvestNetwork>();
            gameObject.AddComponent<RuntimePerformance>();
            gameObject.AddComponent<HaulerNetwork>();
            gameObject.AddComponent<GeneralNetwork>();
            gameObject.AddComponent<ProgressionNetwork>();
            gameObject.AddComponent<ContentGate>();
            gameObject.AddComponent<SerpentNetwork>();
            gameObject.AddComponent<SerpentCatalogue>();
            gameObject.AddComponent<SerpentFleet>();
            gameObject.AddComponent<WorkerDirectory>();
            gameObject.AddComponent<SerpentMap>();

            gameObject.AddComponent<SerpentActivity>();
            gameObject.AddComponent<DungeonHold>();
            gameObject.AddComponent<DungeonGates>();
            gameObject.AddComponent<DungeonProbe>();
            gameObject.AddComponent<MiningActivity>();
            gameObject.AddComponent<MiningCutLanding>();
            gameObject.AddComponent<FishingActivity>();
            gameObject.AddComponent<ForageActivity>();
            gameObject.AddComponent<GuardActivity>();
            gameObject.AddComponent<HaulerActivity>();

            // The settings are bound to the BepInEx config before AwayWork is added. AddComponent
            // runs a component's Awake right away on an active object, so any entries it reads at
            // startup already exist.
            AwayWork.Bind(Config);
            BuildCamera.Bind(Config);
            Blueprints.Bind(Config);
            gameObject.AddComponent<AwayWork>();

            gameObject.AddComponent<SerpentTravel>();
            gameObject.AddComponent<SerpentHover>();
            gameObject.AddComponent<SerpentLure>();

            // SerpentBody raises these callbacks without knowing about the panel or selection
            // types. All of them are cleared to null in OnDestroy.
            SerpentBody.OpenPanel = SerpentPanel.Open;
            SerpentBody.WandUsed = SerpentSelection.UseMounted;
            // Boarding is allowed only when a serpent record can be read for this object. It must
            // also be in the default travel mode and carry no cargo, with no pending action and
            // not dead. A record with TravelMode set to anything other than its default, or with
            // HasCargo true, returns false. So does a missing record.
            SerpentBody.CanBoard = z =>
            {
                SerpentState s = SerpentRecord.Read(z);
                return s != null
                    && s.TravelMode == default
                    && !s.HasCargo && !s.Pending && !s.Dead;
            };

            // When the serpent network reports a taming, SerpentVisual.Strike is the handler that
            // runs.
            SerpentNetwork.Tamed = SerpentVisual.Strike;

            gameObject.AddComponent<HaulerFilterButton>();
            gameObject.AddComponent<VaultWindow>();

            gameObject.AddComponent<WorkerSelectionVisual>();
            gameObject.AddComponent<WandAreaPreview>();
            gameObject.AddComponent<FarmStorageNetwork>();
            gameObject.AddComponent<FarmSpiritNetwork>();
            gameObject.AddComponent<FarmSettingsNetwork>();
            gameObject.AddComponent<PlantingSettingsNetwork>();
            gameObject.AddComponent<FarmCensusNetwork>();
            gameObject.AddComponent<FarmBreedingNetwork>();
            // The breeding patches are installed after the breeding network component is in place.
            FarmBreedingPatches.Start();
            FarmAnimalTiming.StartPatches();
            FarmAttachment.StartPatches();
            HaulerAttachment.StartPatches();
            HaulerRelay.StartPatches();
            PostSpacing.StartPatches();

            MiningAttachment.StartPatches();
            FishingAttachment.StartPatches();
            FishingBait.StartPatches();
            UpkeepAttachment.StartPatches();
            ForageAttachment.StartPatches();
            GuardSpawner.StartPatches();
            GuardAttachment.StartPatches();
            BuilderAttachment.StartPatches();

            FarmStarFood.StartPatches();
            FarmBoarVisuals.StartPatches();
            // FarmStarFood takes part twice: once as a patch set and once as a component on the
            // plugin object.
            gameObject.AddComponent<FarmStarFood>();
            TestFieldTerrain.Start();

            ProgressionRecord.StartRegistration();
            ProgressionPatches.Start();
            ContentGate.StartPatches();
            // The handler runs when Jotunn finishes registering pieces, and only then are all
            // work-gate pieces known. OnDestroy unsubscribes it, since a static event would
            // otherwise keep a handler pointing at this plugin.
            PieceManager.OnPiecesRegistered += WorkGates.LogMissing;

            // The developer console starts last and gets the same config file as the other bound
            // settings.
            DevConsole.Start(Config);
        }

        /// <summary>
        /// Runs when Unity destroys the plugin component. Each patch set and registration started
        /// in Awake has a matching Stop here. On top of those, it cancels every active selection
        /// and closes every window, so no UI is left open after teardown.
        /// </summary>
        private void OnDestroy()
        {
            // Stop calls are not in the exact reverse of Awake's start order. The progression and
            // content-gate teardown runs near the top.
            FarmPostRegistration.Stop();
            ProgressionRecord.StopRegistration();
            ProgressionPatches.Stop();
            ContentGate.StopPatches();
            PieceManager.OnPiecesRegistered -= WorkGates.LogMissing;
            FarmSpiritRegistration.Stop();
            SpiritDamage.Stop();
            FarmUpgradeRegistration.Stop();
            DeerRegistration.Stop();
            FarmTrough.Stop();
            FarmAnimalSounds.Stop();
            CenterMessageWrap.Stop();
            FarmAnimalDrawing.Stop();
            FarmHerdCollisions.Stop();
            FarmHerdCalm.Stop();
            FieldRune.Stop();
            LightningRune.Stop();
            SerpentDepot.Stop();
            VaultRegistration.Stop();
            SerpentCartography.Shutdown();
            SerpentPatches.Stop();
            SerpentLure.StopPatches();
            SerpentCargoPanel.StopPatches();
            SerpentRecovery.Stop();
            // Selections are cancelled and panels closed before the SerpentBody hooks are cleared.
            // Otherwise a panel could still fire into callbacks that are about to become null.
            SerpentSelection.Cancel();
            SerpentPanel.Close();
            SerpentDepotPanel.Close();
            SerpentBody.OpenPanel = null;
            SerpentBody.WandUsed = null;
            SerpentBody.CanBoard = null;
            SerpentNetwork.Tamed = null;
            PlantingRegistration.Stop();
            BerryRegistration.Stop();
            HaulerRegistration.Stop();
            GeneralRegistration.Stop();
            GeneralPatches.Stop();
            GeneralSelection.Cancel();
            HaulerInput.Stop();
            HaulerSelection.Cancel();
            PlantHarvestPatches.Stop();
            PlantGrowth.StopPatches();
            ContainerInputTiming.Stop();
            PlantTreePatches.Stop();
            // Once this is null, plant storage no longer consults planting work when unlinking.
            PlantStorage.BlocksUnlink = null;
            FarmCommandWand.Stop();
            WandBuildMode.Stop();
            LecternRegistration.Stop();
            ChestStations.Stop();
            LecternWindow.Close();
            ReevesBoardRegistration.Stop();
            ReevesBoardWindow.Close();
            FarmRecoveryRecord.StopRegistration();
            FarmHarvestPatches.Stop();
            FarmInventoryPanel.StopPatches();
            HaulerCargoPanel.StopPatches();
            GeneralCargoPanel.StopPatches();
            MiningRegistration.Stop();
            RenewalRune.Stop();
            MiningCargoPanel.StopPatches();
            MiningPatches.Stop();
            VaultPatches.Stop();
            // Excavation is unregistered next to the rest of the mining shutdown, before the
            // mining selection and panel are torn down.
            MiningExcavation.Unregister();
            MiningSelection.Cancel();
            MiningPanel.Close();
            FishingRegistration.Stop();
            FishingCargoPanel.StopPatches();
            FishingSelection.Cancel();
            FishingPanel.Close();
            UpkeepRegistration.Stop();
            UpkeepCargoPanel.StopPatches();
            UpkeepSelection.Cancel();
            UpkeepPanel.Close();
            ForageRegistration.Stop();
            ForageCargoPanel.StopPatches();
            ForagePick.Stop();
            ForageSelection.Cancel();
            ForagePanel.Close();
            GuardRegistration.Stop();
            GuardCargoPanel.StopPatches();
            GuardLoot.Stop();
            GuardFollow.Stop();
            GuardAssign.Stop();
            MiningCryptNavigation.Stop();
            GuardSelection.Cancel();
            GuardPanel.Close();
            BuilderRegistration.Stop();
            BuilderCargoPanel.StopPatches();
            BuilderSelection.Cancel();
            BuilderPanel.Close();
            BuildCamera.Stop();
            Blueprints.Stop();
            MeasuringRod.Stop();
            BuilderRebuild.Stop();
            // After this, posts have no work gate to query.
            PostWork.EnableGate = null;
            FarmBreedingPatches.Stop();
            FarmAnimalTiming.StopPatches();
            FarmAttachment.StopPatches();
            HaulerAttachment.StopPatches();
            HaulerRelay.StopPatches();
            PostSpacing.StopPatches();
            MiningAttachment.StopPatches();
            FishingAttachment.StopPatches();
            FishingBait.StopPatches();
            UpkeepAttachment.StopPatches();
            ForageAttachment.StopPatches();
            GuardSpawner.StopPatches();
            GuardAttachment.StopPatches();
            BuilderAttachment.StopPatches();

            FarmStarFood.StopPatches();
            FarmBoarVisuals.StopPatches();
            // The developer console and test terrain are stopped last, after every gameplay
            // module.
            DevConsole.Stop();
            TestFieldTerrain.Stop();
        }
    }
}
