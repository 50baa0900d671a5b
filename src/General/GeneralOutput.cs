/*
 * Tags item drops made by work stations with the station's identity, spawns a station's queued
 * output items from a record kept in the station's ZDO, and keeps station objects listed for
 * periodic upkeep. A thread-static scope carries the station origin and a per-item emission token.
 * While that scope is set, Track stamps both onto each new drop and indexes the drop under its
 * origin, so Next can find the nearest usable stack for a task. GeneralEmission.Tick sets the
 * scope around each DropItem call and saves its progress before and after every spawn, so an
 * interrupted spawn is confirmed instead of repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General
{
    internal sealed class GeneralOutput : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys on an output drop: the origin station guid, the drop's own link identity, the
        /// per-item emission token, and a flag set once the spawn that made it was fully recorded.
        /// Guids are written in the 32-digit "N" format.
        /// </summary>
        internal const string OriginKey = "fenvelor.general.output.origin.v1";
        internal const string IdentityKey = "fenvelor.general.output.id.v1";
        internal const string EmissionKey = "fenvelor.general.output.emission.v1";
        internal const string CommittedKey = "fenvelor.general.output.committed.v1";
        internal static readonly List<GeneralOutput> Loaded = new();
        /// <summary>
        /// Maps an origin guid to the outputs tagged with it. Track and OnDestroy keep it in step,
        /// and a list is removed once it is empty.
        /// </summary>
        private static readonly Dictionary<Guid, List<GeneralOutput>> byStation = new();
        internal ItemDrop Item;
        internal ZNetView View;
        internal Guid Origin;

        /// <summary>
        /// Innermost scope on this thread. Whoever sets it must restore the previous value
        /// afterwards, or later drops would be stamped with a stale origin.
        /// </summary>
        [ThreadStatic] internal static Scope Current;

        internal sealed class Scope
        {
            internal Guid Origin;
            internal Guid Emission;
            internal Scope Previous;
        }

        private void Awake()
        {
            Item = GetComponent<ItemDrop>();
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            if (byStation.TryGetValue(Origin, out var list))
            {
                list.Remove(this);
                if (list.Count == 0) byStation.Remove(Origin);
            }
        }

        /// <summary>
        /// Sets a new scope and returns the one it replaced, which the caller must put back into
        /// Current. Origin is read from the station's stored identity only when the station ZDO has
        /// a non-empty claim string. Otherwise Origin stays empty and only the emission, if given,
        /// gets stamped.
        /// </summary>
        internal static Scope Begin(GameObject station, Guid emission = default)
        {
            var previous = Current;
            var z = station ? station.GetComponent<ZNetView>()?.GetZDO() : null;
            Current = new Scope { Previous = previous, Emission = emission };
            if (z != null && z.GetString("fenvelor.general.claim.v1", "").Length > 0)
                FarmStorage.Identity(z, "fenvelor.general.station.v1", out Current.Origin);
            return previous;
        }

        /// <summary>
        /// Only the owner writes keys, and only when the scope has an origin or an emission. An
        /// existing identity is never overwritten, so re-tracking keeps a drop's link id. Any drop
        /// with a readable origin gets a GeneralOutput and moves from its old origin's list to the
        /// new one.
        /// </summary>
        internal static void Track(ItemDrop item)
        {
            if (!item) return;
            var view = item.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.m_ghost) return;
            var z = view.GetZDO();
            if (view.IsOwner() && Current != null && (Current.Origin != Guid.Empty || Current.Emission != Guid.Empty))
            {
                if (Current.Origin != Guid.Empty) z.Set(OriginKey, Current.Origin.ToString("N"));
                if (Current.Emission != Guid.Empty) z.Set(EmissionKey, Current.Emission.ToString("N"));
                if (string.IsNullOrEmpty(z.GetString(IdentityKey, string.Empty))) z.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            }
            if (!FarmStorage.Identity(z, OriginKey, out var origin)) return;
            var output = item.GetComponent<GeneralOutput>() ?? item.gameObject.AddComponent<GeneralOutput>();
            // The drop is already indexed under this origin, so returning here avoids a duplicate
            // list entry.
            if (output.Origin == origin) return;
            if (byStation.TryGetValue(output.Origin, out var old)) old.Remove(output);
            output.Origin = origin;
            if (!byStation.TryGetValue(origin, out var next)) byStation[origin] = next = new List<GeneralOutput>();
            next.Add(output);
        }

        internal static GeneralLink Next(GeneralState state, GeneralTask task) => Next(state, task, ZDOID.None);

        /// <summary>
        /// Adopts kiln coal first. Among the station's outputs, a candidate must be live,
        /// non-empty, inside the state's area, not frozen and not the excluded ZDO; the one closest
        /// to state.LastPosition wins. Returns null when nothing qualifies or the winner has no
        /// readable identity.
        /// </summary>
        internal static GeneralLink Next(GeneralState state, GeneralTask task, ZDOID except)
        {
            AdoptKilnCoal(task);
            if (task.Station == null || !byStation.TryGetValue(task.Station.Id, out var values)) return null;
            var item = values.Where(o => o && o.View && o.View.IsValid() && o.Item && o.Item.m_itemData.m_stack > 0 && o.Origin == task.Station.Id && state.Inside(o.transform.position) && !GeneralTransaction.Frozen(o.View.GetZDO()) && o.View.GetZDO().m_uid != except).OrderBy(o => (o.transform.position - state.LastPosition).sqrMagnitude).FirstOrDefault();
            if (!item || !FarmStorage.Identity(item.View.GetZDO(), IdentityKey, out var identity)) return null;
            return new GeneralLink
            {
                Id = identity,
                Hint = item.View.GetZDO().m_uid,
                Prefab = item.View.GetZDO().GetPrefab(),
                Position = item.transform.position,
                Player = task.Station.Player,
                Port = GeneralPort.Drop
            };
        }

        /// <summary>
        /// True for a smelter that takes no fuel, has an output point and converts into an item
        /// named "Coal"; a null smelter gives false.
        /// </summary>
        internal static bool Kiln(Smelter smelter)
        {
            return smelter && smelter.m_maxFuel == 0 && smelter.m_outputPoint &&
                   smelter.m_conversion.Any(c => c.m_to && c.m_to.name == "Coal");
        }

        /// <summary>
        /// Claims loose coal that a kiln dropped outside any scope. The coal must lie within 2
        /// units of the output point (squared distance at most 4), be owned here, and carry no
        /// origin, no emission and no worker preparation mark.
        /// </summary>
        internal static void AdoptKilnCoal(GeneralTask task)
        {
            var smelter = task.Station?.Resolve()?.GetComponent<Smelter>();
            if (!Kiln(smelter)) return;
            foreach (var item in ItemDrop.s_instances.ToArray())
            {
                if (!item || !item.m_itemData.m_dropPrefab || item.m_itemData.m_dropPrefab.name != "Coal" ||
                    (item.transform.position - smelter.m_outputPoint.position).sqrMagnitude > 4f) continue;
                var view = item.GetComponent<ZNetView>();
                var z = view ? view.GetZDO() : null;
                if (z == null || !view.IsOwner() || z.GetString(OriginKey, "").Length > 0 || z.GetString(EmissionKey, "").Length > 0 || WorkerResources.Prepared(z)) continue;
                // Coal goes only to the claimed kiln with the nearest output point, with ties
                // broken by ZDO uid (UserID, then ID). Every kiln computes the same winner, so
                // coal between two kilns is adopted only once: with kilns 1.0 and 1.5 units away,
                // only the first one continues.
                if (GeneralStationWatch.Loaded.Where(w => w).Select(w => w.GetComponent<Smelter>()).Where(k => Kiln(k) && k.GetComponent<ZNetView>()?.GetZDO()?.GetString("fenvelor.general.claim.v1", "").Length > 0).OrderBy(k => (k.m_outputPoint.position - item.transform.position).sqrMagnitude).ThenBy(k => k.GetComponent<ZNetView>().GetZDO().m_uid.UserID).ThenBy(k => k.GetComponent<ZNetView>().GetZDO().m_uid.ID).FirstOrDefault() != smelter) continue;
                z.Set(OriginKey, task.Station.Id.ToString("N"));
                z.Set(IdentityKey, Guid.NewGuid().ToString("N"));
                Track(item);
            }
        }

        /// <summary>
        /// Frozen or empty stacks never merge, and two untagged drops merge as usual. Tagged drops
        /// need the same origin string and equal cargo identity. They also need the same emission
        /// string, or both drops must be settled.
        /// </summary>
        internal static bool CanAutoStack(ItemDrop other, ItemDrop self)
        {
            if (!other || !self || self.m_itemData.m_stack <= 0 || other.m_itemData.m_stack <= 0 || !other.m_itemData.m_shared.m_autoStack) return false;
            var a = self.GetComponent<ZNetView>()?.GetZDO(); var b = other.GetComponent<ZNetView>()?.GetZDO();
            if (GeneralTransaction.Frozen(a) || GeneralTransaction.Frozen(b)) return false;
            var ao = a?.GetString(OriginKey, "") ?? ""; var bo = b?.GetString(OriginKey, "") ?? "";
            if (ao.Length == 0 && bo.Length == 0 && (a?.GetString(EmissionKey, "") ?? "").Length == 0 && (b?.GetString(EmissionKey, "") ?? "").Length == 0) return true;
            if (ao != bo || !FarmCargo.Equal(FarmCargo.Identity(other.m_itemData), FarmCargo.Identity(self.m_itemData))) return false;
            // For example, two drops from different emissions that both have the committed flag
            // can merge. If either flag is still missing, that drop's spawn may be unconfirmed, so
            // the two stay apart.
            return (a?.GetString(EmissionKey, "") ?? "") == (b?.GetString(EmissionKey, "") ?? "") || (EmissionSettled(a) && EmissionSettled(b));
        }
        /// <summary>
        /// A missing ZDO, an empty emission or a committed drop counts as settled.
        /// </summary>
        private static bool EmissionSettled(ZDO z) => z == null || z.GetString(EmissionKey, "").Length == 0 || z.GetBool(CommittedKey, false);

        internal static byte[] NativeBytes(ItemDrop.ItemData item)
        {
            var package = new ZPackage();
            package.Write((byte)FarmCargo.ItemVersion);
            item.Save(package);
            return package.GetArray();
        }

        internal static void Refresh(ItemDrop item)
        {
            if (item) item.Load();
        }

        /// <summary>
        /// Only the owner despawns an emptied drop, and frozen drops are kept.
        /// </summary>
        internal static void CleanConsumed(ItemDrop item)
        {
            if (!item) return;
            var view = item.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner() && item.m_itemData.m_stack <= 0 && !GeneralTransaction.Frozen(view.GetZDO()))
                ZNetScene.instance.Destroy(item.gameObject);
        }
    }

    /// <summary>
    /// A persistent spawn job stored as bytes under Key in the station ZDO. Index is the next item
    /// to spawn. Spawning together with Drop marks an item whose spawn began but was not yet
    /// recorded as done.
    /// </summary>
    internal sealed class GeneralEmission
    {
        internal const string Key = "fenvelor.general.emission.v1";
        internal Guid Operation;
        internal Guid Origin;
        internal int Index;
        /// <summary>
        /// Create adds the delay times 10,000,000 to GeneralNetwork.Now, so a 1.5 s delay adds
        /// 15,000,000.
        /// </summary>
        internal long ReadyAt;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal Quaternion Rotation = Quaternion.identity;
        internal GeneralFamily Family;
        internal byte[] Items = Array.Empty<byte>();
        internal bool Spawning;
        internal ZDOID Drop;

        /// <summary>
        /// Writes version 2: the version 1 fields in order (operation, origin, items, index, ready
        /// time, position, spawning, drop), then velocity, rotation and family. Read depends on
        /// this exact order.
        /// </summary>
        internal byte[] Serialize()
        {
            var p = new ZPackage();
            p.Write(2); GeneralState.GuidTo(p, Operation); GeneralState.GuidTo(p, Origin); p.Write(Items); p.Write(Index); p.Write(ReadyAt); p.Write(Position); p.Write(Spawning); p.Write(Drop);
            p.Write(Velocity); p.Write(Rotation); p.Write((int)Family);
            return p.GetArray();
        }

        /// <summary>
        /// Version 1 data keeps zero velocity, identity rotation and the default family. Returns
        /// null for empty input, unknown versions, trailing bytes, an empty operation, an index
        /// outside 0..item count, a negative ready time, invalid vectors, an out-of-range family,
        /// or the caught read errors.
        /// </summary>
        internal static GeneralEmission Read(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var p = new ZPackage(bytes);
                var version = p.ReadInt();
                if (version != 1 && version != 2) return null;
                var e = new GeneralEmission { Operation = GeneralState.GuidFrom(p), Origin = GeneralState.GuidFrom(p), Items = FarmCargo.ReadBytes(p), Index = p.ReadInt(), ReadyAt = p.ReadLong(), Position = p.ReadVector3(), Spawning = p.ReadBool(), Drop = p.ReadZDOID() };
                if (version == 2) { e.Velocity = p.ReadVector3(); e.Rotation = p.ReadQuaternion(); e.Family = (GeneralFamily)p.ReadInt(); }
                return p.GetPos() == p.Size() && e.Operation != Guid.Empty && e.Index >= 0 && e.Index <= GeneralState.Count(e.Items) && e.ReadyAt >= 0 && FarmCensus.Point(e.Position).IsValid && FarmCensus.Point(e.Velocity).IsValid && e.Family >= GeneralFamily.None && e.Family <= GeneralFamily.Incinerator ? e : null;
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is ArgumentException || exception is System.IO.InvalidDataException) { return null; }
        }

        internal static bool HasPending(ZDO z) => z != null && z.GetByteArray(Key, Array.Empty<byte>()).Length > 0;

        internal static byte[] Create(List<ItemDrop.ItemData> items, Vector3 position, Guid origin, float delay = 0f)
        {
            return new GeneralEmission
            {
                Operation = Guid.NewGuid(),
                Origin = origin,
                Items = FarmCargo.Pack(items),
                Position = position,
                ReadyAt = GeneralNetwork.Now + (long)(Math.Max(0f, delay) * 10000000)
            }.Serialize();
        }

        /// <summary>
        /// Builds the job through Create, then fills in the version 2 fields by decoding and
        /// re-encoding it.
        /// </summary>
        internal static byte[] CreateOutput(GeneralExtraction output, Guid origin)
        {
            var e = Read(Create(output.Items, output.Position, origin, output.Delay));
            e.Velocity = output.Velocity; e.Rotation = output.Rotation; e.Family = output.Family; return e.Serialize();
        }

        /// <summary>
        /// XORs the index's four bytes into the last four bytes of the operation guid, so index 0
        /// yields the operation guid itself. The result is deterministic, which lets Tick recognise
        /// a drop it already spawned for that index.
        /// </summary>
        private Guid ItemToken()
        {
            var b = Operation.ToByteArray();
            var i = BitConverter.GetBytes(Index);
            for (var n = 0; n < 4; n++) b[12 + n] ^= i[n];
            return new Guid(b);
        }

        internal static void Tick(ZNetView view)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || GeneralTransaction.Frozen(view.GetZDO())) return;
            var z = view.GetZDO();
            if (!GeneralLifecycle.CacheReady(z)) return;
            var e = Read(z.GetByteArray(Key, null));
            if (e == null || GeneralNetwork.Now < e.ReadyAt) return;
            if (e.Index >= GeneralState.Count(e.Items)) { z.Set(Key, Array.Empty<byte>()); return; }
            var token = e.ItemToken();
            // An earlier spawn started but was never recorded. It counts as done if the saved drop
            // carries this item's token, is recorded as destroyed, or a ready census within 16
            // units finds the token. Otherwise Tick waits a tick rather than spawning a duplicate.
            if (e.Spawning)
            {
                var drop = ZDOMan.instance.GetZDO(e.Drop);
                var spawned = drop != null && drop.GetString(GeneralOutput.EmissionKey, "") == token.ToString("N") || GeneralRecord.Destroyed(e.Drop);
                if (!spawned && FarmCensus.Collect(e.Position, 16f, out var nearby) == FarmCensus.State.Ready)
                    spawned = nearby.Any(d => d != null && d.GetString(GeneralOutput.EmissionKey, "") == token.ToString("N"));
                if (!spawned) return;
                e.Index++; e.Spawning = false; e.Drop = ZDOID.None; z.Set(Key, e.Serialize());
                return;
            }
            var items = FarmCargo.Unpack(e.Items);
            // At most 32 items are spawned per tick; a larger job continues on later ticks.
            for (var batch = 0; batch < 32 && e.Index < items.Count; batch++)
            {
                // Spawning is saved before the drop exists, so an interruption leads the next tick
                // into the confirmation branch.
                var item = items[e.Index]; e.Spawning = true; z.Set(Key, e.Serialize());
                var previous = GeneralOutput.Current;
                try
                {
                    // Track stamps this origin and this item's token onto the new drop, and
                    // finally restores the previous scope even if the spawn throws.
                    GeneralOutput.Current = new GeneralOutput.Scope { Origin = e.Origin, Emission = token, Previous = previous };
                    var point = e.Position; var rotation = e.Rotation;
                    if (e.Family == GeneralFamily.Cooking) rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);
                    // Hive items scatter within a 0.5 radius and rise 0.25 per index, so index 2
                    // starts 0.5 higher.
                    if (e.Family == GeneralFamily.Hive) { var o = UnityEngine.Random.insideUnitCircle * 0.5f; point += new Vector3(o.x, 0.25f * e.Index, o.y); }
                    if (e.Family == GeneralFamily.Sap) point += UnityEngine.Random.insideUnitSphere * 0.2f;
                    var dropped = ItemDrop.DropItem(item.Clone(), item.m_stack, point, rotation);
                    // Throwing leaves the job saved as Spawning, so the next tick confirms the
                    // drop by its token.
                    if (!dropped || !dropped.GetComponent<ZNetView>().IsOwner()) throw new InvalidOperationException("Station output spawn unresolved");
                    if (e.Velocity != Vector3.zero && dropped.TryGetComponent<Rigidbody>(out var rb)) rb.linearVelocity = e.Velocity;
                    GeneralOutput.Track(dropped);
                    // The drop id is saved first and the advanced index second. The committed flag
                    // comes last, which is what lets CanAutoStack merge this drop with other
                    // settled stacks.
                    e.Drop = dropped.GetComponent<ZNetView>().GetZDO().m_uid; z.Set(Key, e.Serialize());
                    e.Index++; e.Spawning = false; e.Drop = ZDOID.None; z.Set(Key, e.Serialize());
                    dropped.GetComponent<ZNetView>().GetZDO().Set(GeneralOutput.CommittedKey, true);
                    // Index equals 1 only right after the job's first item, so the effects play
                    // once per job.
                    if (e.Index == 1) Effects(view, e, point);
                }
                finally { GeneralOutput.Current = previous; }
                token = e.ItemToken();
            }
            if (e.Index >= items.Count) z.Set(Key, Array.Empty<byte>());
        }

        /// <summary>
        /// Smelter effects play at the station transform instead of the drop point. Sap collectors
        /// also send an effect-update RPC to everybody.
        /// </summary>
        private static void Effects(ZNetView view, GeneralEmission e, Vector3 point)
        {
            if (e.Family == GeneralFamily.Cooking) view.GetComponent<CookingStation>()?.m_pickEffector.Create(point, Quaternion.identity);
            else if (e.Family == GeneralFamily.Fermenter) view.GetComponent<Fermenter>()?.m_spawnEffects.Create(point, Quaternion.identity);
            else if (e.Family == GeneralFamily.Hive) view.GetComponent<Beehive>()?.m_spawnEffect.Create(point, Quaternion.identity);
            else if (e.Family == GeneralFamily.Sap) { view.GetComponent<SapCollector>()?.m_spawnEffect.Create(point, Quaternion.identity); if (view.GetComponent<SapCollector>()) view.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects"); }
            else if (e.Family == GeneralFamily.Smelter) view.GetComponent<Smelter>()?.m_produceEffects.Create(view.transform.position, view.transform.rotation);
        }
    }

    /// <summary>
    /// Keeps a station listed in Loaded for upkeep. AdoptKilnCoal scans the same list to find
    /// claimed kilns.
    /// </summary>
    internal sealed class GeneralStationWatch : MonoBehaviour
    {
        internal static readonly List<GeneralStationWatch> Loaded = new();
        private ZNetView view;
        private void Awake() { view = GetComponent<ZNetView>(); }
        /// <summary>
        /// When they load, stations that were used or have a pending emission register themselves,
        /// and so do the record and recovery prefabs.
        /// </summary>
        private void Start()
        {
            if (!view || !view.IsValid()) return;
            var z = view.GetZDO();
            if (z.GetBool("fenvelor.general.used.v1", false) || GeneralEmission.HasPending(z) || z.GetPrefab() == "Fenvelor_GeneralRecord".GetStableHashCode() || z.GetPrefab() == "Fenvelor_GeneralRecovery".GetStableHashCode()) Wake(view);
        }

        /// <summary>
        /// Adds the component if it is missing; the Contains check keeps repeated calls from adding
        /// duplicate entries.
        /// </summary>
        internal static void Wake(ZNetView view)
        {
            if (!view) return;
            var watch = view.GetComponent<GeneralStationWatch>() ?? view.gameObject.AddComponent<GeneralStationWatch>();
            if (!Loaded.Contains(watch)) Loaded.Add(watch);
        }

        private void OnDestroy() { Loaded.Remove(this); }

        /// <summary>
        /// Owner-only upkeep: marker reconciliation, then the cache, then emissions, and only after
        /// those any deferred destruction.
        /// </summary>
        internal void Tick()
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            GeneralTransaction.ReconcileMarker(view.GetZDO());
            GeneralLifecycle.TickCache(view);
            GeneralEmission.Tick(view);
            var z = view.GetZDO();
            // Deferred destruction waits while the station is frozen, and the flag is cleared
            // before WearNTear destroys the piece.
            if (z.GetBool("fenvelor.general.destroy.later.v1", false) && !GeneralTransaction.Frozen(z)) { z.Set("fenvelor.general.destroy.later.v1", false); GetComponent<WearNTear>()?.Destroy(null); }
            // A recovery object removes itself once no emission is pending and no destroyed or
            // death string remains.
            if (z.GetPrefab() == "Fenvelor_GeneralRecovery".GetStableHashCode() && !GeneralEmission.HasPending(z) && z.GetString("fenvelor.general.destroyed.v1", "").Length == 0 && z.GetString("fenvelor.general.death.v1", "").Length == 0)
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
