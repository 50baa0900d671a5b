/*
 * Keeps per-slot fishing state in persistent network records, one record per worker slot of a
 * fishing post, and registers the post, spirit, record, offering and upgrade prefabs. A record is
 * found by its anchor position and a slot token derived from the post's identity and slot index.
 * Peek and Cached keep parsed states and per-post slot lookups in static dictionaries, and both
 * are wiped whenever ZDOMan.instance changes. A writer must own a record's ZDO before calling
 * Save. On the server, EnsureSlots creates missing slot records and then drops that post's slot
 * cache so the next lookup rescans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Fishing {
/// <summary>
/// The component only tracks loaded instances in Loaded. All slot logic is static and works on
/// ZDOs, so it runs whether or not a record object is loaded.
/// </summary>
sealed class FishingRecord : MonoBehaviour {
  internal const string IdentityKey = "fenvelor.fishing.slot.v1";
  internal const float SlotCacheSeconds = 10f;
  /// <summary>
  /// When a cache reaches its cap it is cleared whole rather than trimmed, and later lookups
  /// rebuild it.
  /// </summary>
  internal const int MaxCachedPosts = 64;
  internal const int MaxCachedStates = 256;
  internal static readonly List<FishingRecord> Loaded = new List<FishingRecord>();
  static readonly Dictionary<ZDOID, Parsed> parsed = new Dictionary<ZDOID, Parsed>();
  static readonly Dictionary<ZDOID, SlotCache> slotCaches = new Dictionary<ZDOID, SlotCache>();
  /// <summary>
  /// Shared scratch list for prefab scans. Cached clears it after each use, so it must not be held
  /// across calls.
  /// </summary>
  static readonly List<ZDO> buffer = new List<ZDO>();
  internal ZNetView View;
  sealed class Parsed { internal uint Revision; internal FishingState State; }
  sealed class SlotCache { internal Guid Identity; internal float At; internal Guid[] Tokens; internal ZDO[] Records; }
  static ZDOMan observed;
  void Awake() { View = GetComponent<ZNetView>(); Loaded.Add(this); }
  void OnDestroy() => Loaded.Remove(this);
  static int Prefab => "Fenvelor_FishingRecord".GetStableHashCode();
  /// <summary>
  /// Parses the stored bytes on every call; Peek is the cached variant.
  /// </summary>
  internal static FishingState Read(ZDO record) => record == null || record.GetPrefab() != Prefab ? null : FishingState.Read(record.GetByteArray("fenvelor.fishing.state.v1"));
  internal static FishingState Peek(ZDO record) {
    if(record == null || record.GetPrefab() != Prefab) return null;
    Observe();
    Parsed e;
    // A cached state is reused only while the record's DataRevision still matches the one seen
    // when it was parsed.
    if(parsed.TryGetValue(record.m_uid, out e) && e.Revision == record.DataRevision) return e.State;
    if(parsed.Count >= MaxCachedStates) parsed.Clear();
    // Whatever Read returns, including null, is cached until the revision changes.
    var s = Read(record); parsed[record.m_uid] = new Parsed { Revision = record.DataRevision, State = s };
    return s;
  }
  internal static void Save(ZDO record, FishingState state) {
    // Refuses to write unless the local peer owns the ZDO, and refuses before the revision counter
    // would overflow; both cases throw.
    if(record == null || record.GetOwner() != ZNet.GetUID() || state.Revision == long.MaxValue) throw new InvalidOperationException("Fishing record authority changed");
    // The revision is incremented before serializing, so the stored bytes carry the new value.
    state.Revision++; record.Set("fenvelor.fishing.state.v1", state.Serialize());
  }
  internal static ZDO Find(Vector3 anchor, Guid slot) => FarmStorage.Find(anchor, 2f, IdentityKey, slot, Prefab);
  internal static ZDO Post(FishingState s) => FarmStorage.Find(s.Anchor, 2f, "fenvelor.fishing.post.v1", s.Post, "Fenvelor_FishingPost".GetStableHashCode());
  /// <summary>
  /// The target connection alone is not trusted. The target must be a spirit whose worker marker
  /// equals s.Worker, otherwise null is returned.
  /// </summary>
  internal static ZDO Worker(ZDO record, FishingState s) {
    var w = record == null ? null : ZDOMan.instance?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
    // The marker is compared in the 32-digit "N" Guid format, the same format the worker marker is
    // read in.
    return w != null && w.GetPrefab() == "Fenvelor_FishingSpirit".GetStableHashCode() && w.GetString("fenvelor.fishing.worker.v1", "") == s.Worker.ToString("N") ? w : null;
  }
  internal static ZDO For(FishingSpirit spirit) {
    if(!spirit || !spirit.View || !spirit.View.IsValid()) return null;
    var z = spirit.View.GetZDO();
    Guid slot; if(!FarmStorage.Identity(z, IdentityKey, out slot)) return null;
    // Searches around the anchor stored on the spirit, which defaults to the origin when the
    // spirit has none.
    return Find(z.GetVec3("fenvelor.fishing.anchor.v1", Vector3.zero), slot);
  }
  /// <summary>
  /// The caches are keyed by ZDOIDs of one ZDOMan. A different manager instance makes those keys
  /// meaningless, so everything is wiped.
  /// </summary>
  static void Observe() { if(!ReferenceEquals(observed, ZDOMan.instance)) { Forget(); observed = ZDOMan.instance; } }
  internal static void Forget() { slotCaches.Clear(); parsed.Clear(); }
  /// <summary>
  /// Drops only this post's slot lookup, forcing a rescan on its next use.
  /// </summary>
  internal static void Forget(ZDO post) { if(post != null) slotCaches.Remove(post.m_uid); }
  static bool Fresh(SlotCache cache) {
    foreach(var r in cache.Records)
      if(r != null && (!r.IsValid() || !ReferenceEquals(ZDOMan.instance?.GetZDO(r.m_uid), r))) return false;
    return true;
  }
  static SlotCache Cached(ZDO post, Guid identity) {
    Observe();
    SlotCache c;
    // An entry is reused only for the same post identity, within 10 seconds of its scan, and while
    // every record it holds is still live.
    if(slotCaches.TryGetValue(post.m_uid, out c) && c.Identity == identity && Time.unscaledTime - c.At < SlotCacheSeconds && Fresh(c)) return c;
    // Tokens depend only on identity. They are rebuilt only when no entry exists or the identity
    // changed; otherwise the entry is refreshed in place.
    if(c == null || c.Identity != identity) {
      if(slotCaches.Count >= MaxCachedPosts) slotCaches.Clear();
      c = new SlotCache { Identity = identity, Tokens = new Guid[4], Records = new ZDO[4] };
      for(var i = 0; i < 4; i++) c.Tokens[i] = FishingState.SlotToken(identity, i);
      slotCaches[post.m_uid] = c;
    }
    Array.Clear(c.Records, 0, c.Records.Length);
    // A zero result from CollectPrefab stamps the current time. Any other result sets At to
    // negative infinity and leaves all Records null. Because unscaledTime minus negative infinity
    // is infinite, the next call rescans.
    c.At = FarmCensus.CollectPrefab(post.GetPosition(), 2f, Prefab, buffer) == 0 ? Time.unscaledTime : float.NegativeInfinity;
    if(c.At > float.NegativeInfinity) for(var i = 0; i < 4; i++) c.Records[i] = FarmStorage.FindInRecords(buffer, IdentityKey, c.Tokens[i], Prefab);
    buffer.Clear();
    return c;
  }
  internal static IEnumerable<ZDO> Slots(ZDO post) {
    Guid identity;
    if(post == null || !FarmStorage.Identity(post, "fenvelor.fishing.post.v1", out identity)) yield break;
    var cache = Cached(post, identity);
    var allowed = FishingAttachment.WorkerSlots(post);
    // Yields up to four entries: every index below the allowed count, even when its record is
    // null, plus any higher index whose record exists. Example: allowed 2 with records at 0 and 3
    // yields record0, null, record3.
    for(var i = 0; i < 4; i++) if(i < allowed || cache.Records[i] != null) yield return cache.Records[i];
  }
  /// <summary>
  /// Null entries give a null Peek and are not counted.
  /// </summary>
  internal static int Living(ZDO post) => Slots(post).Count(r => Peek(r)?.Living == true);
  /// <summary>
  /// True only for an id ZDOMan lists as dead. An id it simply does not hold is not proof of
  /// destruction.
  /// </summary>
  internal static bool ProvenDestroyed(ZDOID id) => id != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
  internal static bool FindDisconnectedWorker(Guid token, out ZDO found) {
    found = null;
    if(!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
    var marker = token.ToString("N");
    foreach(var id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.fishing.worker.v1".GetStableHashCode())) {
      var z = ZDOMan.instance.GetZDO(id);
      if(z == null || !z.IsValid() || z.GetPrefab() != "Fenvelor_FishingSpirit".GetStableHashCode() || z.GetString("fenvelor.fishing.worker.v1", "") != marker) continue;
      // A second match makes the token ambiguous, so found is cleared and false returned, the same
      // result as when not running on the server.
      if(found != null) { found = null; return false; }
      found = z;
    }
    // True with found still null means the server searched and no spirit carries the token.
    return true;
  }
  internal static void EnsureSlots(ZDO post) {
    Guid identity;
    if(!ZNet.instance || !ZNet.instance.IsServer() || !FarmStorage.Identity(post, "fenvelor.fishing.post.v1", out identity)) return;
    var cache = Cached(post, identity);
    // Skips creation when the scan did not return zero, because Records are then all null and
    // every slot would look empty.
    if(cache.At == float.NegativeInfinity) return;
    var slots = FishingAttachment.WorkerSlots(post);
    var created = false;
    for(var i = 0; i < slots; i++) if(cache.Records[i] == null) {
      // Each new record is persistent, placed at the post, and tagged with its slot token so Find
      // and Cached can locate it later.
      var z = ZDOMan.instance.CreateNewZDO(post.GetPosition(), Prefab); z.SetPrefab(Prefab); z.Persistent = true; z.Set(IdentityKey, cache.Tokens[i].ToString("N"));
      // Anchor, last position and last spot all start at the post's position.
      Save(z, new FishingState { Post = identity, SlotIdentity = cache.Tokens[i], Slot = i, Anchor = post.GetPosition(), LastPosition = post.GetPosition(), LastSpot = post.GetPosition() }); created = true;
    }
    // The cache still holds nulls for the new records. Dropping it makes the next lookup rescan
    // and find them.
    if(created) Forget(post);
    FishingActivity.Instance?.Notice(post);
  }
}
static class FishingRegistration {
  internal const string PostName = "Fenvelor_FishingPost";
  internal const string SpiritName = "Fenvelor_FishingSpirit";
  internal const string OfferingName = "Fenvelor_FishingOffering";
  internal const string RecordName = "Fenvelor_FishingRecord";
  internal const string WorkerName = "Netcaster";
  internal const string OfferingLabel = "Netcaster summoning stone";
  internal static readonly Color Tint = new Color(1f, .48f, .19f, 1f);
  internal static bool Ready;
  /// <summary>
  /// Register is attached to the vanilla-prefabs event, so Start has to be called before that event
  /// fires.
  /// </summary>
  internal static void Start() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
  internal static void Stop() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
  static void Register() {
    // Detaches first, so a later firing of the event does not repeat registration, even if this
    // attempt throws.
    Stop();
    try {
      var post = new Jotunn.Entities.CustomPiece(PostName, "wood_pole",
        new Jotunn.Configs.PieceConfig { Name = "Netcaster shrine",
          Description = "Home for " + 2 + " Netcasters, which fish the water within " + 50f.ToString("0") + " m (up to " + 100f.ToString("0") + " m) and store the catch in your chests. Build it on a shore or a dock. Use a Netcaster summoning stone on it for each Netcaster, link chests with the command wand, put fishing bait in one and turn Work on.",
          PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
          Requirements = new[] { new Jotunn.Configs.RequirementConfig("Wood", 20, 0, true), new Jotunn.Configs.RequirementConfig("Stone", 10, 0, true), new Jotunn.Configs.RequirementConfig("FineWood", 10, 0, true) } });
      Farming.BlenderPieceVisual.Install(post.PiecePrefab, Farming.BlenderPieceVisual.FishingPost);
      post.PiecePrefab.AddComponent<FishingPost>();
      // A false return is turned into an exception, which the catch below turns into Ready =
      // false.
      if(!Jotunn.Managers.PieceManager.Instance.AddPiece(post)) throw new InvalidOperationException("Fishing post registration failed");

      // The spirit is cloned from the Wraith prefab, and ConfigureSpirit reshapes that body into a
      // worker.
      var spirit = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
      ConfigureSpirit(spirit);
      Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(spirit, false));

      var record = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(RecordName, "wood_pole");
      while(record.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
      foreach(var c in record.GetComponents<UnityEngine.Component>()) if(!(c is Transform) && !(c is ZNetView)) UnityEngine.Object.DestroyImmediate(c);
      // Persistence keeps slot records stored with the world.
      record.GetComponent<ZNetView>().m_persistent = true;
      record.AddComponent<FishingRecord>();
      Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(record, false));

      var offering = new Jotunn.Entities.CustomItem(OfferingName, "GreydwarfEye",
        new Jotunn.Configs.ItemConfig { Name = OfferingLabel,
          Description = "Look at a Netcaster shrine and press this stone's hotbar key to summon one Netcaster (up to " + 2 + " per shrine, " + 4 + " with a Netcaster jetty).",
          CraftingStation = "piece_workbench", MinStationLevel = 1, Amount = 1, Enabled = true,
          Requirements = new[] { new Jotunn.Configs.RequirementConfig("FishingBait", 15, 0, true), new Jotunn.Configs.RequirementConfig("FineWood", 15, 0, true), new Jotunn.Configs.RequirementConfig("Resin", 8, 0, true) } });
      Farming.RunicItemVisual.Install(offering.ItemPrefab, Farming.BlenderPieceVisual.FishingOffering);
      if(!Jotunn.Managers.ItemManager.Instance.AddItem(offering)) throw new InvalidOperationException("Fishing offering registration failed");
      RegisterUpgrades();
      FishingBait.Register();
      // Ready is set only after every step above succeeded; any exception leaves it false.
      Ready = true;
      Jotunn.Logger.LogInfo("Fenvelor fishing registered: " + 2 + " spirits per shrine, " + 10 + " cargo slots, " + 50f.ToString("0") + "/" + 100f.ToString("0")
        + " m radius, jetty, chime and net upgrades, bait from any fish (" + 40 + " a craft).");
    } catch(Exception e) { Ready = false; Jotunn.Logger.LogError("Fenvelor fishing registration failed: " + e); }
  }
  static void RegisterUpgrades() {
    for(var k = 0; k < 3; k++) {
      var kind = k;
      var upgrade = new Jotunn.Entities.CustomPiece(FishingAttachment.Prefabs[k], "wood_pole",
        new Jotunn.Configs.PieceConfig { Name = FishingAttachment.Names[k], Description = FishingAttachment.Benefits[k] + ". Build it within " + 5f.ToString("0") + " m of a Netcaster shrine. One per shrine.",
          PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
          Requirements = FishingAttachment.Costs[k].Select(c => new Jotunn.Configs.RequirementConfig(c.Item1, c.Item2, 0, true)).ToArray() });
      Farming.BlenderPieceVisual.Install(upgrade.PiecePrefab, Farming.BlenderPieceVisual.FishingUpgrades[k]);
      // Kind is the loop index, which selects this upgrade's entry in FishingAttachment's prefab,
      // name, cost and benefit arrays.
      upgrade.PiecePrefab.AddComponent<FishingAttachment>().Kind = kind;
      if(!Jotunn.Managers.PieceManager.Instance.AddPiece(upgrade)) throw new InvalidOperationException("Fishing upgrade registration failed: " + FishingAttachment.Names[k]);
    }
  }
  internal static void ConfigureSpirit(GameObject prefab) {
    var human = prefab.GetComponent<Humanoid>();
    var cap = prefab.GetComponent<CapsuleCollider>();
    // Throws if the cloned body lacks any part the rest of the setup changes.
    if(!human || !cap || !prefab.GetComponent<Rigidbody>() || !prefab.GetComponent<ZNetView>()) throw new InvalidOperationException("Native flying body missing");
    human.m_name = WorkerName; human.m_faction = Character.Faction.Players; human.m_group = "";
    human.m_health = 60f; human.m_damageModifiers = default;
    human.m_deathEffects = new EffectList();
    human.m_defaultItems = human.m_randomWeapon = Array.Empty<GameObject>();
    // The Wraith's MonsterAI is replaced by FarmSpiritAI.
    UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
    prefab.AddComponent<FarmSpiritAI>();
    if(prefab.GetComponent<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
    prefab.transform.localScale = Vector3.one * .6f;
    // Capsule values are in local space, so with the 0.6 scale the world collider is 1.2 m tall
    // with a 0.3 m radius.
    cap.height = 2f; cap.radius = .5f; cap.center = Vector3.zero;
    var z = prefab.GetComponent<ZNetView>();
    // Syncing the initial scale lets other peers see the 0.6 scale set on the prefab.
    z.m_persistent = true; z.m_syncInitialScale = true;
    var sync = prefab.GetComponent<ZSyncTransform>();
    if(sync) { sync.m_characterParentSync = false; sync.m_syncRotation = true; }
    // Freezing every rigidbody axis leaves all motion to code rather than physics.
    prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
    foreach(var l in prefab.GetComponentsInChildren<Light>(true)) l.color = Tint;
    FishingSpiritVisual.Apply(prefab);
    prefab.AddComponent<FishingSpirit>();
    prefab.AddComponent<FishingCastingVisual>();
  }
}
}
