/*
 * Handles worker death, destruction of linked structures and recovery of carried cargo. Tombstone
 * and death markers are recovery-prefab objects placed near a position and found by identity
 * within a radius of 2. BeforeDestroy copies a station's tray and emission into a tombstone in
 * stages before allowing destruction, and TickCache later turns that copied tray into an emission.
 * Recover runs in repeated calls: it first drops the worker's cargo and marks it dead, then
 * releases each station one call at a time, and finally marks the worker vacant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General
{
    internal static class GeneralLifecycle
    {
        internal const string TombstoneKey = "fenvelor.general.destroyed.v1", TouchedKey = "fenvelor.general.used.v1", DeathKey = "fenvelor.general.death.v1", DeathPositionKey = "fenvelor.general.death.position.v1";
        internal const string CacheStageKey = "fenvelor.general.destroy.stage.v1", CacheKey = "fenvelor.general.destroy.cache.v1", CopiedKey = "fenvelor.general.destroy.copied.v1";
        internal const string ChestTombstoneKey = "fenvelor.general.destroyed.chest.v1", CommittedKey = "fenvelor.general.destroy.committed.v1", OriginalKey = "fenvelor.general.destroy.original.v1";
        /// <summary>
        /// A link still resolving to a loaded object is never treated as destroyed. Otherwise the
        /// record's own destroyed check applies first, then a matching tombstone, or a chest
        /// tombstone for chest ports, which counts only once CacheReady accepts it.
        /// </summary>
        internal static bool Destroyed(GeneralLink link) { if (link == null || link.ResolveZdo() != null) return false; if (GeneralRecord.Destroyed(link.Hint)) return true; ZDO cache = FarmStorage.Find(link.Position, 2, TombstoneKey, link.Id, "Fenvelor_GeneralRecovery".GetStableHashCode()) ?? (link.Port == GeneralPort.Chest ? FarmStorage.Find(link.Position, 2, ChestTombstoneKey, link.Id, "Fenvelor_GeneralRecovery".GetStableHashCode()) : null); return cache != null && CacheReady(cache); }
        /// <summary>
        /// A loaded worker is dead at zero health. An unloaded worker counts as dead when its hint
        /// is recorded as destroyed or a death marker exists near home.
        /// </summary>
        internal static bool Dead(GeneralState state, ZDO worker) { return worker != null && worker.GetFloat(ZDOVars.s_health, 60f) <= 0 || (worker == null && (GeneralRecord.Destroyed(state.WorkerHint) || FarmStorage.Find(state.Home.Position, 2, DeathKey, state.Worker, "Fenvelor_GeneralRecovery".GetStableHashCode()) != null)); }
        internal static bool NeedsReset(GeneralState state) { return !state.Alive && state.Worker != Guid.Empty && !state.AssignmentsReset; }
        internal static void MarkDeath(GeneralSpirit spirit)
        {
            if (!spirit || !spirit.View || !spirit.View.IsValid() || !spirit.View.IsOwner()) return;
            GeneralState s = GeneralRecord.Read(GeneralRecord.For(spirit));
            if (s == null || s.Worker == Guid.Empty) return;
            // Only one death marker is created per worker; it stores the death position so that
            // Recover can drop cargo there.
            if (FarmStorage.Find(s.Home.Position, 2, DeathKey, s.Worker, "Fenvelor_GeneralRecovery".GetStableHashCode()) != null) return;
            ZDO death = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_GeneralRecovery"), s.Home.Position, Quaternion.identity).GetComponent<ZNetView>().GetZDO(); death.Set(DeathKey, s.Worker.ToString("N")); death.Set(DeathPositionKey, spirit.transform.position);
        }
        internal static bool BeforeDestroy(ZNetView view)
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return true; ZDO z = view.GetZDO();
            // Returning true lets destruction go ahead. Objects never used and carrying no claim,
            // pending emission or tray skip the protocol.
            if (!(z.GetBool(TouchedKey, false) || z.GetString("fenvelor.general.claim.v1", "").Length > 0 || GeneralEmission.HasPending(z) || GeneralRecord.Tray(z).Length > 0)) return true;
            if (GeneralTransaction.Frozen(z)) { z.Set("fenvelor.general.destroy.later.v1", true); return false; }
            Guid identity;
            if (!FarmStorage.Identity(z, "fenvelor.general.station.v1", out identity) && !FarmStorage.Identity(z, "fenvelor.storage.identity.v1", out identity)) return true;
            ZDO cache = FarmStorage.Find(z.GetPosition(), 2, TombstoneKey, identity, "Fenvelor_GeneralRecovery".GetStableHashCode()); int stage = z.GetInt(CacheStageKey);
            // At stage 2 the copy is complete, and destruction is allowed only after the tray is
            // empty, no emission is pending and this client owns the cache, which is then
            // committed.
            if (stage == 2 && cache != null && cache.GetBool(CopiedKey, false)) { if (FarmCargo.Empty(GeneralRecord.Tray(z)) && !GeneralEmission.HasPending(z)) { if (cache.GetOwner() != ZNet.GetUID()) return false; cache.Set(CommittedKey, true); return true; } return false; }
            // Stage 1 without a found cache means a spawn was already attempted, so destruction is
            // deferred rather than creating a second cache. Otherwise stage 1 is recorded before
            // spawning, and the new cache is tagged with the identity and linked from the station.
            if (cache == null) { if (stage == 1) { z.Set("fenvelor.general.destroy.later.v1", true); return false; } z.Set(CacheStageKey, 1); ZNetView owned = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fenvelor_GeneralRecovery"), z.GetPosition(), Quaternion.identity).GetComponent<ZNetView>(); if (!owned || !owned.IsOwner()) return false; cache = owned.GetZDO(); cache.Set(TombstoneKey, identity.ToString("N")); z.Set(CacheKey, cache.m_uid); }
            if (cache.GetOwner() != ZNet.GetUID()) { z.Set("fenvelor.general.destroy.later.v1", true); return false; }
            byte[] emission = z.GetByteArray("fenvelor.general.emission.v1", Array.Empty<byte>()); byte[] tray = GeneralRecord.Tray(z);
            // The copy is written once; CopiedKey keeps a repeated call from overwriting it.
            if (!cache.GetBool(CopiedKey, false)) { cache.Set("fenvelor.general.emission.v1", emission); cache.Set("fenvelor.general.tray.v1", tray); cache.Set("fenvelor.general.station.v1", identity.ToString("N")); cache.Set(OriginalKey, z.m_uid); cache.Set(ChestTombstoneKey, z.GetString("fenvelor.storage.identity.v1", "")); cache.Set(CopiedKey, true); }
            // The station's tray and emission are cleared only after the cache holds them, so the
            // items exist in one place or both and are never lost between calls.
            z.Set("fenvelor.general.tray.v1", Array.Empty<byte>()); z.Set("fenvelor.general.emission.v1", Array.Empty<byte>()); z.Set(CacheStageKey, 2); cache.Set(CommittedKey, true);
            return true;
        }
        internal static void TickCache(ZNetView view)
        {
            ZDO z = view.GetZDO(); if (z.GetPrefab() != "Fenvelor_GeneralRecovery".GetStableHashCode()) return;
            // A cache that is not yet committed commits itself once its original has reached stage
            // 2 with an empty tray and no pending emission.
            if (!CacheReady(z)) { ZDO original = ZDOMan.instance?.GetZDO(z.GetZDOID(OriginalKey)); if (!z.GetBool(CopiedKey, false) || original == null || original.GetInt(CacheStageKey) != 2 || !FarmCargo.Empty(GeneralRecord.Tray(original)) || GeneralEmission.HasPending(original)) return; z.Set(CommittedKey, true); }
            byte[] tray = GeneralRecord.Tray(z); if (FarmCargo.Empty(tray)) return;
            GeneralEmission old = GeneralEmission.Read(z.GetByteArray("fenvelor.general.emission.v1")); Guid job; Guid.TryParse(z.GetString("fenvelor.general.station.v1", ""), out job);
            // When an emission is already pending, the tray is cleared only if that emission has
            // no origin and carries this station identity, meaning it was produced from this tray.
            if (GeneralEmission.HasPending(z)) { if (old != null && old.Origin == Guid.Empty && old.Operation == job) z.Set("fenvelor.general.tray.v1", Array.Empty<byte>()); return; }
            GeneralEmission emission = GeneralEmission.Read(GeneralEmission.Create(FarmCargo.Unpack(tray), z.GetPosition() + Vector3.up, Guid.Empty, 0)); if (job != Guid.Empty) emission.Operation = job;
            z.Set("fenvelor.general.emission.v1", emission.Serialize()); z.Set("fenvelor.general.tray.v1", Array.Empty<byte>());
        }
        /// <summary>
        /// Records without a tombstone key always count as ready; tombstones need both the copied
        /// and committed flags.
        /// </summary>
        internal static bool CacheReady(ZDO z) { return z.GetString(TombstoneKey, "").Length == 0 || z.GetBool(CopiedKey, false) && z.GetBool(CommittedKey, false); }
        internal static bool InvalidateMissing(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            bool changed = false;
            for (int index = 0; index < 6; index++)
            {
                GeneralTask t = s.Tasks[index];
                if (index > 0 && t.Station != null && Destroyed(t.Station))
                {
                    // A task counts as changed when it is newly marked for removal or is reset.
                    // Its cargo keeps it in the list as a removing task until the cargo is
                    // retrieved.
                    bool was = !t.Removing || t.Changing;
                    t.Removing = true; t.Changing = false; t.Status = "Station destroyed - retrieve remaining cargo";
                    if (FarmCargo.Empty(t.Inputs) && FarmCargo.Empty(t.Outputs)) s.Tasks[index] = new GeneralTask();
                    if (was || (FarmCargo.Empty(t.Inputs) && FarmCargo.Empty(t.Outputs))) changed = true;
                }
                // A destroyed source is unlinked only when no inputs remain from it.
                if (t.Source != null && Destroyed(t.Source) && FarmCargo.Empty(t.Inputs)) { t.Source = null; changed = true; }
                if (t.Extra.RemoveAll(Destroyed) > 0) changed = true;
                if (t.Destination != null && Destroyed(t.Destination)) { t.RemoveDestination(0); changed = true; }
            }
            if (!changed) return false;
            // Bumping SettingsRevision and idling makes the worker replan around the removed
            // links.
            s.SettingsRevision++; s.Idle("Destroyed structure links updated"); GeneralRecord.Save(record, s); return true;
        }
        internal static void Recover(ZDO record, GeneralState s, GeneralNetwork.Command c)
        {
            if (s.Alive)
            {
                GeneralWork.StopActionVisual(s);
                GeneralState n = s.Copy();
                // The first call builds a dead, disabled copy in the Recover step; the transaction
                // commits it together with the cargo emission.
                n.HomeLost = s.HomeLost || Destroyed(s.Home); n.Alive = false; n.Enabled = false; n.AssignmentsReset = false; n.Step = GeneralStep.Recover; n.Focus = null; n.Status = "Recovering carried items"; n.SettingsRevision++;
                ZDO death = FarmStorage.Find(s.Home.Position, 2, DeathKey, s.Worker, "Fenvelor_GeneralRecovery".GetStableHashCode());
                if (death != null) n.LastPosition = death.GetVec3(DeathPositionKey, s.LastPosition);
                List<ItemDrop.ItemData> cargo = s.Tasks.SelectMany(t => FarmCargo.Unpack(t.Inputs).Concat(FarmCargo.Unpack(t.Outputs))).Concat(FarmCargo.Unpack(s.Held)).ToList();
                foreach (GeneralTask t in n.Tasks) { t.Inputs = t.Outputs = Array.Empty<byte>(); }
                n.Held = Array.Empty<byte>();
                GeneralPatch patch = new GeneralPatch();
                // All task inputs, outputs and the held bag are dropped as one emission just above
                // the last position.
                if (cargo.Count > 0) patch.Bytes(record, "fenvelor.general.emission.v1", GeneralEmission.Create(cargo, n.LastPosition + Vector3.up * .2f, Guid.Empty, 0));
                record.Set("fenvelor.general.station.v1", s.Identity.ToString("N"));
                GeneralLink self = new GeneralLink { Id = s.Identity, Hint = record.m_uid, Position = record.GetPosition(), Prefab = record.GetPrefab(), Player = s.Home.Player, Port = GeneralPort.Station };
                GeneralTransaction.Begin(record, s, self, n, patch, c, false, GeneralTransaction.Type.Fields); return;
            }
            if (GeneralEmission.HasPending(record)) { StatusRecovery(record, s, "Recovering carried items"); return; }
            if (!s.AssignmentsReset)
            {
                s.DeferredTasks = new GeneralTask[6]; s.ReplanAfterAction = false;
                if (s.Leader != Guid.Empty)
                {
                    // A follower does not release stations itself; it only resets its tasks,
                    // keeping home in slot 0, and retires.
                    for (int index = 0; index < s.Tasks.Length; index++) s.Tasks[index] = new GeneralTask { Station = index == 0 ? s.Home : null };
                    s.AssignmentsReset = true; s.Step = GeneralStep.Dead; s.Focus = null; s.Status = "Companion retired"; GeneralRecord.Save(record, s); return;
                }
                GeneralState companion = GeneralRecord.Read(GeneralRecord.Find(GeneralTeam.CompanionId(s.Worker), s.Home.Position));
                // A leader waits until its companion is no longer alive and has nothing pending.
                if (companion != null && (companion.Alive || companion.Pending)) { StatusRecovery(record, s, "Waiting for companion cargo recovery"); return; }
                for (int index = 0; index < 6; index++)
                {
                    GeneralTask t = s.Tasks[index]; if (t.Station == null) continue;
                    // Each call handles at most one station. An unloaded destroyed station is
                    // dropped, while any other unloaded station makes the worker wait.
                    ZDO z = t.Station.ResolveZdo(); if (z == null) { if (Destroyed(t.Station)) { s.Tasks[index] = new GeneralTask(); GeneralRecord.Save(record, s); return; } StatusRecovery(record, s, "Waiting for unloaded station recovery"); return; }
                    bool controlled = index == 0 && !s.HomeLost;
                    // An untouched home slot with no tray or task data needs no release.
                    if (controlled && t.Source == null && t.Destination == null && t.Recipe.Length == 0 && !t.Changing && !t.Removing && FarmCargo.Empty(GeneralRecord.Tray(z)) && z.GetByteArray("fenvelor.general.task.v1", Array.Empty<byte>()).Length == 0) continue;
                    // When another client owns the station, the worker only focuses on it and
                    // saves, leaving the release for a call made by the owning client.
                    if (z.GetOwner() != ZNet.GetUID()) { s.TaskIndex = index; s.Focus = t.Station; GeneralRecord.Save(record, s); return; }
                    if (GeneralEmission.HasPending(z) || GeneralTransaction.Frozen(z)) return;
                    GeneralState next = s.Copy(); next.Tasks[index] = new GeneralTask { Station = controlled ? s.Home : null }; next.Focus = null;
                    // If the station is no longer claimed by this worker, only the local task is
                    // cleared.
                    if (!GeneralRecord.ClaimedBy(z, s, index)) { GeneralRecord.Save(record, next); return; }
                    GeneralPatch patch = new GeneralPatch();
                    List<ItemDrop.ItemData> unreadable = FarmCargo.Unpack(GeneralRecord.Tray(z));
                    if (unreadable.Count > 0) patch.Bytes(z, "fenvelor.general.emission.v1", GeneralEmission.Create(unreadable, z.GetPosition() + Vector3.up, Guid.Empty, 0));
                    patch.Bytes(z, "fenvelor.general.tray.v1", Array.Empty<byte>()); patch.Bytes(z, "fenvelor.general.task.v1", Array.Empty<byte>());
                    // The home keeps its claim, and other stations have their claim released.
                    if (!controlled) patch.String(z, "fenvelor.general.claim.v1", "");
                    GeneralTransaction.Begin(record, s, t.Station, next, patch, c, false, GeneralTransaction.Type.Fields); return;
                }
            }
            // This point is reached only when every station has been released or skipped, which
            // completes the recovery.
            s.AssignmentsReset = true; s.SettingsRevision++; s.TaskRetryAt = new long[6]; s.Step = GeneralStep.Dead; s.Focus = null; s.Status = s.HomeLost ? "Home destroyed - recovery complete" : "Vacant - offer at home to replace"; GeneralRecord.Save(record, s);
        }
        private static void StatusRecovery(ZDO record, GeneralState s, string status) { GeneralWork.Status(record, s, status); }
    }
}
