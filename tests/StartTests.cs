/*
 * Checks that plugin start-up has finished: every listed work area reports its registration as
 * Ready, the wand's piece table holds all ten shrine posts, and the console has all eleven custom
 * commands.
 */
using System.Linq;
using Fenvelor.Building;
using Fenvelor.Farming;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.General;
using Fenvelor.Guarding;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Planting;
using Fenvelor.Upkeep;
using Jotunn.Managers;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class StartTests
    {
        [Fact]
        public void AwakeJoinsEveryPartTheTableAndTheCommands()
        {
            // Ten registration flags are checked, and any one of them being false fails the test.
            Assert.True(FarmSpiritRegistration.Ready);
            Assert.True(PlantingRegistration.Ready);
            Assert.True(MiningRegistration.Ready);
            Assert.True(FishingRegistration.Ready);
            Assert.True(ForageRegistration.Ready);
            Assert.True(UpkeepRegistration.Ready);
            Assert.True(GuardRegistration.Ready);
            Assert.True(BuilderRegistration.Ready);
            Assert.True(HaulerRegistration.Ready);
            Assert.True(GeneralRegistration.Ready);

            PieceTable wand = PieceManager.Instance.GetPieceTable("Fenvelor_WandPieces");
            string[] shrines = { "Fenvelor_FarmPost", "Fenvelor_PlantingPost", "Fenvelor_TreePost", "Fenvelor_MiningPost", "Fenvelor_FishingPost",
                "Fenvelor_ForagePost", "Fenvelor_UpkeepPost", "Fenvelor_GuardPost", "Fenvelor_BuilderPost", "Fenvelor_HaulerPost" };
            // The p && check skips null or destroyed entries in the piece list, which Unity's bool
            // conversion treats as false.
            foreach (string shrine in shrines) Assert.Contains(wand.m_pieces, p => p && p.name == shrine);

            // Names are collected once, and each expected command is then looked up among them.
            string[] names = CommandManager.Instance.CustomCommands.Select(c => c.Name).ToArray();
            foreach (string command in new[] { "rbstat", "rbfill", "rbreset", "rbday", "rbprog", "rbunlock", "rbraid", "rbsee", "rbcrypt", "rbburial", "rbfield" })
                Assert.Contains(command, names);
        }
    }
}
