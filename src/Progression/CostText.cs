/*
 * Produces the cost line appended to a piece's description: each requirement with its amount, the
 * shortfall against the player's inventory, and the lock reason when its tier is locked.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace Fenvelor.Progression
{
    /// <summary>
    /// Builds the placement cost text for a piece: its materials, the amounts still missing and,
    /// when the piece is locked, the reason.
    /// </summary>
    internal static class CostText
    {
        internal static string Of(string piecePrefab, Player player)
        {
            // A null name, an unknown prefab, no Piece component or no resource list all give an
            // empty string.
            GameObject prefab = piecePrefab == null ? null : PrefabManager.Instance.GetPrefab(piecePrefab);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || piece.m_resources == null)
            {
                return "";
            }
            List<string> listed = new List<string>();
            List<string> missing = new List<string>();
            // Entries without an item or with a zero or negative amount are skipped.
            foreach (Piece.Requirement req in piece.m_resources.Where(r => r != null && r.m_resItem && r.m_amount > 0))
            {
                string itemName = Localization.instance != null
                    ? Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name)
                    : req.m_resItem.name;
                listed.Add(req.m_amount + " " + itemName);
                // Without a player, each requirement counts as fully held, so no Missing line
                // appears.
                int have = player
                    ? player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1)
                    : req.m_amount;
                if (have < req.m_amount)
                {
                    // For example, a piece needing 10 wood while the player holds 4 adds "6" plus
                    // the item's name to the missing list.
                    missing.Add((req.m_amount - have) + " " + itemName);
                }
            }
            // The lock reason goes between the list and the closing period, and the Missing part
            // follows only when something is short.
            return "\n\nCost: " + string.Join(", ", listed) + Locked(piecePrefab) + "." +
                (missing.Count > 0 ? "\nMissing: " + string.Join(", ", missing) : "");
        }

        internal static string Locked(string piecePrefab)
        {
            Tier? tier = WorkGates.ContentTier(piecePrefab);
            // Nothing is added before Unlocks reports ready, even for a tiered piece.
            return tier.HasValue && Unlocks.Ready && !Unlocks.IsTierUnlocked(tier.Value)
                ? " — " + Unlocks.LockedReason(tier.Value)
                : "";
        }
    }
}
