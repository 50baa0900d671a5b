/*
 * Runs the upkeep worker in the game scene. The helpers build ground and a shrine, summon a worker
 * with an offering, and link a chest using the wand. The tests then check radius editing and its
 * refusals, repairing a worn pole and fuelling a fire from the chest, the repair and flight-time
 * rules on their own, and moving cargo through the worker's window. Each in-scene test uses its
 * own z (0, +300 or -300 m) so shrines and chests never overlap.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Upkeep;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class UpkeepTests
    {
        // Ground above the water line, so the spirits fly at ground height.
        private static readonly Vector3 Spot = new Vector3(7800, 31, 0);

        /// <summary>
        /// Pieces are marked as built by the local player, just as if the player had placed them.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            if (go.GetComponent<Piece>()) go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            return go.GetComponent<T>();
        }

        /// <summary>
        /// The default of 12 frames of 0.1 s is 1.2 s of game time.
        /// </summary>
        private static void Wait(int frames = 12) { for (int i = 0; i < frames; i++) StandInLoop.RunFrame(0.1f); }

        private static ItemDrop.ItemData Give(string item, int stack = 1) =>
            Player.m_localPlayer.GetInventory().AddItem(item, stack, 1, 0, 0L, "");

        private static UpkeepPost Shrine(Vector3 at)
        {
            // Ground is added only where none exists at the shrine's point, and it is centred on
            // the shrine's z so each test's spot gets its own.
            if (!Heightmap.FindHeightmap(at))
            {
                Heightmap ground = new GameObject("upkeep ground").AddComponent<Heightmap>();
                ground.transform.position = new Vector3(Spot.x, Spot.y, at.z);
                ground.m_width = 256; ground.m_biome = Heightmap.Biome.Meadows;
            }
            // The player stands 2 m to the side, within reach for using the shrine.
            Player.m_localPlayer.transform.position = at + new Vector3(2, 0, 0);
            UpkeepPost post = Place<UpkeepPost>(UpkeepRegistration.PostName, at);
            Wait();
            return post;
        }

        private static ZDO Summon(UpkeepPost post)
        {
            // A fresh offering is given and used on the shrine, and the call must report that it
            // was taken.
            Assert.True(post.UseItem(Player.m_localPlayer, Give(UpkeepRegistration.OfferingName)));
            Wait();
            // The worker is the first slot record that reads as living.
            ZDO record = UpkeepRecord.Slots(post.View.GetZDO()).FirstOrDefault(r => UpkeepRecord.Read(r)?.Living == true);
            // On failure the message lists the player's on-screen messages, showing why the summon
            // was refused.
            Assert.True(record != null, string.Join(" | ", Player.m_localPlayer.m_messages.Select(m => m.Value)));
            return record;
        }

        private static Container Chest(UpkeepPost post, Vector3 at)
        {
            Container chest = Place<Container>("piece_chest_wood", at);
            // A wand is given only if the inventory has none, so linking several chests does not
            // pile up wands.
            if (!Player.m_localPlayer.GetInventory().GetAllItems().Any(FarmCommandWand.IsWand)) Give(FarmCommandWand.PrefabName);
            // Selection is begun for this shrine; -1 is passed as it stands.
            UpkeepSelection.Begin(post.View.GetZDO(), -1);
            // Using the right-hand item on the chest while the selection is active links the
            // chest.
            Assert.True(chest.UseItem(Player.m_localPlayer, Player.m_localPlayer.GetRightItem()));
            Wait();
            UpkeepSelection.Cancel();
            // The selection equipped the wand; put it away again.
            Player.m_localPlayer.UnequipItem(Player.m_localPlayer.GetRightItem(), false);
            return chest;
        }

        [Fact]
        public void HallmenderRegistersSummonsSetsRadiusAndLinksAChest()
        {
            // Every attachment prefab, plus the post, record and spirit, must be registered in the
            // scene.
            foreach (string name in UpkeepAttachment.Prefabs.Append(UpkeepRegistration.PostName).Append(UpkeepRegistration.RecordName).Append(UpkeepRegistration.SpiritName))
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(UpkeepRegistration.OfferingName));

            UpkeepPost post = Shrine(Spot);
            ZDO zdo = post.View.GetZDO();
            // Items are counted by their shared display name, read from the offering prefab.
            string stone = ObjectDB.instance.GetItemPrefab(UpkeepRegistration.OfferingName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int stones = Player.m_localPlayer.GetInventory().CountItems(stone);
            ZDO record = Summon(post);
            Assert.NotNull(UpkeepRecord.Worker(record, UpkeepRecord.Read(record)));
            // Summon gives one offering and uses it, so the count only returns to its starting
            // value if exactly that one was consumed.
            Assert.Equal(stones, Player.m_localPlayer.GetInventory().CountItems(stone));

            // The player opens the shrine, types a radius and saves it.
            Assert.True(post.Interact(Player.m_localPlayer, false, false));
            UpkeepPanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<UpkeepPanel>();
            // Types 30 into the panel's first input field, as a player would.
            panel.GetComponentInChildren<InputField>().text = "30";
            HaulingTests.Click(panel.gameObject, "Save changes");
            Wait();
            Assert.Equal(30f, UpkeepPost.Radius(zdo));
            // After saving, the panel must show a line that starts with its Saved text.
            Assert.Contains(panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith(UpkeepPanel.Saved));
            UpkeepPanel.Close();

            Chest(post, Spot + new Vector3(3, 0, 3));
            // Exactly one chest must now be linked as an output.
            Assert.Single(UpkeepOutputs.Of(zdo).Chests);

            // A radius sent from a stale copy of the shrine is refused, and so is one from out of reach.
            string Refused(long revision)
            {
                // Asks for radius 40 with the given revision, then reads the refusal from the
                // player's last message.
                UpkeepNetwork.Instance.Request(new UpkeepNetwork.Command { Action = UpkeepNetwork.Action.Radius, Subject = zdo.m_uid, Amount = 40, Revision = revision });
                Wait(2);
                return Player.m_localPlayer.m_messages.Last().Value;
            }
            // A revision one behind the current value counts as stale.
            Assert.StartsWith("Someone else just changed", Refused(UpkeepPost.SettingsRevision(zdo) - 1));
            // Moving 20 m from the shrine puts the player out of reach, while sending the current
            // revision rules out staleness as the reason for refusal.
            Player.m_localPlayer.transform.position = zdo.GetPosition() + new Vector3(20, 0, 0);
            Wait(1);
            Assert.StartsWith("Stand closer", Refused(UpkeepPost.SettingsRevision(zdo)));
            // Neither refused request changed the radius from 30.
            Assert.Equal(30f, UpkeepPost.Radius(zdo));
        }

        [Fact]
        public void HallmenderRepairsAPieceAndRefuelsAFireFromTheChest()
        {
            Vector3 at = Spot + new Vector3(0, 0, 300);
            UpkeepPost post = Shrine(at);
            ZDO zdo = post.View.GetZDO();
            ZDO record = Summon(post);
            Container chest = Chest(post, at + new Vector3(3, 0, 3));
            chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            WearNTear wall = Place<WearNTear>("wood_pole", at + new Vector3(8, 0, 4));
            // Sets the pole to 30 % of its full health so it needs repair.
            wall.m_nview.GetZDO().Set(ZDOVars.s_health, wall.m_health * 0.3f);
            Fireplace fire = Place<Fireplace>("fire_pit", at + new Vector3(-6, 0, 5));

            // Up to 1500 frames, 150 s of game time, until the pole is whole and the fire has
            // fuel.
            for (int i = 0; i < 1500 && (wall.GetHealth() < wall.m_health || fire.GetFuel() <= 0f); i++) StandInLoop.RunFrame(0.1f);
            UpkeepState state = UpkeepRecord.Read(record);
            // The worker's phase and status go into the failure messages to show where it stopped.
            Assert.True(wall.GetHealth() == wall.m_health && state.Repaired > 0, state.Phase + ": " + state.Status);
            Assert.True(fire.GetFuel() > 0f, state.Phase + ": " + state.Status);
            // The fuel came from the chest, which must now hold fewer than five wood.
            Assert.True(chest.GetInventory().CountItems("Wood") < 5);
        }

        [Fact]
        public void RepairRulesSpareRainWornAndWholePieces()
        {
            // 0.75 of full health is still repaired but 0.76 is not, so the cutoff sits at three
            // quarters.
            Assert.True(UpkeepScan.Repairs(0.75f, false));
            Assert.False(UpkeepScan.Repairs(0.76f, false));
            // Rain wears a roofless piece to half health; only below that is it mended.
            Assert.False(UpkeepScan.Repairs(0.6f, true));
            Assert.True(UpkeepScan.Repairs(0.4f, true));
            // Zero and full health are not mendable, while 30 of 100 is.
            Assert.False(UpkeepScan.Mendable(0f, 100f));
            Assert.False(UpkeepScan.Mendable(100f, 100f));
            Assert.True(UpkeepScan.Mendable(30f, 100f));
            // A flight is allowed half a second a metre plus 20 s, never under 30 s.
            Assert.Equal(30L * System.TimeSpan.TicksPerSecond, UpkeepWork.FlightBudget(Vector3.zero, new Vector3(10, 0, 0)));
            // For 10 m the sum is 5 s + 20 s = 25 s, raised to the 30 s floor; for 40 m it is 20 s
            // + 20 s = 40 s.
            Assert.Equal(40L * System.TimeSpan.TicksPerSecond, UpkeepWork.FlightBudget(Vector3.zero, new Vector3(40, 0, 0)));
        }

        [Fact]
        public void CargoWindowTakesAStackAndPutsItBack()
        {
            ZDO record = Summon(Shrine(Spot + new Vector3(0, 0, -300)));
            UpkeepState state = UpkeepRecord.Read(record);
            ItemDrop.ItemData stack = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            stack.m_stack = 3;
            // Three wood are packed straight into the worker's cargo and saved, with no hauling
            // needed.
            state.Cargo = FarmCargo.Pack(new[] { stack });
            UpkeepRecord.Save(record, state);

            System.Guid session = System.Guid.NewGuid();
            // Each command shares the session and worker token and re-reads the record's revision
            // when built, so it stays current after earlier changes.
            UpkeepNetwork.Command Cargo(UpkeepNetwork.Action action) => new UpkeepNetwork.Command
            { Action = action, Subject = record.m_uid, Session = session, WorkerToken = state.Worker, Revision = UpkeepRecord.Read(record).Revision };
            UpkeepNetwork.Instance.Request(Cargo(UpkeepNetwork.Action.Open));
            Wait(2);
            UpkeepNetwork.Command take = Cargo(UpkeepNetwork.Action.Take);
            take.Index = 5;
            UpkeepNetwork.Instance.Request(take);
            Wait(2);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // All three wood must reach the player, leaving the cargo empty.
            Assert.Equal(3, inventory.CountItems("Wood"));
            Assert.True(FarmCargo.Empty(UpkeepRecord.Read(record).Cargo));

            ItemDrop.ItemData taken = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "Wood");
            UpkeepNetwork.Command put = Cargo(UpkeepNetwork.Action.Put);
            // Put names the stack by its grid position and item signature.
            put.X = taken.m_gridPos.x; put.Y = taken.m_gridPos.y; put.Data = FarmWorkerInventory.Signature(taken);
            UpkeepNetwork.Instance.Request(put);
            Wait(2);
            // The stack must leave the inventory, and the cargo must hold items again.
            Assert.Equal(0, inventory.CountItems("Wood"));
            Assert.False(FarmCargo.Empty(UpkeepRecord.Read(record).Cargo));
        }
    }
}
