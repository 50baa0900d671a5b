/*
 * Runs the dungeon-clearing features end to end in a simulated world. A Hearthguard assigned to a
 * Wildbringer shrine clears a Burial chambers dungeon. A Wildbringer with a lantern empties a
 * cleared dungeon's chest into the shrine's linked chest. A dungeon behind a closed gate waits for
 * a key put in the shrine. A forage scan counts a dungeon chest only with its dungeon flag and
 * only after clearing. Dungeon registers an entrance and returns its zone, Inside places monsters
 * and chests in the interior above it, and Wait and Later advance time. Since nothing is moved for
 * the tests, each test sets spirits down by hand where their travel would end.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Foraging;
using Fenvelor.Guarding;
using Fenvelor.Mining;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// xUnit runs no two tests of the "plugin" collection at the same time, which these tests need
    /// because they share one world, the local player and static registries.
    /// </summary>
    [Collection("plugin")]
    public sealed class DungeonClearingTests
    {
        // Above the stand-in's sea level; each test keeps to its own 64 m zone.
        static readonly Vector3 Spot = new Vector3(9000, 31, 0);

        /// <summary>
        /// Clones a registered prefab by name at the given spot with no rotation. The result of
        /// GetPrefab goes straight to Instantiate, so the name must be one ZNetScene knows.
        /// </summary>
        static GameObject Place(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        // A Burial chambers entrance on the ground at the spot; its interior lies straight above the interior height.
        static Vector2s Dungeon(Vector3 entrance)
        {
            // The proxy's ZDO holds the location as the stable hash of "Crypt2" under
            // ZDOVars.s_location, the form the dungeon lookups read.
            Place("LocationProxy", entrance).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, "Crypt2".GetStableHashCode());
            // The returned zone key is what the tests pass to MiningDungeon.Inspect and compare
            // with GuardClearing's results.
            return ZoneSystem.GetZone(entrance);
        }

        /// <summary>
        /// Keeps the entrance's x and z, sets y 10 m above MiningDungeon.InteriorHeight, then adds
        /// the offset. For example, offset (4, 0, 0) puts the skeleton of the first test 4 m along
        /// x from the entrance column, inside the interior.
        /// </summary>
        static Vector3 Inside(Vector3 entrance, Vector3 offset) => new Vector3(entrance.x, MiningDungeon.InteriorHeight + 10f, entrance.z) + offset;

        /// <summary>
        /// Twelve 0.1 s frames, 1.2 s in all, for the short delays after placing or using
        /// something.
        /// </summary>
        static void Wait() { for (int i = 0; i < 12; i++) StandInLoop.RunFrame(0.1f); }

        // Past every few-second cache of the dungeon's report and the guards' picks.
        static void Later() { StandInLoop.RunFrame(6f); StandInWorld.RunFrames(5); }

        [Fact]
        public void HearthguardsAssignedToAWildbringerShrineClearItsDungeon()
        {
            // The game's bronze sword cuts; the stand-in's blank one does no damage until given its edge.
            ItemDrop.ItemData.SharedData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.m_shared;
            sword.m_damages.m_slash = 35f;
            // The slash value lives on the sword's shared item data, so it changes every bronze
            // sword. The finally puts it back to 0 even when an assertion in Clear throws, and
            // later tests see the blank sword again.
            try { Clear(); }
            finally { sword.m_damages.m_slash = 0f; }
        }

        static void Clear()
        {
            // The guard post stands 200 m from the shrine along z, a gap the follow and assign
            // commands below have to bridge.
            Vector3 home = Spot + new Vector3(0, 0, -200);
            GameObject post = GuardingTests.Post(home);
            GuardingTests.UseOn(post, GuardingTests.Give(GuardRegistration.OfferingName, 1));
            // Takes the first roster slot that the offering moved out of Vacant. First throws if
            // no slot was filled, which fails the test at this point.
            ZDO record = GuardRecord.Slots(post.GetComponent<ZNetView>().GetZDO()).First(r => GuardRecord.Peek(r).Phase != GuardState.Step.Vacant);
            GuardingTests.LinkedChest(post);
            // The sword handed to the post is the one whose slash damage the test raised above.
            GuardingTests.UseOn(post, GuardingTests.Give("SwordBronze", 1));
            GuardingTests.WorkOn(post);

            GameObject shrine = Place(ForageRegistration.PostName, Spot);
            // Ten frames let the new shrine start before its ZDO is read as the assignment target.
            StandInWorld.RunFrames(10);
            ZDO target = shrine.GetComponent<ZNetView>().GetZDO();
            Vector3 entrance = Spot + new Vector3(15, 0, 5);
            Vector2s zone = Dungeon(entrance);
            Character skeleton = Place("Skeleton", Inside(entrance, new Vector3(4, 0, 0))).GetComponent<Character>();
            // The bone pile sits 8 m the other way from the skeleton, so the skeleton is the
            // nearer one.
            Destructible pile = Place("BonePileSpawner", Inside(entrance, new Vector3(-8, 0, 0))).GetComponent<Destructible>();
            // Health is lowered to 50 so the pile can fall within the bounded loop further down.
            pile.m_health = 50f;
            StandInWorld.RunFrames(5);
            // With a live skeleton and an unbroken pile, the dungeon must not yet report cleared.
            Assert.False(MiningDungeon.Inspect(zone).Cleared);

            // Follow me, then sent to the Wildbringer shrine, as the wand does.
            GuardingTests.MoveTo(home + new Vector3(1, 0, 0));
            // Each command names the guard by its record's uid and by the worker token currently
            // stored in that record. Request returning true means the command was accepted.
            Assert.True(GuardNetwork.Instance.Request(new GuardNetwork.Command { Action = GuardNetwork.Action.Follow, Subject = record.m_uid, WorkerToken = GuardRecord.Read(record).Worker }));
            StandInWorld.RunFrames(20);
            GuardingTests.MoveTo(Spot + new Vector3(1, 0, 0));
            // Mirrors a wand pick. Index marks the assignment as made by wand, and Data carries
            // the shrine's ZDO uid as packed by GuardAssign.Ask.
            var assign = new GuardNetwork.Command { Action = GuardNetwork.Action.Assign, Subject = record.m_uid, WorkerToken = GuardRecord.Read(record).Worker, Index = GuardAssign.ByWand, Data = GuardAssign.Ask(target.m_uid) };
            Assert.True(GuardNetwork.Instance.Request(assign));
            StandInWorld.RunFrames(20);
            // Assigning a guard to a Wildbringer shrine is expected to give the Clear kind of
            // assignment.
            Assert.Equal(GuardAssign.Kind.Clear, GuardAssign.KindOf(GuardRecord.Read(record)));

            // The guard has flown in through the entrance and stands by the skeleton (the stand-in flies nobody).
            GuardSpirit spirit = ZNetScene.instance.FindInstance(GuardRecord.Worker(record, GuardRecord.Read(record))).GetComponent<GuardSpirit>();
            // Places the guard 1 m from the skeleton, at the end of the flight it would have made.
            spirit.transform.position = skeleton.transform.position + new Vector3(1, 0, 0);
            Later();
            // After the caches expire, the guard's ZDO names the zone it is clearing under
            // ClearingKey, in the string form GuardClearing.Zone gives.
            Assert.Equal(GuardClearing.Zone(zone), spirit.View.GetZDO().GetString(GuardClearing.ClearingKey));
            // The count of 2 left is the skeleton plus the bone pile.
            Assert.Contains("Burial chambers: being cleared, 2 left", shrine.GetComponent<ForagePost>().GetHoverText());

            // The nearest first: the skeleton, then the body pile.
            for (int i = 0; i < 100 && !skeleton.IsDead(); i++) { spirit.transform.position = skeleton.transform.position + new Vector3(1, 0, 0); StandInWorld.RunFrames(10); }
            Assert.True(skeleton.IsDead());
            // The pile's position is saved first. Once destroyed, the pile tests false through
            // Unity's object bool and its transform can no longer be read.
            Vector3 heap = pile.transform.position;
            for (int i = 0; i < 100 && pile; i++) { spirit.transform.position = heap + new Vector3(1, 0, 0); StandInWorld.RunFrames(10); }
            Assert.False(pile);
            Later();
            // Both targets are gone, so after the report cache expires the dungeon counts as
            // cleared.
            Assert.True(MiningDungeon.Inspect(zone).Cleared);
            // Clearing done, the guard's ClearingKey is reset to an empty string.
            Assert.Equal("", spirit.View.GetZDO().GetString(GuardClearing.ClearingKey));
        }

        [Fact]
        public void WildbringerWithTheLanternEmptiesAClearedDungeonsChestIntoItsLinkedChest()
        {
            // Works 300 m along z from Spot, clear of the first test's area.
            Vector3 at = Spot + new Vector3(0, 0, 300);
            Heightmap ground = new GameObject("dungeon ground").AddComponent<Heightmap>();
            ground.transform.position = at;
            // The Heightmap gives the ground at this spot a Meadows biome.
            ground.m_biome = Heightmap.Biome.Meadows;
            GuardingTests.MoveTo(at + new Vector3(2, 0, 0));
            ForagePost post = Place(ForageRegistration.PostName, at).GetComponent<ForagePost>();
            StandInWorld.RunFrames(10);
            ZDO zdo = post.View.GetZDO();
            // Feeds the shrine its offering straight from the player's inventory. True means the
            // item was accepted.
            Assert.True(post.UseItem(Player.m_localPlayer, Player.m_localPlayer.GetInventory().AddItem(ForageRegistration.OfferingName, 1, 1, 0, 0L, "")));
            Wait();
            Container linked = Place("piece_chest_wood", at + new Vector3(3, 0, 3)).GetComponent<Container>();
            // Adds a command wand only when the inventory holds none, so the chest selection that
            // follows has one to work with.
            if (!Player.m_localPlayer.GetInventory().GetAllItems().Any(FarmCommandWand.IsWand)) Player.m_localPlayer.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0L, "");
            // Starts a chest selection for this shrine's ZDO, picks the linked chest, then ends
            // the selection after it has settled.
            ForageSelection.Begin(zdo, -1);
            Assert.True(ForageSelection.Chest(linked));
            Wait();
            ForageSelection.Cancel();
            Player.m_localPlayer.UnequipItem(Player.m_localPlayer.GetRightItem(), false);
            GameObject lantern = Place(ForageAttachment.Prefabs[ForageAttachment.Lantern], at + new Vector3(-3, 0, 0));
            // The lantern is credited to the local player by player id.
            lantern.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            StandInWorld.RunFrames(150);
            // After 150 frames the lantern's binding has made the shrine take on dungeon work.
            Assert.True(ForageAttachment.Dungeons(zdo));

            // A cleared dungeon whose entrance is in the radius, its chest holding what the Wildbringer takes and the scrap it leaves.
            Vector3 entrance = at + new Vector3(12, 0, 0);
            Dungeon(entrance);
            // The loot chest sits inside the dungeon, 6 m along z from the entrance column.
            Container loot = Place("TreasureChest_forestcrypt", Inside(entrance, new Vector3(0, 0, 6))).GetComponent<Container>();
            loot.GetInventory().AddItem("BoneFragments", 3, 1, 0, 0L, "");
            loot.GetInventory().AddItem("IronScrap", 2, 1, 0, 0L, "");
            // Turns the shrine's source work on. Revision carries the shrine's current work
            // revision as read by PostWork.Revision.
            Hauling.HaulerNetwork.Instance.Request(new Hauling.HaulerNetwork.Command { Action = Hauling.HaulerNetwork.Action.WorkSwitch, Subject = zdo.m_uid, Revision = PostWork.Revision(zdo), Source = true });
            Wait();

            // The stand-in has no navmesh inside, so the Wildbringer is set down where its flight would end: by the dungeon chest, then by the linked chest.
            ZDO record = ForageRecord.Slots(zdo).First(r => ForageRecord.Read(r)?.Living == true);
            // Runs up to 300 frames of 0.1 s, stopping as soon as any bone fragments reach the
            // linked chest.
            for (int i = 0; i < 300 && linked.GetInventory().CountItems("BoneFragments") == 0; i++)
            {
                ForageState s = ForageRecord.Read(record);
                // While travelling to a target, the destination is that target's spot. While
                // delivering, it is the delivery spot. In any other phase it is null and the
                // spirit is left where it is.
                Vector3? to = s.Phase == ForageState.Step.Travel && s.Current != null ? s.Current.Spot : s.Phase == ForageState.Step.Deliver ? s.DeliverSpot : null;
                if (to.HasValue)
                {
                    ForageSpirit spirit = ZNetScene.instance.FindInstance(ForageRecord.Worker(record, s)).GetComponent<ForageSpirit>();
                    // Moves the transform, the physics body and the worker's ZDO together, so all
                    // three agree on the new spot.
                    spirit.transform.position = to.Value;
                    spirit.GetComponent<Rigidbody>().position = to.Value;
                    ForageRecord.Worker(record, s).SetPosition(to.Value);
                }
                StandInLoop.RunFrame(0.1f);
            }
            ForageState last = ForageRecord.Read(record);
            // On failure, the message shows the last phase and status, which tells where the run
            // stalled.
            Assert.True(linked.GetInventory().CountItems("BoneFragments") == 3, last.Phase + ": " + last.Status);
            Assert.Equal(0, loot.GetInventory().CountItems("BoneFragments"));
            // All 3 bone fragments moved, while the 2 iron scrap stay in the dungeon chest.
            Assert.Equal(2, loot.GetInventory().CountItems("IronScrap"));
        }

        [Fact]
        public void ADungeonBehindAClosedGateWaitsForTheKeyInTheShrineHearthguardsAreAssignedTo()
        {
            // Works 570 m along z from Spot.
            Vector3 at = Spot + new Vector3(0, 0, 570);
            GuardingTests.MoveTo(at + new Vector3(2, 0, 0));
            ForagePost shrine = Place(ForageRegistration.PostName, at).GetComponent<ForagePost>();
            Wait();
            ZDO post = shrine.View.GetZDO();
            Vector3 entrance = at + new Vector3(10, 0, 5);
            Vector2s zone = Dungeon(entrance);
            // The gate stands 2 m from the entrance.
            Place("sunken_crypt_gate", entrance + new Vector3(2, 0, 0));
            Place("Skeleton", Inside(entrance, Vector3.zero));
            // A GuardState built by hand, assigned as Clear to this shrine, lets
            // GuardClearing.Current be asked directly without any guard spirit.
            var s = new GuardState { Worker = System.Guid.NewGuid(), Phase = GuardState.Step.Idle, AssignedPost = post.m_uid, AssignedAnchor = at,
                AssignedKind = (int)GuardAssign.Kind.Clear, AssignedName = "Wildbringer shrine" };
            Later();
            // While the gate is closed, Current finds no dungeon and instead returns the waiting
            // text naming the gate and the key.
            Assert.False(GuardClearing.Current(s, out _, out string waiting));
            Assert.Equal("Burial chambers: gate closed — put a key in the Wildbringer shrine", waiting);

            Assert.True(shrine.UseItem(Player.m_localPlayer, Player.m_localPlayer.GetInventory().AddItem("CryptKey", 1, 1, 0, 0L, "")));
            Wait();
            // The key put in the shrine is read back under its item name.
            Assert.Equal("CryptKey", Mining.DungeonKey.Name(post));
            Later();
            // With the key in the shrine, the gated dungeon's zone is found.
            Assert.True(GuardClearing.Current(s, out Vector2s found, out _));
            Assert.Equal(zone, found);
        }

        [Fact]
        public void OnlyALanternsScanCountsADungeonsChestAndOnlyOnceTheDungeonIsCleared()
        {
            // Works 400 m along -z from Spot.
            Vector3 at = Spot + new Vector3(0, 0, -400);
            Vector3 entrance = at + new Vector3(10, 0, 0);
            Dungeon(entrance);
            Place("TreasureChest_forestcrypt", Inside(entrance, Vector3.zero)).GetComponent<Container>().GetInventory().AddItem("BoneFragments", 1, 1, 0, 0L, "");
            Character skeleton = Place("Skeleton", Inside(entrance, new Vector3(5, 0, 0))).GetComponent<Character>();
            Later();
            // The third argument is the dungeon flag. With the skeleton still alive, even a
            // flagged scan finds no targets.
            Assert.Empty(ForageScan.Scan(at, 30f, true, ForageNetwork.Now).Targets);
            ZNetScene.instance.Destroy(skeleton.gameObject);
            Later();
            // After the skeleton is removed and the caches expire, a scan without the flag still
            // finds nothing.
            Assert.Empty(ForageScan.Scan(at, 30f, false, ForageNetwork.Now).Targets);
            ForageScan.Area area = ForageScan.Scan(at, 30f, true, ForageNetwork.Now);
            Assert.Equal(1, area.Dungeons);
            // With the flag, the scan reports one dungeon. Assert.Single also requires exactly one
            // target, and it must be a chest task.
            Assert.Equal(ForageState.Task.Chest, Assert.Single(area.Targets).Entry.Kind);
        }
    }
}
