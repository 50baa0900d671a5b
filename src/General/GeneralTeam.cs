/*
 * Keeps a companion worker in step with the worker it follows, and commits each change a worker
 * makes to a structure through a journaled transaction. GeneralTeam.Ensure runs on the leader's
 * record and creates the companion's record, then its spirit. Sync copies the leader's enablement
 * and six task slots into the companion, and Busy and Retiring let each side check the other.
 * GeneralTransaction.Begin snapshots guard fields, locks and marks the target, and saves the
 * journal on the worker record before Settle applies it. Settle commits a GeneralPatch or a
 * container change, writes a receipt so a replay is recognised, and swaps in the prepared next
 * state; ReconcileMarker clears markers whose journal is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Planting;

namespace Fenvelor.General
{
  /// <summary>
  /// Leader/companion pairing: a state with an empty Leader is a leader, and a state whose Leader
  /// is set is a companion pointing at it.
  /// </summary>
  internal static class GeneralTeam
  {
    /// <summary>
    /// Set on the leader record before the companion record is instantiated, so a failed or slow
    /// creation is not repeated for the same identity.
    /// </summary>
    private const string RecordAttempt = "fenvelor.general.companion.record.attempt.v1";
    /// <summary>
    /// Set on the companion record before the spirit is instantiated; it is cleared only when a
    /// dead companion is re-seeded.
    /// </summary>
    private const string SpawnAttempt = "fenvelor.general.companion.spawn.attempt.v1";
    /// <summary>
    /// Once true on the leader record, a dead companion is no longer re-seeded by Ensure.
    /// </summary>
    internal const string GrantedKey = "fenvelor.general.companion.granted.v1";
    /// <summary>
    /// The companion identity comes from passing the leader's worker id through
    /// PlantTwins.TreeToken twice; Ensure and Busy look the companion record up by this value.
    /// </summary>
    internal static Guid CompanionId(Guid worker) { return PlantTwins.TreeToken(PlantTwins.TreeToken(worker)); }
    /// <summary>
    /// For a companion this finds the leader's record; for a leader (empty Leader) it finds the
    /// state's own record. The search is near the home position.
    /// </summary>
    internal static ZDO LeaderRecord(GeneralState s) { return GeneralRecord.Find(s.Leader == Guid.Empty ? s.Identity : s.Leader, s.Home.Position); }
    /// <summary>
    /// Tells whether the other half of the pair is working the station in the given slot. A leader
    /// checks its companion, and a companion checks its leader. The slot must index Tasks, which
    /// holds six entries elsewhere in this code.
    /// </summary>
    internal static bool Busy(GeneralState s, int slot)
    {
      var leader = GeneralRecord.Find(s.Leader == Guid.Empty ? CompanionId(s.Worker) : s.Leader, s.Home.Position);
      // A companion also treats the slot as busy while the leader is changing or removing that
      // task.
      if (s.Leader != Guid.Empty)
      {
        var ls = GeneralRecord.Read(leader);
        if (ls != null && (ls.Tasks[slot].Changing || ls.Tasks[slot].Removing)) return true;
      }
      // The network's live assignment answer wins when it gives one. It is null when there is no
      // network instance, no counterpart record, or no answer, and the record fallback below is
      // used instead.
      var local = leader != null ? GeneralNetwork.Instance?.AssignmentBusy(leader.m_uid, s.Tasks[slot].Station?.Id ?? Guid.Empty) : null;
      if (local.HasValue) return local.Value;
      var actual = GeneralRecord.Read(leader);
      // Fallback: busy only if the counterpart is alive, in an active step (not Idle, Dead or
      // Recover), and its current task uses this slot's station. A slot with no station never
      // matches.
      return actual != null && actual.Alive && actual.Step != GeneralStep.Idle && actual.Step != GeneralStep.Dead && actual.Step != GeneralStep.Recover && actual.Task?.Station != null && actual.Task.Station.Id == s.Tasks[slot].Station?.Id;
    }
    /// <summary>
    /// True only for a companion whose leader record still exists but is dead, has a different
    /// worker than the one the companion was created for, or has lost upgrade level 2. A missing
    /// leader record gives false.
    /// </summary>
    internal static bool Retiring(GeneralState s)
    {
      if (s.Leader == Guid.Empty) return false;
      var leader = GeneralRecord.Read(LeaderRecord(s));
      return leader != null && (!leader.Alive || leader.Worker != s.LeaderWorker || !WorkerUpgrades.GeneralActive(leader, 2));
    }
    /// <summary>
    /// Copies the leader's settings into a companion record and returns true only when something
    /// changed and was saved. It runs only while the companion is idle with no pending transaction,
    /// so an in-flight task is never rewritten.
    /// </summary>
    internal static bool Sync(ZDO record, GeneralState s)
    {
      if (s.Leader == Guid.Empty || s.Pending || s.Step != GeneralStep.Idle) return false;
      var leader = LeaderRecord(s);
      var l = GeneralRecord.Read(leader);
      // A leader whose worker was replaced no longer matches LeaderWorker, so its settings are not
      // copied.
      if (l == null || !l.Alive || l.Worker != s.LeaderWorker) return false;
      // The companion is paused while the leader is switched off or its inventory is open.
      var enabled = l.Enabled && !FarmWorkerInventory.IsOpen(leader, GeneralNetwork.Now);
      var changed = s.Enabled != enabled;
      s.Enabled = enabled;
      for (var i = 0; i < 6; i++)
      {
        var t = l.Tasks[i];
        var old = s.Tasks[i];
        // The slot is unchanged: same station, source, destinations, recipe and ingredient.
        if (old.Station?.Id == t.Station?.Id && old.Source?.Id == t.Source?.Id && old.SameDestinations(t) && old.Recipe == t.Recipe && old.Ingredient == t.Ingredient)
          continue;
        // Same station, recipe and ingredient: only the routing is updated in place, so any cargo
        // the companion carries for this slot is kept.
        if (old.Station?.Id == t.Station?.Id && old.Recipe == t.Recipe && old.Ingredient == t.Ingredient && !t.Changing && !t.Removing)
        {
          old.Source = t.Source; old.CopyDestinations(t); old.Crafter = t.Crafter; old.CrafterName = t.CrafterName;
          changed = true;
        }
        else if (!FarmCargo.Empty(old.Inputs) || !FarmCargo.Empty(old.Outputs)) { old.Removing = true; changed = true; }
        else
          {
            // The job differs and nothing is carried: the slot is replaced with a copy rebuilt
            // from the leader's task bytes, so it shares no object with the leader's task.
            var w = new ZPackage(); t.Write(w);
            s.Tasks[i] = GeneralTask.Read(new ZPackage(w.GetArray()));
            // Extra entries are added to the copy directly from the leader's task after the byte
            // round trip.
            s.Tasks[i].Extra.AddRange(t.Extra);
            // The leader's carried cargo and change flags are not inherited by the companion.
            s.Tasks[i].Inputs = s.Tasks[i].Outputs = System.Array.Empty<byte>();
            s.Tasks[i].Changing = s.Tasks[i].Removing = false; changed = true;
          }
      }
      if (!changed) return false;
      // Bumping SettingsRevision lets Settle tell that these settings are newer than a prepared
      // outcome; RetryAt is reset to 0.
      s.SettingsRevision++; s.RetryAt = 0; GeneralRecord.Save(record, s); return true;
    }
    /// <summary>
    /// Creates the companion for a leader record, then keeps its spirit alive. This needs several
    /// calls: one may create the record, and a later one spawns the worker once the record is
    /// owned, idle and not yet spawned.
    /// </summary>
    internal static void Ensure(ZDO record, GeneralState parent)
    {
      // Only the owner of an alive, non-pending leader record with upgrade level 2 does this work,
      // and only once the scene exists.
      if (parent == null || parent.Leader != Guid.Empty || !parent.Alive || parent.Pending || !WorkerUpgrades.GeneralActive(parent, 2) || record.GetOwner() != ZNet.GetUID() || !ZNetScene.instance) return;
      var identity = CompanionId(parent.Worker);
      List<ZDO> found;
      // The child is searched for among objects within 2 units of home; an unfinished census means
      // the call stops and waits.
      if (FarmCensus.Collect(parent.Home.Position, 2f, out found) != FarmCensus.State.Ready) return;
      var child = found.FirstOrDefault(z => z != null && z.IsValid() && z.GetPrefab() == "Fenvelor_GeneralRecord".GetStableHashCode() && z.GetString("fenvelor.general.record.v1", "") == identity.ToString("N"));
      if (child == null)
      {
        // One attempt per identity: if creation failed after the marker was set, no second record
        // is made here.
        if (record.GetString(RecordAttempt, "") == identity.ToString("N")) return;
        var prefab = ZNetScene.instance.GetPrefab("Fenvelor_GeneralRecord"); if (!prefab) return;
        record.Set(RecordAttempt, identity.ToString("N"));
        var obj = UnityEngine.Object.Instantiate(prefab, parent.Home.Position, Quaternion.identity);
        var view = obj.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        child = view.GetZDO();
        child.Set("fenvelor.general.record.v1", identity.ToString("N")); child.Set("fenvelor.general.station.v1", identity.ToString("N"));
        // The companion starts as a copy of the leader's state with its own identity, a fresh
        // worker id, no worker, no carried items or recovery data, and cleared retry timers.
        var state = parent.Copy();
        state.Identity = identity; state.Leader = parent.Identity; state.LeaderWorker = parent.Worker; state.Worker = Guid.NewGuid(); state.WorkerHint = ZDOID.None; state.Alive = false; state.AssignmentsReset = true;
        state.Held = state.Recovery = state.RecoveryAfter = System.Array.Empty<byte>();
        state.Idle("Companion joining");
        state.TaskRetryAt = new long[6];
        foreach (var task in state.Tasks)
          task.Inputs = task.Outputs = System.Array.Empty<byte>();
        GeneralRecord.Save(child, state);
      }
      // Every later step writes the child record, so this instance must own it.
      if (child.GetOwner() != ZNet.GetUID()) return;
      var childState = GeneralRecord.Read(child);
      if (childState == null) return;
      if (childState.Alive) { record.Set(GrantedKey, true); return; }
      // A dead companion is re-seeded from the leader only before GrantedKey is set and when its
      // record has no pending emission.
      if (childState.Step == GeneralStep.Dead && childState.AssignmentsReset && !record.GetBool(GrantedKey) && !GeneralEmission.HasPending(child))
      {
        var state = parent.Copy();
        state.Identity = identity; state.Leader = parent.Identity; state.LeaderWorker = parent.Worker; state.Worker = Guid.NewGuid(); state.WorkerHint = ZDOID.None; state.Alive = false; state.AssignmentsReset = true;
        state.Held = state.Recovery = state.RecoveryAfter = System.Array.Empty<byte>();
        state.Idle("Companion joining");
        foreach (var task in state.Tasks)
          task.Outputs = task.Inputs = System.Array.Empty<byte>();
        // The old Revision is kept and SpawnAttempt cleared, so the spawn below can run again.
        state.Revision = childState.Revision; GeneralRecord.Save(child, state); childState = state; child.Set(SpawnAttempt, false);
      }
      if (childState.Step != GeneralStep.Idle) return;
      // A live worker already tied to this state is re-linked instead of spawning a duplicate.
      var existing = GeneralRecord.Worker(childState);
      if (existing != null)
      {
        childState.Alive = true; childState.WorkerHint = existing.m_uid; GeneralRecord.Save(child, childState); return;
      }
      if (child.GetBool(SpawnAttempt)) return;
      var worker = ZNetScene.instance.GetPrefab("Fenvelor_GeneralSpirit"); if (!worker) return;
      // Set before instantiating, so a spawn that yields no owned view is not retried on later
      // calls.
      child.Set(SpawnAttempt, true);
      var point = GeneralStations.WorkPoint(parent.Home.Resolve(), parent.Home.Position);
      // The spirit appears 2 units along the x axis from the station's work point.
      var instance = UnityEngine.Object.Instantiate(worker, point + Vector3.right * 2f, Quaternion.identity);
      var workerView = instance.GetComponent<ZNetView>();
      var character = instance.GetComponent<Character>();
      if (!workerView || !workerView.IsValid() || !workerView.IsOwner() || !character) return;
      var zdo = workerView.GetZDO();
      // These keys tie the worker object back to its worker id, the companion record and the home
      // anchor.
      zdo.Set("fenvelor.general.worker.v1", childState.Worker.ToString("N")); zdo.Set("fenvelor.general.worker.record.v1", identity.ToString("N")); zdo.Set("fenvelor.general.worker.anchor.v1", parent.Home.Position);
      character.SetTamed(true); character.SetMaxHealth(60f); character.SetHealth(60f);
      childState.Alive = true; childState.AssignmentsReset = false;
      childState.WorkerHint = zdo.m_uid; childState.LastPosition = instance.transform.position;
      // Marking the grant on the leader record stops later re-seeding of a dead companion.
      record.Set(GrantedKey, true); GeneralRecord.Save(child, childState);
    }
  }
  /// <summary>
  /// A set of typed changes to one ZDO's fields. Each entry keeps the value before and after,
  /// encoded as ZPackage bytes, so the whole set can be checked, applied, stored and compared
  /// again.
  /// </summary>
  internal sealed class GeneralPatch
  {
    internal enum Type { Int, Long, Float, Bool, String, Bytes, Vector }
    internal sealed class Entry { internal Type Kind; internal int Key; internal byte[] Before, After; }
    internal readonly System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();
    /// <summary>
    /// Values are encoded with ZPackage so before, after and current values can be compared as
    /// plain byte arrays.
    /// </summary>
    private static byte[] Encode(Action<ZPackage> write) { var p = new ZPackage(); write(p); return p.GetArray(); }
    /// <summary>
    /// Before is the ZDO's value when the entry is added, not when it is applied.
    /// </summary>
    internal void Int(ZDO z, int key, int value) { Add(Type.Int, key, Encode(p => p.Write(z.GetInt(key))), Encode(p => p.Write(value))); }
    internal void Long(ZDO z, int key, long value) { Add(Type.Long, key, Encode(p => p.Write(z.GetLong(key))), Encode(p => p.Write(value))); }
    internal void Float(ZDO z, int key, float value) { Add(Type.Float, key, Encode(p => p.Write(z.GetFloat(key))), Encode(p => p.Write(value))); }
    internal void Bool(ZDO z, int key, bool value) { Add(Type.Bool, key, Encode(p => p.Write(z.GetBool(key))), Encode(p => p.Write(value))); }
    /// <summary>
    /// A string key is hashed with GetStableHashCode, so a name and its hash refer to the same
    /// field.
    /// </summary>
    internal void String(ZDO z, string key, string value) { String(z, key.GetStableHashCode(), value); }
    internal void String(ZDO z, int key, string value) { Add(Type.String, key, Encode(p => p.Write(z.GetString(key, ""))), Encode(p => p.Write(value))); }
    internal void Bytes(ZDO z, string key, byte[] value) { Add(Type.Bytes, key.GetStableHashCode(), Encode(p => p.Write(z.GetByteArray(key, System.Array.Empty<byte>()))), Encode(p => p.Write(value))); }
    internal void Bytes(ZDO z, int key, byte[] value) { Add(Type.Bytes, key, Encode(p => p.Write(z.GetByteArray(key, System.Array.Empty<byte>()))), Encode(p => p.Write(value))); }
    internal void Vector(ZDO z, string key, Vector3 value) { Add(Type.Vector, key.GetStableHashCode(), Encode(p => p.Write(z.GetVec3(key, Vector3.zero))), Encode(p => p.Write(value))); }
    private void Add(Type kind, int key, byte[] before, byte[] after)
    {
      // One entry per (kind, key). A second change to the same field throws, including while
      // reading a stored patch.
      if (Entries.Any(e => e.Kind == kind && e.Key == key)) throw new InvalidOperationException("Duplicate native field");
      Entries.Add(new Entry { Kind = kind, Key = key, Before = before, After = after });
    }
    /// <summary>
    /// Reads the field's present value with the same defaults and encoding as the entry, so Matches
    /// can compare bytes.
    /// </summary>
    private static byte[] Current(ZDO z, Entry e) { return Encode(p =>
    {
      switch (e.Kind)
      {
        case Type.Int: p.Write(z.GetInt(e.Key)); break;
        case Type.Long: p.Write(z.GetLong(e.Key)); break;
        case Type.Float: p.Write(z.GetFloat(e.Key)); break;
        case Type.Bool: p.Write(z.GetBool(e.Key)); break;
        case Type.String: p.Write(z.GetString(e.Key, "")); break;
        case Type.Bytes: p.Write(z.GetByteArray(e.Key, System.Array.Empty<byte>())); break;
        case Type.Vector: p.Write(z.GetVec3(e.Key, Vector3.zero)); break;
      }
    }); }
    /// <summary>
    /// With after false this checks that every field still holds its Before value; with true, that
    /// all After values are in place. An empty patch always matches.
    /// </summary>
    internal bool Matches(ZDO z, bool after) { return Entries.All(e => FarmCargo.Equal(Current(z, e), after ? e.After : e.Before)); }
    /// <summary>
    /// Writes every After value; the readers must mirror Write's encoding for each kind.
    /// </summary>
    internal void Apply(ZDO z)
    {
      foreach (var e in Entries)
      {
        var p = new ZPackage(e.After);
        switch (e.Kind)
        {
          case Type.Int: z.Set(e.Key, p.ReadInt()); break;
          case Type.Long: z.Set(e.Key, p.ReadLong()); break;
          case Type.Float: z.Set(e.Key, p.ReadSingle()); break;
          case Type.Bool: z.Set(e.Key, p.ReadBool()); break;
          case Type.String: z.Set(e.Key, p.ReadString()); break;
          case Type.Bytes: z.Set(e.Key, FarmCargo.ReadBytes(p)); break;
          case Type.Vector: z.Set(e.Key, p.ReadVector3()); break;
        }
      }
    }
    internal void Write(ZPackage p) { p.Write(Entries.Count); foreach (var e in Entries) { p.Write((int)e.Kind); p.Write(e.Key); p.Write(e.Before); p.Write(e.After); } }
    internal static GeneralPatch Read(ZPackage p)
    {
      var n = new GeneralPatch(); var count = p.ReadInt();
      // At most 512 entries are accepted; a negative or larger count is treated as corrupt.
      if (count < 0 || count > 512) throw new System.IO.InvalidDataException("Invalid native patch");
      for (var i = 0; i < count; i++) { var kind = (Type)p.ReadInt(); var key = p.ReadInt(); if (kind < Type.Int || kind > Type.Vector) throw new System.IO.InvalidDataException("Invalid native field type"); n.Add(kind, key, FarmCargo.ReadBytes(p), FarmCargo.ReadBytes(p)); }
      return n;
    }
  }
  /// <summary>
  /// A journal entry for one worker operation on a target structure. It is stored in the worker
  /// state while pending and replayed by Settle until it is committed or cancelled.
  /// </summary>
  internal sealed class GeneralTransaction
  {
    internal enum Type { Fields, Chest, Drop }
    internal Guid Operation;
    internal Type Kind;
    internal GeneralLink Target;
    internal GeneralPatch Patch = new GeneralPatch();
    /// <summary>
    /// Snapshot of the target's key, claim and task fields taken at Begin; Settle refuses the work
    /// if any of them changed.
    /// </summary>
    internal GeneralPatch Conditions = new GeneralPatch();
    /// <summary>
    /// Before and After carry inventory bytes used by Chest transactions.
    /// </summary>
    internal byte[] Before = System.Array.Empty<byte>();
    internal byte[] After = System.Array.Empty<byte>();
    /// <summary>
    /// The serialized worker state to install once the operation commits.
    /// </summary>
    internal byte[] Next = System.Array.Empty<byte>();
    /// <summary>
    /// When set, Settle also requires the worker to still be alive, present and on the matching
    /// task.
    /// </summary>
    internal bool Work;
    /// <summary>
    /// The receipt on the target is keyed per worker record, so each record recognises its own
    /// committed operation.
    /// </summary>
    internal string ReceiptKey(Guid record) { return "fenvelor.general.receipt." + record.ToString("N"); }
    internal void Write(ZPackage p) { GeneralState.GuidTo(p, Operation); p.Write((int)Kind); GeneralLink.Write(p, Target); Patch.Write(p); p.Write(Before); p.Write(After); p.Write(Next); p.Write(Work); Conditions.Write(p); }
    internal static GeneralTransaction Read(ZPackage p)
    {
      var n = new GeneralTransaction { Operation = GeneralState.GuidFrom(p), Kind = (Type)p.ReadInt(), Target = GeneralLink.Read(p), Patch = GeneralPatch.Read(p), Before = FarmCargo.ReadBytes(p), After = FarmCargo.ReadBytes(p), Next = FarmCargo.ReadBytes(p), Work = p.ReadBool(), Conditions = GeneralPatch.Read(p) };
      // A journal without an operation id, target or prepared next state is rejected.
      if (n.Operation == Guid.Empty || n.Target == null || n.Kind < Type.Fields || n.Kind > Type.Drop || n.Next.Length == 0) throw new System.IO.InvalidDataException("Invalid general transaction");
      return n;
    }
    /// <summary>
    /// Targets this code is writing right now; Frozen ignores them so its own changes are not
    /// blocked.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<ZDOID> Applying = new System.Collections.Generic.HashSet<ZDOID>();
    internal const string MarkerKey = "fenvelor.general.prepared.v1"; const string MarkerRecord = "fenvelor.general.prepared.record.v1"; const string MarkerAnchor = "fenvelor.general.prepared.anchor.v1"; const string MarkerRevision = "fenvelor.general.prepared.revision.v1";
    /// <summary>
    /// A structure counts as frozen while a prepared marker is present and WorkerResources reports
    /// it prepared.
    /// </summary>
    internal static bool Frozen(ZDO z) { return z != null && !Applying.Contains(z.m_uid) && z.GetString(MarkerKey, "").Length > 0 && WorkerResources.Prepared(z); }
    /// <summary>
    /// Starts an operation on a target both the caller and the record owner hold. It returns the
    /// result of Settle, or false when the target is unavailable, already pending or locked by
    /// someone else.
    /// </summary>
    internal static bool Begin(ZDO record, GeneralState state, GeneralLink target, GeneralState next, GeneralPatch patch, GeneralNetwork.Command command, bool work = false, Type kind = Type.Fields, byte[] before = null, byte[] after = null)
    {
      var z = target?.ResolveZdo();
      if (state.Pending || z == null || z.GetOwner() != ZNet.GetUID() || record.GetOwner() != ZNet.GetUID()) return false;
      // The prepared outcome is stored without a journal, so installing it clears the pending
      // operation.
      next.Journal = null;
      var t = new GeneralTransaction { Operation = Guid.NewGuid(), Kind = kind, Target = target, Patch = patch ?? new GeneralPatch(), Before = before ?? System.Array.Empty<byte>(), After = after ?? System.Array.Empty<byte>(), Next = next.Serialize(), Work = work };
      t.Conditions.String(z, target.Key, z.GetString(target.Key, ""));
      t.Conditions.String(z, "fenvelor.general.claim.v1", z.GetString("fenvelor.general.claim.v1", ""));
      t.Conditions.Bytes(z, "fenvelor.general.task.v1", z.GetByteArray("fenvelor.general.task.v1", System.Array.Empty<byte>()));
      // The Serialize result is discarded; any exception it throws comes before the lock is taken.
      state.Journal = t; state.Serialize();
      if (!WorkerResources.TryAcquire(z, state.Worker, t.Operation, command.Until, true)) { state.Journal = null; GeneralWork.Status(record, state, "Structure busy"); return false; }
      // The marker stores the record identity, its home anchor and Revision + 1, which
      // ReconcileMarker compares against the record's revision.
      z.Set(MarkerRecord, state.Identity.ToString("N")); z.Set(MarkerAnchor, state.Home.Position); z.Set(MarkerRevision, state.Revision + 1); z.Set(MarkerKey, t.Operation.ToString("N"));
      // The journal is saved before anything on the target changes, so a crash leaves a journal
      // that can be settled again.
      GeneralRecord.Save(record, state);
      return Settle(record, state, command);
    }
    /// <summary>
    /// Commits or cancels the journaled operation. It returns true only when committed; a false
    /// return that keeps the journal means a later call will retry.
    /// </summary>
    internal static bool Settle(ZDO record, GeneralState state, GeneralNetwork.Command command)
    {
      var j = state.Journal; if (j == null) return false;
      var z = j.Target.ResolveZdo(); var view = FarmRecoveryRecord.Instance<ZNetView>(z);
      // Without an owned, valid target the journal is kept for a later retry.
      if (z == null || z.GetOwner() != ZNet.GetUID() || !view || !view.IsValid()) { GeneralWork.Status(record, state, "Transfer pending - original structure unavailable"); return false; }
      // sideDone means the operation was settled without its change; it then leads to
      // cancellation.
      var sideDone = false; var done = false;

      // Decides whether the change may still proceed; it is used by both the container commit and
      // the field patch.
      bool Accepted()
      {
        if (!j.Conditions.Matches(z, false)) return false;
        // Deliveries and returned inputs into a chest must pass the chest's filter for the
        // resulting inventory.
        if (j.Kind == Type.Chest && j.Target.Port == GeneralPort.Chest)
        {
          if (state.Step == GeneralStep.Deliver || state.Step == GeneralStep.ReturnInputs)
          {
            var inventory = view.GetComponent<Container>().GetInventory();
            var after = FarmCargo.RestoreInventory(j.After, inventory.GetWidth(), inventory.GetHeight());
            if (!WorkerChestFilter.AllowsChange(state.Step == GeneralStep.Deliver ? Vault.VaultFill.Filter(z, inventory, after.GetAllItems()) : WorkerChestFilter.Read(z), inventory, after)) return false;
          }
        }
        if (!j.Work) return true;
        if (!state.Alive || command.Gone || !GeneralWork.At(state, j.Target) || !GeneralWork.Access(state, j.Target) || !GeneralWork.TargetMatchesTask(state, j.Target)) return false;
        var task = state.Task;
        // Station work steps, and collecting from anything other than a drop, require the station
        // to still be claimed by this worker's task slot.
        if (state.Step == GeneralStep.Source || state.Step == GeneralStep.Station || state.Step == GeneralStep.Craft || (state.Step == GeneralStep.Collect && j.Target.Port != GeneralPort.Drop))
        {
          if (task?.Station == null || !GeneralRecord.ClaimedBy(task.Station.ResolveZdo(), state, state.TaskIndex)) return false;
          if (state.Step != GeneralStep.Collect)
          {
            // The target is listed in Applying during the readiness check so that Frozen does not
            // report it.
            Applying.Add(z.m_uid);
            try
            {
              var station = task.Station.Resolve();
              // Readiness returns null when the station is ready; any other value, or a slot being
              // changed or removed, rejects the work.
              if (task.Changing || task.Removing || GeneralStations.Readiness(station, GeneralRecipes.Get(station, task.Recipe)) != null) return false;
            }
            finally { Applying.Remove(z.m_uid); }
          }
        }
        return true;
      }
      if (j.Kind == Type.Chest)
      {
        var container = GeneralStations.InventoryContainer(view.gameObject);
        // The container must belong to the same view; otherwise the transaction is kept untouched.
        if (WorkerContainerTransaction.View(container) != view) { GeneralWork.Status(record, state, "Station inventory unavailable; transaction retained"); return false; }
        string status;
        var expected = j.Operation.ToByteArray();
        done = WorkerContainerTransaction.Commit(container, state.Worker, j.Operation, command.Until, j.Before, j.After, j.ReceiptKey(state.Identity), expected, Accepted, out sideDone, out status);
        // Neither committed nor settled: the journal stays and the status explains why.
        if (!done && !sideDone) { GeneralWork.Status(record, state, status); return false; }
      }
      else
      {
        // A receipt naming this operation means the patch already landed, so a replay commits
        // without applying it again.
        done = z.GetString(j.ReceiptKey(state.Identity), "") == j.Operation.ToString("N");
        if (!done)
        {
          if (!WorkerResources.TryAcquire(z, state.Worker, j.Operation, command.Until, true)) return false;
          // Fields still at Before: apply only if accepted; a refusal cancels the operation with
          // nothing changed.
          if (j.Patch.Matches(z, false))
          {
            if (!Accepted()) { sideDone = true; } else
              {
                // After applying, the After values are checked before the receipt is written, so a
                // mismatch throws and keeps the journal.
                Applying.Add(z.m_uid); try { j.Patch.Apply(z); if (j.Kind == Type.Drop) GeneralOutput.Refresh(view.GetComponent<ItemDrop>()); if (!j.Patch.Matches(z, true)) throw new System.IO.InvalidDataException("Native station outcome differs; journal retained"); z.Set(j.ReceiptKey(state.Identity), j.Operation.ToString("N")); done = true; }
                finally { Applying.Remove(z.m_uid); }
              }
          }
          else if (j.Patch.Matches(z, true)) { z.Set(j.ReceiptKey(state.Identity), j.Operation.ToString("N")); done = true; }
          else { GeneralWork.Status(record, state, "Station outcome unresolved - recovery evidence retained"); return false; }
        }
      }
      // Settings changed during the transaction win. For example, if the state is at
      // SettingsRevision 5 and the prepared outcome at 4, the current Enabled value is kept and 5
      // is stored.
      if (done) { var next = GeneralState.Read(j.Next); if (next == null) throw new System.IO.InvalidDataException("Prepared worker outcome unavailable"); next.Revision = state.Revision; if (state.SettingsRevision > next.SettingsRevision) next.Enabled = state.Enabled; next.SettingsRevision = Math.Max(next.SettingsRevision, state.SettingsRevision); if (j.Work) GeneralJob.Complete(state, next); GeneralRecord.Save(record, next); }
      else { state.Journal = null; state.Idle(state.Enabled ? "Operation cancelled before changing items" : "Work OFF"); GeneralRecord.Save(record, state); }
      // Only this operation's marker is cleared, so a newer marker stays.
      if (z.GetString(MarkerKey, "") == j.Operation.ToString("N")) z.Set(MarkerKey, "");
      WorkerResources.Release(z, state.Worker, j.Operation);
      if (done && j.Kind == Type.Drop) GeneralOutput.CleanConsumed(view.GetComponent<ItemDrop>());
      // Pending emissions on a non-drop target are woken and ticked once the change commits.
      if (done && j.Kind != Type.Drop && GeneralEmission.HasPending(z)) { GeneralStationWatch.Wake(view); GeneralEmission.Tick(view); }
      return done;
    }
    /// <summary>
    /// Clears a leftover prepared marker on an owned structure once its worker record no longer
    /// holds that journal, releasing the lock if this operation still holds it.
    /// </summary>
    internal static void ReconcileMarker(ZDO z)
    {
      if (z == null || z.GetOwner() != ZNet.GetUID() || !Guid.TryParse(z.GetString(MarkerKey, ""), out var operation) || !Guid.TryParse(z.GetString(MarkerRecord, ""), out var identity)) return;
      var state = GeneralRecord.Read(GeneralRecord.Find(identity, z.GetVec3(MarkerAnchor, Vector3.zero)));
      // The record has reached the marker's revision and still holds this journal, so the
      // operation is live and the marker stays.
      if (state != null && state.Revision >= z.GetLong(MarkerRevision, 0) && state.Journal?.Operation == operation) return;
      // If the resource lock cannot be read the marker stays. A lock held by another operation is
      // not released, but the marker is still cleared.
      if (!WorkerResources.TryRead(z.GetByteArray("fenvelor.worker.resource.v1", null), out var owner)) return; if (owner != null && owner.Operation == operation) WorkerResources.Release(z, owner.Worker, operation); z.Set(MarkerKey, "");
    }
  }
}
