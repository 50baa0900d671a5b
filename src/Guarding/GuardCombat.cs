/*
 * Decides which characters a guard treats as enemies, picks one target, and applies its blows.
 * Choose runs every loaded character through Off and then Hostile or Threat, and ranks the ones
 * that pass with Priority. Raid reports whether a point lies inside the active random event.
 * Strike and Land build a HitData with Hit, play hit effects, and damage the target and then every
 * hostile inside the splash radius. Swing and Loose only play effects. Threat depends on
 * GuardFollow to know which characters the local player struck recently.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Guarding;

internal static class GuardCombat
{
    /// <summary>
    /// Any non-empty string stored under this key on a character's ZDO marks it as spawned, and
    /// Hostile then treats it as an enemy unless Off excludes it.
    /// </summary>
    internal const string SpawnedKey = "fenvelor.guard.spawned.v1";
    internal const float FollowReach = 25f;
    /// <summary>
    /// How long a hit from the player keeps a character counted as a threat in
    /// GuardFollow.PlayerHit, measured against Time.time.
    /// </summary>
    internal const float MemorySeconds = 15f;
    /// <summary>
    /// Interval returns these: no weapon or a one-handed weapon gives 1.3, anything else gives 2.
    /// </summary>
    internal const float OneHanded = 1.3f;
    internal const float TwoHanded = 2f;
    internal const float Reach = 1.6f;

    internal static bool Spawned(Character c)
    {
        var view = c ? c.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetString(SpawnedKey, "").Length > 0;
    }

    internal static bool Raider(Character c)
    {
        var view = c ? c.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_eventCreature);
    }

    /// <summary>
    /// True means the character is never a guard target: missing, the guard itself, dead, a player,
    /// tamed, a boss by either check, a spirit, or in a player-side, boss or training-dummy
    /// faction. Hostile and Threat both check this first.
    /// </summary>
    internal static bool Off(Character c, Character self)
    {
        if (!c || c == self || c.IsDead() || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.m_boss ||
            Fenvelor.Farming.SpiritDamage.IsSpirit(c))
        {
            return true;
        }
        switch (c.GetFaction())
        {
            case Character.Faction.Players:
            case Character.Faction.Boss:
            case Character.Faction.TrainingDummy:
            case Character.Faction.PlayerSpawned:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only characters driven by MonsterAI report a target. Any other AI gives null, so
    /// AttacksPlayer and Threat's target test are false for them.
    /// </summary>
    internal static Character TargetOf(Character c)
        => c && c.GetBaseAI() is MonsterAI ai ? ai.m_targetCreature : null;

    internal static bool AttacksPlayer(Character c)
    {
        var target = TargetOf(c);
        return target && target.IsPlayer();
    }

    internal static bool AttacksBuilding(Character c)
        => c && c.GetBaseAI() is MonsterAI ai && ai.m_targetStatic;

    /// <summary>
    /// Once past Off, spawned-tagged and event creatures are always enemies. AnimalsVeg creatures
    /// count only while they target a player, and everything else defers to BaseAI.IsEnemy.
    /// </summary>
    internal static bool Hostile(Character self, Character c)
    {
        if (Off(c, self))
        {
            return false;
        }
        if (Spawned(c) || Raider(c))
        {
            return true;
        }
        return c.GetFaction() == Character.Faction.AnimalsVeg
            ? AttacksPlayer(c)
            : BaseAI.IsEnemy(self, c);
    }

    /// <summary>
    /// Used while following. A character counts only if it targets the followed player or this
    /// guard, or if the local player hit it within MemorySeconds.
    /// </summary>
    internal static bool Threat(Character self, Character c, Player player)
    {
        if (Off(c, self) || !player)
        {
            return false;
        }
        var targeted = TargetOf(c);
        return targeted == player || targeted == self || GuardFollow.PlayerHit(c);
    }

    /// <summary>
    /// Succeeds only when a random event is running with a positive range, its position passes the
    /// FarmCensus validity check, and the point lies strictly inside that range on XZ. Otherwise
    /// the outputs stay zero. Example: with range 40, a point 39.9 away counts and a point 40 away
    /// does not.
    /// </summary>
    internal static bool Raid(Vector3 point, out Vector3 center, out float range)
    {
        center = Vector3.zero;
        range = 0f;
        var random = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        if (random == null || random.m_eventRange <= 0f || !Fenvelor.Farming.FarmCensus.Point(random.m_pos).IsValid)
        {
            return false;
        }
        if (Utils.DistanceXZ(point, random.m_pos) >= random.m_eventRange)
        {
            return false;
        }
        center = random.m_pos;
        range = random.m_eventRange;
        return true;
    }

    // 0 = raider attacking the player (or any hostile outside a raid), 1 = raider attacking
    // only buildings, 2 = other.
    private static int Priority(Character c, bool raid)
    {
        if (!raid)
        {
            return 0;
        }
        return AttacksPlayer(c) ? 0 : AttacksBuilding(c) ? 1 : 2;
    }

    /// <summary>
    /// Keeps current while it still qualifies. Otherwise it picks the lowest Priority, then an
    /// unclaimed character over a claimed one, then the nearest by squared distance from the guard;
    /// on an exact tie the one found first stays. Returns null when nothing qualifies.
    /// </summary>
    internal static Character Choose(
        Character self,
        Vector3 center,
        float radius,
        bool raid,
        Player follow,
        Character current,
        ICollection<Character> claimed)
    {
        var inside = Fenvelor.Mining.MiningDungeon.Interior(self.transform.position);
        // A candidate must share the guard's dungeon-interior status and lie within radius of
        // center on XZ. It must also be a Threat to the followed player when following, or Hostile
        // otherwise.
        bool Counts(Character l) => l &&
            Fenvelor.Mining.MiningDungeon.Interior(l.transform.position) == inside &&
            Utils.DistanceXZ(l.transform.position, center) <= radius && (follow
                ? Threat(self, l, follow)
                : Hostile(self, l));
        if (Counts(current))
        {
            return current;
        }
        Character best = null;
        var bestPriority = int.MaxValue;
        // These start values let the first qualifying candidate always win, because any priority
        // compares below int.MaxValue.
        var bestClaimed = true;
        var bestDistance = float.MaxValue;
        foreach (var l in Character.GetAllCharacters())
        {
            if (!Counts(l))
            {
                continue;
            }
            // Raid ranking is passed as off while following, so a following guard ranks every
            // threat at 0.
            var priority = Priority(l, raid && !follow);
            var isClaimed = claimed != null && claimed.Contains(l);
            var distance = (l.transform.position - self.transform.position).sqrMagnitude;
            var order = priority.CompareTo(bestPriority);
            // Example: A is priority 0, claimed, 4 squared units away; B is priority 0, unclaimed,
            // 100 away. B replaces A because unclaimed beats claimed before distance counts. A
            // priority-1 candidate never displaces a priority-0 one.
            if (order > 0 || order == 0 && (isClaimed && !bestClaimed || isClaimed == bestClaimed && distance >= bestDistance))
            {
                continue;
            }
            best = l;
            bestPriority = priority;
            bestClaimed = isClaimed;
            bestDistance = distance;
        }
        return best;
    }

    internal static float Interval(ItemDrop.ItemData weapon)
        => weapon == null || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
            ? OneHanded
            : TwoHanded;

    /// <summary>
    /// Example: a target radius of 0.8 gives 2.4. A missing target uses 0.5, giving 2.1.
    /// </summary>
    internal static float StrikeReach(Character target)
        => (target ? target.GetRadius() : 0.5f) + Reach;

    internal static void Strike(Character self, Character target, ItemDrop.ItemData weapon)
        => Strike(self, target, GuardArms.Build(weapon, null));

    internal static void Strike(Character self, Character target, GuardArms arms)
    {
        if (!self || !target || arms == null || target.IsDead())
        {
            return;
        }
        Land(self, target, target.GetCenterPoint(), arms);
    }

    internal static HitData Hit(Character self, Vector3 point, GuardArms arms)
    {
        // The direction points from the guard to the hit point. When the two nearly coincide
        // (squared length 0.0001 or less), the guard's forward vector is used instead, so
        // normalizing never works on a near-zero vector.
        var vector = point - self.transform.position;
        var shared = arms.Weapon.m_shared;
        var hit = new HitData
        {
            m_damage = arms.Damage,
            m_point = point,
            m_dir = vector.sqrMagnitude > 0.0001f ? vector.normalized : self.transform.forward,
            m_pushForce = arms.Force,
            m_toolTier = (short)shared.m_toolTier,
            m_skill = shared.m_skillType,
            m_backstabBonus = 1f,
            m_staggerMultiplier = 1f,
            m_dodgeable = true,
            m_blockable = true,
            m_hitType = HitData.HitType.Undefined,
            m_ranged = arms.Ranged
        };
        hit.SetAttacker(self);
        return hit;
    }

    internal static void Land(Character self, Character target, Vector3 point, GuardArms arms)
    {
        if (!self || arms == null)
        {
            return;
        }
        var hit = Hit(self, point, arms);
        try
        {
            // Effects face back toward the attacker. Any error while creating them is swallowed,
            // so the damage below still lands.
            var rotation = Quaternion.LookRotation(-hit.m_dir);
            arms.Weapon.m_shared.m_hitEffect?.Create(point, rotation);
            if (arms.Shot)
            {
                arms.Shot.m_hitEffects?.Create(point, rotation);
            }
        }
        catch (Exception)
        {
        }
        // The primary target is damaged only if it is alive, but splash still runs when it is
        // missing or dead.
        if (target && !target.IsDead())
        {
            target.Damage(hit);
        }
        if (arms.Splash <= 0f)
        {
            return;
        }
        // All splash victims are collected before any damage is applied.
        var splashed = new List<Character>();
        foreach (var l in Character.GetAllCharacters())
        {
            // The primary target is skipped so it is not hit twice. Only characters Hostile to the
            // guard are splashed, even when the guard is following.
            if (!l || l == target || !Hostile(self, l))
            {
                continue;
            }
            // The victim's radius widens the reach: splash 2 with radius 0.5 reaches centers
            // within 2.5, compared as squared lengths.
            var radius = arms.Splash + l.GetRadius();
            if ((l.GetCenterPoint() - point).sqrMagnitude <= radius * radius)
            {
                splashed.Add(l);
            }
        }
        foreach (var victim in splashed)
        {
            if (victim && !victim.IsDead())
            {
                // Each splash victim gets its own HitData aimed at its own center, with the same
                // damage and force as the main blow.
                victim.Damage(Hit(self, victim.GetCenterPoint(), arms));
            }
        }
    }

    /// <summary>
    /// Plays the start and trail-start effects of the weapon and of its attack at from, facing aim.
    /// It deals no damage, and any effect error is ignored.
    /// </summary>
    internal static void Swing(GuardArms arms, Vector3 from, Vector3 aim)
    {
        if (arms?.Weapon?.m_shared == null)
        {
            return;
        }
        try
        {
            var vector = aim - from;
            var rotation = vector.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(vector) : Quaternion.identity;
            var attack = arms.Weapon.m_shared.m_attack;
            arms.Weapon.m_shared.m_startEffect?.Create(from, rotation);
            attack?.m_startEffect?.Create(from, rotation);
            arms.Weapon.m_shared.m_trailStartEffect?.Create(from, rotation);
            attack?.m_trailStartEffect?.Create(from, rotation);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Plays trigger and burst effects when a shot is released. Like Swing, it deals no damage and
    /// ignores errors.
    /// </summary>
    internal static void Loose(GuardArms arms, Vector3 from, Vector3 aim)
    {
        if (arms?.Weapon?.m_shared == null)
        {
            return;
        }
        try
        {
            var vector = aim - from;
            var rotation = vector.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(vector) : Quaternion.identity;
            var attack = arms.Weapon.m_shared.m_attack;
            arms.Weapon.m_shared.m_triggerEffect?.Create(from, rotation);
            attack?.m_triggerEffect?.Create(from, rotation);
            attack?.m_burstEffect?.Create(from, rotation);
        }
        catch (Exception)
        {
        }
    }
}
