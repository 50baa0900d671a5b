/*
 * Hides pieces and recipes whose prefab maps to a tier that is not unlocked, and refuses to place
 * such pieces, by hooking the game's own list-building and placement methods with Harmony. A
 * postfix strips entries from the build table and recipe lists, and a prefix turns a locked
 * placement into a message and a failed result. The lists are only rebuilt when the game asks for
 * them, so Update polls the unlock mask once a second and forces a rebuild when it changes.
 * StartPatches must run before any filtering happens, and StopPatches removes every hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Progression
{
    /// <summary>
    /// Changes what already-editable containers may list or place and refreshes stations/recipes
    /// without reloading an active game. Pickup, equipping and use remain available.
    /// </summary>
    internal sealed class ContentGate : MonoBehaviour
    {
        private static Harmony patches;
        private float nextCheck;
        /// <summary>
        /// -1 stands for "nothing shown yet" and is restored while no local player exists, so a
        /// player who appears later is compared against it afresh.
        /// </summary>
        private int shownMask = -1;

        /// <summary>
        /// An item with no tier is never hidden, and neither is one under a bypass; otherwise it is
        /// hidden exactly when unlocked returns false. For example, tier null gives visible, and
        /// tier T with bypass false and T locked gives hidden.
        /// </summary>
        internal static bool Hidden(Tier? tier, bool bypass, Func<Tier, bool> unlocked) =>
            tier.HasValue && !bypass && !unlocked(tier.Value);

        private static bool Hidden(string prefab, bool bypass) =>
            Hidden(WorkGates.ContentTier(prefab), bypass, Unlocks.IsTierUnlocked);

        // The admin filters (and unlimited placement cost) bypass the gate, like WorkGates
        private static bool AllRecipes(Player player) => player.m_noPlacementCost ||
            (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked)); // vanilla "Recipes" filter

        private static bool AllPieces(Player player) => player.m_noPlacementCost ||
            (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked)); // vanilla "Build" filter

        internal static void StartPatches()
        {
            // Removing the old instance first means a second start never stacks a duplicate set of
            // hooks.
            StopPatches();
            patches = new Harmony("com.calnotro.fenvelor.contentgate");
            patches.Patch(AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable)),
                postfix: new HarmonyMethod(typeof(ContentGate), nameof(AfterUpdateAvailable)));
            patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetAvailableRecipes)),
                postfix: new HarmonyMethod(typeof(ContentGate), nameof(AfterAvailableRecipes)));
            patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
                prefix: new HarmonyMethod(typeof(ContentGate), nameof(BeforePlace)));
        }

        internal static void StopPatches() { patches?.UnpatchSelf(); patches = null; }

        private static void AfterUpdateAvailable(PieceTable __instance, bool noPlacementCost)
        {
            // With noPlacementCost the table is left exactly as the game built it.
            if (noPlacementCost)
            {
                return; // vanilla skips its own requirement checks here; leave bypass consistent
            }
            // The list is only allocated once something must go, so a table with nothing locked
            // costs no allocation.
            List<Piece> hidden = null;
            foreach (Piece piece in __instance.m_availablePieces)
            {
                if (piece && Hidden(piece.gameObject.name, false))
                {
                    (hidden ??= new List<Piece>()).Add(piece);
                }
            }
            if (hidden == null)
            {
                return;
            }
            // Hidden pieces are gathered first and removed afterwards, because removing from a
            // List while a foreach enumerates it throws.
            foreach (Piece piece in hidden)
            {
                __instance.m_availablePieces.Remove(piece);
            }
            // The per-category lists are pruned too; otherwise locked pieces would still show up
            // in their category tabs.
            foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
            {
                category.RemoveAll(hidden.Contains);
            }
        }

        private static void AfterAvailableRecipes(Player __instance, ref List<Recipe> available)
        {
            // A null list, or a player covered by the recipe bypass, leaves the list as the game
            // produced it.
            if (available != null && !AllRecipes(__instance))
            {
                // Only recipes whose result item maps to a locked tier are removed; a null recipe
                // or one without an item is kept.
                available.RemoveAll(recipe => recipe && recipe.m_item && Hidden(recipe.m_item.gameObject.name, false));
            }
        }

        private static bool BeforePlace(Player __instance, Piece piece, ref bool __result)
        {
            // Returning true lets the game's own placement run unchanged.
            if (!piece || AllPieces(__instance))
            {
                return true;
            }
            Tier? tier = WorkGates.ContentTier(piece.gameObject.name);
            if (!tier.HasValue || Unlocks.IsTierUnlocked(tier.Value))
            {
                return true;
            }
            // The player sees the lock reason on screen, __result false reports the failed
            // placement, and returning false skips the game's method.
            __instance.Message(MessageHud.MessageType.Center, Unlocks.LockedReason(tier.Value));
            __result = false;
            return false;
        }

        // Lists refresh lazily; force it when the evaluator's mask changes, checked once a second.
        private void Update()
        {
            // Unscaled time keeps the once-a-second check running even when Time.timeScale is
            // zero.
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = Time.unscaledTime + 1.0f;
            Player player = Player.m_localPlayer;
            if (!player)
            {
                shownMask = -1;
                return;
            }
            // Any change in the mask, whether a gain or a loss, triggers a rebuild.
            int mask = Unlocks.Mask();
            if (mask == shownMask)
            {
                return;
            }
            shownMask = mask;
            // The build list is rebuilt so the postfix above filters it against the new mask.
            player.UpdateAvailablePiecesList();
            if (InventoryGui.instance && InventoryGui.IsVisible())
            {
                InventoryGui.instance.UpdateCraftingPanel(); // recounts stations and refreshes the list
            }
        }
    }
}
