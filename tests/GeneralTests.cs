/*
 * Tests the station worker and its recipe rules. One test places a workbench, summons a worker on
 * it with an offering, links a source and an output chest, sets a crafting task and switches work
 * on, then checks the crafted output and that its cargo window takes ingredients from the player.
 * The others check how many smelter inputs a load asks for and the order in which gates report
 * what blocks a recipe.
 */
using System.Linq;
using Fenvelor.General;
using Fenvelor.Progression;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class GeneralTests
    {
        // A click on the station window's button that reads so.
        private static void Click(Component panel, string label)
        {
            // The extra second of game time lets the click's request be answered before the next
            // step reads the result.
            HaulingTests.Click(panel.gameObject, label);
            HaulingTests.RunSeconds(1);
        }

        /// <summary>
        /// Starts a selection for the record's worker with the given action and port, requires the
        /// target to be accepted, and then waits a second.
        /// </summary>
        private static void Pick(ZDO record, GeneralNetwork.Action action, GeneralPort port, GameObject target)
        {
            GeneralState s = GeneralRecord.Read(record);
            GeneralSelection.Begin(Fenvelor.Farming.FarmRecoveryRecord.Instance<GeneralSpirit>(GeneralRecord.Worker(s)), s, 0, action, port);
            Assert.True(GeneralSelection.Target(target));
            HaulingTests.RunSeconds(1);
        }

        [Fact]
        public void OfferingOnAWorkbenchSummonsARunekeeperThatCraftsIntoAChest()
        {
            Vector3 at = new Vector3(5300, 0, 0);
            GameObject bench = HaulingTests.Place("piece_workbench", at);
            // Placing the bench must attach a GeneralStationWatch to it.
            Assert.NotNull(bench.GetComponent<GeneralStationWatch>());
            // The stand-in has no physics to find a roof: the bench stands where it needs neither roof nor fire.
            bench.GetComponent<CraftingStation>().m_craftRequireRoof = bench.GetComponent<CraftingStation>().m_craftRequireFire = false;
            // The source chest holds wood, resin, flint and 3 stone; the stone is not an
            // ingredient and must stay.
            Container source = HaulingTests.Chest(at + new Vector3(3, 0, 0), ("Wood", 5), ("Resin", 2), ("Flint", 2), ("Stone", 3));
            Container output = HaulingTests.Chest(at + new Vector3(-3, 0, 0));
            Player player = Player.m_localPlayer;
            player.transform.position = at + new Vector3(1, 0, 1);
            HaulingTests.RunSeconds(1);
            // Hovering the bench makes the offering apply to it.
            player.m_hovering = bench;
            player.UseItem(null, HaulingTests.Give("Fenvelor_GeneralOffering", 1), false);
            HaulingTests.RunSeconds(2);
            ZDO record = GeneralRecord.Assigned(bench.GetComponent<ZNetView>().GetZDO());
            Assert.True(GeneralRecord.Read(record)?.Alive == true, string.Join("|", player.m_messages.Select(m => m.Value)));

            HaulingTests.Give("Fenvelor_CommandWand", 1);
            // The player has picked up the ingredients before, so the world counts them as obtained.
            foreach (string item in new[] { "Wood", "Resin", "Flint" }) player.AddKnownItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);
            HaulingTests.RunSeconds(5);
            Pick(record, GeneralNetwork.Action.LinkSource, GeneralPort.Chest, source.gameObject);
            Pick(record, GeneralNetwork.Action.LinkDestination, GeneralPort.Chest, output.gameObject);
            // The player opens the home station's window, finds the task, sets it and switches work on.
            Assert.True(GeneralPanel.OpenStation(bench));
            GeneralStationPanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<GeneralStationPanel>();
            // The label of the bench recipe whose output is the command wand is typed as the task
            // text.
            panel.GetComponentInChildren<InputField>().text = GeneralRecipes.For(bench).Single(r => r.Output && r.Output.name == "Fenvelor_CommandWand").Label;
            Click(panel, "Set task");
            Click(panel, "Work: Off");
            GeneralStationPanel.Close();
            HaulingTests.RunSeconds(120);

            // The output chest must hold exactly one stack, the wand, and every piece of wood must
            // be gone from the source.
            Assert.Equal("Fenvelor_CommandWand", output.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            Assert.Equal(0, source.GetInventory().CountItems("Wood"));
            Assert.Equal(3, source.GetInventory().CountItems("Stone"));

            // Its cargo window takes an ingredient from the player into the station's inputs.
            GeneralCargoPanel.Open(Fenvelor.Farming.FarmRecoveryRecord.Instance<GeneralSpirit>(GeneralRecord.Worker(GeneralRecord.Read(record))));
            HaulingTests.RunSeconds(1);
            ItemDrop.ItemData wood = HaulingTests.Give("Wood", 4);
            InventoryGui gui = InventoryGui.instance;
            // A move selection on the player's wood sends it into the open cargo window, which
            // puts it into the first task's inputs.
            gui.OnSelectedItem(gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
            HaulingTests.RunSeconds(1);
            Assert.Equal(4, Fenvelor.Farming.FarmCargo.Unpack(GeneralRecord.Read(record).Tasks[0].Inputs).Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Assert.False(player.GetInventory().ContainsItem(wood));
            GeneralCargoPanel.Close();
        }
    
        [Fact]
        public void SmelterLoadIsCappedByTheQueueRoomAndFallsBackToOneInput()
        {
            GeneralRecipe ore = GeneralRecipes.Get(ZNetScene.instance.GetPrefab("smelter"), "smelt:CopperOre");
            ItemDrop.ItemData Stack(string name, int amount)
            {
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name); item.m_stack = amount;
                return item;
            }
            // With room for 10, the 13 copper ore across two stacks is capped at 10, and the tin
            // ore is not counted.
            var needed = GeneralRecipes.Requirements(ore, "", new[] { Stack("CopperOre", 6), Stack("CopperOre", 7), Stack("TinOre", 9) }, 10);
            Assert.Equal(("CopperOre", 10), (needed.Single().Prefab, needed.Single().Amount));
            // With no copper ore on hand, the request falls back to a single unit of the recipe's
            // input.
            needed = GeneralRecipes.Requirements(ore, "", new[] { Stack("TinOre", 9) }, 10);
            Assert.Equal(("CopperOre", 1), (needed.Single().Prefab, needed.Single().Amount));
        }

        [Fact]
        public void GateReportsTheLockedStationTierBeforeAnUnobtainedIngredient()
        {
            var recipe = new GeneralRecipe { Id = "smelt:IronOre", Input = ObjectDB.instance.GetItemPrefab("IronOre").GetComponent<ItemDrop>(), Family = GeneralFamily.Smelter };
            var answer = GeneralGate.Answer;
            try
            {
                // A fake answer: any gate naming an item is unobtained, any tier above Meadows is
                // locked, and the rest are open; the original is restored afterwards.
                GeneralGate.Answer = g => g.Item != null ? GateState.NotObtained : g.Tier > Tier.Meadows ? GateState.TierLocked : GateState.Open;
                // At a Black Forest tier the tier lock is reported and its gate returned, before
                // the ingredient is looked at.
                Assert.Equal(GateState.TierLocked, GeneralGate.Check(new Gate(Tier.BlackForest), recipe, out Gate blocking));
                Assert.Equal(Tier.BlackForest, blocking.Tier);
                // At the open Meadows tier the check goes on to the ingredient and reports IronOre
                // as not obtained.
                Assert.Equal(GateState.NotObtained, GeneralGate.Check(new Gate(Tier.Meadows), recipe, out blocking));
                Assert.Equal("IronOre", blocking.Item);
            }
            finally { GeneralGate.Answer = answer; }
        }
    }
}
