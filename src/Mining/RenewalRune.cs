/*
 * Adds a craftable rune item once vanilla prefabs are available. Start subscribes Register to that
 * event, and Register unsubscribes itself before it does anything else, so it runs at most once.
 * Register clones the "BoneFragments" prefab under a new name with a forge recipe, changes its
 * shared item data, attaches a visual and hands it to ItemManager. Stop removes the subscription
 * if Register has not run yet.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class RenewalRune
    {
        internal const string Prefab = "Fenvelor_RenewalRune";

        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static void Register()
        {
            // Because the handler unsubscribes first, a later raise of the event cannot register
            // the same prefab name twice, and a failure further down is not retried.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            CustomItem item = new CustomItem(Prefab, "BoneFragments", new ItemConfig
            {
                Name = "Rune of Renewal",
                Description = "Use it on an Orebringer shrine once its crypts are mined out: one crypt gets its scrap piles back. Haulwrights can bring it from a chest.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig("Guck", 5),
                    new RequirementConfig("WitheredBone", 5),
                    new RequirementConfig("Ooze", 3),
                    new RequirementConfig("BlackMetal", 2)
                }
            });

            ItemDrop.ItemData data = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData;
            // These values are in the prefab's shared data, so every rune is a Material that
            // stacks to 10 and weighs 0.2.
            data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            data.m_shared.m_maxStackSize = 10;
            data.m_shared.m_weight = 0.2f;

            // The visual is installed before AddItem so the registered prefab already carries it.
            RunicItemVisual.Install(item.ItemPrefab, BlenderPieceVisual.RenewalRune);
            if (!ItemManager.Instance.AddItem(item))
            {
                throw new InvalidOperationException("Rune of Renewal registration failed");
            }
        }
    }
}
