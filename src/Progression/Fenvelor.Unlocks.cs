using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Fenvelor.Progression;

/// <summary>Which tiers the world has unlocked, from the boss keys and the biomes entered.</summary>
internal static class Unlocks
{
    /// <summary>
    /// A cache of unlocked tiers, one bit per tier number, that is valid only for maskFrame.
    /// </summary>
    private static int mask;

    /// <summary>True once the world's progression state and the zone system exist.</summary>
    internal static bool Ready => ProgressionNetwork.Current != null && ZoneSystem.instance;

    /// <summary>
    /// Returns false when there is no zone system yet.
    /// </summary>
    internal static bool BossKey(string? key) => key != null && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key);

    /// <summary>The Meadows are always open; the other tiers are worked out once a frame.</summary>
    internal static bool IsTierUnlocked(Tier tier) {
        // The Meadows stay open even before the world state is ready.
        if(tier == ProgressionTiers.First) return true;
        if(!Ready) return false;
        // Rebuilds the cache at most once a frame, so boss keys or biomes gained mid-frame show up
        // on the next frame. Bit 0 is never used.
        if(Time.frameCount != maskFrame) { maskFrame = Time.frameCount; mask = 0; var entered = ProgressionNetwork.Current!.Entered; foreach(var t in ProgressionTiers.All) if(ProgressionTiers.Unlocked(t, BossKeys, entered)) mask |= 1 << (int)t; }
        // While not Ready this line is never reached, so a stale mask is not read.
        return (mask & 1 << (int)tier) != 0;
    }

    /// <summary>Tier n is bit n.</summary>
    internal static int Mask() {
        // Tier n is bit n, for example tiers 1 and 3 give 0b1010, which is 10.
        var mask = 0;
        foreach(var t in ProgressionTiers.All) if(IsTierUnlocked(t)) mask |= 1 << (int)t;
        return mask;
    }

    /// <summary>
    /// Biomes outside every tier, and combined flags, count as locked.
    /// </summary>
    internal static bool IsBiomeUnlocked(Heightmap.Biome biome) => ProgressionTiers.TryTier(biome, out var tier) && IsTierUnlocked(tier);

    /// <summary>
    /// Returns false before the world state exists.
    /// </summary>
    internal static bool IsObtained(string prefab) => Ready && ProgressionNetwork.Current!.IsObtained(prefab);

    /// <summary>One line a tier: unlocked, or what it still needs.</summary>
    internal static string Describe(Tier tier) => ProgressionTiers.Describe(tier, BossKeys, ProgressionNetwork.Current?.Entered ?? Heightmap.Biome.None);

    /// <summary>One sentence: what is between here and there.</summary>
    internal static string LockedReason(Tier tier) => ProgressionTiers.LockedReason(tier, BossKeys, ProgressionNetwork.Current?.Entered ?? Heightmap.Biome.None);

    /// <summary>What a closed tier still needs, or empty when it is open.</summary>
    internal static string NeedsText(Tier tier) => ProgressionTiers.NeedsText(tier, BossKeys, ProgressionNetwork.Current?.Entered ?? Heightmap.Biome.None);

    /// <summary>Which tiers are open and, when a tier is closed, the first closed one's reason.</summary>
    internal static string TiersLine() {
        // Checked first so the list never shows only the Meadows while the state loads.
        if(!Ready) return "Unlocked tiers: waiting for the world's progression state";
        var open = new List<string>(); Tier? next = null;
        // Later tiers can be open past a closed one; next holds only the first closed tier.
        foreach(var t in ProgressionTiers.All) if(IsTierUnlocked(t)) open.Add(ProgressionTiers.Name(t)); else next ??= t;
        return "Unlocked tiers: " + string.Join(", ", open) + (next is { } n ? "\nNext: " + LockedReason(n) : "");
    }

    private static readonly Func<string, bool> BossKeys = BossKey;
    /// <summary>
    /// Starts at -1 so the first call in frame 0 still builds the mask.
    /// </summary>
    private static int maskFrame = -1;
}
