/*
 * Component on a planting post that reads, caches and writes the post's planting settings in its
 * ZDO, and opens the crop or tree settings panel or the boundary ring. The other members go
 * through ReadSettings. It seeds defaults when the owner finds none and decodes again only when
 * the stored bytes or the post's role change. It also builds a FarmSettings from the decoded
 * revision and radius for shared farm code. Every two seconds the owner refreshes upgrades,
 * companions and storage links.
 */
using System;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Planting {
    [DisallowMultipleComponent]
    internal sealed class PlantingPost : MonoBehaviour {
        private ZNetView view;
        private bool reported;
        private byte[] settingsPayload;
        private PlantingSettings decodedSettings;
        private FarmSettings sharedSettings;
        private bool settingsTree;
        /// <summary>
        /// A ghost view never counts as owner, even when IsOwner would be true.
        /// </summary>
        internal bool IsOwner { get { return view && view.IsValid() && !view.m_ghost && view.IsOwner(); } }
        internal ZDOID Id { get { return view.GetZDO().m_uid; } }
        /// <summary>
        /// Without a valid view, the role is judged by the prefab name.
        /// </summary>
        internal bool IsTree {
            get {
                return view && view.IsValid()
                    ? WorkerContext.IsTreePost(view.GetZDO())
                    : Utils.GetPrefabName(gameObject) == "Fenvelor_TreePost";
            }
        }
        private void Awake() { view = GetComponent<ZNetView>(); }
        private void Start() { InvokeRepeating("PruneStorage", 0f, 2f); }
        private void PruneStorage() {
            if (!IsOwner) return;
            WorkerUpgrades.RefreshPlant(view.GetZDO());
            CropCompanions.Ensure(this);
            FarmStorageNetwork.Instance?.PruneDestroyedLinks(view.GetZDO());
        }
        /// <summary>
        /// Returns null for a tree post with a pending split, for missing bytes on a non-owner, and
        /// for bytes that do not decode. When the owner writes defaults, it also marks the post
        /// independent.
        /// </summary>
        internal PlantingSettings ReadSettings() {
            if (!view || !view.IsValid() || view.m_ghost) return null;
            var zdo = view.GetZDO();
            var payload = zdo.GetByteArray("fenvelor.planting.settings.v1", null);
            if (IsTree && PlantPostSplit.Pending(zdo)) return null;
            if (payload == null && view.IsOwner()) {
                payload = PlantingSettings.Defaults().ForRole(IsTree).Serialize();
                zdo.Set("fenvelor.planting.settings.v1", payload);
                zdo.Set("fenvelor.plant.independent.v1", true);
            }
            bool tree = IsTree;
            // The cache key is a private copy of the bytes plus the role, because ForRole changes
            // the decoded result for each role.
            if (!FarmCargo.Equal(payload, settingsPayload) || settingsTree != tree) {
                settingsPayload = payload == null ? null : (byte[])payload.Clone();
                settingsTree = tree;
                decodedSettings = PlantingSettings.TryDeserialize(payload, out var current)
                    ? current.ForRole(tree) : null;
                sharedSettings = decodedSettings == null ? null : new FarmSettings(
                    decodedSettings.Revision, decodedSettings.Radius, 12, 12, 100,
                    default(Guid), 2, 2, 5, 2);
            }
            var settings = payload == null ? null : decodedSettings;
            if (settings == null) {
                // Warns once per component and leaves the stored bytes as they are.
                if (payload != null && !reported) {
                    reported = true;
                    Jotunn.Logger.LogWarning("Planting settings invalid or unsupported; saved bytes preserved for " + Id);
                }
                return null;
            }
            // Here the payload is non-null and decoded. When its leading int32 is below 3, the
            // owner rewrites it in the current serialized form; the settings already decoded are
            // what is returned.
            if (view.IsOwner() && BitConverter.ToInt32(payload, 0) < 3
                && PlantingSettings.TryDeserialize(payload, out var migrated)) {
                zdo.Set("fenvelor.planting.settings.v1", migrated.Serialize());
            }
            return settings;
        }
        /// <summary>
        /// Refuses settings that ForRole would change for this post's role rather than adjusting
        /// them. Only a valid owner writes.
        /// </summary>
        internal bool TryWriteSettings(PlantingSettings settings) {
            if (!IsOwner || settings == null || !settings.IsValid() ||
                !settings.SameValues(settings.ForRole(IsTree))) return false;
            view.GetZDO().Set("fenvelor.planting.settings.v1", settings.Serialize());
            return true;
        }
        /// <summary>
        /// Goes through ReadSettings first, so the cached FarmSettings matches the current bytes;
        /// null when the settings are unreadable.
        /// </summary>
        internal FarmSettings SharedSettings() {
            return ReadSettings() != null ? sharedSettings : null;
        }
        internal string TreeStatus() {
            var settings = ReadSettings();
            return settings == null
                ? "Work area unavailable"
                : (IsTree ? "Trees" : "Crops and bushes") + " within " + settings.Radius.ToString("0.##") + " m";
        }

        /// <summary>
        /// boundaryOnly only toggles the radius ring; otherwise the settings panel for the post's
        /// role opens.
        /// </summary>
        internal void Configure(bool boundaryOnly) {
            var settings = ReadSettings(); if (settings == null) return;
            if (boundaryOnly) PlantingBoundary.Toggle(this, settings.Radius, settings.InnerRadius);
            else if (IsTree) TreeSettingsPanel.Open(this, settings);
            else CropSettingsPanel.Open(this, settings);
        }
        /// <summary>
        /// Stops the repeating PruneStorage and closes any panel or ring tied to this post.
        /// </summary>
        private void OnDestroy() { CancelInvoke(); CropSettingsPanel.Close(this); TreeSettingsPanel.Close(this); PlantingBoundary.Hide(this); }
    }
}
