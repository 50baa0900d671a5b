/*
 * Builds and caches, per station prefab name, the list of outputs a station can produce, reading
 * the game's recipe database and the conversion tables on crafting, smelter, cooking, fermenter,
 * beehive, sap collector and incinerator components. For returns the cached list, and Get, Known
 * and Alternatives query entries from it. Requirements turns a recipe, a chosen ingredient
 * alternative and a pool of items into prefab, amount and quality needs. PlanIngredients splits
 * those needs across tray, carried and source items, working on clones through Take and Count.
 * Product then turns the consumed items into output stacks built by NewItems, while the static
 * cache is rebuilt whenever the ObjectDB instance or its recipe count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.General;

internal static class GeneralRecipes
{
    /// <summary>
    /// The ObjectDB instance the cache was built from; a different instance means every cached list
    /// is stale.
    /// </summary>
    private static ObjectDB database;
    /// <summary>
    /// Recipe count seen at build time; -1 can never equal a real count, so the next For call
    /// always rebuilds.
    /// </summary>
    private static int recipeCount = -1;
    /// <summary>
    /// Keyed by station prefab name, so every placed copy of the same prefab shares one list
    /// instance.
    /// </summary>
    private static readonly Dictionary<string, List<GeneralRecipe>> cache = new();

    /// <summary>
    /// Resets all three pieces of cache state together, so the next For call starts from a fresh
    /// snapshot.
    /// </summary>
    internal static void Clear()
    {
        cache.Clear();
        database = null;
        recipeCount = -1;
    }

    internal static IReadOnlyList<GeneralRecipe> For(GameObject station)
    {
        if (station == null || ObjectDB.instance == null) return Array.Empty<GeneralRecipe>();
        // Only a new database instance or a changed recipe count triggers a rebuild; edits that
        // keep the count the same reuse the old lists.
        if (!ReferenceEquals(database, ObjectDB.instance) || recipeCount != ObjectDB.instance.m_recipes.Count)
        {
            Clear();
            database = ObjectDB.instance;
            recipeCount = database.m_recipes.Count;
        }
        // The prefab name, not the instance, is the key, so per-instance component differences are
        // not reflected after the first build.
        string key = Utils.GetPrefabName(station);
        if (cache.TryGetValue(key, out var existing)) return existing;
        var list = Build(station);
        cache[key] = list;
        return list;
    }

    private static bool DlcInstalled(ItemDrop item)
    {
        string dlc = item.m_itemData.m_shared.m_dlc;
        // An empty DLC tag counts as base game; a tagged item is rejected when no DLC manager
        // exists.
        return string.IsNullOrEmpty(dlc) || (DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(dlc));
    }

    private static List<GeneralRecipe> Build(GameObject station)
    {
        var recipes = new List<GeneralRecipe>();
        GeneralFamily family = GeneralStations.Family(station);
        // Each family reads its own component, so the station must carry the component matching
        // what GeneralStations.Family reports.
        if (family == GeneralFamily.Craft)
        {
            CraftingStation craft = station.GetComponent<CraftingStation>();
            // Stations are matched by m_name rather than by reference, upgrade-only recipes are
            // skipped, and an upgrader station yields no recipes at all.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && !recipe.m_noCraftOnlyUpgrade && recipe.m_item != null && !craft.m_upgrader && recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == craft.m_name && DlcInstalled(recipe.m_item))
                    recipes.Add(new GeneralRecipe { Id = "recipe:" + recipe.name, Native = recipe, Output = recipe.m_item, Amount = recipe.m_amount, Family = family });
        }
        else if (family == GeneralFamily.Smelter)
        {
            Smelter smelter = station.GetComponent<Smelter>();
            // Collects the wood-to-coal conversions that feed the combined "all wood" entry,
            // matched by prefab name.
            var wood = smelter.m_conversion.Where(c => c.m_from != null && c.m_to != null && c.m_to.name == "Coal" && (c.m_from.name == "Wood" || c.m_from.name == "FineWood" || c.m_from.name == "RoundLog")).ToArray();
            // Added only for fuel-less smelters that have at least one wood conversion; the output
            // comes from the first match, and the individual conversions are still added below.
            if (smelter.m_maxFuel == 0 && wood.Length > 0) recipes.Add(new GeneralRecipe { Id = "smelt:allwood", InputOptions = wood.Select(c => c.m_from).ToArray(), Output = wood[0].m_to, Family = family });
            // A conversion with a null input gets the id "smelt:" with nothing after it.
            foreach (Smelter.ItemConversion conversion in station.GetComponent<Smelter>().m_conversion)
                if (conversion.m_to != null) recipes.Add(new GeneralRecipe { Id = "smelt:" + (conversion.m_from != null ? conversion.m_from.name : ""), Input = conversion.m_from, Output = conversion.m_to, Family = family });
        }
        else if (family == GeneralFamily.Cooking)
        {
            CookingStation cooking = station.GetComponent<CookingStation>();
            // Amount is the output prefab's stack size, floored at 1, so a zero stack still yields
            // one item.
            foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                if (conversion.m_from != null && conversion.m_to != null) recipes.Add(new GeneralRecipe { Id = "cook:" + conversion.m_from.name, Input = conversion.m_from, Output = conversion.m_to, Amount = Math.Max(1,conversion.m_to.m_itemData.m_stack), RecordsCrafter = cooking.m_recordCrafter, FullDurability = cooking.m_spawnFullDurability, Family = family });
        }
        else if (family == GeneralFamily.Fermenter)
        {
            // Amount multiplies produced items by stack size, for example 6 produced with a stack
            // of 1 gives 6; checked makes an overflow throw instead of wrapping.
            foreach (Fermenter.ItemConversion conversion in station.GetComponent<Fermenter>().m_conversion)
                if (conversion.m_from != null && conversion.m_to != null) recipes.Add(new GeneralRecipe { Id = "ferment:" + conversion.m_from.name, Input = conversion.m_from, Output = conversion.m_to, Amount = checked(conversion.m_producedItems * Math.Max(1,conversion.m_to.m_itemData.m_stack)), Family = family });
        }
        else if (family == GeneralFamily.Hive)
            recipes.Add(new GeneralRecipe { Id = "collect:honey", Output = station.GetComponent<Beehive>().m_honeyItem, Family = family });
        else if (family == GeneralFamily.Sap)
            recipes.Add(new GeneralRecipe { Id = "collect:sap", Output = station.GetComponent<SapCollector>().m_spawnItem, Family = family });
        else if (family == GeneralFamily.Incinerator)
        {
            Incinerator incinerator = station.GetComponent<Incinerator>();
            // The catch-all entry comes first, and each known item prefab then gets its own entry.
            recipes.Add(new GeneralRecipe { Id = "obliterate:all", Output = incinerator.m_defaultResult, Family = family });
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop input = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!input) continue;
                // Picks the highest-priority conversion naming this item with a positive amount,
                // where the conversion either needs only one ingredient or lists exactly one
                // requirement; the ordering is stable, so equal priorities keep their declared
                // order.
                Incinerator.IncineratorConversion conversion = incinerator.m_conversions.OrderByDescending(c => c.m_priority).FirstOrDefault(c => c.m_requirements != null && (c.m_requireOnlyOneIngredient || c.m_requirements.Count == 1) && c.m_requirements.Any(r => r.m_resItem != null && r.m_resItem.name == input.name && r.m_amount > 0));
                ItemDrop output = conversion?.m_result ?? incinerator.m_defaultResult;
                // Without a matching conversion, the incinerator's default cost applies; otherwise
                // the cost is that conversion's amount for this item.
                int cost = conversion == null ? incinerator.m_defaultCost : conversion.m_requirements.First(r => r.m_resItem.name == input.name).m_amount;
                // Items with no usable output or a non-positive cost get no entry.
                if (output && cost > 0) recipes.Add(new GeneralRecipe { Id = "obliterate:" + input.name, Input = input, InputAmount = cost, Output = output, Amount = conversion?.m_resultAmount ?? 1, Family = family });
            }
        }
        // Drops duplicate ids, keeping the first occurrence and the original order; for example,
        // two recipes sharing a name keep only the earlier one.
        return recipes.GroupBy(r => r.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Linear search of the cached list; returns null for an unknown id.
    /// </summary>
    internal static GeneralRecipe Get(GameObject station, string id) => For(station).FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Native recipes are known by the output's shared name; others count as known when they have
    /// no input, or when the input is known as a material or recipe.
    /// </summary>
    internal static bool Known(GeneralRecipe recipe, Player player)
    {
        if (recipe == null || player == null) return false;
        if (recipe.Native) return player.IsRecipeKnown(recipe.Native.m_item.m_itemData.m_shared.m_name);
        return recipe.Input == null || player.IsMaterialKnown(recipe.Input.m_itemData.m_shared.m_name) || player.IsRecipeKnown(recipe.Input.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// Only native one-ingredient recipes have alternatives: distinct prefab names of non-upgrader
    /// resources with a positive quality-1 amount.
    /// </summary>
    internal static string[] Alternatives(GeneralRecipe recipe)
        => !recipe?.Native || !recipe.Native.m_requireOnlyOneIngredient
            ? Array.Empty<string>()
            : recipe.Native.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).Select(r => r.m_resItem.name).Distinct().ToArray();

    internal static List<GeneralRequirement> Requirements(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> available)
    {
        return Requirements(recipe, alternative, available, 1);
    }

    internal static List<GeneralRequirement> Requirements(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> available, int machineCapacity)
        => Requirements(recipe, alternative, available, machineCapacity, 1);

    /// <summary>
    /// Quality -1 in a returned requirement means any quality is accepted.
    /// </summary>
    internal static List<GeneralRequirement> Requirements(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> available, int machineCapacity, int batches)
    {
        var requirements = new List<GeneralRequirement>();
        if (recipe == null) return null;
        if (!recipe.Native)
        {
            // Smelters take accepted items grouped by prefab, in order of first appearance, until
            // machineCapacity is used up; for example, capacity 10 with wood 6 and fine wood 8 in
            // an all-wood recipe gives 6 and 4.
            if (recipe.Family == GeneralFamily.Smelter)
            {
                int remainingCapacity = machineCapacity;
                foreach (IGrouping<string, ItemDrop.ItemData> group in available.Where(i => i.m_stack > 0 && Accepts(recipe, alternative, i)).GroupBy(i => i.m_dropPrefab.name))
                {
                    int amount = Math.Min(remainingCapacity, group.Sum(i => i.m_stack));
                    if (amount > 0) requirements.Add(new GeneralRequirement(group.Key, amount, -1));
                    remainingCapacity -= amount;
                    if (remainingCapacity <= 0) break;
                }
                // If nothing was accepted, control falls through to the single-input handling
                // below.
                if (requirements.Count > 0) return requirements;
            }
            if (recipe.AllWood)
            {
                // Prefers the first accepted item actually available, and otherwise falls back to
                // the first listed input option.
                GameObject input = available.FirstOrDefault(i => i.m_stack > 0 && Accepts(recipe, alternative, i))?.m_dropPrefab ?? recipe.InputOptions.FirstOrDefault()?.gameObject;
                if (!input) return null;
                requirements.Add(new GeneralRequirement(input.name, recipe.InputAmount, -1));
            }
            else if (recipe.Input)
                requirements.Add(new GeneralRequirement(recipe.Input.name, recipe.InputAmount * (recipe.Family == GeneralFamily.Cooking ? batches : 1), -1));
            return requirements;
        }
        foreach (Piece.Requirement requirement in recipe.Native.m_resources)
        {
            // Amounts are read at quality 1 and multiplied by batches.
            if (!requirement.m_resItem || requirement.m_upgraderResource || requirement.GetAmount(1) <= 0) continue;
            if (recipe.Native.m_requireOnlyOneIngredient && requirement.m_resItem.name != alternative) continue;
            int quality = -1;
            if (recipe.Native.m_requireOnlyOneIngredient)
            {
                var matching = available.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == alternative).ToList();
                // Chooses the lowest quality whose total stack covers the need, otherwise the
                // lowest quality present, otherwise 1; for example, needing 2 with one quality-1
                // item and three quality-2 items picks 2.
                quality = matching.GroupBy(i => i.m_quality).OrderBy(g => g.Key).FirstOrDefault(g => g.Sum(i => i.m_stack) >= requirement.GetAmount(1) * batches)?.Key ?? matching.OrderBy(i => i.m_quality).FirstOrDefault()?.m_quality ?? 1;
            }
            requirements.Add(new GeneralRequirement(requirement.m_resItem.name, requirement.GetAmount(1) * batches, quality));
        }
        // A one-ingredient recipe must resolve to exactly one requirement, so an alternative
        // matching no resource yields null.
        return recipe.Native.m_requireOnlyOneIngredient && requirements.Count != 1 ? null : requirements;
    }

    internal static bool Accepts(GeneralRecipe recipe, string alternative, ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab || recipe == null) return false;
        // The all-wood and native checks below compare by prefab name, never by reference.
        if (recipe.DestroyAll) return true;
        if (recipe.AllWood) return recipe.InputOptions.Any(i => i && i.name == item.m_dropPrefab.name);
        if (!recipe.Native) return recipe.Input && recipe.Input.name == item.m_dropPrefab.name;
        return recipe.Native.m_resources.Any(r => r.m_resItem
            && !r.m_upgraderResource
            && r.GetAmount(1) > 0
            && r.m_resItem.name == item.m_dropPrefab.name
            && (!recipe.Native.m_requireOnlyOneIngredient || alternative == r.m_resItem.name));
    }

    internal static bool PlanIngredients(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> trayItems, IEnumerable<ItemDrop.ItemData> carriedItems, IEnumerable<ItemDrop.ItemData> sourceItems, out List<GeneralRequirement> requirements, out List<ItemDrop.ItemData> consumed, out List<GeneralRequirement> missing)
    {
        return PlanIngredients(recipe, alternative, trayItems, carriedItems, sourceItems, out requirements, out consumed, out missing, 1);
    }

    internal static bool PlanIngredients(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> trayItems, IEnumerable<ItemDrop.ItemData> carriedItems, IEnumerable<ItemDrop.ItemData> sourceItems, out List<GeneralRequirement> requirements, out List<ItemDrop.ItemData> consumed, out List<GeneralRequirement> missing, int machineCapacity)
        => PlanIngredients(recipe, alternative, trayItems, carriedItems, sourceItems, out requirements, out consumed, out missing, machineCapacity, 1);

    /// <summary>
    /// Clones the inputs so planning never changes the caller's items; the requirements see all
    /// three pools combined.
    /// </summary>
    internal static bool PlanIngredients(GeneralRecipe recipe, string alternative, IEnumerable<ItemDrop.ItemData> trayItems, IEnumerable<ItemDrop.ItemData> carriedItems, IEnumerable<ItemDrop.ItemData> sourceItems, out List<GeneralRequirement> requirements, out List<ItemDrop.ItemData> consumed, out List<GeneralRequirement> missing, int machineCapacity, int batches)
    {
        var remainingTray = trayItems.Select(i => i.Clone()).ToList();
        var remainingCarried = carriedItems.Select(i => i.Clone()).ToList();
        var remainingSource = sourceItems.Select(i => i.Clone()).ToList();
        consumed = new List<ItemDrop.ItemData>(); missing = new List<GeneralRequirement>();
        requirements = Requirements(recipe, alternative, remainingTray.Concat(remainingCarried).Concat(remainingSource), machineCapacity, batches);
        if (requirements == null) return false;
        bool sourceComplete = true;
        // Each need is filled from the tray first, then from carried items, and the rest from the
        // source.
        foreach (GeneralRequirement requirement in requirements)
        {
            int fromTray = Math.Min(requirement.Amount, Count(remainingTray, requirement));
            Take(remainingTray, requirement, fromTray, consumed);
            int fromCarried = Math.Min(requirement.Amount - fromTray, Count(remainingCarried, requirement));
            Take(remainingCarried, requirement, fromCarried, consumed);
            int fromSource = requirement.Amount - fromTray - fromCarried;
            if (fromSource == 0) continue;
            // Missing records what must come from the source, whether or not the source can cover
            // it.
            missing.Add(new GeneralRequirement(requirement.Prefab, fromSource, requirement.Quality));
            // Source items are taken only when they cover the whole remainder; for example,
            // needing 10 with tray 3, carried 4 and source 2 records 3 missing and returns false,
            // while the tray and carried takes stay in consumed.
            if (Count(remainingSource, requirement) < fromSource) sourceComplete = false;
            else Take(remainingSource, requirement, fromSource, consumed);
        }
        return sourceComplete;
    }

    internal static bool Take(List<ItemDrop.ItemData> inventory, GeneralRequirement requirement, int requested, List<ItemDrop.ItemData> taken)
    {
        int remaining = requested;
        // Iterates over a snapshot because emptied stacks are removed from the list inside the
        // loop.
        foreach (ItemDrop.ItemData item in inventory.ToArray())
        {
            if (remaining == 0) break;
            if (!item.m_dropPrefab || item.m_dropPrefab.name != requirement.Prefab || (requirement.Quality >= 0 && item.m_quality != requirement.Quality)) continue;
            // Each taken portion is a clone carrying just the taken count, while the original
            // stack shrinks in place.
            int amount = Math.Min(item.m_stack, remaining); var copy = item.Clone(); copy.m_stack = amount; taken.Add(copy); item.m_stack -= amount; remaining -= amount;
            if (item.m_stack == 0) inventory.Remove(item);
        }
        // True only when the full request was met; a request of 0 returns true immediately.
        return remaining == 0;
    }

    /// <summary>
    /// Sums stack sizes for the requirement's prefab, ignoring quality when it is negative.
    /// </summary>
    internal static int Count(IEnumerable<ItemDrop.ItemData> inventory, GeneralRequirement r) => inventory.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == r.Prefab && (r.Quality < 0 || i.m_quality == r.Quality)).Sum(i => i.m_stack);

    internal static List<ItemDrop.ItemData> Product(GeneralRecipe recipe, GeneralTask task, IList<ItemDrop.ItemData> consumed, bool stationCheated)
    {
        int outputAmount = recipe.Native ? recipe.Native.m_amount : recipe.Amount;
        int batches = 1;
        if (recipe.Native)
        {
            // Rebuilds requirements at one batch from what was consumed; batches is the smallest
            // whole ratio, for example 6 wood against 2 needed and 2 stone against 1 needed gives
            // min(3, 2) = 2.
            List<GeneralRequirement> requirements = Requirements(recipe, task.Ingredient, consumed);
            if (requirements?.Count > 0)
                batches = requirements.Min(r => Count(consumed, r) / r.Amount);
        }
        else if (recipe.Family == GeneralFamily.Cooking)
            batches = consumed.Sum(i => i.m_stack) / recipe.InputAmount;
        if (recipe.Family == GeneralFamily.Smelter)
            outputAmount = consumed.Sum(i => i.m_stack);
        if (recipe.Native && recipe.Native.m_requireOnlyOneIngredient)
        {
            Piece.Requirement requirement = recipe.Native.m_resources.First(r => r.m_resItem && r.m_resItem.name == task.Ingredient);
            ItemDrop.ItemData ingredient = consumed.First(i => i.m_dropPrefab.name == task.Ingredient);
            // Adds the quality bonus and the flat extra; for example, quality 3, amount 1,
            // multiplier 1.0 and extra 0 adds ceil(2) = 2, giving 3.
            outputAmount += Mathf.CeilToInt((ingredient.m_quality - 1) * recipe.Native.m_amount * recipe.Native.m_qualityResultAmountMultiplier) + requirement.m_extraAmountOnlyOneIngredient;
        }
        // The product is marked cheated if the station is flagged or any consumed item was.
        List<ItemDrop.ItemData> products = NewItems(recipe.Native ? recipe.Native.m_item : recipe.Output, checked(outputAmount * batches), stationCheated || consumed.Any(i => i.m_cheated));
        foreach (ItemDrop.ItemData product in products)
        {
            // Native products are reset to quality 1, variant 0 and full durability.
            if (recipe.Native) { product.m_quality = 1; product.m_variant = 0; product.m_durability = product.GetMaxDurability(); }
            else if (recipe.FullDurability) product.m_durability = product.m_shared.m_maxDurability;
            if (recipe.Native || recipe.RecordsCrafter) { product.m_crafterID = task.Crafter; product.m_crafterName = task.CrafterName; }
        }
        return products;
    }

    internal static List<ItemDrop.ItemData> NewItems(ItemDrop prefab, int amount, bool cheated)
    {
        // Rejects a null prefab and amounts outside 0 to 100000; an amount of 0 returns an empty
        // list.
        if (prefab == null || amount < 0 || amount > 100000) throw new InvalidOperationException("Unsupported station output");
        var list = new List<ItemDrop.ItemData>();
        while (amount > 0)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = prefab.gameObject;
            // A non-positive stack limit would leave the loop unable to reduce the amount, so it
            // throws instead.
            if (item.m_shared.m_maxStackSize <= 0) throw new InvalidOperationException("Invalid stack limit");
            // Splits the amount into stacks of at most the prefab's limit; for example, 120 with a
            // limit of 50 gives 50, 50 and 20.
            item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated;
            item.m_equipped = false;
            list.Add(item);
            amount -= item.m_stack;
        }
        return list;
    }
}
