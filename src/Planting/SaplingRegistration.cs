/*
 * Turns a native beech sapling into one new Cultivator piece for each entry in Species. Register
 * looks up each entry's wood item and grown tree prefabs and checks their components. It then
 * clones Base into a piece that costs one of that wood, and passes the clone through Configure and
 * InstallModels before adding it. Configure points the cloned Plant at the listed trees and sets
 * its biome, tolerances, scale, cost and icon. InstallModels swaps the inherited meshes for
 * embedded artwork. Any missing prefab, component or artwork throws instead of adding a partial
 * piece, so the native prefabs must already resolve when Register runs.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting;

// Registers planted native saplings as new buildable pieces.
internal static class SaplingRegistration
{
    /// <summary>
    /// Every species is cloned from this one native piece, and the errors in Configure and
    /// InstallModels name it when the clone lacks parts.
    /// </summary>
    internal const string Base = "Beech_Sapling";
    /// <summary>
    /// Configure copies this and MaxScale onto each cloned Plant's scale range.
    /// </summary>
    internal const float MinScale = 0.8f;
    internal const float MaxScale = 1.2f;

    /// <summary>
    /// Immutable description of one species: the new piece name, the wood it costs, the biome
    /// override and the tree prefabs it may grow into.
    /// </summary>
    internal sealed class Sapling
    {
        internal readonly string Prefab;
        internal readonly string Family;
        internal readonly string Name;
        internal readonly string ItemName;
        internal readonly string Description;
        internal readonly string[] Grown;
        /// <summary>
        /// Null keeps the biome mask inherited from the beech clone, because Configure only
        /// overwrites it when a value is set; the Yggdrasil shoot relies on this.
        /// </summary>
        internal readonly Heightmap.Biome? Biomes;

        internal Sapling(string prefab, string family, string name, string item,
            Heightmap.Biome? biomes, string description, params string[] grown)
        {
            Prefab = prefab;
            Family = family;
            Name = name;
            ItemName = item;
            Biomes = biomes;
            Description = description;
            Grown = grown;
        }
    }

    /// <summary>
    /// Each entry becomes one registered piece, in this order. A failure on an earlier entry throws
    /// before later entries are registered.
    /// </summary>
    internal static readonly Sapling[] Species =
    {
        new Sapling("Fenvelor_AshwoodSapling", "Ashwood", "Ashwood sapling", "Blackwood",
            Heightmap.Biome.AshLands, "Grows into an Ashlands tree. Plant it in the Ashlands.",
            "AshlandsTree1", "AshlandsTree3", "AshlandsTree4",
            "AshlandsTree5", "AshlandsTree6", "AshlandsTree6_big"),
        new Sapling("Fenvelor_YggdrasilShoot", "Yggdrasil", "Yggdrasil shoot", "YggdrasilWood",
            null, "Grows into a Yggdrasil tree. Plant it in the Meadows, Black Forest or Plains.",
            "YggaShoot1", "YggaShoot2", "YggaShoot3")
    };

    internal static void Register()
    {
        foreach (Sapling sapling in Species)
        {
            // The wood item is both the build cost and the source of the piece icon in Configure.
            GameObject prefab = PrefabManager.Instance.GetPrefab(sapling.ItemName);
            GameObject[] grown = sapling.Grown.Select(name =>
                PrefabManager.Instance.GetPrefab(name)).ToArray();
            // All grown prefabs must carry TreeBase and ZNetView. If one of the six Ashwood trees
            // fails the check, the whole species throws and no piece is added.
            if (!prefab || !prefab.GetComponent<ItemDrop>() ||
                grown.Any(g => !g || !g.GetComponent<TreeBase>() || !g.GetComponent<ZNetView>()))
                throw new InvalidOperationException("Native tree or wood missing for " + sapling.Name);
            CustomPiece piece = new CustomPiece(sapling.Prefab, Base, new PieceConfig
            {
                Name = sapling.Name,
                Description = sapling.Description,
                // Use Cultivator, not Hoe, so a dedicated server's native terrain table exists.
                PieceTable = "Cultivator",
                Enabled = true,
                Requirements = new[] { new RequirementConfig(sapling.ItemName, 1) }
            });
            // The clone is configured before AddPiece, so m_resources is set directly on the piece
            // as well as through the PieceConfig requirement.
            Configure(piece.PiecePrefab, sapling, grown, prefab.GetComponent<ItemDrop>());
            if (!PieceManager.Instance.AddPiece(piece))
                throw new InvalidOperationException("Sapling registration failed: " + sapling.Prefab);
        }
    }

    internal static void Configure(GameObject prefab, Sapling sapling, GameObject[] grown, ItemDrop input)
    {
        // Plant and Piece both come from the beech clone; without either there is nothing to
        // retarget.
        Plant plant = prefab.GetComponent<Plant>();
        Piece piece = prefab.GetComponent<Piece>();
        if (!plant || !piece) throw new InvalidOperationException("Native sapling lacks its plant: " + Base);
        plant.m_name = sapling.Name;
        plant.m_grownPrefabs = grown;
        if (sapling.Biomes.HasValue) plant.m_biome = sapling.Biomes.Value;
        // Heat tolerance is overwritten from the final biome mask, so it follows the Ash Lands
        // check alone. Cold is ORed onto the inherited value, so it never switches off a tolerance
        // the clone already had.
        plant.m_tolerateHeat = BerryRegistration.Tolerates(plant.m_biome, Heightmap.Biome.AshLands);
        plant.m_tolerateCold = plant.m_tolerateCold || BerryRegistration.Tolerates(plant.m_biome,
            Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth);
        plant.m_minScale = MinScale;
        plant.m_maxScale = MaxScale;
        // m_recover false means the wood is not given back when the sapling piece is removed.
        piece.m_resources = new[] { new Piece.Requirement
        { m_resItem = input, m_amount = 1, m_recover = false } };
        // When the wood has no icons, the piece keeps the icon it inherited from the beech
        // sapling.
        if (input.m_itemData.m_shared.m_icons.Length > 0) piece.m_icon = input.m_itemData.m_shared.m_icons[0];
        InstallModels(prefab, plant, sapling);
    }

    /// <summary>
    /// Replaces every growth phase's inherited meshes with embedded models and rebuilds LOD data
    /// over the new renderers.
    /// </summary>
    internal static void InstallModels(GameObject prefab, Plant plant, Sapling sapling)
    {
        // Pivots are captured before the LOD groups are destroyed below, and only when the first
        // group found has at least one level; otherwise no LOD data is reinstalled.
        LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
        BerryRegistration.Levels pivots = lod && lod.lodCount > 0 ?
            BerryRegistration.Levels.Of(prefab, 0f, null) : null;
        // Removing every LODGroup stops the clone from referencing the renderers that the loop
        // deletes.
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(group);
        (GameObject phase, string role, string visual)[] phases =
        {
            (plant.m_healthy, "Healthy", "healthy"), (plant.m_unhealthy, "Unhealthy", "unhealthy"),
            (plant.m_healthyGrown, "Healthy", "healthy"), (plant.m_unhealthyGrown, "Unhealthy", "unhealthy")
        };
        // The healthy and unhealthy phases are required. The grown phases are optional and are
        // skipped below when null.
        if (!plant.m_healthy || !plant.m_unhealthy)
            throw new InvalidOperationException("Native sapling lacks its phases: " + Base);
        var installed = new System.Collections.Generic.HashSet<GameObject>();
        var visuals = new System.Collections.Generic.List<Renderer>();
        foreach ((GameObject phase, string role, string visual) in phases)
        {
            // The grown phases share role and visual names with the sapling phases. If a grown
            // phase is the same object as an earlier phase, Add returns false and the model is not
            // installed twice.
            if (!phase || !installed.Add(phase)) continue;
            foreach (Renderer renderer in phase.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in phase.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(filter);
            var piece = BlenderPieceVisual.Sapling(sapling.Prefab, role, visual);
            // The model is placed at the prefab's origin first. SetParent with true then keeps
            // that world pose under the phase, so the phase's own local offset is not added.
            GameObject model = UnityEngine.Object.Instantiate(
                EmbeddedArt.Asset<GameObject>(piece.Resource, piece.Model), prefab.transform, false);
            model.name = piece.Visual + "_model";
            model.transform.SetParent(phase.transform, true);
            // Copying the phase layer onto every child makes the new model render and collide like
            // the meshes it replaces.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = phase.layer;
            visuals.AddRange(model.GetComponentsInChildren<Renderer>(true));
        }
        // Zero renderers across all phases means no artwork loaded, and the piece would be
        // invisible.
        if (visuals.Count == 0) throw new InvalidOperationException(sapling.Name + " artwork is incomplete.");
        // All renderers from every phase go into a single LOD level.
        pivots?.Install(prefab, new[] { visuals.ToArray() });
        Jotunn.Logger.LogInfo("Fenvelor " + sapling.Name + " models installed.");
    }
}
