/*
 * Tests the farming shrine feature inside a running game world and checks its pure rule methods on
 * plain values. FarmingTests places each shrine at its own offset along z from Spot, 100 m or more
 * apart, so the areas and animals of one test stay away from the others. Its helpers spawn an
 * object and then advance frames, so network views, ZDOs and links exist before anything is
 * asserted. The tests share the local player, and several of them remove the items they added.
 * Both classes join the "plugin" collection, so xUnit runs them one after another with the other
 * classes in that collection.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class FarmingTests
    {
        private static readonly Vector3 Spot = new Vector3(1000, 0, 0);

        /// <summary>
        /// Spawns the shrine prefab from the scene registry and moves the local player 2 m from it.
        /// Two frames then pass before the caller reads settings or the shrine's ZDO.
        /// </summary>
        private static FarmPost Post(Vector3 at)
        {
            FarmPost post = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_FarmPost"), at, Quaternion.identity).GetComponent<FarmPost>();
            Player.m_localPlayer.transform.position = at + new Vector3(0, 0, 2);
            StandInWorld.RunFrames(2);
            return post;
        }

        [Fact]
        public void ShrineOpensItsPanelAndSavesSettingsToItsRecord()
        {
            FarmPost post = Post(Spot);
            Assert.True(post.Interact(Player.m_localPlayer, false, false));
            // Passing true also finds the panel while it is inactive. The single frame that
            // follows lets it fill in its texts before the destination line is checked.
            FarmSettingsPanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<FarmSettingsPanel>(true);
            StandInWorld.RunFrames(1);
            Assert.Contains(panel.GetComponentsInChildren<Text>(true), t => t.text == "Destination 1: Empty slot");

            FarmSettings current = post.ReadSettings();
            // The proposal carries the revision it was based on. The assertion at the end expects
            // the stored revision to become current.Revision + 1. The assertions also show that
            // 25f is the radius, 6 the boar start and 3 the boar keep.
            var proposal = new FarmSettings(current.Revision, 25f, 6, 12, FarmSettings.PopulationLimit, Guid.Empty, 3, 2, 5, 2);
            Guid request = Guid.NewGuid();
            FarmSettingsNetwork.Outcome outcome = FarmSettingsNetwork.Outcome.Unavailable;
            // Completions for other request ids are ignored. Outcome starts as Unavailable, so if
            // no callback arrives the Saved assertion fails.
            Action<Guid, ZDOID, FarmSettingsNetwork.Outcome, FarmSettings> done = (id, _, o, _) => { if (id == request) outcome = o; };
            FarmSettingsNetwork.Instance.Completed += done;
            // The handler is removed in finally right after Submit, so Completed must fire during
            // Submit for outcome to be Saved.
            try { Assert.True(FarmSettingsNetwork.Instance.Submit(post.Id, request, proposal)); }
            finally { FarmSettingsNetwork.Instance.Completed -= done; }

            Assert.Equal(FarmSettingsNetwork.Outcome.Saved, outcome);
            // Reads the bytes stored under SettingsKey on the shrine's ZDO, so the test checks
            // what was persisted rather than what the panel shows.
            Assert.True(FarmSettings.TryDeserialize(post.GetComponent<ZNetView>().GetZDO().GetByteArray(FarmPost.SettingsKey), out FarmSettings saved));
            Assert.Equal((25f, 6, 3, current.Revision + 1), (saved.Radius, saved.BoarStart, saved.BoarKeep, saved.Revision));
        }

        /// <summary>
        /// Adds one offering, uses it on the shrine and lets two frames pass. It then follows the
        /// shrine ZDO's Target connection to the spawned spirit's live instance.
        /// </summary>
        private static FarmSpirit Summon(FarmPost post)
        {
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem("Fenvelor_SpiritOffering", 1, 1, 0, 0L, "");
            Assert.True(post.UseItem(player, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Fenvelor_SpiritOffering")));
            StandInWorld.RunFrames(2);
            ZDOID id = post.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
            return ZNetScene.instance.FindInstance(id).GetComponent<FarmSpirit>();
        }

        private static Container Chest(Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity).GetComponent<Container>();

        [Fact]
        public void SpiritHarvestsSpareBoarsAndHensIntoItsLinkedChest()
        {
            Vector3 at = Spot + new Vector3(0, 0, 200);
            FarmPost post = Post(at);
            FarmSettings current = post.ReadSettings();
            // Writes the settings directly, with the next revision. Going by the positional layout
            // Make uses, this sets radius 20, boar start 3, boar keep 2 and hen keep 2. These
            // keeps match the two boars and two hens expected to remain.
            Assert.True(post.TryWriteSettings(new FarmSettings(current.Revision + 1, 20f, 3, 12, FarmSettings.PopulationLimit, Guid.Empty, 2, 2, 5, 2, 5, 2, 3, 2, 12, 4, 5, 2)));
            FarmSpirit spirit = Summon(post);
            Container chest = Chest(at + new Vector3(3, 0, 0));
            StandInWorld.RunFrames(2);
            // Links the chest to the spirit. The two frames that follow let the link settle before
            // any animals exist.
            FarmStorageNetwork.Instance.Submit(spirit, chest);
            StandInWorld.RunFrames(2);
            // Five tamed boars along x = −4 and four tamed hens along x = 0, at z from −4 upward
            // in 2 m steps. All of them lie inside the 20 m radius.
            for (int i = 0; i < 5; i++)
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at + new Vector3(-4, 0, i * 2 - 4), Quaternion.identity).GetComponent<Character>().SetTamed(true);
            for (int i = 0; i < 4; i++)
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Hen"), at + new Vector3(0, 0, i * 2 - 4), Quaternion.identity).GetComponent<Character>().SetTamed(true);
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("ChickenEgg"), at + new Vector3(4, 0, 4), Quaternion.identity);

            // Runs at most 400 frames of 0.1 s, 40 s of game time, and stops early once the chest
            // holds an egg and at least 5 RawMeat. If the limit runs out, the assertions below
            // fail.
            for (int i = 0; i < 400 && (chest.GetInventory().CountItems("ChickenEgg") == 0 || chest.GetInventory().CountItems("RawMeat") < 5); i++) StandInLoop.RunFrame(0.1f);

            // ZDOs store prefabs as stable hashes, so the counts below compare against these
            // values. They count only objects within 30 m of this shrine.
            int boar = "Boar".GetStableHashCode(), hen = "Hen".GetStableHashCode(), egg = "ChickenEgg".GetStableHashCode();
            Assert.Equal(2, ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == boar && (z.GetPosition() - at).magnitude < 30));
            Assert.Equal(2, ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == hen && (z.GetPosition() - at).magnitude < 30));
            Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == egg && (z.GetPosition() - at).magnitude < 30);
            Assert.Equal((5, 1), (chest.GetInventory().CountItems("RawMeat"), chest.GetInventory().CountItems("ChickenEgg")));
        }

        [Fact]
        public void CargoWindowMovesItemsBetweenPlayerAndSpirit()
        {
            FarmPost post = Post(Spot + new Vector3(0, 0, 400));
            FarmSpirit spirit = Summon(post);
            Player player = Player.m_localPlayer;
            // Clears any Thistle first, so the counts of 7, 0 and 3 below start from nothing.
            player.GetInventory().RemoveItem("Thistle", int.MaxValue);
            ItemDrop.ItemData wood = player.GetInventory().AddItem("Thistle", 7, 1, 0, 0L, "");
            Assert.True(spirit.Interact(player, false, false));
            // The window renews its lease every 2 s; its first ask only makes the spirit's record, which loads on the next frame.
            for (int f = 0; f < 5; f++) StandInLoop.RunFrame(0.5f);
            ZDO record = FarmRecoveryRecord.Find(spirit);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            // The lease must name its own session together with this peer's UID, the player ID and
            // the player's ZDOID.
            Assert.True(lease != null && lease.Matches(lease.Session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID()));

            string reason = null;
            // An empty reason means the request succeeded. Null means no completion was reported.
            Action<Guid, string> done = (_, r) => reason = r;
            FarmHarvestNetwork.Instance.InventoryCompleted += done;
            try
            {
                // The revision is read again before each request, so each request names the
                // record's current revision.
                long revision = FarmRecoveryRecord.Read(record).Revision;
                Assert.True(FarmHarvestNetwork.Instance.Inventory(spirit, lease.Session, FarmHarvestNetwork.Action.InventoryPut, 5, revision, wood, 7));
                Assert.Equal("", reason);
                Assert.Equal(0, player.GetInventory().CountItems("Thistle"));
                // All 7 Thistle must now sit in one cargo stack, and the player must hold none.
                Assert.Equal(7, FarmCargo.Unpack(FarmRecoveryRecord.Read(record).Cargo).Single(i => i.m_dropPrefab.name == "Thistle").m_stack);

                reason = null;
                revision = FarmRecoveryRecord.Read(record).Revision;
                Assert.True(FarmHarvestNetwork.Instance.Inventory(spirit, lease.Session, FarmHarvestNetwork.Action.InventoryTake, 5, revision, null, 3));
                Assert.Equal("", reason);
            }
            finally { FarmHarvestNetwork.Instance.InventoryCompleted -= done; }
            Assert.Equal(3, player.GetInventory().CountItems("Thistle"));
            Assert.Equal(4, FarmCargo.Unpack(FarmRecoveryRecord.Read(record).Cargo).Single().m_stack);
            player.GetInventory().RemoveItem("Thistle", 3);
        }

        [Fact]
        public void WandSelectsAWorkerLinksAndUnlinksChestsAndOpensItsBuildMenu()
        {
            FarmPost post = Post(Spot + new Vector3(0, 0, 600));
            FarmSpirit spirit = Summon(post);
            Container chest = Chest(post.transform.position + new Vector3(3, 0, 0));
            StandInWorld.RunFrames(2);
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData wand = player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0L, "");
            // Reads the shrine's storage state. It returns −1 when the bytes are missing or
            // unreadable, so "no state" differs from "zero chests".
            int Linked() => FarmStorageState.TryRead(post.GetComponent<ZNetView>().GetZDO().GetByteArray("fenvelor.storage.v1"), out FarmStorageState s) ? s.Chests.Count : -1;

            // A chest pick left open at another kind of shrine ends when a Herdwarden is selected.
            GameObject hall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_UpkeepPost"), post.transform.position + new Vector3(0, 0, 12), Quaternion.identity);
            Fenvelor.Upkeep.UpkeepSelection.Begin(hall.GetComponent<ZNetView>().GetZDO(), -1);
            Assert.True(Fenvelor.Upkeep.UpkeepSelection.Active);
            // Using the wand on the shrine must select its spirit and also end the pick begun at
            // the upkeep shrine.
            Assert.True(post.UseItem(player, wand));
            Assert.Same(spirit, FarmCommandWand.SelectedSpirit);
            Assert.False(Fenvelor.Upkeep.UpkeepSelection.Active);
            StandInWorld.RunFrames(1);
            // Area overlays are LineRenderers under the first plugin's WandAreaPreview. Their
            // parent is named "Wand area post" plus the shrine's instance id, and it must appear
            // on selection and be gone after the wand is unequipped.
            Transform overlays = StandInWorld.Plugins[0].GetComponent<WandAreaPreview>().transform;
            Assert.Contains(overlays.GetComponentsInChildren<LineRenderer>(true), l => l.transform.parent.name == "Wand area post" + post.GetInstanceID());
            // The same chest used twice toggles its link, so the linked count goes from 1 to 0.
            Assert.True(chest.UseItem(player, wand));
            StandInWorld.RunFrames(2);
            Assert.Equal(1, Linked());
            Assert.True(chest.UseItem(player, wand));
            StandInWorld.RunFrames(2);
            Assert.Equal(0, Linked());

            WandBuildMode.OpenMenu();
            // Opening the menu must swap the player's build tool for the wand's piece table, and
            // none of its pieces may need a crafting station.
            Assert.Same(PieceManager.Instance.GetPieceTable(WandBuildMode.TableName), player.GetBuildTool());
            Assert.All(player.GetBuildTool().m_pieces, p => Assert.Null(p.GetComponent<Piece>().m_craftingStation));
            WandBuildMode.Exit();
            Assert.Null(player.GetBuildTool());
            player.UnequipItem(wand);
            StandInWorld.RunFrames(1);
            Assert.DoesNotContain(overlays.GetComponentsInChildren<LineRenderer>(true), l => l.transform.parent.name == "Wand area post" + post.GetInstanceID());
            player.GetInventory().RemoveItem(wand);
        }

        [Fact]
        public void CommandClickHandsTheWandToAHearthguardShrineAsToAHerdwardens()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData wand = player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0L, "");
            player.EquipItem(wand);
            GuardingTests.Click(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_GuardPost"), Spot + new Vector3(0, 0, 1000), Quaternion.identity));
            Assert.True(Fenvelor.Guarding.GuardSelection.Active);
            Fenvelor.Guarding.GuardSelection.Cancel();
            // Clears the hover and the equipped wand, so later tests don't start with the guard
            // post hovered or the wand in hand.
            player.m_hovering = null;
            player.UnequipItem(wand);
            player.GetInventory().RemoveItem(wand);
        }

        [Fact]
        public void OverlappingShrineIsRefusedAndTheWorkSwitchTurnsWorkOffAndOn()
        {
            FarmPost post = Post(Spot + new Vector3(0, 0, 800));
            Player player = Player.m_localPlayer;
            Piece shrine = ZNetScene.instance.GetPrefab(FarmPostRegistration.PrefabName).GetComponent<Piece>();
            var ghost = new GameObject("ghost");
            // A bare GameObject stands in as the placement ghost, and placement cost is turned
            // off. The placement attempts therefore don't need materials in the inventory.
            player.m_placementGhost = ghost;
            player.m_noPlacementCost = true;
            try
            {
                ghost.transform.position = post.transform.position + new Vector3(10, 0, 0);
                // 10 m from the existing shrine must be refused with the spacing message. The
                // message is checked as the last HUD entry.
                Assert.False(player.TryPlacePiece(shrine));
                Assert.StartsWith("Too close to another Herdwarden shrine", MessageHud.instance.m_messages.Last().Value);
                ghost.transform.position = post.transform.position + new Vector3(45, 0, 0);
                Assert.True(player.TryPlacePiece(shrine));
            }
            finally { player.m_placementGhost = null; player.m_noPlacementCost = false; UnityEngine.Object.Destroy(ghost); }

            Assert.True(post.Interact(player, false, false));
            Button work = GUIManager.CustomGUIFront.GetComponentInChildren<FarmSettingsPanel>(true).GetComponentInChildren<PostWorkButton>(true).GetComponent<Button>();
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // The first click must turn work off. A 0.6 s frame passes before the second click,
            // which must turn work back on.
            work.onClick.Invoke();
            StandInWorld.RunFrames(2);
            Assert.True(PostWork.Disabled(zdo));
            StandInLoop.RunFrame(0.6f);
            work.onClick.Invoke();
            StandInWorld.RunFrames(2);
            Assert.True(PostWork.Enabled(zdo));
        }

        [Fact]
        public void OfferingOnTheShrineSummonsASpirit()
        {
            FarmPost post = Post(Spot + new Vector3(0, 0, 100));
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem("Fenvelor_SpiritOffering", 1, 1, 0, 0L, "");
            int Offerings() => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fenvelor_SpiritOffering").Sum(i => i.m_stack);
            int offerings = Offerings();

            Assert.True(post.UseItem(player, player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Fenvelor_SpiritOffering")));

            // Slot 0 of the shrine must be in the Summoned stage.
            Assert.True(FarmSpiritNetwork.ReadSlot(post.GetComponent<ZNetView>().GetZDO(), out FarmSpiritState slot, 0));
            Assert.Equal(FarmSpiritState.Stage.Summoned, slot.Status);
            ZDO spirit = ZDOMan.instance.GetZDO(post.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
            Assert.NotNull(spirit);
            Assert.Equal("Fenvelor_Spirit".GetStableHashCode(), spirit.GetPrefab());
            // Exactly one offering must be used up.
            Assert.Equal(offerings - 1, Offerings());
        }
    }

    [Collection("plugin")]
    public sealed class FarmingRulesTests
    {
        [Fact]
        public void WorkSwitchTogglesOnlyFromTheShownRevisionAndCoversEveryShrineKind()
        {
            // TryChange takes the stored value, the value the caller saw and the wanted state. Off
            // from 0 gives 1, and on from 1 gives 2. Asking for on while already on keeps 2. A
            // mismatch (3 stored, 1 seen), a negative value and long.MaxValue are refused. −2 does
            // not count as enabled.
            Assert.True(PostWork.TryChange(0, 0, false, out long off) && off == 1 && !PostWork.IsEnabled(off));
            Assert.True(PostWork.TryChange(1, 1, true, out long on) && on == 2 && PostWork.IsEnabled(on));
            Assert.True(PostWork.TryChange(2, 2, true, out long same) && same == 2);
            Assert.False(PostWork.TryChange(3, 1, true, out _));
            Assert.False(PostWork.TryChange(-1, -1, true, out _));
            Assert.False(PostWork.TryChange(long.MaxValue, long.MaxValue, false, out _));
            Assert.False(PostWork.IsEnabled(-2));

            // For every shrine kind, a fresh ZDO counts as working, and storing 1 under Key turns
            // it off.
            foreach (string shrine in new[] { "Fenvelor_FarmPost", "Fenvelor_HaulerPost", "Fenvelor_MiningPost", "Fenvelor_FishingPost", "Fenvelor_ForagePost", "Fenvelor_UpkeepPost", "Fenvelor_GuardPost", "Fenvelor_BuilderPost" })
            {
                ZDO post = ZDOMan.instance.CreateNewZDO(new Vector3(1000, 0, 1400), shrine.GetStableHashCode());
                Assert.True(PostWork.Enabled(post), shrine);
                post.Set(PostWork.Key, 1L);
                Assert.True(PostWork.Disabled(post), shrine);
                ZDOMan.instance.DestroyZDO(post);
            }
            Assert.False(PostWork.Disabled(null));
        }

        [Fact]
        public void ShrineAreasMayTouchButNotOverlap()
        {
            Vector3 a = Vector3.zero, b = new Vector3(3, 10, 4);
            // a and b are 5 m apart when the y difference of 10 is ignored, since √(3² + 4²) = 5.
            // Crop spacing gives 5, while Farm spacing gives √(9 + 100 + 16) ≈ 11.18, so Farm
            // includes height.
            Assert.Equal(5f, PostSpacing.Gap(PostSpacing.Kind.Crop, a, b), 3);
            Assert.Equal(11.18f, PostSpacing.Gap(PostSpacing.Kind.Farm, a, b), 2);
            // Two 20 m areas exactly 40 m apart only touch and are allowed. At 39.9 m they
            // overlap.
            Assert.False(PostSpacing.Overlap(PostSpacing.Kind.Farm, a, 20, new Vector3(40, 0, 0), 20));
            Assert.True(PostSpacing.Overlap(PostSpacing.Kind.Farm, a, 20, new Vector3(39.9f, 0, 0), 20));

            var other = new PostSpacing.Area { Post = new ZDOID(1, 1), At = new Vector3(33, 0, 0), Radius = 20 };
            // An area of radius 20 at 33 m leaves 20 + 20 − 33 = 7 m, which matches the advice
            // text.
            Assert.EndsWith("Move about 7 m farther away", PostSpacing.Refusal(PostSpacing.Kind.Farm, a, new[] { other }));
            // Passing the other area's own post as the one to ignore leaves no conflict.
            Assert.Null(PostSpacing.Conflict(PostSpacing.Kind.Farm, a, 20, other.Post, new[] { other }));
            // With nothing ignored, the largest radius that fits is 33 − 20 = 13.
            Assert.Equal(13f, PostSpacing.Fit(PostSpacing.Kind.Farm, a, ZDOID.None, new[] { other }), 3);
        }

        [Fact]
        public void SettingsKeepEveryStartAboveItsKeepAndApplyOnlyOnTheirRevision()
        {
            // Builds settings with typical values and lets a test override one field by name. The
            // other positional arguments stay fixed.
            FarmSettings Make(long revision, int boarStart = 12, int boarKeep = 2, int loxStart = 5, int henKeep = 4, float radius = 20f) =>
                new FarmSettings(revision, radius, boarStart, 12, FarmSettings.PopulationLimit, Guid.Empty, boarKeep, 2, loxStart, 2, 5, 2, 12, henKeep, 12, 4, 5, 2);
            Assert.True(Make(0).IsValid());
            // A start equal to its keep (3 and 3) is invalid, because every start must stay above
            // its keep.
            Assert.False(Make(0, boarStart: 3, boarKeep: 3).IsValid());
            Assert.False(Make(0, loxStart: FarmSettings.LoxLimit + 1).IsValid());
            Assert.False(Make(0, radius: 40.5f).IsValid());
            Assert.False(new FarmSettings(0, 20, 100, 100, 100, Guid.Empty, 50, 50, 5, 2).IsValid());

            int[] keeps = { 50, 30, 10, 10, 5, 5, 2 };
            // The keeps sum to 112. Trimming for a limit of 100 takes 13 from the first entry and
            // leaves 99, one below the limit.
            FarmSettings.TrimKeeps(keeps, 100);
            Assert.Equal(new[] { 37, 30, 10, 10, 5, 5, 2 }, keeps);

            FarmSettings current = Make(7);
            Assert.True(FarmSettings.TryDeserialize(current.Serialize(), out FarmSettings read) && read.SameValues(current) && read.Revision == 7);
            Guid request = Guid.NewGuid();
            // Applying a proposal based on revision 7 to revision 7 yields revision 8, carrying
            // the new hen keep and the request id.
            Assert.True(FarmSettings.TryApply(current, Make(7, henKeep: 0), request, out FarmSettings applied));
            Assert.Equal((8L, 0, request), (applied.Revision, applied.HenKeep, applied.LastRequest));
            // Sending the same request and values again returns the already applied object
            // unchanged, so a retry is harmless.
            Assert.True(FarmSettings.TryApply(applied, Make(7, henKeep: 0), request, out FarmSettings again) && ReferenceEquals(again, applied));
            // A different request still based on revision 7 is refused, and the current settings
            // come back through the out parameter.
            Assert.False(FarmSettings.TryApply(applied, Make(7, henKeep: 1), Guid.NewGuid(), out FarmSettings conflict));
            Assert.Same(applied, conflict);
        }

        [Fact]
        public void ChestBytesRestoreLosslesslyAndCorruptOnesAreRefused()
        {
            var chest = new Inventory("chest", null, 4, 2);
            chest.AddItem("RawMeat", 30, 1, 0, 0L, "");
            chest.AddItem("Wood", 50, 1, 0, 0L, "");
            chest.AddItem("Wood", 5, 1, 0, 0L, "");
            // Three stacks in a 4×2 chest. The two Wood adds stay separate stacks, which the
            // Unpack count of 3 below confirms.
            byte[] bytes = FarmCargo.InventoryBytes(chest);

            Inventory restored = FarmCargo.RestoreInventory(bytes, 4, 2);
            Assert.True(FarmCargo.SameInventory(FarmCargo.InventoryBytes(restored), bytes));
            var totals = FarmCargo.Totals(bytes);
            // Totals are keyed by stable prefab hash and sum stacks, so Wood gives 50 + 5 = 55.
            Assert.Equal((30, 55), (totals["RawMeat".GetStableHashCode()], totals["Wood".GetStableHashCode()]));
            // The same bytes don't fit a 1×1 grid, and one extra trailing byte is enough for the
            // data to be rejected.
            Assert.Throws<System.IO.InvalidDataException>(() => FarmCargo.RestoreInventory(bytes, 1, 1));
            Assert.Throws<System.IO.InvalidDataException>(() => FarmCargo.Totals(bytes.Concat(new byte[] { 0 }).ToArray()));

            byte[] cargo = FarmCargo.Pack(restored.GetAllItems());
            Assert.Equal(3, FarmCargo.Unpack(cargo).Count);
            Assert.True(FarmCargo.Empty(FarmCargo.Pack(new ItemDrop.ItemData[0])));
            Assert.False(FarmCargo.Empty(cargo));
            // Null is not treated as empty cargo; only packed bytes with no items are.
            Assert.False(FarmCargo.Empty(null));
        }

        [Fact]
        public void PulsesArePacedAndWandClicksFollowItsMode()
        {
            // The asserted pairs fix the pacing. Visits(0.05, 0.7) gives 2 with 0.7 left over, and
            // a negative first argument with 20 gives 8.
            Assert.Equal(2, FarmHarvestNetwork.Visits(0.05f, 0.7f, out float rest));
            Assert.Equal(0.7f, rest, 3);
            Assert.Equal(8, FarmHarvestNetwork.Visits(-1f, 20f, out _));
            // CarryBack adds the visits to the carried rest, so 0.7 + 3 = 3.7. A large count such
            // as 20 is clamped to MaxCarry.
            Assert.Equal(3.7f, FarmHarvestNetwork.CarryBack(0.7f, 3), 3);
            Assert.Equal(FarmHarvestNetwork.MaxCarry, FarmHarvestNetwork.CarryBack(0.7f, 20));

            // Input maps the mode and five flags to a click. The cases show three rules: Menu mode
            // always gives None, a second flag of true blocks every click, and a first flag of
            // false blocks every click.
            Assert.Equal(WandBuildMode.Click.Menu, WandBuildMode.Input(WandBuildMode.Mode.Placement, true, false, false, true, true));
            Assert.Equal(WandBuildMode.Click.Command, WandBuildMode.Input(WandBuildMode.Mode.Command, true, false, false, false, true));
            Assert.Equal(WandBuildMode.Click.None, WandBuildMode.Input(WandBuildMode.Mode.Command, true, false, false, false, false));
            Assert.Equal(WandBuildMode.Click.Place, WandBuildMode.Input(WandBuildMode.Mode.Placement, true, false, false, false, false));
            Assert.Equal(WandBuildMode.Click.None, WandBuildMode.Input(WandBuildMode.Mode.Menu, true, false, false, false, true));
            Assert.Equal(WandBuildMode.Click.None, WandBuildMode.Input(WandBuildMode.Mode.Placement, true, true, false, true, true));
            Assert.Equal(WandBuildMode.Click.None, WandBuildMode.Input(WandBuildMode.Mode.Placement, false, false, false, true, true));
        }
    }
}
