using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Building;

/// <summary>
/// What a plan asks the Haulman to gather before building, and what the plan needs around it: the
/// bench in reach.
/// </summary>
internal static class BuilderNeeds
{
    internal const string WaitColor = "#ffb347";
    internal const string NoStationHelp = "Build or plan one near it and building starts";

    internal struct Need
    {
        internal string Item;
        internal int Amount;
    }

    /// <summary>What one plan asks its crew to fetch: one entry per item, each added up once.</summary>
    internal static List<Need> Of(Piece piece)
    {
        var needs = new List<Need>();
        // With the free-build key set, or no piece, the plan asks for nothing and the list is
        // empty.
        if (!piece || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))) return needs;

        foreach (var resource in piece.m_resources)
        {
            // Empty slots, non-positive amounts and upgrade-only resources are not fetched.
            if (resource == null || !resource.m_resItem || resource.m_amount <= 0 || resource.m_upgraderResource) continue;
            var item = Utils.GetPrefabName(resource.m_resItem.gameObject);
            var at = needs.FindIndex(n => n.Item == item);
            // Need is a struct, so the entry has to be replaced to change it. Wood 4 and Wood 2
            // end as one Wood ×6.
            if (at >= 0) needs[at] = new Need { Item = item, Amount = needs[at].Amount + resource.m_amount };
            else needs.Add(new Need { Item = item, Amount = resource.m_amount });
        }
        return needs;
    }

    /// <summary>What the item is called, to a player.</summary>
    internal static string Name(string item)
    {
        var drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
        // Falls back to the prefab name when there is no ObjectDB or the prefab is not an item.
        return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : item;
    }

    internal static string Describe(IEnumerable<Need> needs)
        => string.Join(", ", needs.Select(n => Name(n.Item) + " ×" + n.Amount));

    /// <summary>How many of an item, summed, are in the cargo.</summary>
    internal static int Held(IEnumerable<ItemDrop.ItemData> cargo, string item)
        => cargo.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    /// <summary>Whatever still stands between the cargo and laying these down.</summary>
    internal static List<Need> Missing(List<Need> needs, List<ItemDrop.ItemData> cargo)
        => needs.Select(n => new Need { Item = n.Item, Amount = n.Amount - Held(cargo, n.Item) })
            .Where(n => n.Amount > 0).ToList();

    /// <summary>
    /// Spends the materials off copies of the stacks: all of them go, or none do.
    /// </summary>
    internal static bool Spend(List<ItemDrop.ItemData> cargo, List<Need> needs, out List<ItemDrop.ItemData> after)
    {
        // Clones keep the partial takes of a need that later falls short off the real stacks.
        after = cargo.Select(i => i.Clone()).ToList();
        foreach (var need in needs)
        {
            var left = need.Amount;
            // Smallest stacks first.
            foreach (var item in after.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == need.Item).OrderBy(i => i.m_stack).ToList())
            {
                // Takes at most what the stack holds. Needing 5 from stacks of 2 and 10 empties
                // the 2, then takes 3 from the 10.
                var take = Mathf.Min(left, item.m_stack);
                item.m_stack -= take;
                left -= take;
                if (item.m_stack <= 0) after.Remove(item);
                if (left <= 0) break;
            }
            // On a shortfall the copies are dropped and `after` points back at the untouched cargo
            // list, so a failed spend never changes a stack.
            if (left > 0) { after = cargo; return false; }
        }
        return true;
    }

    /// <summary>
    /// The bench a plan can't be built without, named for a player, or null when it needs none, or one
    /// stands within its reach. The same test the game applies: within <c>m_rangeBuild</c> of the bench.
    /// </summary>
    internal static string MissingStation(Piece piece, Vector3 at)
    {
        if (!piece || !piece.m_craftingStation) return null;
        // With the no-workbench key set, no plan waits on a bench.
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return null;
        return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at)
            ? null : Localization.instance.Localize(piece.m_craftingStation.m_name);
    }

    /// <summary>What a plan placed out of its bench's reach says.</summary>
    internal static string PlacedWaiting(string station)
        => "Planned. Building starts once a " + station + " is in range. Build or plan one near it.";

    /// <summary>A bench the plan waits on that nothing is building.</summary>
    internal static string NoStation(string station) => "Waiting: no " + station + " in range";

    /// <summary>A bench the plan waits on that is planned but not done.</summary>
    internal static string PlannedStation(string station) => "Waiting for the planned " + station + " to be built";

    static readonly Dictionary<GameObject, CraftingStation> stationOf = new();
    static float latelyAt = -1f;

    internal enum Wait { None, Planned, Missing }

    /// <summary>A planned bench: its name, where it stands and how far it reaches.</summary>
    internal struct Source
    {
        internal string Name;
        internal Vector3 At;
        internal float Range;
    }

    /// <summary>The bench a prefab is, if any, memoized.</summary>
    internal static CraftingStation StationOf(GameObject prefab)
    {
        if (!prefab) return null;
        if (stationOf.TryGetValue(prefab, out var cached)) return cached;
        // Past the cap the whole memo is emptied rather than trimmed, which bounds its size.
        if (stationOf.Count > 2048) stationOf.Clear();
        // A null result is stored too, so prefabs without a bench are not searched again. Inactive
        // children are included.
        return stationOf[prefab] = prefab.GetComponentInChildren<CraftingStation>(true);
    }

    /// <summary>
    /// Whether a plan's bench is in reach: built, or planned within range, in which case the plan waits
    /// for it.
    /// </summary>
    internal static Wait StationWait(Piece piece, Vector3 at)
    {
        if (!piece || !piece.m_craftingStation) return Wait.None;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return Wait.None;
        var name = piece.m_craftingStation.m_name;
        if (CraftingStation.HaveBuildStationInRange(name, at)) return Wait.None;
        foreach (var source in PlannedLately())
            if (Within(source, name, at)) return Wait.Planned;
        return Wait.Missing;
    }

    /// <summary>The name of a plan's bench, for a player.</summary>
    internal static string StationName(Piece piece)
    {
        // Without a piece or bench this gives an empty name.
        var name = piece && piece.m_craftingStation ? piece.m_craftingStation.m_name : "";
        return Localization.instance == null ? name : Localization.instance.Localize(name);
    }

    /// <summary>The planned benches, gathered again at most every two seconds.</summary>
    internal static List<Source> PlannedLately()
    {
        var now = Time.unscaledTime;
        // Refreshes also when the clock reads earlier than the last gather, so a list is not held
        // past a time reset.
        if (lately == null || now - latelyAt > 2f || now < latelyAt)
        {
            lately = PlannedStations();
            latelyAt = now;
        }
        return lately;
    }

    static List<Source> lately;

    internal static bool Within(Source source, string name, Vector3 at)
    {
        if (source.Name != name) return false;
        var dx = at.x - source.At.x;
        var dz = at.z - source.At.z;
        // Only horizontal distance counts, and the edge is excluded. With range 20, dx 12 and dz
        // 16 give 400, which is not under 400, so that spot is out of reach.
        return dx * dx + dz * dz < source.Range * source.Range;
    }

    /// <summary>The planned benches that stand on their own, each with where its frame stands and how
    /// far it takes in.</summary>
    internal static List<Source> PlannedStations()
    {
        var stations = new List<Source>();
        foreach (var plan in BuildPlan.Loaded)
        {
            // Plans whose view is gone or invalid, or that lack a model, are not counted as
            // benches.
            if (!plan || !plan.View || !plan.View.IsValid() || !plan.Model) continue;
            var station = StationOf(plan.Prefab);
            if (!station || !StandsAlone(plan)) continue;
            stations.Add(new Source { Name = station.m_name, At = plan.transform.position, Range = station.m_rangeBuild });
        }
        return stations;
    }

    internal static bool StandsAlone(BuildPlan plan)
    {
        // Plans that need no support, or already stand, skip the measurement.
        if (!PlanSupport.Needs(plan.Template) || plan.Stands) return true;
        // Measured at most every half-second per plan.
        if (alone.TryGetValue(plan, out var hit) && Time.unscaledTime - hit.Key < 0.5f) return hit.Value;
        // Same bound as the station memo: past 256 plans every cached measurement is dropped.
        if (alone.Count > 256) alone.Clear();
        var stands = PlanSupport.Stands(plan.Template, PlanSupport.Measure(plan.transform, plan.Colliders, plan.Template, false, plan));
        alone[plan] = new KeyValuePair<float, bool>(Time.unscaledTime, stands);
        return stands;
    }

    static readonly Dictionary<BuildPlan, KeyValuePair<float, bool>> alone = new();

    /// <summary>The bench a plan can't be built without, or null when it needs none, one stands within
    /// reach, or a planned one does.</summary>
    internal static string StationMissingForPlan(Piece piece, Vector3 at, List<Source> planned)
    {
        if (!piece || !piece.m_craftingStation) return null;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return null;
        var name = piece.m_craftingStation.m_name;
        if (CraftingStation.HaveBuildStationInRange(name, at)) return null;
        // A null list counts as no planned benches.
        if (planned != null)
            foreach (var source in planned)
                if (Within(source, name, at)) return null;
        return Localization.instance == null ? name : Localization.instance.Localize(name);
    }

    /// <summary>Whether a prefab is a bench, or an extension of one.</summary>
    internal static bool IsStation(GameObject prefab)
        => prefab && (prefab.GetComponentInChildren<CraftingStation>(true) || prefab.GetComponent<StationExtension>());
}
