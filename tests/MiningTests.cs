/*
 * Covers the mining shrine and its Orebringers in the shared plugin world, along with away work,
 * dungeon holds and keys, progression and work gates. The helpers replay the player's steps.
 * Shrine places a post and hovers it; Staffed also fits a pickaxe, summons one worker, links a
 * chest with the wand and switches work on. Work runs one work pulse on a record directly. World
 * tests then advance frames and read ZDO state. Those that set global keys or known biomes undo
 * them in finally blocks, because the world and the player are shared with the other test classes.
 * The pure rule functions are tested last with plain values.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Foraging;
using Fenvelor.Away;
using Fenvelor.Mining;
using Fenvelor.Progression;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class MiningTests
    {
        /// <summary>
        /// Each mining test builds along x = 2000 at its own z offset, so their shrines stay well
        /// apart.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(2000, 0, 0);

        // A shrine as the player builds it, its Initialize run (identity, work flag, slots).
        private static ZDO Shrine(Vector3 at)
        {
            GameObject post = Object.Instantiate(ZNetScene.instance.GetPrefab(MiningRegistration.PostName), at, Quaternion.identity);
            // Ten frames run after placing. The player then stands 2 m ahead and hovers the post,
            // so later uses act on this shrine.
            StandInWorld.RunFrames(10);
            Stand(at + Vector3.forward * 2f);
            Player.m_localPlayer.m_hovering = post;
            return post.GetComponent<ZNetView>().GetZDO();
        }

        // The player stands there; its ZDO carries the position as the game's transform sync leaves it.
        private static void Stand(Vector3 at)
        {
            Player.m_localPlayer.transform.position = at;
            // The player's ZDO position is set along with the transform, so code reading the ZDO
            // sees the new spot without waiting for frames.
            ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID()).SetPosition(at);
        }

        private static ItemDrop.ItemData Give(string name, int amount = 1) =>
            Player.m_localPlayer.GetInventory().AddItem(name, amount, 1, 0, 0, "");

        /// <summary>
        /// Counts by drop prefab name and skips items without a drop prefab.
        /// </summary>
        private static int Count(string name) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).Sum(i => i.m_stack);

        /// <summary>
        /// Five frames follow each use, so its effect has landed before the test reads any state.
        /// </summary>
        private static void Use(ItemDrop.ItemData item) { Player.m_localPlayer.UseItem(null, item, false); StandInWorld.RunFrames(5); }

        // The player's command wand, made once; the player's inventory is shared by every part's tests.
        private static ItemDrop.ItemData Wand() => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand) ?? Give(FarmCommandWand.PrefabName);

        /// <summary>
        /// The matches are copied to a list first, because RemoveItem changes the inventory being
        /// enumerated.
        /// </summary>
        private static void Drop(string name) { foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).ToList()) Player.m_localPlayer.GetInventory().RemoveItem(item); }

        /// <summary>
        /// Joins the player's messages for assertion failure text.
        /// </summary>
        private static string Said() => string.Join(" | ", Player.m_localPlayer.m_messages.Select(m => m.Value));

        private static void Request(ZDO post, MiningNetwork.Action action, int amount = int.MaxValue, int x = 0)
        {
            // The command carries the shrine's current settings revision. Five frames then let the
            // network apply it.
            MiningNetwork.Instance.Request(new MiningNetwork.Command { Action = action, Subject = post.m_uid, Revision = MiningPost.SettingsRevision(post), Amount = amount, X = x });
            StandInWorld.RunFrames(5);
        }

        private static GameObject Chest(Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity);

        // A shrine with a pickaxe fitted, one Orebringer summoned and one chest linked, as the player sets it up.
        private static (ZDO post, ZDO record, Container chest) Staffed(Vector3 at)
        {
            ZDO post = Shrine(at);
            GameObject shrine = Player.m_localPlayer.m_hovering;
            // Using the shrine while holding a bronze pickaxe fits the pickaxe, as the panel test
            // checks.
            Player.m_localPlayer.EquipItem(Give("PickaxeBronze"));
            shrine.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false);
            StandInWorld.RunFrames(5);
            // The offering summons one Orebringer. The wand used on the shrine starts a selection,
            // and used again on the hovered chest links that chest.
            Use(Give(MiningRegistration.OfferingName));
            ItemDrop.ItemData wand = Wand();
            Use(wand);
            GameObject chest = Chest(at + new Vector3(4, 0, 0));
            Player.m_localPlayer.m_hovering = chest;
            Use(wand);
            // The selection is ended and the hover set back to the shrine for the caller.
            MiningSelection.Cancel();
            Player.m_localPlayer.m_hovering = shrine;
            // The panel's Work switch: a new shrine starts with work off.
            Hauling.HaulerNetwork.Instance.Request(new Hauling.HaulerNetwork.Command { Action = Hauling.HaulerNetwork.Action.WorkSwitch, Subject = post.m_uid, Revision = PostWork.Revision(post), Source = true });
            StandInWorld.RunFrames(5);
            // Returns the first slot that reads as living.
            return (post, MiningRecord.Slots(post).First(r => MiningRecord.Peek(r)?.Living == true), chest.GetComponent<Container>());
        }

        // The pulse the network sends for a record, run where the record is owned.
        private static void Work(ZDO record)
        {
            MiningState s = MiningRecord.Read(record);
            // Until is eight seconds from now, counted in ticks. Executor is this peer. Worker is
            // None when the record has no worker ZDO.
            MiningWork.Execute(record, new MiningNetwork.Command { Request = Guid.NewGuid(), Action = MiningNetwork.Action.Work, Record = record.m_uid, Revision = s.Revision,
                Worker = MiningRecord.Worker(record, s)?.m_uid ?? ZDOID.None, WorkerToken = s.Worker, Executor = ZNet.GetUID(), Until = MiningNetwork.Now + 8 * TimeSpan.TicksPerSecond });
        }

        [Fact]
        public void TheLoopGathersOreIntoCargoAndDeliversItToTheLinkedChest()
        {
            var (post, record, chest) = Staffed(Spot + new Vector3(0, 0, 80));
            // A copper rock 6 m west of the shrine.
            GameObject deposit = Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper"), post.GetPosition() + new Vector3(-6, 0, 0), Quaternion.identity);
            // The world has reached the Black Forest, so its copper is open to mine.
            Player.m_localPlayer.AddKnownBiome(new BiomeSector { Biome = Heightmap.Biome.BlackForest });
            // Beyond the entered biome, the ore must be known and Eikthyr's key set. The finally
            // block resets the world's progress and removes the key.
            Player.m_localPlayer.AddKnownItem(ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            try
            {
                // The Orebringer finds the deposit, flies there (set where its flight ends), strikes a part and gathers what it drops.
                MiningState s = MiningRecord.Read(record);
                // Up to 60 half-second frames run, stopping once any CopperOre is in the cargo.
                for (int i = 0; i < 60 && !FarmCargo.Unpack(s.Cargo).Any(item => item.m_dropPrefab.name == "CopperOre"); i++)
                {
                    // During Travel, the worker is put at its hover point at once, so each flight
                    // ends within this loop.
                    if (s.Phase == MiningState.Step.Travel) MiningRecord.Worker(record, s).SetPosition(MiningWork.Hover(s.Current, s.Slot));
                    StandInLoop.RunFrame(0.5f);
                    s = MiningRecord.Read(record);
                }
                Assert.True(FarmCargo.Unpack(s.Cargo).Any(item => item.m_dropPrefab.name == "CopperOre"), s.Phase + ": " + s.Status);

                // Delivery is started by hand and the worker moved onto the chest. Then up to six
                // direct Work pulses run until ore arrives.
                MiningWork.BeginDeliver(record, s, post);
                Assert.Equal(MiningState.Step.Deliver, MiningRecord.Read(record).Phase);
                MiningRecord.Worker(record, s).SetPosition(chest.transform.position);
                for (int i = 0; i < 6 && chest.GetInventory().CountItems("CopperOre") == 0; i++) Work(record);
                // Exactly one ore reaches the chest, and the cargo is empty after the drop.
                Assert.True(1 == chest.GetInventory().CountItems("CopperOre"), MiningRecord.Read(record).Status);
                Assert.True(FarmCargo.Empty(MiningRecord.Read(record).Cargo));
            }
            finally
            {
                ZNetScene.instance.Destroy(deposit);
                ProgressionNetwork.Instance.ResetWorld();
                ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
            }
        }

        [Fact]
        public void AQueuedCutLandsOnALaterFrame()
        {
            ZDO deposit = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), Spot + new Vector3(0, 0, 120), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            Stand(deposit.GetPosition());
            StandInWorld.RunFrames(2);
            // One radius-2 cut at the deposit's x and z, truncated to ints.
            var op = new MiningExcavation.Op { X = (int)deposit.GetPosition().x, Z = (int)deposit.GetPosition().z, Radius = 2 };
            var plan = new MiningExcavation.Plan { Prefab = deposit.GetPrefab(), Level = 0f };
            plan.Ops.Add(op);
            // The plan is saved to the deposit's ZDO before one of its ops is queued.
            Assert.True(MiningExcavation.Save(deposit, plan));
            // Queue marks the op Queued at once. It lands on a later frame, after which the op is
            // gone from the plan.
            Assert.True(MiningExcavation.Queue(deposit, op, 0f, out _));
            Assert.Equal(MiningExcavation.CutState.Queued, MiningExcavation.Of(deposit).Ops[0].State);
            StandInWorld.RunFrames(20);
            // The landed cut was the layer's last, so the layer is complete.
            Assert.Empty(MiningExcavation.Of(deposit).Ops);
        }

        // A piece as the player builds it: placed and stamped with its creator.
        private static GameObject Build(string prefab, Vector3 at)
        {
            // Instantiates without the placement checks of HaulingTests.Build. It only stamps the
            // local player's id as creator, so range and once-per-kind rules are left to the
            // shrine's own binding.
            GameObject piece = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            piece.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            return piece;
        }

        [Fact]
        public void TheCargoWindowPutsAndTakesAStack()
        {
            var (_, record, _) = Staffed(Spot + new Vector3(0, 0, 200));
            MiningState s = MiningRecord.Read(record);
            Guid session = Guid.NewGuid();
            // Each command shares one session and worker token, and reads the record's revision
            // afresh when it is built.
            MiningNetwork.Command Ask(MiningNetwork.Action action) => new MiningNetwork.Command { Action = action, Subject = record.m_uid, Session = session, WorkerToken = s.Worker, Revision = MiningRecord.Read(record).Revision };
            // Open is sent first on this session, before Put and Take.
            MiningNetwork.Instance.Request(Ask(MiningNetwork.Action.Open));
            StandInWorld.RunFrames(5);
            // IronOre left by other tests is removed, so the counts start at zero.
            Drop("IronOre");
            ItemDrop.ItemData ore = Give("IronOre", 7);
            MiningNetwork.Command put = Ask(MiningNetwork.Action.Put);
            // Put names the stack by its grid cell, the amount of 7 and the item's signature.
            put.X = ore.m_gridPos.x; put.Y = ore.m_gridPos.y; put.Amount = 7; put.Data = FarmWorkerInventory.Signature(ore);
            MiningNetwork.Instance.Request(put);
            StandInWorld.RunFrames(5);
            Assert.True(7 == FarmCargo.Unpack(MiningRecord.Read(record).Cargo).Sum(i => i.m_stack), Said());
            Assert.Equal(0, Count("IronOre"));

            MiningNetwork.Command take = Ask(MiningNetwork.Action.Take);
            take.Index = 5;
            MiningNetwork.Instance.Request(take);
            StandInWorld.RunFrames(5);
            Assert.Equal(7, Count("IronOre"));
            Drop("IronOre");
            Assert.True(FarmCargo.Empty(MiningRecord.Read(record).Cargo));
        }

        [Fact]
        public void UpgradesWithinReachWidenTheShrineAndTheMineGivesIdleOrebringersWork()
        {
            // The ground there is Black Forest, whose rock gives copper.
            var ground = new GameObject("Heightmap");
            ground.transform.position = Spot + new Vector3(0, 0, 160);
            ground.AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
            var (post, record, _) = Staffed(Spot + new Vector3(0, 0, 160));
            for (int kind = 0; kind < MiningAttachment.Kinds; kind++) Build(MiningAttachment.Prefabs[kind], post.GetPosition() + new Vector3(kind - 1.5f, 0, -3));
            // Two hundred frames run before the shrine's widened limits are read.
            StandInWorld.RunFrames(200);
            Assert.Equal(20, MiningAttachment.WorkerSlots(post));
            Assert.Equal(1000f, MiningAttachment.RadiusLimit(post));
            Assert.Equal(1.5f, MiningAttachment.Speed(post));
            Assert.True(MiningAttachment.Active(post, MiningAttachment.Pit));
            // All 20 widened slots hold records.
            Assert.Equal(20, MiningRecord.Slots(post).Count(r => r != null));
            // Nothing to mine in range: the Orebringer goes into the shrine's mine.
            MiningState s = MiningRecord.Read(record);
            Assert.True(s.Current != null && MiningPit.Is(s.Current.Section), s.Phase + ": " + s.Status);
        }

        [Fact]
        public void WhileNobodyIsNearTheServerDrivesAnIdleOrebringer()
        {
            var (_, record, _) = Staffed(Spot + new Vector3(0, 0, 240));
            // The player moves 5000 m away, so nobody is near the shrine.
            Stand(Spot + new Vector3(0, 0, 5000));
            MiningState s = MiningRecord.Read(record);
            // The reset state is saved, so the server's drive starts its search again.
            s.ResetWork();
            MiningRecord.Save(record, s);
            // The game unloads what lies outside every player's area: the record and its Orebringer are data alone.
            ZDO worker = MiningRecord.Worker(record, s);
            // Every loaded instance except the record and its worker is removed.
            ZNetScene.instance.RemoveObjects(ZDOMan.instance.m_objectsByID.Values.Where(z => z != record && z != worker).ToList(), null);
            StandInWorld.RunFrames(50);
            s = MiningRecord.Read(record);
            // Its search ran: a fresh shrine on empty ground has no deposit in range.
            Assert.StartsWith("No eligible deposit within ", s.Status);
        }

        [Fact]
        public void KnownBiomeAndItemRaiseTheWorldsTierAndTheGateShowsWhatItOpens()
        {
            Player player = Player.m_localPlayer;
            // The world's tier and Eikthyr's key are reset first, so progress from other tests
            // cannot open the gate early.
            ProgressionNetwork.Instance.ResetWorld();
            ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
            StandInWorld.RunFrames(2);
            Piece shrine = ZNetScene.instance.GetPrefab(MiningRegistration.PostName).GetComponent<Piece>();
            PieceTable wand = PieceManager.Instance.GetPieceTable("Fenvelor_WandPieces");
            // The shrine recipe is marked known, so only the tier decides whether the wand's table
            // shows it.
            player.m_knownRecipes.Add(shrine.m_name);
            // Refreshes the wand table's available pieces for this player, then checks whether the
            // shrine is among them.
            bool Shown() { wand.UpdateAvailable(player.m_knownRecipes, player, false, false); return wand.m_availablePieces.Contains(shrine); }
            var copper = new Gate(Tier.BlackForest, "CopperOre");
            Assert.False(Shown());
            Assert.Equal(GateState.TierLocked, WorkGates.Check(copper));

            player.AddKnownBiome(new BiomeSector { Biome = Heightmap.Biome.BlackForest });
            player.AddKnownItem(ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData);
            StandInWorld.RunFrames(2);
            // Knowing the biome and the item is not enough. Without Eikthyr's key, the copper gate
            // stays TierLocked.
            Assert.Equal(GateState.TierLocked, WorkGates.Check(copper));
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            StandInWorld.RunFrames(2);
            try
            {
                Assert.True(Shown());
                Assert.Equal(GateState.Open, WorkGates.Check(copper));
                // The saved progression keeps CopperOre as obtained and Black Forest set in its
                // entered-biome flags.
                ProgressionRecord.FindOrCreate(out ProgressionState saved);
                Assert.True(saved.IsObtained("CopperOre") && (saved.Entered & Heightmap.Biome.BlackForest) != 0);
            }
            finally
            {
                ProgressionNetwork.Instance.ResetWorld();
                ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
            }
        }

        [Fact]
        public void AFarmWithALivingSpiritWorksAwayAndItsAreaIsKeptLoaded()
        {
            Vector3 at = Spot + new Vector3(0, 0, 320);
            GameObject farm = Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_FarmPost"), at, Quaternion.identity);
            StandInWorld.RunFrames(10);
            Stand(at + Vector3.forward * 2f);
            Player.m_localPlayer.m_hovering = farm;
            Use(Give("Fenvelor_SpiritOffering"));
            StandInWorld.RunFrames(20);
            ZDO post = farm.GetComponent<ZNetView>().GetZDO();
            // At least one living spirit after the offering, with the messages shown otherwise.
            Assert.True(FarmRoster.Living(post) > 0, Said());

            Stand(Spot + new Vector3(0, 0, 5000));
            // 160 half-second frames make 80 s with the player 5000 m off. Afterwards, one more
            // post is working away.
            int before = AwayWork.Instance.ActivePosts;
            for (int i = 0; i < 160; i++) StandInLoop.RunFrame(0.5f);
            Assert.Equal(before + 1, AwayWork.Instance.ActivePosts);
            // The game unloads what no player is near (here the farm's spirit alone); the away farm's own objects are kept.
            FarmRoster.Read(post, out FarmRoster.Record roster);
            ZDO spirit = FarmRoster.Worker(post, roster, 0);
            Assert.True(ZNetScene.instance.HaveInstance(spirit));
            // The spirit's instance is checked both before and after removing every other
            // instance.
            ZNetScene.instance.RemoveObjects(ZDOMan.instance.m_objectsByID.Values.Where(z => z != spirit).ToList(), null);
            Assert.True(ZNetScene.instance.HaveInstance(spirit));
        }

        [Fact]
        public void ADungeonHeldForItsClearersStaysLoadedWhileNobodyIsNear()
        {
            Vector3 entrance = Spot + new Vector3(0, 0, 720);
            Stand(entrance);
            StandInWorld.RunFrames(2);
            // A LocationProxy ZDO at the entrance marks where the dungeon stands.
            ZDOMan.instance.CreateNewZDO(entrance, "LocationProxy".GetStableHashCode()).SetPrefab("LocationProxy".GetStableHashCode());
            ZDO gate = Object.Instantiate(ZNetScene.instance.GetPrefab("sunken_crypt_gate"), entrance + new Vector3(3, 0, 0), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            // The hold and its attachments are keyed by the zone that holds the entrance.
            Vector2s zone = ZoneSystem.GetZone(entrance);
            // As a Hearthguard's clearing does: hold the dungeon, attach what it works on, repeat while it works.
            DungeonHold.Instance.Hold(zone);
            DungeonHold.Instance.Attach(zone, gate);
            Stand(Spot + new Vector3(0, 0, 5000));
            // Hold is repeated on each half-second frame for 10 s while the player is away.
            for (int i = 0; i < 20; i++) { DungeonHold.Instance.Hold(zone); StandInLoop.RunFrame(0.5f); }
            Assert.True(ZNetScene.instance.HaveInstance(gate));
            ZNetScene.instance.RemoveObjects(ZDOMan.instance.m_objectsByID.Values.Where(z => z != gate).ToList(), null);
            Assert.True(ZNetScene.instance.HaveInstance(gate));
        }

        [Fact]
        public void AwayRulesSortObjectsAndDecideWhenASettlementIsAway()
        {
            // Other with Worker is Never; Worker with Creature is Living; a Building that is also
            // a Spawner is Never; no traits at all fall to Plant.
            Assert.Equal(AwayRules.Group.Never, AwayRules.Classify(new AwayRules.Traits { Other = true, Worker = true }));
            Assert.Equal(AwayRules.Group.Living, AwayRules.Classify(new AwayRules.Traits { Worker = true, Creature = true }));
            Assert.Equal(AwayRules.Group.Never, AwayRules.Classify(new AwayRules.Traits { Building = true, Spawner = true }));
            Assert.Equal(AwayRules.Group.Plant, AwayRules.Classify(new AwayRules.Traits()));

            // The off point is 29 m across and 50 m up from the centre. With radius 20, a Building
            // there counts as inside and a Plant does not.
            Vector3 centre = new Vector3(100, 0, 100), off = centre + new Vector3(29, 50, 0);
            Assert.True(AwayRules.Inside(centre, 20f, AwayRules.Group.Building, off));
            Assert.False(AwayRules.Inside(centre, 20f, AwayRules.Group.Plant, off));
            // A NaN radius contains nothing, not even the centre itself.
            Assert.False(AwayRules.Inside(centre, float.NaN, AwayRules.Group.Building, centre));
            Assert.False(AwayRules.Serves(centre, 20f, true, true, 3, 4, centre));

            Assert.False(AwayRules.Away(centre, 20f, p => true));
            Assert.True(AwayRules.Away(centre, 20f, p => p.x < 115f));
            Assert.False(AwayRules.Away(centre, 20f, null));
            // With all four flags set, Describe names the loaded count over the total. With the
            // third flag false and no counts, it reads as starting.
            Assert.Equal("Away: loading 3 of 4", AwayRules.Describe(true, true, true, true, 3, 4));
            Assert.Equal("Away: starting", AwayRules.Describe(true, true, false, true, 0, 0));
        }

        [Fact]
        public void WildbringerUpgradesBindOnePerKindToTheShrineWithinReach()
        {
            Vector3 at = Spot + new Vector3(0, 0, 400);
            GameObject shrine = Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_ForagePost"), at, Quaternion.identity);
            Stand(at + Vector3.forward * 2f);
            // Sixty frames run with the player beside the forage shrine before upgrades are built.
            StandInWorld.RunFrames(60);
            ZDO post = shrine.GetComponent<ZNetView>().GetZDO();
            for (int kind = 0; kind < ForageAttachment.Kinds; kind++) Build(ForageAttachment.Prefabs[kind], at + new Vector3(kind - 1.5f, 0, -3));
            // The second camp 3 m east and a chime 12 m north are extra builds. Unity's false test
            // on a destroyed object shows both are removed.
            GameObject second = Build(ForageAttachment.Prefabs[ForageAttachment.Camp], at + new Vector3(3, 0, 0));
            GameObject far = Build(ForageAttachment.Prefabs[ForageAttachment.Chime], at + new Vector3(0, 0, 12));
            StandInWorld.RunFrames(200);
            for (int kind = 0; kind < ForageAttachment.Kinds; kind++) Assert.True(ForageAttachment.Active(post, kind), ForageAttachment.Names[kind]);
            // With every kind bound: 8 slots, a 500 m radius limit, speed 1.5, dungeon work and 8
            // record slots.
            Assert.Equal(8, ForageAttachment.WorkerSlots(post));
            Assert.Equal(500f, ForageAttachment.RadiusLimit(post));
            Assert.Equal(1.5f, ForageAttachment.Speed(post));
            Assert.True(ForageAttachment.Dungeons(post));
            Assert.Equal(8, ForageRecord.Slots(post).Count());
            // A second camp at the same shrine and an upgrade out of reach are refused.
            Assert.False(second);
            Assert.False(far);
        }

        [Fact]
        public void TheShrinesKeyOpensTheClosedGateOfADungeonInItsZone()
        {
            ZDO post = Shrine(Spot + new Vector3(0, 0, 560));
            // The entrance is 20 m east of the shrine, and the gate 3 m past it.
            Vector3 entrance = post.GetPosition() + new Vector3(20, 0, 0);
            // Where the world put a dungeon: its location proxy and its locked gate beside it.
            ZDOMan.instance.CreateNewZDO(entrance, "LocationProxy".GetStableHashCode()).SetPrefab("LocationProxy".GetStableHashCode());
            ZDO gate = Object.Instantiate(ZNetScene.instance.GetPrefab("sunken_crypt_gate"), entrance + new Vector3(3, 0, 0), Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            Vector2s zone = ZoneSystem.GetZone(entrance);
            // With no key fitted, Open fails and the gate's state stays 0.
            Assert.False(DungeonKey.Open(post, zone));
            Assert.Equal(0, gate.GetInt(ZDOVars.s_state));

            // Using a crypt key on the hovered shrine fits it. After that, Open sets the gate's
            // state to 1.
            Use(Give("CryptKey"));
            Assert.True(DungeonKey.Open(post, zone));
            Assert.Equal(1, gate.GetInt(ZDOVars.s_state));
        }

        [Fact]
        public void ARenewalRuneIsKeptWhileNoMinedOutCryptIsDue()
        {
            ZDO post = Shrine(Spot + new Vector3(0, 0, 640));
            // Runes left by other tests are removed, so a count of 1 after the use means this rune
            // was kept.
            Drop(RenewalRune.Prefab);
            Use(Give(RenewalRune.Prefab));
            Assert.Equal(0, MiningRenewal.Wanted(post));
            Assert.Equal(1, Count(RenewalRune.Prefab));
            Assert.Contains("Your rune was not used", Said());
        }

        [Fact]
        public void TheMapRingsTheShrineNearThePlayerAndDotsItsOrebringer()
        {
            var (post, record, _) = Staffed(Spot + new Vector3(0, 0, 480));
            StandInWorld.RunFrames(20);
            ZDO worker = MiningRecord.Worker(record, MiningRecord.Read(record));
            // The ring pin sits on the shrine with a world size of twice its radius. The worker's
            // dot lies within 1 m of the worker ZDO (squared distance under 1).
            Assert.Contains(Minimap.instance.m_pins, p => p.m_pos == post.GetPosition() && p.m_worldSize == MiningPost.Radius(post) * 2f);
            Assert.Contains(Minimap.instance.m_pins, p => (p.m_pos - worker.GetPosition()).sqrMagnitude < 1f);
        }

        [Fact]
        public void MiningRulesClampTheRadiusFilterOresRotateThePitAndKeepPlansWhole()
        {
            // A NaN limit gives 250 for 400; 5000 under a limit of 2000 gives 1000; 5 rises to 10;
            // a NaN radius gives 100.
            Assert.Equal(250f, MiningPost.ClampRadius(400f, float.NaN));
            Assert.Equal(1000f, MiningPost.ClampRadius(5000f, 2000f));
            Assert.Equal(10f, MiningPost.ClampRadius(5f, 300f));
            Assert.Equal(100f, MiningPost.ClampRadius(float.NaN, 300f));

            // Parse drops the empty entry, the repeat and the unknown name, keeping one CopperOre.
            var skipped = MiningOreFilter.Parse("CopperOre,,CopperOre,NotAnOre");
            Assert.Equal(new[] { "CopperOre" }, skipped);
            // Allows is false when every present ore is skipped, and true when an unskipped ore is
            // present or no ores are listed.
            Assert.False(MiningOreFilter.Allows(skipped, new[] { "CopperOre" }));
            Assert.True(MiningOreFilter.Allows(skipped, new[] { "CopperOre", "TinOre" }));
            Assert.True(MiningOreFilter.Allows(skipped, new string[0]));

            Assert.Equal(1, MiningPit.Turn(3, 5 * MiningPit.DrawTicks + 1, 2));
            Assert.Equal(-1, MiningPit.Turn(0, 0, 0));

            // A cut queued in this session is saved as pending, and a damaged plan is refused whole.
            var plan = new MiningExcavation.Plan { Prefab = 7, Level = 2f };
            plan.Ops.Add(new MiningExcavation.Op { X = 1, Z = 2, Radius = 3, State = MiningExcavation.CutState.Queued });
            byte[] bytes = plan.Serialize();
            Assert.Equal(MiningExcavation.CutState.Pending, MiningExcavation.Plan.Read(bytes).Ops.Single().State);
            Assert.Null(MiningExcavation.Plan.Read(bytes.Concat(new byte[] { 0 }).ToArray()));
        }

        [Fact]
        public void TheNetworkCarriesEveryShrineActionAcrossTheWire()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Reflects into the private Pack and Read and the private Kind enum. Every Action is
            // packed with kind value 1, and Read must return true with the same action in its out
            // argument at index 2.
            var pack = typeof(MiningNetwork).GetMethod("Pack", flags);
            var read = typeof(MiningNetwork).GetMethod("Read", flags);
            Type kind = typeof(MiningNetwork).GetNestedType("Kind", System.Reflection.BindingFlags.NonPublic);
            foreach (MiningNetwork.Action action in Enum.GetValues(typeof(MiningNetwork.Action)))
            {
                var sent = new MiningNetwork.Command { Request = Guid.NewGuid(), Action = action, Data = new byte[] { 1, 2 } };
                var package = (ZPackage)pack.Invoke(null, new[] { Enum.ToObject(kind, 1), sent });
                object[] args = { new ZPackage(package.GetArray()), null, null };
                Assert.True((bool)read.Invoke(null, args), action.ToString());
                Assert.Equal(action, ((MiningNetwork.Command)args[2]).Action);
            }
        }

        [Fact]
        public void GatesOpenMeadowsAtOnceWaitForTheWorldAndNameTheTierBeforeTheItem()
        {
            // none knows only the Meadows tier, and nothing knows no items.
            Func<Tier, bool> none = t => t == Tier.Meadows;
            Func<string, bool> nothing = _ => false;
            Assert.Equal(GateState.Open, WorkGates.Check(new Gate(Tier.Meadows), false, none, nothing));
            // A Meadows gate that names an item waits while the world flag is false.
            Assert.Equal(GateState.Waiting, WorkGates.Check(new Gate(Tier.Meadows, "Resin"), false, none, nothing));
            // With the flag true, Swamp is TierLocked until every tier is known, and iron is then
            // NotObtained.
            Assert.Equal(GateState.TierLocked, WorkGates.Check(new Gate(Tier.Swamp, "Iron"), true, none, nothing));
            Assert.Equal(GateState.NotObtained, WorkGates.Check(new Gate(Tier.Swamp, "Iron"), true, _ => true, nothing));

            // Swamp stays locked with every key but only Black Forest entered. Its key together
            // with the Swamp entered unlocks it.
            Assert.False(ProgressionTiers.Unlocked(Tier.Swamp, _ => true, Heightmap.Biome.BlackForest));
            Assert.True(ProgressionTiers.Unlocked(Tier.Swamp, k => k == "defeated_gdking", Heightmap.Biome.Swamp));
            Assert.Equal("Swamp locked: defeat The Elder and explore the Swamp", ProgressionTiers.LockedReason(Tier.Swamp, null, 0));
            Assert.Equal(Heightmap.Biome.BlackForest, ProgressionTiers.FromKnownName("$biome_blackforest"));
        }

        [Fact]
        public void ShrinePanelFitsPickaxeAndKeySetsRadiusAndOresAndTheWandLinksAChest()
        {
            ZDO post = Shrine(Spot + new Vector3(0, 0, 40));
            // Leftover pickaxes and keys are removed, so the counts start at zero.
            Drop("PickaxeBronze");
            Drop("CryptKey");
            Player.m_localPlayer.EquipItem(Give("PickaxeBronze"));
            Player.m_localPlayer.m_hovering.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false);
            StandInWorld.RunFrames(5);
            // Using the shrine while holding the pickaxe moves it from the player into the shrine.
            Assert.Equal("PickaxeBronze", MiningPost.ReadTool(post)?.m_dropPrefab.name);
            Assert.Equal(0, Count("PickaxeBronze"));
            Use(Give("CryptKey"));
            Assert.True("CryptKey" == DungeonKey.Name(post), Said());
            // ReturnKey clears the shrine's key and gives it back to the player.
            Request(post, MiningNetwork.Action.ReturnKey);
            Assert.Null(DungeonKey.Read(post));
            Assert.Equal(1, Count("CryptKey"));
            Drop("CryptKey");

            // The shrine's window, opened by Use with no pickaxe in hand: type a radius, untick the first ore, Save changes.
            Assert.True(Player.m_localPlayer.m_hovering.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false));
            GameObject panel = GUIManager.CustomGUIFront.GetComponentInChildren<MiningPanel>().gameObject;
            panel.GetComponentInChildren<UnityEngine.UI.InputField>().text = "50";
            // The first ore's toggle is found by the object name "Ore " followed by that ore's
            // item.
            panel.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Ore " + MiningOreFilter.Ores[0].Item).OnPointerClick(null);
            HaulingTests.Click(panel, "Save changes");
            StandInWorld.RunFrames(5);
            Assert.Contains(panel.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == MiningPanel.Saved);
            MiningPanel.Close();
            // After Save changes, the shrine holds the typed 50 m radius and skips the untoggled
            // first ore.
            Assert.Equal(50f, MiningPost.Radius(post));
            Assert.Contains(MiningOreFilter.Ores[0].Item, MiningOreFilter.Skipped(post));

            ItemDrop.ItemData wand = Wand();
            Use(wand);
            Assert.True(MiningSelection.Active);
            GameObject chest = Chest(post.GetPosition() + new Vector3(4, 0, 0));
            Player.m_localPlayer.m_hovering = chest;
            Use(wand);
            Assert.Single(MiningOutputs.Of(post).Chests);
            MiningSelection.Cancel();
        }

        [Fact]
        public void ShrineRegistersAndTheStoneSummonsAnOrebringer()
        {
            // The cut terrain op must be registered under its name's stable hash.
            Assert.Contains("Fenvelor_MiningCut0".GetStableHashCode(), ObjectDB.instance.m_terrainOpsByHash.Keys);

            ZDO post = Shrine(Spot);
            // A fresh shrine has MiningState.Slots record slots.
            Assert.Equal(MiningState.Slots, MiningRecord.Slots(post).Count());
            Drop(MiningRegistration.OfferingName);
            Use(Give(MiningRegistration.OfferingName));
            // Exactly one living Orebringer, and the offering is used up.
            Assert.True(1 == MiningRecord.Living(post), Said());
            Assert.Equal(0, Count(MiningRegistration.OfferingName));
        }
    }
}
