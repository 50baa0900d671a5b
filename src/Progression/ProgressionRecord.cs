using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Progression
{
    /// <summary>One persistent world record: find or create at a fixed hidden anchor far outside
    /// exploration range, duplicates merge monotonically, and a corrupt entry is preserved as
    /// evidence rather than overwritten by empty progress.</summary>
    internal static class ProgressionRecord
    {
        internal const string Prefab = "Fenvelor_ProgressionRecord";
        internal const string Key = "fenvelor.progression.v1";
        internal const string UnreadableKey = "fenvelor.progression.unreadable.v1";
        /// <summary>
        /// The value of the anchor's z-coordinate is 14000.
        /// </summary>
        internal static readonly Vector3 Anchor = new Vector3(0f, 0f, 14000f);

        /// <summary>False unless the record prefab registered successfully for this process;
        /// callers must not treat progression as usable (or reset) when this is false.</summary>
        internal static bool Ready { get; private set; }

        internal static void StartRegistration() =>
            PrefabManager.OnVanillaPrefabsAvailable += Register;

        internal static void StopRegistration() =>
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

        // A bare persistent world object cloned from a vanilla prefab.
        private static void Register()
        {
            StopRegistration();
            try
            {
                GameObject record = PrefabManager.Instance.CreateClonedPrefab(Prefab, "wood_pole");
                // Child objects are removed, so the record has no visuals or colliders.
                while (record.transform.childCount > 0)
                {
                    UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
                }
                foreach (Component component in record.GetComponents<Component>())
                {
                    // keep only what a persistent world object needs
                    if (!(component is Transform) && !(component is ZNetView))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                // The ZDO must be persistent or the record would not be kept in the world save.
                record.GetComponent<ZNetView>().m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(record, false));
                Ready = true;
                Jotunn.Logger.LogInfo("Fenvelor progression registered: world record, reports and seeding (0.5).");
            }
            catch (Exception error)
            {
                Ready = false;
                Jotunn.Logger.LogError("Fenvelor progression record registration failed: " + error);
            }
        }

        // The first valid match is canonical and the other copies are folded into it; an
        // incomplete scan is a failure, never a request to create duplicates.
        internal static ZDO FindOrCreate(out ProgressionState state)
        {
            state = null;
            if (!Ready || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return null;
            }

            int hash = StringExtensionMethods.GetStableHashCode(Prefab);
            List<ZDO> found = new List<ZDO>();
            // CollectPrefab must report Complete. Creating a new record after a partial scan could
            // add a second record beside one that was missed.
            if (global::Fenvelor.Farming.FarmCensus.CollectPrefab(Anchor, 2f, hash, found)
                != global::Fenvelor.Farming.FarmCensus.State.Ready)
            {
                return null; // incomplete scan: fail closed
            }

            ZDO canonical = null;
            ProgressionState merged = new ProgressionState();
            long revision = 0;
            foreach (ZDO candidate in found.Where(z => z != null && z.IsValid()))
            {
                ProgressionState loaded = Load(candidate);
                // Merge raises the merged revision with each change, so the loop also keeps the
                // highest revision it loaded and the larger of the two is used.
                merged.Merge(loaded.Entered, loaded.Obtained);
                revision = Math.Max(revision, loaded.Revision);
                if (canonical == null)
                {
                    canonical = candidate;
                }
                else
                {
                    // Duplicates are destroyed only after their contents have been merged into the
                    // canonical state.
                    ZDOMan.instance.DestroyZDO(candidate);
                }
            }

            if (canonical == null)
            {
                canonical = ZDOMan.instance.CreateNewZDO(Anchor, hash);
                canonical.SetPrefab(hash);
                canonical.Persistent = true;
            }
            // The server owns the record so that its Set calls are accepted.
            canonical.SetOwner(ZNet.GetUID());
            merged.Revision = Math.Max(revision, merged.Revision);
            // Rewriting happens only when copies were folded; a single record is left as it is,
            // even when it could not be read.
            if (found.Count > 1)
            {
                Save(canonical, merged); // fold duplicates
            }
            state = merged;
            return canonical;
        }

        // Empty when the value is absent, or malformed (evidence is kept, nothing is overwritten).
        internal static ProgressionState Recover(byte[] bytes, out bool unreadable)
        {
            unreadable = false;
            if (bytes == null)
            {
                return new ProgressionState();
            }
            if (ProgressionState.TryRead(bytes, out ProgressionState state))
            {
                return state;
            }
            unreadable = true;
            return new ProgressionState();
        }

        internal static ProgressionState Load(ZDO record)
        {
            // The raw bytes are read directly so a malformed value can be kept as it is.
            byte[] raw = record?.GetByteArray(Key, null);
            ProgressionState state = Recover(raw, out bool unreadable);
            if (unreadable)
            {
                // malformed values are kept as evidence, but only once: repeated loads over the
                // same garbage must not escalate into unbounded world-save data
                if (record.GetByteArray(UnreadableKey, null) == null)
                {
                    // Kept under a separate key, because Key itself is overwritten on the next
                    // Save.
                    record.Set(UnreadableKey, raw);
                }
                Jotunn.Logger.LogWarning("Fenvelor progression record unreadable; starting empty. The old " +
                    "bytes are kept under " + UnreadableKey + ".");
            }
            return state;
        }

        internal static void Save(ZDO record, ProgressionState state) => record?.Set(Key, state.Serialize());
    }
}
