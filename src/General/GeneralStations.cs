/*
 * Resolves an object to the station it belongs to, sorts stations into families, explains why a
 * station can't run a recipe, and plans item input and output as patches against the station's
 * networked ZDO rather than through the stations' own methods. Readiness, OutputUrgency, PlanInput
 * and PlanOutput all read the same ZDO through Data and stop early when GeneralTransaction.Frozen
 * or GeneralEmission.HasPending reports it busy. PlanInput returns a GeneralInput and PlanOutput a
 * GeneralExtraction, each with its changes recorded in a Patch. PreviewOutput runs PlanOutput but
 * restores Unity's random state afterwards. The only shared state is a short-lived cache of work
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Mining;
using UnityEngine;
using static ZDOVars;

namespace Fenvelor.General;

static class GeneralStations {
  /// <summary>
  /// The order matters in Root. Each type is searched for up the whole parent chain before the next
  /// type is tried, so a CraftingStation on a distant ancestor wins over a Smelter on a nearer one.
  /// </summary>
  internal static readonly Type[] ProductionTypes = { typeof(CraftingStation), typeof(Smelter), typeof(CookingStation), typeof(Fermenter), typeof(Beehive), typeof(SapCollector), typeof(Incinerator) };
  /// <summary>
  /// Work points cached per station with an expiry in unscaled time. Nothing is evicted one entry
  /// at a time; WorkPoint clears the whole dictionary once it reaches 128 entries.
  /// </summary>
  static readonly Dictionary<GameObject, (float Expires, Vector3 Point)> workPoints = new();

  /// <summary>
  /// An Incinerator's own container takes precedence over any Container on the same object. A null
  /// or destroyed station gives null.
  /// </summary>
  internal static Container InventoryContainer(GameObject station) => station ? station.GetComponent<Incinerator>() is { } incinerator ? incinerator.m_container : station.GetComponent<Container>() : null;

  /// <summary>
  /// Finds the object that owns the target by walking up its parents, inactive components included.
  /// Component kinds are tried in a fixed priority: MiningPost, then ProductionTypes in order, then
  /// Fireplace, ShieldGenerator and finally a plain Container. Null means the target belongs to
  /// none of them.
  /// </summary>
  internal static GameObject Root(GameObject target) {
    if (!target) return null;
    if (target.GetComponentInParent<MiningPost>(true) is { } mining) return mining.gameObject;
    foreach (var type in ProductionTypes) if (target.GetComponentInParent(type, true) is Component production) return production.gameObject;
    return target.GetComponentInParent<Fireplace>(true) is { } fire ? fire.gameObject : target.GetComponentInParent<ShieldGenerator>(true) is { } shield ? shield.gameObject : target.GetComponentInParent<Container>(true) is { } cargoHold ? cargoHold.gameObject : null;
  }

  /// <summary>
  /// Looks only at components on the object itself, not on its parents, so pass the result of Root.
  /// Incinerator is tested first and Smelter before CraftingStation, so an object carrying both of
  /// those is a Smelter. Fireplaces and shield generators fall through to None.
  /// </summary>
  internal static GeneralFamily Family(GameObject g) =>
    !g ? GeneralFamily.None :
    g.GetComponent<Incinerator>() ? GeneralFamily.Incinerator :
    g.GetComponent<Smelter>() ? GeneralFamily.Smelter :
    g.GetComponent<CookingStation>() ? GeneralFamily.Cooking :
    g.GetComponent<Fermenter>() ? GeneralFamily.Fermenter :
    g.GetComponent<Beehive>() ? GeneralFamily.Hive :
    g.GetComponent<SapCollector>() ? GeneralFamily.Sap :
    g.GetComponent<CraftingStation>() ? GeneralFamily.Craft : GeneralFamily.None;

  /// <summary>
  /// A station qualifies only if it is a networked Piece and is not mounted on a Ship or Vagon. It
  /// must also have a family, must not be a crafting station with m_upgrader set, and must have at
  /// least one recipe from GeneralRecipes.For.
  /// </summary>
  internal static bool Eligible(GameObject g) => g && g.GetComponent<Piece>() is { } && g.GetComponent<ZNetView>() is { } &&
    !g.GetComponentInParent<Ship>(true) && !g.GetComponentInParent<Vagon>(true) && Family(g) != GeneralFamily.None &&
    (!g.GetComponent<CraftingStation>() || !g.GetComponent<CraftingStation>().m_upgrader) && GeneralRecipes.For(g).Count > 0;

  /// <summary>
  /// Broader than Family: fireplaces that can be refilled and every ShieldGenerator count too. On a
  /// missing component the lifted comparisons yield false.
  /// </summary>
  internal static bool FuelTarget(GameObject g) => g && (g.GetComponent<Smelter>()?.m_maxFuel > 0 || g.GetComponent<CookingStation>()?.m_useFuel == true || g.GetComponent<Fireplace>()?.m_canRefill == true || g.GetComponent<ShieldGenerator>());

  /// <summary>
  /// Only smelters and fuelled cooking stations report a fuel item, with the smelter checked first.
  /// Fireplaces and shields return null and max 0 even though FuelTarget accepts them.
  /// </summary>
  internal static ItemDrop FuelItem(GameObject g, out int max) {
    max = 0;
    var smelter = g ? g.GetComponent<Smelter>() : null;
    var cooking = g ? g.GetComponent<CookingStation>() : null;
    if (smelter && smelter.m_maxFuel > 0 && smelter.m_fuelItem) {
      max = smelter.m_maxFuel;
      return smelter.m_fuelItem;
    }
    if (cooking && cooking.m_useFuel && cooking.m_fuelItem) {
      max = cooking.m_maxFuel;
      return cooking.m_fuelItem;
    }
    return null;
  }

  /// <summary>
  /// Falls back to the prefab name when there is no Piece. The name is localized only once
  /// Localization.instance exists.
  /// </summary>
  internal static string Name(GameObject g) {
    var name = g.GetComponent<Piece>()?.m_name ?? Utils.GetPrefabName(g);
    return Localization.instance == null ? name : Localization.instance.Localize(name);
  }
  internal static IGeneralStationAdapter Adapter(GameObject g) => g ? new NativeGeneralStation(g) : null;

  /// <summary>
  /// Estimates a standing point in front of the station. reach is the furthest extent of any
  /// enabled, solid collider along the station's forward axis, using only the x and z extents.
  /// Example: a station at the origin facing +z with bounds centred at (0,0,0.5) and extents
  /// (1,1,0.7) gives 0.5+0.7=1.2, so the point is (0,1.1,2.0). The result is cached for 0.5
  /// seconds.
  /// </summary>
  internal static Vector3 WorkPoint(GameObject station, Vector3 fallback) {
    if (!station) return fallback + Vector3.up * 1.4f;
    if (workPoints.TryGetValue(station, out var cached) && Time.unscaledTime < cached.Expires) return cached.Point;
    Vector3 center = station.transform.position, forward = station.transform.forward;
    float reach = 0.8f;
    foreach (var c in station.GetComponentsInChildren<Collider>()) {
      if (!c.enabled || c.isTrigger) continue;
      var b = c.bounds;
      reach = Mathf.Max(reach, Vector3.Dot(b.center - center, forward) + Mathf.Abs(forward.x) * b.extents.x + Mathf.Abs(forward.z) * b.extents.z);
    }
    var point = center + forward * (reach + 0.8f) + Vector3.up * 1.1f;
    if (workPoints.Count >= 128) workPoints.Clear();
    workPoints[station] = (Time.unscaledTime + 0.5f, point);
    return point;
  }

  /// <summary>
  /// Level is 1 for a bare station plus one for each extension found around its position.
  /// </summary>
  internal static int Level(CraftingStation station) {
    var extensions = new List<StationExtension>();
    StationExtension.FindExtensions(station, station.transform.position, extensions);
    return 1 + extensions.Count;
  }

  /// <summary>
  /// Null when the object is gone, has no ZNetView, or its view has no ZDO.
  /// </summary>
  static ZDO Data(GameObject g) => g ? g.GetComponent<ZNetView>()?.GetZDO() : null;

  /// <summary>
  /// Returns null when the recipe can run now, otherwise the first reason found. The gate and
  /// pending-transaction checks come first, then the checks of each component present. An object
  /// carrying several station components must pass all of them.
  /// </summary>
  internal static string Readiness(GameObject g, GeneralRecipe recipe) {
    var data = Data(g);
    if (!g || data == null) return "Station unavailable";
    if (recipe == null) return "Choose a task";
    if (!GeneralGate.Open(g, recipe, out var gateReason)) return gateReason;
    if (GeneralTransaction.Frozen(data)) return "Station transaction pending";
    if (g.GetComponent<CraftingStation>() is { } craft) {
      if (!recipe.Native || !recipe.Native.m_enabled || recipe.Native.m_noCraftOnlyUpgrade) return "Recipe unavailable";
      // The required level is taken for quality 1 and compared against the base station plus its
      // extensions.
      if (Level(craft) < recipe.Native.GetRequiredStationLevel(1)) return "Station level too low";
      if (craft.m_craftRequireRoof && Shelter(craft.m_roofCheckPoint) is { } roof) return roof;
      if (craft.m_craftRequireFire && !craft.m_haveFire) return "Needs fire";
    }
    if (g.GetComponent<Smelter>() is { } smelter) {
      if (smelter.m_requiresRoof) {
        // Only whether the point is covered counts here. Shelter also requires a cover value of at
        // least 0.7.
        Cover.GetCoverForPoint(smelter.m_roofCheckPoint.position, out _, out var covered, 0.5f);
        if (!covered) return "Needs roof";
      }
      if (smelter.m_blockedSmoke) return "Smoke blocked";
      if (smelter.m_maxFuel > 0 && smelter.GetFuel() <= 0) return "Needs fuel";
      if (smelter.m_windmill && smelter.m_windmill.GetPowerOutput() <= 0) return "Waiting for wind";
      if (smelter.m_maxOre > 0 && smelter.GetQueueSize() >= smelter.m_maxOre) return "Machine full";
      // On a smelter, a recipe with no Input that isn't AllWood is reported as Processing, not as
      // ready.
      if (!recipe.Input && !recipe.AllWood) return "Processing";
    }
    if (g.GetComponent<CookingStation>() is { } cooking) {
      if (cooking.m_requireFire && !cooking.IsFireLit()) return "Needs fire";
      if (cooking.m_useFuel && cooking.GetFuel() <= 0) return "Needs fuel";
      // A negative free slot means every cooking slot is occupied.
      if (cooking.GetFreeSlot() < 0) return "Cooking";
    }
    if (g.GetComponent<Fermenter>() is { } ferment) {
      if (Shelter(ferment.m_roofCheckPoint) is { } roof) return roof;
      if (ferment.GetContent() != 0) return "Fermenting";
      // A tap in progress shows as a pending DelayedTap invoke after the content has already been
      // cleared.
      if (ferment.m_delayedTapItem != 0 && ferment.IsInvoking("DelayedTap")) return "Tapping";
    }
    if (g.GetComponent<Incinerator>() is { } inc && (inc.isInUse || inc.m_container.IsInUse())) return "Station in use";
    return null;
  }

  /// <summary>
  /// A missing check point is reported, not treated as covered. Example: a covered point with cover
  /// value 0.6 yields "Too exposed".
  /// </summary>
  static string Shelter(Transform point) {
    if (!point) return "Shelter check unavailable";
    Cover.GetCoverForPoint(point.position, out var value, out var covered, 0.5f);
    return !covered ? "Needs roof" : value < 0.7f ? "Too exposed" : null;
  }

  /// <summary>
  /// Lower values are more urgent, and Infinity means there is nothing to collect or the station is
  /// busy. For cooking, the wait is the time left before an item overcooks, 2×cookTime−elapsed,
  /// clamped at 0. Example: cookTime 30 and elapsed 45 give 15. Done items that cannot overcook
  /// score 900, so any finished cooking output ranks ahead of the fixed 1000 used for other
  /// families. A cooking station returns here without checking any other component on it.
  /// </summary>
  internal static float OutputUrgency(GameObject g) {
    var data = Data(g);
    if (data == null || GeneralTransaction.Frozen(data) || GeneralEmission.HasPending(data)) return Mathf.Infinity;
    if (g.GetComponent<CookingStation>() is { } cooking) {
      float waiting = Mathf.Infinity;
      foreach (var index in Enumerable.Range(0, cooking.m_slots.Length).OrderBy(index => CookingDeadline(cooking, index))) {
        cooking.GetSlot(index, out var item, out var elapsed, out var status, out _);
        // Empty slots and items still cooking are skipped, so only finished or burnt slots count.
        if (item.Length == 0 || status == CookingStation.Status.NotDone) continue;
        var conversion = cooking.m_conversion.FirstOrDefault(c => c.m_to && c.m_to.name == item);
        float wait = conversion != null && cooking.m_canOvercookItems ? Math.Max(0, conversion.m_cookTime * 2 - elapsed) : 900;
        waiting = Math.Min(waiting, wait);
      }
      return waiting;
    }
    if (g.GetComponent<Fermenter>() is { } ferment && ferment.GetContent() != 0 && ferment.GetFermentationTime() > ferment.m_fermentationDuration) return 1000;
    if (g.GetComponent<Smelter>() is { } smelter && smelter.GetProcessedQueueSize() > 0) return 1000;
    if ((g.GetComponent<Beehive>() || g.GetComponent<SapCollector>()) && data.GetInt(s_level) > 0) return 1000;
    // An incinerator counts as ready only when idle and when its saved station Guid parses and
    // GeneralWork.HasIncinerated confirms it.
    if (g.GetComponent<Incinerator>() is { } inc && !inc.isInUse && !inc.m_container.IsInUse() && Guid.TryParse(data.GetString("fenvelor.general.station.v1"), out var id) && GeneralWork.HasIncinerated(inc, id)) return 1000;
    return Mathf.Infinity;
  }

  /// <summary>
  /// Uses the same formula as OutputUrgency. It serves as a sort key so PlanOutput handles the
  /// soonest-to-burn slot first, and that slot decides where the output spawns.
  /// </summary>
  static float CookingDeadline(CookingStation cooking, int slot) {
    cooking.GetSlot(slot, out var name, out var elapsed, out var status, out _);
    if (name.Length == 0 || status == CookingStation.Status.NotDone) return Mathf.Infinity;
    var conversion = cooking.m_conversion.FirstOrDefault(c => c.m_to && c.m_to.name == name);
    return conversion == null || !cooking.m_canOvercookItems ? 900 : Math.Max(0, conversion.m_cookTime * 2 - elapsed);
  }

  /// <summary>
  /// The Station port tries the ingredient port and then the fuel port, returning the first plan
  /// that succeeds. Each other port fills result only on success and leaves the reason for failure.
  /// </summary>
  internal static bool PlanInput(GameObject g, GeneralPort port, ItemDrop.ItemData item, out GeneralInput result, out string reason) {
    if (port == GeneralPort.Station) {
      if (PlanInput(g, GeneralPort.Ingredient, item, out result, out reason)) return true;
      string recipeReason = reason;
      if (PlanInput(g, GeneralPort.Fuel, item, out result, out reason)) return true;
      // Keeps the ingredient reason unless the station takes fuel and the fuel path gave a
      // specific reason. For example, "Fuel input full" surfaces on a smelter, but a crafting
      // table reports its recipe problem.
      if (!FuelTarget(g) || reason.StartsWith("Destination rejects", StringComparison.Ordinal)) reason = recipeReason;
      return false;
    }
    // This generic rejection remains the reason for every early false that doesn't set its own.
    result = null; reason = "Destination rejects " + (item == null ? "item" : item.m_shared.m_name);
    var data = Data(g);
    if (data == null || item == null || !item.m_dropPrefab || item.m_stack <= 0) return false;
    if (GeneralTransaction.Frozen(data)) { reason = "Destination transaction pending"; return false; }
    var planned = new GeneralInput();
    // Items are matched by drop-prefab name against the stations' configured item prefabs.
    string id = item.m_dropPrefab.name;
    var smelter = g.GetComponent<Smelter>();
    var cooking = g.GetComponent<CookingStation>();
    // Only the first fuel-capable component found is used, in the order smelter, cooking station,
    // fireplace, shield.
    if (port == GeneralPort.Fuel) {
      int max = 0;
      bool compatible = false;
      if (smelter) {
        max = smelter.m_maxFuel;
        compatible = smelter.m_fuelItem && smelter.m_fuelItem.name == id;
      } else if (cooking) {
        max = cooking.m_useFuel ? cooking.m_maxFuel : 0;
        compatible = cooking.m_fuelItem && cooking.m_fuelItem.name == id;
      } else if (g.GetComponent<Fireplace>() is { } fire) {
        max = fire.m_canRefill && !fire.m_infiniteFuel ? Mathf.FloorToInt(fire.m_maxFuel) : 0;
        compatible = fire.m_fuelItem && fire.m_fuelItem.name == id;
      } else if (g.GetComponent<ShieldGenerator>() is { } shield) {
        max = shield.m_maxFuel;
        compatible = shield.m_fuelItems.Any(i => i && i.name == id);
      }
      if (!compatible) return false;
      float current = data.GetFloat(ZDOVars.s_fuel);
      // Example: max 10, stored fuel 7.5 and a stack of 5 give floor(2.5)=2 items, and the stored
      // fuel becomes min(10, 9.5)=9.5.
      planned.Amount = Math.Min(item.m_stack, Math.Max(0, Mathf.FloorToInt(max - current)));
      if (planned.Amount <= 0) { reason = "Fuel input full"; return false; }
      planned.Patch.Float(data, ZDOVars.s_fuel, Math.Min(max, current + planned.Amount));
    } else if (g.GetComponent<CraftingStation>()) {
      var state = GeneralRecord.Read(GeneralRecord.Assigned(data));
      int slot = data.GetInt("fenvelor.general.claim.slot.v1", -1);
      // The claim slot indexes state.Tasks, so it must be between 0 and 5.
      if (state == null || slot < 0 || slot >= 6) { reason = "Destination needs an assigned crafting task"; return false; }
      if (!state.Alive) { reason = "Destination's Runekeeper needs replacing"; return false; }
      var task = state.Tasks[slot];
      if (task.Station == null || !task.Station.Matches(data) || task.Changing || task.Removing) { reason = "Destination task is changing"; return false; }
      var saved = SavedTask(data);
      if (saved == null) { reason = "Destination needs a configured crafting task"; return false; }
      if (!GeneralRecipes.Accepts(GeneralRecipes.Get(g, saved.Recipe), saved.Ingredient, item)) return false;
      // The tray is rebuilt from the packed bytes, filled from a copy, and packed back into the
      // patch. The amount is the total stack of the items Transfer reports in left.
      var tray = GeneralInventory.Bag(FarmCargo.Unpack(GeneralRecord.Tray(data)), 10);
      FarmCargo.Transfer(tray, new List<ItemDrop.ItemData> { item }, out var left);
      planned.Amount = left.Sum(i => i.m_stack);
      if (planned.Amount == 0) { reason = "Ingredient tray full"; return false; }
      planned.Patch.Bytes(data, "fenvelor.general.tray.v1", FarmCargo.Pack(tray.GetAllItems()));
    } else if (smelter) {
      if (!smelter.m_conversion.Any(c => c.m_from && c.m_from.name == id)) return false;
      int current = smelter.GetQueueSize();
      planned.Amount = Math.Min(item.m_stack, Math.Max(0, smelter.m_maxOre - current));
      if (planned.Amount == 0) { reason = "Machine full"; return false; }
      // New queue entries follow the current queue. Example: with 3 queued and 2 added, item3 and
      // item4 are written and the queued count becomes 5. The cheated flag stays set once any
      // queued item was cheated.
      for (int i = 0; i < planned.Amount; i++) planned.Patch.String(data, "item" + (current + i), id);
      planned.Patch.Int(data, s_queued, current + planned.Amount);
      planned.Patch.Bool(data, s_cheatedQueued, item.m_cheated || data.GetBool(s_cheatedQueued));
    } else if (cooking) {
      if (!cooking.m_conversion.Any(c => c.m_from && c.m_from.name == id)) return false;
      if (cooking.m_requireFire && !cooking.IsFireLit()) { reason = "Destination needs fire"; return false; }
      // Empty slots are filled in index order with one item each, until the stack runs out or the
      // slots do.
      for (int i = 0; i < cooking.m_slots.Length && planned.Amount < item.m_stack; i++) if (data.GetString("slot" + i).Length == 0) {
        Slot(planned.Patch, data, i, id, 0, CookingStation.Status.NotDone, item.m_cheated);
        planned.Amount++;
      }
      if (planned.Amount == 0) { reason = "Machine full"; return false; }
    } else if (g.GetComponent<Fermenter>() is { } ferment) {
      if (!ferment.m_conversion.Any(c => c.m_from && c.m_from.name == id)) return false;
      if (ferment.GetContent() != 0 || ferment.IsInvoking("DelayedTap")) { reason = "Fermenter full"; return false; }
      // A fermenter takes exactly one item. Its content is stored as the stable hash of the prefab
      // name, together with the start time.
      planned.Amount = 1;
      planned.Patch.Int(data, s_content, id.GetStableHashCode());
      planned.Patch.Long(data, s_startTime, GeneralNetwork.Now);
      planned.Patch.Bool(data, s_cheatedQueued, item.m_cheated);
    } else if (g.GetComponent<Incinerator>() is { } inc) {
      if (inc.isInUse || inc.m_container.IsInUse()) { reason = "Station in use"; return false; }
      var saved = SavedTask(data);
      if (saved != null && !GeneralRecipes.Accepts(GeneralRecipes.Get(g, saved.Recipe), "", item)) return false;
      // The incinerator's inventory is simulated on a copy, and that copy is kept as
      // ContainerAfter.
      planned.ContainerAfter = FarmCargo.CopyInventory(inc.m_container.GetInventory());
      FarmCargo.Transfer(planned.ContainerAfter, new List<ItemDrop.ItemData> { item }, out var left);
      planned.Amount = left.Sum(i => i.m_stack);
      if (planned.Amount == 0) { reason = "Machine full"; return false; }
    } else return false;
    result = planned; reason = null;
    return true;
  }

  /// <summary>
  /// Null for a missing or empty array, a read that throws, or bytes left over after the task has
  /// been read.
  /// </summary>
  internal static GeneralTask SavedTask(ZDO station) {
    var bytes = station?.GetByteArray("fenvelor.general.task.v1", null);
    if (bytes == null || bytes.Length == 0) return null;
    try { var package = new ZPackage(bytes); var task = GeneralTask.Read(package); return package.GetPos() == package.Size() ? task : null; } catch { return null; }
  }

  /// <summary>
  /// Writes the four keys of one cooking slot. The time is keyed by the hash of "slotN", the status
  /// by the hash of "slotstatusN", and the cheated flag by s_cheatedQueued offset by the slot
  /// index. An empty item with status NotDone clears the slot.
  /// </summary>
  internal static void Slot(GeneralPatch patch, ZDO z, int slot, string item, float time, CookingStation.Status status, bool cheated) {
    string text = "slot" + slot;
    patch.String(z, text, item);
    patch.Float(z, text.GetStableHashCode(), time);
    patch.Int(z, ("slotstatus" + slot).GetStableHashCode(), (int)status);
    patch.Bool(z, s_cheatedQueued + slot, cheated);
  }

  /// <summary>
  /// Components are tried in the order cooking, fermenter, smelter, beehive, sap collector, and the
  /// first with output ready returns it. cheaty merges the station's cheated and cheated-queued
  /// flags for the families without per-slot flags.
  /// </summary>
  internal static bool PlanOutput(GameObject g, GeneralTask task, out GeneralExtraction result) {
    result = null;
    var data = Data(g);
    if (data == null || GeneralEmission.HasPending(data)) return false;
    var output = new GeneralExtraction { Position = g.transform.position + Vector3.up, Family = Family(g) };
    bool cheaty = data.GetBool(s_cheated) || data.GetBool(s_cheatedQueued);
    if (g.GetComponent<CookingStation>() is { } cooking) {
      bool found = false;
      output.Items = new();
      // Every finished slot goes into one extraction, but only the earliest-deadline slot sets the
      // spawn position and velocity.
      foreach (var index in Enumerable.Range(0, cooking.m_slots.Length).OrderBy(index => CookingDeadline(cooking, index))) {
        cooking.GetSlot(index, out var item, out _, out var status, out var cheat);
        if (item.Length == 0 || status == CookingStation.Status.NotDone) continue;
        var prefab = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
        if (!prefab) continue;
        var products = GeneralRecipes.NewItems(prefab, Math.Max(1, prefab.m_itemData.m_stack), cheat || data.GetBool(s_cheated));
        if (cooking.m_spawnFullDurability) foreach (var product in products) product.m_durability = product.m_shared.m_maxDurability;
        if (cooking.m_recordCrafter) foreach (var product in products) { product.m_crafterID = task.Crafter; product.m_crafterName = task.CrafterName; }
        output.Items.AddRange(products);
        if (!found) {
          if (cooking.m_spawnPoint) { output.Position = cooking.m_spawnPoint.position; output.Velocity = cooking.m_spawnPoint.forward * cooking.m_spawnForce; }
          else { Vector3 away = (GeneralRecord.Read(GeneralRecord.Assigned(data))?.LastPosition ?? g.transform.position + g.transform.forward) - cooking.m_slots[index].position; away.y = 0; away.Normalize(); output.Position = cooking.m_slots[index].position + away * 0.5f; output.Velocity = away * cooking.m_spawnForce; }
        }
        Slot(output.Patch, data, index, "", 0, CookingStation.Status.NotDone, false);
        found = true;
      }
      // A cooking station with nothing finished falls through to the other components on the
      // object.
      if (found) { result = output; return true; }
    }
    if (g.GetComponent<Fermenter>() is { } ferment && ferment.GetContent() != 0 && ferment.GetFermentationTime() > ferment.m_fermentationDuration) {
      var recipe = ferment.GetItemConversion(ferment.GetContent());
      // An unknown fermenter content ends planning without trying the remaining families.
      if (recipe == null || !recipe.m_to) return false;
      for (int i = 0; i < recipe.m_producedItems; i++) output.Items.AddRange(GeneralRecipes.NewItems(recipe.m_to, Math.Max(1, recipe.m_to.m_itemData.m_stack), cheaty));
      output.Position = ferment.m_outputPoint.position + Vector3.up * 0.3f; output.Delay = ferment.m_tapDelay;
      output.Patch.Int(data, s_content, 0); output.Patch.Long(data, s_startTime, 0); output.Patch.Bool(data, s_cheatedQueued, false);
      result = output; return true;
    }
    if (g.GetComponent<Smelter>() is { } smelter && smelter.GetProcessedQueueSize() > 0) {
      var recipe = smelter.GetItemConversion(data.GetString(s_spawnOre));
      if (recipe == null || !recipe.m_to) return false;
      // The smelter's whole processed count is extracted as the spawn ore's conversion output, and
      // the spawn fields are cleared.
      output.Items = GeneralRecipes.NewItems(recipe.m_to, smelter.GetProcessedQueueSize(), cheaty);
      output.Position = smelter.m_outputPoint.position; output.Rotation = smelter.m_outputPoint.rotation;
      output.Patch.String(data, s_spawnOre, ""); output.Patch.Int(data, s_spawnAmount, 0);
      result = output; return true;
    }
    if (g.GetComponent<Beehive>() is { } hive) {
      if (data.GetInt(s_level) > 0) {
        // Each honey level adds one batch scaled by Game.ScaleDrops, or a single item when no Game
        // instance exists. The level is then reset to 0.
        for (int i = data.GetInt(s_level), n = 0; n < i; n++) output.Items.AddRange(GeneralRecipes.NewItems(hive.m_honeyItem, Game.instance ? Game.instance.ScaleDrops(hive.m_honeyItem.m_itemData, 1) : 1, cheaty));
        output.Position = hive.m_spawnPoint.position; output.Patch.Int(data, s_level, 0); result = output; return true;
      }
    }
    if (g.GetComponent<SapCollector>() is { } sap && data.GetInt(s_level) > 0) {
      for (int i = data.GetInt(s_level), n = 0; n < i; n++) output.Items.AddRange(GeneralRecipes.NewItems(sap.m_spawnItem, Game.instance ? Game.instance.ScaleDrops(sap.m_spawnItem.m_itemData, 1) : 1, cheaty));
      output.Position = sap.m_spawnPoint.position; output.Patch.Int(data, s_level, 0); result = output; return true;
    }
    return false;
  }

  /// <summary>
  /// Any UnityEngine.Random draws made while planning are undone, so a preview leaves the global
  /// random sequence where it found it.
  /// </summary>
  internal static bool PreviewOutput(GameObject g, GeneralTask task, out GeneralExtraction result) {
    var state = UnityEngine.Random.state;
    try { return PlanOutput(g, task, out result); } finally { UnityEngine.Random.state = state; }
  }
}
