/*
 * Recognises Deephold ZDOs with no chosen item, by prefab hash and an empty item string, and
 * builds the player-facing hint text for them. Explain, Join and Means build and match status
 * strings, so a caller can tell a hinted status apart from its plain key.
 */
using UnityEngine;

namespace Fenvelor.Vault
{
    internal static class VaultHint
    {
        internal const string NoItem = "The Deephold has no item yet. Put one in to choose it.";
        internal const string WandNote = "Workers skip this Deephold until it has an item. Put one in to choose it.";
        internal const string Row = "No item yet: put one in to choose it";
        private static int prefab;
        /// <summary>
        /// The hash is computed on first use and cached; zero marks it as not yet computed.
        /// </summary>
        private static int Prefab { get { return prefab != 0 ? prefab : prefab = VaultRegistration.VaultName.GetStableHashCode(); } }

        internal static bool Unset(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && zdo.GetPrefab() == Prefab
                && zdo.GetString("fenvelor.vault.item.v1", "").Length == 0;
        }

        internal static bool Unset(Container chest)
        {
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && Unset(view.GetZDO());
        }

        internal static bool Deephold(int linkPrefab)
        {
            return linkPrefab == Prefab;
        }

        internal static string Explain(string status, int unset, int tried)
        {
            // Example: unset 3 and tried 3 give NoItem alone; unset 1 and tried 3 give status plus
            // hint; unset 0 returns status unchanged.
            return unset > 0 && unset >= tried ? NoItem
                : unset > 0 ? Join(status, NoItem)
                : status;
        }

        internal static string Join(string status, string hint)
        {
            // Trailing dots and spaces are trimmed first, so "Done." joined with a hint reads
            // "Done. hint" with a single period.
            return status.TrimEnd('.', ' ') + ". " + hint;
        }

        internal static bool Means(string status, string key)
        {
            // These are exactly the three strings Explain can return for a key.
            return status == key || status == NoItem || status == Join(key, NoItem);
        }

        internal static void Wand(Container chest)
        {
            if (Unset(chest) && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, WandNote);
        }
    }
}
