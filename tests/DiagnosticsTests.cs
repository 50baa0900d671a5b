/*
 * Drives the developer console commands the way a player types them and checks the lines each one
 * adds to the console's chat buffer. Run moves the local player, and the player's ZDO, to a fixed
 * spot before every command, because the answers are worded around the player's position and
 * distance. One joins those lines into a single string. Log captures what is written to the
 * process console, for output that does not reach the chat buffer: the frame-timing log, answers
 * to a client's RPC and the probe's report. Each test that changes shared state (the setting,
 * registered commands, global keys, player knowledge, events, time scale, environment) puts it
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Fenvelor.Diagnostics;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel. The tests need that because
    /// they all move the one local player and edit the one world.
    /// </summary>
    [Collection("plugin")]
    public sealed class DiagnosticsTests
    {
        /// <summary>
        /// Every expected position and distance below is an offset from here. For example, the
        /// guard post at (0, 0, -6) is reported as "6000 -6", and Meadows found at x 496 is
        /// reported as 6000 − 496 = 5,504 m away.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(6000f, 0f, 0f);

        // The typed line through the game's console, from the spot; answers the lines it printed.
        private static string[] Run(string line, Vector3? from = null)
        {
            // Most calls use Spot. The second rbcrypt and the rbtp and rbfield checks pass their
            // own point, so the command sees the player already at that place.
            Vector3 at = from ?? Spot;
            // The transform and the networked ZDO are both moved, so the two agree on where the
            // player is before the command runs.
            Player.m_localPlayer.transform.position = at;
            Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().SetPosition(at);
            // Only lines added after this count are returned. If the buffer held 12 lines and a
            // command printed two, Skip(12) yields just those two.
            int before = Console.instance.m_chatBuffer.Count;
            StandInWorld.RunCommand(line);
            return Console.instance.m_chatBuffer.Skip(before).ToArray();
        }

        /// <summary>
        /// Multi-line replies, such as the rbraid list, become one string with newlines, so they
        /// can be compared in a single assertion.
        /// </summary>
        private static string One(string line, Vector3? from = null) => string.Join("\n", Run(line, from));

        private static GameObject Make(string prefab, Vector3 offset)
            => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Spot + offset, Quaternion.identity);

        /// <summary>
        /// Console.Out is restored in finally, so a throwing act cannot leave later tests writing
        /// into this StringWriter.
        /// </summary>
        private static string Log(Action act)
        {
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { act(); } finally { System.Console.SetOut(was); }
            return log.ToString();
        }

        [Fact]
        public void CommandsExistOnlyWhileTheSettingIsOn()
        {
            // The private static setting is read through reflection only so the finally block can
            // put back the plug-in's own value after Start has replaced it twice.
            FieldInfo field = typeof(DevConsole).GetField("setting", BindingFlags.NonPublic | BindingFlags.Static);
            object on = field.GetValue(null);
            var commands = CommandManager.Instance.CustomCommands;
            // The registered commands are copied and then cleared to mimic a fresh start. Without
            // the restore in finally, every later test would find no commands.
            var registered = commands.ToList();
            // A new, unique path means the file does not exist yet. ConfigFile with saveOnInit
            // true then writes the defaults, which is why the file is expected to contain the
            // false default.
            string path = Path.Combine(Path.GetTempPath(), "diag-off-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                // A game started afresh with this config: no rb command is registered yet.
                commands.Clear();
                DevConsole.Start(new ConfigFile(path, true));
                Assert.False(DevConsole.Enabled);
                Assert.Equal("Unknown command rbstat", One("rbstat"));
                Assert.Contains("EnableDevCommands = false", File.ReadAllText(path));

                // The same path is rewritten with the setting on, and Start is called again. The
                // rbstat command now exists and answers.
                File.WriteAllText(path, "[Development]\nEnableDevCommands = true\n");
                DevConsole.Start(new ConfigFile(path, true));
                Assert.StartsWith("rbstat: ", One("rbstat"));
            }
            finally { field.SetValue(null, on); commands.Clear(); commands.AddRange(registered); File.Delete(path); }
        }

        [Fact]
        public void StatFillResetAndDayWorkAroundThePlayer()
        {
            GameObject post = Make("Fenvelor_FarmPost", new Vector3(4, 0, 0));
            GameObject chest = Make("piece_chest_wood", new Vector3(-4, 0, 0));
            // The frames let the newly placed post and chest register before rbstat counts them.
            StandInWorld.RunFrames(5);

            // Run is used instead of One because rbstat may print more lines. Only the count line
            // is checked.
            Assert.Contains("rbstat: 1 shrine(s), 0 Herdwarden, Seedsower or Grovetender(s) within 30 m.", Run("rbstat 30"));
            // 500 is above the allowed range of 5 to 200, so the command refuses and only prints
            // the rule.
            Assert.Equal("rbstat: radius must be between 5 and 200.", One("rbstat 500"));

            Assert.Equal("rbfill: added 4 stack(s) across 1 chest(s).", One("rbfill confirm 30"));
            Assert.Equal(10, chest.GetComponent<Container>().GetInventory().CountItems("Wood"));
            Inventory stock = chest.GetComponent<Container>().GetInventory();
            // The stacks are totalled before the random fill, so the next check proves the fill
            // added items rather than just reporting.
            int before = stock.GetAllItems().Sum(i => i.m_stack);
            Assert.EndsWith(" across 1 chest(s) (random).", One("rbfill random 30"));
            Assert.True(stock.GetAllItems().Sum(i => i.m_stack) > before);
            Assert.Equal("rbfill: expected no argument, 'confirm' or 'random', not 'maybe'.", One("rbfill maybe"));

            // Without confirm, rbreset only counts. Its one object is the post; the chest is not
            // included, and it survives below.
            Assert.StartsWith("rbreset: would remove 1 Fenvelor object(s) within 30 m.", One("rbreset 30"));
            Assert.Equal("rbreset: 'far' is not a radius.", One("rbreset confirm far"));
            Assert.Equal("rbreset: removed 1 Fenvelor object(s) within 30 m.", One("rbreset confirm 30"));
            // The destruction takes effect over a frame. After that, Unity's bool conversion
            // reports the post as gone and the chest as still alive.
            StandInWorld.RunFrames(1);
            Assert.False(post);
            Assert.True(chest);
            ZNetScene.instance.Destroy(chest);

            // The clock is read before rbday 2, and the jump is expected to fall between one and
            // three day lengths.
            double now = ZNet.instance.GetTimeSeconds();
            Assert.StartsWith("rbday: set to day ", One("rbday 2"));
            double day = EnvMan.instance.m_dayLengthSec;
            Assert.InRange(ZNet.instance.GetTimeSeconds() - now, day, 3 * day);
            Assert.Equal("rbday: days must be between 1 and 1000.", One("rbday 0"));
        }

        [Fact]
        public void InventoryGroundAndGrowthCommands()
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem("Stone", 5, 1, 0, 0L, "");
            // The stack count is taken after the stone is added, so the expected text stays right
            // whatever the player already carried.
            int held = inventory.GetAllItems().Count;
            // An unknown argument is refused before anything is touched. The following dry run
            // still sees every stack.
            Assert.Equal("rbclearinv: expected no argument or 'confirm', not 'now'.", One("rbclearinv now"));
            Assert.StartsWith("rbclearinv: would destroy " + held + " stacks.", One("rbclearinv"));
            Assert.Equal("rbclearinv: destroyed " + held + " stacks.", One("rbclearinv confirm"));
            Assert.Empty(inventory.GetAllItems());

            GameObject drop = Make("Wood", new Vector3(2, 0, 3));
            GameObject sapling = Make("sapling_carrot", new Vector3(-3, 0, 2));
            // Both objects sit about 3.6 m from Spot, well inside 20 m. Only the Wood drop counts
            // as a dropped stack, so rbsweep reports 1.
            StandInWorld.RunFrames(2);
            Assert.Equal("rbsweep: radius must be between 5 and 200.", One("rbsweep 1"));
            Assert.Equal("rbsweep: destroyed 1 dropped stacks within 20 m.", One("rbsweep confirm 20"));
            StandInWorld.RunFrames(1);
            Assert.False(drop);

            Assert.Equal("rbgrow: 'x' is not a radius.", One("rbgrow confirm x"));
            ZDO plant = sapling.GetComponent<ZNetView>().GetZDO();
            // rbgrow matures a plant by moving its plant time earlier. The stored time is taken
            // first so that the move can be compared.
            long planted = plant.GetLong(ZDOVars.s_plantTime, 0L);
            Assert.StartsWith("rbgrow: matured 1 plant(s) within 20 m.", One("rbgrow confirm 20"));
            Assert.True(plant.GetLong(ZDOVars.s_plantTime, 0L) < planted);
            ZNetScene.instance.Destroy(sapling);
        }

        [Fact]
        public void BuilderVeinAndCryptCommands()
        {
            string support = One("rbsupport 30");
            // The piece count depends on whatever stands near the spot, so only the wording of the
            // answer is checked.
            Assert.StartsWith("rbsupport: ", support);
            Assert.Contains(" pieces within 30 m, ", support);
            Assert.Equal("rbsupport: radius must be between 2 and 100.", One("rbsupport 1"));
            Assert.Equal("rbplans: 0 plans within 30 m (0 rebuild plans).", One("rbplans 30"));
            Assert.Equal("rbplans: 'wide' is not a radius.", One("rbplans wide"));

            Assert.Equal("rbsink: no Lavaiathan vein within 60 m.", One("rbsink"));
            // The vein is assembled from components and given a flametal drop. At 10 m east,
            // rbsink reports it as "10 m away".
            var vein = new GameObject("LeviathanLava", typeof(ZNetView), typeof(Leviathan), typeof(MineRock));
            vein.transform.position = Spot + new Vector3(10, 0, 0);
            vein.GetComponent<ZNetView>().GetZDO().SetPosition(vein.transform.position);
            vein.GetComponent<MineRock>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("FlametalOreNew") });
            Assert.Equal("rbsink: the vein 10 m away started its dive.", One("rbsink"));
            // A second call on the same vein is refused, because its dive has already started.
            Assert.Equal("rbsink: that vein is already diving.", One("rbsink"));
            ZNetScene.instance.Destroy(vein);

            // The world's location table is keyed by zone. The two entries added below are removed
            // again in finally.
            Dictionary<Vector2s, ZoneSystem.LocationInstance> locations = ZoneSystem.instance.m_locationInstances;
            Assert.Equal("rbcrypt: no sunken crypt in this world's locations (on a client they are known only to the server).", One("rbcrypt"));
            Vector3 crypt = Spot + new Vector3(300, 0, 0), burial = Spot + new Vector3(0, 0, 400);
            var keys = new[] { ZoneSystem.GetZone(crypt), ZoneSystem.GetZone(burial) };
            // A SunkenCrypt4 entry is answered by rbcrypt, and a Crypt2 entry by rbburial.
            locations[keys[0]] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "SunkenCrypt4" }, m_position = crypt };
            locations[keys[1]] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2" }, m_position = burial };
            // The crypt as the world generated it: its generator high above, holding one room whose pile was mined away.
            var rooms = new ZPackage();
            // Room data is a count followed by, for each room, its prefab hash, position and
            // rotation. The rotation (0, 0, 0, 1) is the identity quaternion. The room sits 5000 m
            // up, at the same height as the generator.
            rooms.Write(1); rooms.Write("sunkencrypt_room".GetStableHashCode());
            rooms.Write(crypt + Vector3.up * 5000f); rooms.Write(0f); rooms.Write(0f); rooms.Write(0f); rooms.Write(1f);
            ZDO generator = ZDOMan.instance.CreateNewZDO(crypt + Vector3.up * 5000f, "DG_SunkenCrypt".GetStableHashCode());
            generator.Set(ZDOVars.s_roomData, rooms.GetArray());
            try
            {
                // The crypt lies 300 m east, so rbcrypt reports it at 6300, 0. The player lands 12
                // m short of it along x, at 288.
                Assert.Equal("rbcrypt: nearest sunken crypt (of 1) is 300 m away at 6300, 0. Teleporting just outside it.", One("rbcrypt"));
                Assert.Equal(Spot + new Vector3(288, 31.5f, 0), Player.m_localPlayer.transform.position);
                // Starting at the crypt itself, rbcrypt moves nothing and only says so.
                Assert.Equal("rbcrypt: you are already at the nearest sunken crypt.", One("rbcrypt", crypt));
                Assert.StartsWith("rbburial: nearest burial chamber (of 1) is 400 m away", One("rbburial"));
                // The burial chamber is 400 m north. The player lands 16 m short of it, at 384.
                Assert.Equal(Spot + new Vector3(0, 31.5f, 384), Player.m_localPlayer.transform.position);

                // Without force, rbrenew only compares: the saved layout has 1 pile, none stand
                // now, so its one spot is empty.
                Assert.StartsWith("rbrenew: crypt 98,0 (300 m away): first layout 1 piles; now 0 whole and 0 broken. 0 whole piles on their spot, 0 spots with a broken pile, 1 empty spots", One("rbrenew"));
                // With force, rbrenew makes the missing pile. The next plain rbrenew then finds
                // the layout complete.
                Assert.Equal("rbrenew: crypt 98,0 (300 m away): 1 piles made, 0 half-mined piles replaced.", One("rbrenew force"));
                Assert.EndsWith("rbrenew: the layout matches the crypt exactly.", One("rbrenew"));
            }
            finally
            {
                foreach (Vector2s key in keys) locations.Remove(key);
                // Piles made by the forced renewal are destroyed, so no later test finds them
                // standing in this crypt's zone.
                foreach (ZDO zdo in Fenvelor.Mining.MiningRenewal.Standing(keys[0])) ZDOMan.instance.DestroyZDO(zdo);
                ZDOMan.instance.DestroyZDO(generator);
            }
            // Once the location entries are gone, rbrenew force has no crypt to act on.
            Assert.Equal("rbrenew: no sunken crypt in this world.", One("rbrenew force"));
        }

        [Fact]
        public void ProgressionCommandsChangeTheWorldRecord()
        {
            // Global keys, known recipes, materials and stations are copied here and written back
            // in finally, because rbprog and rbunlock change them for the whole world and player.
            var keys = new HashSet<string>(ZoneSystem.instance.m_globalKeys);
            Player player = Player.m_localPlayer;
            var recipes = new HashSet<string>(player.m_knownRecipes);
            var materials = new HashSet<string>(player.m_knownMaterial);
            var stations = new Dictionary<string, int>(player.m_knownStations);
            try
            {
                Assert.StartsWith("rbprog: revision ", One("rbprog"));
                Assert.Equal("rbprog unlock: give a tier 1-8 or a biome name, for example 'rbprog unlock swamp'.", One("rbprog unlock narnia"));
                Assert.StartsWith("rbprog: set the boss keys and entered biomes through Swamp.", One("rbprog unlock swamp"));
                Assert.Equal("rbprog obtain: no item prefab named 'Nothing'. Use the prefab name, for example CopperOre.", One("rbprog obtain Nothing"));
                Assert.Equal("rbprog: reported CopperOre as obtained.", One("rbprog obtain CopperOre"));
                // The items query is made only after many frames have run, so that the CopperOre
                // report has been recorded first.
                StandInWorld.RunFrames(200);
                Assert.StartsWith("rbprog: 1 obtained item(s) matching 'copper': CopperOre", One("rbprog items copper"));
                Assert.Contains("  3. Swamp: unlocked", Run("rbprog"));
                Assert.StartsWith("rbprog: unknown option 'frob'.", One("rbprog frob"));

                string[] unlock = Run("rbunlock");
                Assert.StartsWith("rbunlock: set every boss key and entered biome (Meadows through Deep North)", unlock[0]);
                // rbunlock's second line reports how much became newly known. Only its shape is
                // checked, since the counts depend on what the player knew before.
                Assert.Matches(@"^rbunlock: \d+ recipes, \d+ materials, \d+ pieces and \d+ stations newly known\.$", unlock[1]);
                Assert.Contains("piece_workbench", player.m_knownStations.Keys);
                Assert.StartsWith("rbprog: cleared entered biomes and obtained items", One("rbprog reset"));
            }
            finally
            {
                ZoneSystem.instance.m_globalKeys.Clear(); ZoneSystem.instance.m_globalKeys.UnionWith(keys);
                player.m_knownRecipes.Clear(); player.m_knownRecipes.UnionWith(recipes);
                player.m_knownMaterial.Clear(); player.m_knownMaterial.UnionWith(materials);
                player.m_knownStations.Clear(); foreach (var station in stations) player.m_knownStations[station.Key] = station.Value;
                // After the knowledge sets are restored, the list of available pieces is rebuilt
                // from them.
                player.UpdateAvailablePiecesList();
            }
        }

        [Fact]
        public void RaidsStartByNameAndFromAClientOverTheRpc()
        {
            RandEventSystem events = RandEventSystem.instance;
            // The raid needs the defeated_eikthyr key, which the world does not have. So it is
            // listed without the unlocked mark, and a bare rbraid refuses.
            var army = new RandomEvent { m_name = "army_eikthyr", m_startMessage = "horns", m_duration = 90f };
            army.m_requiredGlobalKeys.Add("defeated_eikthyr");
            events.m_events.Add(army);
            var client = new ZNetPeer { m_uid = 6001L, m_playerName = "Tester" };
            try
            {
                Assert.Equal("rbraid: 1 raids, * = unlocked in this world\n  army_eikthyr (\"horns\"), needs defeated_eikthyr", One("rbraid list"));
                Assert.Equal("rbraid: this world has no raid unlocked yet (each needs a boss killed). Name one instead: rbraid list.", One("rbraid"));
                Assert.Equal("rbraid: no raid is called 'narnia'. rbraid list shows them.", One("rbraid narnia"));
                // The partial name "army" finds army_eikthyr. With no shrine within 80 m the raid
                // centres on the player, and its 90 s duration is reported as 1.5 min.
                Assert.StartsWith("rbraid: started army_eikthyr (\"horns\") on you (no Hearthguard shrine within 80 m). Its area reaches 60 m from there; it runs 1.5 min",
                    One("rbraid army"));
                Assert.Equal(Spot, events.GetCurrentRandomEvent().m_pos);
                Assert.Equal("rbraid: stopped army_eikthyr.", One("rbraid stop"));
                Assert.Null(events.GetCurrentRandomEvent());

                // A client's request arrives on its connection: the server answers it as the command would.
                ZNet.instance.m_peers.Add(client);
                StandInLoop.RunFrame(0.3f);
                // The request carries a raid name and a position 5 m north of Spot. The server's
                // answer is written to the process console, prefixed with the peer's name, so it
                // is captured through Log.
                var request = new ZPackage();
                request.Write("eikthyr");
                request.Write(Spot + new Vector3(0, 0, 5));
                string log = Log(() => client.m_rpc.Invoke("Fenvelor.DevRaid.v1", request));
                Assert.Contains("rbraid from Tester: rbraid: started army_eikthyr", log);
                // The null-conditional makes a raid that failed to start show up as a clean
                // mismatch, not an exception.
                Assert.Equal("army_eikthyr", events.GetCurrentRandomEvent()?.m_name);
            }
            finally
            {
                ZNet.instance.m_peers.Remove(client);
                events.ResetRandomEvent();
                events.m_events.Remove(army);
            }
        }

        [Fact]
        public void WatchedShrineShowsOnTheMap()
        {
            // The post stands 6 m south of Spot, which is why its label and watch key read 6000
            // -6.
            GameObject post = Make("Fenvelor_GuardPost", new Vector3(0, 0, -6));
            StandInWorld.RunFrames(5);
            Player player = Player.m_localPlayer;
            try
            {
                Assert.StartsWith("rbsee: expected nothing, a kind", One("rbsee dragons"));
                Assert.StartsWith("rbsee: you are not inside the area of a serpent depot.", One("rbsee serpent"));
                // The radius is read from the post's ZDO. The expected text and the area pin's
                // size below then follow whatever radius the post has.
                float radius = Fenvelor.Guarding.GuardPost.Radius(post.GetComponent<ZNetView>().GetZDO());
                Assert.StartsWith("rbsee: watching the Hearthguard shrine at 6000 -6 (radius " + radius.ToString("0") + " m).", One("rbsee guard"));
                // The watch is stored under the same key in the player's custom data and on the
                // player's ZDO, as kind:x,z.
                Assert.Equal("guard:6000,-6", player.m_customData[WorkerWatch.Key]);
                Assert.Equal("guard:6000,-6", player.GetComponent<ZNetView>().GetZDO().GetString(WorkerWatch.Key, ""));
                // Only one shrine is watched, so index 5 is outside the range 1-1 and is refused.
                Assert.Equal("rbsee: 'rbsee off <n>' takes a number from 'rbsee list' (1-1).", One("rbsee off 5"));
                Assert.Equal("rbsee: watching 1: 1. Hearthguard shrine at 6000 -6.", One("rbsee list"));

                // A Hearthguard summoned by its offering is the area's one dot.
                string offering = Fenvelor.Guarding.GuardRegistration.OfferingName;
                player.GetInventory().AddItem(offering, 1, 1, 0, player.GetPlayerID(), "");
                player.m_hovering = post;
                // The last stack whose drop prefab is the offering is the one just added. It is
                // used while the player hovers the post.
                player.UseItem(null, player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == offering), false);
                StandInWorld.RunFrames(20);
                for (int i = 0; i < 4; i++) StandInLoop.RunFrame(0.5f);
                // The pins are picked within 0.1 m of the post (square distance 0.01).
                List<Minimap.PinData> pins = Minimap.instance.m_pins.Where(p => (p.m_pos - (Spot + new Vector3(0, 0, -6))).sqrMagnitude < 0.01f).ToList();
                // The area pin's world size is the diameter, so twice the post's radius.
                Assert.Contains(pins, p => p.m_worldSize == radius * 2f && p.m_icon);
                Assert.Contains(pins, p => p.m_name.StartsWith("Hearthguard shrine: Hearthguard 1: ") && p.m_icon);
                // The one slot that holds a worker gives the summoned guard's ZDO. Its dot is an
                // unnamed, zero-size pin within 1 m of it.
                ZDO guard = Fenvelor.Guarding.GuardRecord.Slots(post.GetComponent<ZNetView>().GetZDO()).Select(r => Fenvelor.Guarding.GuardRecord.Worker(r, Fenvelor.Guarding.GuardRecord.Peek(r))).Single(w => w != null);
                Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "" && p.m_worldSize == 0f && p.m_icon && (p.m_pos - guard.GetPosition()).magnitude < 1f);

                Assert.Equal("rbsee: stopped watching all 1.", One("rbsee off"));
                Assert.False(player.m_customData.ContainsKey(WorkerWatch.Key));
                // Several loop frames run so the shrine's pins have time to be taken off the map
                // after the watch stops.
                for (int i = 0; i < 8; i++) StandInLoop.RunFrame(0.5f);
                Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name.StartsWith("Hearthguard shrine:"));
            }
            finally { One("rbsee off"); ZNetScene.instance.Destroy(post); StandInLoop.RunFrame(); }
        }

        [Fact]
        public void TeleportFindsMeadowsAndTheFieldPreviewsMarksAndChecks()
        {
            Assert.Equal("rbtp: name a biome: meadows, blackforest, swamp, mountain, plains, mistlands, ashlands, deepnorth, ocean.", One("rbtp narnia"));
            Assert.Equal("rbtp: nearest Meadows land is 5,504 m away at 496, 0. Teleporting.", One("rbtp meadows"));
            Vector3 land = Player.m_localPlayer.transform.position;
            // The land found is 496, 0, and the player is placed there at height 41.5.
            Assert.Equal(new Vector3(496f, 41.5f, 0f), land);
            Assert.Equal("rbtp: you are already on Meadows land.", One("rbtp meadows", land));
            // rbfield without an argument only previews, with its default 60 m disc, at the
            // player's new position.
            Assert.StartsWith("rbfield: would level and clear a 60 m disc at 496, 0 in Meadows, removing 0 loaded objects.", One("rbfield", land));

            Assert.Equal("rbfield: radius must be between 10 and 200.", One("rbfield confirm 500"));
            Assert.Equal("rbfield: expected no argument, 'confirm' or 'mark', not 'dig'.", One("rbfield dig"));
            // The poles near Spot are counted first. rbfield mark runs from Spot, so its 16 poles
            // at 20 m fall inside the 21 m count.
            int poles = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.name.StartsWith("wood_pole") && (p.transform.position - Spot).magnitude < 21f);
            Assert.Equal("rbfield: placed 16 boundary markers at 20 m.", One("rbfield mark 20"));
            Assert.Equal(poles + 16, UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.name.StartsWith("wood_pole") && (p.transform.position - Spot).magnitude < 21f));
        }

        [Fact]
        public void FieldIsLevelledAndStaysFlatWhenTheTerrainIsApplied()
        {
            // The zone's terrain tile (64 m, 2 m a vertex, uneven ground) and its compiler.
            Vector3 zone = ZoneSystem.GetZonePos(ZoneSystem.GetZone(Spot));
            var tile = new GameObject("Heightmap");
            tile.transform.position = zone;
            Heightmap map = tile.AddComponent<Heightmap>();
            map.m_scale = 2f;
            map.m_biome = Heightmap.Biome.Meadows;
            // A 64 m tile at 2 m per vertex needs 64 / 2 + 1 = 33 vertices a side. The heights
            // cycle 0, 1, 2 so the ground starts uneven.
            map.m_heights.AddRange(Enumerable.Range(0, 33 * 33).Select(i => (float)(i % 3)));
            var compiler = new GameObject("_TerrainCompiler", typeof(ZNetView));
            compiler.transform.position = zone;
            TerrainComp comp = compiler.AddComponent<TerrainComp>();
            // The compiler covers the same 64 m zone as the tile. The test expects the levelling
            // to go through it.
            comp.m_size = 64f;
            try
            {
                Player.m_localPlayer.transform.position = Spot;
                StandInWorld.RunFrames(2);
                Assert.Contains(Run("rbfield confirm 10"), l => l.StartsWith("rbfield: Levelled ") && l.Contains(" across 1 tiles to height "));
                // The height at Spot after levelling is the level that every vertex inside the
                // disc must share.
                map.GetWorldHeight(Spot, out float level);
                // Index i maps to column i % 33 and row i / 33; for example, i = 34 is vertex (1,
                // 1). The vertex counts as inside when it lies within the 10 m disc.
                bool Inside(int i) => (map.VertexMaskToWorld(i % 33, i / 33) - Spot).magnitude <= 10f;
                Assert.All(Enumerable.Range(0, 33 * 33).Where(Inside), i => Assert.Equal(level, map.m_heights[i]));
                // Vertex 0 started at 0 % 3 = 0 and is expected to keep that height.
                Assert.Equal(0f, map.m_heights[0]);

                // Later the compiler no longer marks those vertices as its own (another edit reset them): the field stays flat.
                Array.Clear(comp.m_modifiedHeight, 0, comp.m_modifiedHeight.Length);
                map.Poke(0f, false);
                Assert.All(Enumerable.Range(0, 33 * 33).Where(Inside), i => Assert.Equal(level, map.m_heights[i]));
            }
            finally { ZNetScene.instance.Destroy(compiler); UnityEngine.Object.Destroy(tile); }
        }

        [Fact]
        public void TimingLogHoldClockAndDungeonProbe()
        {
            // Frames of 16 s each are long enough for the timing log to report slow frames.
            string timing = Log(() => { for (int i = 0; i < 3; i++) StandInLoop.RunFrame(16f); });
            Assert.Contains("Fenvelor frame timing: slow frames=", timing);

            MethodInfo update = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer));
            Assert.Contains(Harmony.GetPatchInfo(update).Transpilers, p => p.owner == "com.calnotro.fenvelor.container.input");
            GameObject chest = Make("piece_chest_wood", new Vector3(0, 0, 8));
            InventoryGui gui = InventoryGui.instance;
            // The private hold time is read through reflection to check how much UpdateContainer
            // adds in one call.
            FieldInfo hold = typeof(InventoryGui).GetField("m_holdTime", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                gui.Show(chest.GetComponent<Container>());
                // With the time scale at 0, scaled frame time is 0. The hold is still expected to
                // grow by the full 0.5 s frame.
                Time.timeScale = 0f;
                StandInLoop.RunFrame(0.5f);
                float before = (float)hold.GetValue(gui);
                gui.UpdateContainer(Player.m_localPlayer);
                Assert.Equal(before + 0.5f, (float)hold.GetValue(gui));
            }
            finally { Time.timeScale = 1f; gui.Hide(); ZNetScene.instance.Destroy(chest); }

            // The probe is pointed at 6000,0 through the environment variable. It is cleared in
            // finally so no later run picks it up.
            Environment.SetEnvironmentVariable("FENVELOR_DUNGEON_PROBE", "6000,0");
            var probe = new GameObject("probe");
            try
            {
                probe.AddComponent<DungeonProbe>();
                // Adding the probe component is expected to install a prefix on
                // Humanoid.OnAttackTrigger.
                Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "OnAttackTrigger")).Prefixes);
                string log = Log(() => { for (int i = 0; i < 4; i++) StandInLoop.RunFrame(11f); });
                Assert.Contains("world up, dedicated=False", log);
                // No sunken crypt is registered in this world, so the probe reports failing at its
                // Pick step.
                Assert.Contains("FAILED at Pick: no Sunken crypt in this world", log);
            }
            finally { Environment.SetEnvironmentVariable("FENVELOR_DUNGEON_PROBE", null); UnityEngine.Object.Destroy(probe); StandInLoop.RunFrame(); }
        }
    }
}
