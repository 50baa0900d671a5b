/*
 * Opens the locked gates of dungeons near post shrines that hold a dungeon key, on the server
 * only. DungeonGates.Update re-finds the shrine objects once a minute and sweeps them every five
 * seconds. For each mining shrine, and each forage shrine with its dungeon attachment on, it
 * inspects the dungeon entrances within the shrine's radius and calls DungeonKey.Open on every
 * cleared dungeon. DungeonKey stores the key as a packed one-item byte array on the shrine's ZDO,
 * and Exchange puts it in or gives it back for the local player. It also maps door prefabs to the
 * item names they take as keys.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Mining
{
    // The dungeon-key effect of a post shrine. While a locked gate's dungeon lies in the shrine's
    // radius and a key is in the shrine, the gate opens. The shrines are swept every few seconds
    // and looked up again once a minute. Server side only; gates that are not closed are left alone.
    internal sealed class DungeonGates : MonoBehaviour
    {
        /// <summary>
        /// Shrine ids from the last discovery. Shrines placed after that wait for the next
        /// discovery, and removed ones fail the null or IsValid check in the sweep.
        /// </summary>
        private readonly List<ZDOID> posts = new List<ZDOID>();
        /// <summary>
        /// Both times are on the unscaled clock. Zeroing them lets the first frame on a new world
        /// run a discovery and a sweep at once.
        /// </summary>
        private float nextSweep, nextDiscovery;
        private ZNet world;

        internal const float SweepSeconds = 5f, DiscoverSeconds = 60f;

        private void Update()
        {
            // A new or lost ZNet instance means a different world, so the old ids are dropped.
            if (world != ZNet.instance)
            {
                world = ZNet.instance;
                posts.Clear();
                nextSweep = nextDiscovery = 0f;
            }
            if (!world || !world.IsServer() || ZDOMan.instance == null || !ZoneSystem.instance || !ZNetScene.instance)
                return;
            float now = Time.unscaledTime;
            if (now < nextSweep)
                return;
            nextSweep = now + SweepSeconds;
            // Discovery is always followed by a sweep in the same frame, because nextSweep was
            // already due.
            if (now >= nextDiscovery)
            {
                nextDiscovery = now + DiscoverSeconds;
                posts.Clear();
                // Collects the ids of every ZDO that has a string value stored under either post
                // key's hash.
                posts.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
                    "fenvelor.mining.post.v1".GetStableHashCode()));
                posts.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
                    "fenvelor.forage.post.v1".GetStableHashCode()));
            }
            foreach (ZDOID id in posts)
            {
                ZDO post = ZDOMan.instance.GetZDO(id);
                // A shrine with no key, or one whose work is disabled, is passed over before its
                // prefab is even checked.
                if (post == null || !post.IsValid() || DungeonKey.Read(post) == null ||
                    global::Fenvelor.Farming.PostWork.Disabled(post))
                    continue;
                bool mining = post.GetPrefab() == "Fenvelor_MiningPost".GetStableHashCode();
                bool forage = post.GetPrefab() == "Fenvelor_ForagePost".GetStableHashCode();
                if (!mining && !forage)
                    continue;
                float radius = mining ? MiningPost.Radius(post)
                                      : global::Fenvelor.Foraging.ForagePost.Radius(post);
                // A forage shrine counts only when its Dungeons attachment is on. A mining shrine
                // never needs it.
                bool dungeons = forage && global::Fenvelor.Foraging.ForageAttachment.Dungeons(post);
                if (forage && !dungeons)
                    continue;
                foreach (var zone in MiningDungeon.Entrances(post.GetPosition(), radius))
                {
                    var report = MiningDungeon.Inspect(zone);
                    // Dungeons that are not found, have no closed gate, or are marked skipped are
                    // left alone.
                    if (!report.Located || report.ClosedGates == 0 || MiningDungeon.Skipped(zone))
                        continue;
                    // Only a fully cleared dungeon opens: no latent, piles, eggs, triggers or
                    // creatures. A mining shrine also needs Ore above zero, so a cleared dungeon
                    // with Ore 0 opens for a forage shrine but not for a mining one.
                    if (!(report.Latent == 0 && report.Piles == 0 && report.Eggs == 0 &&
                        report.Triggers == 0 && report.Creatures == 0 && (!mining || report.Ore > 0)))
                        continue;
                    DungeonKey.Open(post, zone);
                }
            }
        }
    }

    // A dungeon key: the same physical item that opens a locked gate, put in a post shrine. It
    // opens the locked gates of the dungeons in the shrine's own radius. It is never used up;
    // a player takes it back by hand.
    internal static class DungeonKey
    {
        /// <summary>
        /// Holds the packed key item. An empty array, as written on removal, reads as no key.
        /// </summary>
        internal const string Key = "fenvelor.dungeon.key.v1";
        /// <summary>
        /// The id of the player who put the key in.
        /// </summary>
        internal const string PlayerKey = "fenvelor.dungeon.key.player.v1";

        internal const string Tip =
            "A dungeon key (the Swamp key) put in here opens the locked gates of the dungeons in "
                + "this shrine's radius when its workers or its Hearthguards need to get in. It is "
                + "never used up; the red cross gives it back.";

        internal const string NoneText = "None. Use the shrine with a Swamp key to put one in.";

        private static HashSet<string> keys;
        private static ZNetScene keysScene;

        // Names of the items that any door prefab in the scene takes as its key; the scan is one
        // pass over the prefab list, and rescans only when the scene changes.
        internal static HashSet<string> Keys
        {
            get
            {
                // The set is rebuilt only when ZNetScene.instance differs from the scene it was
                // built for. With no scene, the empty set stays cached until one appears.
                if (keys != null && keysScene == ZNetScene.instance)
                    return keys;
                keys = new HashSet<string>();
                keysScene = ZNetScene.instance;
                // The per-gate cache is emptied with it, so both always describe the same scene.
                gates.Clear();
                if (!keysScene)
                    return keys;
                foreach (GameObject prefab in keysScene.m_prefabs)
                {
                    var door = prefab ? prefab.GetComponent<Door>() : null;
                    if (door && door.m_keyItem)
                        keys.Add(door.m_keyItem.gameObject.name);
                }
                return keys;
            }
        }

        /// <summary>
        /// An item counts as a key only with a drop prefab and a positive stack, matched by that
        /// prefab's name.
        /// </summary>
        internal static bool IsKey(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && item.m_stack > 0 &&
            Keys.Contains(item.m_dropPrefab.name);

        // The key that opens one of the game's locked gates, from the gate's own Door component.
        private static readonly Dictionary<int, string> gates = new Dictionary<int, string>();
        /// <summary>
        /// Returns the key item name for a prefab hash, or null when the prefab has no Door or no
        /// key item. Null results are cached too.
        /// </summary>
        internal static string GateKey(int prefab)
        {
            if (gates.TryGetValue(prefab, out string cached))
                return cached;
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            var door = go ? go.GetComponent<Door>() : null;
            string name = door && door.m_keyItem ? door.m_keyItem.gameObject.name : null;
            // Past 4096 entries nothing new is cached, and uncached prefabs are looked up on every
            // call.
            if (gates.Count < 4096)
                gates[prefab] = name;
            return name;
        }

        internal static ItemDrop.ItemData Read(ZDO post)
        {
            byte[] stored = post?.GetByteArray(Key);
            if (stored == null || stored.Length == 0)
                return null;
            var items = global::Fenvelor.Farming.FarmCargo.Unpack(stored);
            // Exactly one packed item counts as the key. Any other count reads as none.
            return items.Count == 1 ? items[0] : null;
        }

        internal static string Name(ZDO post)
        {
            ItemDrop.ItemData key = Read(post);
            return key == null || !key.m_dropPrefab ? null : key.m_dropPrefab.name;
        }

        internal static string Text(ItemDrop.ItemData key) =>
            key == null ? "None" : (Localization.instance == null
                ? key.m_shared.m_name : Localization.instance.Localize(key.m_shared.m_name));

        /// <summary>
        /// With fit true, one matching key moves from the player into the shrine. With fit false,
        /// the stored key moves back. The empty string means the ownership or identity checks
        /// failed, and then nothing changes.
        /// </summary>
        internal static string Exchange(ZDO post, bool fit, ZDO character, long playerId,
            byte[] signature, System.Action bump)
        {
            var player = global::Fenvelor.Farming.FarmRecoveryRecord.Instance<Player>(character);
            // This peer must own the shrine, and the character must be this peer's own live local
            // player with the given id.
            if (post == null || post.GetOwner() != ZNet.GetUID() || !player ||
                player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() ||
                player.IsDead() || player.GetPlayerID() != playerId)
                return "";
            // 36 is 6 m squared.
            if ((player.transform.position - post.GetPosition()).sqrMagnitude > 36f ||
                !global::Fenvelor.Farming.FarmSettingsNetwork.HasAccess(post.GetPosition(), playerId))
                return "Stand within 6 m of the shrine, and make sure no ward blocks you.";
            Inventory inv = player.GetInventory();
            if (fit)
            {
                if (Read(post) != null)
                    return "A key is already in this shrine. Take it back first.";
                // The key taken is the first inventory key whose signature equals the one passed
                // in, so the player chooses it by the item used.
                ItemDrop.ItemData source = inv.GetAllItems().FirstOrDefault(i => IsKey(i) &&
                    global::Fenvelor.Farming.FarmCargo.Equal(
                        global::Fenvelor.Farming.FarmWorkerInventory.Signature(i), signature));
                if (source == null)
                    return "Use the shrine with the key you want to put in.";
                // The stored copy is a single, unequipped key at grid 0,0, whatever stack it came
                // from.
                var copy = source.Clone();
                copy.m_stack = 1;
                copy.m_equipped = false;
                copy.m_gridPos = new Vector2i(0, 0);
                // The shrine is written before the item is removed. If removal fails, Key is
                // cleared again.
                post.Set(Key, global::Fenvelor.Farming.FarmCargo.Pack(new[] { copy }));
                post.Set(PlayerKey, playerId);
                if (!inv.RemoveItem(source, 1))
                {
                    post.Set(Key, System.Array.Empty<byte>());
                    return "Key unavailable; nothing put in.";
                }
                bump?.Invoke();
                return Text(copy) + " put in. It opens the locked gates of the dungeons in this " +
                    "shrine's radius when its workers need to get in. It is never used up.";
            }
            ItemDrop.ItemData stored = Read(post);
            if (stored == null)
                return "No key is in this shrine.";
            // Room is checked before the clone is added, and Key is cleared only after AddItem
            // succeeds, so a failed take leaves the key in the shrine.
            if (!inv.CanAddItem(stored, stored.m_stack))
                return "No room in your inventory for the key.";
            var take = stored.Clone();
            take.m_equipped = false;
            if (!inv.AddItem(take))
                return "Could not take the key; it stays in the shrine.";
            post.Set(Key, System.Array.Empty<byte>());
            bump?.Invoke();
            return Text(take) + " taken back. Locked gates stay as they are; ones already opened " +
                "stay open.";
        }

        // Opens the dungeon's closed gates whose key matches the shrine's. A gate in a player's
        // area keeps its owner and is asked to open through it; gates that are not closed stay
        // as found.
        internal static bool Open(ZDO post, Vector2s zone)
        {
            // Only the server opens gates, whoever owns the shrine.
            if (post == null || !ZNet.instance || !ZNet.instance.IsServer())
                return false;
            string key = Name(post);
            MiningDungeon.Report report = MiningDungeon.Inspect(zone);
            if (!report.Located)
                return false;
            // A located dungeon with no closed gate counts as success even when the shrine has no
            // key. This check comes before the key test.
            if (report.ClosedGates == 0)
                return true;
            if (key == null)
                return false;
            var zones = new List<ZDO>();
            // Gathers the ZDOs in the dungeon's zone as candidate gates.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), zones, null);
            bool opened = false;
            foreach (ZDO zdo in zones)
            {
                // Only objects outside the dungeon interior whose state is 0, taken as closed, are
                // candidates.
                if (zdo == null || !zdo.IsValid() || MiningDungeon.Interior(zdo.GetPosition()) ||
                    zdo.GetInt(ZDOVars.s_state) != 0)
                    continue;
                string gateKey = GateKey(zdo.GetPrefab());
                // The gate's door must take exactly the shrine's key item and stand within 24 m of
                // the dungeon anchor, measured on the ground plane.
                if (gateKey == null || gateKey != key ||
                    Utils.DistanceXZ(zdo.GetPosition(), report.Anchor) > 24f)
                    continue;
                // The server takes over gates outside player areas. Gates in a player area keep
                // their owner.
                if (zdo.GetOwner() != ZNet.GetUID() &&
                    !global::Fenvelor.Serpents.SerpentActivity.PlayerArea(zdo.GetPosition()))
                    zdo.SetOwner(ZNet.GetUID());
                if (zdo.GetOwner() == ZNet.GetUID())
                {
                    zdo.Set(ZDOVars.s_state, 1);
                    opened = true;
                }
                else if (ZRoutedRpc.instance != null && zdo.GetOwner() != 0L)
                    ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid,
                        "UseDoor", true);
                Jotunn.Logger.LogInfo("Fenvelor dungeon key: the gate of the dungeon at " +
                    report.Anchor.ToString("0") + " opened with the " + key + " of the shrine at " +
                    post.GetPosition().ToString("0") + ".");
            }
            // Only gates whose state this server set itself make the result true. Routed requests
            // are not counted.
            return opened;
        }
    }
}
