/*
 * Keeps every loaded upgrade piece in a static list, added in Awake and removed in OnDestroy, and
 * builds its hover text from its level and the Deepholds it serves. Redundant checks a set of
 * Deepholds against the upgrades of one level found within reach of each.
 */
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Vault
{
    /// <summary>One of the three upgrade pieces for the Deephold. Its hover text shows how many
    /// Deepholds it serves, or that it is not connected.</summary>
    sealed class VaultUpgrade : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Set to 1 to 3 at registration; outside that range GetHoverName falls back to a generic
        /// name.
        /// </summary>
        [SerializeField] internal int Level;
        internal static readonly List<VaultUpgrade> Loaded = new List<VaultUpgrade>();
        internal static readonly Color Color = new Color(1f, 0.72f, 0.25f);
        ZNetView view;

        void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }
        void OnDestroy() { Loaded.Remove(this); }

        /// <summary>True when an existing same-level Upgrade already covers every Deephold this one could reach.</summary>
        internal static bool Redundant(int level, List<VaultChest> vaults)
        {
            var upgrades = new List<ZDO>();
            // level must be 1 to 3 or the index throws; the hash is taken from the upgrade prefab
            // name for that level.
            var prefab = StringExtensionMethods.GetStableHashCode(VaultRegistration.UpgradeNames[level - 1]);
            foreach (var vault in vaults)
            {
                // Any scan result other than the default answers true at once for the whole call.
                if (FarmCensus.CollectPrefab(vault.transform.position, VaultRules.Reach, prefab, upgrades) != default(FarmCensus.ScanResult))
                {
                    return true;
                }
                // One vault with no collected upgrade in reach is enough to answer false, and an
                // empty vault list answers true.
                if (!upgrades.Any(z => VaultChest.InReach(z, vault.transform.position)))
                {
                    return false;
                }
            }
            return true;
        }

        public string GetHoverName() => Level >= 1 && Level <= VaultRegistration.UpgradeTitles.Length
                                          ? VaultRegistration.UpgradeTitles[Level - 1] : "Deephold upgrade";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            var text = GetHoverName() + "\n" + VaultRegistration.UpgradeLine(Level);
            if (!Placed)
            {
                return text;
            }
            // More than one Deephold gives a plural line, one gives a singular line, and zero
            // gives the not-connected line naming the reach.
            var served = InReach(transform.position).Count;
            return text + (served > 1 ? "\nServes " + served + " Deepholds"
                                       : served == 1 ? "\nServes 1 Deephold"
                                                     : "\nNot connected — no Deephold within " + VaultRules.ReachText);
        }
    }
}
