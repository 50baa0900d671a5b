/*
 * Registers the farm attachment pieces, the worker upgrades and the star foods when Jotunn reports
 * that vanilla prefabs are available. Start subscribes Register to that event, and Register
 * unsubscribes itself before doing any work, so it runs once per Start. On first use, Register
 * loads an asset bundle from an embedded resource into a static field. Asset then reads from that
 * bundle by index into a fixed list of names, so Asset works only after Register has loaded it.
 * Any exception stops the rest of the registration and is logged instead of being thrown.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// Loads the farm upgrade art bundle and registers the farm attachment pieces
/// and the star foods with Jotunn once vanilla prefabs are available.
/// </summary>
internal static class FarmUpgradeRegistration
{
    /// <summary>
    /// Loaded once by Register and never unloaded here; Asset reads from it.
    /// </summary>
    private static AssetBundle bundle;

    internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; }
    internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }

    /// <summary>
    /// Builds the path from the lowercased name at index plus suffix. Example: index 0 with suffix
    /// visual.prefab gives assets/fenvelor/farmupgrades/harvestrunevisual.prefab. It throws
    /// InvalidOperationException naming the asset when the load returns nothing, and an index
    /// outside 0 to 5 throws from the array.
    /// </summary>
    internal static T Asset<T>(int index, string suffix) where T : UnityEngine.Object
    {
        var asset = bundle.LoadAsset<T>("assets/fenvelor/farmupgrades/" + Assets[index].ToLowerInvariant() + suffix);
        if (!asset) throw new InvalidOperationException("Farm upgrade art missing: " + Assets[index] + suffix);
        return asset;
    }

    private static void Register()
    {
        // Unsubscribing first means a second OnVanillaPrefabsAvailable event does not register
        // everything again, even when this run throws.
        Stop();
        try
        {
            // The bundle is loaded only if it is not already held. The resource stream is copied
            // into memory because LoadFromMemory takes a byte array.
            if (!bundle)
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenvelor.Art.FarmUpgrades"))
                {
                    if (resource == null) throw new InvalidOperationException("Farm upgrade bundle is missing");
                    using var copy = new MemoryStream();
                    resource.CopyTo(copy);
                    bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                }
            // Kind indexes FarmAttachment's arrays, BlenderPieceVisual.FarmUpgrades and the three
            // rows of Costs. Each piece is cloned from wood_pole.
            for (int kind = 0; kind < 3; ++kind)
            {
                var item = new CustomPiece(FarmAttachment.Prefabs[kind], "wood_pole", new PieceConfig
                {
                    Name = FarmAttachment.Names[kind],
                    Description = FarmAttachment.Benefits[kind] + ". Build it within 5 m of a Herdwarden shrine. One per shrine.",
                    PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor",
                    Requirements = Costs[kind],
                });
                var piece = item.PiecePrefab;
                // The visual and the FarmAttachment with its kind are added before AddPiece, so
                // the registered prefab already carries both.
                BlenderPieceVisual.Install(piece, BlenderPieceVisual.FarmUpgrades[kind]);
                piece.AddComponent<FarmAttachment>().Kind = kind;
                // A false result becomes an exception. That skips the remaining pieces, the worker
                // upgrades and the foods, and the catch below logs it.
                if (!PieceManager.Instance.AddPiece(item)) throw new InvalidOperationException("Attachment registration failed");
            }
            // Worker upgrades run only after all three pieces registered, and the foods only after
            // the worker upgrades.
            WorkerUpgrades.Register();
            for (int kind = 0; kind < FarmStarFood.Prefabs.Length; ++kind)
            {
                int stars = FarmStarFood.Stars(kind);
                var prefab = FarmStarFood.Prefabs[kind];
                // The description's wording follows the star count. Stars 0 gives "with no stars
                // ... give it 1 star", stars 1 gives "with 1 star ... give it 2 stars", and stars
                // 2 gives "with 2 stars ... give it 3 stars". Each recipe tuple becomes its item
                // and amount, with 0 per level and recovery on.
                var item = new CustomItem(prefab, "Resin", new ItemConfig
                {
                    Name = FarmStarFood.Names[kind],
                    Description = "Look at a tame adult " + FarmStarFood.Species(kind).ToLowerInvariant()
                        + " with " + (stars == 1 ? "1 star" : stars == 0 ? "no stars" : stars + " stars")
                        + " and use this from your hotbar to give it " + (stars + 1) + (stars == 0 ? " star" : " stars") + ". One serving per star.",
                    CraftingStation = "piece_cauldron", MinStationLevel = FarmStarFood.CauldronLevel(kind), Amount = 1,
                    Requirements = Array.ConvertAll(FarmStarFood.Recipes[kind], r => new RequirementConfig(r.Item1, r.Item2, 0, true)),
                });
                var food = item.ItemPrefab;
                var data = food.GetComponent<ItemDrop>().m_itemData;
                // The Resin clone's shared data is turned into a material that stacks to 20 and
                // weighs 0.2. This is set on the prefab before AddItem.
                data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                data.m_shared.m_maxStackSize = 20;
                data.m_shared.m_weight = .2f;
                RunicItemVisual.Install(food, BlenderPieceVisual.StarFood(kind, FarmStarFood.Prefabs[kind]));
                if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Star food registration failed");
            }
        }
        catch (Exception error) { Jotunn.Logger.LogError("Farm upgrade registration failed: " + error); }
    }

    /// <summary>
    /// One row per attachment kind 0 to 2, read by the piece loop in Register.
    /// </summary>
    private static readonly RequirementConfig[][] Costs =
    {
        new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("Raspberry", 10, 0, true), new RequirementConfig("LeatherScraps", 2, 0, true) },
        new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("Iron", 5, 0, true), new RequirementConfig("Chain", 2, 0, true) },
        new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("Silver", 5, 0, true), new RequirementConfig("WolfPelt", 2, 0, true), new RequirementConfig("Fenvelor_SpiritOffering", 1, 0, true) },
    };
    /// <summary>
    /// Asset indexes this list, and each name is lowercased when the bundle path is built.
    /// </summary>
    private static readonly string[] Assets = { "HarvestRune", "WindChime", "CompanionRune", "ForagerMash", "BogrootMash", "FrostrootMash" };
}
