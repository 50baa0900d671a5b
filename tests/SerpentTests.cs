/*
 * Exercises the serpent feature in the running game scene. Each test weakens a wild serpent at a
 * sea spot and tames it with runes, then takes it through riding, route recording, freight, the
 * hold, the fleet and map listings, death recovery and zone leases. The helpers chain in a set
 * order: WeakSerpent places the serpent with the wand-holding player beside it, Tame returns its
 * ZDO, Ask sends window commands through SerpentNetwork and waits for the matching Completed
 * feedback, and Move keeps body, record and player together. Tests use separate offsets from Spot
 * so their depots, chests and serpents stay apart, and the constructor and Dispose restore the
 * player's inventory around each test.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Serpents;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// Sharing the "plugin" collection makes xUnit run these tests one at a time alongside the
    /// other classes in it, since they all drive the one local player and scene.
    /// </summary>
    [Collection("plugin")]
    public sealed class SerpentTests : System.IDisposable
    {
        /// <summary>
        /// The sea point every serpent test starts from; each test adds its own offset (0, +150,
        /// -150 or -300 m along z) so their objects never overlap.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(3500, 29, 0);

        // Sea floor at height 0, 30 m below the water, 200 m around the spot.
        public SerpentTests()
        {
            // xUnit builds a new instance for each test, so this snapshot is taken afresh before
            // every test and compared against in Dispose.
            kept = Player.m_localPlayer.GetInventory().GetAllItems().ToList();
            // The floor is built only when no heightmap covers Spot, so only the first test to run
            // creates it and later tests reuse it.
            if (Heightmap.FindHeightmap(Spot)) return;
            var floor = new GameObject("SerpentSeaFloor");
            floor.transform.position = new Vector3(Spot.x, 0, Spot.z);
            Heightmap map = floor.AddComponent<Heightmap>();
            map.m_width = 100; map.m_scale = 4f; map.m_biome = Heightmap.Biome.Ocean;
        }

        /// <summary>
        /// Items the player held before the test; Dispose removes everything not in this list.
        /// </summary>
        private readonly System.Collections.Generic.List<ItemDrop.ItemData> kept;

        // The player keeps only its own items.
        public void Dispose()
        {
            Player player = Player.m_localPlayer;
            // Unequipping first means no item added by the test is still equipped when it is taken
            // out of the inventory.
            player.UnequipAllItems();
            // ToList copies the difference before removing, so the loop never enumerates the
            // inventory list while it is being changed.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Except(kept).ToList()) player.GetInventory().RemoveItem(item);
        }

        // A wild serpent at the spot plus offset, weakened below a tenth of its health, with the
        // player beside it holding the command wand.
        private static Character WeakSerpent(Vector3 offset)
        {
            Player player = Player.m_localPlayer;
            // Places the player 1 m off on x and z and 1 m up, close enough for commands that
            // require the player to be near the serpent.
            player.transform.position = Spot + offset + new Vector3(1, 1, -1);
            // The wand is only equipped when it is not already in the right hand, so calling this
            // twice in one test adds no second wand.
            if (!FarmCommandWand.IsWand(player.GetRightItem()))
                player.EquipItem(player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0, ""));
            Character serpent = Object.Instantiate(ZNetScene.instance.GetPrefab("Serpent"), Spot + offset, Quaternion.identity).GetComponent<Character>();
            // 50 of 1000 is 5 % health, under the tenth that CaptureHealth demands in the last
            // test of this class.
            serpent.SetMaxHealth(1000f);
            serpent.SetHealth(50f);
            // Three frames let the new serpent's components start before the caller uses it.
            StandInWorld.RunFrames(3);
            return serpent;
        }

        // Runes until one of the half-chance tries tames it.
        private static ZDO Tame(Character serpent)
        {
            Player player = Player.m_localPlayer;
            ZDO zdo = serpent.GetComponent<ZNetView>().GetZDO();
            // At most 20 tries; the loop stops once the tamed flag is set, and the caller asserts
            // it. If each try succeeds half the time, twenty misses in a row is about one in a
            // million.
            for (int i = 0; i < 20 && !zdo.GetBool("rb_serpent_tamed", false); i++)
            {
                // A new rune is added before each try, so every use has one to consume.
                ItemDrop.ItemData rune = player.GetInventory().AddItem(LightningRune.Name, 1, 1, 0, 0, "");
                player.UseItem(null, rune, false);
                // One simulated second (10 frames of 0.1 s) passes before the flag is checked
                // again.
                for (int f = 0; f < 10; f++) StandInLoop.RunFrame(0.1f);
            }
            return zdo;
        }

        // A command as the serpent's window sends it; returns the feedback.
        private static string Ask(ZDO serpent, SerpentNetwork.Command c)
        {
            // Running a frame first lets positions set just before the call take effect before the
            // request is judged.
            StandInLoop.RunFrame(0.1f);
            c.Request = System.Guid.NewGuid();
            c.Subject = serpent.m_uid;
            // Copies the record's current settings revision so the request is not taken as coming
            // from a stale window.
            c.SettingsRevision = SerpentRecord.Read(serpent).SettingsRevision;
            string said = null;
            // Only feedback carrying this request's Guid counts; any other completions during the
            // wait are ignored.
            System.Action<System.Guid, string> done = (r, f) => { if (r == c.Request) said = f; };
            // The handler is removed in finally, so a failed assertion does not leave it attached
            // to the shared network instance for later tests.
            SerpentNetwork.Instance.Completed += done;
            try
            {
                // Request must accept the command locally; up to five frames then run until
                // feedback arrives, and null is returned if none does.
                Assert.True(SerpentNetwork.Instance.Request(c));
                for (int f = 0; f < 5 && said == null; f++) StandInLoop.RunFrame(0.1f);
            }
            finally { SerpentNetwork.Instance.Completed -= done; }
            return said;
        }

        // The serpent's record follows its body, as its synced transform does in the game.
        private static void Move(Character serpent, Vector3 at)
        {
            serpent.transform.position = at;
            // Setting only the transform would leave the record at the old place, and anything
            // reading the ZDO position would still see it there.
            serpent.GetComponent<ZNetView>().GetZDO().SetPosition(at);
            // The player follows 1 m to the side and 1 m up, staying in reach for Ask.
            Player.m_localPlayer.transform.position = at + new Vector3(1, 1, 0);
        }

        // The wand's command click (the Attack button) on what the player looks at.
        private static void Command(GameObject target)
        {
            // Hovering stands in for where the player is looking, so the click lands on this
            // object.
            Player.m_localPlayer.m_hovering = target;
            StandInWorld.Press("Attack");
            // A short 0.02 s frame between press and release lets the press register as one click.
            StandInLoop.RunFrame(0.02f);
            StandInWorld.Release("Attack");
            Player.m_localPlayer.m_hovering = null;
            // A further frame lets the command's effects, such as an opened panel or a selection,
            // appear before the caller continues.
            StandInLoop.RunFrame(0.1f);
        }

        // The depot a chest was built by, and the depot's open window.
        private static GameObject Depot(Container chest) => Object.FindObjectsOfType<SerpentDepot>().OrderBy(d => (d.transform.position - chest.transform.position).sqrMagnitude).First().gameObject;
        /// <summary>
        /// Single throws unless exactly one depot window is open.
        /// </summary>
        private static GameObject Panel() => Object.FindObjectsOfType<SerpentDepotPanel>().Single().gameObject;

        private static GameObject Build(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        [Fact]
        public void RuneTamesAWeakSerpentThatIsThenRiddenAndSteered()
        {
            Character serpent = WeakSerpent(Vector3.zero);
            ZDO zdo = Tame(serpent);
            Assert.True(zdo.GetBool("rb_serpent_tamed", false));
            Assert.True(serpent.IsTamed());
            Assert.NotNull(SerpentRecord.Read(zdo));

            Player player = Player.m_localPlayer;
            SerpentBody body = serpent.GetComponent<SerpentBody>();
            Assert.NotNull(body);
            // The first Interact mounts the player; the same call later in the test dismounts.
            Assert.True(body.Interact(player, false, false));
            try
            {
                StandInWorld.RunFrames(2);
                // Two frames later the driver id stored on the serpent's ZDO must name the player.
                Assert.Equal(player.GetZDOID(), zdo.GetZDOID("rb_serpent_driver"));
                Assert.True(body.Riding(player));

                // Facing +z, the rider steers it to +x.
                body.SendControl(false, new Vector3(1, 0, 0));
                // For a 0.02 s step, UpdateMovement must report true and the look direction's x
                // must pass 0.5, showing the heading turned from +z toward +x.
                Assert.True(body.UpdateMovement(0.02f));
                Assert.True(serpent.m_lookDir.x > 0.5f);

                // Use again dismounts: the seat is freed and the player stands free.
                Assert.True(body.Interact(player, false, false));
                StandInWorld.RunFrames(2);
                Assert.Equal(ZDOID.None, zdo.GetZDOID("rb_serpent_driver"));
                Assert.False(player.IsAttached() || body.Riding(player));
            }
            finally
            {
                // This runs even when an assertion fails, so later tests in the collection do not
                // start with the player mounted.
                player.StopDoodadControl();
                player.AttachStop();
            }
        }

        // Two depots 40 m apart with a chest by each, a tamed serpent at the first, and a route
        // recorded by driving it to the second.
        private static (Character serpent, ZDO zdo, Container pickUp, Container dropOff) Routed(Vector3 offset)
        {
            // Depot A sits at the offset and depot B 40 m along x, both 1 m up; each chest goes 3
            // m off on x and z beside its depot.
            Vector3 a = Spot + offset + new Vector3(0, 1, 0), b = Spot + offset + new Vector3(40, 1, 0);
            Build(SerpentDepot.Name, a);
            Build(SerpentDepot.Name, b);
            Container pickUp = Build("piece_chest_wood", a + new Vector3(3, 0, 3)).GetComponent<Container>();
            Container dropOff = Build("piece_chest_wood", b + new Vector3(3, 0, 3)).GetComponent<Container>();
            Character serpent = WeakSerpent(offset);
            ZDO zdo = Tame(serpent);
            Assert.NotNull(SerpentRecord.Read(zdo));

            // Recording is started through the same command path the serpent's window uses.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Record });
            Assert.True(SerpentRecord.Read(zdo).Draft.Recording);
            // Four 10 m steps carry the serpent from depot A's x to depot B's at +40 m, with one
            // second of frames after each so every position has time to register.
            for (int step = 1; step <= 4; step++)
            {
                Move(serpent, Spot + offset + new Vector3(step * 10, 0, 0));
                for (int f = 0; f < 10; f++) StandInLoop.RunFrame(0.1f);
            }
            // Finishing turns the draft into the stored Route and clears Draft, as the asserts
            // that follow check.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.FinishRecording });
            SerpentState state = SerpentRecord.Read(zdo);
            Assert.NotNull(state.Route);
            Assert.Null(state.Draft);
            return (serpent, zdo, pickUp, dropOff);
        }

        [Fact]
        public void RecordedRouteCarriesFreightFromDepotAToDepotB()
        {
            // The +150 m offset keeps this route's depots apart from the other routed test at -150
            // m.
            var (serpent, zdo, pickUp, dropOff) = Routed(new Vector3(0, 0, 150));
            // Twenty wood in the pick-up chest is the freight that must later arrive at depot B.
            pickUp.GetInventory().AddItem("Wood", 20, 1, 0, 0, "");
            Player player = Player.m_localPlayer;
            SerpentState state;

            // Each depot's window, opened by the wand: "+ Add", then the wand on the chest; at depot A "Leave: right away".
            foreach (Container chest in new[] { pickUp, dropOff })
            {
                // Standing on each chest in turn keeps the player within reach of both the chest
                // and its depot.
                player.transform.position = chest.transform.position + Vector3.up;
                StandInWorld.RunFrames(1);
                Command(Depot(chest));
                // Clicking "+ Add" in the depot window and then using the wand on the chest links
                // that chest to the depot.
                HaulingTests.Click(Panel(), "+ Add");
                Command(chest.gameObject);
                for (int f = 0; f < 5; f++) StandInLoop.RunFrame(0.1f);
            }
            player.transform.position = pickUp.transform.position + Vector3.up;
            // Depot A's window is reopened to set when the serpent leaves it.
            Command(Depot(pickUp));
            HaulingTests.Click(Panel(), "Leave: when a pick-up chest is full");
            for (int f = 0; f < 5; f++) StandInLoop.RunFrame(0.1f);
            // The window is closed and the selection cancelled before the serpent is given
            // commands.
            SerpentDepotPanel.Close();
            SerpentSelection.Cancel();
            Assert.False(SerpentRecord.Read(zdo).Route.A.Wait);
            Move(serpent, serpent.transform.position); // back beside the serpent
            StandInWorld.RunFrames(1);
            // The new name travels as UTF-8 bytes in Data.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Rename, Data = System.Text.Encoding.UTF8.GetBytes("Tidewalker") });
            Assert.Equal("Tidewalker", SerpentRecord.CustomName(zdo));
            state = SerpentRecord.Read(zdo);
            // One source at A and one destination at B confirm that each link landed on the right
            // side of the route.
            Assert.Single(state.Route.A.Sources);
            Assert.Single(state.Route.B.Destinations);

            // Back at depot A, cargo mode starts the freight loop, which the work pulse runs.
            Move(serpent, Spot + new Vector3(0, 0, 150));
            StandInWorld.RunFrames(1);
            // Amount 1 selects cargo mode.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Mode, Amount = 1 });
            var phases = new System.Collections.Generic.List<SerpentState.FreightStep>();
            // Up to 100 frames (10 s) until Sailing; each change of phase is logged once, so the
            // list records the phases in the order they were passed.
            for (int f = 0; f < 100 && SerpentRecord.Read(zdo).Phase != SerpentState.FreightStep.Sailing; f++)
            {
                StandInLoop.RunFrame(0.1f);
                SerpentState.FreightStep now = SerpentRecord.Read(zdo).Phase;
                if (phases.Count == 0 || phases[phases.Count - 1] != now) phases.Add(now);
            }
            Assert.Contains(SerpentState.FreightStep.Loading, phases);
            Assert.Equal(SerpentState.FreightStep.Sailing, SerpentRecord.Read(zdo).Phase);
            // All twenty wood left the pick-up chest during loading.
            Assert.Equal(0, pickUp.GetInventory().CountItems("Wood"));

            // Sailing is movement: the serpent is set at depot B's dock as the trip leaves it.
            state = SerpentRecord.Read(zdo);
            // Instead of sailing in real time, progress jumps to BerthEnd and the body is placed
            // at that distance along the route, found from the points and their cumulative
            // lengths.
            state.RouteProgress = state.Route.BerthEnd;
            SerpentRecord.Save(zdo, state);
            Move(serpent, SerpentTravel.At(state.Route.Points, SerpentTravel.Cumulative(state.Route.Points), state.Route.BerthEnd));
            player.transform.position = dropOff.transform.position + Vector3.up;
            // Physical runs one movement check on the placed body, after which the phase must be
            // Unloading.
            Assert.True(SerpentTravel.Physical(serpent.GetComponent<SerpentBody>(), serpent.GetComponent<MonsterAI>()));
            Assert.Equal(SerpentState.FreightStep.Unloading, SerpentRecord.Read(zdo).Phase);
            // Up to 10 s of frames for all twenty wood to reach the drop-off chest.
            for (int f = 0; f < 100 && dropOff.GetInventory().CountItems("Wood") < 20; f++) StandInLoop.RunFrame(0.1f);
            Assert.Equal(20, dropOff.GetInventory().CountItems("Wood"));
        }

        [Fact]
        public void HoldFleetCatalogueAndDeathRecovery()
        {
            // The -150 m offset keeps these depots clear of the freight test's.
            var (serpent, zdo, _, _) = Routed(new Vector3(0, 0, -150));
            Player player = Player.m_localPlayer;
            Move(serpent, serpent.transform.position);

            // The hold: open a session, put ten wood in, take four back.
            System.Guid session = System.Guid.NewGuid();
            // Every hold command carries the same session and the record's revision, read fresh
            // for each command.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Open, Session = session, Revision = SerpentRecord.Read(zdo).Revision });
            // Clears any wood left from earlier tests so the counts below start at zero.
            player.GetInventory().RemoveItem("Wood", 1000);
            ItemDrop.ItemData wood = player.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            // Put names the stack by its grid position and item signature; moving all ten leaves
            // the player with none.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Put, Session = session, Revision = SerpentRecord.Read(zdo).Revision,
                X = wood.m_gridPos.x, Y = wood.m_gridPos.y, Data = FarmWorkerInventory.Signature(wood), Amount = 10 });
            Assert.Equal(10, FarmCargo.Unpack(SerpentRecord.Read(zdo).Cargo).Sum(i => i.m_stack));
            Assert.Equal(0, player.GetInventory().CountItems("Wood"));
            // Taking four of the ten from slot 0 leaves six aboard, the amount the death cache
            // must hold later.
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Take, Session = session, Revision = SerpentRecord.Read(zdo).Revision, Index = 0, Amount = 4 });
            Assert.Equal(4, player.GetInventory().CountItems("Wood"));
            Ask(zdo, new SerpentNetwork.Command { Action = SerpentNetwork.Action.Close, Session = session, Revision = SerpentRecord.Read(zdo).Revision });

            // The fleet list and the map table's route catalogue both name this serpent.
            SerpentFleet.Instance.Ask();
            Assert.Contains(SerpentFleet.Instance.Rows, r => r.Serpent == zdo.m_uid && r.HasRoute);
            // A map table 2 m from the player is the subject the route catalogue is requested for.
            GameObject table = Build("piece_cartographytable", player.transform.position + new Vector3(2, 0, 0));
            StandInWorld.RunFrames(1);
            System.Collections.Generic.List<SerpentState> routes = null; string summary = null;
            SerpentCartography.RequestRoutes(table.GetComponent<ZNetView>().GetZDO().m_uid, (list, text) => { routes = list; summary = text; });
            // Up to 200 frames of 0.05 s, 10 s in all, for the callback to deliver its list and
            // summary.
            for (int f = 0; f < 200 && summary == null; f++) StandInLoop.RunFrame(0.05f);
            Assert.NotNull(routes);
            // Routes are matched by the Identity stored in the serpent's record.
            System.Guid identity = SerpentRecord.Read(zdo).Identity;
            Assert.Contains(routes, r => r.Identity == identity && r.Route != null);

            // Death leaves a sealed cache chest holding the six wood still aboard.
            serpent.OnDeath();
            for (int f = 0; f < 20; f++) StandInLoop.RunFrame(0.1f);
            var caches = new System.Collections.Generic.List<ZDO>();
            // Looks for recovery caches within 5 m of the body by the stable hash of the prefab
            // name, and exactly one must be found.
            Assert.Equal(FarmCensus.State.Ready, FarmCensus.CollectPrefab(serpent.transform.position, 5f, SerpentRecovery.Name.GetStableHashCode(), caches));
            ZDO cache = Assert.Single(caches);
            // The receipt must hold the six wood left after the take, and the serpent's record
            // must no longer report cargo.
            Assert.Equal(6, FarmCargo.Unpack(cache.GetByteArray(SerpentRecovery.ReceiptKey, null)).Sum(i => i.m_stack));
            Assert.False(SerpentRecord.Read(zdo).HasCargo);
        }

        // A serpent's lease on a zone generated earlier but unloaded has the server poke it in; once the lease ends
        // and no player is near, the zone unloads within a few frames instead of idling out its native ttl.
        [Fact]
        public void ALeasedZoneTheServerPokedUnloadsOnceItsLeaseEnds()
        {
            // The subject serpent sits at -300 m, while the zone to be leased lies 600 m out along
            // +z from Spot.
            ZDO subject = WeakSerpent(new Vector3(0, 0, -300)).GetComponent<ZNetView>().GetZDO();
            Player player = Player.m_localPlayer;
            Vector3 far = Spot + new Vector3(0, 0, 600);
            Vector2s zone = ZoneSystem.GetZone(far);
            player.transform.position = far;                              // a visit generates the zone
            StandInLoop.RunFrame(0.1f);
            player.transform.position = Spot + new Vector3(1, 1, -300);   // back; it unloads behind the player
            // Up to 6 s of frames for the zone to unload; the assertion then requires it to be
            // generated but not loaded, which is the case under test.
            for (int f = 0; f < 60 && ZoneSystem.instance.IsZoneLoaded(zone); f++) StandInLoop.RunFrame(0.1f);
            Assert.True(ZoneSystem.instance.IsZoneGenerated(zone) && !ZoneSystem.instance.IsZoneLoaded(zone));

            System.Guid key = System.Guid.NewGuid();
            // Acquire is repeated with the same key each frame, for up to 20 frames, until the
            // zone loads; the empty array and false are passed as they stand.
            for (int f = 0; f < 20 && !ZoneSystem.instance.IsZoneLoaded(zone); f++)
            {
                SerpentActivity.Instance.Acquire(key, subject.m_uid, far, new ZDO[0], false);
                StandInLoop.RunFrame(0.1f);
            }
            Assert.True(ZoneSystem.instance.IsZoneLoaded(zone));

            // Settling the key ends the lease, after which the zone must unload within five
            // frames.
            SerpentActivity.Instance.Settle(key);
            for (int f = 0; f < 5 && ZoneSystem.instance.IsZoneLoaded(zone); f++) StandInLoop.RunFrame(0.1f);
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
        }

        [Fact]
        public void LureBoostsSerpentSpawnsForARuneCarrier()
        {
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem(LightningRune.Name, 1, 1, 0, 0, "");
            // Three seconds of frames for the carrier flag to appear on the player's ZDO.
            for (int f = 0; f < 30; f++) StandInLoop.RunFrame(0.1f);
            Assert.True(player.m_nview.GetZDO().GetBool(SerpentLure.CarrierKey));
            // A base chance of 5 and interval of 1200 come back as 15 and 480, so the chance rises
            // and the spawn interval shortens.
            SerpentLure.Boost(5f, 1200f, out float chance, out float interval);
            Assert.Equal(15f, chance);
            Assert.Equal(480f, interval);
            // A base of 20 and 100 comes back unchanged.
            SerpentLure.Boost(20f, 100f, out chance, out interval);
            Assert.Equal(20f, chance);
            Assert.Equal(100f, interval);
        }

        [Fact]
        public void AStoredRouteReadsBackWithItsPickUpSide()
        {
            // A draft route is given pick-up side 1 and an anchor for B, stored as a state's
            // Draft, and put through Serialize and Read; both fields must survive the round trip.
            var route = SerpentRoute.Start(new Vector3(10, 30, 10), 7L, 1000L);
            route.PickUp = 1;
            route.B.Anchor = new Vector3(40, 30, 10);
            var state = new SerpentState { Identity = System.Guid.NewGuid(), Body = new ZDOID(5L, 1u), OwnerPlayer = 7L, Draft = route };
            SerpentState back = SerpentState.Read(state.Serialize());
            Assert.NotNull(back);
            Assert.Equal(1, back.Draft.PickUp);
            Assert.Equal(route.B.Anchor, back.Draft.B.Anchor);
        }

        [Fact]
        public void OnlyAWildSerpentBelowATenthOfItsHealthCanBeCaught()
        {
            // 99 of 1000 is just under a tenth and passes; exactly 100 fails, so the limit is
            // strict.
            Assert.True(SerpentNetwork.CaptureHealth(99f, 1000f));
            Assert.False(SerpentNetwork.CaptureHealth(100f, 1000f));
            // Zero health and NaN are refused as well.
            Assert.False(SerpentNetwork.CaptureHealth(0f, 1000f));
            Assert.False(SerpentNetwork.CaptureHealth(float.NaN, 1000f));
        }
    }
}
