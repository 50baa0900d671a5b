/*
 * Exercises the foraging shrine end to end by advancing the game loop frame by frame with
 * RunFrame. Shrine gives each test its own ground and post, Summon spends an offering for a living
 * worker record, Chest links a chest through the selection started for the post's ZDO, and
 * SwitchWork turns work on through the hauler network. The tests cover registration and the radius
 * window, picking into a chest, the pick guard on a held ground item, paid renewal of an emptied
 * tar pit, regrowth and chest filters, and taking from and putting into a worker's cargo.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Foraging;
using Fenvelor.Hauling;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, so these never race the other
    /// plugin tests over the shared local player and scene.
    /// </summary>
    [Collection("plugin")]
    public sealed class ForageTests
    {
        // Meadow ground above the water line, so the spirits fly at ground height.
        private static readonly Vector3 Spot = new Vector3(7400, 31, 0);

        /// <summary>
        /// Instantiates the prefab registered under that name at the point with no rotation and
        /// returns its component of type T.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 at) where T : Component =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Each frame advances 0.1 seconds, so the default of 12 frames is 1.2 seconds of game
        /// time.
        /// </summary>
        private static void Wait(int frames = 12) { for (int i = 0; i < frames; i++) StandInLoop.RunFrame(0.1f); }

        /// <summary>
        /// Adds the item at quality 1, variant 0, with no crafter, and hands back what AddItem
        /// returns so callers can pass it straight to UseItem.
        /// </summary>
        private static ItemDrop.ItemData Give(string item, int stack = 1) =>
            Player.m_localPlayer.GetInventory().AddItem(item, stack, 1, 0, 0L, "");

        // Counted by the item's own name, as the inventory counts.
        private static int Held(string prefab) =>
            Player.m_localPlayer.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Builds ground only where none is found: a 256-wide Meadows heightmap at Spot's height
        /// and the shrine's z, so shrines placed 300 or 600 units away along z each get their own
        /// ground.
        /// </summary>
        private static ForagePost Shrine(Vector3 at)
        {
            if (!Heightmap.FindHeightmap(at))
            {
                Heightmap ground = new GameObject("forage ground").AddComponent<Heightmap>();
                ground.transform.position = new Vector3(Spot.x, Spot.y, at.z);
                ground.m_width = 256; ground.m_biome = Heightmap.Biome.Meadows;
            }
            // Stands the player two units east of the shrine so the following interactions are
            // within reach.
            Player.m_localPlayer.transform.position = at + new Vector3(2, 0, 0);
            ForagePost post = Place<ForagePost>(ForageRegistration.PostName, at);
            Wait();
            return post;
        }

        /// <summary>
        /// Fails unless the shrine takes the offering, then returns the first slot record whose
        /// state reads as living; on failure the player's messages show why the summon was refused.
        /// </summary>
        private static ZDO Summon(ForagePost post)
        {
            Assert.True(post.UseItem(Player.m_localPlayer, Give(ForageRegistration.OfferingName)));
            Wait();
            ZDO record = ForageRecord.Slots(post.View.GetZDO()).FirstOrDefault(r => ForageRecord.Read(r)?.Living == true);
            Assert.True(record != null, string.Join(" | ", Player.m_localPlayer.m_messages.Select(m => m.Value)));
            return record;
        }

        /// <summary>
        /// Links a new wood chest to the post: the wand is given only if the player holds none, and
        /// the chest is used with whatever the selection put in the right hand.
        /// </summary>
        private static Container Chest(ForagePost post, Vector3 at)
        {
            Container chest = Place<Container>("piece_chest_wood", at);
            if (!Player.m_localPlayer.GetInventory().GetAllItems().Any(FarmCommandWand.IsWand)) Give(FarmCommandWand.PrefabName);
            ForageSelection.Begin(post.View.GetZDO(), -1);
            Assert.True(chest.UseItem(Player.m_localPlayer, Player.m_localPlayer.GetRightItem()));
            Wait();
            ForageSelection.Cancel();
            // The selection equipped the wand; put it away again.
            Player.m_localPlayer.UnequipItem(Player.m_localPlayer.GetRightItem(), false);
            return chest;
        }

        /// <summary>
        /// Sends the post's current work revision so the switch is not refused as stale, with the
        /// wanted state in Source, and reports the state read back two frames later.
        /// </summary>
        private static bool SwitchWork(ZDO post, bool on)
        {
            HaulerNetwork.Instance.Request(new HaulerNetwork.Command { Action = HaulerNetwork.Action.WorkSwitch, Subject = post.m_uid, Revision = PostWork.Revision(post), Source = on });
            Wait(2);
            return PostWork.Enabled(post);
        }

        [Fact]
        public void WildbringerRegistersSummonsSetsRadiusAndLinksAChest()
        {
            // Every attachment prefab, the post, the record and the spirit must be registered in
            // the scene.
            foreach (string name in ForageAttachment.Prefabs.Append(ForageRegistration.PostName).Append(ForageRegistration.RecordName).Append(ForageRegistration.SpiritName))
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(ForageRegistration.OfferingName));

            ForagePost post = Shrine(Spot);
            ZDO zdo = post.View.GetZDO();
            int stones = Held(ForageRegistration.OfferingName);
            ZDO record = Summon(post);
            Assert.NotNull(ForageRecord.Worker(record, ForageRecord.Read(record)));
            // Give added one offering and the summon used it, so the count ends where it began:
            // from 0, Give makes 1 and the summon brings it back to 0.
            Assert.Equal(stones, Held(ForageRegistration.OfferingName));

            // The player opens the shrine, types a radius and saves it. On a client the reply comes
            // a moment later, and the player has typed 60 by then: 60 is not saved yet, so Save
            // changes still sends it.
            System.Action<System.Guid, string> typed = (_, _) => GUIManager.CustomGUIFront.GetComponentInChildren<ForagePanel>().GetComponentInChildren<InputField>().text = "60";
            ForageNetwork.Instance.Completed += typed;
            Assert.True(post.Interact(Player.m_localPlayer, false, false));
            ForagePanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<ForagePanel>();
            panel.GetComponentInChildren<InputField>().text = "70";
            HaulingTests.Click(panel.gameObject, "Save changes");
            ForageNetwork.Instance.Completed -= typed;
            Wait();
            // Only the typed 70 has been saved at this point.
            Assert.Equal(70f, ForagePost.Radius(zdo));
            HaulingTests.Click(panel.gameObject, "Save changes");
            Wait();
            // The field now reads 60 while the saved radius is 70, so a second Save changes sends
            // it.
            Assert.Equal(60f, ForagePost.Radius(zdo));
            Assert.Contains(panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith(ForagePanel.Saved));
            ForagePanel.Close();

            // The chest stands three units east and north of the shrine; exactly one linked chest
            // must be recorded.
            Chest(post, Spot + new Vector3(3, 0, 3));
            Assert.Single(ForageOutputs.Of(zdo).Chests);
            Assert.True(SwitchWork(zdo, true));

            // A radius sent from a stale copy of the shrine is refused, and so is one from out of reach.
            string Refused(long revision)
            {
                // Asks for a radius of 70 with the given revision and returns the newest message
                // shown to the player, which carries the refusal.
                ForageNetwork.Instance.Request(new ForageNetwork.Command { Action = ForageNetwork.Action.Radius, Subject = zdo.m_uid, Amount = 70, Revision = revision });
                Wait(2);
                return Player.m_localPlayer.m_messages.Last().Value;
            }
            // A revision one behind the shrine's current one counts as stale.
            Assert.StartsWith("Someone else just changed", Refused(ForagePost.SettingsRevision(zdo) - 1));
            // Twenty units away is out of reach, so even the current revision is refused.
            Player.m_localPlayer.transform.position = zdo.GetPosition() + new Vector3(20, 0, 0);
            Wait(1);
            Assert.StartsWith("Stand closer", Refused(ForagePost.SettingsRevision(zdo)));
            // Neither refused request changed the saved 60.
            Assert.Equal(60f, ForagePost.Radius(zdo));
        }

        [Fact]
        public void WildbringerPicksABushAGroundItemAndASackIntoTheChest()
        {
            // Three hundred units along z keeps this shrine and its targets apart from the other
            // tests' shrines.
            Vector3 at = Spot + new Vector3(0, 0, 300);
            ForagePost post = Shrine(at);
            ZDO zdo = post.View.GetZDO();
            Summon(post);
            Container chest = Chest(post, at + new Vector3(3, 0, 3));
            // One target of each kind sits within reach of the shrine: a bush, a ground item and a
            // sack that must be broken.
            Place<Pickable>("Pickable_Mushroom", at + new Vector3(10, 0, 5));
            Place<PickableItem>("Pickable_Flint", at + new Vector3(-8, 0, 6));
            Place<Destructible>("GuckSack", at + new Vector3(5, 0, -9));
            Assert.True(SwitchWork(zdo, true));

            Inventory held = chest.GetInventory();
            // Runs at most 3000 frames, which is 300 seconds, and stops as soon as all three items
            // are in the chest.
            for (int i = 0; i < 3000 && (held.CountItems("Mushroom") == 0 || held.CountItems("Flint") == 0 || held.CountItems("Guck") == 0); i++) StandInLoop.RunFrame(0.1f);
            // On failure the message lists the phase and status of each slot record that reads.
            Assert.True(held.CountItems("Mushroom") > 0 && held.CountItems("Flint") > 0 && held.CountItems("Guck") > 0,
                string.Join(" | ", ForageRecord.Slots(zdo).Select(r => ForageRecord.Read(r)).Where(s => s != null).Select(s => s.Phase + ": " + s.Status)));
        }

        [Fact]
        public void PickGuardHoldsAGroundItemWhileAWorkersTransferIsPrepared()
        {
            PickableItem flint = Place<PickableItem>("Pickable_Flint", Spot + new Vector3(0, 0, -300));
            ZDO zdo = flint.m_nview.GetZDO();
            System.Guid worker = System.Guid.NewGuid(), operation = System.Guid.NewGuid();
            // Holds the flint for a worker's operation until Now plus 100,000,000, which is ten
            // seconds in the units where the regrowth test counts a minute as 600,000,000.
            Assert.True(WorkerResources.TryAcquire(zdo, worker, operation, ForageNetwork.Now + 100_000_000L, true));
            flint.m_nview.InvokeRPC("Pick", 0);
            Wait(1);
            // While it is held the pick is refused and the object still exists; once released, the
            // same RPC removes it.
            Assert.True(flint);
            WorkerResources.Release(zdo, worker, operation);
            flint.m_nview.InvokeRPC("Pick", 0);
            Wait(1);
            Assert.False(flint);
        }

        [Fact]
        public void RenewalRuneIsPaidAndTheEmptiedTarPitComesBack()
        {
            Vector3 at = Spot + new Vector3(0, 0, 600);
            ForagePost post = Shrine(at);
            ZDO zdo = post.View.GetZDO();
            // A tar pit the Wildbringers emptied: its mushroom spot stands empty.
            Vector3 spot = at + new Vector3(12, 0, 4);
            // One due tar site with one mushroom spot is written onto the shrine's ZDO under the
            // renewal key, standing for a pit that has been emptied.
            var memory = new ForageRenewal.Memory();
            var site = new ForageRenewal.Site { Kind = ForageRenewal.Kind.Tar, Anchor = at + new Vector3(10, 0, 0), Due = true };
            site.Spots.Add(new ForageRenewal.Spot { Prefab = "Pickable_Mushroom".GetStableHashCode(), At = spot, Turn = Quaternion.identity });
            memory.Sites.Add(site);
            zdo.Set(ForageRenewal.Key, memory.Serialize());

            int runes = Held("Fenvelor_RenewalRune");
            Assert.True(post.UseItem(Player.m_localPlayer, Give("Fenvelor_RenewalRune")));
            Wait();
            // The rune is taken as payment, so Paid reads 1 and the rune Give added is used up.
            Assert.Equal(1, ForageRenewal.Of(zdo).Paid);
            Assert.Equal(runes, Held("Fenvelor_RenewalRune"));

            // Running renewal spends the payment and recreates the mushroom within 0.1 units of
            // its spot, since a squared distance under 0.01 means a distance under 0.1.
            ForageNetwork.Instance.Renewal(zdo);
            Wait(2);
            Assert.Equal(0, ForageRenewal.Of(zdo).Paid);
            Assert.Contains(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == "Pickable_Mushroom".GetStableHashCode() && (z.GetPosition() - spot).sqrMagnitude < 0.01f);
        }

        [Fact]
        public void RegrowthAndChestFiltersDecideWhatIsPicked()
        {
            // 600,000,000 units make a minute here.
            const long minute = 600_000_000L;
            // With zero regrowth minutes a spot never counts as regrown, even 100 minutes later.
            Assert.False(ForageScan.Regrown(1000, 0f, 1000 + 100 * minute));
            // Exactly two minutes after picking is not yet enough; one unit later is, so the
            // elapsed time must exceed the regrowth time.
            Assert.False(ForageScan.Regrown(1000, 2f, 1000 + 2 * minute));
            Assert.True(ForageScan.Regrown(1000, 2f, 1000 + 2 * minute + 1));
            // A picked flag with no time reads as never regrown.
            Assert.False(ForageScan.Regrown(0, 2f, 100 * minute));

            var flint = new ForageScan.Entry { Item = "Flint" };
            // A null filter wants every item; a filter without Flint refuses flint, while an entry
            // with no item name still passes.
            Assert.True(ForageWork.Wanted(null, flint));
            Assert.False(ForageWork.Wanted(new System.Collections.Generic.HashSet<string> { "Mushroom" }, flint));
            Assert.True(ForageWork.Wanted(new System.Collections.Generic.HashSet<string> { "Mushroom" }, new ForageScan.Entry()));
        }

        [Fact]
        public void CargoWindowTakesAStackAndPutsItBack()
        {
            ZDO record = Summon(Shrine(Spot + new Vector3(0, 0, -600)));
            ForageState state = ForageRecord.Read(record);
            // The prefab's item data is cloned so the stack of 3 does not change the prefab
            // itself.
            ItemDrop.ItemData stack = ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.Clone();
            stack.m_stack = 3;
            state.Cargo = FarmCargo.Pack(new[] { stack });
            ForageRecord.Save(record, state);

            System.Guid session = System.Guid.NewGuid();
            // Each command rereads the record's revision, so it follows the changes made by the
            // previous command, and carries the same session and worker token.
            ForageNetwork.Command Cargo(ForageNetwork.Action action) => new ForageNetwork.Command
            { Action = action, Subject = record.m_uid, Session = session, WorkerToken = state.Worker, Revision = ForageRecord.Read(record).Revision };
            // The window is opened in this session before any take or put is sent.
            ForageNetwork.Instance.Request(Cargo(ForageNetwork.Action.Open));
            Wait(2);
            ForageNetwork.Command take = Cargo(ForageNetwork.Action.Take);
            take.Index = 5;
            ForageNetwork.Instance.Request(take);
            Wait(2);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // All three mushrooms reach the player and the cargo is left empty.
            Assert.Equal(3, inventory.CountItems("Mushroom"));
            Assert.True(FarmCargo.Empty(ForageRecord.Read(record).Cargo));

            ItemDrop.ItemData taken = inventory.GetAllItems().First(i => i.m_dropPrefab.name == "Mushroom");
            ForageNetwork.Command put = Cargo(ForageNetwork.Action.Put);
            // The put names the item by its grid position in the player's inventory and its
            // signature; afterwards the player holds no mushrooms and the cargo is no longer
            // empty.
            put.X = taken.m_gridPos.x; put.Y = taken.m_gridPos.y; put.Data = FarmWorkerInventory.Signature(taken);
            ForageNetwork.Instance.Request(put);
            Wait(2);
            Assert.Equal(0, inventory.CountItems("Mushroom"));
            Assert.False(FarmCargo.Empty(ForageRecord.Read(record).Cargo));
        }
    }
}
