/*
 * Tests the farm shrines and what works with them. Tether, chime, fold and worker-upgrade pieces
 * bind to a shrine's identity string and switch its effects on, and star foods raise a tame
 * animal's level. A living farm changes taming, pregnancy and growth times, deer fleeing, and how
 * herd animals move, draw and sound. LivingFarm builds a shrine whose roster already holds a
 * summoned spirit, the starting point of several tests. Run advances time in 0.1 s frames, and
 * each test works at its own z. The last tests check rule methods such as trough choice, pacing,
 * drawing distance, collisions, sounds, star-food tiers and feeding records with fixed numbers.
 */
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>Farming jobs 7 to 11, at x = 1500.</summary>
    [Collection("plugin")]
    public sealed class FarmingMoreTests
    {
        static GameObject Make(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        /// <summary>
        /// Reads a spawned object's network record through its ZNetView.
        /// </summary>
        static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Steps in 0.1 s frames until the float sum reaches seconds. For example, Run(2.5f) is
        /// about 25 frames.
        /// </summary>
        static void Run(float seconds) { for (float t = 0; t < seconds; t += 0.1f) UnityEngine.StandInLoop.RunFrame(0.1f); }

        /// <summary>A Herdwarden shrine with a living spirit in its roster, as a finished summon leaves it.</summary>
        static GameObject LivingFarm(Vector3 at)
        {
            GameObject post = Make("Fenvelor_FarmPost", at);
            // Half a second lets the new shrine start before its ZDO is written to.
            Run(0.5f);
            // Creates the spirit's ZDO 1 m off the shrine without spawning an object for it.
            ZDO spirit = ZDOMan.instance.CreateNewZDO(at + new Vector3(1, 0, 1), "Fenvelor_Spirit".GetStableHashCode());
            spirit.SetPrefab("Fenvelor_Spirit".GetStableHashCode());
            System.Guid request = System.Guid.NewGuid();
            // The token is the request Guid in "N" format, the same Guid stored as Request in slot
            // 0 below, which ties this spirit to that slot.
            spirit.Set("fenvelor.spirit.token", request.ToString("N"));
            // Writes roster slot 0 as Summoned for the local player and links the spirit's uid.
            // The assertion checks that the roster now counts one living spirit.
            FarmRoster.Write(Zdo(post), 0, new FarmSpiritState { Status = FarmSpiritState.Stage.Summoned, Request = request, Player = Player.m_localPlayer.GetPlayerID() }, spirit.m_uid);
            Assert.Equal(1, FarmRoster.Living(Zdo(post)));
            return post;
        }

        [Fact]
        public void TetherPlacedByAShrineBindsAndASecondIsRefused()
        {
            Player player = Player.m_localPlayer;
            // Placement costs are turned off so TryPlacePiece needs no materials. They are turned
            // back on further down.
            player.m_noPlacementCost = true;
            GameObject post = Make("Fenvelor_FarmPost", new Vector3(1500, 0, 0));
            Run(0.5f);
            // The shrine sets its identity string on start, so an empty value means it never
            // started.
            string identity = Zdo(post).GetString("fenvelor.identity.v1");
            Assert.NotEqual("", identity);

            Piece tether = ZNetScene.instance.GetPrefab("Fenvelor_HarvestRune").GetComponent<Piece>();
            // TryPlacePiece builds at the ghost's position, so moving the ghost is how each
            // attempt picks its spot.
            player.m_placementGhost = new GameObject("ghost");
            player.m_placementGhost.transform.position = new Vector3(1502, 0, 0);
            Assert.True(player.TryPlacePiece(tether));
            Run(0.5f);
            // Single demands exactly one live attachment at that exact spot, and the a && check
            // skips destroyed ones.
            FarmAttachment placed = FarmAttachment.Loaded.Single(a => a && a.transform.position == new Vector3(1502, 0, 0));
            // A bound tether stores its shrine's identity under BindingKey.
            Assert.Equal(identity, Zdo(placed.gameObject).GetString(FarmAttachment.BindingKey));
            Run(2.5f);
            // About 2.5 s after binding, the shrine's effect 0 is on.
            Assert.True(FarmAttachment.Active(Zdo(post), 0));

            // The shrine already has a tether: the second is refused with a message.
            player.m_placementGhost.transform.position = new Vector3(1501, 0, 1);
            // At about 1.4 m the spot is within range, so the refusal comes only from the shrine
            // already having a tether.
            Assert.False(player.TryPlacePiece(tether));
            Assert.Equal("This shrine already has one of these", player.m_messages.Last().Value);
            player.m_placementGhost.transform.position = new Vector3(1500, 0, 10);
            // At 10 m the spot is outside the 5 m range, so the range message is shown instead.
            Assert.False(player.TryPlacePiece(tether));
            Assert.Equal("Build it within 5 m of a Herdwarden shrine", player.m_messages.Last().Value);
            Object.Destroy(player.m_placementGhost);
            player.m_noPlacementCost = false;

            // Taking the tether down turns its effect off.
            placed.GetComponent<WearNTear>().Remove();
            Run(2.5f);
            Assert.False(FarmAttachment.Active(Zdo(post), 0));
        }

        [Fact]
        public void AnAttachmentThatSlipsPastTheCheckIsRemovedWhenItBinds()
        {
            // Two players placing at once both pass the placement check; the later one to bind is removed.
            Player player = Player.m_localPlayer;
            GameObject post = Make("Fenvelor_FarmPost", new Vector3(1500, 0, 20));
            Run(0.5f);
            Piece chime = ZNetScene.instance.GetPrefab("Fenvelor_WindChime").GetComponent<Piece>();
            // PlacePiece builds without the placement check, so two chimes end up near the same
            // shrine, one 2 m along x and one 2 m along z.
            player.PlacePiece(chime, new Vector3(1502, 0, 20), Quaternion.identity, false);
            Run(0.5f);
            player.PlacePiece(chime, new Vector3(1500, 0, 22), Quaternion.identity, false);
            Run(0.5f);
            // Collects the live attachments of Kind 1 within 5 m of the shrine. Only the first
            // chime placed may be left.
            FarmAttachment[] chimes = FarmAttachment.Loaded.Where(a => a && a.Kind == 1 && Vector3.Distance(a.transform.position, post.transform.position) < 5f).ToArray();
            Assert.Single(chimes);
            Assert.Equal(new Vector3(1502, 0, 20), chimes[0].transform.position);
        }

        [Fact]
        public void AFoldByALivingShrineBringsASecondHerdwarden()
        {
            GameObject post = LivingFarm(new Vector3(1500, 0, 100));
            // A shrine with one living spirit starts with a roster capacity of 1.
            Assert.Equal(1, FarmRoster.Capacity(Zdo(post)));
            Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab("Fenvelor_CompanionRune").GetComponent<Piece>(), new Vector3(1502, 0, 100), Quaternion.identity, false);
            Run(5f);
            Assert.Equal(2, FarmRoster.Capacity(Zdo(post)));
            Assert.Equal(2, FarmRoster.Living(Zdo(post)));
            // The fold raises capacity to 2, a second spirit comes alive and GrantedKey records
            // that the grant was made.
            Assert.True(Zdo(post).GetBool(FarmCompanions.GrantedKey));
        }

        [Fact]
        public void AWorkerUpgradeByASeedsowerShrineLightsItsEffect()
        {
            Player player = Player.m_localPlayer;
            GameObject post = Make("Fenvelor_PlantingPost", new Vector3(1500, 0, 40));
            Run(0.5f);
            string identity = Zdo(post).GetString("fenvelor.identity.v1");
            Assert.NotEqual("", identity);
            // Effect slot 0 is off before any upgrade piece is placed.
            Assert.False(Zdo(post).GetBool(WorkerUpgrades.EffectPrefix + 0));
            // WorkerUpgrades.Prefab(1, 0) names the upgrade piece placed here, 2 m from the
            // Seedsower shrine.
            player.PlacePiece(ZNetScene.instance.GetPrefab(WorkerUpgrades.Prefab(1, 0)).GetComponent<Piece>(), new Vector3(1502, 0, 40), Quaternion.identity, false);
            Run(0.5f);
            WorkerUpgrades upgrade = WorkerUpgrades.Loaded.Single(u => u && u.transform.position == new Vector3(1502, 0, 40));
            Assert.Equal(identity, Zdo(upgrade.gameObject).GetString(WorkerUpgrades.BindingKey));
            Run(2.5f);
            // About 2.5 s after binding, the shrine's effect slot 0 is on.
            Assert.True(Zdo(post).GetBool(WorkerUpgrades.EffectPrefix + 0));
        }

        [Fact]
        public void AStarFoodUsedOnATameBoarGivesItAStar()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = new Vector3(1500, 0, 60);
            GameObject boar = Make("Boar", new Vector3(1502, 0, 60));
            Character animal = boar.GetComponent<Character>();
            animal.SetTamed(true);
            // Adds two star foods. Counting by the item's shared name gives the stack count before
            // the first use.
            ItemDrop.ItemData food = player.GetInventory().AddItem(FarmStarFood.Prefabs[0], 2, 1, 0, 0L, "");
            int before = player.GetInventory().CountItems(food.m_shared.m_name);
            // Hovering the boar makes the next UseItem target it.
            player.m_hovering = boar;
            player.UseItem(null, food, false);
            Run(0.5f);
            // Level 1 is a boar with no stars, so level 2 means the food gave it one star and one
            // food was used.
            Assert.Equal(2, animal.GetLevel());
            Assert.Equal(before - 1, player.GetInventory().CountItems(food.m_shared.m_name));
            Assert.StartsWith("Boar upgraded", player.m_messages.Last().Value);

            // The next food is for a one-star boar: a no-star food is refused and nothing is used.
            player.UseItem(null, food, false);
            Run(0.5f);
            Assert.Equal(2, animal.GetLevel());
            Assert.Equal(before - 1, player.GetInventory().CountItems(food.m_shared.m_name));
            Assert.Equal("This food only works on a boar with no stars. No food was used.", player.m_messages.Last().Value);
            player.m_hovering = null;
        }

        [Fact]
        public void ATetherAndChimeInALivingFarmSpeedTamingPregnancyAndGrowth()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = new Vector3(1500, 0, 200);
            GameObject post = LivingFarm(at);
            // Places the tether 1 m and the chime 3 m along x, both 2 m along z from the shrine.
            foreach (var (piece, x) in new[] { ("Fenvelor_HarvestRune", 1), ("Fenvelor_WindChime", 3) })
                player.PlacePiece(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>(), at + new Vector3(x, 0, 2), Quaternion.identity, false);
            Run(3f);
            Assert.True(FarmAttachment.Active(Zdo(post), 0) && FarmAttachment.Active(Zdo(post), 1));

            Tameable wild = Make("Boar", at + new Vector3(3, 0, 0)).GetComponent<Tameable>();
            // Feeding time of 10 s takes 30 s off taming in the farm, three times as fast. The
            // assertion checks TameTimeLeft to 3 decimal places.
            wild.DecreaseRemainingTime(10f);
            Assert.Equal(wild.m_tamingTime - 30f, Zdo(wild.gameObject).GetFloat("TameTimeLeft".GetStableHashCode()), 3);

            // A piglet needs 60 s to grow; in the farm each second counts three times.
            GameObject piglet = Make("Boar_piggy", at + new Vector3(-3, 0, 0));
            piglet.GetComponent<Character>().SetTamed(true);
            // A sow conceived here is due after a third of her 10 s.
            GameObject sow = Make("Boar", at + new Vector3(0, 0, -4));
            sow.GetComponent<Character>().SetTamed(true);
            // Setting s_pregnant to the current time marks the sow as having conceived now.
            Zdo(sow).Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
            // Six seconds is past a third of her 10 s, about 3.3 s, so the next Procreate gives
            // birth rather than waiting.
            Run(6f);
            sow.GetComponent<Procreation>().Procreate();
            Assert.False(sow.GetComponent<Procreation>().IsPregnant());
            // The birth shows as a new piglet within 3 m of the sow.
            Assert.Contains(Character.GetAllCharacters(), c => c && c.name.StartsWith("Boar_piggy(") && Vector3.Distance(c.transform.position, sow.transform.position) < 3f);

            // By now 40 s have passed since the piglet was made, past the 20 s its 60 s take when
            // tripled.
            Run(34f);
            Assert.False(piglet);
            // The piglet is gone, replaced by a tame adult boar standing at its exact spot.
            Assert.Contains(Character.GetAllCharacters(), c => c && c.name.StartsWith("Boar(") && c.IsTamed() && c.transform.position == at + new Vector3(-3, 0, 0));
        }

        [Fact]
        public void LoxStopBreedingAtFifteenLoxWhileOtherAnimalsMayStillBreed()
        {
            // The ceiling of 100 is FedTameBoarsInAFarmBreedThroughTheServerUntilTheCeiling's.
            ZDO boar = ZDOMan.instance.CreateNewZDO(new Vector3(1500, 0, 300), "Boar".GetStableHashCode());
            boar.SetPrefab("Boar".GetStableHashCode());
            ZDO lox = ZDOMan.instance.CreateNewZDO(new Vector3(1500, 0, 300), "Lox".GetStableHashCode());
            lox.SetPrefab("Lox".GetStableHashCode());
            // The farm counts 15 lox here, 10 adults, 4 babies and 1 pregnant. A boar may still
            // breed at that count.
            Assert.True(FarmBreedingNetwork.BelowCeiling(boar, new FarmCounts { LoxAdults = 10, LoxBabies = 4, LoxPregnant = 1 }));
            // A lox is refused at 15 lox.
            Assert.False(FarmBreedingNetwork.BelowCeiling(lox, new FarmCounts { LoxAdults = 10, LoxBabies = 4, LoxPregnant = 1 }));
            // A lox may still breed at 14 lox, with the pregnant one left out.
            Assert.True(FarmBreedingNetwork.BelowCeiling(lox, new FarmCounts { LoxAdults = 10, LoxBabies = 4 }));
        }

        [Fact]
        public void TheCensusCountsTheFarmsTameAnimalsForTheShrine()
        {
            Vector3 at = new Vector3(1500, 0, 400);
            Player.m_localPlayer.transform.position = at + new Vector3(0, 0, -2);
            GameObject post = Make("Fenvelor_FarmPost", at);
            Run(0.5f);
            foreach (var (prefab, x) in new[] { ("Boar", 2), ("Boar", 3), ("Boar_piggy", 4), ("Wolf", 5) })
                Make(prefab, at + new Vector3(x, 0, 0)).GetComponent<Character>().SetTamed(true);
            // Names the tame boar at 3 m.
            Zdo(Character.GetAllCharacters().First(c => c && c.transform.position == at + new Vector3(3, 0, 0)).gameObject).Set(ZDOVars.s_tamedName, "Hilda");
            Make("Lox", at + new Vector3(6, 0, 0));  // wild: not counted

            // Counts the animals around this shrine as a snapshot.
            FarmCensus.Snapshot scan = FarmCensus.Scan(Zdo(post));
            Assert.Equal(FarmCensus.State.Ready, scan.Status);
            // Expects 2 adult boars, 1 piglet, 1 wolf and no lox, 4 tame animals in all. The wild
            // lox is not among them.
            Assert.Equal((2, 1, 1, 0, 4), (scan.Counts.BoarAdults, scan.Counts.BoarBabies, scan.Counts.WolfAdults, scan.Counts.LoxAdults, scan.Counts.Total));
            Assert.Equal(1, scan.Counts.BoarProtected);  // a named animal is never harvested

            FarmPost shrine = post.GetComponent<FarmPost>();
            Assert.Contains("Boars: 2 adults / 1 babies", shrine.GetHoverText());
            // The shrine's own Counts gives the same total as the census.
            Assert.Equal(4, shrine.Counts(out _).Total);
            // The rbstat console command prints each shrine's counts to the chat buffer.
            StandInWorld.RunCommand("rbstat");
            Assert.Contains(Console.instance.m_chatBuffer, line => line.Contains("Herdwarden shrine") && line.Contains("Boars: 2 adults / 1 babies"));
        }

        [Fact]
        public void ATameHungryDeerAtTheTroughEatsOneServingFromIt()
        {
            // The trough must be buildable from the wand's piece table.
            Assert.Contains(Jotunn.Managers.PieceManager.Instance.GetPieceTable("Fenvelor_WandPieces").m_pieces, p => p && p.name == FarmTrough.Prefab);
            Vector3 at = new Vector3(1500, 0, 500);
            FarmTrough trough = Make(FarmTrough.Prefab, at).GetComponent<FarmTrough>();
            Inventory food = trough.GetComponent<Container>().GetInventory();
            // The trough starts with 3 raspberries.
            food.AddItem("Raspberry", 3, 1, 0, 0L, "");

            // Deer are made tameable: they eat berries and bear fawns that grow into deer.
            GameObject deerPrefab = ZNetScene.instance.GetPrefab("Deer");
            // Deer are registered with the fawn as their offspring, and the fawn grows up into the
            // same deer prefab.
            GameObject fawn = deerPrefab.GetComponent<Procreation>().m_offspring;
            Assert.Equal(DeerRegistration.FawnName, fawn.name);
            Assert.Same(deerPrefab, fawn.GetComponent<Growup>().m_grownPrefab);

            GameObject deer = Make("Deer", at + new Vector3(5, 0, 5));
            deer.GetComponent<Character>().SetTamed(true);
            Run(0.2f);
            // A newly tamed deer starts out hungry.
            Assert.True(deer.GetComponent<Tameable>().IsHungry());
            // Walking up to the trough is the AI's part: the deer stands at its approach point.
            deer.transform.position = trough.Approach(deer.GetComponent<Character>());
            // Asks the trough for food while the deer stands at its approach point.
            trough.Ask(deer.GetComponent<Character>());
            Run(1.5f);
            // One serving is one raspberry, so 3 leaves 2 and the deer is no longer hungry.
            Assert.Equal(2, food.CountItems("Raspberry"));
            Assert.False(deer.GetComponent<Tameable>().IsHungry());
        }

        [Fact]
        public void AWildDeerFleesUnlessTamedOrCalmedByALivingFarm()
        {
            // The wild deer stands 50 m from the farm, and the penned one 3 m from the shrine.
            MonsterAI wild = Make("Deer", new Vector3(1450, 0, 600)).GetComponent<MonsterAI>();
            MonsterAI penned = Make("Deer", new Vector3(1503, 0, 600)).GetComponent<MonsterAI>();
            LivingFarm(new Vector3(1500, 0, 600));
            Run(1.2f);
            // UpdateAI runs once so each deer sets its flee flag from where it stands.
            wild.UpdateAI(0.1f);
            penned.UpdateAI(0.1f);
            Assert.True(wild.m_fleeIfNotAlerted);
            Assert.False(penned.m_fleeIfNotAlerted);

            // An alert in the farm turns into a short panic, not an attack.
            penned.SetAlerted(true);
            // After an alert inside the farm, the deer goes back to fleeing and is no longer
            // alerted.
            penned.UpdateAI(0.1f);
            Assert.True(penned.m_fleeIfNotAlerted);
            Assert.False(penned.IsAlerted());

            wild.GetComponent<Character>().SetTamed(true);
            wild.UpdateAI(0.1f);
            // Once tamed, even the deer outside the farm stops fleeing.
            Assert.False(wild.m_fleeIfNotAlerted);
        }

        [Fact]
        public void TameFarmAnimalsAreHushedCalmedAndDrawnLightlyFarAway()
        {
            Vector3 at = new Vector3(1500, 0, 700);
            // The player, and so the camera, starts 100 m from the farm.
            Player.m_localPlayer.transform.position = at + new Vector3(0, 0, -100);
            LivingFarm(at);
            GameObject boar = Make("Boar", at + new Vector3(3, 0, 0));
            FootStep steps = boar.AddComponent<FootStep>();
            // A child renderer named "Fangs 1" gives the boar a part that can be hidden.
            MeshRenderer fangs = new GameObject("Fangs 1").AddComponent<MeshRenderer>();
            fangs.transform.SetParent(boar.transform, false);
            BaseAI ai = boar.GetComponent<BaseAI>();
            // Keeps the original wander interval to compare with after taming.
            float wander = ai.m_randomMoveInterval;
            Camera camera = GameCamera.instance.GetComponent<Camera>();
            // The MainCamera tag lets Camera.main find the game camera. The finally removes the
            // tag again.
            camera.tag = "MainCamera";
            try
            {
                Run(1.2f);
                Assert.True(steps.enabled);
                // An untamed boar keeps its footsteps and its fang renderer.
                Assert.True(fangs.enabled);

                // Taming hushes its footsteps; in the farm it wanders three times less often and,
                // far from the camera, drops its shadows and fangs.
                boar.GetComponent<Character>().SetTamed(true);
                // Taming turns the footsteps off at once, before any frame runs.
                Assert.False(steps.enabled);
                Run(1.2f);
                ai.UpdateAI(0.05f);
                // After a frame of AI, the wander interval is the stored one multiplied by
                // FarmHerdCalm.WanderFactor.
                Assert.Equal(wander * FarmHerdCalm.WanderFactor, ai.m_randomMoveInterval);
                Run(1f);
                Assert.False(fangs.enabled);
                // Far from the camera, the fangs are hidden and cast no shadows.
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, fangs.shadowCastingMode);

                Player.m_localPlayer.transform.position = at;  // the camera follows the player
                Run(1f);
                // Close to the camera again, the fangs are drawn once more.
                Assert.True(fangs.enabled);
            }
            finally { camera.tag = "Untagged"; }
        }

        [Fact]
        public void TheFieldRuneAsksThenClearsTheFieldAndIsUsed()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = new Vector3(1472, 0, 896);  // the middle of one 64 m zone
            player.transform.position = at;
            player.m_hovering = null;
            // The loaded ground there: the terrain tiles of that zone and its neighbours, with their compilers.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var tile = new GameObject("Heightmap");
                    tile.transform.position = at + new Vector3(64 * x, 0, 64 * z);
                    Heightmap map = tile.AddComponent<Heightmap>();
                    map.m_scale = 2f;
                    map.m_heights.AddRange(Enumerable.Repeat(1f, 33 * 33));
                    var compiler = new GameObject("_TerrainCompiler", typeof(ZNetView));
                    compiler.transform.position = tile.transform.position;
                    compiler.AddComponent<TerrainComp>().m_size = 64f;
                }
            Run(0.2f);
            // A wild boar 10 m inside the field, expected to be gone once the field is made.
            GameObject wild = Make("Boar", at + new Vector3(10, 0, 0));
            if (player.GetRightItem() != null) player.UnequipItem(player.GetRightItem());
            // Clears earlier popups so Peek below sees the rune's own question.
            UnifiedPopup.instance.m_popups.Clear();
            ItemDrop.ItemData rune = player.GetInventory().AddItem(FieldRune.Prefab, 1, 1, 0, 0L, "");
            ItemDrop.ItemData wand = player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0L, "");
            player.UseItem(null, rune, false);
            // Using the rune without the wand equipped only shows a message and opens no popup.
            Assert.Equal("Equip the command wand first, then use the field rune again.", player.m_messages.Last().Value);
            Assert.False(UnifiedPopup.IsVisible());
            player.EquipItem(wand);
            try
            {
                // A ward of someone else's whose edge reaches into the field refuses the rune.
                GameObject ward = Make("guard_stone", at + new Vector3(35, 0, 0));
                // The ward is credited to another player id and turned on. At 35 m its edge
                // reaches into the field, so the rune is refused.
                ward.GetComponent<Piece>().SetCreator(42L);
                Zdo(ward).Set(ZDOVars.s_enabled, true);
                player.UseItem(null, rune, false);
                Assert.StartsWith("No rune used: the field would reach into a ward", player.m_messages.Last().Value);
                Assert.False(UnifiedPopup.IsVisible());
                ZNetScene.instance.Destroy(ward);
                Run(0.1f);

                player.UseItem(null, rune, false);
                // Now the rune asks first. It stays in the inventory until the player answers yes.
                YesNoPopup ask = Assert.IsType<YesNoPopup>(UnifiedPopup.instance.m_popups.Peek());
                Assert.Contains(rune, player.GetInventory().GetAllItems());
                // Invokes the yes answer directly. The rune is then used and removed.
                ask.m_yes();
                Assert.Equal("Field created. One rune used.", player.m_messages.Last().Value);
                Assert.DoesNotContain(rune, player.GetInventory().GetAllItems());
                Run(0.2f);
                // Creating the field removes the wild boar inside it.
                Assert.False(wild);
            }
            finally { player.UnequipItem(wand); UnifiedPopup.instance.m_popups.Clear(); }
        }

        [Fact]
        public void ASpiritTakesNoDamageFromPlayersFireOrSmoke()
        {
            Character spirit = Make("Fenvelor_Spirit", new Vector3(1500, 0, 1000)).GetComponent<Character>();
            Character greydwarf = Make("Greydwarf", new Vector3(1505, 0, 1000)).GetComponent<Character>();
            // The spirit is set to tolerate fire and smoke.
            Assert.True(spirit.m_tolerateFire && spirit.m_tolerateSmoke);
            float full = spirit.GetHealth();

            HitData byPlayer = new HitData { m_damage = { m_slash = 10f } };
            byPlayer.SetAttacker(Player.m_localPlayer);
            spirit.Damage(byPlayer);
            // Neither the player's slash nor the fire, which has no attacker, changes the spirit's
            // health.
            spirit.Damage(new HitData { m_damage = { m_fire = 10f } });  // a fire's hit has no attacker
            StatusEffect smoke = ScriptableObject.CreateInstance<StatusEffect>();
            smoke.name = "Smoked";
            // Adding a status effect named "Smoked" is refused, so the effect list stays empty.
            spirit.m_seman.AddStatusEffect(smoke);
            Assert.Equal(full, spirit.GetHealth());
            Assert.Empty(spirit.m_seman.m_statusEffects);

            HitData byMonster = new HitData { m_damage = { m_slash = 10f } };
            byMonster.SetAttacker(greydwarf);
            spirit.Damage(byMonster);
            // A monster's 10 slash takes the full 10 off the spirit's health.
            Assert.Equal(full - 10f, spirit.GetHealth());
        }

        [Fact]
        public void TroughChoiceHerdPacingAndSoundRules()
        {
            bool[] all = { true, true, true };
            float[] distance = { 9f, 1f, 4f };
            // Without balance the nearest wins; with it the emptiest, the nearer on a tie, unless the
            // trough the animal is heading for is no fuller.
            Assert.Equal(1, FarmTrough.Pick(all, distance, new[] { 0, 5, 0 }, -1, false));
            // With balance, indexes 0 and 2 tie as emptiest at 0, and the nearer, index 2 at 4 m,
            // wins.
            Assert.Equal(2, FarmTrough.Pick(all, distance, new[] { 0, 5, 0 }, -1, true));
            // The animal heads for index 0, whose fill of 0 is no more than the emptiest, so it
            // keeps index 0.
            Assert.Equal(0, FarmTrough.Pick(all, distance, new[] { 0, 5, 0 }, 0, true));
            // The trough it heads for now holds 1, more than index 2's 0, so it switches to 2.
            Assert.Equal(2, FarmTrough.Pick(all, distance, new[] { 1, 5, 0 }, 0, true));
            // When no trough can be used, Pick returns -1.
            Assert.Equal(-1, FarmTrough.Pick(new[] { false, false, false }, distance, new[] { 0, 0, 0 }, -1, true));

            // A calm animal banks frame time and thinks about every quarter second; a busy one at once.
            float pending = 0f;
            // A calm animal banks each 0.07 s frame and gets 0 back. On the fourth frame the bank
            // reaches 0.28 s, at least a quarter second, so Step returns all of it.
            Assert.Equal(new[] { 0f, 0f, 0f, 0.28f }, new[] { 0.07f, 0.07f, 0.07f, 0.07f }.Select(dt => (float)System.Math.Round(FarmHerdCalm.Step(ref pending, dt, true), 3)).ToArray());
            // A busy animal gets its 0.05 s frame back at once.
            Assert.Equal(0.05f, FarmHerdCalm.Step(ref pending, 0.05f, false));

            // Drawing: hidden beyond 27 m, shown again only within 23 m.
            Assert.False(FarmAnimalDrawing.Far(false, 25f * 25f));
            // A hidden animal at 25 m stays hidden, outside the 23 m needed to show it again.
            Assert.True(FarmAnimalDrawing.Far(true, 25f * 25f));
            // A hidden animal at 22 m is inside 23 m and is shown again.
            Assert.False(FarmAnimalDrawing.Far(true, 22f * 22f));

            // Young herd collisions: 30 young at 0.02 s get one visit every third frame; links
            // release farther out than they form.
            float carry = 0f; int visits = 0;
            // Thirty young over three 0.02 s frames add up to one visit, with the remainder
            // carried from frame to frame.
            for (int frame = 0; frame < 3; frame++) visits += FarmHerdCollisions.Slice(30, 0.02f, carry, out carry);
            Assert.Equal(1, visits);
            // A pair's key is the same in either order and differs between different pairs.
            Assert.Equal(FarmHerdCollisions.Key(3, -7), FarmHerdCollisions.Key(-7, 3));
            Assert.NotEqual(FarmHerdCollisions.Key(1, 2), FarmHerdCollisions.Key(2, 3));
            // Keeps compares a squared distance. The release distance for 1f lies between 6.9 m
            // and 7.1 m.
            Assert.True(FarmHerdCollisions.Keeps(6.9f * 6.9f, FarmHerdCollisions.ReleaseDistance(1f)));
            Assert.False(FarmHerdCollisions.Keeps(7.1f * 7.1f, FarmHerdCollisions.ReleaseDistance(1f)));

            // Sounds of a quiet animal: heard here with a free slot it plays softened and others hear
            // the same; not heard here, others get the full choice.
            Assert.Equal(0.25f, FarmAnimalSounds.Decide(true, true, FarmAnimalSounds.Volume(FarmAnimalSounds.Kind.Love, false), out float others));
            Assert.Equal(0.25f, others);
            // Heard here but with no free slot, it plays for no one.
            Assert.Equal(0f, FarmAnimalSounds.Decide(true, false, 1f, out others));
            Assert.Equal(0f, others);
            // Not heard here, it plays at 0 locally and at the full 1 for others.
            Assert.Equal(0f, FarmAnimalSounds.Decide(false, true, 1f, out others));
            Assert.Equal(1f, others);
            Assert.Equal(1f, FarmAnimalSounds.Volume(FarmAnimalSounds.Kind.Death, false));
            // Death sounds keep full volume and are exempt, while love sounds are not exempt.
            Assert.True(FarmAnimalSounds.Exempt(FarmAnimalSounds.Kind.Death, true));
            Assert.False(FarmAnimalSounds.Exempt(FarmAnimalSounds.Kind.Love, true));
        }

        [Fact]
        public void StarFoodTiersAndFeedingRecords()
        {
            // Three tiers per species: tier 7 is a one-star lox food, raising it to two stars.
            Assert.Equal(("Lox", 1), (FarmStarFood.Species(7), FarmStarFood.Stars(7)));
            Assert.Equal(("Moose", 2), (FarmStarFood.Species(20), FarmStarFood.Stars(20)));

            var record = new FarmStarFood.Record { Operation = System.Guid.NewGuid(), Animal = System.Guid.NewGuid(), Player = 5, Tier = 7, Stage = 2, Health = 0.5f, Until = 10 };
            // Packing a record and reading it back keeps its operation, tier, stage and health.
            FarmStarFood.Record back = FarmStarFood.Record.Read(record.Pack());
            Assert.Equal((record.Operation, 7, 2, 0.5f), (back.Operation, back.Tier, back.Stage, back.Health));
            record.Stage = 5;
            // Read returns null for stage 5.
            Assert.Null(FarmStarFood.Record.Read(record.Pack()));
            record.Stage = 3; record.Health = 0f;
            // Read also returns null for health 0, even at a valid stage 3.
            Assert.Null(FarmStarFood.Record.Read(record.Pack()));

            // A row that can't be read, or one in stage 1 or 2, keeps the animal's feeding pending.
            ZDO animal = ZDOMan.instance.CreateNewZDO(new Vector3(1500, 0, 1100), "Boar".GetStableHashCode());
            // An animal with no feeding row is not pending.
            Assert.False(FarmStarFood.Pending(animal));
            animal.Set(FarmStarFood.Key, new byte[100]);
            Assert.True(FarmStarFood.Pending(animal));
            record.Health = 1f; record.Stage = 1;
            animal.Set(FarmStarFood.Key, record.Pack());
            // A readable row in stage 1 keeps the feeding pending.
            Assert.True(FarmStarFood.Pending(animal));
            record.Stage = 3;
            animal.Set(FarmStarFood.Key, record.Pack());
            // A readable row in stage 3 does not.
            Assert.False(FarmStarFood.Pending(animal));
        }

        [Fact]
        public void FedTameBoarsInAFarmBreedThroughTheServerUntilTheCeiling()
        {
            Vector3 at = new Vector3(1500, 0, 1200);
            LivingFarm(at);
            Procreation Boar(float x)
            {
                GameObject boar = Make("Boar", at + new Vector3(x, 0, 0));
                boar.GetComponent<Character>().SetTamed(true);
                // Setting the last feeding to now makes each boar count as fed.
                Zdo(boar).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                return boar.GetComponent<Procreation>();
            }
            Procreation mother = Boar(2), other = Boar(4);
            Run(0.2f);
            mother.Procreate();
            // With two fed tame boars in the farm, the first Procreate starts a pregnancy.
            Assert.True(mother.IsPregnant());

            // Tame animals standing in the farm up to the ceiling of 100: no more breeding.
            for (int i = 0; i < 98; i++)
            {
                ZDO animal = ZDOMan.instance.CreateNewZDO(at + new Vector3(-5, 0, i * 0.1f), "Wolf".GetStableHashCode());
                animal.SetPrefab("Wolf".GetStableHashCode());
                animal.Set(ZDOVars.s_tamed, true);
            }
            other.Procreate();
            // At the ceiling the second boar cannot become pregnant.
            Assert.False(other.IsPregnant());
        }
    }
}
