/*
 * Summons the companion spirits owed to a planting post, filling roster slots 1 and up to the
 * roster capacity. Ensure runs only on the owning peer, once registration, the roster, the farm
 * identity and a nearby census are all available. Each slot is marked granted once a live worker
 * holds it or an existing spirit with the same farm and token is adopted. Otherwise a reservation
 * is written before spawning, so a failed or interrupted spawn can later be matched back by its
 * token instead of being summoned twice.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class CropCompanions
    {
        internal const string GrantedKey = "fenvelor.crop.companion.granted.v1";

        /// <summary>
        /// Applies PlantTwins.TreeToken twice to the given request, giving slot 1 a token derived
        /// from the owner slot's request.
        /// </summary>
        internal static Guid Token(Guid first)
        {
            return PlantTwins.TreeToken(PlantTwins.TreeToken(first));
        }

        internal static void Ensure(PlantingPost component)
        {
            if (!component || !component.IsOwner || !ZNet.instance || !ZNetScene.instance || !PlantingRegistration.Ready) return;
            var zdo = component.GetComponent<ZNetView>().GetZDO();
            FarmRoster.Record roster;
            Guid farm;
            if (PlantPostSplit.Pending(zdo) || !FarmRoster.Read(zdo, out roster) || !FarmStorage.Identity(zdo, "fenvelor.identity.v1", out farm))
                return;
            int capacity = FarmRoster.Capacity(zdo);
            // A capacity of 2 clears the grants for slots 2 and 3, so those slots are summoned
            // afresh if capacity grows again.
            if (capacity == 2) { zdo.Set(GrantedKey + ".2", false); zdo.Set(GrantedKey + ".3", false); }
            var owner = FarmRoster.Worker(zdo, roster, 0);
            // No companions are summoned unless the owner's worker exists with health above zero;
            // a missing health value reads as 60.
            if (owner == null || owner.GetFloat(ZDOVars.s_health, 60f) <= 0f) return;
            System.Collections.Generic.List<ZDO> existing;
            if (FarmCensus.Collect(zdo.GetPosition(), 40f, out existing) != FarmCensus.State.Ready) return;
            string prefabName = component.IsTree ? "Fenvelor_TreeSpirit" : "Fenvelor_PlantSpirit";
            for (int slot = 1; slot < capacity; slot++)
            {
                string key = slot == 1 ? GrantedKey : GrantedKey + "." + slot;
                FarmSpiritState state = roster.Slots[slot];
                if (zdo.GetBool(key, false)) continue;
                var characterZdo = FarmRoster.Worker(zdo, roster, slot);
                if (characterZdo != null && characterZdo.GetFloat(ZDOVars.s_health, 60f) > 0f) { zdo.Set(key, true); continue; }
                bool resumable = state.Status == FarmSpiritState.Stage.Reserved;
                // A reserved slot reuses its saved request, and an empty slot 1 derives its token
                // from the owner's request. Any other case gets a new random token.
                Guid token = resumable ? state.Request : slot == 1 && state.Status == FarmSpiritState.Stage.Empty
                    ? Token(roster.Slots[0].Request) : Guid.NewGuid();
                var matches = existing.Where(z => z != null && z.IsValid() &&
                    z.GetPrefab() == prefabName.GetStableHashCode() &&
                    z.GetString("fenvelor.spirit.token", "") == token.ToString("N") &&
                    z.GetString("fenvelor.spirit.farm", "") == farm.ToString("N")).ToArray();
                // More than one spirit matching the same token and farm is ambiguous, so the slot
                // is left untouched.
                if (matches.Length > 1) continue;
                var summoned = new FarmSpiritState { Request = token, Player = roster.Slots[0].Player,
                    Status = FarmSpiritState.Stage.Summoned };
                if (matches.Length == 1)
                {
                    FarmRoster.Write(zdo, slot, summoned, matches[0].m_uid);
                    zdo.Set(key, true);
                    continue;
                }
                // A reservation with no matching spirit is not respawned, and an occupied slot is
                // never overwritten.
                if (resumable || !FarmRoster.Vacant(zdo, roster, slot)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (!prefab) continue;
                // The reservation is saved before instantiating, with Until set to the maximum
                // tick value.
                FarmRoster.Write(zdo, slot, new FarmSpiritState { Request = token, Player = summoned.Player,
                    Status = FarmSpiritState.Stage.Reserved, Until = DateTime.MaxValue.Ticks }, ZDOID.None);
                try
                {
                    // Slots are spaced a quarter turn apart on a 1.6 radius; slot 1 gives angle
                    // π/2, an offset of (0, 1.12, 1.6).
                    float angle = slot * Mathf.PI * 0.5f;
                    var position = component.transform.position + new Vector3(Mathf.Cos(angle), 0.7f,
                        Mathf.Sin(angle)) * 1.6f;
                    var spirit = UnityEngine.Object.Instantiate(prefab, position, component.transform.rotation);
                    var view = spirit.GetComponent<ZNetView>();
                    var character = spirit.GetComponent<Character>();
                    if (!view || !view.IsValid() || !view.IsOwner() || !character)
                        throw new InvalidOperationException("Companion creation outcome unavailable");
                    var bond = view.GetZDO();
                    bond.Set("fenvelor.spirit.farm", farm.ToString("N"));
                    bond.Set("fenvelor.spirit.token", token.ToString("N"));
                    bond.Set("fenvelor.spirit.anchor", zdo.GetPosition());
                    character.SetTamed(true); character.SetMaxHealth(60f); character.SetHealth(60f);
                    FarmRoster.Write(zdo, slot, summoned, bond.m_uid);
                    zdo.Set(key, true);
                }
                catch (Exception e)
                {
                    // The Reserved entry written above stays in the roster, so later calls treat
                    // the slot as resumable and can only adopt a spirit carrying its token.
                    Jotunn.Logger.LogError("Plant companion creation paused; saved reservation retained: " + e);
                }
            }
        }
    }
}
