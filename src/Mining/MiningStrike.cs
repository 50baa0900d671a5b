/*
 * Applies a pickaxe hit to a deposit's MineRock5, MineRock or Destructible component and reports
 * whether a section's health has run out. Strike puts the caller's list in the static capture
 * field for the length of the Damage call, so any Captured call made meanwhile adds the spawned
 * drop to that list. Capturing tells such callers whether a strike is active. Admit, through
 * strikeFrame, lets only the first caller in a given frame through.
 */
namespace Fenvelor.Mining;

using System;
using System.Collections.Generic;
using System.Reflection;
using Fenvelor.Diagnostics;
using UnityEngine;

/// <summary>
/// Strikes a mining deposit through its stock damage receiver and captures the drops it spawns.
/// </summary>
internal static class MiningStrike
{
    /// <summary>
    /// Multiplies the scaled full health in SectionDamage; for example, 50 health at world scale 1
    /// gives 200 damage.
    /// </summary>
    internal const float DamageFactor = 4f;
    private static List<ItemDrop>? capture;
    private static int strikeFrame = -1;
    /// <summary>
    /// Read by reflection because the hit areas are non-public. If either lookup fails, the field
    /// stays null and SectionDead's live-component fallback returns false.
    /// </summary>
    private static readonly FieldInfo? Rock5Areas = typeof(MineRock5).GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? HitAreaHealth = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic)?.GetField("m_health", BindingFlags.Instance | BindingFlags.Public);
    /// <summary>
    /// The world-level check applies only when lockedTools is set. A tier 3 tool from world level
    /// 0, against minTier 2 in a world at level 1, is refused when locked and allowed when not.
    /// </summary>
    internal static bool ToolAllowed(int minTier, int toolTier, int toolWorldLevel, int worldLevel, bool lockedTools) =>
        (toolWorldLevel >= worldLevel || !lockedTools) && toolTier >= minTier;
    /// <summary>
    /// Without a game instance the multiplier is 0, so the scale is 1. At world level 2 with a
    /// multiplier of 0.5, the scale is 2.
    /// </summary>
    private static float WorldScale => 1f + Game.m_worldLevel * (Game.instance ? Game.instance.m_worldLevelMineHPMultiplier : 0f);
    internal static float FullHealth(GameObject? target, MiningState.Kind kind)
    {
        if (!target) return 0f;
        if (kind == MiningState.Kind.MineRock5) return (target.GetComponent<MineRock5>()?.m_health ?? 0f) * WorldScale;
        if (kind == MiningState.Kind.MineRock) return (target.GetComponent<MineRock>()?.m_health ?? 0f) * WorldScale;
        return (target.GetComponent<Destructible>()?.m_health ?? 0f) * WorldScale;
    }
    /// <summary>
    /// The floor of 1 keeps damage positive when the target or its component is missing.
    /// </summary>
    internal static float SectionDamage(GameObject? target, MiningState.Kind kind) => Mathf.Max(1f, FullHealth(target, kind)) * DamageFactor;
    internal static HitData Build(MiningTargets.Section section, Character? attacker, Vector3 from, int toolTier, byte toolWorldLevel, float damage)
    {
        HitData hit = new();
        hit.m_damage.m_pickaxe = damage;
        // Clamping keeps an out-of-range tier from wrapping when it is cast to short.
        hit.m_toolTier = (short)Mathf.Clamp(toolTier, short.MinValue, short.MaxValue);
        hit.m_itemWorldLevel = toolWorldLevel;
        hit.m_point = section.Bounds.center;
        Vector3 delta = hit.m_point - from;
        // Falls back to straight down when from lies within 0.001 of the hit point, where
        // normalizing gives no usable direction.
        hit.m_dir = delta.sqrMagnitude > 1e-6f ? delta.normalized : Vector3.down;
        hit.m_hitCollider = section.Collider;
        hit.m_radius = 0f;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.m_skill = Skills.SkillType.Pickaxes;
        if (attacker) hit.SetAttacker(attacker);
        return hit;
    }
    internal static IDestructible? Target(GameObject? target, MiningState.Kind kind)
    {
        if (!target) return null;
        if (kind == MiningState.Kind.MineRock5) return target.GetComponent<MineRock5>();
        return kind == MiningState.Kind.MineRock ? target.GetComponent<MineRock>() : target.GetComponent<Destructible>();
    }
    internal static bool Capturing => capture != null;
    /// <summary>
    /// Keeps at most 512 drops per list.
    /// </summary>
    internal static void Captured(ItemDrop drop) { if (capture != null && drop && capture.Count < 512) capture.Add(drop); }
    internal static bool Admit(int frame)
    {
        // Returns true only for the first call with a given frame number.
        if (frame == strikeFrame) return false;
        strikeFrame = frame; return true;
    }
    internal static bool Strike(GameObject? target, MiningState.Kind kind, HitData hit, List<ItemDrop> captured)
    {
        using var performance = new RuntimePerformance.Sample(RuntimePerformance.Loop.MiningStrike);
        var receiver = Target(target, kind);
        if (receiver is null || hit is null) return false;
        // Restoring the previous list in finally gives nested strikes their outer list back, and
        // capture is reset even if Damage throws.
        var previous = capture; capture = captured;
        try { receiver.Damage(hit); } finally { capture = previous; }
        return true;
    }
    /// <summary>
    /// Expects base64 of a ZPackage holding a count from 0 to 4096, followed by exactly that many
    /// floats. Any other shape yields false and a null array.
    /// </summary>
    internal static bool DecodeHealth(string? text, out float[]? health)
    {
        health = null;
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            ZPackage p = new(Convert.FromBase64String(text));
            int count = p.ReadInt();
            if (count is < 0 or > 4096) return false;
            float[] values = new float[count];
            for (int i = 0; i < count; i++) values[i] = p.ReadSingle();
            if (p.GetPos() != p.Size()) return false;
            health = values; return true;
        }
        catch (Exception exception) when (exception is FormatException or System.IO.IOException or ArgumentException) { return false; }
    }
    internal static bool SectionDead(ZDO? deposit, GameObject? target, MiningState.Kind kind, int index, float fullHealth)
    {
        // A missing or invalid ZDO, or one no longer registered with ZDOMan, counts as dead.
        if (deposit == null || !deposit.IsValid() || (ZDOMan.instance != null && ZDOMan.instance.GetZDO(deposit.m_uid) == null)) return true;
        if (kind == MiningState.Kind.MineRock5)
        {
            // Prefers the synced per-area health string, where an index outside it counts as dead.
            // Without that string it reads the live component's hit areas, where an out-of-range
            // index or a failed reflection lookup counts as not dead.
            if (DecodeHealth(deposit.GetString(ZDOVars.s_health, ""), out float[]? authoritative))
                return index < 0 || index >= authoritative!.Length || authoritative[index] <= 0f;
            var rock = target ? target.GetComponent<MineRock5>() : null;
            var areas = rock ? Rock5Areas?.GetValue(rock) as System.Collections.IList : null;
            return areas != null && HitAreaHealth != null && index >= 0 && index < areas.Count && (float)HitAreaHealth.GetValue(areas[index])! <= 0f;
        }
        // MineRock stores one float per section under "Health" plus the index. A missing key
        // defaults to fullHealth, so the section counts as alive while that is positive.
        if (kind == MiningState.Kind.MineRock) return deposit.GetFloat("Health" + index, fullHealth) <= 0f;
        return deposit.GetFloat(ZDOVars.s_health, fullHealth) <= 0f;
    }
}
