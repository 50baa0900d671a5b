/*
 * Registers the Deephold collector and three upgrade pieces with Jotunn once the vanilla prefabs
 * are available. Start subscribes Register, and Register unsubscribes itself, so it runs once per
 * subscription. The Deephold is cloned from the vanilla chest, gets the 8 by 3 container that
 * VaultRules expects, and gets a VaultChest. Each upgrade is cloned from a stone pillar and gets a
 * VaultUpgrade with its level. Descriptions are built from VaultRules, so the text follows the
 * capacity table.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Fenvelor.Vault
{
    /// <summary>Registers the Deephold collector and its three upgrade pieces under the Fenvelor building tab.</summary>
    static class VaultRegistration
    {
        internal const string VaultName = "Fenvelor_Vault";
        internal static readonly (string Name, int Amount)[] VaultCost = { ("FineWood", 20), ("ElderBark", 20), ("Iron", 10), ("SurtlingCore", 3) };
        internal static readonly string[] UpgradeNames = { "Fenvelor_VaultUpgrade1", "Fenvelor_VaultUpgrade2", "Fenvelor_VaultUpgrade3" };
        internal static readonly string[] UpgradeTitles = { "Raudglod", "Blarisi", "Svelgr Frame" };
        /// <summary>
        /// Indexed in step with UpgradeNames and UpgradeTitles, since the loop in Register reads
        /// all three with one index; they must keep the same length.
        /// </summary>
        internal static readonly (string Name, int Amount)[][] UpgradeCosts =
        {
            new (string, int)[] { ("Stone", 45), ("Silver", 18), ("Crystal", 9) },
            new (string, int)[] { ("FineWood", 60), ("BlackMetal", 35), ("Tar", 18) },
            new (string, int)[] { ("BlackMarble", 10), ("YggdrasilWood", 10), ("Eitr", 6), ("BlackCore", 1) },
        };

        /// <summary>
        /// Levels 0 to 2 read LevelStacks and any level of 3 or more reads "unlimited", so level 1
        /// gives "200 stacks". A negative level throws from the array index.
        /// </summary>
        internal static string UpgradeEffect(int level) => level < 3 ? VaultRules.LevelStacks[level] + " stacks" : "unlimited";
        internal static string UpgradeLine(int level) => "Every Deephold within " + VaultRules.ReachText + " holds " + UpgradeEffect(level) + ".";

        internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; }
        internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
        /// <summary>
        /// Each requirement costs nothing extra per upgrade level and has recover set, so its
        /// materials come back when the piece is removed.
        /// </summary>
        static RequirementConfig[] Requirements((string Name, int Amount)[] cost)
            => Array.ConvertAll(cost, c => new RequirementConfig(c.Name, c.Amount, 0, recover: true));

        static void Register()
        {
            // Unsubscribed before anything can throw, so a failed registration is not retried on a
            // later event.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var builtin = new CustomPiece(VaultName, "piece_chest", new PieceConfig
            {
                Name = "Deephold",
                Description = "Holds 75 stacks of one item, more with upgrades within 10 m. The first item put in picks it. Can't be damaged; empty it to remove it.",
                PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true, Requirements = Requirements(VaultCost),
            });
            var inv = builtin.PiecePrefab.GetComponent<Container>();
            // 8 by 3 matches VaultRules.Width and Height, and Layout and VaultWindow.Shape reject
            // any other size.
            inv.m_name = "Deephold"; inv.m_width = 8; inv.m_height = 3;
            builtin.PiecePrefab.AddComponent<VaultChest>();
            Farming.BlenderPieceVisual.Install(builtin.PiecePrefab, Farming.BlenderPieceVisual.Deephold);
            // A failed add throws, and the upgrades after it are then never registered.
            if (!PieceManager.Instance.AddPiece(builtin))
            {
                throw new InvalidOperationException("Deephold registration failed");
            }
            for (var i = 0; i < UpgradeNames.Length; i++)
            {
                var upgrade = new CustomPiece(UpgradeNames[i], "stone_pillar", new PieceConfig
                {
                    Name = UpgradeTitles[i], Description = UpgradeLine(i + 1),
                    PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true, Requirements = Requirements(UpgradeCosts[i]),
                });
                upgrade.PiecePrefab.AddComponent<VaultUpgrade>().Level = i + 1;
                Farming.BlenderPieceVisual.Install(upgrade.PiecePrefab, Farming.BlenderPieceVisual.DeepholdUpgrades[i]);
                if (!PieceManager.Instance.AddPiece(upgrade))
                {
                    throw new InvalidOperationException(UpgradeTitles[i] + " registration failed");
                }
            }
        }
    }
}
