/*
 * Chooses which catalog entry of a plant family to plant next and how much input stock to hold
 * back. It balances harvest plants against seed producers at roughly one producer per three plots.
 * Recovering flags a family whose seed supply is short, so producers are favored. ReserveTargets
 * and Requirements turn the site list into per-input holdings and shortfalls.
 */
using System;
using System.Linq;
using WorkGates = Fenvelor.Progression.WorkGates;

namespace Fenvelor.Planting;

internal static class PlantMix
{
/// <summary>
/// This is a settable field, so the gate can be replaced; Open and the family checks below route
/// through it.
/// </summary>
internal static Func<string, bool> FamilyOpen = family => WorkGates.Open(WorkGates.Plant(family));
internal static bool Open(string family) => FamilyOpen(family);
internal static bool Enabled(PlantCatalog.Entry entry, PlantingSettings settings) => entry != null && Open(entry.Family);
internal static PlantCatalog.Entry Choose(string family, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> stock,
    System.Collections.Generic.IEnumerable<PlantState.Site> occupied, PlantingSettings settings)
{
    if (!Open(family)) return null;
    var rows = PlantCatalog.Entries.Where(e => e.Family == family).ToArray();
    var harvest = rows.FirstOrDefault(e => !e.IsSeedProducer);
    var producer = rows.FirstOrDefault(e => e.IsSeedProducer);
    if (harvest == null) return null;
    bool Eligible(PlantCatalog.Entry e) => e != null && PlantReserves.Count(stock, e.InputName) >= e.InputCount;
    if (producer == null) return Eligible(harvest) ? harvest : null;
    var sites = occupied.Where(s => s.Family == family).ToArray();
    var producers = sites.Count(s => PlantCatalog.Find(s.Entry)?.IsSeedProducer == true);
    if (Eligible(producer) && Recovering(family, stock, sites)) return producer;
    // When seed supply is short, the producer is planted whenever it is affordable. Otherwise the
    // ratio is judged as if this plot were already added. For example, 4 sites with 1 producer
    // give SeedPlots(5) = 2, so the producer is preferred. If the preferred entry is unaffordable,
    // the other one is tried.
    bool wantProducer = producers < SeedPlots(sites.Length + 1);
    var first = wantProducer ? producer : harvest;
    var second = wantProducer ? harvest : producer;
    return Eligible(first) ? first : Eligible(second) ? second : null;
}
/// <summary>
/// Integer division: 1 plot gives 0, 2 to 4 plots give 1, and 5 to 7 give 2.
/// </summary>
internal static int SeedPlots(int plots) => (plots + 1) / 3;
internal static bool Recovering(string family, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> stock,
    System.Collections.Generic.IEnumerable<PlantState.Site> occupied)
{
    var harvest = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family && !e.IsSeedProducer);
    var producer = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family && e.IsSeedProducer);
    if (harvest == null || producer == null) return false;
    var sites = occupied.Where(s => s.Family == family).ToArray();
    var simulated = Math.Max(3, sites.Length + 1);
    // Seed need is modeled for at least three plots. When producers use a different input,
    // producer plots need none of the harvest input. For example, 2 sites become 3 plots with 1
    // producer; an input count of 1 then gives 2 seeds, so stock plus future seeds below 5 counts
    // as recovering.
    var simulatedSeeds = (producer.InputName == harvest.InputName ? simulated : simulated - SeedPlots(simulated)) * harvest.InputCount;
    var futureSeeds = PlantReserves.FutureSeeds(sites.Select(s => PlantCatalog.Find(s.Entry)).Where(e => e != null), harvest.InputName);
    return (long)PlantReserves.Count(stock, harvest.InputName) + futureSeeds < 2L * simulatedSeeds + harvest.InputCount;
}
internal static string[] FamilyOrder(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> stock,
    System.Collections.Generic.IEnumerable<PlantState.Site> occupied, bool tree)
{
    var sites = occupied.ToArray(); var items = stock.ToArray();
    // A family with no sites is included only when some entry can be afforded. The least-planted
    // family comes first, and ties are broken by ordinal name.
    return PlantCatalog.Entries.Where(e => e.IsTree == tree).GroupBy(e => e.Family).Where(g => Open(g.Key))
        .Where(g => sites.Any(s => s.Family == g.Key) || g.Any(e => PlantReserves.Count(items, e.InputName) >= e.InputCount))
        .OrderBy(g => sites.Count(s => s.Family == g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).ToArray();
}
internal static System.Collections.Generic.Dictionary<string, int> ReserveTargets(System.Collections.Generic.IEnumerable<PlantState.Site> sites)
{
    var totals = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
    // Inputs shared by harvest and producer entries add into one total. Checked arithmetic throws
    // OverflowException instead of wrapping.
    void Add(string input, int amount) => totals[input] = checked((totals.TryGetValue(input, out var value) ? value : 0) + amount);
    foreach (var family in sites.GroupBy(s => s.Family))
    {
        var harvest = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family.Key && !e.IsSeedProducer);
        if (harvest == null || harvest.IsPersistent || harvest.IsTree) continue;
        var producer = PlantCatalog.Entries.FirstOrDefault(e => e.Family == family.Key && e.IsSeedProducer);
        // Persistent and tree families reserve nothing. For example, 5 sites with a producer give
        // 2 producer plots, so 3 times the harvest input count is held back.
        var producerSites = producer == null ? 0 : SeedPlots(family.Count());
        Add(harvest.InputName, checked((family.Count() - producerSites) * harvest.InputCount));
        if (producer != null) Add(producer.InputName, checked(producerSites * producer.InputCount));
    }
    return totals;
}
internal static bool CanExpand(PlantCatalog.Entry entry, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> stock,
    System.Collections.Generic.IEnumerable<PlantState.Site> occupied)
{
    if (entry.IsTree) return PlantReserves.Count(stock, entry.InputName) >= entry.InputCount;
    var sites = occupied.Where(s => s.Family == entry.Family).ToArray();
    if (entry.IsPersistent || sites.Length == 0 || (entry.IsSeedProducer && Recovering(entry.Family, stock, sites))) return true;
    // The new site is included in the reserves, so planting it must still leave enough stock to
    // refill every plot in the family.
    var reserves = ReserveTargets(sites.Concat(new[] { new PlantState.Site { Family = entry.Family, Entry = entry.Id } }));
    return PlantReserves.Count(stock, entry.InputName) >= checked(entry.InputCount + reserves[entry.InputName]);
}
internal static System.Collections.Generic.Dictionary<string, int> Requirements(System.Collections.Generic.IEnumerable<PlantState.Site> sites,
    System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source,
    PlantingSettings settings) => ReserveTargets(sites).ToDictionary(pair => pair.Key, pair => Math.Max(0, pair.Value - PlantReserves.Count(source, pair.Key)), StringComparer.Ordinal);
internal static bool NeedsEarlyHarvest(string family, System.Collections.Generic.IEnumerable<PlantState.Site> sites,
    System.Collections.Generic.IEnumerable<PlantCatalog.Entry> growing, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> source,
    PlantCatalog.Entry ready, PlantingSettings settings) =>
    Requirements(sites, growing, source, settings).TryGetValue(ready.OutputName, out var amount) && amount > 0 ||
    PlantReserves.NeedsEarlyHarvest(family, sites, growing, source, ready);
}
