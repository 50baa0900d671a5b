/*
 * Helpers for hen and asksvin eggs: they identify an egg, map it to its adult prefab, read that
 * species' counts and keep target, and decide whether an egg should be left to hatch.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Farming;
internal static class FarmEggs {
    internal static bool IsEgg(int prefab) { return prefab == PrefabHashes.HenEgg ||
                                                  prefab == PrefabHashes.AsksvinEgg; }
    internal static bool IsEgg(ZDO zdo) { return zdo != null && zdo.IsValid() &&
                                                  IsEgg(zdo.GetPrefab()); }
    /// <summary>
    /// Returns 0 for any prefab other than the two eggs.
    /// </summary>
    internal static int Layer(int egg) { return egg == PrefabHashes.HenEgg
        ? PrefabHashes.Hen
        : egg == PrefabHashes.AsksvinEgg ? PrefabHashes.Asksvin : 0; }
    internal static bool Warm(ZDO egg) { return egg != null && egg.GetFloat(ZDOVars.s_growStart) > 0; }
    /// <summary>
    /// A warm egg is already counted in warmEggs, so it is subtracted once. Example: 2 adults, 1
    /// young, 2 warm eggs, this one warm, keep 5 gives 4 &lt; 5, so the egg is left.
    /// </summary>
    internal static bool Leave(int adults, int young, int warmEggs, bool thisWarm,
        int keep, bool canHatch) { return canHatch && adults + young + warmEggs -
            (thisWarm ? 1 : 0) < keep; }
    /// <summary>
    /// Points the EggGrow's item at this egg before asking CanGrow.
    /// </summary>
    internal static bool CanHatch(ItemDrop egg) { EggGrow grow = egg ? egg.GetComponent<EggGrow>() : null;
        if (!grow || egg.m_itemData == null) return false; grow.m_item = egg; return grow.CanGrow(); }
    /// <summary>
    /// Any other prefab returns false with all outputs zero.
    /// </summary>
    internal static bool Flock(int egg, FarmCounts counts, FarmSettings settings,
        out int adults, out int young, out int warm, out int keep) {
        adults = young = warm = keep = 0;
        if (counts == null || settings == null) return false;
        if (egg == PrefabHashes.HenEgg) { adults = counts.HenAdults;
            young = counts.HenBabies; warm = counts.HenEggs; keep = settings.HenKeep; return true; }
        if (egg == PrefabHashes.AsksvinEgg) { adults = counts.AsksvinAdults;
            young = counts.AsksvinBabies; warm = counts.AsksvinEggs;
            keep = settings.AsksvinKeep; return true; }
        return false; } }
