/*
 * Tests the fishing shrine in a running world: registration, summoning a worker, saving a radius,
 * linking a chest with the wand selection and switching work on and off. It also follows bait
 * being fetched, fish being caught and delivered, and flight while the body is unloaded, and
 * checks the pure catch, summon and recipe rules. Helpers build on one another: Working calls
 * Shrine, Summon and Chest in that order and finally turns work on. Every wait advances frames of
 * 0.1 s. Each test uses its own offset from Spot, so shrines, waters and records stay apart.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Fishing;
using Fenvelor.Hauling;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class FishingTests
    {
        private static readonly Vector3 Spot = new Vector3(7000, 0, 0);

        /// <summary>
        /// Spawns a registered prefab and returns the requested component, or null if the prefab
        /// lacks it.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            return go.GetComponent<T>();
        }

        // Frames of 0.1 s, so the per-player request throttle (0.08 s) and the invoke timers pass.
        private static void Wait(int frames = 12) { for (int i = 0; i < frames; i++) StandInLoop.RunFrame(0.1f); }

        private static ItemDrop.ItemData Give(string item, int stack = 1) =>
            Player.m_localPlayer.GetInventory().AddItem(item, stack, 1, 0, 0L, "");

        /// <summary>
        /// The player is moved 2 m from the spot before the shrine spawns. Twelve frames then let
        /// the shrine create its record slots.
        /// </summary>
        private static FishingPost Shrine(Vector3 at)
        {
            Player.m_localPlayer.transform.position = at + new Vector3(2, 0, 0);
            FishingPost post = Place<FishingPost>("Fenvelor_FishingPost", at);
            Wait();
            return post;
        }

        private static ZDO Summon(FishingPost post)
        {
            ItemDrop.ItemData stone = Give("Fenvelor_FishingOffering");
            Assert.True(post.UseItem(Player.m_localPlayer, stone));
            Wait();
            // Takes the first slot whose state reads Living. The ?. also covers slots with no
            // readable state.
            ZDO record = FishingRecord.Slots(post.View.GetZDO()).FirstOrDefault(r => FishingRecord.Read(r)?.Living == true);
            // On failure, the player's HUD messages are joined into the assertion text, so a
            // refused summon shows why.
            Assert.True(record != null, string.Join(" | ", Player.m_localPlayer.m_messages.Select(m => m.Value)));
            return record;
        }

        /// <summary>
        /// Gives a wand only if the player has none, then starts a chest pick for this shrine.
        /// Using the chest with the right-hand item relies on the selection having equipped the
        /// wand.
        /// </summary>
        private static Container Chest(FishingPost post, Vector3 at)
        {
            Container chest = Place<Container>("piece_chest_wood", at);
            if (!Player.m_localPlayer.GetInventory().GetAllItems().Any(FarmCommandWand.IsWand)) Give(FarmCommandWand.PrefabName);
            FishingSelection.Begin(post.View.GetZDO(), -1);
            Assert.True(chest.UseItem(Player.m_localPlayer, Player.m_localPlayer.GetRightItem()));
            Wait();
            FishingSelection.Cancel();
            // The selection equipped the wand; put it away again.
            Player.m_localPlayer.UnequipItem(Player.m_localPlayer.GetRightItem(), false);
            return chest;
        }

        private static bool SwitchWork(ZDO post, bool on)
        {
            // Sends the toggle with the work revision read just now. The result comes from the ZDO
            // after two frames, not from the request.
            HaulerNetwork.Instance.Request(new HaulerNetwork.Command { Action = HaulerNetwork.Action.WorkSwitch, Subject = post.m_uid, Revision = PostWork.Revision(post), Source = on });
            Wait(2);
            return PostWork.Enabled(post);
        }

        // A working Netcaster on a dock over deep meadow water (the ground lies 30 m below the water line), bait in its chest.
        private static (ZDO zdo, ZDO record, Container chest) Working(Vector3 dock)
        {
            // A 256-wide Meadows heightmap is centred under the dock at height 0, so the dock
            // given at y = 31 stands over water.
            Heightmap water = new GameObject("fishing water").AddComponent<Heightmap>();
            water.transform.position = new Vector3(dock.x, 0, dock.z);
            water.m_width = 256; water.m_biome = Heightmap.Biome.Meadows;
            FishingPost post = Shrine(dock);
            ZDO zdo = post.View.GetZDO();
            ZDO record = Summon(post);
            Container chest = Chest(post, dock + new Vector3(3, 0, 3));
            // Five bait, so the test can check that some were used.
            chest.GetInventory().AddItem("FishingBait", 5, 1, 0, 0L, "");
            Assert.True(SwitchWork(zdo, true));
            return (zdo, record, chest);
        }

        [Fact]
        public void NetcasterRegistersSummonsSetsRadiusAndLinksAChest()
        {
            foreach (string name in FishingAttachment.Prefabs.Append("Fenvelor_FishingPost").Append("Fenvelor_FishingRecord").Append("Fenvelor_FishingSpirit"))
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("Fenvelor_FishingOffering"));
            Assert.Contains(ObjectDB.instance.m_recipes, r => r && r.name == FishingBait.RecipeName);

            FishingPost post = Shrine(Spot);
            ZDO zdo = post.View.GetZDO();
            // A fresh shrine starts with two record slots.
            Assert.Equal(2, FishingRecord.Slots(zdo).Count(r => r != null));

            string stone = ObjectDB.instance.GetItemPrefab("Fenvelor_FishingOffering").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int stones = Player.m_localPlayer.GetInventory().CountItems(stone);
            ZDO record = Summon(post);
            FishingState state = FishingRecord.Read(record);
            Assert.Equal(FishingState.Step.Idle, state.Phase);
            Assert.NotNull(FishingRecord.Worker(record, state));
            // The count is taken before Summon adds a stone, so an equal count afterwards means
            // exactly the added stone was used up.
            Assert.Equal(stones, Player.m_localPlayer.GetInventory().CountItems(stone));

            // The player opens the shrine, types a radius and saves it.
            Assert.True(post.Interact(Player.m_localPlayer, false, false));
            FishingPanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<FishingPanel>();
            panel.GetComponentInChildren<InputField>().text = "80";
            HaulingTests.Click(panel.gameObject, "Save changes");
            Wait();
            // The typed 80 must reach the shrine ZDO, and the panel must show its saved message.
            Assert.Equal(80f, zdo.GetFloat(FishingPost.RadiusKey, 0f));
            Assert.Contains(panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith(FishingPanel.Saved));
            FishingPanel.Close();

            Chest(post, Spot + new Vector3(3, 0, 3));
            Assert.Single(FishingOutputs.Of(zdo).Chests);
            // Null means nothing blocks work once a chest is linked.
            Assert.Null(FishingPost.WorkGate(zdo));
            Assert.True(SwitchWork(zdo, true));

            // A radius sent from a stale copy of the shrine is refused, and so is one from out of reach.
            string Refused(long revision)
            {
                // Asks for radius 70 with the given settings revision and returns the latest HUD
                // message as the refusal.
                FishingNetwork.Instance.Request(new FishingNetwork.Command { Action = FishingNetwork.Action.Radius, Subject = zdo.m_uid, Amount = 70, Revision = revision });
                Wait(2);
                return Player.m_localPlayer.m_messages.Last().Value;
            }
            // Revision − 1 is one behind what the shrine holds, so this request is stale.
            Assert.StartsWith("Someone else just changed", Refused(FishingPost.SettingsRevision(zdo) - 1));
            // 20 m away, the current revision is still refused, this time for distance. The radius
            // therefore stays 80.
            Player.m_localPlayer.transform.position = zdo.GetPosition() + new Vector3(20, 0, 0);
            Wait(1);
            Assert.StartsWith("Stand closer", Refused(FishingPost.SettingsRevision(zdo)));
            Assert.Equal(80f, zdo.GetFloat(FishingPost.RadiusKey, 0f));
        }

        [Fact]
        public void NetcasterFetchesBaitCatchesFishAndDeliversIt()
        {
            var (zdo, record, chest) = Working(Spot + new Vector3(0, 31, 300));

            // The network pulses the record; the spirit flies itself. A cast lasts 40 s.
            for (int i = 0; i < 3000 && FishingRecord.Read(record).Caught == 0; i++) StandInLoop.RunFrame(0.1f);
            FishingState state = FishingRecord.Read(record);
            Assert.True(state.Caught > 0, state.Phase + ": " + state.Status);
            Assert.True(chest.GetInventory().CountItems("FishingBait") < 5);

            // With work off the catch aboard is delivered.
            Assert.False(SwitchWork(zdo, false));
            // Up to 60 s for the cargo to empty. Every fish caught must then be in the chest as
            // Fish1 or Fish2.
            for (int i = 0; i < 600 && FishingWork.HasFish(FishingRecord.Read(record).Cargo); i++) StandInLoop.RunFrame(0.1f);
            Assert.Equal(state.Caught, chest.GetInventory().CountItems("Fish1") + chest.GetInventory().CountItems("Fish2"));
        }

        [Fact]
        public void JettyBuiltBesideTheShrineOpensFourSlots()
        {
            FishingPost post = Shrine(Spot + new Vector3(0, 0, -1200));
            ZDO zdo = post.View.GetZDO();
            // The jetty sits 3 m from the shrine and is owned by the player. Forty frames let the
            // shrine notice it and add slots, taking the count from 2 to 4.
            Piece jetty = Place<Piece>(FishingAttachment.Prefabs[FishingAttachment.Jetty], post.transform.position + new Vector3(3, 0, 0));
            jetty.SetCreator(Player.m_localPlayer.GetPlayerID());
            Wait(40);
            Assert.Equal(4, FishingAttachment.WorkerSlots(zdo));
            Assert.Equal(4, FishingRecord.Slots(zdo).Count(r => r != null));
        }

        [Fact]
        public void AwayDriverFliesAnUnloadedNetcasterToItsSpot()
        {
            Vector3 dock = Spot + new Vector3(0, 31, 900);
            ZDO record = Working(dock).record;
            // Waits until the worker has a cast task while it is still travelling.
            for (int i = 0; i < 600 && FishingRecord.Read(record).Current?.Kind != FishingState.Task.Cast; i++) StandInLoop.RunFrame(0.1f);
            FishingState state = FishingRecord.Read(record);
            Assert.Equal(FishingState.Step.Travel, state.Phase);

            // The player leaves and the Netcaster's body unloads; the server flies it on.
            ZDO body = FishingRecord.Worker(record, state);
            // Moving the player 3000 m off and destroying the live body leaves only its ZDO. Its
            // stored position must end within ArriveSqr of the hover point.
            Player.m_localPlayer.transform.position = dock + new Vector3(3000, 0, 0);
            Object.Destroy(ZNetScene.instance.FindInstance(body));
            for (int i = 0; i < 600 && FishingRecord.Read(record).Phase == FishingState.Step.Travel; i++) StandInLoop.RunFrame(0.1f);
            Assert.Equal(FishingState.Step.Cast, FishingRecord.Read(record).Phase);
            Assert.True((body.GetPosition() - FishingWork.Hover(state.Current)).sqrMagnitude <= FishingWork.ArriveSqr);
        }

        [Fact]
        public void CargoWindowTakesAFishAndPutsItBack()
        {
            // On a dock above the water line, where the Netcaster hovers.
            FishingPost post = Shrine(Spot + new Vector3(0, 31, -300));
            ZDO record = Summon(post);
            FishingState state = FishingRecord.Read(record);
            ItemDrop.ItemData fish = ObjectDB.instance.GetItemPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.Clone();
            fish.m_stack = 3;
            // Puts 3 Fish1 straight into the record's cargo, with no catching needed.
            state.Cargo = FarmCargo.Pack(new[] { fish });
            FishingRecord.Save(record, state);

            System.Guid session = System.Guid.NewGuid();
            // Each command reads the record revision fresh and carries the window session and the
            // worker token from the state.
            FishingNetwork.Command Cargo(FishingNetwork.Action action) => new FishingNetwork.Command
            { Action = action, Subject = record.m_uid, Session = session, WorkerToken = state.Worker, Revision = FishingRecord.Read(record).Revision };
            FishingNetwork.Instance.Request(Cargo(FishingNetwork.Action.Open));
            Wait(2);
            FishingNetwork.Command take = Cargo(FishingNetwork.Action.Take);
            take.Index = 5;
            FishingNetwork.Instance.Request(take);
            Wait(2);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            Assert.Equal(3, inventory.CountItems("Fish1"));
            Assert.False(FishingWork.HasFish(FishingRecord.Read(record).Cargo));

            ItemDrop.ItemData taken = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "Fish1");
            FishingNetwork.Command put = Cargo(FishingNetwork.Action.Put);
            // The put names the item's grid cell and its signature, so the server can match it to
            // what the player holds.
            put.X = taken.m_gridPos.x; put.Y = taken.m_gridPos.y; put.Data = FarmWorkerInventory.Signature(taken);
            FishingNetwork.Instance.Request(put);
            Wait(2);
            Assert.Equal(0, inventory.CountItems("Fish1"));
            Assert.True(FishingWork.HasFish(FishingRecord.Read(record).Cargo));
        }

        /// <summary>
        /// Returns the given draws in order. Asking for more draws than were given throws, because
        /// the index runs past the array.
        /// </summary>
        private static System.Func<float> Script(params float[] draws) { int i = 0; return () => draws[i++]; }

        [Fact]
        public void CatchFollowsWaterBiomeBaitAndNet()
        {
            // Deep water east of the anchor, a 1 m shallow west of it.
            var waters = FishingCatalog.Survey(Vector3.zero, 10f, (x, z) => x < 0 ? 29f : 20f, (x, z) => FishingCatalog.Meadows, 30f);
            Assert.NotEmpty(waters);
            Assert.All(waters, w => Assert.True(w.Point.x >= 0 && w.Point.y == 30f && w.Depth == 10f && w.Point.sqrMagnitude <= 100f + 900f));
            Assert.Equal(new[] { "Fish1", "Fish2" }, FishingCatalog.Possible(waters, FishingCatalog.BaitOf("FishingBait")).Select(f => f.Prefab));
            Assert.Empty(FishingCatalog.Possible(waters, FishingCatalog.BaitOf("FishingBaitOcean")));

            var perch = new[] { FishingCatalog.Find("Fish1") };
            // Draws in order: bite, fish, quality rolls, net.
            Assert.Null(FishingWork.Roll(perch, true, Script(0.76f)));
            // With the net, the draws give a count of 2 at quality 1. Without it, with a different
            // quality draw, they give a single fish at quality 2.
            FishingWork.Catch netted = FishingWork.Roll(perch, true, Script(0.75f, 0f, 0.9f, 0.4f));
            Assert.Equal((2, 1), (netted.Count, netted.Quality));
            FishingWork.Catch single = FishingWork.Roll(perch, false, Script(0.1f, 0f, 0.2f, 0.9f));
            Assert.Equal((1, 2), (single.Count, single.Quality));
        }

        [Fact]
        public void OnlyAnEmptyVacantOrDeadSlotTakesASummon()
        {
            Assert.True(FishingWork.CanSummon(new FishingState { Phase = FishingState.Step.Vacant }));
            Assert.True(FishingWork.CanSummon(new FishingState { Phase = FishingState.Step.Dead }));
            Assert.False(FishingWork.CanSummon(new FishingState { Phase = FishingState.Step.Idle }));
            // A dead slot that still carries cargo cannot take a summon.
            Assert.False(FishingWork.CanSummon(new FishingState { Phase = FishingState.Step.Dead, Cargo = FarmCargo.Pack(new[] { ObjectDB.instance.GetItemPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.Clone() }) }));
        }

        [Fact]
        public void BaitRecipeStaysHiddenUntilBaitIsKnown()
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r && r.name == FishingBait.RecipeName);
            player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            // Knowing the recipe alone is not enough. The recipe shows only once the bait is a
            // known material, and that material is removed again afterwards.
            Assert.False(player.HaveRequirements(recipe, true, 1));
            player.m_knownMaterial.Add(FishingBait.BaitName);
            Assert.True(player.HaveRequirements(recipe, true, 1));
            player.m_knownMaterial.Remove(FishingBait.BaitName);
        }
    }
}
