/*
 * Registers plantable berry bushes once the game's own prefabs are loaded. Start hooks Register to
 * the vanilla-prefab event, and Register unhooks itself before doing any work. For each entry in
 * Species, Register clones the native bush into a mature bush with new art. It then builds a
 * Cultivator seedling piece from the carrot sapling; the seedling grows into that bush and costs
 * one berry. Once every species is registered, the shared plant catalog is initialized and Ready
 * is set; any exception instead leaves Ready false and is logged.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Fenvelor.Planting
{
    internal static class BerryRegistration
    {
        /// <summary>
        /// Describes one berry species: the native bush prefab to clone, the item a seedling
        /// consumes, and the biomes where the seedling may grow.
        /// </summary>
        internal sealed class Berry
        {
            internal readonly string Family, NativeName, ItemName, SeedlingName, MatureName;
            internal readonly Heightmap.Biome Biomes;
            internal Berry(string family, string native, string item, Heightmap.Biome biomes)
            {
                Family = family; NativeName = native; ItemName = item; Biomes = biomes;
                // Prefab names are derived from Family, so Family must be unique across Species;
                // "Raspberry" gives "Fenvelor_RaspberrySeedling" and "Fenvelor_RaspberryBush".
                SeedlingName = "Fenvelor_" + family + "Seedling"; MatureName = "Fenvelor_" + family + "Bush";
            }
        }
        internal static readonly Berry[] Species =
        {
            new Berry("Raspberry", "RaspberryBush", "Raspberry", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains),
            new Berry("Blueberry", "BlueberryBush", "Blueberries", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains),
            new Berry("Cloudberry", "CloudberryBush", "Cloudberry", Heightmap.Biome.Plains)
        };
        /// <summary>
        /// True only after every species and the plant catalog registered without an exception.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Register removes itself on entry, so calling Start once is enough; Stop also lets the
        /// hook be withdrawn before the event fires.
        /// </summary>
        internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; }
        internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }

        private static void Register()
        {
            // Unhooking first makes registration run at most once, even if the event is raised
            // again later, so prefabs are never cloned twice under the same names.
            Stop();
            try
            {
                foreach (Berry berry in Species)
                {
                    GameObject native = PrefabManager.Instance.GetPrefab(berry.NativeName), input = PrefabManager.Instance.GetPrefab(berry.ItemName);
                    // The clone and the seedling setup below read the Pickable, Destructible and
                    // ItemDrop components without null checks, so a missing one aborts here with
                    // the species named in the message.
                    if (!native || !native.GetComponent<Pickable>() || !native.GetComponent<Destructible>() || !input || !input.GetComponent<ItemDrop>()) throw new InvalidOperationException("Native berry missing: " + berry.NativeName);
                    GameObject mature = PrefabManager.Instance.CreateClonedPrefab(berry.MatureName, native);
                    InstallBush(mature, berry);
                    CustomPrefab matureSpec = new CustomPrefab(mature, false);
                    if (!matureSpec.IsValid()) throw new InvalidOperationException("Invalid berry bush: " + berry.MatureName);
                    PrefabManager.Instance.AddPrefab(matureSpec);

                    // Every seedling is a copy of the carrot sapling piece, so it starts with the
                    // Plant and Piece components that ConfigureSeedling expects.
                    string nativeSapling = "sapling_carrot";
                    CustomPiece seedling = new CustomPiece(berry.SeedlingName, nativeSapling, new PieceConfig { Name = berry.Family + " seedling", Description = "Grows into a berry bush. Needs cultivated ground and room to grow.", PieceTable = "Cultivator", Enabled = true, Requirements = new[] { new RequirementConfig(berry.ItemName, 1, 0, true) } });
                    ConfigureSeedling(seedling.PiecePrefab, mature, berry, input.GetComponent<ItemDrop>());
                    if (!PieceManager.Instance.AddPiece(seedling)) throw new InvalidOperationException("Berry seedling registration failed: " + berry.SeedlingName);
                }
                // Runs only after the loop finishes. An exception partway through leaves the
                // species already added still registered, while Ready stays false and the catalog
                // is not initialized.
                PlantCatalog.Initialize();
                Ready = true;
                Logger.LogInfo("Fenvelor planting catalog verified: " + PlantCatalog.Entries.Count + " crop, berry and native sapling variants.");
            }
            catch (Exception e) { Ready = false; Logger.LogError("Fenvelor berry/catalog registration failed: " + e); }
        }

        /// <summary>
        /// Turns the cloned sapling into a seedling that grows into the given mature bush. It is
        /// limited to cultivated ground in the species' biomes and consumes one unrecoverable berry
        /// item.
        /// </summary>
        internal static void ConfigureSeedling(GameObject seedling, GameObject mature, Berry berry, ItemDrop input)
        {
            Plant plant = seedling.GetComponent<Plant>();
            Piece piece = seedling.GetComponent<Piece>();
            plant.m_name = berry.Family + " seedling";
            plant.m_grownPrefabs = new[] { mature };
            plant.m_growTime = 4000f; plant.m_growTimeMax = 5000f;
            // The grow radius follows the mature bush's collider footprint but never drops below
            // 1, so small bushes still reserve room around them.
            plant.m_growRadius = Mathf.Max(1f, PlantCatalog.ColliderFootprint(mature, 1f));
            plant.m_needCultivatedGround = true; plant.m_biome = berry.Biomes; plant.m_minScale = plant.m_maxScale = 1f; plant.m_destroyIfCantGrow = false;
            piece.m_cultivatedGroundOnly = true; piece.m_groundOnly = true; piece.m_resources = new[] { new Piece.Requirement { m_resItem = input, m_amount = 1, m_recover = false } };
            // The piece keeps the sapling's icon when the berry item has no icons.
            if (input.m_itemData.m_shared.m_icons.Length > 0) piece.m_icon = input.m_itemData.m_shared.m_icons[0];
            // Only LODGroups on the root are removed here; those on child visuals go when the old
            // visual objects are destroyed below.
            foreach (LODGroup group in seedling.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(group);
            // Old visuals are destroyed before the new models are parented, so the copied carrot
            // art never renders alongside the berry art.
            foreach (GameObject old in new[] { plant.m_healthy, plant.m_unhealthy, plant.m_healthyGrown, plant.m_unhealthyGrown })
                if (old) UnityEngine.Object.DestroyImmediate(old);
            plant.m_healthy = Model(seedling, BlenderPieceVisual.Plant(berry.Family, "SeedlingHealthy", "healthy"));
            plant.m_unhealthy = Model(seedling, BlenderPieceVisual.Plant(berry.Family, "SeedlingUnhealthy", "unhealthy"));
            plant.m_healthyGrown = Model(seedling, BlenderPieceVisual.Plant(berry.Family, "SeedlingHealthyGrown", "healthy_grown"));
            plant.m_unhealthyGrown = Model(seedling, BlenderPieceVisual.Plant(berry.Family, "SeedlingUnhealthyGrown", "unhealthy_grown"));
            // Only the healthy seedling model starts visible; the other three states are hidden
            // until the Plant component switches them.
            plant.m_healthy.SetActive(true); plant.m_unhealthy.SetActive(false); plant.m_healthyGrown.SetActive(false); plant.m_unhealthyGrown.SetActive(false);
        }

        /// <summary>
        /// Removes every LOD group, renderer and mesh filter from the cloned bush, including
        /// inactive children, and attaches new bush and berry models. The Pickable and Destructible
        /// components on the clone are kept.
        /// </summary>
        internal static void InstallBush(GameObject mature, Berry berry)
        {
            Pickable pickable = mature.GetComponent<Pickable>();
            foreach (LODGroup group in mature.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            if (pickable.m_hideWhenPicked) UnityEngine.Object.DestroyImmediate(pickable.m_hideWhenPicked);
            foreach (Renderer renderer in mature.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in mature.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(filter);
            Model(mature, BlenderPieceVisual.Plant(berry.Family, "Bush", "Bush"));
            // The berry model becomes the object that Pickable hides when picked, so picking
            // leaves the bare bush model visible.
            pickable.m_hideWhenPicked = Model(mature, BlenderPieceVisual.Plant(berry.Family, "BushBerrys", "Berrys"));
        }

        /// <summary>
        /// Instantiates an embedded art model under the parent at local zero and names it after the
        /// visual. It also copies the parent's layer onto every child so the art shares the
        /// parent's layer.
        /// </summary>
        private static GameObject Model(GameObject parent, BlenderPiece art)
        {
            GameObject visual = UnityEngine.Object.Instantiate(EmbeddedArt.Asset<GameObject>(art.Resource, art.Model), parent.transform, false);
            visual.name = art.Visual; foreach (Transform child in visual.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = parent.layer;
            return visual;
        }
    }
}
