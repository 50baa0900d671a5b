using System.Linq;
using Fenvelor.Building;
using Fenvelor.Farming;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need since they share the
    /// local player and the scene singletons.
    /// </summary>
    [Collection("plugin")]
    public sealed class BuildingTests
    {
        // Above the stand-in's sea level (30), where the Stonelayers fly as they would over land.
        static readonly Vector3 Spot = new Vector3(4500, 31, 0);

        /// <summary>
        /// Places a shrine post and runs 10 frames before returning, so its start-up has run by the
        /// time callers read its ZDO.
        /// </summary>
        static GameObject Post(Vector3 at)
        {
            GameObject post = Object.Instantiate(ZNetScene.instance.GetPrefab(BuilderRegistration.PostName), at, Quaternion.identity);
            StandInWorld.RunFrames(10);
            return post;
        }

        /// <summary>
        /// Places a post at Spot shifted z along the z axis, uses one offering on it and returns
        /// the first builder slot record on the post's ZDO whose phase is no longer Vacant; First
        /// throws if nothing was summoned, failing the test right there.
        /// </summary>
        static ZDO Summoned(float z, out GameObject post)
        {
            post = Post(Spot + new Vector3(0, 0, z));
            GuardingTests.UseOn(post, GuardingTests.Give(BuilderRegistration.OfferingName, 1));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            return BuilderRecord.Slots(zdo).First(r => BuilderRecord.Peek(r).Phase != BuilderState.Step.Vacant);
        }

        /// <summary>
        /// Places a wooden chest 2 m along x from the post and sends a Link command from the post's
        /// ZDO to the chest's, carrying the post's current settings revision; after 20 frames the
        /// post's outputs must list exactly one chest.
        /// </summary>
        static GameObject LinkedChest(GameObject post)
        {
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), post.transform.position + new Vector3(2, 0, 0), Quaternion.identity);
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Assert.True(BuilderNetwork.Instance.Request(new BuilderNetwork.Command { Action = BuilderNetwork.Action.Link, Subject = zdo.m_uid,
                Target = chest.GetComponent<ZNetView>().GetZDO().m_uid, Revision = BuilderPost.SettingsRevision(zdo), Index = -1 }));
            StandInWorld.RunFrames(20);
            Assert.Single(BuilderOutputs.Of(zdo).Chests);
            return chest;
        }

        // Stakes costing 4 wood, standing on the ground (the stand-in has no physics to find it).
        static GameObject Stakes()
        {
            GameObject stakes = ZNetScene.instance.GetPrefab("piece_sharpstakes");
            // Both edits change the shared prefab itself, so every instance and plan made from it
            // later in the run costs 4 wood; the support test sets m_noSupportWear to true only
            // inside its try block.
            stakes.GetComponent<WearNTear>().m_noSupportWear = false;
            stakes.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 4 } };
            return stakes;
        }

        [Fact]
        public void ShrineRegistersAndAnOfferingSummonsAStonelayer()
        {
            // The post, spirit, record, plan and chime attachment prefabs must all be in the
            // scene's prefab table.
            foreach (string name in new[] { BuilderRegistration.PostName, BuilderRegistration.SpiritName, BuilderRegistration.RecordName, BuilderRegistration.PlanName, BuilderAttachment.Prefabs[BuilderAttachment.Chime] })
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(BuilderRegistration.OfferingName));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(BuilderRegistration.RodName));

            // The stone count is read by the offering's shared name before Summoned gives and uses
            // an offering, and it must come out the same afterwards.
            string stone = ObjectDB.instance.GetItemPrefab(BuilderRegistration.OfferingName).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int stones = Player.m_localPlayer.GetInventory().CountItems(stone);
            ZDO record = Summoned(0, out _);
            BuilderState s = BuilderRecord.Peek(record);
            Assert.True(s.Living);
            Assert.NotNull(BuilderRecord.Worker(record, s));
            Assert.Equal(stones, Player.m_localPlayer.GetInventory().CountItems(stone));

            // The post is found through the ID stored in the record; interacting with it must show
            // the builder panel within 5 frames, and the panel is closed again before the test
            // ends.
            GameObject post = ZNetScene.instance.FindInstance(BuilderRecord.Post(s)).gameObject;
            Assert.True(post.GetComponent<BuilderPost>().Interact(Player.m_localPlayer, false, false));
            StandInWorld.RunFrames(5);
            Assert.True(BuilderPanel.Visible);
            BuilderPanel.Close();
        }

        [Fact]
        public void StonelayerFetchesFromTheChestAndBuildsThePlan()
        {
            ZDO record = Summoned(500, out GameObject post);
            GameObject chest = LinkedChest(post);
            // 10 wood in the chest against stakes costing 4, so 6 must remain once the plan is
            // built.
            chest.GetComponent<Container>().GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            GameObject stakes = Stakes();
            Vector3 at = post.transform.position + new Vector3(5, 0, 5);
            BuildPlan plan = BuildPlan.Create(stakes, at, Quaternion.identity, BuildPlan.Planned, 0, -1, "", 0f);
            ZDOID planId = plan.View.GetZDO().m_uid;
            // Up to 40 rounds of 15 frames, 600 frames in all, stopping as soon as the plan's ZDO
            // is gone.
            for (int i = 0; i < 40 && ZDOMan.instance.GetZDO(planId) != null; i++)
            {
                StandInWorld.RunFrames(15);
                // The flight the stand-in does not simulate: the Stonelayer arrives where it flies.
                BuilderState s = BuilderRecord.Read(record);
                ZDO worker = BuilderRecord.Worker(record, s);
                // The worker is moved only while in Travel with a current target; every other
                // phase is left to run on its own.
                if (s.Phase == BuilderState.Step.Travel && s.Current != null) worker.SetPosition(s.Current.Spot);
            }
            Assert.Null(ZDOMan.instance.GetZDO(planId));
            var built = new System.Collections.Generic.List<Piece>();
            // The plan vanishing is not enough: a real sharp-stakes piece must stand within 0.5 m
            // of where the plan was.
            Piece.GetAllPiecesInRadius(at, 0.5f, built);
            Assert.Contains(built, p => p.name.StartsWith("piece_sharpstakes"));
            Assert.Equal(6, chest.GetComponent<Container>().GetInventory().CountItems("Wood"));
        }

        [Fact]
        public void MeasuringRodPlacesAFreePlanInsteadOfThePiece()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData rod = GuardingTests.Give(BuilderRegistration.RodName, 1);
            player.EquipItem(rod);
            GuardingTests.Give("Wood", 4);
            GameObject stakes = Stakes();
            Vector3 at = Spot + new Vector3(0, 0, 1000);
            GameObject ghost = new GameObject("ghost");
            ghost.transform.position = at;
            // The ghost is set by hand, giving TryPlacePiece its placement spot without the game's
            // ghost update.
            player.m_placementGhost = ghost;
            try
            {
                int wood = player.GetInventory().CountItems("Wood");
                // With the rod equipped, placing returns false, yet a plan must now stand at the
                // ghost's spot.
                Assert.False(player.TryPlacePiece(stakes.GetComponent<Piece>()));
                Assert.True(BuildPlan.PlannedAt(stakes, at, Quaternion.identity));
                var pieces = new System.Collections.Generic.List<Piece>();
                Piece.GetAllPiecesInRadius(at, 0.5f, pieces);
                // Any piece found there must carry a BuildPlan; the component converts to false in
                // Unity when it is missing, so a real piece fails this check.
                Assert.DoesNotContain(pieces, p => !p.GetComponent<BuildPlan>());
                // The plan cost nothing, even though the player holds the 4 wood the stakes need.
                Assert.Equal(wood, player.GetInventory().CountItems("Wood"));

                // The same spot again is refused.
                player.TryPlacePiece(stakes.GetComponent<Piece>());
                // The refusal shows up only as the player's latest message.
                Assert.Equal("That's already planned or built here", player.m_messages.Last().Value);
            }
            finally
            {
                // Unequipping, clearing the ghost and destroying it leave the player as other
                // tests expect, even when an assert above fails.
                player.UnequipItem(rod);
                player.m_placementGhost = null;
                Object.Destroy(ghost);
            }
        }

        [Fact]
        public void FallenPieceInAShrinesRadiusLeavesARebuildPlan()
        {
            GameObject post = Post(Spot + new Vector3(0, 0, 1500));
            GameObject stakes = Stakes();
            Vector3 at = post.transform.position + new Vector3(4, 0, 0);
            GameObject piece = Object.Instantiate(stakes, at, Quaternion.identity);
            // Giving the piece a creator is what lets the plan check Creator below.
            piece.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            StandInWorld.RunFrames(2);
            piece.GetComponent<WearNTear>().Destroy(new HitData(), false);
            StandInWorld.RunFrames(2);
            // Exactly one loaded plan may lie within 0.1 m of the fallen piece (squared distance
            // under 0.01); Single throws on none or on two.
            BuildPlan plan = BuildPlan.Loaded.Single(p => p && (p.transform.position - at).sqrMagnitude < 0.01f);
            Assert.True(plan.IsRebuild);
            Assert.Equal(Player.m_localPlayer.GetPlayerID(), plan.Creator);

            // Fresh pieces removed within 30 s leave none; those hit do.
            Assert.True(BuilderRebuild.FellFresh(1, 1 + 29 * System.TimeSpan.TicksPerSecond, false));
            Assert.False(BuilderRebuild.FellFresh(1, 1 + 31 * System.TimeSpan.TicksPerSecond, false));
            Assert.False(BuilderRebuild.FellFresh(1, 2, true));
            // With 0 as the first value, FellFresh is false even one tick later.
            Assert.False(BuilderRebuild.FellFresh(0, 2, false));
        }

        [Fact]
        public void ChestsNeedNoWorkbenchAndTheCameraKeySwitchesTheBuildingCamera()
        {
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece chest = ZNetScene.instance.GetPrefab("piece_chest").GetComponent<Piece>();
            Piece bench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
            // Both prefabs first get the workbench as station, so Free has something to clear;
            // only the chest's must be cleared, and Free reports 1.
            chest.m_craftingStation = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            bench.m_craftingStation = chest.m_craftingStation;
            try
            {
                Assert.Equal(1, ChestStations.Free(hammer));
                Assert.Null(chest.m_craftingStation);
                Assert.NotNull(bench.m_craftingStation);
            }
            finally { bench.m_craftingStation = null; }

            // Worked example: a point 25 m from the centre with a 20 m limit is pulled back along
            // the same line to 20 m, keeping its height of 5.
            Assert.Equal(new Vector3(20, 5, 0), BuildCamera.Confine(new Vector3(25, 5, 0), new Vector3(0, 5, 0), 20f, null));

            // With the rod out, B switches the camera on, and again off.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData rod = GuardingTests.Give(BuilderRegistration.RodName, 1);
            player.EquipItem(rod);
            try
            {
                // The first press turns the camera on and the second turns it off; each press is
                // held for 2 frames before release.
                foreach (bool on in new[] { true, false })
                {
                    StandInWorld.Press(KeyCode.B);
                    StandInWorld.RunFrames(2);
                    StandInWorld.Release(KeyCode.B);
                    Assert.Equal(on, BuildCamera.Active);
                }
            }
            finally { player.UnequipItem(rod); }
        }

        // Picks a piece of the rod's menu, as the build menu does, and aims its ghost at a spot.
        static Piece Select(Player player, GameObject menuPiece, Vector3 at)
        {
            Piece piece = menuPiece.GetComponent<Piece>();
            player.UpdateAvailablePiecesList();
            PieceTable table = player.m_buildPieces;
            table.m_selectedCategory = piece.m_category;
            int index = table.m_availablePiecesByCategory[(int)piece.m_category].IndexOf(piece);
            // The menu grid is 15 columns wide, so index 17, for example, selects column 2 of row
            // 1.
            player.SetSelectedPiece(new Vector2Int(index % 15, index / 15));
            player.m_placementGhost.transform.position = at;
            return piece;
        }

        [Fact]
        public void BlueprintIsCopiedToAFileAndPastedAsPlans()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData rod = GuardingTests.Give(BuilderRegistration.RodName, 1);
            player.EquipItem(rod);
            // Placing without cost and knowing the stakes recipe keep the stakes in the rod's menu
            // and placeable without wood.
            player.m_noPlacementCost = true;
            player.SetPlaceMode(MeasuringRod.Table());
            GameObject stakes = Stakes();
            player.m_knownRecipes.Add(stakes.GetComponent<Piece>().m_name);
            Vector3 from = Spot + new Vector3(0, 0, 2000), to = Spot + new Vector3(0, 0, 2100);
            // Two stakes 2 m apart at the copy spot become the blueprint's two parts.
            foreach (Vector3 offset in new[] { Vector3.zero, new Vector3(2, 0, 0) })
                Object.Instantiate(stakes, from + offset, Quaternion.identity).GetComponent<Piece>().SetCreator(player.GetPlayerID());
            string file = null;
            try
            {
                GameObject copy = Blueprints.MenuPieces().First(p => p.name == Blueprints.CopyPrefab);
                // Placing the copy piece returns false; the blueprint's name is then given through
                // the text input, which writes the file.
                Assert.False(player.TryPlacePiece(Select(player, copy, from)));
                TextInput.instance.OnEnter("guardB stakes");
                file = System.IO.Path.Combine(Blueprint.Folder, Blueprint.FileName("guardB stakes"));
                Assert.True(System.IO.File.Exists(file));
                Assert.Equal(2, Blueprint.Read(System.IO.File.ReadAllText(file)).Parts.Count);

                // The blueprint now shows up as a menu piece named after itself; Last picks the
                // latest entry with that name.
                GameObject print = Blueprints.MenuPieces().Last(p => p.GetComponent<Piece>().m_name == "guardB stakes");
                Assert.False(player.TryPlacePiece(Select(player, print, to)));
                StandInWorld.RunFrames(2);
                // The latest player message is shown if the paste did not plan the first stake.
                Assert.True(BuildPlan.PlannedAt(stakes, to, Quaternion.identity), player.m_messages.Last().Value);
                Assert.True(BuildPlan.PlannedAt(stakes, to + new Vector3(2, 0, 0), Quaternion.identity));
            }
            finally
            {
                // The blueprint file is deleted whether or not the asserts passed, and the cost,
                // place mode and rod are reset.
                if (file != null && System.IO.File.Exists(file)) System.IO.File.Delete(file);
                player.m_noPlacementCost = false;
                player.SetPlaceMode(null);
                player.UnequipItem(rod);
            }
        }

        [Fact]
        public void BlueprintTabJoinsTheBuildMenuOnlyForTheRod()
        {
            // The game's build menu: four lists, their tabs and tab buttons.
            var hud = new GameObject("BuildHud");
            // The hud stays inactive while the menu's fields and four tabs are filled in, so the
            // menu comes to life only at SetActive(true), with them already in place.
            hud.SetActive(false);
            BuildUi menu = hud.AddComponent<BuildUi>();
            menu.m_tabHandler = hud.AddComponent<TabHandler>();
            menu.m_tabContainer = new GameObject("Tabs", typeof(RectTransform)).GetComponent<RectTransform>();
            menu.m_tabContainer.SetParent(hud.transform, false);
            for (int i = 0; i < 4; i++)
            {
                var tab = new GameObject("Tab" + i, typeof(RectTransform), typeof(UnityEngine.UI.Button));
                tab.transform.SetParent(menu.m_tabContainer, false);
                new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(tab.transform, false);
                menu.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tab.GetComponent<UnityEngine.UI.Button>() });
            }
            hud.SetActive(true);
            try
            {
                Assert.True(BlueprintTab.Installed);
                // The four lists of the game's menu plus the blueprint list.
                Assert.Equal(5, menu.m_pieceLists.Count);
                // The blueprint button is added after the four tabs, as the fifth child of the tab
                // container.
                GameObject button = menu.m_tabContainer.GetChild(4).gameObject;
                Assert.Equal(BlueprintTab.ButtonName, button.name);
                Assert.Equal(BlueprintTab.Label, button.GetComponentInChildren<TMPro.TMP_Text>(true).text);

                Player player = Player.m_localPlayer;
                player.SetPlaceMode(MeasuringRod.Table());
                menu.OpenBuildMenu();
                // With the rod's table the menu has five tabs and the button is shown; without it,
                // four tabs and the button is hidden.
                Assert.Equal(5, menu.m_tabHandler.m_tabs.Count);
                Assert.True(button.activeSelf);
                player.SetPlaceMode(null);
                menu.OpenBuildMenu();
                Assert.Equal(4, menu.m_tabHandler.m_tabs.Count);
                Assert.False(button.activeSelf);
            }
            finally { Object.Destroy(hud); BlueprintTab.Forget(); }
        }

        [Fact]
        public void BuilderCargoWindowPutsAndTakesItemsUnderItsLease()
        {
            ZDO record = Summoned(2500, out GameObject post);
            Player player = Player.m_localPlayer;
            // The player is moved to 1 m from the post before any cargo command is sent.
            GuardingTests.MoveTo(post.transform.position + new Vector3(1, 0, 0));
            var session = System.Guid.NewGuid();
            void Send(BuilderNetwork.Action action, int index, ItemDrop.ItemData item)
            {
                // The record is read afresh for each command, so every command carries the current
                // worker token and revision.
                BuilderState s = BuilderRecord.Read(record);
                // Every command in this test uses one session and an amount of 3.
                var c = new BuilderNetwork.Command { Action = action, Subject = record.m_uid, WorkerToken = s.Worker, Session = session, Revision = s.Revision, Source = true, Index = index, Amount = 3 };
                // The item is named by its grid position and signature.
                if (item != null) { c.X = item.m_gridPos.x; c.Y = item.m_gridPos.y; c.Data = FarmWorkerInventory.Signature(item); }
                Assert.True(BuilderNetwork.Instance.Request(c));
                StandInWorld.RunFrames(20);
            }
            ItemDrop.ItemData tar = GuardingTests.Give("Tar", 3);
            int held = player.GetInventory().CountItems("Tar");
            Send(BuilderNetwork.Action.Open, 0, null);
            // Putting the 3 tar moves them all: the cargo then holds 3 and the player 3 fewer.
            Send(BuilderNetwork.Action.Put, 4, tar);
            Assert.Equal(3, FarmCargo.Unpack(BuilderRecord.Read(record).Cargo).Sum(i => i.m_stack));
            Assert.Equal(held - 3, player.GetInventory().CountItems("Tar"));
            // Taking brings the cargo back to empty and the player back to the count held before
            // the put.
            Send(BuilderNetwork.Action.Take, 5, null);
            Assert.True(FarmCargo.Empty(BuilderRecord.Read(record).Cargo));
            Assert.Equal(held, player.GetInventory().CountItems("Tar"));
            Send(BuilderNetwork.Action.Close, 0, null);
        }

        [Fact]
        public void PlanSupportFadesWithDistanceAndWoodNeedsTen()
        {
            PlanSupport.Material wood = PlanSupport.Of(WearNTear.MaterialType.Wood);
            Vector3 com = new Vector3(0, 1, 0);
            var side = new[] { new PlanSupport.Contact { Support = 100, Distance = 2, Point = new Vector3(2, 1.5f, 0) } };
            var below = new[] { new PlanSupport.Contact { Support = 100, Distance = 2, Point = new Vector3(0, -1, 0) } };
            // The side and below contacts share support 100 and distance 2 and differ only in
            // where they touch, yet with false as the last argument they give 60 and 75; with true
            // the side contact gives the full 100, and no contacts give 0.
            Assert.Equal(100f, PlanSupport.Combine(wood, com, side, true));
            Assert.Equal(0f, PlanSupport.Combine(wood, com, new PlanSupport.Contact[0], false));
            Assert.Equal(60f, PlanSupport.Combine(wood, com, side, false), 3);
            Assert.Equal(75f, PlanSupport.Combine(wood, com, below, false), 3);

            GameObject stakes = Stakes();
            WearNTear template = stakes.GetComponent<WearNTear>();
            template.m_noSupportWear = true;
            try
            {
                // With m_noSupportWear on, wood stands at 10 and not at 9.9.
                Assert.False(PlanSupport.Stands(template, 9.9f));
                Assert.True(PlanSupport.Stands(template, 10f));
            }
            finally { template.m_noSupportWear = false; }
            // The ward refusal names its count, here 2 pieces.
            Assert.Equal("2 pieces would be inside a ward you can't use (shown red)", PlanRules.Words(PlanRules.Block.Ward, 2));
            Assert.Equal(PlanRules.Block.None, PlanRules.At(stakes.GetComponent<Piece>(), Spot));
        }

        [Fact]
        public void StonelayerWaitsNamingWhatTheChestsLack()
        {
            ZDO record = Summoned(3000, out GameObject post);
            GameObject stakes = Stakes();
            BuildPlan plan = BuildPlan.Create(stakes, post.transform.position + new Vector3(5, 0, 5), Quaternion.identity, BuildPlan.Planned, 0, -1, "", 0f);
            // A plan with no linked chest leaves the Stonelayer with the NoChest status after 30
            // frames.
            StandInWorld.RunFrames(30);
            Assert.Equal(BuilderWork.NoChest, BuilderRecord.Read(record).Status);

            GameObject chest = LinkedChest(post);
            // 1 wood against the 4 the stakes cost, so 3 are named as lacking.
            chest.GetComponent<Container>().GetInventory().AddItem("Wood", 1, 1, 0, 0, "");
            BuilderState s = BuilderRecord.Read(record);
            // RetryAt is set to 0 and saved before the 90 frames, so a later retry time already
            // stored does not hold the next attempt back.
            s.RetryAt = 0;
            BuilderRecord.Save(record, s);
            StandInWorld.RunFrames(90);
            Assert.Equal(BuilderWork.Need(new[] { new BuilderNeeds.Need { Item = "Wood", Amount = 3 } }), BuilderRecord.Read(record).Status);
            // The plan must still exist after waiting, and it is then removed through ZNetScene.
            Assert.True(plan);
            ZNetScene.instance.Destroy(plan.gameObject);
        }
    }
}
