/*
 * Keeps world progression, meaning entered biome bits and obtained item prefab names, in step
 * between server and clients over one registered RPC. Local discoveries from ProgressionPatches
 * hooks and seeding pass through Report into pending sets. A client sends those sets to the server
 * in capped batches, and the server merges both its own and the received ones into Current and
 * saves them to the world record. The server then sends a full snapshot to each ready peer not yet
 * holding that state, and a client accepts any snapshot whose revision is not older than its own.
 * Whenever ZNet.instance changes, all state and RPC registrations are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Progression
{
    // Live additive exchange on Fenvelor_Progression. All writes and all authority checks are
    // server-only; the snapshot carries the whole durable state to each connected player once
    // after they become ready. Packet data is attacker controlled both ways: bounded lists,
    // decoded only from known versions, applied only from a live session.
    internal sealed class ProgressionNetwork : MonoBehaviour
    {
        /// <summary>
        /// Reports and snapshots share this single name and are told apart by the kind field after
        /// the version.
        /// </summary>
        private const string RpcName = "Fenvelor.Progression.v1";
        internal const int PacketVersion = 1;
        internal const int MaxReportNames = 256;
        /// <summary>
        /// Receive ignores larger packages before it decodes anything.
        /// </summary>
        internal const int MaxPacketBytes = 262144;
        private const int KindReport = 0;
        private const int KindSnapshot = 1;

        internal static ProgressionNetwork Instance { get; private set; }
        /// <summary>
        /// On the server this is loaded from the record; on a client it is the last accepted
        /// snapshot. It is null until either happens.
        /// </summary>
        internal static ProgressionState Current { get; private set; }
        /// <summary>
        /// Set by ProgressionPatches.Start and called from Update once for each local player id.
        /// </summary>
        internal static Action<Player, ProgressionNetwork> Seeder;

        /// <summary>
        /// The RPC of each ready peer whose handler has been registered; upToDate is always a
        /// subset of it.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        private readonly HashSet<ZRpc> upToDate = new HashSet<ZRpc>(); // peers holding Current's revision
        /// <summary>
        /// Discoveries waiting to be sent (client) or merged (server); Report caps the set at 2048
        /// entries.
        /// </summary>
        private readonly HashSet<string> pendingItems = new HashSet<string>(StringComparer.Ordinal);
        private Heightmap.Biome pendingBiomes;
        private ZNet network;
        private ZDO record;
        /// <summary>
        /// 0 means no player has been seeded yet since the last Clear.
        /// </summary>
        private long seededPlayer;
        private float nextConnections, nextSend, nextBroadcast;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            Clear();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        internal void Report(Heightmap.Biome biomes, IEnumerable<string> items)
        {
            // Reports extend the client's last snapshot, whose Entered bits may be ahead of the
            // server's broadcast; the server discards ones it already holds.
            pendingBiomes |= biomes & (Heightmap.Biome)639 & ~(Current?.Entered ?? 0);
            if (items == null)
            {
                return;
            }
            foreach (string item in items)
            {
                // Invalid names and names already in Current are dropped; with no Current yet,
                // valid names are kept.
                if (pendingItems.Count < 2048 && ProgressionState.ValidName(item) && Current?.IsObtained(item) != true)
                {
                    pendingItems.Add(item);
                }
            }
        }

        internal bool ResetWorld()
        {
            // Only a server with a loaded record and state can reset.
            if (!network || !network.IsServer() || record == null || Current == null)
            {
                return false;
            }
            // The fresh state is empty but one revision ahead, so Newer on clients accepts it over
            // their older view.
            Current = new ProgressionState { Revision = Current.Revision + 1 };
            ProgressionRecord.Save(record, Current);
            pendingItems.Clear();
            pendingBiomes = 0;
            // Clearing upToDate makes the next broadcast send the reset state to every peer.
            upToDate.Clear();
            return true;
        }

        private void Update()
        {
            if (network != ZNet.instance)
            {
                // A changed or vanished network invalidates every registration and the cached
                // state.
                Clear();
                network = ZNet.instance;
            }
            if (!network)
            {
                return;
            }
            if (Time.unscaledTime >= nextConnections)
            {
                // The peer list is refreshed every half second rather than every frame.
                nextConnections = Time.unscaledTime + 0.5f;
                RefreshConnections();
            }
            if (network.IsServer())
            {
                ServeWorld();
            }
            else
            {
                SendReports();
            }

            Player player = Player.m_localPlayer;
            // Seeding waits for Current so Report can discard what is already known; a different
            // player id triggers seeding again.
            if (player && Current != null && Seeder != null && seededPlayer != player.GetPlayerID())
            {
                seededPlayer = player.GetPlayerID();
                Seeder(player, this);
            }
        }

        private void RefreshConnections()
        {
            HashSet<ZRpc> live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (peer.IsReady())
                {
                    live.Add(peer.m_rpc);
                    // The handler is registered only the first time a peer is seen ready.
                    if (connections.Add(peer.m_rpc))
                    {
                        peer.m_rpc.Register<ZPackage>(RpcName, Receive);
                    }
                }
            }
            // ToArray takes a copy because the loop removes from connections; a peer that becomes
            // ready again is re-registered and sent a fresh snapshot.
            foreach (ZRpc stale in connections.Where(r => !live.Contains(r)).ToArray())
            {
                stale.Unregister(RpcName);
                connections.Remove(stale);
                upToDate.Remove(stale);
            }
        }

        private void ServeWorld()
        {
            if (record == null || !record.IsValid())
            {
                // If the record can't be found or created, nothing is served this frame and the
                // lookup is retried on the next one.
                record = ProgressionRecord.FindOrCreate(out ProgressionState loaded);
                if (record == null)
                {
                    return;
                }
                Current = loaded;
                // A newly loaded state must reach every peer again.
                upToDate.Clear();
            }
            if (pendingBiomes != 0 || pendingItems.Count > 0)
            {
                // The record is saved and peers are invalidated only when the merge really changed
                // something; pending data is cleared either way.
                if (Current.Merge(pendingBiomes, pendingItems))
                {
                    ProgressionRecord.Save(record, Current);
                    upToDate.Clear();
                }
                pendingBiomes = 0;
                pendingItems.Clear();
            }
            // There is at most one broadcast a second, and none when every connection already
            // holds the current state.
            if (Time.unscaledTime < nextBroadcast || upToDate.Count == connections.Count)
            {
                return;
            }
            nextBroadcast = Time.unscaledTime + 1.0f;
            // One package is built per broadcast and sent to each peer that lacks the state; a
            // disconnected peer stays out of upToDate and is tried again later.
            ZPackage snapshot = WriteSnapshot(Current);
            foreach (ZRpc peer in connections)
            {
                if (!upToDate.Contains(peer) && peer.IsConnected())
                {
                    peer.Invoke(RpcName, snapshot);
                    upToDate.Add(peer);
                }
            }
        }

        private void SendReports()
        {
            if (Time.unscaledTime < nextSend)
            {
                return;
            }
            ZRpc server = network.GetServerPeer()?.m_rpc;
            // Nothing is sent until the server peer's handler is registered in connections.
            if (server == null || !server.IsConnected() || !connections.Contains(server))
            {
                return;
            }
            if (Current == null)
            {
                // With no snapshot yet, an empty report goes out every two seconds; any valid
                // report removes the sender from upToDate, so it works as a request for a
                // snapshot.
                nextSend = Time.unscaledTime + 2.0f;
                server.Invoke(RpcName, WriteReport(0, new string[0]));
                return;
            }
            if (pendingBiomes == 0 && pendingItems.Count == 0)
            {
                return;
            }
            nextSend = Time.unscaledTime + 1.0f;
            // Names go out in ordinal order, at most 256 per send and one send a second; for
            // example, 600 pending names leave in batches of 256, 256 and 88.
            List<string> names = pendingItems.OrderBy(n => n, StringComparer.Ordinal).Take(MaxReportNames).ToList();
            server.Invoke(RpcName, WriteReport(pendingBiomes, names));
            // All pending biome bits leave in the first batch, so later batches carry only names.
            pendingBiomes = 0;
            foreach (string name in names)
            {
                pendingItems.Remove(name);
            }
        }

        private void Receive(ZRpc sender, ZPackage package)
        {
            // Packages from a replaced network, null packages and oversize packages are dropped
            // before parsing.
            if (!network || network != ZNet.instance || package == null || package.Size() > MaxPacketBytes)
            {
                return;
            }
            // A server accepts only reports; a client accepts only snapshots, and only from its
            // server peer.
            if (network.IsServer())
            {
                if (TryReadReport(package, out Heightmap.Biome biomes, out List<string> names))
                {
                    upToDate.Remove(sender); // rebroadcast once the sender sees the merge
                    // Received names pass the same filters as local discoveries and are merged on
                    // the next ServeWorld.
                    Report(biomes, RealItems(names));
                }
            }
            else if (network.GetServerPeer()?.m_rpc == sender && TryReadSnapshot(package, out ProgressionState state))
            {
                if (Newer(Current, state))
                {
                    Current = state;
                }
            }
        }

        // Only prefabs that really exist: arbitrary strings must never reach unlock keys.
        private static IEnumerable<string> RealItems(List<string> names)
        {
            // Without an ObjectDB every received name is dropped.
            return ObjectDB.instance
                ? names.Where(name => ObjectDB.instance.GetItemPrefab(name) != null)
                : Enumerable.Empty<string>();
        }

        // A snapshot may replace any older world view, but not a newer one.
        internal static bool Newer(ProgressionState current, ProgressionState incoming) =>
            incoming != null && (current == null || incoming.Revision >= current.Revision);

        /// <summary>
        /// Layout: version, kind, biome bits as int, name count, then the names. TryReadReport
        /// expects exactly this order.
        /// </summary>
        internal static ZPackage WriteReport(Heightmap.Biome biomes, IList<string> names)
        {
            ZPackage package = new ZPackage();
            package.Write(PacketVersion);
            package.Write(KindReport);
            package.Write((int)biomes);
            package.Write(names.Count);
            foreach (string name in names)
            {
                package.Write(name);
            }
            return package;
        }

        internal static bool TryReadReport(ZPackage p, out Heightmap.Biome biomes, out List<string> names)
        {
            biomes = 0;
            names = null;
            try
            {
                // Reading restarts at position 0 whatever the package's current position is.
                p.SetPos(0);
                if (p.ReadInt() != PacketVersion || p.ReadInt() != KindReport)
                {
                    return false;
                }
                Heightmap.Biome decoded = (Heightmap.Biome)p.ReadInt();
                int count = p.ReadInt();
                // The biome bits must lie inside the 639 mask, and the count must be between 0 and
                // MaxReportNames.
                if (((int)decoded & ~639) != 0 || count < 0 || count > MaxReportNames)
                {
                    return false;
                }
                List<string> decodedNames = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    string name = p.ReadString();
                    if (!ProgressionState.ValidName(name))
                    {
                        return false;
                    }
                    decodedNames.Add(name);
                }
                // A package with trailing bytes after the last name is rejected.
                if (p.GetPos() != p.Size())
                {
                    return false;
                }
                // The out values are set only once the whole package has parsed.
                biomes = decoded;
                names = decodedNames;
                return true;
            }
            catch (Exception)
            {
                // A read past the end throws, and that is reported as a failed parse.
                return false;
            }
        }

        internal static ZPackage WriteSnapshot(ProgressionState state)
        {
            ZPackage package = new ZPackage();
            package.Write(PacketVersion);
            package.Write(KindSnapshot);
            package.Write(state.Serialize());
            return package;
        }

        internal static bool TryReadSnapshot(ZPackage p, out ProgressionState state)
        {
            state = null;
            try
            {
                p.SetPos(0);
                if (p.ReadInt() != PacketVersion || p.ReadInt() != KindSnapshot)
                {
                    return false;
                }
                byte[] bytes = p.ReadByteArray();
                if (p.GetPos() != p.Size())
                {
                    return false;
                }
                // The state bytes themselves are checked by ProgressionState.TryRead.
                return ProgressionState.TryRead(bytes, out state);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Clear()
        {
            // Every handler is unregistered before the sets are emptied, so no stale registration
            // stays on a peer.
            foreach (ZRpc rpc in connections)
            {
                rpc.Unregister(RpcName);
            }
            connections.Clear();
            upToDate.Clear();
            pendingItems.Clear();
            pendingBiomes = 0;
            record = null;
            // Clients hold no progression until a snapshot arrives on the new network, and seeding
            // runs again after that.
            Current = null;
            seededPlayer = 0;
            network = null;
        }
    }

    internal static class ProgressionPatches
    {
        private static Harmony patches;
        /// <summary>
        /// The ObjectDB that bySharedName was built from; a different instance invalidates the
        /// index.
        /// </summary>
        private static ObjectDB indexed;
        private static Dictionary<string, List<string>> bySharedName;

        internal static void Start()
        {
            Stop();
            // Seeder is set before patching, so seeding still works if the hooks fail to patch.
            ProgressionNetwork.Seeder = Seed;
            try
            {
                patches = new Harmony("com.calnotro.fenvelor.progression");
                patches.Patch(AccessTools.Method(typeof(Player), "AddKnownItem"),
                    postfix: new HarmonyMethod(typeof(ProgressionPatches), nameof(KnownItem)));
                patches.Patch(AccessTools.Method(typeof(Player), "AddKnownBiome"),
                    postfix: new HarmonyMethod(typeof(ProgressionPatches), nameof(KnownBiome)));
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError("Fenvelor progression hooks failed to patch; new pickups and biomes " +
                    "will not be reported: " + error);
            }
        }

        internal static void Stop()
        {
            patches?.UnpatchSelf();
            patches = null;
            ProgressionNetwork.Seeder = null;
            indexed = null;
            bySharedName = null;
        }

        private static void KnownItem(Player __instance, ItemDrop.ItemData item)
        {
            // Only the local player's discoveries are reported.
            if (__instance != Player.m_localPlayer || item?.m_shared == null)
            {
                return;
            }
            // The drop prefab's name is used when present; otherwise every prefab sharing the
            // item's shared name is reported.
            List<string> prefabs = item.m_dropPrefab
                ? new List<string> { item.m_dropPrefab.name }
                : PrefabNames(item.m_shared.m_name);
            ProgressionNetwork.Instance?.Report(0, prefabs);
        }

        private static void KnownBiome(Player __instance, BiomeSector biome)
        {
            if (__instance != Player.m_localPlayer || biome == null)
            {
                return;
            }
            // The sector's biome bits go through Report's mask and known-bit filtering.
            ProgressionNetwork.Instance?.Report(biome.Biome, null);
        }

        // Compatibility by migration rather than storing state: names the vanilla discovery already
        // knows are converted at world entry. Report's masks make repeats harmless.
        internal static void Seed(Player player, ProgressionNetwork network)
        {
            if (!player || network == null)
            {
                return;
            }
            Heightmap.Biome biomes = 0;
            foreach (string name in player.m_knownBiome)
            {
                // Each known biome name is converted to its bits and OR-ed in.
                biomes |= ProgressionTiers.FromKnownName(name);
            }
            List<string> items = new List<string>();
            foreach (string name in player.m_knownMaterial)
            {
                items.AddRange(PrefabNames(name)); // shared names outlive renamed prefabs
            }
            // A single report carries everything, and names already in Current are dropped by
            // Report.
            network.Report(biomes, items);
            Jotunn.Logger.LogInfo("Fenvelor progression: seeded " + items.Count + " known items and " +
                "biomes (" + biomes + ") from " + player.GetPlayerName() + ".");
        }

        internal static List<string> PrefabNames(string sharedName)
        {
            ObjectDB db = ObjectDB.instance;
            if (db != indexed)
            {
                indexed = db;
                bySharedName = null;
            }
            if (!db || string.IsNullOrEmpty(sharedName))
            {
                return new List<string>();
            }
            // The index maps each shared name to the names of all item prefabs with that name, in
            // m_items order, and is built on first use.
            if (bySharedName == null)
            {
                bySharedName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (GameObject prefab in db.m_items)
                {
                    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop && drop.m_itemData?.m_shared != null && !string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                    {
                        if (!bySharedName.TryGetValue(drop.m_itemData.m_shared.m_name, out List<string> group))
                        {
                            bySharedName[drop.m_itemData.m_shared.m_name] = group = new List<string>();
                        }
                        group.Add(prefab.name);
                    }
                }
            }
            // A copy is returned, so callers can't change the cached lists.
            return bySharedName.TryGetValue(sharedName, out List<string> found)
                ? new List<string>(found)
                : new List<string>();
        }
    }
}
