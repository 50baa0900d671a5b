/*
 * Registers the field rune item once the vanilla prefabs are available, and adds a Harmony prefix
 * on Humanoid.UseItem to handle using it; Stop undoes both. Use lets every other item through. For
 * the rune, it requires the local player holding the command wand, with the rune in that player's
 * own inventory. The caster also needs access to every enabled ward whose area could overlap the
 * 60 m field. Only then does it call TestField.Create, which takes one rune through a callback.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Diagnostics;
using Fenvelor.Planting;
using UnityEngine;

namespace Fenvelor.Farming;

/// Field rune. The player uses it with the command wand equipped. It clears
/// the ground within 60 m: trees, rocks and creatures, tame ones too.
/// Buildings are kept, and another player's ward must let the caster through.
internal static class FieldRune
{
    internal const string Prefab = "Fenvelor_FieldRune";
    private static Harmony patches;

    internal static void Start()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        patches = new Harmony("com.calnotro.fenvelor.field.rune");
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem),
                [typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool)]),
            prefix: new HarmonyMethod(typeof(FieldRune), nameof(Use)));
    }

    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        patches?.UnpatchSelf();
        patches = null;
    }

    private static void Register()
    {
        // Unsubscribes on the first call, so the item is added only once even if the event fires
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var item = new CustomItem(Prefab, "BoneFragments", new ItemConfig
        {
            Name = "Field rune",
            Description = "Clears, levels and tills the ground within 60 m of you."
                + " Removes trees, rocks and creatures, tame ones too, but keeps buildings."
                + " Use it with the command wand equipped.",
            CraftingStation = "forge", MinStationLevel = 1, Amount = 1,
            Requirements = [
                new RequirementConfig("Stone", 10, 0, true),
                new RequirementConfig("SurtlingCore", 1, 0, true),
                new RequirementConfig("Guck", 2, 0, true)
            ]
        });
        var data = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        data.m_shared.m_maxStackSize = 10;
        data.m_shared.m_weight = 0.2f;
        RunicItemVisual.Install(item.ItemPrefab, BlenderPieceVisual.FieldRune);
        if (!ItemManager.Instance.AddItem(item))
            throw new InvalidOperationException("Field rune registration failed");
    }

    /// <summary>
    /// Returning true lets the game's own UseItem run. Every rune path returns false, which
    /// suppresses it.
    /// </summary>
    private static bool Use(Humanoid __instance, Inventory inventory,
        ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Prefab) return true;
        var player = Player.m_localPlayer;
        if (player == null || __instance != player || player.IsDead()) return false;
        if (!FarmCommandWand.IsWand(player.GetRightItem()))
        {
            FarmCommandWand.Say("Equip the command wand first, then use the field rune again.");
            return false;
        }
        var source = player.GetInventory();
        // A null inventory falls through to the player's own; any other inventory is refused.
        if (inventory != null && inventory != source) return false;
        if (!source.GetAllItems().Contains(item) || item.m_stack < 1) return false;
        var at = player.transform.position;
        bool paid = false;
        try
        {
            // A ward's own radius plus the 60 m to clear: the caster must have
            // access to every ward within that reach.
            foreach (var area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled()) continue;
                // A ward counts when the horizontal measure to its centre is within reach squared.
                // Example: a ward of radius 32 gives a reach of 92, compared with 8464.
                float reach = 60f + area.m_radius;
                if (PlantWorld.Horizontal(at, area.transform.position) > reach * reach) continue;
                if (!FarmSettingsNetwork.HasAccess(area.transform.position, player.GetPlayerID()))
                    throw new InvalidOperationException("The field would reach into a ward you can't use. Move away from it and try again");
            }
            // The rune is checked again and removed inside the callback. paid records whether that
            // happened, so the message says whether a rune was spent.
            string result = TestField.Create(at, 60f, () =>
            {
                if (!source.GetAllItems().Contains(item) || item.m_stack < 1)
                    throw new InvalidOperationException("The rune is no longer in your inventory");
                source.RemoveItem(item, 1);
                paid = true;
            });
            FarmCommandWand.Say("Field created. One rune used.");
            Jotunn.Logger.LogInfo("Field rune: " + result);
        }
        catch (Exception e)
        {
            FarmCommandWand.Say((paid ? "The field was interrupted after the rune was used: " : "No rune used: ") + e.Message);
            Jotunn.Logger.LogWarning("Field rune: " + e);
        }
        return false;
    }
}
