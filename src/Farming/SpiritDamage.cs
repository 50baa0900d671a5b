/*
 * Uses Harmony so the mod's spirit characters avoid unwanted harm. Prefixes on
 * Character.RPC_Damage and ApplyDamage drop hits that Allowed rejects. A prefix on every
 * SEMan.AddStatusEffect overload drops Burning and Smoked for spirits. A postfix on
 * Character.Awake marks spirits as tolerating fire and smoke. A character counts as a spirit if it
 * carries any one of nine spirit components. Start installs all patches under a single Harmony
 * instance, and Stop removes them.
 */
using System.Linq;
using HarmonyLib;
using Jotunn;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Spirits take damage only from non-player attackers other than themselves, never gain
    /// the Burning or Smoked status, and tolerate fire and smoke.
    /// </summary>
    internal static class SpiritDamage
    {
        private static Harmony patches;
        internal static bool IsSpirit(Character character) => character
            && (character.GetComponent<FarmSpirit>()
                || character.GetComponent<Hauling.HaulerSpirit>()
                || character.GetComponent<General.GeneralSpirit>()
                || character.GetComponent<Mining.MiningSpirit>()
                || character.GetComponent<Fishing.FishingSpirit>()
                || character.GetComponent<Upkeep.UpkeepSpirit>()
                || character.GetComponent<Foraging.ForageSpirit>()
                || character.GetComponent<Guarding.GuardSpirit>()
                || character.GetComponent<Building.BuilderSpirit>());

        /// <summary>
        /// Non-spirits are always allowed. A spirit is hurt only when the hit has an attacker
        /// character that is neither the spirit itself nor a player; a null hit or a missing
        /// attacker is refused.
        /// </summary>
        internal static bool Allowed(Character target, HitData hit)
        {
            if (!IsSpirit(target)) return true;
            Character attacker = hit?.GetAttacker();
            return attacker && attacker != target && !attacker.IsPlayer();
        }

        internal static void Start()
        {
            patches = new Harmony("com.example.fenvelor.spirit.damage");
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
                prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Damage)));
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)),
                prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Damage)));
            // Patches every declared overload with that name, since the first argument may be an
            // int hash or a StatusEffect.
            foreach (var add in AccessTools.GetDeclaredMethods(typeof(SEMan))
                .Where(m => m.Name == nameof(SEMan.AddStatusEffect)))
                patches.Patch(add, prefix: new HarmonyMethod(typeof(SpiritDamage), nameof(Status)));
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Awake)),
                postfix: new HarmonyMethod(typeof(SpiritDamage), nameof(Initialize)));
        }

        private static void Initialize(Character __instance)
        {
            if (!IsSpirit(__instance)) return;
            __instance.m_tolerateFire = true;
            __instance.m_tolerateSmoke = true;
        }

        internal static bool HarmfulStatus(int hash) =>
            hash == "Burning".GetStableHashCode() || hash == "Smoked".GetStableHashCode();

        /// <summary>
        /// Returning false skips the original call. A StatusEffect is compared by its name's stable
        /// hash, and a null effect maps to 0, which is let through.
        /// </summary>
        private static bool Status(SEMan __instance, object[] __args) => !IsSpirit(__instance.m_character)
            || !HarmfulStatus(__args[0] is int hash ? hash
                : (__args[0] as StatusEffect)?.name.GetStableHashCode() ?? 0);

        /// <summary>
        /// Harmony matches hit to the patched method's argument by name; returning false cancels
        /// the damage.
        /// </summary>
        private static bool Damage(Character __instance, HitData hit) => Allowed(__instance, hit);

        internal static void Stop()
        {
            // Safe to call when Start never ran; it removes only the patches made by this
            // instance.
            patches?.UnpatchSelf();
            patches = null;
        }
    }
}
