using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // What a Hearthguard fights with: melee weapons, bows and crossbows with matching ammo, and staffs
    // that fire a damaging projectile. Build reads the weapon (and its ammo) into damage, pace,
    // projectile, splash and flight speed; Sight checks for a clear line before a shot.
    internal sealed class GuardArms
    {
        internal enum Kind { None, Melee, Bow, Crossbow, Staff }

        /// <summary>
        /// A bow always waits this many seconds between shots, and a crossbow waits the longer
        /// interval below, whatever the weapon itself would allow.
        /// </summary>
        internal const float BowInterval = 2f;
        internal const float CrossbowInterval = 4f;
        // The least time between two staff shots.
        internal const float StaffInterval = 2f;
        // A staff's Eitr cost sets its pace at this rate, and a reloading staff adds this pause to its reload time.
        internal const float EitrPerSecond = 10f;
        internal const float ReloadPause = 1f;
        internal const float Range = 18f;
        internal const float StandOff = 14f;
        // Projectile speeds are clamped to this range.
        internal const float MinSpeed = 15f;
        internal const float MaxSpeed = 60f;
        // Splash radii below this count as none.
        internal const float MinSplash = 1f;
        // The most bursts counted for one staff shot.
        internal const int BurstCap = 5;
        // The most projectiles shown for one staff shot.
        internal const int LooksCap = 5;

        internal Kind Type;
        /// <summary>
        /// Melee weapons, bows and crossbows show one projectile; only Build for a staff sets more.
        /// </summary>
        internal int Looks = 1;
        internal ItemDrop.ItemData Weapon, Ammo;
        internal HitData.DamageTypes Damage;
        internal float Interval, Force, Splash, Speed;
        internal GameObject Projectile;
        internal Projectile Shot;

        /// <summary>
        /// Anything but melee counts as ranged, None included; Build never returns an arm of kind
        /// None.
        /// </summary>
        internal bool Ranged { get { return Type != Kind.Melee; } }

        /// <summary>
        /// One buffer shared by every Sight call, so a check allocates nothing. When it fills up,
        /// the shot is read as blocked.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Zero means the layer mask is not built yet; Sight builds it on first use.
        /// </summary>
        static int mask;

        internal static Kind Classify(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, bool takesAmmo)
        {
            bool melee = type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                      || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                      || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                    // A melee skill on an item that isn't a held weapon type gives no kind.
                    return melee ? Kind.Melee : Kind.None;
                case Skills.SkillType.Bows:
                    // Bows and crossbows share the Bow item type and only the skill tells them
                    // apart. Either one without an ammo type gives no kind.
                    return type == ItemDrop.ItemData.ItemType.Bow && takesAmmo ? Kind.Bow : Kind.None;
                case Skills.SkillType.Crossbows:
                    return type == ItemDrop.ItemData.ItemType.Bow && takesAmmo ? Kind.Crossbow : Kind.None;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    // A staff is held like a melee weapon and is told apart by its magic skill.
                    // KindOf then also requires DamageStaff.
                    return melee ? Kind.Staff : Kind.None;
                default:
                    return Kind.None;
            }
        }

        // A staff shot's pace: at least the staff interval, the Eitr drained per shot at the draw
        // rate, and on a reloading staff its reload time plus the pause.
        internal static float StaffPace(float eitr, bool reloads, float reloadTime)
        {
            float pace = Mathf.Max(StaffInterval, eitr / EitrPerSecond, reloads ? reloadTime + ReloadPause : 0f);
            // With 35 Eitr and no reload: max(2, 3.5, 0) = 3.5 s. A reloading staff with a 2.5 s
            // reload also gets 3.5 s. A broken value falls back to the staff interval.
            return float.IsNaN(pace) || float.IsInfinity(pace) ? StaffInterval : pace;
        }

        // The pieces one shot brings: every projectile of a spread, every burst, and on a projectile
        // that only deals damage through what it spawns on hit, each of those too.
        internal static int Shards(int projectiles, int bursts, bool splinters, int splinterCount)
        {
            // With 3 projectiles, 2 bursts and 4 splinters: 3 * 2 * 4 = 24. Zero projectiles or
            // bursts count as 1, and 8 bursts count as 5.
            return Math.Max(1, projectiles) * Mathf.Clamp(bursts, 1, BurstCap) * (splinters ? Math.Max(1, splinterCount) : 1);
        }

        // A real, held stack with shared data and a drop prefab.
        static bool Real(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_dropPrefab && item.m_stack > 0;
        }

        // The weapon's kind for a Hearthguard, or None when it can't be one. A staff only counts
        // when it fires a damaging projectile.
        internal static Kind KindOf(ItemDrop.ItemData item)
        {
            if (!Real(item)) return Kind.None;
            Kind kind = Classify(item.m_shared.m_itemType, item.m_shared.m_skillType,
                                 !string.IsNullOrEmpty(item.m_shared.m_ammoType));
            if (kind == Kind.Staff && !DamageStaff(item)) return Kind.None;
            return kind;
        }

        // A staff by its type and skill that still has no kind of its own.
        internal static bool OtherStaff(ItemDrop.ItemData item)
        {
            // Returns true only for a staff that KindOf turned down, such as one firing no
            // projectile or a projectile that spawns an ability.
            return Real(item) && KindOf(item) == Kind.None
                && Classify(item.m_shared.m_itemType, item.m_shared.m_skillType, false) == Kind.Staff;
        }

        // A staff built to hit things: its attack fires a projectile, that projectile spawns no
        // ability on hit, and the staff deals damage.
        static bool DamageStaff(ItemDrop.ItemData item)
        {
            Attack attack = item.m_shared.m_attack;
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile
                || !attack.m_attackProjectile) return false;
            Projectile shot = attack.m_attackProjectile.GetComponent<Projectile>();
            if (!shot || shot.m_spawnOnHit && shot.m_spawnOnHit.GetComponentInChildren<SpawnAbility>(true)) return false;
            return GuardWork.HitDamage(item.GetDamage()) > 0f;
        }

        // Bows and crossbows need ammo; staffs and melee weapons don't.
        internal static bool NeedsAmmo(ItemDrop.ItemData weapon)
        {
            Kind kind = KindOf(weapon);
            return kind == Kind.Bow || kind == Kind.Crossbow;
        }

        internal static bool IsAmmo(ItemDrop.ItemData item)
        {
            return Real(item) && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && !string.IsNullOrEmpty(item.m_shared.m_ammoType)
                && GuardWork.HitDamage(item.GetDamage()) > 0f;
        }

        // Ammo that this weapon can fire.
        internal static bool Fits(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            // The weapon's and the ammo's ammo types must match exactly.
            return NeedsAmmo(weapon) && IsAmmo(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType;
        }

        // The ammo's name in words ("arrows" or "bolts").
        internal static string AmmoWord(ItemDrop.ItemData weapon)
        {
            return KindOf(weapon) == Kind.Crossbow ? "bolts" : "arrows";
        }

        // The ranged weapon's own name in words ("bow" or "crossbow").
        internal static string WeaponWord(ItemDrop.ItemData weapon)
        {
            return KindOf(weapon) == Kind.Crossbow ? "crossbow" : "bow";
        }

        // The weapon as a Hearthguard uses it, or null when it can't. Melee keeps its own damage and
        // pace; a staff multiplies its damage by the pieces one shot brings and is paced by its Eitr;
        // a bow or crossbow adds the ammo's damage and force and fires the ammo's projectile.
        internal static GuardArms Build(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            Kind kind = KindOf(weapon);
            if (kind == Kind.None) return null;
            var shared = weapon.m_shared;
            Attack attack = shared.m_attack;
            var arm = new GuardArms { Type = kind, Weapon = weapon, Damage = weapon.GetDamage(), Force = shared.m_attackForce };
            if (kind == Kind.Melee)
            {
                arm.Interval = GuardCombat.Interval(weapon);
                return arm;
            }
            if (kind == Kind.Staff)
            {
                arm.Projectile = attack.m_attackProjectile;
                arm.Shot = arm.Projectile.GetComponent<Projectile>();
                float eitr = attack.m_attackEitr;
                int bursts = Mathf.Clamp(attack.m_projectileBursts, 1, BurstCap);
                // Splinters count only when the projectile deals no damage itself and something is
                // set to spawn on hit.
                bool splinters = arm.Shot.m_onlySpawnedProjectilesDealDamage && arm.Shot.m_spawnOnHit;
                int splinterCount = arm.Shot.m_spawnCount;
                arm.Damage.Modify(Shards(attack.m_projectiles, attack.m_projectileBursts, splinters, splinterCount));
                // 4 projectiles in 2 bursts give 8 shown, capped to 5.
                arm.Looks = Mathf.Clamp(Math.Max(1, attack.m_projectiles) * bursts, 1, LooksCap);
                // The Eitr cost counts once per burst when the attack pays per burst; the reload drain
                // sets a floor.
                float pays = Mathf.Max(eitr * (attack.m_perBurstResourceUsage ? bursts : 1), attack.m_reloadEitrDrain);
                arm.Interval = StaffPace(pays, attack.m_requiresReload, attack.m_reloadTime);
                arm.Speed = attack.m_projectileVel;
            }
            else
            {
                // A bow or crossbow without fitting ammo can't be used at all.
                if (!Fits(weapon, ammo)) return null;
                Attack ammoAttack = ammo.m_shared.m_attack;
                arm.Ammo = ammo;
                arm.Damage.Add(ammo.GetDamage(), 1);
                arm.Force += ammo.m_shared.m_attackForce;
                arm.Interval = kind == Kind.Bow ? BowInterval : CrossbowInterval;
                // The ammo's own projectile wins; the weapon's is the fallback and may be null.
                arm.Projectile = ammoAttack != null && ammoAttack.m_attackProjectile
                    ? ammoAttack.m_attackProjectile
                    : attack != null ? attack.m_attackProjectile : null;
                arm.Shot = arm.Projectile ? arm.Projectile.GetComponent<Projectile>() : null;
                // Weapon and ammo speeds add up, for example 40 + 10 = 50. The clamp below then
                // applies.
                arm.Speed = (attack != null ? attack.m_projectileVel : 0f)
                          + (ammoAttack != null ? ammoAttack.m_projectileVel : 0f);
            }
            // Only ranged arms reach this, since melee returned above. A zero or negative
            // multiplier is ignored, and on a staff it applies on top of the shard count.
            if (attack != null && attack.m_damageMultiplier > 0f && attack.m_damageMultiplier != 1f)
                arm.Damage.Modify(attack.m_damageMultiplier);
            // An area of 0.5 counts as no splash.
            arm.Splash = arm.Shot && arm.Shot.m_aoe >= MinSplash ? arm.Shot.m_aoe : 0f;
            // NaN falls to the minimum speed; infinities clamp to the bounds.
            arm.Speed = float.IsNaN(arm.Speed) ? MinSpeed : Mathf.Clamp(arm.Speed, MinSpeed, MaxSpeed);
            return arm;
        }

        // Is there a clear shot between the two points: nothing solid in the way other than the
        // shooter itself or a character.
        internal static bool Sight(Vector3 from, Vector3 to, Transform own = null)
        {
            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 ray = to - from;
            float length = ray.magnitude;
            // Points under 5 cm apart count as clear, which also keeps the direction below from
            // dividing by almost nothing.
            if (length < 0.05f) return true;
            int count = Physics.RaycastNonAlloc(from, ray / length, hits, length, mask, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits unsorted. The loop therefore checks every hit, not just
            // the nearest.
            if (count >= hits.Length) return false; // too cluttered to read properly: hold
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                if (!collider) continue;
                // The shooter's own colliders never block its shot.
                if (own && collider.transform.IsChildOf(own)) continue;
                // A character in the way doesn't block, whether it is the target or anyone else.
                if (collider.GetComponentInParent<Character>()) continue;
                return false;
            }
            return true;
        }
    }
}
