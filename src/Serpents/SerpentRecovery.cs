/*
 * Turns the death of a marked serpent into a floating, persistent container that holds its cargo,
 * and shares the positions of finished containers as minimap pins. Start patches Character.OnDeath
 * and several Container entry points. Register clones the wooden chest once vanilla prefabs exist,
 * and Configure rebuilds it with embedded art and the SerpentCache float behaviour. Death
 * suppresses the owner's native death, records intent and position, and hands off to Finish. On
 * the server, Finish creates or finds the single cache for the serpent's identity, matches
 * receipts, commits, and then lets native death run. TickMap walks committed caches one per step
 * and broadcasts each pass as a numbered epoch, which clients use to add and prune pins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;
using static Fenvelor.Farming.FarmStorage;

namespace Fenvelor.Serpents;

internal static class SerpentRecovery
{
    /// <summary>
    /// Prefab name whose stable hash identifies cache ZDOs in UniqueReceipt, Finish,
    /// ContainerAccess and the map scan.
    /// </summary>
    internal const string Name = "Fenvelor_SerpentCargoCache";
    /// <summary>
    /// Holds the serpent identity as a Guid string in "N" format, on both the cache and the scan
    /// index.
    /// </summary>
    internal const string IdentityKey = "rb_serpent_cache";
    /// <summary>
    /// True while a new cache awaits commit; ContainerAccess refuses access until it is cleared.
    /// </summary>
    internal const string SealedKey = "rb_serpent_cache_sealed";
    internal const string CommittedKey = "rb_serpent_cache_committed";
    /// <summary>
    /// Cargo bytes written to both the serpent ZDO and the cache; Finish stops unless the two
    /// copies are equal.
    /// </summary>
    internal const string ReceiptKey = "rb_serpent_cache_receipt";
    /// <summary>
    /// Once set, the Death prefix lets the game's own OnDeath run instead of intercepting it.
    /// </summary>
    internal const string NativeDeathKey = "rb_serpent_native_death";
    /// <summary>
    /// Set on the first intercepted death; Blocked and Finish read it.
    /// </summary>
    internal const string IntentKey = "rb_serpent_death_intent";
    /// <summary>
    /// Outcomes of Evidence, which Finish switches on to wait, commit, pass through or report a
    /// mismatch.
    /// </summary>
    internal enum ReceiptState
    {
        Awaiting,
        Commit,
        Finalize,
        Conflict,
    }

    /// <summary>
    /// RPC name registered on each ready peer connection and carried by every map packet.
    /// </summary>
    private const string Rpc = "Fenvelor.Serpent.RecoveryMap.v1";
    private static Harmony harmony;
    private static bool ready;
    private static ZNet world;
    /// <summary>
    /// Index of the next entry in batch during a server scan.
    /// </summary>
    private static int scanCursor;
    /// <summary>
    /// Identifies the current server scan pass; zero means no pass is running and the next step
    /// starts one.
    /// </summary>
    private static long epoch;
    /// <summary>
    /// Epoch most recently announced by a kind 0 packet; packets from any other epoch are dropped.
    /// </summary>
    private static long receivingEpoch;
    private static float nextScan;
    private static float nextPeers;
    private static readonly Dictionary<ZRpc, long> peers = new();
    private static readonly Dictionary<Guid, Minimap.PinData> pins = new();
    private static readonly Dictionary<Guid, Vector3> locations = new();
    /// <summary>
    /// Identities reported during the receiving epoch; the kind 2 packet prunes locations missing
    /// from this set.
    /// </summary>
    private static readonly HashSet<Guid> seen = new();
    private static readonly List<ZDOID> batch = new();
    /// <summary>
    /// Reusable buffer that FarmCensus fills with nearby cache ZDOs.
    /// </summary>
    private static readonly List<ZDO> nearby = new();

    /// <summary>
    /// Prefixes that return false skip the patched method, so Death can hold a serpent alive and
    /// ContainerAccess can block opening, taking and stacking.
    /// </summary>
    internal static void Start()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        harmony = new Harmony("com.calnotro.fenvelor.serpentrecovery");
        var death = AccessTools.Method(typeof(Character), "OnDeath");
        _ = harmony.Patch(death, prefix: new HarmonyMethod(typeof(SerpentRecovery), nameof(Death)));
        foreach (var method in new[]
        {
            "Interact", "TakeAll", "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack",
        })
        {
            _ = harmony.Patch(AccessTools.Method(typeof(Container), method),
                prefix: new HarmonyMethod(typeof(SerpentRecovery), nameof(ContainerAccess)));
        }
    }

    /// <summary>
    /// Unpatches everything and clears map state, RPC registrations and pins through Reset.
    /// </summary>
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        harmony?.UnpatchSelf();
        harmony = null;
        Reset();
    }

    /// <summary>
    /// Unsubscribes itself so the clone is made once. Any failure, including the artwork check in
    /// Configure, leaves ready false, and Finish then does nothing.
    /// </summary>
    private static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Name, "piece_chest_wood");
            Configure(prefab);
            _ = PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            ready = true;
        }
        catch (Exception ex)
        {
            ready = false;
            Jotunn.Logger.LogError("Serpent recovery unavailable: " + ex);
        }
    }

    /// <summary>
    /// Strips building behaviour, every collider and every child from the cloned chest so that only
    /// the new art supplies shape and collision. The 5 by 10 grid gives 50 slots, the limit
    /// CacheInventory enforces.
    /// </summary>
    internal static void Configure(GameObject prefab)
    {
        foreach (var item in prefab.GetComponents<WearNTear>()) UnityEngine.Object.DestroyImmediate(item);
        foreach (var item in prefab.GetComponents<Piece>()) UnityEngine.Object.DestroyImmediate(item);
        foreach (var item in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(item);
        // DestroyImmediate removes a child at once, so repeatedly taking child 0 empties the list.
        while (prefab.transform.childCount > 0)
        {
            UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(0).gameObject);
        }
        prefab.GetComponent<ZNetView>().m_persistent = true;
        var container = prefab.GetComponent<Container>();
        container.m_name = "Serpent cargo cache";
        container.m_width = 5;
        container.m_height = 10;
        // Stops the container from removing itself when emptied.
        container.m_autoDestroyEmpty = false;
        container.m_privacy = Container.PrivacySetting.Public;
        // An empty drop table keeps the container from filling itself with default loot.
        container.m_defaultItems = new DropTable();
        container.m_open = container.m_closed = null;
        container.m_destroyedLootPrefab = null;
        var visual = BlenderPieceVisual.SerpentCache;
        var art = UnityEngine.Object.Instantiate(
            EmbeddedArt.Asset<GameObject>(visual.Resource, visual.Model),
            prefab.transform,
            false);
        art.name = visual.Visual;
        // Moves every art object onto the prefab's layer so the art collider behaves like the
        // container root.
        foreach (var item in art.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = prefab.layer;
        // Throws if the art lacks a box collider or has no renderer; Register catches this and
        // disables recovery.
        if (!art.GetComponentInChildren<BoxCollider>(true)
            || art.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            throw new InvalidOperationException("Serpent cache artwork is incomplete.");
        }
        _ = prefab.AddComponent<SerpentCache>();
    }

    /// <summary>
    /// Builds the coffer from scaled cube meshes merged into three renderers. Group 0 uses
    /// materials[0], and groups 1 and 2 use materials[2] and materials[3], so the array needs at
    /// least four entries.
    /// </summary>
    internal static GameObject Build(GameObject parent, Material[] materials)
    {
        var art = new GameObject("Runic floating cargo coffer");
        art.transform.SetParent(parent.transform, false);
        var groups = new List<CombineInstance>[]
        {
            new(), // coffer
            new(), // bands
            new(), // runes
        };
        // Copies the cube primitive's mesh with a transform rotated only about Z, then destroys
        // the temporary primitive.
        void Add(Vector3 position, Vector3 scale, int group, float angle)
        {
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            groups[group].Add(new CombineInstance
            {
                mesh = primitive.GetComponent<MeshFilter>().sharedMesh,
                transform = Matrix4x4.TRS(position, Quaternion.Euler(0, 0, angle), scale),
            });
            UnityEngine.Object.DestroyImmediate(primitive);
        }
        // Two long runners below the body at z of plus and minus 0.30.
        Add(new Vector3(0, -0.10F, -0.30F), new Vector3(1.65F, 0.25F, 0.27F), 0, 0);
        Add(new Vector3(0, -0.10F, 0.30F), new Vector3(1.65F, 0.25F, 0.27F), 0, 0);
        Add(new Vector3(0, 0.30F, 0), new Vector3(1.15F, 0.72F, 0.85F), 0, 0);
        // Bands at x of plus and minus 0.40 are slightly larger than the body (0.75 by 0.89
        // against 0.72 by 0.85), so they stand proud of it.
        Add(new Vector3(-0.40F, 0.30F, 0), new Vector3(0.07F, 0.75F, 0.89F), 1, 0);
        Add(new Vector3(0.40F, 0.30F, 0), new Vector3(0.07F, 0.75F, 0.89F), 1, 0);
        // Each rune sits at z of plus and minus 0.431, just outside the body's half depth of 0.425
        // (0.85 / 2), on both long faces.
        foreach (var side in new[] { -0.431F, 0.431F })
        {
            Add(new Vector3(0, 0.42F, side), new Vector3(0.04F, 0.25F, 0.025F), 2, -28);
            Add(new Vector3(0, 0.30F, side), new Vector3(0.16F, 0.04F, 0.025F), 2, 0);
            Add(new Vector3(0, 0.18F, side), new Vector3(0.04F, 0.25F, 0.025F), 2, -28);
        }
        // One child per group, with its name taken from the array by index.
        for (var index = 0; index < groups.Length; index++)
        {
            var child = new GameObject(new[]
            {
                "Hewn floating coffer",
                "Bronze binding",
                "Recovery rune",
            }[index]);
            child.transform.SetParent(art.transform, false);
            var mesh = new Mesh { name = "Fenvelor recovery coffer " + index };
            mesh.CombineMeshes(groups[index].ToArray());
            mesh.RecalculateBounds();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = materials[index == 0 ? 0 : index + 1];
        }
        return art;
    }

    /// <summary>
    /// True only for an existing ZDO whose death intent has been recorded.
    /// </summary>
    internal static bool Blocked(ZDO z) => z is not null && z.GetBool(IntentKey);

    /// <summary>
    /// Unpacks the cargo and lays clones out row by row in the 5 by 10 grid; for example, item 7
    /// goes to (2, 1). More than 50 items throws, and Finish turns that into a status message.
    /// </summary>
    internal static Inventory CacheInventory(byte[] cargo)
    {
        var items = FarmCargo.Unpack(cargo);
        if (items.Count > 50) throw new InvalidDataException("Recovery exceeds hold capacity");
        var inventory = new Inventory(
            "Serpent cargo cache", null, 5, 10);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index].Clone();
            item.m_gridPos = new Vector2i(index % 5, index / 5);
            inventory.GetAllItems().Add(item);
        }
        return inventory;
    }

    /// <summary>
    /// Harmony prefix. It returns true, so native death runs, for unmarked characters, non-owners
    /// and serpents already flagged NativeDeathKey; otherwise it returns false and keeps the
    /// character alive.
    /// </summary>
    private static bool Death(Character __instance)
    {
        var nview = __instance.m_nview;
        if (!nview || !nview.IsValid() || !SerpentRecord.Marked(nview.GetZDO())) return true;
        var z = nview.GetZDO();
        if (!nview.IsOwner() || z.GetBool(NativeDeathKey)) return true;
        var source = SerpentRecord.Read(z);
        // Without a readable record, death is held off and only a status message is written.
        if (source is null)
        {
            SerpentRecord.SetStatus(z, "Death recovery is waiting for valid cargo evidence.");
            return false;
        }
        // The position is captured on the first interception only, so later calls keep the
        // original death spot.
        var firstIntent = !z.GetBool(IntentKey);
        z.Set(IntentKey, true);
        SerpentFreight.MarkDead(source);
        if (firstIntent) source.Position = __instance.transform.position;
        SerpentRecord.Save(z, source);
        var body = SerpentBody.Ensure(__instance);
        body?.DetachLocal();
        SerpentTravel.Watch(z);
        // Pushes the updated serpent ZDO to peers at once.
        ZDOMan.instance.ForceSendZDO(z.m_uid);
        if (!source.Pending) Finish(z, source);
        return false;
    }

    /// <summary>
    /// The checks run in order. A missing, living or pending state waits. A serpent already at the
    /// Dead step with no cargo finalises. A committed cache while cargo remains conflicts.
    /// Otherwise the cargo must match the receipt exactly to commit.
    /// </summary>
    internal static ReceiptState Evidence(SerpentState source, byte[] receipt, bool committed)
    {
        if (source is null || !source.Dead || source.Pending) return ReceiptState.Awaiting;
        if (source.Phase == SerpentState.FreightStep.Dead && !source.HasCargo) return ReceiptState.Finalize;
        if (committed) return ReceiptState.Conflict;
        return FarmCargo.Equal(receipt, source.Cargo) ? ReceiptState.Commit : ReceiptState.Conflict;
    }

    /// <summary>
    /// Returns the one valid cache matching the identity. A second match returns null with
    /// ambiguous set, and no match returns null with ambiguous false.
    /// </summary>
    internal static ZDO UniqueReceipt(IList<ZDO> records, Guid identity, out bool ambiguous)
    {
        ambiguous = false;
        ZDO first = null;
        foreach (var record in records)
        {
            if (record is null || !record.IsValid()
                || record.GetPrefab() != Name.GetStableHashCode()
                || !Identity(record, IdentityKey, out var current) || current != identity) continue;
            if (first is not null)
            {
                ambiguous = true;
                return null;
            }
            first = record;
        }
        return first;
    }

    /// <summary>
    /// Runs only on the server that owns the serpent, once the state is dead and not pending. It
    /// returns early whenever something is not yet settled, leaving the records as they are.
    /// </summary>
    internal static void Finish(ZDO source, SerpentState s)
    {
        if (!ready || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance is null
            || !ZoneSystem.instance || source is null || source.GetOwner() != ZNet.GetUID()
            || !s.Dead || s.Pending) return;
        if (FarmWorkerInventory.IsOpen(source, SerpentNetwork.Now)) return;
        try
        {
            var point = s.Position;
            // Places the cache 0.15 above water level, the same offset SerpentCache keeps while
            // floating.
            point.y = ZoneSystem.instance.m_waterLevel + 0.15F;
            var prefab = Name.GetStableHashCode();
            // Looks for existing caches within 3 units and gives up this attempt unless the census
            // reports Ready.
            if (FarmCensus.CollectPrefab(point, 3F, prefab, nearby)
                != FarmCensus.State.Ready) return;
            var cache = UniqueReceipt(nearby, s.Identity, out var ambiguous);
            if (ambiguous) { SerpentRecord.SetStatus(source, "Ambiguous recovery records; cargo remains protected."); return; }
            // Records the cargo as the serpent's receipt unless it has already reached the Dead
            // step, where its cargo has been cleared.
            if (s.Phase != SerpentState.FreightStep.Dead) source.Set(ReceiptKey, s.Cargo);
            // With no cache present, a serpent already at Dead has nothing left to create, so it
            // only reports. Otherwise a sealed cache is created holding the receipt and the packed
            // items.
            if (cache is null)
            {
                if (s.Phase == SerpentState.FreightStep.Dead)
                {
                    SerpentRecord.SetStatus(source, "Recovery cache missing; journal retained.");
                    return;
                }
                if (!source.GetBool(IntentKey))
                {
                    source.Set(IntentKey, true);
                    SerpentRecord.Save(source, s);
                }
                var inventory = CacheInventory(s.Cargo);
                cache = ZDOMan.instance.CreateNewZDO(point, prefab);
                cache.SetPrefab(prefab);
                cache.Persistent = true;
                cache.Set(IdentityKey, s.Identity.ToString("N"));
                cache.Set(SealedKey, true);
                cache.Set(ReceiptKey, s.Cargo);
                // Marks the default items as added so the container keeps the packed cargo as its
                // only contents.
                cache.Set(ZDOVars.s_addedDefaultItems, true);
                cache.Set(ZDOVars.s_items, FarmCargo.InventoryBytes(inventory));
            }
            // The server claims a sealed cache so that it can later unseal it.
            if (cache.GetOwner() != ZNet.GetUID() && cache.GetBool(SealedKey)) cache.SetOwner(ZNet.GetUID());
            var receipt = cache.GetByteArray(ReceiptKey, null);
            if (!FarmCargo.Equal(source.GetByteArray(ReceiptKey, null), receipt))
            {
                SerpentRecord.SetStatus(source, "Recovery evidence differs; original records retained.");
                return;
            }
            // Awaiting and Conflict stop here; Commit clears the serpent's cargo before
            // continuing, and Finalize falls through.
            switch (Evidence(s, receipt, cache.GetBool(CommittedKey)))
            {
                case ReceiptState.Awaiting: return;
                case ReceiptState.Conflict:
                    SerpentRecord.SetStatus(source, "Recovery receipt mismatch; exact cargo remains protected.");
                    return;
                case ReceiptState.Commit:
                    s.Cargo = Array.Empty<byte>();
                    s.Phase = SerpentState.FreightStep.Dead;
                    SerpentRecord.Save(source, s);
                    break;
            }
            // Unsealing needs ownership; a foreign owner means a later call has to finish the job.
            if (!cache.GetBool(CommittedKey) || cache.GetBool(SealedKey))
            {
                if (cache.GetOwner() != ZNet.GetUID()) return;
                cache.Set(CommittedKey, true);
                cache.Set(SealedKey, false);
            }
            // Must be set before OnDeath is called, so the Death prefix lets the native death
            // through instead of intercepting again.
            source.Set(NativeDeathKey, true);
            ZDOMan.instance.ForceSendZDO(cache.m_uid);
            SerpentActivity.Instance?.Settle(s.Identity);
            var character = FarmRecoveryRecord.Instance<Character>(source);
            if (character) character.OnDeath();
            else ZDOMan.instance.DestroyZDO(source);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            SerpentRecord.SetStatus(source, "Cargo recovery paused: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony prefix: ordinary containers pass, while a cache opens only once it is committed and
    /// no longer sealed.
    /// </summary>
    private static bool ContainerAccess(Container __instance)
    {
        var nview = __instance ? __instance.m_nview : null;
        var z = nview ? nview.GetZDO() : null;
        return z is null
            || z.GetPrefab() != Name.GetStableHashCode()
            || (z.GetBool(CommittedKey) && !z.GetBool(SealedKey));
    }

    /// <summary>
    /// Unregisters RPCs, removes placed pins and zeroes timers and epochs, so the next tick starts
    /// a fresh scan.
    /// </summary>
    private static void Reset()
    {
        foreach (var rpc in peers.Keys) rpc.Unregister(Rpc);
        peers.Clear();
        if (Minimap.instance) foreach (var pin in pins.Values) Minimap.instance.RemovePin(pin);
        pins.Clear(); locations.Clear(); seen.Clear(); batch.Clear();
        scanCursor = 0; epoch = receivingEpoch = 0;
        nextScan = nextPeers = 0;
    }

    internal static void TickServer() => TickMap();

    /// <summary>
    /// Frame stamp that makes TickMap run at most once per frame, even when both tick entry points
    /// call it.
    /// </summary>
    private static int mapFrame = -1;

    internal static void TickMap()
    {
        if (mapFrame == Time.frameCount) return;
        mapFrame = Time.frameCount;
        // A new ZNet instance means a new session, so all previous peers, pins and scan state are
        // dropped.
        if (world != ZNet.instance) { Reset(); world = ZNet.instance; }
        if (!world || ZDOMan.instance is null) return;
        // Every 0.5 seconds, registers Receive on newly ready peers and unregisters connections
        // that are no longer present.
        if (Time.unscaledTime >= nextPeers)
        {
            nextPeers = Time.unscaledTime + 0.5F;
            var live = new HashSet<ZRpc>();
            foreach (var peer in world.GetPeers())
            {
                if (!peer.IsReady()) continue;
                _ = live.Add(peer.m_rpc);
                if (peers.ContainsKey(peer.m_rpc)) continue;
                peers.Add(peer.m_rpc, peer.m_uid);
                peer.m_rpc.Register<ZPackage>(Rpc, Receive);
            }
            foreach (var rpc in peers.Keys.Where(p => !live.Contains(p)).ToArray())
            {
                rpc.Unregister(Rpc);
                _ = peers.Remove(rpc);
            }
        }
        // Each step handles one cache every 0.05 seconds. For example, 40 indexed ZDOs take about
        // 2 seconds, followed by the end packet and a 5 second pause.
        if (world.IsServer() && Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.05F;
            if (epoch == 0)
            {
                // A new pass takes a fresh tick-based epoch, gathers every ZDO holding an identity
                // string, and announces kind 0.
                epoch = DateTime.UtcNow.Ticks;
                batch.Clear();
                scanCursor = 0;
                batch.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(
                    ZDOExtraData.Type.String, IdentityKey.GetStableHashCode()));
                Broadcast(Header(0));
            }
            if (scanCursor < batch.Count)
            {
                var z = ZDOMan.instance.GetZDO(batch[scanCursor++]);
                // Only valid, committed caches with a parseable identity are reported as kind 1.
                if (z is not null && z.IsValid() && z.GetPrefab() == Name.GetStableHashCode()
                    && z.GetBool(CommittedKey) && Identity(z, IdentityKey, out var id))
                {
                    var package = Header(1);
                    package.Write(id.ToString("N"));
                    package.Write(z.GetPosition());
                    Broadcast(package);
                }
            }
            else
            {
                Broadcast(Header(2));
                scanCursor = 0; batch.Clear(); epoch = 0;
                nextScan = Time.unscaledTime + 5F;
            }
        }
        // Adds a pin for each new location; pins are removed only when a kind 2 packet prunes
        // their location.
        if (!Minimap.instance) return;
        foreach (var item in locations)
        {
            if (!pins.ContainsKey(item.Key))
            {
                pins[item.Key] = Minimap.instance.AddPin(
                    item.Value, Minimap.PinType.Icon3, "Serpent cargo", false, false, 0, default);
            }
        }
    }

    /// <summary>
    /// Every packet starts with its kind and the server's current epoch.
    /// </summary>
    private static ZPackage Header(int kind)
    {
        var package = new ZPackage();
        package.Write(kind);
        package.Write(epoch);
        return package;
    }

    /// <summary>
    /// The server applies a copy locally first, because Consume reads the package, and then sends
    /// the original to each ready peer.
    /// </summary>
    private static void Broadcast(ZPackage packet)
    {
        Consume(new ZPackage(packet.GetArray()));
        foreach (var peer in world.GetPeers())
        {
            if (!peer.IsReady()) continue;
            peer.m_rpc.Invoke(Rpc, packet);
        }
    }

    /// <summary>
    /// Clients accept map packets only from their server connection; the server updates itself
    /// through Broadcast.
    /// </summary>
    private static void Receive(ZRpc sender, ZPackage packet)
    {
        if (world && !world.IsServer() && world.GetServerPeer()?.m_rpc == sender) Consume(packet);
    }

    /// <summary>
    /// Kind 0 adopts the new epoch and clears seen. Other kinds from another epoch are ignored.
    /// Kind 1 stores a validated position. Kind 2 removes locations and pins not seen this epoch.
    /// Malformed packets of the listed exception types are dropped silently.
    /// </summary>
    private static void Consume(ZPackage packet)
    {
        try
        {
            var kind = packet.ReadInt();
            var packetEpoch = packet.ReadLong();
            if (kind == 0) { receivingEpoch = packetEpoch; seen.Clear(); return; }
            if (packetEpoch != receivingEpoch) return;
            if (kind == 1)
            {
                var text = packet.ReadString();
                var point = packet.ReadVector3();
                // Entries with a badly formed identity, or a point SerpentRoute.Point rejects, are
                // skipped.
                if (!Guid.TryParseExact(text, "N", out var identity) || !SerpentRoute.Point(point)) return;
                _ = seen.Add(identity);
                locations[identity] = point;
            }
            else if (kind == 2)
            {
                foreach (var key in locations.Keys.Where(k => !seen.Contains(k)).ToArray())
                {
                    _ = locations.Remove(key);
                    if (pins.TryGetValue(key, out var pin))
                    {
                        if (Minimap.instance) Minimap.instance.RemovePin(pin);
                        _ = pins.Remove(key);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        {
        }
    }
}

/// <summary>
/// Every 0.1 seconds, samples the water level just below sea level and keeps the cache 0.15 above
/// the surface. It skips the update when the sampled level is -9999 or lower, NaN or infinite.
/// </summary>
internal sealed class SerpentCache : MonoBehaviour
{
    private float nextFloat;

    private void Update()
    {
        if (Time.unscaledTime < nextFloat || !ZoneSystem.instance) return;
        nextFloat = Time.unscaledTime + 0.1F;
        var position = transform.position;
        var probe = position;
        probe.y = ZoneSystem.instance.m_waterLevel - 0.1F;
        var surface = Floating.GetLiquidLevel(probe, 1, LiquidType.Water);
        if (surface <= -9999F || float.IsNaN(surface) || float.IsInfinity(surface)) return;
        position.y = surface + 0.15F;
        transform.position = position;
    }
}
