/*
 * Maps each progression tier to its biome, boss key, boss name and display name, and decides
 * whether a tier is unlocked from a boss-key lookup and the biomes entered so far. WorkGates
 * attaches a Gate (a tier plus an optional item) to ores, woods, animals, plants, stations and
 * built content, and resolves a gate to a GateState and a readable reason. Checks run either
 * against passed-in lookups or against the live world through Unlocks and
 * ProgressionNetwork.Current. Before that state exists, gates report Waiting, except a Meadows
 * gate with no item, which is always open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Fenvelor.Progression;

/// <summary>The bosses' unlocks, in the bosses' order. Tier 1 is the starting biome and needs none.</summary>
internal static class ProgressionTiers
{
    /// <summary>
    /// Lower bound for All and for the numeric range that TryParse accepts.
    /// </summary>
    internal const Tier First = Tier.Meadows;

    /// <summary>
    /// Upper bound for All and TryParse; a tier after this one is never enumerated or parsed.
    /// </summary>
    internal const Tier Last = Tier.DeepNorth;

    /// <summary>Every biome that belongs to a tier.</summary>
    internal const Heightmap.Biome TierBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth;

    /// <summary>
    /// Lazy iterator: each enumeration restarts at First and yields every enum value up to Last in
    /// ascending order, so the lookup arrays below need one entry per step.
    /// </summary>
    internal static IEnumerable<Tier> All {
        get {
            // Relies on tier values being consecutive integers, since t++ visits every value
            // between First and Last.
            for(var t = First; t <= Last; t++) yield return t;
        }
    }

    // Indexed by tier number minus one.
    private static readonly Heightmap.Biome[] Biomes = [Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth];
    /// <summary>
    /// The first entry is null because the starting tier has no boss. BossKey is never reached for
    /// First through Unlocked or Needs, because Unlocked short-circuits on tier == First and Needs
    /// is only called for locked tiers.
    /// </summary>
    private static readonly string?[] Keys = [null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"];
    /// <summary>
    /// Same layout as Keys: Swamp pairs "defeated_gdking" with "The Elder", so a locked Swamp reads
    /// "defeat The Elder".
    /// </summary>
    private static readonly string?[] Bosses = [null, "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader"];
    /// <summary>
    /// Display names; TryParse and the Needs texts also use them.
    /// </summary>
    private static readonly string[] Names = ["Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North"];

    /// <summary>
    /// No range check; a value outside First..Last throws IndexOutOfRangeException, and the same
    /// holds for the three accessors below.
    /// </summary>
    internal static Heightmap.Biome Biome(Tier tier) => Biomes[(int)tier - 1];

    /// <summary>
    /// The null-forgiving operator hides the null stored for First; callers must not use the result
    /// for the starting tier.
    /// </summary>
    internal static string BossKey(Tier tier) => Keys[(int)tier - 1]!;

    internal static string Boss(Tier tier) => Bosses[(int)tier - 1]!;

    internal static string Name(Tier tier) => Names[(int)tier - 1];

    /// <summary>The tier a biome belongs to, or false for a biome outside every tier.</summary>
    internal static bool TryTier(Heightmap.Biome biome, out Tier tier) {
        // Exact equality, so a combined flag value such as Meadows | Swamp matches no tier.
        foreach(var t in All) if(Biome(t) == biome) { tier = t; return true; }
        // The out value on failure is only a placeholder; callers must check the return value.
        tier = First;
        return false;
    }

    /// <summary>A typed tier, the number or the name: '3', 'Swamp', 'black forest' or 'ASHLANDS'.</summary>
    internal static bool TryParse(string? text, out Tier tier) {
        // Set before any early return so the out parameter is always assigned.
        tier = First;
        if(string.IsNullOrWhiteSpace(text)) return false;
        // Spaces are stripped and case is folded, so 'black forest', 'BlackForest' and 'BLACK
        // FOREST' all become 'blackforest'.
        var key = text!.Replace(" ", "").ToLowerInvariant();
        // A numeric string is treated only as a tier number and never falls through to the name
        // match, so '3' gives Swamp and '9' gives false.
        if(int.TryParse(key, out var number)) {
            if(number < (int)First || number > (int)Last) return false;
            tier = (Tier)number;
            return true;
        }
        // Matches either the display name or the enum name with spaces removed. 'mountains'
        // matches the Mountains tier, but 'mountain' matches neither form and fails.
        foreach(var t in All) if(key == Name(t).Replace(" ", "").ToLowerInvariant() || key == t.ToString().ToLowerInvariant()) { tier = t; return true; }
        return false;
    }

    /// <summary>The biome a localization key names ('$biome_blackforest' etc.).</summary>
    internal static Heightmap.Biome FromKnownName(string? name) {
        // Null or empty input yields None rather than throwing.
        if(string.IsNullOrEmpty(name)) return Heightmap.Biome.None;
        // Builds the key from the lowercased enum name, so Heightmap.Biome.BlackForest is compared
        // with "$biome_blackforest". The comparison is case-sensitive, so "$Biome_blackforest"
        // returns None.
        foreach(var b in Biomes) if(name == "$biome_" + b.ToString().ToLowerInvariant()) return b;
        return Heightmap.Biome.None;
    }

    /// <summary>Tier 1 needs nothing; every other tier needs its boss and a visit.</summary>
    internal static bool Unlocked(Tier tier, Func<string, bool>? bossKey, Heightmap.Biome entered)
        => tier == First || (bossKey != null && bossKey(BossKey(tier)) && (entered & Biome(tier)) != 0);

    /// <summary>
    /// Lists each unmet condition in a fixed order: boss first, then exploration. A null lookup
    /// counts as the boss not being defeated. Example: for Swamp with "defeated_gdking" set but no
    /// Swamp bit in entered, the result is just "explore the Swamp".
    /// </summary>
    private static List<string> Needs(Tier tier, Func<string, bool>? bossKey, Heightmap.Biome entered) {
        var needs = new List<string>();
        if(bossKey == null || !bossKey(BossKey(tier))) needs.Add("defeat " + Boss(tier));
        if((entered & Biome(tier)) == 0) needs.Add("explore the " + Name(tier));
        return needs;
    }

    /// <summary>
    /// Returns "" for an unlocked tier. For Swamp with neither condition met, it returns "defeat
    /// The Elder and explore the Swamp".
    /// </summary>
    internal static string NeedsText(Tier tier, Func<string, bool>? bossKey, Heightmap.Biome entered)
        => Unlocked(tier, bossKey, entered) ? "" : string.Join(" and ", Needs(tier, bossKey, entered));

    /// <summary>
    /// Example for that same Swamp case: "Swamp: locked (defeat The Elder and explore the Swamp)".
    /// An open tier gives "Swamp: unlocked".
    /// </summary>
    internal static string Describe(Tier tier, Func<string, bool>? bossKey, Heightmap.Biome entered)
        => Unlocked(tier, bossKey, entered) ? Name(tier) + ": unlocked" : Name(tier) + ": locked (" + string.Join(" and ", Needs(tier, bossKey, entered)) + ")";

    /// <summary>One line: the tier's name and whether it is unlocked or what it still needs.</summary>
    internal static string LockedReason(Tier tier, Func<string, bool>? bossKey, Heightmap.Biome entered)
        => Unlocked(tier, bossKey, entered) ? Name(tier) + " unlocked" : Name(tier) + " locked: " + string.Join(" and ", Needs(tier, bossKey, entered));
}

/// <summary>A tier and, optionally, an item that must have been obtained.</summary>
internal readonly struct Gate
{
    /// <summary>
    /// Compared against Meadows in WorkGates.Check; a Meadows gate with no item is treated as
    /// always open.
    /// </summary>
    internal readonly Tier Tier;
    /// <summary>
    /// Prefab name of the required item; null means only the tier matters.
    /// </summary>
    internal readonly string? Item;

    /// <summary>
    /// The item defaults to null, so new Gate(Tier.Swamp) gates on the tier alone.
    /// </summary>
    internal Gate(Tier tier, string? item = null) { this.Tier = tier; Item = item; }

    /// <summary>
    /// Example: the Wolf gate prints "Mountains + WolfPelt", and a gate with no item prints just
    /// the tier name.
    /// </summary>
    public override string ToString() => ProgressionTiers.Name(this.Tier) + (Item != null ? " + " + Item : "");
}

/// <summary>Gates on work targets, stations and content: a tier and, for some, an item that must have been obtained.</summary>
internal static class WorkGates
{
    /// <summary>
    /// Returned by Reason for the Waiting state, and matches the text in Unlocks.TiersLine.
    /// </summary>
    internal const string WaitingReason = "Waiting for the world's progression state";

    /// <summary>Animals keyed by prefab hash, built on first use.</summary>
    private static Dictionary<int, Gate>? animalHashes;

    /// <summary>
    /// The order of checks matters. A Meadows gate with no item is open even before the world state
    /// is ready. Every other gate reports Waiting until ready, then TierLocked, then NotObtained.
    /// Example: the Deer gate (Meadows, DeerHide) reports Waiting before ready, and NotObtained
    /// once ready if DeerHide is not obtained.
    /// </summary>
    internal static GateState Check(Gate gate, bool ready, Func<Tier, bool> tierUnlocked, Func<string, bool> obtained) {
        if(gate.Tier == Tier.Meadows && gate.Item == null) return GateState.Open;
        if(!ready) return GateState.Waiting;
        if(!tierUnlocked(gate.Tier)) return GateState.TierLocked;
        if(gate.Item != null && !obtained(gate.Item)) return GateState.NotObtained;
        return GateState.Open;
    }

    /// <summary>Why a gate is closed, or null when it is open.</summary>
    internal static string? Reason(Gate gate, GateState state, Func<string, bool>? bossKey, Heightmap.Biome entered, Func<string, string>? itemName) => state switch {
        GateState.Waiting => WaitingReason,
        GateState.TierLocked => ProgressionTiers.LockedReason(gate.Tier, bossKey, entered),
        GateState.NotObtained => (itemName?.Invoke(gate.Item!) ?? gate.Item!) + " not obtained yet",
        _ => null,
    };

    /// <summary>The gate against the live world state.</summary>
    internal static GateState Check(Gate gate) => Check(gate, Unlocks.Ready, TierUnlocked, Obtained);

    /// <summary>
    /// Fills in the live lookups; when ProgressionNetwork.Current is null, entered falls back to
    /// None, so every tier past the first lists "explore".
    /// </summary>
    internal static string? Reason(Gate gate, GateState state) => Reason(gate, state, BossKeys, ProgressionNetwork.Current?.Entered ?? Heightmap.Biome.None, ItemNames);

    /// <summary>A missing gate is open.</summary>
    internal static GateState Check(Gate? gate, out string? reason) {
        // Cleared first, so an open or missing gate always leaves reason null.
        reason = null;
        // A null gate counts as open with no reason.
        if(gate is not { } g) return GateState.Open;
        var state = Check(g);
        // The reason is built only for closed states, since Reason returns null for Open anyway.
        if(state != GateState.Open) reason = Reason(g, state);
        return state;
    }

    /// <summary>
    /// Same result as Check(gate, out _) but never builds the reason text.
    /// </summary>
    internal static bool Open(Gate? gate) => gate is not { } g || Check(g) == GateState.Open;

    /// <summary>
    /// Open exactly when Check returns Open; the reason comes back null in that case.
    /// </summary>
    internal static bool Open(Gate? gate, out string? reason) => Check(gate, out reason) == GateState.Open;

    /// <summary>
    /// Falls back to the raw prefab string when ObjectDB is absent, the prefab is unknown, or its
    /// shared name is empty. The name is localized only when a Localization instance exists.
    /// </summary>
    internal static string ItemName(string? prefab) {
        var item = prefab != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var name = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
        if(string.IsNullOrEmpty(name)) return prefab!;
        return Localization.instance == null ? name! : Localization.instance.Localize(name);
    }

    /// <summary>
    /// Picks the highest-tier entry among the drops, using table order and drop order only to break
    /// ties. Example: drops ["CopperOre", "IronOre"] against Ores give Gate(Swamp, "IronOre"). The
    /// comparison is strictly greater, so ["CopperOre", "TinOre"] keeps CopperOre. Null or
    /// unmatched drops give null.
    /// </summary>
    private static Gate? Most((string item, Tier tier)[] table, IEnumerable<string>? drops) {
        Gate? best = null;
        if(drops == null) return best;
        foreach(var i in drops) foreach(var e in table)
            if(e.item == i && (best == null || (int)e.tier > (int)best.Value.Tier)) best = new Gate(e.tier, e.item);
        return best;
    }

    /// <summary>
    /// The gate carries the winning ore as its item, so it also requires that ore to be obtained.
    /// </summary>
    internal static Gate? Ore(IEnumerable<string>? drops) => Most(Ores, drops);

    /// <summary>
    /// FineWood is gated at Meadows but still carries its item, so a FineWood gate is not the
    /// always-open case in Check.
    /// </summary>
    internal static Gate? Wood(IEnumerable<string>? drops) => Most(Woods, drops);

    /// <summary>
    /// Lookup by exact, case-sensitive prefab name; unlisted animals have no gate.
    /// </summary>
    internal static Gate? Animal(string? prefab) => prefab != null && Animals.TryGetValue(prefab, out var gate) ? gate : null;

    /// <summary>
    /// Same gates keyed by the stable hash of each animal's name.
    /// </summary>
    internal static Gate? Animal(int prefabHash) {
        // Built once, on the first hash lookup, and reused afterwards.
        animalHashes ??= Animals.ToDictionary(a => a.Key.GetStableHashCode(), a => a.Value);
        return animalHashes.TryGetValue(prefabHash, out var gate) ? gate : null;
    }

    /// <summary>
    /// Keyed by family name as listed, including spaced names such as "Frost fir".
    /// </summary>
    internal static Gate? Plant(string? family) => family != null && Plants.TryGetValue(family, out var gate) ? gate : null;

    /// <summary>
    /// Unlisted or null stations count as Meadows rather than ungated.
    /// </summary>
    internal static Tier Station(string? prefab) => prefab != null && Stations.TryGetValue(prefab, out var tier) ? tier : Tier.Meadows;

    /// <summary>
    /// Unlike Station, returns null for unlisted prefabs, so callers can tell ungated content
    /// apart.
    /// </summary>
    internal static Tier? ContentTier(string? prefab) => prefab != null && Content.TryGetValue(prefab, out var tier) ? tier : null;

    /// <summary>
    /// Live key view of the content table.
    /// </summary>
    internal static IEnumerable<string> ContentPrefabs => Content.Keys;

    /// <summary>Every work target gated at this tier, one per name, ordered by kind.</summary>
    internal static List<Target> TargetsAt(Tier tier) {
        // Collects animals, plants, woods and ores for one tier, then keeps the first target per
        // name and sorts by kind.
        var all = new List<Target>();
        // Names containing '_' are skipped, which drops Boar_piggy, Wolf_cub, Lox_Calf and
        // Fenvelor_Fawn. The icon is "Trophy" plus the name.
        all.AddRange(Animals.Where(a => a.Value.Tier == tier && a.Key.IndexOf('_') < 0).Select(a => new Target(TargetKind.Animal, a.Key, "Trophy" + a.Key)));
        // Families with a seed become Tree targets with the seed as icon; the rest become Plant
        // targets with their gate item as icon.
        foreach(var p in Plants.Where(p => p.Value.Tier == tier)) all.Add(TreeSeeds.TryGetValue(p.Key, out var seed) ? new Target(TargetKind.Tree, p.Key, seed) : new Target(TargetKind.Plant, p.Key, p.Value.Item!));
        // Woods and ores are named by their localized item name, so their names depend on ObjectDB
        // and Localization being loaded.
        all.AddRange(Woods.Where(w => w.tier == tier).Select(w => new Target(TargetKind.Tree, ItemName(w.item), w.item)));
        all.AddRange(Ores.Where(o => o.tier == tier).Select(o => new Target(TargetKind.Ore, ItemName(o.item), o.item)));
        // Duplicate names keep the first entry added. OrderBy is stable, so targets follow
        // TargetKind order (Animal, Tree, Plant, Ore) and keep insertion order within a kind.
        // Example: Black Forest gives the trees Fir, Pine and the RoundLog wood, then Carrot and
        // Blueberry, then the copper and tin ores.
        return all.GroupBy(t => t.Name, StringComparer.Ordinal).Select(g => g.First()).OrderBy(t => t.Kind).ToList();
    }

    /// <summary>The content audit: every prefab name the gates name, checked against the build's prefabs.</summary>
    internal static List<string> Missing(Func<string, bool> exists)
        => Ores.Select(o => o.item).Concat(Woods.Select(w => w.item)).Concat(Animals.Keys).Concat(Animals.Values.Concat(Plants.Values).Where(g => g.Item != null).Select(g => g.Item!))
            .Concat(Stations.Keys).Concat(Content.Keys).Concat(TreeSeeds.Values).Concat(Animals.Keys.Where(a => a.IndexOf('_') < 0).Select(a => "Trophy" + a))
            .Distinct(StringComparer.Ordinal).Where(n => !exists(n)).ToList();

    /// <summary>
    /// Runs the content audit against Jotunn's prefab registry.
    /// </summary>
    internal static void LogMissing() {
        var missing = Missing(name => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name) != null);
        // Logs nothing when every named prefab exists; otherwise logs one warning listing them
        // all.
        if(missing.Count > 0) Jotunn.Logger.LogWarning("Fenvelor 0.5 gates name prefabs the game does not have: " + string.Join(", ", missing));
    }

    /// <summary>Cached delegates for the shared checks.</summary>
    private static readonly Func<Tier, bool> TierUnlocked = Unlocks.IsTierUnlocked;

    /// <summary>
    /// Backs the obtained-item test in the live Check overload.
    /// </summary>
    private static readonly Func<string, bool> Obtained = Unlocks.IsObtained;

    /// <summary>
    /// Boss-key lookup passed to ProgressionTiers through the live Reason overload.
    /// </summary>
    private static readonly Func<string, bool> BossKeys = Unlocks.BossKey;

    /// <summary>
    /// Lets the NotObtained reason show a localized item name.
    /// </summary>
    private static readonly Func<string, string> ItemNames = ItemName;

    /// <summary>Ores and the tier each is gated at.</summary>
    private static readonly (string item, Tier tier)[] Ores = [("CopperOre", Tier.BlackForest), ("TinOre", Tier.BlackForest), ("IronScrap", Tier.Swamp), ("IronOre", Tier.Swamp), ("SilverOre", Tier.Mountains), ("Obsidian", Tier.Mountains), ("BlackMetalScrap", Tier.Plains), ("CopperScrap", Tier.Mistlands), ("FlametalOreNew", Tier.Ashlands), ("GoldOre", Tier.DeepNorth)];

    /// <summary>Woods and the tier each is gated at.</summary>
    private static readonly (string item, Tier tier)[] Woods = [("FineWood", Tier.Meadows), ("RoundLog", Tier.BlackForest), ("ElderBark", Tier.Swamp), ("YggdrasilWood", Tier.Mistlands), ("Blackwood", Tier.Ashlands), ("Frostwood", Tier.DeepNorth)];

    /// <summary>Animals by prefab: their tier and the item that must have been obtained.</summary>
    private static readonly Dictionary<string, Gate> Animals = new(StringComparer.Ordinal) {
        ["Boar"] = new(Tier.Meadows), ["Boar_piggy"] = new(Tier.Meadows), ["Deer"] = new(Tier.Meadows, "DeerHide"), ["Fenvelor_Fawn"] = new(Tier.Meadows, "DeerHide"),
        ["Wolf"] = new(Tier.Mountains, "WolfPelt"), ["Wolf_cub"] = new(Tier.Mountains, "WolfPelt"),
        ["Lox"] = new(Tier.Plains, "LoxPelt"), ["Lox_Calf"] = new(Tier.Plains, "LoxPelt"),
    };

    /// <summary>Plants by family: their tier and the item that must have been obtained.</summary>
    private static readonly Dictionary<string, Gate> Plants = new(StringComparer.Ordinal) {
        ["Beech"] = new(Tier.Meadows), ["Birch"] = new(Tier.Meadows, "FineWood"), ["Oak"] = new(Tier.Meadows, "FineWood"),
        ["Fir"] = new(Tier.BlackForest), ["Pine"] = new(Tier.BlackForest, "RoundLog"), ["Frost fir"] = new(Tier.DeepNorth, "FirConeFrost"),
        ["Raspberry"] = new(Tier.Meadows, "Raspberry"), ["Carrot"] = new(Tier.BlackForest, "CarrotSeeds"), ["Blueberry"] = new(Tier.BlackForest, "Blueberries"),
        ["Turnip"] = new(Tier.Swamp, "TurnipSeeds"), ["Onion"] = new(Tier.Mountains, "OnionSeeds"),
        ["Barley"] = new(Tier.Plains, "Barley"), ["Flax"] = new(Tier.Plains, "Flax"), ["Cloudberry"] = new(Tier.Plains, "Cloudberry"),
        ["Jotun puffs"] = new(Tier.Mistlands, "MushroomJotunPuffs"), ["Magecap"] = new(Tier.Mistlands, "MushroomMagecap"),
        ["Oats"] = new(Tier.DeepNorth, "OatSeeds"), ["Kale"] = new(Tier.DeepNorth, "KaleSeeds"), ["Poteitr"] = new(Tier.DeepNorth, "PoteitrSeeds"),
    };

    /// <summary>Crafting stations and their tier; unlisted stations count as Meadows.</summary>
    private static readonly Dictionary<string, Tier> Stations = new(StringComparer.Ordinal) {
        ["piece_workbench"] = Tier.Meadows, ["piece_cookingstation"] = Tier.Meadows, ["piece_beehive"] = Tier.Meadows,
        ["forge"] = Tier.BlackForest, ["smelter"] = Tier.BlackForest, ["charcoal_kiln"] = Tier.BlackForest, ["piece_cauldron"] = Tier.BlackForest, ["piece_MeadCauldron"] = Tier.BlackForest, ["fermenter"] = Tier.BlackForest,
        ["piece_stonecutter"] = Tier.Swamp, ["piece_cookingstation_iron"] = Tier.Swamp, ["incinerator"] = Tier.Swamp, ["piece_preptable"] = Tier.Swamp, ["piece_birdnest"] = Tier.Swamp,
        ["piece_artisanstation"] = Tier.Plains, ["blastfurnace"] = Tier.Plains, ["piece_oven"] = Tier.Plains, ["piece_spinningwheel"] = Tier.Plains, ["windmill"] = Tier.Plains,
        ["blackforge"] = Tier.Mistlands, ["piece_magetable"] = Tier.Mistlands, ["eitrrefinery"] = Tier.Mistlands, ["piece_sapcollector"] = Tier.Mistlands,
        ["piece_FrostKiln"] = Tier.DeepNorth, ["piece_FrostFoundry"] = Tier.DeepNorth,
    };

    /// <summary>Built content and its tier.</summary>
    private static readonly Dictionary<string, Tier> Content = new(StringComparer.Ordinal) {
        ["Fenvelor_CommandWand"] = Tier.Meadows, ["Fenvelor_FarmPost"] = Tier.Meadows, ["Fenvelor_SpiritOffering"] = Tier.Meadows, ["Fenvelor_FeedingTrough"] = Tier.Meadows,
        ["Fenvelor_TreePost"] = Tier.Meadows, ["Fenvelor_TreeOffering"] = Tier.Meadows,
        ["Fenvelor_PlantingPost"] = Tier.BlackForest, ["Fenvelor_PlantOffering"] = Tier.BlackForest, ["Fenvelor_MiningPost"] = Tier.BlackForest, ["Fenvelor_MiningOffering"] = Tier.BlackForest,
        ["Fenvelor_HaulerPost"] = Tier.BlackForest, ["Fenvelor_HaulerOffering"] = Tier.BlackForest, ["Fenvelor_GeneralOffering"] = Tier.BlackForest,

        ["Fenvelor_HarvestRune"] = Tier.Meadows,
        ["Fenvelor_WindChime"] = Tier.Swamp, ["Fenvelor_CompanionRune"] = Tier.Mountains,
        ["Fenvelor_TreeActionRune"] = Tier.BlackForest, ["Fenvelor_TreeHarvestRune"] = Tier.Swamp, ["Fenvelor_TreeCompanionUpgrade"] = Tier.Mountains,
        ["Fenvelor_CropActionRune"] = Tier.Swamp, ["Fenvelor_FieldRune"] = Tier.Swamp, ["Fenvelor_CropCompanionUpgrade"] = Tier.Plains,
        ["Fenvelor_GeneralActionRune"] = Tier.Swamp, ["Fenvelor_GeneralTravelChime"] = Tier.Mountains, ["Fenvelor_GeneralCompanionUpgrade"] = Tier.Plains,
        ["Fenvelor_HaulerRelay"] = Tier.Swamp, ["Fenvelor_HaulerCargoRune"] = Tier.Swamp, ["Fenvelor_HaulerWindChime"] = Tier.Mountains, ["Fenvelor_HaulerCompanionRune"] = Tier.Plains,
        ["Fenvelor_MiningWard"] = Tier.Swamp, ["Fenvelor_MiningBeacon"] = Tier.Mountains, ["Fenvelor_MiningLodge"] = Tier.Plains,
        ["Fenvelor_RenewalRune"] = Tier.Plains, ["FenvelorLightningRune"] = Tier.Swamp, ["Fenvelor_SerpentDepot"] = Tier.Swamp,
        ["Fenvelor_Vault"] = Tier.Swamp, ["Fenvelor_VaultUpgrade1"] = Tier.Mountains, ["Fenvelor_VaultUpgrade2"] = Tier.Plains, ["Fenvelor_VaultUpgrade3"] = Tier.Mistlands,
        ["Fenvelor_RaspberrySeedling"] = Tier.Meadows, ["Fenvelor_BlueberrySeedling"] = Tier.BlackForest, ["Fenvelor_CloudberrySeedling"] = Tier.Plains,

        ["Fenvelor_SkaldLectern"] = Tier.Meadows, ["Fenvelor_ReevesBoard"] = Tier.Meadows,
    };

    /// <summary>The seed item each tree family grows from.</summary>
    private static readonly Dictionary<string, string> TreeSeeds = new(StringComparer.Ordinal) {
        ["Beech"] = "BeechSeeds", ["Birch"] = "BirchSeeds", ["Oak"] = "Acorn", ["Fir"] = "FirCone", ["Pine"] = "PineCone", ["Frost fir"] = "FirConeFrost",
    };

    /// <summary>
    /// One entry in the TargetsAt list.
    /// </summary>
    internal readonly struct Target
    {
        /// <summary>
        /// Sort key in TargetsAt.
        /// </summary>
        internal readonly TargetKind Kind;
        /// <summary>
        /// Name is the key that duplicates are removed by; Icon is a prefab name (trophy, seed,
        /// gate item or the wood or ore itself).
        /// </summary>
        internal readonly string Name, Icon;

        /// <summary>
        /// Stores the three values as given, with no checks.
        /// </summary>
        internal Target(TargetKind kind, string name, string icon) { Kind = kind; Name = name; Icon = icon; }
    }

    /// <summary>
    /// The declaration order is the display order, because TargetsAt sorts by this enum.
    /// </summary>
    internal enum TargetKind { Animal, Tree, Plant, Ore }
}
