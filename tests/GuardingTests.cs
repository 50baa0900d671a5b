/*
 * Exercises the Hearthguard shrine feature inside a running game scene. It covers fitting weapons,
 * ammo and keys, summoning guards, linking chests, delivery, fighting, spawners, loot pickup,
 * retirement and upgrades. Helpers build the state in steps: Post places a shrine, Give fills the
 * local player's inventory, UseOn and Click act on a target from one metre away, and Ask,
 * AskRecord and local Send functions push commands through the network classes. After each action
 * StandInWorld.RunFrames lets the plug-in's updates and requests settle before anything is
 * asserted. Shrines are placed at distinct z offsets from Spot, mostly hundreds of metres apart,
 * so their radii and records stay separate.
 */
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Guarding;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// Every test here drives the one local player, scene and world, so the class is put in the
    /// "plugin" collection, which keeps xUnit from running it in parallel with other classes in
    /// that collection.
    /// </summary>
    [Collection("plugin")]
    public sealed class GuardingTests
    {
        // Above the stand-in's sea level (30), where the Hearthguards fly as they would over land.
        static readonly Vector3 Spot = new Vector3(4000, 31, 0);

        /// <summary>
        /// Places a Hearthguard shrine and returns it once ten frames have passed, so its
        /// components have started and its ZDO can be read by the caller.
        /// </summary>
        internal static GameObject Post(Vector3 at)
        {
            GameObject post = Object.Instantiate(ZNetScene.instance.GetPrefab(GuardRegistration.PostName), at, Quaternion.identity);
            StandInWorld.RunFrames(10);
            return post;
        }

        /// <summary>
        /// Adds the items to the local player's inventory and returns the last stack whose drop
        /// prefab has that name. If the game merges the items into an existing stack, that stack is
        /// the one returned, so callers should not assume the item holds exactly the given amount.
        /// </summary>
        internal static ItemDrop.ItemData Give(string prefab, int amount)
        {
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem(prefab, amount, 1, 0, player.GetPlayerID(), "");
            return player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        }

        // The game's transform sync writes the player's position to its ZDO.
        internal static void MoveTo(Vector3 at)
        {
            Player.m_localPlayer.transform.position = at;
            // The ZDO position is set as well as the transform, so distance checks that read the
            // record see the player at the new spot straight away.
            Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().SetPosition(at);
        }

        /// <summary>
        /// Stands the player one metre along x from the target and makes it the hovered object, so
        /// UseItem applies the item to that target; twenty frames then let the request round-trip.
        /// </summary>
        internal static void UseOn(GameObject target, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            MoveTo(target.transform.position + new Vector3(1, 0, 0));
            player.m_hovering = target;
            player.UseItem(null, item, false);
            StandInWorld.RunFrames(20);
        }

        // A shrine at the spot plus z, with one Hearthguard summoned; its record comes back.
        internal static ZDO Summoned(float z, out GameObject post)
        {
            // The z offset keeps each caller's shrine apart from the others; one offering item is
            // used on it to summon a guard.
            post = Post(Spot + new Vector3(0, 0, z));
            UseOn(post, Give(GuardRegistration.OfferingName, 1));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // A fresh shrine has only vacant slots, so the first non-vacant slot is the one the
            // offering just filled.
            return GuardRecord.Slots(zdo).First(r => GuardRecord.Peek(r).Phase != GuardState.Step.Vacant);
        }

        /// <summary>
        /// Sends a shrine-level command tagged with the shrine's current settings revision and
        /// Index -1, asserts that the request was accepted, and waits twenty frames for the result.
        /// </summary>
        internal static GuardNetwork.Command Ask(GuardNetwork.Action action, ZDO subject)
        {
            var command = new GuardNetwork.Command { Action = action, Subject = subject.m_uid, Revision = GuardPost.SettingsRevision(subject), Index = -1 };
            Assert.True(GuardNetwork.Instance.Request(command));
            StandInWorld.RunFrames(20);
            return command;
        }

        // The shrine panel's Work switch.
        internal static void WorkOn(GameObject post)
        {
            // Source = true on the hauler network's WorkSwitch turns Work on; the assert confirms
            // that the shrine really switched.
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Hauling.HaulerNetwork.Instance.Request(new Hauling.HaulerNetwork.Command
                { Action = Hauling.HaulerNetwork.Action.WorkSwitch, Subject = zdo.m_uid, Revision = PostWork.Revision(zdo), Source = true });
            StandInWorld.RunFrames(20);
            Assert.True(PostWork.Enabled(zdo));
        }

        /// <summary>
        /// Places a wooden chest two metres from the shrine and links it with a Link command at the
        /// current settings revision. The Single assert means callers rely on this being the
        /// shrine's only linked chest.
        /// </summary>
        internal static GameObject LinkedChest(GameObject post)
        {
            GameObject chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), post.transform.position + new Vector3(2, 0, 0), Quaternion.identity);
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            var link = new GuardNetwork.Command { Action = GuardNetwork.Action.Link, Subject = zdo.m_uid, Target = chest.GetComponent<ZNetView>().GetZDO().m_uid,
                Revision = GuardPost.SettingsRevision(zdo), Index = -1 };
            Assert.True(GuardNetwork.Instance.Request(link));
            StandInWorld.RunFrames(20);
            Assert.Single(GuardOutputs.Of(zdo).Chests);
            return chest;
        }

        [Fact]
        public void ShrineFitsAndReturnsAWeaponSetsItsRadiusAndLinksAChest()
        {
            // Offset 500 keeps this shrine away from the ones summoned in other tests.
            GameObject post = Post(Spot + new Vector3(0, 0, 500));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Counts are taken before anything is given, so the later checks compare against them
            // (swords + 1, keys + 1) whatever the shared inventory already held.
            int swords = inventory.CountItems("SwordBronze"), keys = inventory.CountItems("CryptKey");
            ItemDrop.ItemData sword = Give("SwordBronze", 1);
            UseOn(post, sword);
            Assert.Equal("SwordBronze", GuardPost.ReadWeapon(zdo).m_dropPrefab.name);
            Assert.False(Player.m_localPlayer.GetInventory().ContainsItem(sword));
            // With a weapon fitted, the remaining setup gap is the missing chest link.
            Assert.Equal("Link a chest with the command wand", GuardPost.SetupGap(zdo));
            ItemDrop.ItemData axe = Give("AxeBronze", 1);
            UseOn(post, axe);
            // A second weapon is refused while one is fitted; the axe stays in the inventory and
            // the refusal appears as the player's latest message.
            Assert.Equal("A weapon is already fitted. Take it back with the red cross in the shrine's window first.", Player.m_localPlayer.m_messages.Last().Value);
            Assert.True(Player.m_localPlayer.GetInventory().ContainsItem(axe));

            // Radius is a settings command, so it carries the current settings revision; Amount 30
            // becomes the shrine's radius.
            var radius = new GuardNetwork.Command { Action = GuardNetwork.Action.Radius, Subject = zdo.m_uid, Revision = GuardPost.SettingsRevision(zdo), Amount = 30 };
            Assert.True(GuardNetwork.Instance.Request(radius));
            StandInWorld.RunFrames(20);
            Assert.Equal(30f, GuardPost.Radius(zdo));

            LinkedChest(post);
            // With both a weapon and a chest, SetupGap returns null, meaning nothing is missing.
            Assert.Null(GuardPost.SetupGap(zdo));

            // Interact returns true and opens the shrine panel, which is closed again so later
            // steps start without it.
            Assert.True(post.GetComponent<GuardPost>().Interact(Player.m_localPlayer, false, false));
            StandInWorld.RunFrames(5);
            Assert.True(GuardPanel.Visible);
            GuardPanel.Close();

            // A CryptKey used on the shrine is stored as its dungeon key; ReturnKey clears it and
            // puts exactly one key back compared with the starting count.
            UseOn(post, Give("CryptKey", 1));
            Assert.NotNull(Mining.DungeonKey.Read(zdo));
            Ask(GuardNetwork.Action.ReturnKey, zdo);
            Assert.Null(Mining.DungeonKey.Read(zdo));
            Assert.Equal(keys + 1, inventory.CountItems("CryptKey"));

            // ReturnWeapon empties the weapon slot and gives the fitted sword back to the player.
            Ask(GuardNetwork.Action.ReturnWeapon, zdo);
            Assert.Null(GuardPost.ReadWeapon(zdo));
            Assert.Equal(swords + 1, inventory.CountItems("SwordBronze"));
        }

        // Opens the shrine's window and presses one of its red crosses (keyCross, weaponCross or ammoCross).
        static void Cross(GameObject post, string which)
        {
            MoveTo(post.transform.position + new Vector3(1, 0, 0));
            Assert.True(post.GetComponent<GuardPost>().Interact(Player.m_localPlayer, false, false));
            StandInWorld.RunFrames(5);
            // The panel is searched with inactive children included, and the cross button is read
            // from its private field by name through reflection.
            GuardPanel panel = GUIManager.CustomGUIFront.GetComponentInChildren<GuardPanel>(true);
            var cross = (UnityEngine.UI.Button)typeof(GuardPanel).GetField(which, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(panel);
            // The click is made only on a cross that is shown and interactable, so a hidden or
            // disabled cross fails the test instead of being pressed silently.
            Assert.True(cross.isActiveAndEnabled && cross.interactable);
            cross.onClick.Invoke();
            StandInWorld.RunFrames(20);
        }

        [Fact]
        public void ArrowsFitOnlyAfterABowAndComeBack()
        {
            // Offset 700 keeps this shrine apart from the others.
            GameObject post = Post(Spot + new Vector3(0, 0, 700));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Arrows come before any bow, so they are refused: no ammo is stored, the message says
            // why, and the twenty arrows stay in the inventory.
            UseOn(post, Give("ArrowWood", 20));
            Assert.Null(GuardPost.ReadAmmo(zdo));
            Assert.Equal("Fit a bow or a crossbow first. Arrows and bolts go in after it.", Player.m_localPlayer.m_messages.Last().Value);
            UseOn(post, Give("Bow", 1));
            // The arrow count is taken once the bow is fitted, so it is the baseline the ammo
            // cross must restore.
            int arrows = inventory.CountItems("ArrowWood");
            UseOn(post, inventory.GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == "ArrowWood"));
            Assert.Equal("ArrowWood", GuardPost.ReadAmmo(zdo).m_dropPrefab.name);
            // Fitting takes arrows out of the inventory; the test checks only that the count
            // dropped, not by how much.
            Assert.True(inventory.CountItems("ArrowWood") < arrows);
            Assert.Null(GuardPost.AmmoGap(zdo));
            UseOn(post, Give("CryptKey", 1));
            // The key cross clears the stored key; the key given just before is removed again in
            // the cleanup below.
            Cross(post, "keyCross");
            Assert.Null(Mining.DungeonKey.Read(zdo));
            // The reply, said mid-screen, closes the plug-in's windows; the arrows come back through the window opened again.
            Assert.False(GuardPanel.Visible);
            Cross(post, "ammoCross");
            Assert.Null(GuardPost.ReadAmmo(zdo));
            // Returning the ammo brings the count back to what it was before the arrows went in.
            Assert.Equal(arrows, inventory.CountItems("ArrowWood"));
            // Cleanup: the weapon comes back and the arrows, bow and key are removed from the
            // shared player's inventory so later tests don't see them.
            Ask(GuardNetwork.Action.ReturnWeapon, zdo);
            inventory.RemoveItem("ArrowWood", inventory.CountItems("ArrowWood"));
            inventory.RemoveItem("Bow", inventory.CountItems("Bow"));
            inventory.RemoveItem("CryptKey", 1);
        }

        [Fact]
        public void GuardDeliversItsCargoToTheLinkedChestAndHealsWhenDown()
        {
            // Work is switched on only after the shrine has a guard, a linked chest and a weapon.
            ZDO record = Summoned(1000, out GameObject post);
            GameObject chest = LinkedChest(post);
            UseOn(post, Give("SwordBronze", 1));
            WorkOn(post);
            GuardState s = GuardRecord.Read(record);
            // A boar trophy is cloned from its prefab and given its drop prefab, then packed as
            // the guard's cargo.
            ItemDrop.ItemData loot = ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>().m_itemData.Clone();
            loot.m_dropPrefab = ObjectDB.instance.GetItemPrefab("TrophyBoar");
            s.Cargo = Farming.FarmCargo.Pack(new[] { loot });
            // RetryAt is cleared so no wait holds the guard back when the edited state is saved.
            s.RetryAt = 0;
            GuardRecord.Save(record, s);
            StandInWorld.RunFrames(60);
            s = GuardRecord.Read(record);
            // Within sixty frames the guard must hand the whole cargo to the chest and go back to
            // Idle; the state's Status is shown if it fails.
            Assert.True(Farming.FarmCargo.Empty(s.Cargo), s.Status);
            Assert.Equal(GuardState.Step.Idle, s.Phase);
            Assert.Equal(1, chest.GetComponent<Container>().GetInventory().CountItems("TrophyBoar"));

            ZDO worker = GuardRecord.Worker(record, s);
            // Lowering the worker's health and putting the state in Down with DownUntil already
            // past checks recovery: after thirty frames the guard is Idle again at full health.
            worker.Set(ZDOVars.s_health, 10f);
            s.Phase = GuardState.Step.Down;
            s.DownUntil = GuardNetwork.Now - 1;
            s.RetryAt = 0;
            GuardRecord.Save(record, s);
            StandInWorld.RunFrames(30);
            Assert.Equal(GuardState.Step.Idle, GuardRecord.Read(record).Phase);
            Assert.Equal(worker.GetFloat(ZDOVars.s_maxHealth, 0f), worker.GetFloat(ZDOVars.s_health, 0f));
        }

        [Fact]
        public void ShrineRegistersAndAnOfferingSummonsAHearthguard()
        {
            // Each of the four registered prefab names, each attachment prefab and the offering
            // item must exist before any shrine is used.
            foreach (string name in new[] { GuardRegistration.PostName, GuardRegistration.SpiritName, GuardRegistration.RecordName, GuardRegistration.SpawnerName })
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            foreach (string name in GuardAttachment.Prefabs) Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(GuardRegistration.OfferingName));

            GameObject post = Post(Spot);
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // A new shrine starts with four slots, all vacant.
            Assert.Equal(4, GuardRecord.Slots(zdo).Count(r => GuardRecord.Peek(r)?.Phase == GuardState.Step.Vacant));

            // Two offerings are given, so after one is used at least one is still there to count.
            // Counting goes by the shared item name because the stack may merge with others.
            ItemDrop.ItemData offering = Give(GuardRegistration.OfferingName, 2);
            int stones = Player.m_localPlayer.GetInventory().CountItems(offering.m_shared.m_name);
            UseOn(post, offering);
            ZDO record = GuardRecord.Slots(zdo).First(r => GuardRecord.Peek(r).Phase != GuardState.Step.Vacant);
            // Summoning leaves the slot Idle with a worker attached, and exactly one offering is
            // used up.
            Assert.Equal(GuardState.Step.Idle, GuardRecord.Peek(record).Phase);
            Assert.NotNull(GuardRecord.Worker(record, GuardRecord.Peek(record)));
            Assert.Equal(stones - 1, Player.m_localPlayer.GetInventory().CountItems(offering.m_shared.m_name));
        }

        // A summoned Hearthguard at a shrine with a sword, a linked chest and Work on.
        static ZDO Working(float z, out GameObject post, out GameObject chest)
        {
            // Working builds on Summoned: it links a chest, fits a bronze sword and switches Work
            // on, which is the setup the guard-behaviour tests need.
            ZDO record = Summoned(z, out post);
            chest = LinkedChest(post);
            UseOn(post, Give("SwordBronze", 1));
            WorkOn(post);
            return record;
        }

        /// <summary>
        /// Record-level commands are addressed by the record's id together with its current worker
        /// token, not by a settings revision. The player is moved next to the shrine first.
        /// </summary>
        static GuardNetwork.Command AskRecord(GuardNetwork.Action action, ZDO record, GameObject post)
        {
            MoveTo(post.transform.position + new Vector3(1, 0, 0));
            var command = new GuardNetwork.Command { Action = action, Subject = record.m_uid, WorkerToken = GuardRecord.Read(record).Worker };
            Assert.True(GuardNetwork.Instance.Request(command));
            StandInWorld.RunFrames(20);
            return command;
        }

        [Fact]
        public void HearthguardFollowsThePlayerAndIsSentHome()
        {
            ZDO record = Working(1500, out GameObject post, out _);
            long me = Player.m_localPlayer.GetPlayerID();
            AskRecord(GuardNetwork.Action.Follow, record, post);
            // Follow stores the player's ID and clears Home; SendHome resets FollowPlayer to 0 and
            // sets Home again.
            Assert.Equal(me, GuardRecord.Read(record).FollowPlayer);
            Assert.False(GuardRecord.Read(record).Home);
            AskRecord(GuardNetwork.Action.SendHome, record, post);
            Assert.Equal(0L, GuardRecord.Read(record).FollowPlayer);
            Assert.True(GuardRecord.Read(record).Home);
        }

        [Fact]
        public void HearthguardFightsAGreydwarfInsideItsRadius()
        {
            ZDO record = Working(1700, out GameObject post, out _);
            // The Greydwarf is placed 14 m from the shrine, and the guard's spirit is moved right
            // beside it so the fight can start without a flight.
            GameObject greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), post.transform.position + new Vector3(14, 0, 0), Quaternion.identity);
            GuardSpirit spirit = ZNetScene.instance.FindInstance(GuardRecord.Worker(record, GuardRecord.Read(record))).GetComponent<GuardSpirit>();
            spirit.transform.position = greydwarf.transform.position + new Vector3(1, 0, 0);
            StandInWorld.RunFrames(200);
            // After two hundred frames the worker's doing text names the fight, and the
            // Greydwarf's last hit came from the spirit's Character.
            Assert.Equal("Fighting a Greydwarf", GuardRecord.Worker(record, GuardRecord.Read(record)).GetString(GuardSpirit.DoingKey, ""));
            Assert.Equal(spirit.GetComponent<Character>(), greydwarf.GetComponent<Character>().m_lastHit?.GetAttacker());
            // The Greydwarf is destroyed so it does not reach later tests.
            ZNetScene.instance.Destroy(greydwarf);
        }

        [Fact]
        public void SpawnerWithATrophyBringsAGroupAndTakesTwoPerShrine()
        {
            ZDO record = Working(2000, out GameObject post, out _);
            GameObject Spawner(Vector3 at)
            {
                // The spawner's creator is set to the local player before its first update.
                GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab(GuardRegistration.SpawnerName), at, Quaternion.identity);
                made.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
                return made;
            }
            GameObject spawner = Spawner(post.transform.position + new Vector3(6, 0, 0));
            StandInWorld.RunFrames(60);
            ZDO zdo = spawner.GetComponent<ZNetView>().GetZDO();
            // Sixty frames after placement the spawner is bound to the shrine: its binding key
            // holds the shrine's identity string.
            Assert.Equal(post.GetComponent<ZNetView>().GetZDO().GetString(GuardPost.IdentityKey, ""), zdo.GetString(GuardSpawner.BindingKey, ""));

            // The boar's drop list names its trophy while the spawner learns which creature it brings.
            CharacterDrop boarDrops = ZNetScene.instance.GetPrefab("Boar").GetComponent<CharacterDrop>();
            var drops = boarDrops.m_drops;
            // The trophy is added to a copy of the boar's drop list only while the trophy is used
            // on the spawner; the finally puts the original list back even if the use throws.
            boarDrops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>(drops) { new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("TrophyBoar") } };
            try { UseOn(spawner, Give("TrophyBoar", 1)); }
            finally { boarDrops.m_drops = drops; }
            Assert.Equal("Boar", GuardSpawner.Creature(zdo));
            StandInWorld.RunFrames(150);
            // Counted in the frame it comes: from then on the Hearthguards fight it.
            StandInLoop.RunFrame(GuardSpawner.FirstSeconds + 1);
            string identity = zdo.GetString(GuardSpawner.IdentityKey, "");
            // Spawned creatures carry the spawner's identity under the spawned key; the group
            // counts only valid characters with that tag and must fall in GroupMin..GroupMax.
            int group = Character.GetAllCharacters().Count(c => c && c.GetComponent<ZNetView>().IsValid()
                && c.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.guard.spawned.v1", "") == identity);
            Assert.InRange(group, GuardSpawner.GroupMin, GuardSpawner.GroupMax);

            // A point 150 m from the shrine is outside its radius and refused; at the shrine
            // itself the first spawner is allowed.
            Assert.Equal("Build it inside a Hearthguard shrine's radius", GuardSpawner.Refusal(post.transform.position + new Vector3(150, 0, 0), ZDOID.None));
            Assert.Null(GuardSpawner.Refusal(post.transform.position, ZDOID.None));
            Spawner(post.transform.position + new Vector3(-6, 0, 0));
            StandInWorld.RunFrames(60);
            // After a second spawner is bound, a third at the same shrine is refused.
            Assert.Equal("This Hearthguard shrine already has 2 spawners", GuardSpawner.Refusal(post.transform.position, ZDOID.None));
            // ToArray takes a snapshot, so destroying tagged creatures does not alter the
            // collection being iterated.
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (c && c.GetComponent<ZNetView>().IsValid() && c.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.guard.spawned.v1", "") == identity) ZNetScene.instance.Destroy(c.gameObject);
        }

        [Fact]
        public void KillsLootIsTaggedForTheKillersShrineWhichCollectsAndDeliversIt()
        {
            ZDO record = Working(2500, out GameObject post, out GameObject chest);
            // A second shrine 30 m away: the drop lies inside both radii.
            ZDO other = Working(2530, out GameObject otherPost, out _);
            GuardState s = GuardRecord.Read(record);
            // The guard's spirit has a loot tag, which its kills' drops are expected to carry.
            GuardSpirit spirit = ZNetScene.instance.FindInstance(GuardRecord.Worker(record, s)).GetComponent<GuardSpirit>();
            Assert.NotNull(spirit.LootTag);
            // The boar is placed 15 m along z and 5 m along x from the first shrine, which puts it
            // about 16 m from the second.
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), post.transform.position + new Vector3(5, 0, 15), Quaternion.identity);
            var hit = new HitData();
            hit.SetAttacker(spirit.GetComponent<Character>());
            // The last hit is set to the spirit so the death is credited to this guard, and the
            // drop list is swapped for a single trophy so exactly one known item falls.
            boar.GetComponent<Character>().m_lastHit = hit;
            boar.GetComponent<CharacterDrop>().m_drops = new System.Collections.Generic.List<CharacterDrop.Drop> { new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("TrophyBoar") } };
            boar.GetComponent<Character>().OnDeath();
            // The newest TrophyBoar drop is the one from this death; its ZDO id is kept to check
            // afterwards that the drop was picked up.
            ItemDrop drop = ItemDrop.s_instances.Last(d => d && d.m_itemData.m_shared.m_name == "TrophyBoar");
            ZDOID dropId = drop.GetComponent<ZNetView>().GetZDO().m_uid;
            Assert.Equal(spirit.LootTag, drop.GetComponent<ZNetView>().GetZDO().GetString(GuardLoot.LootKey, ""));
            // The other shrine's Next finds nothing, because the drop is tagged for the first
            // shrine's guard.
            Assert.Null(GuardLoot.Next(otherPost.GetComponent<ZNetView>().GetZDO(), GuardRecord.Read(other), otherPost.transform.position));

            // The guard flies to the drop (the stand-in does not fly it), picks it up and brings it home.
            for (int i = 0; i < 40 && chest.GetComponent<Container>().GetInventory().CountItems("TrophyBoar") == 0; i++)
            {
                s = GuardRecord.Read(record);
                ZDO worker = GuardRecord.Worker(record, s);
                // Each pass moves the worker to the collect spot or onto the chest depending on
                // the phase. Only an Idle state is saved with its wait cleared; other phases keep
                // what the plug-in wrote. Forty passes of fifteen frames is the limit.
                if (s.Phase == GuardState.Step.Collect && s.Current != null) worker.SetPosition(s.Current.Spot);
                if (s.Phase == GuardState.Step.Deliver) worker.SetPosition(chest.transform.position + Vector3.up);
                s.RetryAt = 0;
                if (s.Phase == GuardState.Step.Idle) GuardRecord.Save(record, s);
                StandInWorld.RunFrames(15);
            }
            // Success means the drop's ZDO is gone from the world and the chest holds exactly one
            // trophy.
            Assert.Null(ZDOMan.instance.GetZDO(dropId));
            Assert.Equal(1, chest.GetComponent<Container>().GetInventory().CountItems("TrophyBoar"));
        }

        [Fact]
        public void DeliveryPlansOnCopiesAndRefusesWhatItCannotDeliver()
        {
            ZDO record = Working(3500, out GameObject post, out GameObject chest);
            Container box = chest.GetComponent<Container>();
            GuardState s = GuardRecord.Read(record);
            // Builds a loot item from its prefab with its drop prefab set, like the cargo in the
            // other delivery tests.
            ItemDrop.ItemData Loot(string name) { var i = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone(); i.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name); return i; }
            s.Cargo = FarmCargo.Pack(new[] { Loot("TrophyBoar"), Loot("Wood") });
            ZDO chestZdo = chest.GetComponent<ZNetView>().GetZDO();
            // Plan works on copies: it returns the planned chest inventory in after and anything
            // left over in left, while the real chest stays unchanged.
            Assert.True(GuardDelivery.Plan(s, chestZdo, box.GetInventory(), out Inventory after, out var left));
            Assert.Empty(left);
            Assert.Equal(1, after.CountItems("TrophyBoar"));
            Assert.Equal(0, box.GetInventory().CountItems("TrophyBoar"));

            // More than the ten cargo slots is refused, keeping the saved state.
            s.Cargo = FarmCargo.Pack(Enumerable.Range(0, 11).Select(_ => Loot("TrophyBoar")).ToList());
            // Eleven items is one more than the cargo holds, so Plan throws InvalidDataException.
            Assert.Throws<System.IO.InvalidDataException>(() => GuardDelivery.Plan(s, chestZdo, box.GetInventory(), out _, out _));

            // A chest outside the shrine's radius is not allowed.
            var link = GuardOutputs.Of(post.GetComponent<ZNetView>().GetZDO()).Chests[0];
            // The link is taken from the shrine's outputs. The chest is allowed where it stands,
            // two metres away, and refused once it is moved 80 m from the shrine.
            Assert.True(GuardDelivery.Allowed(post.GetComponent<ZNetView>().GetZDO(), link, box));
            chest.transform.position = post.transform.position + new Vector3(80, 0, 0);
            Assert.False(GuardDelivery.Allowed(post.GetComponent<ZNetView>().GetZDO(), link, box));

            // A settle whose chest is gone keeps the transaction and says why.
            s = GuardRecord.Read(record);
            // A pending delivery is staged by hand: pending and deliver links point at the chest,
            // with a new operation id and phase Deliver. The chest is then destroyed before Settle
            // runs.
            s.PendingChest = s.DeliverLink = link;
            s.Operation = System.Guid.NewGuid();
            s.Phase = GuardState.Step.Deliver;
            ZNetScene.instance.Destroy(chest);
            GuardDelivery.Settle(record, s, new GuardNetwork.Command());
            s = GuardRecord.Read(record);
            // Settle keeps the pending chest and reports why it cannot finish.
            Assert.Equal("Transfer pending — original chest unavailable", s.Status);
            Assert.NotNull(s.PendingChest);
            // The transaction and work are cleared and saved so the record is not left
            // mid-delivery.
            s.ClearTransaction();
            s.ResetWork();
            GuardRecord.Save(record, s);
        }

        [Fact]
        public void CargoWindowPutsAndTakesItemsUnderItsLease()
        {
            ZDO record = Summoned(4000, out GameObject post);
            Player player = Player.m_localPlayer;
            // One session id is used by every command so they all belong to the same open cargo
            // window.
            var session = System.Guid.NewGuid();
            GuardNetwork.Command Send(GuardNetwork.Action action, int index, ItemDrop.ItemData item)
            {
                GuardState s = GuardRecord.Read(record);
                // Every command carries the record's current worker token and revision, Source =
                // true and an Amount of 7. When an item is given, its grid position and signature
                // identify the stack in the player's inventory.
                var c = new GuardNetwork.Command { Action = action, Subject = record.m_uid, WorkerToken = s.Worker, Session = session, Revision = s.Revision, Source = true, Index = index, Amount = 7 };
                if (item != null) { c.X = item.m_gridPos.x; c.Y = item.m_gridPos.y; c.Data = FarmWorkerInventory.Signature(item); }
                Assert.True(GuardNetwork.Instance.Request(c));
                StandInWorld.RunFrames(20);
                return c;
            }
            ItemDrop.ItemData resin = Give("Resin", 7);
            int held = player.GetInventory().CountItems("Resin");

            // A Put before the window is opened is refused with the "inventory changed" feedback,
            // and nothing moves.
            Assert.Equal("The inventory changed. Pick the stack again.", Send(GuardNetwork.Action.Put, 4, resin).Feedback);
            // Open creates the lease that later Put and Take commands need; Close removes it
            // again.
            Send(GuardNetwork.Action.Open, 0, null);
            Assert.NotNull(FarmWorkerInventory.ReadLease(record));
            // Under the lease the seven resin go into the cargo and leave the player's inventory.
            Send(GuardNetwork.Action.Put, 4, resin);
            Assert.Equal(7, FarmCargo.Unpack(GuardRecord.Read(record).Cargo).Sum(i => i.m_stack));
            Assert.Equal(held - 7, player.GetInventory().CountItems("Resin"));
            // Take brings the cargo back to empty and the player's resin back to the count held
            // before the Put.
            Send(GuardNetwork.Action.Take, 5, null);
            Assert.True(FarmCargo.Empty(GuardRecord.Read(record).Cargo));
            Assert.Equal(held, player.GetInventory().CountItems("Resin"));
            Send(GuardNetwork.Action.Close, 0, null);
            Assert.Null(FarmWorkerInventory.ReadLease(record));
        }

        // The wand's command click (the Attack button) on a target, standing next to it.
        internal static void Click(GameObject target)
        {
            // Stands next to the target and hovers it, then holds Attack for one 0.02 s frame and
            // releases it. Sixty frames let the wand's command click play out.
            Player player = Player.m_localPlayer;
            MoveTo(target.transform.position + new Vector3(1, 0, 0));
            player.m_hovering = target;
            StandInWorld.Press("Attack");
            StandInLoop.RunFrame(0.02f);
            StandInWorld.Release("Attack");
            StandInWorld.RunFrames(60);
        }

        [Fact]
        public void WandOnAFollowerThenOnAShrineSendsItToGuardThereAndItsOwnShrineCallsItHome()
        {
            // The guard is set to follow first; the wand only sends followers.
            ZDO record = Working(4500, out GameObject post, out _);
            AskRecord(GuardNetwork.Action.Follow, record, post);
            // The target is a builder's shrine 20 m from the guard's own shrine, a worker shrine
            // of another kind.
            GameObject shrine = Object.Instantiate(ZNetScene.instance.GetPrefab(Building.BuilderRegistration.PostName), post.transform.position + new Vector3(20, 0, 0), Quaternion.identity);
            StandInWorld.RunFrames(5);
            ZDO target = shrine.GetComponent<ZNetView>().GetZDO();
            ItemDrop.ItemData wand = Give(FarmCommandWand.PrefabName, 1);
            Player.m_localPlayer.EquipItem(wand);
            GameObject spirit = ZNetScene.instance.FindInstance(GuardRecord.Worker(record, GuardRecord.Read(record))).gameObject;
            try
            {
                Click(spirit);
                // The first click on the follower picks it and asks for another worker's shrine;
                // clicking the builder's shrine then assigns the guard there.
                Assert.Contains("Click another worker's shrine", MessageHud.instance.m_messages.Last().Value);
                Click(shrine);
                Assert.Equal(target.m_uid, GuardRecord.Read(record).AssignedPost);
                Assert.Contains("1 Hearthguard on guard here", shrine.GetComponent<Building.BuilderPost>().GetHoverText());
                // Picking the follower again and clicking its own shrine clears the assignment.
                Click(spirit);
                Click(post);
                Assert.False(GuardRecord.Read(record).Assigned);
                // While hauler picking is on, using the wand on a worker's shrine and then on the follower sends it there too.
                AskRecord(GuardNetwork.Action.Follow, record, post);
                var (_, haulerRecord) = HaulingTests.Summon(post.transform.position + new Vector3(-20, 0, 0));
                Hauling.HaulerState hauler = Hauling.HaulerRecord.Read(haulerRecord);
                // With a hauler summoned and hauler picking started, the wand is used on a mining
                // shrine and then on the following guard, which assigns the guard to the mine.
                Hauling.HaulerSelection.Begin(FarmRecoveryRecord.Instance<Hauling.HaulerSpirit>(Hauling.HaulerRecord.Worker(haulerRecord, hauler)), hauler, -1);
                GameObject mine = Object.Instantiate(ZNetScene.instance.GetPrefab(Mining.MiningRegistration.PostName), post.transform.position + new Vector3(0, 0, 20), Quaternion.identity);
                StandInWorld.RunFrames(5);
                UseOn(mine, wand);
                Player.m_localPlayer.m_hovering = spirit;
                Player.m_localPlayer.UseItem(null, wand, false);
                StandInWorld.RunFrames(20);
                Assert.Equal(mine.GetComponent<ZNetView>().GetZDO().m_uid, GuardRecord.Read(record).AssignedPost);
            }
            finally
            {
                // Both selections are cancelled, the hover is cleared and the wand is unequipped
                // even if an assert fails, so later tests start with no pending pick.
                GuardSelection.Cancel();
                Hauling.HaulerSelection.Cancel();
                Player.m_localPlayer.m_hovering = null;
                Player.m_localPlayer.UnequipItem(wand);
            }
        }

        [Fact]
        public void ClearingReadsItsZoneAndOnlyHomeOrClearAssignedGuardsClear()
        {
            // Zone reads "x,y" into a Vector2s and writes it back the same way; a single number or
            // a value too large for the zone type is rejected.
            Assert.True(GuardClearing.Zone("3,-4", out Vector2s zone));
            Assert.Equal(new Vector2s(3, -4), zone);
            Assert.False(GuardClearing.Zone("3", out _));
            Assert.False(GuardClearing.Zone("40000,1", out _));
            Assert.Equal("3,-4", GuardClearing.Zone(zone));

            // Clears is true for an idle guard that stays home. Following a player, being Down or
            // being assigned to guard a post each make it false; an assignment of kind Clear makes
            // it true again.
            var s = new GuardState { Worker = System.Guid.NewGuid(), Phase = GuardState.Step.Idle };
            Assert.True(GuardClearing.Clears(s));
            s.FollowPlayer = 1;
            Assert.False(GuardClearing.Clears(s));
            s.FollowPlayer = 0;
            s.Phase = GuardState.Step.Down;
            Assert.False(GuardClearing.Clears(s));
            s.Phase = GuardState.Step.Idle;
            s.AssignedPost = new ZDOID(1, 1);
            s.AssignedKind = (int)GuardAssign.Kind.Guard;
            Assert.False(GuardClearing.Clears(s));
            s.AssignedKind = (int)GuardAssign.Kind.Clear;
            Assert.True(GuardClearing.Clears(s));
        }

        [Fact]
        public void HearthguardRetiresWhenItsShrineIsGone()
        {
            ZDO record = Summoned(5000, out GameObject post);
            // The worker is found through the record's Target connection before the shrine is
            // destroyed.
            ZDOID worker = record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
            ZNetScene.instance.Destroy(post);
            StandInWorld.RunFrames(150);
            // Within 150 frames of the shrine's loss, the worker's ZDO is removed and the record
            // is no longer Living.
            Assert.Null(ZDOMan.instance.GetZDO(worker));
            Assert.False(GuardRecord.Read(record).Living);
        }

        [Fact]
        public void DeliveryToAFullChestKeepsTheRestAndSaysStorageFull()
        {
            ZDO record = Working(5500, out GameObject post, out GameObject chest);
            Inventory box = chest.GetComponent<Container>().GetInventory();
            // Five stacks of fifty stone fill the chest so that, as the assertions expect, only
            // one of the two cargo items fits.
            for (int i = 0; i < 5; i++) box.AddItem("Stone", 50, 1, 0, 0, "");
            GuardState s = GuardRecord.Read(record);
            ItemDrop.ItemData Loot(string name) { var i = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone(); i.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name); return i; }
            s.Cargo = FarmCargo.Pack(new[] { Loot("TrophyBoar"), Loot("Resin") });
            s.RetryAt = 0;
            GuardRecord.Save(record, s);
            StandInWorld.RunFrames(30);
            s = GuardRecord.Read(record);
            // The guard returns to Idle with a status starting "Storage full"; one item stays in
            // cargo and exactly one of the two reached the chest.
            Assert.Equal(GuardState.Step.Idle, s.Phase);
            Assert.StartsWith("Storage full", s.Status);
            Assert.Single(FarmCargo.Unpack(s.Cargo));
            Assert.Equal(1, box.CountItems("TrophyBoar") + box.CountItems("Resin"));
        }

        [Fact]
        public void UpgradeWithinFiveMetresTakesEffectAndASecondOfItsKindIsRejected()
        {
            GameObject post = Post(Spot + new Vector3(0, 0, 6000));
            ZDO zdo = post.GetComponent<ZNetView>().GetZDO();
            // Places a watchtower owned by the local player at the offset from the shrine and runs
            // 150 frames so it can attach or be rejected.
            GameObject Tower(Vector3 offset)
            {
                GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab(GuardAttachment.Prefabs[GuardAttachment.Watchtower]), post.transform.position + offset, Quaternion.identity);
                made.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
                StandInWorld.RunFrames(150);
                return made;
            }
            // Before any upgrade the shrine's radius limit is 50; an active watchtower raises it
            // to 200, and the shrine reports four worker slots.
            Assert.Equal(50f, GuardAttachment.RadiusLimit(zdo));
            GameObject first = Tower(new Vector3(3, 0, 0));
            Assert.True(GuardAttachment.Active(zdo, GuardAttachment.Watchtower));
            Assert.Equal(200f, GuardAttachment.RadiusLimit(zdo));
            Assert.Equal(4, GuardAttachment.WorkerSlots(zdo));
            GameObject second = Tower(new Vector3(-3, 0, 0));
            // A second watchtower within five metres is rejected: it is destroyed or its view is
            // no longer valid. The Unity null check on second covers the destroyed case, and the
            // first tower stays.
            Assert.False(second && second.GetComponent<ZNetView>().IsValid());
            Assert.True(first && first.GetComponent<ZNetView>().IsValid());
        }
    }
}
