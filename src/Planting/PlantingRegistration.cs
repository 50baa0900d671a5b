/*
 * Registers the planting content with Jotunn once vanilla prefabs are available. It builds two
 * shrine pieces, two spirit creatures and two summoning-stone items, each made once for crops and
 * once for trees. Start hooks Register to PrefabManager.OnVanillaPrefabsAvailable, and Register
 * unhooks itself before doing any work, so the build runs at most once per Start. A failure in any
 * of the three stages is caught and logged, and Ready stays false. Ready becomes true only after
 * all six registrations succeed. The name constants let other code find these prefabs by the same
 * strings.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class PlantingRegistration
    {
        internal const string PostName = "Fenvelor_PlantingPost";
        internal const string TreePostName = "Fenvelor_TreePost";
        internal const string SpiritName = "Fenvelor_PlantSpirit";
        internal const string TreeSpiritName = "Fenvelor_TreeSpirit";
        internal const string OfferingName = "Fenvelor_PlantOffering";
        internal const string TreeOfferingName = "Fenvelor_TreeOffering";
        internal const string OfferingLabel = "Seedsower summoning stone";
        internal const string TreeOfferingLabel = "Grovetender summoning stone";
        /// <summary>
        /// Set only by Register: true after every piece, spirit and item was added, false after any
        /// stage threw.
        /// </summary>
        internal static bool Ready { get; private set; }

        internal static void Start()
        {
            // Call this before vanilla prefabs load, because Register runs only from the event.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static void Register()
        {
            // Unsubscribes first, so a later firing of the event cannot register the same prefabs
            // a second time, even when this run fails.
            Stop();
            try
            {
                // Runs with false for the crop shrine first and true for the tree shrine second;
                // each tree-dependent name, text and recipe below picks its variant from this
                // flag.
                foreach (bool tree in new[] { false, true })
                {
                    string name = tree ? TreePostName : PostName;
                    string model = "wood_pole";
                    PieceConfig config = new();
                    config.Name = tree ? "Grovetender shrine" : "Seedsower shrine";
                    config.Description = "Home for two " + (tree ? "Grovetenders, which plant and fell trees nearby"
                        : "Seedsowers, which plant and harvest crops and berries nearby") +
                        ". Use a " + (tree ? "Grovetender" : "Seedsower") +
                        " summoning stone on it, then open it to set the area and chests.";
                    config.PieceTable = "Fenvelor_WandPieces";
                    config.Category = "Fenvelor";
                    config.Enabled = true;
                    config.Requirements = tree
                        ? new[] { new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("BeechSeeds", 5, 0, true) }
                        : new[] { new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("CarrotSeeds", 5, 0, true) };
                    // The piece is cloned from the vanilla wood_pole prefab. Components are added
                    // to PiecePrefab before AddPiece, so the registered piece carries them.
                    CustomPiece custom = new(name, model, config);
                    Farming.BlenderPieceVisual.Install(
                        custom.PiecePrefab,
                        tree ? Farming.BlenderPieceVisual.TreePost : Farming.BlenderPieceVisual.CropPost);
                    custom.PiecePrefab.AddComponent<PlantingPost>();
                    custom.PiecePrefab.AddComponent<Farming.FarmPost>();
                    // A false return is turned into an exception, so the catch below logs it and
                    // clears Ready.
                    if (!PieceManager.Instance.AddPiece(custom))
                    {
                        throw new InvalidOperationException("Planting post registration failed");
                    }
                }

                GameObject body = PrefabManager.Instance.GetPrefab("Wraith");
                // Both spirits are cloned from the vanilla Wraith. Every listed component must
                // already be on it; otherwise the stage stops before any spirit is created.
                if (!body || !body.GetComponent<Humanoid>() || !body.GetComponent<MonsterAI>() || !body.GetComponent<ZNetView>() || !body.GetComponent<Rigidbody>() || !body.GetComponent<CapsuleCollider>())
                {
                    throw new InvalidOperationException("Native spirit body unavailable");
                }
                foreach (bool tree in new[] { false, true })
                {
                    GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(tree ? TreeSpiritName : SpiritName, body);
                    Farming.FarmSpiritRegistration.Configure(spirit);
                    PlantTwinVisual.Apply(spirit, tree);
                    spirit.AddComponent<PlantCastingVisual>();
                    spirit.GetComponent<Character>().m_name = tree ? "Grovetender" : "Seedsower";
                    // The clone is wrapped without fixing references. IsValid is checked before
                    // AddPrefab, so an invalid clone aborts registration instead of being added.
                    CustomPrefab prefab = new(spirit, false);
                    if (!prefab.IsValid())
                    {
                        throw new InvalidOperationException("Plant spirit prefab invalid");
                    }
                    PrefabManager.Instance.AddPrefab(prefab);
                }

                // Stones are cloned from the GreydwarfEye item. The crop stone is crafted at the
                // forge and the tree stone at the workbench, both at station level 1, one stone
                // per craft.
                foreach (bool tree in new[] { false, true })
                {
                    string name = tree ? TreeOfferingName : OfferingName;
                    string source = "GreydwarfEye";
                    ItemConfig config = new();
                    config.Name = tree ? TreeOfferingLabel : OfferingLabel;
                    config.Description = "Look at a " + (tree ? "Grovetender" : "Seedsower") +
                        " shrine and press this stone's hotbar key. The first one summons two " +
                        (tree ? "Grovetenders" : "Seedsowers") + "; later ones replace one that was lost.";
                    config.Enabled = true;
                    config.CraftingStation = tree ? "piece_workbench" : "forge";
                    config.MinStationLevel = 1;
                    config.Amount = 1;
                    config.Requirements = tree
                        ? new[] { new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Resin", 3, 0, true), new RequirementConfig("BeechSeeds", 2, 0, true) }
                        : new[] { new RequirementConfig("GreydwarfEye", 5, 0, true), new RequirementConfig("Resin", 3, 0, true), new RequirementConfig("Carrot", 3, 0, true) };
                    CustomItem custom = new(name, source, config);
                    Farming.RunicItemVisual.Install(
                        custom.ItemPrefab,
                        tree ? Farming.BlenderPieceVisual.TreeOffering : Farming.BlenderPieceVisual.CropOffering);
                    if (!ItemManager.Instance.AddItem(custom))
                    {
                        throw new InvalidOperationException("Plant offering registration failed");
                    }
                }

                Ready = true;
                Jotunn.Logger.LogInfo("Fenvelor planting post and offering registered. Planting work uses the shared worker framework.");
            }
            catch (Exception error)
            {
                // Catching every exception keeps a failure from leaving the event handler. Nothing
                // here removes prefabs added before the failing step, while Ready reports false.
                Ready = false;
                Jotunn.Logger.LogError("Fenvelor planting registration failed: " + error);
            }
        }
    }
}
