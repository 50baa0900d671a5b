/*
 * Hooks game methods through Harmony so a Deephold acts as a single-item store. Drops, moves and
 * stack-all into it are checked against the vault's rules. It can't be removed while holding
 * anything, and vault and upgrade pieces take no damage. Its hover text and window are reshaped,
 * and upgrade placement is checked. Start calls Stop first, so the patches are not applied twice.
 * The removing flag is set only around Player.RemovePiece, so the removability postfix messages
 * the player only during a real removal attempt. VaultRegistration adds the vault and its upgrade
 * pieces once vanilla prefabs are available.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using  HarmonyLib;
using UnityEngine;

namespace Fenvelor.Vault
{
    // Prefix returning false stands in for the original.
    internal static class VaultPatches
    {
        private static Harmony patches;
        private static bool removing;

        internal static void Start()
        {
            Stop();
            patches = new Harmony("com.calnotro.fenvelor.vault");
            patches.Patch(AccessTools.Method(typeof(InventoryGrid), "DropItem"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "Drop"));
            patches.Patch(AccessTools.Method(typeof(Inventory), "MoveItemToThis",
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }),
                prefix: new HarmonyMethod(typeof(VaultPatches), "Move"));
            patches.Patch(AccessTools.Method(typeof(Inventory), "StackAll"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "StackAll"));
            patches.Patch(AccessTools.Method(typeof(Container), "CanBeRemoved"),
                postfix: new HarmonyMethod(typeof(VaultPatches), "Removable"));
            // A Harmony finalizer runs even when RemovePiece throws, so removing is reset either
            // way; returning the exception unchanged lets it propagate.
            patches.Patch(AccessTools.Method(typeof(Player), "RemovePiece"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "BeginRemove"),
                finalizer: new HarmonyMethod(typeof(VaultPatches), "EndRemove"));
            patches.Patch(AccessTools.Method(typeof(WearNTear), "ApplyDamage"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "Undamaged"));
            patches.Patch(AccessTools.Method(typeof(Container), "GetHoverText"),
                postfix: new HarmonyMethod(typeof(VaultPatches), "Hover"));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "WindowReset"),
                postfix: new HarmonyMethod(typeof(VaultPatches), "WindowTitle"));
            patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
                prefix: new HarmonyMethod(typeof(VaultPatches), "Place"));
        }

        internal static void Stop()
        {
            // UnpatchSelf removes only the patches made under this Harmony instance's id.
            patches?.UnpatchSelf();
            patches = null;
            removing = false;
        }

        /// <summary>
        /// The original runs unless one side is a vault. Into a vault, the drop is refused with the
        /// MayPut reason, and the drop slot is chosen as the next lines show.
        /// </summary>
        private static bool Drop(InventoryGrid __instance, Inventory fromInventory,
            ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory to = __instance.GetInventory();
            // Rearranging within one inventory, or a missing inventory or item, is left to the
            // game.
            if (to == null || fromInventory == null || to == fromInventory || item == null) return true;
            var dest = VaultChest.For(to);
            var source = VaultChest.For(fromInventory);
            if (!dest && !source) return true;

            if (dest)
            {
                __result = false;
                string why;
                if (!dest.MayPut(item, out why)) { FarmCommandWand.Say(why); return false; }
                // Example: dropping onto occupied slot (2,0) while (5,1) is empty places the item
                // at (5,1), so a vault drop never stacks onto or swaps with an occupied slot; a
                // negative x means no slot is free.
                Vector2i slot = to.GetItemAt(pos.x, pos.y) != null ? to.FindEmptySlot(false) : pos;
                if (slot.x < 0) { FarmCommandWand.Say("The Deephold is still storing. Try again in a moment."); return false; }
                __result = to.MoveItemToThis(fromInventory, item, amount, slot.x, slot.y);
                return false;
            }

            var at = to.GetItemAt(pos.x, pos.y);
            // Out of a vault, dropping a whole stack onto a different occupied slot is refused
            // with the can't-swap message. This applies when the names differ, the qualities
            // differ on an item that has quality levels, or the target doesn't stack.
            if (at != null && at != item && item.m_stack == amount && (at.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
                || at.m_shared.m_maxStackSize == 1))
            { __result = false; FarmCommandWand.Say("Drop it on an empty slot: a Deephold can't swap items"); return false; }
            return true;                            // a partial stack still merges into an occupied slot.
        }

        /// <summary>
        /// Guards the two-argument MoveItemToThis: the original runs when the destination is not a
        /// vault or MayPut allows the item; otherwise the reason is shown and the move is skipped.
        /// </summary>
        private static bool Move(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (__instance == fromInventory) return true;
            var dest = VaultChest.For(__instance);
            string why;
            if (!dest || dest.MayPut(item, out why)) return true;
            FarmCommandWand.Say(why);
            return false;
        }

        /// <summary>
        /// Replaces stack-all completely for a vault. Only when an item is chosen, matching items
        /// the local player has not equipped are added one by one until MayPut refuses. __result
        /// counts the units moved; with no item chosen, nothing moves.
        /// </summary>
        private static bool StackAll(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
        {
            var dest = VaultChest.For(__instance);
            if (!dest) return true;
            __result = 0;
            string why = null;
            if (dest.Item.Length > 0)
                foreach (var item in fromInventory.GetAllItems().ToList())
                    if (dest.Matches(item) && !(Player.m_localPlayer && Player.m_localPlayer.IsItemEquiped(item)))
                    {
                        // why keeps the refusal reason, so the message can show it when nothing
                        // moved.
                        if (!dest.MayPut(item, out why)) break;
                        int n = item.m_stack;
                        if (__instance.AddItem(item)) { fromInventory.RemoveItem(item); __result += n; }
                        else __result += n - item.m_stack;  // capped: what moved still counts.
                    }
            if (message && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    __result > 0 ? "$msg_stackall " + __result : why ?? "$msg_stackall_none");
            // Both inventories are marked changed even when nothing moved.
            __instance.Changed(); fromInventory.Changed();
            return false;
        }

        /// <summary>
        /// A vault holding anything, in its slots or in its store, is reported as not removable;
        /// the message appears only while a RemovePiece call is in progress, not on other
        /// CanBeRemoved checks.
        /// </summary>
        private static void Removable(Container __instance, ref bool __result)
        {
            var chest = VaultChest.For(__instance);
            if (!chest || VaultRules.Empty(__instance.GetInventory().NrOfItems(), chest.Stored)) return;
            __result = false;
            if (removing && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Empty the Deephold first: it still holds " + chest.Total.ToString("N0"));
        }

        private static void BeginRemove() { removing = true; }
        private static Exception EndRemove(Exception __exception) { removing = false; return __exception; }

        private static bool Undamaged(WearNTear __instance, ref bool __result)
        {
            // Deephold pieces take no damage.
            if (!__instance || !__instance.GetComponent<VaultChest>() && !__instance.GetComponent<VaultUpgrade>()) return true;
            __result = false;
            return false;
        }

        private static void Hover(Container __instance, ref string __result)
        {
            var chest = VaultChest.For(__instance);
            if (!chest || string.IsNullOrEmpty(__result)) return;
            // Everything from the first newline onward is kept and only the first line is replaced
            // by the vault title; with no newline the title alone remains.
            int line = __result.IndexOf('\n');
            __result = chest.Title() + (line >= 0 ? __result.Substring(line) : "");
        }

        private static void WindowReset(InventoryGui __instance)
        {
            // The grid is unshaped before each update unless a vault is open, so a vault's layout
            // doesn't carry over to ordinary chests; WindowTitle re-applies it after the update.
            if (!VaultChest.For(__instance.m_currentContainer))
                VaultWindow.Unshape(__instance.m_containerGrid);
        }

        private static void WindowTitle(InventoryGui __instance)
        {
            var chest = VaultChest.For(__instance.m_currentContainer);
            // Nothing is reshaped unless the container panel is actually active.
            if (!chest || !__instance.m_container || !__instance.m_container.gameObject.activeInHierarchy) return;
            if (__instance.m_containerName) __instance.m_containerName.text = VaultRules.WindowTitle();
            VaultWindow.Shape(__instance.m_containerGrid, chest);
        }

        /// <summary>
        /// __0 is the piece being placed; non-upgrade pieces pass through. For an upgrade, the
        /// Deephold that Nearest finds from the ghost position is checked. Placement goes ahead if
        /// that Deephold has no identity yet, or if Duplicate finds no match for this upgrade's
        /// level. If there is no Deephold, or Duplicate finds a match, placement is refused with a
        /// message.
        /// </summary>
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            var upgrade = __0 ? __0.GetComponent<VaultUpgrade>() : null;
            if (!upgrade) return true;
            var chest = __instance.m_placementGhost ? VaultUpgrade.Nearest(__instance.m_placementGhost.transform.position) : null;
            if (chest && (chest.Identity.Length == 0
                || !VaultUpgrade.Duplicate(chest.Identity, upgrade.Level, chest.transform.position, ZDOID.None)))
                return true;
            __result = false;
            FarmCommandWand.Say(chest ? "This Deephold already has a " + upgrade.GetHoverName()
                : "Build it within 5 m of a Deephold");
            return false;
        }
    }

    internal static class VaultRegistration
    {
        /// <summary>
        /// Prefab names, titles and costs for the vault and its upgrades; UpgradeNames,
        /// UpgradeTitles and UpgradeCosts line up by index.
        /// </summary>
        internal const string VaultName = "Fenvelor_Vault";
        internal static readonly string[] UpgradeNames = { "Fenvelor_VaultUpgrade1",
            "Fenvelor_VaultUpgrade2", "Fenvelor_VaultUpgrade3" };
        internal static readonly string[] UpgradeTitles = { "Silverdeep Stone", "Tarflame Pillar",
            "Svelgr Frame" };
        internal static string UpgradeEffect(int level)
        {
            // Example: level 1 shows LevelStacks[1], "200 stacks"; level 3 shows "unlimited",
            // matching LevelStacks[3] = 0, the Unlimited value.
            return level < 3 ? VaultRules.LevelStacks[level] + " stacks" : "unlimited";
        }
        internal static readonly (string, int)[] VaultCost = { ("FineWood", 10), ("ElderBark", 10),
            ("Iron", 6), ("SurtlingCore", 2) };
        internal static readonly (string, int)[][] UpgradeCosts =
        {
            new[] { ("Stone", 15), ("Silver", 6), ("Crystal", 3) },
            new[] { ("FineWood", 10), ("BlackMetal", 8), ("Tar", 5) },
            new[] { ("BlackMarble", 10), ("YggdrasilWood", 10), ("Eitr", 6), ("BlackCore", 1) }
        };

        internal static void Start()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static Jotunn.Configs.RequirementConfig[] Requirements((string, int)[] cost)
        {
            // Each (item, amount) pair becomes a requirement with no per-level amount and with
            // recover set.
            return Array.ConvertAll(cost, c => new Jotunn.Configs.RequirementConfig(c.Item1, c.Item2, 0, true));
        }

        private static void Register()
        {
            // Unsubscribing first makes registration run only once, even if the event fires again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var chest = new Jotunn.Entities.CustomPiece(VaultName, "piece_chest",
                new Jotunn.Configs.PieceConfig
                {
                    Name = VaultRules.Name,
                    Description = "Holds 75 stacks of one item, more with upgrades within 5 m. The first item put in picks it. Can't be damaged; empty it to remove it.",
                    PieceTable = "Fenvelor_WandPieces",
                    Category = "Fenvelor",
                    Enabled = true,
                    Requirements = Requirements(VaultCost)
                });
            var container = chest.PiecePrefab.GetComponent<Container>();
            container.m_name = VaultRules.Name;
            // The container takes its size from VaultRules, so the grid has the 24 slots that
            // Layout requires.
            container.m_width = VaultRules.Width;
            container.m_height = VaultRules.Height;
            chest.PiecePrefab.AddComponent<VaultChest>();
            global::Fenvelor.Farming.BlenderPieceVisual.Install(chest.PiecePrefab,
                global::Fenvelor.Farming.BlenderPieceVisual.Deephold);
            // A failed AddPiece throws instead of leaving a partly registered set.
            if (!Jotunn.Managers.PieceManager.Instance.AddPiece(chest))
                throw new InvalidOperationException("Deephold registration failed");

            for (int i = 0; i < UpgradeNames.Length; i++)
            {
                var upgrade = new Jotunn.Entities.CustomPiece(UpgradeNames[i], "stone_pillar",
                    new Jotunn.Configs.PieceConfig
                    {
                        Name = UpgradeTitles[i],
                        Description = "A Deephold within 5 m holds " + UpgradeEffect(i + 1) + ". One per Deephold.",
                        PieceTable = "Fenvelor_WandPieces",
                        Category = "Fenvelor",
                        Enabled = true,
                        Requirements = Requirements(UpgradeCosts[i])
                    });
                // Upgrades get levels 1 to 3, which index LevelStacks; level 0 is the bare vault.
                upgrade.PiecePrefab.AddComponent<VaultUpgrade>().Level = i + 1;
                global::Fenvelor.Farming.BlenderPieceVisual.Install(upgrade.PiecePrefab,
                    global::Fenvelor.Farming.BlenderPieceVisual.DeepholdUpgrades[i]);
                if (!Jotunn.Managers.PieceManager.Instance.AddPiece(upgrade))
                    throw new InvalidOperationException(UpgradeTitles[i] + " registration failed");
            }
        }
    }
}
