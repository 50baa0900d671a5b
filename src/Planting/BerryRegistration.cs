/*
 * Builds cultivated berry bushes and their seedlings once the game's prefabs can be read. For each
 * species it clones the native bush and checks it. It can copy yield settings from another
 * pickable and can swap in embedded models. Then it adds the clone and makes a Cultivator piece
 * whose Plant grows into that clone. After every species, sapling registration and the plant
 * catalog run, and Ready records whether the whole pass finished. Visual swaps go through Levels,
 * which reads LOD settings from a prefab before its old LOD groups are destroyed and rebuilds a
 * group over the new renderers.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Fenvelor.Farming;
using Action = System.Action;
using Object = UnityEngine.Object;

namespace Fenvelor.Planting;

/// <summary>
/// Berry families grown from seedlings. Seedlings use the carrot sapling as a
/// cultivated-ground template, then receive mature spacing derived from the
/// bush collider footprint.
/// </summary>
internal static class BerryRegistration
{
    /// <summary>
    /// Shared biome mask for the farm-friendly species; Lingonberry and Vineberry OR extra biomes
    /// onto it.
    /// </summary>
    private const Heightmap.Biome FarmBiomes = Heightmap.Biome.BlackForest |
        Heightmap.Biome.Meadows | Heightmap.Biome.Plains;

    /// <summary>
    /// Passed to Levels.Of as the fallback LOD group size when a bush prefab has no usable
    /// LODGroup.
    /// </summary>
    internal const float BushSize = 2.91f;
    internal const float SeedlingSize = 0.65f;

    /// <summary>
    /// Family names must stay unique, because they form the clone names. The first three entries
    /// use the public constructor, so they get art with wild name equal to the native bush.
    /// Cloudberry passes false, so it gets no low-poly far level. Vineberry clones the blueberry
    /// bush and takes its pick amount and respawn time from the VineAsh pickable.
    /// </summary>
    internal static readonly Berry[] Species =
    {
        new("Raspberry", "RaspberryBush", "Raspberry",
            FarmBiomes, true),
        new("Blueberry", "BlueberryBush", "Blueberries",
            FarmBiomes, true),
        new("Cloudberry", "CloudberryBush", "Cloudberry",
            Heightmap.Biome.Plains, false),
        Berry.Grown("Lingonberry", "LingonberryBush", "Lingonberry",
            Heightmap.Biome.DeepNorth | FarmBiomes,
            "LingonberryBush"),
        Berry.Grown("Vineberry", "BlueberryBush", "Vineberry",
            Heightmap.Biome.AshLands | FarmBiomes,
            null, "VineAsh"),
    };

    // Fallback LOD heights for sources without an LOD group. The bush
    // reference size is 2.91m; the low-poly form is about 39% of its height.
    // The seedling reference is 0.65m.
    internal static readonly float[] BushHeights = { .203f, .079f };
    /// <summary>
    /// A single entry means every seedling LOD level built from this fallback uses .037 as its cull
    /// height.
    /// </summary>
    internal static readonly float[] SeedlingHeights = { .037f };

    /// <summary>
    /// True only after every species, the saplings and the catalog registered without an exception.
    /// </summary>
    internal static bool Ready
    {
        get;
        private set;
    }

    internal static void Start()
    {
        // Registration waits for this event because GetPrefab below needs the native bushes and
        // items to exist.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    private static void Register()
    {
        // Unsubscribing before doing any work means a later raise of the event never reruns
        // registration, even when this run throws.
        Stop();

        try
        {
            foreach (Berry berry in Species)
            {
                GameObject sourceBush =
                    PrefabManager.Instance.GetPrefab(berry.NativeName);
                GameObject yield =
                    PrefabManager.Instance.GetPrefab(berry.ItemName);

                // Stays null when the species has no YieldFrom, or when that prefab is missing or
                // lacks a Pickable; the check below rejects the latter two.
                Pickable sourcePickable = berry.YieldFrom == null ? null :
                    PrefabManager.Instance.GetPrefab(berry.YieldFrom)
                        ?.GetComponent<Pickable>();

                // A missing native part throws instead of skipping. That aborts the loop: earlier
                // species stay registered, later ones and the catalog are not, and Ready stays
                // false.
                if (!sourceBush || !sourceBush.GetComponent<Pickable>() ||
                    !sourceBush.GetComponent<Destructible>() ||
                    !yield || !yield.GetComponent<ItemDrop>() ||
                    (berry.YieldFrom != null &&
                     (!sourcePickable || sourcePickable.m_amount <= 0)))
                {
                    throw new InvalidOperationException(
                        "Native berry missing: " + berry.NativeName);
                }

                GameObject mature = PrefabManager.Instance.CreateClonedPrefab(
                    berry.MatureName, sourceBush);

                // Only YieldFrom species reach this; others keep the native bush's item, amount
                // and respawn time unchanged.
                if (sourcePickable)
                {
                    Pickable pickable = mature.GetComponent<Pickable>();
                    pickable.m_itemPrefab = yield;
                    pickable.m_amount = sourcePickable.m_amount;
                    pickable.m_respawnTimeMinutes =
                        sourcePickable.m_respawnTimeMinutes;
                }

                // All five Species entries have Art set; only berries made with Berry.StandIn keep
                // the native bush visuals.
                if (berry.Art)
                {
                    InstallBush(mature, berry);
                }

                CustomPrefab maturePrefab = new CustomPrefab(mature, false);
                if (!maturePrefab.IsValid())
                {
                    throw new InvalidOperationException(
                        "Invalid berry bush: " + berry.MatureName);
                }
                PrefabManager.Instance.AddPrefab(maturePrefab);

                // The piece is cloned from the carrot sapling. ConfigureSeedling then writes its
                // own one-item, non-recoverable m_resources on the prefab.
                CustomPiece seedling = new CustomPiece(berry.SeedlingName,
                    "sapling_carrot",
                    new PieceConfig
                    {
                        Name = berry.Family + " seedling",
                        Description = "Grows into a berry bush. Needs " +
                            "cultivated ground and room to grow.",
                        PieceTable = "Cultivator",
                        Enabled = true,
                        Requirements = new[]
                        {
                            new RequirementConfig(berry.ItemName, 1,
                                0, true)
                        }
                    });

                // The ItemDrop lookup cannot be null here because the validation above required
                // it.
                ConfigureSeedling(seedling.PiecePrefab, mature, berry,
                    yield.GetComponent<ItemDrop>());
                if (!PieceManager.Instance.AddPiece(seedling))
                {
                    throw new InvalidOperationException(
                        "Berry seedling registration failed: " +
                        berry.SeedlingName);
                }
            }

            // These run only once every berry registered, since the catalog entries count berry
            // variants too.
            SaplingRegistration.Register();
            PlantCatalog.Initialize();

            Ready = true;
            Jotunn.Logger.LogInfo(
                "Fenvelor planting catalog verified: " +
                PlantCatalog.Entries.Count +
                " crop, berry and native sapling variants.");
        }
        catch (Exception error)
        {
            Ready = false;
            Jotunn.Logger.LogError(
                "Fenvelor berry/catalog registration failed: " + error);
        }
    }

    /// <summary>
    /// Turns the cloned sapling into a seedling that grows into the given mature bush. It clears
    /// the template's growth visuals and LOD group, builds four state objects and puts them under
    /// one new LOD level.
    /// </summary>
    internal static void ConfigureSeedling(GameObject seedling,
        GameObject mature, Berry berry, ItemDrop input)
    {
        Plant plant = seedling.GetComponent<Plant>();
        Piece piece = seedling.GetComponent<Piece>();

        plant.m_name = berry.Family + " seedling";
        plant.m_grownPrefabs = new[] { mature };
        plant.m_growTime = 4000;
        plant.m_growTimeMax = 5000;
        // The radius comes from the mature bush collider footprint and is clamped to at least 1. A
        // 0.6 footprint gives 1 and a 1.8 footprint gives 1.8, so seedlings leave the room the
        // grown bush needs.
        plant.m_growRadius = Mathf.Max(1,
            PlantCatalog.ColliderFootprint(mature, 1f));
        plant.m_needCultivatedGround = true;
        plant.m_biome = berry.Biomes;
        // Lingonberry includes DeepNorth, so it tolerates cold; Vineberry includes AshLands, so it
        // tolerates heat; Raspberry has neither.
        plant.m_tolerateCold = Tolerates(berry.Biomes,
            Heightmap.Biome.DeepNorth | Heightmap.Biome.Mountain);
        plant.m_tolerateHeat = Tolerates(berry.Biomes,
            Heightmap.Biome.AshLands);
        // Equal min and max fix the grown scale at 1, so the spacing from the collider footprint
        // stays correct for every bush.
        plant.m_minScale = 1;
        plant.m_maxScale = 1;
        plant.m_destroyIfCantGrow = false;
        piece.m_cultivatedGroundOnly = true;
        piece.m_groundOnly = true;
        piece.m_resources = new[]
        {
            new Piece.Requirement
            {
                m_resItem = input,
                m_amount = 1,
                m_recover = false
            }
        };
        // With no icons on the input item, the template's icon is kept.
        if (input.m_itemData.m_shared.m_icons.Length > 0)
        {
            piece.m_icon = input.m_itemData.m_shared.m_icons[0];
        }

        // Read before the LOD groups are destroyed, so the template's own transition heights and
        // size are still available.
        Levels level = Levels.Of(seedling, SeedlingSize, SeedlingHeights);
        foreach (LODGroup group in seedling.GetComponents<LODGroup>())
        {
            Object.DestroyImmediate(group);
        }
        // The array is built before anything is destroyed; the null check skips state slots the
        // template left empty.
        foreach (GameObject old in new[]
        {
            plant.m_healthy, plant.m_unhealthy,
            plant.m_healthyGrown, plant.m_unhealthyGrown
        })
        {
            if (old)
            {
                Object.DestroyImmediate(old);
            }
        }

        if (!berry.Art)
        {
            plant.m_healthy = StandIn(seedling.transform, mature,
                "healthy", .3f, false);
            plant.m_unhealthy = StandIn(seedling.transform, mature,
                "unhealthy", .3f, true);
            plant.m_healthyGrown = StandIn(seedling.transform, mature,
                "healthy_grown", .48f, false);
            plant.m_unhealthyGrown = StandIn(seedling.transform, mature,
                "unhealthy_grown", .48f, true);
            // The seedling starts in the healthy state; the other three state objects begin
            // hidden.
            plant.m_healthy.SetActive(true);
            plant.m_unhealthy.SetActive(false);
            plant.m_healthyGrown.SetActive(false);
            plant.m_unhealthyGrown.SetActive(false);
            // One level holding all four states' renderers. Install gives a lone level the last
            // height, so with the fallback that is .037.
            level.Install(seedling, new[] { Renderers(plant.m_healthy,
                plant.m_unhealthy, plant.m_healthyGrown,
                plant.m_unhealthyGrown) });
            return;
        }

        plant.m_healthy = Model(seedling,
            BlenderPieceVisual.Plant(berry.Family,
                "SeedlingHealthy", "healthy"));
        plant.m_unhealthy = Model(seedling,
            BlenderPieceVisual.Plant(berry.Family,
                "SeedlingUnhealthy", "unhealthy"));
        plant.m_healthyGrown = Model(seedling,
            BlenderPieceVisual.Plant(berry.Family,
                "SeedlingHealthyGrown", "healthy_grown"));
        plant.m_unhealthyGrown = Model(seedling,
            BlenderPieceVisual.Plant(berry.Family,
                "SeedlingUnhealthyGrown", "unhealthy_grown"));
        plant.m_healthy.SetActive(true);
        plant.m_unhealthy.SetActive(false);
        plant.m_healthyGrown.SetActive(false);
        plant.m_unhealthyGrown.SetActive(false);
        level.Install(seedling, new[] { Renderers(plant.m_healthy,
            plant.m_unhealthy, plant.m_healthyGrown,
            plant.m_unhealthyGrown) });
    }

    /// <summary>
    /// Replaces the mature bush visuals with embedded models while keeping its Pickable,
    /// Destructible and colliders. Renderers, mesh filters and the old hide-when-picked object are
    /// removed. The new berries model becomes m_hideWhenPicked, so picking hides it.
    /// </summary>
    internal static void InstallBush(GameObject mature, Berry berry)
    {
        Pickable pickable = mature.GetComponent<Pickable>();
        // Captured first, because the loop below destroys the LOD groups it reads.
        Levels level = Levels.Of(mature, BushSize, BushHeights);
        foreach (LODGroup old in mature.GetComponentsInChildren<LODGroup>(true))
        {
            Object.DestroyImmediate(old);
        }
        if (pickable.m_hideWhenPicked)
        {
            Object.DestroyImmediate(pickable.m_hideWhenPicked);
        }
        foreach (Renderer renderer in mature.GetComponentsInChildren<Renderer>(true))
        {
            Object.DestroyImmediate(renderer);
        }
        foreach (MeshFilter filter in
            mature.GetComponentsInChildren<MeshFilter>(true))
        {
            Object.DestroyImmediate(filter);
        }

        GameObject bush = Model(mature,
            BlenderPieceVisual.Plant(berry.Family, "Bush", "Bush"));
        GameObject berries = pickable.m_hideWhenPicked = Model(mature,
            BlenderPieceVisual.Plant(berry.Family, "BushBerrys", "Berrys"));
        // Berries and the far model cast no shadows; only the main bush does.
        Shadows(berries, false);
        // Without a far model there is one level, which takes the last height: with the fallback
        // {.203, .079}, that is .079.
        if (!berry.FarModel)
        {
            level.Install(mature, new[] { Renderers(bush, berries) });
            return;
        }

        // With a far model, level 0 holds bush and berries at .203 and level 1 holds the low-poly
        // form at .079 under the fallback heights.
        GameObject far = Model(mature,
            BlenderPieceVisual.Plant(berry.Family, "BushLow", "BushLow"));
        Shadows(far, false);
        level.Install(mature, new[]
        {
            Renderers(bush, berries),
            Renderers(far)
        });
    }

    /// <summary>
    /// Collects renderers from all given models, inactive children included, into one flat LOD
    /// level.
    /// </summary>
    private static Renderer[] Renderers(params GameObject[] models)
    {
        return models.SelectMany(m => m.GetComponentsInChildren<Renderer>(true))
            .ToArray();
    }

    private static void Shadows(GameObject model, bool cast)
    {
        foreach (Renderer renderer in
            model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.shadowCastingMode = cast ? ShadowCastingMode.On :
                ShadowCastingMode.Off;
        }
    }

    internal static bool Tolerates(Heightmap.Biome biomes, Heightmap.Biome harsh)
    {
        // True when the species' biome mask overlaps the harsh mask in any bit.
        return (biomes & harsh) != 0;
    }

    private static GameObject StandIn(Transform parent, GameObject mature,
        string name, float scale, bool unhealthy)
    {
        GameObject clone = Object.Instantiate(mature, parent, false);
        clone.name = name;
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one * scale;

        // Growth states must not strip produce from sibling plants by sharing
        // the mature pickable logic behind a smaller mesh.
        Pickable pickable = clone.GetComponent<Pickable>();
        if (pickable && pickable.m_hideWhenPicked)
        {
            pickable.m_hideWhenPicked.SetActive(false);
        }
        foreach (LODGroup group in clone.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            for (int i = 1; i < lods.Length; i++)
            {
                foreach (Renderer renderer in lods[i].renderers)
                {
                    if (renderer)
                    {
                        Object.DestroyImmediate(renderer);
                    }
                }
            }
            Object.DestroyImmediate(group);
        }
        // Everything other than transforms, renderers and mesh filters goes, the Pickable and
        // Destructible included.
        foreach (Component component in clone
            .GetComponentsInChildren<Component>(true))
        {
            if (component && !(component is Transform) &&
                !(component is Renderer) && !(component is MeshFilter))
            {
                Object.DestroyImmediate(component);
            }
        }

        if (unhealthy)
        {
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i])
                    {
                        continue;
                    }

                    // The tint is applied to a new copy, so the mature bush's shared material
                    // keeps its colour; shaders without _Color keep the copy untinted.
                    materials[i] = new Material(materials[i]);
                    if (materials[i].HasProperty("_Color"))
                    {
                        materials[i].SetColor("_Color",
                            new Color(.58f, .50f, .35f));
                    }
                }
                renderer.sharedMaterials = materials;
            }
        }

        return clone;
    }

    /// <summary>
    /// Instantiates an embedded model under the parent, names it after the visual, and gives every
    /// descendant the parent's layer.
    /// </summary>
    private static GameObject Model(GameObject parent, BlenderPiece art)
    {
        GameObject prefab = EmbeddedArt.Asset<GameObject>(
            art.Resource, art.Model);
        GameObject clone = Object.Instantiate(prefab, parent.transform, false);
        clone.name = art.Visual;
        foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = parent.layer;
        }
        return clone;
    }

    /// <summary>
    /// Per-species settings; the seedling and bush clone names are derived from Family.
    /// </summary>
    internal sealed class Berry
    {
        internal readonly string Family;
        internal readonly string NativeName;
        internal readonly string ItemName;
        internal readonly string SeedlingName;
        internal readonly string MatureName;
        internal readonly string WildName;
        internal readonly string YieldFrom;
        internal readonly Heightmap.Biome Biomes;
        internal readonly bool FarModel;
        internal readonly bool Art;

        /// <summary>
        /// Default form: embedded art on, wild name equal to the native bush, no yield source.
        /// </summary>
        internal Berry(string family, string native, string item,
            Heightmap.Biome biomes, bool farModel)
            : this(family, native, item, biomes, farModel, true,
                  native, null)
        {
        }

        private Berry(string family, string native, string item,
            Heightmap.Biome biomes, bool farModel, bool art,
            string wild, string yieldFrom)
        {
            Family = family;
            NativeName = native;
            ItemName = item;
            Biomes = biomes;
            FarModel = farModel;
            Art = art;
            WildName = wild;
            YieldFrom = yieldFrom;
            // Names derive from the family: "Raspberry" gives Fenvelor_RaspberrySeedling and
            // Fenvelor_RaspberryBush. Families must be unique or the clones collide.
            SeedlingName = "Fenvelor_" + family + "Seedling";
            MatureName = "Fenvelor_" + family + "Bush";
        }

        /// <summary>
        /// No embedded art and no far model; the seedling gets scaled clones of the mature bush
        /// instead.
        /// </summary>
        internal static Berry StandIn(string family, string native,
            string item, Heightmap.Biome biomes, string wild,
            string yieldFrom = null)
        {
            return new Berry(family, native, item, biomes, false, false,
                wild, yieldFrom);
        }

        /// <summary>
        /// Embedded art with a low-poly far level.
        /// </summary>
        internal static Berry Grown(string family, string native, string item,
            Heightmap.Biome biomes, string wild, string yieldFrom = null)
        {
            return new Berry(family, native, item, biomes, true, true,
                wild, yieldFrom);
        }
    }

    /// <summary>
    /// LOD settings captured from a prefab so they can be reapplied after its visuals are rebuilt.
    /// </summary>
    internal sealed class Levels
    {
        internal float Size;
        internal float[] Heights;
        internal Vector3 Reference;

        /// <summary>
        /// Uses the first LODGroup found among the prefab's children, inactive ones included, and
        /// falls back to the given size and heights when there is none or it has no levels.
        /// </summary>
        internal static Levels Of(GameObject prefab, float size,
            float[] heights)
        {
            LODGroup group = prefab.GetComponentInChildren<LODGroup>(true);
            LOD[] lods = group ? group.GetLODs() : null;
            if (lods == null || lods.Length == 0)
            {
                return new Levels
                {
                    Size = size,
                    Heights = heights,
                    Reference = Vector3.zero
                };
            }

            Transform host = prefab.transform;
            Transform source = group.transform;
            // Group size is converted from the group's space into the prefab root's space. For a
            // group of size 1.5 on a child scaled 2 under an unscaled root, Size becomes 3.
            Vector3 groupSize = host.InverseTransformVector(
                source.TransformVector(new Vector3(group.size, 0, 0)));
            return new Levels
            {
                Size = groupSize.magnitude,
                Heights = lods.Select(l => l.screenRelativeTransitionHeight)
                    .ToArray(),
                Reference = host.InverseTransformPoint(
                    source.TransformPoint(group.localReferencePoint))
            };
        }

        /// <summary>
        /// Adds a fresh group on the prefab root, one LOD per renderer array. The final level
        /// always takes the last height. Earlier levels take the matching height, clamped to the
        /// last index: with three source heights and two levels, level 0 uses the first and level 1
        /// the third.
        /// </summary>
        internal LODGroup Install(GameObject prefab, Renderer[][] levels)
        {
            LOD[] lods = new LOD[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                lods[i] = new LOD(i == levels.Length - 1 ?
                    Heights[Heights.Length - 1] :
                    Heights[Mathf.Min(i, Heights.Length - 1)], levels[i]);
            }

            LODGroup group = prefab.AddComponent<LODGroup>();
            group.SetLODs(lods);
            group.size = Size;
            group.localReferencePoint = Reference;
            return group;
        }
    }
}
