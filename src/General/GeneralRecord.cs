/*
 * Keeps one networked record per assigned spirit, claims crafting stations for it, and registers
 * the prefabs and item that make it exist. A record's state lives as serialized bytes on its ZDO;
 * State caches the parsed copy by data revision, while Save applies pending jobs, bumps the
 * revision and writes the bytes back, and only the owning peer may save. Stations, records and
 * spirits point at each other through GUID strings plus stored anchor positions, and lookups
 * search near those anchors. GeneralRegistration runs once when vanilla prefabs become available
 * and sets Ready only if every registration step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General
{
    internal sealed class GeneralRecord : MonoBehaviour
    {
        internal const string IdentityKey = "fenvelor.general.record.v1";
        internal const string StationKey = "fenvelor.general.station.v1";
        internal const string ClaimKey = "fenvelor.general.claim.v1";
        internal const string ClaimAnchorKey = "fenvelor.general.claim.anchor.v1";
        internal const string ClaimSlotKey = "fenvelor.general.claim.slot.v1";
        internal const string TrayKey = "fenvelor.general.tray.v1";
        internal const string WorkerKey = "fenvelor.general.worker.v1";
        internal const string WorkerRecordKey = "fenvelor.general.worker.record.v1";
        internal const string WorkerAnchorKey = "fenvelor.general.worker.anchor.v1";
        internal const string TaskKey = "fenvelor.general.task.v1";

        /// <summary>
        /// Every live GeneralRecord component; Awake adds it and OnDestroy removes it.
        /// </summary>
        internal static readonly List<GeneralRecord> Loaded = new List<GeneralRecord>();
        internal ZNetView View;

        /// <summary>
        /// readRevision and cached hold the last parsed state and the ZDO data revision it came
        /// from; nextUpgrades is the unscaled time before which RefreshUpgrades does nothing.
        /// </summary>
        uint readRevision;
        GeneralState cached;
        float nextUpgrades;

        /// <summary>
        /// Only the owner acts, at most once every 2 seconds. It reads state straight from the ZDO
        /// rather than through the cache, then refreshes upgrades, ensures the team and syncs it,
        /// in that order.
        /// </summary>
        internal void RefreshUpgrades()
        {
            if (!View || !View.IsValid() || !View.IsOwner() || Time.unscaledTime < nextUpgrades) return;
            nextUpgrades = Time.unscaledTime + 2.0f;
            ZDO z = View.GetZDO();
            var state = Read(z);
            if (state == null) return;
            WorkerUpgrades.RefreshGeneral(z, state);
            GeneralTeam.Ensure(z, state);
            GeneralTeam.Sync(z, state);
        }

        void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        void OnDestroy() => Loaded.Remove(this);

        /// <summary>
        /// Reparses only when the ZDO's data revision differs from the cached one: cached at
        /// revision 7, a write bumps it to 8, and the next call reparses. If Read returned null,
        /// cached stays null and every call reparses.
        /// </summary>
        internal GeneralState State()
        {
            if (!View || !View.IsValid()) return null;
            ZDO z = View.GetZDO();
            if (cached == null || readRevision != z.DataRevision)
            {
                cached = Read(z);
                readRevision = z.DataRevision;
            }
            return cached;
        }

        /// <summary>
        /// Any ZDO whose prefab is not the record prefab yields null, so a station or spirit ZDO
        /// passed here is never parsed as state.
        /// </summary>
        internal static GeneralState Read(ZDO z)
        {
            if (z == null || z.GetPrefab() != "Fenvelor_GeneralRecord".GetStableHashCode()) return null;
            return GeneralState.Read(z.GetByteArray("fenvelor.general.state.v1", null));
        }

        /// <summary>
        /// Throws unless this peer owns the ZDO, and before the revision could overflow.
        /// GeneralJob.Apply runs before serializing, so its changes are part of the stored bytes.
        /// </summary>
        internal static void Save(ZDO z, GeneralState s)
        {
            if (z == null || z.GetOwner() != ZNet.GetUID() || s.Revision == long.MaxValue)
                throw new InvalidOperationException("General record authority changed");
            GeneralJob.Apply(s);
            s.Revision++;
            z.Set("fenvelor.general.state.v1", s.Serialize());
        }

        /// <summary>
        /// An empty identity returns null without searching; otherwise it looks within 2 units of
        /// the anchor for a record prefab whose IdentityKey matches.
        /// </summary>
        internal static ZDO Find(Guid identity, Vector3 anchor)
        {
            return identity == Guid.Empty ? null
                : FarmStorage.Find(anchor, 2f, IdentityKey, identity,
                    "Fenvelor_GeneralRecord".GetStableHashCode());
        }

        internal static ZDO Assigned(ZDO station)
        {
            Guid identity;
            if (!FarmStorage.Identity(station, ClaimKey, out identity)) return null;
            // A station that has a claim but no stored anchor passes an anchor with a NaN x
            // coordinate to Find.
            Vector3 anchor = station.GetVec3(ClaimAnchorKey, new Vector3(float.NaN, 0f, 0f));
            return Find(identity, anchor);
        }

        internal static ZDO For(GeneralSpirit spirit)
        {
            ZDO z = spirit && spirit.View && spirit.View.IsValid() ? spirit.View.GetZDO() : null;
            Guid identity;
            if (!FarmStorage.Identity(z, WorkerRecordKey, out identity)) return null;
            return Find(identity, z.GetVec3(WorkerAnchorKey, Vector3.zero));
        }

        /// <summary>
        /// Tries the remembered WorkerHint first and falls back to a search within 33 units of
        /// home. The final check also requires the spirit's record key to match this state's
        /// identity, so a spirit carrying the same worker GUID but linked to another record is
        /// rejected.
        /// </summary>
        internal static ZDO Worker(GeneralState s)
        {
            ZDO z = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(s.WorkerHint);
            int prefab = "Fenvelor_GeneralSpirit".GetStableHashCode();
            if (z == null || z.GetPrefab() != prefab || z.GetString(WorkerKey, "") != s.Worker.ToString("N"))
                z = FarmStorage.Find(s.Home.Position, 33f, WorkerKey,
                    s.Worker, prefab);
            return z != null && z.GetPrefab() == prefab && z.GetString(WorkerKey, "") == s.Worker.ToString("N")
                && z.GetString(WorkerRecordKey, "") == s.Identity.ToString("N") ? z : null;
        }

        internal static bool Destroyed(ZDOID id)
        {
            // ZDOID.None never counts as destroyed; otherwise the dead-ZDO table decides.
            return id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
        }

        internal static bool ClaimedBy(ZDO station, GeneralState state, int slot)
        {
            // With no leader the record's own identity is the owner: identity X, slot 0 needs
            // ClaimKey X and ClaimSlotKey 0 on the station.
            Guid owner = state.Leader == Guid.Empty ? state.Identity : state.Leader;
            return station != null && station.GetString(ClaimKey, "") == owner.ToString("N")
                && station.GetInt(ClaimSlotKey, -1) == slot;
        }

        /// <summary>
        /// Returns the record already assigned to this station, or null if the station carries a
        /// claim whose record cannot be found, so a claimed station is never reclaimed here. A new
        /// record is spawned only when the census within 2 units reports Ready.
        /// </summary>
        internal static ZDO EnsureHome(ZNetView home, long player)
        {
            if (!home || !home.IsValid() || !home.IsOwner() || !GeneralStations.Eligible(home.gameObject)) return null;
            ZDO station = home.GetZDO();
            ZDO existing = Assigned(station);
            if (existing != null) return existing;
            if (!string.IsNullOrEmpty(station.GetString(ClaimKey, ""))) return null;
            GeneralLink origin = GeneralLink.Create(home, GeneralPort.Station, player);
            if (origin == null) return null;
            ZDO z = Find(origin.Id, origin.Position);
            if (z == null)
            {
                List<ZDO> nearby;
                if (FarmCensus.Collect(origin.Position, 2f,
                    out nearby) != FarmCensus.State.Ready) return null;
                ZNetView spawned = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Fenvelor_GeneralRecord"), origin.Position,
                    Quaternion.identity).GetComponent<ZNetView>();
                if (!spawned || !spawned.IsValid() || !spawned.IsOwner())
                    throw new InvalidOperationException("General recovery record unavailable");
                z = spawned.GetZDO();
                // The record's identity and station keys both hold the home link's id, so the
                // record and its home share one GUID.
                z.Set(IdentityKey, origin.Id.ToString("N"));
                z.Set(StationKey, origin.Id.ToString("N"));
                var state = new GeneralState { Identity = origin.Id, Home = origin, LastPosition = origin.Position };
                // The first task targets the home station.
                state.Tasks[0].Station = origin;
                Save(z, state);
            }
            GeneralState saved = Read(z);
            // The station is claimed only after the stored state's home is confirmed to match this
            // station.
            if (saved == null || saved.Home.Id != origin.Id) return null;
            station.Set(ClaimAnchorKey, origin.Position);
            station.Set(ClaimSlotKey, 0);
            station.Set(ClaimKey, origin.Id.ToString("N"));
            return z;
        }

        internal static byte[] Tray(ZDO station)
        {
            // Never null: a null station or one without tray bytes yields an empty array.
            return station?.GetByteArray(TrayKey, Array.Empty<byte>()) ?? Array.Empty<byte>();
        }

        internal static string Label(GeneralLink link)
        {
            // A link whose object no longer resolves still gets a label, e.g. "Unavailable
            // structure · 1a2b" from the first four hex digits of its id.
            if (link == null) return "Not assigned";
            GameObject go = link.Resolve();
            return (go ? GeneralStations.Name(go) : "Unavailable structure")
                + " · " + link.Id.ToString("N").Substring(0, 4);
        }
    }

    internal static class GeneralRegistration
    {
        internal const string SpiritName = "Fenvelor_GeneralSpirit";
        internal const string OfferingName = "Fenvelor_GeneralOffering";
        internal const string RecordName = "Fenvelor_GeneralRecord";
        internal const string CacheName = "Fenvelor_GeneralRecovery";
        internal const string OfferingLabel = "Runekeeper summoning stone";
        internal static bool Ready;
        static AssetBundle bundle;

        internal static void Start()
        {
            // Register unsubscribes itself on first run, so it runs once per Start.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        /// <summary>
        /// Loads the embedded bundle on first use and keeps it in a static field for later calls.
        /// Throws if the resource or the bundle is missing; asset names are lowercased under the
        /// general art path.
        /// </summary>
        internal static T Asset<T>(string name) where T : UnityEngine.Object
        {
            if (!bundle)
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (System.IO.Stream input = asm.GetManifestResourceStream("Fenvelor.Art.General"))
                {
                    if (input == null) throw new InvalidOperationException("General spirit artwork missing");
                    using (var ms = new System.IO.MemoryStream())
                    {
                        input.CopyTo(ms);
                        bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                        if (!bundle) throw new InvalidOperationException("General spirit artwork bundle unavailable");
                    }
                }
            }
            return bundle.LoadAsset<T>("assets/fenvelor/general/" + name.ToLowerInvariant());
        }

        /// <summary>
        /// Any exception in these steps leaves Ready false and is logged, so Ready is true only if
        /// the native hooks are ready, every prefab is added and the item is accepted.
        /// </summary>
        static void Register()
        {
            Stop();
            try
            {
                if (!GeneralPatches.Ready) throw new InvalidOperationException("Native production hooks unavailable");
                RegisterRecord(RecordName, true);
                RegisterRecord(CacheName, false);
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
                Configure(prefab);
                PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
                Jotunn.Entities.CustomItem item = new Jotunn.Entities.CustomItem(OfferingName, "GreydwarfEye",
                    new Jotunn.Configs.ItemConfig
                    {
                        Name = OfferingLabel,
                        Description = "Look at a crafting station (workbench, forge, smelter...) and "
                            + "press this stone's hotbar key to summon a Runekeeper. It works up to three "
                            + "stations within 30 m.",
                        CraftingStation = "forge",
                        MinStationLevel = 1,
                        Amount = 1,
                        Enabled = true,
                        Requirements = new[]
                        {
                            new Jotunn.Configs.RequirementConfig("GreydwarfEye", 5, 0, true),
                            new Jotunn.Configs.RequirementConfig("Bronze", 2, 0, true),
                            new Jotunn.Configs.RequirementConfig("SurtlingCore", 1, 0, true),
                        }
                    });
                Farming.RunicItemVisual.Install(item.ItemPrefab, Farming.BlenderPieceVisual.GeneralOffering);
                if (!ItemManager.Instance.AddItem(item))
                    throw new InvalidOperationException("General offering registration failed");
                Ready = true;
                Jotunn.Logger.LogInfo("General spirit registered: 3 stations (6 with the chime), "
                    + "fixed 30m home sphere, 10 cargo + 5 kept slots, native station adapters.");
            }
            catch (Exception e)
            {
                Ready = false;
                Jotunn.Logger.LogError("General spirit registration failed: " + e);
            }
        }

        /// <summary>
        /// Clones a pole, then strips all children and every component except Transform and
        /// ZNetView, leaving a persistent, invisible network anchor. Only the worker variant gets
        /// GeneralRecord; both variants get GeneralStationWatch.
        /// </summary>
        static void RegisterRecord(string name, bool worker)
        {
            GameObject record = PrefabManager.Instance.CreateClonedPrefab(name, "wood_pole");
            // Removal by childCount rather than iterating, since DestroyImmediate changes the
            // child list as it goes.
            while (record.transform.childCount > 0)
                UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
            foreach (Component c in record.GetComponents<Component>())
                if (!(c is Transform) && !(c is ZNetView)) UnityEngine.Object.DestroyImmediate(c);
            record.GetComponent<ZNetView>().m_persistent = true;
            if (worker) record.AddComponent<GeneralRecord>();
            record.AddComponent<GeneralStationWatch>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(record, false));
        }

        /// <summary>
        /// Checks all required components before changing anything, so a failed check leaves the
        /// prefab untouched.
        /// </summary>
        internal static void Configure(GameObject prefab)
        {
            var human = prefab.GetComponent<Humanoid>();
            var cap = prefab.GetComponent<CapsuleCollider>();
            if (!human || !cap || !prefab.GetComponent<Rigidbody>() || !prefab.GetComponent<ZNetView>())
                throw new InvalidOperationException("Native flying body unavailable");
            human.m_name = "Runekeeper";
            human.m_faction = Character.Faction.Players;
            human.m_group = "";
            human.m_health = 60f;
            human.m_damageModifiers = new HitData.DamageModifiers();
            human.m_deathEffects = new EffectList();
            human.m_defaultItems = human.m_randomWeapon = new GameObject[0];
            // MonsterAI is replaced by FarmSpiritAI, and dropped items are removed along with
            // default weapons and death effects.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
            prefab.AddComponent<FarmSpiritAI>();
            if (prefab.GetComponent<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
            // Scale is synced to clients through m_syncInitialScale below.
            prefab.transform.localScale = Vector3.one * 0.6075f;
            cap.radius *= 1.12f;
            GameObject eye = new GameObject("GeneralEye");
            eye.transform.SetParent(prefab.transform, false);
            // The eye sits above the capsule center by 30% of its height: height 2 puts it 0.6
            // units up.
            eye.transform.localPosition = cap.center + Vector3.up * (cap.height * 0.3f);
            human.m_eye = human.m_head = eye.transform;
            ZNetView view = prefab.GetComponent<ZNetView>();
            view.m_persistent = true;
            view.m_syncInitialScale = true;
            ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
            if (sync)
            {
                sync.m_characterParentSync = false;
                sync.m_syncRotation = true;
            }
            // All rigidbody motion and rotation is frozen.
            prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            // The cloned body's own renderers, LOD groups and lights are switched off before
            // GeneralSpiritVisual.Apply, so the disabling does not touch anything Apply adds.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
                r.forceRenderingOff = true;
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.enabled = false;
            GeneralSpiritVisual.Apply(prefab);
            prefab.AddComponent<GeneralSpirit>();
        }
    }
}
