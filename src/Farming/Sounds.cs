/*
 * Hooks the game through Harmony so that tamed animals of supported kinds make fewer and softer
 * sounds. When a character starts, a FarmAnimalHush marker is attached, and the character's
 * non-exempt effect lists and its weapons' effect lists are recorded in a shared map from list to
 * source. Later, effect creation, animation events, idle calls and footsteps check that map and
 * the marker's Quiet test to mute, soften or allow each sound. One timestamp, shared by all
 * animals, spaces out the sounds that are let through. The volume chosen for other clients is
 * written to the spawned effect's ZDO, and Stop removes the patches and restores footsteps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming
{
    /// Quiets tamed farm animals. Idle calls become rare and footsteps stop.

    /// Effect sounds are spaced out and softened. Hits, strikes and deaths

    /// caused by the player keep their full sound.

    internal static class FarmAnimalSounds
    {
        internal const float BirthVolume = 0.25f;
        internal const float HarvestDeathVolume = 0.25f;
        internal const float LoveVolume = 0.25f;
        /// <summary>
        /// Compared against a roll in the range 0 to 1, so about one idle call or sound-only
        /// animation event in ten passes.
        /// </summary>
        internal const float IdleSoundShare = 0.1f;
        /// <summary>
        /// Minimum gap between two allowed sounds, counted across every quiet animal together
        /// rather than per animal.
        /// </summary>
        internal const float SoundGapSeconds = 30f;

        /// <summary>
        /// Key in the effect's ZDO that holds the volume for clients that do not own it; Playing
        /// reads it with -1 as the value for unset.
        /// </summary>
        private static readonly int VolumeKey = "fenvelor.sfx.volume.v1".GetStableHashCode();
        /// <summary>
        /// Compared with a ZDO's prefab hash to tell whether an attacker id belongs to a player.
        /// </summary>
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();
        /// <summary>
        /// Own and Shared both skip lists already present, so the first registration of a list
        /// decides its owner and kind.
        /// </summary>
        private static readonly Dictionary<EffectList, Source> sources = new Dictionary<EffectList, Source>();
        /// <summary>
        /// One Source with no Owner serves every weapon list; Created finds the animal from the id
        /// passed to Create instead.
        /// </summary>
        private static readonly Source weapon = new Source { Kind = Kind.Weapon };
        /// <summary>
        /// Weapon data already scanned, so each shared item data is walked only once.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> weapons = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Lets Step find the marker for a footstep component, and lets Stop restore the enabled
        /// flags that were saved.
        /// </summary>
        private static readonly Dictionary<FootStep, FarmAnimalHush> feet = new Dictionary<FootStep, FarmAnimalHush>();
        private static readonly Dictionary<Type, FieldInfo[]> listFields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<GameObject, bool> soundOnly = new Dictionary<GameObject, bool>();

        private static Harmony patches;
        /// <summary>
        /// Last network view whose volume Playing decided, with that result, so several sounds
        /// under one view get one decision and use the slot once.
        /// </summary>
        private static ZNetView decided;
        private static float decidedVolume;
        /// <summary>
        /// Starting at negative infinity makes the first check give an infinite gap, so the first
        /// sound always finds the slot free.
        /// </summary>
        private static float lastSound = float.NegativeInfinity;

        internal static void Start()
        {
            patches = new Harmony("com.calnotro.fenvelor.animal.sounds");
            Type self = typeof(FarmAnimalSounds);
            // Started returns early when a marker already exists, so a character that passes
            // through both start methods gets only one marker.
            patches.Patch(AccessTools.Method(typeof(Character), "Start"), postfix: new HarmonyMethod(self, nameof(Started)));
            patches.Patch(AccessTools.Method(typeof(Humanoid), "Start"), postfix: new HarmonyMethod(self, nameof(Started)));
            patches.Patch(AccessTools.Method(typeof(Character), "RPC_SetTamed"), postfix: new HarmonyMethod(self, nameof(TamedChanged)));
            patches.Patch(AccessTools.Method(typeof(BaseAI), "DoIdleSound"), prefix: new HarmonyMethod(self, nameof(Idle)));
            patches.Patch(AccessTools.Method(typeof(EffectList), "Create"), postfix: new HarmonyMethod(self, nameof(Created)));
            patches.Patch(AccessTools.Method(typeof(ZSFX), "Play"), prefix: new HarmonyMethod(self, nameof(Playing)));
            patches.Patch(AccessTools.Method(typeof(AnimationEffect), "Effect"), prefix: new HarmonyMethod(self, nameof(Animated)));
            patches.Patch(AccessTools.Method(typeof(FootStep), "OnFoot", new[] { typeof(Transform) }), prefix: new HarmonyMethod(self, nameof(Step)));
            patches.Patch(AccessTools.Method(typeof(FootStep), "OnLand"), prefix: new HarmonyMethod(self, nameof(Step)));
            patches.Patch(AccessTools.Method(typeof(FootStep), "RPC_Step"), prefix: new HarmonyMethod(self, nameof(Step)));
        }

        internal static void Stop()
        {
            patches?.UnpatchSelf();
            patches = null;
            // Footsteps may have been turned off by Feet or Step; each one is put back to the
            // state it had when its animal started.
            foreach (KeyValuePair<FootStep, FarmAnimalHush> pair in feet)
            {
                if (pair.Key && pair.Value)
                    pair.Key.enabled = pair.Value.StepsEnabled;
            }
            sources.Clear();
            weapons.Clear();
            feet.Clear();
            soundOnly.Clear();
            decided = null;
            lastSound = float.NegativeInfinity;
        }

        internal static bool Quiet(ZDO zdo, bool tamed)
        {
            return tamed && FarmAnimalTiming.Supported(zdo);
        }

        internal static bool IdlePlays(float roll)
        {
            return roll < IdleSoundShare;
        }

        internal static float DeathVolume(bool quiet, bool harvested)
        {
            // For example, a harvested quiet animal gets 0.25, and any other death gets full
            // volume.
            if (!(quiet && harvested)) return 1f;
            return HarvestDeathVolume;
        }

        internal static bool SlotFree(float now, float last)
        {
            // With the last sound at 10, a call at 35 gives a gap of 25 and is refused; a call at
            // 40 is allowed.
            return now - last >= SoundGapSeconds;
        }

        internal static Kind KindOf(string field)
        {
            // Any field name not listed becomes Plain, which keeps full volume but still goes
            // through the spacing.
            switch (field)
            {
                case "m_petEffect":
                case "m_tamedEffect":
                case "m_sootheEffect":
                    return Kind.Exempt;
                case "m_hitEffects":
                    return Kind.Hit;
                case "m_critHitEffects":
                case "m_backstabHitEffects":
                    return Kind.Strike;
                case "m_deathEffects":
                    return Kind.Death;
                case "m_birthEffects":
                    return Kind.Birth;
                case "m_loveEffects":
                    return Kind.Love;
                default:
                    return Kind.Plain;
            }
        }

        /// Taming, petting and soothing always sound, and so do hits,

        /// strikes and deaths that the player caused.

        internal static bool Exempt(Kind kind, bool byPlayer)
        {
            // Because && binds tighter than ||, Exempt kinds pass whatever byPlayer is, and
            // byPlayer only matters for hits, strikes and deaths.
            return kind == Kind.Exempt || byPlayer
                && (kind == Kind.Hit || kind == Kind.Strike || kind == Kind.Death);
        }

        /// The volume for a sound of a quiet animal. Love and birth sounds

        /// are softer. A death is softer only when the animal was harvested.

        internal static float Volume(Kind kind, bool harvested)
        {
            if (kind == Kind.Love) return LoveVolume;
            if (kind == Kind.Birth) return BirthVolume;
            // Plain, Hit, Strike, Weapon and Corpse sounds keep full volume and are only spaced
            // out.
            if (kind != Kind.Death) return 1f;
            return DeathVolume(true, harvested);
        }

        /// The local volume. When the sound is audible here and a slot is

        /// free, it plays; otherwise it is muted. Other clients get the same

        /// choice when it was heard here, or the full volume when it was not.

        internal static float Decide(bool audible, bool slotFree, float volume, out float others)
        {
            // For example, a heard love sound with no free slot gives 0 here and 0 for others; an
            // unheard one gives 0 here and 0.25 for others.
            float local = audible && slotFree ? volume : 0f;
            others = audible ? local : volume;
            return local;
        }

        internal static FieldInfo[] ListFields(Type type)
        {
            if (listFields.TryGetValue(type, out FieldInfo[] known)) return known;
            List<FieldInfo> found = new List<FieldInfo>();
            // Walks up base types and stops at MonoBehaviour or object; weapon data and attacks
            // are plain classes, so for them the walk ends at object.
            for (Type current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(object); current = current.BaseType)
            {
                // DeclaredOnly keeps a field from being found again at each level below the class
                // that declares it.
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType == typeof(EffectList)) found.Add(field);
                }
            }
            // Types with no effect lists are cached as empty arrays, so they are not scanned
            // again.
            return listFields[type] = found.ToArray();
        }

        private static float Spend(bool audible, float volume, out float others)
        {
            // Only a sound that really plays here moves the timestamp; a muted or unheard one
            // leaves the slot free.
            float local = Decide(audible, SlotFree(Time.time, lastSound), volume, out others);
            if (local > 0f) lastSound = Time.time;
            return local;
        }

        private static bool Audible(ZSFX sound)
        {
            return sound && AudibleAt(sound.transform.position, sound);
        }

        private static bool AudibleAt(Vector3 at, ZSFX sound)
        {
            AudioMan audio = AudioMan.instance;
            // A dedicated server has no listener, so nothing counts as audible there, and Decide
            // passes the full volume on to clients.
            if (!audio || (ZNet.instance && ZNet.instance.IsDedicated())) return false;
            // Uses the source's maxDistance, with 50 when the sound has no audio source.
            float range = sound && sound.m_audioSource ? sound.m_audioSource.maxDistance : 50f;
            return (at - audio.m_listenerPos).sqrMagnitude <= range * range;
        }

        private static void Started(Character __instance)
        {
            ZNetView view = __instance.m_nview;
            // The marker is added for any supported animal, tamed or not; whether it is quiet is
            // checked again each time Quiet is called.
            if (!view || !view.IsValid() || !FarmAnimalTiming.Supported(view.GetZDO())
                || __instance.GetComponent<FarmAnimalHush>())
                return;
            FarmAnimalHush hush = __instance.gameObject.AddComponent<FarmAnimalHush>();
            hush.Animal = __instance;
            hush.View = view;
            // Inactive children are included, so their effect lists are registered as well.
            foreach (MonoBehaviour behaviour in __instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour || behaviour is FarmAnimalHush) continue;
                foreach (FieldInfo field in ListFields(behaviour.GetType()))
                {
                    Kind kind = KindOf(field.Name);
                    // Exempt lists are never registered, so Created passes them through untouched.
                    if (kind == Kind.Exempt) continue;
                    if (field.GetValue(behaviour) is EffectList list) Own(hush, list, kind);
                }
            }
            // Items and the unarmed weapon are read once at start, and their lists are registered
            // as weapon sources.
            if (__instance is Humanoid humanoid)
            {
                foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
                    Weapon(item?.m_shared);
                if (humanoid.m_unarmedWeapon)
                    Weapon(humanoid.m_unarmedWeapon.m_itemData?.m_shared);
            }
            // Only a FootStep on the character's own object is handled.
            hush.Steps = __instance.GetComponent<FootStep>();
            if (hush.Steps)
            {
                // The original state is saved before Feet changes it, so it can be restored when
                // the animal stops being quiet or on Stop.
                hush.StepsEnabled = hush.Steps.enabled;
                feet[hush.Steps] = hush;
            }
        }

        private static void Own(FarmAnimalHush hush, EffectList list, Kind kind)
        {
            // A list that is already registered keeps its first owner and is not added to this
            // marker's Lists, so Forget on this marker leaves it in place.
            if (list == null || sources.ContainsKey(list)) return;
            sources.Add(list, new Source { Owner = hush, Kind = kind });
            hush.Lists.Add(list);
        }

        private static void Weapon(ItemDrop.ItemData.SharedData shared)
        {
            // HashSet.Add returns false for data already seen, which ends the scan for repeated
            // weapons.
            if (shared == null || !weapons.Add(shared)) return;
            foreach (FieldInfo field in ListFields(shared.GetType()))
                Shared(field.GetValue(shared));
            // Both the primary and the secondary attack are scanned, skipping either one when it
            // is null.
            foreach (Attack attack in new[] { shared.m_attack, shared.m_secondaryAttack })
            {
                if (attack == null) continue;
                foreach (FieldInfo field in ListFields(attack.GetType()))
                    Shared(field.GetValue(attack));
            }
        }

        private static void Shared(object value)
        {
            if (value is EffectList list && !sources.ContainsKey(list))
                sources.Add(list, weapon);
        }

        internal static void Forget(FarmAnimalHush hush)
        {
            foreach (EffectList list in hush.Lists)
            {
                // Only entries still owned by this marker are removed; weapon entries and lists
                // owned by others stay.
                if (sources.TryGetValue(list, out Source source) && source.Owner == hush)
                    sources.Remove(list);
            }
            hush.Lists.Clear();
            // The cast to object compares by reference, so a footstep that Unity already
            // destroyed, which its own == treats as null, is still removed.
            if ((object)hush.Steps != null) feet.Remove(hush.Steps);
        }

        internal static void Feet(FarmAnimalHush hush)
        {
            FootStep steps = hush.Steps;
            // Footsteps are off while the animal is quiet, and go back to their saved state once
            // it is not.
            if (steps && steps.m_nview)
                steps.enabled = hush.StepsEnabled && !hush.Quiet();
        }

        private static void TamedChanged(Character __instance)
        {
            FarmAnimalHush hush = __instance.GetComponent<FarmAnimalHush>();
            if (hush) Feet(hush);
        }

        private static bool Step(FootStep __instance)
        {
            // Returning true lets the original step run; false skips it.
            if (feet.Count == 0 || !feet.TryGetValue(__instance, out FarmAnimalHush hush) || !hush.Quiet())
                return true;
            // Also turns the component off, so later steps stop without needing this check.
            if (__instance.enabled && __instance.m_nview)
                __instance.enabled = false;
            return false;
        }

        private static bool Idle(BaseAI __instance)
        {
            ZNetView view = __instance.m_nview;
            // The original idle sound runs for invalid views, animals without a character, animals
            // that are not quiet, or when the roll passes and the slot is free.
            return !view || !view.IsValid() || !__instance.m_character
                || !Quiet(view.GetZDO(), __instance.m_character.IsTamed())
                || (IdlePlays(UnityEngine.Random.value) && SlotFree(Time.time, lastSound));
        }

        private static bool Animated(AnimationEffect __instance, AnimationEvent e)
        {
            GameObject prefab = e != null ? e.objectReferenceParameter as GameObject : null;
            // Only prefabs that carry sound without renderers or particles are held back, so
            // visual effects always play.
            if (!prefab || !SoundOnly(prefab)) return true;
            FarmAnimalHush hush = __instance.GetComponentInParent<FarmAnimalHush>();
            if (!hush || !hush.Quiet()) return true;
            // The roll is checked first, so Spend and its timestamp are reached only when the
            // one-in-ten roll passes; the sound keeps full volume.
            return IdlePlays(UnityEngine.Random.value)
                && Spend(AudibleAt(__instance.transform.position, prefab.GetComponentInChildren<ZSFX>(true)), 1f, out _) > 0f;
        }

        private static bool SoundOnly(GameObject prefab)
        {
            if (soundOnly.TryGetValue(prefab, out bool known)) return known;
            // The result is cached per prefab, so each prefab's children are searched once.
            bool only = prefab.GetComponentInChildren<ZSFX>(true)
                && prefab.GetComponentsInChildren<Renderer>(true).Length == 0
                && prefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0;
            return soundOnly[prefab] = only;
        }

        /// <summary>
        /// Harmony passes the argument at index 5 of Create as __5; here it is read as a ZDOID,
        /// used to find the attacking animal or to check for a player.
        /// </summary>
        private static void Created(EffectList __instance, GameObject[] __result, ZDOID __5)
        {
            if (sources.Count == 0 || __result == null || __result.Length == 0
                || !sources.TryGetValue(__instance, out Source source))
                return;
            Kind kind = source.Kind;
            // Weapon lists are shared between animals, so the quiet animal is the one found from
            // the id, not the list's owner.
            FarmAnimalHush hush = kind == Kind.Weapon ? Attacker(__5) : source.Owner;
            if (!hush || !hush.Quiet()) return;
            bool harvested = false;
            bool byPlayer = false;
            if (kind == Kind.Death)
            {
                // A non-empty capture string on the ZDO marks a harvest; that death then counts as
                // not caused by the player, so it is softened to 0.25.
                harvested = !string.IsNullOrEmpty(hush.View.GetZDO().GetString("fenvelor.harvest.captured.v1", ""));
                byPlayer = !harvested && PlayerHit(hush.Animal.m_lastHit);
                // Ragdolls spawned by a death get their own marker, so their removal effect is
                // spaced out too.
                foreach (GameObject effect in __result) Remains(effect);
            }
            else if (kind == Kind.Hit)
            {
                byPlayer = PlayerHit(hush.Animal.m_lastHit);
            }
            else if (kind == Kind.Strike)
            {
                // A strike checks the id passed to Create, while hits and deaths check the
                // animal's last hit.
                byPlayer = IsPlayer(__5);
            }
            if (Exempt(kind, byPlayer)) return;
            bool? heard = Heard(__result);
            // Effects that carry no sound are left alone and do not use the slot.
            if (!heard.HasValue) return;
            // For example, a heard love effect with a free slot gives 0.25 both here and for
            // others, and the slot time moves to now.
            float local = Spend(heard.Value, Volume(kind, harvested), out float others);
            foreach (GameObject effect in __result) Soften(effect, local, others);
        }

        /// Whether any sound in the effects is in hearing range; null when

        /// the effects carry no sound.

        private static bool? Heard(GameObject[] effects)
        {
            bool? heard = null;
            foreach (GameObject effect in effects)
            {
                if (!effect) continue;
                foreach (ZSFX sound in effect.GetComponentsInChildren<ZSFX>(true))
                {
                    // Returns true at the first sound in range; false only when sounds exist and
                    // none is in range.
                    if (Audible(sound)) return true;
                    heard = false;
                }
            }
            return heard;
        }

        private static FarmAnimalHush Attacker(ZDOID id)
        {
            // A missing id or scene gives null, which makes Created leave the effect alone.
            if (id.IsNone() || !ZNetScene.instance) return null;
            GameObject found = ZNetScene.instance.FindInstance(id);
            if (!found) return null;
            return found.GetComponent<FarmAnimalHush>();
        }

        private static bool PlayerHit(HitData hit)
        {
            return hit != null && IsPlayer(hit.m_attacker);
        }

        private static bool IsPlayer(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            return zdo != null && zdo.GetPrefab() == PlayerPrefab;
        }

        private static void Remains(GameObject effect)
        {
            Ragdoll ragdoll = effect ? effect.GetComponent<Ragdoll>() : null;
            if (!ragdoll) return;
            // The new marker has no animal or view; Remains makes Quiet true, and its OnDestroy
            // removes the list again.
            FarmAnimalHush hush = effect.AddComponent<FarmAnimalHush>();
            hush.Remains = true;
            Own(hush, ragdoll.m_removeEffect, Kind.Corpse);
        }

        private static void Soften(GameObject effect, float local, float others)
        {
            if (!effect) return;
            ZSFX[] sounds = effect.GetComponentsInChildren<ZSFX>(true);
            if (sounds.Length == 0) return;
            foreach (ZSFX sound in sounds)
            {
                sound.SetVolumeModifier(local);
                // A muted sound is also kept from starting by itself when its object wakes.
                if (local <= 0f) sound.m_playOnAwake = false;
            }
            ZNetView view = effect.GetComponent<ZNetView>();
            // Only the owner writes the volume; other clients read it in Playing.
            if (view && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(VolumeKey, others);
        }

        private static bool Playing(ZSFX __instance)
        {
            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            // Sounds without a valid view, or on the owner that Soften already handled, play
            // unchanged.
            if (!view || !view.IsValid() || view.IsOwner()) return true;
            float volume = view.GetZDO().GetFloat(VolumeKey, -1f);
            // No stored volume means the effect was not softened, so it plays normally.
            if (volume < 0f) return true;
            // A new decision is made only when a different view starts a sound; further sounds on
            // the same view reuse it.
            if (view != decided)
            {
                decided = view;
                // Each client checks its own hearing range and its own slot, starting from the
                // volume the owner stored.
                decidedVolume = Spend(Audible(__instance), volume, out _);
            }
            // Returning false skips Play, so a sound muted here is not started at all.
            if (decidedVolume <= 0f) return false;
            __instance.SetVolumeModifier(decidedVolume);
            return true;
        }

        /// <summary>
        /// Owner stays null for the shared weapon source.
        /// </summary>
        private sealed class Source
        {
            internal FarmAnimalHush Owner;
            internal Kind Kind;
        }

        /// <summary>
        /// Weapon and Corpse are never returned by KindOf; Shared and Remains assign them directly.
        /// </summary>
        internal enum Kind
        {
            Plain,
            Exempt,
            Hit,
            Strike,
            Death,
            Birth,
            Love,
            Weapon,
            Corpse,
        }
    }

    /// Marks an animal, or its remains, whose sounds are kept down.

    internal sealed class FarmAnimalHush : MonoBehaviour
    {
        /// <summary>
        /// Set by Started; both stay null on a ragdoll's marker.
        /// </summary>
        internal Character Animal;
        internal ZNetView View;
        internal FootStep Steps;
        internal bool StepsEnabled;
        /// Set on a dropped ragdoll, which always stays quiet.

        internal bool Remains;
        /// <summary>
        /// Lists this marker registered, so Forget can remove them.
        /// </summary>
        internal readonly List<EffectList> Lists = new List<EffectList>();

        internal bool Quiet()
        {
            // Checked again on each call, so taming a supported animal makes it quiet at once.
            return Remains || (Animal && View && View.IsValid()
                && FarmAnimalSounds.Quiet(View.GetZDO(), Animal.IsTamed()));
        }

        /// <summary>
        /// Sets the footsteps right after the marker is added; on a ragdoll marker Steps is null,
        /// so nothing changes.
        /// </summary>
        private void Start() => FarmAnimalSounds.Feet(this);

        /// <summary>
        /// Removes this marker's registrations when its object is destroyed.
        /// </summary>
        private void OnDestroy() => FarmAnimalSounds.Forget(this);
    }
}
