/*
 * Adds maturity text to the hover prompts of catalog plants through Harmony postfixes. Seedlings
 * show their growth percentage and whether growth is blocked. Unpicked mature crops and mature
 * trees show 100 percent. Percent and Annotate do the arithmetic and the text insertion for all
 * three hooks.
 */
using System;
using System.Globalization;
using HarmonyLib;

namespace Fenvelor.Planting;

internal static class PlantMaturity
{
internal static void AddPatches(Harmony patches)
{
    patches.Patch(AccessTools.Method(typeof(Plant), "GetHoverText"), null, Hook(nameof(SeedlingHover)));
    patches.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.GetHoverText)), null, Hook(nameof(CropHover)));
    patches.Patch(AccessTools.Method(typeof(HoverText), nameof(HoverText.GetHoverText)), null, Hook(nameof(TreeHover)));
}
private static HarmonyMethod Hook(string name) => new(typeof(PlantMaturity), name);
internal static int Percent(double age, double duration)
{
    if (double.IsNaN(age) || double.IsInfinity(age) || double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0) return 0;
    // The result is capped at 99 so a seedling never reads as finished. For example, age 150 of
    // 200 gives 75, and age 250 gives 99.
    return (int)Math.Max(0, Math.Min(99, Math.Floor(age / duration * 100)));
}
internal static string Annotate(string text, int percent, bool blocked)
{
    if (string.IsNullOrEmpty(text)) return text;
    var line = " (" + percent.ToString(CultureInfo.InvariantCulture) + "% mature" +
        (blocked ? "; growth blocked" : "") + ")";
    // The note goes at the end of the first line, before any newline, so the lines after it stay
    // unchanged.
    var at = text.IndexOf('\n');
    return at < 0 ? text + line : text.Insert(at, line);
}
private static void SeedlingHover(Plant __instance, ref string __result)
{
    var view = __instance.GetComponent<ZNetView>();
    if (!ZNet.instance || !view || !view.IsValid() || view.m_ghost ||
        !PlantCatalog.TrySeedling(view.GetZDO().GetPrefab(), out _)) return;
    __result = Annotate(__result, Percent(__instance.TimeSincePlanted(), __instance.GetGrowTime()),
        __instance.GetStatus() != Plant.Status.Healthy);
}
private static void CropHover(Pickable __instance, ref string __result)
{
    var view = __instance.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || view.m_ghost || __instance.m_picked || !PlantCatalog.TryMature(view.GetZDO().GetPrefab(), out var row) ||
        row.IsTree) return;
    __result = Annotate(__result, 100, false);
}
private static void TreeHover(HoverText __instance, ref string __result)
{
    // The hover target may be a child object, so the tree component is also looked up on its
    // parents.
    var tree = __instance.GetComponent<TreeBase>() ?? __instance.GetComponentInParent<TreeBase>();
    var view = tree ? tree.GetComponent<ZNetView>() : null;
    if (!view || !view.IsValid() || view.m_ghost || !PlantCatalog.TryMature(view.GetZDO().GetPrefab(), out var row) || !row.IsTree) return;
    __result = Annotate(__result, 100, false);
}
}
