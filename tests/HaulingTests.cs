/*
 * Exercises the Haulwright workers end to end in the shared plugin world, and checks their pure
 * rules with plain values. A world test usually places a shrine, Summons a worker by using an
 * offering on the hovered shrine, and links two objects with SetRoute. It then calls RunSeconds so
 * the worker can act, and finally reads the record's ZDO or the containers. Build, Click and
 * RunSeconds are internal and also used by the guide tests. The last facts call HaulerWork,
 * HaulerState, HaulerFilter and HaulerMuster directly, with no frames run.
 */
using System.Linq;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class HaulingTests
    {
        /// <summary>
        /// Instantiates straight from ZNetScene's prefab table at the spot. It applies no placement
        /// checks, unlike Build below.
        /// </summary>
        internal static GameObject Place(string prefab, Vector3 at)
        {
            GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Assert.NotNull(made);
            return made;
        }

        /// <summary>
        /// Adds the item to the local player's inventory and returns its item data, which callers
        /// pass to UseItem or read grid positions from.
        /// </summary>
        internal static ItemDrop.ItemData Give(string item, int amount)
        {
            return Player.m_localPlayer.GetInventory().AddItem(item, amount, 1, 0, 0, "");
        }

        // A shrine at the spot with one summoned Haulwright; returns the shrine and the record.
        internal static (GameObject post, ZDO record) Summon(Vector3 at)
        {
            GameObject post = Place("Fenvelor_HaulerPost", at);
            Player player = Player.m_localPlayer;
            // The player stands 2 m off and hovers the shrine, so UseItem applies the offering to
            // it as a player's use would.
            player.transform.position = at + new Vector3(2, 0, 0);
            // Ten frames run between placing the shrine and offering to it.
            StandInWorld.RunFrames(10);
            player.m_hovering = post;
            player.UseItem(null, Give("Fenvelor_HaulerOffering", 1), false);
            // Read can give null for an empty slot, hence the ?. before Living. The first slot
            // that reads as living is returned.
            ZDO record = HaulerRecord.Slots(post.GetComponent<ZNetView>().GetZDO()).FirstOrDefault(r => HaulerRecord.Read(r)?.Living == true);
            Assert.NotNull(record);
            return (post, record);
        }

        internal static Container Chest(Vector3 at, params (string item, int amount)[] items)
        {
            // Items are added first and Save then stores the chest's inventory.
            Container chest = Place("piece_chest_wood", at).GetComponent<Container>();
            foreach (var (item, amount) in items) chest.GetInventory().AddItem(item, amount, 1, 0, 0, "");
            chest.Save();
            return chest;
        }

        // Picks the pick-up and then the drop-off with the command wand, as the panel's route button starts it.
        internal static void SetRoute(ZDO record, GameObject from, GameObject to)
        {
            // A wand is put in the inventory before the selection starts.
            Give("Fenvelor_CommandWand", 1);
            HaulerState state = HaulerRecord.Read(record);
            HaulerSpirit spirit = Fenvelor.Farming.FarmRecoveryRecord.Instance<HaulerSpirit>(HaulerRecord.Worker(record, state));
            // The third argument, -1, asks for a new route rather than an edit. RouteError and
            // HaulerSelectionBatch below use the same convention.
            HaulerSelection.Begin(spirit, state, -1);
            Assert.True(HaulerSelection.Target(from));
            // Thirty frames run after each pick, so the pick-up is recorded before the drop-off is
            // chosen.
            StandInWorld.RunFrames(30);
            Assert.True(HaulerSelection.Target(to));
            StandInWorld.RunFrames(30);
            // Cancel ends the selection. The route must already be saved by then, since the state
            // is read afresh just after.
            HaulerSelection.Cancel();
            state = HaulerRecord.Read(record);
            // On failure, the player's messages are joined into the assertion text so the wand's
            // refusal shows.
            Assert.True(state.Routes.Count == 1 && state.Routes[0].Complete, string.Join("|", Player.m_localPlayer.m_messages.Select(m => m.Value)));
        }

        internal static void RunSeconds(int seconds)
        {
            // Two half-second frames per second, so RunSeconds(100) steps 200 frames.
            for (int i = 0; i < seconds * 2; i++) StandInLoop.RunFrame(0.5f);
        }

        [Fact]
        public void RouteFeedsASmelterWithFuel()
        {
            // Each hauling test uses its own z along x = 5000, so its shrine, chests and station
            // stay apart from the others'.
            Vector3 at = new Vector3(5000, 0, 120);
            var (post, record) = Summon(at);
            Container from = Chest(at + new Vector3(4, 0, 3), ("Coal", 10));
            GameObject smelter = Place("smelter", at + new Vector3(-2, 0, 3));
            SetRoute(record, from.gameObject, smelter);
            RunSeconds(100);

            // The smelter ends with 3 fuel and the chest with 7 of its 10 coal, so exactly three
            // coal moved as fuel.
            Assert.Equal(3f, smelter.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            Assert.Equal(7, from.GetInventory().CountItems("Coal"));
        }

        [Fact]
        public void RouteMovesFilteredItemsFromPickUpToDropOff()
        {
            Vector3 at = new Vector3(5000, 0, 60);
            var (post, record) = Summon(at);
            Container from = Chest(at + new Vector3(4, 0, 3), ("Wood", 20), ("Stone", 10));
            Container to = Chest(at + new Vector3(-2, 0, 3));
            // Selecting Wood and storing the serialized filter under HaulerFilter.Key on the
            // drop-off chest makes that chest take Wood alone.
            HaulerFilter filter = new HaulerFilter();
            filter.Select("Wood");
            to.GetComponent<ZNetView>().GetZDO().Set(HaulerFilter.Key, filter.Serialize());

            SetRoute(record, from.gameObject, to.gameObject);
            RunSeconds(100);

            // All 20 Wood arrive, and the 10 Stone stay at the pick-up.
            Assert.Equal(20, to.GetInventory().CountItems("Wood"));
            Assert.Equal(0, to.GetInventory().CountItems("Stone"));
            Assert.Equal(10, from.GetInventory().CountItems("Stone"));
        }

        // Builds a piece from the wand's table as the player's placement does; returns what was placed there (null when refused).
        internal static GameObject Build(string prefab, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            // The cost is switched off for this one call and restored at once, so the shared
            // inventory pays nothing.
            player.m_noPlacementCost = true;
            // TryPlacePiece places at the ghost's position, so a bare object is set at the spot
            // for the call and destroyed after.
            player.m_placementGhost = new GameObject("ghost");
            player.m_placementGhost.transform.position = at;
            bool placed = player.TryPlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            player.m_noPlacementCost = false;
            Object.Destroy(player.m_placementGhost);
            player.m_placementGhost = null;
            // TryPlacePiece reports only success, so the new piece is found by prefab-name prefix
            // within 0.1 m of the spot (squared distance under 0.01). A refused placement gives
            // null.
            return placed ? Object.FindObjectsOfType<Piece>().FirstOrDefault(p => p.name.StartsWith(prefab) && (p.transform.position - at).sqrMagnitude < 0.01f)?.gameObject : null;
        }

        [Fact]
        public void RelayBuildsWithin200mAndCallsTheHaulwrights()
        {
            Vector3 at = new Vector3(5000, 0, -400);
            var (post, record) = Summon(at);
            // 230 m south of the shrine is past the 200 m reach, so the build is refused with the
            // relay's placement message.
            Assert.Null(Build("Fenvelor_HaulerRelay", at + new Vector3(0, 0, -230)));
            Assert.Equal(HaulerRelay.PlacementMessage, Player.m_localPlayer.m_messages.Last().Value);
            // 150 m south is within reach.
            GameObject relay = Build("Fenvelor_HaulerRelay", at + new Vector3(0, 0, -150));
            Assert.NotNull(relay);
            Player.m_localPlayer.transform.position = relay.transform.position + new Vector3(2, 0, 0);
            RunSeconds(2);
            // A standing relay extends reach. 330 m from the shrine is 180 m from the relay, so
            // building there is allowed.
            Assert.True(HaulerRelay.Allowed(at + new Vector3(0, 0, -330)));

            // Using the relay calls the one living Haulwright, as the message's count shows.
            Assert.True(relay.GetComponent<HaulerRelay>().Interact(Player.m_localPlayer, false, false));
            Assert.StartsWith("Calling 1 Haulwright here.", Player.m_localPlayer.m_messages.Last().Value);
            RunSeconds(3);
            // After three seconds, the map shows one worker.
            Assert.Equal(1, HaulerMap.Shown);
            // After seventeen more seconds (twenty since the call), MusterAt is the relay and the
            // worker is within 5 m of it. The status is shown on failure.
            RunSeconds(17);
            HaulerState state = HaulerRecord.Read(record);
            Assert.Equal(relay.transform.position, state.MusterAt);
            Assert.True((HaulerRecord.Worker(record, state).GetPosition() - relay.transform.position).magnitude < 5f, state.Status);
        }

        [Fact]
        public void HallAndStrongboxBesideTheShrineTakeEffectOncePerKind()
        {
            Vector3 at = new Vector3(5000, 0, -100);
            GameObject post = Place("Fenvelor_HaulerPost", at);
            StandInWorld.RunFrames(10);
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // A bare shrine has 3 worker slots.
            Assert.Equal(3, HaulerAttachment.WorkerSlots(zdo));
            // 20 m from the shrine is out of the rune's reach, so Build returns null.
            Assert.Null(Build("Fenvelor_HaulerCompanionRune", at + new Vector3(0, 0, 20)));
            // Runes 3 m either side of the shrine are accepted.
            Assert.NotNull(Build("Fenvelor_HaulerCompanionRune", at + new Vector3(3, 0, 0)));
            Assert.NotNull(Build("Fenvelor_HaulerCargoRune", at + new Vector3(-3, 0, 0)));
            RunSeconds(5);
            // Five seconds after building, the slot count has doubled from 3 to 6.
            Assert.Equal(6, HaulerAttachment.WorkerSlots(zdo));
            Assert.True(HaulerAttachment.Active(zdo, 0));
            Assert.False(HaulerAttachment.Active(zdo, 1));
            // A second companion rune at the same shrine is refused with the once-per-kind
            // message.
            Assert.Null(Build("Fenvelor_HaulerCompanionRune", at + new Vector3(0, 0, 3)));
            Assert.Equal("This shrine already has one of these", Player.m_localPlayer.m_messages.Last().Value);
        }

        internal static void Click(GameObject panel, string label)
        {
            // Takes the first button, inactive ones included, whose child Text equals the label
            // exactly, and fires its click with no event data. First throws when no button
            // matches.
            panel.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<Text>(true)?.text == label).OnPointerClick(null);
        }

        [Fact]
        public void ChestNameFilterPanelInputGuardAndCargoWindow()
        {
            Vector3 at = new Vector3(5000, 0, 180);
            var (post, record) = Summon(at);
            Container chest = Chest(at + new Vector3(3, 0, 0));
            // Used, the chest opens in the inventory screen, whose container pane gets the name button and the funnel.
            Assert.True(chest.Interact(Player.m_localPlayer, false, false));
            RunSeconds(1);
            InventoryGui gui = InventoryGui.instance;
            Click(gui.m_container.gameObject, "Name chest");
            // The name is trimmed, kept on one line and cut to 24 characters.
            TextInput.instance.OnEnter("  Ore\nstore for the smelter line  ");
            // Trimmed and with the newline made a space, the name is "Ore store for the smelter
            // line". Its first 24 characters are "Ore store for the smelte", which ends the hover
            // text's first line.
            Assert.StartsWith("Ore store for the smelte\n", chest.GetHoverText());

            // The funnel is found by its object name, since it has no label text.
            gui.m_container.GetComponentsInChildren<Button>().Single(b => b.name == "Hauler filter indicator").OnPointerClick(null);
            // The filter panel raises the hauler input guard and the text input together. Two
            // frames after Close, the text input must be down.
            Assert.True(HaulerInput.Visible);
            Assert.True(TextInput.IsVisible());
            Click(Object.FindObjectsOfType<HaulerFilterPanel>().Single().gameObject, "Close");
            StandInWorld.RunFrames(2);
            Assert.False(TextInput.IsVisible());

            HaulerState state = HaulerRecord.Read(record);
            // Opens the cargo window for the summoned worker's spirit.
            HaulerCargoPanel.Open(Fenvelor.Farming.FarmRecoveryRecord.Instance<HaulerSpirit>(HaulerRecord.Worker(record, state)));
            RunSeconds(1);
            ItemDrop.ItemData wood = Give("Wood", 7);
            // A Move click on the wood in the player grid sends the whole stack of 7 to the open
            // cargo.
            gui.OnSelectedItem(gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
            RunSeconds(1);
            HaulerCargoPanel.Close();
            // The record's cargo is unpacked and its Wood stacks summed. All 7 must be there, and
            // the item must have left the player.
            Assert.Equal(7, Fenvelor.Farming.FarmCargo.Unpack(HaulerRecord.Read(record).Cargo).Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Assert.False(Player.m_localPlayer.GetInventory().ContainsItem(wood));
        }

        [Fact]
        public void ShrineOfferingSummonsAHaulwright()
        {
            // Each listed world prefab, the offering item and every attachment prefab must be
            // registered before the summon is tried.
            foreach (string name in new[] { "Fenvelor_HaulerPost", "Fenvelor_HaulerRelay", "Fenvelor_HaulerSpirit", "Fenvelor_HaulerRecord" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("Fenvelor_HaulerOffering"));
            foreach (string name in HaulerAttachment.Prefabs) Assert.NotNull(ZNetScene.instance.GetPrefab(name));

            Vector3 at = new Vector3(5000, 0, 0);
            GameObject post = Place("Fenvelor_HaulerPost", at);
            Player player = Player.m_localPlayer;
            player.transform.position = at + new Vector3(2, 0, 0);
            StandInWorld.RunFrames(10);
            player.m_hovering = post;
            ItemDrop.ItemData stone = Give("Fenvelor_HaulerOffering", 1);
            // Counting by the shared display name shows the offering used up as one fewer.
            int before = player.GetInventory().CountItems(stone.m_shared.m_name);
            player.UseItem(null, stone, false);

            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(before - 1, player.GetInventory().CountItems(stone.m_shared.m_name));
            ZDO record = HaulerRecord.Slots(zdo).First(r => HaulerRecord.Read(r)?.Living == true);
            Assert.NotNull(HaulerRecord.Worker(record, HaulerRecord.Read(record)));
        }
    
        /// <summary>
        /// Every call gets a fresh chest id, so two links never match by chest. Player and Prefab
        /// are fixed at 1.
        /// </summary>
        private static Fenvelor.Farming.FarmStorageState.Link Link() => new Fenvelor.Farming.FarmStorageState.Link { Chest = System.Guid.NewGuid(), Player = 1, Prefab = 1 };

        [Fact]
        public void PassStartsOnlyOnACompleteRouteAndSendsStrandedCargoBack()
        {
            var s = new HaulerState();
            // With no routes, the pass is refused and the status says so.
            Assert.False(HaulerWork.BeginPass(s));
            Assert.Equal("No routes set", s.Status);
            // A route with only From set is incomplete.
            s.Routes.Add(new HaulerState.Route { From = Link() });
            Assert.False(HaulerWork.BeginPass(s));
            Assert.StartsWith("No complete route", s.Status);

            s.Routes[0].To = Link();
            // Completing the route lets the pass start in Probe, not delivering.
            Assert.True(HaulerWork.BeginPass(s));
            Assert.Equal(HaulerState.Step.Probe, s.Phase);
            Assert.False(s.Delivering);
            // Cargo picked up on a route that has since been replaced goes back to where it came from.
            s.Cargo = Fenvelor.Farming.FarmCargo.Pack(new[] { ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone() });
            // When Origin and Bound match no current route, the held cargo is delivered with
            // Returning set.
            s.Origin = Link(); s.Bound = Link();
            Assert.True(HaulerWork.BeginPass(s));
            Assert.True(s.Delivering && s.Returning);
            // Once they match the route again, the same cargo goes forward without Returning.
            s.Origin = s.Routes[0].From; s.Bound = s.Routes[0].To;
            Assert.True(HaulerWork.BeginPass(s));
            Assert.True(s.Delivering && !s.Returning);
        }

        [Fact]
        public void RouteNeedsTwoChestsAndNoRepeatAndTheWandStopsAtSix()
        {
            var s = new HaulerState { Worker = System.Guid.NewGuid(), Phase = HaulerState.Step.Idle };
            var a = Link(); var b = Link();
            s.Routes.Add(new HaulerState.Route { From = a, To = b });
            // The same chest for both ends is an error, whatever the message.
            Assert.NotNull(s.RouteError(a.Chest, a.Chest, -1));
            Assert.Equal("This route is already set.", s.RouteError(a.Chest, b.Chest, -1));
            // Editing the same route in place is no repeat.
            Assert.Null(s.RouteError(a.Chest, b.Chest, 0));
            // The reversed ends make a different route, so they are no repeat.
            Assert.Null(s.RouteError(b.Chest, a.Chest, -1));
            while (s.Routes.Count < 6) s.Routes.Add(new HaulerState.Route { From = Link(), To = Link() });
            // A batch for a new route (-1) refuses a seventh route once six exist.
            var batch = new HaulerSelectionBatch(s.Worker, -1, true);
            Assert.Equal("There are already 6 routes.", batch.Add(s, ZDOID.None, System.Guid.NewGuid()));
        }

        [Fact]
        public void FilterReadsAcceptsAndRefusesMalformedRules()
        {
            ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            wood.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            // No stored filter (null) accepts everything.
            Assert.True(HaulerFilter.Read(null).Accepts(wood));
            var filter = new HaulerFilter();
            Assert.True(filter.Select("Stone"));
            Assert.False(HaulerFilter.Read(filter.Serialize()).Accepts(wood));
            Assert.True(filter.Select("Wood"));
            Assert.True(HaulerFilter.Read(filter.Serialize()).Accepts(wood));
            // Stone, Wood and Item0 to Item7 make ten selections, so the eleventh returns false.
            for (int i = 0; i < 8; i++) Assert.True(filter.Select("Item" + i));
            Assert.False(filter.Select("Eleventh"));
            // Five zero bytes are not a filter, so Read gives null rather than an accept-all
            // filter.
            Assert.Null(HaulerFilter.Read(new byte[5]));
            // Listed items without the selected-only flag contradict each other.
            var package = new ZPackage(); package.Write(2); package.Write(0L); package.Write(false); package.Write(1); package.Write("Wood");
            Assert.Null(HaulerFilter.Read(package.GetArray()));
        }

        [Fact]
        public void FuelSpaceCountsWholeUnitsOfTheStationsOwnFuel()
        {
            GameObject smelter = ZNetScene.instance.GetPrefab("smelter");
            ItemDrop.ItemData coal = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>().m_itemData.Clone();
            coal.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Coal"); coal.m_stack = 10;
            // FuelSpace counts whole units of coal still free: 1 at current fuel 1.5 and 0 at 3.5.
            Assert.Equal(1, HaulerWork.FuelSpace(smelter, 1.5f, coal));
            Assert.Equal(0, HaulerWork.FuelSpace(smelter, 3.5f, coal));
            coal.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            // An item that is not this station's fuel gets 0 space even with the station empty.
            Assert.Equal(0, HaulerWork.FuelSpace(smelter, 0f, coal));
        }

        [Fact]
        public void CallOrderReadsOnlyItsOwnWireForm()
        {
            // Pack writes a position and a ZDOID. TryRead takes back exactly those bytes and
            // refuses them with four bytes appended, or eight zero bytes alone.
            byte[] order = HaulerMuster.Pack(new Vector3(10, 0, 20), ZDOID.None);
            Assert.True(HaulerMuster.TryRead(order, out Vector3 at, out _));
            Assert.Equal(new Vector3(10, 0, 20), at);
            Assert.False(HaulerMuster.TryRead(order.Concat(new byte[4]).ToArray(), out _, out _));
            Assert.False(HaulerMuster.TryRead(new byte[8], out _, out _));
        }
    }
}
