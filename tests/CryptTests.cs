using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Mining;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class CryptTests
    {
        private static readonly Vector3 Spot = new Vector3(8000, 0, 0);
        private static readonly int Pile = "mudpile".GetStableHashCode();

        // A shrine as the player builds it, with the player beside it looking at it.
        private static ZDO Shrine(Vector3 at)
        {
            GameObject post = Object.Instantiate(ZNetScene.instance.GetPrefab(MiningRegistration.PostName), at, Quaternion.identity);
            StandInWorld.RunFrames(10);
            Player.m_localPlayer.transform.position = at + Vector3.forward * 2f;
            ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID()).SetPosition(at + Vector3.forward * 2f);
            Player.m_localPlayer.m_hovering = post;
            return post.GetComponent<ZNetView>().GetZDO();
        }

        // A crypt as the world generated it under the entrance: its generator with the saved room list, one crypt room at each point.
        private static Vector2s Crypt(Vector3 entrance, params Vector3[] rooms)
        {
            var bytes = new MemoryStream();
            using (var writer = new BinaryWriter(bytes))
            {
                writer.Write(rooms.Length);
                foreach (Vector3 room in rooms)
                {
                    writer.Write("sunkencrypt_room".GetStableHashCode());
                    writer.Write(room.x); writer.Write(room.y); writer.Write(room.z);
                    writer.Write(0f); writer.Write(0f); writer.Write(0f); writer.Write(1f);
                }
            }
            ZDOMan.instance.CreateNewZDO(entrance + Vector3.up * 5000f, "DG_SunkenCrypt".GetStableHashCode()).Set(ZDOVars.s_roomData, bytes.ToArray());
            return ZoneSystem.GetZone(entrance);
        }

        private static ZDO[] PilesAt(Vector3 at) => ZDOMan.instance.m_objectsByID.Values.Where(z => z.IsValid() && z.GetPrefab() == Pile && (z.GetPosition() - at).sqrMagnitude < 0.01f).ToArray();

        [Fact]
        public void TheShrineQueuesAMinedOutCryptAndARuneBringsItsPilesBack()
        {
            ZDO post = Shrine(Spot + new Vector3(0, 0, 40));
            // Set up as the player does: a pickaxe fitted, a chest linked with the wand, work switched on.
            Player player = Player.m_localPlayer;
            GameObject shrine = player.m_hovering;
            player.EquipItem(player.GetInventory().AddItem("PickaxeBronze", 1, 1, 0, 0, ""));
            shrine.GetComponent<Interactable>().Interact(player, false, false);
            ItemDrop.ItemData wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand) ?? player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0, "");
            player.UseItem(null, wand, false);
            StandInWorld.RunFrames(5);
            player.m_hovering = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), post.GetPosition() + new Vector3(4, 0, 0), Quaternion.identity);
            player.UseItem(null, wand, false);
            StandInWorld.RunFrames(5);
            MiningSelection.Cancel();
            player.m_hovering = shrine;
            Hauling.HaulerNetwork.Instance.Request(new Hauling.HaulerNetwork.Command { Action = Hauling.HaulerNetwork.Action.WorkSwitch, Subject = post.m_uid, Revision = PostWork.Revision(post), Source = true });
            StandInWorld.RunFrames(5);
            Assert.False(PostWork.Disabled(post));
            Vector3 entrance = post.GetPosition() + new Vector3(60, 0, 0);
            Vector3[] rooms = { entrance + new Vector3(0, 5000, 0), entrance + new Vector3(0, 5000, 10) };
            Vector2s zone = Crypt(entrance, rooms);
            // The crypt's entrance, where the world placed the location; every pile inside was mined away.
            ZDOMan.instance.CreateNewZDO(entrance, "LocationProxy".GetStableHashCode()).Set(ZDOVars.s_location, "SunkenCrypt4".GetStableHashCode());
            Assert.All(rooms, room => Assert.Empty(PilesAt(room + new Vector3(2, 0, 0))));

            // Crypts open to the Orebringers once the Elder is down, the Swamp explored and scrap iron found.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            player.AddKnownBiome(new BiomeSector { Biome = Heightmap.Biome.Swamp });
            player.AddKnownItem(ObjectDB.instance.GetItemPrefab("IronScrap").GetComponent<ItemDrop>().m_itemData);
            try
            {
                for (int i = 0; i < 30; i++) StandInLoop.RunFrame(0.5f);
                Assert.True(MiningRenewal.Wanted(post) == 1, MiningRenewal.Describe(post));

                player.GetInventory().AddItem(RenewalRune.Prefab, 1, 1, 0, 0, "");
                player.UseItem(null, player.GetInventory().GetAllItems().First(MiningRenewal.IsRune), false);
                for (int i = 0; i < 30; i++) StandInLoop.RunFrame(0.5f);
                Assert.All(rooms, room => Assert.Single(PilesAt(room + new Vector3(2, 0, 0))));
                Assert.Equal(zone, MiningRenewal.History(post).Single().Zone);
                // At the next sweeps the renewed crypt holds ore again, so it is not queued again.
                for (int i = 0; i < 30; i++) StandInLoop.RunFrame(0.5f);
                Assert.Equal(0, MiningRenewal.Wanted(post));
            }
            finally
            {
                Progression.ProgressionNetwork.Instance.ResetWorld();
                ZoneSystem.instance.m_globalKeys.Remove("defeated_gdking");
            }
        }

        [Fact]
        public void RenewingKeepsAnIntactPileAndReplacesAHalfMinedOne()
        {
            Vector3 entrance = Spot + new Vector3(0, 0, 400);
            Vector3[] rooms = { entrance + new Vector3(0, 5000, 0), entrance + new Vector3(0, 5000, 10) };
            Vector2s zone = Crypt(entrance, rooms);
            ZDO intact = ZDOMan.instance.CreateNewZDO(rooms[0] + new Vector3(2, 0, 0), Pile);
            ZDO struck = ZDOMan.instance.CreateNewZDO(rooms[1] + new Vector3(2, 0, 0), Pile);
            var health = new ZPackage();
            health.Write(2); health.Write(5f); health.Write(0f);
            struck.Set(ZDOVars.s_health, System.Convert.ToBase64String(health.GetArray()));

            Assert.Null(MiningRenewal.Renew(zone, out int created, out int replaced));
            Assert.Equal((1, 1), (created, replaced));
            Assert.Equal(new[] { intact }, PilesAt(rooms[0] + new Vector3(2, 0, 0)));
            Assert.False(struck.IsValid());
            Assert.Single(PilesAt(rooms[1] + new Vector3(2, 0, 0)));
        }

        [Fact]
        public void RenewalRulesWaitForEveryOpenCryptPayOncePerRuneAndRefuseDamagedRounds()
        {
            Assert.Equal("no sunken crypt in range", MiningRenewal.Rule(0, 0, 0));
            Assert.Equal("no crypt in range is open to the Orebringers yet", MiningRenewal.Rule(2, 0, 0));
            Assert.Equal("1 crypt still has ore to mine", MiningRenewal.Rule(3, 2, 1));
            Assert.Null(MiningRenewal.Rule(3, 2, 2));

            Vector2s a = new Vector2s(1, 1), b = new Vector2s(2, 2), c = new Vector2s(3, 3);
            var round = new MiningRenewal.Round();
            round.Due.AddRange(new[] { a, b });
            round.Paid.Add(a);
            // One rune moves one crypt; a crypt already paid is not paid twice.
            Assert.Equal(1, round.Take(1));
            Assert.Equal(new[] { b }, round.Due);
            Assert.Equal(new[] { a }, round.Paid);
            Assert.Equal(1, round.Take(5));
            Assert.Equal(new[] { a, b }, round.Paid);

            // A standing queue keeps only crypts still finished; paid crypts never queue again; a stopped shrine queues nothing.
            Assert.Equal(new[] { b }, MiningRenewal.NextDue(new List<Vector2s> { a, b, c }, new List<Vector2s> { a }, false, new List<Vector2s> { a, b }, new List<Vector2s> { c }));
            Assert.Equal(new[] { c }, MiningRenewal.NextDue(new List<Vector2s>(), new List<Vector2s>(), false, new List<Vector2s>(), new List<Vector2s> { c }));
            Assert.Empty(MiningRenewal.NextDue(new List<Vector2s> { b }, new List<Vector2s>(), true, new List<Vector2s> { b }, new List<Vector2s>()));

            // A round with bytes past its lists, or of another version, is refused rather than read as empty.
            byte[] packed = round.Pack();
            Assert.Equal(new[] { a, b }, MiningRenewal.Round.Read(packed).Paid);
            Assert.Null(MiningRenewal.Round.Read(packed.Concat(new byte[] { 0 }).ToArray()));
            var other = new ZPackage(); other.Write(2); other.Write(0); other.Write(0);
            Assert.Null(MiningRenewal.Round.Read(other.GetArray()));

            // Never-renewed crypts come first, then the nearest; a renewal is stamped newest first and counted.
            var crypts = new List<MiningTargets.Crypt> { new MiningTargets.Crypt { Zone = a, At = new Vector3(10, 0, 0) }, new MiningTargets.Crypt { Zone = b, At = new Vector3(50, 0, 0) }, new MiningTargets.Crypt { Zone = c, At = new Vector3(90, 0, 0) } };
            var history = MiningRenewal.Stamp(new List<MiningRenewal.Renewed>(), new[] { a }, 10);
            Assert.Equal(new[] { c, b, a }, MiningRenewal.Order(crypts, history, new Vector3(100, 0, 0)));
            history = MiningRenewal.Stamp(MiningRenewal.Stamp(history, new[] { b }, 20), new[] { a }, 30);
            Assert.Equal(new[] { a, b }, history.Select(r => r.Zone));
            Assert.Equal(2, history[0].Count);

            // Warded shrines enter past creatures; only a closed gate or a lost entrance keeps them out.
            var guarded = new MiningDungeon.Report { Located = true, Creatures = 2 };
            Assert.False(guarded.Open(false));
            Assert.True(guarded.Open(true));
            Assert.Equal("2 creatures", guarded.Blocker(false));
            Assert.Equal("gate closed", new MiningDungeon.Report { Located = true, ClosedGates = 1 }.Blocker(true));
            Assert.Equal("entrance not found", new MiningDungeon.Report().Blocker(true));
        }

        [Fact]
        public void OnlyThePassingAgentsTilesLeaveRubbleOutAndStopUnpatchesTheBuild()
        {
            Pathfinding paths = Pathfinding.instance;
            Pathfinding.AgentType walking = MiningCryptNavigation.Agent(paths), passing;
            using (new MiningCryptNavigation.Pass(true))
            {
                // Passes nest: an inner pass off gives the walking agent, and leaving it restores the outer pass.
                using (new MiningCryptNavigation.Pass(false)) Assert.Equal(walking, MiningCryptNavigation.Agent(paths));
                passing = MiningCryptNavigation.Agent(paths);
            }
            Assert.False(MiningCryptNavigation.Passing);
            Assert.NotEqual(walking, passing);

            // The game builds a navmesh tile; the patch clears rubble out of the passing agent's tiles only.
            Vector3 at = Spot + new Vector3(0, 5000, 200);
            int Build(Pathfinding.AgentType agent)
            {
                int before = MiningCryptNavigation.HiddenBuilds;
                paths.BuildTile(new Pathfinding.NavMeshTile { m_tile = paths.GetTile(at, agent), m_center = at });
                return MiningCryptNavigation.HiddenBuilds - before;
            }
            Assert.Equal(0, Build(walking));
            Assert.Equal(1, Build(passing));
            try
            {
                MiningCryptNavigation.Stop();
                Assert.Equal(0, Build(passing));
            }
            finally
            {
                // Start again as the plug-in left it; a repeated Start still patches the build once.
                MiningCryptNavigation.Start();
                MiningCryptNavigation.Start();
            }
            Assert.Equal(1, Build(passing));
        }
    }
}
