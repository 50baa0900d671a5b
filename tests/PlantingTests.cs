using System;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Planting;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// All tests in the "plugin" collection run one after another, so tests here never overlap on
    /// the single local player or scene.
    /// </summary>
    [Collection("plugin")]
    public sealed class PlantingTests : IDisposable
    {
        private static readonly Vector3 Spot = new Vector3(3000, 40, 0);

        // Meadow ground at the spot's height, above the water, from z -30 to 630 (x 2670 to 3330).
        public PlantingTests()
        {
            // xUnit makes a new instance for each test, so this snapshot is taken per test;
            // Dispose removes only items added after it.
            kept = Player.m_localPlayer.GetInventory().GetAllItems().ToList();
            // When a heightmap already covers Spot, whether from an earlier test or otherwise,
            // none is added.
            if (Heightmap.FindHeightmap(Spot)) return;
            Heightmap map = new GameObject("PlantingMeadow").AddComponent<Heightmap>();
            // Width 165 at scale 4 gives 660 m, centred 300 m along z: z runs from 300 − 330 = −30
            // to 630, and x from 3000 − 330 to 3000 + 330.
            map.transform.position = Spot + new Vector3(0, 0, 300);
            map.m_width = 165; map.m_scale = 4f; map.m_biome = Heightmap.Biome.Meadows;
        }

        private readonly System.Collections.Generic.List<ItemDrop.ItemData> kept;
        /// <summary>
        /// Every post made by Shrine, so Dispose can find and destroy it and its linked workers.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> shrines = new System.Collections.Generic.List<GameObject>();

        // The player's own items stay; the shrines and their workers go, so no other part's test
        // finds them at work.
        public void Dispose()
        {
            Player player = Player.m_localPlayer;
            // Unequips first, so the wand or any other item a test equipped is not still held when
            // it is removed.
            player.UnequipAllItems();
            // ToList copies the list before removing, so the inventory is not changed while it is
            // being enumerated.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Except(kept).ToList()) player.GetInventory().RemoveItem(item);
            // Unity's bool conversion skips posts that are already destroyed.
            foreach (GameObject post in shrines.Where(p => p))
            {
                ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
                // A worker belongs to this post when WorkerContext.Linked ties its ZDO to the
                // post's ZDO; ToList takes a snapshot before anything is destroyed.
                foreach (FarmSpirit worker in FarmSpirit.Loaded.Where(w => w && WorkerContext.Linked(zdo, w.View.GetZDO())).ToList()) ZNetScene.instance.Destroy(worker.gameObject);
                ZNetScene.instance.Destroy(post);
            }
            // Two frames let the destroys take effect before the next test starts.
            StandInWorld.RunFrames(2);
        }

        // A shrine at the spot plus offset, with the player beside it.
        private GameObject Shrine(string prefab, Vector3 offset)
        {
            // The player stands 2 m along x from the post, so the use calls in Summon and Link
            // come from beside it.
            Player.m_localPlayer.transform.position = Spot + offset + new Vector3(2, 0, 0);
            GameObject post = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Spot + offset, Quaternion.identity);
            shrines.Add(post);
            // Runs three frames before returning, so the new post has settled in the scene before
            // a test uses it.
            StandInWorld.RunFrames(3);
            return post;
        }

        /// <summary>
        /// Adds one stone, uses it on the post and runs five frames; the post's Target connection
        /// then names the summoned spirit's ZDO, which can be null when no summon happened, as the
        /// callers check.
        /// </summary>
        private static ZDO Summon(GameObject post, string stone)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player.GetInventory().AddItem(stone, 1, 1, 0, 0, "");
            Assert.True(post.GetComponent<FarmPost>().UseItem(player, item));
            StandInWorld.RunFrames(5);
            return ZDOMan.instance.GetZDO(post.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
        }

        // Links chests to a shrine's workers with the wand: the shrine first, then each chest.
        private static void Link(GameObject post, params Container[] chests)
        {
            Player player = Player.m_localPlayer;
            // A wand is added and equipped only when the right hand does not already hold one, so
            // repeated Link calls reuse it.
            if (!FarmCommandWand.IsWand(player.GetRightItem()))
                player.EquipItem(player.GetInventory().AddItem(FarmCommandWand.PrefabName, 1, 1, 0, 0, ""));
            // Order matters: using the wand on the post first selects it, and then each chest used
            // is linked to it.
            Assert.True(post.GetComponent<FarmPost>().UseItem(player, player.GetRightItem()));
            foreach (Container chest in chests)
            {
                Assert.True(chest.UseItem(player, player.GetRightItem()));
                StandInWorld.RunFrames(5);
            }
            // Ends the wand's linking sequence after the last chest.
            FarmCommandWand.Clear();
        }

        // The work pulse runs until done; walking is not simulated, so each worker is set where
        // its travel leads. Every 50th frame jumps a minute ahead for growth.
        private static void Work(GameObject post, Func<bool> done, Action<FarmHarvestState> watch = null)
        {
            ZDO postZdo = post.GetComponent<ZNetView>().GetZDO();
            // The worker set is fixed here; workers that appear later are not moved by this loop.
            FarmSpirit[] workers = FarmSpirit.Loaded.Where(w => w && WorkerContext.Linked(postZdo, w.View.GetZDO())).ToArray();
            Assert.NotEmpty(workers);
            // At most 3000 iterations, with done checked before each one; if it never turns true
            // the loop just ends and the caller's assertions report the failure.
            for (int i = 0; i < 3000 && !done(); i++)
            {
                foreach (FarmSpirit worker in workers)
                {
                    // A worker with no readable recovery state is skipped for this frame.
                    FarmHarvestState state = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(worker));
                    if (state == null) continue;
                    watch?.Invoke(state);
                    // When there is no travel target, the worker stays where it is; both the
                    // transform and the ZDO are moved so that local and networked positions agree.
                    if (PlantWork.TryTravelTarget(state, post.GetComponent<FarmPost>(), out Vector3 target, out _))
                    {
                        worker.transform.position = target;
                        worker.View.GetZDO().SetPosition(target);
                    }
                }
                // 49 frames in 50 advance 0.25 s and the 50th advances 60 s, so the full 3000
                // iterations simulate 60 × 60 + 2940 × 0.25 = 4335 s.
                StandInLoop.RunFrame(i % 50 == 49 ? 60f : 0.25f);
            }
        }

        [Fact]
        public void StoneOnAShrineSummonsASeedsower()
        {
            // Checks that the four prefabs and the tree offering are registered before anything is
            // spawned.
            foreach (string name in new[] { "Fenvelor_PlantingPost", "Fenvelor_TreePost", "Fenvelor_PlantSpirit", "Fenvelor_TreeSpirit" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("Fenvelor_TreeOffering"));

            GameObject post = Shrine("Fenvelor_PlantingPost", Vector3.zero);
            string stone = ObjectDB.instance.GetItemPrefab("Fenvelor_PlantOffering").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int stones = Player.m_localPlayer.GetInventory().CountItems(stone);
            // Summon adds one stone before using it, so if there were n stones before, there are n
            // + 1 after the add and back to n once the offering is consumed, which the last
            // assertion checks.
            ZDO spirit = Summon(post, "Fenvelor_PlantOffering");

            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Assert.True(FarmSpiritNetwork.ReadSlot(zdo, out FarmSpiritState slot, 0));
            Assert.Equal(FarmSpiritState.Stage.Summoned, slot.Status);
            Assert.NotNull(spirit);
            // ZDOs store the stable hash of the prefab name, so the spirit's kind is checked by
            // hashing the expected name.
            Assert.Equal("Fenvelor_PlantSpirit".GetStableHashCode(), spirit.GetPrefab());
            // The spirit's token is the slot's request Guid in "N" form, which is 32 hex digits
            // with no hyphens.
            Assert.Equal(slot.Request.ToString("N"), spirit.GetString("fenvelor.spirit.token", ""));
            Assert.Equal(stones, Player.m_localPlayer.GetInventory().CountItems(stone));
        }

        [Fact]
        public void SettingsSaveThroughTheNetworkToThePost()
        {
            GameObject post = Shrine("Fenvelor_PlantingPost", new Vector3(0, 0, 100));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // A carrot 4 m from the post, so the panel's count below includes it.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"), post.transform.position + new Vector3(0, 0, 4), Quaternion.identity);

            // The open window's refresh shows the crops planted in its area.
            Assert.True(post.GetComponent<FarmPost>().Interact(Player.m_localPlayer, false, false));
            // A 0.6 s frame is enough time for the open window to refresh.
            StandInLoop.RunFrame(0.6f);
            Assert.Contains(GUIManager.CustomGUIFront.GetComponentInChildren<CropSettingsPanel>(true).GetComponentsInChildren<Text>(true), t => t.text.StartsWith("Carrot: 1 planted"));

            PlantingSettings current = post.GetComponent<PlantingPost>().ReadSettings();
            // The draft carries the current revision, which is what lets the first save through
            // and makes the second one stale.
            var draft = new PlantingSettings(current.Revision, 15f, 15f, new[] { 1, 2, 3, 4 }, new[] { 1, 1, 1, 0 }, Guid.Empty);
            Guid request = Guid.NewGuid();
            Assert.Equal(PlantingSettingsNetwork.Outcome.Saved, Save(zdo, request, draft));
            Assert.True(PlantingSettings.TryDeserialize(zdo.GetByteArray(PlantingSettings.Key), out PlantingSettings saved));
            // A successful save stores the revision plus one and records the request Guid that
            // made it.
            Assert.Equal(current.Revision + 1, saved.Revision);
            Assert.Equal(request, saved.LastRequest);
            Assert.True(saved.SameValues(draft));

            // The same draft saved again is stale: a conflict that leaves the stored settings.
            Assert.Equal(PlantingSettingsNetwork.Outcome.Conflict, Save(zdo, Guid.NewGuid(), draft));
            Assert.True(PlantingSettings.TryDeserialize(zdo.GetByteArray(PlantingSettings.Key), out PlantingSettings kept));
            // The conflict left the stored revision where the first save put it.
            Assert.Equal(saved.Revision, kept.Revision);
        }

        /// <summary>
        /// Returns the outcome reported for this request, or null when no Completed event for it
        /// arrived within three frames.
        /// </summary>
        private static PlantingSettingsNetwork.Outcome? Save(ZDO post, Guid request, PlantingSettings draft)
        {
            PlantingSettingsNetwork.Outcome? outcome = null;
            // Events for other requests are ignored by matching the request Guid.
            Action<Guid, ZDOID, PlantingSettingsNetwork.Outcome, PlantingSettings> done = (r, p, o, s) => { if (r == request) outcome = o; };
            PlantingSettingsNetwork.Instance.Completed += done;
            try
            {
                Assert.True(PlantingSettingsNetwork.Instance.Submit(post.m_uid, request, draft));
                StandInWorld.RunFrames(3);
            }
            finally { PlantingSettingsNetwork.Instance.Completed -= done; }
            return outcome;
        }

        [Fact]
        public void SaplingsGrowFasterInsideAShrinesAreaAndShowHowMature()
        {
            GameObject post = Shrine("Fenvelor_TreePost", new Vector3(0, 0, 200));
            Assert.NotNull(Summon(post, "Fenvelor_TreeOffering"));
            GameObject sapling = ZNetScene.instance.GetPrefab("Beech_Sapling");
            Plant inside = UnityEngine.Object.Instantiate(sapling, Spot + new Vector3(4, 0, 200), Quaternion.identity).GetComponent<Plant>();
            // The outside sapling is 100 m from the post at z 200.
            Plant outside = UnityEngine.Object.Instantiate(sapling, Spot + new Vector3(0, 0, 300), Quaternion.identity).GetComponent<Plant>();
            // A grow time of 100000 s keeps both plants from finishing during the 30 s run, so
            // their ages can be compared.
            foreach (Plant plant in new[] { inside, outside }) plant.m_growTime = plant.m_growTimeMax = 100000f;
            // Thirty frames of 1 s each.
            for (int i = 0; i < 30; i++) StandInLoop.RunFrame(1f);

            // Inside the shrine's area the sapling gains more than 5 s of extra age over the 30 s.
            Assert.True(inside.TimeSincePlanted() > outside.TimeSincePlanted() + 5);
            Assert.Contains("% mature", inside.GetHoverText());
        }

        [Fact]
        public void AReservedTreeIsFelledAndCutIntoCargoAndTakesNoOtherDamage()
        {
            GameObject tree = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), Spot + new Vector3(0, 0, 400), Quaternion.identity);
            StandInWorld.RunFrames(1);
            Assert.True(PlantTreeWork.CanHarvest(tree));
            // Each serialize callback overwrites the journal, so it always holds the job's latest
            // saved state.
            byte[] journal = null;
            PlantTreeWork.Job job = PlantTreeWork.Begin(tree, Guid.NewGuid(), tree.transform.position + new Vector3(2, 0, 0), j => journal = j.Serialize());
            Assert.NotNull(job);
            Assert.True(PlantTreePatches.Reserved(tree));
            Assert.False(PlantTreeWork.CanHarvest(tree));

            // A player's axe does nothing to a tree a Grovetender holds.
            tree.GetComponent<TreeBase>().Damage(new HitData { m_damage = { m_chop = 1000f } });
            Assert.True(tree);
            // The health read falls back to 1 when nothing is stored, so 1 after a 1000-point chop
            // shows the hit did no damage.
            Assert.Equal(1f, tree.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 1f));

            // The trunk falls: it is removed, its log is queued and its wood is carried.
            Assert.True(PlantTreeWork.Advance(job, j => journal = j.Serialize(), _ => true), job.Reason);
            StandInWorld.RunFrames(1);
            Assert.False(tree);
            Assert.Equal(PlantTreeWork.Stage.Removed, job.Sections[0].Phase);
            // After the trunk falls there are two sections: the removed trunk and its queued log.
            Assert.Equal(2, job.Sections.Count);
            // The trunk's cargo holds exactly one Wood.
            Assert.Equal(1, FarmCargo.Unpack(job.PendingCargo).Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Assert.NotNull(PlantTreeWork.Job.Read(journal));

            // Until the cargo is acknowledged the log waits; then it is cut too.
            Assert.False(PlantTreeWork.Advance(job, j => journal = j.Serialize(), _ => true));
            Assert.True(PlantTreeWork.AcknowledgeCargo(job, job.CargoReceipt));
            Assert.True(PlantTreeWork.Advance(job, j => journal = j.Serialize(), _ => true), job.Reason);
            Assert.Equal(PlantTreeWork.Stage.Removed, job.Sections[1].Phase);
            Assert.True(PlantTreeWork.AcknowledgeCargo(job, job.CargoReceipt));
            Assert.True(job.Complete);
        }

        [Fact]
        public void GrovetendersFellATreeCarryItsWoodAndPlantASapling()
        {
            GameObject post = Shrine("Fenvelor_TreePost", new Vector3(0, 0, 500));
            Assert.NotNull(Summon(post, "Fenvelor_TreeOffering"));
            StandInWorld.RunFrames(5);
            Container chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), post.transform.position + new Vector3(3, 0, 0), Quaternion.identity).GetComponent<Container>();
            // Three seeds, so a count below 3 later shows that one was taken to plant.
            chest.GetInventory().AddItem("BeechSeeds", 3, 1, 0, 0, "");
            GameObject tree = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), post.transform.position + new Vector3(8, 0, 6), Quaternion.identity);

            Link(post, chest);
            // Done when the tree is gone, at least 2 Wood are in the chest and a seed has been
            // taken.
            Work(post, () => !tree && chest.GetInventory().CountItems("Wood") >= 2 && chest.GetInventory().CountItems("BeechSeeds") < 3);
            Assert.False(tree);
            Assert.Equal(2, chest.GetInventory().CountItems("Wood"));
            // The sapling planted in its place may already have grown.
            var planted = new System.Collections.Generic.List<ZDO>();
            // Counts saplings and grown beeches within 25 m, because the sapling may have grown
            // into a tree.
            Assert.Equal(FarmCensus.State.Ready, FarmCensus.CollectWhere(post.transform.position, 25f, h => h == "Beech_Sapling".GetStableHashCode() || h == "Beech1".GetStableHashCode(), planted));
            Assert.NotEmpty(planted);
        }

        [Fact]
        public void SeedsowersPlantFromTheStarterChestHarvestAndDeposit()
        {
            GameObject post = Shrine("Fenvelor_PlantingPost", new Vector3(0, 0, 600));
            Assert.NotNull(Summon(post, "Fenvelor_PlantOffering"));
            StandInWorld.RunFrames(5);
            Vector3 at = post.transform.position;
            Container starter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + new Vector3(3, 0, 0), Quaternion.identity).GetComponent<Container>();
            Container harvest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + new Vector3(-3, 0, 0), Quaternion.identity).GetComponent<Container>();
            starter.GetInventory().AddItem("CarrotSeeds", 10, 1, 0, 0, "");
            starter.GetInventory().AddItem("Raspberry", 2, 1, 0, 0, "");
            // The ground's terrain compiler (as wide as its tile) with a patch painted as the player's cultivator paints it; the tile is rebuilt from it.
            Heightmap map = Heightmap.FindHeightmap(at);
            var ground = new GameObject("_TerrainCompiler");
            // The object stays inactive while TerrainComp is added and sized, so Unity runs the
            // component's Awake only on activation, after width, size and position are set.
            ground.SetActive(false);
            TerrainComp comp = ground.AddComponent<TerrainComp>();
            // Size is 165 × 4 = 660 m, the same as the tile.
            comp.m_width = map.m_width; comp.m_size = map.m_width * map.m_scale;
            ground.transform.position = map.transform.position;
            ground.SetActive(true);
            Vector3 patch = at + new Vector3(0, 0, 5);
            // The paint mask holds one entry per vertex in rows of width + 1 = 166, so entry i is
            // vertex (i % 166, i / 166); every vertex within 3 m of the patch is marked
            // cultivated.
            for (int i = 0; i < comp.m_paintMask.Length; i++)
                if (Vector3.Distance(map.VertexMaskToWorld(i % (map.m_width + 1), i / (map.m_width + 1)), patch) <= 3f)
                {
                    comp.m_modifiedPaint[i] = true;
                    comp.m_paintMask[i] = Heightmap.m_paintMaskCultivated;
                }
            // Rebuilds the tile, so its paint now comes from the compiler.
            map.Poke(0f, false);

            Link(post, starter, harvest);

            // Carrots open with the world's progression; that gate is held open here.
            Func<string, bool> gate = PlantMix.FamilyOpen;
            PlantMix.FamilyOpen = _ => true;
            try
            {
                // Seeds carried after carrots were picked came from seed carrots grown from them.
                bool picked = false, seedCycle = false;
                Work(post, () => seedCycle && harvest.GetInventory().CountItems("Carrot") > 0 && Berries(at).Any(), state =>
                {
                    var cargo = FarmCargo.Unpack(state.Cargo);
                    // seedCycle is updated before picked, so seeds carried in the same cargo as
                    // the first carrots do not count.
                    seedCycle |= picked && cargo.Any(x => x.m_dropPrefab.name == "CarrotSeeds");
                    picked |= cargo.Any(x => x.m_dropPrefab.name == "Carrot");
                });
                Assert.True(seedCycle);
            }
            finally { PlantMix.FamilyOpen = gate; }
            Assert.True(starter.GetInventory().CountItems("CarrotSeeds") < 10);
            Assert.True(harvest.GetInventory().CountItems("Carrot") > 0);
            // A berry seedling went into the cultivated patch only: the tile answers for the vertex nearest a
            // spot (4 m apart here), so each seedling's nearest vertex must be one painted above.
            Vector3 corner = map.VertexMaskToWorld(0, 0);
            // Rounding the offset from corner over 4 m gives the nearest vertex; a seedling 9 m
            // along x from the corner gives 9 / 4 = 2.25, which rounds to column 2.
            Assert.All(Berries(at), z => Assert.True(Vector3.Distance(map.VertexMaskToWorld(
                Mathf.RoundToInt((z.GetPosition().x - corner.x) / map.m_scale), Mathf.RoundToInt((z.GetPosition().z - corner.z) / map.m_scale)), patch) <= 3f));
            Assert.NotEmpty(Berries(at));
        }

        // The raspberry seedlings (or the bushes they grew into) around a spot.
        private static System.Collections.Generic.List<ZDO> Berries(Vector3 at)
        {
            var found = new System.Collections.Generic.List<ZDO>();
            // Counts seedlings and bushes within 20 m of the spot.
            FarmCensus.CollectWhere(at, 20f, h => h == "Fenvelor_RaspberrySeedling".GetStableHashCode() || h == "Fenvelor_RaspberryBush".GetStableHashCode(), found);
            return found;
        }

        [Fact]
        public void APlantAWorkerIsPickingCannotBePickedByAPlayer()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Pickable_Carrot");
            Pickable held = UnityEngine.Object.Instantiate(prefab, Spot + new Vector3(10, 0, 300), Quaternion.identity).GetComponent<Pickable>();
            Pickable free = UnityEngine.Object.Instantiate(prefab, Spot + new Vector3(12, 0, 300), Quaternion.identity).GetComponent<Pickable>();
            // The worker's hold lasts until 30 s of game time from now, in ticks.
            long until = ZNet.instance.GetTime().AddSeconds(30).Ticks;
            Assert.True(WorkerResources.TryAcquire(held.GetComponent<ZNetView>().GetZDO(), Guid.NewGuid(), Guid.NewGuid(), until, true));

            // Both carrots are picked the same way, so only the hold separates them.
            held.Interact(Player.m_localPlayer, false, false);
            free.Interact(Player.m_localPlayer, false, false);
            Assert.False(held.GetPicked());
            Assert.True(free.GetPicked());
        }

        [Fact]
        public void SettingsRulesRefuseBadValuesAndApplyARequestOnce()
        {
            PlantingSettings stored = new PlantingSettings(4, 20f, 8f);
            Assert.True(stored.IsValid());
            // Each invalid case differs from valid settings in its values, and IsValid refuses all
            // three.
            Assert.False(new PlantingSettings(0, 4f, 0f).IsValid());
            Assert.False(new PlantingSettings(0, 20f, 21f).IsValid());
            Assert.False(new PlantingSettings(0, 20f, 8f, new[] { 0, 2, 2, 2 }, new[] { 0, 1, 1, 1 }, Guid.Empty).IsValid());

            Guid request = Guid.NewGuid();
            var draft = new PlantingSettings(4, 30f, 10f);
            Assert.True(PlantingSettings.TryApply(stored, draft, request, out PlantingSettings updated));
            // Applying to revision 4 yields revision 5.
            Assert.Equal(5, updated.Revision);
            // The same request again is reported applied (a stale draft's refusal is SettingsSaveThroughTheNetworkToThePost's).
            Assert.True(PlantingSettings.TryApply(updated, draft, request, out _));

            Assert.True(PlantingSettings.TryDeserialize(updated.Serialize(), out PlantingSettings back));
            Assert.True(back.SameValues(updated));
            // Settings cut to their first 40 bytes fail to deserialize.
            Assert.False(PlantingSettings.TryDeserialize(updated.Serialize().Take(40).ToArray(), out _));
        }

        [Fact]
        public void MaturityAndGrowthRates()
        {
            // 50 of 120 is 41.7%, reported as 41; 500 of 120 gives 99; a total of 0 gives 0.
            Assert.Equal(41, PlantMaturity.Percent(50, 120));
            Assert.Equal(99, PlantMaturity.Percent(500, 120));
            Assert.Equal(0, PlantMaturity.Percent(5, 0));
            Assert.Equal("Carrot (41% mature)\nUse", PlantMaturity.Annotate("Carrot\nUse", 41, false));
            Assert.Equal(0f, PlantGrowth.BonusAtRate(1f, 1f, 4f));
            // A rate of 1 gives no bonus, and a rate of 1.5 gives 0.5.
            Assert.Equal(0.5f, PlantGrowth.BonusAtRate(1f, 1.5f, 4f));
        }
    }
}
