// Stand-in for the host's world set-up (the example and tests call it; src/ never does): one machine that is server and local client,
// blank vanilla prefabs (no art) with the components the plug-in requires of them, a local player and the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public static partial class StandInWorld
{
    // Plain materials and foods the plug-in names in its recipes, costs and lookups.
    public static readonly string[] Items =
    {
        "AncientSeed", "Barley", "BarleyFlour", "BeechSeeds", "BlackCore", "BlackMarble", "BlackMetal", "Blackwood", "Blueberries", "BoneFragments", "Bread", "Bronze",
        "Carrot", "CarrotSeeds", "Chain", "Cloudberry", "Coal", "Copper", "CopperOre", "Crystal", "Dandelion", "DeerHide", "DeerMeat", "Eitr", "ElderBark",
        "Entrails", "Fiddleheadfern", "FineWood", "FishingBait", "Flint", "FreezeGland", "GoblinTotem", "GreydwarfEye", "Guck", "Honey", "Iron", "IronNails",
        "IronOre", "Kale", "LeatherScraps", "LinenThread", "Lingonberry", "LoxPelt", "Mushroom", "MushroomJotunPuffs", "MushroomSmokePuff", "Oat",
        "OatmealLingonberryJam", "Obsidian", "Onion", "Ooze", "Poteitr", "QueensJam", "Raspberry", "RawMeat", "Resin", "RoundLog", "Sausages",
        "ScorchingMedley", "Silver", "SilverOre", "Stone", "SurtlingCore", "Tar", "Thistle", "Tin", "TinOre", "TrophyBoar", "TurnipSeeds", "Vineberry",
        "WitheredBone", "WolfPelt", "Wood", "YggdrasilWood", "IronScrap", "BlackMetalScrap", "CopperScrap", "FlametalOreNew", "GoldOre", "Blackwood", "Frostwood",
        "FirConeFrost", "OnionSeeds", "Flax", "MushroomMagecap", "OatSeeds", "KaleSeeds", "PoteitrSeeds", "BirchSeeds", "Acorn", "FirCone", "PineCone",
        "TrophyDeer", "TrophyWolf", "TrophyLox",
        "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12",
    };
    public static readonly (string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)[] Weapons =
    {
        ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords), ("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes),
        ("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs), ("PickaxeBronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes),
        ("PickaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes),
        ("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows), ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None),
    };
    public static readonly string[] KeyItems = { "CryptKey" };
    // Natural ore deposits with the items they drop; only the pickaxe harms them.
    public static readonly (string name, Type kind, string[] drops)[] Deposits = { ("rock4_copper", typeof(MineRock5), new[] { "CopperOre", "Stone" }), ("mudpile", typeof(MineRock5), new[] { "IronScrap" }) };
    // Sunken crypts: the location, its dungeon generator and a room (an asset, as the dungeon database loads it) with one rubble pile 2 m off its centre.
    public static readonly (string location, string generator, string room, string pile)[] Crypts = { ("SunkenCrypt4", "DG_SunkenCrypt", "sunkencrypt_room", "mudpile") };
    // Locked dungeon gates with the key item each takes.
    public static readonly (string gate, string key)[] Gates = { ("sunken_crypt_gate", "CryptKey") };
    // Tools that build from a piece table, with the table's name.
    public static readonly (string tool, string table)[] Tools = { ("Hammer", "_HammerPieceTable"), ("Cultivator", "_CultivatorPieceTable"), ("Hoe", "_HoePieceTable") };
    public static readonly string[] Pieces = { "wood_pole", "stone_pillar", "piece_dvergr_lantern_pole", "piece_sharpstakes", "piece_brazierfloor01" };
    public static readonly string[] MapTables = { "piece_cartographytable" };
    public static readonly string[] Fires = { "fire_pit" };
    public static readonly string[] Wards = { "guard_stone" };
    public static readonly string[] Chests = { "piece_chest_wood", "piece_chest" };
    public static readonly string[] Stations = { "piece_workbench", "forge", "piece_cauldron", "piece_stonecutter", "piece_MeadCauldron", "piece_preptable", "piece_artisanstation", "blackforge", "piece_magetable" };
    // Production pieces by the component that does their work.
    public static readonly (string name, Type kind)[] Producers =
    {
        ("smelter", typeof(Smelter)), ("charcoal_kiln", typeof(Smelter)), ("blastfurnace", typeof(Smelter)), ("windmill", typeof(Smelter)), ("piece_spinningwheel", typeof(Smelter)),
        ("eitrrefinery", typeof(Smelter)), ("piece_FrostKiln", typeof(Smelter)), ("piece_FrostFoundry", typeof(Smelter)), ("piece_cookingstation", typeof(CookingStation)),
        ("piece_cookingstation_iron", typeof(CookingStation)), ("piece_oven", typeof(CookingStation)), ("fermenter", typeof(Fermenter)), ("piece_beehive", typeof(Beehive)),
        ("piece_birdnest", typeof(Beehive)), ("incinerator", typeof(Incinerator)), ("piece_sapcollector", typeof(SapCollector)),
    };
    // The game's plants: each sapling costs one seed item and grows into its own prefab (a pickable yielding an item, or a tree).
    public static readonly (string sapling, string seed, string grown, string yield)[] Saplings =
    {
        ("sapling_carrot", "CarrotSeeds", "Pickable_Carrot", "Carrot"), ("sapling_seedcarrot", "Carrot", "Pickable_SeedCarrot", "CarrotSeeds"),
        ("sapling_turnip", "TurnipSeeds", "Pickable_Turnip", "Turnip"), ("sapling_seedturnip", "Turnip", "Pickable_SeedTurnip", "TurnipSeeds"),
        ("sapling_onion", "OnionSeeds", "Pickable_Onion", "Onion"), ("sapling_seedonion", "Onion", "Pickable_SeedOnion", "OnionSeeds"),
        ("sapling_barley", "Barley", "Pickable_Barley", "Barley"), ("sapling_flax", "Flax", "Pickable_Flax", "Flax"), ("sapling_oat", "OatSeeds", "Pickable_Oats", "Oat"),
        ("sapling_Kale", "KaleSeeds", "Pickable_Kale", "Kale"), ("sapling_seedkale", "Kale", "Pickable_SeedKale", "KaleSeeds"), ("sapling_poteitr", "PoteitrSeeds", "Pickable_Poteitr", "Poteitr"),
        ("sapling_jotunpuffs", "MushroomJotunPuffs", "Pickable_JotunPuffs", "MushroomJotunPuffs"), ("sapling_magecap", "MushroomMagecap", "Pickable_Magecap", "MushroomMagecap"),
        ("Beech_Sapling", "BeechSeeds", "Beech1", null), ("Birch_Sapling", "BirchSeeds", "Birch1", null), ("Oak_Sapling", "Acorn", "Oak1", null),
        ("FirTree_Sapling", "FirCone", "FirTree", null), ("PineTree_Sapling", "PineCone", "PineTree", null), ("FirTree_big_Sapling", "FirCone", "FirTree_big", null),
    };
    // Bushes and pickables with the item each yields.
    public static readonly (string name, string item)[] Bushes = { ("RaspberryBush", "Raspberry"), ("BlueberryBush", "Blueberries"), ("CloudberryBush", "Cloudberry"), ("LingonberryBush", "Lingonberry"), ("Pickable_Mushroom", "Mushroom"), ("Pickable_Dandelion", "Dandelion"), ("VineAsh", "Vineberry") };
    // Items lying on the ground, with the item each is picked up as.
    public static readonly (string name, string item)[] GroundItems = { ("Pickable_Flint", "Flint") };
    // Sacks that drop Guck when broken.
    public static readonly string[] GuckSacks = { "GuckSack" };
    public static readonly string[] Monsters = { "Wraith", "Draugr", "Greydwarf", "Skeleton", "Serpent" };
    public static readonly string[] Flying = { "Wraith" };
    // Tameables breed their young (the same index in Young), which grow into them; egg layers lay an egg that hatches tamed into the young.
    public static readonly string[] Tameables = { "Boar", "Wolf", "Lox", "Hen", "Asksvin", "Moose" };
    public static readonly string[] Young = { "Boar_piggy", "Wolf_cub", "Lox_Calf", "Chicken", "Asksvin_hatchling", "Moose_calf" };
    public static readonly (string adult, string egg)[] Eggs = { ("Hen", "ChickenEgg"), ("Asksvin", "AsksvinEgg") };
    public static readonly string[] Animals = { "Deer" };
    // Dungeon locations: a LocationProxy on the ground marks the entrance; the interior (its monsters and chests) lies above
    // the interior height (3000) in the same zone. Dungeon chests are plain containers with a body.
    public static readonly string[] DungeonLocations = { "Crypt2" };
    public static readonly string[] DungeonChests = { "TreasureChest_forestcrypt" };
    // Body piles: spawn areas that break like any destructible.
    public static readonly string[] BodyPiles = { "BonePileSpawner" };
    public static readonly string[] Trees = { "AshlandsTree1", "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6", "AshlandsTree6_big", "YggaShoot1", "YggaShoot2", "YggaShoot3" };

    public static GameObject Root { get; private set; }
    public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

    public static void Start()
    {
        new ZDOMan();
        new ZRoutedRpc(true);
        new WorldGenerator(0);
        Root = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(Root);
        foreach (Type type in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan), typeof(Game), typeof(RandEventSystem), typeof(DungeonDB), typeof(DLCMan), typeof(Pathfinding) })
            Root.AddComponent(type);

        var prefabs = new GameObject("_VanillaPrefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(Root.transform, false);
        var tables = new Dictionary<string, PieceTable>();
        foreach (var (tool, tableName) in Tools)
        {
            var table = new GameObject(tableName);
            table.transform.SetParent(prefabs.transform, false);
            tables[tool] = table.AddComponent<PieceTable>();
            tables[tool].m_useCategories = tool == "Hammer";
            Item(prefabs, tool, ItemDrop.ItemData.ItemType.Tool, 1).m_itemData.m_shared.m_buildPieces = tables[tool];
        }
        // Every plain item here is a Material that stacks to 50, except trophies, whereas in the
        // game foods such as Bread, Carrot or Raspberry are consumables and stack sizes differ by
        // item.
        foreach (string name in Items) Item(prefabs, name, name.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Material, 50);
        foreach (var (name, type, skill) in Weapons)
        {
            ItemDrop.ItemData.SharedData shared = Item(prefabs, name, type, type == ItemDrop.ItemData.ItemType.Ammo ? 100 : 1).m_itemData.m_shared;
            shared.m_skillType = skill;
            // A bow and its arrows share an ammo type.
            if (type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Ammo) shared.m_ammoType = "$ammo_arrows";
            if (type == ItemDrop.ItemData.ItemType.Ammo) shared.m_damages.m_pierce = 20f;
        }
        foreach (string name in KeyItems) Item(prefabs, name, ItemDrop.ItemData.ItemType.Misc, 1);
        foreach (var (name, kind, drops) in Deposits)
        {
            // Each part that breaks drops one of every item.
            var table = new DropTable { m_drops = drops.Select(d => new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(d) }).ToList(), m_dropMin = drops.Length, m_dropMax = drops.Length, m_oneOfEach = true };
            var I = HitData.DamageModifier.Immune;
            var pickaxeOnly = new HitData.DamageModifiers { m_blunt = I, m_slash = I, m_pierce = I, m_chop = I, m_fire = I, m_frost = I, m_lightning = I, m_poison = I, m_spirit = I };
            Component rock = Prefab(prefabs, name, kind).GetComponent(kind);
            // Three parts side by side, each a collider that a hit names.
            for (int at = 0; at < 3; at++)
            {
                var part = new GameObject(name + "_part" + at);
                part.transform.SetParent(rock.transform, false);
                part.transform.localPosition = new Vector3(at - 1f, 0.5f, 0f);
                part.AddComponent<BoxCollider>();
            }
            if (rock is MineRock5 rock5) { rock5.m_dropItems = table; rock5.m_damageModifiers = pickaxeOnly; }
            if (rock is MineRock mineRock) { mineRock.m_dropItems = table; mineRock.m_damageModifiers = pickaxeOnly; }
        }
        foreach (var (location, generator, roomName, pile) in Crypts)
        {
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = location });
            Prefab(prefabs, generator, typeof(DungeonGenerator));
            var room = new GameObject(roomName); StandInLoop.s_objects.Remove(room); room.m_asset = true;
            room.AddComponent<Room>();
            var spot = new GameObject(pile); StandInLoop.s_objects.Remove(spot); spot.m_asset = true;
            spot.transform.SetParent(room.transform, false);
            spot.transform.localPosition = new Vector3(2f, 0f, 0f);
            spot.AddComponent<ZNetView>();
            DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(room), m_prefabName = roomName });
        }
        foreach (var (gate, key) in Gates) Prefab(prefabs, gate, typeof(Door)).GetComponent<Door>().m_keyItem = ObjectDB.instance.GetItemPrefab(key).GetComponent<ItemDrop>();
        foreach (string name in Pieces) tables["Hammer"].m_pieces.Add(Piece(prefabs, name, typeof(WearNTear)));
        foreach (string name in MapTables) tables["Hammer"].m_pieces.Add(Piece(prefabs, name, typeof(WearNTear), typeof(MapTable)));
        foreach (string name in Fires)
        {
            GameObject fire = Piece(prefabs, name, typeof(WearNTear), typeof(Fireplace));
            fire.GetComponent<Fireplace>().m_fuelItem = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>();
            tables["Hammer"].m_pieces.Add(fire);
        }
        foreach (string name in Wards) tables["Hammer"].m_pieces.Add(Piece(prefabs, name, typeof(WearNTear), typeof(PrivateArea)));
        foreach (string name in Chests) tables["Hammer"].m_pieces.Add(Piece(prefabs, name, typeof(WearNTear), typeof(Container)));
        foreach (string name in Stations)
        {
            GameObject station = Piece(prefabs, name, typeof(WearNTear), typeof(CraftingStation));
            // The station's name is its prefab name here, whereas the game's stations carry a
            // localization token such as $piece_workbench.
            station.GetComponent<CraftingStation>().m_name = name;
            station.GetComponent<Piece>().m_category = global::Piece.PieceCategory.Crafting;
            tables["Hammer"].m_pieces.Add(station);
        }
        foreach (Piece.PieceCategory category in new[] { global::Piece.PieceCategory.Misc, global::Piece.PieceCategory.Crafting, global::Piece.PieceCategory.BuildingWorkbench, global::Piece.PieceCategory.BuildingStonecutter, global::Piece.PieceCategory.Furniture })
        {
            tables["Hammer"].m_categories.Add(category);
            tables["Hammer"].m_categoryLabels.Add(category.ToString());
        }
        foreach (var (name, seed, grown, yield) in Saplings)
        {
            GameObject sapling = Piece(prefabs, name, typeof(Plant));
            Plant plant = sapling.GetComponent<Plant>();
            if (!ObjectDB.instance.GetItemPrefab(seed)) Item(prefabs, seed, ItemDrop.ItemData.ItemType.Material, 50);
            sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(seed).GetComponent<ItemDrop>(), m_amount = 1 } };
            plant.m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab(grown) ?? Prefab(prefabs, grown, yield != null ? typeof(Pickable) : typeof(TreeBase)) };
            GameObject Phase(string phase) { var go = new GameObject(phase); go.transform.SetParent(sapling.transform, false); return go; }
            plant.m_healthy = Phase("healthy"); plant.m_unhealthy = Phase("unhealthy");
            // Every sapling grows only in the Meadows here, whereas the game's plants list their
            // own biomes, so magecap and jotun puffs, for example, grow in the Mistlands.
            plant.m_biome = Heightmap.Biome.Meadows;
            plant.m_healthyGrown = Phase("healthyGrown"); plant.m_unhealthyGrown = Phase("unhealthyGrown");
            tables["Cultivator"].m_pieces.Add(sapling);
            if (yield == null) { Tree(prefabs, plant.m_grownPrefabs[0]); continue; }
            if (!ObjectDB.instance.GetItemPrefab(yield)) Item(prefabs, yield, ItemDrop.ItemData.ItemType.Material, 50);
            Pickable pickable = plant.m_grownPrefabs[0].GetComponent<Pickable>();
            pickable.m_itemPrefab = ObjectDB.instance.GetItemPrefab(yield);
            // One item per pick here, whereas in the game some crops, such as barley and flax,
            // yield two.
            pickable.m_amount = 1;
        }
        foreach (var (name, kind) in Producers) tables["Hammer"].m_pieces.Add(Piece(prefabs, name, typeof(WearNTear), kind));
        // The smelter burns coal and turns ores into their metals.
        Smelter smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
        smelter.m_fuelItem = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>();
        // Only these four ores convert here, whereas the game's smelter also smelts scrap such as
        // IronScrap and CopperScrap.
        foreach (var (ore, metal) in new[] { ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronOre", "Iron"), ("SilverOre", "Silver") })
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab(ore).GetComponent<ItemDrop>(), m_to = ObjectDB.instance.GetItemPrefab(metal).GetComponent<ItemDrop>() });
        foreach (var (name, item) in Bushes)
        {
            Pickable bush = Prefab(prefabs, name, typeof(Pickable), typeof(Destructible)).GetComponent<Pickable>();
            bush.m_itemPrefab = ObjectDB.instance.GetItemPrefab(item);
            bush.m_amount = 1;
        }
        foreach (var (name, item) in GroundItems)
            Prefab(prefabs, name, typeof(PickableItem)).GetComponent<PickableItem>().m_itemPrefab = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        foreach (string name in GuckSacks)
            Prefab(prefabs, name, typeof(Destructible), typeof(DropOnDestroyed)).GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Guck") });
        foreach (string name in Monsters) Creature(prefabs, name, typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop));
        // The monsters' own sides, which the game's enemy checks read.
        foreach (var (name, faction) in new[] { ("Wraith", Character.Faction.Undead), ("Draugr", Character.Faction.Undead), ("Greydwarf", Character.Faction.ForestMonsters), ("Skeleton", Character.Faction.Undead), ("Serpent", Character.Faction.SeaMonsters) })
            ZNetScene.instance.GetPrefab(name).GetComponent<Character>().m_faction = faction;
        foreach (string name in Tameables) Creature(prefabs, name, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable), typeof(Procreation), typeof(CharacterDrop));
        foreach (string name in Young) Creature(prefabs, name, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable), typeof(Growup));
        for (int i = 0; i < Tameables.Length; i++)
        {
            GameObject adult = ZNetScene.instance.GetPrefab(Tameables[i]), young = ZNetScene.instance.GetPrefab(Young[i]);
            young.GetComponent<Growup>().m_grownPrefab = adult;
            // Every adult drops RawMeat here, whereas the game's wolves, lox and hens drop their
            // own meats.
            adult.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("RawMeat") });
            adult.GetComponent<Procreation>().m_offspring = young;
        }
        foreach (var (adult, name) in Eggs)
        {
            ItemDrop egg = Item(prefabs, name, ItemDrop.ItemData.ItemType.Material, 20);
            EggGrow grow = egg.gameObject.AddComponent<EggGrow>();
            grow.m_item = egg; grow.m_tamed = true;
            Procreation procreation = ZNetScene.instance.GetPrefab(adult).GetComponent<Procreation>();
            grow.m_grownPrefab = procreation.m_offspring;
            procreation.m_offspring = egg.gameObject;
        }
        foreach (string name in Animals) Creature(prefabs, name, typeof(Character), typeof(AnimalAI), typeof(CharacterDrop));
        foreach (string name in Trees) Prefab(prefabs, name, typeof(TreeBase));
        ZoneSystem.instance.m_locationProxyPrefab = Prefab(prefabs, "LocationProxy", typeof(LocationProxy));
        foreach (string name in DungeonLocations) ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name });
        foreach (string name in DungeonChests) Prefab(prefabs, name, typeof(BoxCollider), typeof(Container));
        foreach (string name in BodyPiles) Prefab(prefabs, name, typeof(SpawnArea), typeof(Destructible));
        ObjectDB.instance.UpdateRegisters();

        var gui = new GameObject("_GameGUI");
        UnityEngine.Object.DontDestroyOnLoad(gui);
        foreach (Type type in new[] { typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Minimap), typeof(KeyHints), typeof(EnemyHud), typeof(UnifiedPopup), typeof(TextInput) })
            gui.AddComponent(type);
        new GameObject("_GameCamera", typeof(Camera), typeof(GameCamera));
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        GUIManager.CustomGUIBack = new GameObject("CustomGUIBack", typeof(RectTransform));
        new GameObject("Console").AddComponent<Console>();

        var player = new GameObject("Player", typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncAnimation));
        player.AddComponent<Player>().SetPlayerID(Game.instance.GetPlayerProfile().GetPlayerID(), Game.instance.GetPlayerProfile().GetName());
        player.GetComponent<Player>().SetLocalPlayer();
    }

    private static GameObject Prefab(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<ZNetView>();
        foreach (Type type in components) go.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(go);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }
    // A grown tree falls into one 4 m log at its spawn point; both drop wood.
    private static void Tree(GameObject parent, GameObject tree)
    {
        TreeBase trunk = tree.GetComponent<TreeBase>();
        if (!trunk || trunk.m_logPrefab) return;
        DropTable Wood() => new DropTable { m_drops = { new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Wood") } } };
        GameObject log = Prefab(parent, tree.name + "_log", typeof(Rigidbody), typeof(TreeLog), typeof(MeshFilter), typeof(MeshRenderer));
        log.GetComponent<TreeLog>().m_dropWhenDestroyed = Wood();
        log.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 4f, 0.5f)) };
        trunk.m_logPrefab = log;
        trunk.m_logSpawnPoint = new GameObject("logspawn").transform;
        trunk.m_logSpawnPoint.SetParent(tree.transform, false);
        trunk.m_logSpawnPoint.localPosition = new Vector3(0, 2, 0);
        trunk.m_dropWhenDestroyed = Wood();
    }
    private static ItemDrop Item(GameObject parent, string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Prefab(parent, name, typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop));
        var drop = go.GetComponent<ItemDrop>();
        // The shared name is the prefab name here, whereas the game's items carry a localization
        // token such as $item_wood.
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }
    private static GameObject Piece(GameObject parent, string name, params Type[] components)
    {
        GameObject go = Prefab(parent, name, components.Prepend(typeof(Piece)).ToArray());
        // The piece's name is its prefab name here, whereas the game's pieces carry a localization
        // token.
        go.GetComponent<Piece>().m_name = name;
        return go;
    }
    private static GameObject Creature(GameObject parent, string name, params Type[] components)
    {
        GameObject go = Prefab(parent, name, new[] { typeof(Rigidbody), typeof(CapsuleCollider) }.Concat(components).ToArray());
        // The creature's name is its prefab name here, whereas the game's creatures carry a
        // localization token such as $enemy_boar.
        go.GetComponent<Character>().m_name = name;
        go.GetComponent<Character>().m_flying = Flying.Contains(name);
        return go;
    }

    public static List<BaseUnityPlugin> LoadPlugin(Assembly assembly)
    {
        List<BaseUnityPlugin> loaded = Chainloader.LoadPlugins(assembly);
        Plugins.AddRange(loaded);
        return loaded;
    }

    // In the game's order: the vanilla prefabs are loaded, then the custom prefabs, items and pieces are registered.
    public static void RaiseJotunnEvents()
    {
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        PrefabManager.Instance.RaisePrefabsRegistered();
        ItemManager.Instance.RaiseItemsRegistered();
        PieceManager.Instance.RaisePiecesRegistered();
    }

    public static void RunFrames(int n)
    {
        for (int i = 0; i < n; i++) StandInLoop.RunFrame();
    }

    public static void RunCommand(string line) => Console.instance.TryRunCommand(line);

    // The player holds a key or a game button (the game's name for it, e.g. "Attack") until it is released.
    public static void Press(KeyCode key) => Input.Press(key);
    public static void Release(KeyCode key) => Input.Release(key);
    public static void Press(string button) => ZInput.Press(button);
    public static void Release(string button) => ZInput.Release(button);

    public static void Stop()
    {
        foreach (BaseUnityPlugin plugin in Plugins) if (plugin) UnityEngine.Object.Destroy(plugin.gameObject);
        Plugins.Clear();
        StandInLoop.Reset();
        Chainloader.PluginInfos.Clear();
        PrefabManager.Instance.Reset();
        ItemManager.Instance.Reset();
        PieceManager.Instance.Reset();
        CommandManager.Instance.CustomCommands.Clear();
        GUIManager.CustomGUIFront = GUIManager.CustomGUIBack = null;
        Root = null;
    }
}
