/*
 * Adds a craftable rune item and intercepts its use. With the command wand equipped and no
 * inaccessible ward in reach, the player confirms in a dialogue before TestField.Create builds a
 * field around them. Start hooks prefab registration and the UseItem prefix. Use checks and asks,
 * showing a boundary ring through Preview while the dialogue is open. Create checks again and
 * removes one rune from within TestField.Create's callback.
 */
using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Fenvelor.Diagnostics;
using Fenvelor.Progression;
using Fenvelor.Planting;

namespace Fenvelor.Farming;

// A long craft that creates a 30 m wilderness field. It is used with the same
// command wand as automatic pieces and carries a red boundary while aimed.
static internal class FieldRune
{
    internal const string Prefab = "Fenvelor_FieldRune";
    internal const float Radius = 30f;
    static HarmonyLib.Harmony patches;

    /// <summary>
    /// Registration waits for vanilla prefabs, and the UseItem prefix sees every item use, so rune
    /// uses never reach the game's own UseItem.
    /// </summary>
    internal static void Start()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        patches = new("com.calnotro.fenvelor.field.rune");
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }),
            prefix: new(typeof(FieldRune), nameof(Use)));
    }

    /// <summary>
    /// Undoes both hooks; before Start, the null check leaves only the unsubscribe.
    /// </summary>
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        patches?.UnpatchSelf();
        patches = null;
    }

    static void Register()
    {
        // Register only once. Jotunn warns if vanilla reloading adds it again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        CustomItem item = new(Prefab, "BoneFragments", new()
        {
            Name = "Field rune",
            Description = "Clears, levels and tills the ground within 30 m of you. " +
                         "Removes trees, rocks, grown crops and creatures, tame ones too. " +
                         "Keeps buildings. Use with the command wand.",
            CraftingStation = "forge",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig("Stone", 10),
                new RequirementConfig("SurtlingCore", 1),
                new RequirementConfig("Guck", 2)
            }
        });
        // Overrides the copied item data so the rune is a material that stacks to 10 and weighs
        // 0.2.
        ItemDrop.ItemData data = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        data.m_shared.m_maxStackSize = 10;
        data.m_shared.m_weight = 0.2f;
        RunicItemVisual.Install(item.ItemPrefab, BlenderPieceVisual.FieldRune);
        // Fail loudly rather than ship a silently missing recipe.
        if (!ItemManager.Instance.AddItem(item))
            throw new InvalidOperationException("Field rune registration failed");
    }

    // One shared, never-duplicated ring. Built lazily, and no shader compiled in
    // headless mode.
    sealed class Preview : MonoBehaviour
    {
        /// <summary>
        /// The live preview; Show destroys the previous one before making a new one.
        /// </summary>
        static Preview current;
        BoundaryRing ring;
        Material material;
        Vector3 center;
        float shown;
        float next;

        internal static void Show(Vector3 at)
        {
            Hide();
            if (GUIManager.IsHeadless()) return;
            GameObject host = new("Fenvelor field rune area");
            current = host.AddComponent<Preview>();
            current.center = at;
            current.shown = Time.unscaledTime;
            current.material = new(Shader.Find("Sprites/Default"));
            current.ring = new(host.transform, current.material, "Field rune edge",
                new Color(1f, 0.42f, 0.22f, 0.95f));
            current.ring.Draw(at, Radius, false);
        }

        internal static void Hide()
        {
            if (current) UnityEngine.Object.Destroy(current.gameObject);
            current = null;
        }

        void Update()
        {
            // Hides once the local player is gone, or half a second after showing when no popup is
            // open, which covers the dialogue being answered or closed.
            if (!Player.m_localPlayer ||
                (Time.unscaledTime - shown > .5f && !UnifiedPopup.IsVisible()))
            {
                Hide();
                return;
            }
            // Resizes the ring at most four times a second.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .25f;
            ring.Resize(center, Radius);
        }

        void OnDestroy()
        {
            if (material) UnityEngine.Object.Destroy(material);
            // Object.Destroy is deferred, so an old preview can be destroyed after Show has set up
            // a new one; the check keeps that late call from clearing the new reference.
            if (current == this) current = null;
        }
    }

    // Ask first, then clear. The prefix keeps a declined or failed attempt
    // from being consumed.
    static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Returning false skips the game's UseItem, so the rune is never consumed there; only the
        // confirm path removes a rune, and every other item returns true.
        if (item?.m_dropPrefab != null && item.m_dropPrefab.name == Prefab)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's own use, from their own inventory or with no inventory
            // given, is handled.
            if (player == null || !ReferenceEquals(__instance, player) || player.IsDead())
                return false;
            if (inventory != null && inventory != player.GetInventory()) return false;
            if (!Ready(player, item, out _)) return false;
            // Refuse while another dialogue is open, so the rune is never
            // consumed unanswered.
            if (UnifiedPopup.IsVisible()) return false;
            if (!UnifiedPopup.IsAvailable())
            {
                FarmCommandWand.Say("No rune used: the confirmation window could not open.");
                return false;
            }
            // The ring marks the position at the time of asking; Create uses the player's position
            // when Yes is pressed.
            Preview.Show(player.transform.position);
            UnifiedPopup.Push(new YesNoPopup(
                "Use the field rune?",
                $"This levels and tills the ground within {Radius:0} m of you and removes " +
                "the trees, rocks, wild plants, grown crops and creatures there, tame " +
                "animals too. Buildings, seedlings and planted berry bushes stay, but the " +
                "ground under them is flattened. This cannot be undone.",
                () => { Preview.Hide(); UnifiedPopup.Pop(); Create(item); },
                () => { Preview.Hide(); UnifiedPopup.Pop(); },
                false, false));
            return false;
        }
        return true;
    }

    static bool Ready(Player player, ItemDrop.ItemData item, out Inventory source)
    {
        source = player.GetInventory();
        // Requires the command wand in the right hand and the same item object still in the
        // inventory with at least one in its stack.
        if (!FarmCommandWand.IsWand(player.GetRightItem()))
        {
            FarmCommandWand.Say("Equip the command wand first, then use the field rune again.");
            return false;
        }
        if (!source.GetAllItems().Contains(item) || item.m_stack < 1) return false;
        // Vanilla protection still stops the player from changing areas they
        // cannot build in. The rune is never consumed beside such a ward.
        Vector3 at = player.transform.position;
        foreach (PrivateArea area in PrivateArea.m_allAreas)
            if (area && area.IsEnabled())
            {
                // Any enabled ward whose circle can overlap the field counts: with a ward radius
                // of 10 m the reach is 40 m and the test is against 1600, the reach squared.
                float reach = Radius + area.m_radius;
                if (PlantWorld.Horizontal(at, area.transform.position) <= reach * reach &&
                    !FarmSettingsNetwork.HasAccess(area.transform.position, player.GetPlayerID()))
                {
                    FarmCommandWand.Say("No rune used: the field would reach into a ward " +
                        "you can't use. Move away from it and try again.");
                    return false;
                }
            }
        return true;
    }

    static void Create(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        // Ready runs again because time passes while the dialogue is open, and the rune, wand or
        // wards may have changed.
        if (player == null || player.IsDead() || !Ready(player, item, out Inventory source)) return;
        Vector3 position = player.transform.position;
        bool paid = false;
        try
        {
            // TestField.Create calls the callback to pay for the rune; paid records whether that
            // happened, so the failure message says whether a rune was used.
            string results = TestField.Create(position, Radius, () =>
            {
                // If the rune is gone the callback throws, and the message reports that no rune
                // was used.
                if (!source.GetAllItems().Contains(item) || item.m_stack < 1)
                    throw new InvalidOperationException("The rune is no longer in your inventory");
                source.RemoveItem(item, 1);
                paid = true;
            });
            FarmCommandWand.Say("Field created. One rune used.");
            Jotunn.Logger.LogInfo("Field rune: " + results);
        }
        catch (Exception exception)
        {
            FarmCommandWand.Say((paid
                ? "The field was interrupted after the rune was used: "
                : "No rune used: ") + exception.Message);
            Jotunn.Logger.LogWarning("Field rune: " + exception);
        }
    }
}
