/*
 * Adds a craftable lightning rune item and intercepts its use so that it sends a serpent taming
 * request instead of the game's normal item use. Start subscribes Register to the vanilla-prefab
 * event and installs a Harmony prefix on Humanoid.UseItem. Stop undoes both. When the rune is
 * used, Use checks the local player, the equipped wand and the rune's own inventory slot, then
 * passes a Tame command carrying that slot to SerpentNetwork.Instance.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;
namespace Fenvelor.Serpents;

internal static class LightningRune
{
    internal const string Name = "FenvelorLightningRune";
    private static Harmony patches;
    internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; patches = new Harmony("com.calnotro.fenvelor.lightning.rune"); patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }), prefix: new HarmonyMethod(typeof(LightningRune), nameof(Use))); }
    internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; patches?.UnpatchSelf(); patches = null; }

    private static void Register()
    {
        // Unsubscribing first means the item is added only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // The rune is cloned from the BoneFragments prefab and is crafted at a forge of level 1 or
        // higher.
        CustomItem item = new(Name, "BoneFragments", new ItemConfig { Name = "Lightning rune", Description = "Tames a wild sea serpent below 10% health within 50 m. Use it with the command wand equipped. Half of tries work; each uses a rune.",
            CraftingStation = "forge", MinStationLevel = 1, Amount = 1,
            Requirements = new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("Iron", 1, 0, true), new RequirementConfig("GreydwarfEye", 3, 0, true) } });
        ItemDrop.ItemData data = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        data.m_shared.m_maxStackSize = 10;
        data.m_shared.m_weight = 0.2f;
        RunicItemVisual.Install(item.ItemPrefab, BlenderPieceVisual.LightningRune);
        // A failed registration throws rather than leaving a rune that was set up but never added.
        if (!ItemManager.Instance.AddItem(item)) throw new System.InvalidOperationException("Lightning rune registration failed");
    }

    private static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Any item other than this rune returns true, so Harmony still runs the vanilla UseItem
        // for it.
        if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Name) return true;
        Player player = Player.m_localPlayer;
        // Returning false skips the vanilla use, so a rune used by any other humanoid, or by a
        // dead player, does nothing.
        if (!player || __instance != player || player.IsDead()) return false;
        // The command wand must be the right-hand item.
        if (!FarmCommandWand.IsWand(player.GetRightItem()))
        {
            FarmCommandWand.Say("Equip the command wand first, then use the lightning rune.");
            return false;
        }
        Inventory own = player.GetInventory();
        // A null inventory counts as the player's own, while a rune used from any other inventory
        // is ignored.
        if (inventory != null && inventory != own) return false;
        // Guards against an item reference that is no longer in the player's inventory or has an
        // empty stack.
        if (!own.GetAllItems().Contains(item) || item.m_stack < 1) return false;
        if (!SerpentNetwork.Instance) { FarmCommandWand.Say("Serpent taming isn't ready yet. Try again in a moment."); return false; }
        // The rune isn't removed here; the command names it by grid slot and
        // FarmWorkerInventory.Signature.
        SerpentNetwork.Instance.Request(new SerpentNetwork.Command { Action = SerpentNetwork.Action.Tame, X = item.m_gridPos.x, Y = item.m_gridPos.y, Data = FarmWorkerInventory.Signature(item) });
        return false;
    }
}
